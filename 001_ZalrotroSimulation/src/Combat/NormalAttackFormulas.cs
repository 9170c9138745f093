namespace Zalrotro.Simulation.Combat
{
    internal static class NormalAttackFormulas
    {
        public const double MinIntervalMs = 200.0;
        internal const double SpeedBuffDivisor = 1.3;

        /// <summary>
        /// Attack interval = base interval × AGI multiplier, divided by <see cref="SpeedBuffDivisor"/>
        /// under flurry or berserk, floored at <see cref="MinIntervalMs"/>, returned in seconds.
        /// </summary>
        public static double ComputeAttackIntervalSeconds(int baseIntervalMs, int agi, bool hasFlurryOrBerserk)
        {
            // AGI 1 leaves the base; each point cuts 2.5%, e.g. 1000 ms at AGI 11 gives 750 ms.
            double adjustedMs = baseIntervalMs * StatFormulas.PerPointMultiplier(agi, StatFormulas.AgiMotionAndAttackIntervalRatePerPoint);
            if (hasFlurryOrBerserk)
            {
                adjustedMs /= SpeedBuffDivisor;
            }
            // The 200 ms floor applies after the speed buff, so buffs cannot push below it.
            if (adjustedMs < MinIntervalMs)
            {
                adjustedMs = MinIntervalMs;
            }

            return adjustedMs / 1000.0;
        }

        public static int ComputeHitDamage(int baseAtk, int str, int flatBonus)
        {
            // STR adds 4% per point above 1, rounded away from zero, e.g. 100 at STR 6 gives 120;
            // flatBonus is added after rounding.
            return StatFormulas.ApplyPerPoint(baseAtk, str, StatFormulas.StrPhysicalDamageRatePerPoint) + flatBonus;
        }
    }
}
