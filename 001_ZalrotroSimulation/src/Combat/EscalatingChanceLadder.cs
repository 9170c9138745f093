/*
 * Turns a per-attempt ladder of hit chances into one percentage, optionally scaled down by a
 * resistance stat, and clamps the result to 0 to 100.
 */
namespace Zalrotro.Simulation.Combat
{
    using System;
    using System.Collections.Generic;

    public static class EscalatingChanceLadder
    {
        public static double ChancePercent(IReadOnlyList<double> ladderPercent, int attempt, int? resistanceStat = null, int? maxStat = null)
        {
            if (ladderPercent == null || ladderPercent.Count == 0)
            {
                throw new ArgumentException("ladderPercent must declare at least one step.", nameof(ladderPercent));
            }

            // Negative attempts use the first step and attempts past the end repeat the last step,
            // so ladder [10, 25, 50] at attempt 5 gives 50.
            int index = Math.Min(Math.Max(attempt, 0), ladderPercent.Count - 1);
            double chance = ladderPercent[index];
            if (resistanceStat.HasValue && maxStat.HasValue)
            {
                chance *= ResistanceScale(resistanceStat.Value, maxStat.Value);
            }

            return Math.Clamp(chance, 0.0, 100.0);
        }

        private static double ResistanceScale(int resistanceStat, int maxStat)
        {
            if (maxStat <= 1)
            {
                return 1.0;
            }

            // Stat 1 keeps the full chance and a stat equal to maxStat cancels it; with maxStat
            // 101, stat 51 gives t01 0.5 and halves the chance.
            double t01 = (double)(resistanceStat - 1) / (maxStat - 1);
            return 1.0 - Math.Clamp(t01, 0.0, 1.0);
        }
    }
}
