using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// CPU-side silhouette for the always-on rim: closes the art's coverage with a max/min filter and caches
    /// the result as a single-channel patch texture.
    /// </summary>
    public static class VfxSilhouetteMask
    {
        /// <summary>
        /// Keyed by source instance id, mask kind and texel radius, so two fractions that round to
        /// the same radius share one patch.
        /// </summary>
        private static readonly Dictionary<(int, VfxStatusArt.ArtBlendKind, int), Texture2D> Cache = new Dictionary<(int, VfxStatusArt.ArtBlendKind, int), Texture2D>();

        /// <summary>
        /// Radius scales with the longer side: a 128x64 source at fraction 0.05 gives round(6.4) =
        /// 6 texels. Any positive fraction gives at least 1, and zero or negative gives 0.
        /// </summary>
        public static int RadiusTexels(int width, int height, float fraction)
        {
            if (fraction <= 0f)
            {
                return 0;
            }

            int longest = Mathf.Max(width, height);
            return Mathf.Max(1, Mathf.RoundToInt(longest * fraction));
        }

        /// <summary>
        /// Separable max-filter then min-filter over a float coverage mask in [0,1], row-major.
        /// Max-filter closes small alpha holes (antialiased WG1/WG2 edges would otherwise paint the rim back
        /// into a channel that isn't there); min-filter then restores true blobs to their own size and only the
        /// holes stay closed. Closed as a whole.
        /// </summary>
        public static float[] Close(float[] mask, int width, int height, int radiusTexels)
        {
            if (mask == null)
            {
                throw new ArgumentNullException("mask");
            }

            if (mask.Length != width * height)
            {
                throw new ArgumentException(string.Format("mask length {0} != {1}x{2}", mask.Length, width, height), "mask");
            }

            // Works on a clone, so the caller's mask is never modified, even when the radius is 0.
            float[] current = (float[])mask.Clone();
            if (radiusTexels <= 0)
            {
                return current;
            }

            // The passes ping-pong between current and scratch. After four passes the result lands
            // back in current.
            float[] scratch = new float[mask.Length];
            // Max both passes, then min both passes back: a square (L-infinity) close of `radius`.
            Pass1D(current, scratch, width, height, radiusTexels, true, true);
            Pass1D(scratch, current, width, height, radiusTexels, false, true);
            Pass1D(current, scratch, width, height, radiusTexels, true, false);
            Pass1D(scratch, current, width, height, radiusTexels, false, false);
            return current;
        }

        /// <summary>
        /// Samples outside the image clamp to the edge texel, so art touching the border is not
        /// eroded or grown by the missing texels.
        /// </summary>
        private static void Pass1D(float[] src, float[] dst, int width, int height, int r, bool horizontal, bool takeMax)
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Starts at the identity for max or min, so the first sample always wins.
                    float best = takeMax ? float.NegativeInfinity : float.PositiveInfinity;
                    for (int d = -r; d <= r; d++)
                    {
                        int sx = horizontal ? Mathf.Clamp(x + d, 0, width - 1) : x;
                        int sy = horizontal ? y : Mathf.Clamp(y + d, 0, height - 1);
                        float v = src[sy * width + sx];
                        best = takeMax ? Mathf.Max(best, v) : Mathf.Min(best, v);
                    }

                    dst[y * width + x] = best;
                }
            }
        }

        /// <summary>
        /// Source pixels to a coverage mask: the alpha channel normally, or max(R,G,B) for additive art — WG1/WG2
        /// ship with black backgrounds and zero alpha, so alpha-as-coverage would treat every one as empty.
        /// </summary>
        public static float[] MaskFromPixels(Color32[] pixels, VfxStatusArt.ArtBlendKind maskKind)
        {
            var mask = new float[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 p = pixels[i];
                // Additive art uses its brightest channel as coverage, so a pure black texel
                // counts as empty and full white as 1.
                mask[i] = maskKind == VfxStatusArt.ArtBlendKind.Additive
                    ? Mathf.Max(p.r, Mathf.Max(p.g, p.b)) / 255f
                    : p.a / 255f;
            }

            return mask;
        }

        /// <summary>
        /// The silhouette patch texture for (source, blend kind, effective radius): R8, red = coverage of the
        /// closed mask. Cached per source texture + mask kind + radius. Returns null when the pixels cannot be
        /// read — the caller falls back to edge.
        /// </summary>
        public static Texture2D GetOrBuild(Texture2D source, VfxStatusArt.ArtBlendKind maskKind, float radiusFraction)
        {
            if (source == null)
            {
                return null;
            }

            // A zero radius means no rim to build. Returning null here makes the caller fall back
            // the same way as for unreadable pixels.
            int radius = RadiusTexels(source.width, source.height, radiusFraction);
            if (radius <= 0)
            {
                return null;
            }

            var key = (source.GetInstanceID(), maskKind, radius);
            // The null check also catches a cached patch whose native object was already
            // destroyed.
            if (Cache.TryGetValue(key, out Texture2D cached) && cached != null)
            {
                return cached;
            }

            Color32[] pixels;
            try
            {
                // Non-readable sources go through a GPU read-back. Either path can throw
                // UnityException, which the catch below turns into a null result.
                pixels = source.isReadable ? source.GetPixels32() : ReadBack(source);
            }
            catch (UnityException e)
            {
                Debug.LogWarning("VfxSilhouetteMask: '" + source.name + "' is not CPU-readable; the rim falls back to the plain edge pass. " + e.Message);
                return null;
            }

            float[] closed = Close(MaskFromPixels(pixels, maskKind), source.width, source.height, radius);
            var bytes = new byte[closed.Length];
            for (int i = 0; i < closed.Length; i++)
            {
                // Close only takes max and min of inputs in [0,1], so the clamp is a guard. Values
                // map to 0..255 with rounding.
                bytes[i] = (byte)Mathf.RoundToInt(Mathf.Clamp01(closed[i]) * 255f);
            }

            var patch = new Texture2D(source.width, source.height, TextureFormat.R8, mipChain: false, linear: true)
            {
                name = string.Format("{0}_SilhouetteR{1}", source.name, radius),
            };
            patch.filterMode = FilterMode.Bilinear;
            patch.wrapMode = TextureWrapMode.Clamp;
            patch.SetPixelData(bytes, 0);
            // The CPU copy is dropped after upload, so the patch cannot be read back later.
            patch.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            Cache[key] = patch;
            return patch;
        }

        // GPU read-back for sources that are not CPU-readable; synchronous.
        private static Color32[] ReadBack(Texture2D source)
        {
            var binding = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            RenderTexture previous = RenderTexture.active;
            var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, mipChain: false);
            // Blit renders the source into the temporary target, and ReadPixels then reads
            // whatever target is active. That is why active is switched before the read and
            // restored in finally.
            try { Graphics.Blit(source, binding); RenderTexture.active = binding; copy.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0, recalculateMipMaps: false); return copy.GetPixels32(); }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(binding); VfxStatusArt.DestroyAny(copy); }
        }

        /// <summary>Destroys every cached patch (called from <see cref="VfxStatusArt.ClearCache"/>).</summary>
        public static void ClearCache()
        {
            foreach (Texture2D patch in Cache.Values)
            {
                VfxStatusArt.DestroyAny(patch);
            }

            Cache.Clear();
        }
    }
}
