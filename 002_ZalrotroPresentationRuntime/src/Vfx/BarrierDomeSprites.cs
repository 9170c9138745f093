using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Procedural sprite set for the Barrier dome, built in code on first use and cached:
    /// <list type="bullet">
    /// <item>Back / Front: the glass dome's far fill and near fresnel shell.</item>
    /// <item>RimGlow: the glowing outline of the dome.</item>
    /// <item>Streak: a thin sky streak, bright at its foot.</item>
    /// <item>Ripple: the ring a blocked hit sends over the glass.</item>
    /// </list>
    /// The dome sprites share one square canvas <see cref="CanvasCells"/> wide with their pivot at
    /// the dome's base centre, so a dome point (x, y) in cells sits at that offset from the pivot.
    /// </summary>
    public static class BarrierDomeSprites
    {
        /// <summary>Half-width of the dome in cells.</summary>
        public const float SemiX = 0.95f;

        /// <summary>Height of the dome in cells.</summary>
        public const float SemiUp = 1.6f;

        /// <summary>Side of the dome sprites' square canvas in cells (the dome spans its width).</summary>
        public const float CanvasCells = 2f * SemiX;

        public const int DomeSize = 128;
        public const int StreakSize = 64;
        public const int RippleSize = 128;

        private static readonly Color32 GlassColor = new Color32(190, 235, 255, 255);
        private static readonly Color32 RimColor = new Color32(255, 244, 200, 255);
        private static readonly Color32 StreakColor = new Color32(255, 250, 225, 255);

        private static Sprite _back, _front, _rim, _streak, _ripple;

        public static Sprite Back => _back ? _back : _back = BuildDome("BarrierDomeBack", BackAlphaAt, GlassColor);
        public static Sprite Front => _front ? _front : _front = BuildDome("BarrierDomeFront", FrontAlphaAt, GlassColor);
        public static Sprite RimGlow => _rim ? _rim : _rim = BuildDome("BarrierDomeRim", RimAlphaAt, RimColor);
        public static Sprite Streak => _streak ? _streak : _streak = BuildStreak();
        public static Sprite Ripple => _ripple ? _ripple : _ripple = BuildRipple();

        /// <summary>Far fill: faint and even, softened at the edge.</summary>
        public static float BackAlphaAt(float r) => r >= 1f ? 0f : 0.22f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((r - 0.94f) / 0.06f)));

        /// <summary>Near shell: clear in the middle, thicker toward the silhouette.</summary>
        public static float FrontAlphaAt(float r)
        {
            if (r >= 1f) return 0f;
            float r4 = r * r * r * r;
            return (0.06f + 0.42f * r4) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((r - 0.96f) / 0.04f)));
        }

        /// <summary>Glow band centred just inside the silhouette.</summary>
        public static float RimAlphaAt(float r)
        {
            float t = (r - 0.96f) / 0.035f;
            return r > 1.03f ? 0f : Mathf.Exp(-t * t);
        }

        private delegate float RadialAlpha(float r);

        private static Sprite BuildDome(string name, RadialAlpha alphaAt, Color32 color)
        {
            const int s = DomeSize;
            // The dome's height as a fraction of the square canvas.
            const float ry = SemiUp / CanvasCells;
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float dx = ((x + 0.5f) / s - 0.5f) / 0.5f;
                    float dy = ((y + 0.5f) / s) / ry;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    px[y * s + x] = Px(color, alphaAt(r));
                }
            }

            return Make(name, px, s, s, new Vector2(0.5f, 0f));
        }

        private static Sprite BuildStreak()
        {
            const int s = StreakSize;
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++)
            {
                float v = (y + 0.5f) / s;
                for (int x = 0; x < s; x++)
                {
                    // The streak fills the middle eighth of the canvas width.
                    float across = 1f - Mathf.Clamp01(Mathf.Abs((x + 0.5f) / s - 0.5f) / 0.0625f);
                    px[y * s + x] = Px(StreakColor, across * across * Mathf.Pow(1f - v, 0.7f));
                }
            }

            return Make("BarrierDomeStreak", px, s, s, new Vector2(0.5f, 0f));
        }

        private static Sprite BuildRipple()
        {
            const int s = RippleSize;
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float dx = ((x + 0.5f) / s - 0.5f) * 2f;
                    float dy = ((y + 0.5f) / s - 0.5f) * 2f;
                    float t = (Mathf.Sqrt(dx * dx + dy * dy) - 0.8f) / 0.08f;
                    px[y * s + x] = Px(RimColor, Mathf.Exp(-t * t));
                }
            }

            return Make("BarrierDomeRipple", px, s, s, new Vector2(0.5f, 0.5f));
        }

        private static Color32 Px(Color32 c, float a) =>
            new Color32(c.r, c.g, c.b, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));

        private static Sprite Make(string name, Color32[] pixels, int w, int h, Vector2 pivot)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(pixels);
            tex.Apply(false, makeNoLongerReadable: true);
            // Pixels-per-unit = height, so each sprite is one world unit tall.
            var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), pivot, h);
            sprite.name = name;
            return sprite;
        }

        /// <summary>Destroys the built sprites and their textures; the getters rebuild on next use.</summary>
        public static void ClearCache()
        {
            VfxStatusArt.DestroySprite(ref _back);
            VfxStatusArt.DestroySprite(ref _front);
            VfxStatusArt.DestroySprite(ref _rim);
            VfxStatusArt.DestroySprite(ref _streak);
            VfxStatusArt.DestroySprite(ref _ripple);
        }
    }
}
