/*
 * Opens the targeting window of the auto turret that a screen block is wired below. Open binds the
 * mod's own ranged-trap window group to the linked turret's tile entity through the options menu's
 * reflection helper and records the group controller. The close patch around the ranged-trap
 * window group's OnClose counts a close scope for that recorded controller, as the options menu
 * does, and marks every ranged-trap close while it runs. While the recorded controller closes, the
 * unlock request is skipped, since opening from the screen took no lock; a turret window opened
 * the normal way still unlocks.
 */
using System.Collections.Generic;

namespace ZombieCam
{
    internal static class ZombieCamTurretTargetingMenu
    {
        private const string WindowGroupName = "zombiecamturrettargeting";
        private static object activeGroupController;
        private static int closeScopeDepth;
        /// <summary>
        /// Ranged-trap closes in progress, innermost on top; true where the close is the recorded
        /// controller's own.
        /// </summary>
        private static readonly Stack<bool> rangedTrapCloses = new Stack<bool>();

        internal static bool SuppressUnlockRequest { get { return closeScopeDepth > 0; } }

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
            if (closeScopeDepth < 0)
                closeScopeDepth = 0;
            if (closeScopeDepth == 0)
                activeGroupController = null;
        }

        internal static void BeginRangedTrapClose(bool enteredScope)
        {
            rangedTrapCloses.Push(enteredScope);
        }

        internal static void EndRangedTrapClose()
        {
            if (rangedTrapCloses.Count > 0)
                rangedTrapCloses.Pop();
        }

        /// <summary>
        /// The innermost ranged-trap close decides: the menu's own close runs no unlock request,
        /// any other close, and any unlock outside a close, runs it.
        /// </summary>
        internal static bool ShouldRunUnlockRequest()
        {
            return rangedTrapCloses.Count == 0 || !rangedTrapCloses.Peek();
        }

        public static bool Open(WorldBase world, Vector3i monitorPosition, EntityPlayerLocal player)
        {
            if (world == null || player == null || player.PlayerUI == null || player.PlayerUI.windowManager == null)
                return false;
            Vector3i turretPosition; TileEntityPoweredRangedTrap turretTileEntity;
            // On a client this waits for the server's answer, like the options menu.
            if (!ZombieCamPowerLink.TryGetConnectedTurret(world, monitorPosition, out turretPosition, out turretTileEntity))
                return false;

            XUiWindowGroup windowGroup = player.PlayerUI.windowManager.GetWindow(WindowGroupName) as XUiWindowGroup;
            if (windowGroup == null || windowGroup.Controller == null)
                return false;

            if (!ZombieCamOptionsMenu.SetTileEntity(windowGroup.Controller, turretTileEntity))
                return false;
            activeGroupController = windowGroup.Controller;
            player.PlayerUI.windowManager.Open(WindowGroupName, true);
            return true;
        }
    }
}
