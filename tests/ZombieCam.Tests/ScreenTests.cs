/*
 * Screens in single player: a sensor screen, a turret screen, screens sharing one feed, the CRT
 * compatibility mode and the laptop backlight, and the rules they rest on (the cable walk, the
 * screen renderer search, a device without a camera).
 */
using Audio;
using UnityEngine;
using Xunit;

namespace ZombieCam.Tests
{
    public class ScreenTests
    {
        /// <summary>
        /// Walks one screen through its three states. Unwired it shows no-signal. Wired but
        /// unpowered it shows black. Powered it shows feed, at 768 pixels wide under the default
        /// profile. Removing power returns it to black even though the sensor stays triggered.
        /// </summary>
        [Fact]
        public void SensorScreen_ShowsNoSignalBlackAndFeed()
        {
            World world = Game.NewWorld();
            TileEntityPoweredTrigger sensor = Game.PlaceSensor(world, new Vector3i(0, 2, 0));
            Screen screen = Game.PlaceScreen(world, new Vector3i(0, 1, 0));
            Game.Step(1f);
            Assert.Equal("no-signal", screen.Shows);

            Game.Wire(sensor, screen.TileEntity);
            Game.Step(1f);
            Assert.Equal("black", screen.Shows);

            sensor.IsTriggered = true;
            screen.TileEntity.IsPowered = true;
            Game.Step(1f);
            Assert.Equal("feed", screen.Shows);
            Assert.Equal(768, screen.Texture.width);

            screen.TileEntity.IsPowered = false;
            Game.Step(1f);
            Assert.Equal("black", screen.Shows);
        }

        /// <summary>
        /// A turret screen shows feed only while the turret's fire controller has a target, and for
        /// a hold time after. Five seconds after the target is lost it still shows feed. Eleven
        /// seconds after, it is black, which puts the hold at about ten seconds.
        /// </summary>
        [Fact]
        public void TurretScreen_ShowsFeedWhileTargetingAndTenSecondsAfter()
        {
            World world = Game.NewWorld();
            TileEntityPoweredRangedTrap turret;
            AutoTurretController controller = Game.PlaceTurret(world, new Vector3i(5, 2, 0), out turret);
            Screen screen = Game.PlaceScreen(world, new Vector3i(5, 1, 0));
            Game.Wire(turret, screen.TileEntity);
            Game.Step(1f);
            Assert.Equal("black", screen.Shows);

            controller.FireController.hasTarget = true;
            Game.Step(1f);
            Assert.Equal("feed", screen.Shows);

            controller.FireController.hasTarget = false;
            Game.Step(5f);
            Assert.Equal("feed", screen.Shows);
            Game.Step(6f);
            Assert.Equal("black", screen.Shows);
        }

        /// <summary>
        /// Three screens wired to one sensor. Only one camera is created under the sensor's block,
        /// and it stays disabled until some screen is powered. The TV draws straight from the
        /// camera's target texture. The two laptops share one 512x288 texture, whose rising
        /// updateCount shows it is refreshed from the camera each step.
        /// </summary>
        [Fact]
        public void ScreensOnOneSensor_ShareOneCameraAndOneTexturePerSize()
        {
            World world = Game.NewWorld();
            TileEntityPoweredTrigger sensor = Game.PlaceSensor(world, new Vector3i(0, 3, 0));
            Screen tv = Game.PlaceScreen(world, new Vector3i(0, 1, 0));
            Screen laptop = Game.PlaceScreen(world, new Vector3i(1, 1, 0), "zombiecamLaptop", Game.TvModel("laptop"));
            Screen secondLaptop = Game.PlaceScreen(world, new Vector3i(2, 1, 0), "zombiecamLaptop", Game.TvModel("laptop"));
            foreach (Screen screen in new[] { tv, laptop, secondLaptop })
                Game.Wire(sensor, screen.TileEntity);
            Game.Step(1f);

            Camera camera = Assert.Single(sensor.BlockTransform.GetComponentsInChildren<Camera>(true));
            Assert.False(camera.enabled);

            tv.TileEntity.IsPowered = laptop.TileEntity.IsPowered = secondLaptop.TileEntity.IsPowered = true;
            Game.Step(1f);
            Assert.True(camera.enabled);
            Assert.Same(camera.targetTexture, tv.Texture);
            Assert.Equal(new[] { 512, 288 }, new[] { laptop.Texture.width, laptop.Texture.height });
            Assert.Same(laptop.Texture, secondLaptop.Texture);
            uint refreshed = laptop.Texture.updateCount;
            Game.Step(1f);
            Assert.True(laptop.Texture.updateCount > refreshed);

            // Ownership follows the screens. The laptop texture lives until the last laptop model
            // is destroyed, and the camera lives until the TV, the last screen, is gone.
            Texture laptopTexture = laptop.Texture;
            Object.Destroy(laptop.Model);
            Assert.True(laptopTexture != null);
            Object.Destroy(secondLaptop.Model);
            Assert.True(laptopTexture == null);

            Object.Destroy(tv.Model);
            Assert.True(camera == null);
        }

