using System;
using UnityEngine;

namespace UltrakillTAS
{
    /// <summary>
    /// Added to an object a savestate load has just created. The object's own Awake, OnEnable and
    /// Start may overwrite the values the load set, so Reapply runs once more at the object's first
    /// LateUpdate, after all of them, and the finalizer then removes itself.
    /// </summary>
    public sealed class RespawnFinalizer : MonoBehaviour
    {
        public Action Reapply;

        private void LateUpdate()
        {
            // Cleared before the call, so a callback that throws is never run a second time.
            Action reapply = Reapply;
            Reapply = null;
            try
            {
                if (reapply != null) reapply();
            }
            catch (Exception e)
            {
                Plugin plugin = Plugin.Instance;
                if (!ReferenceEquals(plugin, null)) plugin.LogWarning("Respawn finalizer on " + name + " failed: " + e.Message);
            }
            Destroy(this);
        }
    }
}
