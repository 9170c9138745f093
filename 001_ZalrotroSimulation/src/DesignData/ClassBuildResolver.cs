using Zalrotro.Simulation.Combat;

namespace Zalrotro.Simulation.DesignData
{
    /// <summary>
    /// Turns a <see cref="ClassDefinition"/> plus a <see cref="PlayerBuild"/> into an
    /// <see cref="ArchetypeStats"/> for server combat. The client mirrors the same formulas
    /// from the <c>STAT_CHANGED</c> snapshot — <see cref="StatFormulas"/> is the shared source.
    /// </summary>
    public static class ClassBuildResolver
    {
        /// <summary>
        /// Each call builds a fresh stats object. Level and LUK start at 1, and weapon ATK/MATK,
        /// DEF and MDEF at 0.
        /// </summary>
        public static ArchetypeStats Resolve(ClassDefinition classDef, PlayerBuild build)
        {
            // Carry capacity is ClassDefinition.BaseCarryCapacity. MaxHp/MaxSp are
            // derived from the base + per-point stat so the combat values come from this
            // resolver rather than being patched after construction.
            double hpPer = Zalrotro.Simulation.Combat.StatFormulas.VitMaxHpRatePerPoint;
            double spPer = Zalrotro.Simulation.Combat.StatFormulas.IntMaxSpRatePerPoint;
            int maxHp = Zalrotro.Simulation.Combat.StatFormulas.ApplyPerPoint(classDef.BaseHp, build.Vit, hpPer);
            int maxSp = Zalrotro.Simulation.Combat.StatFormulas.ApplyPerPoint(classDef.BaseSp, build.IntStat, spPer);
            return new ArchetypeStats(
                baseLevel: 1,
                str: build.Str,
                agi: build.Agi,
                vit: build.Vit,
                intStat: build.IntStat,
                dex: build.Dex,
                luk: 1,
                weaponAtk: 0,
                weaponMatk: 0,
                maxHp: maxHp,
                maxSp: maxSp,
                def: 0,
                mdef: 0,
                attackRangeCells: 1,
                heldItems: classDef.HeldItems,
                defaultHeldItemId: classDef.DefaultHeldItemId,
                classBaseHp: classDef.BaseHp,
                classBaseSp: classDef.BaseSp,
                skillIds: classDef.SkillIds,
                classBaseCarryCapacityWeight: classDef.BaseCarryCapacity,
                walkingCast: classDef.WalkingCast,
                mountMoveSpeedPercent: classDef.MountMoveSpeedPercent);
        }
    }
}
