/*
 * The rules that the jobs rest on: CRT sizes as text and their fallbacks, the profile cycle, the
 * conditions for re-triggering an Always sensor, and the shared feed lease's counting and validity.
 */
using UnityEngine;
using Xunit;

namespace ZombieCam.Tests
{
    public class RuleTests
    {
        [Fact]
        public void CrtSizes_ParseBothSeparators_AndFallBackInOrder()
        {
            int width, height;
            // TryParse trims the text and accepts both × and X as the separator. It rejects a
            // missing side, more than two parts, zero, negatives and empty text.
            Assert.True(ZombieCamCrtResolutionProfiles.TryParse(" 1280 × 720 ", out width, out height));
            Assert.Equal((1280, 720), (width, height));
            Assert.True(ZombieCamCrtResolutionProfiles.TryParse("640X360", out width, out height));
            foreach (string bad in new[] { "x720", "1280x", "720x3x2", "0x5", "-1x5", "" })
                Assert.False(ZombieCamCrtResolutionProfiles.TryParse(bad, out width, out height));

            // ParseAvailable splits on ';', ',' and '|'. It drops unparsable entries and repeats,
            // and keeps the first order: here "384x216;640x360,384x216|bad" gives 384x216 and
            // 640x360. With nothing valid it returns a single fallback built from the width and
            // height arguments. For null, 0 and 300 that fallback is "384x300", so a width of 0
            // becomes 384 while the height 300 is kept.
            ZombieCamCrtResolutionDefinition[] offered = ZombieCamCrtResolutionProfiles.ParseAvailable("384x216;640x360,384x216|bad", 1, 1);
            Assert.Equal(new[] { "384x216", "640x360" }, System.Array.ConvertAll(offered, size => size.SettingName));
            Assert.Equal("384x300", Assert.Single(ZombieCamCrtResolutionProfiles.ParseAvailable(null, 0, 300)).SettingName);

            ZombieCamCrtResolutionDefinition wide = new ZombieCamCrtResolutionDefinition(640, 360);
            ZombieCamCrtResolutionDefinition other = new ZombieCamCrtResolutionDefinition(800, 600);
            // Resolve returns the offered instance that matches the saved choice. Failing that, it
            // returns the offered entry matching the fallback size (384x216 gives offered[0]). If
            // the fallback is not offered either (1x1), it returns the first offered entry. With
            // no list at all it builds a new definition from the fallback, here "1x1".
            Assert.Same(offered[1], ZombieCamCrtResolutionProfiles.Resolve(offered, wide, 384, 216));
            Assert.Same(offered[0], ZombieCamCrtResolutionProfiles.Resolve(offered, other, 384, 216));
            Assert.Same(offered[0], ZombieCamCrtResolutionProfiles.Resolve(offered, other, 1, 1));
            Assert.Equal("1x1", ZombieCamCrtResolutionProfiles.Resolve(null, wide, 1, 1).SettingName);
            // IndexOf gives the matching position, and 0 when the size is not offered.
            Assert.Equal(1, ZombieCamCrtResolutionProfiles.IndexOf(offered, wide));
            Assert.Equal(0, ZombieCamCrtResolutionProfiles.IndexOf(offered, other));
        }

        [Fact]
        public void Profiles_WrapAtBothEnds_AndParseSavedNamesInAnyCase()
        {
            // Next and Previous wrap at both ends of the profile order. TryParse ignores case, and
            // on null it fails and still sets the output to Default.
            Assert.Equal(ZombieCamResolutionProfile.Default, ZombieCamResolutionProfiles.Next(ZombieCamResolutionProfile.Extreme));
            Assert.Equal(ZombieCamResolutionProfile.Extreme, ZombieCamResolutionProfiles.Previous(ZombieCamResolutionProfile.Default));
            ZombieCamResolutionProfile profile;
            Assert.True(ZombieCamResolutionProfiles.TryParse("veryhigh", out profile));
            Assert.Equal(ZombieCamResolutionProfile.VeryHigh, profile);
            Assert.False(ZombieCamResolutionProfiles.TryParse(null, out profile));
            Assert.Equal(ZombieCamResolutionProfile.Default, profile);
        }

