/*
 * Computes per-tick HP and SP regeneration, plus a carry helper that releases fractional regen as
 * whole points over several ticks.
 */
namespace Zalrotro.Simulation.Combat
{
    using System;

    internal static class RegenFormulas
    {
        public const double SpRegenBaseRate = 0.002;
        public const double HpRegenBaseRate = 0.005;

        public static double SpRegenPerTick(int maxSp, int intStat)
        {
            // SP regen is 0.2% of max SP, raised 5% per INT point above 1, so max SP 500 at INT 21
            // gives 2.0 per tick.
            return maxSp * SpRegenBaseRate * StatFormulas.PerPointMultiplier(intStat, StatFormulas.IntSpRegenRatePerPoint);
        }

        public static int ComputeSpRegenAmount(int maxSp, int intStat)
        {
            return (int)System.Math.Round(SpRegenPerTick(maxSp, intStat), MidpointRounding.AwayFromZero);
        }

        public static int TakeWholeAmount(double perTick, ref double carry)
        {
            const double FractionEpsilon = 1e-9;
            double sum = perTick + carry;
            // The fraction is kept in carry between calls: 0.4 per tick yields 0, 0, 1 while carry
            // goes 0.4, 0.8, 0.2. A negative sum gives 0 and resets carry, so no debt builds up,
            // and 1e-9 lets 0.9999999999 count as a whole point.
            int whole = (int)Math.Floor(sum + FractionEpsilon);
            if (whole < 0)
            {
                whole = 0;
            }

            carry = sum - whole;
            if (carry < 0.0 || carry >= 1.0 - FractionEpsilon)
            {
                carry = 0.0;
            }

            return whole;
        }

        public static double HpRegenPerTick(int maxHp)
        {
            return maxHp * HpRegenBaseRate;
        }

        public static int ComputeHpRegenAmount(int maxHp)
        {
            return (int)System.Math.Round(HpRegenPerTick(maxHp), MidpointRounding.AwayFromZero);
        }
    }
}
