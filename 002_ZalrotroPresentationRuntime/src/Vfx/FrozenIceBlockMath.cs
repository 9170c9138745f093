using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The pure sizing and timing behind <see cref="FrozenIceBlock"/>: the block's size around the
    /// frozen unit, the countdown ring, the crack stages near the end of the freeze, and the break
    /// (block pop and fade, ring fade, flying shards).
    /// </summary>
    public static class FrozenIceBlockMath
    {
        /// <summary>Fallback block size when the unit's rig could not be measured.</summary>
        public const float MinBlockWidthCells = 1.0f;
        public const float MinBlockHeightCells = 1.4f;

        /// <summary>The block encloses the unit with this much room on each side.</summary>
        public const float WidthGain = 1.5f;
        public const float HeightGain = 1.15f;
        public const float PaddingCells = 0.2f;

        /// <summary>The ring shrinks from full size to this fraction as the freeze runs out.</summary>
        public const float RimMinScale = 0.55f;

        /// <summary>Cracks start to show this long before the freeze ends.</summary>
        public const float CrackStartSeconds = 1.5f;

        /// <summary>The block fades out over this long after it breaks (or the freeze ends).</summary>
        public const float BlockFadeSeconds = 0.35f;
        public const float BlockPopSeconds = 0.15f;
        public const float BlockPopGain = 0.08f;
        public const float RingFadeSeconds = 0.5f;

        /// <summary>Shards hold full alpha, then fade until the shatter is over.</summary>
        public const float ShardHoldSeconds = 0.3f;
        public const float ShatterSeconds = 0.7f;

        /// <summary>Block width around a unit <paramref name="rigWidthCells"/> wide (0: fallback).</summary>
        public static float BlockWidthCells(float rigWidthCells) =>
            Mathf.Max(MinBlockWidthCells, rigWidthCells * WidthGain + PaddingCells);

        /// <summary>Block height around a unit <paramref name="rigHeightCells"/> tall.</summary>
        public static float BlockHeightCells(float rigHeightCells) =>
            Mathf.Max(MinBlockHeightCells, rigHeightCells * HeightGain + PaddingCells);

        /// <summary>Fraction of the freeze still to run; 0 for a zero or negative total.</summary>
        public static float RemainingFraction(float remainingSeconds, double totalSeconds) =>
            totalSeconds > 0d ? Mathf.Clamp01((float)(remainingSeconds / totalSeconds)) : 0f;

        public static float RimScale(float remainingFraction) =>
            Mathf.Lerp(RimMinScale, 1f, Mathf.Clamp01(remainingFraction));

        /// <summary>0 while more than <see cref="CrackStartSeconds"/> remain, 1 as the freeze ends.</summary>
        public static float CrackAmount(float remainingSeconds) =>
            1f - Mathf.Clamp01(remainingSeconds / CrackStartSeconds);

        /// <summary>
        /// Cross-fade weights of the clean, lightly and heavily cracked block: clean to light over
        /// the first half of the crack amount, light to heavy over the second. The three always
        /// sum to 1.
        /// </summary>
        public static void CrackWeights(float amount, out float clean, out float light, out float heavy)
        {
            float a = Mathf.Clamp01(amount);
            clean = 1f - Mathf.Clamp01(a * 2f);
            heavy = Mathf.Clamp01(a * 2f - 1f);
            light = 1f - clean - heavy;
        }

        public static float BlockAlphaAfterBreak(float secondsSinceBreak) =>
            1f - Mathf.Clamp01(secondsSinceBreak / BlockFadeSeconds);

        /// <summary>A short swell as the block breaks, back to full size after the pop.</summary>
        public static float BlockPopScale(float secondsSinceBreak)
        {
            if (secondsSinceBreak <= 0f || secondsSinceBreak >= BlockPopSeconds) return 1f;
            return 1f + BlockPopGain * Mathf.Sin(Mathf.PI * secondsSinceBreak / BlockPopSeconds);
        }

        public static float RingAlphaAfterBreak(float secondsSinceBreak) =>
            1f - Mathf.Clamp01(secondsSinceBreak / RingFadeSeconds);

        public static float ShardAlpha(float secondsSinceBreak)
        {
            if (secondsSinceBreak <= ShardHoldSeconds) return 1f;
            return 1f - Mathf.Clamp01((secondsSinceBreak - ShardHoldSeconds) / (ShatterSeconds - ShardHoldSeconds));
        }

        /// <summary>Ballistic shard position: start + v·t, with <paramref name="gravity"/> pulling y.</summary>
        public static Vector2 ShardPosition(Vector2 start, Vector2 velocity, float seconds, float gravity) =>
            new Vector2(
                start.x + velocity.x * seconds,
                start.y + velocity.y * seconds + 0.5f * gravity * seconds * seconds);

        public static bool ShatterFinished(float secondsSinceBreak) => secondsSinceBreak >= ShatterSeconds;
    }
}
