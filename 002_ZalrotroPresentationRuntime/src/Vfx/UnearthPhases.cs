using System;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Pure per-frame timeline for the Unearth eruption over <see cref="TotalSeconds"/> s: the
    /// crack field opens with a hot glow that cools and darkens, spikes burst up slot by slot
    /// (each slot's 0..1 stagger delays it) with a dust puff, rubble settles, and the team rim
    /// holds until the field fades. Unity-free, like the other ground-burst phases.
    /// </summary>
    public static class UnearthPhases
    {
        public const float TotalSeconds = 2.3f;
        public const float FadeStart = 1.8f;

        public const float CrackInSeconds = 0.15f;
        public const float ShadeStart = 0.6f;
        public const float ShadeEnd = 1.4f;
        public const float ShadeMin = 0.72f;

        public const float GlowPeak = 0.2f;
        public const float GlowEnd = 1.0f;

        public const float RubbleStart = 0.2f;
        public const float RubbleInSeconds = 0.2f;

        /// <summary>Spikes start erupting here; a slot's stagger (0..1) adds up to <see cref="StaggerSpreadSeconds"/>.</summary>
        public const float SpikeStart = 0.1f;
        public const float StaggerSpreadSeconds = 0.25f;
        public const float SpikeGrowSeconds = 0.12f;
        public const float SpikeOvershoot = 1.1f;
        public const float SpikeSettleSeconds = 0.2f;
        public const float SpikeHoldEnd = 1.2f;
        public const float SpikeSinkSeconds = 0.4f;

        public const float DustSeconds = 0.5f;
        public const float DustPeakAlpha = 0.8f;
        public const float DustStartCells = 0.4f;
        public const float DustEndCells = 0.9f;
        public const float DustRiseCells = 0.35f;

        /// <summary>Footprint side = radius * 2 + 1 cells (radius 1 -> 3x3).</summary>
        public static float FootprintSide(int radiusCells) => (radiusCells * 2) + 1;

        /// <summary>Shared ground fade: full until <see cref="FadeStart"/>, 0 at <see cref="TotalSeconds"/>.</summary>
        private static float FieldFade(float t) => 1f - Clamp01((t - FadeStart) / (TotalSeconds - FadeStart));

        public static float CrackAlpha(float t)
        {
            if (t < 0f || t >= TotalSeconds) return 0f;
            return Clamp01(t / CrackInSeconds) * FieldFade(t);
        }

        /// <summary>RGB scale on the crack art: 1 while fresh, darkening to <see cref="ShadeMin"/> as it cools.</summary>
        public static float CrackShade(float t) => Lerp(1f, ShadeMin, Clamp01((t - ShadeStart) / (ShadeEnd - ShadeStart)));

        /// <summary>Hot glow in the cracks: up to full by <see cref="GlowPeak"/>, cooled away by <see cref="GlowEnd"/>.</summary>
        public static float GlowAlpha(float t)
        {
            if (t <= 0f || t >= GlowEnd) return 0f;
            if (t < GlowPeak) return t / GlowPeak;
            return 1f - (t - GlowPeak) / (GlowEnd - GlowPeak);
        }

        public static float RubbleAlpha(float t)
        {
            if (t < RubbleStart || t >= TotalSeconds) return 0f;
            return Clamp01((t - RubbleStart) / RubbleInSeconds) * FieldFade(t);
        }

        private static float SinceErupt(float t, float stagger) => t - SpikeStart - stagger * StaggerSpreadSeconds;

        /// <summary>Spike height fraction: bursts up past full, settles, holds, then sinks back.</summary>
        public static float SpikeScale(float t, float stagger)
        {
            float s = SinceErupt(t, stagger);
            if (s <= 0f) return 0f;
            if (s < SpikeGrowSeconds) return SpikeOvershoot * (1f - (1f - s / SpikeGrowSeconds) * (1f - s / SpikeGrowSeconds));
            if (s < SpikeGrowSeconds + SpikeSettleSeconds) return Lerp(SpikeOvershoot, 1f, (s - SpikeGrowSeconds) / SpikeSettleSeconds);
            if (s < SpikeHoldEnd) return 1f;
            return Math.Max(0f, 1f - (s - SpikeHoldEnd) / SpikeSinkSeconds);
        }

        public static float SpikeAlpha(float t, float stagger)
        {
            float s = SinceErupt(t, stagger);
            if (s <= 0f || s >= SpikeHoldEnd + SpikeSinkSeconds) return 0f;
            // The spike fades over the second half of its sink.
            return Clamp01((SpikeHoldEnd + SpikeSinkSeconds - s) / (SpikeSinkSeconds * 0.5f));
        }

        public static float DustAlpha(float t, float stagger)
        {
            float s = SinceErupt(t, stagger);
            if (s <= 0f || s >= DustSeconds) return 0f;
            return DustPeakAlpha * Math.Min(1f, s / 0.06f) * (1f - s / DustSeconds);
        }

        public static float DustSizeCells(float t, float stagger) =>
            Lerp(DustStartCells, DustEndCells, Clamp01(SinceErupt(t, stagger) / DustSeconds));

        public static float DustLiftCells(float t, float stagger) =>
            DustRiseCells * Clamp01(SinceErupt(t, stagger) / DustSeconds);

        /// <summary>The team rim comes up with the cracks and leaves with the field.</summary>
        public static float RimAlpha(float t) => CrackAlpha(t);

        private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

        private static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }
}
