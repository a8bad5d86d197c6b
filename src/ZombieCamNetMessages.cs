/*
 * Device kinds a camera can link to, and the result of a link lookup.
 */
using Audio;
using UnityEngine;

namespace ZombieCam;

internal enum ZombieCamConnectedDeviceType
{
    None,
    MotionSensor,
    AutoTurret
}

internal struct ZombieCamLinkResult
{
    public bool Found;
    public Vector3i DevicePosition;
    public ZombieCamConnectedDeviceType DeviceType;
}
