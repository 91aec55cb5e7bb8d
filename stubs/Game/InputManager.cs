// Stand-in for the game's InputManager (Assembly-CSharp): an action asset bound to keyboard and mouse, and per-action states the player code reads.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

// One action (or one part of the Move composite) as the game reads it; IsPressed and PerformedFrame are writable.
public class InputActionState
{
    public InputAction Action;
    public string Part;
    public bool IsPressed;
    public int PerformedFrame = -1;
    public int CanceledFrame = -1;

    public bool WasPerformedThisFrame { get { return PerformedFrame == Time.frameCount; } }

    // Reads the bound controls (composite part or plain bindings) and stamps the press and release frames.
    public void Refresh()
    {
        bool now = false;
        foreach (InputBinding b in Action.bindings)
        {
            if (b.isComposite || b.isPartOfComposite != (Part != null)) continue;
            if (Part != null && !string.Equals(b.name, Part, System.StringComparison.OrdinalIgnoreCase)) continue;
            now |= Control(b.effectivePath) is ButtonControl c && c.isPressed;
        }
        if (now && !IsPressed) PerformedFrame = Time.frameCount;
        if (!now && IsPressed) CanceledFrame = Time.frameCount;
        IsPressed = now;
    }

    // "<Keyboard>/w", "<Mouse>/leftButton": the device's control, or null.
    static InputControl Control(string path)
    {
        int slash = path == null ? -1 : path.IndexOf('/');
        if (slash < 0) return null;
        string device = path.Substring(0, slash), rest = path.Substring(slash + 1);
        if (device == "<Keyboard>" && Keyboard.current != null) return Keyboard.current.TryGetChildControl<InputControl>(rest);
        if (device == "<Mouse>" && Mouse.current != null) return Mouse.current.TryGetChildControl<InputControl>(rest);
        return null;
    }
}

public class GameInputActions
{
    public InputActionAsset asset { get; private set; }
    public GameInputActions(InputActionAsset asset) { this.asset = asset; }
}

public class PlayerInput
{
    public GameInputActions Actions;
    public InputActionState W, S, A, D, Jump, Slide, Dodge, Fire1, Fire2, Punch, Hook,
        Slot1, Slot2, Slot3, Slot4, Slot5, Slot6, ChangeFist, PunchFeedbacker, PunchKnuckleblaster,
        NextWeapon, PrevWeapon, LastWeapon, NextVariation, PreviousVariation,
        SelectVariant1, SelectVariant2, SelectVariant3, Stats, Pause;
    public readonly List<InputActionState> All = new List<InputActionState>();
}

