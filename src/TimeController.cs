using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace UltrakillTAS
{
    // Drives the game's simulation from the script instead of from real time.
    //
    // Every tick the game runs advances HostFrametime of game time and is paced
    // at PlaybackSpeed against the wall clock, so a script is repeatable
    // regardless of how fast the PC renders.
    //
    //   Time.captureDeltaTime  = HostFrametime on frames that advance (less the
    //                            frozen frames' time on the first one after them),
    //                            and FrozenCaptureDelta on frozen frames
    //   Time.fixedDeltaTime    = the value captured when the clock was first
    //                            taken, held through a run
    //   Physics.sleepThreshold  = 0, Physics.autoSyncTransforms = true
    //
    // Pacing uses the Stopwatch directly.
    public sealed class TimeController
    {
        public  const double NativeFixedStepFallback = 0.008; // the game itself
        /// <summary>
        /// Also caps the number of queued steps in RequestStep.
        /// </summary>
        private const int MaxNativeStepsPerTick = 100000;     // guards FF64-Steps spin
        /// <summary>
        /// Wall gaps longer than this are clamped in EndFrame.
        /// </summary>
        private const double MaxRealDelta = 0.1;              // ignore huge wall gaps

        private long _lastStamp;
        private readonly GameBridge _bridge;
        private readonly Plugin _plugin;
        private bool _saved;
        private float _savedCaptureDeltaTime;
        private int _savedCaptureFramerate;
        private float _savedFixedDeltaTime;
        private float _savedMaximumDeltaTime;
        private float _savedTimeScale;
        private int _savedTargetFrameRate;
        private int _savedVSync;
        private bool _turboApplied;
        private int _appliedRate;
        private bool _alignQueued;
        private double _alignDelta;
        private double _alignMeasuredAt;
        private double _lastAdvanceCarry;
        private bool _physicsApplied;
        private float _savedSleepThreshold;
        private bool _savedAutoSync;
        private float _fpsSmoothed;
        private int _cameraScanCount;
        private bool _renderSuppressed;
        private long _noRefreshLogStamp;
        private long _noRefreshLogTicks;
        private long _noRefreshStartStamp;
        private double _noRefreshSeconds;
        private long _noRefreshTicks;
        private int _noRefreshFrames;
        private double _realAccumulator;
        private bool _advanceScheduled;
        private bool _hitstopTick;
        private double _hitstopTickSeconds;
        private bool _frozenNext;
        private bool _frameArmed;
        private double _physicsAccumulator;
        private int _lastBulkSteps;
        private long _nativeStepsRun;

        // The true wall clock, read from the Stopwatch.
        public static float RealTime => (float)((Stopwatch.GetTimestamp() - RealTimeOrigin) * StampToSeconds);

        public  bool Active
        {
            get;
            private set;
        }
        public bool FullFreezeAllowed { get; set; }
        public bool WantsFullFreeze { get; private set; }

        public bool Paused { get; set; }
        public bool Hold { get; set; }
        public bool IsRunning => Active && !Paused && !Hold;
        public int PendingSteps { get; private set; }

        // Whether the last BeginFrame let a TAS frame through.
        public bool LastFrameAdvanced { get; private set; }

        // True when the current frame was withheld although the clock was
        // running with nothing queued.
        public bool PacingSkip { get; private set; }

        public bool GamePaused { get; private set; }

        public bool FrameArmed => _frameArmed;
        public bool Turbo { get; set; }

        // Set by EndFrame when the next tick may run.
        public bool AdvanceScheduled => _advanceScheduled;

        // A hitstop tick is pending on this frame; EndFrame hands it on.
        public bool HitstopTickPending => _hitstopTick;

        // Game seconds the pending tick advanced. Zero when no tick is pending.
        public double HitstopTickSeconds => _hitstopTickSeconds;

        // The time scale captured when the original settings were saved.
        public float SavedTimeScale => _savedTimeScale;

        // Restored from a savestate. False and 0 keep the capture's zero.
        public void RestoreHitstopTick(bool pending, double seconds)
        {
            // NaN, zero or negative seconds mean no pending tick.
            _hitstopTick = pending && !double.IsNaN(seconds) && seconds > 0d;
            _hitstopTickSeconds = _hitstopTick ? seconds : 0d;
        }

        // Move freeze: while paused, still let the simulation advance.
        public bool FreeFlow { get; set; }

        public bool FreeRun { get; set; }

        // Fixed render cap in frames per second; 0 caps to the tick rate instead.
        public double FrameCapFps { get; set; }
        public bool NoRefreshActive { get; private set; }
        /// <summary>
        /// Rendering is allowed on the frame RenderThisFrame marked, and whenever the plugin GUI is
        /// visible.
        /// </summary>
        public bool RenderSuppressed => NoRefreshActive && _renderFrame != Time.frameCount
            && (ReferenceEquals(_plugin, null) || _plugin.Gui == null || !_plugin.Gui.Visible);
        public long NoRefreshTicks => _noRefreshTicks;
        public int NoRefreshFrames => _noRefreshFrames;
        public int SuspendedCameraCount => _suspendedCameras.Count;
        public double NoRefreshSeconds
        {
            get
            {
                // The open interval is added only while NoRefresh is active; on exit it is folded
                // into _noRefreshSeconds.
                if (NoRefreshActive && _noRefreshStartStamp != 0L)
                {
                    return _noRefreshSeconds + (Stopwatch.GetTimestamp() - _noRefreshStartStamp) * StampToSeconds;
                }
                return _noRefreshSeconds;
            }
        }
        public double NoRefreshTicksPerSecond
        {
            get
            {
                double elapsed = NoRefreshSeconds;
                // Returns 0 until more than PhaseTarget (0.1 ms) has elapsed, so the rate is never
                // divided by zero or near-zero time.
                if (!(elapsed > PhaseTarget))
                {
                    return 0d;
                }
                return (double)_noRefreshTicks / elapsed;
            }
        }

        // Credit one full tick of wall time to the pacing accumulator.
        public void KickTick()
        {
            // This sets the accumulator to one tick rather than adding to it.
            _realAccumulator = HostFrametime;
        }

        // The real frame rate last measured in EndFrame, for the HUD's fps readout.
        public float MeasuredFps => _fpsSmoothed;

        // NoRefresh: the simulation advances one whole host tick on EVERY render
        // frame (BeginFrame) and the render cap is turned off, so the game runs at
        // the speed the PC can give it. Ticks per second of NoRefreshSeconds is
        // the score.
        //
        // On top of that the 3D scene stops being drawn: the cameras get an empty
        // culling mask and screen-space overlay canvases are disabled.
        public void EnterNoRefresh()
        {
            if (NoRefreshActive)
            {
                return;
            }
            NoRefreshActive = true;
            _noRefreshTicks = 0L;
            _noRefreshFrames = 0;
            _noRefreshSeconds = 0d;
            _noRefreshStartStamp = Stopwatch.GetTimestamp();
            _noRefreshLogStamp = 0L;
            _noRefreshLogTicks = 0L;
            _cameraScanCount = 0;
            ApplyRenderSuppression();
            if (!ReferenceEquals(_plugin, null))
            {
                _plugin.LogInfo("NoRefresh entered: 3D rendering off (" + _suspendedCameras.Count + " camera(s) with an empty culling mask); one simulation tick per frame, no pacing.");
            }
        }

        public void ExitNoRefresh()
        {
            if (!NoRefreshActive)
            {
                if (_suspendedCameras.Count > 0)
                {
                    RestoreCameras();
                }
                return;
            }
            NoRefreshActive = false;
            if (_noRefreshStartStamp != 0L)
            {
                _noRefreshSeconds += (Stopwatch.GetTimestamp() - _noRefreshStartStamp) * StampToSeconds;
                _noRefreshStartStamp = 0L;
            }
            ApplyRenderSuppression();
            if (!ReferenceEquals(_plugin, null))
            {
                _plugin.LogInfo("NoRefresh left after " + _noRefreshTicks + " tick(s) in " + _noRefreshSeconds.ToString("0.000") + " s (" + NoRefreshTicksPerSecond.ToString("0") + " ticks/s); rendering restored.  vsync " + QualitySettings.vSyncCount + ", target " + Application.targetFrameRate + ", refresh " + RefreshHz() + "Hz, masked cameras " + MaskedCameraCount() + "/" + _suspendedCameras.Count);
            }
        }

        // Lets the current frame render while NoRefresh is on. No-op outside
        // NoRefresh.
        public void RenderThisFrame()
        {
            if (!NoRefreshActive)
            {
                return;
            }
            _renderFrame = Time.frameCount;
            ApplyRenderSuppression();
        }

        /// <summary>
        /// This runs before every camera culls, so it also masks cameras that appeared between the
        /// ten-frame rescans.
        /// </summary>
        private void OnNoRefreshPreCull(Camera camera)
        {
            if (!_renderSuppressed || camera == null)
            {
                return;
            }
            camera.cullingMask = 0;
        }

        /// <summary>
        /// Acts only when the state changes, so the pre-cull handler is added and removed exactly
        /// once per change.
        /// </summary>
        private void ApplyRenderSuppression()
        {
            bool now = RenderSuppressed;
            if (now == _renderSuppressed)
            {
                return;
            }
            _renderSuppressed = now;
            if (now)
            {
                _cameraScanCount = 0;
                SuspendCameras();
                SuspendOverlayCanvases();
                Camera.onPreCull += OnNoRefreshPreCull;
            }
            else
            {
                // The handler comes off first, so restored masks are not zeroed again on the next
                // cull.
                Camera.onPreCull -= OnNoRefreshPreCull;
                RestoreOverlayCanvases();
                RestoreCameras();
            }
        }

        private static string RefreshHz()
        {
            return Screen.currentResolution.refreshRateRatio.value.ToString("0");
        }
        private int MaskedCameraCount()
        {
            int n = 0;
            for (int i = 0; i < _suspendedCameras.Count; i++)
            {
                Camera c = _suspendedCameras[i];
                if (c != null && c.cullingMask == 0)
                {
                    n++;
                }
            }
            return n;
        }

        // Ticks per second over the last window, to log next to the settings so a
        // low score can be told apart from a capped or VSync-held frame rate.
        private void LogNoRefreshRate()
        {
            long stamp = Stopwatch.GetTimestamp();
            // The first call only sets a baseline. After that, a log line is written at most once
            // a second.
            if (_noRefreshLogStamp == 0L)
            {
                _noRefreshLogStamp = stamp;
                _noRefreshLogTicks = _noRefreshTicks;
                return;
            }
            double elapsed = (stamp - _noRefreshLogStamp) * StampToSeconds;
            if (elapsed < 1d)
            {
                return;
            }
            long ticks = _noRefreshTicks - _noRefreshLogTicks;
            _noRefreshLogStamp = stamp;
            _noRefreshLogTicks = _noRefreshTicks;
            if (ReferenceEquals(_plugin, null))
            {
                return;
            }
            // Max(1, ticks) keeps the ms-per-frame figure finite when no tick ran in the window.
            _plugin.LogInfo("NoRefresh: " + (ticks / elapsed).ToString("0") + " ticks/s  ("
                            + (elapsed * 1000d / Math.Max(1L, ticks)).ToString("0.0") + " ms/frame)  vsync "
                            + QualitySettings.vSyncCount + "  targetFrameRate " + Application.targetFrameRate + "  refresh " + RefreshHz() + "Hz  cameras " + _suspendedCameras.Count + " masked " + MaskedCameraCount() + "  canvases off " + _suspendedCanvases.Count + "  gui " + _plugin.LastGuiMilliseconds.ToString("0.00") + " ms");
        }

        private void SuspendCameras()
        {
            int count = Camera.allCamerasCount;
            if (count <= 0)
            {
                return;
            }
            // The buffer grows to the next power of two, e.g. 17 cameras gives 32 slots. Only the
            // first count entries are read.
            if (_cameraBuffer.Length < count)
            {
                _cameraBuffer = new Camera[Mathf.NextPowerOfTwo(count)];
            }
            Camera.GetAllCameras(_cameraBuffer);
            for (int i = 0; i < count; i++)
            {
                SuspendCamera(_cameraBuffer[i]);
            }
        }

        private void SuspendCamera(Camera camera)
        {
            if (camera == null)
            {
                return;
            }
            // Entries already held are skipped. Without this, a rescan would save the mask of 0 it
            // set earlier and lose the real one.
            for (int i = 0; i < _suspendedCameras.Count; i++)
            {
                if (ReferenceEquals(_suspendedCameras[i], camera))
                {
                    return;
                }
            }
            _suspendedCameras.Add(camera);
            // These three lists stay index-aligned; RestoreCameras reads them by the same index.
            _suspendedCameraCulling.Add(camera.cullingMask);
            _suspendedCameraClear.Add(camera.clearFlags);
            // A mask of 0 renders nothing.
            camera.cullingMask = 0;
            // Only cameras that draw to the screen stop clearing. Cameras with a render texture
            // keep their clear flags.
            if (camera.targetTexture == null)
            {
                camera.clearFlags = CameraClearFlags.Nothing;
            }
        }

        private void SuspendOverlayCanvases()
        {
            Canvas[] canvases;
            try
            {
                canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
            }
            catch
            {
                return;
            }
            for (int i = 0; i < canvases.Length; i++)
            {
                Canvas canvas = canvases[i];
                if (canvas == null || !canvas.enabled || canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    continue;
                }
                bool already = false;
                // Disabled canvases are skipped above, so this check only guards against
                // duplicates within a single scan pass.
                for (int j = 0; j < _suspendedCanvases.Count; j++)
                {
                    if (ReferenceEquals(_suspendedCanvases[j], canvas))
                    {
                        already = true;
                        break;
                    }
                }
                if (!already)
                {
                    _suspendedCanvases.Add(canvas);
                    canvas.enabled = false;
                }
            }
        }

        private void RestoreOverlayCanvases()
        {
            for (int i = 0; i < _suspendedCanvases.Count; i++)
            {
                if (_suspendedCanvases[i] != null)
                {
                    _suspendedCanvases[i].enabled = true;
                }
            }
            _suspendedCanvases.Clear();
        }

        private void RestoreCameras()
        {
            for (int i = 0; i < _suspendedCameras.Count; i++)
            {
                Camera camera = _suspendedCameras[i];
                if (camera == null)
                {
                    continue;
                }
                // Destroyed cameras are skipped, but Clear below still drops every list together
                // so indices stay aligned.
                camera.cullingMask = _suspendedCameraCulling[i];
                camera.clearFlags = _suspendedCameraClear[i];
            }
            _suspendedCameras.Clear();
            _suspendedCameraCulling.Clear();
            _suspendedCameraClear.Clear();
        }

        // Native steps run on the tick that just ran.
        public int LastTickSteps { get; private set; }

        // Game seconds accumulated toward the next native physics step, measured
        // against the native fixed step.
        public double PhysicsAccumulatorSeconds => _physicsAccumulator;

        // Native steps the most recent tick ran.
        public int StepsLastFramebulk => _lastBulkSteps;

        // Native steps run since the clock was activated.
        public long NativeStepsRun => _nativeStepsRun;

        public double PhysicsCarrySeconds => _physicsAccumulator;
        public double PendingRealSeconds => _realAccumulator;
        public double HostFrametime = 0.008;
        public double PlaybackSpeed = 1d;
        public double FramebulkFrametime = 0.008;
        // Timing fields the game changed behind the clock; each is logged once
        // per field per run.
        private readonly HashSet<string> _clockChanged = new HashSet<string>(StringComparer.Ordinal);

        // Physics steps the game takes per TAS tick.
        public int PhysicsSubsteps = 1;

        public TimeController(Plugin plugin, GameBridge bridge)
        {
            _plugin = plugin;
            _bridge = bridge;
            Bake = new BakeManager(plugin, bridge);
        }

        public BakeManager Bake { get; private set; }

        // The native step: the fixedDeltaTime captured by SaveOriginals, else the
        // engine's current one, else the fallback.
        public double NativeFixedStep
        {
            get
            {
                // The saved step wins, so a fixed step the game retunes later does not change the
                // meter.
                if (_saved && _savedFixedDeltaTime > 0f)
                {
                    return _savedFixedDeltaTime;
                }
                return Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : NativeFixedStepFallback;
            }
        }
        public double FixedStep => NativeFixedStep;
        public double StepsPerTick
        {
            get
            {
                double step = NativeFixedStep;
                // E.g. HostFrametime 0.016 over step 0.008 gives 2 steps per tick.
                return step > 0d ? HostFrametime / step : 1d;
            }
        }

        // The physics step phase QueueFixedStepAlign aims for, in seconds.
        public const double PhaseTarget = 1e-4;

        public void SaveOriginals()
        {
            // The first capture wins, so Shutdown always hands back the pre-TAS values even after
            // several Activate calls.
            if (_saved)
            {
                return;
            }
            _saved = true;
            _savedCaptureDeltaTime = Time.captureDeltaTime;
            _savedCaptureFramerate = Time.captureFramerate;
            _savedFixedDeltaTime = Time.fixedDeltaTime;
            _savedMaximumDeltaTime = Time.maximumDeltaTime;
            _savedTimeScale = Time.timeScale;
            _savedTargetFrameRate = Application.targetFrameRate;
            _savedVSync = QualitySettings.vSyncCount;
        }

        public void Activate(double hostFrametime)
        {
            SaveOriginals();

            HostFrametime = TasScript.ClampFrametime(hostFrametime);      // locked for the life of the script
            PlaybackSpeed = 1d;
            Active = true;
            Paused = false;
            Hold = false;
            FreeFlow = false;
            PendingSteps = 0;
            LastFrameAdvanced = false;
            _realAccumulator = 0d;
            _advanceScheduled = false;
            _frameArmed = false;
            _physicsAccumulator = 0d;
            _lastBulkSteps = 0;
            _nativeStepsRun = 0L;
            FramebulkFrametime = HostFrametime;
            LastTickSteps = 0;
            _clockChanged.Clear();

            // The game cannot catch up past its own maximumDeltaTime, so a
            // host_frametime above it would silently lengthen the tick instead.
            if (Time.maximumDeltaTime < 1f)
            {
                Time.maximumDeltaTime = 1f;
            }

            ApplyDeterministicPhysics();

            // Put the fixed step back to the captured value.
            if (_savedFixedDeltaTime > 0f && Math.Abs(Time.fixedDeltaTime - _savedFixedDeltaTime) > 1e-7f)
            {
                Time.fixedDeltaTime = _savedFixedDeltaTime;
            }

            WantsFullFreeze = false;
            SimulationFreeze.Attach(_plugin, this);

            ApplyImmediately();
        }

        // Called when the play button is released, so the game goes back to real time.
        public void Shutdown()
        {
            // This runs before the Active check, so suspended cameras are restored even when the
            // clock is already released.
            ExitNoRefresh();

            if (!Active)
            {
                return;
            }
            Active = false;
            Paused = false;
            Hold = false;
            FreeFlow = false;
            PendingSteps = 0;
            Turbo = false;
            _realAccumulator = 0d;
            _advanceScheduled = false;
            _frozenNext = false;
            _frameArmed = false;
            WantsFullFreeze = false;

            SimulationFreeze.Release();

            // RestoreTurbo runs first; the block below then writes the saved vsync and frame rate
            // again unconditionally.
            RestoreTurbo();
            RestorePhysics();
            _alignQueued = false;
            // Time.timeScale is left as the game set it; only the saved timing
            // settings are handed back.
            if (_saved)
            {
                Time.captureDeltaTime = _savedCaptureDeltaTime;
                Time.fixedDeltaTime = _savedFixedDeltaTime;
                Time.maximumDeltaTime = _savedMaximumDeltaTime;
                Application.targetFrameRate = _savedTargetFrameRate;
                QualitySettings.vSyncCount = _savedVSync;
            }
        }

        // Change how much game time each tick advances, for script playback. Only
        // the rate changes, so pause, queued steps and turbo carry over.
        public void SetHostFrametime(double value)
        {
            // NaN, infinite and non-positive values are ignored and leave HostFrametime unchanged.
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0d)
            {
                return;
            }

            HostFrametime = TasScript.ClampFrametime(value);
            // While inactive the value is only stored; captureDeltaTime is left as it is.
            if (Active)
            {
                ApplyCapture();
                // The game can advance only maximumDeltaTime per tick.
                if (Time.maximumDeltaTime < 1f)
                {
                    Time.maximumDeltaTime = 1f;
                }
            }
        }

        private void ApplyCapture()
        {
            Time.captureDeltaTime = CaptureTarget;
        }

        // What captureDeltaTime should hold right now: the host frametime, or
        // FrozenCaptureDelta on a frozen frame.
        private float CaptureTarget
        {
            get
            {
                return _frozenNext ? FrozenCaptureDelta : (float)HostFrametime;
            }
        }

        // The capture delta a frozen tick runs under: one microsecond.
        public const float FrozenCaptureDelta = 1f / 1000000f;

        // Start the next framebulk with its own frametime.
        public void BeginFramebulk(double frametime)
        {
            // Invalid values are dropped here, before FramebulkFrametime changes.
            if (double.IsNaN(frametime) || double.IsInfinity(frametime) || frametime <= 0d)
            {
                return;
            }

            FramebulkFrametime = TasScript.ClampFrametime(frametime);
            SetHostFrametime(FramebulkFrametime);
        }

        // Called when a level finishes loading.
        public void ResetHitstop()
        {
            ResyncPhysicsCarry();
        }

        // Set the physics accumulator to the game's own leftover between its
        // frame time and its fixed time, within one native step.
        public void ResyncPhysicsCarry()
        {
            double step = NativeFixedStep;
            // E.g. step 0.008 and a gap of 0.019 leave 0.003. A negative or NaN gap reads as 0.
            double remainder = Time.timeAsDouble - Time.fixedTimeAsDouble;
            if (double.IsNaN(remainder) || remainder < 0d || step <= 0d)
            {
                remainder = 0d;
            }
            else if (remainder >= step)
            {
                remainder %= step;
            }
            _physicsAccumulator = remainder;
            _lastBulkSteps = 0;
            LastTickSteps = 0;
        }

        // Stateboard load: the carry is part of the game's physics state.
        public void RestorePhysicsAccumulator(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0d)
            {
                seconds = 0d;
            }
            double step = NativeFixedStep;
            // A carry of a whole step or more is wrapped into one step, matching
            // ResyncPhysicsCarry.
            if (step > 0d && seconds >= step)
            {
                seconds %= step;
            }
            _physicsAccumulator = seconds;
            _lastBulkSteps = 0;
            LastTickSteps = 0;
        }

        // Stop the pending and in-flight framebulk ticks without touching the clock.
        // Used when a new script is loaded. The physics carry is stale from now on.
        public void ClearPendingSteps()
        {
            PendingSteps = 0;
            _realAccumulator = 0d;
            _advanceScheduled = false;
            _physicsAccumulator = 0d;
            _lastBulkSteps = 0;
            LastTickSteps = 0;
        }

        // Queue framebulk ticks to advance.
        public void RequestStep(int frames)
        {
            // A count below one queues a single step.
            if (frames < 1)
            {
                frames = 1;
            }
            // The queue is capped before more ticks are added.
            if (PendingSteps > MaxNativeStepsPerTick)
            {
                PendingSteps = MaxNativeStepsPerTick;
            }
            PendingSteps += frames;
            // Pacing starts fresh, so a leftover remainder is not added to the queued step.
            _realAccumulator = 0d;
            _advanceScheduled = false;
        }

        // Decides whether this frame advances a TAS tick.
        public bool BeginFrame()
        {
            if (!Active)
            {
                LastFrameAdvanced = false;
                return false;
            }

            Bake.OnBeginFrame();
            GamePaused = _bridge != null && _bridge.IsGamePaused();

            // A hitstop frame: the game zeroed Time.deltaTime while the hitstop
            // patch holds, outside a full freeze.
            bool hitstop = !SimulationFreeze.Frozen
                && UnityEngine.Time.deltaTime <= 0f && TimeControllerHitstopPatch.Holding;
            bool pending;
            // A queued step is taken only on an armed frame where the game's timeScale is above
            // 0.0001, so it is not used up on a frame where game time barely moves. A hitstop
            // frame takes it even when unarmed. Otherwise the frame advances only if EndFrame
            // scheduled a tick and armed it.
            if (PendingSteps > 0 && (_frameArmed && Time.timeScale > 0.0001f || hitstop))
            {
                PendingSteps--;
                pending = true;
            }
            else
            {
                pending = !Paused && !Hold && _advanceScheduled && _frameArmed;
            }
            // This overrides scheduling but still needs an armed frame and an unpaused game, so
            // NoRefresh never pushes time through a pause or hold.
            if (NoRefreshActive && !Paused && !Hold && !GamePaused && _frameArmed)
            {
                // NoRefresh: one tick per frame, as often as the PC renders.
                pending = true;
            }

            LastFrameAdvanced = pending;
            // This is false whenever a step is queued, paused or held; it marks only frames held
            // back while the clock was free to run.
            PacingSkip = pending == false && Active && !Paused && !Hold && PendingSteps == 0;
            // While the game's own pause is up, the frame still counts as advanced, but it adds no
            // physics time and no NoRefresh tick.
            if (pending && !GamePaused)
            {
                if (NoRefreshActive)
                {
                    _noRefreshTicks++;
                    _noRefreshFrames++;
                }
                // A hitstop tick adds no physics time here; its seconds go to
                // TimeControllerHitstopPatch instead, so the same time is never counted twice.
                if (!hitstop)
                {
                    // The tick is scaled by the game's own time scale, e.g. HostFrametime 0.008 at
                    // a sampled scale of 0.5 adds 0.004 s.
                    AccumulatePhysics(HostFrametime * SampledGameScale());
                }
            }
            // The hitstop tick's seconds are handed to TimeControllerHitstopPatch
            // in EndFrame.
            _hitstopTick = hitstop && !GamePaused && (pending || FreeFlow);
            _hitstopTickSeconds = _hitstopTick ? HostFrametime : 0d;
            return pending;
        }

        // The game's own timeScale this frame, as deltaTime over captureDeltaTime.
        // Values within PhaseTarget of 1 read as exactly 1.
        private static double SampledGameScale()
        {
            float captured = Time.captureDeltaTime;
            if (captured <= 0f)
            {
                return 1d;
            }
            // E.g. captureDeltaTime 0.008 with deltaTime 0.004 gives a scale of 0.5.
            double scale = (double)Time.deltaTime / captured;
            if (double.IsNaN(scale) || scale < 0d)
            {
                return 1d;
            }
            // E.g. 0.99995 reads as 1, so float rounding in deltaTime does not trickle into the
            // physics meter.
            return Math.Abs(scale - 1d) < PhaseTarget ? 1d : scale;
        }

        // After the game's Update stack has run: schedules and arms the next
        // frame and sets the render cap.
        public void EndFrame()
        {
            Bake.OnEndFrame();

            if (!Active)
            {
                ExitNoRefresh();
                // While the clock is released, the hitstop patch is still fed real unscaled time.
                TimeControllerHitstopPatch.AdvanceRealtime(Time.unscaledDeltaTime);
                _hitstopTick = false;
                WantsFullFreeze = false;
                return;
            }

            GamePaused = _bridge != null && _bridge.IsGamePaused();

            double speed = PlaybackSpeed;
            if (double.IsNaN(speed) || double.IsInfinity(speed) || speed <= 0d)
            {
                speed = 1d;
            }

            long now = Stopwatch.GetTimestamp();
            // The first frame after a reset measures 0 s instead of the gap since the last stamp.
            double dt = _lastStamp == 0L ? 0d : (now - _lastStamp) * StampToSeconds;
            _lastStamp = now;
            if (dt < 0d)
            {
                dt = 0d;
            }
            else if (dt > MaxRealDelta)
            {
                // A stall longer than 0.1 s counts as 0.1 s.
                dt = MaxRealDelta;
            }

            bool pacingEligible = !Paused && !Hold;
            ApplyRenderSuppression();
            // Every tenth suppressed frame, scan again to pick up cameras and overlay canvases
            // created since suppression began.
            if (_renderSuppressed && ++_cameraScanCount >= 10)
            {
                _cameraScanCount = 0;
                SuspendCameras();
                SuspendOverlayCanvases();
            }
            if (pacingEligible && NoRefreshActive)
            {
                // NoRefresh: one tick per render frame.
                _advanceScheduled = true;
                _realAccumulator = 0d;
                LogNoRefreshRate();
            }
            else if (pacingEligible && (FreeRun || !Turbo))
            {
                // Every rendered frame runs one tick: frame-locked and fast playback by design,
                // and otherwise the render cap paces the frames at the tick rate.
                _advanceScheduled = true;
                _realAccumulator = 0d;
            }
            else if (pacingEligible)
            {
                // With the render cap lifted, pace ticks against the wall clock at PlaybackSpeed.
                _realAccumulator += dt * speed;
                if (_realAccumulator >= HostFrametime)
                {
                    _advanceScheduled = true;
                    _realAccumulator = Math.Min(_realAccumulator - HostFrametime, HostFrametime);
                }
                else
                {
                    _advanceScheduled = false;
                }
            }
            else
            {
                _advanceScheduled = false;
                _realAccumulator = 0d;
            }
            // The tick is handed on once and then cleared, so the patch never receives the same
            // seconds twice.
            TimeControllerHitstopPatch.EndFrame(_hitstopTick, _hitstopTickSeconds);
            _hitstopTick = false;
            _hitstopTickSeconds = 0d;

            bool hitstopHolding = TimeControllerHitstopPatch.Holding;
            // Add sits last, so the field is marked only when the message is actually logged, and
            // that happens once per run.
            if (LastFrameAdvanced && !GamePaused
                && !hitstopHolding
                && Time.timeScale < 0.999f
                && _clockChanged.Add("gameTimeScale"))
            {
                // The simulation runs on the game's shared clock, so anything that
                // stops or slows time freezes or slows a TAS run too.
                _plugin.LogInfo("The game stopped or slowed time (impact frame, slow motion or cutscene); the TAS clock follows the game's Time.timeScale (" + Time.timeScale.ToString("0.###") + "), so this tick advanced " + (HostFrametime * Time.timeScale).ToString("0.######") + " s of game time.");
            }

            // Arm the next frame while steps are queued, a tick is scheduled or
            // free flow is on; otherwise it is frozen.
            bool pending = PendingSteps > 0 || _advanceScheduled || FreeFlow;
            // _frozenNext feeds CaptureTarget, so it must be set before ApplyCapture and
            // AssertClock, or both would write the previous frame's value.
            _frozenNext = !pending;
            _frameArmed = pending;
            ApplyCapture();
            AssertClock();

            // Frozen frames still move game time by their capture delta. The first frame that
            // advances after them takes that time back, so its tick lands on the physics step
            // phase it would have had without the pause. Once they crossed a fixed step, or moved
            // more than a tick, an alignment frame puts the phase back first.
            double carry = Time.timeAsDouble - Time.fixedTimeAsDouble;
            double back = _lastAdvanceCarry + Time.captureDeltaTime - carry;
            if (Time.unscaledDeltaTime != FrozenCaptureDelta)
            {
                _lastAdvanceCarry = carry;
            }
            else if (pending && carry >= _lastAdvanceCarry && back >= 1e-6)
            {
                Time.captureDeltaTime = (float)back;
            }
            else if (pending)
            {
                QueueFixedStepAlign(_lastAdvanceCarry);
            }

            // While hitstop holds, the alignment stays queued and runs on the first frame after
            // the hold ends.
            if (_alignQueued && !hitstopHolding)
            {
                _alignQueued = false;
                // The queued phase alignment replaces this frame's capture delta. Time that moved
                // since the phase was measured (an align queued at boot, before the first frame,
                // or while hitstop held) is taken off, so the phase still lands on its target.
                double step = Time.fixedDeltaTime;
                double late = Math.Max(0d, Time.timeAsDouble - _alignMeasuredAt) % step;
                Time.captureDeltaTime = (float)(_alignDelta - late >= 1e-6 ? _alignDelta - late : _alignDelta - late + step);
                // The alignment frame runs no tick; a tick it holds back runs on the next frame.
                // A fully frozen frame still moves time and the fixed steps by its capture delta,
                // so it is frozen, free run or not: no game script runs with its delta.
                _frozenNext = true;
                _frameArmed = false;
                FreeRun = false;
            }

            WantsFullFreeze = _frozenNext && FullFreezeAllowed && !GamePaused;

            if (NoRefreshActive || Turbo)
            {
                // -1 lifts Unity's target frame rate cap.
                ApplyRate(-1);
            }
            else if (FrameCapFps > 0d)
            {
                // Fixed render cap.
                ApplyRate(CapFpsToTarget(FrameCapFps));
            }
            else if (pacingEligible)
            {
                // Cap to the game's tick rate so input is sampled once per game tick.
                ApplyRate(CapFpsToTarget(speed / HostFrametime));
            }
            else
            {
                // Paused or held: render at full rate, the game is frozen in TAS time.
                RestoreTurbo();
            }

            // Measured off the wall, ahead of the render cap.
            if (dt > 0.00001)
            {
                // Each frame moves the reading 5% of the way toward the instant rate.
                float instant = (float)(1d / dt);
                _fpsSmoothed = _fpsSmoothed <= 0f ? instant : Mathf.Lerp(_fpsSmoothed, instant, 0.05f);
            }
        }

        // Advance the physics meter by the tick's game time and count the native
        // steps that fit.
        private void AccumulatePhysics(double tickTime)
        {
            double step = NativeFixedStep;
            if (step <= 0d || tickTime <= 0d)
            {
                LastTickSteps = 0;
                return;
            }

            _physicsAccumulator += tickTime;
            int ran = 0;

            // The 1e-9 slack lets a sum that float error left just under one step still count,
            // e.g. 0.0079999999999. With step 0.008 and ticks of 0.02, the first tick runs 2 steps
            // and carries 0.004, and the next runs 3 and carries 0.
            while (_physicsAccumulator + 1e-9 >= step)
            {
                StepNativePhysics(step);
                _physicsAccumulator -= step;
                ran++;
                // The loop stops after MaxNativeStepsPerTick steps. The rest stays in the
                // accumulator for later ticks.
                if (ran >= MaxNativeStepsPerTick)
                {
                    break;
                }
            }

            LastTickSteps = ran;
            _lastBulkSteps = ran;
        }

        // Counts a native step.
        private void StepNativePhysics(double step)
        {
            _nativeStepsRun++;
        }

        // Take back the timing fields the game changed, logging each once per
        // field per run.
        private void AssertClock()
        {
            if (!Active)
            {
                return;
            }
            float target = CaptureTarget;
            if (Math.Abs(Time.captureDeltaTime - target) > 1e-9f)
            {
                Time.captureDeltaTime = target;
                if (_clockChanged.Add("captureDeltaTime"))
                {
                    _plugin.LogWarning("The game changed Time.captureDeltaTime (a scene load resets it); the TAS clock took it back to " + target.ToString("0.######") + " s.");
                }
            }
            if (_saved && _savedFixedDeltaTime > 0f
                && Math.Abs(Time.fixedDeltaTime - _savedFixedDeltaTime) > FrozenCaptureDelta)
            {
                Time.fixedDeltaTime = _savedFixedDeltaTime;
                if (_clockChanged.Add("fixedDeltaTime"))
                {
                    _plugin.LogWarning("The game changed Time.fixedDeltaTime (a scene load can retune it); restored to " + _savedFixedDeltaTime.ToString("0.######") + " s so every physics step keeps its size.");
                }
            }
            if (Time.maximumDeltaTime < 1f)
            {
                Time.maximumDeltaTime = 1f;
            }
            // The render rate is enforced only while ApplyRate owns it; otherwise the game's own
            // settings stand.
            if (_turboApplied)
            {
                if (Application.targetFrameRate != _appliedRate)
                {
                    Application.targetFrameRate = _appliedRate;
                    if (_clockChanged.Add("targetFrameRate"))
                    {
                        _plugin.LogWarning("The game changed the render rate (a scene load resets it); the TAS clock took it back to " + _appliedRate + " fps.");
                    }
                }
                if (QualitySettings.vSyncCount != 0)
                {
                    // Forcing targetFrameRate has no effect while VSync is on.
                    QualitySettings.vSyncCount = 0;
                    if (_clockChanged.Add("vSyncCount"))
                    {
                        _plugin.LogWarning("The game re-enabled vsync (a scene load resets it); the TAS clock turned it off again.");
                    }
                }
            }
        }

        // Clears the pacing state, so the first gated frame of a run can never
        // inherit the previous run's pacing remainder.
        public void ResetPacingAfterLoad()
        {
            _realAccumulator = 0d;
            _advanceScheduled = false;
            PendingSteps = 0;
            _lastStamp = 0L;   // otherwise one dt spans the loading screen
        }

        public void ApplyImmediately()
        {
            if (!Active)
            {
                return;
            }

            // While paused or held, the capture delta is frozen straight away, without waiting for
            // EndFrame.
            _frozenNext = Paused || Hold;
            ApplyCapture();
            AssertClock();
        }

        // Queue a one-frame capture delta that moves the physics step phase (the
        // remainder between frame time and fixed time) to target, PhaseTarget unless
        // given. Returns false when the phase is already there.
        public bool QueueFixedStepAlign(double target = PhaseTarget)
        {
            double step = UnityEngine.Time.fixedDeltaTime;
            if (step <= 0d)
            {
                return false;
            }
            double within = UnityEngine.Time.timeAsDouble - UnityEngine.Time.fixedTimeAsDouble;
            if (within < 0d)
            {
                within = 0d;
            }
            // fixedTime can trail time by more than one step, so only the remainder within a step
            // is kept.
            if (within >= step)
            {
                within %= step;
            }
            // A phase within 1 µs of the target counts as aligned.
            if (Math.Abs(within - target) < 1e-6)
            {
                return false;
            }
            // The delta is always positive, so time never moves back. E.g. step 0.008 and
            // remainder 0.003 gives 0.0051; remainder 0.00005 gives 0.00005.
            double delta = within <= target
                ? target - within
                : step - within + target;
            _alignDelta = delta;
            _alignMeasuredAt = UnityEngine.Time.timeAsDouble;
            _alignQueued = true;
            _plugin.LogInfo("Aligning the physics step phase: remainder "
                            + within.ToString("0.000000") + " s, advancing "
                            + delta.ToString("0.000000") + " s.");
            return true;
        }

        private void ApplyDeterministicPhysics()
        {
            if (_plugin == null || _plugin.DeterministicPhysics == null || !_plugin.DeterministicPhysics.Value)
            {
                RestorePhysics();
                return;
            }

            // The physics originals are captured only once, so applying again never saves the
            // values already forced.
            if (!_physicsApplied)
            {
                _physicsApplied = true;
                _savedSleepThreshold = Physics.sleepThreshold;
                _savedAutoSync = Physics.autoSyncTransforms;
            }

            Physics.sleepThreshold = 0f;
            Physics.autoSyncTransforms = true;
        }

        private void RestorePhysics()
        {
            if (!_physicsApplied)
            {
                return;
            }

            _physicsApplied = false;
            Physics.sleepThreshold = _savedSleepThreshold;
            Physics.autoSyncTransforms = _savedAutoSync;
        }

        private static int CapFpsToTarget(double fps)
        {
            // Rounded and clamped to 1..10000, e.g. 125.4 gives 125 and 0.3 gives 1.
            return (int)Math.Max(1d, Math.Min(10000d, Math.Round(fps)));
        }

        private void ApplyRate(int target)
        {
            // Writing is skipped when the rate is unchanged, since this runs every frame. VSync is
            // zeroed for the same reason as in AssertClock.
            if (_turboApplied && _appliedRate == target)
            {
                return;
            }
            _turboApplied = true;
            _appliedRate = target;
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = target;
        }

        private void RestoreTurbo()
        {
            if (!_turboApplied)
            {
                return;
            }
            _turboApplied = false;
            // Without saved settings, VSync is turned on and the frame cap lifted.
            if (_saved)
            {
                QualitySettings.vSyncCount = _savedVSync;
                Application.targetFrameRate = _savedTargetFrameRate;
            }
            else
            {
                // No recorded settings: fall back to the engine default.
                QualitySettings.vSyncCount = 1;
                Application.targetFrameRate = -1;
            }
        }

        public string StatusLine()
        {
            if (!Active)
            {
                return "clock: released  native=" + NativeFixedStep.ToString("0.######") + "s";
            }
            double speed = PlaybackSpeed;
            if (double.IsNaN(speed) || double.IsInfinity(speed) || speed <= 0d)
            {
                speed = 1d;
            }
            // Time left to the next tick at the current speed, e.g. ft 0.008, accumulator 0.003
            // and speed 1 give 5 ms.
            double wait = Math.Max(0d, (HostFrametime - _realAccumulator) / speed * 1000d);
            return "clock: " + (IsRunning ? "running" : "paused")
                   + "  ft=" + HostFrametime.ToString("0.######")
                   + "  native=" + NativeFixedStep.ToString("0.######")
                   + "  steps/tick=" + StepsPerTick.ToString("0.###")
                   + "  steps now=" + LastTickSteps
                   + "  accumulator=" + (_physicsAccumulator * 1000d).ToString("0.00") + "ms"
                   + "  speed=" + speed.ToString("0.##") + "x"
                   + "  tick in=" + wait.ToString("0.0") + "ms"
                   + "  scale=" + Time.timeScale.ToString("0.###")
                   + "  capture=" + Time.captureDeltaTime.ToString("0.######")
                   + (FrameCapFps > 0d ? "  cap=" + FrameCapFps.ToString("0.#") + "fps" : string.Empty)
                   + "  queued=" + PendingSteps
                   + (Turbo ? "  turbo" : string.Empty)
                   + (GamePaused ? "  game-paused" : string.Empty)
                   + (NoRefreshActive ? "  NOREFRESH ticks=" + _noRefreshTicks + " cameras-off=" + _suspendedCameras.Count : string.Empty);
        }
        private static readonly double StampToSeconds = 1d / Stopwatch.Frequency;
        private static readonly long RealTimeOrigin = Stopwatch.GetTimestamp();
        private readonly List<Camera> _suspendedCameras = new List<Camera>();
        private readonly List<int> _suspendedCameraCulling = new List<int>();
        private readonly List<CameraClearFlags> _suspendedCameraClear = new List<CameraClearFlags>();
        private readonly List<Canvas> _suspendedCanvases = new List<Canvas>();
        private Camera[] _cameraBuffer = new Camera[16];
        private int _renderFrame = -1;
    }
}
