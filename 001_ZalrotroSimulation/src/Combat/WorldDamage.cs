using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Systems;
using System;

namespace Zalrotro.Simulation.Combat;

// The damage math the world exposes: element × shield → final magic damage, plus physical
// and defence-ignoring damage, all resolved through the damage pipeline.
internal sealed class WorldDamage
{
    private readonly WorldContext _ctx;
    private readonly IDamagePipelineHooks _hooks;
    private readonly Zalrotro.Simulation.Statuses.StatusSystem _statuses;
    private SimulationConfig _config => _ctx.Config;
    private ElementTable _elementTable => _ctx.ElementTable;

    internal WorldDamage(WorldContext ctx, IDamagePipelineHooks hooks, Zalrotro.Simulation.Statuses.StatusSystem statuses)
    {
        _ctx = ctx;
        _hooks = hooks;
        _statuses = statuses;
    }

    // The mitigation recipient: the templar currently covering `target`, else the target
    // itself. Shield and element reads use this recipient while the outcome stays on `target`.
    private Entity MitigationRecipient(Entity target, double elapsedSeconds)
        => _statuses.CoveringTemplarOf(target, elapsedSeconds) ?? target;

    // Element × shield → final magic damage. The attack element is matched against the
    // defending element of the mitigation recipient.
    // isOvercharged multiplies the caster's MATK only (not the defending INT, the element
    // matchup or the shield reduction).
    //
    // defendingElementOverride: when non-null and no cover is active, this value is taken as
    // the defending element for the matchup multiply *instead of* ResolveDefendingElement(target).
    // While a cover is active the covering recipient's own defending element is used.
    internal DamageOutcome ApplyMagicDamage(
        Entity caster, Entity target,
        double matkRatioPercentPerHit, DamageSource source, double elapsedSeconds,
        string? attackElement = null, bool isOvercharged = false,
        string? defendingElementOverride = null)
    {
        // The effective MATK is truncated to int before the overcharge multiplier and the hit
        // formula are applied.
        int attackerAttack = Zalrotro.Simulation.Statuses.BaseAttackBuffs.EffectiveBaseMatk(caster, elapsedSeconds);
        Entity mitigationRecipient = MitigationRecipient(target, elapsedSeconds);
        // Cover is detected by reference identity, because MitigationRecipient returns the target
        // itself when no templar covers it.
        bool coverActive = !ReferenceEquals(mitigationRecipient, target);
        // The tank's own gear + defending element drive the cover mitigation (see above).
        bool defenderShielded = HeldItemRules.TryGetCurrentHeldItem(mitigationRecipient, out HeldItemDefinition? defenderHeldItem)
            && defenderHeldItem!.HasShield;
        // A caller's defendingElementOverride is ignored while a cover is active, because the
        // tank's own state decides the matchup.
        string? defendingElement = coverActive
            ? ResolveDefendingElement(mitigationRecipient, elapsedSeconds)
            : defendingElementOverride ?? ResolveDefendingElement(target, elapsedSeconds);
        double matkMultiplier = _elementTable.Multiplier(attackElement, defendingElement);
        // Overcharge: flat multiplier on the attacker's effective MATK only, never applied to
        // the defensive INT, the element matchup result or the shield reduction.
        double overchargeMatkMultiplier = isOvercharged ? 1.0 + _config.OverchargeMatkBonusPercent / 100.0 : 1.0;
        int mitigatedDamage = MagicDamageFormulas.ComputeHit(
            attackerAttack,
            matkRatioPercentPerHit,
            Zalrotro.Simulation.Statuses.StatBuffs.EffectiveInt(caster, elapsedSeconds),
            Zalrotro.Simulation.Statuses.StatusSystem.IsMitigationOff(mitigationRecipient, elapsedSeconds) ? 1 : Zalrotro.Simulation.Statuses.StatBuffs.EffectiveInt(mitigationRecipient, elapsedSeconds),
            matkMultiplier,
            defenderShielded,
            _config.ShieldDamageReductionPercent,
            overchargeMatkMultiplier);
        // The caster stays the attacker and the original target takes the outcome, even when a
        // tank's stats drove the mitigation.
        return ResolveDamage(caster, target, mitigatedDamage, source, elapsedSeconds);
    }

    // A Frozen defender defends as water, an active Stone status as earth, else neutral.
    internal static string ResolveDefendingElement(Entity target, double elapsedSeconds)
    {
        // Frozen is checked before Stone, so a defender that is both defends as water.
        if (target.IsFrozen(elapsedSeconds)) return "water";
        if (target.Statuses.IsActive("stone", elapsedSeconds)) return "earth";
        return "neutral";
    }

