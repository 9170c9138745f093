/*
 * Scales base potion amounts by stat: VIT raises HP healed and INT raises SP restored, by 2% per
 * point above 1.
 */
namespace Zalrotro.Simulation.Combat
{
    internal static class PotionFormulas
    {
        public const double VitHealRatePerPoint = 0.02;
        public const double IntRestoreRatePerPoint = 0.02;

        public static int ComputeHpHeal(double baseHeal, int vit)
        {
            // The base is truncated to int first, so 50.9 at VIT 11 becomes 50 × 1.2 = 60.
            return StatFormulas.ApplyPerPoint((int)baseHeal, vit, VitHealRatePerPoint);
        }

        public static int ComputeSpRestore(double baseRestore, int intStat)
        {
            return StatFormulas.ApplyPerPoint((int)baseRestore, intStat, IntRestoreRatePerPoint);
        }
    }
}
