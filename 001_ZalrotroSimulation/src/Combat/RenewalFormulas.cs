/*
 * Provides integer stat-to-ATK and stat-to-MATK formulas, DEF and MDEF damage reduction, and
 * conversions of AGI and cast time into seconds.
 */
namespace Zalrotro.Simulation.Combat
{
    using System;

    public static class RenewalFormulas
    {
        private const double HardDefConstant = 4000.0;
        private const double MdefConstant = 1000.0;

        public static int ComputeAtk(int str, int dex, int luk, int baseLevel, int weaponAtk)
        {
            // Terms are scaled by ten so their fractions add up before the final division: STR 10,
            // DEX 12, LUK 9 and level 20 give (100+24+30+50)/10 = 20, plus weapon ATK.
            int strTerm = str * 10;
            int dexTerm = (dex * 10) / 5;
            int lukTerm = (luk * 10) / 3;
            int levelTerm = (baseLevel * 10) / 4;
            return ((strTerm + dexTerm + lukTerm + levelTerm) / 10) + weaponAtk;
        }

        public static int ComputeMatk(int intStat, int dex, int luk, int baseLevel, int weaponMatk)
        {
            // Unlike ComputeAtk, each term here is truncated on its own, so remainders are lost
            // per term.
            int intTerm = intStat;
            int intHalfTerm = intStat / 2;
            int dexFifthTerm = dex / 5;
            int lukThirdTerm = luk / 3;
            int levelFourthTerm = baseLevel / 4;
            return intTerm + intHalfTerm + dexFifthTerm + lukThirdTerm + levelFourthTerm + weaponMatk;
        }

        /// <summary>
        /// ASPD(ms) = BaseMs − ReductionMsPerAgi × AGI.
        /// When the computed value is below <paramref name="minMs"/>, the floor is returned.
        /// Result is divided by MDEF_CONSTANT (1000) to convert to seconds for the tick clock.
        /// </summary>
        public static double ComputeAttackIntervalSeconds(int agi, double baseMs, double reductionMsPerAgi, double minMs)
        {
            double adjustedMs = baseMs - (reductionMsPerAgi * agi);
            if (adjustedMs < minMs)
            {
                adjustedMs = minMs;
            }

            return adjustedMs / MdefConstant;
        }

        public static int ApplyHardDef(int atk, int def)
        {
            // The constant is a double, so the product is computed in floating point. DEF 0 leaves
            // ATK unchanged, DEF 400 scales 100 ATK by 4400/8000 to 55, and at least 1 is
            // returned.
            int reduced = (int)Math.Floor(atk * (HardDefConstant + def) / (HardDefConstant + (def * 10)));
            return Math.Max(1, reduced);
        }

        public static int ApplyMdef(int matk, int mdef)
        {
            int reduced = (int)Math.Floor(matk * (MdefConstant + mdef) / (MdefConstant + (mdef * 10)));
            return Math.Max(1, reduced);
        }

        public static double ComputeVariableCastSeconds(int dex, int intStat, double baseCastMs, double scaleConstant, double minCastMs)
        {
            // With DEX 50, INT 50 and a scale of 600 the reduction is 0.5, which halves the cast.
            // A reduction above 1 would make the cast negative, and the minimum then replaces it.
            double reduction = Math.Sqrt(((2.0 * dex) + intStat) / scaleConstant);
            double castMs = baseCastMs * (1.0 - reduction);
            if (castMs > baseCastMs)
            {
                castMs = baseCastMs;
            }

            if (castMs < minCastMs)
            {
                castMs = minCastMs;
            }

            return castMs / MdefConstant;
        }
    }
}
