/*
 * Stand-in for the game's device and prefab components that the mod looks for in block models:
 * the turret controller and its fire controller, the motion sensor controller, the laptop's light
 * controllers (found by type name) and the game's AudioPlayer. Their state is plain and set by the
 * host.
 */
using UnityEngine;

public class AutoTurretController : MonoBehaviour
{
    public bool IsOn;
    public AutoTurretFireController FireController;
}

public class AutoTurretFireController : MonoBehaviour
{
    public bool hasTarget;
}

public class MotionSensorController : MonoBehaviour
{
}

public class UpdateLightOnAllMaterials : MonoBehaviour
{
}

public class LightLOD : MonoBehaviour
{
}

namespace Audio
{
    public class AudioPlayer : MonoBehaviour
    {
        public string soundName;
        public bool playOnDemand;
        public bool queuedForPlaying;
        public bool isPlaying;

        public void StopAudio()
        {
            isPlaying = false;
        }
    }
}
