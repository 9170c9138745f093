using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The ground-cast target marker's sizing math: a square-footprint decal under a
    /// thin rim ring reaching half a cell beyond it.
    /// <para>
    /// The radius is the skill's own, or a variant's when the skill has variants:
    /// the variant keyed by the held item, else the first variant.
    /// </para>
    /// </summary>
    public static class GroundCastTargetMarkerSize
    {
        /// <summary>The footprint-0 decal side: a single cell.</summary>
        public const float SmallDecalSideCells = 1f;

        /// <summary>The footprint-0 rim radius.</summary>
        public const float SmallRimRadiusCells = 0.5f;

        /// <summary>The footprint radius to show for <paramref name="skill"/> with
        /// <paramref name="heldItemId"/> held.</summary>
        public static int FootprintRadiusCells(SkillDefinition skill, string heldItemId)
        {
            if (skill == null) return 0;
            // A held-item variant wins over the first-variant fallback; a null heldItemId skips
            // straight to it.
            if (skill.Variants != null && heldItemId != null
                && skill.Variants.TryGetValue(heldItemId, out SkillVariantDefinition heldVariant))
                return heldVariant.FootprintRadiusCells;
            if (skill.Variants != null && skill.Variants.Count > 0)
            {
                // Takes whichever value the dictionary enumerates first and returns at once.
                foreach (SkillVariantDefinition variant in skill.Variants.Values)
                    return variant.FootprintRadiusCells;
            }
            // The skill's own radius applies only when it has no variants at all.
            return skill.FootprintRadiusCells;
        }

        /// <summary>The decal square's side and the rim ring's radius for a cast of
        /// <paramref name="footprintRadiusCells"/> (Chebyshev): the square is
        /// <c>2R + 1</c> cells across and the ring extends half a cell past it
        /// (<c>R + 0.5</c>). A footprint of 0 or less takes the single-cell look
        /// (<see cref="SmallDecalSideCells"/>, <see cref="SmallRimRadiusCells"/>).
        /// </summary>
        public static Size ForRadius(int footprintRadiusCells)
        {
            // Negative radii are reported as 0 in the returned Size, not as given.
            if (footprintRadiusCells <= 0)
                return new Size(
                    footprintRadiusCells: 0,
                    decalSideCells: SmallDecalSideCells,
                    rimRadiusCells: SmallRimRadiusCells);

            // The rim spans from the footprint's outer boundary (R) to half a cell past it.
            float rimRadiusCells = footprintRadiusCells + 0.5f;
            // For R = 2 the decal is 5 cells across and the rim radius is 2.5.
            return new Size(
                footprintRadiusCells: footprintRadiusCells,
                decalSideCells: 2f * footprintRadiusCells + 1f,
                rimRadiusCells: rimRadiusCells);
        }

        /// <summary>
        /// Shortcut from skill and held item straight to the marker size.
        /// </summary>
        public static Size For(SkillDefinition skill, string heldItemId)
        {
            return ForRadius(FootprintRadiusCells(skill, heldItemId));
        }

        public readonly struct Size
        {
            public readonly int FootprintRadiusCells;
            public readonly float DecalSideCells;
            public readonly float RimRadiusCells;

            public Size(int footprintRadiusCells, float decalSideCells,
                        float rimRadiusCells)
            {
                FootprintRadiusCells = footprintRadiusCells;
                DecalSideCells = decalSideCells;
                RimRadiusCells = rimRadiusCells;
            }
        }
    }
}
