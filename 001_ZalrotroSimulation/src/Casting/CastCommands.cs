/*
 * Validates skill-cast commands of three kinds (aimed at a unit, at a ground cell, or at the
 * caster itself) against the shared world context. Each handler runs its checks in a fixed order
 * and stops at the first failure, adding one SkillRejectedEvent with that reason to the pending
 * event list. The skill is not executed here. A cast that passes only clears the caster's attack
 * target and records pending-cast fields on the caster. Unit and ground casts also plan movement:
 * they take an empty path when the target is already in range and in sight, or else ask the cast
 * host for a path that ends in range. Current time is always computed as tick count times tick
 * duration in seconds.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Skills;
using Zalrotro.Simulation.Songs;
using Zalrotro.Simulation.Statuses;
using Zalrotro.Simulation.Systems;

namespace Zalrotro.Simulation.Casting;

// Skill command handling: entity-, ground- and self-targeted casts and their preconditions.
internal sealed class CastCommands
{
    /// <summary>
    /// Shared world state. The expression-bodied properties below read through it on every access,
    /// so they see the context's current arena, config, skills, entities and event list rather than
    /// copies taken at construction.
    /// </summary>
    private readonly WorldContext _ctx;
    /// <summary>
    /// Supplies pathfinding toward range and the occupancy predicate used while planning a path.
    /// </summary>
    private readonly ICastHost _host;
    /// <summary>
    /// Resolves the per-skill module whose ValidateTargeting is the final check before a cast is
    /// accepted.
    /// </summary>
    private readonly SkillModuleResolver _modules;
    /// <summary>
    /// Used only to end a song when its performer presses that song's self-cast again.
    /// </summary>
    private readonly SongSystem _songs;

    private ArenaLayout _arena => _ctx.Arena;
    private SimulationConfig _config => _ctx.Config;
    private IReadOnlyDictionary<string, SkillDefinition> _skills => _ctx.Skills;
    private Dictionary<EntityId, Entity> _entities => _ctx.Entities;
    private List<ISimEvent> _pendingEvents => _ctx.PendingEvents;

    /// <summary>
    /// Stores the dependencies as given, without null checks.
    /// </summary>
    internal CastCommands(WorldContext ctx, ICastHost host, SkillModuleResolver modules, SongSystem songs)
    {
        _ctx = ctx;
        _host = host;
        _modules = modules;
        _songs = songs;
    }

    // A self-press of the song being performed ends it; any other cast is rejected while
    // performing.
    private bool HandlePerformingLock(Entity caster, SkillDefinition skill, bool isSelfPress)
    {
        // A caster that is not performing returns false, so the caller goes on with its remaining
        // checks. A true result means the command was fully handled, either by ending the song or
        // by rejecting it, and the caller must return.
        if (caster.Performing == null) return false;
        // Only HandleCastSelfSkill passes true here, so a unit or ground cast made while
        // performing is rejected even if its id matches the song.
        if (isSelfPress && skill.Id == caster.Performing.SongId)
        {
            _songs.End(caster);
            return true;
        }
        _pendingEvents.Add(new SkillRejectedEvent(caster.Id, caster.Team, skill.Id,
            SkillRejectReason.Performing));
        return true;
    }

    // A berserk character cannot cast skills.
    private bool RejectWhileBerserk(Entity caster, string skillId)
    {
        // Time in seconds is tick times tick duration; for example, tick 30 with a 0.05 s tick
        // checks the status at 1.5 s. Returns false when berserk is inactive, so the caller
        // continues.
        if (!caster.Statuses.IsActive("berserk", _ctx.Tick * _config.TickDurationSeconds))
            return false;
        _pendingEvents.Add(new SkillRejectedEvent(caster.Id, caster.Team, skillId,
            SkillRejectReason.Berserk));
        return true;
    }

    // Per-skill module lookup.
    private ISkillModule ResolveModule(SkillDefinition skill)
    {
        // A thin wrapper, so all three handlers resolve modules the same way.
        return _modules.ResolveModule(skill);
    }

    private List<Cell> FindPathTowardRange(Cell start, Cell target, int range, out bool reached,
        System.Func<Cell, bool>? occupied = null)
    {
        // Delegates to the host. The reached flag tells the caller whether the returned path ends
        // within range, and the optional predicate marks cells the search must treat as blocked.
        return _host.FindPathTowardRange(start, target, range, out reached, occupied);
    }

    private System.Func<Cell, bool> OccupiedCellsExcluding(EntityId excludeId)
    {
        // Called with the caster's own id, so the caster is not counted among the occupants.
        return _host.OccupiedCellsExcluding(excludeId);
    }

    /// <summary>
    /// Handles a cast aimed at an entity. Preconditions are checked in order, then the method
    /// either keeps the caster in place with an empty path or plans a walk until the target is in
    /// range.
    /// </summary>
    internal void HandleCastSkill(CastSkillCommand cast)
    {
        // An unknown caster is dropped with no event, because a rejection event needs the caster's
        // team.
        if (!_entities.TryGetValue(cast.EntityId, out var caster)) return;
        // A skill missing from the definitions and a skill outside the caster's allowed list both
        // report UnknownSkill.
        if (!_skills.TryGetValue(cast.SkillId, out var skill) ||
            !IsSkillAllowedForCaster(caster, cast.SkillId))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.UnknownSkill));
            return;
        }
        if (skill.TargetingType != SkillTargetingType.Unit)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.WrongTargetingType));
            return;
        }
        if (HandlePerformingLock(caster, skill, isSelfPress: false)) return;
        // Because of the ?? operator the held-item check comes first; the spirit gate is only
        // evaluated when the held-item check returns null.
        var offHandReject = SkillModuleResolver.CheckHeldItem(caster, skill) ??
                            SkillModuleResolver.CheckSpiritGate(caster, skill, _ctx.Tick * _config.TickDurationSeconds);
        if (offHandReject != null)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId, offHandReject.Value));
            return;
        }
        if (RejectWhileBerserk(caster, cast.SkillId)) return;
        // The target is looked up only after the caster passes the checks that do not depend on
        // it.
        if (!_entities.TryGetValue(cast.TargetId, out var target))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.UnknownTarget));
            return;
        }
        // Checks the skill's rule about which targets it accepts, such as team relations, before
        // any check on the caster's state.
        var targetRuleReject = SkillModuleResolver.CheckTargetRule(caster, skill, target);
        if (targetRuleReject != null)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                targetRuleReject.Value));
            return;
        }

        // The order of the following checks decides which reason is reported when several apply;
        // for example, a caster that is both frozen and dead gets Frozen, because that check comes
        // first.
        if (caster.IsCasting)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Busy));
            return;
        }
        var casterNow = _ctx.Tick * _config.TickDurationSeconds;
        if (caster.IsFrozen(casterNow))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Frozen));
            return;
        }
        if (StatusSystem.IsHardCcd(caster, casterNow))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Stunned));
            return;
        }
        if (caster.Statuses.IsActive("stonePetrifying", casterNow))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Petrifying));
            return;
        }
        if (caster.IsDead)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Dead));
            return;
        }
        if (caster.MustWalkToClearInterruptedCastPose)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.MustWalkAfterInterrupt));
            return;
        }
        // The 1e-9 tolerance lets a delay ending at the current moment pass despite rounding; for
        // example, delayUntil 1.5 with casterNow 1.4999999999 gives 1.5000000009, which is not
        // below 1.5, so the cast is allowed.
        if (caster.SkillDelayUntilSeconds is { } delayUntil &&
            casterNow + 1e-9 < delayUntil)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.SkillDelay));
            return;
        }
        if (caster.IsInMotion(casterNow))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Motion));
            return;
        }
        if (caster.IsOnCooldown(skill.Id, casterNow))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Cooldown));
            return;
        }
        // InfiniteSp skips the cost check. SP is only compared here, not spent.
        if (!caster.InfiniteSp && caster.CurrentSp < skill.SpCost)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.InsufficientSp));
            return;
        }
        // The module gets the target entity and a null cell, matching the unit-targeting contract.
        var moduleReject = ResolveModule(skill)
            .ValidateTargeting(caster, skill, target, null, casterNow, _ctx.Services);
        if (moduleReject != null)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                moduleReject.Value));
            return;
        }

        var occupied = OccupiedCellsExcluding(caster.Id);
        // While moving, range is measured from Path[0], the cell the caster is heading to, because
        // ContinueEdgeThenFollow starts the new path from there.
        var fromCell = caster.IsMoving ? caster.Path[0] : caster.CurrentCell;
        // Chebyshev distance is the larger of the x and y gaps, so diagonal steps count as one
        // cell; for example, (2,3) to (5,4) is 3 and is in range when the effective range is 3.
        // The range depends on the held item.
        var inRange = fromCell.ChebyshevDistanceTo(target.CurrentCell) <= skill.EffectiveRangeCells(caster.CurrentHeldItemId);
        List<Cell> path;
        // In range with line of sight gives an empty path, so the caster casts from where it is.
        if (inRange && _arena.HasLineOfSight(fromCell, target.CurrentCell))
        {
            path = new List<Cell>();
        }
        else
        {
            // In range but with no line of sight is rejected rather than walked around to find a
            // view.
            if (inRange)
            {
                _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                    SkillRejectReason.NoLineOfSight));
                return;
            }
            // A rooted caster cannot walk into range, so an out-of-range cast is rejected without
            // pathfinding.
            if (caster.Statuses.IsActive("rooted", casterNow))
            {
                _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                    SkillRejectReason.OutOfRange));
                return;
            }
            // Other entities' cells are passed as blocked, so the path avoids them.
            path = FindPathTowardRange(fromCell, target.CurrentCell, skill.EffectiveRangeCells(caster.CurrentHeldItemId), out var reached, occupied);
            // A partial path that does not end in range is discarded and the cast rejected.
            if (!reached)
            {
                _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                    SkillRejectReason.OutOfRange));
                return;
            }
        }

        // Clearing the attack target stops the pending cast from competing with a planned basic
        // attack.
        caster.AttackTargetId = null;
        caster.AttackTargetPlannedForCell = null;
        caster.PendingCastSkillId = skill.Id;
        caster.PendingCastTargetId = target.Id;
        // Records the target's cell and the caster's held item at command time alongside the
        // pending skill and target.
        caster.PendingCastTargetPlannedForCell = target.CurrentCell;
        caster.PendingCastPlannedForHeldItemId = caster.CurrentHeldItemId;
        // A moving caster finishes its current edge before following the new path.
        if (caster.IsMoving)
            caster.ContinueEdgeThenFollow(fromCell, path);
        else if (path.Count > 0) caster.SetPath(path);
        else caster.ClearPath();
    }

    /// <summary>
    /// Handles a cast aimed at a ground cell. It follows the unit pipeline, except that the cell
    /// bounds check replaces the target lookup and there is no target-rule check.
    /// </summary>
    internal void HandleCastSkillAtCell(CastSkillAtCellCommand cast)
    {
        if (!_entities.TryGetValue(cast.EntityId, out var caster)) return;
        if (!_skills.TryGetValue(cast.SkillId, out var skill) ||
            !IsSkillAllowedForCaster(caster, cast.SkillId))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.UnknownSkill));
            return;
        }
        if (skill.TargetingType != SkillTargetingType.Ground)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.WrongTargetingType));
            return;
        }
        if (HandlePerformingLock(caster, skill, isSelfPress: false)) return;
        var offHandReject = SkillModuleResolver.CheckHeldItem(caster, skill) ??
                            SkillModuleResolver.CheckSpiritGate(caster, skill, _ctx.Tick * _config.TickDurationSeconds);
        if (offHandReject != null)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId, offHandReject.Value));
            return;
        }
        if (RejectWhileBerserk(caster, cast.SkillId)) return;
        // An out-of-bounds cell is reported as WrongTargetingType; no separate reason is used
        // here.
        if (!_arena.InBounds(cast.TargetCell))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.WrongTargetingType));
            return;
        }
        if (caster.IsCasting)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Busy));
            return;
        }
        var casterNow = _ctx.Tick * _config.TickDurationSeconds;
        if (caster.IsFrozen(casterNow))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Frozen));
            return;
        }
        if (StatusSystem.IsHardCcd(caster, casterNow))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Stunned));
            return;
        }
        if (caster.Statuses.IsActive("stonePetrifying", casterNow))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Petrifying));
            return;
        }
        if (caster.IsDead)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Dead));
            return;
        }
        if (caster.MustWalkToClearInterruptedCastPose)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.MustWalkAfterInterrupt));
            return;
        }
        if (caster.SkillDelayUntilSeconds is { } delayUntil &&
            casterNow + 1e-9 < delayUntil)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.SkillDelay));
            return;
        }
        if (caster.IsInMotion(casterNow))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Motion));
            return;
        }
        if (caster.IsOnCooldown(skill.Id, casterNow))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Cooldown));
            return;
        }
        if (!caster.InfiniteSp && caster.CurrentSp < skill.SpCost)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.InsufficientSp));
            return;
        }
        // The module gets a null target and the chosen cell.
        var moduleReject = ResolveModule(skill)
            .ValidateTargeting(caster, skill, null, cast.TargetCell, casterNow, _ctx.Services);
        if (moduleReject != null)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                moduleReject.Value));
            return;
        }

        var occupied = OccupiedCellsExcluding(caster.Id);
        // As in the unit case, range is measured from the next path cell while the caster is
        // moving.
        var fromCell = caster.IsMoving ? caster.Path[0] : caster.CurrentCell;
        var inRange = fromCell.ChebyshevDistanceTo(cast.TargetCell) <= skill.EffectiveRangeCells(caster.CurrentHeldItemId);
        List<Cell> path;
        if (inRange && _arena.HasLineOfSight(fromCell, cast.TargetCell))
        {
            path = new List<Cell>();
        }
        else
        {
            if (inRange)
            {
                _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                    SkillRejectReason.NoLineOfSight));
                return;
            }
            if (caster.Statuses.IsActive("rooted", casterNow))
            {
                _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                    SkillRejectReason.OutOfRange));
                return;
            }
            // Pathing aims at the fixed ground cell, which cannot move like a unit target.
            path = FindPathTowardRange(fromCell, cast.TargetCell, skill.EffectiveRangeCells(caster.CurrentHeldItemId), out var reached, occupied);
            if (!reached)
            {
                _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                    SkillRejectReason.OutOfRange));
                return;
            }
        }

        caster.AttackTargetId = null;
        caster.AttackTargetPlannedForCell = null;
        caster.PendingCastSkillId = skill.Id;
        // Only the target cell is recorded; the pending target id is not set by this handler.
        caster.PendingCastTargetCell = cast.TargetCell;
        caster.PendingCastPlannedForHeldItemId = caster.CurrentHeldItemId;
        if (caster.IsMoving)
            caster.ContinueEdgeThenFollow(fromCell, path);
        else if (path.Count > 0) caster.SetPath(path);
        else caster.ClearPath();
    }

    /// <summary>
    /// Handles a self-targeted cast. There is no range, line-of-sight or pathing step, and a
    /// pressed toggle or the performed song can end early.
    /// </summary>
    internal void HandleCastSelfSkill(CastSelfSkillCommand cast)
    {
        if (!_entities.TryGetValue(cast.EntityId, out var caster)) return;
        if (!_skills.TryGetValue(cast.SkillId, out var skill) ||
            !IsSkillAllowedForCaster(caster, cast.SkillId))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.UnknownSkill));
            return;
        }
        if (skill.TargetingType != SkillTargetingType.Self)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.WrongTargetingType));
            return;
        }
        // Pressing an active toggle switches it off before any usability check.
        if (skill.IsToggle && !caster.IsDead)
        {
            // Because this check comes before the remaining checks, a toggle can be switched off
            // while stunned, busy, berserk or low on SP. A dead caster skips it and is rejected
            // further on.
            var toggleNow = _ctx.Tick * _config.TickDurationSeconds;
            // Toggle skills are expected to carry a status id; the null-forgiving operator assumes
            // it is set.
            if (caster.Statuses.TryGet(skill.ToggleStatusId!, out var toggleInstance) &&
                toggleInstance.IsActive(toggleNow))
            {
                // Removing the status ends the press; nothing is added to the pending events by
                // this code.
                _ctx.Services.RemoveStatus(caster, skill.ToggleStatusId!,
                    StatusExpireReason.ToggledOff, toggleNow);
                return;
            }
        }
        // Passing true lets a press of the song being performed end that song.
        if (HandlePerformingLock(caster, skill, isSelfPress: true)) return;
        var offHandReject = SkillModuleResolver.CheckHeldItem(caster, skill) ??
                            SkillModuleResolver.CheckSpiritGate(caster, skill, _ctx.Tick * _config.TickDurationSeconds);
        if (offHandReject != null)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId, offHandReject.Value));
            return;
        }
        if (RejectWhileBerserk(caster, cast.SkillId)) return;
        if (caster.IsCasting)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Busy));
            return;
        }
        // Skills usable while hard-CC'd skip the frozen, stun and petrify checks.
        var casterNow = _ctx.Tick * _config.TickDurationSeconds;
        if (!skill.UsableWhileHardCc && caster.IsFrozen(casterNow))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Frozen));
            return;
        }
        if (!skill.UsableWhileHardCc && StatusSystem.IsHardCcd(caster, casterNow))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Stunned));
            return;
        }
        if (!skill.UsableWhileHardCc && caster.Statuses.IsActive("stonePetrifying", casterNow))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Petrifying));
            return;
        }
        // Death is checked even for skills usable under hard crowd control.
        if (caster.IsDead)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Dead));
            return;
        }
        if (caster.MustWalkToClearInterruptedCastPose)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.MustWalkAfterInterrupt));
            return;
        }
        if (caster.SkillDelayUntilSeconds is { } delayUntil &&
            casterNow + 1e-9 < delayUntil)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.SkillDelay));
            return;
        }
        if (caster.IsInMotion(casterNow))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Motion));
            return;
        }
        if (caster.IsOnCooldown(skill.Id, casterNow))
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.Cooldown));
            return;
        }
        if (!caster.InfiniteSp && caster.CurrentSp < skill.SpCost)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                SkillRejectReason.InsufficientSp));
            return;
        }
        // Self casts pass neither a target nor a cell to the module.
        var moduleReject = ResolveModule(skill)
            .ValidateTargeting(caster, skill, null, null, casterNow, _ctx.Services);
        if (moduleReject != null)
        {
            _pendingEvents.Add(new SkillRejectedEvent(cast.EntityId, caster.Team, cast.SkillId,
                moduleReject.Value));
            return;
        }

        // Only the pending skill id is recorded; no target or held-item snapshot is stored for
        // self casts.
        caster.AttackTargetId = null;
        caster.AttackTargetPlannedForCell = null;
        caster.PendingCastSkillId = skill.Id;
        // A moving caster stops in place instead of finishing the current edge.
        caster.ClearPath();
    }

    private static bool IsSkillAllowedForCaster(Entity caster, string skillId)
    {
        // A null allowed list means no restriction; otherwise the id must be in the list, and any
        // other skill is reported as unknown.
        return caster.AllowedSkillIds == null || caster.AllowedSkillIds.Contains(skillId);
    }
}
