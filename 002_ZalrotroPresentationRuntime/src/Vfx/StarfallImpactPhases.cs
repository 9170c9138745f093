using System;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The starfall impact burst's motion, as pure functions of time.
    ///
    /// Times are seconds from the impact.
    /// </summary>
    public static class StarfallImpactPhases
    {
        // ── One instance, one meteor ────────────────────────────────────
        /// <summary>
        /// How long a crater presentation lives, until its crater has finished
        /// fading.
        /// </summary>
        public const float TotalSeconds = 2.4f;

        // ── Flash: single bright frame ─────────────────────────────────
        public const float FlashEnd = 0.12f;
        /// <summary>
        /// Flash scale grows from 0.6 to 1.0 as its alpha falls to zero over FlashEnd.
        /// </summary>
        public const float FlashScaleStart = 0.6f;
        public const float FlashScaleEnd = 1.0f;
        public const float FlashSizeCells = 3.6f;

        // ── Explosion: 6-frame sprite sheet, normal expansion ───────────
        public const float ExplosionStart = 0.03f;
        /// <summary>
        /// The explosion fades out over its last ExplosionFadeSeconds, from 0.58 to 0.7, and is at
        /// full alpha before that.
        /// </summary>
        public const float ExplosionEnd = 0.7f;
        public const int ExplosionFrameCount = 6;
        /// <summary>
        /// At 9 fps the six frames take about 0.67 s, so frame 5 is reached at t ≈ 0.586 and then
        /// held until ExplosionEnd.
        /// </summary>
        public const float ExplosionFramesPerSecond = 9f;
        public const float ExplosionFadeSeconds = 0.12f;
        public const float ExplosionSizeCells = 3.6f;

        // ── Ground shockwave: normal expansion ──────────────────────────
        public const float ShockwaveEnd = 0.35f;
        public const float ShockwaveRadiusStart = 0.5f;
        public const float ShockwaveRadiusEnd = 2.2f;

        // ── Embers and sparks ───────────────────────────────────────────
        public const float EmberEnd = 0.8f;
        public const int EmberCount = 8;
        public const float EmberGravity = 9f;

        // ── Smoke ───────────────────────────────────────────────────────
        public const float SmokeStart = 0.35f;
        /// <summary>
        /// Smoke begins at ShockwaveEnd (0.35), so the two hand over with no gap; the smoke lasts
        /// 1.25 s.
        /// </summary>
        public const float SmokeEnd = 1.6f;
        public const int SmokeFrameCount = 3;
        public const float SmokeRiseCells = 1.2f;
        public const float SmokeScaleStart = 2.2f;
        public const float SmokeScaleEnd = 3.2f;
        public const float SmokeMaxAlpha = 0.45f;
        /// <summary>Fraction of the smoke's life at which its alpha peaks.</summary>
        public const float SmokePeakFraction = 0.3f;

        // ── Ground crater and cracks ────────────────────────────────────
        public const float CraterStart = 0.15f;
        /// <summary>When the crater's fade-in reaches full alpha.</summary>
        public const float CraterFullAt = 0.3f;
        public const float CraterMaxAlpha = 0.85f;
        /// <summary>Where the crater's fade-out begins.</summary>
        public const float CraterFadeStart = 1.6f;
        /// <summary>
        /// CraterEnd equals TotalSeconds, so the crater is the last layer to reach zero.
        /// </summary>
        public const float CraterEnd = 2.4f;

        public const float CrackStart = 0.15f;
        /// <summary>
        /// When the crack pattern reaches its full tint after it appears.
        /// </summary>
        public const float CrackRampEnd = 0.25f;
        /// <summary>
        /// The crack fade runs from 0.8 to 2.2, a slope of 1/1.4 per second; at t = 1.5 the alpha
        /// is 0.5.
        /// </summary>
        public const float CrackFadeStart = 0.8f;
        /// <summary>
        /// The crack pattern is gone before the crater has finished fading.
        /// </summary>
        public const float CrackEnd = 2.2f;
        /// <summary>
        /// When two craters' presentations overlap, cap each one's crack tint
        /// here rather than let the pattern double-brighten where they land on
        /// the same ground.
        /// </summary>
        public const float CrackOverlapCap = 0.8f;

        // ── Ground rim (narrow screen only) ─────────────────────────────
        public const float RimHoldEnd = 0.25f;
        public const float RimEnd = 0.35f;

        // ── Pure evaluation ─────────────────────────────────────────────

        /// <summary>
        /// One frame's worth of the burst, every layer's alpha and scale at once.
        /// A layer that is not visible at a given time has alpha 0.
        /// </summary>
        public readonly struct Frame
        {
            public readonly float FlashAlpha;
            public readonly float FlashScale;

            public readonly bool ExplosionVisible;
            public readonly int ExplosionFrame;
            public readonly float ExplosionAlpha;

            public readonly float ShockwaveRadius;
            public readonly float ShockwaveAlpha;

            public readonly float EmberAlpha;

            public readonly float SmokeAlpha;
            public readonly int SmokeFrame;
            public readonly float SmokeRise;
            public readonly float SmokeScale;

            public readonly float CraterAlpha;
            public readonly float CrackAlpha;
            public readonly float RimAlpha;

            public Frame(float flashAlpha, float flashScale, bool explosionVisible,
                         int explosionFrame, float explosionAlpha, float shockwaveRadius,
                         float shockwaveAlpha, float emberAlpha, float smokeAlpha, int smokeFrame,
                         float smokeRise, float smokeScale, float craterAlpha, float crackAlpha,
                         float rimAlpha)
            {
                FlashAlpha = flashAlpha;
                FlashScale = flashScale;
                ExplosionVisible = explosionVisible;
                ExplosionFrame = explosionFrame;
                ExplosionAlpha = explosionAlpha;
                ShockwaveRadius = shockwaveRadius;
                ShockwaveAlpha = shockwaveAlpha;
                EmberAlpha = emberAlpha;
                SmokeAlpha = smokeAlpha;
                SmokeFrame = smokeFrame;
                SmokeRise = smokeRise;
                SmokeScale = smokeScale;
                CraterAlpha = craterAlpha;
                CrackAlpha = crackAlpha;
                RimAlpha = rimAlpha;
            }

            public bool IsEmpty
                => FlashAlpha <= 0f && ExplosionAlpha <= 0f && ShockwaveAlpha <= 0f
                   && EmberAlpha <= 0f && SmokeAlpha <= 0f && CraterAlpha <= 0f
                   && CrackAlpha <= 0f && RimAlpha <= 0f;
        }

        /// <summary>
        /// Every layer's state at <paramref name="t"/> seconds since the impact
        /// started, with the explosion running its normal expansion. One pure
        /// function, evaluated once, drives every layer.
        /// </summary>
        public static Frame Evaluate(float t)
        {
            // Negative time is treated as the moment of impact, so a frame evaluated early shows
            // the burst starting.
            if (t < 0f) t = 0f;
            if (t >= TotalSeconds)
            {
                // At or after TotalSeconds, every alpha is zero while scales, radius and frames
                // hold their end values, so IsEmpty is true.
                return new Frame(
                    0f, 1.0f,
                    false, ExplosionFrameCount - 1, 0f,
                    ShockwaveRadiusEnd, 0f,
                    0f,
                    0f, SmokeFrameCount - 1, SmokeRiseCells, SmokeScaleEnd,
                    0f, 0f, 0f
                );
            }

            // ── Flash: single bright frame ─────────────────────────────
            float flashAlpha = Clamp01(t / FlashEnd);
            // The flash fades linearly from 1 to 0 over 0.12 s; at t = 0.06 its alpha is 0.5.
            float flashA = t < FlashEnd ? 1f - flashAlpha : 0f;
            float flashScale = Lerp(
                FlashScaleStart,
                FlashScaleEnd,
                flashAlpha
            );

            // ── Explosion: sprite sheet, normal expansion ───────────────
            bool expl = t >= ExplosionStart && t < ExplosionEnd;
            int frame = ExplosionFrameAt(t);
            float explA = 0f;
            if (expl)
            {
                // Only the tail end fades: at t = 0.64, (0.7 - 0.64) / 0.12 = 0.5.
                explA = Clamp01((ExplosionEnd - t) / ExplosionFadeSeconds);
            }

            // ── Ground shockwave: normal expansion ───────────────────────
            float sw = Clamp01(t / ShockwaveEnd);
            float swA = t < ShockwaveEnd ? 1f - sw : 0f;
            float swR = Lerp(
                ShockwaveRadiusStart,
                ShockwaveRadiusEnd,
                sw
            );

            // ── Embers: fading from t = 0, slowly at first ────────────────
            float emA = 0f;
            if (t < EmberEnd)
            {
                float e = t / EmberEnd;
                // The quadratic curve fades slowly at first; at half its life (t = 0.4) the alpha
                // is still 0.75.
                emA = 1f - e * e;
            }

            // ── Smoke: three frames, starting as the shockwave ends ───────
            float smA = 0f; int smFrame = 0; float smRise = 0f; float smScale = SmokeScaleStart;
            if (t >= SmokeStart && t < SmokeEnd)
            {
                float u = (t - SmokeStart) / (SmokeEnd - SmokeStart);
                // The smoke alpha is a triangle peaking at 0.45 when u = 0.3. For example, u =
                // 0.65 gives 0.35 / 0.7 × 0.45 = 0.225.
                smA = u < SmokePeakFraction
                    ? (u / SmokePeakFraction) * SmokeMaxAlpha
                    : (1f - u) / (1f - SmokePeakFraction) * SmokeMaxAlpha;
                // The Min clamp guards the frame index when u sits just below 1 and would
                // otherwise round up to 3.
                smFrame = Math.Min(SmokeFrameCount - 1, (int)(u * SmokeFrameCount));
                smRise = Lerp(0f, SmokeRiseCells, u);
                smScale = Lerp(
                    SmokeScaleStart,
                    SmokeScaleEnd,
                    u
                );
            }
            else if (t >= SmokeEnd)
            {
                smFrame = SmokeFrameCount - 1;
                smRise = SmokeRiseCells;
                smScale = SmokeScaleEnd;
            }

            // ── Crater: fade in, hold, fade out ──────────────────────────
            float craterA = 0f;
            if (t >= CraterStart && t < CraterEnd)
            {
                if (t < CraterFullAt)
                {
                    // The crater ramps from 0 to 0.85 between 0.15 and 0.3; at t = 0.225 it reads
                    // 0.425.
                    craterA = CraterMaxAlpha
                              * (t - CraterStart) / (CraterFullAt - CraterStart);
                }
                else if (t < CraterFadeStart)
                {
                    craterA = CraterMaxAlpha;
                }
                else
                {
                    craterA = CraterMaxAlpha
                              * (CraterEnd - t) / (CraterEnd - CraterFadeStart);
                }
            }

            // ── Ground cracks: ramp in, hold, long fade out ──────────────
            float crackA = 0f;
            if (t >= CrackStart && t < CrackEnd)
            {
                if (t < CrackRampEnd)
                {
                    // At the crack ramp's end the alpha is exactly 1, which then holds until
                    // CrackFadeStart.
                    crackA = (t - CrackStart) / (CrackRampEnd - CrackStart);
                }
                else if (t < CrackFadeStart)
                {
                    crackA = 1f;
                }
                else
                {
                    crackA = (CrackEnd - t) / (CrackEnd - CrackFadeStart);
                }
            }

            // ── Rim highlight ──────────────────────────
            float rim = 0f;
            if (t < RimEnd)
            {
                rim = t < RimHoldEnd
                    ? 1f
                    : (RimEnd - t) / (RimEnd - RimHoldEnd);
            }

            return new Frame(
                flashA,
                flashScale,
                expl,
                frame,
                explA,
                swR,
                swA,
                emA,
                smA,
                smFrame,
                smRise,
                smScale,
                craterA,
                crackA,
                rim
            );
        }

        /// <summary>
        /// Flipped-book frame index for the explosion sheet at <paramref name="t"/>.
        /// </summary>
        public static int ExplosionFrameAt(float t)
        {
            // Before ExplosionStart, i is negative and gets clamped to frame 0; past the sheet's
            // end it is clamped to the last frame.
            int i = (int)Math.Floor((t - ExplosionStart) * ExplosionFramesPerSecond);
            return Math.Max(0, Math.Min(ExplosionFrameCount - 1, i));
        }

        /// <summary>
        /// Overlap cap helper, factored out so the presenter and a test share the
        /// exact same rule: what tint cap another live crater within one cell
        /// implies.
        /// </summary>
        public static float CrackTintCap(bool anotherCraterWithinOneCell)
            => anotherCraterWithinOneCell ? CrackOverlapCap : 1f;

        /// <summary>True if a crater presentation, started at t = 0, is still live at <paramref name="t"/>.</summary>
        public static bool CraterIsLive(float t) => t >= CraterStart && t < TotalSeconds;

        /// <summary>
        /// Deterministic, per-crater-cell seed, so an ember arc never depends on
        /// the runtime random state.
        /// </summary>
        public static int SeedForCell(int x, int y)
            => unchecked(x * 73856093 ^ y * 19349663 ^ 1540483477);

        /// <summary>
        /// Builds a crater's ember arcs from one cell's deterministic seed:
        /// per-spark launch angle and speed come from a dedicated
        /// <see cref="System.Random"/> seeded off the cell
        /// (<see cref="SeedForCell"/>), never the simulation's own RNG.
        /// </summary>
        public static Ember[] BuildEmbers(int seed, int count = EmberCount)
        {
            var rng = new System.Random(seed);
            var embers = new Ember[count];
            for (int i = 0; i < count; i++)
            {
                // Spread around the full circle, with a little angular jitter so
                // the sparks don't land at perfectly even increments.
                float angle = (i + (float)rng.NextDouble() * 0.6f) * (2f * Mathf.PI / count);
                embers[i] = new Ember(
                    angle,
                    SmokeRiseCells + (float)rng.NextDouble() * 1.4f,
                    3f + (float)rng.NextDouble() * 2f,
                    0.25f + (float)rng.NextDouble() * 0.15f
                );
            }
            return embers;
        }

        /// <summary>
        /// One ember's offset from its crater's center at
        /// <paramref name="t"/> seconds since the impact: horizontal outward
        /// travel at a constant speed, vertical displacement from launch
        /// velocity against <see cref="EmberGravity"/>, clamped at the ground
        /// once the ember lands.
        /// </summary>
        public static (float x, float y, float z) EmberOffset(in Ember ember, float t)
        {
            float h = (float)Math.Cos(ember.Angle) * ember.HorizontalSpeed * t;
            float v = ember.VerticalSpeed * t - 0.5f * EmberGravity * t * t;
            if (v < 0f) v = 0f; // landed, not below the ground
            float y = v;
            // Sine takes the depth axis and cosine the x axis, so a spark's horizontal travel
            // stays HorizontalSpeed × t in any direction.
            float d = (float)Math.Sin(ember.Angle) * ember.HorizontalSpeed * t;
            return (h, y, d);
        }

        static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

        static float Lerp(float a, float b, float t) => a + (b - a) * t;

        public readonly struct Ember
        {
            /// <summary>Horizontal launch angle (radians), baked per-spark from the cell's seed.</summary>
            public readonly float Angle;
            /// <summary>Cells/second of horizontal travel.</summary>
            public readonly float HorizontalSpeed;
            /// <summary>Velocity (cells/s) of the upward launch; gravity brings it back down.</summary>
            public readonly float VerticalSpeed;
            /// <summary>Fraction of a cell; sparks are much smaller than a hazard glyph.</summary>
            public readonly float Size;

            public Ember(float angle, float horizontalSpeed, float verticalSpeed, float size)
            {
                Angle = angle;
                HorizontalSpeed = horizontalSpeed;
                VerticalSpeed = verticalSpeed;
                Size = size;
            }
        }
    }
}
