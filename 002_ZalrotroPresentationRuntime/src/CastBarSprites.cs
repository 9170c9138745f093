using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The cast bar’s 9-sliced sprites — ONE of each for the whole HUD.
    /// The caster’s identity comes from the tint and the label text, NEVER
    /// from the geometry, so a skill costs no bitmaps and can be wired
    /// without authoring a sprite.
    /// <para/>
    /// 16×16, radius 5 with a 6 px border, so every corner and edge is safe
    /// to slice, and the solid, the ring and the fill are the SAME shape.
    /// </summary>
    public static class CastBarSprites
    {
        public const int Size = 16;
        public const float Radius = 5f;
        /// <summary>
        /// Border is 6 for radius 5, so each slice covers the whole rounded corner plus one pixel
        /// of straight edge; raising Radius raises the border with it.
        /// </summary>
        public const int Border = (int)Radius + 1;

        /// <summary>
        /// Built lazily on first read and cached for the process; the null check also rebuilds a
        /// sprite after Unity has destroyed the old one.
        /// </summary>
        static Sprite s_solid, s_ring, s_fill;

        /// <summary>
        /// The shell: filled and flat, with no shading.
        /// </summary>
        public static Sprite Solid
        {
            get { return s_solid != null ? s_solid : s_solid = Build(false, false); }
        }

        /// <summary>
        /// A 2 px band just inside the rounded edge.
        /// </summary>
        public static Sprite Ring
        {
            get { return s_ring != null ? s_ring : s_ring = Build(true, false); }
        }

        /// <summary>
        /// The progress fill: filled and vertically shaded, so it reads as a
        /// bar rather than a flat plate.
        /// </summary>
        public static Sprite Fill
        {
            get { return s_fill != null ? s_fill : s_fill = Build(false, true); }
        }

        /// <summary>
        /// ring and shade select the variant: (false,false) solid, (true,false) ring, (false,true)
        /// fill.
        /// </summary>
        static Sprite Build(bool ring, bool shade)
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name        = ring ? "CastBarRing" : (shade ? "CastBarFill" : "CastBarSolid"),
                filterMode  = FilterMode.Bilinear,
                wrapMode    = TextureWrapMode.Clamp,
                hideFlags   = HideFlags.HideAndDontSave,
            };
            var px = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                // Sampling at pixel centres (x + 0.5) keeps the shape symmetric on both axes of
                // the 16 px grid.
                float d = UiTextures.RoundedRectDistance(x + 0.5f, y + 0.5f, Size, Radius);
                // Alpha fades over one pixel around distance 0, which anti-aliases the edge; the
                // ring multiplies in a second ramp that is zero from 2 px inside onward.
                float a = ring
                    ? Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(d + 2f)   // a 2 px band just inside the edge
                    : Mathf.Clamp01(0.5f - d);
                // A vertical gradient on the fill only: lighter at the top.
                float k = shade ? Mathf.Lerp(0.78f, 1f, (y + 0.5f) / Size) : 1f;
                // Colour stays white (times k) so the tint set at draw time decides the hue; for
                // example k = 0.78 at the bottom row gives 198 per channel.
                px[y * Size + x] = new Color32((byte)(255 * k), (byte)(255 * k),
                                               (byte)(255 * k), (byte)(255 * a));
            }
            tex.SetPixels32(px);
            // No mipmaps, and the texture stays readable.
            tex.Apply(false, false);

            var b = (float)Border;
            // FullRect mesh plus an equal border on all four sides is what lets the 9-slice
            // stretch without distorting the corners.
            var s = Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f),
                                  100f, 0, SpriteMeshType.FullRect,
                                  new Vector4(b, b, b, b));
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }
    }
}
