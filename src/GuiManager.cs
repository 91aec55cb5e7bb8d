/*
 * Holds the state of the tool's IMGUI window, HUD and scene overlays, and keeps the heavy work out
 * of the GUI pass. The constructor takes the plugin and its controllers and seeds the text fields
 * from config. UpdateCache runs at most once every ten frames and turns engine, timing, input and
 * RNG state into cached strings. It also refreshes the file list, enemy count, overlay markers and
 * any pending diagnostics report. OnGUI then draws the window with its own skin, followed by the
 * overlays, HUD, banners and toast. When the engine suppresses rendering, OnGUI skips most of that
 * drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltrakillTAS
{
    /// <summary>
    /// IMGUI window, HUD and overlays of the TAS tool.
    /// </summary>
    public sealed partial class GuiManager
    {
        /// <summary>
        /// Collaborators handed in by the constructor and never reassigned; UpdateCache bails out
        /// at its start if the plugin, time controller or engine is null.
        /// </summary>
        private readonly Plugin _plugin;
        private readonly TasEngine _engine;
        private readonly TimeController _time;
        private readonly SaveStateManager _states;
        private readonly GameBridge _bridge;
        private readonly InputPatcher _input;
        private readonly RngController _rng;

        /// <summary>
        /// Starting position and size of the window; GUILayout.Window hands back the moved rect
        /// each pass and OnGUI stores it here, so dragging persists between frames.
        /// </summary>
        private Rect _windowRect = new Rect(40f, 40f, 900f, 680f);
        private const float WindowWidth = 900f;
        private const float WindowHeight = 680f;
        /// <summary>
        /// Set from the GuiVisibleOnStart config entry in the constructor; it gates window drawing,
        /// CapturesInput, OwnsEscape and part of the enemy-count refresh.
        /// </summary>
        private bool _visible = true;
        public bool Visible { get { return _visible; } set { _visible = value; } }
        /// <summary>
        /// Index of the selected tab, matched against the Tab constants below.
        /// </summary>
        private int _tab;
        /// <summary>
        /// One-shot flags so the first window draw and the HUD startup state are each logged only
        /// once rather than every GUI pass.
        /// </summary>
        private bool _loggedDraw;
        private bool _loggedHudState;
        private bool _loggedHudDraw;

        /// <summary>
        /// Status line text and its error flag; RequestDiagnostics and BuildDiagnostics write to
        /// these.
        /// </summary>
        private string _statusText = string.Empty;
        /// <summary>
        /// Filled by the constructor from the LastScriptFile config entry, falling back to
        /// run.uktas in the script directory; RememberScriptPath writes it back.
        /// </summary>
        private string _pathText;
        private bool _statusIsError;

        private string _frametimeText;
        private string _seedText;
        private string _loadoutText = string.Empty;
        private string _authorText;
        private string _descriptionText;
        private bool _liveEdit;
        /// <summary>
        /// Frame-column edit fields start from the neutral column text, so an untouched field
        /// describes a frame with no input.
        /// </summary>
        private string _autofuncsText = TasInputColumns.NeutralAutofuncs;
        private string _movementText = TasInputColumns.NeutralMovement;
        private string _actionsText = TasInputColumns.NeutralActions;
        private string _ftOverrideText = string.Empty;
        private string _pitchText = "0.0";
        private string _yawText = "90.0";
        private string _framesText = "1";
        private string _commandsText = string.Empty;
        private string _pauseAtTickText = "0";
        private string _noRefreshTickText = "0";
        private bool _autoSync = true;
        private int _lastSyncedTick = -1;
        private string _rebindLabel = string.Empty;
        /// <summary>
        /// While either rebind entry is non-null, IsRebinding is true and OwnsEscape claims the
        /// Escape key.
        /// </summary>
        private ConfigEntry<KeyboardShortcut> _rebindEntry;
        private ConfigEntry<KeyCode> _rebindKeyEntry;

        private string[] _files = new string[0];
        private Vector2 _fileScroll;
        private Vector2 _lineScroll;
        private Vector2 _diagnosticsScroll;
        private string[] _exampleFiles = new string[0];
        private bool _diagnosticsRequested;
        private bool _diagnosticsLogRequested;
        private string _diagnostics = "Press Refresh to build a report.";
        /// <summary>
        /// Frame stamps start at -1000 so the first throttle checks pass at once; for example, at
        /// frame 0 UpdateCache sees 0 - (-1000) = 1000, which is at least 10, and rebuilds
        /// immediately.
        /// </summary>
        private int _filesFrame = -1000;
        private int _cacheFrame = -1000;
        private int _enemyCountFrame = -1000;
        private int _cachedEnemyCount;
        private string _cachedModeTag = "[IDLE]";
        private string _cachedPointerText = string.Empty;
        private string _cachedWindowStatus = "status initializing...";
        private string _cachedProgress = string.Empty;
        private string _cachedMode = string.Empty;
        private string _cachedStatusDetail = string.Empty;
        private string _cachedClock = string.Empty;
        private string _cachedInputDescription = string.Empty;
        private string _cachedRngDescription = string.Empty;
        /// <summary>
        /// HUD line buffer reused between rebuilds; its starting capacity is sixteen lines.
        /// </summary>
        private readonly List<string> _cachedHudLines = new List<string>(16);
        private string _cachedHudError = string.Empty;
        private string _projectPathText = string.Empty;
        private string _projectAuthorText = string.Empty;
        private string _projectLevelText = string.Empty;
        private string _forkNameText = "Alt route";
        private string _branchStatus = string.Empty;
        private Vector2 _branchScroll;
        private string _recordDirText;
        private string _recordFileText = "run.mp4";
        private string _ffmpegText;
        private int _recordFpsIndex = 1;
        private int _recordSampleIndex = 2;
        private float _recordShutter = 0.5f;
        /// <summary>
        /// Header text whose column labels follow the same order as the frame columns in the editor
        /// template.
        /// </summary>
        private const string ColumnHeader =
            "autofuncs  |movem |action|frametime |yaw   |pitch |frames|commands";

        /// <summary>
        /// Toast message state; _toastUntil is a deadline in TimeController.RealTime seconds and is
        /// set by ShowToast.
        /// </summary>
        private string _toastText = string.Empty;
        private bool _toastError;
        private float _toastUntil;

        /// <summary>
        /// Tab indices 0 through 9; _tabScroll has ten slots so each tab keeps its own scroll
        /// position, indexed by these constants.
        /// </summary>
        private const int TabGeneral = 0;
        private const int TabScriptEditor = 1;
        private const int TabFrameEditor = 2;
        private const int TabStartup = 3;
        private const int TabKeybinds = 4;
        private const int TabOverlays = 5;
        private const int TabBranches = 6;
        private const int TabRecording = 7;
        private const int TabDiagnostics = 8;
        private const int TabOptimizer = 9;
        private readonly Vector2[] _tabScroll = new Vector2[10];

        private GUIStyle _hudStyle;
        private GUIStyle _hudTitleStyle;
        private GUIStyle _noRefreshStyle;
        private GUIStyle _errorStyle;
        private GUIStyle _smallStyle;
        private GUIStyle _wrapStyle;
        private GUIStyle _matrixStyle;
        private GUISkin _styleSkin;
        private const string UnbindHint = "Right-click to unbind.";
        private const string RebindTip =
            "Click, then press the new key. Escape cancels. Right-click to unbind.";
        /// <summary>
        /// Mask of the three fist buttons, for testing whether any of them is set with a single
        /// bitwise AND.
        /// </summary>
        private const TasButtons AnyFist =
            TasButtons.FistChange | TasButtons.FistFeedbacker | TasButtons.FistKnuckleblaster;

        private readonly UktasEditorView _editor = new UktasEditorView();
        private string _editorPath = string.Empty;
        private string _editorStatus = string.Empty;
        /// <summary>
        /// Editor version stamps start at -1, so the first comparison with the editor's real
        /// version differs and triggers an update.
        /// </summary>
        private int _editorSeenVersion = -1;
        private int _editorCheckedVersion = -1;
        private Font _editorFont;
        private bool _editorFontTried;
        private bool _editorInitialised;
        private bool _editorTabWasActive;
        private bool _editorStatusError;
        private float _editorChangeTime;
        private const string EditorShortcutHint =
            "Ctrl+S save    Ctrl+K comment    Ctrl+Shift+K uncomment    " +
            "Tab / Shift+Tab indent    Ctrl+Z undo    Ctrl+Y redo    " +
            "Ctrl+A / C / X / V    Ctrl+D duplicate line    " +
            "Alt+Up/Down or Ctrl+Shift+Up/Down move line    Ctrl+L select line    " +
            "Ctrl+F find    Ctrl+G go to line    " +
            "Click Shortcuts for the full list.";

        // Find / go-to-line prompt.
        private const int PromptNone = 0;
        /// <summary>
        /// Prompt kinds for the editor's find and go-to-line box; OwnsEscape stays true while
        /// _prompt is anything other than PromptNone.
        /// </summary>
        private const int PromptFind = 1;
        private const int PromptGoTo = 2;
        /// <summary>
        /// GUI control name for the prompt's text field.
        /// </summary>
        private const string PromptControl = "UktasEditorPrompt";
        private int _prompt;
        private string _promptText = string.Empty;
        private string _lastFindText = string.Empty;
        private bool _promptFocus;
        private bool _findMatchCase;
        private bool _shortcutsOpen;
        private Vector2 _shortcutScroll;
        private GUIStyle _shortcutTitleStyle;
        private GUIStyle _shortcutKeyStyle;
        private GUIStyle _shortcutTextStyle;

        /// <summary>
        /// Starter text for a new script: header keys, then a frames section with two sample rows
        /// in the eight-column pipe-separated layout.
        /// </summary>
        private const string EditorTemplate =
            "// New .uktas script. Ctrl+K comments a line, Ctrl+S saves.\n" +
            "version 1\n" +
            "host_frametime 0.008\n" +
            "seed 0\n" +
            "start_type restart_mission\n" +
            "frames\n" +
            "// autofuncs|movement|actions|frametime|yaw|pitch|frames|commands\n" +
            "----------|------|------|-|0.0|0.0|60|\n" +
            "----------|f-----|------|-|0.0|0.0|120|\n";

        /// <summary>
        /// Hitbox overlay buffers are preallocated; the eight-entry corner array holds the corners
        /// of one box at a time.
        /// </summary>
        private readonly List<HitboxMarker> _hitboxes = new List<HitboxMarker>(256);
        private readonly Vector3[] _hitboxCorners = new Vector3[8];
        private int _hitboxScanFrame = -1000;
        /// <summary>
        /// Hitbox markers are rescanned every 20 frames, capped at 512 markers, within a range of
        /// 150 units.
        /// </summary>
        private const int HitboxScanInterval = 20;
        private const int MaxHitboxMarkers = 512;

        private const float HitboxRange = 150f;

        /// <summary>
        /// Source strings remembered next to the parsed colours, so a colour only needs re-parsing
        /// when its source text changes.
        /// </summary>
        private string _hudColorSource;
        private Color _hudColor = Color.white;
        private string _speedoColorSource;
        private Color _speedoColor = Color.white;
        private Font _gameFont;
        private Font _fallbackFont;
        private float _noFontSearchUntil;
        private float _nextFontTry;
        private int _fontTries;
        private GUIStyle _panelStyle;
        private GUIStyle _panelTitleStyle;
        private GUIStyle _panelSmallStyle;
        private GUIStyle _toastStyle;
        private GUIStyle _speedoStyle;
        private GUIStyle _speedoSubStyle;
        private GUISkin _hudStylesSkin;
        private readonly GUIContent _toastContent = new GUIContent();
        private Vector3 _velocity;
        private bool _hasPlayerData;
        /// <summary>
        /// int.MinValue sentinels that no real key should equal, so the first speed reading
        /// rebuilds its text.
        /// </summary>
        private int _speedKey = int.MinValue;
        private int _secondaryKey = int.MinValue;
        private string _speedText = string.Empty;
        private string _speedSecondary = string.Empty;
        private float _speedValue;
        private float _speedSampleBase;
        private float _speedNextSample;
        private int _speedTrend;
        private float _peakSpeed;
        private string _playerNote = "not checked yet";
        private int _lastTickSeen;
        private long _fpsStamp;
        private float _fpsSmoothed;
        private bool _hasPlayer;
        private long _rateStamp;
        private int _rateTick;
        private double _rateGameTime;
        private string _rateText = string.Empty;
        private bool _playerLogged;
        private bool _lastHasPlayer;
        /// <summary>
        /// Fixed buffer of 32 raycast hits reused for crosshair queries instead of allocating per
        /// query.
        /// </summary>
        private readonly RaycastHit[] _crosshairHits = new RaycastHit[32];
        private int _weaponPreviewSlot;

        private const float HitRange = 1000f;
        private const float InspectorRange = 1000f;

        /// <summary>
        /// Text metrics measured from the current font; _measuredVersion starts at -1 so the first
        /// pass measures.
        /// </summary>
        private float _panelLineHeight = 17f;
        private float _measuredTextWidth = 300f;
        private const float HudTextMinWidth = 300f;
        private const float HudInputWidth = 560f;
        private int _measuredVersion = -1;
        private readonly GUIContent _measureContent = new GUIContent();
        private Font _measuredFont;
        private int _hudLinesVersion;

        private const float ToastSeconds = 5f;
        private const float ToastErrorSeconds = 8f;

        private string _optimStartText = "0";
        private string _optimEndText = "0";
        private string _optimConstraintValue = "0";
        /// <summary>
        /// -1 means no constraint is selected yet.
        /// </summary>
        private int _optimConstraintIndex = -1;
        /// <summary>
        /// Parallel to _optimObjectives: the label at index i names the objective at index i, so
        /// index 7 shows "Speed XZ" and picks OptimObjective.SpeedXZ. Both arrays hold ten entries
        /// and must stay the same length and order.
        /// </summary>
        private readonly string[] _optimObjectiveLabels = new string[]
        {
            "Reach Goal Box", "Position X", "Position Y", "Position Z", "Velocity X",
            "Velocity Y", "Velocity Z", "Speed XZ", "Speed 3D", "Distance to Point",
        };
        private readonly OptimObjective[] _optimObjectives = new OptimObjective[]
        {
            OptimObjective.ReachGoalFastest, OptimObjective.PosX, OptimObjective.PosY,
            OptimObjective.PosZ, OptimObjective.VelX, OptimObjective.VelY, OptimObjective.VelZ,
            OptimObjective.SpeedXZ, OptimObjective.Speed3D, OptimObjective.DistanceToGoal,
        };
        private OptimConfig _optimConfig;
        private OptimBoxSet _optimBoxes;
        private TasOptimizer _optimizer;
        private string _optimBoxStep = "0.5";
        /// <summary>
        /// Display names for box kinds; _optimBoxKind indexes this three-entry array.
        /// </summary>
        private readonly string[] _optimBoxKindLabels = new string[]
        {
            "Goal (green)", "Keep-out (red)", "Waypoint (yellow)",
        };
        private int _optimBoxKind;
        private TasScript _optimMarkerScript;
        private int _optimMarkerStart = -1;
        private int _optimMarkerEnd = -1;
        private bool _optimMarkerValid;
        private float _optimMarkerNextScan;
        /// <summary>
        /// Starts far in the past, so the four-second best-result flash has long expired before any
        /// real change.
        /// </summary>
        private float _optimBestChangedAt = -1000f;
        private const float OptimBestFlashSeconds = 4f;
        private const string OptimSegmentControlName = "UktasOptimBestSegment";
        private TasOptimizer _optimTrackedFor;
        private bool _optimTrackReady;
        private double _optimLastSeenBest;
        private double _optimLastImprovement;
        private bool _optimHasImprovement;
        private bool _optimBestFlashing;
        // Derived once per Best change, not per OnGUI pass. BuildSegment walks the
        // whole script, so deriving it eight times a second scaled with route length.
        private double _optimTextScore = double.NaN;
        /// <summary>
        /// A count of -1 and a NaN score force the segment text to be rebuilt on the first
        /// comparison, because NaN equals no score.
        /// </summary>
        private int _optimTextCount = -1;
        private TasOptimizer _optimTextFor;
        private string _optimSegmentText = string.Empty;
        private Vector2 _optimSegmentScroll;
        private GUIStyle _optimBestBoxStyle;
        private GUIStyle _optimBestFlashBoxStyle;
        private GUIStyle _optimBestHeadStyle;
        private GUIStyle _optimBestFlashHeadStyle;
        private GUIStyle _optimBestValueStyle;
        private GUIStyle _optimSegmentAreaStyle;
        private Texture2D _texOptimBest;
        private Texture2D _texOptimBestFlash;
        private float _optimStartedAt;

        /// <summary>
        /// State for the pending confirmation dialog. _confirmAction runs if the user accepts, and
        /// the skip flags let the recording-overwrite question be turned off.
        /// </summary>
        private string _confirmTitle = string.Empty;
        private string _confirmBody = string.Empty;
        private string _confirmYes = "Yes";
        private Action _confirmAction;
        private bool _confirmOffersSkip;
        private bool _confirmSkipChecked;
        private bool _skipOverwriteConfirm;

        private GUIStyle _pausedStyle;
        private GUISkin _skin;
        private GUISkin _skinBase;
        private Texture2D _texWindow;
        private Texture2D _texCard;
        private Texture2D _texButton;
        private Texture2D _texButtonHover;
        private Texture2D _texButtonPressed;
        private Texture2D _texPrimary;
        private Texture2D _texPrimaryHover;
        private Texture2D _texPrimaryPressed;
        private Texture2D _texDanger;
        private Texture2D _texDangerHover;
        private Texture2D _texDangerPressed;
        private Texture2D _texField;
        private Texture2D _texFieldHover;
        private Texture2D _texFieldFocus;
        private Texture2D _texTabHover;
        private Texture2D _texTabActive;
        private Texture2D _texSep;
        private Texture2D _texTrack;
        private Texture2D _texThumb;
        private Texture2D _texThumbHover;
        private Texture2D _texScrollTrack;
        private Texture2D _texScrollThumb;
        private Texture2D _texScrollThumbHover;
        private Texture2D _texCheckOff;
        private Texture2D _texCheckOn;
        private Texture2D _texCheckHover;
        private Texture2D _texTip;
        private Texture2D _texBanner;
        private GUIStyle _cardStyle;
        private GUIStyle _sectionStyle;
        private GUIStyle _hintStyle;
        private GUIStyle _sepStyle;
        private GUIStyle _primaryStyle;
        private GUIStyle _dangerStyle;
        private GUIStyle _selectedStyle;
        private GUIStyle _tabStyle;
        private GUIStyle _tabActiveStyle;
        private GUIStyle _toggleStyle;
        private GUIStyle _tipStyle;
        private GUIStyle _statusBarStyle;
        private GUIStyle _bannerStyle;
        private GUIStyle _bodyStyle;
        private string _tipText;
        private string _tipShown;
        private float _tipSince;
        private bool _tipClipActive;
        private Rect _tipClip;
        private Vector2 _tipWindowMouse;

        /// <summary>
        /// Cached font atlas data with its own retry timer and try count, so a failed lookup is not
        /// repeated every frame.
        /// </summary>
        private Object _fontAtlas;
        private Texture[] _fontAtlasTextures;
        private Texture[] _fontAtlasMasks;
        private System.Collections.IDictionary _fontAtlasLookup;
        private System.Collections.IEnumerable _fontAtlasCharacterTable;
        private string _fontAtlasName = string.Empty;
        private float _fontAtlasPointSize = 90f;
        private float _fontAtlasScale = 1f;
        private float _nextFontAtlasTry;
        private int _fontAtlasTries;
        private readonly Dictionary<char, AtlasGlyph> _atlasGlyphs =
            new Dictionary<char, AtlasGlyph>();

        /// <summary>
        /// Trigger overlay buffers; _triggerSeen holds IDs so a trigger found twice in one scan is
        /// added once.
        /// </summary>
        private readonly List<Type> _triggerTypes = new List<Type>(64);
        private readonly List<TriggerMarker> _triggerAll = new List<TriggerMarker>(256);
        private readonly List<TriggerMarker> _triggerVisible = new List<TriggerMarker>(128);
        private readonly List<Collider> _triggerColliders = new List<Collider>(8);
        private readonly HashSet<int> _triggerSeen = new HashSet<int>();
        private readonly Vector3[] _triggerCorners = new Vector3[8];
        /// <summary>
        /// The scan frame starts at -100000 so the first scan runs at once; after that the overlay
        /// rescans every 300 frames. A scan looks at no more than 4000 objects and keeps no more
        /// than 128 markers.
        /// </summary>
        private int _triggerScanFrame = -100000;
        /// <summary>
        /// Starts at int.MinValue so the first scene handle seen counts as a scene change.
        /// </summary>
        private int _triggerSceneHandle = int.MinValue;
        private const int TriggerScanInterval = 300;
        private const int MaxTriggerMarkers = 128;
        private const int MaxTriggerScan = 4000;
        private bool _triggerTypesResolved;
        private Camera _overlayCamera;          // Camera.current is null outside OnRenderObject
        private Material _lineMaterial;
        private bool _lineMaterialTried;
        private GUIStyle _triggerLabelStyle;
        private bool _triggerWarned;

        // Clean-recording firewall: remember what got switched off and put it back,
        // so "finish the run normally" costs nothing and the player's own HUD setup
        // is never overridden.
        private readonly Dictionary<Renderer, bool> _viewmodelWasForcedOff =
            new Dictionary<Renderer, bool>();
        /// <summary>
        /// Instance IDs of viewmodel renderers already examined; the scan frame throttles rescans.
        /// </summary>
        private readonly HashSet<int> _viewmodelSeen = new HashSet<int>();
        private int _viewmodelScanFrame = -1000;

        /// <summary>
        /// Stores the collaborators, then derives the initial text fields from config before
        /// syncing the editor.
        /// </summary>
        public GuiManager(Plugin plugin, TasEngine engine, TimeController time, SaveStateManager states,
            GameBridge bridge, InputPatcher input, RngController rng)
        {
            _plugin = plugin;
            _engine = engine;
            _time = time;
            _states = states;
            _bridge = bridge;
            _input = input;
            _rng = rng;
            _visible = plugin.GuiVisibleOnStart.Value;
            _pathText = string.IsNullOrEmpty(plugin.LastScriptFile.Value)
                ? Path.Combine(plugin.ScriptDirectory, "run.uktas")
                : plugin.LastScriptFile.Value;
            // Invariant culture keeps the decimal point a dot, so 0.008 shows as "0.008" and not
            // "0,008" on comma-decimal locales; "0.######" drops trailing zeros.
            _frametimeText = plugin.DefaultHostFrametime.Value.ToString("0.######", CultureInfo.InvariantCulture);
            _seedText = plugin.DefaultSeed.Value.ToString(CultureInfo.InvariantCulture);
            SyncEditor(true);
            // The engine calls back into this GUI to ask before a recording overwrites existing
            // data.
            _engine.ConfirmRecordingOverwrite = AskRecordingOverwrite;
        }

        /// <summary>
        /// Persists the current script path, skipping empty text and unchanged values so the config
        /// file is only saved on a real change.
        /// </summary>
        private void RememberScriptPath()
        {
            if (string.IsNullOrEmpty(_pathText))
            {
                return;
            }
            if (_plugin.LastScriptFile.Value == _pathText)
            {
                return;
            }
            _plugin.LastScriptFile.Value = _pathText;
            _plugin.ConfigFile.Save();
        }

        public bool IsRebinding { get { return _rebindEntry != null || _rebindKeyEntry != null; } }
        /// <summary>
        /// Unity sets keyboardControl to a non-zero ID while any control holds keyboard focus, so
        /// this is true whenever a text field is active.
        /// </summary>
        public bool IsTextInputFocused { get { return GUIUtility.keyboardControl != 0; } }
        /// <summary>True while pressing Escape should close a TAS menu rather than open ULTRAKILL's pause menu.</summary>
        public bool OwnsEscape
        {
            // Claims Escape only while the window is visible and one of its modal states is
            // active: the shortcut list, a prompt, a rebind or a focused text field.
            get { return _visible && (_shortcutsOpen || _prompt != PromptNone || IsRebinding || IsTextInputFocused); }
        }

        /// <summary>
        /// True while ordinary game input must be withheld from ULTRAKILL.
        ///
        /// The window being open is enough, deliberately: all movement for a script, recorded
        /// or optimized, goes through the TAS path, so gating on visibility stops nothing legitimate.
        /// </summary>
        public bool CapturesInput
        {
            get
            {
                // Input is never withheld while the window is hidden, during a clean recording, or
                // when the blocking option is turned off.
                if (!_visible || _plugin.CleanRecordingActive || !_plugin.BlockGameInputWhileGuiOpen.Value)
                {
                    return false;
                }
                // A null engine counts as capturing; otherwise capture stops while the engine
                // suppresses rendering.
                return _engine == null || !_engine.RenderSuppressed;
            }
        }

        /// <summary>
        /// Replaces any toast already showing; it disappears 4.5 real-time seconds after this call.
        /// </summary>
        public void ShowToast(string text, bool error)
        {
            _toastText = text;
            _toastError = error;
            _toastUntil = TimeController.RealTime + 4.5f;
        }

        /// <summary>
        /// Builds every string OnGUI shows, so the drawing pass itself does no scene walks or
        /// formatting-heavy work.
        /// </summary>
        public void UpdateCache()
        {
            if (_plugin == null || _time == null || _engine == null)
            {
                return;
            }

            int frame = SimulationFreeze.FrameCount;
            // Throttle to one pass per ten frames: with the last pass at frame 100, frame 105
            // returns early and frame 110 rebuilds.
            if (frame - _cacheFrame < 10)
            {
                return;
            }
            _cacheFrame = frame;

            // While rendering is suppressed, nothing draws the list, so the file scan is skipped.
            if (!_engine.RenderSuppressed)
            {
                RefreshFileList();
            }

            // Enemy counting walks the scene's component list; doing it every tenth
            // frame is wasted work when nobody can see the number.
            if (!_engine.RenderSuppressed && frame - _enemyCountFrame >= 60 && (_visible || _plugin.ShowHud.Value))
            {
                // Enemy count refreshes at most every 60 frames; a throw from the bridge leaves
                // the count at 0 instead of escaping UpdateCache.
                _enemyCountFrame = frame;
                try
                {
                    _cachedEnemyCount = _bridge != null ? _bridge.EnemyCount : 0;
                }
                catch
                {
                    _cachedEnemyCount = 0;
                }
            }

            _cachedModeTag = BuildModeTag();

            // Input mouse coordinates count Y from the bottom, IMGUI counts from the top, so Y is
            // flipped. On a 1080-high screen a mouse at y 1000 becomes 80. The ratios divide by at
            // least 1, so x 960 on a 1920-wide screen gives 0.500.
            Vector2 mouse = _input != null ? _input.LiveMousePosition : Vector2.zero;
            int mouseX = (int)mouse.x;
            int mouseY = (int)(Screen.height - mouse.y);
            _cachedPointerText = mouseX + "," + mouseY +
                "  (" +
                ((float)mouseX / Mathf.Max(1, Screen.width)).ToString("0.000", CultureInfo.InvariantCulture) +
                " " +
                ((float)mouseY / Mathf.Max(1, Screen.height)).ToString("0.000", CultureInfo.InvariantCulture) +
                ")" + (_input != null && _input.Pointer.Active ? " [TAS]" : string.Empty);

            _cachedWindowStatus = _time.StatusLine() + "   |   " +
                _engine.Mode + "   |   " +
                (_time.Paused ? "PAUSED" : "RUNNING") + "   |   tick " +
                _engine.CurrentTick + "/" + _engine.TotalTicks +
                "   |   enemies " + _cachedEnemyCount +
                "   |   seed " + _rng.CurrentSeed;

            // A frametime of zero or less prints as "-".
            _cachedProgress = "tick " + _engine.CurrentTick + " / " + _engine.TotalTicks +
                "   time " + _engine.CurrentTime.ToString("0.000") + "s / " +
                _engine.TotalTime.ToString("0.000") + "s   tpf " +
                (_engine.LastFrametime > 0 ? _engine.LastFrametime.ToString("0.######") : "-") +
                "   render " + _time.MeasuredFps.ToString("0") + " fps";
            _cachedMode = "mode " + _engine.Mode + "   finished " + _engine.Finished +
                "   steps queued " + _time.PendingSteps +
                "   timeScale " + UnityEngine.Time.timeScale.ToString("0.###") + " (game-owned, read only)";
            _cachedStatusDetail = "status " + (_time.Paused ? "PAUSED" : "RUNNING") +
                "   timer " + _engine.TimerText + "   enemies " + _cachedEnemyCount +
                (_engine.StartupPending ? "   STARTUP WAIT" : string.Empty);
            _cachedClock = "native physics step: " + _time.NativeFixedStep.ToString("0.########") +
                "s   steps/tick: " + _time.StepsPerTick.ToString("0.###") +
                "   (fixedDeltaTime stays " + UnityEngine.Time.fixedDeltaTime.ToString("0.########") + ")";
            _cachedInputDescription = _input != null ? _input.Describe() : string.Empty;
            _cachedRngDescription = _rng != null ? _rng.Describe() : string.Empty;
            BuildHudCache();
            // Both overlay refreshes run inside the scope returned by ViewPose, which is disposed
            // when the block ends; OnGUI wraps the overlay draw calls the same way.
            using (TasCameraController.ViewScope view = _plugin.ViewPose())
            {
                RefreshTriggerOverlay();
                RefreshHitboxOverlay();
            }

            // RequestDiagnostics only raises a flag, and the report is built here on the next
            // cache pass, after the input and RNG descriptions it reuses have just been refreshed.
            if (_diagnosticsRequested)
            {
                BuildDiagnostics();
            }
        }

        /// <summary>
        /// Turns the engine mode into the HUD tag; a paused engine can combine suffixes, for
        /// example "[PAUSED - FREE LOOK] [STEP RECORD]".
        /// </summary>
        private string BuildModeTag()
        {
            switch (_engine.Mode)
            {
                case EngineMode.Recording:
                    return "[RECORDING]";
                case EngineMode.Playing:
                    return _engine.WaitingForControl ? "[PLAYBACK - WAITING FOR CONTROL]" : "[PLAYBACK]";
                case EngineMode.Starting:
                    return "[STARTING]";
                case EngineMode.Standalone:
                    return "[STANDALONE]";
                case EngineMode.Paused:
                    string paused = _engine.FreeLookActive ? "[PAUSED - FREE LOOK]" : "[PAUSED]";
                    return _plugin.StepRecord.Value ? paused + " [STEP RECORD]" : paused;
                default:
                    return "[IDLE]";
            }
        }

        /// <summary>
        /// Defers the report to UpdateCache; the log flag decides whether the finished report is
        /// also written to the log.
        /// </summary>
        private void RequestDiagnostics(bool log)
        {
            _diagnosticsRequested = true;
            _diagnosticsLogRequested = log;
            _statusText = "Collecting diagnostics outside OnGUI...";
            _statusIsError = false;
        }

        private void BuildDiagnostics()
        {
            // Combines the bridge report with timing, input, RNG, script, kill-plane, startup and
            // Unity time settings; the script part reads "none" when no script is loaded.
            _diagnostics = _bridge.BuildReport() +
                "\n\n" + _time.StatusLine() +
                "\n" + _cachedInputDescription +
                "\n" + _cachedRngDescription +
                "\nScript: " + (_engine.Script == null ? "none" : _engine.TotalTicks + " ticks, " +
                _engine.Script.Lines.Count + " lines") +
                "\nFrametime: " + _time.HostFrametime.ToString("0.########") +
                "\nEnemies: " + _cachedEnemyCount +
                "\nKill plane Y: " + _plugin.KillPlaneY.Value.ToString("0.##") +
                "   player Y: " + _bridge.PlayerY.ToString("0.##") +
                (_bridge.PlayerBelowKillPlane ? "  OUT OF BOUNDS" : string.Empty) +
                "\nPlayer control: " + _bridge.PlayerControlActivated +
                "\nStartup mode: " + _plugin.PlayStartMode.Value +
                "\nStartup pending: " + _engine.StartupPending +
                "\nUnity captureDeltaTime: " + UnityEngine.Time.captureDeltaTime.ToString("0.########") +
                "\nFixed deltaTime: " + UnityEngine.Time.fixedDeltaTime.ToString("0.########") +
                "\nBepInEx config: " + BepInEx.Paths.ConfigPath;

            // Clears the log request after writing, so one request produces exactly one log entry.
            if (_diagnosticsLogRequested)
            {
                _plugin.LogInfo(_diagnostics);
                _diagnosticsLogRequested = false;
            }
            _diagnosticsRequested = false;
            _statusText = "Diagnostics refreshed.";
            _statusIsError = false;
        }

        /// <summary>
        /// Draw order: optimizer overlay, then viewmodel visibility, styles and rebind handling,
        /// then the window, overlays and HUD. The no-refresh banner is drawn even while rendering
        /// is suppressed. Speedometer, paused label and toast follow, but only while rendering is
        /// not suppressed.
        /// </summary>
        public void OnGUI()
        {
            PushOptimizerOverlay();
            bool renderSuppressed = _engine != null && _engine.RenderSuppressed;
            if (!renderSuppressed)
            {
                ApplyViewmodelVisibility();
            }

            EnsureStyles();
            HandleRebind();

            if (_visible && !_plugin.CleanRecordingActive && !renderSuppressed)
            {
                if (!_loggedDraw)
                {
                    _loggedDraw = true;
                    _plugin.LogInfo("TAS window drawing at " + _windowRect.x + "," + _windowRect.y + ".");
                }
                EnsureTheme();
                // Clamps the window to the screen less a 24-pixel margin, with a floor. A 600-high
                // screen gives min(680, max(420, 576)) = 576; an 800-wide screen gives min(900,
                // max(640, 776)) = 776.
                float guiHeight = Mathf.Min(WindowHeight, Mathf.Max(420f, Screen.height - 24f));
                float guiWidth = Mathf.Min(WindowWidth, Mathf.Max(640f, Screen.width - 24f));
                GUISkin oldSkin = GUI.skin;
                GUI.skin = _skin;
                try
                {
                    // The window ID is a fixed constant, so IMGUI treats the window as the same
                    // window across frames and its drag and focus state carry over.
                    _windowRect = GUILayout.Window(
                        0x554B5441,
                        _windowRect,
                        DrawWindow,
                        "ULTRAKILL TAS Tool  v1.1.0   [Insert: hide]",
                        GUILayout.Width(guiWidth),
                        GUILayout.Height(guiHeight));
                }
                finally
                {
                    // Restores the previous skin even if drawing throws, so the custom skin does
                    // not spill into other GUI code.
                    GUI.skin = oldSkin;
                }

                // Dismiss a text field by clicking outside it, without harming the window's real buttons.
                Event current = Event.current;
                // A click outside the window clears keyboard focus, which also makes
                // IsTextInputFocused false and releases Escape, without touching clicks on the
                // window's own controls.
                if (current.type == EventType.MouseDown && !_windowRect.Contains(current.mousePosition))
                {
                    GUIUtility.keyboardControl = 0;
                }
            }

            if (!_loggedHudState)
            {
                _loggedHudState = true;
                _plugin.LogInfo("HUD visible at startup: " + _plugin.ShowHud.Value + " (F12 toggles).");
            }
            if (!renderSuppressed)
            {
                using (TasCameraController.ViewScope view = _plugin.ViewPose())
                {
                    DrawTriggerOverlay();
                    DrawHitboxOverlay();
                }
            }
            if (_plugin.ShowHud.Value && !renderSuppressed)
            {
                DrawHud();
            }
            DrawNoRefreshBanner();
            if (!renderSuppressed)
            {
                DrawSpeedometer();
                DrawPausedLabel();
                DrawToast();
            }
        }

        /// <summary>Styles are rebuilt when the active skin changes.</summary>
        private void EnsureStyles()
        {
            if (ReferenceEquals(GUI.skin, _styleSkin) && _hudStyle != null)
            {
                return;
            }
            _styleSkin = GUI.skin;

            _hudStyle = new GUIStyle(GUI.skin.label);
            _hudStyle.fontSize = 12;
            _hudStyle.wordWrap = false;
            _hudStyle.richText = true;

            _hudTitleStyle = new GUIStyle(_hudStyle);
            _hudTitleStyle.fontStyle = FontStyle.Bold;
            _hudTitleStyle.fontSize = 13;

            _errorStyle = new GUIStyle(GUI.skin.label);
            _errorStyle.normal.textColor = new Color(1f, 0.45f, 0.45f);
            _errorStyle.wordWrap = true;

            _smallStyle = new GUIStyle(GUI.skin.label);
            _smallStyle.fontSize = 10;
            _smallStyle.wordWrap = true;

            _wrapStyle = new GUIStyle(GUI.skin.label);
            _wrapStyle.wordWrap = true;

            _matrixStyle = new GUIStyle(GUI.skin.box);
            _matrixStyle.fontSize = 9;
            _matrixStyle.alignment = TextAnchor.MiddleCenter;
            _matrixStyle.padding = new RectOffset(0, 0, 0, 0);
            _matrixStyle.normal.textColor = Color.white;
        }

        /// <summary>
        /// Window callback for GUILayout.Window; it applies the tool's skin when one has been
        /// built, otherwise it draws with the inherited skin.
        /// </summary>
        private void DrawWindow(int id)
        {
            GUISkin oldSkin = GUI.skin;
            if (_skin != null)
            {
                // Restore the caller's skin on every exit path rather than leaking ours upward.
                GUI.skin = _skin;
            }

            try
            {
                DrawWindowContents();
            }
            finally
            {
                GUI.skin = oldSkin;
            }
        }
    }
}
