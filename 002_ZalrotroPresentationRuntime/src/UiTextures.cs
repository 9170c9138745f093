using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Flat UI artwork built in code (the project ships no sprite assets). One
    /// 9-slice source serves every round panel, backdrop, row and pill at any
    /// size: a warm beveled trim and a soft rounded shadow.
    /// </summary>
    public static class UiTextures
    {
        public const int Size = 64;
        public const float Radius = 22f;
        public const int Slice = 26;
        /// <summary>Inset of the opaque box inside the shadow texture; the
        /// fall-off spans 11px on either side of its edge.</summary>
        public const float ShadowInset = 14f;

        private static Texture2D s_trim;
        private static Texture2D s_shadow;
        private static readonly Dictionary<(Color32, Color32), Texture2D> s_gradients = new();

        /// Rounded bevel border: a warm 2px edge over a dark inner band, with a
        /// faint highlight on the upper half.
        public static Texture2D Trim => s_trim != null ? s_trim : s_trim = BuildTrim();

        /// Soft rounded-rectangle shadow: opaque black inside an inset box,
        /// fading out across its edge.
        public static Texture2D Shadow => s_shadow != null ? s_shadow : s_shadow = BuildShadow();

        /// Signed distance to the rounded rectangle edge (px, negative inside)
        /// already minus radius.
        public static float RoundedRectDistance(float x, float y, float size, float radius)
        {
            // Mirror into one quadrant around the centre; qx/qy are how far past the straight
            // edges (which stop one radius short of the border) the point lies.
            float half = size * 0.5f;
            float qx = Mathf.Abs(x - half) - (half - radius);
            float qy = Mathf.Abs(y - half) - (half - radius);
            float outside = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude;
            float inside = Mathf.Min(Mathf.Max(qx, qy), 0f);
            // Subtracting the radius moves zero onto the rounded outline, so 0 is the border and
            // -2 is 2px inward.
            return outside + inside - radius;
        }

        internal static Texture2D BuildTrim()
        {
            var bevel = new Color(0.87058824f, 0.7372549f, 0.47058824f, 0.55f);
            var lowerEdge = new Color(0f, 0f, 0f, 0.18f);
            var pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // Sample at pixel centres so the bevel stays symmetric across the 64px
                    // texture.
                    float d = RoundedRectDistance(x + 0.5f, y + 0.5f, Size, Radius);
                    // Coverage bands run from -2 to 0 for the outer bevel and from -5 to -2 for
                    // the dark band beneath it, each anti-aliased by half a pixel at both ends.
                    float bevelCoverage = Coverage(d, -2f, 0f);
                    float lowerCoverage = Coverage(d, -5f, -2f);
                    // Texture rows count from the bottom, so y >= 32 is the upper half; the
                    // highlight ramps from 0 at y = 32 to full at y = 48 and tops out at 12%
                    // alpha.
                    float highlight = y >= Size / 2
                        ? Coverage(d, -3.5f, -2f) * 0.12f * Mathf.Clamp01((y - Size / 2f) / (Size / 4f))
                        : 0f;
                    Color c = new Color(0f, 0f, 0f, 0f);
                    // Layers are composited bottom-up: dark band, then highlight, then bevel on
                    // top.
                    c = Over(c, new Color(lowerEdge.r, lowerEdge.g, lowerEdge.b, lowerEdge.a * lowerCoverage));
                    c = Over(c, new Color(1f, 0.9411765f, 0.8235294f, highlight));
                    c = Over(c, new Color(bevel.r, bevel.g, bevel.b, bevel.a * bevelCoverage));
                    pixels[y * Size + x] = ToColor32(c);
                }
            return Make("UiTrim9Slice", pixels);
        }

        internal static Texture2D BuildShadow()
        {
            var pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // The box is inset 14px per side, leaving a 36px square with a 10px corner
                    // radius; the InverseLerp over -11..11 keeps alpha at 1 deep inside and at 0
                    // from 11px outside the edge.
                    float d = RoundedRectDistance(x - ShadowInset + 0.5f, y - ShadowInset + 0.5f, Size - 2 * ShadowInset, 10f);
                    float alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-11f, 11f, d));
                    pixels[y * Size + x] = ToColor32(new Color(0f, 0f, 0f, alpha));
                }
            return Make("UiShadow9Slice", pixels);
        }

        /// Vertical gradient strip (generic UI::Image widgets cannot draw
        /// element gradients). Cached per color pair, bilinear-filtered.
        public static Texture2D VerticalGradient(Color32 top, Color32 bottom)
        {
            // A cached texture that Unity has destroyed compares equal to null and is rebuilt
            // here.
            if (s_gradients.TryGetValue((top, bottom), out var cached) && cached != null) return cached;
            // Two identical columns so bilinear filtering along x has nothing to blend with.
            var pixels = new Color32[2 * Size];
            for (int y = 0; y < Size; y++)
            {
                // Row 0 is the bottom of the texture, so t = 0 gives the bottom colour and row 63
                // gives the top.
                float t = y / (float)(Size - 1);
                Color32 c = Color32.Lerp(bottom, top, t);
                pixels[y * 2] = c;
                pixels[y * 2 + 1] = c;
            }
            var texture = new Texture2D(2, Size, TextureFormat.RGBA32, mipChain: false, linear: false)
            {
                name = "UiGradient",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            texture.SetPixels32(pixels);
            // The texture is kept readable.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            s_gradients[(top, bottom)] = texture;
            return texture;
        }

        /// <summary>
        /// Product of two clamped ramps: 1 inside [inner, outer] and falling to 0 within half a
        /// pixel outside it. For example d = -1 gives 1 for the bevel band.
        /// </summary>
        private static float Coverage(float d, float inner, float outer) =>
            Mathf.Clamp01(d - inner + 0.5f) * Mathf.Clamp01(outer - d + 0.5f);

        private static Color Over(Color under, Color over)
        {
            // Straight-alpha "over" operator; colour is weighted by alpha and then divided back
            // out.
            float a = over.a + under.a * (1f - over.a);
            // Fully transparent result: skip the division by a near-zero alpha.
            if (a <= 1e-5f) return new Color(0f, 0f, 0f, 0f);
            var rgb = (new Vector3(over.r, over.g, over.b) * over.a + new Vector3(under.r, under.g, under.b) * under.a * (1f - over.a)) / a;
            return new Color(rgb.x, rgb.y, rgb.z, a);
        }

        private static Color32 ToColor32(Color c) => new(
            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f),
            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f),
            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));

        private static Texture2D Make(string name, Color32[] pixels)
        {
            // HideAndDontSave keeps the generated textures out of the scene and alive across scene
            // loads. They are never destroyed here.
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: false, linear: false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return texture;
        }
    }
}
