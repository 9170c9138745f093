using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The pure timing and geometry of the decoherence glyph celebration. It has a bond bolt and its
    /// trail, then an arrival burst. After that comes a staggered arc of glyphs that pop in, hold, crack,
    /// and dissolve into rising shards and sparkles. Geometry lives on a vertical camera-facing plane as
    /// cell offsets.
    /// </summary>
    public static class DecoherenceGlyphPhases
    {
        public const float BoltLengthCells = 0.7f;
        public const float BoltContentFraction = 0.89f;

        public const float TrailLengthCells = 1.0f;
        public const float TrailContentFraction = 0.66f;

        public const float BurstSeconds = 0.25f;
        public const float BurstStartCells = 0.8f;
        public const float BurstPeakCells = 1.2f;
        public const float BurstPeakAlpha = 0.6f;
        public const float BurstContentFraction = 0.78f;

        public const float StaggerSeconds = 0.06f;
        public const float PopSeconds = 0.1f;
        public const float HoldSeconds = 0.25f;
        public const float DissolveStartSeconds = 0.35f;
        public const float DissolveEndSeconds = 1.05f;
        public const float PopStartScale = 0.6f;
        public const float GlyphContentCells = 0.42f;
        public const float HaloContentCells = 0.55f;
        public const float GlyphContentFraction = 0.85f;

        public const float ArcHeightCells = 2.65f;
        public const float SpacingCells = 0.48f;
        public const float ArcDropCellsPerCellSquared = 0.06f;

        public const float GlyphFadeOutSeconds = 0.07f;

        public const float ShardContentCells = 0.20f;
        public const float ShardContentFraction = 0.8f;
        public const float ShardRiseCells = 0.9f;
        public const float ShardSpiralCells = 0.12f;
        public const float ShardFadeStartFraction = 0.55f;
        public const int ShardsPerGlyph = 2;
        public const int SparklesPerGlyph = 3;
        public const float SparkleContentCells = 0.16f;
        public const float SparkleContentFraction = 0.8f;
        public const float SparkleRiseCells = 0.7f;

        /// <summary>Glyph <paramref name="index"/>'s onset, seconds after the arrival moment.</summary>
        public static float GlyphStart(int index) => index * StaggerSeconds;

        /// <summary>Seconds after the arrival moment at which the last glyph is fully gone.</summary>
        public static float EndSinceArrival(int glyphCount)
        {
            // With no glyphs the effect still lasts for the arrival burst.
            if (glyphCount <= 0) return BurstSeconds;
            // E.g. 5 glyphs: 4 * 0.06 + 1.05 = 1.29s, which is longer than the 0.25s burst.
            return Mathf.Max(BurstSeconds, GlyphStart(glyphCount - 1) + DissolveEndSeconds);
        }

        /// <summary>The arrival burst's size, growing from its start to its peak over the burst.</summary>
        public static float BurstContentCellsAt(float sinceArrival)
        {
            float p = Mathf.Clamp01(sinceArrival / BurstSeconds);
            return Mathf.Lerp(BurstStartCells, BurstPeakCells, p);
        }

        public static float BurstAlpha(float sinceArrival)
        {
            if (sinceArrival < 0f || sinceArrival >= BurstSeconds) return 0f;
            return BurstPeakAlpha * (1f - sinceArrival / BurstSeconds);
        }

        /// <summary>The pop: grows from 0.6x to full over the first 0.1s, exactly 1 afterwards.</summary>
        public static float GlyphScale(float g) => Mathf.Lerp(PopStartScale, 1f, Mathf.Clamp01(g / PopSeconds));

        /// <summary>The golden glyph gives way to its cracked sibling once the hold ends.</summary>
        public static bool ShowCracked(float g) => g >= HoldSeconds;

        /// <summary>Full brightness for the whole hold, then a 0.07s fade-out; the plane hides after it.</summary>
        public static float GlyphAlpha(float g)
        {
            if (g < 0f) return 0f;
            if (g < DissolveStartSeconds) return 1f;
            float f = (g - DissolveStartSeconds) / GlyphFadeOutSeconds;
            // The fade ends at 0.35 + 0.07 = 0.42s, well before the shards finish at 1.05s.
            return f >= 1f ? 0f : 1f - f;
        }

        /// <summary>Cell offset on the vertical plane; up is world up (the glyphs never tilt).</summary>
        public static Vector2 GlyphOffset(int index, int count)
        {
            // Centred on the middle index. For 3 glyphs x is -0.48, 0, 0.48 and y is 2.65 - 0.06 *
            // 0.2304 ≈ 2.636, a shallow arch.
            float x = (index - (count - 1) * 0.5f) * SpacingCells;
            return new Vector2(x, ArcHeightCells - ArcDropCellsPerCellSquared * x * x);
        }

        public static float GlyphSizeCells(bool halo) => halo ? HaloContentCells : GlyphContentCells;

        /// <summary>0..1 through the per-glyph dissolve.</summary>
        public static float DissolveProgress(float g)
        {
            return Mathf.Clamp01((g - DissolveStartSeconds) / (DissolveEndSeconds - DissolveStartSeconds));
        }

        public static bool ShardActive(float g) => g >= DissolveStartSeconds && g < DissolveEndSeconds;

        /// <summary>Shard offset in cell units from its glyph (the plane's up is world up, never mirrored).</summary>
        public static Vector2 ShardOffset(int shardIndex, float g)
        {
            float t = DissolveProgress(g);
            // Shard indices half a turn apart start on opposite sides, and each shard makes one
            // full turn over the dissolve.
            float phase = shardIndex * Mathf.PI + t * Mathf.PI * 2f;
            return new Vector2(
                Mathf.Cos(phase) * ShardSpiralCells * (0.4f + t),
                t * ShardRiseCells + Mathf.Sin(phase) * ShardSpiralCells * 0.3f);
        }

        public static float ShardAlpha(float g)
        {
            if (!ShardActive(g)) return 0f;
            float t = DissolveProgress(g);
            // Stays opaque through 55% of the dissolve, then falls linearly to 0 at its end.
            return t <= ShardFadeStartFraction ? 1f : 1f - (t - ShardFadeStartFraction) / (1f - ShardFadeStartFraction);
        }

        public static Vector2 SparkleOffset(int k, float g)
        {
            float t = DissolveProgress(g);
            // Sparkle k = 1 rises straight up; k = 0 and k = 2 drift out to either side.
            return new Vector2((k - 1f) * 0.22f * (0.5f + t), t * SparkleRiseCells * (0.6f + ShardContentCells * k));
        }

        public static float SparkleAlpha(float g) => ShardActive(g) ? Mathf.Sin(DissolveProgress(g) * Mathf.PI) : 0f;
        /// <summary>
        /// The billboard canvas is larger than its content; e.g. 0.42 / 0.85 ≈ 0.494 cells for a
        /// glyph.
        /// </summary>
        public static float Canvas(float contentCells, float contentFraction) => contentCells / contentFraction;
    }
}
