namespace Zalrotro.Simulation.Combat
{
    /// <summary>
    /// Cast-time math: the dexterity Tier-1 reduction, its cap, and the combined cast duration.
    /// </summary>
    public static class CastFormulas
    {
        /// <summary>The hard cap on the summed Tier-1 cast-time reduction (90%).</summary>
        public const double Tier1Cap = 0.9;

        /// <summary>The multiplier the Quickening Rite applies to the remaining cast-time factor after the Tier-1 reduction is capped.</summary>
        public const double QuickeningRiteMultiplier = 0.55;

        /// <summary>The Tier-1 cast-time reduction of a two-handed staff.</summary>
        public const double TwoHandStaffTier1Reduction = 0.10; // 10% 
        // ────────────────────────────────────────────────────────────────────
        // Dexterity Tier-1 cast reduction
        // ────────────────────────────────────────────────────────────────────

        /// <summary>Dexterity's Tier-1 cast-time term, from a per-point coefficient of -0.025 per DEX point.</summary>
        public static double DexTier1Reduction(int dex) => 1.0 - StatFormulas.PerPointMultiplier(dex, StatFormulas.DexCastTimeRatePerPoint);

        // ────────────────────────────────────────────────────────────────────
        // Combined cast time
        // ────────────────────────────────────────────────────────────────────

        /// <summary>The effective cast duration in seconds.</summary>
        /// <param name="tier1ReductionFraction">The summed Tier-1 reduction fraction, clamped to [0, <see cref="Tier1Cap"/>].</param>
        /// <param name="hasQuickeningRite">Whether the caster has the Quickening Rite — the remaining factor is then multiplied by <see cref="QuickeningRiteMultiplier"/>.</param>
        /// <param name="baseCastMs">The skill's base cast time in milliseconds.</param>
        /// <param name="minCastMs">The cast-time floor in milliseconds.</param>
        /// <returns>The effective cast duration in seconds.</returns>
        public static double ComputeCastSeconds(
            double tier1ReductionFraction,
            bool hasQuickeningRite,
            double baseCastMs,
            double minCastMs)
        {
            double reduction = tier1ReductionFraction;
            // A negative reduction is clamped to 0, so it can never make a cast slower.
            if (reduction < 0.0) reduction = 0.0;
            if (reduction > Tier1Cap) reduction = Tier1Cap;
            double factor = 1.0 - reduction;
            if (hasQuickeningRite) factor *= QuickeningRiteMultiplier;
            double ms = baseCastMs * factor;
            // With the factor at or below 1 this only matters for a negative base time.
            if (ms > baseCastMs) ms = baseCastMs;   // a multiplier never slows a cast
            if (ms < minCastMs) ms = minCastMs;     // engine floor
            return ms / 1000.0;
        }
    }
} 
