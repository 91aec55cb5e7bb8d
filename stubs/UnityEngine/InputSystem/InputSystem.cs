// Stand-in for the Input System's update and event queue (UnityEngine.InputSystem, .LowLevel, .Utilities):
// queued state events land in the devices at the next InputSystem.Update().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        internal static Keyboard keyboard = new Keyboard();
        internal static Mouse mouse = new Mouse();
        internal static readonly List<Action> queue = new List<Action>();
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static bool _inBeforeUpdate;

        public static event Action onBeforeUpdate;
        public static event Action onAfterUpdate;
        public static int updateCount { get; private set; }
        internal static double now => clock.Elapsed.TotalSeconds;

        /// <summary>
        /// The time argument is ignored here, unlike Unity, which stamps the event with it. The
        /// current time is read from the clock instead when the update runs.
        /// </summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            object boxed = state;
            queue.Add(() =>
            {
                if (boxed is KeyboardState k && device is Keyboard kb) kb.Apply(ref k);
                else if (boxed is MouseState m && device is Mouse ms) ms.Apply(ref m);
                else throw new ArgumentException(typeof(TState).Name + " does not fit " + device.name);
            });
        }

        // One input update: onBeforeUpdate (not re-entered when called from inside it), then every queued event.
        public static void Update()
        {
            // This Update always processes the queue, while Unity's manual InputSystem.Update() is
            // meant for the ProcessEventsManually update mode.
            if (!_inBeforeUpdate)
            {
                _inBeforeUpdate = true;
                try { onBeforeUpdate?.Invoke(); }
                finally { _inBeforeUpdate = false; }
            }
            updateCount++;
            InputState.currentTime = now;
            mouse.delta.value = mouse.scroll.value = Vector2.zero;
            while (queue.Count > 0)
            {
                Action e = queue[0];
                queue.RemoveAt(0);
                e();
                for (int i = 0; i < enabledActions.Count; i++) enabledActions[i].Evaluate();
            }
            onAfterUpdate?.Invoke();
        }

        internal static void Reset()
        {
            queue.Clear();
            enabledActions.Clear();
            keyboard.Reset();
            mouse.Reset();
        }

        // "<Keyboard>/w", "<Mouse>/scroll/up", "/Keyboard/w": the control or null.
        internal static InputControl FindControl(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            int slash = path.IndexOf('/', 1);
            if (slash < 0) return null;
            string dev = path.Substring(0, slash).Trim('<', '>', '/');
            InputDevice device = dev.Equals("Keyboard", StringComparison.OrdinalIgnoreCase) ? keyboard
                : dev.Equals("Mouse", StringComparison.OrdinalIgnoreCase) || dev.Equals("Pointer", StringComparison.OrdinalIgnoreCase) ? mouse : (InputDevice)null;
            return device?.TryGetChildControl<InputControl>(path.Substring(slash + 1));
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo { }

    public static class InputState
    {
        public static double currentTime { get; internal set; }
    }

    public unsafe struct KeyboardState : IInputStateTypeInfo
    {
        public fixed byte keys[14];

        public KeyboardState(params Key[] pressedKeys) : this()
        {
            foreach (Key k in pressedKeys) Set(k, true);
        }

        public void Set(Key key, bool state)
        {
            fixed (byte* b = keys)
            {
                if (state) b[(int)key >> 3] |= (byte)(1 << ((int)key & 7));
                else b[(int)key >> 3] &= (byte)~(1 << ((int)key & 7));
            }
        }

        public void Press(Key key, bool state = true) => Set(key, state);

        public bool Get(Key key)
        {
            fixed (byte* b = keys) return (b[(int)key >> 3] & (1 << ((int)key & 7))) != 0;
        }
    }

    public enum MouseButton { Left, Right, Middle, Forward, Back }

    public struct MouseState : IInputStateTypeInfo
    {
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            if (state) buttons |= (ushort)(1 << (int)button); else buttons &= (ushort)~(1 << (int)button);
            return this;
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] _array;
        public ReadOnlyArray(TValue[] array) { _array = array; }
        public int Count => _array?.Length ?? 0;
        public TValue this[int index] => _array[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_array ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
