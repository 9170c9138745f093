using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The Vfx.md stacking rule 1: "two overlapping storms blend as additive with black = no contribution, no runaway
    /// brightening." One shared display-only factor; the weighted-storm overload lets a fading storm hand back its
    /// overlap budget as it dies.
    /// </summary>
    public static class BlizzardOverlapCap
    {
        /// <summary>Seconds for a storm's weight to ease fully between 0 and 1.</summary>
        public const float WeightRampSeconds = 0.3f;

        /// <summary>
        /// Zero or negative counts return 1, the same as a single storm. Three storms each get 1/3,
        /// so their summed brightness stays at one storm's level.
        /// </summary>
        public static float Scale(int coveringStorms)
        {
            // Integer 1/n: the terrain brightness is display-only (never sim state).
            return coveringStorms > 1 ? 1f / coveringStorms : 1f;
        }

        /// <summary>The generalized denominator factor for a FRACTIONAL covering count (each storm weighted by its envelope
        /// level): 1/weight past the cap, exact 1.0 at or under it (the integer overload stays the sub-cap fast path).</summary>
        public static float Scale(float weightedStorms)
        {
            // Weights summing to 1.5 give each storm 2/3. Total weight at or under 1 never
            // brightens anything.
            return weightedStorms > 1f ? 1f / weightedStorms : 1f;
        }

        /// <summary>
        /// One weighting ramp tick: ease <paramref name="current" /> toward <paramref name="target" /> at the fixed
        /// <see cref="WeightRampSeconds" /> rate (frame-rate independent via the caller's delta).
        /// </summary>
        public static float EaseWeight(float current, float target, float deltaSeconds)
        {
            // Moves at a constant rate of 1 / 0.3 s, so a weight goes 0 to 1 in 0.3 s. A negative
            // delta is treated as 0 so it can't move backward.
            return Mathf.MoveTowards(current, target, Mathf.Max(0f, deltaSeconds) / WeightRampSeconds);
        }

        /// <summary>True when <paramref name="point" /> lies within <paramref name="radiusCells" /> of
        /// <paramref name="center" /> on its floor plane (view space: X and world Z are the cell axes). The edge
        /// counts (inclusive).</summary>
        public static bool Covers(Vector3 center, float radiusCells, Vector3 point)
        {
            // Y is ignored, so height differences never affect coverage; squared distances avoid a
            // square root.
            float dx = point.x - center.x, dz = point.z - center.z;
            return dx * dx + dz * dz <= radiusCells * radiusCells;
        }
    }
}
