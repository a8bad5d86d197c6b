/*
 * The start and the camera settings: InitMod applies every patch and loads settings.xml (writing
 * the defaults when it is missing or broken), and the settings window's choices are saved and
 * reach the screens that show a feed.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace ZombieCam.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Creates a fresh temp folder with a ZombieCam subfolder. The settings file is written
        /// only when text is given, so passing null tests the missing-file case.
        /// </summary>
        private static string NewDataFolder(string settings)
        {
            string folder = Path.Combine(Path.GetTempPath(), "ZombieCamStart-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "ZombieCam"));
            if (settings != null)
                File.WriteAllText(Path.Combine(folder, "ZombieCam", "settings.xml"), settings);
            return folder;
        }

        private static string SettingsText(string folder)
        {
            return File.ReadAllText(Path.Combine(folder, "ZombieCam", "settings.xml"));
        }

        /// <summary>
        /// Checks that each of the three methods carries a prefix owned by ZombieCam. The unlock
        /// skip checked in the menu tests rests on these patches. The default file written at start
        /// holds the Default profile and a 384x216 CRT size.
        /// </summary>
        [Fact]
        public void Start_AppliesEveryPatchOfTheMod_AndWritesDefaultSettings()
        {
            MethodBase[] patched =
            {
                typeof(LockManager).GetMethod("UnlockRequestLocal"),
                typeof(XUiC_PowerTriggerWindowGroup).GetMethod("OnClose"),
                typeof(XUiC_PowerRangedTrapWindowGroup).GetMethod("OnClose")
            };
            foreach (MethodBase method in patched)
                Assert.Contains(Harmony.GetPatchInfo(method).Prefixes, patch => patch.owner == "ZombieCam");
            Assert.Contains("<ResolutionProfile>Default</ResolutionProfile>", Game.SettingsAtStart);
            Assert.Contains("<CRTResolutionProfile>384x216</CRTResolutionProfile>", Game.SettingsAtStart);
        }

        [Fact]
        public void Start_LoadsBothSavedChoices()
        {
            // The settings are loaded into a fresh copy of the mod assembly, so static state from
            // other tests does not leak in. Its types are therefore reached by reflection. The
            // saved "ultra" loads as Ultra, and 640x360 resolves from the offered list.
            string folder = NewDataFolder("<ZombieCamSettings><ResolutionProfile>ultra</ResolutionProfile><CRTResolutionProfile>640x360</CRTResolutionProfile></ZombieCamSettings>");
            Assembly mod = Game.LoadSettingsInFreshCopy(folder);
            Type settings = mod.GetType("ZombieCam.ZombieCamResolutionSettings");
            object offered = mod.GetType("ZombieCam.ZombieCamCrtResolutionProfiles").GetMethod("ParseAvailable").Invoke(null, new object[] { "384x216;640x360", 384, 216 });
            object crt = settings.GetMethod("ResolveCrtProfile").Invoke(null, new[] { offered, 384, 216 });

            Assert.Equal("Ultra", settings.GetProperty("CurrentProfile").GetValue(null).ToString());
            Assert.Equal("640x360", crt.GetType().GetProperty("SettingName").GetValue(crt));
        }

        [Fact]
        public void Start_RewritesABrokenFileWithDefaults_AndCompletesAMissingCrtEntry()
        {
            // Unreadable XML is replaced by the defaults.
            string broken = NewDataFolder("<ZombieCamSettings><ResolutionProfile>High");
            Game.LoadSettingsInFreshCopy(broken);
            Assert.Contains("<ResolutionProfile>Default</ResolutionProfile>", SettingsText(broken));

            // An unknown profile name also rewrites the file with defaults, which discards the
            // saved 640x360 CRT size.
            string unknown = NewDataFolder("<ZombieCamSettings><ResolutionProfile>Cinema</ResolutionProfile><CRTResolutionProfile>640x360</CRTResolutionProfile></ZombieCamSettings>");
            Game.LoadSettingsInFreshCopy(unknown);
            Assert.Contains("<CRTResolutionProfile>384x216</CRTResolutionProfile>", SettingsText(unknown));

            // A file that only lacks the CRT entry keeps its High profile and gains the default
            // CRT size.
            string incomplete = NewDataFolder("<ZombieCamSettings><ResolutionProfile>High</ResolutionProfile></ZombieCamSettings>");
            Game.LoadSettingsInFreshCopy(incomplete);
            Assert.Contains("<ResolutionProfile>High</ResolutionProfile>", SettingsText(incomplete));
            Assert.Contains("<CRTResolutionProfile>384x216</CRTResolutionProfile>", SettingsText(incomplete));
        }

        /// <summary>
        /// The default profile is in use. The CRT row is hidden because this screen is not a CRT.
        /// </summary>
        [Fact]
        public void ProfileChoice_IsSavedAndGivesFeedScreensTexturesOfTheNewSize()
        {
            World world = Game.NewWorld();
            TileEntityPoweredTrigger sensor;
            Screen screen = Game.PlaceBelowSensor(world, out sensor);
            screen.TileEntity.IsPowered = true;
            Game.Step(1f);
            EntityPlayerLocal player = Game.NewPlayer();
            Assert.True(Game.Activate(world, screen, "zombiecamCmdSettings", player));
            XUiController window = ((XUiWindowGroup)player.PlayerUI.windowManager.GetWindow("zombiecamsettings")).Controller;
            Assert.False(window.GetChildById("crtRow").ViewComponent.IsVisible);

            // Next from Default is saved at once as High. The screen already showing a feed gets a
            // 1280x720 texture without a step, and the profile binding reads "High (1280 x 720)".
            window.GetChildById("profileNext").Pressed(0);
            Assert.Contains("<ResolutionProfile>High</ResolutionProfile>", File.ReadAllText(Game.SettingsFile));
            Assert.Equal(new[] { 1280, 720 }, new[] { screen.Texture.width, screen.Texture.height });
            string shown = null;
            Assert.True(window.GetChildByType<XUiC_ZombieCamSettings>().GetBindingValue(ref shown, "profile"));
            Assert.Equal("High (1280 x 720)", shown);

            // Two steps back go High to Default and then wrap to Extreme.
            window.GetChildById("profilePrevious").Pressed(0);
            window.GetChildById("profilePrevious").Pressed(0);
            Assert.Contains("<ResolutionProfile>Extreme</ResolutionProfile>", File.ReadAllText(Game.SettingsFile));
        }

        /// <summary>
        /// A CRT screen starts at 384x216. Passing the CRT block name to Activate shows the CRT
        /// row, and Next saves and applies 512x288. Two steps back from there land on 640 × 360, so
        /// stepping back wraps through the offered sizes. The binding shows × with spaces, while
        /// the file uses x.
        /// </summary>
        [Fact]
        public void CrtSizeChoice_StepsThroughTheOfferedSizes_AndTheCrtScreenTakesIt()
        {
            World world = Game.NewWorld();
            TileEntityPoweredTrigger sensor;
            Screen crt = Game.PlaceBelowSensor(world, out sensor, "zombiecamCRT", Game.TvModel("tvcrt"));
            crt.TileEntity.IsPowered = true;
            Game.Step(1f);
            Assert.Equal(new[] { 384, 216 }, new[] { crt.Texture.width, crt.Texture.height });

            EntityPlayerLocal player = Game.NewPlayer();
            Assert.True(Game.Activate(world, crt, "zombiecamCmdSettings", player, "zombiecamCRT"));
            XUiController window = ((XUiWindowGroup)player.PlayerUI.windowManager.GetWindow("zombiecamsettings")).Controller;
            Assert.True(window.GetChildById("crtRow").ViewComponent.IsVisible);

            window.GetChildById("crtNext").Pressed(0);
            Assert.Contains("<CRTResolutionProfile>512x288</CRTResolutionProfile>", File.ReadAllText(Game.SettingsFile));
            Assert.Equal(new[] { 512, 288 }, new[] { crt.Texture.width, crt.Texture.height });

            window.GetChildById("crtPrevious").Pressed(0);
            window.GetChildById("crtPrevious").Pressed(0);
            string shown = null;
            window.GetChildByType<XUiC_ZombieCamSettings>().GetBindingValue(ref shown, "crtsize");
            Assert.Equal("640 × 360", shown);
        }
    }
}
