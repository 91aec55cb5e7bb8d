// Stand-in for Unity's Animator and its controller types: parameters, per-layer states, weights and normalized time are kept and advanced; no pose is computed.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }

    public class Avatar : Object { }

    // Stand-in for an authored controller: its parameters, its layers and the states on each layer
    // (the first state of a layer is its default state). Every state plays a clip of clipLength seconds.
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public string[] layers = { "Base Layer" };
        public string[][] states = { new string[0] };
        public float clipLength = 1f;
    }

    public struct AnimatorStateInfo
    {
        internal int full, shortHash;
        internal float time, len;
        public int fullPathHash => full;
        public float normalizedTime => time;
        public float length => len;
    }

    public class Animator : Behaviour
    {
        private RuntimeAnimatorController _controller;
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private int[] _layerState = new int[0];   // index into controller.states[layer], -1 when the layer has none
        private float[] _layerTime = new float[0], _layerWeight = new float[0];

        public Avatar avatar;
        public bool applyRootMotion, fireEvents = true;
        public AnimatorCullingMode cullingMode;
        public float speed = 1f;

        public RuntimeAnimatorController runtimeAnimatorController { get => _controller; set { _controller = value; Rebind(); } }
        public bool isInitialized => _controller != null && isActiveAndEnabled;
        public int layerCount => _controller != null ? _layerState.Length : 0;

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                if (_controller == null) return new AnimatorControllerParameter[0];
                var list = new AnimatorControllerParameter[_controller.parameters.Length];
                for (int i = 0; i < list.Length; i++)
                {
                    var p = _controller.parameters[i];
                    list[i] = new AnimatorControllerParameter { name = p.name, type = p.type, defaultFloat = p.defaultFloat, defaultInt = p.defaultInt, defaultBool = p.defaultBool };
                }
                return list;
            }
        }

        // Unity's Animator.StringToHash is the CRC-32 of the UTF-8 name.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        // Back to the controller's defaults: parameter values, default states at time 0, base weight 1.
        public void Rebind()
        {
            _values.Clear();
            int n = _controller != null ? _controller.layers.Length : 0;
            _layerState = new int[n]; _layerTime = new float[n]; _layerWeight = new float[n];
            for (int i = 0; i < n; i++)
            {
                _layerState[i] = i < _controller.states.Length && _controller.states[i].Length > 0 ? 0 : -1;
                _layerWeight[i] = i == 0 ? 1f : 0f;
            }
            if (_controller == null) return;
            foreach (var p in _controller.parameters)
                _values[p.nameHash] = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat : p.type == AnimatorControllerParameterType.Int ? (object)p.defaultInt : p.defaultBool;
        }

        private AnimatorControllerParameterType? TypeOf(int id)
        {
            if (_controller != null)
                foreach (var p in _controller.parameters)
                    if (p.nameHash == id) return p.type;
            return null;
        }

        private void Set(int id, object value)
        {
            if (TypeOf(id) == null) { Debug.LogWarning("Parameter '" + id + "' does not exist."); return; }
            _values[id] = value;
        }

        private T Get<T>(int id)
        {
            // A hash with no stored value gives the type's default here without a message, while
            // Unity logs that the parameter does not exist.
            if (_values.TryGetValue(id, out object v) && v is T t) return t;
            return default(T);
        }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => Set(id, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => Get<float>(id);
        public void SetInteger(int id, int value) => Set(id, value);
        public int GetInteger(int id) => Get<int>(id);
        public void SetBool(int id, bool value) => Set(id, value);
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);
        /// <summary>
        /// No transitions ever consume the trigger here, so it stays true until ResetTrigger, while
        /// Unity clears a trigger once a transition uses it.
        /// </summary>
        public void SetTrigger(int id) => Set(id, true);
        public void ResetTrigger(int id) => Set(id, false);

        public float GetLayerWeight(int layer) => _layerWeight[layer];
        public void SetLayerWeight(int layer, float weight) => _layerWeight[layer] = weight;

        private int FindState(int layer, int hash)
        {
            if (_controller == null || layer < 0 || layer >= _controller.states.Length) return -1;
            string[] names = _controller.states[layer];
            for (int i = 0; i < names.Length; i++)
                if (StringToHash(names[i]) == hash || StringToHash(_controller.layers[layer] + "." + names[i]) == hash) return i;
            return -1;
        }

        public bool HasState(int layerIndex, int stateID) => FindState(layerIndex, stateID) >= 0;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            int s = _layerState[layerIndex];
            if (s < 0) return default(AnimatorStateInfo);
            string state = _controller.states[layerIndex][s];
            return new AnimatorStateInfo
            {
                full = StringToHash(_controller.layers[layerIndex] + "." + state), shortHash = StringToHash(state),
                time = _layerTime[layerIndex], len = _controller.clipLength
            };
        }

        // A negative infinite time keeps the current time when the state is already playing, otherwise starts it at 0.
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            for (int l = layer < 0 ? 0 : layer; l < (layer < 0 ? layerCount : Math.Min(layer + 1, layerCount)); l++)
            {
                int s = FindState(l, stateNameHash);
                if (s < 0) continue;
                if (!float.IsNegativeInfinity(normalizedTime)) _layerTime[l] = normalizedTime;
                else if (_layerState[l] != s) _layerTime[l] = 0f;
                // The new state shows in GetCurrentAnimatorStateInfo at once here, while Unity
                // only switches to it on the Animator's next update.
                _layerState[l] = s;
                return;
            }
            Debug.LogWarning("Animator.GotoState: State could not be found");
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);

        // Advances every layer's state by deltaTime * speed over the clip length.
        public void Update(float deltaTime)
        {
            if (_controller == null || !isActiveAndEnabled) return;
            float step = deltaTime * speed / Mathf.Max(1e-5f, _controller.clipLength);
            // No transitions are evaluated, so a layer stays on its state until Play is called,
            // while Unity follows the controller's transitions.
            for (int i = 0; i < _layerTime.Length; i++)
                if (_layerState[i] >= 0) _layerTime[i] += step;
        }
    }
}
