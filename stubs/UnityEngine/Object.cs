// Stand-in for Unity's Object (UnityEngine): instance ids, Unity null semantics, Destroy, Instantiate (deep copy), Find*.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        static int s_NextId;
        internal int m_InstanceID;
        internal bool m_Destroyed, m_DestroyPending;
        string m_Name = "";

        public Object()
        {
            m_InstanceID = ++s_NextId;
            if (!(this is GameObject) && !(this is Component)) Registry.AddAsset(this);
        }

        public string name
        {
            get { if (m_Destroyed) throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it."); return NameOf(); }
            set { SetName(value); }
        }
        internal virtual string NameOf() => m_Name;
        internal virtual void SetName(string value) { m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;

        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null || a.m_Destroyed, bn = (object)b == null || b.m_Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => (object)o != null && !o.m_Destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => (m_Destroyed ? "null" : NameOf()) + " (" + GetType().FullName + ")";

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj || obj.m_DestroyPending) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            if (t > 0f) { Registry.TimedDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + t)); return; }
            obj.m_DestroyPending = true;
            Registry.PendingDestroys.Add(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, so assets are destroyed as readily as scene
        /// objects. Unity refuses to destroy an asset, with an error, unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!obj) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { m_Destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!go) return;
            go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyScene);
        }

        // ---- instantiation ----
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, default);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // MemberwiseClone is shallow, so arrays, lists and other reference-type fields
                // stay shared between the original and the copy. Unity's Instantiate gives the
                // copy its own serialized data.
                Object copy = (Object)original.MemberwiseClone();
                copy.m_InstanceID = ++s_NextId;
                copy.m_Name = original.m_Name + "(Clone)";
                Registry.AddAsset(copy);
                return copy;
            }
            GameObject go = Cloner.CloneTree(srcGo, parent, worldStays, pos, rot, out Dictionary<Object, Object> map);
            return map[original];
        }

        // ---- finding ----
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            Object[] all = Registry.Find(type, includeInactive, true, true);
            return all.Length > 0 ? all[0] : null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => Cast<T>(Registry.Find(typeof(T), false, false, false));
        public static Object[] FindObjectsOfType(Type type) => Registry.Find(type, false, false, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Registry.Find(type, includeInactive, false, false);
        internal static T[] Cast<T>(Object[] a) { T[] r = new T[a.Length]; for (int i = 0; i < a.Length; i++) r[i] = (T)(object)a[i]; return r; }
    }

    public class MissingReferenceException : Exception { public MissingReferenceException(string m) : base(m) { } }

    // Live object lists shared by Object, GameObject, the frame loop and the scenes.
    internal static class Registry
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<WeakReference> Assets = new List<WeakReference>();
        internal static readonly List<Object> PendingDestroys = new List<Object>();
        internal static readonly List<KeyValuePair<Object, float>> TimedDestroys = new List<KeyValuePair<Object, float>>();

        internal static void AddAsset(Object o)
        {
            if (Assets.Count >= 4096 && (Assets.Count & 1023) == 0) Assets.RemoveAll(w => !(w.Target is Object a) || a.m_Destroyed);
            Assets.Add(new WeakReference(o));
        }

        internal static void Clear()
        {
            GameObjects.Clear(); Assets.Clear(); PendingDestroys.Clear(); TimedDestroys.Clear();
        }

        internal static Object[] Find(Type type, bool includeInactive, bool first, bool all)
        {
            var result = new List<Object>();
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type) || type == typeof(Object) || type.IsInterface)
            {
                bool wantGo = type.IsAssignableFrom(typeof(GameObject));
                for (int i = 0; i < GameObjects.Count; i++)
                {
                    GameObject go = GameObjects[i];
                    if (go.m_Destroyed) continue;
                    bool active = go.activeInHierarchy;
                    if (!includeInactive && !all && !active) continue;
                    if (wantGo) { result.Add(go); if (first) return result.ToArray(); }
                    foreach (Component c in go.m_Components)
                    {
                        if (c.m_Destroyed || !type.IsInstanceOfType(c)) continue;
                        result.Add(c);
                        if (first) return result.ToArray();
                    }
                }
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            {
                Assets.RemoveAll(w => !(w.Target is Object o) || o.m_Destroyed);
                foreach (WeakReference w in Assets)
                    if (w.Target is Object o && type.IsInstanceOfType(o)) { result.Add(o); if (first) break; }
            }
            return result.ToArray();
        }

        internal static void RunDestroys()
        {
            float now = Time.time;
            for (int i = TimedDestroys.Count - 1; i >= 0; i--)
            {
                if (TimedDestroys[i].Value > now) continue;
                Object o = TimedDestroys[i].Key;
                TimedDestroys.RemoveAt(i);
                if (o && !o.m_DestroyPending) { o.m_DestroyPending = true; PendingDestroys.Add(o); }
            }
            while (PendingDestroys.Count > 0)
            {
                Object[] batch = PendingDestroys.ToArray();
                PendingDestroys.Clear();
                foreach (Object o in batch) if (o) o.DestroyNow();
            }
        }
    }
}
