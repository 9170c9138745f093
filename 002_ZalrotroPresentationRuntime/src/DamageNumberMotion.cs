using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Four phases: a quick pop as the number appears beside the hit, a short settle,
    /// a slower rise, then a slight sink while fading. A sideways arc lets close texts
    /// travel apart so each value remains identifiable near the head.
    /// </summary>
    public static class DamageNumberMotion
    {
        /// <summary>
        /// Matches the 1.15 second burst window in DamageNumberSlots.
        /// </summary>
        public const float LifetimeSeconds = 1.15f;
        public const float RiseCells = 0.95f;
        public const float ArcCells = 0.3f;

        public readonly struct Frame
        {
            public readonly float Rise;
            public readonly float Sideways;
            public readonly float Scale;
            public readonly float Alpha;

            public Frame(float rise, float sideways, float scale, float alpha)
            {
                Rise = rise;
                Sideways = sideways;
                Scale = scale;
                Alpha = alpha;
            }
        }

        /// <summary>
        /// t is normalised lifetime in 0..1; only the sign of side matters, and zero counts as
        /// right.
        /// </summary>
        public static Frame Sample(float t, float side)
        {
            t = Mathf.Clamp01(t);
            float distance;
            float scale;
            float alpha;
            // Pop phase, the first 8%: starts slightly below the anchor at 70% size, overshoots to
            // 112% and fades in.
            if (t < 0.08f)
            {
                // Each phase rescales its slice of t to q in 0..1, for example t 0.13 gives q 0.5
                // in the settle phase.
                float q = t / 0.08f;
                distance = Mathf.Lerp(-0.25f, 0.4f, q);
                scale = Mathf.Lerp(0.7f, 1.12f, q);
                alpha = q;
            }
            else if (t < 0.18f)
            {
                float q = (t - 0.08f) / 0.1f;
                distance = Mathf.Lerp(0.4f, 0.65f, q);
                scale = Mathf.Lerp(1.12f, 1f, q);
                alpha = 1f;
            }
            else if (t < 0.7f)
            {
                // Slow rise over 52% of the lifetime, from 0.65 to the full RiseCells.
                float q = (t - 0.18f) / 0.52f;
                distance = Mathf.Lerp(0.65f, 1f, q);
                scale = 1f;
                alpha = 1f;
            }
            else
            {
                // Final 30%: sinks back to 0.92 while alpha falls linearly to zero at t 1.
                float q = (t - 0.7f) / 0.3f;
                distance = Mathf.Lerp(1f, 0.92f, q);
                scale = 1f;
                alpha = 1f - q;
            }

            // Ease-out on the whole lifetime: at t 0.5 the arc is 75% done, 0.225 cells sideways.
            float eased = 1f - (1f - t) * (1f - t);
            return new Frame(
                distance * RiseCells,
                Mathf.Sign(side == 0f ? 1f : side) * ArcCells * eased,
                scale,
                alpha);
        }
    }
}
