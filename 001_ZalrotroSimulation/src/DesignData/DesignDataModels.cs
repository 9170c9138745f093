/*
 * Enumerations shared by design data and tuning commands. SkillTargetingType and SkillTargetRule
 * describe what a skill may aim at, and StatusPolarity sorts statuses into buff, debuff or
 * neither. A grid cell is described by four separate enums: CellKind, Surface, WallProp and
 * CellVisual. The second namespace declares TuningParameter, the keys for adjustable numbers. None
 * of these enums sets explicit values, so each member's number is its position counted from zero.
 */
using System;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.DesignData
{
    public enum SkillTargetingType
    {
        Unit,
        Ground,
        Self,
    }

    public enum SkillTargetRule
    {
        AnyNotSelf,
        Enemy,
        AllyOrSelf,
        AllyNotSelf,
        AnyUnit,
    }

    public enum StatusPolarity
    {
        Buff,
        Debuff,
        Neither,
    }

    /// <summary>
    /// CellKind has no None member, so a default or uninitialized CellKind reads as Floor, while
    /// Surface, WallProp and CellVisual each start with None.
    /// </summary>
    public enum CellKind
    {
        Floor,
        Wall,
        Ledge,
    }

    public enum Surface
    {
        None,
        Ground,
        Plaza,
        Ramp,
    }

    public enum WallProp
    {
        None,
        Wall,
        Pillar,
    }

    /// <summary>
    /// Pillar here is member 24 and is a different value from WallProp.Pillar, which is 2; the
    /// shared name does not make the two enums comparable.
    /// </summary>
    public enum CellVisual
    {
        None,
        Void,
        Bridge,
        Grass,
        Stone,
        Crystal,
        Ruin,
        Path,
        Paving,
        Road,
        Dirt,
        Tile,
        House,
        Chapel,
        TownWall,
        SlateWall,
        Stall,
        Fountain,
        Well,
        Cart,
        Tree,
        Rubble,
        Fence,
        Crate,
        Pillar,
    }
}
namespace Zalrotro.Simulation.Commands
{
    /// <summary>
    /// The 56 keys are numbered 0 to 55, so new keys belong at the end to keep earlier numbers
    /// stable. Each key's unit appears only in its name suffix (Ms, Seconds, Percent or Pct, Cells,
    /// Ticks), so CinderStrikeDelayTicks counts ticks while SkillDelayMs counts milliseconds.
    /// </summary>
    public enum TuningParameter
    {
        MoveSpeedCellsPerSecond,
        PlayerAttackIntervalMs,
        SkillBaseCastTimeMs,
        SkillDelayMs,
        SkillHitsRequiredToFreeze,
        SkillFreezeDurationBaseMs,
        SkillVariantFootprintRadiusCells,
        SkillVariantHitsRequiredToFreeze,
        SkillVariantMatkRatioPercentPerHit,
        SkillVariantCastTimeMultiplier,
        FlinchDurationMs,
        SkillDurationMs,
        OverchargeMatkBonusPercent,
        SkillMeteorCount,
        SkillHitsPerMeteor,
        SkillMeteorShadowLeadMs,
        SkillStunDurationBaseMs,
        SkillSlowMovePercent,
        SkillSlowCastTimePercent,
        SkillSlowAttackIntervalPercent,
        SkillBlockedHitsLimit,
        SkillEscalatingChanceLadderStep,
        SkillEscalatingChanceDecayGapSeconds,
        SkillMeteorSplashRadiusCells,
        SkillRevealDurationMs,
        WalkingCastMoveSpeedPenaltyPercent,
        SkillRootDurationMs,
        SkillSpeedBuffMovePercent,
        SkillSpeedBuffAttackIntervalReductionPercent,
        SkillBlocksRangedPhysicalAttacksFromCells,
        SkillStatBonusStr,
        SkillStatBonusInt,
        SkillStatBonusDex,
        SkillAtkBonusFlat,
        SkillMatkBonusFlat,
        SkillShieldCapacityPercentOfMaxHp,
        SkillShieldHits,
        SkillSpDamageCoefficient,
        SkillSpRegenLockMs,
        SkillCooldownMs,
        SkillSpCost,
        SkillRangeCells,
        CinderSeedLifeMs,
        CinderStrikeDelayTicks,
        CinderRatioOneRayPct,
        CinderRatioMultiRayPct,
        CinderCrossingMaxChebyshev,
        CinderSeedArmMs,
        StillwaterEruptDelayMs,
        StillwaterDeepRatioPct,
        StillwaterShallowRatioPct,
        StillwaterSlowMs,
        SteamVentFrozenBasePct,
        SteamVentFreshnessPct,
        SteamVentFreeRatioPct,
        SteamVentImpactDelayTicks,
    }
}
