/*
 * Computes one hit of magic damage from weapon MATK, caster and target INT, element, overcharge
 * and an optional shield.
 */
namespace Zalrotro.Simulation.Combat
{
    using System;

    public static class MagicDamageFormulas
    {
        /// <summary>
        /// Per-hit magic damage = floor(weapon matk × matkRatio% × (1 + 0.04 × (INT − 1))
        ///                              × elementMult × overchargeMult
        ///                              × max(0, 1 − 0.015 × (INT_target − 1))
        ///                              × (shield ? max(0, 1 − dmgRedPercent/100) : 1)),  min 1.
        /// </summary>
        public static int ComputeHit(int heldItemBaseMatk, double matkRatioPercentPerHit, int casterIntStat, int targetIntStat, double elementMultiplier, bool targetHasShield, double shieldDamageReductionPercent, double overchargeMultiplier = 1.0)
        {
            double intMult = StatFormulas.PerPointMultiplier(casterIntStat, StatFormulas.IntMagicDamageAndMaxSpRatePerPoint);
            double mdefReduction = System.Math.Max(0.0, StatFormulas.PerPointMultiplier(targetIntStat, StatFormulas.IntMagicDamageTakenRatePerPoint));
            double shieldMult = targetHasShield
                ? Math.Max(0.0, 1.0 - shieldDamageReductionPercent / 100.0)
                : 1.0;
            // Example: base 100, 50% ratio, caster INT 11 (×1.4), target INT 11 (×0.85), neutral
            // element and no shield give 59.5, which is floored to 59.
            double hit = heldItemBaseMatk * (matkRatioPercentPerHit / 100.0) * intMult * elementMultiplier * overchargeMultiplier * mdefReduction * shieldMult;
            // The minimum of 1 also covers a shield of 100% or more, whose multiplier clamps to 0.
            return Math.Max(1, (int)Math.Floor(hit));
        }
    }
}
