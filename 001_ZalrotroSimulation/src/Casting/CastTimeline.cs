/*
 * Moves a caster from a queued skill request to a finished cast. AdvancePendingCast checks the
 * caster's Pending* fields. It then rejects the request, walks the caster toward range through
 * ICastHost, or starts a timed cast by filling the Cast* fields. AdvanceCast waits for
 * CastEndsAtSeconds and then resolves the cast through the skill's module. On success it also
 * charges SP and sets the skill delay, cooldowns and a two-phase post-cast motion. All state sits
 * on the Entity or in the shared WorldContext, and results go out as events on its PendingEvents
 * list.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Skills;
using Zalrotro.Simulation.Songs;
using Zalrotro.Simulation.GroundEffects;
using Zalrotro.Simulation.Statuses;
using Zalrotro.Simulation.Systems;

namespace Zalrotro.Simulation.Casting
{
    /// <summary>
    /// Supplies the pathfinding and occupancy queries the timeline delegates to; the timeline keeps
    /// no grid logic of its own.
    /// </summary>
    internal interface ICastHost
    {
        List<Cell> FindPathTowardRange(Cell start, Cell target, int range, out bool reached, System.Func<Cell, bool> occupied = null);
        System.Func<Cell, bool> OccupiedCellsExcluding(EntityId excludeId);
    }

    internal sealed class CastTimeline
    {
        /// <summary>
        /// Shared world state; the expression-bodied properties below read through it on each
        /// access rather than caching Arena, Config, Skills, Entities or PendingEvents.
        /// </summary>
        private readonly WorldContext _ctx;
        private ArenaLayout _arena => _ctx.Arena;
        private SimulationConfig _config => _ctx.Config;
        private readonly ICastHost _host;
        private readonly SkillModuleResolver _modules;
        private readonly StatusSystem _statuses;
        private readonly GroundEffectSystem _ground;
        private readonly SongSystem _songs;
        private System.Collections.Generic.IReadOnlyDictionary<string, SkillDefinition> _skills => _ctx.Skills;
        private System.Collections.Generic.Dictionary<EntityId, Entity> _entities => _ctx.Entities;
        private System.Collections.Generic.List<ISimEvent> _pendingEvents => _ctx.PendingEvents;

        internal CastTimeline(WorldContext ctx, ICastHost host, SkillModuleResolver modules, StatusSystem statuses, GroundEffectSystem ground, SongSystem songs)
        {
            _songs = songs;
            _ctx = ctx;
            _host = host;
            _modules = modules;
            _statuses = statuses;
            _ground = ground;
        }

        /// <summary>
        /// Converts the skill's millisecond delay to seconds and scales it by the caster's song
        /// reduction, e.g. 1500 ms with a 0.2 reduction gives 1.5 * 0.8 = 1.2 s. A zero or negative
        /// base is returned as-is, with no song query.
        /// </summary>
        private double ComputeSkillDelaySeconds(Entity caster, SkillDefinition skill, double elapsedSeconds)
        {
            double baseSeconds = skill.SkillDelayMs / 1000.0;
            if (baseSeconds <= 0.0)
            {
                return baseSeconds;
            }

            return baseSeconds * (1.0 - _songs.SkillDelayReductionFraction(caster, elapsedSeconds));
        }

        private ISkillModule ResolveModule(SkillDefinition skill)
        {
            return _modules.ResolveModule(skill);
        }

        private System.Collections.Generic.List<Cell> FindPathTowardRange(Cell start, Cell target, int range, out bool reached, System.Func<Cell, bool> occupied = null)
        {
            return _host.FindPathTowardRange(start, target, range, out reached, occupied);
        }

        private System.Func<Cell, bool> OccupiedCellsExcluding(EntityId excludeId)
        {
            return _host.OccupiedCellsExcluding(excludeId);
        }

        /// <summary>
        /// Called with the current simulation time for a caster that may hold a queued request. It
        /// does nothing while the caster is petrifying (unless the skill is usable in hard CC),
        /// dead or moving. Otherwise it branches on the skill's targeting type. Every rejection
        /// clears the matching Pending* fields so the request is not retried.
        /// </summary>
        internal void AdvancePendingCast(Entity caster, double elapsedSeconds)
        {
            if (caster.PendingCastSkillId == null)
            {
                return;
            }

            // This check runs before the dead check and indexes Skills with the pending id, so
            // that id must be a key in the skill table.
            if (caster.Statuses.IsActive("stonePetrifying", elapsedSeconds)
                && !_skills[caster.PendingCastSkillId].UsableWhileHardCc)
            {
                return;
            }

            if (caster.IsDead)
            {
                return;
            }

            // Returning while moving means range and targeting are re-checked only once the caster
            // has stopped, e.g. at the end of a path set further down.
            if (caster.IsMoving)
            {
                return;
            }

            SkillDefinition skill = _skills[caster.PendingCastSkillId];

            // Self-targeted skills skip range and line-of-sight checks entirely.
            if (skill.TargetingType == SkillTargetingType.Self)
            {
                SkillRejectReason? heldItemConstraintReject = SkillModuleResolver.CheckHeldItem(caster, skill);
                // The ?? chain stops at the first non-null reason: held item first, then spirit
                // gate, then module validation, so later checks don't run after an earlier one
                // rejects.
                SkillRejectReason? rejectReason = heldItemConstraintReject ?? SkillModuleResolver.CheckSpiritGate(caster, skill, elapsedSeconds)
                    ?? ResolveModule(skill).ValidateTargeting(caster, skill, null, null, elapsedSeconds, _ctx.Services);
                if (rejectReason != null)
                {
                    caster.PendingCastSkillId = null;
                    _pendingEvents.Add(new SkillRejectedEvent(caster.Id, caster.Team, skill.Id, rejectReason.Value));
                    return;
                }

                // The rite and overcharge are consumed only after validation passes, so a rejected
                // request never spends them.
                bool quickeningRite = ConsumeQuickeningRiteIfActive(caster, elapsedSeconds);
                // Only self casts pass the skill's IgnoresCastTimeReduction flag; the ground and
                // unit branches always pass false.
                double castSeconds = ComputeCastSeconds(caster, skill.BaseCastTimeMs, skill.MinCastTimeMs, elapsedSeconds, skill.IgnoresCastTimeReduction, quickeningRite);

                caster.CastIsOvercharged = ConsumeOverchargeIfActive(caster, elapsedSeconds);
                caster.CastingSkillId = skill.Id;
                caster.CastStartedAtSeconds = elapsedSeconds;
                caster.CastEndsAtSeconds = elapsedSeconds + castSeconds;
                caster.PendingCastSkillId = null;

                _pendingEvents.Add(new CastStartedEvent(caster.Id, skill.Id, null, castSeconds));
                return;
            }

            if (skill.TargetingType == SkillTargetingType.Ground)
            {
                // A ground request without a cell is dropped silently, with no rejection event.
                if (caster.PendingCastTargetCell == null)
                {
                    caster.PendingCastSkillId = null;
                    return;
                }

                Cell targetCell = caster.PendingCastTargetCell.Value;

                // Range uses Chebyshev distance, so diagonals count as one step: caster (0,0) and
                // target (3,2) are 3 apart, which passes a range of 3. The target must also be in
                // line of sight.
                if (caster.CurrentCell.ChebyshevDistanceTo(targetCell) > skill.EffectiveRangeCells(caster.CurrentHeldItemId)
                    || !_arena.HasLineOfSight(caster.CurrentCell, targetCell))
                {
                    // A rooted caster can't walk into range, so the request is rejected as out of
                    // range at once.
                    if (caster.Statuses.IsActive("rooted", elapsedSeconds))
                    {
                        caster.PendingCastSkillId = null;
                        caster.PendingCastTargetCell = null;
                        _pendingEvents.Add(new SkillRejectedEvent(caster.Id, caster.Team, skill.Id, SkillRejectReason.OutOfRange));
                        return;
                    }

                    // A path is planned only when the held item differs from the one the last plan
                    // used, since the item changes the effective range. With the same item, later
                    // ticks don't repath.
                    if (caster.PendingCastPlannedForHeldItemId != caster.CurrentHeldItemId)
                    {
                        caster.PendingCastPlannedForHeldItemId = caster.CurrentHeldItemId;

                        // The occupancy predicate excludes the caster itself, so its own cell does
                        // not block its path.
                        List<Cell> path = FindPathTowardRange(
                            caster.CurrentCell,
                            targetCell,
                            skill.EffectiveRangeCells(caster.CurrentHeldItemId),
                            out bool reached,
                            OccupiedCellsExcluding(caster.Id));

                        // A reached result with an empty path neither moves the caster nor
                        // rejects, so the request stays pending with no event.
                        if (reached && path.Count > 0)
                        {
                            caster.SetPath(path);
                        }
                        else if (!reached)
                        {
                            caster.PendingCastSkillId = null;
                            caster.PendingCastTargetCell = null;
                            _pendingEvents.Add(new SkillRejectedEvent(caster.Id, caster.Team, skill.Id, SkillRejectReason.OutOfRange));
                        }
                    }

                    return;
                }

                // Held-item, spirit and module checks run only once the target cell is in range
                // and sight.
                SkillRejectReason? heldItemConstraintReject = SkillModuleResolver.CheckHeldItem(caster, skill);
                SkillRejectReason? rejectReason = heldItemConstraintReject
                    ?? SkillModuleResolver.CheckSpiritGate(caster, skill, elapsedSeconds)
                    ?? ResolveModule(skill).ValidateTargeting(caster, skill, null, targetCell, elapsedSeconds, _ctx.Services);
                if (rejectReason != null)
                {
                    caster.PendingCastSkillId = null;
                    caster.PendingCastTargetCell = null;
                    _pendingEvents.Add(new SkillRejectedEvent(caster.Id, caster.Team, skill.Id, rejectReason.Value));
                    return;
                }

                // A resolved variant can scale the cast time and fix a footprint radius. Both are
                // stored on the caster so the spawn at completion uses the values chosen here.
                string resolvedVariantId = GroundEffectSystem.ResolveSkillVariantId(caster, skill);
                double variantCastNumerator = 1.0;
                int? resolvedVariantFootprintRadiusCells = null;
                if (resolvedVariantId != null && skill.Variants != null && skill.Variants.TryGetValue(resolvedVariantId, out SkillVariantDefinition resolvedVariantDef))
                {
                    variantCastNumerator = resolvedVariantDef.CastTimeMultiplier;
                    resolvedVariantFootprintRadiusCells = resolvedVariantDef.FootprintRadiusCells;
                }

                // Only the base time is scaled: base 2000 ms with multiplier 1.5 gives 3000 ms
                // before reductions, while MinCastTimeMs stays unscaled.
                double baseMsForVariant = skill.BaseCastTimeMs * variantCastNumerator;
                bool quickeningRite = ConsumeQuickeningRiteIfActive(caster, elapsedSeconds);
                double castSeconds = ComputeCastSeconds(caster, baseMsForVariant, skill.MinCastTimeMs, elapsedSeconds, false, quickeningRite);

                caster.CastIsOvercharged = ConsumeOverchargeIfActive(caster, elapsedSeconds);
                caster.CastingSkillId = skill.Id;
                caster.CastTargetCell = targetCell;
                caster.CastStartedAtSeconds = elapsedSeconds;
                caster.CastEndsAtSeconds = elapsedSeconds + castSeconds;
                caster.CastResolvedVariantId = resolvedVariantId;
                caster.CastResolvedFootprintRadiusCells = resolvedVariantFootprintRadiusCells;
                caster.PendingCastSkillId = null;
                caster.PendingCastTargetCell = null;

                // The eight-way direction from caster to target cell travels with the start event.
                GroundCastDirection8 groundDir = GroundCastDirection8Math.Compute(caster.CurrentCell, targetCell);
                _pendingEvents.Add(new CastStartedEvent(
                    caster.Id,
                    skill.Id,
                    null,
                    castSeconds,
                    groundDir));
                // CastStartedEvent carries no cell, so a second event reports the chosen ground
                // cell.
                _pendingEvents.Add(new GroundCastTargetCellEvent(caster.Id, caster.Team, skill.Id, targetCell));
                return;
            }

            Entity target;
            // The unit branch reads PendingCastTargetId.Value, so unit requests must carry a
            // target id. A target missing from the entity table drops the request silently.
            if (!_entities.TryGetValue(caster.PendingCastTargetId.Value, out target))
            {
                caster.PendingCastSkillId = null;
                caster.PendingCastTargetId = null;
                caster.PendingCastTargetPlannedForCell = null;
                return;
            }

            bool targetInView = caster.CurrentCell.ChebyshevDistanceTo(target.CurrentCell) <= skill.EffectiveRangeCells(caster.CurrentHeldItemId)
                && _arena.HasLineOfSight(caster.CurrentCell, target.CurrentCell);

            if (!targetInView)
            {
                if (caster.Statuses.IsActive("rooted", elapsedSeconds))
                {
                    caster.PendingCastSkillId = null;
                    caster.PendingCastTargetId = null;
                    caster.PendingCastTargetPlannedForCell = null;
                    _pendingEvents.Add(new SkillRejectedEvent(caster.Id, caster.Team, skill.Id, SkillRejectReason.OutOfRange));
                    return;
                }

                // PendingCastTargetPlannedForCell holds where the target stood at the last plan.
                // If the target steps to another cell or the held item changes, the path is
                // replanned; otherwise the existing walk continues.
                if (caster.PendingCastTargetPlannedForCell != target.CurrentCell || caster.PendingCastPlannedForHeldItemId != caster.CurrentHeldItemId)
                {
                    caster.PendingCastTargetPlannedForCell = target.CurrentCell;
                    caster.PendingCastPlannedForHeldItemId = caster.CurrentHeldItemId;

                    // No occupancy predicate is passed here, unlike the ground branch, so the
                    // host's behaviour for a null predicate applies.
                    List<Cell> path = FindPathTowardRange(caster.CurrentCell, target.CurrentCell, skill.EffectiveRangeCells(caster.CurrentHeldItemId), out bool reached);

                    if (reached && path.Count > 0)
                    {
                        caster.SetPath(path);
                    }
                    else if (!reached)
                    {
                        caster.PendingCastSkillId = null;
                        caster.PendingCastTargetId = null;
                        caster.PendingCastTargetPlannedForCell = null;
                        _pendingEvents.Add(new SkillRejectedEvent(caster.Id, caster.Team, skill.Id, SkillRejectReason.OutOfRange));
                    }
                }

                return;
            }

            // Unit casts add CheckTargetRule between the spirit gate and module validation.
            SkillRejectReason? unitHeldItemReject = SkillModuleResolver.CheckHeldItem(caster, skill);
            SkillRejectReason? unitRejectReason = unitHeldItemReject
                ?? SkillModuleResolver.CheckSpiritGate(caster, skill, elapsedSeconds)
                ?? SkillModuleResolver.CheckTargetRule(caster, skill, target)
                ?? ResolveModule(skill).ValidateTargeting(caster, skill, target, null, elapsedSeconds, _ctx.Services);
            if (unitRejectReason != null)
            {
                caster.PendingCastSkillId = null;
                caster.PendingCastTargetId = null;
                caster.PendingCastTargetPlannedForCell = null;
                _pendingEvents.Add(new SkillRejectedEvent(caster.Id, caster.Team, skill.Id, unitRejectReason.Value));
                return;
            }

            bool rite = ConsumeQuickeningRiteIfActive(caster, elapsedSeconds);
            double unitCastSeconds = ComputeCastSeconds(caster, skill.BaseCastTimeMs, skill.MinCastTimeMs, elapsedSeconds, false, rite);

            caster.CastIsOvercharged = ConsumeOverchargeIfActive(caster, elapsedSeconds);
            caster.CastingSkillId = skill.Id;
            caster.CastTargetId = target.Id;
            caster.CastStartedAtSeconds = elapsedSeconds;
            caster.CastEndsAtSeconds = elapsedSeconds + unitCastSeconds;
            caster.PendingCastSkillId = null;
            caster.PendingCastTargetId = null;
            caster.PendingCastTargetPlannedForCell = null;

            _pendingEvents.Add(new CastStartedEvent(caster.Id, skill.Id, target.Id, unitCastSeconds));
            // The module is told the unit cast began after CastStartedEvent has been queued.
            ResolveModule(skill).OnUnitCastStarted(caster, skill, target, elapsedSeconds, _ctx.Services);
        }

        /// <summary>
        /// Resolves a running cast once its end time is reached. The 1e-9 tolerance lets rounding
        /// complete on time: with end 1.3 and elapsed 1.2999999999, it completes. Failure still
        /// clears the cast and raises CastCompletedEvent with the cancel flag set, but applies no
        /// effect, SP cost, delay, cooldown or motion.
        /// </summary>
        internal void AdvanceCast(Entity caster, double elapsedSeconds)
        {
            if (!caster.IsCasting)
            {
                return;
            }

            if (caster.IsDead)
            {
                return;
            }

            if (elapsedSeconds + 1e-9 < caster.CastEndsAtSeconds)
            {
                return;
            }

            SkillDefinition skill = _skills[caster.CastingSkillId];
            string completedSkillId = skill.Id;

            // The cast fizzles if the caster is hard-CC'd at completion time and the skill isn't
            // usable under hard CC.
            bool hardCcCanceled = !skill.UsableWhileHardCc && Zalrotro.Simulation.Statuses.StatusSystem.IsHardCcd(caster, elapsedSeconds);

            // Strict-fizzle unit skills also fizzle when the target id is unset, the target no
            // longer exists or the target is dead.
            if (skill.StrictFizzle && skill.TargetingType == SkillTargetingType.Unit)
            {
                if (caster.CastTargetId == null || !_entities.TryGetValue(caster.CastTargetId.Value, out Entity resolvedCastTarget) || resolvedCastTarget.IsDead)
                {
                    hardCcCanceled = true;
                }
            }

            // Only strict-fizzle skills set the pose flag on failure; a non-strict skill that
            // fails under hard CC leaves it alone.
            if (skill.StrictFizzle && hardCcCanceled)
            {
                caster.MustWalkToClearInterruptedCastPose = true;
            }

            if (skill.TargetingType == SkillTargetingType.Self)
            {
                if (!hardCcCanceled)
                {
                    ResolveModule(skill).OnSelfCastCompleted(caster, skill, elapsedSeconds, _ctx.Services);
                }

                if (!hardCcCanceled)
                {
                    if (!caster.InfiniteSp)
                    {
                        // SP is charged at completion, not at start, and clamped so it never goes
                        // below zero.
                        caster.CurrentSp = System.Math.Max(0, caster.CurrentSp - skill.SpCost);
                    }

                    // Delay, own cooldown, lock on another skill and post-cast motion are set only
                    // on success, all measured from the completion time.
                    caster.SkillDelayUntilSeconds = elapsedSeconds + ComputeSkillDelaySeconds(caster, skill, elapsedSeconds);
                    caster.SkillCooldownUntilSeconds[completedSkillId] = elapsedSeconds + skill.CooldownMs / 1000.0;
                    ApplySkillLock(caster, skill, elapsedSeconds);
                    ArmMotion(caster, elapsedSeconds);
                }

                caster.CastingSkillId = null;
                caster.CastStartedAtSeconds = 0.0;
                caster.CastEndsAtSeconds = 0.0;
                caster.CastIsOvercharged = false;

                _pendingEvents.Add(new CastCompletedEvent(caster.Id, completedSkillId, null, null, hardCcCanceled));
                return;
            }

            if (skill.TargetingType == SkillTargetingType.Ground)
            {
                // CastTargetCell was set when the ground cast started, so it holds a value here.
                Cell targetCell = caster.CastTargetCell.Value;

                if (!hardCcCanceled)
                {
                    // Position skills hand the cell to their module. Other ground skills spawn an
                    // effect with the variant and footprint fixed at cast start, then pass it to
                    // the module.
                    if (skill.IsPositionSkill)
                    {
                        ResolveModule(skill).OnPositionCastCompleted(caster, skill, targetCell, elapsedSeconds, _ctx.Services);
                    }
                    else
                    {
                        GroundEffect spawnedEffect = _ground.SpawnGroundEffect(
                            caster,
                            skill,
                            targetCell,
                            elapsedSeconds,
                            caster.CastResolvedVariantId,
                            caster.CastResolvedFootprintRadiusCells);
                        ResolveModule(skill).OnGroundEffectSpawned(spawnedEffect, skill, caster, elapsedSeconds, _ctx.Services);
                    }
                }

                if (!hardCcCanceled)
                {
                    if (!caster.InfiniteSp)
                    {
                        caster.CurrentSp = System.Math.Max(0, caster.CurrentSp - skill.SpCost);
                    }

                    caster.SkillDelayUntilSeconds = elapsedSeconds + ComputeSkillDelaySeconds(caster, skill, elapsedSeconds);
                    caster.SkillCooldownUntilSeconds[completedSkillId] = elapsedSeconds + skill.CooldownMs / 1000.0;
                    ApplySkillLock(caster, skill, elapsedSeconds);
                    ArmMotion(caster, elapsedSeconds);
                }

                caster.CastingSkillId = null;
                caster.CastTargetCell = null;
                caster.CastStartedAtSeconds = 0.0;
                caster.CastEndsAtSeconds = 0.0;
                caster.CastResolvedVariantId = null;
                caster.CastResolvedFootprintRadiusCells = null;
                caster.CastIsOvercharged = false;

                // The target cell is reported only on success; a failed ground cast reports null.
                _pendingEvents.Add(new CastCompletedEvent(caster.Id, completedSkillId, null, hardCcCanceled ? (Cell?)null : targetCell, hardCcCanceled));
                return;
            }

            EntityId targetId = caster.CastTargetId.Value;

            // If the target has vanished but the cast did not fizzle, the module is skipped, yet
            // SP, delay and cooldowns below are still applied.
            if (!hardCcCanceled && _entities.TryGetValue(targetId, out Entity target))
            {
                ResolveModule(skill).OnCastCompleted(caster, skill, target, elapsedSeconds, _ctx.Services);
            }

            if (!hardCcCanceled)
            {
                if (!caster.InfiniteSp)
                {
                    caster.CurrentSp = System.Math.Max(0, caster.CurrentSp - skill.SpCost);
                }

                caster.SkillDelayUntilSeconds = elapsedSeconds + ComputeSkillDelaySeconds(caster, skill, elapsedSeconds);
                caster.SkillCooldownUntilSeconds[completedSkillId] = elapsedSeconds + skill.CooldownMs / 1000.0;
                ApplySkillLock(caster, skill, elapsedSeconds);
                ArmMotion(caster, elapsedSeconds);
            }

            caster.CastingSkillId = null;
            caster.CastTargetId = null;
            caster.CastStartedAtSeconds = 0.0;
            caster.CastEndsAtSeconds = 0.0;
            caster.CastIsOvercharged = false;

            _pendingEvents.Add(new CastCompletedEvent(caster.Id, completedSkillId, targetId, null, hardCcCanceled));
        }

        /// <summary>
        /// Flat fraction that CanticleTier1Reduction adds while the canticleCastTestOnly status is
        /// active.
        /// </summary>
        internal const double CanticleTestOnlyTier1Reduction = 0.20;

        /// <summary>
        /// Sums reduction fractions from dex, a two-hand staff, songs and the canticle status
        /// unless reductions are ignored. CastFormulas then combines them with the rite, base and
        /// minimum times. The slowCast factor applies even when reductions are ignored: a 2.0 s
        /// formula result with a 0.25 slow gives 2.5 s.
        /// </summary>
        private double ComputeCastSeconds(Entity caster, double baseCastMs, double minCastMs, double elapsedSeconds, bool ignoresCastTimeReduction = false, bool quickeningRite = false)
        {
            double castReductionFraction = 0.0;
            if (!ignoresCastTimeReduction)
            {
                castReductionFraction = CastFormulas.DexTier1Reduction(StatBuffs.EffectiveDex(caster, elapsedSeconds));

                HeldItemDefinition currentHeldItem;
                if (HeldItemRules.TryGetCurrentHeldItem(caster, out currentHeldItem)
                    && currentHeldItem.GrantsTwoHandStaffCastReduction)
                {
                    castReductionFraction += CastFormulas.TwoHandStaffTier1Reduction;
                }

                castReductionFraction += _songs.CastTimeReductionFraction(caster, elapsedSeconds);
                castReductionFraction += CanticleTier1Reduction(caster, elapsedSeconds);
            }

            return CastFormulas.ComputeCastSeconds(castReductionFraction, quickeningRite, baseCastMs, minCastMs)
                   * (1.0 + StatusSystem.SlowFraction(caster, "slowCast"));
        }

        private double CanticleTier1Reduction(Entity caster, double elapsedSeconds)
        {
            if (!caster.Statuses.IsActive("canticleCastTestOnly", elapsedSeconds))
            {
                return 0.0;
            }

            return CanticleTestOnlyTier1Reduction;
        }

        /// <summary>
        /// Returns true at most once per status instance: an active rite is removed with reason
        /// Consumed as it is reported.
        /// </summary>
        private bool ConsumeQuickeningRiteIfActive(Entity caster, double elapsedSeconds)
        {
            if (!caster.Statuses.IsActive("quickeningRite", elapsedSeconds))
            {
                return false;
            }

            _statuses.RemoveGenericStatus(caster, "quickeningRite", StatusExpireReason.Consumed, elapsedSeconds);
            return true;
        }

        /// <summary>
        /// Works like the rite check for the overcharge status; the result is stored as
        /// CastIsOvercharged for the cast.
        /// </summary>
        private bool ConsumeOverchargeIfActive(Entity caster, double elapsedSeconds)
        {
            if (!caster.Statuses.IsActive("overcharge", elapsedSeconds))
            {
                return false;
            }

            _statuses.RemoveGenericStatus(caster, "overcharge", StatusExpireReason.Consumed, elapsedSeconds);
            return true;
        }

        /// <summary>
        /// Puts another skill on cooldown but only ever extends it. With an existing cooldown of
        /// 10.0 and a lock until 8.0, the value stays 10.0; with no entry, 8.0 is written.
        /// </summary>
        private void ApplySkillLock(Entity caster, SkillDefinition skill, double elapsedSeconds)
        {
            if (skill.LocksSkillId == null || skill.LocksSkillMs <= 0)
            {
                return;
            }

            double lockUntil = elapsedSeconds + skill.LocksSkillMs / 1000.0;
            double existing;
            if (!caster.SkillCooldownUntilSeconds.TryGetValue(skill.LocksSkillId, out existing) || existing < lockUntil)
            {
                caster.SkillCooldownUntilSeconds[skill.LocksSkillId] = lockUntil;
            }
        }

        /// <summary>
        /// Sets two motion deadlines after a successful cast. Both base times are scaled by the
        /// agility multiplier and speed buffs. The uncancellable part has a floor from config and
        /// the cancellable remainder is clamped at zero. At elapsed 5.0 with 300 ms and 200 ms, the
        /// uncancellable window ends at 5.3 and the motion at 5.5.
        /// </summary>
        private void ArmMotion(Entity caster, double elapsedSeconds)
        {
            double agiMultiplier = StatFormulas.PerPointMultiplier(caster.Build.Agi, StatFormulas.AgiMotionAndAttackIntervalRatePerPoint);
            double agiScaledUncancellableMs = _config.PostCastWalkLockBaseMs * agiMultiplier;
            double uncancellableMs = StatusSystem.ApplyCharacterSpeedBuffs(agiScaledUncancellableMs, caster, elapsedSeconds);
            if (uncancellableMs < _config.MotionUncancellableFloorMs)
            {
                uncancellableMs = _config.MotionUncancellableFloorMs;
            }
            double agiScaledRemainderMs = _config.MotionWalkCancellableRemainderBaseMs * agiMultiplier;
            double cancellableRemainderMs = StatusSystem.ApplyCharacterSpeedBuffs(agiScaledRemainderMs, caster, elapsedSeconds);
            if (cancellableRemainderMs < 0.0)
            {
                cancellableRemainderMs = 0.0;
            }

            double uncancellableUntil = elapsedSeconds + uncancellableMs / 1000.0;
            caster.MotionUncancellableUntilSeconds = uncancellableUntil;
            caster.MotionEndsAtSeconds = uncancellableUntil + cancellableRemainderMs / 1000.0;
        }

        /// <summary>
        /// When a motion is still running (with the same 1e-9 tolerance), clears both motion
        /// deadlines. It does nothing if there is no motion or it has already ended.
        /// </summary>
        internal static void TryWalkCancelMotion(Entity entity, double elapsedSeconds)
        {
            if (!entity.MotionEndsAtSeconds.HasValue)
            {
                return;
            }

            if (elapsedSeconds + 1e-9 >= entity.MotionEndsAtSeconds.Value)
            {
                return;
            }

            entity.MotionUncancellableUntilSeconds = null;
            entity.MotionEndsAtSeconds = null;
        }

        /// <summary>
        /// Cancels a running cast immediately without charging SP or cooldowns. It clears every
        /// Cast* field and sets the pose flag. Returns false and raises no event if the caster
        /// isn't casting. Pending requests are left untouched.
        /// </summary>
        internal bool InterruptCast(Entity caster)
        {
            if (!caster.IsCasting)
            {
                return false;
            }

            string skillId = caster.CastingSkillId;
            caster.CastingSkillId = null;
            caster.CastTargetId = null;
            caster.CastTargetCell = null;
            caster.CastStartedAtSeconds = 0.0;
            caster.CastEndsAtSeconds = 0.0;
            caster.CastResolvedVariantId = null;
            caster.CastResolvedFootprintRadiusCells = null;
            caster.CastIsOvercharged = false;
            caster.MustWalkToClearInterruptedCastPose = true;

            _pendingEvents.Add(new CastInterruptedEvent(caster.Id, skillId));
            return true;
        }

        /// <summary>
        /// Commands naming an unknown entity are ignored.
        /// </summary>
        internal void HandleInterruptCast(InterruptCastCommand command)
        {
            Entity entity;
            if (!_entities.TryGetValue(command.EntityId, out entity))
            {
                return;
            }

            InterruptCast(entity);
        }
    }
}
