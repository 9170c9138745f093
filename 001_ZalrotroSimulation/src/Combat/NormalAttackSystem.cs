/*
 * Runs basic attacks. HandleAttack and HandleStopAttack turn commands into an attack target and a
 * movement path, and AdvanceAttack walks each attacker through chasing, cooldown and swinging. The
 * state lives on the Entity: AttackTargetId, the cell the target stood in when the path was
 * planned, and NextAttackAtSeconds. The world context supplies the tick, the entity table and the
 * event list that receives rejections and swing events, and WorldDamage applies the hit.
 */
namespace Zalrotro.Simulation.Combat
{
    using Zalrotro.Simulation.Commands;
    using Zalrotro.Simulation.DesignData;
    using Zalrotro.Simulation.Events;
    using Zalrotro.Simulation.Grid;
    using Zalrotro.Simulation.Movement;
    using Zalrotro.Simulation.Statuses;
    using Zalrotro.Simulation.Systems;
    using System;
    using System.Collections.Generic;

    internal sealed class NormalAttackSystem
    {
        private readonly WorldContext _ctx;
        private readonly MovementSystem _movement;
        private readonly StatusSystem _statuses;
        private readonly WorldDamage _damage;

        private SimulationConfig _config => _ctx.Config;
        private Dictionary<EntityId, Entity> _entities => _ctx.Entities;
        private List<ISimEvent> _pendingEvents => _ctx.PendingEvents;

        internal NormalAttackSystem(WorldContext ctx, MovementSystem movement, StatusSystem statuses, WorldDamage damage)
        {
            _ctx = ctx;
            _movement = movement;
            _statuses = statuses;
            _damage = damage;
        }

        internal void HandleAttack(AttackCommand attack)
        {
            if (!_entities.TryGetValue(attack.EntityId, out Entity entity))
            {
                return;
            }

            if (!_entities.TryGetValue(attack.TargetId, out Entity target))
            {
                return;
            }

            if (entity.Id == target.Id)
            {
                return;
            }

            // Casting, hard crowd control, death and petrification drop the command silently.
            // Because this check runs before the performing check, only a performer gets a
            // rejection event.
            double attackSimulatedSeconds = _ctx.Tick * _config.TickDurationSeconds;
            if (entity.IsCasting || StatusSystem.IsHardCcd(entity, attackSimulatedSeconds) || entity.IsDead || entity.Statuses.IsActive("stonePetrifying", attackSimulatedSeconds))
            {
                return;
            }

            if (entity.Performing != null)
            {
                _pendingEvents.Add(new SkillRejectedEvent(entity.Id, entity.Team, entity.Performing.SongId, SkillRejectReason.Performing));
                return;
            }

            if (TeamRules.IsAlly(entity, target))
            {
                return;
            }

            // Accepting an attack discards any queued skill cast, so the last command wins.
            entity.PendingCastSkillId = null;
            entity.PendingCastTargetId = null;
            entity.PendingCastTargetPlannedForCell = null;

            // A rooted unit cannot move, so the order is kept only if the target is already in
            // range, and any path is cleared.
            if (entity.Statuses.IsActive("rooted", _ctx.Tick * _config.TickDurationSeconds))
            {
                if (entity.CurrentCell.ChebyshevDistanceTo(target.CurrentCell) > entity.AttackRangeCells)
                {
                    return;
                }

                entity.AttackTargetId = target.Id;
                entity.AttackTargetPlannedForCell = target.CurrentCell;
                entity.ClearPath();
                return;
            }

            entity.AttackTargetId = target.Id;
            entity.AttackTargetPlannedForCell = target.CurrentCell;

            // A unit that is already moving plans from Path[0] rather than its current cell, and
            // the new route is handed over with that origin through ContinueEdgeThenFollow.
            Cell origin = entity.IsMoving ? entity.Path[0] : entity.CurrentCell;
            // If the origin is already within AttackRangeCells the path is empty and no search
            // runs; otherwise the search avoids cells held by other units.
            List<Cell> path = origin.ChebyshevDistanceTo(target.CurrentCell) <= entity.AttackRangeCells
                ? new List<Cell>()
                : _movement.FindPathTowardRange(origin, target.CurrentCell, entity.AttackRangeCells, out _, _movement.OccupiedCellsExcluding(entity.Id));

            if (entity.IsMoving)
            {
                entity.ContinueEdgeThenFollow(origin, path);
            }
            else if (path.Count > 0)
            {
                entity.SetPath(path);
            }
            else
            {
                entity.ClearPath();
            }
        }

        internal void HandleStopAttack(StopAttackCommand command)
        {
            if (!_entities.TryGetValue(command.EntityId, out Entity entity))
            {
                return;
            }

            // Does nothing when there is no attack target, which leaves any path from other orders
            // intact.
            if (entity.AttackTargetId == null)
            {
                return;
            }

            entity.AttackTargetId = null;
            entity.AttackTargetPlannedForCell = null;
            entity.ClearPath();
        }

        private double FirstTickAtOrAfter(double seconds)
        {
            double tickDuration = _config.TickDurationSeconds;
            // Rounds a time up to the tick grid, with 1e-9 absorbing float noise: with 0.05 s
            // ticks, 0.1000000001 maps to 0.1 and 0.12 maps to 0.15.
            return Math.Ceiling((seconds - 1e-9) / tickDuration) * tickDuration;
        }

