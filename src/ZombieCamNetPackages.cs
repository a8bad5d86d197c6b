/*
 * Carries one link lookup between client and server. The client sends a screen position in
 * NetPackageZcLinkRequest. The server resolves the link through ZombieCamPowerLink, may restore a
 * motion sensor's Always state, and replies to the sender with NetPackageZcLinkResponse. The
 * client then hands that reply to ZombieCamLinkCache.Store. In each class, read must consume
 * fields in exactly the order that write emits them after the base data, and GetLength matches
 * that byte count.
 */
using System;
using UnityEngine.Scripting;

namespace ZombieCam
{
    [Preserve]
    public sealed class NetPackageZcLinkRequest : NetPackage
    {
        private Vector3i monitorPosition;

        internal NetPackageZcLinkRequest Setup(Vector3i position)
        {
            monitorPosition = position;
            return this;
        }

        public override void read(PooledBinaryReader reader)
        {
            // Three 32-bit ints in x, y, z order, mirroring write.
            monitorPosition = new Vector3i(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
        }

        public override void write(PooledBinaryWriter writer)
        {
            base.write(writer);
            writer.Write(monitorPosition.x);
            writer.Write(monitorPosition.y);
            writer.Write(monitorPosition.z);
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            // Only a world that is not remote, meaning the server, resolves requests; stray
            // requests on a client are ignored without a reply.
            if (world == null || world.IsRemote())
            {
                return;
            }

            try
            {
                Vector3i devicePosition;
                TileEntityPowered deviceTileEntity;
                ZombieCamConnectedDeviceType deviceType;
                // This runs where the connection is the server, so the call walks the wiring
                // locally instead of going through the client cache.
                bool found = ZombieCamPowerLink.TryGetConnectedDevice(
                    world,
                    monitorPosition,
                    out devicePosition,
                    out deviceTileEntity,
                    out deviceType);

                if (found)
                {
                    // Each lookup of a motion-sensor link also gives the server a chance to
                    // re-trigger a sensor that was reloaded untriggered.
                    ZombieCamAlwaysMotionSensorRestore.RestoreIfNeeded(
                        deviceTileEntity,
                        deviceType,
                        devicePosition);
                }

                // A reply is sent even when no device is found; it then carries a default position
                // and None. This lets the client record a resolved "no link" and stop reporting it
                // as pending.
                NetPackageZcLinkResponse response = NetPackageManager.GetPackage<NetPackageZcLinkResponse>()
                    .Setup(monitorPosition, found, devicePosition, deviceType);

                // Without a sender, no reply is sent; the client's cache simply requests again
                // after its interval.
                if (Sender != null)
                {
                    Sender.SendPackage(response);
                }
            }
            catch (Exception exception)
            {
                // On failure only a warning is logged and no reply is sent, so the client keeps
                // retrying at the unresolved interval.
                Log.Warning("[ZombieCam] Fehler bei NetPackageZcLinkRequest.ProcessPackage: " + exception);
            }
        }

        public override int GetLength()
        {
            // 12 bytes: three 4-byte ints.
            return 12;
        }
    }

    [Preserve]
    public sealed class NetPackageZcLinkResponse : NetPackage
    {
        private Vector3i monitorPosition;
        private bool found;
        private Vector3i devicePosition;
        private ZombieCamConnectedDeviceType deviceType;

        internal NetPackageZcLinkResponse Setup(Vector3i monitorPositionValue, bool foundValue, Vector3i devicePositionValue, ZombieCamConnectedDeviceType deviceTypeValue)
        {
            monitorPosition = monitorPositionValue;
            found = foundValue;
            devicePosition = devicePositionValue;
            deviceType = deviceTypeValue;
            return this;
        }

        public override void read(PooledBinaryReader reader)
        {
            monitorPosition = new Vector3i(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
            found = reader.ReadBoolean();
            devicePosition = new Vector3i(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
            // The device type travels as one byte, so its enum values must stay within 0 to 255.
            deviceType = (ZombieCamConnectedDeviceType)reader.ReadByte();
        }

        public override void write(PooledBinaryWriter writer)
        {
            base.write(writer);
            writer.Write(monitorPosition.x);
            writer.Write(monitorPosition.y);
            writer.Write(monitorPosition.z);
            writer.Write(found);
            writer.Write(devicePosition.x);
            writer.Write(devicePosition.y);
            writer.Write(devicePosition.z);
            writer.Write((byte)deviceType);
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // Store may still discard this answer if the screen was released or the session
            // changed since the request.
            ZombieCamLinkCache.Store(world, connection, monitorPosition, new ZombieCamLinkResult
            {
                Found = found,
                DevicePosition = devicePosition,
                DeviceType = deviceType,
            });
        }

        public override int GetLength()
        {
            // 26 bytes: 12 for the screen position, 1 for the found flag, 12 for the device
            // position and 1 for the type byte.
            return 26;
        }
    }
}
