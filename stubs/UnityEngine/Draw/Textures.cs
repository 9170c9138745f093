// Stand-in for the Unity engine (it can't be had here): textures keep their pixels and size and draw nothing; holds only what the client calls.
using System;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63, DXT1 = 10, DXT5 = 12 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, R8 = 16 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    // Thrown by the engine for misuse such as reading pixels of a texture that is not CPU-readable.
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    public class Texture : Object
    {
        // Bytes of every live texture, kept for Texture.currentTextureMemory.
        internal static long s_liveBytes;
        internal int _width, _height;
        public int width => _width;
        public int height => _height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU { get; set; } = TextureWrapMode.Repeat;
        public TextureWrapMode wrapModeV { get; set; } = TextureWrapMode.Repeat;
        // Setting wrapMode sets both axes; reading it gives the U axis.
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => false;
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;
        public virtual TextureDimension dimension => TextureDimension.Tex2D;
        public static ulong currentTextureMemory => (ulong)Math.Max(0, s_liveBytes);
        public static ulong totalTextureMemory => (ulong)Math.Max(0, s_liveBytes);

        internal void TrackSize(int oldW, int oldH, int newW, int newH)
        {
            // Counts 4 bytes a pixel for every format and no mip levels, so the totals differ from
            // Unity's.
            s_liveBytes += 4L * newW * newH - 4L * oldW * oldH;
        }

        internal override void DestroyNow()
        {
            if (!m_destroyed) TrackSize(_width, _height, 0, 0);
            base.DestroyNow();
        }

        internal static int MipCount(int w, int h)
        {
            int n = 1, m = Math.Max(w, h);
            while (m > 1) { m >>= 1; n++; }
            return n;
        }
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        private bool _mipChain;
        private bool _readable = true;
        public TextureFormat format { get; private set; }
        public override int mipmapCount => _mipChain ? MipCount(_width, _height) : 1;
        public override bool isReadable => _readable;
        public override GraphicsFormat graphicsFormat => format switch
        {
            TextureFormat.RGB24 => GraphicsFormat.R8G8B8_SRGB,
            TextureFormat.R8 => GraphicsFormat.R8_UNorm,
            TextureFormat.Alpha8 => GraphicsFormat.R8_UNorm,
            TextureFormat.DXT1 => GraphicsFormat.RGBA_DXT1_SRGB,
            TextureFormat.DXT5 => GraphicsFormat.RGBA_DXT5_SRGB,
            _ => GraphicsFormat.R8G8B8A8_SRGB,
        };

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The linear argument is ignored, so graphicsFormat stays an sRGB format, whereas Unity
        /// gives a UNorm format for a linear texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            format = textureFormat;
            _mipChain = mipChain;
            Resize(width, height);
        }

        private void Resize(int w, int h)
        {
            TrackSize(_width, _height, w, h);
            _width = w; _height = h;
            _pixels = new Color32[Math.Max(0, w * h)];
        }

        private static Texture2D s_white, s_black;
        public static Texture2D whiteTexture => s_white ??= Filled("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => s_black ??= Filled("UnityBlack", new Color32(0, 0, 0, 255));

        private static Texture2D Filled(string name, Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t._pixels.Length; i++) t._pixels[i] = c;
            return t;
        }

        public bool Reinitialize(int width, int height) { Resize(width, height); return true; }
        internal void Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.format = format; _mipChain = hasMipMap; Resize(width, height);
        }

        // Pixel access needs the CPU copy, which Apply(makeNoLongerReadable: true) drops.
        private void RequireReadable()
        {
            if (!_readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }

        public void SetPixel(int x, int y, Color color)
        {
            RequireReadable();
            if (x < 0 || y < 0 || x >= _width || y >= _height) return;
            _pixels[y * _width + x] = color;
        }

        public void SetPixels32(Color32[] colors)
        {
            RequireReadable();
            // A colors array of the wrong length is copied as far as it goes here, whereas Unity
            // reports an error for any length other than width times height.
            Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        }

        public Color32[] GetPixels32() { RequireReadable(); return (Color32[])_pixels.Clone(); }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Only the readable flag changes here, and updateMipmaps is ignored; Unity uploads the
            // pixels and rebuilds the mip levels.
            if (makeNoLongerReadable) _readable = false;
        }

        public void Compress(bool highQuality)
        {
            // Only the format label changes: pixels stay full Color32, so GetRawTextureData then
            // gives 4 bytes a pixel, not DXT block data; highQuality is ignored.
            if (format == TextureFormat.RGB24) format = TextureFormat.DXT1;
            else if (format == TextureFormat.RGBA32 || format == TextureFormat.ARGB32) format = TextureFormat.DXT5;
        }

        private int BytesPerPixel => format switch
        {
            TextureFormat.RGB24 => 3,
            TextureFormat.R8 => 1,
            TextureFormat.Alpha8 => 1,
            _ => 4,
        };

        public byte[] GetRawTextureData()
        {
            RequireReadable();
            int bpp = BytesPerPixel;
            var data = new byte[_pixels.Length * bpp];
            for (int i = 0; i < _pixels.Length; i++)
            {
                Color32 c = _pixels[i];
                int o = i * bpp;
                switch (bpp)
                {
                    case 1: data[o] = format == TextureFormat.Alpha8 ? c.a : c.r; break;
                    case 3: data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; break;
                    default:
                        if (format == TextureFormat.ARGB32) { data[o] = c.a; data[o + 1] = c.r; data[o + 2] = c.g; data[o + 3] = c.b; }
                        else { data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; data[o + 3] = c.a; }
                        break;
                }
            }
            return data;
        }

        public void SetPixelData(byte[] data, int mipLevel, int sourceDataStartIndex = 0)
        {
            RequireReadable();
            // Other mip levels are silently skipped here, whereas Unity writes that level's data.
            if (mipLevel != 0) return;
            int bpp = BytesPerPixel;
            int n = Math.Min(_pixels.Length, (data.Length - sourceDataStartIndex) / bpp);
            for (int i = 0; i < n; i++)
            {
                int o = sourceDataStartIndex + i * bpp;
                switch (bpp)
                {
                    case 1:
                        _pixels[i] = format == TextureFormat.Alpha8 ? new Color32(0, 0, 0, data[o]) : new Color32(data[o], 0, 0, 255);
                        break;
                    case 3: _pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], 255); break;
                    default:
                        _pixels[i] = format == TextureFormat.ARGB32
                            ? new Color32(data[o + 1], data[o + 2], data[o + 3], data[o])
                            : new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
                        break;
                }
            }
        }

        // Copies a block of RenderTexture.active (or the blank screen when none is active) into this texture.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RequireReadable();
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // With no active RenderTexture this gives opaque black, whereas Unity reads
                    // from the screen.
                    Color32 c = rt != null ? rt.ReadTexel(sx + x, sy + y) : new Color32(0, 0, 0, 255);
                    SetPixel(destX + x, destY + y, c);
                }
        }

        internal Color32[] RawPixels => _pixels;
        internal void MakeReadable() => _readable = true;
        internal Color32[] ReadablePixels { get { RequireReadable(); return _pixels; } }
    }

    public class RenderTexture : Texture
    {
        private Color32[] _pixels;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        /// <summary>
        /// A fixed value whatever format is set, whereas Unity maps format to a matching graphics
        /// format.
        /// </summary>
        public override GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;
        public GraphicsFormat depthStencilFormat => depth >= 24 ? GraphicsFormat.D24_UNorm_S8_UInt : depth > 0 ? GraphicsFormat.D16_UNorm : GraphicsFormat.None;
        public void Release() { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            TrackSize(0, 0, width, height);
            _width = width; _height = height; this.depth = depth; this.format = format;
            _pixels = new Color32[Math.Max(0, width * height)];
        }

        /// <summary>
        /// Always a new texture here; Unity reuses pooled ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depthBuffer, format, readWrite);

        public static void ReleaseTemporary(RenderTexture temp)
        {
            // Destroys the texture outright, whereas Unity returns it to the temporary pool.
            if (temp != null) DestroyImmediate(temp);
        }

        internal Color32 ReadTexel(int x, int y)
        {
            if (x < 0 || y < 0 || x >= _width || y >= _height) return new Color32(0, 0, 0, 255);
            return _pixels[y * _width + x];
        }

        // What a camera rendering into this target leaves behind: the clear colour (nothing else is drawn).
        internal void Clear(Color color)
        {
            Color32 c = color;
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = c;
        }

        // Nearest-texel copy of a source's pixels, scaled to this target's size.
        internal void CopyFrom(Color32[] src, int sw, int sh)
        {
            if (src == null || sw <= 0 || sh <= 0) return;
            for (int y = 0; y < _height; y++)
                for (int x = 0; x < _width; x++)
                    _pixels[y * _width + x] = src[Math.Min(sh - 1, y * sh / _height) * sw + Math.Min(sw - 1, x * sw / _width)];
        }

        internal Color32[] RawPixels => _pixels;
    }

    public static class Graphics
    {
        // Copies the source's pixels into the destination (draws nothing else).
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest does nothing here, whereas Unity blits to the screen; the copy is
            // nearest-texel, with no material or filtering.
            if (dest == null || source == null) return;
            if (source is Texture2D t2) dest.CopyFrom(t2.RawPixels, t2.width, t2.height);
            else if (source is RenderTexture rt) dest.CopyFrom(rt.RawPixels, rt.width, rt.height);
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8_UNorm = 5, R8G8B8_SRGB = 29, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4,
        D16_UNorm = 90, D24_UNorm_S8_UInt = 92, RGBA_DXT1_SRGB = 96, RGBA_DXT5_SRGB = 100,
    }
}
