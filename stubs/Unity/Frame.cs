/*
 * Stand-in for Unity's player loop. The host calls Frame.Step once a frame: it advances
 * Time.unscaledTime, calls Update and then LateUpdate on every live, enabled behaviour of an active
 * object, then renders each enabled camera that has a target texture (its updateCount grows) and
 * calls OnPostRender on the behaviours of that camera's object.
 */
using System.Linq;

namespace UnityEngine
{
    public static class Frame
    {
        public static void Step(float seconds)
        {
            Time.unscaledTime += seconds;
            Send("Update");
            Send("LateUpdate");
            foreach (Camera camera in Object.FindLive<Camera>())
            {
                if (camera == null || !camera.enabled || !camera.gameObject.activeInHierarchy || camera.targetTexture == null)
                    continue;
                camera.targetTexture.IncrementUpdateCount();
                foreach (MonoBehaviour behaviour in camera.gameObject.components.OfType<MonoBehaviour>().ToArray())
                    behaviour.SendMessage("OnPostRender");
            }
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in Object.FindLive<MonoBehaviour>())
            {
                if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    behaviour.SendMessage(message);
            }
        }
    }
}
