// Stand-in-only API (not Unity): physical keyboard and mouse events for the host and tests. They are applied to
// Keyboard/Mouse at the next InputSystem.Update() and become that frame's IMGUI events.
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class EngineInput
    {
        const string Shifted = ")!@#$%^&*(", Punct = "`';,./\\[]-=", PunctShift = "~\":<>?|{}_+";
        static int s_LastClickFrame = -100, s_ClickCount;
        static Vector2 s_LastClickPos;

        public static void KeyDown(Key key) => InputSystem.InputSystem.queue.Add(() =>
        {
            Keyboard.current.SetKey(key, true);
            Input.Physical(Input.ToKeyCode(key), true);
            Gui(new Event(EventType.KeyDown, GuiMouse) { keyCode = Input.ToKeyCode(key), character = CharOf(key) });
        });

        public static void KeyUp(Key key) => InputSystem.InputSystem.queue.Add(() =>
        {
            Keyboard.current.SetKey(key, false);
            Input.Physical(Input.ToKeyCode(key), false);
            Gui(new Event(EventType.KeyUp, GuiMouse) { keyCode = Input.ToKeyCode(key) });
        });

        // IMGUI KeyDown events carrying the characters (key codes of ASCII characters are their lower-case codes).
        public static void Type(string text) => InputSystem.InputSystem.queue.Add(() =>
        {
            foreach (char c in text)
            {
                KeyCode code = c == '\n' ? KeyCode.Return : (KeyCode)char.ToLowerInvariant(c);
                if (!System.Enum.IsDefined(typeof(KeyCode), code)) code = KeyCode.None;
                Gui(new Event(EventType.KeyDown, GuiMouse) { keyCode = code, character = c });
            }
        });

        public static void MouseMove(Vector2 guiPosition) => InputSystem.InputSystem.queue.Add(() =>
        {
            Mouse m = Mouse.current;
            Vector2 old = GuiMouse;
            Vector2 p = new Vector2(guiPosition.x, Screen.height - guiPosition.y);
            m.delta.value += p - m.position.value;
            m.position.value = p;
            for (int i = 0; i < m.buttons.Length; i++)
                if (m.buttons[i].isPressed) { Gui(new Event(EventType.MouseDrag, guiPosition) { button = i, delta = guiPosition - old }); break; }
        });

        public static void MouseDelta(Vector2 delta) => InputSystem.InputSystem.queue.Add(() => Mouse.current.delta.value += delta);

        public static void MouseButton(int button, bool down)
        {
            if (button < 0 || button > 4) throw new System.ArgumentOutOfRangeException(nameof(button), "0 left, 1 right, 2 middle, 3 forward, 4 back");
            InputSystem.InputSystem.queue.Add(() => ApplyButton(button, down));
        }

        static void ApplyButton(int button, bool down)
        {
            Mouse m = Mouse.current;
            if (m.buttons[button].isPressed == down) return;
            m.buttons[button].Set(down);
            Input.Physical(KeyCode.Mouse0 + button, down);
            var e = new Event(down ? EventType.MouseDown : EventType.MouseUp, GuiMouse) { button = button, clickCount = 1 };
            if (down)
            {
                // A press counts as a repeat click within 15 frames and 4 pixels of the last one,
                // while Unity's IMGUI uses the system's double-click time and distance.
                bool again = Time.frameCount - s_LastClickFrame <= 15 && (e.screenMouse - s_LastClickPos).sqrMagnitude <= 16f;
                e.clickCount = s_ClickCount = again ? s_ClickCount + 1 : 1;
                s_LastClickFrame = Time.frameCount;
                s_LastClickPos = e.screenMouse;
            }
            Gui(e);
        }

        // y in wheel notches, positive = up (Mouse.scroll gets 120 a notch; the IMGUI delta is 3 lines down per notch).
        public static void Scroll(float y) => InputSystem.InputSystem.queue.Add(() =>
        {
            Mouse.current.scroll.value += new Vector2(0f, y * 120f);
            Gui(new Event(EventType.ScrollWheel, GuiMouse) { delta = new Vector2(0f, -3f * y) });
        });

        public static void Click(Vector2 guiPosition)
        {
            MouseMove(guiPosition);
            MouseButton(0, true);
            MouseButton(0, false);
        }

        internal static Vector2 GuiMouse
        {
            get { Vector2 p = Mouse.current.position.value; return new Vector2(p.x, Screen.height - p.y); }
        }

        static void Gui(Event e)
        {
            Keyboard k = Keyboard.current;
            EventModifiers m = EventModifiers.None;
            if (k[Key.LeftShift].isPressed || k[Key.RightShift].isPressed) m |= EventModifiers.Shift;
            if (k[Key.LeftCtrl].isPressed || k[Key.RightCtrl].isPressed) m |= EventModifiers.Control;
            if (k[Key.LeftAlt].isPressed || k[Key.RightAlt].isPressed) m |= EventModifiers.Alt;
            if (k[Key.LeftMeta].isPressed || k[Key.RightMeta].isPressed) m |= EventModifiers.Command;
            e.modifiers = m;
            Event.pending.Add(e);
        }

        static char CharOf(Key key)
        {
            bool shift = Keyboard.current[Key.LeftShift].isPressed || Keyboard.current[Key.RightShift].isPressed;
            if (key >= Key.A && key <= Key.Z) return (char)((shift ? 'A' : 'a') + (key - Key.A));
            if (key >= Key.Digit1 && key <= Key.Digit0)
            {
                int d = key == Key.Digit0 ? 0 : key - Key.Digit1 + 1;
                return shift ? Shifted[d] : (char)('0' + d);
            }
            if (key >= Key.Numpad0 && key <= Key.Numpad9) return (char)('0' + (key - Key.Numpad0));
            if (key >= Key.Backquote && key <= Key.Equals) return (shift ? PunctShift : Punct)[key - Key.Backquote];
            switch (key)
            {
                case Key.Space: return ' ';
                case Key.Enter: case Key.NumpadEnter: return '\n';
                case Key.Tab: return '\t';
                case Key.NumpadPeriod: return '.';
                case Key.NumpadPlus: return '+';
                case Key.NumpadMinus: return '-';
                case Key.NumpadMultiply: return '*';
                case Key.NumpadDivide: return '/';
            }
            return '\0';
        }

        // Clears devices, queued events, GUI and GL state (for EngineLoop.Reset).
        internal static void ResetAll()
        {
            InputSystem.InputSystem.Reset();
            Input.s_Physical.Clear();
            Event.pending.Clear();
            Event.current = null;
            GUIUtility.Reset();
            GL.Reset();
            Screen.Reset();
            Cursor.Reset();
            s_LastClickFrame = -100;
        }
    }
}
