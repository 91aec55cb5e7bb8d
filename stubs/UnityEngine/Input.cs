// Stand-in for Unity's legacy Input class (UnityEngine): reads the physical keyboard and mouse that EngineInput feeds.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Input
    {
        static readonly Dictionary<Key, KeyCode> s_ToCode = new Dictionary<Key, KeyCode>();

        static Input()
        {
            for (int i = 0; i < 26; i++) Map(KeyCode.A + i, Key.A + i);
            for (int i = 0; i < 9; i++) Map(KeyCode.Alpha1 + i, Key.Digit1 + i);
            for (int i = 0; i < 10; i++) Map(KeyCode.Keypad0 + i, Key.Numpad0 + i);
            for (int i = 0; i < 12; i++) Map(KeyCode.F1 + i, Key.F1 + i);
            Map(KeyCode.Alpha0, Key.Digit0); Map(KeyCode.Space, Key.Space); Map(KeyCode.Return, Key.Enter);
            Map(KeyCode.Tab, Key.Tab); Map(KeyCode.BackQuote, Key.Backquote); Map(KeyCode.Quote, Key.Quote);
            Map(KeyCode.Semicolon, Key.Semicolon); Map(KeyCode.Comma, Key.Comma); Map(KeyCode.Period, Key.Period);
            Map(KeyCode.Slash, Key.Slash); Map(KeyCode.Backslash, Key.Backslash); Map(KeyCode.LeftBracket, Key.LeftBracket);
            Map(KeyCode.RightBracket, Key.RightBracket); Map(KeyCode.Minus, Key.Minus); Map(KeyCode.Equals, Key.Equals);
            Map(KeyCode.LeftShift, Key.LeftShift); Map(KeyCode.RightShift, Key.RightShift); Map(KeyCode.LeftAlt, Key.LeftAlt);
            Map(KeyCode.RightAlt, Key.RightAlt); Map(KeyCode.LeftControl, Key.LeftCtrl); Map(KeyCode.RightControl, Key.RightCtrl);
            Map(KeyCode.LeftWindows, Key.LeftMeta); Map(KeyCode.RightWindows, Key.RightMeta); Map(KeyCode.Menu, Key.ContextMenu);
            Map(KeyCode.Escape, Key.Escape); Map(KeyCode.LeftArrow, Key.LeftArrow); Map(KeyCode.RightArrow, Key.RightArrow);
            Map(KeyCode.UpArrow, Key.UpArrow); Map(KeyCode.DownArrow, Key.DownArrow); Map(KeyCode.Backspace, Key.Backspace);
            Map(KeyCode.PageDown, Key.PageDown); Map(KeyCode.PageUp, Key.PageUp); Map(KeyCode.Home, Key.Home);
            Map(KeyCode.End, Key.End); Map(KeyCode.Insert, Key.Insert); Map(KeyCode.Delete, Key.Delete);
            Map(KeyCode.CapsLock, Key.CapsLock); Map(KeyCode.Numlock, Key.NumLock); Map(KeyCode.Print, Key.PrintScreen);
            Map(KeyCode.ScrollLock, Key.ScrollLock); Map(KeyCode.Pause, Key.Pause); Map(KeyCode.KeypadEnter, Key.NumpadEnter);
            Map(KeyCode.KeypadDivide, Key.NumpadDivide); Map(KeyCode.KeypadMultiply, Key.NumpadMultiply);
            Map(KeyCode.KeypadPlus, Key.NumpadPlus); Map(KeyCode.KeypadMinus, Key.NumpadMinus);
            Map(KeyCode.KeypadPeriod, Key.NumpadPeriod); Map(KeyCode.KeypadEquals, Key.NumpadEquals);
        }

        static void Map(KeyCode code, Key key) { s_ToCode[key] = code; }
        internal static KeyCode ToKeyCode(Key key) => s_ToCode.TryGetValue(key, out KeyCode c) ? c : KeyCode.None;

        // Legacy input reads the physical devices (what EngineInput feeds): held, down frame, up frame per key
        // code. As in Unity, state events queued through the Input System (the plug-in's injection) never reach it.
        internal static readonly Dictionary<KeyCode, int[]> s_Physical = new Dictionary<KeyCode, int[]>();

        internal static void Physical(KeyCode code, bool down)
        {
            if (!s_Physical.TryGetValue(code, out int[] p)) s_Physical[code] = p = new[] { 0, -1, -1 };
            if ((p[0] == 1) == down) return;
            p[0] = down ? 1 : 0;
            p[down ? 1 : 2] = Time.frameCount;
        }

        static int[] State(KeyCode code) => s_Physical.TryGetValue(code, out int[] p) ? p : new[] { 0, -1, -1 };

        static KeyCode MouseCode(int button) =>
            button >= 0 && button < 5 ? KeyCode.Mouse0 + button : throw new ArgumentException("Invalid mouse button index.");

        public static bool GetKey(KeyCode key) => State(key)[0] == 1;
        public static bool GetKeyDown(KeyCode key) => State(key)[1] == Time.frameCount;
        public static bool GetMouseButtonDown(int button) => GetKeyDown(MouseCode(button));
        public static Vector3 mousePosition => Mouse.current.position.ReadValue();
        public static bool anyKey { get { foreach (int[] p in s_Physical.Values) if (p[0] == 1) return true; return false; } }

        static float Pair(KeyCode plus, KeyCode plus2, KeyCode minus, KeyCode minus2) =>
            (GetKey(plus) || GetKey(plus2) ? 1f : 0f) - (GetKey(minus) || GetKey(minus2) ? 1f : 0f);

        // The default Input Manager axes: mouse axes are pixels * 0.1, the wheel 0.1 a notch.
        public static float GetAxisRaw(string axisName)
        {
            // Only these five axes with fixed keys are known here, while Unity reads whatever axes
            // the project's Input Manager defines and throws this same exception only for names
            // missing from it.
            switch (axisName)
            {
                case "Mouse X": return Mouse.current.delta.ReadValue().x * 0.1f;
                case "Mouse Y": return Mouse.current.delta.ReadValue().y * 0.1f;
                case "Mouse ScrollWheel": return Mouse.current.scroll.ReadValue().y / 1200f;
                case "Horizontal": return Pair(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return Pair(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow);
            }
            throw new ArgumentException("Input Axis " + axisName + " is not setup.");
        }

        // The default Input Manager buttons.
        public static bool GetButtonDown(string buttonName)
        {
            // Only these five buttons with fixed keys are known here, while Unity takes the
            // buttons and their keys from the project's Input Manager settings.
            switch (buttonName)
            {
                case "Submit": return GetKeyDown(KeyCode.Return) || GetKeyDown(KeyCode.KeypadEnter) || GetKeyDown(KeyCode.Space);
                case "Cancel": return GetKeyDown(KeyCode.Escape);
                case "Jump": return GetKeyDown(KeyCode.Space);
                case "Fire1": return GetKeyDown(KeyCode.LeftControl) || GetKeyDown(KeyCode.Mouse0);
                case "Fire2": return GetKeyDown(KeyCode.LeftAlt) || GetKeyDown(KeyCode.Mouse1);
            }
            throw new ArgumentException("Input Button " + buttonName + " is not setup.");
        }
    }
}
