/*
 * Measures how long each fast-forward frame takes and where that time goes, and logs an averaged
 * line about once per second. Hooks report per-frame durations through the Add methods, usually
 * timed with Now and Ms. FrameStart, called with the TAS frame index, folds the previous frame's
 * wall time and those durations into window totals, samples Unity's FrameTimingManager and clears
 * the per-frame values. All state is static and shared, so a frame's Add calls must fall between
 * two FrameStart calls with different indices.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace UltrakillTAS
{
    // Frame diagnostics for fast-forward mode. While disabled, every new frame only
    // resets the collected counters.
    public static class FastForwardProfiler
    {
        /// <summary>
        /// Milliseconds per Stopwatch tick; with a Frequency of 10,000,000, one tick is 0.0001 ms.
        /// </summary>
        private static readonly double StampToMs = 1000.0 / Stopwatch.Frequency;
        /// <summary>
        /// A single reused slot for GetLatestTimings, so sampling does not allocate an array each
        /// frame.
        /// </summary>
        private static readonly FrameTiming[] Timings = new FrameTiming[1];

        // Stopwatch ticks, not TimeSpan ticks, to stay entirely in long arithmetic.
        private static long _lastFrameStamp;
        private static long _windowStart;
        /// <summary>
        /// Starts at int.MinValue so that the first FrameStart call is not taken for a repeat.
        /// </summary>
        private static int _lastFrame = int.MinValue;
        private static int _frames;
        private static int _ticks;
        private static double _frameMs;
        private static double _updateMs;
        private static double _tickMs;
        private static double _traceMs;
        private static double _endMs;
        private static double _guiMs;
        private static double _cpuMs;
        private static double _gpuMs;
        private static double _presentMs;
        private static double _renderThreadMs;
        private static int _unitySamples;

        /// <summary>
        /// Durations for the frame in progress; FrameStart adds them to the window totals and then
        /// ClearFrame zeroes them.
        /// </summary>
        private static double _frameUpdate, _frameTick, _frameTrace, _frameEnd, _frameGui;
        private static bool _frameTicked;

        public static bool Enabled;

        public static long Now()
        {
            return Stopwatch.GetTimestamp();
        }

        public static double Ms(long start)
        {
            return (Stopwatch.GetTimestamp() - start) * StampToMs;
        }

        public static void AddUpdate(double ms)
        {
            _frameUpdate += ms;
        }

        /// <summary>
        /// Marks the frame as ticked so that it counts toward the ticked-frames figure in the
        /// report.
        /// </summary>
        public static void AddTick(double ms)
        {
            _frameTick += ms;
            _frameTicked = true;
        }

        public static void AddTrace(double ms)
        {
            _frameTrace += ms;
        }

        public static void AddEnd(double ms)
        {
            _frameEnd += ms;
        }

        public static void AddGui(double ms)
        {
            _frameGui += ms;
        }

        // Repeated calls for the same TAS frame index are ignored.
        public static void FrameStart(Plugin plugin, int frame)
        {
            if (frame == _lastFrame)
            {
                return;
            }
            _lastFrame = frame;

            long now = Stopwatch.GetTimestamp();

            // Reset also zeroes the previous stamp, so the first frame after enabling only records
            // its start and adds no time.
            if (!Enabled)
            {
                Reset(now);
                return;
            }

            // A zero stamp means there is no previous frame to measure; otherwise the time from
            // that stamp to now is the previous frame's wall time.
            if (_lastFrameStamp != 0L)
            {
                _frames++;
                _frameMs += (now - _lastFrameStamp) * StampToMs;
                _updateMs += _frameUpdate;
                _tickMs += _frameTick;
                _traceMs += _frameTrace;
                _endMs += _frameEnd;
                _guiMs += _frameGui;
                if (_frameTicked)
                {
                    _ticks++;
                }
                SampleUnity();
            }

            _lastFrameStamp = now;
            ClearFrame();
            if (_windowStart == 0L)
            {
                _windowStart = now;
            }

            // Reports only once the window spans at least 1000 ms and holds at least one measured
            // frame, which also keeps the divisions below off zero.
            if ((now - _windowStart) * StampToMs < 1000.0 || _frames == 0)
            {
                return;
            }

            double frames = _frames;
            double frameMs = _frameMs / frames;
            // Tool time is update plus end-frame plus GUI, and game time is the rest of the frame,
            // clamped at zero; a 5.00 ms frame with 1.20 ms of tool time leaves 3.80 ms.
            double toolMs = (_updateMs + _endMs + _guiMs) / frames;
            double gameMs = Math.Max(0.0, frameMs - toolMs);
            string unity = _unitySamples > 0
                ? "  | unity cpu " + (_cpuMs / _unitySamples).ToString("0.00")
                    + " gpu " + (_gpuMs / _unitySamples).ToString("0.00")
                    + " render-thread " + (_renderThreadMs / _unitySamples).ToString("0.00")
                    + " present-wait " + (_presentMs / _unitySamples).ToString("0.00") + " ms"
                : "  | unity frame timings unavailable";
            if (plugin != null)
            {
                // Frame rate is frames per elapsed second: 240 frames over a 1200 ms window give
                // 200 fps. Update and ticks are shown net of their nested parts, as update minus
                // tick and tick minus trace.
                plugin.LogInfo("FF profile: " + (frames * 1000.0 / ((now - _windowStart) * StampToMs)).ToString("0") + " fps, "
                    + _ticks + "/" + _frames + " frames ticked | frame " + frameMs.ToString("0.00") + " ms = tool " + toolMs.ToString("0.00")
                    + " (update " + ((_updateMs - _tickMs) / frames).ToString("0.00")
                    + ", ticks " + ((_tickMs - _traceMs) / frames).ToString("0.00")
                    + ", trace " + (_traceMs / frames).ToString("0.00")
                    + ", end-frame " + (_endMs / frames).ToString("0.00")
                    + ", gui " + (_guiMs / frames).ToString("0.00")
                    + ") + game/physics/render/present " + gameMs.ToString("0.00")
                    + " ms" + unity
                    + " | vsync " + QualitySettings.vSyncCount + " target " + Application.targetFrameRate
                    + " queued " + QualitySettings.maxQueuedFrames + " fixedDt " + Time.fixedDeltaTime.ToString("0.####")
                    + " capture " + Time.captureDeltaTime.ToString("0.####") + " screen " + Screen.fullScreenMode);
            }

            // Reset clears both stamps, so they are set back to now to measure the next frame and
            // to start the next window from this moment.
            Reset(now);
            _lastFrameStamp = now;
            _windowStart = now;
        }

        private static void SampleUnity()
        {
            // The frame is skipped when no timing comes back, when its CPU frame time is zero or
            // less, or when the API throws. Unity averages divide by _unitySamples, not by
            // _frames.
            try
            {
                FrameTimingManager.CaptureFrameTimings();
                if (FrameTimingManager.GetLatestTimings(1, Timings) < 1)
                {
                    return;
                }

                FrameTiming timing = Timings[0];
                if (timing.cpuFrameTime <= 0.0)
                {
                    return;
                }
                _cpuMs += timing.cpuMainThreadFrameTime;
                _gpuMs += timing.gpuFrameTime;
                _presentMs += timing.cpuMainThreadPresentWaitTime;
                _renderThreadMs += timing.cpuRenderThreadFrameTime;
                _unitySamples++;
            }
            catch (Exception)
            {
            }
        }

        private static void ClearFrame()
        {
            _frameUpdate = 0.0;
            _frameTick = 0.0;
            _frameTrace = 0.0;
            _frameEnd = 0.0;
            _frameGui = 0.0;
            _frameTicked = false;
        }

        private static void Reset(long now)
        {
            _lastFrameStamp = 0L;
            _windowStart = 0L;
            _frames = 0;
            _ticks = 0;
            _frameMs = _updateMs = _tickMs = _traceMs = _endMs = _guiMs = 0.0;
            _cpuMs = _gpuMs = _presentMs = _renderThreadMs = 0.0;
            _unitySamples = 0;
            ClearFrame();
        }
    }
}
