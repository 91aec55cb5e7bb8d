// Stand-in for the Input System's controls (UnityEngine.InputSystem[.Controls]): named values on a device.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal readonly List<InputControl> children = new List<InputControl>();
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        public InputControl parent { get; internal set; }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;
        public override string ToString() => path;

        internal T Add<T>(T child, string childName) where T : InputControl
        {
            child.name = childName;
            child.parent = this;
            child.device = this as InputDevice ?? device;
            children.Add(child);
            return child;
        }

        // Path relative to this control, "a" or "scroll/up"; case-insensitive as in Unity.
        public TControl TryGetChildControl<TControl>(string path) where TControl : InputControl
        {
            InputControl at = this;
            foreach (string part in path.Split('/'))
            {
                InputControl next = null;
                foreach (InputControl c in at.children)
                    if (string.Equals(c.name, part, StringComparison.OrdinalIgnoreCase)) { next = c; break; }
                if (next == null) return null;
                at = next;
            }
            return at as TControl;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float value;
        internal Func<float> read;
        public override float ReadValue() => read != null ? read() : value;
    }

    public class ButtonControl : AxisControl
    {
        internal int pressUpdate = -1, releaseUpdate = -1;
        public bool isPressed => ReadValue() >= 0.5f;
        public bool wasPressedThisFrame => pressUpdate == InputSystem.updateCount;

        internal void Set(bool down)
        {
            if (down == (value >= 0.5f)) return;
            value = down ? 1f : 0f;
            if (down) pressUpdate = InputSystem.updateCount; else releaseUpdate = InputSystem.updateCount;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        public readonly AxisControl x, y;

        public Vector2Control()
        {
            x = Add(new AxisControl { read = () => value.x }, "x");
            y = Add(new AxisControl { read = () => value.y }, "y");
            // Every Vector2Control here, mouse position included, gets up/down/left/right
            // children, while in Unity a plain Vector2Control has only x and y.
            Add(new ButtonControl { read = () => Mathf.Max(0f, value.y) }, "up");
            Add(new ButtonControl { read = () => Mathf.Max(0f, -value.y) }, "down");
            Add(new ButtonControl { read = () => Mathf.Max(0f, -value.x) }, "left");
            Add(new ButtonControl { read = () => Mathf.Max(0f, value.x) }, "right");
        }

        public override Vector2 ReadValue() => value;
    }
}
