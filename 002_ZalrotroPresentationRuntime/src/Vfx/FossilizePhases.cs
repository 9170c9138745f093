using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Timing and sizes of Sacrificial Fossilize: the stone shard's flight, the two-frame stone
    /// burst and the dust puff at the target (<see cref="ArcanistFossilizeShotVisual"/>), and the
    /// unit overlays (<see cref="ArcanistFossilizeUnitVisual"/>) — the crust revealed bottom-up in
    /// <see cref="CrustSteps"/> precut crops, its fade and crumble, the crack ring's fade and the
    /// chunk bursts.
    /// </summary>
    public static class FossilizePhases
    {
        // ---- shot ----

        /// <summary>A stone flies slower than the Arcanist's bolts.</summary>
        public const float SpeedCellsPerSecond = 16f;
        public const float MinTravelSeconds = 0.2f;
        public const float MaxTravelSeconds = 0.45f;

        /// <summary>The burst and dust are over this long after the stone lands.</summary>
        public const float ImpactEndSinceArrival = 0.6f;

        public const float BurstFrameSeconds = 0.1f;
        public const float BurstEndSeconds = 0.35f;
        public const float BurstStartCells = 0.6f;
        public const float BurstPeakCells = 1.2f;
        public const float BurstGrowSeconds = 0.2f;
        public const float DustStartCells = 0.5f;
        public const float DustEndCells = 1.1f;
        public const float DustPeakAlpha = 0.7f;

        // ---- crust ----
        public const int CrustSteps = 24;

        /// <summary>Rows of the authored crust texture the crops are cut from.</summary>
        public const int CrustSourceRows = 256;

        public const float CrustWidthCells = 1.2f;
        public const float CrustFullHeightCells = 1.8f;
        public const float CrustFillingAlpha = 0.95f;
        public const float CrustFadeSeconds = 0.3f;
        public const float CrustCrumbleSeconds = 0.4f;

        /// <summary>The crust sprite's scale: the full crop is this many cells wide and tall.</summary>
        public static readonly Vector2 CrustLocalScale = new Vector2(CrustWidthCells, CrustFullHeightCells);

        // ---- ring and chunks ----
        public const float RingActiveAlpha = 0.7f;
        public const float RingFadeSeconds = 0.4f;
        public const float CrumbleChunkSeconds = 0.4f;
        public const float BreakChunkSeconds = 0.6f;
        public const float ChunkGravityCells = 4f;

        /// <summary>The quad side that makes content <paramref name="contentCells"/> wide.</summary>
        public static float Canvas(float contentCells, float contentFraction) =>
            contentFraction <= 0f ? contentCells : contentCells / contentFraction;

        public static float TravelSeconds(float distanceCells) =>
            Mathf.Clamp(distanceCells / SpeedCellsPerSecond, MinTravelSeconds, MaxTravelSeconds);

        public static float BurstContentCellsAt(float sinceArrival) =>
            Mathf.Lerp(BurstStartCells, BurstPeakCells, Mathf.Clamp01(sinceArrival / BurstGrowSeconds));

        /// <summary>The first burst frame shows for <see cref="BurstFrameSeconds"/> after landing.</summary>
        public static float Burst0Alpha(float sinceArrival) =>
            sinceArrival >= 0f && sinceArrival < BurstFrameSeconds ? 1f : 0f;

        /// <summary>The second frame takes over and fades by <see cref="BurstEndSeconds"/>.</summary>
        public static float Burst1Alpha(float sinceArrival)
        {
            if (sinceArrival < BurstFrameSeconds || sinceArrival >= BurstEndSeconds) return 0f;
            return 1f - (sinceArrival - BurstFrameSeconds) / (BurstEndSeconds - BurstFrameSeconds);
        }

        public static float DustContentCellsAt(float since) =>
            Mathf.Lerp(DustStartCells, DustEndCells, Mathf.Clamp01(since / ImpactEndSinceArrival));

        public static float DustAlpha(float since)
        {
            if (since < 0f || since >= ImpactEndSinceArrival) return 0f;
            return DustPeakAlpha * (1f - since / ImpactEndSinceArrival);
        }

        /// <summary>Crust fraction revealed <paramref name="elapsed"/> seconds into the petrify.</summary>
        public static float CrustFill(float elapsed, float duration) =>
            duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;

        public static float CrustFadeAlpha(float t) => CrustFillingAlpha * (1f - Mathf.Clamp01(t / CrustFadeSeconds));

        public static float CrustCrumbleAlpha(float t) => CrustFillingAlpha * (1f - Mathf.Clamp01(t / CrustCrumbleSeconds));

        /// <summary>The 1-based crop step for a fill: any visible fill shows at least the first step.</summary>
        public static int CrustStep(float fill) =>
            Mathf.Clamp(Mathf.CeilToInt(Mathf.Clamp01(fill) * CrustSteps), 1, CrustSteps);

        public static float CrustVisibleHeightCells(float fill) => CrustFullHeightCells * Mathf.Clamp01(fill);

        /// <summary>Source rows kept by crop <paramref name="step"/>, counted from the bottom.</summary>
        public static int CrustCropRows(int step) =>
            Mathf.Max(1, Mathf.RoundToInt(CrustSourceRows * Mathf.Clamp(step, 1, CrustSteps) / (float)CrustSteps));

        public static float RingAlphaAt(float t) => RingActiveAlpha * (1f - Mathf.Clamp01(t / RingFadeSeconds));

        public static float ChunkSeconds(bool crumble) => crumble ? CrumbleChunkSeconds : BreakChunkSeconds;

        public static float ChunkAlpha(float t, bool crumble) => 1f - Mathf.Clamp01(t / ChunkSeconds(crumble));

        /// <summary>
        /// Chunk <paramref name="i"/> of <paramref name="count"/>, fanned over the upper half
        /// circle and falling under gravity; crumble chunks fly slower.
        /// </summary>
        public static Vector2 ChunkOffset(int i, int count, float t, bool crumble)
        {
            float u = count > 1 ? i / (float)(count - 1) : 0.5f;
            float angle = Mathf.Lerp(30f, 150f, u) * Mathf.Deg2Rad;
            float speed = crumble ? 0.9f : 1.4f;
            return new Vector2(
                Mathf.Cos(angle) * speed * t,
                Mathf.Sin(angle) * speed * t - 0.5f * ChunkGravityCells * t * t);
        }
    }
}