    // A thin wrapper over DamagePipeline.Resolve with the real attacker.
    internal DamageOutcome ResolveDamage(
        Entity attacker, Entity target, int mitigatedDamage, DamageSource source, double elapsedSeconds,
        bool isPhysical = false, bool treatAsMelee = false)
    {
        var hit = new DamageHit(attacker, target, mitigatedDamage, source, elapsedSeconds, isPhysical, treatAsMelee);
        return DamagePipeline.Resolve(in hit, _hooks);
    }

    // Physical damage from a raw value: the recipient's shield reduction, then the ranged
    // remaining percent, then the provoked damage-taken multiplier, each clamped to ≥1.
    // `flatBonusAfterMitigation` is added to the mitigated remainder (not run through the
    // shield or multipliers again).
    internal DamageOutcome ApplyPhysicalDamage(
        Entity attacker, Entity target, int rawDamage, DamageSource source,
        double elapsedSeconds, int flatBonusAfterMitigation = 0)
    {
        int mitigatedDamage = rawDamage;
        // Cover resolves the tank's gear and state, not the original target's.
        Entity mitigationRecipient = MitigationRecipient(target, elapsedSeconds);
        if (HeldItemRules.TryGetCurrentHeldItem(mitigationRecipient, out HeldItemDefinition? heldItem) && heldItem!.HasShield)
        {
            // Reduce the physical damage by the shield reduction %.
            double shieldMultiplier = Math.Max(0.0, 1.0 - _config.ShieldDamageReductionPercent / 100.0);
            // The remainder is floored and then clamped to at least 1. For example, 10 raw with a
            // 25% reduction gives floor(7.5) = 7, and a 100% reduction still leaves 1.
            mitigatedDamage = Math.Max(1, (int)Math.Floor(mitigatedDamage * shieldMultiplier));
        }
        // Ranged reductions folded into one remaining percent, applied to the mitigated remainder.
        int remainingPercent = _statuses.RangedPhysicalRemainingPercent(mitigationRecipient, attacker, target, elapsedSeconds);
        if (remainingPercent < 100)
        {
            // The long cast keeps damage times percent from overflowing int, and the division
            // truncates. For example, 7 at 60% gives 420 / 100 = 4. A percent of 100 or more
            // leaves the damage unchanged here, and any reduction still leaves at least 1.
            mitigatedDamage = Math.Max(1, (int)((long)mitigatedDamage * remainingPercent / 100L));
        }
        // Provoked's damage-taken multiplier, applied the same way after mitigation.
        double provokedMultiplier = Zalrotro.Simulation.Statuses.ProvokedRules.DamageTakenMultiplier(mitigationRecipient, elapsedSeconds);
        // An exact 1.0 skips the floor and clamp, so the damage passes through untouched.
        if (provokedMultiplier != 1.0)
        {
            mitigatedDamage = Math.Max(1, (int)Math.Floor(mitigatedDamage * provokedMultiplier));
        }
        // The bonus is added after every clamp, so it is never scaled and the final value is not
        // re-clamped.
        mitigatedDamage += flatBonusAfterMitigation;
        // The hit is passed on as physical, so the pipeline can tell it apart from magic damage.
        return ResolveDamage(attacker, target, mitigatedDamage, source, elapsedSeconds, isPhysical: true);
    }

    // A direct damage ignoring DEF: the damage is a raw value given by the caller, not derived
    // from the target's DEF. It resolves as physical with treatAsMelee = true.
    // `rawDamage` is clamped to ≥0 and only the recipient's shield reduction is applied here.
    internal DamageOutcome ApplyIgnoringDefenceDamage(
        Entity attacker, Entity target, int rawDamage, DamageSource source, double elapsedSeconds)
    {
        // Negative raw damage is treated as 0.
        int mitigatedDamage = Math.Max(0, rawDamage);
        Entity mitigationRecipient = MitigationRecipient(target, elapsedSeconds);
        // A raw value of 0 skips the shield read, so a zero hit stays 0.
        if (mitigatedDamage > 0 && HeldItemRules.TryGetCurrentHeldItem(mitigationRecipient, out HeldItemDefinition? heldItem) && heldItem!.HasShield)
        {
            // final_damage = ideal_damage * (1 - shield_reduction%).
            double shieldMultiplier = Math.Max(0.0, 1.0 - _config.ShieldDamageReductionPercent / 100.0);
            // There is no ≥1 clamp on this path, so a shield can bring small hits to 0. For
            // example, 1 damage with a 50% reduction floors to 0.
            mitigatedDamage = (int)Math.Floor(mitigatedDamage * shieldMultiplier);
        }
        return ResolveDamage(attacker, target, mitigatedDamage, source, elapsedSeconds, isPhysical: true, treatAsMelee: true);
    }
}
