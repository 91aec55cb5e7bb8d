using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace UltrakillTAS
{
    [BepInPlugin(Guid, PluginName, PluginVersion)]
    [BepInProcess("ULTRAKILL.exe")]
    [DefaultExecutionOrder(-30000)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.tas.ultrakill";
        public const string PluginName = "ULTRAKILL TAS Tool";
        public const string PluginVersion = "1.1.0";

        public static Plugin Instance { get; private set; }
        /// <summary>
        /// Refers to the same object as Instance, but OnDestroy clears the two under different
        /// rules.
        /// </summary>
        public static Plugin State { get; private set; }

        private static bool _quitting;
        public static bool Quitting { get { return _quitting; } }

        // Subsystems
        private GameBridge     _bridge;
        private RngController  _rng;
        private TimeController _time;
        private InputPatcher   _input;
        private SaveStateManager _states;
        private TasEngine      _engine;
        private GuiManager     _gui;
        private FrameEndHook   _frameEnd;
        private GameObject     _frameEndObject;

        // Hold-to-fast-forward tracking (edge triggered so the game still sees one press).
        private bool _fastForwardKeyHeld;
        private bool _loggedUpdate;
        private bool _loggedOnGui;
        private bool _loggedInsert;
        private bool _guiWasVisible;
        private bool _freecamCursorWasFree;
        private bool _sceneHooked;

        public ConfigEntry<string> Autoload;
        public ConfigEntry<bool> Autoplay;
        public ConfigEntry<float> DefaultHostFrametime;
        public ConfigEntry<bool> FrameLockedPlayback;
        public ConfigEntry<int> DefaultSeed;
        public ConfigEntry<int> PhysicsSubsteps;
        public ConfigEntry<string> RecordingFile;
        public ConfigEntry<string> LastScriptFile;
        public ConfigEntry<bool> CaptureStartState;
        public ConfigEntry<bool> PauseOnSceneChange;
        public ConfigEntry<bool> ForceSystemRandomSeeds;
        public ConfigEntry<bool> DeterministicPhysics;
        public ConfigEntry<bool> AlignFixedStepPhase;
        public ConfigEntry<bool> TraceDeterminism;
        public ConfigEntry<bool> SavestateCleanupSpawned;
        public ConfigEntry<bool> RespawnDynamicObjects;
        public ConfigEntry<bool> BlockGameInputWhileGuiOpen;
        public ConfigEntry<bool> InjectDeviceState;
        public ConfigEntry<bool> EnforceCameraAngles;
        public ConfigEntry<int> PerformedFrameOffset;
        public ConfigEntry<int> ActiveStateSlot;
        public ConfigEntry<string> PlayStartMode;
        public ConfigEntry<bool> RestartLevelOnPlay;
        public ConfigEntry<string> PlayStartLevel;
        public ConfigEntry<int> PlayStartStateSlot;
        public ConfigEntry<bool> GuiVisibleOnStart;
        public ConfigEntry<bool> UnlockAllWeapons;
        public ConfigEntry<bool> WaitForPlayerControl;
        public ConfigEntry<int> SceneSettleFrames;
        public ConfigEntry<float> FreeLookSensitivity;
        public ConfigEntry<float> FreecamSpeed;
        public ConfigEntry<bool> FreecamShowV1Body;
        public ConfigEntry<bool> TrajectoryEnabled;
        public ConfigEntry<int> TrajectoryVisibilityMode;
        public ConfigEntry<bool> TrajectoryGradient;
        public ConfigEntry<string> TrajectoryColor;
        public ConfigEntry<float> TrajectoryThickness;
        public ConfigEntry<float> TrajectoryOpacity;
        public ConfigEntry<int> TrajectoryMarkerEvery;
        public ConfigEntry<int> TrajectoryMaxNodes;
        public ConfigEntry<bool> TrajectoryHoverHitbox;
        public ConfigEntry<bool> CoinPathEnabled;
        public ConfigEntry<float> CoinPathOpacity;
        public ConfigEntry<float> CoinPathThickness;
        public ConfigEntry<float> ThirdPersonDistance;
        public ConfigEntry<float> ThirdPersonHeight;
        public ConfigEntry<string> FfmpegPath;
        public ConfigEntry<string> RecordingDirectory;
        public ConfigEntry<bool> RecordCleanRender;
        public ConfigEntry<bool> RecordAudio;
        public ConfigEntry<float> KillPlaneY;
        public ConfigEntry<bool> StepRecord;
        public ConfigEntry<int> RollingHistoryTicks;
        public ConfigEntry<bool> HistoryDuringPlayback;
        public ConfigEntry<bool> AutoSaveToDisk;
        public ConfigEntry<bool> AutoReloadOnPlay;
        public ConfigEntry<bool> UseNorefresh;
        public ConfigEntry<bool> NoRefreshFastForward;
        public ConfigEntry<bool> PauseAtNoRefreshBreak;
        public ConfigEntry<bool> ShowHud;
        public ConfigEntry<bool> HudShowSpeed;
        public ConfigEntry<bool> HudShowVelocity;
        public ConfigEntry<bool> HudShowAngles;
        public ConfigEntry<bool> HudShowVitals;
        public ConfigEntry<bool> HudShowRng;
        public ConfigEntry<bool> HudShowInputs;
        public ConfigEntry<bool> HudShowProgress;
        public ConfigEntry<bool> HudShowPosition;
        public ConfigEntry<bool> HudShowState;
        public ConfigEntry<bool> HudShowWeapon;
        public ConfigEntry<bool> HudShowInputDisplay;
        public ConfigEntry<bool> HudShowPointer;
        public ConfigEntry<bool> HudEntityInspector;
        public ConfigEntry<bool> HudShowHit;
        public ConfigEntry<bool> HudShowLevelStats;
        public ConfigEntry<bool> ShowTriggers;
        public ConfigEntry<float> ShowTriggersDistance;
        public ConfigEntry<bool> ShowTriggersSolid;
        public ConfigEntry<float> ShowTriggersOpacity;
        public ConfigEntry<bool> HideViewmodels;
        public ConfigEntry<bool> ShowHitboxes;
        public ConfigEntry<bool> ShowPlayerHitbox;
        public ConfigEntry<string> HudCorner;
        public ConfigEntry<int> HudOffsetX;
        public ConfigEntry<int> HudOffsetY;
        public ConfigEntry<float> HudScale;
        public ConfigEntry<float> HudOpacity;
        public ConfigEntry<bool> HudBackground;
        public ConfigEntry<string> HudColor;
        public ConfigEntry<bool> HudGameFont;
        public ConfigEntry<bool> SpeedoEnabled;
        public ConfigEntry<string> SpeedoMode;
        public ConfigEntry<int> SpeedoDecimals;
        public ConfigEntry<int> SpeedoSize;
        public ConfigEntry<int> SpeedoOffsetX;
        public ConfigEntry<int> SpeedoOffsetY;
        public ConfigEntry<string> SpeedoColor;
        public ConfigEntry<bool> SpeedoColorByChange;
        public ConfigEntry<bool> SpeedoShadow;
        public ConfigEntry<bool> SpeedoUnit;
        public ConfigEntry<bool> SpeedoShowVertical;
        public ConfigEntry<bool> SpeedoShowPeak;
        public ConfigEntry<float> SpeedoOpacity;
        public ConfigEntry<bool> PausedLabelEnabled;
        public ConfigEntry<int> PausedLabelSize;
        public ConfigEntry<int> PausedLabelOffsetY;
        public ConfigEntry<KeyboardShortcut> KeyToggleGui;
        public ConfigEntry<KeyboardShortcut> KeyPlayPause;
        public ConfigEntry<KeyboardShortcut> KeyStep;
        public ConfigEntry<KeyboardShortcut> KeyFastForward;
        public ConfigEntry<KeyboardShortcut> KeySaveState;
        public ConfigEntry<KeyboardShortcut> KeyLoadState;
        public ConfigEntry<KeyboardShortcut> KeyRecord;
        public ConfigEntry<KeyboardShortcut> KeyStop;
        public ConfigEntry<KeyboardShortcut> KeyRewind;
        public ConfigEntry<KeyboardShortcut> KeyToggleHud;
        public ConfigEntry<KeyboardShortcut> KeyToggleFreecam;
        public ConfigEntry<KeyboardShortcut> KeyCameraMode;
        public ConfigEntry<KeyboardShortcut> KeyCameraReset;
        public ConfigEntry<KeyboardShortcut> KeyFreecamCursor;
        public ConfigEntry<KeyboardShortcut> KeyFreecamFaster;
        public ConfigEntry<KeyboardShortcut> KeyFreecamSlower;
        public ConfigEntry<KeyboardShortcut> KeyUndo;
        public ConfigEntry<KeyboardShortcut> KeyReloadPlay;
        public ConfigEntry<KeyCode> MenuUpKey;
        public ConfigEntry<KeyCode> MenuDownKey;
        public ConfigEntry<KeyCode> MenuLeftKey;
        public ConfigEntry<KeyCode> MenuRightKey;
        public ConfigEntry<KeyCode> MenuConfirmKey;
        public ConfigEntry<KeyCode> MenuCancelKey;

        private double _guiMilliseconds;
        /// <summary>
        /// Starts at -1 so the first call to Tick is never taken as a repeat of an earlier frame.
        /// </summary>
        private int _tickFrame = -1;

        public TimeController Clock { get { return _time; } }
        public InputPatcher Injector { get { return _input; } }
        public string ScriptDirectory { get; private set; }
        public ConfigFile ConfigFile { get { return Config; } }

        public GuiManager Gui { get { return _gui; } }
        public TrajectoryManager Trajectory { get; private set; }
        public CoinPathManager CoinPaths { get; private set; }
        public VideoRecorder Video { get; private set; }
        public TasCameraController Cameras { get; private set; }
        // The clean-render option only applies while a recording is running.
        public bool CleanRecordingActive
        {
            // Every part is null-checked, so reading this before the recorder or config exists
            // returns false.
            get { return Video != null && Video.IsRecording && RecordCleanRender != null && RecordCleanRender.Value; }
        }
        public BranchProject Project { get; set; }

        public TasEngine Engine { get { return _engine; } }
        public GameBridge Bridge { get { return _bridge; } }
        public RngController Rng { get { return _rng; } }

        public bool FreecamActive { get { return _input != null && _input.FreecamActive; } }

        public bool TryGetFreecamPose(out Vector3 position, out Quaternion rotation)
        {
            // Both out values are assigned on every path. With no injector the pose is the origin
            // with no rotation, and the result is false.
            if (_input != null) return _input.TryGetFreecamPose(out position, out rotation);
            position = Vector3.zero;
            rotation = Quaternion.identity;
            return false;
        }

        // The cursor-free view (freecam, or a third-person camera re-aimed at the crosshair).
        // Dispose it after the draw call; nothing outside the scope sees the detached camera.
        public TasCameraController.ViewScope ViewPose()
        {
            // Returns a default scope when the camera controller does not exist yet.
            return Cameras != null ? Cameras.ApplyView() : default(TasCameraController.ViewScope);
        }

        // Bindable hotkey target (F2 default).
        public void ToggleFreecam()
        {
            SetFreecam(!FreecamActive);
        }

        public void SetFreecam(bool enabled)
        {
            if (_input == null) return;
            // Turning freecam off when it is already off does nothing and shows no toast.
            if (!enabled)
            {
                if (_input.FreecamActive) { _input.EndFreecam(); Toast("Freecam off.", false); }
                return;
            }
            if (_input.FreecamActive) return;
            // When no game camera is loaded, freecam stays off and an error toast is shown.
            if (!_input.BeginFreecam())
            {
                Toast("Freecam: no game camera is loaded.", true);
                return;
            }
            Toast("Freecam on: WASD, Space up, Q down; Shift fast, Ctrl slow.", false);
        }

        private void Awake()
        {
            // Instance and State are set before anything else, so subsystems constructed below can
            // already reach the plugin through them.
            Instance = this;
            State = this;

            // Configuration is bound first because every following step reads config values.
            ReadConfiguration();
            ScriptDirectory = Path.Combine(Paths.ConfigPath, "ULTRAKILL-TAS");

            // If the directory cannot be created, only an error is logged and loading continues.
            // File operations under ScriptDirectory may then fail later.
            try
            {
                Directory.CreateDirectory(ScriptDirectory);
            }
            catch (Exception e)
            {
                Logger.LogError("Could not create script directory: " + e.Message);
            }

            _bridge = new GameBridge(this);
            WeaponUnlock.UnlockAll = UnlockAllWeapons.Value;
            FistHudDump.InstallTrace();
            _rng     = new RngController(this, _bridge);
            _rng.Initialize(ForceSystemRandomSeeds.Value);

            _time = new TimeController(this, _bridge);
            // The originals are saved before SetHostFrametime changes anything.
            _time.SaveOriginals();
            _time.PhysicsSubsteps = Mathf.Clamp(PhysicsSubsteps.Value, 1, 8);
            _time.SetHostFrametime(DefaultHostFrametime.Value);
            TimeControllerHitstopPatch.Install(this, _time);

            _input = new InputPatcher(this, _bridge);
            _input.Initialize();

            _states = new SaveStateManager(this, _bridge, _rng);
            // The savestate manager receives a delegate to the clock's hitstop reset, so _time
            // must already exist here.
            _states.ResetHitstop = _time.ResetHitstop;

            // The engine and GUI take the already-built subsystems, so they are constructed after
            // them.
            _engine = new TasEngine(this, _bridge, _time, _input, _states, _rng);
            _gui    = new GuiManager(this, _engine, _time, _states, _bridge, _input, _rng);

            Trajectory = new TrajectoryManager(this);
            CoinPaths = new CoinPathManager(this);
            Video = new VideoRecorder(this);
            Cameras = new TasCameraController(this);
            CreateFrameEndObject();
            HookSceneEvents();

            LogInfo(PluginName + " " + PluginVersion + " loaded.");
            LogInfo("Scripts: " + ScriptDirectory);
            LogInfo("Unity " + Application.unityVersion + ", game path " + Paths.GameRootPath);
            Toast(PluginName + " " + PluginVersion + " loaded. Insert opens the TAS window.", false);

            // The startup script needs _engine, which is why it runs after all subsystems are
            // built.
            ApplyStartupScript();
            TasRuntime.Install(this);
        }

        private void CreateFrameEndObject()
        {
            // DontDestroyOnLoad keeps the frame-end hook across scene loads. It is created after
            // every subsystem because OnEndFrame uses them.
            _frameEndObject = new GameObject("ULTRAKILL_TAS_FrameEnd");
            DontDestroyOnLoad(_frameEndObject);
            _frameEnd = _frameEndObject.AddComponent<FrameEndHook>();
            _frameEnd.OnEndFrame = OnEndFrame;
        }

        public void HookSceneEvents()
        {
            // Prevents a second subscription. OnDestroy clears the flag after unsubscribing, so a
            // later call hooks again.
            if (_sceneHooked) return;
            SceneManager.sceneLoaded += OnSceneLoaded;
            _sceneHooked = true;
        }

        public void EnsureFrameEnd()
        {
            // Unity's == reports a destroyed object as null, so this also recreates the hook after
            // the object has been destroyed.
            if (_frameEndObject == null)
            {
                CreateFrameEndObject();
                LogWarning("Frame-end hook was missing; recreated it.");
            }
        }

        private void ReadConfiguration()
        {
            const string gen = "1. General";
            const string timing = "2. Timing";
            const string keys = "3. Keybinds";
            const string menus = "4. Menu keys";
            const string ui = "5. Overlays";
            const string adv = "6. Advanced";
            // Each section and key string identifies a stored entry in the config file. Renaming
            // one creates a new entry at its default, and the old saved value is no longer read.
            Autoload            = Config.Bind(gen, "Autoload script", "", "Path to a .uktas or .hltas file loaded at boot. Relative paths resolve to the script directory. Empty = disabled.");
            Autoplay            = Config.Bind(gen, "Autoplay on boot", false, "Start playing the autoload script as soon as BepInEx creates the plugin (splash screen / main menu).");
            GuiVisibleOnStart   = Config.Bind(gen, "Show GUI on start", false, "Show the TAS window immediately. Insert toggles it at any time.");
            UnlockAllWeapons    = Config.Bind(gen, "Unlock all weapons", false, "Report every weapon and arm as owned, in memory only. Save files are never written. A script's weapons header takes priority while it plays.");
            WaitForPlayerControl = Config.Bind(gen, "Wait for player control", true, "Hold tick 1 while NewMovement.activated is false (elevator drops and intro cutscenes).");
            SceneSettleFrames   = Config.Bind(gen, "Scene settle frames", 2, "Rendered frames to wait after control is granted for room triggers and occlusion culling.");
            FreeLookSensitivity = Config.Bind(gen, "Free-look sensitivity", 2.5f, "Degrees of camera rotation per unit of raw mouse movement while paused.");
            FreecamSpeed        = Config.Bind(gen, "Freecam speed", 12f, "Freecam movement in units per second. Shift is 4x faster, Ctrl is 4x slower.");
            FreecamShowV1Body   = Config.Bind(gen, "Show V1 playermodel in freecam", false, "While freecam is on, enable V1's hidden body renderers so the full model is visible.");
            MenuUpKey           = Config.Bind(menus, "Menu up", KeyCode.UpArrow, "Key injected for the U token (field 3).");
            MenuDownKey         = Config.Bind(menus, "Menu down", KeyCode.DownArrow, "Key injected for the D token (field 3).");
            MenuLeftKey         = Config.Bind(menus, "Menu left", KeyCode.LeftArrow, "Key injected for the L token (field 3).");
            MenuRightKey        = Config.Bind(menus, "Menu right", KeyCode.RightArrow, "Key injected for the R token (field 3).");
            MenuConfirmKey      = Config.Bind(menus, "Menu confirm", KeyCode.Return, "Key injected for the C token (field 3).");
            MenuCancelKey       = Config.Bind(menus, "Menu cancel", KeyCode.Escape, "Key injected for the B token (field 3).");
            ShowHud             = Config.Bind(ui, "Show HUD", true, "Draw the TAS overlay.");
            HudShowSpeed        = Config.Bind(ui, "HUD: speed", true, "Player speed in Unity units per second (horizontal, vertical and total).");
            HudShowVelocity     = Config.Bind(ui, "HUD: velocity", true, "Rigidbody velocity vector.");
            HudShowAngles       = Config.Bind(ui, "HUD: angles", true, "Camera pitch and yaw.");
            HudShowVitals       = Config.Bind(ui, "HUD: vitals", true, "Health, hard damage and dash charge when available.");
            HudShowRng          = Config.Bind(ui, "HUD: RNG", true, "Current seed and RNG determinism state.");
            HudShowInputs       = Config.Bind(ui, "HUD: inputs", true, "Buttons applied by the current tick.");
            HudShowProgress     = Config.Bind(ui, "HUD: progress", true, "Tick, time and frametime.");
            HudShowPosition     = Config.Bind(ui, "HUD: position", true, "Player world position (X, Y, Z).");
            HudShowState        = Config.Bind(ui, "HUD: movement state", true, "Grounded, sliding, dashing and jump flags.");
            HudShowWeapon       = Config.Bind(ui, "HUD: weapon", true, "Equipped weapon, slot and variation.");
            HudShowInputDisplay = Config.Bind(ui, "HUD: input display", true, "The 'now' / 'F6' key rows showing every action held.");
            HudShowPointer      = Config.Bind(ui, "HUD: pointer row", true, "Mouse position (pixels and fractions, top-left origin) and buttons.");
            HudEntityInspector  = Config.Bind(ui, "HUD: entity inspector", false, "The enemy, projectile or object under the crosshair: its look_at ID, type, position, distance, HP/state and velocity.");
            HudShowHit          = Config.Bind(ui, "HUD: surface hit coordinate", false, "Show the world coordinate of the surface under the crosshair as \"hit x y z\" (\"hit none\" when the ray hits nothing).");
            HudShowLevelStats   = Config.Bind(ui, "HUD: level stats", false, "Kills, score and time with their ranks, the total rank and the challenge, read from the game's stats screen data, with the value each needs for an S (all three S is a P rank). Major assists are not shown.");
            ShowTriggers        = Config.Bind(ui, "Show triggers", false, "Draw the level's trigger and event volumes near the camera as boxes with their names. Read-only.");
            ShowTriggersDistance = Config.Bind(ui, "Show triggers distance", 60f, "Only triggers within this many units of the camera are drawn (5 - 500).");
            ShowTriggersSolid   = Config.Bind(ui, "Show triggers solid", true, "Fill the trigger volumes with translucent boxes under their outlines.");
            ShowTriggersOpacity = Config.Bind(ui, "Show triggers opacity", 0.18f, "Opacity of the solid trigger boxes (0.02 - 1). The outline stays as it is.");
            HideViewmodels      = Config.Bind(ui, "Hide viewmodels", false, "Do not draw the first-person weapon and arm models. Only their renderers are hidden; weapon logic, input and physics are untouched.");
            ShowHitboxes        = Config.Bind(ui, "Show hitboxes", false, "Draw enemy collider bounds (hitboxes/hurtboxes) as read-only outlines near the camera.");
            ShowPlayerHitbox    = Config.Bind(ui, "Show player hitbox", false, "Draw the local player's collision bounds. Non-trigger colliders are preferred; these are the shapes that collide with walls and that trigger volumes detect.");
            HudCorner           = Config.Bind(ui, "HUD corner", "topleft", "Where the HUD panel is anchored: topleft, topright, bottomleft or bottomright.");
            HudOffsetX          = Config.Bind(ui, "HUD offset X", 10, "Distance from the anchored screen edge, in pixels.");
            HudOffsetY          = Config.Bind(ui, "HUD offset Y", 10, "Distance from the anchored screen edge, in pixels.");
            HudScale            = Config.Bind(ui, "HUD scale", 1f, "Size multiplier of the whole HUD panel (0.5 - 3).");
            HudOpacity          = Config.Bind(ui, "HUD opacity", 1f, "Opacity of the HUD panel (0.1 - 1).");
            HudBackground       = Config.Bind(ui, "HUD background", true, "Draw a dark box behind the HUD text.");
            HudColor            = Config.Bind(ui, "HUD text color", "#FFFFFF", "HUD text color as #RRGGBB or #RRGGBBAA.");
            HudGameFont         = Config.Bind(ui, "HUD use game font", true, "Use ULTRAKILL's own pixel font (VCR OSD Mono) when it can be found.");
            SpeedoEnabled       = Config.Bind(ui, "Speedometer enabled", true, "BunnyMod XT style speed readout drawn in ULTRAKILL's font.");
            SpeedoMode          = Config.Bind(ui, "Speedometer mode", "horizontal", "horizontal (XZ speed), total (full 3D speed) or vertical (Y speed).");
            SpeedoDecimals      = Config.Bind(ui, "Speedometer decimals", 0, "Decimal places shown (0 - 3).");
            SpeedoSize          = Config.Bind(ui, "Speedometer size", 44, "Font size in pixels (12 - 160).");
            SpeedoOffsetX       = Config.Bind(ui, "Speedometer offset X", 0, "Pixels right of the screen centre (negative = left).");
            SpeedoOffsetY       = Config.Bind(ui, "Speedometer offset Y", 60, "Pixels below the screen centre (negative = above). 60 sits just under the crosshair.");
            SpeedoColor         = Config.Bind(ui, "Speedometer color", "#FFFFFF", "Base color as #RRGGBB or #RRGGBBAA.");
            SpeedoColorByChange = Config.Bind(ui, "Speedometer color by change", true, "Green while speed is rising, red while it is falling.");
            SpeedoShadow        = Config.Bind(ui, "Speedometer shadow", true, "Draw a dark outline so the number stays readable.");
            SpeedoUnit          = Config.Bind(ui, "Speedometer show unit", false, "Append the unit (u/s, Unity units per second).");
            SpeedoShowVertical  = Config.Bind(ui, "Speedometer show vertical", false, "Second smaller line with vertical speed.");
            SpeedoShowPeak      = Config.Bind(ui, "Speedometer show peak", false, "Second smaller line with the highest speed reached this run.");
            SpeedoOpacity       = Config.Bind(ui, "Speedometer opacity", 1f, "Opacity of the speedometer (0.1 - 1).");
            PausedLabelEnabled  = Config.Bind(ui, "Paused label enabled", true, "Show a small PAUSED text above the crosshair while the TAS clock is paused (drawn in ULTRAKILL's font when it can be found).");
            PausedLabelSize     = Config.Bind(ui, "Paused label size", 22, "Height of the PAUSED text in pixels (12 - 96).");
            PausedLabelOffsetY  = Config.Bind(ui, "Paused label height", 56, "Pixels above the screen centre (the crosshair) where the PAUSED text sits.");
            TrajectoryEnabled   = Config.Bind("Trajectory", "Record and draw path", true, "Sample the player once per simulation tick and draw the path in the world.");
            TrajectoryVisibilityMode = Config.Bind("Trajectory", "Visibility (0 always, 1 freecam only, 2 hidden)", 0, "When the path is drawn.");
            TrajectoryGradient  = Config.Bind("Trajectory", "Speed gradient", true, "Colour by speed (green slow, yellow medium, magenta fast). Off uses the single colour.");
            TrajectoryColor     = Config.Bind("Trajectory", "Single colour", "#40FF60", "Hex colour used when the speed gradient is off.");
            TrajectoryThickness = Config.Bind("Trajectory", "Line thickness", 2f, "Parallel GL lines drawn per segment (1 to 6).");
            TrajectoryOpacity   = Config.Bind("Trajectory", "Opacity", 0.85f, "Line alpha, 0 to 1.");
            TrajectoryMarkerEvery = Config.Bind("Trajectory", "Marker every N ticks", 0, "Draw a small cross every N ticks. 0 turns markers off.");
            TrajectoryMaxNodes  = Config.Bind("Trajectory", "Maximum nodes", 200000, "Oldest nodes are dropped past this count.");
            TrajectoryHoverHitbox = Config.Bind("Trajectory", "Show player hitbox on hover", true, "Draw the same local player bounding box as Show player hitbox, at the tick under the path cursor.");
            CoinPathEnabled     = Config.Bind("Coin paths", "Show coin paths", true, "Record every coin once per simulation tick and draw its flight path. Yellow: in flight. Green: punched coin. Cyan: shot coin. Red: shot back by an enemy. Magenta: tracking an enemy. Clear with the 'clearcoinpaths' script command.");
            CoinPathOpacity     = Config.Bind("Coin paths", "Opacity", 0.9f, "Coin path alpha, 0 to 1.");
            CoinPathThickness   = Config.Bind("Coin paths", "Line thickness", 2f, "Parallel GL lines drawn per path segment (1 to 6).");
            ThirdPersonDistance = Config.Bind("Camera", "Third person distance", 4f, "Distance behind V1's head in units.");
            ThirdPersonHeight   = Config.Bind("Camera", "Third person height", 0.5f, "Height added above V1's head in third person.");
            FfmpegPath          = Config.Bind("Recording", "ffmpeg path", "", "Full path to ffmpeg.exe. Empty searches the game folder, then PATH.");
            RecordingDirectory  = Config.Bind("Recording", "Output directory", "", "Folder for recordings. Empty uses ScriptDirectory/Recordings.");
            RecordCleanRender   = Config.Bind("Recording", "Clean render while recording", true, "While recording, hide the TAS HUD, hitboxes, triggers and trajectory path and show viewmodels. Restored when the recording ends.");
            RecordAudio         = Config.Bind("Recording", "Record audio", true, "Capture game audio with Unity's offline mixer (silent on speakers while recording) and mux it into the video.");
            KillPlaneY          = Config.Bind(gen, "Kill plane Y", -100f, "Player positions below this Y are treated as out of bounds; savestates are refused and diagnostics warn.");
            StepRecord          = Config.Bind(gen, "Step-record staged input", false, "When enabled, F6 writes the staged input as the next one-tick frame before advancing.");
            RollingHistoryTicks = Config.Bind(gen, "Rolling history ticks", 120, "How many per-tick snapshots the in-memory ring buffer keeps for Undo Step (Ctrl+Z) and scrubbing.");
            HistoryDuringPlayback = Config.Bind(gen, "Rolling history while playing", false, "Also snapshot every tick of continuous playback (not only F6 steps). Costs one capture per tick.");
            UseNorefresh        = Config.Bind(gen, "Use norefresh checkpoints", true, "When a script has norefresh lines and a cached state exists for one of them in the level that is loaded, Play restores that state and skips everything before it, including load_level. Otherwise the script plays normally.");
            NoRefreshFastForward = Config.Bind(gen, "Enable FFF NoRefresh Fast-Forward", true, "Run a script's FFF segments headless (GoldSrc r_norefresh): every tick before an FFF marker simulates with all cameras' culling masks cleared, so no 3D geometry, shadows or lighting reach the GPU, at uncapped CPU speed. Rendering comes back on the framebulk immediately after the marker. F5 or F11 aborts at the current tick.");
            PauseAtNoRefreshBreak = Config.Bind(gen, "Pause at the FFF breakpoint", false, "When a NoRefresh run reaches its FFF breakpoint, pause playback at that exact tick instead of continuing with normal rendering.");
            AutoReloadOnPlay    = Config.Bind(gen, "Reload script on Play", true, "When the script file changed on disk since it was loaded or saved, Play (F5) reloads it first. Edit the .uktas in any editor and press Play; no need to click Load.");
            AutoSaveToDisk      = Config.Bind(gen, "Auto-save to disk", false, "Write the active script to disk after step-record edits and when recording stops.");
            ActiveStateSlot     = Config.Bind(gen, "Active savestate slot", 0, "Slot used by the quick save/load hotkeys (0-9). Scripts use load_state/save_state with explicit slots.");
            PlayStartMode       = Config.Bind(gen, "On Play", "script", "Startup override: script (use header), current, restart, level, state, or menu (title screen). The GUI Startup tab edits this.");
            RestartLevelOnPlay  = Config.Bind(gen, "Restart Level on Play", false, "When true, every Play restarts the current mission before frame 1 (overrides the other startup choices).");
            PlayStartLevel      = Config.Bind(gen, "Startup level scene", "", "Scene name used when On Play = level. Empty falls back to the script header's load_level.");
            PlayStartStateSlot  = Config.Bind(gen, "Startup savestate slot", 0, "Slot restored before frame 1 when On Play = state (0-9).");
            RecordingFile       = Config.Bind(gen, "Recording file", "recording.uktas", "File name (or absolute path) a recording is saved to when no script file is loaded. Relative names go to the script directory.");
            LastScriptFile      = Config.Bind(gen, "Last script file", "", "Script Editor path remembered across launches. Updated whenever a script is loaded, saved or created.");
            DefaultHostFrametime = Config.Bind(timing, "host_frametime", 0.008f, "Virtual seconds per TAS tick. 0.008 = 125 ticks/s and one native physics step (default). 0.016 = two native steps per tick. Time.fixedDeltaTime is never changed.");
            FrameLockedPlayback  = Config.Bind(timing, "Frame-locked playback", true, "GoldSrc host_framerate behaviour: every rendered frame advances the script by exactly one tick of host_frametime, so a slow render means slow game time. Playback speed caps the frame rate to speed / host_frametime (1.0 = real time). Above 1.0 the cap is lifted.");
            // Still bound so old config files load. Tick still reads and clamps it every frame.
            PhysicsSubsteps     = Config.Bind(timing, "Physics substeps", 1, "Deprecated and ignored: the clock always keeps ULTRAKILL's native 0.008 s physics step. Kept so old config files still load.");
            DefaultSeed         = Config.Bind(adv, "Default seed", 0, "Seed written into new scripts and used before a script is loaded.");
            CaptureStartState   = Config.Bind(adv, "Capture start state on play", true, "Snapshot the game when Play starts so Rewind can restore it. Menu runs have no player and therefore no start state.");
            PauseOnSceneChange  = Config.Bind(adv, "Pause on scene change", false, "Pause playback when a new scene loads instead of continuing the script across the transition.");
            ForceSystemRandomSeeds = Config.Bind(adv, "Force deterministic System.Random seeds", true, "Patch System.Random(int) so game-created Random instances get a reproducible seed stream.");
            DeterministicPhysics = Config.Bind(adv, "Deterministic physics", true, "While a TAS is active: bodies never fall asleep (Physics.sleepThreshold = 0) and transform changes reach the physics scene immediately (Physics.autoSyncTransforms). Removes run-to-run differences from sleeping bodies and delayed syncs. Restored when the TAS stops.");
            AlignFixedStepPhase = Config.Bind(adv, "Align physics step phase", true, "Before Play reloads the level, move Unity's leftover fixed-step time to a fixed value so every run starts at the same point in the 0.008 s physics step. Without it the leftover from the previous run shifts which tick a step lands on, and 0.001 s ticks give a different result each run.");
            TraceDeterminism    = Config.Bind(adv, "Trace determinism", false, "Write determinism_trace_<time>.csv next to the plugin DLL on every run: player and moving rigidbody state per tick. Run a script twice and compare the files; the first differing row is where the physics diverged.");
            SavestateCleanupSpawned = Config.Bind(adv, "Savestate cleanup spawned objects", true, "On loadstate, destroy coins/projectiles created after the save so a reload does not keep stray rockets and coins. Turn off if the game pools objects.");
            RespawnDynamicObjects = Config.Bind(adv, "Respawn destroyed projectiles on load", true, "Rebuild grenades, rockets, coins and other projectiles that were destroyed after the save: one deactivated template per projectile type is kept while the scene is loaded.");
            BlockGameInputWhileGuiOpen = Config.Bind(adv, "Block gameplay input while GUI is open", true, "Withhold the player's real keyboard and mouse input from the game whenever the TAS window is open, so typing, clicking in it or just moving the mouse cannot move the player, fire weapons or turn the view. Scripted input is not affected.");
            InjectDeviceState   = Config.Bind(adv, "Inject Input System device state", true, "Queue keyboard/mouse states for the game's currently bound keys. This is what suppresses physical input.");
            EnforceCameraAngles = Config.Bind(adv, "Enforce camera angles", true, "Patch CameraController.Update/LateUpdate to write the scripted pitch/yaw immediately before the game reads them.");
            PerformedFrameOffset = Config.Bind(adv, "PerformedFrame offset", 0, "Value added to Time.frameCount for InputSource.PerformedFrame. Try +1 if one-shot actions do not trigger.");

            KeyToggleGui        = BindKey(keys, "Toggle GUI", KeyCode.Insert);
            KeyPlayPause        = BindKey(keys, "Play / Pause", KeyCode.F5);
            KeyStep             = BindKey(keys, "Step one frame", KeyCode.F6);
            KeyFastForward      = BindKey(keys, "Fast forward (hold)", KeyCode.F7);
            KeySaveState        = BindKey(keys, "Quick savestate", KeyCode.F8);
            KeyLoadState        = BindKey(keys, "Quick loadstate", KeyCode.F9);
            KeyRecord           = BindKey(keys, "Start / stop recording", KeyCode.F10);
            KeyStop             = BindKey(keys, "Stop and release clock", KeyCode.F11);
            KeyRewind           = BindKey(keys, "Rewind to tick 0", KeyCode.F4);
            KeyReloadPlay       = BindKey(keys, "Reload script from disk and play", KeyCode.F3);
            KeyToggleHud        = BindKey(keys, "Toggle HUD", KeyCode.F12);
            KeyToggleFreecam    = BindKey(keys, "Toggle freecam", KeyCode.F2);
            KeyCameraMode       = BindKey(keys, "Cycle camera mode", KeyCode.F1);
            KeyCameraReset      = BindKey(keys, "Reset camera", KeyCode.Home);
            KeyFreecamCursor    = BindKey(keys, "Freecam cursor toggle", KeyCode.LeftAlt);
            KeyFreecamFaster    = BindKey(keys, "Freecam speed up", KeyCode.Equals);
            KeyFreecamSlower    = BindKey(keys, "Freecam speed down", KeyCode.Minus);
            // Bound directly rather than through BindKey because its default needs the Ctrl
            // modifier and its own description.
            KeyUndo             = Config.Bind(keys, "Undo last step", new KeyboardShortcut(KeyCode.Z, KeyCode.LeftControl), "Restore the previous tick state and remove the last step-recorded frame.");
        }

        public string ResolveScriptSavePath(string path)
        {
            // Surrounding whitespace is trimmed first and then quotes, so a pasted path such as
            // "my run"  becomes my run.
            string resolved = (path ?? string.Empty).Trim().Trim('"');
            // An empty or null input yields an empty string rather than the script directory.
            if (resolved.Length == 0) return string.Empty;
            try
            {
                // An extension is added only when none is present: run becomes run.uktas, while
                // run.hltas is kept as it is.
                if (!Path.HasExtension(resolved)) resolved += ".uktas";
                if (!Path.IsPathRooted(resolved)) resolved = Path.Combine(ScriptDirectory, resolved);
            }
            catch (ArgumentException) { }
            return resolved;
        }

        private ConfigEntry<KeyboardShortcut> BindKey(string section, string name, KeyCode key)
        {
            return Config.Bind(section, name, new KeyboardShortcut(key), "Hotkey. Click Rebind in the Keybinds tab to change it.");
        }

        private void ApplyStartupScript()
        {
            string path = string.Empty;
            bool autoplay = false;

            // A command-line path takes priority over the Autoload setting. When a path flag
            // appears more than once, the last one wins.
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == "--uktas" || arg == "-uktas" || arg == "--tas-script")
                {
                    // The value is consumed by i++, so it is never read as a flag itself. A path
                    // flag with no value after it is ignored.
                    if (i + 1 < args.Length) { path = args[i + 1]; i++; continue; }
                }
                if (arg == "--tas-autoplay") autoplay = true;
            }

            if (string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(Autoload.Value)) path = Autoload.Value;
            if (string.IsNullOrEmpty(path)) return;

            // Unlike ResolveScriptSavePath, no extension is added here, so the file must exist
            // under exactly the given name.
            if (!Path.IsPathRooted(path)) path = Path.Combine(ScriptDirectory, path);
            if (!File.Exists(path))
            {
                Toast("Autoload script not found: " + path, true);
                return;
            }

            if (!_engine.LoadScript(path, true)) return;

            // Autoplay is enabled by either the command-line flag or the config, but only after
            // LoadScript has succeeded.
            if (autoplay || Autoplay.Value)
            {
                _engine.Play();
            }
        }

        // Runs once per frame; further calls in the same frame return immediately.
        public void Tick()
        {
            int frame = SimulationFreeze.FrameCount;
            // Tick can be reached more than once per frame. The frame number guard makes every
            // call after the first a no-op, so hotkeys, edge detection and BeginFrame run exactly
            // once per frame.
            if (_tickFrame == frame) return;
            _tickFrame = frame;
            // OnGUI can run several times in one frame, and DrawGui adds each pass to
            // _guiMilliseconds. The total is published here and reset once per frame, so
            // LastGuiMilliseconds always holds the whole previous frame.
            LastGuiMilliseconds = _guiMilliseconds;
            _guiMilliseconds = 0;

            // Polled first so everything later in the frame reads this frame's entity list.
            if (_bridge != null) _bridge.Entities.Poll();

            if (!_loggedUpdate)
            {
                _loggedUpdate = true;
                KeyUtil.Held(KeyCode.Insert);
                LogInfo("Update loop running. Legacy input: " + (KeyUtil.LegacyInputWorks ? "available" : "disabled") + ", new keyboard: " + (KeyUtil.NewKeyboardAvailable ? "available" : "missing") + ".");
            }

            bool guiWasCapturing = KeyUtil.GuiCapturesInput;
            KeyUtil.SetGuiCapture(_gui != null && _gui.CapturesInput, _gui != null && _gui.OwnsEscape);
            // Edge-detected against the previous frame's capture flag, so the injector is told
            // exactly once when the GUI starts capturing input and once when it stops, never every
            // frame.
            if (!guiWasCapturing && KeyUtil.GuiCapturesInput && _input != null)
            {
                _input.OnGuiCaptureBegan();
            }
            else if (guiWasCapturing && !KeyUtil.GuiCapturesInput && _input != null)
            {
                _input.OnGuiCaptureEnded();
            }

            // Read again every frame so an edit to the config takes effect without a restart. The
            // clamp keeps it in 1 to 8: 0 becomes 1 and 20 becomes 8.
            _time.PhysicsSubsteps = Mathf.Clamp(PhysicsSubsteps.Value, 1, 8);
            // The configured frametime is only reapplied while the clock is idle, so a running
            // script's host_frametime is never overwritten by the config value mid-run.
            if (!_time.Active)
            {
                _time.SetHostFrametime(DefaultHostFrametime.Value);
            }
            if (_input != null) _input.UpdateLive();

            if (!_loggedInsert && KeyUtil.Down(KeyCode.Insert))
            {
                _loggedInsert = true;
                LogInfo("Insert keypress observed.");
            }

            // Hotkeys run before BeginFrame, so a Play, Step or Stop pressed this frame is already
            // applied when the engine starts its frame.
            HandleHotkeys();
            if (_engine != null) _engine.BeginFrame();

            if (_gui != null)
            {
                _gui.UpdateSpeed();
                _gui.UpdateCache();
            }

            UpdateCursorState();
        }

        private void UpdateCursorState()
        {
            // When the window is unfocused nothing is updated, including _guiWasVisible, so a GUI
            // toggle made while unfocused is still seen as a change after focus returns.
            if (_gui == null || !Application.isFocused) return;

            bool guiVisible = _gui.Visible;
            // Records any change in visibility, opening or closing. A close is what lets the
            // branch below re-lock the cursor.
            bool guiOpened = guiVisible != _guiWasVisible;
            _guiWasVisible = guiVisible;

            // While paused in-game, the game's pause menu owns the cursor.
            if (_bridge != null && _bridge.IsGamePaused())
            {
                return;
            }

            bool freecam = _input != null && _input.FreecamAttached;
            bool freecamOrbit = freecam && Cameras != null && Cameras.CursorFree;
            // True only on the frame the freecam orbit cursor is turned off, so the cursor is
            // re-locked once when orbit ends.
            bool freecamPointerReleased = _freecamCursorWasFree && !freecamOrbit;
            _freecamCursorWasFree = freecamOrbit;

            if (guiVisible || freecamOrbit)
            {
                if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
                if (!Cursor.visible) Cursor.visible = true;
            }
            else
            {
                bool freeLook = _engine != null && _engine.FreeLookActive;
                // Apart from a visibility change, free-look, freecam or a just-released orbit, the
                // cursor is left as the game set it, so the game's own menus keep control of it.
                if (!guiOpened && !freeLook && !freecam && !freecamPointerReleased) return;
                if (Cursor.lockState != CursorLockMode.Locked) Cursor.lockState = CursorLockMode.Locked;
                if (Cursor.visible) Cursor.visible = false;
            }
        }

        internal void RunFrozenLateUpdate()
        {
            // The frozen camera is positioned before the end-of-frame work, so samples and drawing
            // use the pose set in this frame.
            if (_input != null) _input.UpdateFrozenCamera();
            OnEndFrame();
        }

        private void OnEndFrame()
        {
            long start = FastForwardProfiler.Now();
            // The finally block records the end-of-frame time even when the core throws. The
            // exception still propagates.
            try
            {
                OnEndFrameCore();
            }
            finally
            {
                FastForwardProfiler.AddEnd(FastForwardProfiler.Ms(start));
            }
        }

        private void OnEndFrameCore()
        {
            // EndFrame runs before any sampling, so the trajectory and coin paths read the state
            // the engine left for this frame.
            if (_engine != null) _engine.EndFrame();
            // When rendering is suppressed, path sampling, camera ticks and trajectory updates are
            // all skipped. Video.OnFrameEnd below still runs every frame.
            if (_engine == null || !_engine.RenderSuppressed)
            {
                if (_engine != null && Trajectory != null && _engine.IsActive)
                    Trajectory.Sample(_engine.CurrentTick, _engine.CurrentTime);
                if (_engine != null && CoinPaths != null && _engine.IsActive)
                    CoinPaths.Sample(_engine.CurrentTick);
                if (Cameras != null)
                {
                    Cameras.Tick();
                    // The orbit gets its own frame per render; a cursor-free camera otherwise reads the
                    // previous frame and the pivot lags one camera rotation behind.
                    if (Trajectory != null) using (ViewPose()) Trajectory.Update(Cameras.CursorFree);
                }
            }
            if (Video != null) Video.OnFrameEnd();
        }

        private void HandleHotkeys()
        {
            // All hotkeys are skipped while a rebind is pending, so the key being assigned does
            // not also fire its current action.
            if (_gui != null && _gui.IsRebinding) return;

            if (ShortcutDown(KeyToggleGui))
            {
                _gui.Visible = !_gui.Visible;
                Toast("TAS window " + (_gui.Visible ? "opened" : "closed") + ".", false);
            }

            // Computed after the GUI toggle, so closing the window in this frame also clears the
            // text-focus guard.
            bool textFocused = _gui != null && _gui.Visible && _gui.IsTextInputFocused;

            if (ShortcutDown(KeyToggleFreecam)) ToggleFreecam();
            if (Cameras != null)
            {
                if (ShortcutDown(KeyCameraMode)) Cameras.CycleMode();
                // Home, the plus and minus keys and Ctrl+Z are also text-editing keys. They are
                // ignored while a text field has focus so typing cannot move the camera, change
                // its speed or undo a step. The function-key hotkeys have no such guard.
                if (!textFocused && ShortcutDown(KeyCameraReset)) Cameras.ResetCamera();
                if (ShortcutDown(KeyFreecamCursor)) Cameras.ToggleCursor();
                // 1.25 and 0.8 are reciprocal, so one step faster followed by one step slower
                // returns exactly to the previous speed (1.25 * 0.8 = 1).
                if (!textFocused && ShortcutDown(KeyFreecamFaster)) Cameras.AdjustFreecamSpeed(1.25f);
                if (!textFocused && ShortcutDown(KeyFreecamSlower)) Cameras.AdjustFreecamSpeed(0.8f);
            }

            if (ShortcutDown(KeyToggleHud))
            {
                ShowHud.Value = !ShowHud.Value;
                Toast("TAS HUD " + (ShowHud.Value ? "on" : "off") + ".", false);
            }
            if (ShortcutDown(KeyPlayPause))
            {
                _engine.TogglePause();
            }
            if (ShortcutDown(KeyStep))        _engine.Step();
            // The slot is clamped to 0 to 9: a configured 12 uses slot 9 and -1 uses slot 0.
            if (ShortcutDown(KeySaveState))   _states.Save(Mathf.Clamp(ActiveStateSlot.Value, 0, 9));
            if (ShortcutDown(KeyLoadState))   _engine.LoadStateSlot(Mathf.Clamp(ActiveStateSlot.Value, 0, 9));
            if (ShortcutDown(KeyRecord))      _engine.ToggleRecording();
            if (ShortcutDown(KeyStop))        _engine.Stop();
            if (!textFocused && ShortcutDown(KeyUndo)) _engine.UndoStep();

            if (ShortcutDown(KeyRewind))      _engine.Rewind();
            if (ShortcutDown(KeyReloadPlay)) _engine.ReloadAndPlay();

            bool heldNow = ShortcutPressed(KeyFastForward);
            // SetFastForward is called only on press and release transitions, not on every frame
            // the key is held.
            if (heldNow && !_fastForwardKeyHeld)
            {
                _fastForwardKeyHeld = true;
                _engine.SetFastForward(true);
            }
            else if (!heldNow && _fastForwardKeyHeld)
            {
                _fastForwardKeyHeld = false;
                _engine.SetFastForward(false);
            }
        }

        // The configured key pressed this frame with all of its modifiers held.
        private bool ShortcutDown(ConfigEntry<KeyboardShortcut> entry)
        {
            if (entry == null) return false;
            KeyboardShortcut shortcut = entry.Value;
            if (shortcut.MainKey == KeyCode.None) return false;
            if (!KeyUtil.Down(shortcut.MainKey)) return false;
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (modifier == KeyCode.None) continue;
                if (!KeyUtil.Held(modifier)) return false;
            }
            return true;
        }

        /// <summary>
        /// Same matching as ShortcutDown, but true on every frame the key is held rather than only
        /// on the frame it goes down. Hold actions use this one.
        /// </summary>
        private bool ShortcutPressed(ConfigEntry<KeyboardShortcut> entry)
        {
            if (entry == null) return false;
            KeyboardShortcut shortcut = entry.Value;
            if (shortcut.MainKey == KeyCode.None) return false;
            if (!KeyUtil.Held(shortcut.MainKey)) return false;
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (modifier == KeyCode.None) continue;
                if (!KeyUtil.Held(modifier)) return false;
            }
            return true;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The order is deliberate: scene caches are invalidated before entities and the GUI
            // read them, coin paths from the old scene are dropped, and the engine is notified
            // last so it sees the refreshed state.
            Injector?.OnSceneChanged();
            _bridge?.InvalidateScene();
            WeaponUnlock.Refresh();
            _bridge?.Entities.OnSceneLoaded(scene, mode);
            _gui?.OnSceneChanged();
            // Coin path positions belong to the scene that was just unloaded.
            CoinPaths?.Clear();
            _engine?.OnSceneLoaded(scene.name);
        }

        public double LastGuiMilliseconds { get; private set; }

        public void DrawGui()
        {
            if (!_loggedOnGui)
            {
                _loggedOnGui = true;
                LogInfo("OnGUI running.");
            }
            float guiStart = Time.realtimeSinceStartup;
            if (_gui != null) _gui.OnGUI();

            if (Trajectory != null)
            {
                if (_engine == null || !_engine.RenderSuppressed)
                    Trajectory.DrawOverlay();
            }
            // Only this pass is measured. The passes of one frame add up in _guiMilliseconds until
            // the next Tick.
            double guiMs = (Time.realtimeSinceStartup - guiStart) * 1000.0;
            _guiMilliseconds += guiMs;
            FastForwardProfiler.AddGui(guiMs);
        }

        private void OnApplicationQuit()
        {
            // Set before Unity destroys components on quit, so OnDestroy can tell a quit apart
            // from the component being destroyed while the game keeps running.
            _quitting = true;
            _engine?.CloseTrace();
            _time?.Shutdown();
        }

        // Unless the application is quitting, the TAS runtime driver carries on and nothing is torn down.
        private void OnDestroy()
        {
            LogWarning("Plugin component destroyed at frame " + Time.frameCount + " (scene '" + SceneManager.GetActiveScene().name + "', quitting: " + _quitting + ").");
            // Unless the application is quitting, this returns before unsubscribing or shutting
            // anything down, so the scene hook, the frame-end object and every subsystem stay
            // alive for the runtime driver. Only a real quit reaches the teardown below.
            if (!_quitting && Application.isPlaying)
            {
                LogWarning("Continuing on the TAS runtime driver.");
                return;
            }

            SceneManager.sceneLoaded -= OnSceneLoaded;
            _sceneHooked = false;
            // Recording is stopped first, while the engine, cameras and clock it may depend on are
            // still running.
            if (Video != null && Video.IsRecording) Video.Stop("shutdown");
            if (Trajectory != null) Trajectory.Dispose();
            if (CoinPaths != null) CoinPaths.Dispose();
            Cameras?.Dispose();
            // The engine stops before the input and clock shut down.
            if (_engine != null) _engine.Stop();
            if (_input != null) _input.Shutdown();
            if (_time != null) _time.Shutdown();
            if (_frameEndObject != null) Destroy(_frameEndObject);

            // Instance is cleared only if it still points to this component. State is always
            // cleared.
            if (Instance == this) Instance = null;
            State = null;
        }

        // --- Logging and toasts ------------------------------------------------------

        public void LogInfo(string message) { Logger.LogInfo(message); }

        public void LogWarning(string message) { Logger.LogWarning(message); }

        public void LogError(string message) { Logger.LogError(message); }

        public readonly List<TasMessage> Messages = new List<TasMessage>(64);

        public void Toast(string message, bool error = false)
        {
            // A null or empty message adds no entry, writes no log line and shows no toast.
            if (string.IsNullOrEmpty(message)) return;
            TasMessage entry = new TasMessage();
            entry.Text = message;
            entry.IsError = error;
            entry.Time = TimeController.RealTime;
            Messages.Add(entry);
            // The list is capped at 100 entries, with the oldest dropped first. Its starting
            // capacity of 64 grows once before the cap is reached.
            if (Messages.Count > 100) Messages.RemoveAt(0);

            // Error toasts are logged as warnings, not as errors.
            if (error) Logger.LogWarning(message);
            else Logger.LogInfo(message);

            if (_gui != null) _gui.ShowToast(message, error);
        }
    }
}
