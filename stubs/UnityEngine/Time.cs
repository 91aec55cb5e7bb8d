// Stand-in for Unity's Time (UnityEngine): frame and fixed-step clocks advanced by EngineLoop.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// The stopwatch starts when this class is first used and Reset leaves it running, so
        /// realtimeSinceStartup counts from then and not from application start as in Unity.
        /// </summary>
        static readonly Stopwatch s_Wall = Stopwatch.StartNew();
        static double s_LastWall;
        internal static double s_Time, s_Unscaled, s_FixedTime, s_Accumulator;
        internal static float s_Delta, s_UnscaledDelta;
        internal static bool s_InFixed;
        static float s_FixedDelta = 0.02f, s_TimeScale = 1f, s_MaxDelta = 1f / 3f, s_Capture;

        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? s_FixedDelta : s_Delta;
        public static float unscaledTime => (float)s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        public static float fixedTime => (float)s_FixedTime;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)s_Wall.Elapsed.TotalSeconds;
        public static float fixedDeltaTime { get => s_FixedDelta; set => s_FixedDelta = Mathf.Max(value, 0.0001f); }
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = Mathf.Max(0f, value); }
        public static float maximumDeltaTime { get => s_MaxDelta; set => s_MaxDelta = value; }
        public static float captureDeltaTime { get => s_Capture; set => s_Capture = Mathf.Max(0f, value); }
        public static int captureFramerate
        {
            get => s_Capture > 0f ? Mathf.RoundToInt(1f / s_Capture) : 0;
            set => s_Capture = value > 0 ? 1f / value : 0f;
        }

        // Start of a frame: the unscaled step is captureDeltaTime or the wall clock since the last frame.
        internal static void BeginFrame()
        {
            double wall = s_Wall.Elapsed.TotalSeconds;
            double step = s_Capture > 0f ? s_Capture : (frameCount == 0 && s_LastWall == 0 ? 0.02 : wall - s_LastWall);
            s_LastWall = wall;
            s_UnscaledDelta = (float)step;
            s_Unscaled += step;
            s_Delta = Mathf.Min(s_UnscaledDelta, s_MaxDelta) * s_TimeScale;
            s_Time += s_Delta;
            s_Accumulator += s_Delta;
        }

        // True while another fixed step is due; advances the fixed clock.
        internal static bool NextFixedStep()
        {
            if (s_Accumulator < s_FixedDelta - 1e-7 || s_FixedDelta <= 0f) return false;
            s_Accumulator -= s_FixedDelta;
            s_FixedTime += s_FixedDelta;
            return true;
        }

        internal static void Reset()
        {
            s_Time = s_Unscaled = s_FixedTime = s_Accumulator = 0;
            s_Delta = s_UnscaledDelta = 0f;
            s_InFixed = false;
            s_FixedDelta = 0.02f; s_TimeScale = 1f; s_MaxDelta = 1f / 3f; s_Capture = 0f;
            frameCount = 0;
            s_LastWall = s_Wall.Elapsed.TotalSeconds;
        }
    }
}
