/*
 * Describes one skill as design data: targeting, range, cast and delay timings, costs, damage
 * ratios, area, and many effect-specific numbers. The constructor fills the core values and a long
 * list of optional ones, each defaulting to zero, null, false or a fixed choice. Every other
 * public field keeps its type default until it is assigned afterwards, for example by an object
 * initializer. Readonly fields can only come from the constructor, while plain fields may be
 * retuned later. Computed members turn millisecond values into 50 ms tick counts and pick a range
 * per held item, and SkillVariantDefinition carries values that share names with fields of the
 * skill.
 */
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.DesignData
{
    public sealed class SkillDefinition
    {
        public readonly string Id;
        public readonly SkillTargetingType TargetingType;
        /// <summary>
        /// EffectiveRangeCells falls back to this when the held item has no entry in
        /// RangeCellsByHeldItem.
        /// </summary>
        public int RangeCells;
        public readonly IReadOnlyDictionary<string, int> RangeCellsByHeldItem;
        /// <summary>
        /// BaseCastTimeMs, SkillDelayMs, CooldownMs and SpCost are mutable, whereas MinCastTimeMs
        /// and AfterCastWalkDelayMs next to them are readonly and fixed once constructed.
        /// </summary>
        public double BaseCastTimeMs;
        public readonly double MinCastTimeMs;
        public double SkillDelayMs;
        public double CooldownMs;
        public readonly double AfterCastWalkDelayMs;
        public int SpCost;
        public readonly int HitCount;
        public readonly double MatkRatioPercentPerHit;
        public readonly int FootprintRadiusCells;
        public double DurationMs;
        public readonly double TickIntervalMs;
        public readonly int KnockbackDistanceCells;
        public int HitsRequiredToFreeze;
        public double FreezeDurationBaseMs;
        public readonly string ActionType;
        /// <summary>
        /// Null unless a variants map is passed to the constructor.
        /// </summary>
        public readonly IReadOnlyDictionary<string, SkillVariantDefinition> Variants;
        public readonly EventVisibility GroundEffectVisibility;
        public readonly string Kind;
        public readonly GroundEffectShape AreaShape;
        public readonly string Element;
        /// <summary>
        /// Holds an array copy of the list given to the constructor, or null when none is given. As
        /// a plain field, it can also be replaced later.
        /// </summary>
        public double[] EscalatingChanceLadderPercent;
        public double EscalatingChanceDecayGapSeconds;
        public readonly bool IgnoresCastTimeReduction;
        public int MeteorCount;
        public int HitsPerMeteor;
        public int MeteorSplashRadiusCells;
        public double MeteorShadowLeadMs;
        public double StunDurationBaseMs;
        public int SlowMovePercent;
        public int SlowCastTimePercent;
        public int SlowAttackIntervalPercent;
        public readonly bool BlocksMeleePhysicalAttacksOnItsCell;
        public int BlockedHitsLimit;
        public int BlocksRangedPhysicalAttacksFromCells;
        public double RevealDurationMs;
        public readonly bool CreatesNullGroundArea;
        public double RootDurationMs;
        public double PetrifyingDurationBaseMs;
        public double StoneDurationBaseMs;
        public int SpeedBuffMovePercent;
        public int SpeedBuffAttackIntervalReductionPercent;
        /// <summary>
        /// None of the fields from here to the end of the class is a constructor parameter. Each
        /// starts at null, zero or false and only gets a value through later assignment.
        /// </summary>
        public string FollowUpSkillId;
        public string StageOfSkillId;
        public int SeedLifeMs;
        public int SeedArmMs;
        public IReadOnlyList<Cell> SeedOffsets;
        public int CrossingMaxChebyshev;
        /// <summary>
        /// Compile-time constants, the same for every SkillDefinition, unlike the instance fields
        /// around them.
        /// </summary>
        public const int CinderMaxRayCells = 9;
        public const int CinderMaxRays = 3;
        public int StrikeDelayTicks;
        public int RatioOneRayPct;
        public int RatioMultiRayPct;
        public int EruptDelayMs;
        public int DeepRatioPct;
        public int ShallowRatioPct;
        public int SlowMoveMs;
        public int FrozenBaseRatioPct;
        public int FreshnessRatioPct;
        public int FreeRatioPct;

        /// <summary>
        /// A skill counts as a toggle exactly when ToggleStatusId is non-null. An empty string
        /// still counts, so clearing the toggle needs null.
        /// </summary>
        public bool IsToggle => ToggleStatusId != null;

        public IReadOnlyList<string> AllowedHeldItemIds;
        public bool IsSong;
        public int SongLingerMs;
        public int SongCastTimeReductionPercent;
        public int SongSkillDelayReductionPercent;
        public int SongSpDrainSp;
        public int SongSpDrainEveryMs;
        public bool SongAffectsEnemies;
        public string ToggleStatusId;
        public int MaxLinks;
        public int BlockChancePercent;
        public int BlockMaxAttackerDistanceCells;
        public int ReflectPercent;
        public int ReflectMaxAttackerDistanceCells;
        public int RangedPhysicalReductionPercent;
        public int RangedMinAttackerDistanceCells;
        public int SelfMoveSlowPercent;
        public SkillTargetRule TargetRule;
        public double HealBasePercentOfMaxHp;
        public double HealPercentPerIntAboveOne;
        public IReadOnlyList<string> CuresStatusIds;
        public int StatBonusStr;
        public int StatBonusInt;
        public int StatBonusDex;
        public int AtkBonusFlat;
        public int MatkBonusFlat;
        public double ShieldCapacityPercentOfMaxHp;
        public int ShieldHits;
        public double MarkDamageMultiplier;
        public double AtkRatioPercentPerHit;
        public int PushCells;
        public double CollisionAtkRatioPercent;
        public bool DamageInterruptImmune;
        public bool UsableWhileHardCc;
        public double BerserkHpMultiplier;
        public double BerserkAtkMultiplier;
        public int BerserkDrainIntervalMs;
        public int ProvokedAtkPercent;
        public int ProvokedDamageTakenPercent;
        public int SpiritsGained;
        public int SpiritsFillTo;
        public bool IsPositionSkill;
        public bool SpiritFreeWhileAwakened;
        public string LocksSkillId;
        public int LocksSkillMs;
        public bool RequiresAwakened;
        public bool StrictFizzle;
        public double SpDamageCoefficient;
        public double StrDamagePerPointPercent;
        public int SpRegenLockMs;
        public int SpiritCost;
        public int MaxSpirits;
        public int IronWillMaxHits;
        public double BerserkDrainPercentOfMaxHp;
        public int BerserkEndHp;
        public int BerserkRegenBlockMs;
        public bool BerserkMitigationOff;

        /// <summary>
        /// Stored directly in ticks, like StrikeDelayTicks, unlike the tick counts below that are
        /// derived from milliseconds.
        /// </summary>
        public int ImpactDelayTicks;
        /// <summary>
        /// Rounds SeedArmMs up to whole 50 ms ticks: 120 ms gives (120 + 49) / 50 = 3 ticks, 100 ms
        /// gives exactly 2, and 0 gives 0. The 50 ms tick is fixed here and does not follow
        /// SimulationConfig.TickRateHz.
        /// </summary>
        public int SeedArmTicks => (SeedArmMs + 49) / 50;
        /// <summary>
        /// Converts the rounded tick count back to seconds, so 120 ms reports 0.15 s rather than
        /// 0.12 s.
        /// </summary>
        public double SeedArmSeconds => SeedArmTicks * 0.05;
        /// <summary>
        /// Uses the same upward rounding for EruptDelayMs: 101 ms gives 150 / 50 = 3 ticks.
        /// </summary>
        public int EruptDelayTicks => (EruptDelayMs + 49) / 50;

        /// <summary>
        /// Only the first eleven parameters are required. Optional ones keep the defaults shown,
        /// with actionType "casting", visibility Everyone and a Square area as the only non-empty
        /// defaults. Parameter order differs from field order, so named arguments are the reliable
        /// way to set optional values.
        /// </summary>
        public SkillDefinition(
            string id,
            SkillTargetingType targetingType,
            int rangeCells,
            double baseCastTimeMs,
            double minCastTimeMs,
            double skillDelayMs,
            double cooldownMs,
            double afterCastWalkDelayMs,
            int spCost,
            int hitCount,
            double matkRatioPercentPerHit,
            int footprintRadiusCells = 0,
            double durationMs = 0,
            double tickIntervalMs = 0,
            int knockbackDistanceCells = 0,
            int hitsRequiredToFreeze = 0,
            double freezeDurationBaseMs = 0,
            string actionType = "casting",
            IReadOnlyDictionary<string, SkillVariantDefinition> variants = null,
            EventVisibility groundEffectVisibility = EventVisibility.Everyone,
            string kind = null,
            GroundEffectShape areaShape = GroundEffectShape.Square,
            string element = null,
            IReadOnlyList<double> escalatingChanceLadderPercent = null,
            double escalatingChanceDecayGapSeconds = 0,
            bool ignoresCastTimeReduction = false,
            int meteorCount = 0,
            int hitsPerMeteor = 0,
            int meteorSplashRadiusCells = 0,
            double meteorShadowLeadMs = 0,
            double stunDurationBaseMs = 0,
            int slowMovePercent = 0,
            int slowCastTimePercent = 0,
            int slowAttackIntervalPercent = 0,
            bool blocksMeleePhysicalAttacksOnItsCell = false,
            int blockedHitsLimit = 0,
            double revealDurationMs = 0,
            IReadOnlyDictionary<string, int> rangeCellsByHeldItem = null,
            bool createsNullGroundArea = false,
            double rootDurationMs = 0,
            double petrifyingDurationBaseMs = 0,
            double stoneDurationBaseMs = 0,
            int speedBuffMovePercent = 0,
            int speedBuffAttackIntervalReductionPercent = 0,
            int blocksRangedPhysicalAttacksFromCells = 0)
        {
            // Assignment order inside the constructor has no effect, because each line sets a
            // separate field from its own parameter.
            BlocksRangedPhysicalAttacksFromCells = blocksRangedPhysicalAttacksFromCells;
            Id = id;
            TargetingType = targetingType;
            RangeCells = rangeCells;
            RangeCellsByHeldItem = rangeCellsByHeldItem;
            BaseCastTimeMs = baseCastTimeMs;
            MinCastTimeMs = minCastTimeMs;
            SkillDelayMs = skillDelayMs;
            CooldownMs = cooldownMs;
            AfterCastWalkDelayMs = afterCastWalkDelayMs;
            SpCost = spCost;
            HitCount = hitCount;
            MatkRatioPercentPerHit = matkRatioPercentPerHit;
            FootprintRadiusCells = footprintRadiusCells;
            DurationMs = durationMs;
            TickIntervalMs = tickIntervalMs;
            KnockbackDistanceCells = knockbackDistanceCells;
            HitsRequiredToFreeze = hitsRequiredToFreeze;
            FreezeDurationBaseMs = freezeDurationBaseMs;
            ActionType = actionType;
            Variants = variants;
            GroundEffectVisibility = groundEffectVisibility;
            Kind = kind;
            AreaShape = areaShape;
            Element = element;
            // ToArray takes a snapshot, so changing the caller's list afterwards leaves the skill
            // untouched. A null list stays null through the null-conditional call.
            EscalatingChanceLadderPercent = escalatingChanceLadderPercent?.ToArray();
            EscalatingChanceDecayGapSeconds = escalatingChanceDecayGapSeconds;
            IgnoresCastTimeReduction = ignoresCastTimeReduction;
            MeteorCount = meteorCount;
            HitsPerMeteor = hitsPerMeteor;
            MeteorSplashRadiusCells = meteorSplashRadiusCells;
            MeteorShadowLeadMs = meteorShadowLeadMs;
            StunDurationBaseMs = stunDurationBaseMs;
            SlowMovePercent = slowMovePercent;
            SlowCastTimePercent = slowCastTimePercent;
            SlowAttackIntervalPercent = slowAttackIntervalPercent;
            BlocksMeleePhysicalAttacksOnItsCell = blocksMeleePhysicalAttacksOnItsCell;
            BlockedHitsLimit = blockedHitsLimit;
            RevealDurationMs = revealDurationMs;
            CreatesNullGroundArea = createsNullGroundArea;
            RootDurationMs = rootDurationMs;
            PetrifyingDurationBaseMs = petrifyingDurationBaseMs;
            StoneDurationBaseMs = stoneDurationBaseMs;
            SpeedBuffMovePercent = speedBuffMovePercent;
            SpeedBuffAttackIntervalReductionPercent = speedBuffAttackIntervalReductionPercent;
        }

        /// <summary>
        /// Uses the per-item range only when the item id and the map are both non-null and the map
        /// contains that id. With RangeCells 9 and a map giving 12 for one item, that item yields
        /// 12, while any other item or a null id yields 9.
        /// </summary>
        public int EffectiveRangeCells(string heldItemId) =>
            heldItemId != null && RangeCellsByHeldItem != null
                && RangeCellsByHeldItem.TryGetValue(heldItemId, out int overridden)
                    ? overridden
                    : RangeCells;
    }

    /// <summary>
    /// Holds four tunable values plus a fixed Id; the field names match fields of SkillDefinition.
    /// The constructor requires all five values, checks none of them, and everything except Id can
    /// be changed after construction.
    /// </summary>
    public sealed class SkillVariantDefinition
    {
        public readonly string Id;
        public int FootprintRadiusCells;
        public int HitsRequiredToFreeze;
        public double MatkRatioPercentPerHit;
        public double CastTimeMultiplier;

        public SkillVariantDefinition(
            string id,
            int footprintRadiusCells,
            int hitsRequiredToFreeze,
            double matkRatioPercentPerHit,
            double castTimeMultiplier)
        {
            Id = id;
            FootprintRadiusCells = footprintRadiusCells;
            HitsRequiredToFreeze = hitsRequiredToFreeze;
            MatkRatioPercentPerHit = matkRatioPercentPerHit;
            CastTimeMultiplier = castTimeMultiplier;
        }
    }
}
