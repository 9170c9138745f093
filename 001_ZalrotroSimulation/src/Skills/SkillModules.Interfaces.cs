/*
 * Declares the boundary between per-skill behaviour and the simulation world. A module names
 * itself with Kind, reports through Supports which targeting types it handles, and can refuse a
 * cast in ValidateTargeting. It then reacts through hooks for cast start, for cast completion on a
 * unit, on itself or on a cell, and for the lifecycle of ground effects and meteors. Every hook
 * except Kind and Supports receives an ISkillWorldServices, which bundles the damage, status,
 * crowd-control, spirit, movement, grid and random-number operations a module can call.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Skills
{
    internal interface ISkillModule
    {
        string Kind { get; }
        /// <summary>
        /// The three completion hooks match the SkillTargetingType cases by signature:
        /// OnCastCompleted takes a target entity, OnPositionCastCompleted takes a cell, and
        /// OnSelfCastCompleted takes neither.
        /// </summary>
        bool Supports(SkillTargetingType targetingType);
        /// <summary>
        /// Receives a non-nullable target entity and a nullable target cell together; a non-null
        /// result names the SkillRejectReason that refuses the cast.
        /// </summary>
        Events.SkillRejectReason? ValidateTargeting(Entity caster, SkillDefinition skill, Entity target, Cell? targetCell, double elapsedSeconds, ISkillWorldServices services);
        void OnCastCompleted(Entity caster, SkillDefinition skill, Entity target, double elapsedSeconds, ISkillWorldServices services);
        void OnSelfCastCompleted(Entity caster, SkillDefinition skill, double elapsedSeconds, ISkillWorldServices services);
        bool CanGroundEffectTarget(GroundEffect effect, SkillDefinition skill, Entity target, double elapsedSeconds, ISkillWorldServices services);
        void OnGroundEffectHit(GroundEffect effect, SkillDefinition skill, Entity owner, Entity target, double elapsedSeconds, ISkillWorldServices services);
        void OnGroundEffectSpawned(GroundEffect effect, SkillDefinition skill, Entity caster, double elapsedSeconds, ISkillWorldServices services);
        void OnMeteorImpact(PendingMeteor meteor, SkillDefinition skill, Entity owner, double elapsedSeconds, ISkillWorldServices services);
        /// <summary>
        /// The isInside flag lets one hook handle a target both inside and outside the effect.
        /// SetAreaSlowSource and ClearAreaSlowSource take matching kind, skill id and effect id
        /// keys, which suits that on and off pairing.
        /// </summary>
        void OnGroundEffectPresenceTick(GroundEffect effect, SkillDefinition skill, Entity target, bool isInside, double elapsedSeconds, ISkillWorldServices services);
        void OnGroundEffectCellErased(GroundEffect effect, SkillDefinition skill, Cell cell, double elapsedSeconds, ISkillWorldServices services);
        void OnGroundEffectErupt(GroundEffect effect, SkillDefinition skill, Entity owner, double elapsedSeconds, ISkillWorldServices services);
        void OnUnitCastStarted(Entity caster, SkillDefinition skill, Entity target, double elapsedSeconds, ISkillWorldServices services);
        void OnPositionCastCompleted(Entity caster, SkillDefinition skill, Cell targetCell, double elapsedSeconds, ISkillWorldServices services);
    }

    internal interface ISkillWorldServices
    {
        /// <summary>
        /// The ratio is a per-hit percent given as a double. attackElement, isOvercharged and
        /// defendingElementOverride default to null, false and null, so callers can omit them.
        /// </summary>
        Combat.DamageOutcome ApplyMagicDamage(Entity caster, Entity target, double matkRatioPercentPerHit, Events.DamageSource source, double elapsedSeconds, string? attackElement = null, bool isOvercharged = false, string? defendingElementOverride = null);
        /// <summary>
        /// Begin and End take no arguments and return nothing, so nothing in the signatures links
        /// the two calls; the caller has to match each Begin with its own End.
        /// </summary>
        void BeginDamageBundle();
        void EndDamageBundle();
        bool IsFrozen(Entity entity, double elapsedSeconds);
        /// <summary>
        /// Duration units follow the parameter names. ApplyFreeze, ApplyStun and ApplyPetrifying
        /// take base milliseconds. ApplyStatus, ApplySpeedBuff, ApplyTimedSlow, AddSpirits and
        /// ApplyCoverLink take seconds. Every elapsedSeconds is a time in seconds.
        /// </summary>
        void ApplyFreeze(Entity target, double freezeDurationBaseMs, double elapsedSeconds, EntityId? sourceId = null);
        GroundEffect SpawnGroundEffect(Entity caster, SkillDefinition skill, Cell centerCell, double elapsedSeconds, string? variantId, int? resolvedFootprintRadiusCells);
        /// <summary>
        /// Returns an int tracked per effect and target id; ResetGroundEffectHitCount takes the
        /// same pair to start that target's count over.
        /// </summary>
        int RegisterGroundEffectHit(GroundEffect effect, EntityId targetId);
        void ResetGroundEffectHitCount(GroundEffect effect, EntityId targetId);
        void ApplyGroundEffectKnockback(Entity entity, GroundEffect effect, double elapsedSeconds);
        void RaiseEvent(Events.ISimEvent evt);
        void ApplyStatus(Entity target, string statusId, double durationSeconds, EntityId? sourceId, double elapsedSeconds, int data = 0);
        void RemoveStatus(Entity target, string statusId, Events.StatusExpireReason reason, double elapsedSeconds);
        IReadOnlyList<Entity> QueryUnitsInArea(Cell center, int radiusCells, GroundEffectShape shape);
        double NextRandomDouble();
        /// <summary>
        /// The parameter names declare a half-open range, so NextRandomInt(0, 3) asks for 0, 1 or
        /// 2.
        /// </summary>
        int NextRandomInt(int minInclusive, int maxExclusive);
        bool EraseGroundEffectCell(GroundEffect effect, Cell cell, double elapsedSeconds);
        Entity? TryGetEntity(EntityId entityId);
        IReadOnlyList<GroundEffect> QueryAllActiveGroundEffects(GroundEffect? exclude);
        /// <summary>
        /// State is keyed by skill id plus caster and target ids. The ladder arrives as a list of
        /// percents and the decay gap in seconds, mirroring the SkillEscalatingChanceLadderStep and
        /// SkillEscalatingChanceDecayGapSeconds tuning keys; resistanceStat and maxStat default to
        /// null.
        /// </summary>
        bool RollEscalatingChance(string skillId, EntityId casterId, EntityId targetId, IReadOnlyList<double> ladderPercent, double decayGapSeconds, double elapsedSeconds, int? resistanceStat = null, int? maxStat = null);
        bool WouldHardCcBlock(Entity target, string statusId, double elapsedSeconds);
        bool TryDispel(Entity target, string statusId, double elapsedSeconds);
        int TryDispelAll(Entity target, double elapsedSeconds);
        /// <summary>
        /// Both times are absolute seconds, not delays, so a lead held in milliseconds such as
        /// SkillMeteorShadowLeadMs must be divided by 1000 first. For example, a 500 ms lead before
        /// an impact at 12.0 s puts the shadow at 11.5 s.
        /// </summary>
        void ScheduleMeteor(GroundEffect effect, Cell cell, int splashRadiusCells, double shadowAtSeconds, double impactAtSeconds);
        void ApplyStun(Entity target, double stunDurationBaseMs, double elapsedSeconds, EntityId? sourceId = null);
        void SetAreaSlowSource(Entity target, string kind, string sourceSkillId, int sourceEffectId, int percent, double elapsedSeconds, EntityId? sourceId = null);
        void ClearAreaSlowSource(Entity target, string kind, string sourceSkillId, int sourceEffectId, double elapsedSeconds);
        void StripSpeedBuffs(Entity target, double elapsedSeconds);
        void StartBerserk(Entity caster, SkillDefinition skill, double elapsedSeconds);
        void ApplySpeedBuff(Entity target, string statusId, double durationSeconds, EntityId? sourceId, int data, double elapsedSeconds, bool cureAttackSlowsOnly = false);
        void ApplyTimedSlow(Entity target, string carrierId, double durationSeconds, EntityId? sourceId, int movePercent, int castPercent, int attackPercent, double elapsedSeconds);
        bool IsInsideNullGround(Cell cell);
        void ExpireGroundEffectNow(GroundEffect effect, double elapsedSeconds);
        Combat.DamageOutcome ApplyPhysicalDamage(Entity attacker, Entity target, int rawDamage, Events.DamageSource source, double elapsedSeconds, int flatBonusAfterMitigation = 0);
        Events.KnockbackResult Knockback(Entity source, Entity target, int cells, double elapsedSeconds);
        bool HasMeleeBlockingGroundEffectAt(Cell cell);
        string ResolveDefendingElement(Entity target, double elapsedSeconds);
        int EffectiveBaseAtk(Entity entity, double elapsedSeconds);
        double BaseAtkRatio(Entity entity, double elapsedSeconds);
        bool InterruptCast(Entity target);
        void ApplyPetrifying(Entity target, double petrifyingDurationBaseMs, int stoneDurationBaseMs, double elapsedSeconds, EntityId? sourceId = null);
        bool IsPetrifying(Entity entity, double elapsedSeconds);
        bool IsStoned(Entity entity, double elapsedSeconds);
        void SwapSp(Entity caster, Entity target, int spCost);
        void BurnSp(Entity caster, Entity target);
        void StartPerformance(Entity caster, SkillDefinition song, double elapsedSeconds);
        int PunchSongAuraHoles(ICollection<Cell> cells);
        void HealHp(Entity caster, Entity target, int amount);
        int CountCoverLinks(Entity templar, double elapsedSeconds);
        bool HasCoverLink(Entity templar, Entity ally, double elapsedSeconds);
        void ApplyCoverLink(Entity templar, Entity ally, double durationSeconds, double elapsedSeconds);
        int GetSpirits(Entity entity);
        /// <summary>
        /// Spirit counts change through four calls with different limits: AddSpirits takes a count
        /// and a cap, FillSpirits takes a target total, and SpendSpirits and ClearSpirits return an
        /// int. Each call takes a SpiritChangeReason.
        /// </summary>
        void AddSpirits(Entity entity, int count, int cap, double durationSeconds, Events.SpiritChangeReason reason, double elapsedSeconds);
        void FillSpirits(Entity entity, int fillTo, double durationSeconds, Events.SpiritChangeReason reason, double elapsedSeconds);
        int SpendSpirits(Entity entity, int count, Events.SpiritChangeReason reason);
        int ClearSpirits(Entity entity, Events.SpiritChangeReason reason);
        bool IsStraightLineWalkable(Cell from, Cell to);
        bool IsWalkableCell(Cell cell);
        bool IsWallCell(Cell cell);
        SkillDefinition? LookupSkill(string skillId);
        /// <summary>
        /// Cinder strike and steam vent delays are given in ticks, unlike the millisecond and
        /// second durations elsewhere, matching CinderStrikeDelayTicks and
        /// SteamVentImpactDelayTicks in TuningParameter.
        /// </summary>
        void LaunchCinderStrike(Entity caster, SkillDefinition ignite, Cell crossing, IReadOnlyList<GroundEffect> seeds, int strikeDelayTicks, bool isOvercharged);
        double FrozenFreshness(Entity entity, double elapsedSeconds);
        void LaunchSteamVent(Entity caster, SkillDefinition skill, Entity target, Cell ventCell, double ratioPct, bool isOvercharged, int impactDelayTicks);
        /// <summary>
        /// The result is a nullable Cell, so a caller has to handle the case of no landing cell
        /// before passing one to Teleport.
        /// </summary>
        Cell? FindLandingCell(Entity mover, Cell desired);
        void Teleport(Entity entity, Cell destination, string skillId, double elapsedSeconds);
        Combat.DamageOutcome ApplyIgnoringDefenceDamage(Entity attacker, Entity target, int rawDamage, Events.DamageSource source, double elapsedSeconds);
        bool HasLineOfSight(Cell from, Cell to);
        void RecordHostileCredit(Entity target, EntityId sourceId);
    }
}