        /// <summary>
        /// The camera is enabled only while a screen requests the feed. Once it is disabled, a
        /// further step leaves the texture's updateCount unchanged. Placing a screen in a different
        /// World ends the old session and destroys its camera.
        /// </summary>
        [Fact]
        public void FeedCamera_RendersOnlyWhileRequested_AndANewWorldStartsANewSession()
        {
            World world = Game.NewWorld();
            TileEntityPoweredTrigger sensor;
            Screen screen = Game.PlaceBelowSensor(world, out sensor);
            screen.TileEntity.IsPowered = true;
            Game.Step(1f);
            Camera camera = sensor.BlockTransform.GetComponentInChildren<Camera>(true);
            Assert.True(camera.enabled);

            screen.TileEntity.IsPowered = false;
            Game.Step(1f);
            Assert.False(camera.enabled);
            uint rendered = camera.targetTexture.updateCount;
            Game.Step(1f);
            Assert.Equal(rendered, camera.targetTexture.updateCount);

            Game.PlaceScreen(new World(), new Vector3i(0, 1, 0));
            Assert.True(camera == null);
        }

        /// <summary>
        /// In compatibility mode the CRT model's lights are all turned off, including one on a
        /// child object. Its AudioSource is muted, stopped and disabled, and the AudioPlayer named
        /// tvcrt_lp is stopped and disabled. Another AudioPlayer, tv_click, stays enabled, so only
        /// the loop is targeted.
        /// </summary>
        [Fact]
        public void CrtScreen_InCompatibilityMode_SuppressesLightsAndItsSound_AndRestoresThemOnRemoval()
        {
            World world = Game.NewWorld();
            GameObject model = Game.TvModel("tvcrt");
            Light glow = Game.Child(model, "Glow").AddComponent<Light>();
            AudioSource hum = model.AddComponent<AudioSource>();
            hum.Play();
            AudioPlayer loop = model.AddComponent<AudioPlayer>();
            loop.soundName = "tvcrt_lp";
            loop.isPlaying = true;
            AudioPlayer click = model.AddComponent<AudioPlayer>();
            click.soundName = "tv_click";
            Light mainLight = model.transform.GetComponentInChildren<Light>(true);

            Game.PlaceScreen(world, new Vector3i(0, 1, 0), "zombiecamCRT", model);
            Game.Step(1f);
            Assert.False(mainLight.enabled || glow.enabled);
            Assert.True(hum.mute && !hum.isPlaying && !hum.enabled);
            Assert.False(loop.isPlaying || loop.enabled);
            Assert.True(click.enabled);

            // Destroying the model restores the enabled and mute flags and clears playOnDemand on
            // the loop. Playback itself is not checked.
            Object.Destroy(model);
            Assert.True(mainLight.enabled && glow.enabled && hum.enabled && !hum.mute);
            Assert.True(loop.enabled && !loop.playOnDemand);
        }

        /// <summary>
        /// While the feed is shown, the laptop's main light stays on at intensity 0.5 and the
        /// material light updater is disabled. Unpowered, the light is disabled and its object
        /// deactivated. Removal sets the intensity back to 2 and re-enables all three.
        /// </summary>
        [Fact]
        public void LaptopScreen_DimsItsMainLightForTheFeed_AndRestoresItOnRemoval()
        {
            World world = Game.NewWorld();
            GameObject model = Game.TvModel("laptop_open");
            UpdateLightOnAllMaterials materialLights = model.AddComponent<UpdateLightOnAllMaterials>();
            Light mainLight = model.transform.GetComponentInChildren<Light>(true);
            TileEntityPoweredTrigger sensor;
            Screen screen = Game.PlaceBelowSensor(world, out sensor, "zombiecamLaptop", model);
            screen.TileEntity.IsPowered = true;
            Game.Step(1f);
            Assert.Equal(0.5f, mainLight.intensity);
            Assert.True(mainLight.enabled && mainLight.gameObject.activeSelf);
            Assert.False(materialLights.enabled);

            screen.TileEntity.IsPowered = false;
            Game.Step(1f);
            Assert.False(mainLight.enabled || mainLight.gameObject.activeSelf);

            Object.Destroy(model);
            Assert.Equal(2f, mainLight.intensity);
            Assert.True(mainLight.enabled && mainLight.gameObject.activeSelf && materialLights.enabled);
        }

