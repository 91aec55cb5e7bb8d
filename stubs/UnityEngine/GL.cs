// Stand-in for Unity's GL immediate-mode drawing (UnityEngine): nothing is rasterised; each frame's primitives and
// their vertices (after the current matrix) are recorded for EngineScreen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GL
    {
        /// <summary>
        /// Unity also defines TRIANGLES, TRIANGLE_STRIP and LINE_STRIP, while Begin here takes any
        /// int and Summary counts every mode other than these two as triangles.
        /// </summary>
        public const int LINES = 1, QUADS = 7;

        internal struct Vertex3D { public Vector3 position; public Color color; }
        internal sealed class Batch { public int mode; public int frame; public readonly List<Vertex3D> vertices = new List<Vertex3D>(); }

        internal static readonly List<Batch> frameBatches = new List<Batch>();
        static readonly Stack<Matrix4x4> s_Stack = new Stack<Matrix4x4>();
        static Batch s_Open;
        static Color s_Color = UnityEngine.Color.white;
        static int s_Frame = -1;

        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;

        public static void PushMatrix() => s_Stack.Push(modelview);
        public static void PopMatrix() { if (s_Stack.Count > 0) modelview = s_Stack.Pop(); }
        public static void MultMatrix(Matrix4x4 m) => modelview = modelview * m;
        // The pixel matrix replaces the projection; vertices are then kept in those units.
        public static void LoadPixelMatrix() => modelview = Matrix4x4.identity;

        public static void Begin(int mode)
        {
            if (s_Open != null) throw new InvalidOperationException("GL.Begin called twice without GL.End");
            int frame = Time.frameCount;
            if (frame != s_Frame) { frameBatches.Clear(); s_Frame = frame; }
            s_Open = new Batch { mode = mode, frame = frame };
        }

        public static void End()
        {
            if (s_Open == null) throw new InvalidOperationException("GL.End called without GL.Begin");
            frameBatches.Add(s_Open);
            s_Open = null;
        }

        public static void Color(Color c) => s_Color = c;
        public static void Vertex(Vector3 v) => Vertex3(v.x, v.y, v.z);

        public static void Vertex3(float x, float y, float z)
        {
            if (s_Open == null) throw new InvalidOperationException("GL.Vertex outside GL.Begin/GL.End");
            s_Open.vertices.Add(new Vertex3D { position = modelview.MultiplyPoint3x4(new Vector3(x, y, z)), color = s_Color });
        }

        // Primitive counts of the current frame by mode, e.g. "GL lines=12 quads=3".
        internal static string Summary()
        {
            int lines = 0, quads = 0, tris = 0;
            if (s_Frame == Time.frameCount)
                foreach (Batch b in frameBatches)
                    switch (b.mode)
                    {
                        case LINES: lines += b.vertices.Count / 2; break;
                        case QUADS: quads += b.vertices.Count / 4; break;
                        default: tris += b.vertices.Count / 3; break;
                    }
            return "GL lines=" + lines + " quads=" + quads + " triangles=" + tris;
        }

        internal static void Reset()
        {
            frameBatches.Clear();
            s_Stack.Clear();
            s_Open = null;
            s_Color = UnityEngine.Color.white;
            s_Frame = -1;
            modelview = Matrix4x4.identity;
        }
    }
}
