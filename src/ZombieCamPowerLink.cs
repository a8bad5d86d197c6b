/*
 * Finds the motion sensor or turret that powers a screen block and locates the camera transform in
 * that device's model. TryGetConnectedDevice picks the source. A client that is not the server
 * reads ZombieCamLinkCache, which asks the server, while the server, or a game without a
 * connection manager, walks the power wiring locally; the trigger and turret helpers then filter
 * its result by type. TryResolveConnectedCamera always walks the local wiring and searches the
 * device block's transforms for a child named "camera". Tile entities are fetched through a
 * reflected GetTileEntity(Vector3i) cached per world type, and each warning is logged once until a
 * success clears its flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ZombieCam
{
    internal static class ZombieCamPowerLink
    {
        /// <summary>
        /// The world type for which cachedGetTileEntityMethod was looked up. A different world type
        /// triggers a new search.
        /// </summary>
        private static Type cachedWorldType;
        private static MethodInfo cachedGetTileEntityMethod;
        /// <summary>
        /// These three flags limit each kind of warning to one message until the matching operation
        /// succeeds again.
        /// </summary>
        private static bool methodWarningLogged;
        private static bool lookupWarningLogged;
        private static bool connectionWarningLogged;

        public static bool TryGetConnectedDevice(WorldBase world, Vector3i monitorPosition, out Vector3i devicePosition, out TileEntityPowered deviceTileEntity, out ZombieCamConnectedDeviceType deviceType)
        {
            devicePosition = default(Vector3i);
            deviceTileEntity = null;
            deviceType = ZombieCamConnectedDeviceType.None;

            ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // A missing connection manager falls through to the local lookup below.
            if (connection != null && !connection.IsServer)
            {
                try
                {
                    ZombieCamLinkResult result;
                    // False covers both "no answer yet" and "no device linked";
                    // IsRemoteResolutionPending tells the two apart.
                    if (!ZombieCamLinkCache.TryGetRemoteResult(world, monitorPosition, out result) || !result.Found)
                    {
                        return false;
                    }

                    devicePosition = result.DevicePosition;
                    deviceType = result.DeviceType;
                    // The tile entity comes from the client's own world and can be null even
                    // though the position and type from the server are returned as found.
                    deviceTileEntity = GetPoweredTileEntity(world, devicePosition);
                    // Clearing the flag lets the next failure log a fresh warning.
                    connectionWarningLogged = false;
                    return true;
                }
                catch (Exception exception)
                {
                    LogConnectionWarning(monitorPosition, exception);
                    return false;
                }
            }

            try
            {
                if (TryGetLocallyConnectedDevice(world, monitorPosition, out devicePosition, out deviceTileEntity, out deviceType))
                {
                    connectionWarningLogged = false;
                    return true;
                }
            }
            catch (Exception exception)
            {
                // A failure in the local walk is logged once and reported as not connected.
                LogConnectionWarning(monitorPosition, exception);
            }

            return false;
        }

        public static bool IsRemoteResolutionPending(WorldBase world, Vector3i monitorPosition)
        {
            return ZombieCamLinkCache.IsRemoteResultPending(world, monitorPosition);
        }

        private static bool TryGetLocallyConnectedDevice(WorldBase world, Vector3i monitorPosition, out Vector3i devicePosition, out TileEntityPowered deviceTileEntity, out ZombieCamConnectedDeviceType deviceType)
        {
            devicePosition = default(Vector3i);
            deviceTileEntity = null;
            deviceType = ZombieCamConnectedDeviceType.None;

            TileEntityPowered monitorTileEntity = GetPoweredTileEntity(world, monitorPosition);
            if (monitorTileEntity == null)
            {
                return false;
            }

            PowerItem monitorPowerItem = monitorTileEntity.GetPowerItem();
            if (monitorPowerItem == null)
            {
                return false;
            }

            PowerItem devicePowerItem;
            // The device position comes from its power item, not from the tile entity.
            if (!TryFindUpstreamDevice(monitorPowerItem, out devicePowerItem, out deviceTileEntity, out deviceType))
            {
                return false;
            }

            devicePosition = devicePowerItem.Position;
            return true;
        }

        public static bool TryGetConnectedTrigger(WorldBase world, Vector3i monitorPosition, out Vector3i sensorPosition, out TileEntityPoweredTrigger triggerTileEntity)
        {
            sensorPosition = default(Vector3i);
            triggerTileEntity = null;

            Vector3i devicePosition;
            TileEntityPowered deviceTileEntity;
            ZombieCamConnectedDeviceType deviceType;
            // A found turret also fails here, because only motion-sensor links are accepted.
            if (!TryGetConnectedDevice(world, monitorPosition, out devicePosition, out deviceTileEntity, out deviceType) ||
                deviceType != ZombieCamConnectedDeviceType.MotionSensor)
            {
                return false;
            }

            TileEntityPoweredTrigger candidateTrigger = deviceTileEntity as TileEntityPoweredTrigger;
            if (candidateTrigger == null)
            {
                return false;
            }

            sensorPosition = devicePosition;
            triggerTileEntity = candidateTrigger;
            return true;
        }

        public static bool TryGetConnectedTurret(WorldBase world, Vector3i monitorPosition, out Vector3i turretPosition, out TileEntityPoweredRangedTrap turretTileEntity)
        {
            turretPosition = default(Vector3i);
            turretTileEntity = null;

            Vector3i devicePosition;
            TileEntityPowered deviceTileEntity;
            ZombieCamConnectedDeviceType deviceType;
            // A found motion sensor also fails here, because only turret links are accepted.
            if (!TryGetConnectedDevice(world, monitorPosition, out devicePosition, out deviceTileEntity, out deviceType) ||
                deviceType != ZombieCamConnectedDeviceType.AutoTurret)
            {
                return false;
            }

            TileEntityPoweredRangedTrap candidateTurret = deviceTileEntity as TileEntityPoweredRangedTrap;
            if (candidateTurret == null)
            {
                return false;
            }

            turretPosition = devicePosition;
            turretTileEntity = candidateTurret;
            return true;
        }

        public static bool TryResolveConnectedCamera(WorldBase world, Vector3i monitorPosition, out Vector3i devicePosition, out Transform cameraTransform, out bool deviceActive)
        {
            ZombieCamConnectedDeviceType deviceType;
            return TryResolveConnectedCamera(world, monitorPosition, out devicePosition, out cameraTransform, out deviceActive, out deviceType);
        }

        public static bool TryResolveConnectedCamera(WorldBase world, Vector3i monitorPosition, out Vector3i devicePosition, out Transform cameraTransform, out bool deviceActive, out ZombieCamConnectedDeviceType deviceType)
        {
            devicePosition = default(Vector3i);
            cameraTransform = null;
            deviceActive = false;
            deviceType = ZombieCamConnectedDeviceType.None;

            TileEntityPowered monitorTileEntity = GetPoweredTileEntity(world, monitorPosition);
            if (monitorTileEntity == null)
            {
                return false;
            }

            PowerItem monitorPowerItem = monitorTileEntity.GetPowerItem();
            if (monitorPowerItem == null)
            {
                return false;
            }

            PowerItem devicePowerItem;
            TileEntityPowered deviceTileEntity;
            if (!TryFindUpstreamDevice(monitorPowerItem, out devicePowerItem, out deviceTileEntity, out deviceType))
            {
                return false;
            }

            // Without a spawned block model, no camera can be resolved.
            Transform blockTransform = GetBlockTransform(deviceTileEntity);
            if (blockTransform == null)
            {
                return false;
            }

            // Sensors search only below a MotionSensorController, while turrets take the first
            // "camera" anywhere in the block.
            Transform resolvedCamera = deviceType == ZombieCamConnectedDeviceType.MotionSensor ? FindMotionSensorCamera(blockTransform) : FindCameraTransform(blockTransform);
            if (resolvedCamera == null)
            {
                return false;
            }

            devicePosition = devicePowerItem.Position;
            cameraTransform = resolvedCamera;
            // The active state is derived differently for each device type.
            if (deviceType == ZombieCamConnectedDeviceType.MotionSensor)
            {
                // The monitor is powered only while the motion sensor passes power through.
                deviceActive = monitorTileEntity.IsPowered;
            }
            else
            {
                // The search includes inactive children. A turret counts as active only when it is
                // on and has a fire controller that currently holds a target.
                AutoTurretController turret = blockTransform.GetComponentInChildren<AutoTurretController>(true);
                deviceActive = turret != null && turret.IsOn && turret.FireController != null && turret.FireController.hasTarget;
            }
            return true;
        }

        private static bool TryFindUpstreamDevice(
            PowerItem monitorPowerItem,
            out PowerItem devicePowerItem,
            out TileEntityPowered deviceTileEntity,
            out ZombieCamConnectedDeviceType deviceType)
        {
            devicePowerItem = null;
            deviceTileEntity = null;
            deviceType = ZombieCamConnectedDeviceType.None;
            if (monitorPowerItem == null)
            {
                return false;
            }

            // Walks from the screen up its parents and returns the nearest turret or trigger
            // ancestor; the turret test runs first for each parent. For example, with screen,
            // relay, relay, sensor, steps 0 and 1 reach the relays and step 2 returns the sensor.
            // The visited set stops cycles, and the limit of 32 steps bounds long chains.
            HashSet<PowerItem> visited = new HashSet<PowerItem>();
            PowerItem child = monitorPowerItem;
            for (int steps = 0; steps < 32; steps++)
            {
                if (child == null || !visited.Add(child))
                {
                    return false;
                }

                PowerItem parent = child.Parent;
                if (parent == null)
                {
                    return false;
                }

                // The parent must list the child back; a one-sided link ends the search as not
                // found.
                if (parent.Children == null || !parent.Children.Contains(child))
                {
                    return false;
                }

                TileEntityPoweredRangedTrap parentTurret = parent.TileEntity as TileEntityPoweredRangedTrap;
                if (parentTurret != null)
                {
                    devicePowerItem = parent;
                    deviceTileEntity = parentTurret;
                    deviceType = ZombieCamConnectedDeviceType.AutoTurret;
                    return true;
                }

                TileEntityPoweredTrigger parentTrigger = parent.TileEntity as TileEntityPoweredTrigger;
                if (parentTrigger != null)
                {
                    devicePowerItem = parent;
                    deviceTileEntity = parentTrigger;
                    deviceType = ZombieCamConnectedDeviceType.MotionSensor;
                    return true;
                }

                child = parent;
            }

            return false;
        }

        internal static Transform GetBlockTransform(TileEntityPowered tileEntity)
        {
            return tileEntity == null ? null : tileEntity.BlockTransform;
        }

        internal static Transform FindMotionSensorCamera(Transform sensorRoot)
        {
            if (sensorRoot == null)
            {
                return null;
            }

            // Only the motion sensor controller identifies the correct panel subtree; stale
            // vanilla "camera" preview transforms must never win for new sensor links.
            MonoBehaviour[] scripts = sensorRoot.GetComponentsInChildren<MonoBehaviour>(true);
            // Compares only the simple type name, so a class with that name in any namespace
            // matches. Each match's subtree is searched, and the first one with a camera wins.
            for (int index = 0; index < scripts.Length; index++)
            {
                MonoBehaviour script = scripts[index];
                if (script == null)
                {
                    continue;
                }

                Type type = script.GetType();
                if (type == null || type.Name != "MotionSensorController")
                {
                    continue;
                }

                Transform camera = FindCameraTransform(script.transform);
                if (camera != null)
                {
                    return camera;
                }
            }
            return null;
        }

        internal static Transform FindCameraTransform(Transform deviceRoot)
        {
            if (deviceRoot == null)
            {
                return null;
            }

            // The array includes the root and inactive children. The first transform named
            // "camera", ignoring case, wins in the order Unity returns them.
            Transform[] transforms = deviceRoot.GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < transforms.Length; index++)
            {
                Transform candidate = transforms[index];
                if (candidate == null || !string.Equals(candidate.name, "camera", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return candidate;
            }

            return null;
        }

        private static TileEntityPowered GetPoweredTileEntity(WorldBase world, Vector3i blockPosition)
        {
            if (world == null)
                return null;
            MethodInfo method = GetTileEntityMethod(world.GetType());
            if (method == null)
                return null;
            // Reflection wraps the method's exceptions, so the innermost one is logged. A
            // successful read re-arms the warning, and a value that is not a TileEntityPowered
            // becomes null.
            try { object value = method.Invoke(world, new object[] { blockPosition }); lookupWarningLogged = false; return value as TileEntityPowered; }
            catch (Exception exception) { if (!lookupWarningLogged) { Exception inner = GetInnermostException(exception); Log.Warning("[ZombieCam] TileEntity bei " + blockPosition + " konnte nicht gelesen werden: " + inner.GetType().FullName + ": " + inner.Message); lookupWarningLogged = true; } return null; }
        }

        private static MethodInfo GetTileEntityMethod(Type worldType)
        {
            if (worldType == null) return null;
            // When no method was found, the cached method stays null, so every call searches again
            // while the warning is still logged only once.
            if (cachedWorldType == worldType && cachedGetTileEntityMethod != null) return cachedGetTileEntityMethod;
            cachedWorldType = worldType; cachedGetTileEntityMethod = null;
            for (Type type = worldType; type != null; type = type.BaseType)
                foreach (MethodInfo candidate in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!string.Equals(candidate.Name, "GetTileEntity", StringComparison.Ordinal)) continue;
                    ParameterInfo[] parameters = candidate.GetParameters();
                    // Only the first GetTileEntity with exactly one Vector3i parameter is taken,
                    // searching derived types first.
                    if (parameters.Length != 1 || parameters[0].ParameterType != typeof(Vector3i)) continue;
                    cachedGetTileEntityMethod = candidate; methodWarningLogged = false; return candidate;
                }
            if (!methodWarningLogged) { Log.Warning("[ZombieCam] GetTileEntity(Vector3i) wurde nicht gefunden."); methodWarningLogged = true; }
            return null;
        }

        private static Exception GetInnermostException(Exception exception)
        {
            Exception current = exception;
            // The exception passed in must not be null; the loop follows InnerException down to
            // the deepest one.
            while (current.InnerException != null)
                current = current.InnerException;
            return current;
        }

        private static void LogConnectionWarning(Vector3i monitorPosition, Exception exception)
        {
            if (connectionWarningLogged)
                return;

            Exception inner = GetInnermostException(exception);
            Log.Warning("[ZombieCam] Power-Link-Auflösung für Monitor bei " + monitorPosition + " ist fehlgeschlagen: " + inner.GetType().FullName + ": " + inner.Message);
            connectionWarningLogged = true;
        }
    }
}
