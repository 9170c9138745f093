using System;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Pure per-frame timeline for the Truesight pulse over <see cref="TotalSeconds"/> s: an eye
    /// sigil opens over the caster, a ring sweeps out to the revealed square's boundary, the
    /// boundary lights up as the ring reaches it, and sparkles run along it. Unity-free.
    /// </summary>
    public static class TruesightPulsePhases
    {
        public const float TotalSeconds = 1.7f;

        public const float EyeInSeconds = 0.15f;
        public const float EyeHoldEnd = 1.2f;
        public const float EyeEnd = 1.5f;

        public const float RingStart = 0.1f;
        public const float RingEnd = 0.8f;
        public const float RingPeakAlpha = 0.9f;

        public const float BorderStart = 0.7f;
        public const float BorderInSeconds = 0.15f;
        public const float BorderHoldEnd = 1.4f;
        public const float BorderPeakAlpha = 0.85f;

        public const float SparkleStart = 0.75f;
        public const float SparkleEnd = 1.5f;
        public const int SparkleCount = 4;

        /// <summary>Perimeter laps per second a sparkle runs along the boundary.</summary>
        public const float SparkleLapsPerSecond = 0.4f;

        /// <summary>Half the revealed square's side: the footprint reaches half a cell past its radius.</summary>
        public static float BoundaryHalfCells(int radiusCells) => radiusCells + 0.5f;

        public static float EyeAlpha(float t)
        {
            if (t <= 0f || t >= EyeEnd) return 0f;
            if (t < EyeInSeconds) return t / EyeInSeconds;
            if (t < EyeHoldEnd) return 1f;
            return 1f - (t - EyeHoldEnd) / (EyeEnd - EyeHoldEnd);
        }

        private static float RingProgress(float t) => Clamp01((t - RingStart) / (RingEnd - RingStart));

        /// <summary>The ring eases out from the caster to the boundary.</summary>
        public static float RingRadiusCells(float t, int radiusCells)
        {
            float p = RingProgress(t);
            return BoundaryHalfCells(radiusCells) * (1f - (1f - p) * (1f - p));
        }

        public static float RingAlpha(float t)
        {
            if (t <= RingStart || t >= RingEnd) return 0f;
            return RingPeakAlpha * (1f - RingProgress(t));
        }

        public static float BorderAlpha(float t)
        {
            if (t <= BorderStart || t >= TotalSeconds) return 0f;
            if (t < BorderStart + BorderInSeconds) return BorderPeakAlpha * (t - BorderStart) / BorderInSeconds;
            if (t < BorderHoldEnd) return BorderPeakAlpha;
            return BorderPeakAlpha * (1f - (t - BorderHoldEnd) / (TotalSeconds - BorderHoldEnd));
        }

        /// <summary>Sparkles twinkle in and out between <see cref="SparkleStart"/> and <see cref="SparkleEnd"/>.</summary>
        public static float SparkleAlpha(float t)
        {
            if (t <= SparkleStart || t >= SparkleEnd) return 0f;
            return (float)Math.Sin(Math.PI * (t - SparkleStart) / (SparkleEnd - SparkleStart));
        }

        /// <summary>
        /// Sparkle <paramref name="index"/>'s point on the boundary square (x, z offsets from the
        /// centre): the sparkles start a quarter lap apart and run clockwise.
        /// </summary>
        public static (float X, float Z) SparklePosition(int index, float t, float half)
        {
            float lap = (index / (float)SparkleCount) + SparkleLapsPerSecond * Math.Max(0f, t - SparkleStart);
            float p = (lap - (float)Math.Floor(lap)) * 4f;
            int edge = Math.Min(3, (int)p);
            float f = p - edge;
            float along = -half + 2f * half * f;
            switch (edge)
            {
                case 0: return (along, half);
                case 1: return (half, -along);
                case 2: return (-along, -half);
                default: return (-half, along);
            }
        }

        private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    }
}
