// Stand-in for Unity's rendering objects (Renderer, Material, Shader, Light, Canvas, CommandBuffer, SystemInfo, QualitySettings, FrameTimingManager): state is kept and read back, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool forceRenderingOff;

        // Bounds in the object's own space; the world bounds enclose them after the transform.
        public virtual Bounds localBounds { get; set; }

        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Transform t = transform;
                var result = new Bounds(t.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 e = local.extents;
                    result.Encapsulate(t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return result;
            }
        }

        // Visible means drawn by some enabled camera: enabled, in an active object, and on a layer the camera culls in.
        public bool isVisible
        {
            // Any camera in Camera.allCameras whose culling mask includes the layer counts,
            // wherever the renderer sits. Unity's isVisible instead reports whether some camera
            // actually rendered the object after frustum culling.
            get
            {
                if (!_enabled || forceRenderingOff || !gameObject.activeInHierarchy) return false;
                foreach (Camera c in Camera.allCameras)
                    if ((c.cullingMask & (1 << gameObject.layer)) != 0) return true;
                return false;
            }
        }
    }

    // Without explicit bounds a mesh renderer encloses its MeshFilter's mesh.
    public class MeshRenderer : Renderer
    {
        private Bounds? _bounds;
        public override Bounds localBounds
        {
            get { MeshFilter f = GetComponent<MeshFilter>(); return _bounds ?? (f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default(Bounds)); }
            set => _bounds = value;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Bounds? _bounds;
        public Mesh sharedMesh;
        public override Bounds localBounds { get => _bounds ?? (sharedMesh != null ? sharedMesh.bounds : default(Bounds)); set => _bounds = value; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();
        private static readonly string[] BuiltIn = { "Hidden/Internal-Colored", "Hidden/Internal-GUITexture", "Hidden/Internal-GUITextureClip", "Standard", "Unlit/Color", "Unlit/Texture", "Unlit/Transparent", "UI/Default", "Sprites/Default" };

        public int renderQueue { get; private set; }

        private Shader(string shaderName) { name = shaderName; renderQueue = shaderName.StartsWith("Hidden/") || shaderName.Contains("Transparent") || shaderName.StartsWith("UI/") || shaderName.StartsWith("Sprites/") ? 3000 : 2000; hideFlags = HideFlags.DontSave; }

        // Finds one of the engine's built-in shaders by name; the same object every time.
        public static Shader Find(string name)
        {
            // Only the names listed in BuiltIn are found and any other name gives null, whereas
            // Unity also finds every other shader included in the build.
            if (name == null || Array.IndexOf(BuiltIn, name) < 0) return null;
            if (!s_found.TryGetValue(name, out Shader s) || s == null) s_found[name] = s = new Shader(name);
            return s;
        }

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        private int _queue = -1;
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        public Shader shader;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Creating a material requires a shader");
            this.shader = shader; name = shader.name;
        }

        public int renderQueue { get => _queue >= 0 ? _queue : shader.renderQueue; set => _queue = value; }
        /// <summary>
        /// Always 1 in this stub, whereas Unity reports the number of passes of the material's
        /// shader.
        /// </summary>
        public int passCount => 1;
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }

        private T Get<T>(int id, T fallback) => _props.TryGetValue(id, out object v) && v is T t ? t : fallback;

        public void SetColor(int id, Color value) => _props[id] = value;
        public Color GetColor(int id) => Get(id, Color.white);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => _props[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => Get(id, 0f);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int id, int value) => SetFloat(id, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int id) => (int)GetFloat(id);

        // Makes this material current for GL drawing; true when the pass exists.
        public bool SetPass(int pass)
        {
            if (pass < 0 || pass >= passCount) return false;
            Current = this;
            return true;
        }

        internal static Material Current;
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float range = 10f;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float planeDistance = 100f;

        // A root canvas has no canvas above it.
        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        // There is no UI layout in the stand-in, so there is nothing pending to rebuild.
        public static void ForceUpdateCanvases() { }
    }

    [Flags]
    public enum CopyTextureSupport { None = 0, Basic = 1, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }

    public static class SystemInfo
    {
        // Graphics.CopyTexture copies kept pixels between any two textures of one size.
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.Basic | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int maxQueuedFrames { get; set; } = 2;
    }

    public struct FrameTiming
    {
        public double cpuFrameTime, cpuMainThreadFrameTime, cpuMainThreadPresentWaitTime, cpuRenderThreadFrameTime, gpuFrameTime;
        public ulong frameStartTimestamp, cpuTimeFrameComplete;
    }

    // Each finished frame is timed on the wall clock (start to start; no GPU or render thread, so those read 0); a capture publishes the newest.
    public static class FrameTimingManager
    {
        private static readonly List<FrameTiming> s_done = new List<FrameTiming>(), s_published = new List<FrameTiming>();
        private static long s_last;

        internal static void EndFrame()
        {
            long now = Stopwatch.GetTimestamp();
            if (s_last != 0)
            {
                double ms = (now - s_last) * 1000.0 / Stopwatch.Frequency;
                s_done.Insert(0, new FrameTiming { cpuFrameTime = ms, cpuMainThreadFrameTime = ms, frameStartTimestamp = (ulong)s_last, cpuTimeFrameComplete = (ulong)now });
                if (s_done.Count > 16) s_done.RemoveAt(16);
            }
            s_last = now;
        }

        public static void CaptureFrameTimings()
        {
            s_published.Clear();
            s_published.AddRange(s_done);
        }

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            int n = (int)Math.Min(Math.Min(numFrames, (uint)s_published.Count), (uint)(timings?.Length ?? 0));
            for (int i = 0; i < n; i++) timings[i] = s_published[i];
            return (uint)n;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, SrcAlpha, OneMinusSrcAlpha }
    public enum CullMode { Off, Back }
    public enum CompareFunction { Disabled, Never, LessEqual, Always }

    public enum CameraEvent
    {
        BeforeForwardOpaque, AfterForwardAlpha, AfterEverything
    }

    // A recorded list of commands, run on the kept pixels when a camera renders with it attached.
    public class CommandBuffer
    {
        private readonly List<Action<RenderTexture>> _commands = new List<Action<RenderTexture>>();
        public string name = "Unnamed command buffer";

        public void Clear() => _commands.Clear();
        public void CopyTexture(Texture src, Texture dst) => _commands.Add(t => Graphics.CopyTexture(src, dst));
        /// <summary>
        /// clearDepth is ignored because no depth is kept, whereas Unity clears the depth buffer
        /// when it is true.
        /// </summary>
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => _commands.Add(t => { if (clearColor) t.Fill(backgroundColor); });

        internal void Execute(RenderTexture target) { foreach (var c in _commands) c(target); }
        public void Release() => _commands.Clear();
    }
}
