/*
 * Times one glyph bolt's trip as a parabolic arc, then its fade, followed by an impact flash or a
 * longer soft puff. Every function takes the age in seconds since launch and clamps it, so callers
 * can sample before, during or after the trip. The clip counts as done once `Duration` has passed.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// Nirvana's Spirit-shatter glyph travel. Pure math and ONLY math: no MonoBehaviour, no
    /// renderers, no filesystem, editor, or audio hooks.
    public static class SpiritShatterArc
    {
        public const float TravelSeconds = 0.25f;
        public const float FadeSeconds = 0.15f;
        public const float CasterChestHeightCells = 1.1f;   // the caster's chest line
        public const float ApexCells = 0.6f;                 // arc height at mid-travel
        public const int SegmentCount = 4;
        public const float BoltWidthCells = 0.18f;
        public const float JagCells = 0.07f;
        public const float BoltContentX = 0.633f;
        public const float BoltContentY = 0.875f;
        public const float GlowContentX = 0.543f;
        public const float GlowContentY = 0.609f;
        public const float SparkContent = 0.477f;
        public const float GlowWidthScale = 2.2f;
        public const float ImpactCells = 0.6f;
        public const float ImpactSeconds = 0.18f;
        public const float PuffSeconds = 0.25f;

        public static Vector3 Point(Vector3 from, Vector3 to, float u)
        {
            u = Mathf.Clamp01(u);
            // The lift 4 × apex × u(1 − u) is 0 at both ends and 0.6 cells at u = 0.5.
            return Vector3.Lerp(from, to, u) + Vector3.up * (4f * ApexCells * u * (1f - u));
        }

        public static float HeadU(float age) => Mathf.Clamp01(age / TravelSeconds);

        /// <summary>
        /// At age 0.125 the head is at 0.5, and × 4 = 2, so segment 1 is fully shown and segment 2
        /// not yet.
        /// </summary>
        public static float SegmentReveal(int index, float age) => Mathf.Clamp01(HeadU(age) * SegmentCount - index);

        public static float BoltAlpha(float age)
            => age <= TravelSeconds ? 1f : 1f - Mathf.Clamp01((age - TravelSeconds) / FadeSeconds);

        /// <summary>
        /// Inner joints alternate +0.07 and −0.07 cells. The end joints 0 and 4 stay on the arc.
        /// </summary>
        public static float JagOffset(int joint) => joint <= 0 || joint >= SegmentCount ? 0f : (((joint & 1) == 1) ? JagCells : -JagCells);

        /// The impact lasts longer as a soft puff when there is nothing to break.
        public static float ImpactDuration(bool nothingToBreak) => nothingToBreak ? PuffSeconds : ImpactSeconds;

        public static float ImpactAlpha(float age, bool nothingToBreak)
        {
            float sinceArrival = age - TravelSeconds;
            if (sinceArrival < 0f) return 0f;
            return 1f - Mathf.Clamp01(sinceArrival / ImpactDuration(nothingToBreak));
        }

        /// <summary>
        /// Before arrival the clamp holds the scale at 0.6.
        /// </summary>
        public static float ImpactScale(float age, bool nothingToBreak)
            => Mathf.Lerp(0.6f, 1f, Mathf.Clamp01((age - TravelSeconds) / ImpactDuration(nothingToBreak)));

        public static float Duration(bool nothingToBreak)
            => Mathf.Max(TravelSeconds + FadeSeconds, TravelSeconds + ImpactDuration(nothingToBreak));

        public static bool Done(float age, bool nothingToBreak) => age >= Duration(nothingToBreak);
    }
}
