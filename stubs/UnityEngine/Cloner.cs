// Stand-in for Unity's Instantiate copy (UnityEngine): copies a GameObject tree with its components and their serialized fields, remapping references into the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class Cloner
    {
        sealed class RefEq : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => RuntimeHelpers.GetHashCode(o);
        }

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Assembly s_Engine = typeof(Object).Assembly;

        internal static GameObject CloneTree(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion rot, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(new RefEq());
            var comps = new List<Component>();
            GameObject root = CopyStructure(src, map, comps);
            root.SetName(src.NameOf() + "(Clone)");
            Transform rt = root.m_Transform, st = src.m_Transform;
            if (pos.HasValue)
            {
                rt.SetParent(parent, false);
                rt.SetPositionAndRotation(pos.Value, rot);
            }
            else if (parent != null && !worldStays)
            {
                rt.SetParent(parent, false);
            }
            else
            {
                rt.SetPositionAndRotation(st.position, st.rotation);
                if (parent != null) rt.SetParent(parent, true);
            }
            foreach (Component c in comps) CopyFields(c, map[c], c.GetType(), map, 0);
            if (root.activeInHierarchy) rt.PropagateActive(true);
            return root;
        }

        static GameObject CopyStructure(GameObject src, Dictionary<Object, Object> map, List<Component> comps)
        {
            GameObject go = new GameObject(src.NameOf());
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.m_Transform] = go.m_Transform;
            go.m_Transform.localPosition = src.m_Transform.localPosition;
            go.m_Transform.localRotation = src.m_Transform.localRotation;
            go.m_Transform.localScale = src.m_Transform.localScale;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)copy).SetEnabledSilently(b.enabled);
                go.AttachComponent(copy);
                map[c] = copy;
                comps.Add(c);
            }
            foreach (Transform ch in src.m_Transform.m_Children)
            {
                GameObject cc = CopyStructure(ch.m_GameObject, map, comps);
                cc.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(cc.m_Transform);
            }
            return go;
        }

        static FieldInfo[] FieldsOf(Type t)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(t, out FieldInfo[] f)) return f;
                var list = new List<FieldInfo>();
                for (Type b = t; b != null && b != typeof(Component) && b != typeof(Behaviour) && b != typeof(MonoBehaviour) && b != typeof(Object) && b != typeof(object); b = b.BaseType)
                {
                    bool engine = b.Assembly == s_Engine;
                    foreach (FieldInfo fi in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!engine && (fi.IsNotSerialized || fi.IsInitOnly || (!fi.IsPublic && !fi.IsDefined(typeof(SerializeField), false)) || !Serializable(fi.FieldType))) continue;
                        list.Add(fi);
                    }
                }
                return s_Fields[t] = list.ToArray();
            }
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsValueType) return true;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsClass && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && !typeof(IDictionary).IsAssignableFrom(t);
        }

        static void CopyFields(object src, object dst, Type t, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo fi in FieldsOf(t)) fi.SetValue(dst, CopyValue(fi.GetValue(src), map, depth));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || depth > 8) return v;
            // Structs are returned unchanged, so Object references inside a serializable struct
            // still point into the source tree, while Unity's Instantiate remaps those references
            // to the copy as well.
            if (t.IsValueType) return v;
            if (v is Array a)
            {
                Array r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList r = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) r.Add(CopyValue(e, map, depth + 1));
                return r;
            }
            if (v is IDictionary d && t.GetConstructor(Type.EmptyTypes) != null)
            {
                IDictionary r = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in d) r[e.Key] = CopyValue(e.Value, map, depth + 1);
                return r;
            }
            if (t.IsSerializable && t.Assembly != s_Engine && t.Assembly != typeof(object).Assembly)
            {
                object r = FormatterServices.GetUninitializedObject(t);
                // Every instance field of a nested class is copied unless it is [NonSerialized],
                // including private and readonly fields, while Unity copies only public or
                // [SerializeField] fields that are not readonly.
                foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!fi.IsNotSerialized) fi.SetValue(r, CopyValue(fi.GetValue(v), map, depth + 1));
                return r;
            }
            return v;
        }
    }
}
