/*
 * Curves for a dart that flies to a target and then bursts. With the interrupted flag set, the
 * burst is larger and longer and five shards fling out and fall; otherwise only a small fading
 * burst plays. Travel time comes from distance. Every post-impact curve is sampled by seconds
 * since arrival, and EndSinceArrival says when the whole effect is over.
 */
using UnityEngine;
namespace Zalrotro.Presentation.Runtime.Vfx
{
    public static class SilencingWordPhases
    {
        public const float MinTravelSeconds = 0.15f;
        public const float MaxTravelSeconds = 0.25f;
        public const float DartContentCells = 0.50f;
        public const float DartContentFraction = 0.90f;
        public const float TrailContentCells = 0.45f;
        public const float TrailContentFraction = 0.68f;
        public const float TrailOverlapCells = 0.15f;
        public const float TrailAlpha = 0.8f;
        public static float StreakCells => 0.79999995f;
        public const float MaxStreakCells = 0.8f;
        public const float BurstSeconds = 0.30f;
        public const float BurstStartCells = 0.6f;
        public const float BurstPeakCells = 1.1f;
        public const float BurstGrowSeconds = 0.12f;
        public const float BurstPeakAlpha = 0.6f;
        public const float BurstContentFraction = 0.88f;

        public const float SmallBurstCells = 0.6f;
        public const float SmallBurstSeconds = 0.25f;
        public const float SmallBurstAlpha = 0.5f;

        public const int ShardCount = 5;
        public const float ShardContentCells = 0.18f;
        public const float ShardContentFraction = 0.6f;
        public const float ShardFlingCells = 0.6f;
        public const float ShardFlingSeconds = 0.25f;
        public const float ShardFallCellsPerSecondSquared = 2.4f;
        public const float ShardFadeStartSeconds = 0.3f;
        public const float ShardEndSeconds = 0.5f;

        /// <summary>
        /// Moves at 22 cells/s, clamped to 0.15–0.25 s. For example 2 cells gives 0.15 s, 4.4 cells
        /// gives 0.2 s, and 10 cells gives 0.25 s.
        /// </summary>
        public static float TravelSeconds(float distanceCells) =>
            Mathf.Clamp(distanceCells / 22f, MinTravelSeconds, MaxTravelSeconds);

        /// <summary>
        /// The interrupted case ends 0.5 s after arrival, when the shards finish; otherwise it ends
        /// at 0.25 s, when the small burst finishes.
        /// </summary>
        public static float EndSinceArrival(bool interrupted) =>
            interrupted ? ShardEndSeconds : SmallBurstSeconds;

        /// <summary>
        /// The non-interrupted burst stays at 0.6 cells. The interrupted burst grows from 0.6 to
        /// 1.1 over 0.12 s; for example 0.06 s gives 0.85.
        /// </summary>
        public static float BurstContentCellsAt(bool interrupted, float sinceArrival)
        {
            if (!interrupted) return BurstStartCells;
            return Mathf.Lerp(BurstStartCells, BurstPeakCells,
                Mathf.Clamp01(sinceArrival / BurstGrowSeconds));
        }

        /// <summary>
        /// Linear fade from the peak: 0.6 over 0.3 s when interrupted, 0.5 over 0.25 s otherwise.
        /// Outside that window it is 0.
        /// </summary>
        public static float BurstAlpha(bool interrupted, float sinceArrival)
        {
            float end = interrupted ? BurstSeconds : SmallBurstSeconds;
            if (sinceArrival < 0f || sinceArrival >= end) return 0f;
            float peak = interrupted ? BurstPeakAlpha : SmallBurstAlpha;
            return peak * (1f - sinceArrival / end);
        }

        /// <summary>
        /// The five shards sit 72° apart starting at 30°. The fling eases out to 0.6 cells by 0.25
        /// s and holds, while the fall of 1.2·t² keeps growing; at 0.5 s the fall is 0.3 cells.
        /// </summary>
        public static Vector2 ShardOffset(int index, float sinceArrival)
        {
            if (sinceArrival < 0f) return Vector2.zero;
            float angle = (30f + index * 72f) * Mathf.Deg2Rad;
            float p = Mathf.Clamp01(sinceArrival / ShardFlingSeconds);
            float cells = ShardFlingCells * (1f - (1f - p) * (1f - p));
            float fall = 0.5f * ShardFallCellsPerSecondSquared * sinceArrival * sinceArrival;
            return new Vector2(Mathf.Cos(angle) * cells, Mathf.Sin(angle) * cells - fall);
        }

        /// <summary>
        /// Opaque until 0.3 s, then fades linearly to 0 at 0.5 s.
        /// </summary>
        public static float ShardAlpha(float sinceArrival)
        {
            if (sinceArrival < 0f || sinceArrival >= ShardEndSeconds) return 0f;
            if (sinceArrival < ShardFadeStartSeconds) return 1f;
            return 1f - (sinceArrival - ShardFadeStartSeconds) / (ShardEndSeconds - ShardFadeStartSeconds);
        }

        /// <summary>
        /// Sprite size such that the content fills the given fraction of it. For example 0.5 / 0.9
        /// ≈ 0.556. A fraction of 0 or less returns the content size unchanged.
        /// </summary>
        public static float Canvas(float contentCells, float contentFraction) =>
            contentFraction > 0f ? contentCells / contentFraction : contentCells;
    }
}
