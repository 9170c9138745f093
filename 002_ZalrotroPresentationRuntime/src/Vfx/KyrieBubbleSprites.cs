/*
 * Generates the sphere effect's sprites on demand: small pure functions map a normalized radius or
 * beam coordinate to an alpha, Build methods evaluate them at every pixel centre, and Make bakes
 * the pixels into a bilinear, clamped RGBA32 texture wrapped in a sprite. Each public sprite
 * property builds once and keeps the result in a static field, and ClearCache destroys them so the
 * next access rebuilds. Crack sprites come from stamping soft dots along random-walk paths drawn
 * from a fixed seed, and shard sprites from testing pixels against convex polygons.
 * TestsKeepReadable is read only inside Make, so it must be set before a sprite is first requested
 * to affect it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Procedural sprite set for the Kyrie holy-light sphere. Every sprite is
    /// a thin shaping of a pure <c>*At</c> function:
    /// <list type="bullet">
    /// <item>Fill (256²): translucent gradient that thickens towards the edge,
    /// with a specular highlight.</item>
    /// <item>RimCore/RimGlow (pair): gold rim band and its soft glow.</item>
    /// <item>Crack1/Crack2: full-circle fractures in two stages.</item>
    /// <item>PillarBeam (64×256, x across / v bottom→top): brighter edges
    /// towards the rim, transparency gradient along the beam.</item>
    /// </list>
    /// </summary>
    public static class KyrieBubbleSprites
    {
        // ---- Pure contracts -------------------------------------------------
        public const int RoundSize = 256;
        public const int BeamWidth = 64, BeamHeight = 256;

        /// <summary>
        /// r is the distance from the centre with 1 at the sprite edge. Alpha rises linearly from
        /// 0.1 to 0.18 up to r = 0.7, eases up to 0.55 by r = 0.93, then eases back to 0 at r = 1.
        /// The pieces join without jumps: at 0.93 the last branch has t = 0 and gives 0.55.
        /// Example: r = 0.965 gives t = 0.5, whose smoothstep is 0.5, so alpha is 0.275.
        /// </summary>
        public static float FillAlphaAt(float r)
        {
            if (r >= 1f) return 0f;
            if (r <= 0.7f) return Mathf.Lerp(0.1f, 0.18f, r / 0.7f);
            if (r <= 0.93f) return Mathf.Lerp(0.18f, 0.55f, Mathf.SmoothStep(0f, 1f, (r - 0.7f) / 0.23f));
            float t = (r - 0.93f) / 0.07f;
            return 0.55f * (1f - t * t * (3f - 2f * t));
        }

        /// <summary>
        /// Peaks at 0.35 on the ring r = 0.83 at 135 degrees, reached anticlockwise from +x, and is
        /// zero once r is 0.03 or more off that ring or the angle is 30 degrees or more off.
        /// DeltaAngle wraps angles, so -225 counts the same as 135. Example: r = 0.845 at 135
        /// degrees gives dn = 0.5, which smoothsteps to 0.5, so the result is 0.175.
        /// </summary>
        public static float SpecularAt(float r, float angleDegrees)
        {
            float dn = 1f - Mathf.Clamp01(Mathf.Abs(r - 0.83f) / 0.03f);
            float da = 1f - Mathf.Clamp01(Mathf.Abs(Mathf.DeltaAngle(angleDegrees, 135f)) / 30f);
            return 0.35f * Mathf.SmoothStep(0f, 1f, dn) * Mathf.SmoothStep(0f, 1f, da);
        }

        /// <summary>
        /// Nonzero only for r in 0.928..0.997, with 0.024-wide ramps at both ends and full alpha
        /// between 0.952 and 0.973. Example: r = 0.94 gives 0.5 times 1, which smoothsteps to 0.5.
        /// </summary>
        public static float RimAlphaAt(float r)
        {
            if (r < 0.928f || r > 0.997f) return 0f;
            float t = Mathf.Clamp01((r - 0.928f) / 0.024f) * Mathf.Clamp01((0.997f - r) / 0.024f);
            return Mathf.SmoothStep(0f, 1f, t);
        }

        /// <summary>
        /// A tent that is 1 at r = 0.9625 and reaches 0 at 0.94 and 0.985, so the middle of the rim
        /// band turns white-gold.
        /// </summary>
        public static float RimCoreMix(float r) => Mathf.Clamp01(1f - Mathf.Abs(r - 0.9625f) / 0.0225f);

        /// <summary>
        /// A Gaussian centred at r = 0.955 with scale 0.035, eased to zero between r = 0.99 and 1
        /// so nothing reaches the texture edge. Example: r = 0.92 gives t = -1 and alpha exp(-1),
        /// about 0.37.
        /// </summary>
        public static float GlowAlphaAt(float r)
        {
            float t = (r - 0.955f) / 0.035f;
            if (r > 1f) return 0f;
            return Mathf.Exp(-t * t) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((r - 0.99f) / 0.01f)));
        }

        /// <summary>
        /// x runs 0..1 across the beam and v runs 0..1 from bottom to top. edge is 0 at the axis
        /// and 1 at the sides, and across rises from 0.5 at the axis to about 0.84 at edge 0.82
        /// before easing to 0 at the sides. along fades to 0 at the top, and foot lifts alpha from
        /// 0 over the lowest 3%. Example: x = 0.5, v = 0.5 gives 0.5 × 0.5^0.8 ≈ 0.29.
        /// </summary>
        public static float BeamAlphaAt(float x, float v)
        {
            float edge = Mathf.Abs(x - 0.5f) * 2f;
            float across = (0.5f + 0.5f * edge * edge) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((edge - 0.82f) / 0.18f)));
            float along = Mathf.Pow(1f - Mathf.Clamp01(v), 0.8f);
            float foot = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(v / 0.03f));
            return across * along * foot;
        }

        public static readonly Color32 FillColor = new Color32(185, 238, 248, 255);
        public static readonly Color32 RimGold = new Color32(255, 222, 120, 255);
        public static readonly Color32 RimWhiteGold = new Color32(255, 245, 200, 255);
        public static readonly Color32 GlowGold = new Color32(255, 196, 80, 255);
        public static readonly Color32 CrackCore = new Color32(255, 240, 170, 255);
        public static readonly Color32 CrackGlow = new Color32(255, 190, 70, 255);
        public static readonly Color32 BeamGold = new Color32(255, 200, 70, 255);
        public static readonly Color32 BeamCore = new Color32(255, 240, 190, 255);

        /// <summary>
        /// Lazy caches for the public sprite properties; ClearCache empties them.
        /// </summary>
        static Sprite _fill, _rimCore, _rimGlow, _crack1, _crack2, _beam;

        /// <summary>
        /// These tests use UnityEngine.Object's bool conversion, which is false for null and for
        /// destroyed objects, so a sprite destroyed elsewhere is rebuilt on its next read.
        /// </summary>
        public static Sprite Fill => _fill ? _fill : _fill = BuildFill();
        public static Sprite RimCore => _rimCore ? _rimCore : _rimCore = BuildRim();
        public static Sprite RimGlow => _rimGlow ? _rimGlow : _rimGlow = BuildGlow();
        public static Sprite Crack1 => _crack1 ? _crack1 : _crack1 = BuildCracks(1);
        public static Sprite Crack2 => _crack2 ? _crack2 : _crack2 = BuildCracks(2);
        public static Sprite PillarBeam => _beam ? _beam : _beam = BuildBeam();

        // Tests may keep textures CPU-readable after upload (otherwise Texture.isReadable
        // is false after Apply(makeNoLongerReadable: true)).
        public static bool TestsKeepReadable;

        /// <summary>
        /// Block compression works on 4×4 blocks, so only textures whose sides are multiples of 4
        /// are compressed. Marking a texture no longer readable drops its CPU copy, so GetPixels on
        /// it fails afterwards, which is why tests can opt out. Pixels per unit is set to the
        /// height, so every sprite is one world unit tall: the 64×256 beam is 0.25 units wide and
        /// the 512×64 thread is 8 units wide.
        /// </summary>
        static Sprite Make(string name, Color32[] pixels, int w, int h, Vector2 pivot)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(pixels);
            if (TestsKeepReadable)
                tex.Apply(false);
            else
            {
                if ((w & 3) == 0 && (h & 3) == 0)
                    tex.Compress(false);
                tex.Apply(false, makeNoLongerReadable: true);
            }
            var s = Sprite.Create(tex, new Rect(0, 0, w, h), pivot, h);
            s.name = name;
            return s;
        }

        /// <summary>
        /// Keeps the colour's RGB and replaces its alpha with a clamped 0..1 value scaled to a
        /// byte. For example, 0.5 becomes 128.
        /// </summary>
        static Color32 Px(Color32 c, float a) =>
            new Color32(c.r, c.g, c.b, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));

        static Sprite BuildFill()
        {
            const int S = 256;
            var px = new Color32[S * S];
            // With half at 127.5, pixel centres sit symmetrically about the middle: pixel 0 maps
            // to about -0.996 and pixel 255 to about +0.996. Corner pixels lie beyond r = 1 and
            // stay transparent.
            const float half = S / 2f - 0.5f; // pixel centre convention
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float nx = (x - half) / (S / 2f), ny = (y - half) / (S / 2f);
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float a = FillAlphaAt(r);
                    float spec = SpecularAt(r, Mathf.Atan2(ny, nx) * Mathf.Rad2Deg);
                    // The blend towards white is spec divided by 0.35, which is SpecularAt's peak,
                    // so the highlight is pure white at its centre.
                    var c = Color32.Lerp(FillColor, new Color32(255, 255, 255, 255), spec > 0f ? Mathf.Clamp01(spec / 0.35f) : 0f);
                    // SpecularAt's smoothsteps of clamped values are never negative, so this adds
                    // the highlight on top of the fill alpha, and Px clamps any excess to 1.
                    px[y * S + x] = Px(c, Mathf.Max(a, a + spec));
                }
            return Make("Zalrotro_KyrieFill", px, S, S, new Vector2(0.5f, 0.5f));
        }

        static Sprite BuildRim()
        {
            const int S = 256;
            var px = new Color32[S * S];
            const float half = S / 2f - 0.5f;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float nx = (x - half) / (S / 2f), ny = (y - half) / (S / 2f);
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    // Colour comes from RimCoreMix and alpha from RimAlphaAt, both over the same
                    // radial grid as the fill.
                    px[y * S + x] = Px(Color32.Lerp(RimGold, RimWhiteGold, RimCoreMix(r)), RimAlphaAt(r));
                }
            return Make("Zalrotro_KyrieRimCore", px, S, S, new Vector2(0.5f, 0.5f));
        }

        static Sprite BuildGlow()
        {
            const int S = 256;
            var px = new Color32[S * S];
            const float half = S / 2f - 0.5f;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float nx = (x - half) / (S / 2f), ny = (y - half) / (S / 2f);
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    px[y * S + x] = Px(GlowGold, GlowAlphaAt(r));
                }
            return Make("Zalrotro_KyrieRimGlow", px, S, S, new Vector2(0.5f, 0.5f));
        }

        // ---- Holy-light beam = CORE + THREAD --------------------------------
        public static float BeamCoreAlphaAt(float x, float v)
        {
            // Unlike BeamAlphaAt, the edge value here keeps its sign, but it is only squared.
            // Example: across is exp(-1.25) ≈ 0.29 at edge 0.5 and exp(-5) ≈ 0.007 at the sides.
            // The foot ramp covers only the lowest 2%.
            float edge = (x - 0.5f) * 2f;                  // -1..1 across
            float across = Mathf.Exp(-(edge * edge) * 5f); // tight inner bright core
            float along = Mathf.Pow(1f - Mathf.Clamp01(v), 0.9f); // bottom→top fade
            float foot = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(v / 0.02f));
            return across * along * foot;
        }

        /// <summary>
        /// Two full sine periods across the width, scaled by a half-sine envelope that is zero at
        /// both ends. The thread therefore starts and ends at mid-height and never strays more than
        /// ThreadAmplitude from it. Example: fx = 0.125 gives 0.5 + 0.2 × 1 × 0.383 ≈ 0.577.
        /// </summary>
        public static float ThreadCentre(float fx) =>
            0.5f + ThreadAmplitude * Mathf.Sin(4f * Mathf.PI * fx) * Mathf.Sin(Mathf.PI * fx);

        /// <summary>
        /// d is the vertical distance from the wave, as a fraction of texture height. The core is
        /// solid up to d = 0.055, which is 0.55 × ThreadCoreHalf, and fades out by d = 0.1. A wider
        /// glow adds 0.3 at d = 0 and about 0.24 at d = 0.1. Both ends fade over 4% of the width.
        /// Example: at fx = 0.5 the centre is 0.5, and fy = 0.5 gives 1 + 0.3, clamped to 1.
        /// </summary>
        public static float ThreadAlphaAt(float fx, float fy)
        {
            float d = Mathf.Abs(fy - ThreadCentre(fx));
            float core = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d / ThreadCoreHalf - 0.55f) / 0.45f));
            float glow = 0.3f * Mathf.Exp(-(d * d) / 0.044f);
            float fade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(fx / 0.04f)) *
                         Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - fx) / 0.04f));
            return Mathf.Clamp01(core + glow) * fade;
        }

        static Sprite _beamCore, _thread;
        public static Sprite BeamCoreSprite => _beamCore ? _beamCore : _beamCore = BuildBeamCore();
        public static Sprite ThreadSprite => _thread ? _thread : _thread = BuildThread();

        /// <summary>
        /// 32 × 256 pixels with a bottom-centre pivot, so the sprite extends upward from its
        /// transform position. Colour is near-white at the foot and reaches BeamCore once fv passes
        /// 2/3.
        /// </summary>
        static Sprite BuildBeamCore()
        {
            const int W = 32, H = 256;
            var px = new Color32[W * H];
            for (int v = 0; v < H; v++)
                for (int x = 0; x < W; x++)
                {
                    float fx = (x + 0.5f) / W, fv = (v + 0.5f) / H;
                    float a = BeamCoreAlphaAt(fx, fv);
                    var c = Color32.Lerp(BeamCore, new Color32(255, 255, 245, 255), Mathf.Clamp01(1f - fv * 1.5f)); // hotter at the foot
                    px[v * W + x] = Px(c, a);
                }
            return Make("Zalrotro_KyrieBeamCore", px, W, H, new Vector2(0.5f, 0f));
        }

        /// <summary>
        /// Colour stays at the bright core within 0.03 of the wave and reaches amber at 0.18 away.
        /// Alpha comes from ThreadAlphaAt over the same sample grid.
        /// </summary>
        static Sprite BuildThread()
        {
            const int W = ThreadWidth, H = ThreadHeight;
            var px = new Color32[W * H];
            var amber = new Color32(255, 214, 110, 255);  // edges
            var core = new Color32(255, 250, 225, 255);   // bright centre
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float fx = (x + 0.5f) / W, fy = (y + 0.5f) / H;
                    float a = ThreadAlphaAt(fx, fy);
                    float thin = Mathf.Abs(fy - ThreadCentre(fx));
                    var c = Color32.Lerp(core, amber, Mathf.Clamp01((thin - 0.03f) / 0.15f));
                    px[y * W + x] = Px(c, a);
                }
            return Make("Zalrotro_KyrieThread", px, W, H, new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Sizes that are not multiples of 4 still build, but Make leaves them uncompressed.
        /// ThreadCoreHalf sets the solid core's width in ThreadAlphaAt, and ThreadAmplitude sets
        /// the wave height in ThreadCentre.
        /// </summary>
        public const int ThreadWidth = 512, ThreadHeight = 64, ThreadWaves = 2;
        public const float ThreadAmplitude = 0.2f, ThreadCoreHalf = 0.1f;

        // ---- Cracks ----------------------------------------------------------
        // Cracks start near the sphere's rim and wander inward, with side
        // branches; thin so the beam/thread read through.
        public static List<Vector2[]> CrackPaths(int stage)
        {
            // A fresh generator with a fixed seed makes the paths identical on every call. Stage 2
            // replays the same first four cracks and their draws before adding more, so Crack2
            // contains Crack1's paths exactly. Coordinates are in unit-circle space, where radius
            // 1 is the sprite edge.
            var rng = new System.Random(7341);
            var paths = new List<Vector2[]>();
            // Walks inward from radius 0.95 at startDeg until the summed step lengths reach
            // lengthUnits, so the last step can overshoot by up to 0.1. Branches are appended to
            // paths before their parent, because the parent is added only after its loop ends.
            void Crack(float startDeg, float lengthUnits, int depth)
            {
                // start near the rim; first step points inward
                float rad = startDeg * Mathf.Deg2Rad;
                var pos = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * 0.95f;
                var dir = -pos.normalized;
                var path = new List<Vector2> { pos };
                float len = 0f;
                while (len < lengthUnits)
                {
                    float step = 0.05f + (float)rng.NextDouble() * 0.05f;
                    // The random turn lies in ±0.55 radians, about ±31.5 degrees, and is converted
                    // to degrees for the rotation about z.
                    float wob = (((float)rng.NextDouble()) - 0.5f) * 1.1f;
                    dir = (Quaternion.Euler(0, 0, wob * Mathf.Rad2Deg) * (Vector3)dir).normalized;
                    pos += dir * step;
                    // Any point pushed past radius 0.97 is pulled back onto that circle and
                    // redirected at the centre, so paths never leave the disc.
                    if (pos.magnitude > 0.97f) { pos = pos.normalized * 0.97f; dir = -pos.normalized; }
                    len += step;
                    path.Add(pos);
                    // Only top-level cracks branch, with a 0.28 chance per step once the path has
                    // three points, and each branch is 0.45 of the parent's length.
                    // Short-circuiting decides whether a random number is drawn, so reordering
                    // these conditions changes every later path.
                    if (depth < 2 && path.Count > 2 && rng.NextDouble() < 0.28)
                        BranchFrom(pos, dir, lengthUnits * 0.45f, depth + 1);
                }
                paths.Add(path.ToArray());
            }
            // a branch splits off sideways from a point on its parent crack
            void BranchFrom(Vector2 pos, Vector2 dir, float lengthUnits, int depth)
            {
                // Turns 30 to 55 degrees to a random side, then walks with shorter steps of 0.04
                // to 0.08 and smaller turns of ±0.5 radians. Branches never branch again. They
                // share the parent's generator, so their draws interleave with the parent's.
                float side = rng.NextDouble() < 0.5 ? 1f : -1f;
                dir = (Quaternion.Euler(0, 0, side * (30f + (float)rng.NextDouble() * 25f)) * (Vector3)dir).normalized;
                var path = new List<Vector2> { pos };
                float len = 0f;
                while (len < lengthUnits)
                {
                    float step = 0.04f + (float)rng.NextDouble() * 0.04f;
                    dir = (Quaternion.Euler(0, 0, (((float)rng.NextDouble()) - 0.5f) * 1.0f * Mathf.Rad2Deg) * (Vector3)dir).normalized;
                    pos += dir * step;
                    if (pos.magnitude > 0.97f) { pos = pos.normalized * 0.97f; dir = -pos.normalized; }
                    len += step;
                    path.Add(pos);
                }
                paths.Add(path.ToArray());
            }
            // 4 long arms always
            Crack(160f, 0.62f, 0);
            Crack(185f, 0.50f, 0);
            Crack(205f, 0.68f, 0);
            Crack(142f, 0.45f, 0);
            if (stage >= 2)
            {
                // + 8 MORE (12 total) around the rest of the circle
                Crack(100f, 0.70f, 0);
                Crack(60f, 0.60f, 0);
                Crack(15f, 0.66f, 0);
                Crack(-30f, 0.58f, 0);
                Crack(-75f, 0.70f, 0);
                Crack(-120f, 0.60f, 0);
                Crack(235f, 0.55f, 0);
                Crack(120f, 0.50f, 0);
            }
            return paths;
        }

        /// <summary>
        /// Here half is 128, so unit coordinate 0 lands on the boundary between pixels 127 and 128,
        /// matching the x + 0.5 pixel centres tested in Splat.
        /// </summary>
        static Sprite BuildCracks(int stage)
        {
            const int S = 256;
            float half = S / 2f;
            // accumulate two buffers: narrow core + broader glow
            var core = new float[S * S];
            var glow = new float[S * S];
            // Stamps a dot whose weight falls from strength at its centre to 0 at radiusPx,
            // clipped to the texture. Each pixel keeps the larger of its old and new values, so
            // overlapping dots never add up past strength.
            void Splat(float[] buf, Vector2 u, float radiusPx, float strength)
            {
                float cx = u.x * half + half, cy = u.y * half + half;
                int rr = Mathf.CeilToInt(radiusPx) + 1;
                for (int y = Mathf.Max(0, (int)cy - rr); y <= Mathf.Min(S - 1, (int)cy + rr); y++)
                    for (int x = Mathf.Max(0, (int)cx - rr); x <= Mathf.Min(S - 1, (int)cx + rr); x++)
                    {
                        float d = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy)) / radiusPx;
                        if (d >= 1f) continue;
                        float a = (1f - d * d) * strength;
                        if (a > buf[y * S + x]) buf[y * S + x] = a;
                    }
            }
            foreach (var path in CrackPaths(stage))
                for (int i = 0; i + 1 < path.Length; i++)
                {
                    float segPx = (path[i + 1] - path[i]).magnitude * half;
                    // Spacing stamps at most half a pixel apart keeps lines continuous. Example: a
                    // 0.07-unit segment is 8.96 px, giving 18 steps and 19 stamps.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(segPx * 2f));
                    for (int s = 0; s <= steps; s++)
                    {
                        var u = Vector2.Lerp(path[i], path[i + 1], s / (float)steps);
                        if (u.magnitude > 0.985f) continue;
                        Splat(glow, u, 5.5f, 0.55f); // wide soft glow halo
                        Splat(core, u, 1.8f, 1.0f);  // thin bright core
                    }
                }
            var px = new Color32[S * S];
            for (int i = 0; i < px.Length; i++)
            {
                // Alpha is whichever buffer is stronger, and glow never exceeds 0.55. The colour
                // becomes pure CrackCore once the core value reaches 1/1.2 ≈ 0.83.
                float a = Mathf.Max(glow[i], core[i]);
                var c = Color32.Lerp(CrackGlow, CrackCore, Mathf.Clamp01(core[i] * 1.2f));
                px[i] = Px(c, a);
            }
            return Make("Zalrotro_KyrieCrack" + stage, px, S, S, new Vector2(0.5f, 0.5f));
        }

        // ---- Base shards (3) --------------------------------------------------
        static readonly Vector2[][] ShardPolys =
        {
            new[] { new Vector2(0.50f, 0.96f), new Vector2(0.80f, 0.30f), new Vector2(0.42f, 0.04f), new Vector2(0.22f, 0.40f) },
            new[] { new Vector2(0.10f, 0.50f), new Vector2(0.62f, 0.94f), new Vector2(0.90f, 0.40f), new Vector2(0.45f, 0.06f) },
            new[] { new Vector2(0.50f, 0.95f), new Vector2(0.92f, 0.15f), new Vector2(0.14f, 0.20f) },
        };

        /// <summary>
        /// i must be 0..2 to match ShardPolys and _shards; other values throw from the array
        /// access.
        /// </summary>
        public static Sprite Shard(int i) => _shards[i] ? _shards[i] : _shards[i] = BuildShard(i);

        /// <summary>
        /// Destroys every cached sprite and resets the cache so it rebuilds
        /// deterministically on next demand.
        /// </summary>
        public static void ClearCache()
        {
            // Every static cache in the class is listed here, so a new cached sprite needs its own
            // line. Rebuilt sprites match the old ones because the builders are pure and the crack
            // seed is fixed.
            VfxStatusArt.DestroySprite(ref _fill);
            VfxStatusArt.DestroySprite(ref _rimCore);
            VfxStatusArt.DestroySprite(ref _rimGlow);
            VfxStatusArt.DestroySprite(ref _crack1);
            VfxStatusArt.DestroySprite(ref _crack2);
            VfxStatusArt.DestroySprite(ref _beam);
            VfxStatusArt.DestroySprite(ref _beamCore);
            VfxStatusArt.DestroySprite(ref _thread);
            for (int i = 0; i < _shards.Length; i++)
                VfxStatusArt.DestroySprite(ref _shards[i]);
        }

        static readonly Sprite[] _shards = new Sprite[3];

        /// <summary>
        /// A pixel is kept only if every edge puts it on the same side, so vertex winding does not
        /// matter, but the test only holds for convex polygons. A cross of exactly 0 counts with
        /// the non-negative side. Consecutive vertices must differ, since the projection divides by
        /// each edge's squared length.
        /// </summary>
        static Sprite BuildShard(int index)
        {
            const int S = 64;
            var poly = ShardPolys[index];
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    var p = new Vector2((x + 0.5f) / S, (y + 0.5f) / S);
                    bool inside = false, outside = false;
                    float dist = float.MaxValue;
                    for (int i = 0; i < poly.Length; i++)
                    {
                        var p0 = poly[i];
                        var e = poly[(i + 1) % poly.Length] - p0;
                        float cross = e.x * (p.y - p0.y) - e.y * (p.x - p0.x);
                        if (cross < 0f) inside = true; else outside = true;
                        float t = Mathf.Clamp01(Vector2.Dot(p - p0, e) / e.sqrMagnitude);
                        dist = Mathf.Min(dist, (p - (p0 + e * t)).magnitude);
                    }
                    if (inside && outside) { px[y * S + x] = new Color32(0, 0, 0, 0); continue; }
                    // dist is the distance to the nearest edge segment. Colour whitens within 0.07
                    // of an edge, while alpha ramps in over 0.03, about 2 pixels at 64 px, which
                    // anti-aliases the outline. Example: dist 0.015 gives edge ≈ 0.88 and alpha ≈
                    // 0.96 × 0.5 ≈ 0.48.
                    float edge = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(dist / 0.07f));
                    var c = Color32.Lerp(new Color32(150, 215, 245, 255), new Color32(255, 255, 255, 255), edge);
                    float alpha = Mathf.Lerp(0.7f, 1f, edge) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(dist / 0.03f));
                    px[y * S + x] = Px(c, alpha);
                }
            return Make("Zalrotro_KyrieShard" + index, px, S, S, new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Colour stays BeamGold while |edge| is at most 0.55 and is fully BeamCore from 0.85 out,
        /// so the lighter colour sits at the sides. The bottom pivot anchors the sprite at its
        /// foot.
        /// </summary>
        static Sprite BuildBeam()
        {
            const int W = BeamWidth, H = BeamHeight;
            var px = new Color32[W * H];
            for (int v = 0; v < H; v++)
                for (int x = 0; x < W; x++)
                {
                    float fx = (x + 0.5f) / W, fv = (v + 0.5f) / H;
                    float a = BeamAlphaAt(fx, fv);
                    float edgeT = Mathf.Clamp01((Mathf.Abs(fx - 0.5f) * 2f - 0.55f) / 0.3f);
                    px[v * W + x] = Px(Color32.Lerp(BeamGold, BeamCore, edgeT), a);
                }
            return Make("Zalrotro_KyrieBeam", px, W, H, new Vector2(0.5f, 0f));
        }
    }
}
