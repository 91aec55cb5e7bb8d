using UnityEngine;

namespace UltrakillTAS
{
    public sealed class OptimBox
    {
        public OptimBoxKind Kind;
        public string Name = string.Empty;
        public Vector3 Min;
        public Vector3 Max;
        public bool Enabled = true;

        public OptimBox(OptimBoxKind kind, Vector3 a, Vector3 b)
        {
            Kind = kind;
            SetCorners(a, b);
        }

        public Vector3 Center => (Min + Max) * 0.5f;
        public Vector3 Size => Max - Min;

        public void SetCorners(Vector3 a, Vector3 b)
        {
            // Normalising per axis keeps Min <= Max, which Contains, DistanceTo and the slab test
            // all rely on.
            Min = Vector3.Min(a, b);
            Max = Vector3.Max(a, b);
        }

        /// <summary>
        /// Bounds are inclusive, so a point on a face counts as inside.
        /// </summary>
        public bool Contains(Vector3 p) =>
            p.x >= Min.x && p.x <= Max.x &&
            p.y >= Min.y && p.y <= Max.y &&
            p.z >= Min.z && p.z <= Max.z;

        /// <summary>
        /// Zero inside the box. For example, with a box from 0 to 1 on each axis and p = (3, 0.5,
        /// 0.5), the clamped point is (1, 0.5, 0.5) and the distance is 2.
        /// </summary>
        public float DistanceTo(Vector3 p)
        {
            var clamped = new Vector3(
                Mathf.Clamp(p.x, Min.x, Max.x),
                Mathf.Clamp(p.y, Min.y, Max.y),
                Mathf.Clamp(p.z, Min.z, Max.z));
            return Vector3.Distance(p, clamped);
        }

        /// <summary>Segment-AABB overlap. Covers tunneling that endpoint-only checks miss.</summary>
        public bool SegmentIntersects(Vector3 a, Vector3 b, out float fraction)
        {
            // Slab test: [t0, t1] is the part of a→b, as fractions 0..1, that lies inside every
            // slab seen so far.
            float t0 = 0f, t1 = 1f;
            var d = b - a;
            for (int i = 0; i < 3; i++)
            {
                float origin = Component(a, i);
                float delta = Component(d, i);
                float min = Component(Min, i);
                float max = Component(Max, i);
                // A segment parallel to this slab misses if it starts outside it. Otherwise this
                // axis puts no limit on t, and skipping it avoids dividing by near zero.
                if (Mathf.Abs(delta) < 1e-9f)
                {
                    if (origin < min || origin > max)
                    {
                        fraction = 0f;
                        return false;
                    }
                    continue;
                }
                float it0 = (min - origin) / delta;
                float it1 = (max - origin) / delta;
                // A negative delta reaches max before min, so the two entry times are swapped.
                if (it0 > it1)
                {
                    float scratch = it0;
                    it0 = it1;
                    it1 = scratch;
                }
                t0 = Mathf.Max(t0, it0);
                t1 = Mathf.Min(t1, it1);
                if (t0 > t1)
                {
                    fraction = 0f;
                    return false;
                }
            }
            // This is the entry fraction, 0 if a is already inside. For example, with a = (-1,
            // 0.5, 0.5), b = (3, 0.5, 0.5) and a unit box, it is 0.25.
            fraction = t0;
            return true;
        }

        /// <summary>
        /// Any axis other than 0 or 1 reads z.
        /// </summary>
        private static float Component(Vector3 v, int axis) =>
            axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        public override string ToString()
        {
            return Kind + " " + (string.IsNullOrEmpty(Name) ? "box" : Name) +
                   " [" + Min.x.ToString("0.##") + "," + Min.y.ToString("0.##") + "," + Min.z.ToString("0.##") +
                   " .. " + Max.x.ToString("0.##") + "," + Max.y.ToString("0.##") + "," + Max.z.ToString("0.##") + "]";
        }
    }

    public sealed class OptimBoxSet
    {
        public readonly System.Collections.Generic.List<OptimBox> Boxes = new System.Collections.Generic.List<OptimBox>();

        public OptimBox Add(OptimBoxKind kind, Vector3 a, Vector3 b)
        {
            var box = new OptimBox(kind, a, b);
            // Numbering uses the current count of that kind, so a name can repeat after a removal.
            box.Name = kind + " " + (CountOf(kind) + 1);
            Boxes.Add(box);
            return box;
        }

        public void Remove(OptimBox box) => Boxes.Remove(box);

        public int CountOf(OptimBoxKind kind)
        {
            int count = 0;
            for (int i = 0; i < Boxes.Count; i++)
                if (Boxes[i].Kind == kind) count++;
            return count;
        }

        public System.Collections.Generic.IEnumerable<OptimBox> Enabled(OptimBoxKind kind)
        {
            for (int i = 0; i < Boxes.Count; i++)
                if (Boxes[i].Kind == kind && Boxes[i].Enabled)
                    yield return Boxes[i];
        }

        /// <summary>
        /// True when the path crosses a box. When <paramref name="first"/> is set, the start
        /// point itself also counts.
        /// </summary>
        public static bool Touches(OptimBox box, Vector3 prev, Vector3 cur, bool first, out float fraction)
        {
            // The start point is tested only on the first step; later steps already tested it as
            // the previous cur.
            if (first && box.Contains(prev))
            {
                fraction = 0f;
                return true;
            }
            // This gives fraction 1 whenever cur is inside, even if the segment entered the box
            // earlier.
            if (box.Contains(cur))
            {
                fraction = 1f;
                return true;
            }
            return box.SegmentIntersects(prev, cur, out fraction);
        }
    }
}
