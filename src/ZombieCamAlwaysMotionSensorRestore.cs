/*
 * Sets IsTriggered back to true on a powered motion sensor whose power duration is Always, when
 * the world holds it untriggered and inactive. The server's link-request handler calls it whenever
 * a lookup finds a motion sensor. It returns true only when it set the flag, and false for other
 * device types, non-trigger tile entities, any other sensor state or an exception.
 */
using System;

namespace ZombieCam
{
    internal static class ZombieCamAlwaysMotionSensorRestore
    {
        public static bool RestoreIfNeeded(
            TileEntityPowered deviceTileEntity,
            ZombieCamConnectedDeviceType deviceType,
            Vector3i devicePosition)
        {
            if (deviceType != ZombieCamConnectedDeviceType.MotionSensor)
            {
                return false;
            }

            TileEntityPoweredTrigger triggerTileEntity = deviceTileEntity as TileEntityPoweredTrigger;
            if (triggerTileEntity == null)
            {
                return false;
            }

            PowerTrigger powerTrigger = triggerTileEntity.GetPowerItem() as PowerTrigger;
            // Every condition must hold: Always duration, powered, not active and not already
            // triggered. Sensors in any other state, including other duration settings, are left
            // alone.
            if (powerTrigger == null ||
                powerTrigger.TriggerPowerDuration != PowerTrigger.TriggerPowerDurationTypes.Always ||
                !powerTrigger.IsPowered ||
                powerTrigger.IsActive ||
                triggerTileEntity.IsTriggered)
            {
                return false;
            }

            try
            {
                // The world reloads this tile entity with IsTriggered=false after a Power Duration=Always join or reload.
                triggerTileEntity.IsTriggered = true;
                // The message is logged each time the flag is set.
                Log.Out("[ZombieCam] Motion Sensor bei " + devicePosition + " mit Power Duration=Always nach Rejoin/Reload erneut aktiviert.");
                return true;
            }
            catch (Exception exception)
            {
                Log.Warning("[ZombieCam] Power Duration=Always konnte für Motion Sensor bei " + devicePosition + " nicht wiederhergestellt werden: " + exception);
                return false;
            }
        }
    }
}
