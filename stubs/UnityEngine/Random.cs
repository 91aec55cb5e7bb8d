// Stand-in for Unity's Random (UnityEngine): a seeded xorshift128 generator whose State is read and written exactly.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] internal int s0, s1, s2, s3;
            public override string ToString() => s0 + "," + s1 + "," + s2 + "," + s3;
        }

        static State s_State;
        /// <summary>
        /// Seeds with 0 before first use, so every run draws the same sequence until reseeded;
        /// Unity instead seeds its generator from an arbitrary value at startup.
        /// </summary>
        static Random() { InitState(0); }

        public static State state { get => s_State; set => s_State = value; }

        public static void InitState(int seed)
        {
            uint a = (uint)seed, b = a * 1812433253u + 1u, c = b * 1812433253u + 1u, d = c * 1812433253u + 1u;
            s_State = new State { s0 = (int)a, s1 = (int)b, s2 = (int)c, s3 = (int)d };
        }

        static uint Next()
        {
            uint t = (uint)s_State.s0, w = (uint)s_State.s3;
            t ^= t << 11; t ^= t >> 8;
            s_State.s0 = s_State.s1; s_State.s1 = s_State.s2; s_State.s2 = s_State.s3;
            w = w ^ (w >> 19) ^ t;
            s_State.s3 = (int)w;
            return w;
        }

        public static float value => (Next() & 0x7FFFFF) / 8388607f;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 d = onUnitSphere;
                return d * (float)Math.Pow(value, 1.0 / 3.0);
            }
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
            }
        }
    }
}
