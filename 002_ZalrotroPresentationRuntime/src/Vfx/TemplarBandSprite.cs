/*
 * Builds 64×64 RGBA band textures in code, one per TemplarBandStyle, and keeps them in a static
 * cache. Get returns the cached texture, or calls Pixels to fill a new one. Pixels walks every row
 * and column and combines BodyColor, EdgeColor, TopV and, for the default style, RayStrength into
 * each pixel's colour and alpha. The textures are HideAndDontSave, so they stay alive until
 * ClearCache destroys them and empties the cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public static class TemplarBandSprite
    {
        public const int Width = 64;
        public const int Height = 64;

        /// <summary>Notch period in pixel columns for the notched styles.</summary>
        public const int ToothPeriod = 8;

        /// <summary>Ray period in pixel columns for the default ray style.</summary>
        public const int RayPeriod = 4;

        /// <summary>
        /// Static, so every caller shares it; one texture per style for the whole process.
        /// </summary>
        private static readonly Dictionary<TemplarBandStyle, Texture2D> Cache = new Dictionary<TemplarBandStyle, Texture2D>();

        /// <summary>Body fill: dark blue for the notched styles, gold for
        /// the others.</summary>
        public static Color BodyColor(TemplarBandStyle style)
        {
            switch (style)
            {
                case TemplarBandStyle.ShieldWall: return new Color(0.03f, 0.04f, 0.08f, 1f);
                case TemplarBandStyle.Crown: return new Color(0.09f, 0.1f, 0.16f, 1f);
                case TemplarBandStyle.WallRim: return new Color(0.03f, 0.04f, 0.08f, 1f);
                case TemplarBandStyle.MirrorRim: return new Color(1f, 0.86f, 0.36f, 1f);
                case TemplarBandStyle.MirrorShield: return new Color(0.96f, 0.72f, 0.22f, 1f);
                case TemplarBandStyle.ShieldBlock: return new Color(0.98f, 0.78f, 0.28f, 1f);
                default: return new Color(1f, 0.84f, 0.38f, 1f);
            }
        }

        public static Color EdgeColor(TemplarBandStyle style)
        {
            switch (style)
            {
                case TemplarBandStyle.ShieldWall:
                case TemplarBandStyle.Crown:
                case TemplarBandStyle.WallRim: return new Color(0.34f, 0.4f, 0.62f, 1f);
                case TemplarBandStyle.MirrorRim: return new Color(1f, 0.97f, 0.72f, 1f);
                case TemplarBandStyle.MirrorShield: return new Color(1f, 0.96f, 0.62f, 1f);
                case TemplarBandStyle.ShieldBlock: return new Color(1f, 0.9f, 0.5f, 1f);
                default: return new Color(1f, 0.95f, 0.65f, 1f);
            }
        }

        /// <summary>Silhouette top per column. The notched styles use a
        /// triangle sawtooth between 0.6 and 1.0 with period ToothPeriod;
        /// the others have a flat top.</summary>
        public static float TopV(TemplarBandStyle style, int x)
        {
            switch (style)
            {
                case TemplarBandStyle.ShieldWall:
                case TemplarBandStyle.Crown:
                case TemplarBandStyle.WallRim:
                    {
                        // Triangle wave over each 8-column tooth: x=0 gives topV 0.6, x=2 gives
                        // phase 0.25, tri 0.5, topV 0.8, and x=4 gives the peak 1.0. Width 64 is a
                        // multiple of ToothPeriod, so the teeth tile seamlessly under Repeat
                        // wrapping.
                        float phase = (x % ToothPeriod) / (float)ToothPeriod;
                        float tri = phase < 0.5f ? phase * 2f : (1f - phase) * 2f;
                        return 0.6f + 0.4f * tri;
                    }
                case TemplarBandStyle.MirrorShield:
                    return 0.94f;
                case TemplarBandStyle.ShieldBlock:
                case TemplarBandStyle.MirrorRim:
                    return 1f;
                default:
                    return 0.96f;
            }
        }

        /// <summary>Ray strength per column: full on ((x mod RayPeriod) == 0),
        /// 0.45 on its neighbours, 0.12 otherwise.</summary>
        public static float RayStrength(int x)
        {
            // Width 64 is also a multiple of RayPeriod, so the rays tile seamlessly. Example: x=5
            // gives m=1 and 0.45, and x=6 gives m=2 and 0.12.
            int m = x % RayPeriod;
            if (m == 0) return 1f;
            if (m == 1 || m == 3) return 0.45f;
            return 0.12f;
        }

        /// <summary>The 64×64 texture for a style, created in code and
        /// cached.</summary>
        public static Texture2D Get(TemplarBandStyle style)
        {
            // The null check uses Unity's object comparison, so a texture destroyed elsewhere
            // counts as missing and is rebuilt; the new texture overwrites the dead entry.
            if (Cache.TryGetValue(style, out Texture2D cached) && cached != null)
            {
                return cached;
            }

            // Repeat on U lets the band's two half meshes sample U 0–0.5 and 0.5–1 and still wrap;
            // Clamp on V keeps the top and bottom rows from bleeding into each other.
            var texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
            {
                name = "TemplarBand_" + style.ToString(),
                wrapModeU = TextureWrapMode.Repeat,
                wrapModeV = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // Apply uploads the pixel data to the GPU; without it the texture would render without
            // these pixels.
            texture.SetPixels32(Pixels(style));
            texture.Apply();
            Cache[style] = texture;
            return texture;
        }

        public static Color32[] Pixels(TemplarBandStyle style)
        {
            var pixels = new Color32[Width * Height];
            Color body = BodyColor(style);
            Color edge = EdgeColor(style);
            for (int row = 0; row < Height; row++)
            {
                // Samples pixel centres: row 0 gives v≈0.008 and row 63 gives v≈0.992. Row 0 is
                // the texture's bottom row, so v rises toward the top.
                float v = (row + 0.5f) / Height;
                for (int x = 0; x < Width; x++)
                {
                    float topV = TopV(style, x);
                    float alpha;
                    Color rgb = body;
                    switch (style)
                    {
                        case TemplarBandStyle.ShieldWall:
                        case TemplarBandStyle.Crown:
                            if (v > topV)
                            {
                                alpha = 0f;
                            }
                            else
                            {
                                // Crown fades in only from v 0.55 to 0.80; ShieldWall fades in
                                // over the bottom 20%, so v=0.1 gives 0.5.
                                float fillAmount = style == TemplarBandStyle.Crown
                                    ? Mathf.Clamp01((v - 0.55f) / 0.25f)
                                    : Mathf.Clamp01(v / 0.20f);
                                alpha = 1f * fillAmount;
                                // edgeMix is 1 at the silhouette top and falls to 0 at 0.07 below
                                // it. For Crown the rim is scaled by fillAmount, so a low notch
                                // (topV 0.6, v≈0.59) gets only about 0.16 alpha.
                                float edgeMix = Mathf.Clamp01(1f - (topV - v) / 0.07f);
                                alpha = Mathf.Max(alpha, 1f * edgeMix * (style == TemplarBandStyle.Crown ? fillAmount : 1f));
                                rgb = Color.Lerp(body, edge, edgeMix);
                            }
                            break;
                        case TemplarBandStyle.WallRim:
                            if (v > topV)
                            {
                                alpha = 0f;
                            }
                            else
                            {
                                // WallRim ramps alpha over the bottom 15% and uses a wider 0.18
                                // edge gradient; the edge tints colour only and does not raise
                                // alpha.
                                alpha = Mathf.Clamp01(v / 0.15f);
                                float edgeMix = Mathf.Clamp01(1f - (topV - v) / 0.18f);
                                rgb = Color.Lerp(body, edge, edgeMix);
                            }
                            break;
                        case TemplarBandStyle.MirrorRim:
                            {
                                // u is the distance from the middle row: 0 at v=0.5 and 1 at
                                // either edge. Alpha stays full while u≤0.5; v=0.9 gives u=0.8 and
                                // alpha 0.4. The colour is edge at the centre and pure body once
                                // u≥0.625.
                                float u = Mathf.Abs(2f * v - 1f);
                                alpha = Mathf.Clamp01((1f - u) / 0.5f);
                                rgb = Color.Lerp(body, edge, Mathf.Clamp01(1f - u * 1.6f));
                                break;
                            }
                        case TemplarBandStyle.MirrorShield:
                            {
                                if (v > topV)
                                {
                                    alpha = 0f;
                                }
                                else
                                {
                                    float edgeMix = Mathf.Clamp01(1f - (topV - v) / 0.10f);
                                    // Fill eases in over 10%–85% of the height below topV 0.94,
                                    // while the 0.10 edge band forces alpha toward 1 just under
                                    // the top.
                                    alpha = Mathf.Max(Mathf.SmoothStep(0.10f, 0.85f, Mathf.Clamp01(v / topV)), 1f * edgeMix);
                                    rgb = Color.Lerp(body, edge, edgeMix);
                                }
                                break;
                            }
                        case TemplarBandStyle.ShieldBlock:
                            {
                                // ShieldBlock has no cut-off: alpha reaches 0.85 between v≈0.12
                                // and 0.55, then eases to 0 at v=1.
                                float topMix = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((v - 0.55f) / 0.45f));
                                float bottomFill = Mathf.Clamp01(v / 0.12f);
                                alpha = 0.85f * topMix * bottomFill;
                                rgb = Color.Lerp(body, edge, Mathf.Clamp01((v - 0.35f) / 0.50f));
                                break;
                            }
                        default:
                            if (v > topV)
                            {
                                alpha = 0f;
                            }
                            else
                            {
                                float field = RayStrength(x);
                                // beamInside goes from 1 at the bottom to 1 for full-strength
                                // columns and 0 for others at the top, so only every fourth column
                                // reaches high; the 0.08 floor keeps a faint haze. Example: x=1
                                // (0.45) at v=0.5 gives beamInside 0.5, strongField 0.225 and
                                // alpha ≈0.20.
                                float beamInside = Mathf.Lerp(1f, field >= 1f ? 1f : 0f, Mathf.SmoothStep(0f, 1f, v));
                                float rayAlpha = Mathf.Clamp01(v / 0.10f);
                                float topFeather = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((v - 0.70f) / 0.30f));
                                float strongField = Mathf.Max(field * beamInside, 0.08f);
                                alpha = 0.9f * strongField * rayAlpha * topFeather;
                                rgb = Color.Lerp(body, edge, v);
                            }
                            break;
                    }
                    // Every style's colour is a lerp between in-range constants, so only alpha
                    // needs clamping before the byte conversion.
                    pixels[row * Width + x] = new Color32(
                        (byte)Mathf.RoundToInt(rgb.r * 255f),
                        (byte)Mathf.RoundToInt(rgb.g * 255f),
                        (byte)Mathf.RoundToInt(rgb.b * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha) * 255f));
                }
            }
            return pixels;
        }

        /// <summary>
        /// DestroyImmediate works in edit mode and play mode alike; after clearing, the next Get
        /// rebuilds each style.
        /// </summary>
        public static void ClearCache()
        {
            foreach (var texture in Cache.Values)
            {
                if (texture != null)
                {
                    Object.DestroyImmediate(texture);
                }
            }
            Cache.Clear();
        }
    }
}