        [Fact]
        public void AlwaysSensorRestore_NeedsAlwaysPoweredInactiveAndUntriggered()
        {
            World world = Game.NewWorld();
            TileEntityPoweredTrigger sensor = Game.PlaceSensor(world, new Vector3i(0, 2, 0));
            PowerTrigger trigger = (PowerTrigger)sensor.PowerItem;
            Vector3i position = trigger.Position;
            // RestoreIfNeeded triggers the sensor only when four things hold: the duration is
            // Always, the device type is MotionSensor, the trigger is inactive and it is powered.
            // Each failing condition is tried on its own below, and each leaves the sensor
            // untriggered.
            trigger.TriggerPowerDuration = PowerTrigger.TriggerPowerDurationTypes.Triggered;

            Assert.False(ZombieCamAlwaysMotionSensorRestore.RestoreIfNeeded(sensor, ZombieCamConnectedDeviceType.MotionSensor, position));
            trigger.TriggerPowerDuration = PowerTrigger.TriggerPowerDurationTypes.Always;
            Assert.False(ZombieCamAlwaysMotionSensorRestore.RestoreIfNeeded(sensor, ZombieCamConnectedDeviceType.AutoTurret, position));
            trigger.IsActive = true;
            Assert.False(ZombieCamAlwaysMotionSensorRestore.RestoreIfNeeded(sensor, ZombieCamConnectedDeviceType.MotionSensor, position));
            trigger.IsActive = false;
            trigger.IsPowered = false;
            Assert.False(ZombieCamAlwaysMotionSensorRestore.RestoreIfNeeded(sensor, ZombieCamConnectedDeviceType.MotionSensor, position));
            Assert.False(sensor.IsTriggered);

            trigger.IsPowered = true;
            Assert.True(ZombieCamAlwaysMotionSensorRestore.RestoreIfNeeded(sensor, ZombieCamConnectedDeviceType.MotionSensor, position));
            Assert.True(sensor.IsTriggered);
            // Once the sensor is triggered, a second call has nothing to restore and returns
            // false.
            Assert.False(ZombieCamAlwaysMotionSensorRestore.RestoreIfNeeded(sensor, ZombieCamConnectedDeviceType.MotionSensor, position));
        }

        [Fact]
        public void FeedLease_CountsEachRequestOnce_AndIsValidOnlyForItsOwnSource()
        {
            World world = Game.NewWorld();
            Transform source = new GameObject("camera").transform;
            Vector3i position = new Vector3i(3, 2, 1);
            ZombieCamConnectedDeviceType sensor = ZombieCamConnectedDeviceType.MotionSensor;
            // Two leases for the same world, position, type and source share one camera placed
            // under the source transform.
            ZombieCamSharedFeedLease first = ZombieCamSharedFeedManager.Acquire(world, position, sensor, source, 0, 0, false, null);
            ZombieCamSharedFeedLease second = ZombieCamSharedFeedManager.Acquire(world, position, sensor, source, 0, 0, false, null);
            Camera camera = source.GetComponentInChildren<Camera>(true);
            RenderTexture texture;

            // Requests are counted once per lease, so first's repeated true counts once. Second's
            // true then false leaves only first requesting, which keeps the camera enabled. The
            // camera turns off when first withdraws too.
            Assert.True(first.TrySetFeedRequested(true, out texture));
            first.TrySetFeedRequested(true, out texture);
            second.TrySetFeedRequested(true, out texture);
            second.TrySetFeedRequested(false, out texture);
            Assert.True(camera.enabled);
            first.TrySetFeedRequested(false, out texture);
            Assert.False(camera.enabled);

            // A lease is valid only for the same world, position, device type and transform
            // instance. A new transform with the same name does not count.
            Assert.True(first.IsValid(world, position, sensor, source));
            Assert.False(first.IsValid(world, new Vector3i(3, 2, 2), sensor, source));
            Assert.False(first.IsValid(world, position, ZombieCamConnectedDeviceType.AutoTurret, source));
            Assert.False(first.IsValid(world, position, sensor, new GameObject("camera").transform));
            Assert.False(first.IsValid(new World(), position, sensor, source));

            // Releasing first twice does not drop second's share. The camera, a Unity object,
            // survives until second releases and then compares equal to null. A None device type
            // gives no lease at all.
            first.Release();
            first.Release();
            Assert.False(first.IsValid(world, position, sensor, source));
            Assert.True(camera != null);
            second.Release();
            Assert.True(camera == null);
            Assert.Null(ZombieCamSharedFeedManager.Acquire(world, position, ZombieCamConnectedDeviceType.None, source, 0, 0, false, null));
        }
    }
}
