/*
 * The screen's activation commands: the linked sensor's options and the linked turret's
 * targeting open bound to that device and close without an unlock request, while the game's own
 * windows still unlock; a screen without such a device says so.
 */
using Xunit;

namespace ZombieCam.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// Puts a screen directly under a sensor and opens the sensor's options through the screen.
        /// The window must be bound to that very sensor object, and its camera preview must stay
        /// hidden. Closing it must add no unlock request, while the game's own trigger window still
        /// adds one.
        /// </summary>
        [Fact]
        public void SensorOptions_OpenBoundToTheSensorWithoutPreview_AndCloseWithoutUnlocking()
        {
            World world = Game.NewWorld();
            TileEntityPoweredTrigger sensor;
            Screen screen = Game.PlaceBelowSensor(world, out sensor);
            EntityPlayerLocal player = Game.NewPlayer();
            GUIWindowManager windows = player.PlayerUI.windowManager;

            // Activate returns true only when the command opened its window. The window group's
            // controller is cast so the tile entity it was bound to can be compared by reference.
            Assert.True(Game.Activate(world, screen, "zombiecamCmdOptions", player));
            XUiC_PowerTriggerWindowGroup options = (XUiC_PowerTriggerWindowGroup)((XUiWindowGroup)windows.GetWindow("zombiecamoptions")).Controller;
            Assert.True(windows.IsWindowOpen("zombiecamoptions"));
            Assert.Same(sensor, options.TileEntity);
            // The options window reuses the power trigger window group, so its camera child exists
            // but is expected to be hidden here.
            Assert.False(options.GetChildByType<XUiC_CameraWindow>().ViewComponent.IsVisible);

            // The count is taken just before the close and compared afterwards, so requests made
            // during setup do not affect the check.
            int unlocks = LockManager.UnlockRequests.Count;
            windows.Close("zombiecamoptions");
            Assert.Equal(unlocks, LockManager.UnlockRequests.Count);

            // The control case is the game's own power trigger window, bound to the same sensor.
            // Its close must still add exactly one unlock request, which shows that the skip
            // applies only to the mod's window.
            windows.Add(new XUiWindowGroup { Id = "powertrigger", Controller = new XUiC_PowerTriggerWindowGroup { TileEntity = sensor } });
            windows.Open("powertrigger", true);
            windows.Close("powertrigger");
            Assert.Equal(unlocks + 1, LockManager.UnlockRequests.Count);

            // Targeting needs a turret. On a sensor screen the command fails and leaves the
            // localized no-device message as the player's tooltip.
            Assert.False(Game.Activate(world, screen, "zombiecamCmdTargeting", player));
            Assert.Equal(Localization.Get("zombiecamNoDeviceLinked"), player.LastTooltip);
        }

        /// <summary>
        /// The turret version of the sensor test. A turret sits one block above the screen and is
        /// wired to it explicitly, because the two are placed separately.
        /// </summary>
        [Fact]
        public void TurretTargeting_OpensBoundToTheTurret_AndClosesWithoutUnlocking()
        {
            World world = Game.NewWorld();
            TileEntityPoweredRangedTrap turret;
            Game.PlaceTurret(world, new Vector3i(0, 2, 0), out turret);
            Screen screen = Game.PlaceScreen(world, new Vector3i(0, 1, 0));
            Game.Wire(turret, screen.TileEntity);
            EntityPlayerLocal player = Game.NewPlayer();
            GUIWindowManager windows = player.PlayerUI.windowManager;

            Assert.True(Game.Activate(world, screen, "zombiecamCmdTargeting", player));
            XUiC_PowerRangedTrapWindowGroup targeting = (XUiC_PowerRangedTrapWindowGroup)((XUiWindowGroup)windows.GetWindow("zombiecamturrettargeting")).Controller;
            Assert.True(windows.IsWindowOpen("zombiecamturrettargeting"));
            Assert.Same(turret, targeting.TileEntity);

            int unlocks = LockManager.UnlockRequests.Count;
            windows.Close("zombiecamturrettargeting");
            Assert.Equal(unlocks, LockManager.UnlockRequests.Count);

            // This is the control with the game's own ranged trap window, bound to the same
            // turret. Its close must add one unlock request.
            windows.Add(new XUiWindowGroup { Id = "powerrangedtrap", Controller = new XUiC_PowerRangedTrapWindowGroup { TileEntity = turret } });
            windows.Open("powerrangedtrap", true);
            windows.Close("powerrangedtrap");
            Assert.Equal(unlocks + 1, LockManager.UnlockRequests.Count);

            // A screen four blocks away that was never wired has no device, so targeting fails.
            // Options fail on a turret screen, because options belong to a sensor.
            Assert.False(Game.Activate(world, Game.PlaceScreen(world, new Vector3i(4, 1, 0)), "zombiecamCmdTargeting", player));
            Assert.False(Game.Activate(world, screen, "zombiecamCmdOptions", player));
        }

        /// <summary>
        /// Begin pushes whether the close belongs to the menu, and the check reads only the
        /// innermost entry. Trace: start empty gives run; Begin(true) gives skip; a nested
        /// Begin(false) gives run; one End returns to the true level, so skip; a second End empties
        /// it, so run. A third End with nothing open leaves the answer at run.
        /// </summary>
        [Fact]
        public void UnlockRequest_IsSkippedOnlyWhileTheMenusOwnRangedTrapCloseIsInnermost()
        {
            Assert.True(ZombieCamTurretTargetingMenu.ShouldRunUnlockRequest());
            ZombieCamTurretTargetingMenu.BeginRangedTrapClose(true);
            Assert.False(ZombieCamTurretTargetingMenu.ShouldRunUnlockRequest());
            ZombieCamTurretTargetingMenu.BeginRangedTrapClose(false);
            Assert.True(ZombieCamTurretTargetingMenu.ShouldRunUnlockRequest());
            ZombieCamTurretTargetingMenu.EndRangedTrapClose();
            Assert.False(ZombieCamTurretTargetingMenu.ShouldRunUnlockRequest());
            ZombieCamTurretTargetingMenu.EndRangedTrapClose();
            ZombieCamTurretTargetingMenu.EndRangedTrapClose();
            Assert.True(ZombieCamTurretTargetingMenu.ShouldRunUnlockRequest());
        }
    }
}
