// Stand-in for Unity's physics (UnityEngine): Rigidbody integration per fixed step and real ray/sphere queries against box, sphere and capsule colliders (no contact solver).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezeRotation = 112
    }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform { get { Rigidbody rb = rigidbody; return rb != null ? rb.transform : m_Collider != null ? m_Collider.transform : null; } }
    }

    public class Rigidbody : Component
    {
        Vector3 m_Velocity, m_AngularVelocity;
        bool m_Sleeping;
        public bool isKinematic, useGravity = true, detectCollisions = true;
        public float drag, angularDrag = 0.05f, sleepThreshold = 0.005f;
        public RigidbodyConstraints constraints;

        public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; if (value != Vector3.zero) m_Sleeping = false; } }
        public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; if (value != Vector3.zero) m_Sleeping = false; } }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }

        public void Sleep() { m_Sleeping = true; m_Velocity = m_AngularVelocity = Vector3.zero; }
        public void WakeUp() { m_Sleeping = false; }
        public bool IsSleeping() => m_Sleeping;

        internal override void OnAttached() => Physics.s_Bodies.Add(this);
        internal override void OnRemoved() => Physics.s_Bodies.Remove(this);

        /// <summary>
        /// Only integrates velocity under gravity and drag. sleepThreshold is never read, so a body
        /// never falls asleep on its own, unlike Unity, which puts a slow body to sleep
        /// automatically.
        /// </summary>
        internal void Step(float dt)
        {
            if (isKinematic || m_Sleeping) return;
            Vector3 v = m_Velocity;
            if (useGravity) v += Physics.gravity * dt;
            v *= 1f / (1f + drag * dt);
            Vector3 w = m_AngularVelocity * (1f / (1f + angularDrag * dt));
            RigidbodyConstraints c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            m_Velocity = v;
            m_AngularVelocity = w;
            if (v != Vector3.zero) position += v * dt;
            float speed = w.magnitude;
            if (speed > 0f) rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed) * rotation;
        }
    }

    /// <summary>
    /// A joint here only stores its connected body and never constrains either body, whereas
    /// Unity's joints hold the bodies together on every physics step.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody;
    }

    public class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger;
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);
        internal bool Live => m_Enabled && !m_Destroyed && gameObject.activeInHierarchy;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        // Sweep of a sphere of the given radius (0 = ray) along the unit direction; t < 0 means it starts overlapping.
        internal virtual bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal) { t = 0f; normal = Vector3.zero; return false; }

        internal override void OnAttached() => Physics.s_Colliders.Add(this);
        internal override void OnRemoved() => Physics.s_Colliders.Remove(this);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 e = size * 0.5f, c = m.MultiplyPoint3x4(center);
                Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f)), ay = m.MultiplyVector(new Vector3(0f, e.y, 0f)), az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
                Vector3 ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x), Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
                return new Bounds(c, ext * 2f);
            }
        }
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            Matrix4x4 m = transform.localToWorldMatrix, inv = m.inverse;
            Vector3 s = transform.lossyScale;
            Vector3 grow = new Vector3(radius / Mathf.Max(Mathf.Abs(s.x), 1e-6f), radius / Mathf.Max(Mathf.Abs(s.y), 1e-6f), radius / Mathf.Max(Mathf.Abs(s.z), 1e-6f));
            Vector3 e = size * 0.5f + grow;
            bool hit = Geometry.RayAabb(inv.MultiplyPoint3x4(o), inv.MultiplyVector(d), center - e, center + e, out t, out Vector3 ln);
            normal = hit ? inv.transpose.MultiplyVector(ln).normalized : Vector3.zero;
            return hit;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        public override Bounds bounds { get { float r = WorldRadius; return new Bounds(transform.TransformPoint(center), new Vector3(r, r, r) * 2f); } }
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center);
            bool hit = Geometry.RaySphere(o, d, c, WorldRadius + radius, out t);
            normal = hit ? (o + d * t - c).normalized : Vector3.zero;
            return hit;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            float along = s[direction];
            r = radius * Mathf.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = transform.TransformPoint(center), w = transform.rotation * axis * half;
            a = c - w; b = c + w;
        }
        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                Bounds bd = new Bounds(a, Vector3.one * r * 2f);
                bd.Encapsulate(new Bounds(b, Vector3.one * r * 2f));
                return bd;
            }
        }
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            bool hit = Geometry.RayCapsule(o, d, a, b, r + radius, out t);
            normal = hit ? (o + d * t - Geometry.ClosestOnSegment(a, b, o + d * t)).normalized : Vector3.zero;
            return hit;
        }
    }

    internal static class Geometry
    {
        // Slab test; t < 0 when the origin is inside the box.
        internal static bool RayAabb(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t, out Vector3 normal)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = 0; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) { t = 0f; normal = Vector3.zero; return false; }
                    continue;
                }
                float inv = 1f / d[i], t1 = (min[i] - o[i]) * inv, t2 = (max[i] - o[i]) * inv;
                float s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
            }
            normal = Vector3.zero;
            if (tmin > tmax || tmax < 0f) { t = 0f; return false; }
            if (tmin < 0f) { t = -1f; normal = -d; return true; }
            t = tmin;
            normal[axis] = sign;
            return true;
        }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r;
            t = 0f;
            if (cc <= 0f) { t = -1f; return true; }
            float h = b * b - cc;
            if (h < 0f || b > 0f) return false;
            t = -b - Mathf.Sqrt(h);
            return true;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 pa, Vector3 pb, float r, out float t)
        {
            t = 0f;
            if ((o - ClosestOnSegment(pa, pb, o)).sqrMagnitude <= r * r) { t = -1f; return true; }
            Vector3 ba = pb - pa, oa = o - pa;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
            float best = float.PositiveInfinity;
            float a = baba - bard * bard, b = baba * rdoa - baoa * bard, c = baba * oaoa - baoa * baoa - r * r * baba;
            if (a > 1e-9f)
            {
                float h = b * b - a * c;
                if (h >= 0f)
                {
                    float tc = (-b - Mathf.Sqrt(h)) / a, y = baoa + tc * bard;
                    if (tc >= 0f && y > 0f && y < baba) best = tc;
                }
            }
            if (RaySphere(o, d, pa, r, out float t1) && t1 >= 0f && t1 < best) best = t1;
            if (RaySphere(o, d, pb, r, out float t2) && t2 >= 0f && t2 < best) best = t2;
            if (float.IsPositiveInfinity(best)) return false;
            t = best;
            return true;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        internal static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        internal static readonly List<Collider> s_Colliders = new List<Collider>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool autoSyncTransforms { get; set; }
        public static bool queriesHitTriggers { get; set; } = true;
        public static float sleepThreshold { get; set; } = 0.005f;

        /// <summary>
        /// Empty here because queries read each collider's transform directly, so there is never
        /// anything to push, unlike Unity, which copies pending transform changes into the physics
        /// scene.
        /// </summary>
        public static void SyncTransforms() { }

        /// <summary>
        /// Only moves bodies: no contacts are resolved and no collision or trigger messages are
        /// sent, whereas Unity sends both on every fixed step.
        /// </summary>
        internal static void Step(float dt)
        {
            foreach (Rigidbody rb in s_Bodies.ToArray())
                if (!rb.m_Destroyed && rb.gameObject.activeInHierarchy) rb.Step(dt);
        }

        internal static void Reset()
        {
            s_Bodies.Clear(); s_Colliders.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
            autoSyncTransforms = false; queriesHitTriggers = true; sleepThreshold = 0.005f;
        }

        // All hits of a sweep, sorted by distance. Starting overlaps are kept (distance 0) only when asked.
        static List<RaycastHit> Query(Vector3 o, Vector3 dir, float radius, float maxDistance, int mask, QueryTriggerInteraction q, bool keepOverlaps)
        {
            var hits = new List<RaycastHit>();
            float len = dir.magnitude;
            if (len < 1e-12f) return hits;
            Vector3 d = dir / len;
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in s_Colliders)
            {
                if (!c.Live || (mask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers)) continue;
                if (!c.Cast(o, d, radius, out float t, out Vector3 n) || t > maxDistance) continue;
                if (t < 0f)
                {
                    if (!keepOverlaps) continue;
                    hits.Add(new RaycastHit { m_Collider = c, distance = 0f, point = Vector3.zero, normal = -d });
                    continue;
                }
                Vector3 p = o + d * t;
                if (radius > 0f) p -= n * radius;
                hits.Add(new RaycastHit { m_Collider = c, distance = t, point = p, normal = n });
            }
            // Hits come back sorted nearest first, whereas Unity leaves the order of RaycastAll
            // and the NonAlloc results undefined.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        static bool First(List<RaycastHit> l, out RaycastHit hit) { hit = l.Count > 0 ? l[0] : default; return l.Count > 0; }
        static int Fill(List<RaycastHit> l, RaycastHit[] results) { int n = Math.Min(l.Count, results.Length); for (int i = 0; i < n; i++) results[i] = l[i]; return n; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Query(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Query(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Query(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Query(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), results);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Query(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true), results);

    }
}
