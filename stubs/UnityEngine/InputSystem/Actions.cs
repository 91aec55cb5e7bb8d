// Stand-in for the Input System's actions (UnityEngine.InputSystem): assets, maps, actions and bindings resolved
// against the Keyboard and Mouse state, re-evaluated after every input event.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button }
    /// <summary>
    /// Only three phases exist here, so phase never reports Started or Canceled as Unity's does.
    /// </summary>
    public enum InputActionPhase { Disabled, Waiting, Performed }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
        public InputBinding(string path, string action = null) : this() { this.path = path; this.action = action; }
        public override string ToString() => (name != null ? name + ":" : "") + effectivePath;
    }

    public sealed class InputAction
    {
        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        bool _pressed;
        int _pressUpdate = -1, _releaseUpdate = -1;

        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(m_Bindings.ToArray());
        public InputActionPhase phase => !enabled ? InputActionPhase.Disabled : _pressed ? InputActionPhase.Performed : InputActionPhase.Waiting;
        public event Action<CallbackContext> started, performed, canceled;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) m_Bindings.Add(new InputBinding(binding, name));
        }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            // The starting state is taken silently, so no callbacks fire when the action is
            // enabled, even if its control is already actuated.
            _pressed = Magnitude(Read()) >= 0.5f;
            InputSystem.enabledActions.Add(this);
        }

        public void Disable()
        {
            // Unlike Unity, which fires canceled when an action that is in progress is disabled,
            // this drops the press without any callback.
            enabled = false;
            _pressed = false;
            InputSystem.enabledActions.Remove(this);
        }

        public bool IsPressed() => enabled && _pressed;

        static float Magnitude(Vector2 v) => Mathf.Sqrt(v.x * v.x + v.y * v.y);

        static Vector2 ReadControl(string path)
        {
            InputControl c = InputSystem.FindControl(path);
            return c is InputControl<float> f ? new Vector2(f.ReadValue(), 0f) : c is InputControl<Vector2> v ? v.ReadValue() : Vector2.zero;
        }

        // The strongest binding wins; composites "2DVector"/"Dpad" (up/down/left/right) and "1DAxis" (negative/positive).
        Vector2 Read()
        {
            Vector2 best = Vector2.zero;
            for (int i = 0; i < m_Bindings.Count; i++)
            {
                InputBinding b = m_Bindings[i];
                if (b.isPartOfComposite) continue;
                Vector2 v = Vector2.zero;
                if (!b.isComposite) v = ReadControl(b.effectivePath);
                else
                {
                    for (int j = i + 1; j < m_Bindings.Count && m_Bindings[j].isPartOfComposite; j++)
                    {
                        float amount = ReadControl(m_Bindings[j].effectivePath).x;
                        switch ((m_Bindings[j].name ?? "").ToLowerInvariant())
                        {
                            case "up": v.y += amount; break;
                            case "down": v.y -= amount; break;
                            case "left": case "negative": v.x -= amount; break;
                            case "right": case "positive": v.x += amount; break;
                        }
                    }
                    float m = Magnitude(v);
                    if (m > 1f) v /= m;
                }
                if (Magnitude(v) > Magnitude(best)) best = v;
            }
            return best;
        }

        internal void Evaluate()
        {
            // The action type is ignored here, so every action acts as a button with a 0.5 press
            // point, and started and performed fire together on the same event. In Unity a button
            // action fires started as soon as its control moves and performed only at the press
            // point, and a value action fires performed on each change.
            bool now = Magnitude(Read()) >= 0.5f;
            if (now == _pressed) return;
            _pressed = now;
            var ctx = new CallbackContext(this);
            if (now)
            {
                _pressUpdate = InputSystem.updateCount;
                started?.Invoke(ctx);
                performed?.Invoke(ctx);
            }
            else
            {
                _releaseUpdate = InputSystem.updateCount;
                canceled?.Invoke(ctx);
            }
        }

        public override string ToString() => (actionMap != null ? actionMap.name + "/" : "") + name;

        /// <summary>
        /// Only the action is carried here; Unity's context also gives the phase, the control and
        /// the value.
        /// </summary>
        public struct CallbackContext
        {
            public InputAction action { get; }
            internal CallbackContext(InputAction action) { this.action = action; }
        }
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> m_Actions = new List<InputAction>();
        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(m_Actions.ToArray());
        public bool enabled => m_Actions.Count > 0 && m_Actions.TrueForAll(a => a.enabled);
        public InputActionMap(string name = null) { this.name = name; }
        public void Enable() { foreach (InputAction a in m_Actions) a.Enable(); }
        public void Disable() { foreach (InputAction a in m_Actions) a.Disable(); }

        public InputAction FindAction(string actionName, bool throwIfNotFound = false)
        {
            InputAction found = m_Actions.Find(a => string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException("No action '" + actionName + "' in map '" + name + "'");
            return found;
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> m_Maps = new List<InputActionMap>();
        public bool enabled => m_Maps.Count > 0 && m_Maps.TrueForAll(m => m.enabled);
        public void Enable() { foreach (InputActionMap m in m_Maps) m.Enable(); }
        public void Disable() { foreach (InputActionMap m in m_Maps) m.Disable(); }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            InputActionMap found = m_Maps.Find(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException("No action map '" + nameOrId + "'");
            return found;
        }

        // "Map/Action", or an action name searched in every map.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = null;
            int slash = actionNameOrId.IndexOf('/');
            if (slash >= 0) found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else foreach (InputActionMap m in m_Maps) if ((found = m.FindAction(actionNameOrId)) != null) break;
            if (found == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "'");
            return found;
        }
    }

    // Building actions in code, as Unity's InputActionSetupExtensions do.
    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            var map = new InputActionMap(name) { asset = asset };
            asset.m_Maps.Add(map);
            return map;
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(name, type, binding) { actionMap = map };
            map.m_Actions.Add(action);
            return action;
        }

        public static BindingSyntax AddBinding(this InputAction action, string path)
        {
            action.m_Bindings.Add(new InputBinding(path, action.name));
            return new BindingSyntax(action);
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite)
        {
            action.m_Bindings.Add(new InputBinding(composite, action.name) { name = composite, isComposite = true });
            return new CompositeSyntax(action);
        }

        public struct BindingSyntax
        {
            readonly InputAction _action;
            internal BindingSyntax(InputAction action) { _action = action; }
            public InputAction action => _action;
        }

        public struct CompositeSyntax
        {
            readonly InputAction _action;
            internal CompositeSyntax(InputAction action) { _action = action; }

            public CompositeSyntax With(string name, string binding)
            {
                _action.m_Bindings.Add(new InputBinding(binding, _action.name) { name = name, isPartOfComposite = true });
                return this;
            }
        }
    }
}
