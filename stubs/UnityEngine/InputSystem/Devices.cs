// Stand-in for the Input System's devices (UnityEngine.InputSystem): one Keyboard and one Mouse holding real state.
using System;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        public int deviceId { get; internal set; }
        /// <summary>
        /// Fixed at true here; in Unity these follow whether the device is really added to the
        /// system and enabled.
        /// </summary>
        public bool added => true;
        public bool enabled => true;
        internal virtual void Reset() { }
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Never null here, unlike Unity, where current is null while no keyboard is present.
        /// </summary>
        public static Keyboard current => InputSystem.keyboard;
        readonly KeyControl[] _keys = new KeyControl[(int)Key.IMESelected + 1];
        public ButtonControl anyKey { get; }

        public Keyboard()
        {
            name = "Keyboard";
            // The id is fixed here, while Unity assigns device ids when devices are added.
            deviceId = 1;
            anyKey = Add(new ButtonControl(), "anyKey");
            for (Key k = Key.Space; k <= Key.IMESelected; k++)
            {
                string s = k.ToString();
                s = s.StartsWith("Digit") ? s.Substring(5) : char.ToLowerInvariant(s[0]) + s.Substring(1);
                _keys[(int)k] = Add(new KeyControl { keyCode = k }, s);
            }
        }

        public KeyControl this[Key key] => key > Key.None && key <= Key.IMESelected ? _keys[(int)key]
            : throw new ArgumentOutOfRangeException(nameof(key));

        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];

        internal void SetKey(Key key, bool down)
        {
            this[key].Set(down);
            bool any = false;
            for (int i = 1; i < _keys.Length && !any; i++) any = _keys[i].isPressed;
            anyKey.Set(any);
        }

        internal void Apply(ref KeyboardState state)
        {
            for (Key k = Key.Space; k <= Key.IMESelected; k++) SetKey(k, state.Get(k));
        }

        internal override void Reset()
        {
            for (Key k = Key.Space; k <= Key.IMESelected; k++) { _keys[(int)k].value = 0f; _keys[(int)k].pressUpdate = _keys[(int)k].releaseUpdate = -1; }
            anyKey.value = 0f;
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current => InputSystem.mouse;
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        internal ButtonControl[] buttons;

        public Mouse()
        {
            name = "Mouse";
            deviceId = 2;
            position = Add(new Vector2Control(), "position");
            delta = Add(new Vector2Control(), "delta");
            scroll = Add(new Vector2Control(), "scroll");
            leftButton = Add(new ButtonControl(), "leftButton");
            rightButton = Add(new ButtonControl(), "rightButton");
            middleButton = Add(new ButtonControl(), "middleButton");
            forwardButton = Add(new ButtonControl(), "forwardButton");
            backButton = Add(new ButtonControl(), "backButton");
            buttons = new[] { leftButton, rightButton, middleButton, forwardButton, backButton };
        }

        // Moves the pointer at once (no delta), as the OS cursor warp does.
        public void WarpCursorPosition(Vector2 position) => this.position.value = position;

        // Delta and scroll add up over the events of one update (they are reset when it starts).
        internal void Apply(ref MouseState state)
        {
            position.value = state.position;
            delta.value += state.delta;
            scroll.value += state.scroll;
            for (int i = 0; i < buttons.Length; i++) buttons[i].Set((state.buttons & (1 << i)) != 0);
        }

        internal override void Reset()
        {
            position.value = delta.value = scroll.value = Vector2.zero;
            foreach (ButtonControl b in buttons) { b.value = 0f; b.pressUpdate = b.releaseUpdate = -1; }
        }
    }
}
