/*
 * Computes the numbers shown for a class, build and held item without a running world: HP and SP
 * from the class resolver, basic attack interval, cast time reduction, carry capacity, potion
 * slots and potion strength. The two loadout helpers check a chosen HP/SP potion split against the
 * potion slot count.
 */
namespace Zalrotro.Simulation.Combat
{
    using DesignData;

    public static class PrepStatPreview
    {
        public readonly struct Readout
        {
            public readonly int MaxHp;
            public readonly int MaxSp;
            public readonly double AttackIntervalSeconds;
            public readonly double CastTimeReduction;
            public readonly double CapacityWeight;
            public readonly int MaxPotions;
            public readonly int HpPotionHeal;
            public readonly int SpPotionRestore;

            public Readout(int maxHp, int maxSp, double attackIntervalSeconds, double castTimeReduction, double capacityWeight, int maxPotions, int hpPotionHeal, int spPotionRestore)
            {
                MaxHp = maxHp;
                MaxSp = maxSp;
                AttackIntervalSeconds = attackIntervalSeconds;
                CastTimeReduction = castTimeReduction;
                CapacityWeight = capacityWeight;
                MaxPotions = maxPotions;
                HpPotionHeal = hpPotionHeal;
                SpPotionRestore = spPotionRestore;
            }
        }

        public static Readout Compute(ClassDefinition classDef, PlayerBuild build, HeldItemDefinition heldItem, SimulationConfig config)
        {
            ArchetypeStats archetype = ClassBuildResolver.Resolve(classDef, build);
            // Without a held item the interval reads 0, and the interval ignores speed buffs.
            double intervalSeconds = heldItem != null
                ? NormalAttackFormulas.ComputeAttackIntervalSeconds(heldItem.BaseIntervalMs, build.Agi, hasFlurryOrBerserk: false)
                : 0.0;

            // The DEX reduction plus any two-hand staff bonus is clamped between 0 and the tier-1
            // cap, so the staff bonus cannot push the total past the cap.
            double castReduction = CastFormulas.DexTier1Reduction(build.Dex);
            if (heldItem != null && heldItem.GrantsTwoHandStaffCastReduction)
            {
                castReduction += CastFormulas.TwoHandStaffTier1Reduction;
            }

            if (castReduction < 0.0)
            {
                castReduction = 0.0;
            }

            const double totalCastReductionCap = CastFormulas.Tier1Cap;
            if (castReduction > totalCastReductionCap)
            {
                castReduction = totalCastReductionCap;
            }

            double capacity = WeightFormulas.CarryCapacityWeight(classDef.BaseCarryCapacity, build.Str);
            // The slot count measures capacity in units of config.PotionWeightUnits, the same
            // weight the loadout helpers pass for SP potions.
            int maxPotions = WeightFormulas.MaxPotionCount(classDef.BaseCarryCapacity, build.Str, config.PotionWeightUnits);
            return new Readout(
                archetype.MaxHp,
                archetype.MaxSp,
                intervalSeconds,
                castReduction,
                capacity,
                maxPotions,
                PotionFormulas.ComputeHpHeal(config.PotionHpBaseHeal, build.Vit),
                PotionFormulas.ComputeSpRestore(config.PotionSpBaseRestore, build.IntStat));
        }

        public static double LoadoutWeight(SimulationConfig config, int hpPotions, int spPotions)
        {
            // Negative counts weigh as zero here. LoadoutFits passes negative counts through, and
            // Fits rejects them.
            return WeightFormulas.LoadoutWeight(System.Math.Max(0, hpPotions), System.Math.Max(0, spPotions), config.PotionHpWeightUnits, config.PotionWeightUnits);
        }

        public static bool LoadoutFits(SimulationConfig config, int maxPotions, int hpPotions, int spPotions)
        {
            return WeightFormulas.Fits(maxPotions, hpPotions, spPotions, config.PotionHpWeightUnits, config.PotionWeightUnits);
        }
    }
}
