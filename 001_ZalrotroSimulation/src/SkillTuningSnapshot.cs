/*
 * Holds one skill's base tuning numbers as a readonly struct. The constructor sets every field
 * once, and none can change afterwards. Only the first four values are required. Every later value
 * is optional and defaults to 0, and the ladder list defaults to null, so a caller passes just the
 * numbers a given skill uses and the rest read as 0. Counts such as hits, meteors and shield hits
 * are stored as double like the timings, so a reader that needs whole numbers must convert them
 * itself.
 */
using System.Collections.Generic;

namespace Zalrotro.Simulation;

/// <summary>
/// Inert, readable snapshot of a registry skill's base tuning numerics.
/// </summary>
public readonly struct SkillTuningSnapshot
{
    /// <summary>
    /// These four are the only values the constructor has no default for, so every snapshot carries
    /// them explicitly.
    /// </summary>
    public readonly double BaseCastTimeMs, SkillDelayMs, HitsRequiredToFreeze, FreezeDurationBaseMs;

    /// <summary>
    /// WindPrison window duration (ms) — <c>0</c> for non-windprison skills.
    /// </summary>
    public readonly double DurationMs;

    /// <summary>
    /// These counts are kept as doubles, and a skill that never passes them reads 0 for all three.
    /// </summary>
    public readonly double MeteorCount, HitsPerMeteor, MeteorShadowLeadMs;
    public readonly double StunDurationBaseMs;
    public readonly double SlowMovePercent, SlowCastTimePercent, SlowAttackIntervalPercent;
    public readonly double BlockedHitsLimit;
    /// <summary>
    /// This is the only reference-typed field. It is null unless the caller passes a list, and a
    /// default(SkillTuningSnapshot) leaves it null too, so readers must check it before indexing.
    /// </summary>
    public readonly IReadOnlyList<double> EscalatingChanceLadderPercent;
    public readonly double EscalatingChanceDecayGapSeconds;
    public readonly double MeteorSplashRadiusCells;
    public readonly double RevealDurationMs;
    public readonly double RootDurationMs;
    public readonly double SpeedBuffMovePercent, SpeedBuffAttackIntervalReductionPercent;
    public readonly double BlocksRangedPhysicalAttacksFromCells;
    public readonly double StatBonusStr, StatBonusInt, StatBonusDex;
    public readonly double AtkBonusFlat, MatkBonusFlat;
    public readonly double ShieldCapacityPercentOfMaxHp, ShieldHits;
    /// <summary>
    /// Like every optional field, these read 0 when a skill leaves them out, so a 0 here can mean
    /// either unset or an authored zero.
    /// </summary>
    public readonly double SpDamageCoefficient, SpRegenLockMs, CooldownMs, SpCost, RangeCells;
    public readonly double SeedLifeMs;
    /// <summary>
    /// This one counts in ticks rather than milliseconds, as ImpactDelayTicks does, so it must not
    /// be mixed with the Ms fields without conversion.
    /// </summary>
    public readonly double StrikeDelayTicks;
    public readonly double RatioOneRayPct, RatioMultiRayPct, CrossingMaxChebyshev;
    public readonly double SeedArmMs, EruptDelayMs;
    public readonly double DeepRatioPct, ShallowRatioPct, SlowMoveMs;
    public readonly double FrozenBaseRatioPct, FreshnessRatioPct, FreeRatioPct;
    public readonly double ImpactDelayTicks;

    /// <summary>
    /// The four required values come first and the optional ones follow in field-declaration order.
    /// Callers can therefore name only what they need: new SkillTuningSnapshot(1000, 200, 3, 2000,
    /// cooldownMs: 5000) sets CooldownMs to 5000 and leaves every other optional field at 0.
    /// </summary>
    public SkillTuningSnapshot(
        double baseCastTimeMs, double skillDelayMs,
        double hitsRequiredToFreeze, double freezeDurationBaseMs,
        double durationMs = 0, double meteorCount = 0, double hitsPerMeteor = 0,
        double meteorShadowLeadMs = 0, double stunDurationBaseMs = 0, double slowMovePercent = 0,
        double slowCastTimePercent = 0, double slowAttackIntervalPercent = 0,
        double blockedHitsLimit = 0, IReadOnlyList<double>? escalatingChanceLadderPercent = null,
        double escalatingChanceDecayGapSeconds = 0,
        double meteorSplashRadiusCells = 0, double revealDurationMs = 0, double rootDurationMs = 0,
        double speedBuffMovePercent = 0, double speedBuffAttackIntervalReductionPercent = 0,
        double blocksRangedPhysicalAttacksFromCells = 0,
        double statBonusStr = 0, double statBonusInt = 0, double statBonusDex = 0,
        double atkBonusFlat = 0, double matkBonusFlat = 0,
        double shieldCapacityPercentOfMaxHp = 0, double shieldHits = 0,
        double spDamageCoefficient = 0, double spRegenLockMs = 0, double cooldownMs = 0,
        double spCost = 0, double rangeCells = 0,
        double seedLifeMs = 0,
        double strikeDelayTicks = 0,
        double ratioOneRayPct = 0, double ratioMultiRayPct = 0,
        double crossingMaxChebyshev = 0,
        double seedArmMs = 0, double eruptDelayMs = 0,
        double deepRatioPct = 0, double shallowRatioPct = 0, double slowMoveMs = 0,
        double frozenBaseRatioPct = 0, double freshnessRatioPct = 0, double freeRatioPct = 0,
        double impactDelayTicks = 0)
    {
        // Each parameter goes into its same-named field one to one, with no scaling, clamping or
        // checks, so negative or out-of-range values pass straight through to readers.
        BaseCastTimeMs = baseCastTimeMs;
        SkillDelayMs = skillDelayMs;
        HitsRequiredToFreeze = hitsRequiredToFreeze;
        FreezeDurationBaseMs = freezeDurationBaseMs;
        DurationMs = durationMs;
        MeteorCount = meteorCount;
        HitsPerMeteor = hitsPerMeteor;
        MeteorShadowLeadMs = meteorShadowLeadMs;
        StunDurationBaseMs = stunDurationBaseMs;
        SlowMovePercent = slowMovePercent;
        SlowCastTimePercent = slowCastTimePercent;
        SlowAttackIntervalPercent = slowAttackIntervalPercent;
        BlockedHitsLimit = blockedHitsLimit;
        // This stores the caller's list reference itself, so later changes to a mutable list
        // passed here show through this field.
        EscalatingChanceLadderPercent = escalatingChanceLadderPercent;
        EscalatingChanceDecayGapSeconds = escalatingChanceDecayGapSeconds;
        MeteorSplashRadiusCells = meteorSplashRadiusCells;
        RevealDurationMs = revealDurationMs;
        RootDurationMs = rootDurationMs;
        SpeedBuffMovePercent = speedBuffMovePercent;
        SpeedBuffAttackIntervalReductionPercent = speedBuffAttackIntervalReductionPercent;
        BlocksRangedPhysicalAttacksFromCells = blocksRangedPhysicalAttacksFromCells;
        StatBonusStr = statBonusStr;
        StatBonusInt = statBonusInt;
        StatBonusDex = statBonusDex;
        AtkBonusFlat = atkBonusFlat;
        MatkBonusFlat = matkBonusFlat;
        ShieldCapacityPercentOfMaxHp = shieldCapacityPercentOfMaxHp;
        ShieldHits = shieldHits;
        SpDamageCoefficient = spDamageCoefficient;
        SpRegenLockMs = spRegenLockMs;
        CooldownMs = cooldownMs;
        SpCost = spCost;
        RangeCells = rangeCells;
        SeedLifeMs = seedLifeMs;
        StrikeDelayTicks = strikeDelayTicks;
        RatioOneRayPct = ratioOneRayPct;
        RatioMultiRayPct = ratioMultiRayPct;
        CrossingMaxChebyshev = crossingMaxChebyshev;
        SeedArmMs = seedArmMs;
        EruptDelayMs = eruptDelayMs;
        DeepRatioPct = deepRatioPct;
        ShallowRatioPct = shallowRatioPct;
        SlowMoveMs = slowMoveMs;
        FrozenBaseRatioPct = frozenBaseRatioPct;
        FreshnessRatioPct = freshnessRatioPct;
        FreeRatioPct = freeRatioPct;
        // A new field needs both a matching parameter and an assignment here, or callers have no
        // way to set it.
        ImpactDelayTicks = impactDelayTicks;
    }
}
