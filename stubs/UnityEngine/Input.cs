// Stand-in for Unity's legacy Input class (UnityEngine): reads the same Keyboard/Mouse state as the Input System.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static class Input
    {
        static readonly Dictionary<KeyCode, Key> s_ToKey = new Dictionary<KeyCode, Key>();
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

        static void Map(KeyCode code, Key key) { s_ToKey[code] = key; s_ToCode[key] = code; }
        internal static KeyCode ToKeyCode(Key key) => s_ToCode.TryGetValue(key, out KeyCode c) ? c : KeyCode.None;

        static ButtonControl Control(KeyCode code)
        {
            if (code >= KeyCode.Mouse0 && code <= KeyCode.Mouse4) return Mouse.current.buttons[code - KeyCode.Mouse0];
            return s_ToKey.TryGetValue(code, out Key key) ? Keyboard.current[key] : null;
        }

        static ButtonControl MouseControl(int button) =>
            button >= 0 && button < 5 ? Mouse.current.buttons[button] : throw new ArgumentException("Invalid mouse button index.");

        public static bool GetKey(KeyCode key) => Control(key)?.isPressed ?? false;
        public static bool GetKeyDown(KeyCode key) => Control(key)?.wasPressedThisFrame ?? false;
        public static bool GetKeyUp(KeyCode key) => Control(key)?.wasReleasedThisFrame ?? false;
        public static bool GetMouseButton(int button) => MouseControl(button).isPressed;
        public static bool GetMouseButtonDown(int button) => MouseControl(button).wasPressedThisFrame;
        public static bool GetMouseButtonUp(int button) => MouseControl(button).wasReleasedThisFrame;
        public static Vector3 mousePosition => Mouse.current.position.ReadValue();
        public static bool anyKey => Keyboard.current.anyKey.isPressed || Array.Exists(Mouse.current.buttons, b => b.isPressed);
        public static bool anyKeyDown => Keyboard.current.anyKey.wasPressedThisFrame || Array.Exists(Mouse.current.buttons, b => b.wasPressedThisFrame);

        static float Pair(KeyCode plus, KeyCode plus2, KeyCode minus, KeyCode minus2) =>
            (GetKey(plus) || GetKey(plus2) ? 1f : 0f) - (GetKey(minus) || GetKey(minus2) ? 1f : 0f);

        // The default Input Manager axes: mouse axes are pixels * 0.1, the wheel 0.1 a notch.
        public static float GetAxisRaw(string axisName)
        {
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
