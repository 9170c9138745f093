namespace Zalrotro.Simulation.Combat
{
    using System;

    public static class StatFormulas
    {
        // STR: physical damage.
        public const double StrPhysicalDamageRatePerPoint = 0.04;

        // AGI: motion speed and attack interval.
        public const double AgiMotionAndAttackIntervalRatePerPoint = -0.025;

        // VIT: max HP, physical damage taken, stun duration.
        public const double VitMaxHpRatePerPoint = 0.04;
        public const double VitPhysicalDamageTakenRatePerPoint = -0.015;
        public const double VitStunDurationRatePerPoint = -0.025;

        // INT: magic damage dealt, max SP, SP regen, magic damage taken,
        // and frozen/stone duration.
        public const double IntMagicDamageAndMaxSpRatePerPoint = 0.04;
        public const double IntMaxSpRatePerPoint = 0.04;
        public const double IntSpRegenRatePerPoint = 0.05;
        public const double IntMagicDamageTakenRatePerPoint = -0.015;
        public const double IntFrozenStoneDurationRatePerPoint = -0.025;

        // DEX: cast time.
        public const double DexCastTimeRatePerPoint = -0.025;

        /// <summary>1 + <paramref name="ratePerPoint"/> × (statValue − 1): the universal per-point multiplier.</summary>
        public static double PerPointMultiplier(int statValue, double ratePerPoint)
        {
            // Stat 1 is the neutral baseline: multiplier 1.0; each point after that adds
            // ratePerPoint.
            return 1.0 + (ratePerPoint * (statValue - 1));
        }

        /// <summary>Applies a per-point percentage to an integer amount (rounded).</summary>
        public static int ApplyPerPoint(int baseValue, int statValue, double ratePerPoint)
        {
            // Rounded away from zero, so a 0.5 result becomes 1.
            return (int)Math.Round((double)baseValue * PerPointMultiplier(statValue, ratePerPoint), MidpointRounding.AwayFromZero);
        }
    }
}
