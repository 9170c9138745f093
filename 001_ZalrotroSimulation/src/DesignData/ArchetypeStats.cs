using System;
using System.Collections.Generic;

namespace Zalrotro.Simulation.DesignData
{
    /// <summary>Class-base stat block.</summary>
    public sealed class ArchetypeStats
    {
        public readonly int BaseLevel;
        public readonly int Str;
        public readonly int Agi;
        public readonly int Vit;
        public readonly int IntStat;
        public readonly int Dex;
        public readonly int Luk;
        public readonly int WeaponAtk;
        public readonly int WeaponMatk;
        public readonly int MaxHp;
        public readonly int MaxSp;
        public readonly int Def;
        public readonly int Mdef;
        public readonly int AttackRangeCells;
        /// <summary>
        /// Full selectable held-item catalog. Empty when none is given.
        /// </summary>
        public readonly IReadOnlyList<HeldItemDefinition> HeldItems;
        /// <summary>
        /// Initial held item id; may be null.
        /// </summary>
        public readonly string DefaultHeldItemId;
        /// <summary>Class base max HP; defaults to the max HP.</summary>
        public readonly int ClassBaseHp;
        /// <summary>Class base max SP; defaults to the max SP.</summary>
        public readonly int ClassBaseSp;
        /// <summary>
        /// Class max load; 0 by default.
        /// </summary>
        public readonly int ClassBaseCarryCapacityWeight;
        /// <summary>
        /// Skill ids this class may cast; null by default.
        /// </summary>
        public readonly IReadOnlyCollection<string> SkillIds;
        /// <summary>
        /// Walking Cast flag; false by default.
        /// </summary>
        public readonly bool WalkingCast;
        /// <summary>
        /// Mount move speed percent; 0 by default.
        /// </summary>
        public readonly double MountMoveSpeedPercent;

        /// <summary>
        /// Only the optional parameters have defaults; all the core stats must be passed
        /// explicitly.
        /// </summary>
        public ArchetypeStats(int baseLevel, int str, int agi, int vit, int intStat, int dex, int luk, int weaponAtk, int weaponMatk, int maxHp, int maxSp, int def, int mdef, int attackRangeCells, IReadOnlyList<HeldItemDefinition> heldItems = null, string defaultHeldItemId = null, int? classBaseHp = null, int? classBaseSp = null, IReadOnlyCollection<string> skillIds = null, int classBaseCarryCapacityWeight = 0, bool walkingCast = false, double mountMoveSpeedPercent = 0d)
        {
            BaseLevel = baseLevel;
            Str = str;
            Agi = agi;
            Vit = vit;
            IntStat = intStat;
            Dex = dex;
            Luk = luk;
            WeaponAtk = weaponAtk;
            WeaponMatk = weaponMatk;
            MaxHp = maxHp;
            MaxSp = maxSp;
            Def = def;
            Mdef = mdef;
            AttackRangeCells = attackRangeCells;
            // A null catalog becomes an empty list, so HeldItems is never null.
            HeldItems = heldItems ?? Array.Empty<HeldItemDefinition>();
            DefaultHeldItemId = defaultHeldItemId;
            // Unless given, ClassBaseHp and ClassBaseSp equal the max values; for example, maxHp
            // 500 with no classBaseHp gives ClassBaseHp 500.
            ClassBaseHp = classBaseHp ?? maxHp;
            ClassBaseSp = classBaseSp ?? maxSp;
            // SkillIds is kept as given and may be null, so readers must check for null before
            // using it.
            SkillIds = skillIds;
            ClassBaseCarryCapacityWeight = classBaseCarryCapacityWeight;
            WalkingCast = walkingCast;
            MountMoveSpeedPercent = mountMoveSpeedPercent;
        }

        /// <summary>Stats for entities with no design-data archetype.</summary>
        public static readonly ArchetypeStats Fallback = new ArchetypeStats(
            baseLevel: 1, str: 1, agi: 1, vit: 1, intStat: 1, dex: 1, luk: 1,
            weaponAtk: 0, weaponMatk: 0, maxHp: 1, maxSp: 0, def: 0, mdef: 0,
            attackRangeCells: 1);
    }
}
