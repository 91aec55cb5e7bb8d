/*
 * Drives the game's input from per-frame sets of logical buttons and camera angles. The buttons
 * are written three ways: into the game's input action objects by reflection, as synthetic
 * keyboard and mouse state queued on the Input System devices, and as answers from Harmony
 * prefixes on uGUI BaseInput and the camera controller. Physical input is read the other way,
 * through the game's action asset bindings, its key binding table or fixed default keys, for
 * staging and capture. Free look and a detached free camera move the view from the real mouse and
 * keyboard while the simulation is frozen. One instance is published in the static Instance field
 * so the static prefixes can reach its state. Binding tables and reflection lookups are cached and
 * rebuilt on frame-count timers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UltrakillTAS
{
    /// <summary>
    /// Initialize creates the Harmony instance that every patch call goes through, so it needs to
    /// run before any patching; Shutdown removes only patches made under that instance's id.
    /// </summary>
    public sealed class InputPatcher
    {
        /// <summary>
        /// Static handle read by the Harmony prefixes, which are static and receive no instance;
        /// the constructor overwrites it, so the prefixes act on the most recently constructed
        /// patcher.
        /// </summary>
        public static InputPatcher Instance;

        // Live input read from the physical devices.
        public TasButtons LiveButtons { get; private set; }
        /// <summary>
        /// The Live values change only when UpdateLive runs; the mouse values keep their last
        /// reading while no mouse device exists.
        /// </summary>
        public Vector2 LiveMousePosition { get; private set; }
        public bool LiveMouseLeft { get; private set; }
        public bool LiveMouseRight { get; private set; }
        public bool LiveMouseMiddle { get; private set; }

        // Bindings resolved from the game's input action asset.
        private readonly Dictionary<TasButtons, List<BoundControl>> _bound = new Dictionary<TasButtons, List<BoundControl>>();
        /// <summary>
        /// True when the last EnsureBound found the game's action asset; it lengthens the rebuild
        /// interval and changes the DescribeBindings header.
        /// </summary>
        private bool _boundFromAsset;
        /// <summary>
        /// Frame of the last binding build; starting far in the past makes the first EnsureBound
        /// call rebuild at once.
        /// </summary>
        private int _boundBuildFrame = -100000;
        private void EnsureBound()
        {
            // The table is reused for 600 frames after a build from the asset and 60 after a
            // fallback-only build, so a missing asset is looked for again sooner. For example,
            // built from the asset at frame 1000, calls up to frame 1599 reuse it and frame 1600
            // rebuilds. An empty table rebuilds regardless of the timer.
            if (Time.frameCount - _boundBuildFrame < (_boundFromAsset ? 600 : 60) && _bound.Count > 0)
            {
                return;
            }
            // Stamped before the lookup, so a failing asset search still waits out the interval
            // instead of being repeated on the next call.
            _boundBuildFrame = Time.frameCount;

            InputActionAsset asset = FindActionAsset();
            _bound.Clear();
            _boundFromAsset = asset != null;

            for (int i = 0; i < ActionBindings.Length; i++)
            {
                // Each entry maps one flag to one action; the four movement flags share the Move
                // action and differ only in their composite part name.
                var entry = ActionBindings[i];
                List<BoundControl> list;
                // A list is created for each flag before any binding is read, so every flag in
                // ActionBindings gets an entry in _bound, empty or not.
                if (!_bound.TryGetValue(entry.Flag, out list))
                {
                    list = new List<BoundControl>(2);
                    _bound[entry.Flag] = list;
                }

                if (asset != null)
                {
                    CollectBindings(asset, entry, list);
                }

                // A flag with no usable binding from the asset gets its default key; a flag
                // without a default keeps an empty list and reads as never held.
                if (list.Count == 0)
                {
                    AddFallback(entry.Flag, list);
                }
            }
        }

        /// <summary>
        /// Looks first on the game's InputSource, through its Actions object's asset, then at the
        /// InputManager's defaultActions; returns null when neither yields an asset or reflection
        /// throws.
        /// </summary>
        private InputActionAsset FindActionAsset()
        {
            try
            {
                object source = _bridge.InputSource;
                if (source != null)
                {
                    object actions = _bridge.GetMember(source, "Actions");
                    // GetMember is given a property name and an auto-property backing field name
                    // as alternatives for the same value.
                    var fromSource = _bridge.GetMember(actions, "asset", "<asset>k__BackingField") as InputActionAsset;
                    if (fromSource != null)
                    {
                        return fromSource;
                    }
                }

                object manager = _bridge.InputManager;
                if (manager != null)
                {
                    return _bridge.GetMember(manager, "defaultActions") as InputActionAsset;
                }
            }
            catch (Exception ex)
            {
                _plugin.LogWarning("Could not read the input action asset: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Appends the parsed controls of the named action's bindings that match the entry: for an
        /// entry with a part, only composite parts of that name; otherwise only plain,
        /// non-composite bindings.
        /// </summary>
        private static void CollectBindings(InputActionAsset asset, ActionBinding entry, List<BoundControl> into)
        {
            // The false argument makes a missing action return null instead of throwing, so an
            // asset without the action contributes nothing.
            InputAction action = asset.FindAction(entry.Action, false);
            if (action == null)
            {
                return;
            }

            ReadOnlyArray<InputBinding> bindings = action.bindings;
            for (int i = 0; i < bindings.Count; i++)
            {
                InputBinding binding = bindings[i];
                // The composite header carries no control path of its own; only its parts do.
                if (binding.isComposite)
                {
                    continue;
                }
                if (entry.Part != null)
                {
                    if (!binding.isPartOfComposite)
                    {
                        continue;
                    }
                    // Part names compare case-insensitively, so an entry part "up" matches a
                    // binding part named "Up".
                    if (!string.Equals(binding.name, entry.Part, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }
                else if (binding.isPartOfComposite)
                {
                    continue;
                }

                // effectivePath includes any runtime override, so rebinding in the game is picked
                // up at the next rebuild; paths that do not parse are dropped.
                BoundControl control = ParseControlPath(binding.effectivePath);
                if (control != null)
                {
                    into.Add(control);
                }
            }
        }

        /// <summary>
        /// Recognises only keyboard keys, mouse buttons 0 to 4 and the two scroll directions; every
        /// other path yields null. Example: "&lt;Mouse&gt;/rightButton" is lowered to "rightbutton"
        /// and yields MouseButton 1.
        /// </summary>
        private static BoundControl ParseControlPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            if (path.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase))
            {
                // For instance "<Keyboard>/space" passes "space" to ResolveKey.
                Key key = ResolveKey(path.Substring("<Keyboard>/".Length));
                if (key != Key.None)
                {
                    return new BoundControl { Key = key };
                }
                return null;
            }

            if (path.StartsWith("<Mouse>/", StringComparison.OrdinalIgnoreCase))
            {
                switch (path.Substring("<Mouse>/".Length).ToLowerInvariant())
                {
                    case "leftbutton": return new BoundControl { MouseButton = 0 };
                    case "rightbutton": return new BoundControl { MouseButton = 1 };
                    case "middlebutton": return new BoundControl { MouseButton = 2 };
                    case "forwardbutton": return new BoundControl { MouseButton = 3 };
                    case "backbutton": return new BoundControl { MouseButton = 4 };
                    // Scroll entries carry only a direction; ReadBoundButtons compares it with the
                    // wheel value and ApplyDeviceState scales it to 120 per step.
                    case "scroll/up": return new BoundControl { Scroll = 1 };
                    case "scroll/down": return new BoundControl { Scroll = -1 };
                }
            }
            return null;
        }

        /// <summary>
        /// The generic modifier names map to their left-hand key; every other name is looked up as
        /// a child control of the current keyboard, so with no keyboard device the result is
        /// Key.None.
        /// </summary>
        private static Key ResolveKey(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "shift": return Key.LeftShift;
                case "ctrl": return Key.LeftCtrl;
                case "alt": return Key.LeftAlt;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return Key.None;
            }

            try
            {
                // Any lookup failure counts as no key rather than aborting the whole binding
                // build.
                KeyControl control = keyboard.TryGetChildControl<KeyControl>(name);
                return control != null ? control.keyCode : Key.None;
            }
            catch
            {
                return Key.None;
            }
        }

        /// <summary>
        /// KeyCode values 323 to 329 are Mouse0 to Mouse6, so subtracting 323 gives the button
        /// index: Fire2's default Mouse1 (324) becomes button 1.
        /// </summary>
        private void AddFallback(TasButtons flag, List<BoundControl> into)
        {
            KeyCode key = FallbackKey(flag);
            if ((int)key >= 323 && (int)key <= 329)
            {
                into.Add(new BoundControl { MouseButton = (int)key - 323 });
                return;
            }

            // Keys with no Input System equivalent give Key.None and leave the list empty.
            Key isKey = ToInputSystemKey(key);
            if (isKey != Key.None)
            {
                into.Add(new BoundControl { Key = isKey });
            }
        }

        /// <summary>
        /// Returns null only for flags outside ActionBindings, such as the menu flags; callers skip
        /// those.
        /// </summary>
        private List<BoundControl> BoundFor(TasButtons flag)
        {
            List<BoundControl> list;
            return _bound.TryGetValue(flag, out list) ? list : null;
        }

        /// <summary>
        /// Indices 0 to 4 match the order ParseControlPath assigns; any other index reads as
        /// released.
        /// </summary>
        private static bool IsMouseButtonDown(Mouse mouse, int button)
        {
            switch (button)
            {
                case 0: return mouse.leftButton.isPressed;
                case 1: return mouse.rightButton.isPressed;
                case 2: return mouse.middleButton.isPressed;
                case 3: return mouse.forwardButton.isPressed;
                case 4: return mouse.backButton.isPressed;
            }
            return false;
        }

        // The logical buttons currently held on the physical input.
        private TasButtons ReadBoundButtons()
        {
            // Builds or refreshes the table before reading it.
            EnsureBound();

            TasButtons result = TasButtons.None;
            var keyboard = Keyboard.current;
            var mouse = Mouse_Current();
            // The wheel is read once per call; a scroll control counts as held only while the
            // vertical wheel value is beyond ±0.01, so a wheel at rest leaves it up.
            float wheel = mouse != null ? mouse.scroll.ReadValue().y : 0f;

            for (int i = 0; i < ActionBindings.Length; i++)
            {
                TasButtons flag = ActionBindings[i].Flag;
                if ((result & flag) != 0)
                {
                    continue;
                }

                List<BoundControl> controls = BoundFor(flag);
                if (controls == null)
                {
                    continue;
                }

                // One held control is enough to set the flag; the checks run in the order key,
                // mouse button, scroll, and the first that applies decides which device is read.
                for (int c = 0; c < controls.Count; c++)
                {
                    BoundControl control = controls[c];
                    bool down = false;
                    if (control.Key != Key.None && keyboard != null)
                    {
                        down = keyboard[control.Key].isPressed;
                    }
                    else if (control.MouseButton >= 0 && mouse != null)
                    {
                        down = IsMouseButtonDown(mouse, control.MouseButton);
                    }
                    else if (control.Scroll > 0)
                    {
                        down = wheel > 0.01f;
                    }
                    else if (control.Scroll < 0)
                    {
                        down = wheel < -0.01f;
                    }

                    if (down)
                    {
                        result |= flag;
                        break;
                    }
                }
            }
            return result;
        }

        private static Mouse Mouse_Current()
        {
            return Mouse.current;
        }

        public void UpdateLive()
        {
            // LiveButtons is replaced on each call, not merged; the menu keys and Escape are read
            // with KeyUtil.Held, not through the bound table.
            TasButtons live = ReadBoundButtons();
            if (KeyUtil.Held(_plugin.MenuUpKey.Value)) live |= TasButtons.MenuUp;
            if (KeyUtil.Held(_plugin.MenuDownKey.Value)) live |= TasButtons.MenuDown;
            if (KeyUtil.Held(_plugin.MenuLeftKey.Value)) live |= TasButtons.MenuLeft;
            if (KeyUtil.Held(_plugin.MenuRightKey.Value)) live |= TasButtons.MenuRight;
            if (KeyUtil.Held(_plugin.MenuConfirmKey.Value)) live |= TasButtons.MenuConfirm;
            if (KeyUtil.Held(_plugin.MenuCancelKey.Value)) live |= TasButtons.MenuCancel;
            if (KeyUtil.Held(KeyCode.Escape)) live |= TasButtons.MenuPause;
            LiveButtons = live;

            Mouse mouse = Mouse_Current();
            if (mouse != null)
            {
                LiveMousePosition = mouse.position.ReadValue();
                LiveMouseLeft = mouse.leftButton.isPressed;
                LiveMouseRight = mouse.rightButton.isPressed;
                LiveMouseMiddle = mouse.middleButton.isPressed;
            }
        }

        /// <summary>
        /// Builds a multi-line report with one line per ActionBindings flag, such as "Jump &lt;-
        /// Space" or "Fire1 &lt;- Mouse0"; a flag with no controls prints "(none)".
        /// </summary>
        public string DescribeBindings()
        {
            EnsureBound();
            System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
            sb.Append("Input bindings (").Append(_boundFromAsset ? "from the game's action asset" : "defaults, asset not found").Append("):");
            for (int i = 0; i < ActionBindings.Length; i++)
            {
                List<BoundControl> controls = BoundFor(ActionBindings[i].Flag);
                sb.Append("\n  ").Append(ActionBindings[i].Flag).Append(" <- ");
                if (controls == null || controls.Count == 0)
                {
                    sb.Append("(none)");
                    continue;
                }
                for (int c = 0; c < controls.Count; c++)
                {
                    if (c > 0)
                    {
                        sb.Append(", ");
                    }
                    BoundControl control = controls[c];
                    if (control.Key != Key.None)
                    {
                        sb.Append(control.Key);
                    }
                    else if (control.MouseButton >= 0)
                    {
                        sb.Append("Mouse").Append(control.MouseButton);
                    }
                    else
                    {
                        // Reached for controls that are neither key nor mouse button, so it prints
                        // a scroll control by its sign.
                        sb.Append(control.Scroll > 0 ? "WheelUp" : "WheelDown");
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Scripted pointer whose position, buttons and scroll ApplyDeviceState merges into the
        /// synthetic mouse state while its Active flag is set.
        /// </summary>
        public readonly TasMouse Pointer = new TasMouse();

        /// <summary>
        /// While true, ReadPhysicalButtons and its legacy form return only menu keys, free look
        /// ignores mouse movement, and ApplyFrame still writes injected state.
        /// </summary>
        public bool HardwareBlocked { get { return KeyUtil.GuiCapturesInput; } }
        /// <summary>
        /// _plugin supplies configuration entries and logging; _bridge provides the game's input
        /// source, camera, bindings and member access.
        /// </summary>
        private readonly Plugin _plugin;
        private readonly GameBridge _bridge;
        /// <summary>
        /// Created by Initialize; every Patch call and the Shutdown unpatch use it.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// _active means playback drives the game; _hasAngles is set by the first ApplyFrame after
        /// activation, so angles are enforced only once a frame has supplied them.
        /// </summary>
        private bool _active;
        private bool _hasAngles;
        /// <summary>
        /// Current camera angles in degrees; pitch is clamped to ±89.9 at every assignment.
        /// </summary>
        private float _pitch;
        private float _yaw;
        /// <summary>
        /// Last applied button set; ApplyFrame compares it with the next set to find buttons held
        /// across frames.
        /// </summary>
        private TasButtons _buttons;

        /// <summary>
        /// _freeLook lets the mouse drive the angles and stages physical buttons; _staging also
        /// makes the BaseInput prefixes answer from injected state; _freecam detaches the view.
        /// </summary>
        private bool _freeLook;
        private bool _staging;
        private bool _freecam;
        /// <summary>
        /// Last SimulationFreeze frame handled by each mode; -1 guarantees the first frame after a
        /// start is handled.
        /// </summary>
        private int _lastFreeLookFrame = -1;
        private int _lastFreecamFrame = -1;
        /// <summary>
        /// Freecam position in world space, moved only by ApplyFreecam.
        /// </summary>
        private Vector3 _freecamPosition;

        // Pitch around local X, yaw around world Y. Roll is deliberately absent.
        private float _freecamPitch;
        /// <summary>
        /// Yaw is not wrapped and may grow past 360; Quaternion.Euler accepts any angle.
        /// </summary>
        private float _freecamYaw;
        /// <summary>
        /// Real time of the previous freecam step; a negative value means no previous step, so the
        /// next step moves by zero.
        /// </summary>
        private float _freecamRealStamp = -1f;
        /// <summary>
        /// Transform the freecam tracks; a different transform from the bridge resets the movement
        /// timer.
        /// </summary>
        private Transform _freecamCamera;
        /// <summary>
        /// Camera angles snapshotted when a GUI takes input and re-applied on patched camera
        /// updates; cleared when playback supplies angles, when the capture ends or on a scene
        /// change.
        /// </summary>
        private bool _holdAngles;
        private float _holdPitch;
        private float _holdYaw;

        // State that would be recorded right now.
        private TasButtons _stagedButtons;
        /// <summary>
        /// During free look these mirror _pitch and _yaw; CaptureStaged uses the applied values
        /// outside it.
        /// </summary>
        private float _stagedPitch;
        private float _stagedYaw;

        // Per-frame edge detection for the synthetic menu keys.
        private bool _menuConfirmWasDown;
        /// <summary>
        /// Each WasDown field holds its menu flag as of the last ComputeMenuEdges call.
        /// </summary>
        private bool _menuCancelWasDown;
        private bool _menuPauseWasDown;
        private bool _menuUpWasDown;
        private bool _menuDownWasDown;
        private bool _menuLeftWasDown;
        private bool _menuRightWasDown;
        /// <summary>
        /// Each plain Down field is true only on the call where its flag went from released to
        /// held; the BaseInput button-down prefix reads them.
        /// </summary>
        private bool _confirmDown;
        private bool _cancelDown;
        private bool _pauseDown;
        private bool _upDown;
        private bool _downDown;
        private bool _leftDown;
        private bool _rightDown;

        // Synthetic device input.
        private readonly List<Key> _keyBuffer = new List<Key>(16);
        /// <summary>
        /// One entry per mouse button index 0 to 4, cleared and refilled on each ApplyDeviceState
        /// call, as _keyBuffer is for the keys to report down.
        /// </summary>
        private readonly bool[] _mouseButtonScratch = new bool[5];

        // Bindings read from the game's InputManager.
        private Dictionary<string, KeyCode> _bindings;
        /// <summary>
        /// Frame of the last binding fetch; the initial value makes the first RefreshBindings call
        /// fetch.
        /// </summary>
        private int _lastBindingRefreshFrame = -1000;

        // Game input actions, resolved once per InputSource instance.
        private readonly Dictionary<string, ActionAccessor> _accessors = new Dictionary<string, ActionAccessor>(StringComparer.Ordinal);
        /// <summary>
        /// InputSource object the accessors were resolved against; a different object clears them.
        /// </summary>
        private object _cachedSource;

        /// <summary>
        /// A Patched flag means the required methods were patched; an Attempted flag stops further
        /// tries after the first real attempt, even a failed one.
        /// </summary>
        private bool _legacyUiPatched;
        private bool _cameraPatched;
        private bool _legacyUiAttempted;
        private bool _cameraAttempted;
        /// <summary>
        /// Throttles TryPatchGameHooks to one pass per 60 frames.
        /// </summary>
        private int _lastPatchAttemptFrame = -1000;
        /// <summary>
        /// Set on the first failing cursor warp or injection exception; they turn off the warp and
        /// the explicit InputSystem.Update respectively for the rest of the session.
        /// </summary>
        private bool _warpFailed;
        private bool _inputSystemUpdateFailed;

        // Actions that get a fresh press edge on every frame they are held.
        private const TasButtons AlwaysRepeatPress = TasButtons.Slot1 | TasButtons.Slot2 |
            TasButtons.Slot3 | TasButtons.Slot4 | TasButtons.Slot5 | TasButtons.Slot6 |
            TasButtons.FistChange | TasButtons.Variant1 | TasButtons.Variant2 |
            TasButtons.Variant3;

        public InputPatcher(Plugin plugin, GameBridge bridge)
        {
            // The instance is published through Instance at once; patching waits for Initialize.
            _plugin = plugin;
            _bridge = bridge;
            Instance = this;
        }

        public void Initialize()
        {
            // Shutdown passes this same id to UnpatchAll, so only patches made here are removed.
            _harmony = new Harmony("com.tas.ultrakill.input");
            // Legacy UI is tried first; TryPatchGameHooks then skips it because its attempted flag
            // is already set, and tries only the camera.
            TryPatchLegacyUi();
            TryPatchGameHooks();
        }

        public void Shutdown()
        {
            // The camera modes end first, then a neutral state goes out to the actions and
            // devices, and the patches are removed last.
            EndFreecam();
            EndFreeLook();
            ReleaseAll();
            if (_harmony != null)
            {
                _harmony.UnpatchAll(_harmony.Id);
            }
        }

        public void SetActive(bool active)
        {
            // Switching on ends free look, marks angles as not yet supplied so no stale angles are
            // enforced, and forces a bindings fetch; switching off is ReleaseControl.
            if (!active)
            {
                ReleaseControl();
                return;
            }

            EndFreeLook();
            _active = true;
            _hasAngles = false;
            RefreshBindings(true);
        }

        public void ReleaseControl()
        {
            // Leaves free look, staging and playback and writes a neutral state; a running freecam
            // is left on.
            _freeLook = false;
            _staging = false;
            _active = false;
            _hasAngles = false;
            ReleaseAll();
        }

        public bool HasAngles { get { return _hasAngles; } }
        /// <summary>
        /// _pitch and _yaw also hold the free look angles, so these getters report those while free
        /// look runs.
        /// </summary>
        public float CurrentPitch { get { return _pitch; } }
        public float CurrentYaw { get { return _yaw; } }
        public TasButtons CurrentButtons { get { return _buttons; } }
        public bool IsActive { get { return _active; } }
        public bool FreeLookActive { get { return _freeLook; } }

        public bool FreecamActive { get { return _freecam; } }
        /// <summary>
        /// Unity's null check treats a destroyed transform as null, so this turns false if the
        /// tracked camera is destroyed while freecam stays on.
        /// </summary>
        public bool FreecamAttached { get { return _freecam && _freecamCamera != null; } }

        // What the next staged frame would contain.
        public TasButtons StagedButtons { get { return _stagedButtons; } }
        public float StagedPitch { get { return _stagedPitch; } }
        public float StagedYaw { get { return _stagedYaw; } }

        /// <summary>
        /// Report whether patching succeeded; Describe prints the same flags.
        /// </summary>
        public bool LegacyUiPatched { get { return _legacyUiPatched; } }
        public bool CameraPatched { get { return _cameraPatched; } }

        // ---- Free look and menus ---------------------------------------------

        // Starts staging a freelook recording: the real mouse delta drives the
        // camera angles, which are staged together with the held buttons.
        public void BeginFreeLook(float pitch, float yaw)
        {
            // A second call while free look runs only resyncs the staged angles to the current
            // ones and ignores its arguments.
            if (_freeLook)
            {
                // Already active. Do not rewind the camera to where it started.
                _stagedPitch = _pitch;
                _stagedYaw = _yaw;
                return;
            }

            // Release live control first.
            ReleaseControl();
            _freeLook = true;
            _staging = true;
            // Clamped to the same range as everywhere else; yaw is stored as given.
            _pitch = Mathf.Clamp(pitch, -89.9f, 89.9f);
            _yaw = yaw;
            _stagedPitch = _pitch;
            _stagedYaw = _yaw;
            _stagedButtons = TasButtons.None;
            // -1 lets the first freeze frame apply mouse movement at once.
            _lastFreeLookFrame = -1;

            // Drop held game buttons without releasing the lock.
            _buttons = TasButtons.None;
            ApplyActionStates(TasButtons.None);
            ApplyDeviceState(TasButtons.None);
            // A patch attempt, subject to the 60-frame throttle, since the camera prefix is what
            // applies free look during the game's camera updates.
            TryPatchGameHooks();
        }

        public void EndFreeLook()
        {
            // Keeps _pitch and _yaw, so the view stays where free look left it.
            _freeLook = false;
            _staging = false;
            _stagedButtons = TasButtons.None;
        }

        public bool BeginFreecam()
        {
            // Returns true without changes when already running, and false with nothing changed
            // when the bridge has no camera.
            if (_freecam)
            {
                return true;
            }
            if (!_bridge.TryGetCameraTransform(out Transform camera) || camera == null)
            {
                return false;
            }
            TryPatchGameHooks();
            _freecam = true;
            _lastFreecamFrame = -1;
            _freecamRealStamp = -1f;
            _freecamCamera = camera;
            _freecamPosition = camera.position;
            Vector3 euler = camera.eulerAngles;
            // Euler angles come back in 0 to 360, so 350 becomes -10 and fits the ±89.9 pitch
            // clamp used by ApplyFreecam.
            _freecamPitch = euler.x > 180f ? euler.x - 360f : euler.x;
            _freecamYaw = euler.y;
            return true;
        }

        public void EndFreecam()
        {
            // Only clears the mode and the tracked transform; position and angles stay until the
            // next BeginFreecam overwrites them.
            if (!_freecam)
            {
                return;
            }
            _freecam = false;
            _freecamCamera = null;
        }

        public bool TryGetFreecamPose(out Vector3 position, out Quaternion rotation)
        {
            // The outputs always hold the last freecam pose with zero roll; the return value says
            // whether freecam is on and its transform still exists.
            position = _freecamPosition;
            rotation = Quaternion.Euler(_freecamPitch, _freecamYaw, 0f);
            return _freecam && _freecamCamera != null;
        }

        private void ReadUserMouseDelta(out float mouseX, out float mouseY)
        {
            // The legacy Input axes throw when the old input manager is disabled; the exception is
            // swallowed, both values stay zero and the device delta becomes the source.
            mouseX = 0f;
            mouseY = 0f;
            try
            {
                mouseX = UnityEngine.Input.GetAxisRaw("Mouse X");
                mouseY = UnityEngine.Input.GetAxisRaw("Mouse Y");
            }
            catch (Exception)
            {
            }
            // Fall back to the device delta when the legacy axes report nothing and
            // playback is not active.
            if (!_active && Mathf.Abs(mouseX) < 1e-5f && Mathf.Abs(mouseY) < 1e-5f)
            {
                Mouse mouse = Mouse.current;
                if (mouse != null)
                {
                    Vector2 delta = mouse.delta.ReadValue();
                    mouseX = delta.x;
                    mouseY = delta.y;
                }
            }
        }

        private bool FreecamKeyHeld(KeyCode key)
        {
            // The second argument passed to KeyUtil.UserHeld is whether playback is off.
            return KeyUtil.UserHeld(key, !_active);
        }

        public void ToggleFreecam()
        {
            if (_freecam)
            {
                EndFreecam();
                return;
            }
            BeginFreecam();
        }

        private void ApplyFreecam()
        {
            // Both the camera prefix and UpdateFrozenCamera call this, and the frame check keeps a
            // second call in the same frozen frame from moving twice.
            if (_lastFreecamFrame == SimulationFreeze.FrameCount)
            {
                return;
            }
            _lastFreecamFrame = SimulationFreeze.FrameCount;

            if (!_bridge.TryGetCameraTransform(out Transform camera) || camera == null)
            {
                return;
            }
            if (camera != _freecamCamera)
            {
                // The game replaced its camera transform; restart the movement timer.
                _freecamCamera = camera;
                _freecamRealStamp = -1f;
            }

            // Mouse look only while the cursor is locked and no GUI has input, so an open menu
            // does not turn the view.
            if (Cursor.lockState == CursorLockMode.Locked && !HardwareBlocked)
            {
                ReadUserMouseDelta(out float mouseX, out float mouseY);
                // Sensitivity is floored at 0.01 and speed at 0.1, so a zero or negative setting
                // still gives some movement.
                float sensitivity = Mathf.Max(0.01f, _plugin.FreeLookSensitivity.Value);
                _freecamYaw += mouseX * sensitivity;
                _freecamPitch = Mathf.Clamp(_freecamPitch - mouseY * sensitivity, -89.9f, 89.9f);
            }

            float speed = Mathf.Max(0.1f, _plugin.FreecamSpeed.Value);
            // Shift multiplies speed by 4 and Ctrl by 0.25; both together give the base speed.
            if (FreecamKeyHeld(KeyCode.LeftShift) || FreecamKeyHeld(KeyCode.RightShift))
            {
                speed *= 4f;
            }
            if (FreecamKeyHeld(KeyCode.LeftControl) || FreecamKeyHeld(KeyCode.RightControl))
            {
                speed *= 0.25f;
            }

            Quaternion rotation = Quaternion.Euler(_freecamPitch, _freecamYaw, 0f);
            Vector3 movement = Vector3.zero;
            // Forward and sideways follow the full view rotation, so W while looking down also
            // moves down; Space and Q move along world up.
            if (FreecamKeyHeld(KeyCode.W)) movement += rotation * Vector3.forward;
            if (FreecamKeyHeld(KeyCode.S)) movement -= rotation * Vector3.forward;
            if (FreecamKeyHeld(KeyCode.D)) movement += rotation * Vector3.right;
            if (FreecamKeyHeld(KeyCode.A)) movement -= rotation * Vector3.right;
            if (FreecamKeyHeld(KeyCode.Space)) movement += Vector3.up;
            if (FreecamKeyHeld(KeyCode.Q)) movement -= Vector3.up;
            // Diagonals are normalised: W plus D gives length about 1.41, cut to 1, so they are
            // not faster; single directions already have length 1.
            if (movement.sqrMagnitude > 1f)
            {
                movement.Normalize();
            }

            // Movement follows elapsed real time, at most 0.1 s per step.
            float realNow = TimeController.RealTime;
            // Example: stamps of 10.00 and then 10.50 give a 0.5 s gap clamped to 0.1, so at speed
            // 10 the camera moves 1 unit. The first step after a start or a camera change moves
            // zero.
            float realDt = _freecamRealStamp < 0f ? 0f : Mathf.Clamp(realNow - _freecamRealStamp, 0f, 0.1f);
            _freecamRealStamp = realNow;
            _freecamPosition += movement * speed * realDt;
        }

        // ---- Staging (freelook) ----------------------------------------------

        public void UpdateStaging()
        {
            // Outside free look the staged values are left as they are.
            if (!_freeLook)
            {
                return;
            }
            TryPatchGameHooks();

            // Staging reads the key bindings and bound controls, not the game's action objects,
            // which this class itself writes.
            _stagedButtons = ReadPhysicalButtonsLegacy();
            _stagedPitch = _pitch;
            _stagedYaw = _yaw;
        }

        public void CaptureStaged(out TasButtons buttons, out float pitch, out float yaw)
        {
            // Refreshes staging first, then returns the staged set during free look and the last
            // applied buttons and angles otherwise.
            UpdateStaging();
            buttons = _freeLook ? _stagedButtons : _buttons;
            pitch = _freeLook ? _stagedPitch : _pitch;
            yaw = _freeLook ? _stagedYaw : _yaw;
        }

        public void ApplyFrame(TasButtons buttons, float pitch, float yaw)
        {
            // No repeat-press buttons beyond AlwaysRepeatPress.
            ApplyFrame(buttons, TasButtons.None, pitch, yaw);
        }

        // Buttons already held on the previous frame are written without a fresh
        // press edge, unless they are listed in repeatPress.
        public void ApplyFrame(TasButtons buttons, TasButtons repeatPress, float pitch, float yaw)
        {
            // The suppression mask is buttons held this frame and last, minus repeat-press ones.
            // Example: previous Jump|Slot1, now Jump|Slot1|Fire1: Jump is suppressed, Slot1 is not
            // because it is in AlwaysRepeatPress, and Fire1 is new, so Slot1 and Fire1 get
            // performed-frame stamps.
            repeatPress |= AlwaysRepeatPress;
            TasButtons previousButtons = _buttons;
            _buttons = buttons;
            _pitch = Mathf.Clamp(pitch, -89.9f, 89.9f);
            _yaw = yaw;
            _hasAngles = true;
            // Buttons, angles and menu edges update even when nothing is written, so the edge
            // history stays in step with the frame sequence.
            ComputeMenuEdges(buttons);

            // Writes happen during playback or while a GUI holds input; otherwise the values are
            // only stored.
            if (_active || HardwareBlocked)
            {
                TryPatchGameHooks();
                ApplyDeviceState(buttons);
                ApplyActionStates(buttons, buttons & previousButtons & ~repeatPress);
            }
        }

        // Last applied button set.
        public TasButtons HeldButtons { get { return _buttons; } }

        // Re-applies a held button set without creating press edges.
        public void RestoreHeldState(TasButtons buttons)
        {
            // Every button is suppressed, so no performed-frame stamps are written; menu edge
            // history and angles are not touched.
            _buttons = buttons;
            if (!_active && !HardwareBlocked)
            {
                return;
            }
            ApplyDeviceState(buttons);
            ApplyActionStates(buttons, buttons);
        }

        public void InjectNeutral()
        {
            // Unlike ReleaseAll, this does nothing when neither playback nor a GUI capture is
            // active.
            if (!_active && !HardwareBlocked)
            {
                return;
            }
            _buttons = TasButtons.None;
            ComputeMenuEdges(TasButtons.None);
            ApplyActionStates(TasButtons.None);
            ApplyDeviceState(TasButtons.None);
        }

        // Releases injected state after a GUI closes, so the simulation is not left
        // driven by held game buttons while playback is idle.
        public void OnGuiCaptureEnded()
        {
            _holdAngles = false;
            // Playback keeps its injected state; otherwise a neutral state is written so no game
            // button stays held.
            if (!_active)
            {
                ReleaseAll();
            }
        }

        public void OnGuiCaptureBegan()
        {
            // When the bridge cannot read the angles, _holdAngles stays false and the stored
            // values are ignored.
            _holdAngles = _bridge.TryGetCameraAngles(out float pitch, out float yaw);
            _holdPitch = pitch;
            _holdYaw = yaw;
        }

        // Held camera angles do not carry over to a new scene.
        public void OnSceneChanged()
        {
            _holdAngles = false;
        }

        public void ReleaseAll()
        {
            // Also resets the menu edge history, so the next press of a menu key counts as a new
            // edge.
            _buttons = TasButtons.None;
            ComputeMenuEdges(TasButtons.None);
            ApplyActionStates(TasButtons.None);
            ApplyDeviceState(TasButtons.None);
        }

        /// <summary>
        /// Each call moves the history forward, so it must run once per applied frame. Example:
        /// confirm held on calls 1 and 2 gives _confirmDown true then false; released on call 3,
        /// held again on call 4 gives true.
        /// </summary>
        private void ComputeMenuEdges(TasButtons buttons)
        {
            bool confirm = Has(buttons, TasButtons.MenuConfirm);
            bool cancel = Has(buttons, TasButtons.MenuCancel);
            bool pause = Has(buttons, TasButtons.MenuPause);
            bool up = Has(buttons, TasButtons.MenuUp);
            bool down = Has(buttons, TasButtons.MenuDown);
            bool left = Has(buttons, TasButtons.MenuLeft);
            bool right = Has(buttons, TasButtons.MenuRight);

            _confirmDown = confirm && !_menuConfirmWasDown;
            _cancelDown = cancel && !_menuCancelWasDown;
            _pauseDown = pause && !_menuPauseWasDown;
            _upDown = up && !_menuUpWasDown;
            _downDown = down && !_menuDownWasDown;
            _leftDown = left && !_menuLeftWasDown;
            _rightDown = right && !_menuRightWasDown;

            _menuConfirmWasDown = confirm;
            _menuCancelWasDown = cancel;
            _menuPauseWasDown = pause;
            _menuUpWasDown = up;
            _menuDownWasDown = down;
            _menuLeftWasDown = left;
            _menuRightWasDown = right;
        }

        private static bool Has(TasButtons value, TasButtons flag)
        {
            return (value & flag) != 0;
        }

        // ---- InputSource actions ---------------------------------------------

        private void ApplyActionStates(TasButtons buttons)
        {
            // No edges suppressed: every pressed flag gets a performed-frame stamp.
            ApplyActionStates(buttons, TasButtons.None);
        }

        private void ApplyActionStates(TasButtons buttons, TasButtons suppressEdges)
        {
            // Every action in AllActionButtons is written, pressed or not, so flags missing from
            // the set are actively released; nothing is written when the game has no InputSource.
            object source = _bridge.InputSource;
            if (source == null)
            {
                return;
            }

            if (source != _cachedSource)
            {
                // Resolved lookups belong to one source object; a new one starts resolution over.
                _cachedSource = source;
                _accessors.Clear();
            }

            for (int i = 0; i < AllActionButtons.Length; i++)
            {
                TasButtons flag = AllActionButtons[i];
                // Every flag in AllActionButtons has an ActionNames entry, which the indexer
                // needs. The first candidate name is the cache key, so it stays the same after
                // resolution settles on another name.
                string[] names = ActionNames[flag];
                ActionAccessor accessor;
                if (!_accessors.TryGetValue(names[0], out accessor))
                {
                    accessor = new ActionAccessor { Name = names[0] };
                    _accessors[names[0]] = accessor;
                }

                bool pressed = Has(buttons, flag);
                WriteActionState(accessor, source, names, pressed, Has(suppressEdges, flag));
            }
        }

        private void WriteActionState(ActionAccessor accessor, object source, string[] candidateNames, bool pressed, bool suppressEdge)
        {
            try
            {
                // Picks the first candidate member whose value is non-null and has IsPressed or
                // Pressed; the performed member is optional, the first of three names found. An
                // accessor left unresolved is tried again on the next call.
                if (!accessor.Resolved)
                {
                    for (int i = 0; i < candidateNames.Length; i++)
                    {
                        MemberInfo member = _bridge.FindMember(source.GetType(), candidateNames[i]);
                        if (member == null)
                        {
                            continue;
                        }
                        object action = _bridge.GetMemberValue(source, member);
                        if (action == null)
                        {
                            continue;
                        }
                        Type actionType = action.GetType();
                        MemberInfo pressedMember = _bridge.FindMember(actionType, "IsPressed") ?? _bridge.FindMember(actionType, "Pressed");
                        if (pressedMember == null)
                        {
                            continue;
                        }
                        accessor.SourceMember = member;
                        accessor.PressedMember = pressedMember;
                        accessor.PerformedMember = _bridge.FindMember(actionType, "PerformedFrame") ??
                                                   _bridge.FindMember(actionType, "PerformedThisFrame") ??
                                                   _bridge.FindMember(actionType, "PressFrame");
                        accessor.Name = candidateNames[i];
                        accessor.Resolved = true;
                        break;
                    }
                }

                if (!accessor.Resolved)
                {
                    return;
                }

                object actionInstance = _bridge.GetMemberValue(source, accessor.SourceMember);
                if (actionInstance == null)
                {
                    return;
                }

                // Pressed is written on every call; a release only clears it and leaves the last
                // performed stamp in place.
                _bridge.SetMemberValue(actionInstance, accessor.PressedMember, pressed);
                // On a press, stamp the action as performed this frame unless the
                // edge is suppressed.
                if (pressed && !suppressEdge && accessor.PerformedMember != null)
                {
                    // The configured offset shifts the stamp relative to the current Unity frame:
                    // offset 1 at frame 500 writes 501.
                    int frame = Time.frameCount + _plugin.PerformedFrameOffset.Value;
                    _bridge.SetMemberValue(actionInstance, accessor.PerformedMember, frame);
                }

                // A struct action read from a field is a copy; write it back.
                FieldInfo field = accessor.SourceMember as FieldInfo;
                if (field != null && actionInstance.GetType().IsValueType)
                {
                    field.SetValue(source, actionInstance);
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and ends this call; the accessor keeps its resolution and is
                // used again on the next call.
                _plugin.LogWarning("InputSource write failed for " + accessor.Name + ": " + ex.Message);
            }
        }

        private bool ReadActionState(string[] candidateNames)
        {
            // Returns the pressed value of the first candidate action that has one. Only if no
            // action answers does it use the key bound to the first candidate name found in the
            // binding table, or false when none is bound.
            object source = _bridge.InputSource;
            if (source != null)
            {
                for (int i = 0; i < candidateNames.Length; i++)
                {
                    object action = _bridge.GetMember(source, candidateNames[i]);
                    if (action == null)
                    {
                        continue;
                    }
                    object pressed = _bridge.GetMember(action, "IsPressed", "Pressed");
                    if (pressed != null)
                    {
                        return GameBridge.ToBool(pressed, false);
                    }
                }
            }

            // Fall back to the game's key bindings.
            RefreshBindings(false);
            if (_bindings != null)
            {
                for (int i = 0; i < candidateNames.Length; i++)
                {
                    KeyCode key;
                    if (_bindings.TryGetValue(candidateNames[i], out key))
                    {
                        return KeyUtil.GameHeld(key);
                    }
                }
            }
            return false;
        }

        // Held buttons from the game's input actions and bound controls, plus the
        // menu keys.
        public TasButtons ReadPhysicalButtons()
        {
            // While a GUI has input, only the menu keys are reported.
            TasButtons result = TasButtons.None;
            if (!HardwareBlocked)
            {
                for (int i = 0; i < AllActionButtons.Length; i++)
                {
                    TasButtons flag = AllActionButtons[i];
                    if (ReadActionState(ActionNames[flag]))
                    {
                        result |= flag;
                    }
                }
                // Bound controls are merged in, so a button counts when either its action object
                // or one of its bound controls reports it.
                result |= ReadBoundButtons();
            }
            return result | ReadMenuKeys();
        }

        // Menu movement is registered as recorded input.
        private TasButtons ReadMenuKeys()
        {
            // Read with KeyUtil.GameHeld, whereas UpdateLive uses KeyUtil.Held for the same keys;
            // Escape is the fixed pause key.
            TasButtons result = TasButtons.None;
            if (KeyUtil.GameHeld(_plugin.MenuUpKey.Value))
                result |= TasButtons.MenuUp;
            if (KeyUtil.GameHeld(_plugin.MenuDownKey.Value))
                result |= TasButtons.MenuDown;
            if (KeyUtil.GameHeld(_plugin.MenuLeftKey.Value))
                result |= TasButtons.MenuLeft;
            if (KeyUtil.GameHeld(_plugin.MenuRightKey.Value))
                result |= TasButtons.MenuRight;
            if (KeyUtil.GameHeld(_plugin.MenuConfirmKey.Value))
                result |= TasButtons.MenuConfirm;
            if (KeyUtil.GameHeld(_plugin.MenuCancelKey.Value))
                result |= TasButtons.MenuCancel;
            if (KeyUtil.GameHeld(KeyCode.Escape))
                result |= TasButtons.MenuPause;
            return result;
        }

        // Reads the physical keyboard/mouse through the key bindings, ignoring the
        // game's input action objects.
        public TasButtons ReadPhysicalButtonsLegacy()
        {
            // Same shape as ReadPhysicalButtons, but the action flags come from IsBoundHeld over
            // the binding table and default keys.
            TasButtons result = TasButtons.None;
            if (!HardwareBlocked)
            {
                RefreshBindings(false);
                for (int i = 0; i < AllActionButtons.Length; i++)
                {
                    TasButtons flag = AllActionButtons[i];
                    if (IsBoundHeld(ActionNames[flag], FallbackKey(flag)))
                    {
                        result |= flag;
                    }
                }
                result |= ReadBoundButtons();
            }
            return result | ReadMenuKeys();
        }

        // The 1-6 slot digit pressed on the raw keyboard, 0 when none.
        public int ReadHeldSlotRaw()
        {
            // Does not check HardwareBlocked and reads raw. Slots are tried from 1 to 6 and the
            // lowest held one wins, so with 2 and 4 held it returns 2.
            RefreshBindings(false);
            for (int i = 0; i < SlotButtons.Length; i++)
            {
                if (IsBoundHeld(ActionNames[SlotButtons[i]], FallbackKey(SlotButtons[i]), true))
                {
                    return i + 1;
                }
            }
            return 0;
        }

        // `raw` reads the key with KeyUtil.Held instead of KeyUtil.GameHeld.
        private bool IsBoundHeld(string[] names, KeyCode fallback)
        {
            return IsBoundHeld(names, fallback, false);
        }

        private bool IsBoundHeld(string[] names, KeyCode fallback, bool raw)
        {
            // True when any named binding's key is held; the default key is checked afterwards
            // even when a binding exists, so it also counts while the bound key is up.
            if (_bindings != null)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    KeyCode key;
                    if (_bindings.TryGetValue(names[i], out key) && key != KeyCode.None &&
                        (raw ? KeyUtil.Held(key) : KeyUtil.GameHeld(key)))
                    {
                        return true;
                    }
                }
            }
            if (fallback != KeyCode.None)
            {
                return raw ? KeyUtil.Held(fallback) : KeyUtil.GameHeld(fallback);
            }
            return false;
        }

        // Default keys used when no binding is known.
        private static KeyCode FallbackKey(TasButtons button)
        {
            // Flags without a case, including all menu, weapon cycling, fist variant and variation
            // flags, get KeyCode.None.
            switch (button)
            {
                case TasButtons.Forward: return KeyCode.W;
                case TasButtons.Back: return KeyCode.S;
                case TasButtons.Left: return KeyCode.A;
                case TasButtons.Right: return KeyCode.D;
                case TasButtons.Jump: return KeyCode.Space;
                case TasButtons.Slide: return KeyCode.LeftControl;
                case TasButtons.Dash: return KeyCode.LeftShift;
                case TasButtons.Fire1: return KeyCode.Mouse0;
                case TasButtons.Fire2: return KeyCode.Mouse1;
                case TasButtons.Punch: return KeyCode.F;
                case TasButtons.Whiplash: return KeyCode.E;
                case TasButtons.Slot1: return KeyCode.Alpha1;
                case TasButtons.Slot2: return KeyCode.Alpha2;
                case TasButtons.Slot3: return KeyCode.Alpha3;
                case TasButtons.Slot4: return KeyCode.Alpha4;
                case TasButtons.Slot5: return KeyCode.Alpha5;
                case TasButtons.Slot6: return KeyCode.Alpha6;
                case TasButtons.Stats: return KeyCode.Tab;
            }
            return KeyCode.None;
        }

        // ---- Bindings --------------------------------------------------------

        private void RefreshBindings(bool force)
        {
            // Fetches at most once per 120 frames unless forced or nothing is cached yet; a null
            // result keeps the previous table.
            if (!force && _bindings != null && Time.frameCount - _lastBindingRefreshFrame < 120)
            {
                return;
            }
            _lastBindingRefreshFrame = Time.frameCount;
            Dictionary<string, KeyCode> bindings = _bridge.InputBindings;
            if (bindings != null)
            {
                _bindings = bindings;
            }
        }

        // ---- Synthetic keyboard / mouse -------------------------------------

        private void ApplyDeviceState(TasButtons buttons)
        {
            // Skipped when turned off in configuration or when neither device exists.
            if (!_plugin.InjectDeviceState.Value)
            {
                return;
            }
            if (Keyboard.current == null && Mouse.current == null)
            {
                return;
            }

            // Both binding tables are refreshed before use, each on its own timer.
            RefreshBindings(false);
            EnsureBound();
            _keyBuffer.Clear();
            bool[] mouse = _mouseButtonScratch;
            Array.Clear(mouse, 0, mouse.Length);
            float scroll = 0f;

            // Only held flags contribute, and every control bound to a held flag is pressed, so a
            // flag bound to two keys presses both.
            for (int i = 0; i < AllActionButtons.Length; i++)
            {
                TasButtons flag = AllActionButtons[i];
                if (!Has(buttons, flag))
                {
                    continue;
                }
                List<BoundControl> controls = BoundFor(flag);
                if (controls == null)
                {
                    continue;
                }
                for (int c = 0; c < controls.Count; c++)
                {
                    BoundControl control = controls[c];
                    if (control.Key != Key.None)
                    {
                        AddKey(control.Key);
                    }
                    else if (control.MouseButton >= 0 && control.MouseButton < mouse.Length)
                    {
                        mouse[control.MouseButton] = true;
                    }
                    else if (control.Scroll != 0)
                    {
                        // One scroll step.
                        scroll += control.Scroll * 120f;
                    }
                }
            }

            // Menu flags press the configured menu keys directly, not through bindings.
            if (Has(buttons, TasButtons.MenuUp)) AddKey(_plugin.MenuUpKey.Value);
            if (Has(buttons, TasButtons.MenuDown)) AddKey(_plugin.MenuDownKey.Value);
            if (Has(buttons, TasButtons.MenuLeft)) AddKey(_plugin.MenuLeftKey.Value);
            if (Has(buttons, TasButtons.MenuRight)) AddKey(_plugin.MenuRightKey.Value);
            if (Has(buttons, TasButtons.MenuConfirm)) AddKey(_plugin.MenuConfirmKey.Value);
            if (Has(buttons, TasButtons.MenuCancel)) AddKey(_plugin.MenuCancelKey.Value);
            if (Has(buttons, TasButtons.MenuPause)) AddKey(KeyCode.Escape);
            // When a GUI has input and playback is off, a physically held Escape is copied in,
            // since the queued keyboard state replaces every key and would otherwise report Escape
            // released.
            if (HardwareBlocked && !_active && KeyUtil.GameHeld(KeyCode.Escape)) AddKey(KeyCode.Escape);

            TasMouse pointer = Pointer;
            if (pointer.Active)
            {
                // The scripted pointer adds its buttons to those from bindings and its scroll in
                // the same 120-per-step units.
                mouse[0] |= pointer.Left;
                mouse[1] |= pointer.Right;
                mouse[2] |= pointer.Middle;
                scroll += pointer.Scroll * 120f;
            }

            try
            {
                Keyboard keyboard = Keyboard.current;
                if (keyboard != null)
                {
                    // With no keys to press, a default state is queued, which reports every key
                    // released.
                    KeyboardState state = _keyBuffer.Count > 0
                        ? new KeyboardState(_keyBuffer.ToArray())
                        : default(KeyboardState);
                    InputSystem.QueueStateEvent(keyboard, state);
                }

                Mouse deviceMouse = Mouse.current;
                if (deviceMouse != null)
                {
                    // Use the scripted pointer position while it is active, otherwise
                    // keep the device's own position.
                    Vector2 position = pointer.Active ? pointer.Position : deviceMouse.position.ReadValue();
                    // Delta is zeroed so injected frames add no mouse motion; scroll carries the
                    // summed steps, such as 120 for one held wheel-up binding.
                    MouseState mouseState = new MouseState
                    {
                        position = position,
                        delta = Vector2.zero,
                        scroll = new Vector2(0f, scroll),
                    };
                    // WithButton sets that button's bit on the local state.
                    if (mouse[0]) mouseState.WithButton(MouseButton.Left, true);
                    if (mouse[1]) mouseState.WithButton(MouseButton.Right, true);
                    if (mouse[2]) mouseState.WithButton(MouseButton.Middle, true);
                    if (mouse[3]) mouseState.WithButton(MouseButton.Forward, true);
                    if (mouse[4]) mouseState.WithButton(MouseButton.Back, true);
                    InputSystem.QueueStateEvent(deviceMouse, mouseState);

                    // Also moves the system cursor to the scripted position; the first failure
                    // turns warping off for the session.
                    if (pointer.Active && !_warpFailed)
                    {
                        try
                        {
                            deviceMouse.WarpCursorPosition(position);
                        }
                        catch
                        {
                            // Not supported everywhere; do not retry.
                            _warpFailed = true;
                        }
                    }
                }

                // Flush now so PlayerInput / UIInputModule see the injected state
                // before UI and gameplay update.
                if (!_inputSystemUpdateFailed)
                {
                    InputSystem.Update();
                }
            }
            catch (Exception ex)
            {
                // The first exception from any step in the try turns off the explicit
                // InputSystem.Update and is logged once; later calls still queue events.
                if (!_inputSystemUpdateFailed)
                {
                    _inputSystemUpdateFailed = true;
                    _plugin.LogWarning("InputSystem injection disabled: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        private void AddBoundKey(KeyCode key, ref bool mouseLeft, ref bool mouseRight)
        {
            // KeyCode.Mouse0..6 are not representable on the new keyboard device.
            if ((int)key >= 323 && (int)key <= 329)
            {
                if (key == KeyCode.Mouse0) mouseLeft = true;
                else if (key == KeyCode.Mouse1) mouseRight = true;
                return;
            }
            AddKey(key);
        }

        private void AddKey(KeyCode keyCode)
        {
            // Keys with no equivalent and keys already in the buffer are ignored.
            Key key = ToInputSystemKey(keyCode);
            if (key != Key.None && !_keyBuffer.Contains(key))
            {
                _keyBuffer.Add(key);
            }
        }

        /// <summary>
        /// Ranges that run in the same order in both enums map by offset, the rest case by case;
        /// anything unlisted gives Key.None.
        /// </summary>
        internal static Key ToInputSystemKey(KeyCode code)
        {
            // Letters
            if (code >= KeyCode.A && code <= KeyCode.Z)
            {
                // Example: KeyCode.C is A plus 2, giving Key.A + 2, which is Key.C.
                return Key.A + (code - KeyCode.A);
            }
            // Digits (Key.Digit0 sits after Digit9)
            if (code == KeyCode.Alpha0) return Key.Digit0;
            // Alpha1 to Alpha9 map by offset, so Alpha3 is Digit1 + 2, Digit3; Alpha0 needs its
            // own case because of the order noted above.
            if (code >= KeyCode.Alpha1 && code <= KeyCode.Alpha9)
            {
                return Key.Digit1 + (code - KeyCode.Alpha1);
            }
            // Keypad
            if (code >= KeyCode.Keypad0 && code <= KeyCode.Keypad9)
            {
                return Key.Numpad0 + (code - KeyCode.Keypad0);
            }
            if (code >= KeyCode.F1 && code <= KeyCode.F12)
            {
                return Key.F1 + (code - KeyCode.F1);
            }

            switch (code)
            {
                case KeyCode.Space: return Key.Space;
                case KeyCode.Insert: return Key.Insert;
                case KeyCode.Delete: return Key.Delete;
                case KeyCode.Home: return Key.Home;
                case KeyCode.End: return Key.End;
                case KeyCode.PageUp: return Key.PageUp;
                case KeyCode.PageDown: return Key.PageDown;
                case KeyCode.Numlock: return Key.NumLock;
                case KeyCode.CapsLock: return Key.CapsLock;
                case KeyCode.ScrollLock: return Key.ScrollLock;
                case KeyCode.Pause: return Key.Pause;
                case KeyCode.Print: return Key.PrintScreen;
                case KeyCode.Return: return Key.Enter;
                case KeyCode.KeypadEnter: return Key.NumpadEnter;
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.Tab: return Key.Tab;
                case KeyCode.Backspace: return Key.Backspace;
                case KeyCode.UpArrow: return Key.UpArrow;
                case KeyCode.DownArrow: return Key.DownArrow;
                case KeyCode.LeftArrow: return Key.LeftArrow;
                case KeyCode.RightArrow: return Key.RightArrow;
                case KeyCode.LeftShift: return Key.LeftShift;
                case KeyCode.RightShift: return Key.RightShift;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                case KeyCode.RightControl: return Key.RightCtrl;
                case KeyCode.LeftAlt: return Key.LeftAlt;
                case KeyCode.RightAlt: return Key.RightAlt;
                // Mouse buttons are handled separately.
                case KeyCode.Mouse0:
                case KeyCode.Mouse1:
                case KeyCode.Mouse2:
                    return Key.None;
                // Punctuation.
                case KeyCode.Comma: return Key.Comma;
                case KeyCode.Period: return Key.Period;
                case KeyCode.Slash: return Key.Slash;
                case KeyCode.Semicolon: return Key.Semicolon;
                case KeyCode.Quote: return Key.Quote;
                case KeyCode.LeftBracket: return Key.LeftBracket;
                case KeyCode.RightBracket: return Key.RightBracket;
                case KeyCode.BackQuote: return Key.Backquote;
                case KeyCode.Minus: return Key.Minus;
                case KeyCode.Equals: return Key.Equals;
            }
            return Key.None;
        }

        private void AddKey(Key key)
        {
            if (key != Key.None && !_keyBuffer.Contains(key))
            {
                _keyBuffer.Add(key);
            }
        }

        private void TryPatchGameHooks()
        {
            // At most one pass per 60 frames; each patch also stops itself after its first real
            // attempt, so once both are attempted only this check runs.
            if (Time.frameCount - _lastPatchAttemptFrame < 60)
            {
                return;
            }
            _lastPatchAttemptFrame = Time.frameCount;

            if (!_cameraPatched)
            {
                TryPatchCamera();
            }
            if (!_legacyUiPatched)
            {
                TryPatchLegacyUi();
            }
        }

        private void TryPatchCamera()
        {
            // The attempt is not marked until the bridge can name the controller type, so until
            // then every throttled pass looks again.
            if (_cameraPatched || _cameraAttempted)
            {
                return;
            }
            Type cameraType = _bridge.CameraControllerType;
            if (cameraType == null)
            {
                return;
            }
            _cameraAttempted = true;
            try
            {
                // The prefix is private and static, so it is found with NonPublic and Static.
                MethodInfo prefix = typeof(InputPatcher).GetMethod("CameraControllerPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo lateUpdate = FindInstanceMethod(cameraType, "LateUpdate");
                MethodInfo update = FindInstanceMethod(cameraType, "Update");
                bool patched = false;
                if (lateUpdate != null)
                {
                    // LateUpdate and Update get the same prefix, so it runs on every call of
                    // either.
                    _harmony.Patch(lateUpdate, new HarmonyMethod(prefix));
                    patched = true;
                }
                // Patch Update only when it is a distinct method.
                if (update != null && update != lateUpdate)
                {
                    _harmony.Patch(update, new HarmonyMethod(prefix));
                    patched = true;
                }
                if (patched)
                {
                    _cameraPatched = true;
                    _plugin.LogInfo("CameraController angle enforcement patched.");
                }
            }
            catch (Exception ex)
            {
                _plugin.LogWarning("CameraController patch failed: " + ex.Message);
            }
        }

        private static MethodInfo FindInstanceMethod(Type type, string name)
        {
            try
            {
                // Only the parameterless overload is looked up; an ambiguous match returns null
                // and that method goes unpatched.
                return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            }
            catch (AmbiguousMatchException)
            {
                return null;
            }
        }

        private void TryPatchLegacyUi()
        {
            if (_legacyUiPatched || _legacyUiAttempted)
            {
                return;
            }
            // Marked before any lookup, so if a required method is missing the attempt ends
            // without patching and is never repeated.
            _legacyUiAttempted = true;
            try
            {
                MethodInfo axisRaw = FindBaseInputMethod("GetAxisRaw");
                MethodInfo axis = FindBaseInputMethod("GetAxis");
                MethodInfo buttonDown = FindBaseInputMethod("GetButtonDown");
                MethodInfo button = FindBaseInputMethod("GetButton");
                MethodInfo buttonUp = FindBaseInputMethod("GetButtonUp");
                // GetAxisRaw and GetButtonDown are required; the other methods are patched when
                // found.
                if (axisRaw == null || buttonDown == null)
                {
                    return;
                }

                _harmony.Patch(axisRaw, new HarmonyMethod(typeof(InputPatcher).GetMethod("BaseInputAxisRawPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                // GetAxis gets its own prefix only when it is a distinct method from GetAxisRaw.
                if (axis != null && axis != axisRaw)
                {
                    _harmony.Patch(axis, new HarmonyMethod(typeof(InputPatcher).GetMethod("BaseInputAxisPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                _harmony.Patch(buttonDown, new HarmonyMethod(typeof(InputPatcher).GetMethod("BaseInputButtonDownPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                if (button != null)
                {
                    _harmony.Patch(button, new HarmonyMethod(typeof(InputPatcher).GetMethod("BaseInputButtonPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                if (buttonUp != null)
                {
                    _harmony.Patch(buttonUp, new HarmonyMethod(typeof(InputPatcher).GetMethod("BaseInputButtonUpPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                }

                _legacyUiPatched = true;
                _plugin.LogInfo("Legacy uGUI BaseInput patched for menu injection.");
            }
            catch (Exception ex)
            {
                _plugin.LogWarning("BaseInput patch failed: " + ex.Message);
            }
        }

        private void ApplyFreeLook()
        {
            // Mouse up lowers pitch: with sensitivity 2 and a Y delta of 3, pitch drops by 6
            // degrees and the view tilts up.
            float mouseX = 0f;
            float mouseY = 0f;
            try
            {
                mouseX = UnityEngine.Input.GetAxisRaw("Mouse X");
                mouseY = UnityEngine.Input.GetAxisRaw("Mouse Y");
            }
            catch (Exception)
            {
            }
            // Read the device delta only when the legacy axes report nothing.
            if (Mathf.Abs(mouseX) < 1e-5f && Mathf.Abs(mouseY) < 1e-5f)
            {
                Mouse mouse = Mouse.current;
                if (mouse != null)
                {
                    Vector2 delta = mouse.delta.ReadValue();
                    mouseX = delta.x;
                    mouseY = delta.y;
                }
            }

            // The movement is zeroed rather than the step skipped, so the current angles are still
            // pushed to the camera while a GUI has input.
            if (HardwareBlocked)
            {
                mouseX = 0f;
                mouseY = 0f;
            }

            float sensitivity = Mathf.Max(0.01f, _plugin.FreeLookSensitivity.Value);
            _pitch = Mathf.Clamp(_pitch - mouseY * sensitivity, -89.9f, 89.9f);
            _yaw += mouseX * sensitivity;
            _stagedPitch = _pitch;
            _stagedYaw = _yaw;

            // Apply immediately too, since no game frames run while frozen.
            _bridge.SetCameraAngles(_pitch, _yaw);
            _bridge.ApplyCameraTransform(_pitch, _yaw);
        }

        private void EnforceCameraAngles()
        {
            // During playback with supplied angles, they are written on each patched camera update
            // when enabled in configuration, and any GUI hold is dropped. Otherwise, while a GUI
            // has input, the angles are snapshotted once and re-applied.
            if (_active && _hasAngles)
            {
                _holdAngles = false;
                if (_plugin.EnforceCameraAngles.Value)
                {
                    _bridge.SetCameraAngles(_pitch, _yaw);
                }
                return;
            }

            // While a GUI captures input, hold the camera so it cannot jump.
            if (HardwareBlocked)
            {
                if (!_holdAngles)
                {
                    OnGuiCaptureBegan();
                }
                if (_holdAngles)
                {
                    _bridge.SetCameraAngles(_holdPitch, _holdYaw);
                }
            }
        }

        // While the simulation is frozen the game's Update never runs, so the camera
        // has to be driven from here.
        public void UpdateFrozenCamera()
        {
            // Freecam comes first; free look runs only with a locked cursor and at most once per
            // freeze frame, sharing its frame marker with the camera prefix.
            if (_freecam)
            {
                ApplyFreecam();
                return;
            }

            if (_freeLook && Cursor.lockState == CursorLockMode.Locked && _lastFreeLookFrame != SimulationFreeze.FrameCount)
            {
                _lastFreeLookFrame = SimulationFreeze.FrameCount;
                ApplyFreeLook();
            }
        }

        /// <summary>
        /// Returning false skips the game's camera method. In freecam the game camera runs only
        /// during playback, with angles enforced; in locked free look it does not run; in every
        /// other case angles are enforced and it runs.
        /// </summary>
        private static bool CameraControllerPrefix()
        {
            InputPatcher instance = Instance;
            if (instance != null)
            {
                if (instance._freecam)
                {
                    instance.ApplyFreecam();
                    if (!instance._active)
                    {
                        return false;
                    }
                    instance.EnforceCameraAngles();
                    return true;
                }

                if (instance._freeLook && Cursor.lockState == CursorLockMode.Locked)
                {
                    if (instance._lastFreeLookFrame != SimulationFreeze.FrameCount)
                    {
                        instance._lastFreeLookFrame = SimulationFreeze.FrameCount;
                        instance.ApplyFreeLook();
                    }
                    return false;
                }
                instance.EnforceCameraAngles();
            }
            return true;
        }

        // Legacy uGUI BaseInput patches

        private bool BlockLegacyInput()
        {
            // Also true while staging, so during free look the menus answer from the applied
            // buttons instead of the devices.
            return _active || HardwareBlocked || _staging;
        }

        /// <summary>
        /// Only Horizontal and Vertical are answered, from the last applied menu flags: right minus
        /// left and up minus down, so both held gives 0.
        /// </summary>
        private static bool BaseInputAxisRawPrefix(string axisName, ref float __result)
        {
            InputPatcher instance = Instance;
            if (instance == null || !instance.BlockLegacyInput())
            {
                return true;
            }
            // A null name becomes empty, which matches neither axis and falls through to the
            // original method.
            string name = axisName ?? string.Empty;
            // Other axes, such as the mouse, stay live.
            if (name == "Horizontal")
            {
                __result = (Has(instance._buttons, TasButtons.MenuRight) ? 1f : 0f) -
                           (Has(instance._buttons, TasButtons.MenuLeft) ? 1f : 0f);
                return false;
            }
            if (name == "Vertical")
            {
                __result = (Has(instance._buttons, TasButtons.MenuUp) ? 1f : 0f) -
                           (Has(instance._buttons, TasButtons.MenuDown) ? 1f : 0f);
                return false;
            }
            return true;
        }

        private static bool BaseInputAxisPrefix(string axisName, ref float __result)
        {
            // Same answers as the raw version, without smoothing.
            return BaseInputAxisRawPrefix(axisName, ref __result);
        }

        /// <summary>
        /// Submit names report the confirm edge, cancel names the cancel or pause edge; every other
        /// button reads false and the original method is skipped.
        /// </summary>
        private static bool BaseInputButtonDownPrefix(string buttonName, ref bool __result)
        {
            InputPatcher instance = Instance;
            if (instance == null || !instance.BlockLegacyInput())
            {
                return true;
            }
            string name = buttonName ?? string.Empty;
            if (IsSubmit(name))
            {
                __result = instance._confirmDown;
                return false;
            }
            if (IsCancel(name))
            {
                __result = instance._cancelDown || instance._pauseDown;
                return false;
            }
            __result = false;
            return false;
        }

        /// <summary>
        /// Reports held state from the last applied buttons instead of edges.
        /// </summary>
        private static bool BaseInputButtonPrefix(string buttonName, ref bool __result)
        {
            InputPatcher instance = Instance;
            if (instance == null || !instance.BlockLegacyInput())
            {
                return true;
            }
            string name = buttonName ?? string.Empty;
            if (IsSubmit(name))
            {
                __result = Has(instance._buttons, TasButtons.MenuConfirm);
                return false;
            }
            if (IsCancel(name))
            {
                __result = Has(instance._buttons, TasButtons.MenuCancel) ||
                           Has(instance._buttons, TasButtons.MenuPause);
                return false;
            }
            __result = false;
            return false;
        }

        /// <summary>
        /// Compares the applied buttons with the history ComputeMenuEdges keeps; pause is not
        /// included for cancel here.
        /// </summary>
        private static bool BaseInputButtonUpPrefix(string buttonName, ref bool __result)
        {
            InputPatcher instance = Instance;
            if (instance == null || !instance.BlockLegacyInput())
            {
                return true;
            }
            string name = buttonName ?? string.Empty;
            if (IsSubmit(name))
            {
                __result = !Has(instance._buttons, TasButtons.MenuConfirm) && instance._menuConfirmWasDown;
                return false;
            }
            if (IsCancel(name))
            {
                __result = !Has(instance._buttons, TasButtons.MenuCancel) && instance._menuCancelWasDown;
                return false;
            }
            __result = false;
            return false;
        }

        /// <summary>
        /// Looks up the BaseInput overload that takes one string, matching the prefixes' axisName
        /// and buttonName parameters.
        /// </summary>
        private static MethodInfo FindBaseInputMethod(string name)
        {
            try
            {
                return typeof(BaseInput).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
            }
            catch (AmbiguousMatchException)
            {
                return null;
            }
        }

        /// <summary>
        /// Exact, case-sensitive matches.
        /// </summary>
        private static bool IsSubmit(string name)
        {
            return name == "Submit" || name == "Confirm" || name == "MenuSubmit";
        }

        private static bool IsCancel(string name)
        {
            return name == "Cancel" || name == "Back" || name == "MenuCancel";
        }

        public string Describe()
        {
            // Accessors exist only after ApplyActionStates has run, so before that the count reads
            // 0/29.
            int resolved = 0;
            foreach (KeyValuePair<string, ActionAccessor> pair in _accessors)
            {
                if (pair.Value.Resolved)
                {
                    resolved++;
                }
            }
            return "TAS input: " + (_active ? "active" : "idle") +
                ", actions resolved " + resolved + "/" + AllActionButtons.Length +
                ", InputSystem " + (Keyboard.current != null ? "keyboard ok" : "no keyboard") +
                ", camera patch " + (_cameraPatched ? "yes" : "no") +
                ", legacy UI patch " + (_legacyUiPatched ? "yes" : "no");
        }

        // ---- Action table ----------------------------------------------------

        private struct ActionBinding
        {
            /// <summary>
            /// Action is a map/action path passed to FindAction; a null Part means a plain binding,
            /// otherwise it names a composite part such as "up" of Movement/Move.
            /// </summary>
            public TasButtons Flag;
            public string Action;
            public string Part;

            public ActionBinding(TasButtons flag, string action, string part)
            {
                Flag = flag;
                Action = action;
                Part = part;
            }
        }

        /// <summary>
        /// Cached reflection lookup for one game action, held per InputSource in _accessors; the
        /// members are set only once Resolved is true.
        /// </summary>
        private sealed class ActionAccessor
        {
            /// <summary>
            /// Starts as the first candidate name and becomes the candidate actually found; used in
            /// log messages.
            /// </summary>
            public string Name;
            public MemberInfo SourceMember;
            public MemberInfo PressedMember;
            public MemberInfo PerformedMember;
            public bool Resolved;
        }

        /// <summary>
        /// One entry per logical action, 29 in all, each naming an action path in the game's asset
        /// and, for movement, a composite part.
        /// </summary>
        private static readonly ActionBinding[] ActionBindings = new ActionBinding[]
        {
            new ActionBinding(TasButtons.Forward, "Movement/Move", "up"),
            new ActionBinding(TasButtons.Back, "Movement/Move", "down"),
            new ActionBinding(TasButtons.Left, "Movement/Move", "left"),
            new ActionBinding(TasButtons.Right, "Movement/Move", "right"),
            new ActionBinding(TasButtons.Jump, "Movement/Jump", null),
            new ActionBinding(TasButtons.Slide, "Movement/Slide", null),
            new ActionBinding(TasButtons.Dash, "Movement/Dodge", null),
            new ActionBinding(TasButtons.Fire1, "Weapon/PrimaryFire", null),
            new ActionBinding(TasButtons.Fire2, "Weapon/SecondaryFire", null),
            new ActionBinding(TasButtons.Punch, "Fist/Punch", null),
            new ActionBinding(TasButtons.Whiplash, "Fist/Hook", null),
            new ActionBinding(TasButtons.Slot1, "Weapon/Revolver", null),
            new ActionBinding(TasButtons.Slot2, "Weapon/Shotgun", null),
            new ActionBinding(TasButtons.Slot3, "Weapon/Nailgun", null),
            new ActionBinding(TasButtons.Slot4, "Weapon/Railcannon", null),
            new ActionBinding(TasButtons.Slot5, "Weapon/Rocket Launcher", null),
            new ActionBinding(TasButtons.Slot6, "Weapon/Spawner Arm", null),
            new ActionBinding(TasButtons.FistChange, "Fist/ChangeFist", null),
            new ActionBinding(TasButtons.FistFeedbacker, "Fist/PunchFeedbacker", null),
            new ActionBinding(TasButtons.FistKnuckleblaster, "Fist/PunchKnuckleblaster", null),
            new ActionBinding(TasButtons.WeaponNext, "Weapon/NextWeapon", null),
            new ActionBinding(TasButtons.WeaponPrev, "Weapon/PreviousWeapon", null),
            new ActionBinding(TasButtons.WeaponLast, "Weapon/LastUsedWeapon", null),
            new ActionBinding(TasButtons.VariationNext, "Weapon/NextVariation", null),
            new ActionBinding(TasButtons.VariationPrev, "Weapon/PreviousVariation", null),
            new ActionBinding(TasButtons.Variant1, "Weapon/VariationSlot1", null),
            new ActionBinding(TasButtons.Variant2, "Weapon/VariationSlot2", null),
            new ActionBinding(TasButtons.Variant3, "Weapon/VariationSlot3", null),
            new ActionBinding(TasButtons.Stats, "HUD/Stats", null)
        };

        // Candidate member names on the game's InputSource, per action.
        private static readonly Dictionary<TasButtons, string[]> ActionNames = new Dictionary<TasButtons, string[]>
        {
            { TasButtons.Forward, new string[] { "W", "Forward", "MoveForward", "Up" } },
            { TasButtons.Back, new string[] { "S", "Back", "MoveBack", "Down" } },
            { TasButtons.Left, new string[] { "A", "Left", "MoveLeft" } },
            { TasButtons.Right, new string[] { "D", "Right", "MoveRight" } },
            { TasButtons.Jump, new string[] { "Jump" } },
            { TasButtons.Slide, new string[] { "Slide" } },
            { TasButtons.Dash, new string[] { "Dodge", "Dash" } },
            { TasButtons.Fire1, new string[] { "Fire1", "Fire", "Shoot" } },
            { TasButtons.Fire2, new string[] { "Fire2", "AltFire", "SecondaryFire" } },
            { TasButtons.Punch, new string[] { "Punch", "Fist" } },
            { TasButtons.Whiplash, new string[] { "Hook", "Whiplash" } },
            { TasButtons.Slot1, new string[] { "Slot1" } },
            { TasButtons.Slot2, new string[] { "Slot2" } },
            { TasButtons.Slot3, new string[] { "Slot3" } },
            { TasButtons.Slot4, new string[] { "Slot4" } },
            { TasButtons.Slot5, new string[] { "Slot5" } },
            { TasButtons.Slot6, new string[] { "Slot6" } },
            { TasButtons.FistChange, new string[] { "ChangeFist" } },
            { TasButtons.FistFeedbacker, new string[] { "PunchFeedbacker" } },
            { TasButtons.FistKnuckleblaster, new string[] { "PunchKnuckleblaster" } },
            { TasButtons.WeaponNext, new string[] { "NextWeapon" } },
            { TasButtons.WeaponPrev, new string[] { "PrevWeapon" } },
            { TasButtons.WeaponLast, new string[] { "LastWeapon" } },
            { TasButtons.VariationNext, new string[] { "NextVariation" } },
            { TasButtons.VariationPrev, new string[] { "PreviousVariation" } },
            { TasButtons.Variant1, new string[] { "SelectVariant1" } },
            { TasButtons.Variant2, new string[] { "SelectVariant2" } },
            { TasButtons.Variant3, new string[] { "SelectVariant3" } },
            { TasButtons.Stats, new string[] { "Stats" } }
        };

        /// <summary>
        /// Iteration order for reading and writing actions; it holds the same 29 flags as
        /// ActionBindings, each with an ActionNames entry.
        /// </summary>
        private static readonly TasButtons[] AllActionButtons = new TasButtons[]
        {
            TasButtons.Forward, TasButtons.Back, TasButtons.Left, TasButtons.Right,
            TasButtons.Jump, TasButtons.Slide, TasButtons.Dash,
            TasButtons.Fire1, TasButtons.Fire2, TasButtons.Punch, TasButtons.Whiplash,
            TasButtons.Slot1, TasButtons.Slot2, TasButtons.Slot3,
            TasButtons.Slot4, TasButtons.Slot5, TasButtons.Slot6,
            TasButtons.FistChange, TasButtons.FistFeedbacker, TasButtons.FistKnuckleblaster,
            TasButtons.WeaponNext, TasButtons.WeaponPrev, TasButtons.WeaponLast,
            TasButtons.VariationNext, TasButtons.VariationPrev,
            TasButtons.Variant1, TasButtons.Variant2, TasButtons.Variant3,
            TasButtons.Stats
        };

        /// <summary>
        /// ReadHeldSlotRaw returns the index plus one as the slot digit, so this order fixes which
        /// digit each slot reports.
        /// </summary>
        private static readonly TasButtons[] SlotButtons = new TasButtons[]
        {
            TasButtons.Slot1, TasButtons.Slot2, TasButtons.Slot3,
            TasButtons.Slot4, TasButtons.Slot5, TasButtons.Slot6
        };
    }
}
