using System;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Pure per-frame timeline for the Unweave implosion: sigil stamp, celestial
    /// swirl, central flash, ground rim and expanding shockwave over
    /// <see cref="TotalSeconds"/> s. Unity-free so EditMode can prove every phase
    /// alpha, scale and rotation.
    /// </summary>
    public static class UnweavePhases
    {
        public const float SigilInEnd = 0.30f;
        public const float SigilHoldEnd = 0.80f;
        public const float SigilFadeEnd = 1.00f;
        /// <summary>The sigil stamp's peak alpha.</summary>
        public const float SigilMaxAlpha = 0.92f;
        /// <summary>The sigil rotation rate.</summary>
        public const float SigilSpinDegreesPerSecond = 30f;

        public const float ImplosionStart = 0.30f;
        public const float ImplosionEnd = 0.80f;
        public const float SwirlScaleStart = 1.2f;
        public const float SwirlScaleEnd = 0.3f;
        public const float SwirlSpinDegreesPerSecond = 360f;
        public const float SwirlMaxAlpha = 0.95f;
        /// <summary>Number of motes converging on the centre during the implosion.</summary>
        public const int MoteCount = 12;
        public const float MoteSizeCells = 0.28f;

        public const float FlashStart = 0.80f;
        public const float FlashEnd = 0.95f;
        public const float FlashStarSizeCells = 2.5f;
        public const float FlashCoreSizeCells = 0.6f;
        public const float FlashStarMaxAlpha = 0.95f;

        public const float EdgeStart = 0.95f;
        /// <summary>The rim holds until here and fades over [1.9, 2.4].</summary>
        public const float EdgeFadeStart = 1.90f;
        /// <summary>End of the timeline.</summary>
        public const float TotalSeconds = 2.40f;

        public const float EdgeWidthCells = 0.4f;
        public const float EdgeInsetCells = 0.12f;
        public const float EdgeFlickerHz = 8f;
        public const float EdgeFlickerMin = 0.6f;
        public const float EdgeFlickerMax = 1f;
        public const float EdgeInSeconds = 0.08f;

        /// <summary>Footprint side = radius * 2 + 1 cells (radius 1 -> 3x3).</summary>
        public static float FootprintSide(int radiusCells) => (radiusCells * 2) + 1;

        /// <summary>Sigil card alpha: fade in to the peak, hold, fade out. 0 outside [0,1).</summary>
        public static float SigilAlpha(float t)
        {
            if (t < 0f || t >= 1f)
            {
                return 0f;
            }
            if (t < SigilInEnd)
            {
                return SigilMaxAlpha * (t / SigilInEnd);
            }
            if (t < SigilHoldEnd)
            {
                return SigilMaxAlpha;
            }
            // At t = 0.9 this gives 0.92 × (1 - 0.1 / 0.2) = 0.46.
            return SigilMaxAlpha * (1f - ((t - SigilHoldEnd) / (SigilFadeEnd - SigilHoldEnd)));
        }

        public static float SigilRotationDegrees(float t) => SigilSpinDegreesPerSecond * t;

        /// <summary>Implosion progress 0 at swirl start, 1 at ImplosionEnd.</summary>
        public static float ImplosionProgress(float t) => Clamp01((t - ImplosionStart) / (ImplosionEnd - ImplosionStart));

        public static bool SwirlVisible(float t) => t >= ImplosionStart && t < ImplosionEnd;

        public static float SwirlScale(float t)
        {
            float p = ImplosionProgress(t);
            // Squaring the progress makes the shrink start slow and speed up: at half progress the
            // scale is 1.2 - 0.9 × 0.25 = 0.975.
            return Lerp(SwirlScaleStart, SwirlScaleEnd, p * p);
        }

        /// <summary>
        /// Clamped at zero so the swirl holds at angle 0 before it appears.
        /// </summary>
        public static float SwirlRotationDegrees(float t) => SwirlSpinDegreesPerSecond * Math.Max(0f, t - ImplosionStart);

        /// <summary>Swirl card alpha: quick fade in, then a short fade out into ImplosionEnd.</summary>
        public static float SwirlAlpha(float t)
        {
            if (!SwirlVisible(t))
            {
                return 0f;
            }
            float fadeIn = Clamp01((t - ImplosionStart) / 0.1f);
            // The fade-out reuses EdgeInSeconds (0.08 s), so the swirl fades over [0.72, 0.80).
            float fadeOut = Clamp01((ImplosionEnd - t) / EdgeInSeconds);
            return SwirlMaxAlpha * Math.Min(fadeIn, fadeOut);
        }

        /// <summary>Mote centre (cells from the footprint centre) at time t.</summary>
        public static (float X, float Y) MotePosition(int index, int radiusCells, float t)
        {
            float angle = (float)((index * 2d * Math.PI) / MoteCount);
            float cos = (float)Math.Cos(angle);
            float sin = (float)Math.Sin(angle);
            // Full-size orbit lands on the footprint boundary (radius + 0.5 cells); the squared
            // implosion converges, accelerating in toward t = ImplosionEnd.
            float maxAbs = Math.Max(Math.Abs(cos), Math.Abs(sin));
            // Dividing by the larger of |cos| and |sin| projects the circle onto the square
            // footprint: the diagonal mote at 45° lands on the corner (1.5/0.707 ≈ 2.12 cells for
            // radius 1).
            float radius = (radiusCells + 0.5f) / maxAbs;
            float p = ImplosionProgress(t);
            float edge = 1f - (p * p);
            return (cos * radius * edge, sin * radius * edge);
        }

        /// <summary>Mote card alpha: in with the swirl, faded out by ImplosionEnd; 0 outside.</summary>
        public static float MoteAlpha(float t)
        {
            if (!SwirlVisible(t))
            {
                return 0f;
            }
            float fadeIn = Clamp01((t - ImplosionStart) / 0.06f);
            float fadeOut = Clamp01((ImplosionEnd - t) / 0.1f);
            return fadeIn * fadeOut;
        }

        public static bool FlashVisible(float t) => t >= FlashStart && t < FlashEnd;

        /// <summary>Flash star: in+out, peaking at 33% of the 150 ms pulse.</summary>
        public static float FlashStarAlpha(float t)
        {
            if (!FlashVisible(t))
            {
                return 0f;
            }
            float p = (t - FlashStart) / (FlashEnd - FlashStart);
            // The rise covers 0..0.33 and the fall 0.33..1, so the alpha is continuous at the peak
            // and reaches 0 at the end.
            return FlashStarMaxAlpha * (p < 0.33f ? p / 0.33f : 1f - ((p - 0.33f) / 0.67f));
        }

        public static float FlashStarScale(float t)
        {
            if (!FlashVisible(t))
            {
                return 0f;
            }
            return Lerp(0.6f, 1.0f, (t - FlashStart) / (FlashEnd - FlashStart));
        }

        /// <summary>Flash core: full strength mid-pulse, 0.4 at both ends.</summary>
        public static float FlashCoreAlpha(float t)
        {
            if (!FlashVisible(t))
            {
                return 0f;
            }
            float p = (t - FlashStart) / (FlashEnd - FlashStart);     // 0..1 across the pulse
            return 1f - (Math.Abs((2f * p) - 1f) * 0.6f);             // 0.4 -> 1.0 -> 0.4
        }

        public static bool EdgesVisible(float t) => t >= EdgeStart && t < TotalSeconds;

        /// <summary>
        /// Ground rim alpha: flicker between EdgeFlickerMax and EdgeFlickerMin at EdgeFlickerHz,
        /// a short linear fade-in from EdgeStart, and a linear fade-out over
        /// [EdgeFadeStart, TotalSeconds) — 0 outside [EdgeStart, TotalSeconds).
        /// </summary>
        public static float EdgeAlpha(float t)
        {
            if (!EdgesVisible(t))
            {
                return 0f;
            }
            // The floor index changes every 1 / (8 × 2) = 62.5 ms, so each full max/min cycle
            // takes 125 ms, i.e. 8 Hz.
            float flicker = ((int)Math.Floor(t * EdgeFlickerHz * 2f) & 1) == 0 ? EdgeFlickerMax : EdgeFlickerMin;
            float fadeIn = Clamp01((t - EdgeStart) / EdgeInSeconds);
            // The rim holds at full until 1.9 s, then falls linearly to 0 at 2.4 s; at 2.15 s this
            // factor is 0.5.
            float fadeOut = 1f - Clamp01((t - EdgeFadeStart) / (TotalSeconds - EdgeFadeStart));
            return flicker * fadeIn * fadeOut;
        }

        /// <summary>
        /// The rim's painted alpha: a 0.15 s fade-in from t = 0, full strength until
        /// EdgeFadeStart, then a linear fade-out to TotalSeconds. 0 outside [0, TotalSeconds).
        /// </summary>
        public static float RimAlpha(float t)
        {
            if (t < 0f || t >= TotalSeconds)
            {
                return 0f;
            }
            // This fade-in runs from t = 0, unlike EdgeAlpha, which starts at EdgeStart.
            float onCoat = Clamp01(t / 0.15f);
            float fill = 1f - Clamp01((t - EdgeFadeStart) / (TotalSeconds - EdgeFadeStart));
            return onCoat * fill;
        }

        private static float Clamp01(float v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        private static float Lerp(float a, float b, float t) => a + ((b - a) * t);
    }
}