[DefaultExecutionOrder(-31000)]
public class InputManager : MonoSingleton<InputManager>
{
    // member, "Map/Action", composite part, default control, legacy key
    static readonly object[][] Table =
    {
        new object[] { "W", "Movement/Move", "up", "<Keyboard>/w", KeyCode.W },
        new object[] { "S", "Movement/Move", "down", "<Keyboard>/s", KeyCode.S },
        new object[] { "A", "Movement/Move", "left", "<Keyboard>/a", KeyCode.A },
        new object[] { "D", "Movement/Move", "right", "<Keyboard>/d", KeyCode.D },
        new object[] { "Jump", "Movement/Jump", null, "<Keyboard>/space", KeyCode.Space },
        new object[] { "Slide", "Movement/Slide", null, "<Keyboard>/leftCtrl", KeyCode.LeftControl },
        new object[] { "Dodge", "Movement/Dodge", null, "<Keyboard>/leftShift", KeyCode.LeftShift },
        new object[] { "Fire1", "Weapon/PrimaryFire", null, "<Mouse>/leftButton", KeyCode.Mouse0 },
        new object[] { "Fire2", "Weapon/SecondaryFire", null, "<Mouse>/rightButton", KeyCode.Mouse1 },
        new object[] { "Punch", "Fist/Punch", null, "<Keyboard>/f", KeyCode.F },
        new object[] { "Hook", "Fist/Hook", null, "<Keyboard>/e", KeyCode.E },
        new object[] { "Slot1", "Weapon/Revolver", null, "<Keyboard>/1", KeyCode.Alpha1 },
        new object[] { "Slot2", "Weapon/Shotgun", null, "<Keyboard>/2", KeyCode.Alpha2 },
        new object[] { "Slot3", "Weapon/Nailgun", null, "<Keyboard>/3", KeyCode.Alpha3 },
        new object[] { "Slot4", "Weapon/Railcannon", null, "<Keyboard>/4", KeyCode.Alpha4 },
        new object[] { "Slot5", "Weapon/Rocket Launcher", null, "<Keyboard>/5", KeyCode.Alpha5 },
        new object[] { "Slot6", "Weapon/Spawner Arm", null, "<Keyboard>/6", KeyCode.Alpha6 },
        new object[] { "ChangeFist", "Fist/ChangeFist", null, "<Keyboard>/g", KeyCode.G },
        new object[] { "PunchFeedbacker", "Fist/PunchFeedbacker", null, null, KeyCode.None },
        new object[] { "PunchKnuckleblaster", "Fist/PunchKnuckleblaster", null, null, KeyCode.None },
        new object[] { "NextWeapon", "Weapon/NextWeapon", null, "<Mouse>/scroll/up", KeyCode.None },
        new object[] { "PrevWeapon", "Weapon/PreviousWeapon", null, "<Mouse>/scroll/down", KeyCode.None },
        new object[] { "LastWeapon", "Weapon/LastUsedWeapon", null, "<Keyboard>/q", KeyCode.Q },
        new object[] { "NextVariation", "Weapon/NextVariation", null, null, KeyCode.None },
        new object[] { "PreviousVariation", "Weapon/PreviousVariation", null, null, KeyCode.None },
        new object[] { "SelectVariant1", "Weapon/VariationSlot1", null, null, KeyCode.None },
        new object[] { "SelectVariant2", "Weapon/VariationSlot2", null, null, KeyCode.None },
        new object[] { "SelectVariant3", "Weapon/VariationSlot3", null, null, KeyCode.None },
        new object[] { "Stats", "HUD/Stats", null, "<Keyboard>/tab", KeyCode.Tab },
        new object[] { "Pause", "UI/Pause", null, "<Keyboard>/escape", KeyCode.Escape },
    };

    public PlayerInput InputSource;
    public InputActionAsset defaultActions;
    public Dictionary<string, KeyCode> inputsDictionary = new Dictionary<string, KeyCode>();

    protected override void Awake()
    {
        base.Awake();
        defaultActions = ScriptableObject.CreateInstance<InputActionAsset>();
        InputSource = new PlayerInput { Actions = new GameInputActions(defaultActions) };
        var composite = default(InputActionSetupExtensions.CompositeSyntax);
        foreach (object[] row in Table)
        {
            string member = (string)row[0], path = (string)row[1], part = (string)row[2], control = (string)row[3];
            int slash = path.IndexOf('/');
            InputActionMap map = defaultActions.FindActionMap(path.Substring(0, slash)) ?? defaultActions.AddActionMap(path.Substring(0, slash));
            InputAction action = map.FindAction(path.Substring(slash + 1));
            if (action == null)
            {
                action = map.AddAction(path.Substring(slash + 1), part != null ? InputActionType.Value : InputActionType.Button);
                if (part != null) composite = action.AddCompositeBinding("2DVector");
            }
            if (control != null)
            {
                if (part != null) composite.With(part, control);
                else action.AddBinding(control);
            }
            var state = new InputActionState { Action = action, Part = part };
            typeof(PlayerInput).GetField(member).SetValue(InputSource, state);
            InputSource.All.Add(state);
            if ((KeyCode)row[4] != KeyCode.None) inputsDictionary[member] = (KeyCode)row[4];
        }
        defaultActions.Enable();
    }

    // Runs before the plug-in (-30000) so a value it writes this frame is the one the game reads.
    private void Update()
    {
        foreach (InputActionState state in InputSource.All) state.Refresh();
    }
}
