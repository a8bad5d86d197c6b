/*
 * Opens the game's motion-sensor options window from a screen block. Through reflection it binds
 * the window group to the linked sensor's tile entity and then hides the window's camera preview.
 * Open records the group controller. Harmony patches around every OnClose of the power-trigger
 * window group count a close scope, but only for that recorded controller. While the count is
 * above zero, a prefix on LockManager.UnlockRequestLocal skips the unlock request; once the
 * outermost close ends, the recorded controller is cleared. The reflection helpers walk each type
 * and then its base types, matching private members as well as public ones.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ZombieCam
{
    internal static class ZombieCamOptionsMenu
    {
        /// <summary>
        /// The same name is used both to fetch the group and to open it, so both calls refer to one
        /// window.
        /// </summary>
        private const string WindowGroupName = "zombiecamoptions";
        /// <summary>
        /// Only a close of this controller enters the close scope; other power-trigger windows
        /// close as usual.
        /// </summary>
        private static object activeGroupController;
        /// <summary>
        /// Nesting depth of close scopes. If an OnClose runs inside another one for the same
        /// controller, the depth becomes 2, and suppression lasts until both have ended.
        /// </summary>
        private static int closeScopeDepth;

        internal static bool SuppressUnlockRequest { get { return closeScopeDepth > 0; } }

        /// <summary>
        /// Returns whether a scope was entered. Harmony passes the result to EndClose through
        /// __state, so only scopes that were entered are left.
        /// </summary>
        internal static bool BeginClose(object groupController)
        {
            if (groupController == null || activeGroupController != groupController)
                return false;
            closeScopeDepth++;
            return true;
        }

        internal static void EndClose(bool enteredScope)
        {
            if (!enteredScope)
                return;
            closeScopeDepth--;
            // Clamped so that extra EndClose calls can never make the depth negative.
            if (closeScopeDepth < 0)
                closeScopeDepth = 0;
            // The controller is forgotten only at depth zero, so a later normal close of the same
            // group is no longer suppressed.
            if (closeScopeDepth == 0)
                activeGroupController = null;
        }

        public static bool Open(WorldBase world, Vector3i monitorPosition, EntityPlayerLocal player)
        {
            if (world == null || player == null || player.PlayerUI == null || player.PlayerUI.windowManager == null)
                return false;
            Vector3i triggerPosition; TileEntityPoweredTrigger triggerTileEntity;
            // This succeeds only when the link resolves to a motion sensor with a trigger tile
            // entity. On a client it depends on the cached server answer, so early attempts fail
            // until that answer has arrived.
            if (!ZombieCamPowerLink.TryGetConnectedTrigger(world, monitorPosition, out triggerPosition, out triggerTileEntity))
                return false;

            XUiWindowGroup windowGroup = player.PlayerUI.windowManager.GetWindow(WindowGroupName) as XUiWindowGroup;
            if (windowGroup == null || windowGroup.Controller == null)
                return false;

            // The menu is bound to the sensor's own tile entity, not to the monitor block.
            if (!SetTileEntity(windowGroup.Controller, triggerTileEntity))
                return false;
            // Recorded before the window opens, so the close patch recognises this controller
            // whenever the window closes.
            activeGroupController = windowGroup.Controller;
            player.PlayerUI.windowManager.Open(WindowGroupName, true);
            // The preview is hidden after Open. If no camera controller is found, the window keeps
            // its preview.
            HideCameraPreview(windowGroup.Controller);
            return true;
        }

        private static void HideCameraPreview(object groupController)
        {
            object cameraController = FindCameraController(groupController);
            if (cameraController == null)
                return;

            // Hide only the preview controller and its view component.
            SetVisibility(cameraController, false);
            // Read by name; a missing member yields null and is skipped.
            object viewComponent = GetMemberValue(cameraController, "ViewComponent");
            if (viewComponent != null)
                SetVisibility(viewComponent, false);
        }

        private static object FindCameraController(object groupController)
        {
            if (groupController == null)
                return null;
            Type cameraType = typeof(XUiC_CameraWindow);
            // Two known member names are tried first. A name that holds something other than a
            // camera window is passed over.
            string[] candidateMembers = new string[] { "cameraWindowPreview", "cameraWindow" };
            for (int index = 0; index < candidateMembers.Length; index++)
            {
                object candidate = GetMemberValue(groupController, candidateMembers[index]);
                if (candidate != null && cameraType.IsAssignableFrom(candidate.GetType()))
                    return candidate;
            }

            // Fallback scan from the runtime type down to object. Within each type, fields are
            // checked before properties, and the first non-null value of a camera-window type is
            // used.
            for (Type type = groupController.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!cameraType.IsAssignableFrom(field.FieldType))
                        continue;
                    object candidate = field.GetValue(groupController);
                    if (candidate != null)
                        return candidate;
                }
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!property.CanRead || !cameraType.IsAssignableFrom(property.PropertyType))
                        continue;
                    object candidate = property.GetValue(groupController, null);
                    if (candidate != null)
                        return candidate;
                }
            }
            return null;
        }

        private static object GetMemberValue(object target, string memberName)
        {
            if (target == null || string.IsNullOrEmpty(memberName))
                return null;
            // At each level a field is checked before a property, derived types before base types.
            // The first matching member ends the search even if its value is null, while a
            // property that cannot be read lets the search continue.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(memberName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                    return field.GetValue(target);
                PropertyInfo property = type.GetProperty(memberName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.CanRead)
                    return property.GetValue(target, null);
            }
            return null;
        }

        private static void SetVisibility(object target, bool visible)
        {
            if (target == null)
                return;
            // Unlike the other helpers, this one does not stop at the first match. At every level
            // it applies a writable bool IsVisible, both bool fields and every SetVisible(bool) it
            // finds.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo visibleProperty = type.GetProperty("IsVisible", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (visibleProperty != null && visibleProperty.CanWrite && visibleProperty.PropertyType == typeof(bool))
                    visibleProperty.SetValue(target, visible, null);
                string[] fieldNames = new string[] { "bIsVisible", "mIsVisible" };
                for (int n = 0; n < fieldNames.Length; n++)
                {
                    FieldInfo field = type.GetField(fieldNames[n], BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null && field.FieldType == typeof(bool))
                        field.SetValue(target, visible);
                }
                foreach (MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!string.Equals(method.Name, "SetVisible", StringComparison.Ordinal))
                        continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 1 && parameters[0].ParameterType == typeof(bool))
                        method.Invoke(target, new object[] { visible });
                }
            }
        }
        /// <summary>
        /// Binds the tile entity through a TileEntity property with any setter, private included,
        /// whose type accepts it. If there is none, it tries a TileEntity or tileEntity
        /// field at the same level before moving to the base type. It returns false when nothing
        /// matches, and Open then stops before opening the window.
        /// </summary>
        internal static bool SetTileEntity(object controller, TileEntityPowered tileEntity)
        {
            if (controller == null || tileEntity == null)
                return false;
            for (Type type = controller.GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo property = type.GetProperty("TileEntity", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.PropertyType.IsAssignableFrom(tileEntity.GetType()))
                {
                    MethodInfo setter = property.GetSetMethod(true);
                    if (setter != null) { setter.Invoke(controller, new object[] { tileEntity }); return true; }
                }
                string[] fieldNames = new string[] { "TileEntity", "tileEntity" };
                for (int n = 0; n < fieldNames.Length; n++)
                {
                    FieldInfo field = type.GetField(fieldNames[n], BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null && field.FieldType.IsAssignableFrom(tileEntity.GetType()))
                    { field.SetValue(controller, tileEntity); return true; }
                }
            }
            return false;
        }
    }

    [HarmonyPatch]
    internal static class ZombieCamOptionsCloseScopePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Yields every OnClose declared on the window group itself, so any overloads are all
            // wrapped by the same prefix and postfix.
            MethodInfo[] methods = typeof(XUiC_PowerTriggerWindowGroup).GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                if (string.Equals(method.Name, "OnClose", StringComparison.Ordinal))
                    yield return method;
            }
        }

        /// <summary>
        /// __state carries the BeginClose result to the postfix of the same call.
        /// </summary>
        private static void Prefix(XUiC_PowerTriggerWindowGroup __instance, out bool __state)
        {
            __state = ZombieCamOptionsMenu.BeginClose(__instance);
        }

        private static void Postfix(bool __state)
        {
            ZombieCamOptionsMenu.EndClose(__state);
        }
    }

    [HarmonyPatch]
    internal static class ZombieCamOptionsUnlockRequestPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Without DeclaredOnly, inherited public and protected methods named
            // UnlockRequestLocal are matched too, static or instance.
            MethodInfo[] methods = typeof(LockManager).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                if (string.Equals(method.Name, "UnlockRequestLocal", StringComparison.Ordinal))
                    yield return method;
            }
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method. So either close scope
        /// blocks the unlock, and otherwise ShouldRunUnlockRequest decides.
        /// </summary>
        private static bool Prefix()
        {
            if (ZombieCamOptionsMenu.SuppressUnlockRequest || ZombieCamTurretTargetingMenu.SuppressUnlockRequest)
                return false;
            return ZombieCamTurretTargetingMenu.ShouldRunUnlockRequest();
        }
    }
}