        [Fact]
        public void CableWalk_FindsTheNearestDeviceThroughRelays_AndStopsAtOneSidedLinks()
        {
            World world = Game.NewWorld();
            TileEntityPoweredTrigger sensor = Game.PlaceSensor(world, new Vector3i(0, 4, 0));
            TileEntityPoweredRangedTrap turret;
            Game.PlaceTurret(world, new Vector3i(0, 3, 0), out turret);
            Screen relay = Game.PlaceScreen(world, new Vector3i(0, 2, 0));
            Screen screen = Game.PlaceScreen(world, new Vector3i(0, 1, 0));
            Game.Wire(sensor, relay.TileEntity);
            Game.Wire(relay.TileEntity, screen.TileEntity);
            Vector3i device;
            TileEntityPowered tileEntity;
            ZombieCamConnectedDeviceType type;

            Assert.True(ZombieCamPowerLink.TryGetConnectedDevice(world, screen.Position, out device, out tileEntity, out type));
            Assert.Equal((sensor, ZombieCamConnectedDeviceType.MotionSensor), (tileEntity, type));

            // The relay's Parent is repointed to the turret, and the turret lists the relay as a
            // child. The walk now follows Parent and finds the turret at (0,3,0).
            relay.TileEntity.PowerItem.Parent = turret.PowerItem;
            turret.PowerItem.Children.Add(relay.TileEntity.PowerItem);
            Assert.True(ZombieCamPowerLink.TryGetConnectedDevice(world, screen.Position, out device, out tileEntity, out type));
            Assert.Equal((new Vector3i(0, 3, 0), ZombieCamConnectedDeviceType.AutoTurret), (device, type));

            // Clearing the turret's children leaves a one-sided link: the relay still names the
            // turret as its parent, but the turret no longer lists it. The walk fails, even though
            // the sensor may still list the relay, and the screen falls back to no-signal.
            turret.PowerItem.Children.Clear();
            Assert.False(ZombieCamPowerLink.TryGetConnectedDevice(world, screen.Position, out device, out tileEntity, out type));
            Game.Step(1f);
            Assert.Equal("no-signal", screen.Shows);
        }

        /// <summary>
        /// Removing the sensor's MotionSensorController leaves no camera to use. The screen
        /// therefore stays black even though it is wired and powered.
        /// </summary>
        [Fact]
        public void DeviceWithoutACamera_LeavesTheScreenBlack()
        {
            World world = Game.NewWorld();
            TileEntityPoweredTrigger sensor = Game.PlaceSensor(world, new Vector3i(0, 2, 0));
            Object.Destroy(sensor.BlockTransform.GetComponentInChildren<MotionSensorController>(true));
            Screen screen = Game.PlaceScreen(world, new Vector3i(0, 1, 0));
            Game.Wire(sensor, screen.TileEntity);
            screen.TileEntity.IsPowered = true;
            Game.Step(1f);
            Assert.Equal("black", screen.Shows);
        }

        /// <summary>
        /// The renderers named Screen_LOD0 and Screen_LOD1 both get one shared replacement material
        /// whose name starts with ZombieCam_NoSignal. Case_LOD0 carries the very same original
        /// material yet keeps it, so the choice rests on the renderer's name. Destroying the model
        /// puts the original back.
        /// </summary>
        [Fact]
        public void ScreenSearch_SwapsEveryLodScreen_AndAModelWithoutAScreenIsLeftAlone()
        {
            World world = Game.NewWorld();
            GameObject model = new GameObject("tvCrt");
            Material original = new Material(Game.ScreenShader) { name = "ScreenFlicker" };
            Renderer lod0 = Game.Child(model, "Screen_LOD0").AddComponent<Renderer>();
            Renderer lod1 = Game.Child(model, "Screen_LOD1").AddComponent<Renderer>();
            Renderer case0 = Game.Child(model, "Case_LOD0").AddComponent<Renderer>();
            lod0.sharedMaterial = lod1.sharedMaterial = case0.sharedMaterial = original;
            Game.PlaceScreen(world, new Vector3i(0, 1, 0), "zombiecamTV", model);
            Game.Step(1f);
            Assert.StartsWith("ZombieCam_NoSignal", lod1.sharedMaterial.name);
            Assert.Same(lod0.sharedMaterial, lod1.sharedMaterial);
            Assert.Same(original, case0.sharedMaterial);
            Object.Destroy(model);
            Assert.Same(original, lod1.sharedMaterial);

            // A model with no screen renderer is left as it was: its body keeps the Standard
            // shader.
            GameObject bare = new GameObject("radio");
            Renderer body = Game.Child(bare, "Body").AddComponent<Renderer>();
            body.sharedMaterial = new Material(Shader.Find("Standard"));
            Game.PlaceScreen(world, new Vector3i(0, 2, 0), "zombiecamTV", bare);
            Game.Step(1f);
            Assert.Equal("Standard", body.sharedMaterial.shader.name);
        }
    }
}
