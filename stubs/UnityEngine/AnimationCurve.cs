// Stand-in for Unity's AnimationCurve, Keyframe and WrapMode (UnityEngine): keys and wrap modes kept as set.
using System;

namespace UnityEngine
{
    public enum WrapMode { Loop = 2, Default = 0, ClampForever = 8, Clamp = 1 }

    [Serializable]
    public struct Keyframe
    {
        /// <summary>
        /// Only time and value are kept here, while Unity's Keyframe also carries tangents and
        /// weights.
        /// </summary>
        public float time, value;
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Keys;
        public WrapMode preWrapMode = WrapMode.ClampForever, postWrapMode = WrapMode.ClampForever;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set { m_Keys = (Keyframe[])(value ?? new Keyframe[0]).Clone(); Array.Sort(m_Keys, (a, b) => a.time.CompareTo(b.time)); }
        }
        public int length => m_Keys.Length;
    }
}
