// Stand-in for Unity's IMGUI Event (UnityEngine): the event each OnGUI pass handles; input events come from
// EngineInput through the frame's input update.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// The values match Unity's, but the drag-and-drop, command, context-click and mouse
    /// enter/leave window types are absent.
    /// </summary>
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Ignore = 11, Used = 12,
    }

    /// <summary>
    /// Unity also has Numeric (16) and FunctionKey (64), which this enum lacks.
    /// </summary>
    [System.Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, CapsLock = 32 }

    public enum FocusType { Keyboard = 1, Passive = 2 }

    public sealed class Event
    {
        internal static readonly List<Event> pending = new List<Event>();
        internal Vector2 screenMouse;

        public static Event current { get; set; }
        public EventType type { get; set; }
        public EventType rawType { get; private set; }
        // In the coordinates of the current group, scroll view or window, as in Unity.
        public Vector2 mousePosition { get => GUI.Unproject(screenMouse) - GUI.ClipOffset; set => screenMouse = GUI.matrix.MultiplyPoint3x4(value + GUI.ClipOffset); }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.MouseMove;

        public Event() { }
        public Event(Event other)
        {
            type = rawType = other.type; screenMouse = other.screenMouse; delta = other.delta; button = other.button;
            keyCode = other.keyCode; character = other.character; modifiers = other.modifiers; clickCount = other.clickCount;
        }

        internal Event(EventType type, Vector2 screenMouse) { this.type = rawType = type; this.screenMouse = screenMouse; }

        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }

        // While a control holds the mouse, other controls see mouse events as Ignore.
        public EventType GetTypeForControl(int controlID)
        {
            if (GUIUtility.hotControl == 0 || GUIUtility.hotControl == controlID || !isMouse) return type;
            return EventType.Ignore;
        }

        public override string ToString() => type + (isKey ? " " + keyCode + " '" + character + "'" : " " + mousePosition);
    }
}
