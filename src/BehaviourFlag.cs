using UnityEngine;

namespace UltrakillTAS
{
    /// <summary>
    /// A behaviour and whether it was enabled at capture.
    /// </summary>
    public sealed class BehaviourFlag
    {
        public Behaviour Behaviour;
        public bool Enabled;
    }
}
