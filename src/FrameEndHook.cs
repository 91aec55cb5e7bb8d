using UnityEngine;

namespace UltrakillTAS
{
    /// <summary>
    /// Placed with a very high execution order so LateUpdate runs after every
    /// other MonoBehaviour in the scene.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public sealed class FrameEndHook : MonoBehaviour
    {
        public System.Action OnEndFrame;

        void LateUpdate()
        {
            // Read once so clearing the field between the null check and the call is harmless.
            System.Action handler = OnEndFrame;
            if (handler != null) handler();
        }
    }
}
