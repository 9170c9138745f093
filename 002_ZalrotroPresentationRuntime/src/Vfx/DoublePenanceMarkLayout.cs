using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The pure math of the brand mark on its victim. Mark and glow sizes are in cell units. The mark
    /// appears after a delay and its glow breathes slowly. Two embers rise from it while it lasts. On
    /// consumption it flares, then three embers burst outward before it is gone.
    /// </summary>
    public static class DoublePenanceMarkLayout
    {
        public const float MarkContentCells = 0.55f;
        public const float GlowContentCells = 0.65f;
        public const float EmberContentCells = 0.12f;
        public const float MarkFractionX = 0.875f;
        public const float MarkFractionY = 0.891f;
        public const float GlowFractionX = 0.805f;
        public const float EmberFraction = 0.766f;

        public const float AppearDelaySeconds = 0.85f;
        public const float AppearSeconds = 0.2f;

        public const float GlowAlphaMin = 0.6f;
        public const float GlowAlphaMax = 1f;
        public const float GlowPeriodSeconds = 1.2f;

        public const int LastingEmberCount = 2;
        public const int BreakEmberCount = 3;
        public const float EmberPeriodSeconds = 1f;
        public const float EmberRiseCells = 0.9f;

        public const float FlareScale = 1.4f;
        public const float FlareSeconds = 0.15f;
        public const float BreakEmberSeconds = 0.3f;
        public const float BreakEmberRadiusCells = 0.6f;
        public const float FadeOutSeconds = 0.3f;

        /// <summary>Length of the consumed ending: the flare, then the ember burst.</summary>
        public static float ConsumeSeconds => FlareSeconds + BreakEmberSeconds;

        /// <summary>Breath, not pulse — the mark is never punchy.</summary>
        public static float GlowAlpha(float t)
            => Mathf.Lerp(GlowAlphaMin, GlowAlphaMax, 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * t / GlowPeriodSeconds));

        /// <summary>0..1 of the arrival fade-in after the delay.</summary>
        public static float Appear(float elapsed) => Mathf.Clamp01((elapsed - AppearDelaySeconds) / AppearSeconds);

        /// <summary>The coarse presence envelope Apply reads.</summary>
        public static float Envelope(float elapsed, float endingFor, bool consumed)
        {
            float on = Appear(elapsed);
            // A consumed mark ignores this fade; its flare and burst drive visibility instead.
            if (endingFor >= 0f && !consumed) on = Mathf.Min(on, Mathf.Clamp01(1f - endingFor / FadeOutSeconds));
            return on;
        }

        /// <summary>0..1 through an ember's rise; the two embers run half a period apart.</summary>
        public static float EmberPhase(int ember, float t) => Mathf.Repeat(t / EmberPeriodSeconds + ember * 0.5f, 1f);

        public static float EmberHeight(int ember, float t) => EmberPhase(ember, t) * EmberRiseCells;

        public static float EmberAlpha(int ember, float t) => Mathf.Sin(Mathf.PI * EmberPhase(ember, t));

        public static float ConsumeScale(float endingFor)
        {
            if (endingFor < 0f) return 1f;
            // The mark swells to 1.4x over 0.15s and then vanishes outright rather than shrinking
            // back.
            if (endingFor >= FlareSeconds) return 0f;
            return Mathf.Lerp(1f, FlareScale, endingFor / FlareSeconds);
        }

        /// <summary>0..1 of the break ember burst.</summary>
        public static float BreakProgress(float endingFor) => Mathf.Clamp01((endingFor - FlareSeconds) / BreakEmberSeconds);

        /// <summary>The burst directions: three embers, 120° apart.</summary>
        public static float BreakAngle(int ember) => 90f + 120f * ember;
    }
}
