/*
 * Drives scripted playback, recording, frame stepping and script authoring on top of the game's
 * real frame loop. The host calls BeginFrame before each frame's game update and EndFrame after
 * it. BeginFrame runs the multi-frame handshakes (fixed-step align, swallowed first frame, startup
 * scene load, scene hold, wait for control) and otherwise lets the time controller decide whether
 * the frame advances a tick; on a tick, ExecuteTick finds the script line for CurrentTick, runs
 * its commands, resolves angles and buttons through the autofunc helpers and hands them to the
 * input patcher. Mode is the shared state every public command branches on: Play, Step,
 * StartRecording and StartStandalone leave Idle, and StopInternal returns the clock, input,
 * history, branch and startup flags to Idle. Norefresh checkpoints, undo history, branches, bake
 * jumps and the optimizer runner move CurrentTick to a restored position, and later ticks continue
 * from there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UltrakillTAS
{
    /// <summary>
    /// Holds the loaded script, the playback position and every per-run flag. The six collaborators
    /// from the constructor stay fixed for the engine's lifetime, and the engine changes their
    /// state through calls on them as frames arrive.
    /// </summary>
    public sealed class TasEngine
    {
        /// <summary>The shared confirm hook. Set by the GUI; consulted when a
        /// recording is about to be stopped into a file that already exists.
        /// Returning true means the hook is handling the prompt: the recording
        /// is paused and kept instead of being stopped.</summary>
        public System.Func<string, bool> ConfirmRecordingOverwrite;

        /// <summary>
        /// Moves between Idle, Starting, Playing, Paused, Recording and Standalone. Most public
        /// commands check it first, and BeginFrame and EndFrame pick their branch from it.
        /// </summary>
        public EngineMode Mode { get; private set; }
        private readonly Plugin _plugin;
        private readonly GameBridge _bridge;
        private readonly TimeController _time;
        private readonly InputPatcher _input;
        private readonly SaveStateManager _states;
        private readonly RngController _rng;

        /// <summary>
        /// Null until a script is loaded, created or recorded; most commands toast an error or
        /// return early while it is null.
        /// </summary>
        private TasScript _script;
        /// <summary>
        /// Empty while the script has no file; AutoSaveScript then falls back to studio.uktas in
        /// the script directory.
        /// </summary>
        private string _scriptPath = string.Empty;
        /// <summary>
        /// UTC write time of _scriptPath at the last load or save by this engine.
        /// ReloadIfChangedOnDisk compares the file against it, so a save made here is not mistaken
        /// for an outside edit.
        /// </summary>
        private DateTime _loadedWriteTime;
        /// <summary>
        /// Null until the first tick of a run executes; WarnCommand reads its SourceLine for the
        /// error message and shows 0 while it is null.
        /// </summary>
        private TasFrameLine _currentLine;
        /// <summary>
        /// -1 means no line has executed yet in this run.
        /// </summary>
        private int _currentLineIndex = -1;
        /// <summary>
        /// Cleared whenever the camera may have moved under the engine (new run, scene load, state
        /// load). ExecuteTick rereads the game's camera angles before resolving the next tick, so
        /// relative angles build on the real view and not on stale virtual ones.
        /// </summary>
        private bool _anglesInitialized;
        /// <summary>
        /// Set by every start path; BeginFrame consumes it on the next frame by injecting neutral
        /// input and running no tick.
        /// </summary>
        private bool _skipFirstFrame;
        /// <summary>
        /// Deferred RNG reseed, applied by ApplyPendingReseed just before tick 0 runs. Norefresh
        /// hits, bake jumps and optimizer restores clear it because the run then no longer starts
        /// at tick 0.
        /// </summary>
        private bool _reseedAtFirstTick;
        // Set for the first play frame of a normally-started run (and by the
        // scene-holding commands): after the step is entered, ticking resumes.
        // Manual stepping and seeking leave it clear, so they always land
        // exactly where the player last paused.
        private bool _resumeAfterFirstTick;
        // Recording's equivalent of the SkipFirstFrame + step1 handshake: after a
        // fixed-step phase align, the aligning frame must NOT be recorded as a
        // coded gframe, or the saved script runs one tick ahead of the game.
        private bool _suppressRecordFrame;
        /// <summary>
        /// Writes one determinism row per executed tick while TraceDeterminism is on; closed on
        /// stop, on finish and through CloseTrace.
        /// </summary>
        private readonly DeterminismTrace _trace = new DeterminismTrace();

        // Recording state.
        private string _recordingPath = string.Empty;
        /// <summary>
        /// Physical buttons read on a ticking BeginFrame while recording; RecordFrame writes them
        /// into the line appended at the matching EndFrame, after the game update has read them.
        /// </summary>
        private TasButtons _recordButtons;

        // Scene handle observed at the start of a startup scene-based Play, used
        // to detect a scene change even when no sceneLoaded callback arrives
        // (load_level can re-activate a single-scene level without firing one).
        private int _startupSceneHandle = -1;

        // Playback telemetry.
        public int CurrentTick { get; private set; }
        /// <summary>
        /// Script time at CurrentTick: the sum of the frametimes of the ticks already run. Seeks
        /// and restores recompute it through TimeAtTick.
        /// </summary>
        public double CurrentTime { get; private set; }
        /// <summary>
        /// Set when the last tick has run; Step clears it when it can still record or advance, and
        /// TogglePause on a finished run starts a new Play.
        /// </summary>
        public bool Finished { get; private set; }
        /// <summary>
        /// Frametime the last executed tick used, kept for the GUI and the optimizer cursor.
        /// </summary>
        private double _lastFrametime;
        /// <summary>
        /// Scripted buttons of the last executed tick, before autofuncs; non-framebulk lines repeat
        /// them.
        /// </summary>
        private TasButtons _lastButtons;

        // Speed controls.
        public double PlaybackSpeed { get; private set; }
        /// <summary>
        /// Also set by PlayToTick and optimizer seeks; PauseForAuthoring clears it, so a seek's
        /// fast-forward ends at its target.
        /// </summary>
        public bool FastForward { get; private set; }

        // Cut-stripped video timeline. WaitFrames counts rendered frames spent
        // waiting for player control; WaitTime is the display time those frames
        // consumed. Both reset on a new playback.
        public int WaitFrames { get; private set; }
        /// <summary>
        /// Accumulates Time.deltaTime of waiting frames that moved game time, in display seconds.
        /// </summary>
        public double WaitTime { get; private set; }
        /// <summary>
        /// The rendered frame this tick falls on in a cut-stripped video: e.g. 40 waiting frames
        /// before control plus tick 100 gives frame 140.
        /// </summary>
        public int VideoFrameIndex { get { return WaitFrames + CurrentTick; } }
        /// <summary>
        /// Wait time plus script time, e.g. 0.667 s spent waiting plus 1.0 s of script gives 1.667
        /// s.
        /// </summary>
        public double VideoTime { get { return WaitTime + CurrentTime; } }

        // True while playing before the script's fast_forward point, unless a
        // video is recording.
        public bool ScriptFastForwardActive
        {
            // Off in every mode but Playing, and switched off as soon as a video starts capturing,
            // so recordings show real-speed playback.
            get { return Mode == EngineMode.Playing && _script != null && !VideoRecording && CurrentTick < _script.FastForwardTick; }
        }

        // True while the video recorder is capturing.
        public bool VideoRecording { get { return _plugin.Video != null && _plugin.Video.IsRecording; } }

        /// <summary>
        /// Lets the plugin close the determinism trace file without stopping playback.
        /// </summary>
        public void CloseTrace() { _trace.Close(); }

        // Leave fast-forward so a video captures real-speed playback.
        public void CancelFastForwardForRecording()
        {
            // Clears only the user's fast-forward; the script's own fast_forward span is already
            // disabled by ScriptFastForwardActive while a video records.
            FastForward = false;
            EndNoRefresh(false);
            // Turbo stays on only for playback speeds above 1, using the same 1.001 tolerance as
            // SetPlaybackSpeed and UpdateSlowMotion.
            _time.Turbo = PlaybackSpeed > 1.001;
        }
        // norefresh fast-forward: renders are withheld while active.
        public bool NoRefreshActive { get { return _time.NoRefreshActive; } }
        /// <summary>
        /// These read-only pass-throughs expose the time controller's norefresh counters and render
        /// state to the GUI; the engine keeps only the target and start ticks itself.
        /// </summary>
        public bool RenderSuppressed { get { return _time.RenderSuppressed; } }
        public int NoRefreshTargetTick { get { return _noRefreshTargetTick; } }
        public int NoRefreshStartTick { get { return _noRefreshStartTick; } }
        public long NoRefreshTicks { get { return _time.NoRefreshTicks; } }
        public double NoRefreshTicksPerSecond { get { return _time.NoRefreshTicksPerSecond; } }
        public double NoRefreshSeconds { get { return _time.NoRefreshSeconds; } }
        // Cameras suspended during a norefresh span.
        public int SuspendedCameraCount { get { return _time.SuspendedCameraCount; } }
        /// <summary>
        /// The engine's own camera pitch, clamped to -89.9..89.9 wherever it is written.
        /// </summary>
        public float VirtualPitch { get; private set; }
        /// <summary>
        /// Yaw is not wrapped: relative turns and AimFromDirection keep it continuous, so it can
        /// run past 360 or below 0.
        /// </summary>
        public float VirtualYaw { get; private set; }

        /// <summary>
        /// Counts every BeginFrame call, whether or not a tick ran.
        /// </summary>
        public int RenderedFrames { get; private set; }
        /// <summary>
        /// Message of the last failure reported by a command; not cleared on success.
        /// </summary>
        public string LastError { get; private set; }

        // The framebulk/move line and its index whose commands were last executed; exposed so the
        // optimizer's predictor can tell what the next tick will do.
        public TasFrameLine CurrentLine { get { return _currentLine; } }
        public int CurrentLineIndex { get { return _currentLineIndex; } }
        public bool IsActive { get { return Mode != EngineMode.Idle; } }
        public bool IsStandalone { get { return Mode == EngineMode.Standalone; } }
        public TasScript Script { get { return _script; } }
        public string ScriptPath { get { return _scriptPath; } }

        // GUI helpers: startup load state, latest input snapshot and free-look state.
        public bool StartupPending { get { return _startupPending; } }
        public double LastFrametime { get { return _lastFrametime; } }
        public TasButtons LastButtons { get { return _lastButtons; } }
        // gtimer state for the GUI.
        public bool TimerRunning { get { return _timerRunning; } }
        public bool WaitingForControl { get { return _waitForControl; } }
        public bool FreeLookActive { get { return _input.FreeLookActive; } }
        public TasButtons StagedButtons { get { return _input.StagedButtons; } }
        public float StagedPitch { get { return _input.StagedPitch; } }
        public float StagedYaw { get { return _input.StagedYaw; } }
        public int PauseAtTick { get { return _pauseAtTick; } }
        public int BranchTick { get { return _branchTick; } }
        /// <summary>
        /// True once at least one undo snapshot exists; snapshots are taken before each paused step
        /// and, if enabled, at each playback tick.
        /// </summary>
        public bool HasUndoState { get { return _states.HistoryCount > 0; } }
        public bool HasBranchState { get { return _branchState != null; } }
        /// <summary>
        /// Stopped, it returns the banked total from the last timer_stop; running, it adds unscaled
        /// real time since timer_start. E.g. timer_start at unscaled time 10.0 and a read at 13.25
        /// gives 3.25 s. It measures real time, not script time.
        /// </summary>
        public double TimerElapsed
        {
            get
            {
                if (!_timerRunning)
                {
                    return _timerElapsed;
                }
                return _timerElapsed + (Time.unscaledTime - _timerStart);
            }
        }
        /// <summary>
        /// Invariant culture keeps the decimal point a dot, e.g. 3.25 reads "3.250s".
        /// </summary>
        public string TimerText { get { return TimerElapsed.ToString("0.000", CultureInfo.InvariantCulture) + "s"; } }

        // Startup scene loading state.
        private bool _startupPending;
        /// <summary>
        /// Set when the startup scene arrives, either by OnSceneLoaded or by BeginFrame seeing a
        /// new active scene handle.
        /// </summary>
        private bool _startupSceneLoaded;
        // True once the held target scene has arrived; until then the hold is
        // waiting.
        private bool _holdSceneArrived;
        // set_difficulty failed in a retryable way: apply once more at the next
        // scene load. Cleared on every attempt.
        private bool _difficultyRetryPending;
        /// <summary>
        /// Frames spent in Starting since the load request or since the scene arrived; BeginFrame
        /// compares it with the 90, 180 and 900 frame limits.
        /// </summary>
        private int _startupWaitFrames;
        /// <summary>
        /// Frames to wait after queuing a fixed-step align before the startup load is requested; 0
        /// means the load was requested at once.
        /// </summary>
        private int _startupLoadDelay;
        /// <summary>
        /// Action deferred until a queued fixed-step align has run; BeginFrame counts
        /// _afterAlignDelay down and runs it once, spending those frames without ticks.
        /// </summary>
        private Action _afterAlign;
        private int _afterAlignDelay;
        // State captured before a fixed-step align on a current-state start;
        // restored before playback begins.
        private Savestate _alignGuard;
        /// <summary>
        /// Start kind resolved for the current Play from the script header and plugin settings;
        /// StartPlayback resets it to None.
        /// </summary>
        private TasStartType _startupType;
        /// <summary>
        /// Savestate slot for a load_state start, 0..9 when it comes from the plugin setting.
        /// </summary>
        private int _startupSlot;
        /// <summary>
        /// Scene name for a load_level start; empty for every other start kind.
        /// </summary>
        private string _startupLevel = string.Empty;

        // Wait-for-control state: the clock holds after a scene load until the
        // player is standing on the ground, so every level starts at the same
        // point.
        private bool _waitForControl;
        private int _sceneSettleFrames;
        /// <summary>
        /// True only when the wait was begun by a run start; then the loadout, start fist and start
        /// state are applied once control arrives. wait_control clears it, so a mid-script wait
        /// applies none of them.
        /// </summary>
        private bool _captureStartAfterWait;

        // Branching / rewind state.
        private int _pauseAtTick = -1;
        /// <summary>
        /// Game snapshot taken by BranchFromCurrentTick; a new branch replaces it and StopInternal
        /// drops it.
        /// </summary>
        private Savestate _branchState;
        /// <summary>
        /// Tick the branch snapshot belongs to; -1 when no branch exists.
        /// </summary>
        private int _branchTick = -1;
        private int _recordedTailTick = -1;   // tick at which the current recording appended a frame for undo
        /// <summary>
        /// Set when a step appends a frame; EndFrame autosaves once that step has fully run and the
        /// engine is back at rest, then clears it.
        /// </summary>
        private bool _stepRecordedThisFrame;
        /// <summary>
        /// Also set by restores, undo and paused sessions on an empty script, so stepping from
        /// there extends the script.
        /// </summary>
        private bool _branchMode;             // while true, stepping records one frame into the script

        /// <summary>
        /// The engine's own norefresh span. The time controller can also be in norefresh for
        /// optimizer attempts, which this flag does not cover; EndNoRefresh and
        /// SetOptimizerNoRefresh check both.
        /// </summary>
        private bool _noRefreshActive;
        /// <summary>
        /// Tick at which the current span ends; -1 or a tick at or behind CurrentTick means
        /// UpdateNoRefresh picks the script's next break.
        /// </summary>
        private int _noRefreshTargetTick = -1;
        /// <summary>
        /// Tick the current span began on, shown by the GUI.
        /// </summary>
        private int _noRefreshStartTick;
        /// <summary>
        /// Target requested by RunNoRefreshToTick or an optimizer seek, -1 for none; the next
        /// UpdateNoRefresh adopts it, clamped to the script.
        /// </summary>
        private int _pendingNoRefreshTick = -1;

        /// <summary>
        /// Set by timer_start, cleared by timer_stop and ResetTimer.
        /// </summary>
        private bool _timerRunning;
        /// <summary>
        /// Time.unscaledTime at the last timer_start.
        /// </summary>
        private double _timerStart;
        /// <summary>
        /// Seconds banked by the last timer_stop; timer_start resets it to 0.
        /// </summary>
        private double _timerElapsed;

        /// <summary>
        /// Never reset, so the trace slowdown warning shows once per engine lifetime.
        /// </summary>
        private bool _traceWarned;

        // Frame-stall watchdog.
        private const int MenuSettleFrames = 90;
        /// <summary>
        /// Tick being watched for a stall; -1 while playback is not expected to advance.
        /// </summary>
        private int _stallTick = -1;
        /// <summary>
        /// Frames spent on _stallTick; the warning is logged on the 300th.
        /// </summary>
        private int _stallFrames;

        // Optimizer mode. The runner owns the search; the engine hosts it on the real game's frames.
        private TasOptimizerRunner _optimRunner;
        /// <summary>
        /// Highest checkpoint tick FindNorefreshHit may resume from, -1 for no limit. It is set
        /// only around the Play call of an optimizer seek, so that run resumes no later than the
        /// optimizer's start tick.
        /// </summary>
        private int _norefreshHitLimit = -1;
        // Optional aim override at a framebulk's first tick: returns the direction to face.
        public OptimAimLockFunc OptimAimLock;
        /// <summary>
        /// True while optimizer attempts run; kill-plane pauses, norefresh captures and the
        /// engine's own norefresh spans are suspended for their duration.
        /// </summary>
        private bool _optimAttempts;
        /// <summary>
        /// FastForward before the optimizer seek; EndOptimizerAttempts restores it.
        /// </summary>
        private bool _optimPrevFastForward;
        /// <summary>
        /// Set by ShowOptimizerEndFrame and cleared at the start of each optimizer EndFrame;
        /// UpdateSlowMotion copies it into the time controller's Hold.
        /// </summary>
        private bool _optimHold;

        // Shotgun-swap sequencing driven by the script's swap buttons.
        private int _swapStep;
        /// <summary>
        /// Variation the gun had when the ShotgunSwap2 sequence fired; it picks the variant keys
        /// pressed on the firing tick.
        /// </summary>
        private int _swapOriginal;
        /// <summary>
        /// True once the sequence has released a Fire1 the script was holding, so the next tick can
        /// press it fresh.
        /// </summary>
        private bool _swapFireReleased;
        /// <summary>
        /// Tick the next ShotgunSwap2 step must run on; any other tick drops the sequence back to
        /// idle.
        /// </summary>
        private int _swapTick = -1;
        /// <summary>
        /// Step of the ShotgunSwap1 cycle that alternates Slot2 press and release ticks.
        /// </summary>
        private int _shotSwapStep;
        /// <summary>
        /// Tick the next ShotgunSwap1 step must run on; a gap resets the cycle to idle.
        /// </summary>
        private int _shotSwapTick = -1;
        /// <summary>
        /// Slot2 presses made in the current ShotgunSwap1 cycle, capped by ShotSwapMaxPresses.
        /// </summary>
        private int _shotSwapPresses;
        /// <summary>
        /// Gun variation when the ShotgunSwap1 cycle began; -1 when unknown, in which case two
        /// presses end the cycle.
        /// </summary>
        private int _shotSwapOriginal = -1;
        // Shotgun readiness from the previous tick, to detect the one-frame
        // Fire1 rejection right after just_switched.
        private object _shotPrevShotgun;
        private bool _shotPrevReady;
        private bool _shotPrevFire1;
        private int _shotPrevTick = -1;

        // Buttons the movement autofuncs want repeated this tick.
        private TasButtons _autofuncRepeat;
        // The look_at line and entity last warned about, so a failing look_at toasts once.
        private TasFrameLine _lookAtWarnedLine;
        /// <summary>
        /// Entity id of the last look_at warning; paired with the line so one failure toasts once
        /// until the target changes.
        /// </summary>
        private int _lookAtWarnedId = -1;

        // Autofuncs that press movement buttons.
        private const TasAutofuncs MovementAutofuncs = TasAutofuncs.AutoJump | TasAutofuncs.AutoSlide | TasAutofuncs.AutoDash | TasAutofuncs.GroundSlam;
        // Launch speeds of a thrown coin, forward and up.
        private const float CoinLaunchForward = 20f;
        private const float CoinLaunchUp = 15f;
        // How long a thrown coin's path is simulated, and the delay before it can collide.
        private const float CoinLifeSeconds = 5f;
        private const float CoinArmDelaySeconds = 0.1f;
        // Layers that stop a simulated coin.
        private const int CoinBlockMask = 1 << 8 | 1 << 24;
        // Height above the ground at which a simulated coin counts as landed.
        private const float CoinFloorClearance = 0.2f;
        /// <summary>
        /// Search range passed to the bridge's hook point lookup for the whip assist autofunc.
        /// </summary>
        private const float WhipAssistRange = 300f;

        // deadcoin: holds the snapped aim and the Fire1 press for the two ticks of a shot action.
        private int _deadcoinStep;
        /// <summary>
        /// Tick the current deadcoin step was entered on. A later tick advances the step; an
        /// earlier one, after a rewind or restore, resets the sequence.
        /// </summary>
        private int _deadcoinStepTick = -1;
        /// <summary>
        /// Snapped aim held across the deadcoin action, pitch clamped to -89.9..89.9.
        /// </summary>
        private float _deadcoinAimPitch;
        private float _deadcoinAimYaw;
        /// <summary>
        /// Set when a deadcoin shot finds no coin, so the toast appears once; cleared when a
        /// rewound sequence resets.
        /// </summary>
        private bool _deadcoinWarned;

        // Buttons a click releases on the next tick, and the scene-hold state of load_level/wait_scene.
        private int _releaseButtons;
        /// <summary>
        /// Scene-load count at the last click, -1 when none; wait_scene uses it as its baseline so
        /// a scene the click started before the wait still counts as arrived.
        /// </summary>
        private int _clickSceneBase = -1;
        /// <summary>
        /// Counts every OnSceneLoaded call for the engine's lifetime; scene holds compare it with
        /// their baseline.
        /// </summary>
        private int _scenesLoaded;
        /// <summary>
        /// True while load_level or wait_scene holds the script clock; BeginFrame spends frames
        /// waiting and runs no tick.
        /// </summary>
        private bool _holdScene;
        /// <summary>
        /// Frames a hold has waited for its scene, compared with HoldTimeoutFrames.
        /// </summary>
        private int _holdWaited;
        // Baselines captured when the hold is armed, so later scene loads
        // above them are recognised as ours.
        private int _holdSceneBaseHandle;
        /// <summary>
        /// Scene-load count when the hold was armed; any later load counts as arrival.
        /// </summary>
        private int _holdSceneBaseCount;
        // Frames to let a held scene settle after it arrives.
        private int _holdSettle;
        /// <summary>
        /// Checkpoint Play chose to resume from; ApplyNorefreshHit consumes it after StartPlayback.
        /// </summary>
        private NorefreshEntry _norefreshHit;
        /// <summary>
        /// Checkpoint restored again when its tick actually executes in ExecuteTick.
        /// </summary>
        private NorefreshEntry _norefreshResume;
        /// <summary>
        /// A hold that sees no new scene for more than this many frames gives up and pauses
        /// playback.
        /// </summary>
        private const int HoldTimeoutFrames = 1800;

        // Pointer button bits released after a click.
        private const int ButtonLeft = 1;
        private const int ButtonRight = 2;
        private const int ButtonMiddle = 4;

        // Steps of the scripted shotgun swap sequences.
        private const int SwapIdle = 0;
        private const int SwapDraw = 1;
        private const int SwapFirstVariant = 2;
        private const int SwapFire = 3;
        private const int ShotSwapIdle = 0;
        private const int ShotSwapPress = 1;
        private const int ShotSwapRelease = 2;
        /// <summary>
        /// A ShotgunSwap1 cycle stops after this many Slot2 presses even if the variation never
        /// returns to where it started.
        /// </summary>
        private const int ShotSwapMaxPresses = 3;

        /// <summary>
        /// Playback speed starts at 1; every other state begins at its field default, with Mode
        /// Idle.
        /// </summary>
        public TasEngine(Plugin plugin, GameBridge bridge, TimeController time, InputPatcher input, SaveStateManager states, RngController rng)
        {
            _plugin = plugin;
            _bridge = bridge;
            _time = time;
            _input = input;
            _states = states;
            _rng = rng;
            PlaybackSpeed = 1d;
        }

        /// <summary>
        /// Parses before touching any state, so a missing or unreadable file leaves the current
        /// script, mode and position as they were. Only after a successful parse is a recording
        /// stopped and saved and the engine returned to Idle at tick 0. Returns false with
        /// LastError set on either failure.
        /// </summary>
        public bool LoadScript(string path, bool announce)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                LastError = "No script file found at: " + (string.IsNullOrEmpty(path) ? "(empty path)" : path);
                _plugin.Toast(LastError + ". Nothing was loaded; the game was not paused.", true);
                return false;
            }
            try
            {
                TasScript loaded = TasScript.Load(path);
                // Stopping a recording saves it first, so loading another script keeps the
                // recorded frames.
                if (Mode == EngineMode.Recording)
                {
                    StopRecording(true);
                }
                StopInternal(false);
                _script = loaded;
                _scriptPath = path;
                // Recording the write time here keeps ReloadIfChangedOnDisk from reloading the
                // file that was just read.
                _loadedWriteTime = File.GetLastWriteTimeUtc(path);
                ResetPlaybackPosition();
                // Parser warnings are logged only; the load itself still counts as a success.
                foreach (string warning in loaded.Warnings)
                {
                    _plugin.LogWarning(warning);
                }
                if (announce)
                {
                    _plugin.Toast("Loaded " + Path.GetFileName(path) + " (" + loaded.TotalTicks.ToString() + " ticks, " + loaded.TotalTime.ToString("0.###") + "s).", false);
                }
                _plugin.LogInfo("Loaded script: " + path);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                _plugin.Toast("Failed to load script: " + ex.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Resolves the path through the plugin and rejects an empty result. On success the saved
        /// file becomes the script's path and its write time is recorded, so the next Play does not
        /// treat this save as an outside edit. Playback state is not touched.
        /// </summary>
        public bool SaveScript(string path)
        {
            if (_script == null)
            {
                LastError = "No script to save.";
                _plugin.Toast(LastError, true);
                return false;
            }
            path = _plugin.ResolveScriptSavePath(path);
            if (path.Length == 0)
            {
                LastError = "Type a file path first.";
                _plugin.Toast(LastError, true);
                return false;
            }
            try
            {
                _script.Save(path);
                _scriptPath = path;
                _loadedWriteTime = File.GetLastWriteTimeUtc(path);
                _plugin.Toast("Saved " + Path.GetFileName(path) + ".", false);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                _plugin.Toast("Failed to save script: " + ex.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Starts an empty script from the plugin's default seed and host frametime, then copies
        /// the game's current weapons and loadout into its header; a failed capture is ignored and
        /// leaves the header as created.
        /// </summary>
        public void NewScript(string path)
        {
            if (Mode == EngineMode.Recording)
            {
                StopRecording(true);
            }
            StopInternal(false);
            _script = TasScript.CreateDefault(_plugin.DefaultSeed.Value, _plugin.DefaultHostFrametime.Value);
            _scriptPath = _plugin.ResolveScriptSavePath(path);
            ResetPlaybackPosition();
            string ignored;
            CaptureLoadoutIntoScript(out ignored);
            _plugin.Toast("Created a new empty script. Record input or add a frame.", false);
        }

        /// <summary>
        /// Replaces the header's weapon list and loadout only when the bridge captures both;
        /// otherwise the header stays as it was and the error carries the bridge's reason, or a
        /// generic one if the bridge gave none.
        /// </summary>
        public bool CaptureLoadoutIntoScript(out string error)
        {
            error = null;
            if (_script == null)
            {
                error = "No script loaded.";
                return false;
            }
            List<string> weapons;
            Dictionary<string, string> loadout;
            if (!_bridge.TryCaptureLoadout(out weapons, out loadout))
            {
                error = string.IsNullOrEmpty(_bridge.LastError) ? "Loadout capture failed." : _bridge.LastError;
                return false;
            }
            _script.Properties.Weapons = weapons;
            _script.Properties.Loadout = loadout;
            return true;
        }

        /// <summary>
        /// Installs a script built elsewhere and returns to Idle at tick 0, saving a running
        /// recording first. A null path becomes empty, so AutoSaveScript would pick its fallback
        /// file.
        /// </summary>
        public void SetScript(TasScript script, string path)
        {
            if (Mode == EngineMode.Recording)
            {
                StopRecording(true);
            }
            StopInternal(false);
            _script = script;
            _scriptPath = path ?? string.Empty;
            ResetPlaybackPosition();
        }

        /// <summary>
        /// Swaps in an edited script without stopping playback: mode, clock and game state stay as
        /// they are, while CurrentTick is clamped into the new script and CurrentTime recomputed
        /// from its frametimes.
        /// </summary>
        public void SetScriptKeepPosition(TasScript script, string path)
        {
            if (Mode == EngineMode.Recording)
            {
                StopRecording(true);
            }
            _script = script;
            _scriptPath = path ?? string.Empty;
            _pauseAtTick = -1;
            Finished = false;
            // E.g. at tick 500 with a new 320-tick script the position becomes 320; a null script
            // gives tick 0 and time 0.
            CurrentTick = Mathf.Clamp(CurrentTick, 0, script != null ? script.TotalTicks : 0);
            CurrentTime = script != null ? script.TimeAtTick(CurrentTick) : 0d;
        }

        /// <summary>
        /// Returns the position and per-run flags to tick 0 and drops undo history. It leaves the
        /// clock, input and mode alone; callers set those themselves.
        /// </summary>
        private void ResetPlaybackPosition()
        {
            CurrentTick = 0;
            CurrentTime = 0d;
            Finished = false;
            _currentLine = null;
            _currentLineIndex = -1;
            _anglesInitialized = false;
            _startupPending = false;
            _startupSceneLoaded = false;
            _startupWaitFrames = 0;
            _waitForControl = false;
            _sceneSettleFrames = 0;
            _captureStartAfterWait = false;
            _pauseAtTick = -1;
            _branchTick = -1;
            _states.ClearHistory();
            _recordedTailTick = -1;
            _noRefreshTargetTick = -1;
            _pendingNoRefreshTick = -1;
        }

        /// <summary>
        /// Reloads only when auto-reload is on, the path exists and its UTC write time differs from
        /// the one recorded at the last load or save. LoadScript stops any run, so Play calls this
        /// before setting up a new one.
        /// </summary>
        private void ReloadIfChangedOnDisk()
        {
            if (!_plugin.AutoReloadOnPlay.Value || string.IsNullOrEmpty(_scriptPath) || !File.Exists(_scriptPath))
            {
                return;
            }
            if (File.GetLastWriteTimeUtc(_scriptPath) == _loadedWriteTime)
            {
                return;
            }
            if (LoadScript(_scriptPath, false))
            {
                _plugin.Toast("Reloaded " + Path.GetFileName(_scriptPath) + " (changed on disk).", false);
            }
        }

        /// <summary>
        /// Reloads unconditionally, unlike Play's change check, then plays; a parse failure stops
        /// here without playing.
        /// </summary>
        public bool ReloadAndPlay()
        {
            if (string.IsNullOrEmpty(_scriptPath) || !File.Exists(_scriptPath))
            {
                LastError = "No script file on disk to reload. Nothing was changed and the game was not paused.";
                _plugin.Toast(LastError, true);
                return false;
            }
            if (!LoadScript(_scriptPath, false))
            {
                return false;
            }
            _plugin.Toast("Reloaded " + Path.GetFileName(_scriptPath) + " from disk; playing.", false);
            return Play();
        }

        /// <summary>
        /// Order matters here: the reload may replace the script, the old run is stopped and reset
        /// before the start kind is resolved, and the clock is activated paused at tick 0's
        /// frametime with the RNG seeded before the load command runs. Returns false only when
        /// there is nothing to play.
        /// </summary>
        public bool Play()
        {
            ReloadIfChangedOnDisk();
            if (_script == null || _script.TotalTicks == 0)
            {
                LastError = "No playable script: load a .uktas/.hltas file or record one first.";
                _plugin.Toast(LastError, true);
                return false;
            }
            if (Mode == EngineMode.Recording)
            {
                StopRecording(true);
            }
            StopInternal(false);
            ResetPlaybackPosition();
            ResolveStartup();
            // A checkpoint matches only the current scene handle, so a scene-loading start would
            // invalidate it; the start becomes None and the checkpoint is restored into this
            // scene.
            _norefreshHit = FindNorefreshHit();
            if (_norefreshHit != null)
            {
                _startupType = TasStartType.None;
            }
            ApplyDifficulty(false);
            SetWeaponOverride();
            // Frametime of tick 0, or the plugin default when the script is empty.
            _time.Activate(FrametimeAtTick(0));
            _time.Paused = true;
            _time.Hold = false;
            _time.ClearPendingSteps();
            _time.Turbo = FastForward;
            _rng.Seed(_script.Properties.Seed);
            _input.SetActive(true);
            InitAnglesFromGame();
            WaitFrames = 0;
            WaitTime = 0d;
            // Provisional; StartPlayback recomputes these once the start kind is known and a
            // player component exists.
            _waitForControl = _plugin.WaitForPlayerControl.Value && _script.Properties.WaitForPlayerControl;
            _sceneSettleFrames = _plugin.SceneSettleFrames.Value;
            _captureStartAfterWait = _waitForControl;
            ResetTimer();
            // Runs once per Play, before any tick, reported at tick 0.
            ExecuteLoadCommand();
            // Starts that stay in the current scene may be deferred until the fixed-step phase is
            // aligned; the engine waits in Starting and BeginFrame later runs BeginRun.
            // Scene-loading starts align inside BeginSceneStartup instead.
            if (_startupType == TasStartType.None || _startupType == TasStartType.LoadState)
            {
                if (DeferForAlign(BeginRun))
                {
                    if (_startupType == TasStartType.None && _norefreshHit == null)
                    {
                        // Only a plain current-state start without a checkpoint needs the guard; a
                        // load_state or checkpoint start replaces the game state anyway.
                        _alignGuard = _states.CaptureTransient("align");
                    }
                    Mode = EngineMode.Starting;
                    return true;
                }
            }
            BeginRun();
            return true;
        }

        /// <summary>
        /// Runs either straight from Play or as the deferred align action. The align guard is
        /// restored first, so whatever follows acts on the game as it was before the align frames.
        /// A failed startup load_state is toasted and falls back to the current state.
        /// </summary>
        private void BeginRun()
        {
            if (_alignGuard != null)
            {
                _states.RestoreTransient(_alignGuard);
                _alignGuard = null;
            }
            // Taken from the start kind before the load is tried, so a load_state start passes
            // false to StartPlayback and does not reseed there, whether or not the load succeeded.
            bool loadedState = _startupType == TasStartType.LoadState;
            if (_startupType == TasStartType.LoadState)
            {
                SaveResult result = _states.Load(_startupSlot);
                if (!result.Success)
                {
                    LastError = result.Message;
                    _plugin.Toast("Startup load_state failed: " + result.Message, true);
                    _startupType = TasStartType.None;
                }
                else
                {
                    NotifyStateLoaded();
                }
            }
            // Scene-loading starts return here; StartPlayback runs from BeginFrame once the scene
            // and player have arrived.
            if (_startupType == TasStartType.RestartMission || _startupType == TasStartType.LoadLevel || _startupType == TasStartType.MainMenu)
            {
                BeginSceneStartup();
                return;
            }
            StartPlayback(!loadedState);
            // Applied after StartPlayback so the checkpoint's tick, time, angles and buttons
            // overwrite the tick-0 setup it just made.
            if (_norefreshHit != null)
            {
                ApplyNorefreshHit();
            }
        }

        /// <summary>
        /// Returns false, meaning run the action now, when alignment is off, the clock is inactive
        /// or the time controller declines to queue an align. On true, BeginFrame runs the action
        /// after counting the delay down.
        /// </summary>
        private bool DeferForAlign(Action action)
        {
            if (!_plugin.AlignFixedStepPhase.Value || !_time.Active || !_time.QueueFixedStepAlign())
            {
                return false;
            }
            _afterAlign = action;
            _afterAlignDelay = 3;
            return true;
        }

        /// <summary>
        /// Only paused or standalone sessions align before loading; in every other mode the slot
        /// loads immediately.
        /// </summary>
        public void LoadStateSlot(int slot)
        {
            if (Mode == EngineMode.Paused || Mode == EngineMode.Standalone)
            {
                if (DeferForAlign(() => LoadStateNow(slot)))
                {
                    return;
                }
            }
            LoadStateNow(slot);
        }

        /// <summary>
        /// A failed load is silent here; a successful one resets angles, look_at state and held
        /// input through NotifyStateLoaded.
        /// </summary>
        private void LoadStateNow(int slot)
        {
            if (_states.Load(slot).Success)
            {
                NotifyStateLoaded();
            }
        }

        /// <summary>
        /// Precedence: RestartLevelOnPlay forces a mission restart; otherwise PlayStartMode,
        /// trimmed and lower-cased, overrides the script header, and "script", an empty value or
        /// any unrecognised value keeps the header's own start.
        /// </summary>
        private void ResolveStartup()
        {
            _startupType = _script.Properties.StartType;
            _startupLevel = _script.Properties.LoadLevelName;
            _startupSlot = _script.Properties.LoadStateSlot;
            if (_plugin.RestartLevelOnPlay.Value)
            {
                _startupType = TasStartType.RestartMission;
                return;
            }
            string mode = (_plugin.PlayStartMode.Value ?? "script").Trim().ToLowerInvariant();
            if (mode == "current" || mode == "none")
            {
                _startupType = TasStartType.None;
                _startupLevel = string.Empty;
                return;
            }
            if (mode == "restart")
            {
                _startupType = TasStartType.RestartMission;
                return;
            }
            if (mode == "menu" || mode == "mainmenu" || mode == "main_menu")
            {
                _startupType = TasStartType.MainMenu;
                return;
            }
            if (mode == "level")
            {
                _startupType = TasStartType.LoadLevel;
                // The configured level name wins; an empty one falls back to the script's
                // load_level name.
                _startupLevel = string.IsNullOrEmpty(_plugin.PlayStartLevel.Value) ? _script.Properties.LoadLevelName : _plugin.PlayStartLevel.Value;
                if (string.IsNullOrEmpty(_startupLevel))
                {
                    _plugin.Toast("Startup load_level has no scene name; starting from current state.", true);
                    _startupType = TasStartType.None;
                }
            }
            else if (mode == "state" || mode == "savestate")
            {
                _startupType = TasStartType.LoadState;
                // E.g. a configured slot of 12 becomes 9 and -1 becomes 0.
                _startupSlot = Mathf.Clamp(_plugin.PlayStartStateSlot.Value, 0, 9);
            }
        }

        /// <summary>
        /// Records the active scene handle before the load, so BeginFrame can notice the change
        /// even when no sceneLoaded callback arrives. The clock is frozen with no queued steps and
        /// neutral input. With an align queued the load request waits two frames in BeginFrame's
        /// Starting branch; otherwise it is requested now.
        /// </summary>
        private void BeginSceneStartup()
        {
            _startupPending = true;
            _startupSceneLoaded = false;
            _startupWaitFrames = 0;
            _startupSceneHandle = SceneManager.GetActiveScene().handle;
            Mode = EngineMode.Starting;
            _time.Paused = true;
            _time.ClearPendingSteps();
            _input.InjectNeutral();
            _startupLoadDelay = 0;
            if (_plugin.AlignFixedStepPhase.Value && _time.QueueFixedStepAlign())
            {
                _startupLoadDelay = 2;
                return;
            }
            RequestStartupLoad();
        }

        /// <summary>
        /// A load that cannot even be requested drops the startup and begins playback at once from
        /// the current state, reseeding the RNG.
        /// </summary>
        private void RequestStartupLoad()
        {
            bool requested;
            if (_startupType == TasStartType.RestartMission)
            {
                requested = _bridge.RestartMission();
            }
            else if (_startupType == TasStartType.MainMenu)
            {
                requested = _bridge.LoadMainMenu();
            }
            else
            {
                requested = _bridge.LoadLevel(_startupLevel);
            }
            if (!requested)
            {
                LastError = _bridge.LastError ?? "Scene load failed.";
                _plugin.Toast("Startup scene change failed; starting from current state.", true);
                _startupPending = false;
                _startupType = TasStartType.None;
                StartPlayback(true);
            }
        }

        /// <summary>
        /// Skipped silently while there is no player component; an equip failure is logged and
        /// toasted but playback continues.
        /// </summary>
        private void ApplyStartFist()
        {
            if (_script == null || _script.Properties.StartFist == TasStartFist.Unchanged)
            {
                return;
            }
            if (_bridge.PlayerComponent == null)
            {
                return;
            }
            TasStartFist fist = _script.Properties.StartFist;
            if (_bridge.EquipFist((int)fist))
            {
                return;
            }
            string message = "Start fist '" + TasScript.FormatStartFist(fist) + "' not applied: " + _bridge.LastError;
            _plugin.LogWarning(message);
            _plugin.Toast(message, true);
        }

        /// <summary>
        /// The weapon ownership override is refreshed even when the header has nothing else to
        /// apply. The loadout is applied, then the weapon slots refreshed; only the first failure
        /// is reported. Exceptions are logged and swallowed so playback still starts.
        /// </summary>
        private void ApplyLoadout()
        {
            try
            {
                SetWeaponOverride();
                if (_script == null)
                {
                    return;
                }
                TasProperties properties = _script.Properties;
                bool hasWeapons = properties.Weapons != null;
                bool hasLoadout = properties.HasLoadout;
                if (!hasWeapons && !hasLoadout)
                {
                    return;
                }
                if (_bridge.PlayerComponent == null)
                {
                    return;
                }
                string problem = null;
                if (hasLoadout && !_bridge.ApplyLoadout(properties.Loadout))
                {
                    problem = "Loadout header not applied: " + _bridge.LastError;
                }
                if (!_bridge.ResetWeaponSlots() && problem == null)
                {
                    problem = "Weapon slots not refreshed: " + _bridge.LastError;
                }
                if (problem != null)
                {
                    _plugin.LogWarning(problem);
                    _plugin.Toast(problem, true);
                }
            }
            catch (Exception ex)
            {
                _plugin.LogWarning("Loadout not applied: " + ex.Message);
            }
        }

        private void SetWeaponOverride()
        {
            List<string> weapons = _script != null ? _script.Properties.Weapons : null;
            // A null list clears the override; otherwise weapon names compare case-sensitively.
            WeaponUnlock.OwnedOverride = weapons != null ? new HashSet<string>(weapons, StringComparer.Ordinal) : null;
        }

        /// <summary>
        /// Does nothing when the script leaves difficulty unchanged or the game already has it. A
        /// first failure the bridge marks retryable is retried once at the next scene load through
        /// OnSceneLoaded; a second failure, or a non-retryable one, keeps the current difficulty.
        /// The pending flag is cleared on entry, so there is at most one retry.
        /// </summary>
        private void ApplyDifficulty(bool isRetry = false)
        {
            try
            {
                _difficultyRetryPending = false;
                if (_script == null || _script.Properties.Difficulty == TasDifficulty.Unchanged)
                {
                    return;
                }
                TasDifficulty difficulty = _script.Properties.Difficulty;
                string label = TasScript.FormatDifficulty(difficulty);
                if (_bridge.GetDifficulty() == (int)difficulty)
                {
                    return;
                }
                if (!_bridge.SetDifficulty((int)difficulty))
                {
                    if (!isRetry && _bridge.PrefsManagerRetryable)
                    {
                        _difficultyRetryPending = true;
                        string retry = "Difficulty '" + label + "' not applied yet (" + _bridge.LastError + "); retrying once at the next scene load.";
                        _plugin.LogWarning(retry);
                        _plugin.Toast(retry, false);
                        return;
                    }
                    string failure = "Difficulty '" + label + "' not applied; keeping the current difficulty: " + _bridge.LastError + (isRetry ? " (after retrying at the scene load)" : string.Empty);
                    _plugin.LogWarning(failure);
                    _plugin.Toast(failure, true);
                    return;
                }
                if (isRetry)
                {
                    string late = "Difficulty set to '" + label + "' at the scene load (retry); objects that read it in Awake may keep the previous difficulty: press Play again for a clean start.";
                    _plugin.LogWarning(late);
                    _plugin.Toast(late, false);
                    return;
                }
                // Only these start kinds load a scene after the change, so every other start warns
                // that already spawned objects keep the old difficulty.
                bool reloadsScene = _startupType == TasStartType.RestartMission || _startupType == TasStartType.LoadLevel || _startupType == TasStartType.MainMenu;
                if (!reloadsScene)
                {
                    string stale = "Difficulty set to '" + label + "', but this start does not reload the scene: objects already spawned keep the previous difficulty.";
                    _plugin.LogWarning(stale);
                    _plugin.Toast(stale, true);
                }
            }
            catch (Exception ex)
            {
                _plugin.LogWarning("Difficulty not applied: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets up a run from tick 0. The clock stays paused with one step queued. BeginFrame
        /// swallows one frame, tick 0 then runs as a single step, and only after it does ticking
        /// resume. When waiting for player control, which needs a player component, the loadout,
        /// start fist and start state are deferred until control arrives; otherwise the start state
        /// is captured on the swallowed frame. A norefresh hit skips them, because its restore
        /// supplies that state.
        /// </summary>
        private void StartPlayback(bool reseedRng)
        {
            // Cached look_at targets belong to the previous run and are dropped before tick 0.
            ResetLookAtState();
            _startupPending = false;
            _startupType = TasStartType.None;
            Mode = EngineMode.Playing;
            Finished = false;
            CurrentTick = 0;
            CurrentTime = 0d;
            BakeManager.BeginRun();
            _currentLine = null;
            _currentLineIndex = -1;
            _anglesInitialized = false;
            _time.Paused = true;
            _time.Hold = false;
            _time.ClearPendingSteps();
            // A single queued step: tick 0 runs from the paused clock, and _resumeAfterFirstTick
            // unpauses after it.
            _time.RequestStep(1);
            _time.Turbo = FastForward;
            _skipFirstFrame = true;
            _resumeAfterFirstTick = true;
            _reseedAtFirstTick = reseedRng;
            WaitFrames = 0;
            WaitTime = 0d;
            // Waiting needs a live player component; without one the run ticks immediately even if
            // both settings ask to wait.
            _waitForControl = _plugin.WaitForPlayerControl.Value && _script.Properties.WaitForPlayerControl && _bridge.PlayerComponent != null;
            _captureStartAfterWait = _waitForControl;
            _sceneSettleFrames = _waitForControl ? _plugin.SceneSettleFrames.Value : 0;
            if (_waitForControl)
            {
                // While waiting, script input is released; BeginFrame calls SetActive once control
                // arrives.
                _input.ReleaseControl();
            }
            else
            {
                _input.SetActive(true);
            }
            if (reseedRng)
            {
                _rng.Seed(_script.Properties.Seed);
            }
            // Deferred while waiting because they need the player; a norefresh hit skips them
            // because its restore brings that state.
            if (!_waitForControl && _norefreshHit == null)
            {
                ApplyLoadout();
                ApplyStartFist();
            }
            InitAnglesFromGame();
            _plugin.Toast("Playing " + (string.IsNullOrEmpty(_scriptPath) ? "script" : Path.GetFileName(_scriptPath)) + " (" + _script.TotalTicks.ToString() + " ticks, seed " + _script.Properties.Seed.ToString() + ").", false);
        }

        /// <summary>
        /// Depends on Mode: ignored while Starting; standalone and recording flip the clock's pause
        /// directly; playback schedules a pause at a tick boundary; a paused run resumes, or
        /// replays from tick 0 when finished; Idle plays the loaded script.
        /// </summary>
        public void TogglePause()
        {
            if (Mode == EngineMode.Starting)
            {
                return;
            }
            if (Mode == EngineMode.Standalone)
            {
                _time.Paused = !_time.Paused;
                _time.Hold = false;
                if (_time.Paused)
                {
                    _input.InjectNeutral();
                }
                _plugin.Toast(_time.Paused ? "Standalone clock paused." : "Standalone clock running.", false);
                return;
            }
            if (Mode == EngineMode.Recording)
            {
                _time.Paused = !_time.Paused;
                _time.Hold = false;
                if (_time.Paused)
                {
                    // Pausing a recording drops queued steps, so an F6 step requested while
                    // running does not fire after the pause.
                    _time.ClearPendingSteps();
                }
                _plugin.Toast(_time.Paused ? "Recording paused at tick " + CurrentTick.ToString() + ". F6 steps one frame." : "Recording resumed at tick " + CurrentTick.ToString() + ".", false);
                return;
            }
            if (Mode == EngineMode.Playing)
            {
                // The pause lands at the end of the frame. A frame the running clock armed has
                // already moved game time for the next tick, so that tick runs first, as before a
                // seek's pause; pausing ahead of it would spend the frame on no input.
                _pauseAtTick = _time.IsRunning && _time.FrameArmed && CurrentTick < _script.TotalTicks ? CurrentTick + 1 : CurrentTick;
                _plugin.Toast("Paused at tick " + _pauseAtTick.ToString() + ". Free-look and input staging active.", false);
                return;
            }
            if (Mode == EngineMode.Paused)
            {
                if (Finished)
                {
                    Play();
                    return;
                }
                // Resuming clears queued single steps so the clock runs freely from the current
                // tick, and free-look ends so the script drives the camera again.
                Mode = EngineMode.Playing;
                _time.Paused = false;
                _time.ClearPendingSteps();
                _time.KickTick();
                _time.ApplyImmediately();
                _input.EndFreeLook();
                _input.SetActive(true);
                _plugin.Toast("Resumed at tick " + CurrentTick.ToString() + ".", false);
                return;
            }
            if (Mode == EngineMode.Idle)
            {
                if (_script != null)
                {
                    Play();
                    return;
                }
                _plugin.Toast("No script loaded: nothing to play. The game was not paused. (F6 steps the live game one tick at a time.)", true);
            }
        }

        /// <summary>
        /// Frame stepping without a script: the clock uses the plugin's default host frametime,
        /// script input is off, and each tick only records the player's own buttons and camera
        /// through ApplyStandaloneInput. The first frame is swallowed as at a run start, but
        /// ticking does not resume after it.
        /// </summary>
        public void StartStandalone()
        {
            StopInternal(false);
            _time.Activate(_plugin.DefaultHostFrametime.Value);
            _time.Paused = true;
            _time.Hold = false;
            _time.ClearPendingSteps();
            _time.Turbo = false;
            _skipFirstFrame = true;
            _resumeAfterFirstTick = false;
            _anglesInitialized = false;
            Mode = EngineMode.Standalone;
            _input.SetActive(false);
            InitAnglesFromGame();
            _plugin.Toast("Standalone frame stepping active. F6 steps one tick; F5 resumes/pauses.", false);
        }

        /// <summary>
        /// Advances one script frame. From Idle it starts standalone (no script) or a paused
        /// session; from Playing it pauses for authoring first. In Recording it only queues a
        /// single step. Starting ignores it.
        /// </summary>
        public void Step()
        {
            if (Mode == EngineMode.Starting)
            {
                return;
            }
            if (Mode == EngineMode.Recording)
            {
                _time.Hold = false;
                _time.Paused = true;
                _time.RequestStep(1);
                return;
            }
            if (Mode == EngineMode.Idle)
            {
                if (_script == null)
                {
                    StartStandalone();
                }
                else
                {
                    // Only a session at tick 0 starts fresh, with reseed, loadout and a new start
                    // state; elsewhere the position is kept.
                    BeginScriptPaused(CurrentTick == 0);
                }
            }
            else if (Mode == EngineMode.Playing)
            {
                PauseForAuthoring();
            }
            _time.Hold = false;
            _time.Paused = true;
            int steps = 1;
            double fixedStep = _time.NativeFixedStep;
            // A recorded step appends a frame at the script's host frametime, so that frametime
            // decides the step count; plain stepping uses the frametime of the tick about to run.
            bool recordStep = _plugin.StepRecord.Value || _branchMode;
            double frametime = _time.HostFrametime;
            if (_script != null)
            {
                frametime = recordStep ? _script.Properties.HostFrametime : _script.FrametimeAtTick(CurrentTick);
            }
            if (frametime > 0d && fixedStep > 0d && frametime < fixedStep)
            {
                // Steps enough ticks to cover one native fixed step: e.g. fixed step 0.02 and
                // frametime 0.008 give ceil(2.5) = 3 ticks. The small epsilon keeps an exact ratio
                // such as 0.02 / 0.01 at 2 when floating error pushes it just above.
                steps = Math.Max(1, (int)Math.Ceiling(fixedStep / frametime - 1e-06));
            }
            if (Mode == EngineMode.Paused && _script != null)
            {
                // Snapshot before the step, so UndoStep can come back to this tick.
                _states.RecordHistory(CurrentTick);
                if (recordStep)
                {
                    StageNextFrame(steps);
                }
                // Stepping past the end is allowed when it records a new frame; plain stepping
                // clears Finished only while ticks remain.
                if (Finished && (recordStep || CurrentTick < _script.TotalTicks))
                {
                    Finished = false;
                }
                _input.EndFreeLook();
                _input.SetActive(true);
            }
            _time.RequestStep(steps);
        }

        /// <summary>
        /// Turns the staged free-look input into script frames at the current tick: everything from
        /// CurrentTick on is cut, one line of the given tick count is appended with absolute
        /// angles, and _recordedTailTick marks the new end so UndoStep knows it may remove it.
        /// Branch mode is switched on so later steps keep appending.
        /// </summary>
        private void StageNextFrame(int frames)
        {
            if (_script == null)
            {
                return;
            }
            TasButtons buttons;
            float pitch, yaw;
            _input.CaptureStaged(out buttons, out pitch, out yaw);
            _script.TruncateAtTick(CurrentTick);
            // Pitch is clamped to -89.9..89.9 and yaw wrapped into 0..360 before being stored,
            // e.g. yaw -30 is written as 330.
            TasFrameLine frame = new TasFrameLine
            {
                Count = Math.Max(1, frames),
                Buttons = buttons,
                Pitch = AngleToken.Absolute(Mathf.Clamp(pitch, -89.9f, 89.9f)),
                Yaw = AngleToken.Absolute(NormalizeYaw(yaw)),
                SourceLine = 0
            };
            _script.AppendFrame(frame);
            _recordedTailTick = _script.TotalTicks;
            VirtualPitch = Mathf.Clamp(pitch, -89.9f, 89.9f);
            // The unwrapped yaw stays virtual, so later relative turns continue from the staged
            // value.
            VirtualYaw = yaw;
            CurrentTime = _script.TimeAtTick(CurrentTick);
            _lastButtons = buttons;
            _stepRecordedThisFrame = true;
            _branchMode = true;
        }

        /// <summary>
        /// Common stop point for seeks, breakpoints, aborts and steps: ends any norefresh span,
        /// freezes the clock with no queued steps, drops fast-forward and any scheduled pause, and
        /// hands the camera to free-look from the virtual angles.
        /// </summary>
        private void PauseForAuthoring()
        {
            EndNoRefresh(false);
            Mode = EngineMode.Paused;
            _time.Paused = true;
            _time.Hold = false;
            _time.ClearPendingSteps();
            _time.Turbo = false;
            FastForward = false;
            _pauseAtTick = -1;
            _input.BeginFreeLook(VirtualPitch, VirtualYaw);
        }

        /// <summary>
        /// Seeks forward by fast-forwarding until EndFrame's pause check reaches the target.
        /// Targets at or behind the current tick only pause, starting a paused tick-0 session when
        /// idle; moving back needs Rewind, undo or a branch restore.
        /// </summary>
        public void PlayToTick(int targetTick)
        {
            if (_script == null)
            {
                LastError = "Load a script before seeking.";
                _plugin.Toast(LastError, true);
                return;
            }
            // E.g. 9999 on a 600-tick script becomes 600, so the seek stops at the end.
            targetTick = Mathf.Clamp(targetTick, 0, _script.TotalTicks);
            if (targetTick <= CurrentTick)
            {
                if (Mode == EngineMode.Idle)
                {
                    BeginScriptPaused(true);
                    return;
                }
                PauseForAuthoring();
                return;
            }
            if (Mode == EngineMode.Idle)
            {
                // From Idle the seek plays from the script's start, including its startup load or
                // align, before fast-forwarding.
                if (!Play())
                {
                    return;
                }
            }
            else if (Mode == EngineMode.Paused)
            {
                Mode = EngineMode.Playing;
                _time.Paused = false;
                _time.ClearPendingSteps();
                _time.KickTick();
                _input.EndFreeLook();
                _input.SetActive(true);
            }
            _pauseAtTick = targetTick;
            _time.Turbo = true;
            // Stays on until PauseForAuthoring clears it at the target.
            FastForward = true;
        }

        /// <summary>
        /// Cuts the script at the current tick and snapshots the game there, so RestoreBranch can
        /// return to this point any number of times; a new branch replaces the old snapshot.
        /// </summary>
        public void BranchFromCurrentTick()
        {
            if (_script == null)
            {
                return;
            }
            _script.TruncateAtTick(CurrentTick);
            _branchTick = CurrentTick;
            _branchState = _states.CaptureTransient("branch");
            _branchMode = true;
            PauseForAuthoring();
            if (_plugin.AutoSaveToDisk.Value)
            {
                AutoSaveScript();
            }
            _plugin.Toast("Branch point at tick " + CurrentTick.ToString() + ". Free-look, stage input, then F6.", false);
        }

        /// <summary>
        /// Restores the branch snapshot and cuts the script back to the branch tick, discarding
        /// frames recorded since the branch; a failed restore leaves position and script unchanged.
        /// </summary>
        public void RestoreBranch()
        {
            if (_script == null || _branchState == null)
            {
                _plugin.Toast("No branch state has been captured.", true);
                return;
            }
            SaveResult result = _states.RestoreTransient(_branchState);
            if (!result.Success)
            {
                _plugin.Toast("Branch restore failed: " + result.Message, true);
                return;
            }
            // Clamped in case the script became shorter after the branch was taken.
            CurrentTick = Mathf.Clamp(_branchTick, 0, _script.TotalTicks);
            _script.TruncateAtTick(CurrentTick);
            CurrentTime = _script.TimeAtTick(CurrentTick);
            Finished = false;
            _branchMode = true;
            InitAnglesFromGame();
            // Ended first, so free look starts again from the restored angles.
            _input.EndFreeLook();
            PauseForAuthoring();
            _plugin.Toast("Restored branch at tick " + CurrentTick.ToString() + ".", false);
        }

        /// <summary>
        /// Restores the latest history snapshot from before CurrentTick. Script frames are removed
        /// only when the undone step appended the last frame (_recordedTailTick equals
        /// CurrentTick); undoing through played frames keeps the script. E.g. a step at tick 40
        /// appends a frame ending at 41; undo at 41 restores 40 and cuts the script to 40 ticks,
        /// and the next undo does the same at 40.
        /// </summary>
        public void UndoStep()
        {
            if (_script == null || CurrentTick <= 0 || _states.HistoryCount == 0)
            {
                _plugin.Toast("Nothing to undo.", true);
                return;
            }
            int restoredTick;
            SaveResult result = _states.RestoreHistoryBefore(CurrentTick, out restoredTick);
            if (!result.Success)
            {
                _plugin.Toast("Undo failed: " + result.Message, true);
                return;
            }
            bool undidRecordedFrame = _recordedTailTick >= 0 && _recordedTailTick == CurrentTick;
            CurrentTick = Mathf.Max(0, restoredTick);
            if (undidRecordedFrame)
            {
                _script.TruncateAtTick(CurrentTick);
                _recordedTailTick = CurrentTick;
            }
            CurrentTime = _script.TimeAtTick(CurrentTick);
            Finished = false;
            _branchMode = true;
            InitAnglesFromGame();
            // Ended first, so free look starts again from the restored angles.
            _input.EndFreeLook();
            PauseForAuthoring();
            if (undidRecordedFrame && _plugin.AutoSaveToDisk.Value)
            {
                AutoSaveScript();
            }
            _plugin.Toast("Undid to tick " + CurrentTick.ToString() + " (" + _states.HistoryCount.ToString() + " snapshots left).", false);
        }

        public void AutoSaveIfEnabled()
        {
            if (_plugin.AutoSaveToDisk.Value)
            {
                AutoSaveScript();
            }
        }

        /// <summary>
        /// Failures are only logged, so an autosave that cannot write does not interrupt playback
        /// or stepping.
        /// </summary>
        private void AutoSaveScript()
        {
            if (_script == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(_scriptPath))
            {
                _scriptPath = Path.Combine(_plugin.ScriptDirectory, "studio.uktas");
            }
            try
            {
                _script.Save(_scriptPath);
                _loadedWriteTime = File.GetLastWriteTimeUtc(_scriptPath);
                _plugin.LogInfo("Auto-saved " + _scriptPath);
            }
            catch (Exception ex)
            {
                _plugin.LogWarning("Auto-save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Enters Paused without running a tick. A fresh session reseeds, applies loadout and start
        /// fist, captures the start state and clears history at tick 0; otherwise only the time at
        /// the current tick is recomputed. The next ticking frame is swallowed, and ticking does
        /// not resume after a step.
        /// </summary>
        private void BeginScriptPaused(bool fresh = true)
        {
            _time.Activate(FrametimeAtTick(CurrentTick));
            _time.Paused = true;
            _time.Hold = false;
            _time.ClearPendingSteps();
            _time.Turbo = FastForward;
            if (fresh)
            {
                ResetLookAtState();
                _rng.Seed(_script.Properties.Seed);
                ApplyLoadout();
                ApplyStartFist();
                if (_plugin.CaptureStartState.Value)
                {
                    _states.CaptureStartState(0, 0d);
                }
                CurrentTick = 0;
                CurrentTime = 0d;
                _states.ClearHistory();
                _recordedTailTick = -1;
                BakeManager.BeginRun();
            }
            else
            {
                CurrentTime = _script.TimeAtTick(CurrentTick);
            }
            Finished = false;
            _currentLine = null;
            _currentLineIndex = -1;
            _anglesInitialized = false;
            _skipFirstFrame = true;
            _resumeAfterFirstTick = false;
            Mode = EngineMode.Paused;
            _pauseAtTick = -1;
            // An empty script can only grow by recording, so branch mode starts on there.
            _branchMode = _script.TotalTicks == 0;
            InitAnglesFromGame();
            _input.BeginFreeLook(VirtualPitch, VirtualYaw);
        }

        /// <summary>
        /// A recording stops through the overwrite prompt, which may keep it paused instead.
        /// </summary>
        public void Stop()
        {
            if (Mode == EngineMode.Recording)
            {
                RequestStopRecording();
                return;
            }
            StopInternal(true);
        }

        /// <summary>
        /// Full reset to Idle: ends norefresh and the trace, shuts the clock down, releases input
        /// and the scripted pointer, and drops history, branch, startup, scene-hold and align
        /// state. The script, its path and CurrentTick are kept, so Step or Play can continue from
        /// the loaded script.
        /// </summary>
        private void StopInternal(bool announce)
        {
            EndNoRefresh(false);
            _trace.Close();
            Mode = EngineMode.Idle;
            Finished = false;
            FastForward = false;
            _anglesInitialized = false;
            _startupPending = false;
            _startupSceneLoaded = false;
            _startupWaitFrames = 0;
            _difficultyRetryPending = false;
            _time.Hold = false;
            _time.Turbo = false;
            _time.ClearPendingSteps();
            _skipFirstFrame = false;
            _resumeAfterFirstTick = false;
            _suppressRecordFrame = false;
            _holdScene = false;
            _releaseButtons = 0;
            _afterAlign = null;
            _alignGuard = null;
            _norefreshHit = null;
            _clickSceneBase = -1;
            _input.Pointer.Reset();
            _time.Shutdown();
            _input.ReleaseControl();
            _pauseAtTick = -1;
            _branchTick = -1;
            _states.ClearHistory();
            _recordedTailTick = -1;
            _branchState = null;
            _branchMode = false;
            _waitForControl = false;
            _sceneSettleFrames = 0;
            _captureStartAfterWait = false;
            _stepRecordedThisFrame = false;
            WeaponUnlock.OwnedOverride = null;
            if (announce)
            {
                _plugin.Toast("Stopped. Clock released.", false);
            }
        }

        public void ToggleFastForward()
        {
            SetFastForward(!FastForward);
        }

        /// <summary>
        /// Refused while a video records. Turbo stays on for playback speeds above 1 even when
        /// fast-forward turns off.
        /// </summary>
        public void SetFastForward(bool enabled)
        {
            if (enabled && VideoRecording)
            {
                FastForward = false;
                _plugin.Toast("Fast-forward is off while a video is recording.", true);
                return;
            }
            FastForward = enabled;
            _time.Turbo = enabled || PlaybackSpeed > 1.001;
            if (enabled)
            {
                WarnIfTraceSlowsFastForward();
            }
            _plugin.Toast(enabled ? "Fast-forward on (uncapped rendering)." : "Fast-forward off.", false);
        }

        private void WarnIfTraceSlowsFastForward()
        {
            if (_traceWarned || _plugin.TraceDeterminism == null || !_plugin.TraceDeterminism.Value)
            {
                return;
            }
            _traceWarned = true;
            _plugin.Toast("Trace determinism is on: it scans every object each tick and slows fast-forward a lot. Turn it off in Advanced for full speed.", true);
        }

        /// <summary>
        /// Clamps to 0.05..8, e.g. 10 becomes 8 and 0.01 becomes 0.05, and releases any hold so the
        /// new speed takes effect.
        /// </summary>
        public void SetPlaybackSpeed(double speed)
        {
            if (speed < 0.05)
            {
                speed = 0.05;
            }
            if (speed > 8d)
            {
                speed = 8d;
            }
            PlaybackSpeed = speed;
            _time.PlaybackSpeed = speed;
            _time.Hold = false;
            _time.Turbo = FastForward || speed > 1.001;
        }

        /// <summary>
        /// Called on each Playing BeginFrame before the clock decides. Outside a span it adopts a
        /// pending target, or else the script's next norefresh break after CurrentTick, and begins
        /// a span if that target is ahead. Inside a span it ends once CurrentTick reaches the
        /// target, optionally pausing there.
        /// </summary>
        private void UpdateNoRefresh()
        {
            if (_optimAttempts)
            {
                return;
            }
            if (_script == null || !_plugin.NoRefreshFastForward.Value || VideoRecording)
            {
                EndNoRefresh(false);
                return;
            }
            // The first-tick resume keeps the clock paused for one frame on purpose, so that pause
            // must not end a span.
            bool firstTickResume = _resumeAfterFirstTick && !_waitForControl;
            if ((_time.Paused && !firstTickResume) || _time.Hold || _time.GamePaused)
            {
                EndNoRefresh(false);
                return;
            }
            if (_pendingNoRefreshTick >= 0)
            {
                _noRefreshTargetTick = Mathf.Clamp(_pendingNoRefreshTick, 0, _script.TotalTicks);
                _pendingNoRefreshTick = -1;
            }
            if (!_noRefreshActive)
            {
                if (_noRefreshTargetTick <= CurrentTick)
                {
                    _noRefreshTargetTick = _script.NextNoRefreshBreakTick(CurrentTick);
                }
                if (_noRefreshTargetTick > CurrentTick)
                {
                    BeginNoRefresh();
                }
                return;
            }
            // E.g. a span to tick 800 ends on the first frame where CurrentTick is 800 or more,
            // with rendering restored.
            if (CurrentTick >= _noRefreshTargetTick)
            {
                EndNoRefresh(true);
                if (_plugin.PauseAtNoRefreshBreak.Value && !OptimizerRunning)
                {
                    PauseForAuthoring();
                }
            }
        }

        /// <summary>
        /// Same start logic as UpdateNoRefresh while waiting for control, but it neither ends a
        /// span on reaching the target nor reacts to the clock pause the wait itself imposes.
        /// </summary>
        private void UpdateNoRefreshWhileWaiting()
        {
            if (_script == null || !_plugin.NoRefreshFastForward.Value || VideoRecording || _time.GamePaused)
            {
                EndNoRefresh(false);
                return;
            }
            if (_pendingNoRefreshTick >= 0)
            {
                _noRefreshTargetTick = Mathf.Clamp(_pendingNoRefreshTick, 0, _script.TotalTicks);
                _pendingNoRefreshTick = -1;
            }
            if (_noRefreshActive)
            {
                return;
            }
            if (_noRefreshTargetTick <= CurrentTick)
            {
                _noRefreshTargetTick = _script.NextNoRefreshBreakTick(CurrentTick);
            }
            if (_noRefreshTargetTick > CurrentTick)
            {
                BeginNoRefresh();
            }
        }

        /// <summary>
        /// Records the span's start tick and enters norefresh on the time controller; the toast is
        /// left out while the optimizer runs.
        /// </summary>
        private void BeginNoRefresh()
        {
            _noRefreshActive = true;
            _noRefreshStartTick = CurrentTick;
            _time.EnterNoRefresh();
            WarnIfTraceSlowsFastForward();
            if (_optimRunner == null)
            {
                _plugin.Toast("NoRefresh: fast-forwarding from tick " + CurrentTick.ToString() + " to " + _noRefreshTargetTick.ToString() + " with no 3D rendering. F5 or F11 aborts.", false);
            }
        }

        /// <summary>
        /// Reads the counters before ExitNoRefresh so the toast reports the finished span. Runs
        /// when either the engine's flag or the time controller's is set, so it also ends a span
        /// the optimizer entered.
        /// </summary>
        private void EndNoRefresh(bool reachedBreakpoint)
        {
            if (!_noRefreshActive && !_time.NoRefreshActive)
            {
                return;
            }
            long ticks = _time.NoRefreshTicks;
            double seconds = _time.NoRefreshSeconds;
            double ticksPerSecond = _time.NoRefreshTicksPerSecond;
            _noRefreshActive = false;
            _pendingNoRefreshTick = -1;
            _time.ExitNoRefresh();
            if (reachedBreakpoint)
            {
                _plugin.Toast("NoRefresh reached tick " + CurrentTick.ToString() + " (" + ticks.ToString() + " ticks in " + seconds.ToString("0.00") + " s, " + ticksPerSecond.ToString("0") + " ticks/s); rendering restored.", false);
            }
        }

        /// <summary>
        /// Validates, makes sure playback is running and then queues the target; UpdateNoRefresh
        /// adopts it on the next playing frame. The old target is cleared so it cannot win over the
        /// queued one.
        /// </summary>
        public bool RunNoRefreshToTick(int targetTick)
        {
            if (_script == null)
            {
                LastError = "Load a script before running NoRefresh.";
                _plugin.Toast(LastError, true);
                return false;
            }
            if (!_plugin.NoRefreshFastForward.Value)
            {
                LastError = "FFF NoRefresh fast-forward is disabled in the General tab.";
                _plugin.Toast(LastError, true);
                return false;
            }
            if (VideoRecording)
            {
                LastError = "NoRefresh is off while a video is recording.";
                _plugin.Toast(LastError, true);
                return false;
            }
            targetTick = Mathf.Clamp(targetTick, 0, _script.TotalTicks);
            if (targetTick <= CurrentTick)
            {
                LastError = "NoRefresh target " + targetTick.ToString() + " is not ahead of tick " + CurrentTick.ToString() + ".";
                _plugin.Toast(LastError, true);
                return false;
            }
            if (Mode == EngineMode.Recording)
            {
                StopRecording(true);
            }
            if (Mode == EngineMode.Idle)
            {
                if (!Play())
                {
                    return false;
                }
            }
            else if (Mode == EngineMode.Paused)
            {
                Mode = EngineMode.Playing;
                _time.Paused = false;
                _time.ClearPendingSteps();
                _time.KickTick();
                _time.ApplyImmediately();
                _input.EndFreeLook();
                _input.SetActive(true);
            }
            _pendingNoRefreshTick = targetTick;
            _noRefreshTargetTick = -1;
            _plugin.Toast("NoRefresh queued: fast-forward to tick " + targetTick.ToString() + ".", false);
            return true;
        }

        /// <summary>
        /// Ends the span where it is and pauses for authoring; the tick count is read before
        /// EndNoRefresh resets it.
        /// </summary>
        public void AbortNoRefresh()
        {
            if (!_time.NoRefreshActive)
            {
                _plugin.Toast("NoRefresh is not running.", false);
                return;
            }
            long ticks = _time.NoRefreshTicks;
            EndNoRefresh(false);
            PauseForAuthoring();
            _plugin.Toast("NoRefresh aborted at tick " + CurrentTick.ToString() + " after " + ticks.ToString() + " tick(s); rendering restored.", false);
        }

        /// <summary>
        /// Returns to tick 0 paused. The start state is restored only when one exists for the scene
        /// now loaded; otherwise the script position resets while the game stays where it is, and
        /// the toast says which case happened. Recording ignores it.
        /// </summary>
        public void Rewind()
        {
            if (_script == null || Mode == EngineMode.Recording)
            {
                return;
            }
            // The start state is captured before its frame's game update runs, and a frozen frame
            // runs none after the restore: the rewind then waits for one frame the clock advances.
            if (_time.Active && !_time.FrameArmed && _afterAlign == null)
            {
                _time.RequestStep(1);
                _afterAlign = Rewind;
                _afterAlignDelay = 2;
                return;
            }
            bool restored = false;
            if (_states.HasStartState && _states.StartState.SceneName == _bridge.SceneName)
            {
                restored = _states.Restore(_states.StartState).Success;
            }
            // An inactive clock is reactivated; an active one only gets tick 0's frametime.
            if (!_time.Active)
            {
                _time.Activate(FrametimeAtTick(0));
            }
            else
            {
                _time.SetHostFrametime(FrametimeAtTick(0));
            }
            _time.Paused = true;
            _time.Hold = false;
            _time.ClearPendingSteps();
            _time.Turbo = false;
            _skipFirstFrame = false;
            _resumeAfterFirstTick = false;
            _suppressRecordFrame = false;
            CurrentTick = 0;
            CurrentTime = 0d;
            Finished = false;
            _anglesInitialized = false;
            _currentLine = null;
            _currentLineIndex = -1;
            _startupPending = false;
            _startupSceneLoaded = false;
            _startupWaitFrames = 0;
            ResetTimer();
            Mode = EngineMode.Paused;
            _pauseAtTick = -1;
            _states.ClearHistory();
            _recordedTailTick = -1;
            _branchMode = false;
            ResetLookAtState();
            InitAnglesFromGame();
            _input.BeginFreeLook(VirtualPitch, VirtualYaw);
            if (restored)
            {
                _plugin.Toast("Rewound to tick 0 (start state restored).", false);
                return;
            }
            if (_states.HasStartState)
            {
                _plugin.Toast("Rewound to tick 0, but the start state could not be restored.", true);
                return;
            }
            _plugin.Toast("Rewound script to tick 0. No start state was captured.", true);
        }

        /// <summary>
        /// Falls back to recording.uktas in the script directory when no recording path has been
        /// chosen yet.
        /// </summary>
        public string RecordingPath
        {
            get
            {
                if (!string.IsNullOrEmpty(_recordingPath))
                {
                    return _recordingPath;
                }
                return Path.Combine(_plugin.ScriptDirectory, "recording.uktas");
            }
        }

        public void ToggleRecording()
        {
            if (Mode == EngineMode.Recording)
            {
                RequestStopRecording();
                return;
            }
            StartRecording();
        }

        /// <summary>
        /// When the target file exists and the confirm hook takes the prompt, the recording is
        /// paused and stays in Recording mode. An error while checking the file counts as no file,
        /// so the recording is saved without a prompt.
        /// </summary>
        public void RequestStopRecording()
        {
            if (Mode != EngineMode.Recording)
            {
                return;
            }
            string path = RecordingPath;
            bool exists;
            try
            {
                exists = File.Exists(path);
            }
            catch (Exception)
            {
                exists = false;
            }
            if (exists && ConfirmRecordingOverwrite != null && ConfirmRecordingOverwrite(path))
            {
                if (!_time.Paused)
                {
                    _time.Paused = true;
                    _time.Hold = false;
                    _time.ClearPendingSteps();
                }
                return;
            }
            StopRecording(true);
        }

        /// <summary>
        /// Records onto the loaded script: from a nonzero CurrentTick the script is cut there, at
        /// tick 0 recording continues from the script's end, and with no script a default empty one
        /// is created. The loadout is captured when the header has none or the script is empty. The
        /// save path follows the script's path, else the RecordingFile setting.
        /// </summary>
        public void StartRecording()
        {
            if (Mode == EngineMode.Recording)
            {
                return;
            }
            StopInternal(false);
            bool hadScript = _script != null;
            if (!hadScript)
            {
                _script = TasScript.CreateDefault(_plugin.DefaultSeed.Value, _plugin.DefaultHostFrametime.Value);
            }
            if (hadScript)
            {
                if (CurrentTick > 0)
                {
                    _script.TruncateAtTick(CurrentTick);
                }
                else
                {
                    CurrentTick = _script.TotalTicks;
                }
                CurrentTime = _script.TotalTime;
            }
            else
            {
                CurrentTick = 0;
                CurrentTime = 0d;
            }
            if (!hadScript || _script.TotalTicks == 0 || (_script.Properties.Weapons == null && !_script.Properties.HasLoadout))
            {
                string ignored;
                CaptureLoadoutIntoScript(out ignored);
            }
            if (!string.IsNullOrEmpty(_scriptPath))
            {
                _recordingPath = _plugin.ResolveScriptSavePath(_scriptPath);
            }
            else
            {
                string file = string.IsNullOrEmpty(_plugin.RecordingFile.Value) ? "recording.uktas" : _plugin.RecordingFile.Value;
                _recordingPath = _plugin.ResolveScriptSavePath(file);
            }
            Mode = EngineMode.Recording;
            Finished = false;
            _currentLine = null;
            _currentLineIndex = -1;
            _anglesInitialized = false;
            _recordButtons = TasButtons.None;
            _time.Activate(_script.Properties.HostFrametime);
            _time.Paused = true;
            _time.Hold = false;
            _time.ClearPendingSteps();
            _time.Turbo = false;
            // The first frame is swallowed and BeginFrame also suppresses its recorded line, so
            // the saved script does not run one tick ahead of the game.
            _skipFirstFrame = true;
            _suppressRecordFrame = false;
            _rng.Seed(_script.Properties.Seed);
            _input.SetActive(true);
            InitAnglesFromGame();
            _plugin.Toast("Recording into " + Path.GetFileName(_recordingPath) + " from tick " + CurrentTick.ToString() + ". F5 starts, F6 steps.", false);
        }

        /// <summary>
        /// Merges adjacent lines even when save is false, so the in-memory script changes either
        /// way. Leaves the engine Idle with Finished set, the clock shut down and all held input
        /// released; unlike StopInternal it keeps history and branch state.
        /// </summary>
        public void StopRecording(bool save)
        {
            if (Mode != EngineMode.Recording)
            {
                return;
            }
            _script.MergeAdjacent();
            if (save)
            {
                _recordingPath = RecordingPath;
                if (SaveScript(_recordingPath))
                {
                    _scriptPath = _recordingPath;
                    _plugin.Toast("Recorded " + _script.TotalTicks.ToString() + " ticks.", false);
                }
            }
            // Runs after the explicit save too, and also when save is false, as long as the script
            // has a path.
            if (_plugin.AutoSaveToDisk.Value && !string.IsNullOrEmpty(_scriptPath))
            {
                AutoSaveScript();
            }
            Mode = EngineMode.Idle;
            Finished = true;
            FastForward = false;
            _time.Turbo = false;
            _time.ClearPendingSteps();
            _skipFirstFrame = false;
            _resumeAfterFirstTick = false;
            _suppressRecordFrame = false;
            _time.Shutdown();
            _input.SetActive(false);
            _input.ReleaseAll();
        }

        /// <summary>
        /// Diagnostic only: counts frames spent on one tick while playback should be advancing. The
        /// counter restarts whenever the tick changes or the conditions stop holding, and the
        /// warning fires once per stall, on its 300th frame.
        /// </summary>
        private void WatchForStall()
        {
            bool watching = Mode == EngineMode.Playing && !_time.Paused && !Finished && !_waitForControl && !_startupPending;
            if (!watching || CurrentTick != _stallTick)
            {
                _stallTick = watching ? CurrentTick : -1;
                _stallFrames = 0;
                return;
            }
            _stallFrames++;
            if (_stallFrames == 300)
            {
                _plugin.LogWarning("Playback stalled at tick " + CurrentTick.ToString() + ": " + _time.StatusLine()
                    + "  gamePaused=" + _bridge.IsGamePaused().ToString()
                    + "  realAcc=" + _time.PendingRealSeconds.ToString("0.#####"));
            }
        }

        /// <summary>
        /// Prunes cached entries whose hashes are no longer among the script's checkpoints, then
        /// returns the last checkpoint in list order whose entry matches the current scene handle
        /// and its own tick. With matches at ticks 200 and 800 the run resumes at 800, or at 200
        /// when the optimizer limit is 500.
        /// </summary>
        private NorefreshEntry FindNorefreshHit()
        {
            if (!_plugin.UseNorefresh.Value || _script == null)
            {
                return null;
            }
            IList<TasCheckpoint> checkpoints = _script.Checkpoints;
            List<string> hashes = new List<string>(checkpoints.Count);
            for (int i = 0; i < checkpoints.Count; i++)
            {
                hashes.Add(checkpoints[i].Hash);
            }
            _states.PruneNorefresh(hashes);
            int sceneHandle = SceneManager.GetActiveScene().handle;
            NorefreshEntry hit = null;
            for (int i = 0; i < checkpoints.Count; i++)
            {
                NorefreshEntry entry = _states.GetNorefresh(checkpoints[i].Hash);
                if (entry != null && entry.SceneHandle == sceneHandle && entry.Tick == checkpoints[i].Tick)
                {
                    if (_norefreshHitLimit < 0 || entry.Tick <= _norefreshHitLimit)
                    {
                        hit = entry;
                    }
                }
            }
            return hit;
        }

        /// <summary>
        /// Runs at the start of each tick, before its commands, so an entry holds the game as the
        /// tick begins together with the virtual angles, previous buttons and time needed to
        /// resume. Each hash is captured once; nothing is captured during optimizer attempts.
        /// </summary>
        private void CaptureNorefreshIfDue()
        {
            if (!_plugin.UseNorefresh.Value || _script == null || _optimAttempts)
            {
                return;
            }
            TasCheckpoint checkpoint = _script.CheckpointAt(CurrentTick);
            if (checkpoint == null || _states.HasNorefresh(checkpoint.Hash))
            {
                return;
            }
            if (_states.CaptureNorefresh(checkpoint.Hash, checkpoint.Label, checkpoint.Tick, VirtualPitch, VirtualYaw, _lastButtons, CurrentTime))
            {
                _plugin.LogInfo("norefresh checkpoint '" + checkpoint.Label + "' cached at tick " + checkpoint.Tick.ToString() + ".");
            }
        }

        /// <summary>
        /// Restores the checkpoint and moves the position to its tick, time, angles and buttons.
        /// The wait for control and the tick-0 reseed are dropped because the run no longer starts
        /// at tick 0. A failed restore leaves the run at tick 0.
        /// </summary>
        private void ApplyNorefreshHit()
        {
            NorefreshEntry entry = _norefreshHit;
            _norefreshHit = null;
            if (entry == null)
            {
                return;
            }
            _input.ReleaseAll();
            _releaseButtons = 0;
            _input.SetActive(true);
            SaveResult result = _states.RestoreNorefresh(entry);
            if (!result.Success)
            {
                LastError = result.Message;
                _plugin.Toast("norefresh restore failed: " + result.Message, true);
                return;
            }
            ResetLookAtState();
            _reseedAtFirstTick = false;
            _norefreshResume = entry;
            CurrentTick = entry.Tick;
            CurrentTime = entry.Time;
            VirtualPitch = entry.Pitch;
            VirtualYaw = entry.Yaw;
            _lastButtons = entry.Buttons;
            _anglesInitialized = true;
            _waitForControl = false;
            _captureStartAfterWait = false;
            _plugin.Toast("Resumed from norefresh checkpoint at tick " + entry.Tick.ToString() + ".", false);
        }

        public void ClearNorefreshCache()
        {
            _states.ClearNorefresh();
            _plugin.Toast("norefresh cache cleared; the next Play runs from tick 0.", false);
        }

        /// <summary>
        /// Moves the position forward to a tick whose game state the caller has already put in
        /// place. Only forward jumps within the script are accepted while playing or paused and not
        /// finished. Reaching the end finishes playback.
        /// </summary>
        internal bool BakeJumpTo(int tick, double time, float pitch, float yaw)
        {
            if (_script == null || (Mode != EngineMode.Playing && Mode != EngineMode.Paused) || Finished)
            {
                return false;
            }
            if (tick <= CurrentTick || tick > _script.TotalTicks)
            {
                return false;
            }
            ResetLookAtState();
            if (_reseedAtFirstTick && CurrentTick == 0)
            {
                _plugin.LogWarning("Bake jump from tick 0 without the tick-0 RNG reseed; RNG may differ from a live run.");
            }
            _reseedAtFirstTick = false;
            CurrentTick = tick;
            CurrentTime = time;
            VirtualPitch = Mathf.Clamp(pitch, -89.9f, 89.9f);
            VirtualYaw = yaw;
            TickLocation previous = _script.Locate(tick - 1);
            // Takes the owning framebulk of the tick before the target, so command lines at the
            // target repeat those buttons as they would after a live run.
            TasFrameLine bulk = previous.Valid ? OwningFramebulk(previous.LineIndex) : null;
            if (bulk != null)
            {
                _lastButtons = bulk.Buttons;
            }
            _anglesInitialized = true;
            _waitForControl = false;
            _captureStartAfterWait = false;
            if (CurrentTick >= _script.TotalTicks)
            {
                FinishPlayback();
            }
            return true;
        }

        /// <summary>
        /// Reseeds once, just before tick 0 runs, if StartPlayback left a reseed pending; returns
        /// whether it did.
        /// </summary>
        internal bool ApplyPendingReseed()
        {
            if (CurrentTick != 0 || !_reseedAtFirstTick || _script == null)
            {
                return false;
            }
            _reseedAtFirstTick = false;
            _rng.Seed(_script.Properties.Seed);
            return true;
        }

        /// <summary>
        /// Lets a caller that rewound to tick 0 have the reseed happen again at the next tick 0.
        /// </summary>
        internal void RearmFirstTickReseed()
        {
            if (CurrentTick == 0)
            {
                _reseedAtFirstTick = true;
            }
        }

        /// <summary>
        /// Runs before the game's update on every rendered frame and decides what the frame does.
        /// The handshakes are checked in priority order: pending align, swallowed first frame,
        /// startup scene, scene hold, wait for control, kill plane. Each returns before any tick
        /// runs. Only after them does the time controller decide whether this frame advances a
        /// tick.
        /// </summary>
        public void BeginFrame()
        {
            RenderedFrames++;
            WatchForStall();
            // While an align is pending, every frame is spent counting down and no tick runs. With
            // the delay of 3 set by DeferForAlign, the deferred action runs on the third frame; a
            // rewind on a frozen frame waits 2, so it runs on the next frame.
            if (_afterAlign != null)
            {
                // Starting keeps input released through the align frames so the player cannot move
                // the game before tick 0.
                if (Mode == EngineMode.Starting)
                {
                    _input.ReleaseControl();
                }
                _afterAlignDelay--;
                if (_afterAlignDelay <= 0)
                {
                    Action action = _afterAlign;
                    _afterAlign = null;
                    action();
                }
                return;
            }
            // The first frame after a start only injects neutral input and runs no tick. In
            // recording it also flags the matching EndFrame so that this frame is not appended to
            // the script. A run that does not wait for control captures its start state here, as
            // one that waits does when control arrives: after this frame's time advanced and
            // before its game update, right ahead of the frame that runs tick 0.
            if (_skipFirstFrame)
            {
                _skipFirstFrame = false;
                if (Mode == EngineMode.Recording)
                {
                    _suppressRecordFrame = true;
                }
                else if (Mode == EngineMode.Playing && CurrentTick == 0 && !_waitForControl && _plugin.CaptureStartState.Value)
                {
                    _states.CaptureStartState(0, 0d);
                }
                _input.InjectNeutral();
                return;
            }
            // Starting waits on the scene load: a pending post-align delay first, then the scene's
            // arrival, then the player.
            if (Mode == EngineMode.Starting)
            {
                _input.ReleaseControl();
                if (_startupLoadDelay > 0)
                {
                    _startupLoadDelay--;
                    if (_startupLoadDelay == 0)
                    {
                        RequestStartupLoad();
                    }
                    return;
                }
                _startupWaitFrames++;
                if (!_startupSceneLoaded)
                {
                    int handle = SceneManager.GetActiveScene().handle;
                    // A handle change counts as arrival and resets the frame count, so the player
                    // wait starts from the new scene.
                    if (_startupSceneHandle != -1 && handle != _startupSceneHandle)
                    {
                        _startupSceneLoaded = true;
                        _startupWaitFrames = 0;
                        _bridge.InvalidateScene();
                        _time.ResetPacingAfterLoad();
                        _plugin.LogInfo("Startup scene changed (handle " + _startupSceneHandle.ToString() + " -> " + handle.ToString() + ") without a sceneLoaded callback.");
                    }
                }
                // Main-menu starts begin more than 90 frames after arrival; level starts begin
                // when the player component appears, or more than 180 frames after arrival without
                // one. Both reseed the RNG.
                bool menuSettled = _startupType == TasStartType.MainMenu && _startupWaitFrames > MenuSettleFrames;
                if (_startupSceneLoaded)
                {
                    if (menuSettled || (_startupType != TasStartType.MainMenu && (_bridge.PlayerComponent != null || _startupWaitFrames > 180)))
                    {
                        StartPlayback(true);
                        return;
                    }
                }
                // More than 900 frames without a start gives up, toasts and returns to Idle in
                // whatever scene is loaded.
                if (_startupWaitFrames > 900)
                {
                    LastError = "Timed out waiting for the startup scene/player.";
                    _plugin.Toast(LastError, true);
                    StopInternal(false);
                }
                return;
            }
            // While held, the clock stays frozen and input released. The scene counts as arrived
            // when the active handle differs from the one at the hold or a sceneLoaded came in
            // since. After arrival the hold waits out its settle frames, then queues one step if
            // none is pending; the _resumeAfterFirstTick flag set by the command unpauses after
            // that tick.
            if (Mode == EngineMode.Playing && _holdScene)
            {
                _time.Paused = true;
                ReleasePending();
                _input.ReleaseControl();
                bool arrived = SceneManager.GetActiveScene().handle != _holdSceneBaseHandle || _scenesLoaded > _holdSceneBaseCount;
                if (!arrived)
                {
                    _holdWaited++;
                    if (_holdWaited > HoldTimeoutFrames)
                    {
                        _holdScene = false;
                        _clickSceneBase = -1;
                        LastError = "Level load did not finish within " + HoldTimeoutFrames.ToString() + " frames; playback paused.";
                        _plugin.Toast(LastError, true);
                        PauseForAuthoring();
                    }
                    return;
                }
                if (!_holdSceneArrived)
                {
                    _holdSceneArrived = true;
                    _time.ResetPacingAfterLoad();
                }
                if (_holdSettle > 0)
                {
                    _holdSettle--;
                    return;
                }
                _holdScene = false;
                _clickSceneBase = -1;
                _input.SetActive(true);
                if (_time.PendingSteps == 0)
                {
                    _time.RequestStep(1);
                }
                return;
            }
            // Waiting frames that move game time count toward the video timeline's WaitFrames and
            // WaitTime. Control arrives when the bridge reports the player activated and grounded;
            // then the deferred loadout, start fist and start state run, input is taken over and
            // one step queued.
            if (Mode == EngineMode.Playing && _waitForControl)
            {
                _time.Paused = true;
                ReleasePending();
                _input.ReleaseControl();
                if (_time.FrameArmed && !_time.GamePaused)
                {
                    WaitFrames++;
                    WaitTime += Time.deltaTime;
                }
                UpdateNoRefreshWhileWaiting();
                bool grounded, sliding, dashing, otherState;
                bool standing = _bridge.TryGetMovementState(out grounded, out sliding, out dashing, out otherState) && grounded;
                if (!_bridge.PlayerControlActivated || !standing)
                {
                    return;
                }
                _waitForControl = false;
                if (_captureStartAfterWait)
                {
                    ApplyLoadout();
                    ApplyStartFist();
                }
                if (_captureStartAfterWait && _plugin.CaptureStartState.Value)
                {
                    _states.CaptureStartState(0, 0d);
                }
                _captureStartAfterWait = false;
                _input.SetActive(true);
                if (_time.PendingSteps == 0)
                {
                    _time.RequestStep(1);
                }
                return;
            }
            // Outside optimizer attempts, a player below the kill plane pauses before the next
            // tick runs.
            if (Mode == EngineMode.Playing && _bridge.PlayerBelowKillPlane && !_optimAttempts)
            {
                LastError = "Player fell below the kill plane; playback paused to protect the level state.";
                _plugin.Toast(LastError, true);
                PauseForAuthoring();
                return;
            }
            // Staged input follows the live mouse and keys only while the engine is paused and
            // waiting for a step.
            if (Mode == EngineMode.Paused || (Mode == EngineMode.Standalone && _time.Paused))
            {
                _input.UpdateStaging();
            }
            if (Mode == EngineMode.Standalone)
            {
                // On a ticking frame the player's own buttons and camera become the telemetry;
                // otherwise neutral input is injected unless the clock is skipping this frame for
                // pacing.
                if (_time.BeginFrame())
                {
                    ApplyStandaloneInput();
                    return;
                }
                if (!_time.PacingSkip)
                {
                    _input.InjectNeutral();
                }
                return;
            }
            if (Mode == EngineMode.Playing)
            {
                UpdateNoRefresh();
            }
            bool ticking = _time.BeginFrame();
            // Recording reads physical buttons only on ticking frames; EndFrame appends the line
            // after the game update.
            if (Mode == EngineMode.Recording)
            {
                if (ticking)
                {
                    _recordButtons = _input.ReadPhysicalButtons();
                }
                if (_input.HardwareBlocked)
                {
                    _input.InjectNeutral();
                }
                return;
            }
            if (Mode == EngineMode.Playing || Mode == EngineMode.Paused)
            {
                // Paused mode ticks here too, when Step queued steps.
                if (ticking && !Finished)
                {
                    long tickStart = FastForwardProfiler.Now();
                    ExecuteTick();
                    FastForwardProfiler.AddTick(FastForwardProfiler.Ms(tickStart));
                }
                else if (!ticking && !_time.PacingSkip)
                {
                    _input.InjectNeutral();
                }
                return;
            }
            _input.InjectNeutral();
        }

        /// <summary>
        /// Records what the player did this tick without driving it; the camera angles fall back to
        /// the virtual ones when the bridge cannot read them.
        /// </summary>
        private void ApplyStandaloneInput()
        {
            TasButtons buttons = _input.ReadPhysicalButtons();
            float pitch, yaw;
            if (!_bridge.TryGetCameraAngles(out pitch, out yaw))
            {
                pitch = VirtualPitch;
                yaw = VirtualYaw;
            }
            VirtualPitch = Mathf.Clamp(pitch, -89.9f, 89.9f);
            VirtualYaw = yaw;
            if (_input.HardwareBlocked)
            {
                _input.InjectNeutral();
            }
            _lastFrametime = _time.HostFrametime;
            _lastButtons = buttons;
            CurrentTick++;
            CurrentTime += _time.HostFrametime;
        }

        public bool OptimizerRunning
        {
            get { return _optimRunner != null && !_optimRunner.Finished; }
        }

        public bool OptimizerSeeking
        {
            get { return OptimizerRunning && _optimRunner.Seeking; }
        }

        /// <summary>
        /// Seeks to the optimizer's start tick, playing from the script's start when needed, then
        /// registers the runner. If playback already sits at that tick with nothing pending, the
        /// runner gets its first frame-end callback now; otherwise it gets them from EndFrame.
        /// </summary>
        public bool StartOptimizerRun(TasOptimizerRunner runner, out string error)
        {
            error = null;
            if (runner == null)
            {
                error = "no runner.";
                return false;
            }
            if (OptimizerRunning)
            {
                error = "an optimizer run is already active.";
                return false;
            }
            int startTick = runner.Optimizer.Config.StartTick;
            // Saved before the seek, which may turn fast-forward on, so EndOptimizerAttempts
            // restores the user's own setting.
            _optimPrevFastForward = FastForward;
            if (!SeekForOptimizer(startTick, false, out error))
            {
                return false;
            }
            _optimRunner = runner;
            if (Mode == EngineMode.Playing && CurrentTick == startTick && !_startupPending && !_waitForControl && _afterAlign == null)
            {
                runner.OnFrameEnd();
            }
            return true;
        }

        internal bool ReplayForOptimizer(int startTick, out string error)
        {
            return SeekForOptimizer(startTick, true, out error);
        }

        /// <summary>
        /// Restarts playback when asked, when idle or standalone, or when the start tick lies
        /// behind the current one; during that restart the norefresh resume is capped at the start
        /// tick. A paused run at or before the tick resumes. The start tick must be
        /// 0..TotalTicks-1.
        /// </summary>
        private bool SeekForOptimizer(int tick, bool restart, out string error)
        {
            error = null;
            if (_script == null)
            {
                error = "no script loaded.";
                return false;
            }
            if (tick < 0 || tick >= _script.TotalTicks)
            {
                error = "start tick " + tick.ToString() + " is outside the script.";
                return false;
            }
            if (Mode == EngineMode.Recording)
            {
                error = "stop recording before starting the optimizer.";
                return false;
            }
            _optimAttempts = false;
            if (restart || Mode == EngineMode.Idle || Mode == EngineMode.Standalone || CurrentTick > tick)
            {
                _norefreshHitLimit = tick;
                bool started = Play();
                _norefreshHitLimit = -1;
                if (!started)
                {
                    error = string.IsNullOrEmpty(LastError) ? "playback could not start." : LastError;
                    return false;
                }
            }
            else if (Mode == EngineMode.Paused)
            {
                Mode = EngineMode.Playing;
                _time.Paused = false;
                _time.ClearPendingSteps();
                _time.KickTick();
                _time.ApplyImmediately();
                _input.EndFreeLook();
                _input.SetActive(true);
            }
            _pauseAtTick = -1;
            // Catching up uses norefresh when it is enabled, plain fast-forward otherwise, and
            // neither while a video records.
            if (CurrentTick < tick)
            {
                if (_plugin.NoRefreshFastForward.Value && !VideoRecording)
                {
                    _pendingNoRefreshTick = tick;
                    _noRefreshTargetTick = -1;
                }
                else if (!VideoRecording)
                {
                    FastForward = true;
                    _time.Turbo = true;
                }
            }
            return true;
        }

        /// <summary>
        /// Ends the engine's own norefresh span and targets, which would otherwise fight the
        /// attempts. Headless attempts run inside an optimizer norefresh span; visible ones run at
        /// fast-forward unless a video records.
        /// </summary>
        internal void BeginOptimizerAttempts(bool headless)
        {
            if (_noRefreshActive)
            {
                EndNoRefresh(false);
            }
            _pendingNoRefreshTick = -1;
            _noRefreshTargetTick = -1;
            _optimAttempts = true;
            if (headless)
            {
                SetOptimizerNoRefresh(true);
                return;
            }
            if (!VideoRecording)
            {
                FastForward = true;
                _time.Turbo = true;
            }
        }

        /// <summary>
        /// Restores the user's fast-forward and recomputes turbo from it and the playback speed; an
        /// engine-owned norefresh span is left running.
        /// </summary>
        internal void EndOptimizerAttempts()
        {
            _optimAttempts = false;
            _optimHold = false;
            SetOptimizerNoRefresh(false);
            FastForward = _optimPrevFastForward;
            _time.Turbo = FastForward || PlaybackSpeed > 1.001;
        }

        /// <summary>
        /// Captures only the engine's position and last inputs; game state is not part of it.
        /// </summary>
        internal OptimCursor CaptureOptimizerCursor()
        {
            return new OptimCursor
            {
                Tick = CurrentTick,
                Time = CurrentTime,
                Pitch = VirtualPitch,
                Yaw = VirtualYaw,
                Buttons = _lastButtons,
                Frametime = _lastFrametime
            };
        }

        /// <summary>
        /// Clears the current line and any scheduled pause so nothing from the abandoned attempt
        /// leaks into the restored position. The tick is clamped into the script.
        /// </summary>
        internal void RestoreOptimizerCursor(OptimCursor cursor)
        {
            ResetLookAtState();
            _reseedAtFirstTick = false;
            CurrentTick = _script != null ? Mathf.Clamp(cursor.Tick, 0, _script.TotalTicks) : cursor.Tick;
            CurrentTime = cursor.Time;
            VirtualPitch = cursor.Pitch;
            VirtualYaw = cursor.Yaw;
            _lastButtons = cursor.Buttons;
            _lastFrametime = cursor.Frametime;
            _anglesInitialized = true;
            _currentLine = null;
            _currentLineIndex = -1;
            _pauseAtTick = -1;
            Finished = false;
        }

        public void StopOptimizerRun()
        {
            if (_optimRunner != null)
            {
                _optimRunner.Cancel();
            }
            _optimRunner = null;
        }

        /// <summary>
        /// Turning it off leaves a span the engine began itself running; EndNoRefresh ends that
        /// one.
        /// </summary>
        public void SetOptimizerNoRefresh(bool on)
        {
            if (on)
            {
                if (!_time.NoRefreshActive)
                {
                    _time.EnterNoRefresh();
                }
            }
            else if (_time.NoRefreshActive && !_noRefreshActive)
            {
                _time.ExitNoRefresh();
            }
        }

        /// <summary>
        /// Renders this frame of a headless attempt and holds the clock so it stays on screen; the
        /// hold lasts until the next optimizer EndFrame clears it.
        /// </summary>
        internal bool ShowOptimizerEndFrame()
        {
            if (!_optimAttempts || !_time.NoRefreshActive)
            {
                return false;
            }
            _time.RenderThisFrame();
            _optimHold = true;
            return true;
        }

        /// <summary>
        /// Runs after the game's update. Order: optimizer callback, full-freeze permission, the
        /// recorded line, the scheduled pause check, the next tick's frametime, the pacing flags,
        /// then the time controller's own end of frame. A paused engine with no queued steps
        /// re-enters free-look and autosaves a step it just recorded.
        /// </summary>
        public void EndFrame()
        {
            if (_optimRunner != null)
            {
                _optimHold = false;
                // The runner is not called while the run is still starting, waiting for control or
                // aligning; a run that left Playing stops it.
                bool waiting = Mode == EngineMode.Starting || (Mode == EngineMode.Playing && (_startupPending || _waitForControl || _afterAlign != null));
                if (!waiting)
                {
                    if (Mode != EngineMode.Playing)
                    {
                        StopOptimizerRun();
                    }
                    else
                    {
                        _optimRunner.OnFrameEnd();
                    }
                }
                if (_optimRunner != null && _optimRunner.Finished)
                {
                    _optimRunner = null;
                }
            }
            // A full freeze is allowed only when nothing is waiting on the game to progress by
            // itself.
            _time.FullFreezeAllowed = Mode != EngineMode.Idle && Mode != EngineMode.Starting && !_startupPending && !_holdScene && !_waitForControl && _afterAlign == null;
            if (Mode == EngineMode.Recording)
            {
                if (_suppressRecordFrame)
                {
                    _suppressRecordFrame = false;
                }
                else if (_time.LastFrameAdvanced)
                {
                    RecordFrame();
                }
            }
            if (Mode == EngineMode.Standalone || Mode == EngineMode.Starting)
            {
                if (Mode == EngineMode.Starting)
                {
                    _input.ReleaseControl();
                }
                _time.EndFrame();
                return;
            }
            // Checked after the tick has run and the game has read its input, so a seek stops with
            // CurrentTick equal to the target, or past it when the target was reached earlier, and
            // that input acts on the first frame after the pause.
            if (_pauseAtTick >= 0 && CurrentTick >= _pauseAtTick)
            {
                // E.g. with the pause scheduled at 51, the pause happens in the EndFrame after
                // tick 50 executes and CurrentTick becomes 51.
                PauseForAuthoring();
            }
            ArmNextFrameTime();
            UpdateSlowMotion();
            _time.EndFrame();
            if (Mode == EngineMode.Paused && _time.PendingSteps == 0)
            {
                if (_stepRecordedThisFrame)
                {
                    _stepRecordedThisFrame = false;
                    if (_plugin.AutoSaveToDisk.Value)
                    {
                        AutoSaveScript();
                    }
                }
                _input.BeginFreeLook(VirtualPitch, VirtualYaw);
            }
        }

        /// <summary>
        /// Sets the frametime the next tick will use from the line at CurrentTick, so a framebulk
        /// with its own frametime changes the clock before its first tick runs.
        /// </summary>
        private void ArmNextFrameTime()
        {
            if (_script == null || Finished)
            {
                return;
            }
            if (Mode != EngineMode.Playing && Mode != EngineMode.Paused)
            {
                return;
            }
            if (CurrentTick >= _script.TotalTicks)
            {
                return;
            }
            _time.BeginFramebulk(_script.FrametimeAtTick(CurrentTick));
        }

        /// <summary>
        /// Falls back to the plugin's default host frametime while the script is missing or empty.
        /// </summary>
        private double FrametimeAtTick(int tick)
        {
            if (_script == null || _script.TotalTicks == 0)
            {
                return _plugin.DefaultHostFrametime.Value;
            }
            return _script.FrametimeAtTick(tick);
        }

        /// <summary>
        /// Recomputes every pacing flag each frame from the mode, speed and fast-forward state;
        /// outside Playing they reset to real speed. The frame cap applies only to frame-locked
        /// playback at speed 1 or below: speed 1 at host frametime 0.01 caps at 100 fps, speed 0.5
        /// at 50.
        /// </summary>
        private void UpdateSlowMotion()
        {
            bool playing = Mode == EngineMode.Playing;
            bool fast = !VideoRecording && (FastForward || ScriptFastForwardActive || _time.NoRefreshActive);
            _time.PlaybackSpeed = playing ? PlaybackSpeed : 1d;
            FastForwardProfiler.Enabled = playing && fast;
            _time.Hold = _optimHold;
            _time.Turbo = playing && (fast || PlaybackSpeed > 1.001);
            _time.FreeRun = playing && (fast || _plugin.FrameLockedPlayback.Value);
            bool frameCapped = playing && _plugin.FrameLockedPlayback.Value && !fast && PlaybackSpeed <= 1.001;
            _time.FrameCapFps = frameCapped ? PlaybackSpeed / _time.HostFrametime : 0d;
            bool sceneHoldWaiting = _holdScene && !_holdSceneArrived;
            // Set while playback waits for control or for a held scene to arrive, unless the game
            // is paused.
            _time.FreeFlow = playing && (_waitForControl || sceneHoldWaiting) && !_time.GamePaused;
        }

        /// <summary>
        /// Runs one script tick: locates the line, does the per-tick housekeeping (reseed,
        /// checkpoint restore, trace, norefresh capture, history), runs the line's commands,
        /// resolves pitch and yaw, applies look_at, the optimizer aim lock and the autofuncs, sends
        /// the result to the input patcher, then advances CurrentTick by one and CurrentTime by the
        /// line's frametime.
        /// </summary>
        private void ExecuteTick()
        {
            if (_script == null)
            {
                StopInternal(true);
                return;
            }
            // Reaching the end finishes playback without running anything.
            if (CurrentTick >= _script.TotalTicks)
            {
                FinishPlayback();
                return;
            }
            TickLocation location = _script.Locate(CurrentTick);
            if (!location.Valid)
            {
                FinishPlayback();
                return;
            }
            ApplyPendingReseed();
            // A checkpoint holds its tick's frame after the frame's time advanced. Play restored it
            // on a frame before that one, so it is restored again here, where its tick runs.
            if (_norefreshResume != null && _norefreshResume.Tick == CurrentTick)
            {
                _states.RestoreNorefresh(_norefreshResume);
            }
            // Cleared whether or not it matched, so it can only apply to the first tick after the
            // resume.
            _norefreshResume = null;
            if (_plugin.TraceDeterminism != null && _plugin.TraceDeterminism.Value)
            {
                long traceStart = FastForwardProfiler.Now();
                _trace.Row(CurrentTick, _bridge);
                FastForwardProfiler.AddTrace(FastForwardProfiler.Ms(traceStart));
            }
            CaptureNorefreshIfDue();
            if (Mode == EngineMode.Playing && _plugin.HistoryDuringPlayback.Value)
            {
                // Snapshot before the tick runs, so undo from the next tick returns to this one.
                _states.RecordHistory(CurrentTick);
            }
            TasFrameLine line = _script.Lines[location.LineIndex];
            _currentLine = line;
            _currentLineIndex = location.LineIndex;
            // Clicks from the previous tick are released and scroll zeroed before this tick's
            // commands may press again.
            ReleasePending();
            if (location.TickWithinLine == 0)
            {
                // Zero-tick markers, special frames and all commands run only on a line's first
                // tick; later ticks of the same line skip once: commands.
                ExecuteZeroTickMarkers(location);
                ExecuteSpecialFrame(line);
                ExecuteCommands(line.Commands, location, false);
            }
            else
            {
                ExecuteCommands(line.Commands, location, true);
            }
            _input.Pointer.StepGlide();
            if (!_anglesInitialized)
            {
                InitAnglesFromGame();
            }
            // Angles resolve against the previous virtual angles, so relative tokens and active
            // pitch and yaw changes build on the last tick.
            double frametime = line.EffectiveFrametime(_script.Properties.HostFrametime);
            double pitch = TasFrameLine.ResolveAngle(line.Pitch, VirtualPitch, _script.ActivePitchChange(location.LineIndex), location.Time, frametime);
            double yaw = TasFrameLine.ResolveAngle(line.Yaw, VirtualYaw, _script.ActiveYawChange(location.LineIndex), location.Time, frametime);
            if (line.HasTargetYaw)
            {
                yaw = line.TargetYaw.Resolve(VirtualYaw);
            }
            // look_at only fills an axis the line leaves unchanged; an explicit angle or target
            // yaw on the line wins.
            TasFrameLine lookAt = _script.ActiveLookAt(location.LineIndex);
            float lookPitch, lookYaw;
            if (lookAt != null && TryAimAt(lookAt, out lookPitch, out lookYaw))
            {
                if (line.Pitch.Unchanged)
                {
                    pitch = lookPitch;
                }
                if (line.Yaw.Unchanged && !line.HasTargetYaw)
                {
                    yaw = lookYaw;
                }
            }
            // The optimizer aim lock and the coin throw act only on the first tick of a framebulk.
            bool firstTickOfBulk = line.IsFramebulk && location.TickWithinLine == 0;
            Vector3 lockDirection;
            if (OptimAimLock != null && firstTickOfBulk && OptimAimLock(location.LineIndex, out lockDirection))
            {
                float lockPitch = 0f;
                float lockYaw = 0f;
                if (AimFromDirection(lockDirection, ref lockPitch, ref lockYaw))
                {
                    pitch = lockPitch;
                    yaw = lockYaw;
                }
            }
            TasFrameLine bulk = OwningFramebulk(location.LineIndex);
            TasAutofuncs autofuncs = bulk != null ? bulk.Autofuncs : default(TasAutofuncs);
            if ((autofuncs & TasAutofuncs.CoinThrow) != 0 && firstTickOfBulk)
            {
                ApplyCoinThrow(ref pitch, ref yaw, frametime);
            }
            VirtualPitch = Mathf.Clamp((float)pitch, -89.9f, 89.9f);
            VirtualYaw = (float)yaw;
            // Command and marker lines carry no buttons and repeat the previous tick's scripted
            // buttons.
            TasButtons scripted = line.IsFramebulk ? line.Buttons : _lastButtons;
            // Movement autofuncs run first, so the swap logic and aim autofuncs see their presses;
            // deadcoin runs last and changes only the applied angles, so the angles the next tick
            // builds on are not moved by its snap.
            TasButtons buttons = ApplyShotgunSwap(ApplyMovementAutofuncs(scripted, autofuncs));
            buttons = ApplyAimAutofuncs(buttons, autofuncs);
            float appliedPitch = VirtualPitch;
            float appliedYaw = VirtualYaw;
            buttons = ApplyDeadcoin(buttons, autofuncs, firstTickOfBulk, ref appliedPitch, ref appliedYaw);
            _input.ApplyFrame(buttons, _autofuncRepeat, appliedPitch, appliedYaw);
            // Unpausing after the tick, not before, is what makes the first tick run as a single
            // step.
            if (_resumeAfterFirstTick)
            {
                _resumeAfterFirstTick = false;
                _time.Paused = false;
            }
            double tickTime = line.EffectiveFrametime(_script.Properties.HostFrametime);
            _lastFrametime = tickTime;
            // Stores the scripted buttons, before autofuncs, so autofunc presses do not carry into
            // following command lines.
            _lastButtons = scripted;
            CurrentTick++;
            CurrentTime += tickTime;
        }

        /// <summary>
        /// Forgets each line's resolved look_at entity and the last warning, so the next look_at
        /// picks its target again.
        /// </summary>
        private void ResetLookAtState()
        {
            if (_script != null)
            {
                _script.ResetLookAtResolutions();
            }
            _lookAtWarnedLine = null;
            _lookAtWarnedId = -1;
        }

        /// <summary>
        /// Aims from the camera, or from the player when no camera exists. A point target is aimed
        /// at directly. A named target resolves to the nearest live entity of that name and caches
        /// it on the line; the cache is reused while that entity stays alive and active. A numbered
        /// target is used as given. Failures keep the current angles and warn once.
        /// </summary>
        private bool TryAimAt(TasFrameLine lookAt, out float pitch, out float yaw)
        {
            pitch = VirtualPitch;
            yaw = VirtualYaw;
            Vector3 origin;
            Transform camera;
            if (_bridge.TryGetCameraTransform(out camera))
            {
                origin = camera.position;
            }
            else
            {
                Transform player = _bridge.PlayerTransform;
                if (player == null)
                {
                    return false;
                }
                origin = player.position;
            }
            if (lookAt.LookAtIsPoint)
            {
                Vector3 point = new Vector3((float)lookAt.LookAtPointX, (float)lookAt.LookAtPointY, (float)lookAt.LookAtPointZ);
                return AimFromDirection(point - origin, ref pitch, ref yaw);
            }
            int entityId = lookAt.LookAtEntity;
            if (lookAt.LookAtName.Length > 0)
            {
                EntityRegistry.Entity cached = lookAt.LookAtResolvedId != 0 ? _bridge.Entities.Find(lookAt.LookAtResolvedId) : null;
                // The cache is dropped when the entity died or was disabled, the name changed, or
                // playback moved to a tick before the one it was resolved on.
                bool cachedValid = cached != null
                    && cached.Component != null
                    && CurrentTick >= lookAt.LookAtResolvedTick
                    && string.Equals(lookAt.LookAtResolvedName, lookAt.LookAtName, StringComparison.OrdinalIgnoreCase)
                    && GameBridge.IsAlive(cached.Component)
                    && cached.Component.gameObject.activeInHierarchy;
                if (!cachedValid)
                {
                    EntityRegistry.Entity nearest;
                    float distance;
                    if (!_bridge.Entities.TryFindNearest(lookAt.LookAtName, origin, out nearest, out distance))
                    {
                        WarnLookAt(lookAt, 0, "no live entity named '" + lookAt.LookAtName + "'");
                        return false;
                    }
                    lookAt.LookAtResolvedId = nearest.Id;
                    lookAt.LookAtResolvedName = lookAt.LookAtName;
                    lookAt.LookAtResolvedTick = CurrentTick;
                    // The chosen entity is announced once per line, even if later ticks resolve a
                    // different one.
                    if (!lookAt.LookAtAnnounced)
                    {
                        lookAt.LookAtAnnounced = true;
                        string subtype = _bridge.Entities.EnemySubtype(nearest.Component);
                        string kind = subtype.Length > 0 ? subtype : nearest.TypeName;
                        _plugin.Toast("look_at " + lookAt.LookAtName + ": entity " + nearest.Id.ToString() + " (" + kind + ", " + distance.ToString("0.0", CultureInfo.InvariantCulture) + " m away).", false);
                    }
                }
                entityId = lookAt.LookAtResolvedId;
            }
            Vector3 target;
            if (!_bridge.Entities.TryGetAimPosition(entityId, lookAt.LookAtHitbox, out target))
            {
                EntityRegistry.Entity entity = _bridge.Entities.Find(entityId);
                bool entityLive = entity != null && entity.Component != null && GameBridge.IsAlive(entity.Component) && entity.Component.gameObject.activeInHierarchy;
                string detail;
                if (entityLive && lookAt.LookAtHitbox.Length > 0)
                {
                    detail = "hitbox '" + lookAt.LookAtHitbox + "' not found on entity " + entityId.ToString();
                }
                else if (lookAt.LookAtName.Length > 0)
                {
                    detail = "nearest live '" + lookAt.LookAtName + "' (entity " + entityId.ToString() + ") disappeared";
                }
                else
                {
                    detail = "entity " + entityId.ToString() + " not found or destroyed";
                }
                WarnLookAt(lookAt, entityId, detail);
                return false;
            }
            // The offset is added after the hitbox or entity aim position, in world axes.
            target += new Vector3((float)lookAt.LookAtOffsetX, (float)lookAt.LookAtOffsetY, (float)lookAt.LookAtOffsetZ);
            return AimFromDirection(target - origin, ref pitch, ref yaw);
        }

        /// <summary>
        /// Converts a direction into pitch, positive looking down, and yaw measured from +Z toward
        /// +X. Yaw is the shortest turn from VirtualYaw, so it stays continuous: VirtualYaw 350 and
        /// target 10 give 370. Straight up or down keeps the current yaw; a zero vector fails and
        /// leaves both untouched.
        /// </summary>
        private bool AimFromDirection(Vector3 d, ref float pitch, ref float yaw)
        {
            float horizontal = Mathf.Sqrt(d.x * d.x + d.z * d.z);
            if (horizontal < 0.0001f && Mathf.Abs(d.y) < 0.0001f)
            {
                return false;
            }
            float targetYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            pitch = -Mathf.Atan2(d.y, horizontal) * Mathf.Rad2Deg;
            yaw = horizontal < 0.0001f ? VirtualYaw : VirtualYaw + Mathf.DeltaAngle(VirtualYaw, targetYaw);
            return true;
        }

        /// <summary>
        /// Searches for the throw angle whose simulated coin stays closest to the player's
        /// predicted path for longest. A coarse grid covers 18 pitches from -86 to 84 in steps of
        /// 10 and 18 yaws from -180 to 160 in steps of 20; the two best pitch rows are then refined
        /// in a coarse and a fine pass. Without camera, position or velocity from the bridge the
        /// angles are left alone.
        /// </summary>
        private void ApplyCoinThrow(ref double pitch, ref double yaw, double frametime)
        {
            Transform camera;
            Vector3 playerPosition, playerVelocity;
            if (!_bridge.TryGetCameraTransform(out camera) || camera == null || !_bridge.TryGetPlayerPosition(out playerPosition) || !_bridge.TryGetPlayerVelocity(out playerVelocity))
            {
                return;
            }
            Vector3 inheritedVelocity;
            if (!_bridge.TryGetCoinInheritedVelocity(out inheritedVelocity))
            {
                inheritedVelocity = playerVelocity;
            }
            bool grounded = false;
            bool sliding, dashing, otherState;
            bool airborne = _bridge.TryGetMovementState(out grounded, out sliding, out dashing, out otherState) && !grounded;
            float groundY = 0f;
            bool hasGround = _bridge.TryGetGroundBelow(playerPosition, out groundY);
            float drag = 0f;
            _bridge.TryGetCoinDrag(out drag);
            float gravity = Physics.gravity.y;
            // A non-positive frametime falls back to 0.008 seconds.
            float dt = (float)(frametime > 0d ? frametime : 0.008);
            // E.g. dt 0.01 simulates 500 ticks, clamped to 1..4000, and arms collisions after 10
            // ticks.
            int maxTicks = Mathf.Clamp(Mathf.RoundToInt(CoinLifeSeconds / Mathf.Max(dt, 0.0001f)), 1, 4000);
            int armTicks = Mathf.CeilToInt(CoinArmDelaySeconds / Mathf.Max(dt, 0.0001f));
            Vector3 cameraPosition = camera.position;
            float bestScore = float.MinValue;
            float bestPitch = (float)pitch;
            float bestYaw = (float)yaw;

            // Coarse grid: per pitch row, keep the best yaw and its score.
            List<Vector3> rows = new List<Vector3>(18);
            for (float testPitch = -86f; testPitch <= 89f; testPitch += 10f)
            {
                float rowYaw = 0f;
                float rowScore = float.MinValue;
                for (int i = 0; i < 18; i++)
                {
                    float testYaw = i * 20f - 180f;
                    float score = ScoreCoinThrow(testPitch, testYaw, cameraPosition, playerPosition, playerVelocity, inheritedVelocity, airborne, hasGround, groundY, gravity, drag, dt, maxTicks, armTicks, 24, bestScore);
                    if (score > rowScore)
                    {
                        rowScore = score;
                        rowYaw = testYaw;
                    }
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestPitch = testPitch;
                        bestYaw = testYaw;
                    }
                }
                rows.Add(new Vector3(testPitch, rowYaw, rowScore));
            }
            // Rows sorted by their best score, highest first.
            rows.Sort((a, b) => b.z.CompareTo(a.z));

            // Refine around the best rows in two passes, coarse then fine.
            int candidates = Mathf.Min(2, rows.Count);
            for (int c = 0; c < candidates; c++)
            {
                float centerPitch = rows[c].x;
                float centerYaw = rows[c].y;
                for (int pass = 0; pass < 2; pass++)
                {
                    float pitchRange = pass == 0 ? 8f : 1.5f;
                    float yawRange = pass == 0 ? 12f : 2f;
                    float pitchStep = pass == 0 ? 2f : 0.75f;
                    float yawStep = pass == 0 ? 3f : 1f;
                    int collisionStep = pass == 0 ? 12 : 8;
                    for (float testPitch = centerPitch - pitchRange; testPitch <= centerPitch + pitchRange; testPitch += pitchStep)
                    {
                        for (float offset = -yawRange; offset <= yawRange; offset += yawStep)
                        {
                            float testYaw = centerYaw + offset;
                            float score = ScoreCoinThrow(testPitch, testYaw, cameraPosition, playerPosition, playerVelocity, inheritedVelocity, airborne, hasGround, groundY, gravity, drag, dt, maxTicks, armTicks, collisionStep, bestScore);
                            if (score > bestScore)
                            {
                                bestScore = score;
                                bestPitch = testPitch;
                                bestYaw = testYaw;
                            }
                        }
                    }
                    // The next pass centres on the best found so far, which may come from the
                    // other row.
                    centerPitch = bestPitch;
                    centerYaw = bestYaw;
                }
            }

            float aimPitch = (float)pitch;
            float aimYaw = (float)yaw;
            // Grid pitches count positive as up; converting through a direction vector maps them
            // to the engine's pitch and keeps yaw continuous with VirtualYaw.
            if (AimFromDirection(Quaternion.Euler(-bestPitch, bestYaw, 0f) * Vector3.forward, ref aimPitch, ref aimYaw))
            {
                pitch = Mathf.Clamp(aimPitch, -89.9f, 89.9f);
                yaw = aimYaw;
            }
        }

        /// <summary>
        /// Steps the coin and a simple model of the player together for up to maxTicks. The coin
        /// starts half a unit below the camera along the throw's up axis with launch plus inherited
        /// velocity; the player point sits 0.6 above its position, falling onto the ground below
        /// when airborne and moving horizontally otherwise. Each tick adds 1/(1+d²) for the
        /// coin-player distance d: 1 m adds 0.5, 3 m adds 0.1.
        /// </summary>
        private float ScoreCoinThrow(float testPitch, float testYaw, Vector3 cameraPosition, Vector3 playerPosition, Vector3 playerVelocity, Vector3 inheritedVelocity, bool airborne, bool hasGround, float groundY, float gravity, float drag, float dt, int maxTicks, int armTicks, int collisionStep, float cutoff)
        {
            Quaternion rotation = Quaternion.Euler(-testPitch, testYaw, 0f);
            Vector3 forward = rotation * Vector3.forward;
            Vector3 up = rotation * Vector3.up;
            Vector3 coinVelocity = forward * CoinLaunchForward + up * CoinLaunchUp + inheritedVelocity;
            Vector3 coinPosition = cameraPosition - up * 0.5f;
            Vector3 player = playerPosition + Vector3.up * 0.6f;
            Vector3 velocity = playerVelocity;
            // Drag as a per-tick factor, e.g. drag 1 at dt 0.01 scales velocity by 1/1.01.
            float dragFactor = 1f / (1f + Mathf.Max(0f, drag) * dt);
            float score = 0f;
            for (int tick = 0; tick < maxTicks; tick++)
            {
                Vector3 previous = coinPosition;
                coinVelocity.y += gravity * dt;
                coinVelocity *= dragFactor;
                coinPosition += coinVelocity * dt;
                if (airborne)
                {
                    velocity.y += gravity * dt;
                    player += velocity * dt;
                    if (hasGround && player.y < groundY + 0.6f && velocity.y < 0f)
                    {
                        player.y = groundY + 0.6f;
                        velocity.y = 0f;
                    }
                }
                else
                {
                    player += new Vector3(velocity.x, 0f, velocity.z) * dt;
                }
                RaycastHit hit;
                bool landed = hasGround && coinPosition.y <= groundY + CoinFloorClearance;
                // Collisions are tested only every collisionStep ticks after arming, with a
                // linecast over that tick's movement.
                bool blocked = tick >= armTicks && collisionStep > 0 && tick % collisionStep == 0 && Physics.Linecast(previous, coinPosition, out hit, CoinBlockMask, QueryTriggerInteraction.Ignore);
                // The flight ends on landing, on a detected collision or once the coin's speed
                // drops below 1.
                if (landed || blocked || coinVelocity.sqrMagnitude < 1f)
                {
                    break;
                }
                float distance = (coinPosition - player).magnitude;
                score += 1f / (1f + distance * distance);
                // Each remaining tick adds at most 1, so once even a perfect remainder cannot beat
                // the cutoff the score is returned early: e.g. 3.2 with 10 ticks left cannot beat
                // a cutoff of 13.5.
                if (score + (maxTicks - tick - 1) <= cutoff)
                {
                    return score;
                }
            }
            return score;
        }

        /// <summary>
        /// Toasts only when the line or entity differs from the last warning, so a look_at failing
        /// every tick reports once.
        /// </summary>
        private void WarnLookAt(TasFrameLine lookAt, int entityId, string detail)
        {
            if (ReferenceEquals(_lookAtWarnedLine, lookAt) && _lookAtWarnedId == entityId)
            {
                return;
            }
            _lookAtWarnedLine = lookAt;
            _lookAtWarnedId = entityId;
            _plugin.Toast("look_at: " + detail + " (tick " + CurrentTick.ToString() + "); the angle is held.", true);
        }

        /// <summary>
        /// ShotgunSwap1 and ShotgunSwap2 are stripped before reaching the game. A ShotgunSwap2
        /// press not held on the previous tick starts a sequence: draw slot 2 unless a shotgun is
        /// out, pick Variant1 when the gun's variation is above 0, release Fire1 for a tick if the
        /// script held it, then fire while pressing the variant keys. Each step must run on the
        /// very next tick or the sequence is dropped.
        /// </summary>
        private TasButtons ApplyShotgunSwap(TasButtons buttons)
        {
            bool swap1 = (buttons & TasButtons.ShotgunSwap1) != 0;
            bool swap2 = (buttons & TasButtons.ShotgunSwap2) != 0;
            buttons &= ~(TasButtons.ShotgunSwap1 | TasButtons.ShotgunSwap2);
            if (swap2 && !ScriptShotgunSwapAt(CurrentTick - 1, TasButtons.ShotgunSwap2))
            {
                _swapStep = ShotgunOut() ? SwapFire : SwapDraw;
                _swapTick = CurrentTick;
                _swapFireReleased = false;
            }
            if (_swapStep == SwapIdle || _swapTick != CurrentTick)
            {
                _swapStep = SwapIdle;
                // ShotgunSwap1 is only honoured when ShotgunSwap2 is not also pressed.
                return ApplyShotSwap(buttons, swap1 && !swap2);
            }
            if (_swapStep == SwapDraw)
            {
                buttons |= TasButtons.Slot2;
                _swapStep = SwapFirstVariant;
            }
            else if (_swapStep == SwapFirstVariant && _bridge.GunVariation > 0)
            {
                buttons |= TasButtons.Variant1;
                _swapStep = SwapFire;
            }
            else if (!_swapFireReleased && (ScriptButtonsAt(CurrentTick - 1) & TasButtons.Fire1) != 0)
            {
                buttons &= ~TasButtons.Fire1;
                _swapFireReleased = true;
            }
            else
            {
                buttons |= TasButtons.Fire1;
                _swapOriginal = Math.Max(0, _bridge.GunVariation);
                // Both the other variant's key and the one matching the starting variation are
                // pressed on the firing tick: with variation 2 that is Variant1 and Variant3.
                buttons |= SwapOtherVariantKey(_swapOriginal) | SwapVariantKey(_swapOriginal);
                _swapStep = SwapIdle;
            }
            _swapTick = CurrentTick + 1;
            return ApplyShotSwap(buttons, false);
        }

        /// <summary>
        /// When ShotgunSwap1 is asked for and Fire1 was just rejected, alternates Slot2 press and
        /// release ticks until the variation returns to where it started, two presses when the
        /// variation is unknown, or three presses at most. It records this tick's shotgun readiness
        /// and Fire1 for the next tick's check.
        /// </summary>
        private TasButtons ApplyShotSwap(TasButtons buttons, bool wanted)
        {
            object shotgun;
            bool ready;
            bool known = _bridge.TryGetShotgunReady(out shotgun, out ready);
            // The shotgun is compared by reference, so a different weapon instance never counts as
            // a rejection.
            bool rejected = known && _shotPrevTick == CurrentTick - 1 && _shotPrevFire1 && _shotPrevReady && !ready && shotgun == _shotPrevShotgun;
            if (_shotSwapStep != ShotSwapIdle && _shotSwapTick != CurrentTick)
            {
                _shotSwapStep = ShotSwapIdle;
            }
            if (_shotSwapStep == ShotSwapIdle && wanted && rejected)
            {
                _shotSwapStep = ShotSwapPress;
                _shotSwapTick = CurrentTick;
                _shotSwapOriginal = _bridge.GunVariation;
                _shotSwapPresses = 0;
            }
            if (_shotSwapStep == ShotSwapPress)
            {
                buttons |= TasButtons.Slot2;
                _shotSwapPresses++;
                _shotSwapStep = ShotSwapRelease;
            }
            else if (_shotSwapStep == ShotSwapRelease)
            {
                buttons &= ~TasButtons.Slot2;
                _shotSwapStep = ShotSwapCycleDone() ? ShotSwapIdle : ShotSwapPress;
            }
            _shotSwapTick = CurrentTick + 1;
            _shotPrevShotgun = known ? shotgun : null;
            _shotPrevReady = known && ready;
            _shotPrevFire1 = (buttons & TasButtons.Fire1) != 0;
            _shotPrevTick = CurrentTick;
            return buttons;
        }

        /// <summary>
        /// Done after three presses, after two when either variation is unknown, or when the
        /// variation is back to its starting value.
        /// </summary>
        private bool ShotSwapCycleDone()
        {
            if (_shotSwapPresses >= ShotSwapMaxPresses)
            {
                return true;
            }
            int variation = _bridge.GunVariation;
            if (_shotSwapOriginal < 0 || variation < 0)
            {
                return _shotSwapPresses >= 2;
            }
            return variation == _shotSwapOriginal;
        }

        /// <summary>
        /// Variation 0 or below maps to Variant1, 1 to Variant2, 2 and above to Variant3.
        /// </summary>
        private static TasButtons SwapVariantKey(int index)
        {
            if (index <= 0)
            {
                return TasButtons.Variant1;
            }
            return index == 1 ? TasButtons.Variant2 : TasButtons.Variant3;
        }

        private static TasButtons SwapOtherVariantKey(int index)
        {
            return index > 0 ? TasButtons.Variant1 : TasButtons.Variant2;
        }

        /// <summary>
        /// Buttons the script itself holds at a tick, from its owning framebulk; none before tick
        /// 0, off the end, or before the first framebulk.
        /// </summary>
        private TasButtons ScriptButtonsAt(int tick)
        {
            if (tick < 0 || _script == null)
            {
                return TasButtons.None;
            }
            TickLocation location = _script.Locate(tick);
            if (!location.Valid)
            {
                return TasButtons.None;
            }
            TasFrameLine bulk = OwningFramebulk(location.LineIndex);
            return bulk != null ? bulk.Buttons : TasButtons.None;
        }

        /// <summary>
        /// Walks back from the line to the nearest framebulk at or before it; null when no
        /// framebulk precedes it.
        /// </summary>
        private TasFrameLine OwningFramebulk(int lineIndex)
        {
            for (int i = lineIndex; i >= 0; i--)
            {
                if (_script.Lines[i].IsFramebulk)
                {
                    return _script.Lines[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Clears the repeat set every tick, then adds presses from the bridge's movement state:
        /// jump when grounded, slide when grounded unless this tick jumps without slide already
        /// held, slide in the air when a slam is ready, and dash when neither dashing nor sliding
        /// with stamina at least 100. Jump and dash are also flagged for repeat. Without movement
        /// state the buttons pass through.
        /// </summary>
        private TasButtons ApplyMovementAutofuncs(TasButtons buttons, TasAutofuncs autofuncs)
        {
            _autofuncRepeat = TasButtons.None;
            if ((autofuncs & MovementAutofuncs) == 0)
            {
                return buttons;
            }
            bool grounded, sliding, dashing, otherState;
            if (!_bridge.TryGetMovementState(out grounded, out sliding, out dashing, out otherState))
            {
                return buttons;
            }
            bool slideHeld = (_input.HeldButtons & TasButtons.Slide) != 0;
            float stamina;
            _bridge.TryGetAutofuncState(out _, out stamina);
            if ((autofuncs & TasAutofuncs.AutoJump) != 0 && grounded)
            {
                buttons |= TasButtons.Jump;
                _autofuncRepeat |= TasButtons.Jump;
            }
            bool slide = false;
            if ((autofuncs & TasAutofuncs.AutoSlide) != 0 && grounded)
            {
                // A held slide that is not sliding is not pressed, so it is released and can be
                // pressed fresh on a later tick; an active slide keeps it held.
                bool jumpBlocksSlide = (buttons & TasButtons.Jump) != 0 && !slideHeld;
                if (!jumpBlocksSlide && (sliding || !slideHeld))
                {
                    slide = true;
                }
            }
            bool slamReady;
            if ((autofuncs & TasAutofuncs.GroundSlam) != 0 && !grounded && _bridge.TryGetSlamReady(out slamReady) && slamReady)
            {
                slide = true;
            }
            if (slide)
            {
                buttons |= TasButtons.Slide;
            }
            if ((autofuncs & TasAutofuncs.AutoDash) != 0 && !dashing && !sliding && stamina >= 100f)
            {
                buttons |= TasButtons.Dash;
                _autofuncRepeat |= TasButtons.Dash;
            }
            return buttons;
        }

        /// <summary>
        /// Coin aim turns toward the nearest coin only on ticks that press Fire1; whip assist aims
        /// at a hook point within range and presses Whiplash when the hook is ready, unless coin
        /// aim already took this tick. Both move the virtual angles, so the next tick builds on
        /// them.
        /// </summary>
        private TasButtons ApplyAimAutofuncs(TasButtons buttons, TasAutofuncs autofuncs)
        {
            if ((autofuncs & (TasAutofuncs.CoinAim | TasAutofuncs.WhipAssist)) == 0)
            {
                return buttons;
            }
            Vector3 origin;
            Transform camera;
            if (_bridge.TryGetCameraTransform(out camera))
            {
                origin = camera.position;
            }
            else if (_bridge.PlayerTransform != null)
            {
                origin = _bridge.PlayerTransform.position;
            }
            else
            {
                return buttons;
            }
            bool aimedAtCoin = false;
            if ((autofuncs & TasAutofuncs.CoinAim) != 0 && (buttons & TasButtons.Fire1) != 0)
            {
                Vector3 coin;
                float coinPitch = VirtualPitch;
                float coinYaw = VirtualYaw;
                if (_bridge.TryFindNearestCoin(origin, out coin) && AimFromDirection(coin - origin, ref coinPitch, ref coinYaw))
                {
                    VirtualPitch = Mathf.Clamp(coinPitch, -89.9f, 89.9f);
                    VirtualYaw = coinYaw;
                    aimedAtCoin = true;
                }
            }
            if ((autofuncs & TasAutofuncs.WhipAssist) != 0 && !aimedAtCoin)
            {
                bool hookReady;
                Vector3 hookPoint;
                float hookPitch = VirtualPitch;
                float hookYaw = VirtualYaw;
                if (_bridge.TryGetHookReady(out hookReady) && hookReady && _bridge.TryFindHookPoint(origin, WhipAssistRange, out hookPoint) && AimFromDirection(hookPoint - origin, ref hookPitch, ref hookYaw))
                {
                    VirtualPitch = Mathf.Clamp(hookPitch, -89.9f, 89.9f);
                    VirtualYaw = hookYaw;
                    buttons |= TasButtons.Whiplash;
                }
            }
            return buttons;
        }

        /// <summary>
        /// Spreads one shot over ticks: a deadcoin framebulk's first tick snaps the aim to the
        /// nearest coin without firing; the next tick holds that aim and presses Fire1 with repeat;
        /// the tick after returns to idle without starting a new shot. Only the applied angles
        /// change. A tick before the step's tick, after a rewind or restore, resets the sequence.
        /// </summary>
        private TasButtons ApplyDeadcoin(TasButtons buttons, TasAutofuncs autofuncs, bool firstTickOfBulk, ref float pitch, ref float yaw)
        {
            if (_deadcoinStep != 0 && CurrentTick < _deadcoinStepTick)
            {
                _deadcoinStep = 0;
                _deadcoinWarned = false;
            }
            bool newTick = CurrentTick != _deadcoinStepTick;
            if (_deadcoinStep == 1)
            {
                pitch = _deadcoinAimPitch;
                yaw = _deadcoinAimYaw;
                if (newTick)
                {
                    buttons |= TasButtons.Fire1;
                    _autofuncRepeat |= TasButtons.Fire1;
                    _deadcoinStep = 2;
                    _deadcoinStepTick = CurrentTick;
                }
                return buttons;
            }
            if (_deadcoinStep == 2)
            {
                if (newTick)
                {
                    _deadcoinStep = 0;
                    _deadcoinStepTick = CurrentTick;
                }
                return buttons;
            }
            if ((autofuncs & TasAutofuncs.Deadcoin) == 0 || !firstTickOfBulk)
            {
                return buttons;
            }
            Vector3 origin;
            Transform camera;
            if (_bridge.TryGetCameraTransform(out camera))
            {
                origin = camera.position;
            }
            else if (_bridge.PlayerTransform != null)
            {
                origin = _bridge.PlayerTransform.position;
            }
            else
            {
                return buttons;
            }
            Vector3 coin;
            if (!_bridge.TryFindNearestCoin(origin, out coin))
            {
                if (!_deadcoinWarned)
                {
                    _deadcoinWarned = true;
                    _plugin.Toast("deadcoin: no unshot coin in the air to shoot.", true);
                }
                return buttons;
            }
            if (!AimFromDirection(coin - origin, ref pitch, ref yaw))
            {
                return buttons;
            }
            _deadcoinAimPitch = Mathf.Clamp(pitch, -89.9f, 89.9f);
            _deadcoinAimYaw = yaw;
            _deadcoinStep = 1;
            _deadcoinStepTick = CurrentTick;
            pitch = _deadcoinAimPitch;
            yaw = _deadcoinAimYaw;
            return buttons;
        }

        /// <summary>
        /// Whether the owning framebulk of a tick holds the given swap button; false before tick 0
        /// or off the script.
        /// </summary>
        private bool ScriptShotgunSwapAt(int tick, TasButtons token)
        {
            if (tick < 0 || _script == null)
            {
                return false;
            }
            TickLocation location = _script.Locate(tick);
            if (!location.Valid)
            {
                return false;
            }
            for (int i = location.LineIndex; i >= 0; i--)
            {
                if (_script.Lines[i].IsFramebulk)
                {
                    return (_script.Lines[i].Buttons & token) != 0;
                }
            }
            return false;
        }

        private bool ShotgunOut()
        {
            string weaponName;
            int slot, variation;
            // Any weapon name containing "Shotgun", in any case, counts; a failed weapon read
            // counts as no shotgun.
            return _bridge.TryGetWeapon(out weaponName, out slot, out variation) && weaponName.IndexOf("Shotgun", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Ends at the script's end paused and finished in free-look, so TogglePause replays from
        /// the start and Step can keep recording. A run BakeManager reports as not submittable also
        /// gets a logged and toasted warning.
        /// </summary>
        private void FinishPlayback()
        {
            EndNoRefresh(false);
            _trace.Close();
            Finished = true;
            Mode = EngineMode.Paused;
            _time.Paused = true;
            _time.Hold = false;
            _resumeAfterFirstTick = false;
            _time.ClearPendingSteps();
            _input.BeginFreeLook(VirtualPitch, VirtualYaw);
            _plugin.Toast("Playback finished at tick " + CurrentTick.ToString() + " (" + CurrentTime.ToString("0.###") + "s).", false);
            if (!BakeManager.RunIsSubmittable)
            {
                string message = "Run finished but is NOT SUBMITTABLE (" + BakeManager.NotSubmittableReason + "). WARNING: BAKED PLAYBACK IS NOT LEGITIMATE. It replays stored state instead of pure inputs. Runs using it are not valid TAS runs.";
                _plugin.LogWarning(message);
                _plugin.Toast(message, true);
            }
        }

        /// <summary>
        /// Appends one 1-tick line per advanced frame with the buttons read at BeginFrame and the
        /// camera angles after the update, falling back to the virtual angles; yaw is wrapped into
        /// 0..360, pitch stored as read. The timeline is invalidated because the line goes straight
        /// into Lines, then the position moves to the new end.
        /// </summary>
        private void RecordFrame()
        {
            if (_script == null)
            {
                return;
            }
            float pitch, yaw;
            if (!_bridge.TryGetCameraAngles(out pitch, out yaw))
            {
                pitch = VirtualPitch;
                yaw = VirtualYaw;
            }
            _script.Lines.Add(new TasFrameLine
            {
                Count = 1,
                Buttons = _recordButtons,
                Pitch = AngleToken.Absolute(pitch),
                Yaw = AngleToken.Absolute(NormalizeYaw(yaw)),
                SourceLine = 0
            });
            _script.InvalidateTimeline();
            CurrentTick = _script.TotalTicks;
            CurrentTime = _script.TotalTime;
        }

        /// <summary>
        /// Wraps into 0..360: -30 becomes 330, 725 becomes 5, and 360 becomes 0.
        /// </summary>
        private static float NormalizeYaw(float yaw)
        {
            while (yaw < 0f)
            {
                yaw += 360f;
            }
            while (yaw >= 360f)
            {
                yaw -= 360f;
            }
            return yaw;
        }

        /// <summary>
        /// Counts the load for scene-hold detection and resets pacing, then: retries a pending
        /// difficulty; outside playback drops held input and rereads angles later; during a startup
        /// marks the scene as arrived; while recording only reports it; during playback optionally
        /// pauses into free-look.
        /// </summary>
        public void OnSceneLoaded(string sceneName)
        {
            _scenesLoaded++;
            _states.OnSceneChanged();
            _time.ResetPacingAfterLoad();
            if (_difficultyRetryPending)
            {
                ApplyDifficulty(true);
            }
            if (Mode != EngineMode.Playing)
            {
                _anglesInitialized = false;
                _input.ReleaseAll();
            }
            if (_startupPending)
            {
                _startupSceneLoaded = true;
                _startupWaitFrames = 0;
                _plugin.LogInfo("Startup scene loaded: " + sceneName);
                return;
            }
            if (Mode == EngineMode.Recording)
            {
                _plugin.Toast("Scene changed to '" + sceneName + "' while recording; recording continues.", false);
                return;
            }
            if (Mode == EngineMode.Playing && _plugin.PauseOnSceneChange.Value)
            {
                Mode = EngineMode.Paused;
                _time.Paused = true;
                InitAnglesFromGame();
                _input.BeginFreeLook(VirtualPitch, VirtualYaw);
                _plugin.Toast("Scene changed to '" + sceneName + "'; playback paused in free-look.", false);
                return;
            }
            _plugin.LogInfo("Scene loaded: " + sceneName);
        }

        /// <summary>
        /// After a state load the camera has jumped, so the virtual angles come from the restored
        /// camera; if it cannot be read, _anglesInitialized stays false and ExecuteTick retries
        /// before its next tick.
        /// </summary>
        public void NotifyStateLoaded()
        {
            ResetLookAtState();
            _anglesInitialized = false;
            _input.ReleaseAll();
            float pitch, yaw;
            if (_bridge.TryGetCameraAngles(out pitch, out yaw))
            {
                VirtualPitch = Mathf.Clamp(pitch, -89.9f, 89.9f);
                VirtualYaw = yaw;
                _anglesInitialized = true;
            }
        }

        /// <summary>
        /// Falls back to pitch and yaw 0 when the camera cannot be read, and marks the angles
        /// initialized either way.
        /// </summary>
        private void InitAnglesFromGame()
        {
            float pitch, yaw;
            if (_bridge.TryGetCameraAngles(out pitch, out yaw))
            {
                VirtualPitch = Mathf.Clamp(pitch, -89.9f, 89.9f);
                VirtualYaw = yaw;
            }
            else
            {
                VirtualPitch = 0f;
                VirtualYaw = 0f;
            }
            _anglesInitialized = true;
        }

        private void ResetTimer()
        {
            _timerRunning = false;
            _timerStart = 0d;
            _timerElapsed = 0d;
        }

        /// <summary>
        /// Splits the header's load command on ';', trims each part and drops empty ones, e.g.
        /// "seed 5; ; echo hi" runs "seed 5" and "echo hi". They go through the normal command
        /// switch reported at tick 0, and once: commands run too.
        /// </summary>
        private void ExecuteLoadCommand()
        {
            if (_script == null || string.IsNullOrEmpty(_script.Properties.LoadCommand))
            {
                return;
            }
            string[] parts = _script.Properties.LoadCommand.Split(';');
            List<string> commands = new List<string>(parts.Length);
            foreach (string part in parts)
            {
                string command = part.Trim();
                if (command.Length > 0)
                {
                    commands.Add(command);
                }
            }
            ExecuteCommands(commands, new TickLocation { AbsoluteTick = 0 }, false);
        }

        /// <summary>
        /// A save line stores a savestate in the slot derived from its name; a seed line reseeds
        /// the RNG at this tick.
        /// </summary>
        private void ExecuteSpecialFrame(TasFrameLine line)
        {
            switch (line.Kind)
            {
                case TasFrameKind.Save:
                    int slot = NamedStateSlot(line.SaveName);
                    _states.Save(slot);
                    _plugin.LogInfo("save " + line.SaveName + " -> savestate slot " + slot.ToString());
                    _plugin.Toast("save " + line.SaveName + " (slot " + slot.ToString() + ").", false);
                    break;
                case TasFrameKind.Seed:
                    _rng.Seed(line.SeedValue);
                    _plugin.LogInfo("seed " + line.SeedValue.ToString() + " at tick " + CurrentTick.ToString());
                    break;
            }
        }

        /// <summary>
        /// Zero-tick marker lines have no tick of their own, so the run of them right before this
        /// line is executed on this line's first tick.
        /// </summary>
        private void ExecuteZeroTickMarkers(TickLocation location)
        {
            for (int i = _script.ZeroTickRunStart(location.LineIndex); i < location.LineIndex; i++)
            {
                TasFrameLine marker = _script.Lines[i];
                if (marker.Kind == TasFrameKind.RecordVideoStart)
                {
                    if (!_plugin.Video.HandleCommand("bxt_rec", ("start " + marker.RecordFile).Trim()))
                    {
                        WarnCommand(location, _plugin.Video.LastError);
                    }
                }
                else if (marker.Kind == TasFrameKind.RecordVideoStop)
                {
                    _plugin.Video.Stop("record_video_stop");
                }
            }
        }

        /// <summary>
        /// Numeric names are clamped to 0..9, e.g. "12" becomes 9 and "-3" becomes 0. Other names
        /// hash to a slot 0..9, so different names can share one: "a" hashes 17×31+97 = 624 and
        /// lands in slot 4; an empty or null name lands in 7.
        /// </summary>
        private static int NamedStateSlot(string name)
        {
            int slot;
            if (int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out slot))
            {
                return Mathf.Clamp(slot, 0, 9);
            }
            string text = name ?? string.Empty;
            int hash = 17;
            for (int i = 0; i < text.Length; i++)
            {
                hash = hash * 31 + text[i];
            }
            return (hash & int.MaxValue) % 10;
        }

        /// <summary>
        /// Each command is split at its first space into a lower-cased name and a trimmed argument;
        /// lines flagged once are skipped when skipOnceCommands is set. Failures toast through
        /// WarnCommand and the loop moves on to the next command.
        /// </summary>
        private void ExecuteCommands(List<string> commands, TickLocation location, bool skipOnceCommands)
        {
            if (commands == null)
            {
                return;
            }
            for (int i = 0; i < commands.Count; i++)
            {
                string raw = commands[i];
                if (string.IsNullOrEmpty(raw))
                {
                    continue;
                }
                string text;
                bool once = TasScript.SplitOncePrefix(raw, out text);
                if ((skipOnceCommands && once) || text.Length == 0)
                {
                    continue;
                }
                int space = text.IndexOf(' ');
                string name = (space < 0 ? text : text.Substring(0, space)).ToLowerInvariant();
                string arg = space < 0 ? string.Empty : text.Substring(space + 1).Trim();
                switch (name)
                {
                    // Optimizer markers are read by the optimizer and ignored during playback.
                    case "bxt_tas_optim_init":
                    case "optim_start":
                    case "optim_end":
                        break;
                    case "load_state":
                    case "loadstate":
                    case "ls":
                    {
                        int slot;
                        if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out slot))
                        {
                            WarnCommand(location, "load_state needs a slot number");
                            break;
                        }
                        // A failed load leaves the game as it was and only warns; a successful one
                        // resets the virtual angles from the restored camera.
                        SaveResult result = _states.Load(slot);
                        if (!result.Success)
                        {
                            WarnCommand(location, result.Message);
                            break;
                        }
                        NotifyStateLoaded();
                        break;
                    }
                    case "save_state":
                    case "savestate":
                    case "ss":
                    {
                        int slot;
                        if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out slot))
                        {
                            WarnCommand(location, "save_state needs a slot number");
                            break;
                        }
                        _states.Save(slot);
                        break;
                    }
                    case "bxt_rec":
                    case "start_recording":
                        if (!_plugin.Video.HandleCommand(name, arg))
                        {
                            WarnCommand(location, _plugin.Video.LastError);
                        }
                        break;
                    // Translated into bxt_rec start with the file name; without an argument it
                    // sends just "start".
                    case "record_start":
                        if (!_plugin.Video.HandleCommand("bxt_rec", ("start " + arg).Trim()))
                        {
                            WarnCommand(location, _plugin.Video.LastError);
                        }
                        break;
                    case "record_stop":
                        _plugin.Video.Stop("record_stop");
                        break;
                    case "stop_recording":
                        _plugin.Video.Stop("script command");
                        break;
                    case "echo":
                    case "log":
                    case "print":
                        _plugin.Toast("[" + CurrentTick.ToString() + "] " + arg, false);
                        break;
                    case "slot":
                    case "weapon":
                    {
                        int slot;
                        // Slots outside 1..6 or non-numeric arguments are rejected before reaching
                        // the bridge.
                        if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out slot) || slot < 1 || slot > 6)
                        {
                            WarnCommand(location, "weapon needs a slot 1-6");
                            break;
                        }
                        if (!_bridge.SwitchWeaponSlot(slot))
                        {
                            WarnCommand(location, "GunControl is not available");
                        }
                        break;
                    }
                    case "variation":
                    {
                        int variation;
                        if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out variation))
                        {
                            WarnCommand(location, "variation needs a number");
                            break;
                        }
                        _bridge.SetGunVariation(variation);
                        break;
                    }
                    case "seed":
                    {
                        int seed;
                        if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out seed))
                        {
                            WarnCommand(location, "seed needs an integer");
                            break;
                        }
                        _rng.Seed(seed);
                        break;
                    }
                    case "sv_cheats":
                        _plugin.LogInfo("load_command sv_cheats " + arg + " (handled by the game/server config).");
                        break;
                    // Only the clock's pause flag changes; Mode stays Playing, so the script can
                    // unpause itself later.
                    case "pause":
                        _time.Paused = true;
                        break;
                    case "unpause":
                        _time.Paused = false;
                        break;
                    case "clearcoinpaths":
                        if (_plugin.CoinPaths != null)
                        {
                            _plugin.CoinPaths.Clear();
                        }
                        break;
                    // Waits without applying loadout or capturing a start state, and ticking
                    // resumes after the first tick once control arrives.
                    case "wait_control":
                        _waitForControl = true;
                        _captureStartAfterWait = false;
                        _sceneSettleFrames = _plugin.SceneSettleFrames.Value;
                        _resumeAfterFirstTick = true;
                        break;
                    case "load_level":
                        if (string.IsNullOrEmpty(arg))
                        {
                            WarnCommand(location, "load_level needs a level id, e.g. once:load_level 1-4");
                            break;
                        }
                        if (!_bridge.LoadLevel(arg))
                        {
                            WarnCommand(location, _bridge.LastError ?? "level load failed");
                            break;
                        }
                        // The baselines are taken right after the request, and the hold allows
                        // SceneSettleFrames plus 2 frames to settle after arrival.
                        _holdScene = true;
                        _holdSceneArrived = false;
                        _holdWaited = 0;
                        _holdSceneBaseHandle = SceneManager.GetActiveScene().handle;
                        _holdSceneBaseCount = _scenesLoaded;
                        _holdSettle = _plugin.SceneSettleFrames.Value + 2;
                        _resumeAfterFirstTick = true;
                        _plugin.Toast("load_level " + arg + ": script clock held until the level is in.", false);
                        break;
                    // Waits for a scene started some other way, such as a click on a menu button.
                    // After a click the baseline is the load count at the click, so a load that
                    // already finished between the click and the wait still counts.
                    case "wait_scene":
                        _holdScene = true;
                        _holdSceneArrived = false;
                        _holdWaited = 0;
                        _holdSceneBaseHandle = SceneManager.GetActiveScene().handle;
                        _holdSceneBaseCount = _clickSceneBase >= 0 ? _clickSceneBase : _scenesLoaded;
                        _holdSettle = _plugin.SceneSettleFrames.Value + 2;
                        _resumeAfterFirstTick = true;
                        break;
                    case "timer_start":
                    case "bxt_timer_start":
                        // Measures unscaled real time, not script time; a new start discards the
                        // banked total.
                        _timerElapsed = 0d;
                        _timerStart = Time.unscaledTime;
                        _timerRunning = true;
                        break;
                    case "timer_stop":
                    case "bxt_timer_stop":
                        if (_timerRunning)
                        {
                            // Banks the span since the start; stopping a stopped timer does
                            // nothing.
                            _timerElapsed += Time.unscaledTime - _timerStart;
                            _timerRunning = false;
                        }
                        break;
                    case "timer_reset":
                    case "bxt_timer_reset":
                        ResetTimer();
                        break;
                    case "mouse":
                    case "mouse_pos":
                    {
                        float x, y;
                        if (!TryParsePair(arg, out x, out y))
                        {
                            WarnCommand(location, "mouse needs 'mouse <x> <y>' in pixels from the top-left");
                            break;
                        }
                        // Script coordinates count from the top-left; the pointer counts from the
                        // bottom-left, so y 100 on a 1080-pixel screen becomes 980.
                        MovePointer(x, Screen.height - y);
                        break;
                    }
                    case "mousef":
                    case "mouse_frac":
                    {
                        float x, y;
                        if (!TryParsePair(arg, out x, out y))
                        {
                            WarnCommand(location, "mousef needs 'mousef <x> <y>' as 0..1 fractions from the top-left");
                            break;
                        }
                        // E.g. 0.5 0.25 on a 1920×1080 screen becomes (960, 810).
                        MovePointer(x * Screen.width, (1f - y) * Screen.height);
                        break;
                    }
                    case "mouse_rel":
                    {
                        float dx, dy;
                        if (!TryParsePair(arg, out dx, out dy))
                        {
                            WarnCommand(location, "mouse_rel needs 'mouse_rel <dx> <dy>' in pixels (+y is down)");
                            break;
                        }
                        // Moves from the scripted pointer when active, else from the live mouse;
                        // +dy moves down, so it is subtracted.
                        Vector2 from = _input.Pointer.Active ? _input.Pointer.Position : _input.LiveMousePosition;
                        MovePointer(from.x + dx, from.y - dy);
                        break;
                    }
                    case "glide":
                    case "glidef":
                    {
                        float x, y, ticks;
                        if (!TryParseTriple(arg, out x, out y, out ticks) || ticks < 1f)
                        {
                            WarnCommand(location, name + " needs '" + name + " <x> <y> <ticks>'");
                            break;
                        }
                        // glide takes pixels from the top-left and glidef fractions; the target is
                        // flipped like mouse and mousef.
                        Vector2 target = name == "glidef"
                            ? new Vector2(x * Screen.width, (1f - y) * Screen.height)
                            : new Vector2(x, Screen.height - y);
                        if (!_input.Pointer.Active)
                        {
                            _input.Pointer.Active = true;
                            _input.Pointer.Position = _input.LiveMousePosition;
                        }
                        _input.Pointer.GlideTarget = target;
                        // The tick count is rounded, e.g. 2.6 glides over 3 ticks; values below 1
                        // were already rejected.
                        _input.Pointer.GlideTicksLeft = Mathf.Max(1, Mathf.RoundToInt(ticks));
                        break;
                    }
                    case "click":
                        // Pressed now and released by ReleasePending before the next tick's
                        // commands; the load count is kept for wait_scene.
                        _releaseButtons |= SetPointerButton(arg, true);
                        _clickSceneBase = _scenesLoaded;
                        break;
                    case "mouse_down":
                        SetPointerButton(arg, true);
                        break;
                    case "mouse_up":
                        SetPointerButton(arg, false);
                        break;
                    case "scroll":
                    {
                        float notches;
                        if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out notches))
                        {
                            WarnCommand(location, "scroll needs a number of wheel notches (positive = up)");
                            break;
                        }
                        // A scroll lasts one tick; ReleasePending zeroes it before the next.
                        _input.Pointer.Active = true;
                        _input.Pointer.Scroll = notches;
                        break;
                    }
                    default:
                        WarnCommand(location, "unknown command '" + name + "'");
                        break;
                }
            }
        }

        /// <summary>
        /// Splits on spaces, commas or tabs; extra values are ignored, and both outputs are 0 when
        /// parsing fails.
        /// </summary>
        private static bool TryParsePair(string text, out float a, out float b)
        {
            a = b = 0f;
            string[] parts = (text ?? string.Empty).Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 2
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out b);
        }

        private static bool TryParseTriple(string text, out float a, out float b, out float c)
        {
            a = b = c = 0f;
            string[] parts = (text ?? string.Empty).Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 3
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out b)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out c);
        }

        /// <summary>
        /// Clamps to the screen, e.g. x 2500 on a 1920-wide screen becomes 1919, and cancels any
        /// glide in progress.
        /// </summary>
        private void MovePointer(float x, float y)
        {
            TasMouse pointer = _input.Pointer;
            pointer.Active = true;
            pointer.GlideTicksLeft = 0;
            pointer.Position = new Vector2(
                Mathf.Clamp(x, 0f, Mathf.Max(0, Screen.width - 1)),
                Mathf.Clamp(y, 0f, Mathf.Max(0, Screen.height - 1)));
        }

        /// <summary>
        /// Names are matched case-insensitively; anything not right or middle, including empty,
        /// means left. Returns the button's bit for the click release mask.
        /// </summary>
        private int SetPointerButton(string name, bool down)
        {
            string button = (name ?? string.Empty).Trim().ToLowerInvariant();
            TasMouse pointer = _input.Pointer;
            pointer.Active = true;
            switch (button)
            {
                case "right":
                case "r":
                case "rmb":
                    pointer.Right = down;
                    return ButtonRight;
                case "middle":
                case "m":
                case "mmb":
                    pointer.Middle = down;
                    return ButtonMiddle;
                default:
                    pointer.Left = down;
                    return ButtonLeft;
            }
        }

        /// <summary>
        /// Releases only the buttons a click pressed; mouse_down holds stay down. Scroll is zeroed
        /// every time.
        /// </summary>
        private void ReleasePending()
        {
            if (_releaseButtons != 0)
            {
                TasMouse pointer = _input.Pointer;
                if ((_releaseButtons & ButtonLeft) != 0)
                {
                    pointer.Left = false;
                }
                if ((_releaseButtons & ButtonRight) != 0)
                {
                    pointer.Right = false;
                }
                if ((_releaseButtons & ButtonMiddle) != 0)
                {
                    pointer.Middle = false;
                }
                _releaseButtons = 0;
            }
            _input.Pointer.Scroll = 0f;
        }

        /// <summary>
        /// Reports the tick from the location and the source line of the current line, 0 when no
        /// line has run yet; the text also becomes LastError.
        /// </summary>
        private void WarnCommand(TickLocation location, string message)
        {
            string text = "Script command error at tick " + location.AbsoluteTick.ToString() + " (line " + (_currentLine != null ? _currentLine.SourceLine : 0).ToString() + "): " + message;
            LastError = text;
            _plugin.Toast(text, true);
        }

        public double TotalTime
        {
            get { return _script == null ? 0d : _script.TotalTime; }
        }

        public int TotalTicks
        {
            get { return _script == null ? 0 : _script.TotalTicks; }
        }

        /// <summary>
        /// Returns true with a world direction to face for the framebulk at lineIndex; false leaves
        /// the tick's aim alone.
        /// </summary>
        public delegate bool OptimAimLockFunc(int lineIndex, out Vector3 direction);

        /// <summary>
        /// Engine-side position and last inputs that the optimizer saves and restores between
        /// attempts.
        /// </summary>
        internal struct OptimCursor
        {
            public int Tick;
            public double Time;
            public float Pitch;
            public float Yaw;
            public TasButtons Buttons;
            public double Frametime;
        }
    }
}