        internal void AdvanceAttack(Entity attacker)
        {
            double simulatedSeconds = _ctx.Tick * _config.TickDurationSeconds;
            if (attacker.IsCasting || StatusSystem.IsHardCcd(attacker, simulatedSeconds) || attacker.IsDead || attacker.Statuses.IsActive("stonePetrifying", simulatedSeconds))
            {
                return;
            }

            if (attacker.AttackTargetId == null)
            {
                return;
            }

            // A target that has vanished or died ends the attack order.
            if (!_entities.TryGetValue(attacker.AttackTargetId.Value, out Entity target))
            {
                attacker.AttackTargetId = null;
                attacker.AttackTargetPlannedForCell = null;
                return;
            }

            if (target.IsDead)
            {
                attacker.AttackTargetId = null;
                attacker.AttackTargetPlannedForCell = null;
                return;
            }

            if (attacker.IsMoving)
            {
                return;
            }

            if (attacker.CurrentCell.ChebyshevDistanceTo(target.CurrentCell) > attacker.AttackRangeCells)
            {
                // Replanning happens only when the target has left the cell the last plan aimed
                // at, so the chase is not searched again on every call. An empty chase path leaves
                // the unit standing until the target moves again.
                if (attacker.AttackTargetPlannedForCell == null || attacker.AttackTargetPlannedForCell.Value != target.CurrentCell)
                {
                    // A rooted unit that cannot reach the target gives up the order.
                    if (attacker.Statuses.IsActive("rooted", simulatedSeconds))
                    {
                        attacker.AttackTargetId = null;
                        attacker.AttackTargetPlannedForCell = null;
                        return;
                    }

                    attacker.AttackTargetPlannedForCell = target.CurrentCell;
                    List<Cell> chasePath = _movement.FindPathTowardRange(
                        attacker.CurrentCell,
                        target.CurrentCell,
                        attacker.AttackRangeCells,
                        out _);
                    if (chasePath.Count > 0)
                    {
                        attacker.SetPath(chasePath);
                    }
                }

                return;
            }

            // The cooldown gate allows 1e-9 of float error, so an attack due exactly on this tick
            // is not pushed back a tick.
            if (attacker.NextAttackAtSeconds != null && simulatedSeconds + 1e-9 < attacker.NextAttackAtSeconds.Value)
            {
                return;
            }

            if (attacker.IsInMotion(simulatedSeconds))
            {
                return;
            }

            int hitDamage;
            if (HeldItemRules.TryGetCurrentHeldItem(attacker, out _))
            {
                hitDamage = HeldItemRules.EffectiveAtk(attacker, simulatedSeconds);
            }
            else
            {
                hitDamage = RenewalFormulas.ApplyHardDef(attacker.Atk, _statuses.EffectiveDef(target, simulatedSeconds));
            }

            double interval = StatusSystem.ApplyCharacterSpeedBuffs(attacker.AttackIntervalSeconds, attacker, simulatedSeconds);
            // Speed buffs may shorten the interval only down to 0.2 s, and that floor never makes
            // it longer than the unbuffed interval. A base of 0.25 buffed to 0.15 becomes 0.2, and
            // a base of 0.15 buffed to 0.10 stays 0.15. A buffed interval longer than the base is
            // kept.
            if (interval < attacker.AttackIntervalSeconds)
            {
                interval = Math.Max(interval, NormalAttackFormulas.MinIntervalMs / 1000.0);
                if (interval > attacker.AttackIntervalSeconds)
                {
                    interval = attacker.AttackIntervalSeconds;
                }
            }

            // Attack slow lengthens the interval by its fraction, so a fraction of 0.3 turns 1.0 s
            // into 1.3 s.
            double effectiveInterval = interval * (1.0 + StatusSystem.SlowFraction(attacker, "slowAttack"));
            double prevScheduled = attacker.NextAttackAtSeconds ?? simulatedSeconds;
            // Scheduling chains from the previous due time to keep a steady cadence. A due time
            // more than one interval in the past restarts from now, so idle time cannot bank quick
            // swings. With interval 1.0, due 3.0 and now 3.02, the next swing is at 4.0; with due
            // 1.5 and now 3.02, it is at 4.02.
            if (prevScheduled < simulatedSeconds - effectiveInterval)
            {
                prevScheduled = simulatedSeconds;
            }
            double scheduled = prevScheduled + effectiveInterval;
            // The swing event carries the delay from now to the tick on which the next swing is
            // due.
            _pendingEvents.Add(new BasicAttackSwingEvent(
                attacker.Id,
                target.Id,
                target.CurrentCell,
                FirstTickAtOrAfter(scheduled) - simulatedSeconds));
            int bonus = HeldItemRules.TryGetCurrentHeldItem(attacker, out _)
                ? HeldItemRules.SharpenBonus(attacker, simulatedSeconds)
                : 0;
            _damage.ApplyPhysicalDamage(attacker, target, hitDamage, DamageSource.BasicAttack, simulatedSeconds, bonus);
            attacker.NextAttackAtSeconds = scheduled;
        }
    }
}
