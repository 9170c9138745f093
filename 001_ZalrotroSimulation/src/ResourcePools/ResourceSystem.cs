/*
 * Runs each entity's SP and HP pools: timed regeneration with a carried remainder, rescaling of
 * max SP when a stat buff changes INT, potion loadout choice in the prep phase, potion use during
 * play, refills, and skill effects that swap, burn or heal pools. Command results and skill
 * effects are reported by appending events to the shared WorldContext.PendingEvents list rather
 * than being returned. AdvanceSpRegen calls SyncStatBuffMaxSp first, so each regeneration tick
 * works against the current cap. Loadouts live in two dictionaries: ChosenPotionLoadout holds what
 * the player picked, PotionLoadout holds what is left, and RefillLoadouts copies the first into
 * the second.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Match;
using Zalrotro.Simulation.Statuses;
using Zalrotro.Simulation.Systems;

namespace Zalrotro.Simulation.ResourcePools;

internal sealed class ResourceSystem
{
    /// <summary>
    /// Per-point rate handed to StatFormulas whenever a stat buff rescales MaxSp from INT.
    /// </summary>
    private const double StatBuffIntPerPoint = 0.04;

    /// <summary>
    /// Shared world state used throughout: entity lookup, config, current tick, the pending event
    /// list and support credit.
    /// </summary>
    private readonly WorldContext _ctx;
    /// <summary>
    /// Supplies the match phase for loadout submission and the sudden-death flag for potion use.
    /// </summary>
    private readonly IMatchPhaseView _phase;

    internal ResourceSystem(WorldContext ctx, IMatchPhaseView phase)
    {
        _ctx = ctx;
        _phase = phase;
    }

    // A `stat_buff` adds to INT holders (entity.StatBuffs) without touching class base. Keep MaxSp
    // aligned with the live INT: rescale from the recorded pre-buff max-SP using the same per-point
    // formula.
    internal void SyncStatBuffMaxSp(Entity entity, double elapsedSeconds)
    {
        var target = StatBuffs.IntBonus(entity, elapsedSeconds);
        // Once the applied bonus matches the target, calls on later ticks return here and change
        // nothing.
        if (target == entity.AppliedStatBuffIntBonus)
        {
            return;
        }
        // The unbuffed max is recorded only on the move from no bonus to some bonus. A change from
        // one nonzero bonus to another therefore rescales from the same recorded value and does
        // not compound.
        if (entity.AppliedStatBuffIntBonus == 0)
        {
            entity.MaxSpBeforeStatBuff = entity.MaxSp;
        }
        // The buff has ended, so the recorded value is restored exactly, with no rounding drift.
        if (target == 0)
        {
            entity.MaxSp = entity.MaxSpBeforeStatBuff;
        }
        else if (entity.ClassBaseSp > 0)
        {
            // With a known class base SP, the max is recomputed directly from that base and the
            // buffed INT.
            entity.MaxSp = StatFormulas.ApplyPerPoint(entity.ClassBaseSp, entity.Build.IntStat + target, StatBuffIntPerPoint);
        }
        else
        {
            // Without a class base, the recorded max is scaled by the ratio of the two
            // multipliers. For example, a recorded 100 with multipliers of 1.2 (buffed) and 1.0
            // (base) gives 120, rounded away from zero.
            var baseMult = StatFormulas.PerPointMultiplier(entity.Build.IntStat, StatBuffIntPerPoint);
            var targetMult = StatFormulas.PerPointMultiplier(entity.Build.IntStat + target, StatBuffIntPerPoint);
            entity.MaxSp = (int)Math.Round(entity.MaxSpBeforeStatBuff * targetMult / baseMult, MidpointRounding.AwayFromZero);
        }
        entity.AppliedStatBuffIntBonus = target;
        // A smaller max can leave current SP above it, so current SP is clamped down.
        if (entity.CurrentSp > entity.MaxSp)
        {
            entity.CurrentSp = entity.MaxSp;
        }
    }

    internal void AdvanceSpRegen(Entity entity, double elapsedSeconds)
    {
        SyncStatBuffMaxSp(entity, elapsedSeconds);

        // An entity with no SP pool never regenerates and its clock never moves.
        if (entity.MaxSp <= 0)
        {
            return;
        }
        // The 1e-9 tolerance lets a tick that lands on the due time despite floating-point error
        // still regenerate. Each call that passes moves the clock by only one interval.
        if (elapsedSeconds + 1e-9 < entity.NextSpRegenAtSeconds)
        {
            return;
        }

        // A blocking status pauses regeneration but never backfills what it skipped: the pending
        // carry is discarded and the next-regeneration clock moves on by one interval.
        if (StatusSystem.IsSpRegenBlocked(entity, elapsedSeconds))
        {
            entity.SpRegenCarry = 0;
            entity.NextSpRegenAtSeconds += _ctx.Config.SpRegenIntervalSeconds;
            return;
        }

        // The per-tick amount depends on MaxSp and effective INT. TakeWholeAmount takes the carry
        // by ref, so whatever it leaves in SpRegenCarry feeds into the next tick.
        var grant = RegenFormulas.TakeWholeAmount(
            RegenFormulas.SpRegenPerTick(entity.MaxSp, StatBuffs.EffectiveInt(entity, elapsedSeconds)),
            ref entity.SpRegenCarry);
        entity.CurrentSp = Math.Min(entity.MaxSp, entity.CurrentSp + grant);
        if (entity.CurrentSp >= entity.MaxSp)
        {
            // At cap: drop the carry rather than banking it against a future tick.
            entity.SpRegenCarry = 0;
        }
        entity.NextSpRegenAtSeconds += _ctx.Config.SpRegenIntervalSeconds;
    }

    /// <summary>
    /// Works like SP regeneration, with no stat-buff sync and a per-tick amount based only on
    /// MaxHp. Immortal or dead entities return before the clock check, so NextHpRegenAtSeconds
    /// stays put while they are in that state.
    /// </summary>
    internal void AdvanceHpRegen(Entity entity, double elapsedSeconds)
    {
        if (entity.IsImmortal || entity.IsDead)
        {
            return;
        }
        if (elapsedSeconds + 1e-9 < entity.NextHpRegenAtSeconds)
        {
            return;
        }

        // A blocking status pauses regeneration but never backfills what it skipped: discard the
        // pending carry and move the next-regeneration clock on by one interval.
        if (StatusSystem.IsHpRegenBlocked(entity, elapsedSeconds))
        {
            entity.HpRegenCarry = 0;
            entity.NextHpRegenAtSeconds += _ctx.Config.HpRegenIntervalSeconds;
            return;
        }

        var grant = RegenFormulas.TakeWholeAmount(RegenFormulas.HpRegenPerTick(entity.MaxHp), ref entity.HpRegenCarry);
        entity.CurrentHp = Math.Min(entity.MaxHp, entity.CurrentHp + grant);
        if (entity.CurrentHp >= entity.MaxHp)
        {
            // At cap: drop the carry rather than banking it against a future tick.
            entity.HpRegenCarry = 0;
        }
        entity.NextHpRegenAtSeconds += _ctx.Config.HpRegenIntervalSeconds;
    }

    /// <summary>
    /// Unknown ids and non-players are ignored without any event. Outside the prep phase the
    /// command is rejected. On success, both the current and the chosen loadout are set, so
    /// RefillLoadouts later restores this choice.
    /// </summary>
    internal void HandleSubmitLoadout(SubmitLoadoutCommand command)
    {
        if (!_ctx.Entities.TryGetValue(command.EntityId, out var entity) || entity.Kind != EntityKind.Player)
        {
            return;
        }

        if (_phase.Phase != MatchPhase.Prep)
        {
            _ctx.PendingEvents.Add(new LoadoutRejectedEvent(entity.Id, entity.Team, LoadoutRejectReason.NotInPrepPhase));
            return;
        }

        var rejection = ValidateLoadout(entity, command.HpPotionCount, command.SpPotionCount, _ctx.Config.PotionHpWeightUnits, _ctx.Config.PotionWeightUnits);
        if (rejection is not null)
        {
            _ctx.PendingEvents.Add(new LoadoutRejectedEvent(entity.Id, entity.Team, rejection.Value));
            return;
        }

        entity.PotionLoadout[PotionType.Hp] = command.HpPotionCount;
        entity.PotionLoadout[PotionType.Sp] = command.SpPotionCount;
        entity.ChosenPotionLoadout[PotionType.Hp] = command.HpPotionCount;
        entity.ChosenPotionLoadout[PotionType.Sp] = command.SpPotionCount;
        _ctx.PendingEvents.Add(new LoadoutAppliedEvent(entity.Id, entity.Team, command.HpPotionCount, command.SpPotionCount));
    }

    /// <summary>
    /// Returns null when the loadout is valid. Negative counts are checked first, so they never
    /// reach the weight check.
    /// </summary>
    private static LoadoutRejectReason? ValidateLoadout(Entity entity, int hpPotionCount, int spPotionCount, double hpWeight, double spWeight)
    {
        if (hpPotionCount < 0 || spPotionCount < 0)
        {
            return LoadoutRejectReason.NegativeCount;
        }
        if (!WeightFormulas.Fits(entity.CarryCapacityPotions, hpPotionCount, spPotionCount, hpWeight, spWeight))
        {
            return LoadoutRejectReason.OverCapacity;
        }
        return null;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first one that fails decides the single rejection
    /// reason reported.
    /// </summary>
    internal void HandleUsePotion(UsePotionCommand command)
    {
        if (!_ctx.Entities.TryGetValue(command.EntityId, out var entity) || entity.Kind != EntityKind.Player)
        {
            return;
        }

        if (entity.IsDead)
        {
            _ctx.PendingEvents.Add(new PotionRejectedEvent(entity.Id, entity.Team, command.Type, PotionRejectReason.Dead));
            return;
        }

        // Time comes from the tick count. For example, tick 30 with 0.05 s ticks gives 1.5 s.
        double ts = _ctx.Tick * _ctx.Config.TickDurationSeconds;
        if (entity.IsFrozen(ts))
        {
            _ctx.PendingEvents.Add(new PotionRejectedEvent(entity.Id, entity.Team, command.Type, PotionRejectReason.Frozen));
            return;
        }
        if (entity.Statuses.IsActive("stun", ts))
        {
            _ctx.PendingEvents.Add(new PotionRejectedEvent(entity.Id, entity.Team, command.Type, PotionRejectReason.Stunned));
            return;
        }
        if (entity.Statuses.IsActive("stone", ts))
        {
            _ctx.PendingEvents.Add(new PotionRejectedEvent(entity.Id, entity.Team, command.Type, PotionRejectReason.FullStone));
            return;
        }
        if (entity.Statuses.IsActive("stonePetrifying", ts))
        {
            _ctx.PendingEvents.Add(new PotionRejectedEvent(entity.Id, entity.Team, command.Type, PotionRejectReason.Petrifying));
            return;
        }
        if (entity.Statuses.IsActive("berserk", ts))
        {
            _ctx.PendingEvents.Add(new PotionRejectedEvent(entity.Id, entity.Team, command.Type, PotionRejectReason.Berserk));
            return;
        }
        if (_phase.IsSuddenDeath)
        {
            _ctx.PendingEvents.Add(new PotionRejectedEvent(entity.Id, entity.Team, command.Type, PotionRejectReason.SuddenDeath));
            return;
        }

        // A use at 1.5 s with a 1.0 s minimum interval blocks further uses until 2.5 s. The
        // tolerance lets a request at exactly 2.5 s through.
        if (entity.LastPotionUsedAtSeconds.HasValue
            && ts + 1e-9 < entity.LastPotionUsedAtSeconds.Value + _ctx.Config.MinPotionUseIntervalSeconds)
        {
            _ctx.PendingEvents.Add(new PotionRejectedEvent(entity.Id, entity.Team, command.Type, PotionRejectReason.RateLimited));
            return;
        }

        // A missing dictionary entry is treated the same as zero remaining.
        if (!entity.PotionLoadout.TryGetValue(command.Type, out var remaining) || remaining <= 0)
        {
            _ctx.PendingEvents.Add(new PotionRejectedEvent(entity.Id, entity.Team, command.Type, PotionRejectReason.NoneRemaining));
            return;
        }

        // The timestamp and the decrement are committed before the amount is computed. The
        // restored value is capped at the max, but the event reports the full computed amount.
        entity.LastPotionUsedAtSeconds = ts;
        entity.PotionLoadout[command.Type] = remaining - 1;

        int amount;
        if (command.Type == PotionType.Hp)
        {
            // The HP heal scales off the target's VIT.
            amount = PotionFormulas.ComputeHpHeal(_ctx.Config.PotionHpBaseHeal, entity.Build.Vit);
            entity.CurrentHp = Math.Min(entity.MaxHp, entity.CurrentHp + amount);
        }
        else
        {
            amount = PotionFormulas.ComputeSpRestore(_ctx.Config.PotionSpBaseRestore, StatBuffs.EffectiveInt(entity, ts));
            entity.CurrentSp = Math.Min(entity.MaxSp, entity.CurrentSp + amount);
        }

        _ctx.PendingEvents.Add(new PotionUsedEvent(entity.Id, command.Type, amount, true));
        // Resends both remaining counts, so the indexer requires both potion types to have keys.
        _ctx.PendingEvents.Add(new LoadoutAppliedEvent(entity.Id, entity.Team, entity.PotionLoadout[PotionType.Hp], entity.PotionLoadout[PotionType.Sp]));
    }

    /// <summary>
    /// Reads both types from ChosenPotionLoadout, so every player passed in must already have both
    /// keys.
    /// </summary>
    internal void RefillLoadouts(IEnumerable<Entity> players)
    {
        foreach (var entity in players)
        {
            var hp = entity.ChosenPotionLoadout[PotionType.Hp];
            var sp = entity.ChosenPotionLoadout[PotionType.Sp];
            if (!WeightFormulas.Fits(entity.CarryCapacityPotions, hp, sp, _ctx.Config.PotionHpWeightUnits, _ctx.Config.PotionWeightUnits))
            {
                // The chosen load no longer fits the carry capacity: scale it down until it fits.
                (hp, sp) = WeightFormulas.ScaleToCapacity(entity.CarryCapacityPotions, hp, sp, _ctx.Config.PotionHpWeightUnits, _ctx.Config.PotionWeightUnits);
                entity.ChosenPotionLoadout[PotionType.Hp] = hp;
                entity.ChosenPotionLoadout[PotionType.Sp] = sp;
            }
            entity.PotionLoadout[PotionType.Hp] = hp;
            entity.PotionLoadout[PotionType.Sp] = sp;
            _ctx.PendingEvents.Add(new LoadoutAppliedEvent(entity.Id, entity.Team, entity.PotionLoadout[PotionType.Hp], entity.PotionLoadout[PotionType.Sp]));
        }
    }

    /// <summary>
    /// Trace with a caster at 30/100, a target at 80, cost 10 and finite SP: the caster gets
    /// clamp(80, 0, 100) + 10 = 90, and the target gets clamp(30 - 10, 0, target max) = 20. The
    /// event carries 80, the value before the cost is added.
    /// </summary>
    internal void SwapSp(Entity caster, Entity target, int spCost)
    {
        var paid = caster.InfiniteSp ? 0 : spCost;
        var casterPre = caster.CurrentSp;
        var newCaster = Math.Clamp(target.CurrentSp, 0, caster.MaxSp);
        caster.CurrentSp = newCaster + paid;
        target.CurrentSp = Math.Clamp(casterPre - paid, 0, target.MaxSp);
        _ctx.PendingEvents.Add(new ManaSwapCompletedEvent(caster.Id, target.Id, newCaster, target.CurrentSp, hasCasterSpAfter: true, hasTargetSpAfter: true));
    }

    /// <summary>
    /// All of the target's SP is zeroed and the prior amount is reported. The caster's SP does not
    /// change.
    /// </summary>
    internal void BurnSp(Entity caster, Entity target)
    {
        var burnedAmount = target.CurrentSp;
        target.CurrentSp = 0;
        _ctx.PendingEvents.Add(new ManaBurnCompletedEvent(caster.Id, target.Id, burnedAmount, hasAmountBurned: true));
    }

    /// <summary>
    /// Only the headroom is applied: a target at 90/100 given 25 gains 10. The event reports 25,
    /// with negative amounts shown as 0. Any positive amount records support credit, even when the
    /// target was already at full HP.
    /// </summary>
    internal void HealHp(Entity caster, Entity target, int amount)
    {
        var headroom = Math.Max(0, target.MaxHp - target.CurrentHp);
        var heal = Math.Max(0, Math.Min(amount, headroom));
        target.CurrentHp += heal;
        _ctx.PendingEvents.Add(new HealedEvent(caster.Id, target.Id, Math.Max(0, amount), hasAmount: true));
        if (amount > 0)
        {
            _ctx.Credit.RecordSupport(target, caster.Id);
        }
    }

    /// <summary>
    /// No kind or phase check is made. Within this class the flag only zeroes the cost paid in
    /// SwapSp.
    /// </summary>
    internal void HandleSetInfiniteSp(SetInfiniteSpCommand command)
    {
        if (!_ctx.Entities.TryGetValue(command.EntityId, out var entity))
        {
            return;
        }
        entity.InfiniteSp = command.Enabled;
    }
}
