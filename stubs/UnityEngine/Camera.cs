// Stand-in for Unity's Camera: keeps its settings, projects points with a real perspective/orthographic model of its transform, and runs its callbacks and command buffers on Render (nothing is drawn).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;

        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, orthographicSize = 5f, depth;
        public bool orthographic, useOcclusionCulling = true, allowHDR = true, allowMSAA = true;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture;
        private float? _aspect;
        private readonly List<KeyValuePair<CameraEvent, CommandBuffer>> _buffers = new List<KeyValuePair<CameraEvent, CommandBuffer>>();

        static Camera() { FrameSystems.Hook(); }

        public static Camera current { get; private set; }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.isActiveAndEnabled) list.Add(c);
                return list.ToArray();
            }
        }

        public static int allCamerasCount => allCameras.Length;

        public static int GetAllCameras(Camera[] cameras)
        {
            Camera[] all = allCameras;
            int n = Mathf.Min(all.Length, cameras.Length);
            for (int i = 0; i < n; i++) cameras[i] = all[i];
            return n;
        }

        public static Camera main
        {
            get
            {
                Camera[] all = allCameras;
                foreach (Camera c in all)
                    if (c.CompareTag("MainCamera")) return c;
                // When no camera carries the MainCamera tag this falls back to the first active
                // camera, while Unity's Camera.main returns null in that case.
                return all.Length > 0 ? all[0] : null;
            }
        }

        public int pixelWidth => Mathf.Max(1, Mathf.RoundToInt(rect.width * TargetWidth));
        public int pixelHeight => Mathf.Max(1, Mathf.RoundToInt(rect.height * TargetHeight));
        public Rect pixelRect => new Rect(rect.x * TargetWidth, rect.y * TargetHeight, pixelWidth, pixelHeight);
        private int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => _aspect ?? (float)pixelWidth / pixelHeight; set => _aspect = value; }

        // Half extents of the view at distance 1 (perspective) or of the box (orthographic).
        private Vector2 HalfExtent(float distance)
        {
            float hy = orthographic ? orthographicSize : distance * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(hy * aspect, hy);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Vector2 half = HalfExtent(local.z);
            if (!orthographic && Mathf.Abs(local.z) < 1e-6f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(0.5f + 0.5f * local.x / half.x, 0.5f + 0.5f * local.y / half.y, local.z);
        }

        public Vector3 ViewportToScreenPoint(Vector3 p) { Rect r = pixelRect; return new Vector3(r.x + p.x * r.width, r.y + p.y * r.height, p.z); }
        public Vector3 ScreenToViewportPoint(Vector3 p) { Rect r = pixelRect; return new Vector3((p.x - r.x) / r.width, (p.y - r.y) / r.height, p.z); }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        public Vector3 ViewportToWorldPoint(Vector3 p)
        {
            Vector2 half = HalfExtent(p.z);
            var local = new Vector3((p.x * 2f - 1f) * half.x, (p.y * 2f - 1f) * half.y, p.z);
            return transform.position + transform.rotation * local;
        }

        public Ray ViewportPointToRay(Vector3 p)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(p.x, p.y, nearClipPlane));
            Vector3 dir = orthographic ? transform.forward : near - transform.position;
            return new Ray(near, dir.normalized);
        }

        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => _buffers.Add(new KeyValuePair<CameraEvent, CommandBuffer>(evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => _buffers.RemoveAll(p => p.Key == evt && p.Value == buffer);

        // One render without a GPU: the callbacks, the clear of the target and the attached command buffers, in Unity's order.
        public void Render()
        {
            Camera previous = current;
            current = this;
            try
            {
                onPreCull?.Invoke(this);
                onPreRender?.Invoke(this);
                RenderTexture target = targetTexture != null ? targetTexture : RenderTexture.Screen;
                // Skybox is handled like SolidColor here: the target is filled with
                // backgroundColor, while Unity draws the skybox.
                if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox) target.Fill(backgroundColor);
                // All attached buffers run together after the clear, sorted by CameraEvent value
                // with AfterEverything forced last, while Unity runs each buffer at its own stage
                // between draws.
                foreach (var p in _buffers.OrderBy(b => b.Key == CameraEvent.AfterEverything ? int.MaxValue : (int)b.Key).ToArray())
                    p.Value.Execute(target);
                onPostRender?.Invoke(this);
            }
            finally { current = previous; }
        }
    }
}
