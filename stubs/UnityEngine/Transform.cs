// Stand-in for Unity's Transform (UnityEngine): a real parent/child hierarchy with local and world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get { Quaternion q = m_LocalRotation; for (Transform p = m_Parent; p != null; p = p.m_Parent) q = p.m_LocalRotation * q; return q; }
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 lossyScale
        {
            get { Vector3 s = m_LocalScale; for (Transform p = m_Parent; p != null; p = p.m_Parent) s = Vector3.Scale(p.m_LocalScale, s); return s; }
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? m : m_Parent.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        /// <summary>
        /// Scale is applied per axis before rotation, so under a non-uniformly scaled parent with a
        /// rotated child the result can differ from Unity, which uses the full localToWorldMatrix
        /// with its shear.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => rotation * Vector3.Scale(lossyScale, p) + position;
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0f ? l.x / s.x : 0f, s.y != 0f ? l.y / s.y : 0f, s.z != 0f ? l.z / s.z : 0f);
        }


        // ---- hierarchy ----
        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent) return;
            for (Transform a = p; a != null; a = a.m_Parent) if (a == this) { Debug.LogError("SetParent: a transform cannot become a child of itself."); return; }
            bool wasActive = m_GameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            if (p == null && m_Parent != null) m_GameObject.m_SceneHandle = root.m_GameObject.m_SceneHandle;
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(ps.x != 0f ? scale.x / ps.x : scale.x, ps.y != 0f ? scale.y / ps.y : scale.y, ps.z != 0f ? scale.z / ps.z : scale.z);
            }
            bool nowActive = m_GameObject.activeInHierarchy;
            if (wasActive != nowActive) PropagateActive(nowActive);
        }
        public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_Parent) if (t == p) return true; return false; }
        /// <summary>
        /// Root transforms always report 0 here and SetSiblingIndex ignores them, unlike Unity,
        /// which keeps an order among the roots of a scene.
        /// </summary>
        public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) return;
            List<Transform> l = m_Parent.m_Children;
            l.Remove(this);
            l.Insert(Mathf.Clamp(index, 0, l.Count), this);
        }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_Children) if (c.NameOf() == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        // OnEnable/Awake or OnDisable for the behaviours of this subtree whose activeInHierarchy just changed.
        internal void PropagateActive(bool active, bool top = true)
        {
            if (!top && !m_GameObject.m_ActiveSelf) return;
            foreach (Component c in m_GameObject.m_Components.ToArray())
            {
                if (c.m_Destroyed || !(c is MonoBehaviour mb)) continue;
                if (active) { if (m_GameObject.activeInHierarchy) mb.Activate(); }
                else mb.Deactivate();
            }
            foreach (Transform ch in m_Children.ToArray()) ch.PropagateActive(active, false);
        }
        internal void DestroyTree()
        {
            m_GameObject.DestroySelf();
            foreach (Transform ch in m_Children.ToArray()) ch.DestroyTree();
            m_Children.Clear();
        }
        internal override void DestroyComponent(bool single) { if (!single) m_Destroyed = true; }
    }
}
