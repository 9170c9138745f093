using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.GroundEffects;
using Zalrotro.Simulation.Match;
using Zalrotro.Simulation.Movement;
using Zalrotro.Simulation.Songs;
using Zalrotro.Simulation.Spirits;
using Zalrotro.Simulation.Statuses;
using Zalrotro.Simulation.Systems;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Commands
{
    /// <summary>Handlers for the player verbs: switching held items, submitting a stat build (max HP/SP from the class's base HP/SP: +4% per Vit → max HP, +4% per Int → max SP), swapping class, and debug verbs (set health, debug hit, reset).</summary>
    internal sealed class PlayerCommands
    {
        private readonly WorldContext _ctx;
        private readonly MovementSystem _movement;
        private readonly StatusSystem _statuses;
        private readonly GroundEffectSystem _ground;
        private readonly WorldDamage _damage;
        private readonly IMatchPhaseView _phase;
        private readonly SongSystem _songs;
        private readonly SpiritSystem _spirits;

        internal PlayerCommands(WorldContext ctx, MovementSystem movement, StatusSystem statuses,
            GroundEffectSystem ground, WorldDamage damage, IMatchPhaseView phase,
            SongSystem songs, SpiritSystem spirits)
        {
            _songs = songs;
            _spirits = spirits;
            _ctx = ctx;
            _movement = movement;
            _statuses = statuses;
            _ground = ground;
            _damage = damage;
            _phase = phase;
        }

        private SimulationConfig _config => _ctx.Config;
        private Dictionary<EntityId, Entity> _entities => _ctx.Entities;
        private List<ISimEvent> _pendingEvents => _ctx.PendingEvents;

        internal IReadOnlyDictionary<string, ClassDefinition> Classes { get; set; }

        /// <summary>
        /// Rejections go out in a fixed order: unknown entity (silent), not a player or no held
        /// items, unknown item id, casting, already held (silent), then berserk.
        /// </summary>
        internal void HandleSwitchHeldItem(SwitchHeldItemCommand command)
        {
            if (!_entities.TryGetValue(command.EntityId, out var entity))
            {
                return;
            }

            // A non-player entity is reported as NoHeldItems even if its list is not empty.
            if (entity.Kind != EntityKind.Player || entity.HeldItemIds.Count == 0)
            {
                _pendingEvents.Add(new HeldItemSwitchRejectedEvent(command.EntityId, entity.Team, command.HeldItemId, HeldItemSwitchRejectReason.NoHeldItems));
                return;
            }

            if (!entity.HeldItemIds.Contains(command.HeldItemId))
            {
                _pendingEvents.Add(new HeldItemSwitchRejectedEvent(command.EntityId, entity.Team, command.HeldItemId, HeldItemSwitchRejectReason.UnknownHeldItem));
                return;
            }

            if (entity.IsCasting)
            {
                _pendingEvents.Add(new HeldItemSwitchRejectedEvent(command.EntityId, entity.Team, command.HeldItemId, HeldItemSwitchRejectReason.Casting));
                return;
            }

            // Re-selecting the current item is a silent no-op, so no change event or status
            // teardown fires.
            if (entity.CurrentHeldItemId == command.HeldItemId)
            {
                return;
            }

            if (entity.Statuses.IsActive("berserk", _ctx.Tick * _config.TickDurationSeconds))
            {
                _pendingEvents.Add(new HeldItemSwitchRejectedEvent(command.EntityId, entity.Team, command.HeldItemId, HeldItemSwitchRejectReason.Berserk));
                return;
            }

            // The item is assigned before the performance check and the stat recompute, since both
            // read the new current item.
            entity.CurrentHeldItemId = command.HeldItemId;
            double nowSeconds = _ctx.Tick * _config.TickDurationSeconds;
            // Drop an already-active performance if the new held item doesn't keep it.
            if (entity.Performing != null && !_songs.HeldItemKeepsPerformance(entity)) _songs.End(entity);
            HeldItemRules.RecomputeNormalAttackStats(entity, nowSeconds);
            _pendingEvents.Add(new HeldItemChangedEvent(command.EntityId, command.HeldItemId));
            // Statuses tied to the other held item end on a weapon switch (see StatusSystem.EndStatusesTiedToOtherHeldItems).
            _statuses.EndStatusesTiedToOtherHeldItems(entity, _ctx.Tick * _config.TickDurationSeconds);
            // Cover links end on a held-item switch (see StatusSystem.EndCoverLinksOnHeldItemSwitch).
            _statuses.EndCoverLinksOnHeldItemSwitch(entity, _ctx.Tick * _config.TickDurationSeconds);
        }

        /// <summary>
        /// Builds are accepted only in the Prep phase; an unknown or non-player entity is ignored
        /// without an event.
        /// </summary>
        internal void HandleSubmitBuild(SubmitBuildCommand command)
        {
            if (!_entities.TryGetValue(command.EntityId, out var entity) || entity.Kind != EntityKind.Player)
            {
                return;
            }

            if (_phase.Phase != MatchPhase.Prep)
            {
                _pendingEvents.Add(new BuildRejectedEvent(entity.Id, entity.Team, BuildRejectReason.NotInPrepPhase));
                return;
            }

            BuildRejectReason? validation = ValidateBuild(command.Build);
            if (validation != null)
            {
                _pendingEvents.Add(new BuildRejectedEvent(entity.Id, entity.Team, validation.Value));
                return;
            }

            // Old maxima are captured before the build overwrites them, because RescaleToNewMax
            // needs the previous ceiling.
            int oldMaxHp = entity.MaxHp;
            int oldMaxSp = entity.MaxSp;

            entity.Build = command.Build;
            // Derived stats from the build and the class's base HP/SP: +4% MaxHP per Vit, +4% MaxSP per Int.
            entity.MaxHp = StatFormulas.ApplyPerPoint(entity.ClassBaseHp, command.Build.Vit, StatFormulas.VitMaxHpRatePerPoint);
            // The max-SP buff marker is cleared here, but MaxSp itself is overwritten just above,
            // so no buff amount survives.
            entity.MaxSp = StatFormulas.ApplyPerPoint(entity.ClassBaseSp, command.Build.IntStat, StatFormulas.IntMaxSpRatePerPoint);
            // A new build drops any prior max-SP buff.
            entity.AppliedStatBuffIntBonus = 0;
            // Re-base CurrentHp/Sp onto the new max so lowering VIT/INT doesn't leave CurrentHp > MaxHp.
            entity.CurrentHp = RescaleToNewMax(entity.CurrentHp, oldMaxHp, entity.MaxHp);
            entity.CurrentSp = RescaleToNewMax(entity.CurrentSp, oldMaxSp, entity.MaxSp);
            // Potions: convert the class's carry weight and STR into a potion count via the per-potion weight.
            entity.CarryCapacityPotions = WeightFormulas.MaxPotionCount(entity.ClassBaseCarryCapacityWeight, command.Build.Str, _config.PotionWeightUnits);
            // Matk is recomputed from the new Int and Dex with the remaining inputs fixed at 1, 1
            // and 0.
            entity.Matk = RenewalFormulas.ComputeMatk(command.Build.IntStat, command.Build.Dex, 1, 1, 0);
            HeldItemRules.RecomputeNormalAttackStats(entity, _ctx.Tick * _config.TickDurationSeconds);
            _pendingEvents.Add(new BuildAppliedEvent(entity.Id, entity.Team, command.Build));
        }

        /// <summary>Re-bases a current value onto a new ceiling keeping its fraction: with no prior max it starts at the new max, a dead value (<=0) stays 0, a value at or above the old max goes to the new max, and anything else is floor-scaled but kept at least 1.</summary>
        private static int RescaleToNewMax(int current, int oldMax, int newMax)
        {
            // Example: current 50 of old max 100 rescaled to new max 130 gives floor(50*130/100) =
            // 65; current 1 of 100 rescaled to 30 gives floor(0.3) = 0, clamped up to 1.
            if (oldMax <= 0) return newMax;                 // no prior max: start at the new max
            if (current <= 0) return 0;                     // still dead: a dead player isn't resurrected by a VIT/INT change
            if (current >= oldMax) return newMax;           // at max: keep it at max
            return Math.Clamp((int)Math.Floor((double)current * newMax / oldMax), 1, newMax); // proportional: floor, at least 1 HP/SP left
        }

        /// <summary>
        /// Each of the five stats must lie in 1..20 and PointsSpent may be at most 40; null means
        /// the build is valid. It is static so it can run without a world.
        /// </summary>
        internal static BuildRejectReason? ValidateBuild(PlayerBuild build)
        {
            // Each stat must lie in [1, 20].
            if (build.Str < 1 || build.Str > 20 ||
                build.Agi < 1 || build.Agi > 20 ||
                build.Vit < 1 || build.Vit > 20 ||
                build.IntStat < 1 || build.IntStat > 20 ||
                build.Dex < 1 || build.Dex > 20)
            {
                return BuildRejectReason.StatOutOfRange;
            }

            // At most 40 stat points may be spent.
            if (build.PointsSpent > PlayerBuild.PointsBudget) return BuildRejectReason.OverBudget;

            return null;
        }

        /// <summary>Test/dev verb: sets an entity's current HP directly, clamped to [0, MaxHp].</summary>
        internal void HandleSetHealth(SetHealthCommand command)
        {
            if (!_entities.TryGetValue(command.EntityId, out var entity))
            {
                return;
            }
            // A negative Hp becomes 0 and anything above MaxHp becomes MaxHp.
            entity.CurrentHp = Math.Max(0, Math.Min(command.Hp, entity.MaxHp));
        }

        internal void HandleDebugHit(DebugHitCommand command)
        {
            if (!_entities.TryGetValue(command.EntityId, out var target))
            {
                return;
            }

            double elapsed = _ctx.Tick * _config.TickDurationSeconds;
            // The target is passed as its own attacker, so the debug hit goes through the normal
            // ResolveDamage path with the Debug source.
            _damage.ResolveDamage(target, target, command.Damage, DamageSource.Debug, elapsed);
        }

        /// <summary>Test/dev verb: swaps the subject's class. Build / stats come from the class's first preset build; positions / statuses / buffs reset; CurrentHp = MaxHp.</summary>
        internal void HandleSetClass(SetClassCommand command)
        {
            // An unknown class id, a null class table, or a non-player entity leaves everything
            // unchanged.
            if (Classes == null || !Classes.TryGetValue(command.ClassId, out var cls)) return;
            if (!_entities.TryGetValue(command.EntityId, out var entity) || entity.Kind != EntityKind.Player) return;

            // Resolve from the class's first preset build.
            var resolved = ClassBuildResolver.Resolve(cls, cls.PresetBuilds[0].Build);
            entity.Build = new PlayerBuild(resolved.Str, resolved.Agi, resolved.Vit, resolved.IntStat, resolved.Dex);
            entity.ClassBaseHp = resolved.ClassBaseHp;
            entity.ClassBaseSp = resolved.ClassBaseSp;
            entity.MaxHp = resolved.MaxHp;
            entity.MaxSp = resolved.MaxSp;
            entity.AppliedStatBuffIntBonus = 0;               // a fresh class/build carries no stat buff
            entity.ClassBaseCarryCapacityWeight = resolved.ClassBaseCarryCapacityWeight;
            entity.HeldItemIds = HeldItemRules.HeldItemIdsOf(resolved.HeldItems);
            entity.HeldItemDefinitionsById = HeldItemRules.HeldItemDefinitionsByIdOf(resolved.HeldItems);
            entity.DefaultHeldItemId = resolved.DefaultHeldItemId;
            entity.AllowedSkillIds = resolved.SkillIds != null ? new HashSet<string>(resolved.SkillIds) : null;
            entity.MountMoveSpeedPercent = resolved.MountMoveSpeedPercent;
            entity.WalkingCast = resolved.WalkingCast;
            // Carry capacity and Matk are derived after Build and the carry weight are assigned,
            // because both read those fields.
            entity.CarryCapacityPotions = WeightFormulas.MaxPotionCount(entity.ClassBaseCarryCapacityWeight, entity.Build.Str, _config.PotionWeightUnits);
            entity.Matk = RenewalFormulas.ComputeMatk(entity.Build.IntStat, entity.Build.Dex, 1, 1, 0);
            // RespawnEntities resets CurrentHp = MaxHp; with both loadout counts at 0 the new class holds no potions.
            entity.ChosenPotionLoadout[PotionType.Hp] = 0;
            entity.ChosenPotionLoadout[PotionType.Sp] = 0;
            entity.PotionLoadout[PotionType.Hp] = 0;
            entity.PotionLoadout[PotionType.Sp] = 0;

            // Respawn runs last; it relies on the new MaxHp, MaxSp and DefaultHeldItemId set
            // above.
            RespawnEntities(new[] { entity }, _ctx.Tick * _config.TickDurationSeconds);
        }

        internal void HandleReset(ResetCommand _)
        {
            double elapsed = _ctx.Tick * _config.TickDurationSeconds;
            // Every entity respawns before the ground effects and chance counters are cleared;
            // WorldResetEvent is queued last.
            RespawnEntities(_entities.Values, elapsed);
            // A reset clears all ground effects and the escalating-chance counters.
            _ground.ClearAllGroundEffects();
            _statuses.ClearEscalatingChance();
            _pendingEvents.Add(new WorldResetEvent());
        }

        /// <summary>
        /// Puts each target back at its spawn cell at full HP and SP, and clears its pathing,
        /// attack and cast state, spirits, songs, timers, statuses and slows.
        /// </summary>
        internal void RespawnEntities(IEnumerable<Entity> targets, double elapsedSeconds)
        {
            foreach (Entity entity in targets)
            {
                _movement.SetCurrentCell(entity, entity.SpawnCell);
                entity.ClearPath();
                _statuses.ClearBerserkForRespawn(entity); // Berserk is cleared on respawn/reset.
                entity.CurrentHp = entity.MaxHp;
                // Undo an active max-SP stat buff.
                if (entity.AppliedStatBuffIntBonus != 0)
                {
                    entity.MaxSp = entity.MaxSpBeforeStatBuff;
                    entity.AppliedStatBuffIntBonus = 0;
                }
                // CurrentSp is refilled only after any buff is undone.
                entity.CurrentSp = entity.MaxSp;
                entity.AttackTargetId = null;
                entity.AttackTargetPlannedForCell = null;
                entity.NextAttackAtSeconds = null;
                // Drop any in-flight cast state too.
                entity.PendingCastSkillId = null;
                entity.PendingCastTargetId = null;
                entity.PendingCastTargetPlannedForCell = null;
                entity.PendingCastTargetCell = null;
                entity.CastingSkillId = null;
                entity.CastTargetId = null;
                entity.CastTargetCell = null;
                entity.CastStartedAtSeconds = 0;
                entity.CastEndsAtSeconds = 0;
                entity.CastResolvedVariantId = null;
                entity.CastResolvedFootprintRadiusCells = null;
                entity.CastIsOvercharged = false;
                _spirits.Clear(entity, SpiritChangeReason.Cleared);
                _songs.ClearAll(entity); // A respawn drops any in-progress performances.
                entity.SkillDelayUntilSeconds = null;
                entity.MotionUncancellableUntilSeconds = null;
                entity.MotionEndsAtSeconds = null;
                entity.MustWalkToClearInterruptedCastPose = false;
                entity.SkillCooldownUntilSeconds.Clear();
                entity.FlinchedUntilSeconds = null;
                entity.LastPotionUsedAtSeconds = null;          // clear the potion cooldown
                // Both regen carries zeroed, else a respawn inherits a fractional tick carry.
                entity.SpRegenCarry = 0d;
                entity.HpRegenCarry = 0d;
                // Drop every status; a cover status also ends its link.
                if (entity.Statuses.All.Count > 0)
                {
                    // Collect ids first — Remove mutates the StatusContainer's backing list (which `All` hands back), so removing while enumerating the live collection would throw ("Collection was modified").
                    var droppedStatusIds = new List<string>(entity.Statuses.All.Count);
                    foreach (StatusInstance status in entity.Statuses.All) droppedStatusIds.Add(status.StatusId);
                    foreach (string statusId in droppedStatusIds)
                    {
                        entity.Statuses.Remove(statusId);
                        // Each status is reported as DurationElapsed even though the respawn is
                        // what removes it.
                        _pendingEvents.Add(new StatusExpiredEvent(entity.Id, statusId, StatusExpireReason.DurationElapsed));
                        if (statusId == "cover") _pendingEvents.Add(new LinkEndedEvent(entity.Id.Value, "cover"));
                    }
                }
                entity.ActiveAreaSlowPercentByKindAndSource.Clear(); // Drop all area-slow debuffs on respawn.
                entity.TimedSlowPercentByKindAndCarrier.Clear();    // Drop timed slow records on respawn.

                // The held item is reset before the normal-attack stats are recomputed, because
                // the recompute reads it.
                entity.CurrentHeldItemId = entity.DefaultHeldItemId;
                HeldItemRules.RecomputeNormalAttackStats(entity, elapsedSeconds);
                // Regen timers restart a full interval after the respawn time, not at once.
                entity.NextSpRegenAtSeconds = elapsedSeconds + _config.SpRegenIntervalSeconds;
                entity.NextHpRegenAtSeconds = elapsedSeconds + _config.HpRegenIntervalSeconds;
            }
        }
    }
}
