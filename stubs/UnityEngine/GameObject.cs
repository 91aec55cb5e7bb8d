// Stand-in for Unity's GameObject and Component (UnityEngine): component lists, activation, scenes, lookups.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_SceneHandle;
        int m_Layer;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            SetName(name);
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            m_SceneHandle = SceneManager.ActiveHandle;
            Registry.GameObjects.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored as the layer here. Unity accepts only 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any string is stored as the tag, and null becomes "Untagged". Unity throws when the tag
        /// is not defined in the Tag Manager, and its CompareTag also reports an undefined tag as
        /// an error instead of just returning false.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public bool CompareTag(string t) => m_Tag == t;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get { for (Transform t = m_Transform; t != null; t = t.m_Parent) if (!t.m_GameObject.m_ActiveSelf) return false; return !m_Destroyed; }
        }
        public Scene scene => new Scene(m_Transform.root.m_GameObject.m_SceneHandle);

        internal void MoveToScene(int handle) { m_SceneHandle = handle; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was != activeInHierarchy) m_Transform.PropagateActive(!was);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// Neither RequireComponent nor DisallowMultipleComponent is honoured here. Unity adds the
        /// required components first and refuses to add a second instance of a type marked
        /// DisallowMultipleComponent.
        /// </summary>
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return m_Transform;
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) throw new ArgumentException("AddComponent: invalid type " + type);
            Component c = (Component)Activator.CreateInstance(type, true);
            AttachComponent(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Activate();
            return c;
        }
        internal void AttachComponent(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb) Behaviours.Register(mb);
            c.OnAttached();
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            for (int i = 0; i < m_Components.Count; i++) { Component c = m_Components[i]; if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c; }
            return null;
        }
        public T[] GetComponents<T>() => Object.Cast<T>(GetComponents(typeof(T)));
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type)
        {
            var r = new List<Component>();
            foreach (Component c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) r.Add(c);
            return r.ToArray();
        }
        public T GetComponentInChildren<T>() => (T)(object)GetComponentInChildren(typeof(T), false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            Component c = GetComponent(type);
            if (c != null) return c;
            foreach (Transform ch in m_Transform.m_Children)
            {
                if (!includeInactive && !ch.m_GameObject.m_ActiveSelf) continue;
                c = ch.m_GameObject.GetComponentInChildren(type, includeInactive);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => Object.Cast<T>(GetComponentsInChildren(typeof(T), false));
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Object.Cast<T>(GetComponentsInChildren(typeof(T), includeInactive));
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var r = new List<Component>();
            CollectChildren(type, includeInactive, r, true);
            return r.ToArray();
        }
        void CollectChildren(Type type, bool includeInactive, List<Component> r, bool top)
        {
            if (!includeInactive && (top ? !activeInHierarchy : !m_ActiveSelf)) return;
            foreach (Component c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) r.Add(c);
            foreach (Transform ch in m_Transform.m_Children) ch.m_GameObject.CollectChildren(type, includeInactive, r, false);
        }
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T), false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                Component c = t.m_GameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }


        // ---- finding ----
        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (GameObject go in Registry.GameObjects)
                    if (go.m_Transform.m_Parent == null && go.NameOf() == parts[0] && go.activeInHierarchy)
                    {
                        Transform t = go.m_Transform.Find(parts[1]);
                        if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
                    }
                return null;
            }
            foreach (GameObject go in Registry.GameObjects) if (!go.m_Destroyed && go.NameOf() == name && go.activeInHierarchy) return go;
            return null;
        }

        // ---- destruction: OnDisable for the active subtree, then OnDestroy, then removal ----
        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (activeInHierarchy) m_Transform.PropagateActive(false);
            m_Transform.DestroyTree();
            if (m_Transform.m_Parent != null) m_Transform.m_Parent.m_Children.Remove(m_Transform);
            m_Transform.m_Parent = null;
        }
        internal void DestroySelf()
        {
            foreach (Component c in m_Components.ToArray()) c.DestroyComponent(false);
            m_Destroyed = true;
            Registry.GameObjects.Remove(this);
        }
    }


    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string t) => m_GameObject.CompareTag(t);
        internal override string NameOf() => m_GameObject != null ? m_GameObject.NameOf() : base.NameOf();
        internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.SetName(value); else base.SetName(value); }
        internal virtual void OnAttached() { }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => m_GameObject.GetComponentInChildren(type);
        public Component GetComponentInChildren(Type type, bool includeInactive) => m_GameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => m_GameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            DestroyComponent(true);
        }
        // Called for a single component (Destroy(component)) or for each component of a destroyed object.
        internal virtual void DestroyComponent(bool single)
        {
            if (m_Destroyed) return;
            if (this is MonoBehaviour mb) mb.Teardown(single);
            OnRemoved();
            m_Destroyed = true;
            if (m_GameObject != null) m_GameObject.m_Components.Remove(this);
        }
        internal virtual void OnRemoved() { }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy) mb.EnabledChanged(value);
            }
        }
        internal void SetEnabledSilently(bool v) { m_Enabled = v; }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
    }
}
