// Stand-in for Unity's textures (Texture, Texture2D, RenderTexture, Graphics and their enums): pixels are kept in memory, nothing is drawn.
using System;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7, R8 = 16 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        internal int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public virtual TextureDimension dimension { get => TextureDimension.Tex2D; set { } }
        internal virtual Color32 Read(int x, int y) => default(Color32);
    }

    public class Texture2D : Texture
    {
        private byte[] _data;
        private bool _readable = true;
        private static Texture2D s_white;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D size must be positive");
            w = width; h = height; format = textureFormat;
            // Only the top level is stored and mipChain and linear are ignored, so the raw data
            // never holds the mip levels Unity adds when mipChain is true.
            _data = new byte[w * h * Bpp(format)];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white != null) return s_white;
                s_white = new Texture2D(4, 4) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                for (int i = 0; i < 16; i++) s_white.Put(i, new Color32(255, 255, 255, 255));
                return s_white;
            }
        }

        private static int Bpp(TextureFormat f) => f == TextureFormat.Alpha8 || f == TextureFormat.R8 ? 1 : f == TextureFormat.RGB24 ? 3 : 4;

        private Color32 Get(int i)
        {
            int o = i * Bpp(format);
            byte[] d = _data;
            switch (format)
            {
                case TextureFormat.Alpha8: return new Color32(255, 255, 255, d[o]);
                case TextureFormat.R8: return new Color32(d[o], 0, 0, 255);
                case TextureFormat.RGB24: return new Color32(d[o], d[o + 1], d[o + 2], 255);
                case TextureFormat.ARGB32: return new Color32(d[o + 1], d[o + 2], d[o + 3], d[o]);
                case TextureFormat.BGRA32: return new Color32(d[o + 2], d[o + 1], d[o], d[o + 3]);
                default: return new Color32(d[o], d[o + 1], d[o + 2], d[o + 3]);
            }
        }

        private void Put(int i, Color32 c)
        {
            int o = i * Bpp(format);
            byte[] d = _data;
            switch (format)
            {
                case TextureFormat.Alpha8: d[o] = c.a; break;
                case TextureFormat.R8: d[o] = c.r; break;
                case TextureFormat.RGB24: d[o] = c.r; d[o + 1] = c.g; d[o + 2] = c.b; break;
                case TextureFormat.ARGB32: d[o] = c.a; d[o + 1] = c.r; d[o + 2] = c.g; d[o + 3] = c.b; break;
                case TextureFormat.BGRA32: d[o] = c.b; d[o + 1] = c.g; d[o + 2] = c.r; d[o + 3] = c.a; break;
                default: d[o] = c.r; d[o + 1] = c.g; d[o + 2] = c.b; d[o + 3] = c.a; break;
            }
        }

        private void CheckReadable()
        {
            if (!_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        internal override Color32 Read(int x, int y) => Get(Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1));

        public Color32[] GetPixels32()
        {
            CheckReadable();
            var result = new Color32[w * h];
            for (int i = 0; i < result.Length; i++) result[i] = Get(i);
            return result;
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            // This stub throws unless the array holds exactly width*height colours, while Unity
            // accepts a larger array, as its message says.
            if (colors.Length != w * h) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) Put(i, colors[i]);
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != w * h) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) Put(i, colors[i]);
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored; only makeNoLongerReadable has an
        /// effect, whereas Unity uploads the pixels to the GPU and rebuilds the mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) _readable = false;
        }

        // Copies a rectangle of RenderTexture.active (the screen when null) into this texture; both use rows from the bottom.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture src = RenderTexture.active != null ? RenderTexture.active : RenderTexture.Screen;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            if (sx < 0 || sy < 0 || sx + sw > src.width || sy + sh > src.height) throw new ArgumentException("Trying to read pixels out of bounds");
            for (int j = 0; j < sh; j++)
                for (int i = 0; i < sw; i++)
                    if (destX + i < w && destY + j < h) Put((destY + j) * w + destX + i, src.Read(sx + i, sy + j));
        }


        // A live view when T is byte (writes reach the texture, as in Unity); other element types get a copy.
        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            CheckReadable();
            if (_data is T[] same) return new NativeArray<T>(same);
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            var copy = new T[_data.Length / size];
            Buffer.BlockCopy(_data, 0, copy, 0, copy.Length * size);
            return new NativeArray<T>(copy);
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, volumeDepth, msaaSamples, depthBufferBits;
        public RenderTextureFormat colorFormat;
        public GraphicsFormat graphicsFormat, depthStencilFormat;
        public TextureDimension dimension;

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat = RenderTextureFormat.Default, int depthBufferBits = 0)
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            volumeDepth = 1; msaaSamples = 1; dimension = TextureDimension.Tex2D;
            graphicsFormat = colorFormat == RenderTextureFormat.Depth ? GraphicsFormat.None : GraphicsFormat.R8G8B8A8_UNorm;
            depthStencilFormat = depthBufferBits >= 24 ? GraphicsFormat.D24_UNorm_S8_UInt : depthBufferBits > 0 ? GraphicsFormat.D16_UNorm : GraphicsFormat.None;
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTextureDescriptor _desc;
        private Color32[] _pixels;   // null while every pixel is _fill
        private Color32 _fill;
        private bool _created;
        internal bool pooled, inUse;
        private static RenderTexture s_screen;
        private static readonly System.Collections.Generic.List<RenderTexture> s_pool = new System.Collections.Generic.List<RenderTexture>();

        public static RenderTexture active { get; set; }

        // The back buffer: what ReadPixels reads while no render texture is active.
        internal static RenderTexture Screen
        {
            get
            {
                if (s_screen == null || s_screen.width != UnityEngine.Screen.width || s_screen.height != UnityEngine.Screen.height)
                    s_screen = new RenderTexture(UnityEngine.Screen.width, UnityEngine.Screen.height, 24) { name = "Screen", hideFlags = HideFlags.HideAndDontSave };
                return s_screen;
            }
        }

        public RenderTexture(int width, int height, int depth) : this(new RenderTextureDescriptor(width, height, RenderTextureFormat.Default, depth)) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(new RenderTextureDescriptor(width, height, format, depth)) { }
        public RenderTexture(RenderTextureDescriptor desc)
        {
            if (desc.width <= 0 || desc.height <= 0) throw new ArgumentException("RenderTexture size must be positive");
            _desc = desc; w = desc.width; h = desc.height;
        }

        public override int width { get => w; set { w = value; _desc.width = value; _pixels = null; } }
        public override int height { get => h; set { h = value; _desc.height = value; _pixels = null; } }
        public RenderTextureDescriptor descriptor { get => _desc; set { _desc = value; w = value.width; h = value.height; _pixels = null; } }
        public RenderTextureFormat format { get => _desc.colorFormat; set => _desc.colorFormat = value; }
        public int depth { get => _desc.depthBufferBits; set => _desc.depthBufferBits = value; }
        public int volumeDepth { get => _desc.volumeDepth; set => _desc.volumeDepth = value; }
        public int antiAliasing { get => _desc.msaaSamples; set => _desc.msaaSamples = value; }
        public GraphicsFormat graphicsFormat { get => _desc.graphicsFormat; set => _desc.graphicsFormat = value; }
        public GraphicsFormat depthStencilFormat { get => _desc.depthStencilFormat; set => _desc.depthStencilFormat = value; }
        public override TextureDimension dimension { get => _desc.dimension; set => _desc.dimension = value; }

        /// <summary>
        /// Create only sets a flag here, while Unity allocates the GPU surface.
        /// </summary>
        public bool Create() { _created = true; return true; }
        public bool IsCreated() => _created;
        public void Release() { _created = false; _pixels = null; _fill = default(Color32); }

        internal Color32[] Pixels()
        {
            if (_pixels == null || _pixels.Length != w * h)
            {
                _pixels = new Color32[w * h];
                for (int i = 0; i < _pixels.Length; i++) _pixels[i] = _fill;
                _created = true;
            }
            return _pixels;
        }

        internal override Color32 Read(int x, int y) => _pixels == null ? _fill : _pixels[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        internal void Fill(Color32 c) { _fill = c; _pixels = null; _created = true; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            foreach (RenderTexture rt in s_pool)
                if (rt != null && !rt.inUse && rt.w == width && rt.h == height && rt.depth == depthBuffer && rt.format == format)
                {
                    rt.inUse = true;
                    return rt;
                }
            var created = new RenderTexture(width, height, depthBuffer, format) { pooled = true, inUse = true, name = "TempBuffer " + s_pool.Count };
            // Pooled textures are never removed here, while Unity frees temporaries left unused
            // for a few frames.
            s_pool.Add(created);
            return created;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (!temp.pooled) throw new ArgumentException("RenderTexture was not obtained with GetTemporary");
            temp.inUse = false;
        }
    }

    public static class Graphics
    {
        // Copies source into dest (the screen when null), scaled to dest's size with nearest sampling.
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture target = dest != null ? dest : RenderTexture.Screen;
            Color32[] p = target.Pixels();
            int tw = target.width, th = target.height;
            // The source's filterMode is ignored here, while Unity samples with it, so a bilinear
            // source looks smoother there.
            for (int y = 0; y < th; y++)
                for (int x = 0; x < tw; x++)
                    p[y * tw + x] = source.Read(x * source.width / tw, y * source.height / th);
        }

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src.width != dst.width || src.height != dst.height) throw new ArgumentException("Graphics.CopyTexture called with mismatching texture sizes");
            if (dst is RenderTexture rt) { Color32[] p = rt.Pixels(); for (int i = 0; i < p.Length; i++) p[i] = src.Read(i % rt.width, i / rt.width); }
            else if (dst is Texture2D t2) { var c = new Color32[t2.width * t2.height]; for (int i = 0; i < c.Length; i++) c[i] = src.Read(i % t2.width, i / t2.width); t2.SetPixels32(c); }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { None = 0, Any = 1, Tex2D = 2 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 8, D16_UNorm = 90, D24_UNorm_S8_UInt = 92 }
}
