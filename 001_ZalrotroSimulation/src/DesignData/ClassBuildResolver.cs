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
        /// Each call builds a fresh stats object. Level, load level and attack tempo start at 1,
        /// and current HP and SP at 0.
        /// </summary>
        public static ArchetypeStats Resolve(ClassDefinition classDef, PlayerBuild build)
        {
            // Load.Max is intentionally 0 in this arm (carry capacity is read from
            // ClassDefinition.BaseCarryCapacity by the server host). MaxHp/MaxSp are
            // derived from the base + per-point stat so the combat values come from this
            // resolver rather than being patched after construction.
            double hpPer = 0.04;
            double spPer = 0.04;
            int maxHp = Zalrotro.Simulation.Combat.StatFormulas.ApplyPerPoint(classDef.BaseHp, build.Vit, hpPer);
            int maxSp = Zalrotro.Simulation.Combat.StatFormulas.ApplyPerPoint(classDef.BaseSp, build.IntStat, spPer);
            return new ArchetypeStats(
                level: 1,
                str: build.Str,
                agi: build.Agi,
                vit: build.Vit,
                intStat: build.IntStat,
                dex: build.Dex,
                loadLevel: 1,
                loadCurrent: 0,
                loadMax: 0,
                maxHp: maxHp,
                maxSp: maxSp,
                hp: 0,
                sp: 0,
                attackTempoStage: 1,
                heldItems: classDef.HeldItems,
                defaultHeldItemId: classDef.DefaultHeldItemId,
                baseHp: classDef.BaseHp,
                baseSp: classDef.BaseSp,
                skillIds: classDef.SkillIds,
                baseCarryCapacity: classDef.BaseCarryCapacity,
                walkingCast: classDef.WalkingCast,
                moveSpeedPercent: classDef.MountMoveSpeedPercent);
        }
    }
}
