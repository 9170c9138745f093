using System;

namespace Zalrotro.Simulation.Combat
{
    /// <summary>A single damage profile: attacker, target, raw magnitude, source tag, elapsed, physical-or-not, treat-as-melee. Stat effects deriving from the source are computed by the caller BEFORE constructing this struct — the pipeline only sees the computed magnitude + the source tag.</summary>
    internal readonly struct DamageHit
    {
        public readonly Entity Attacker;
        public readonly Entity Target;
        public readonly int RawDamage;
        public readonly Events.DamageSource Source;
        public readonly double ElapsedSeconds;
        public readonly bool IsPhysical;
        /// <summary>
        /// With TreatAsMelee set, EffectiveDistance reports 1 whatever the cells are.
        /// </summary>
        public readonly bool TreatAsMelee;      // counts the hit as distance 1
        public DamageHit(Entity attacker, Entity target, int rawDamage, Events.DamageSource source, double elapsedSeconds,
                         bool isPhysical = false, bool treatAsMelee = false)
        {
            Attacker = attacker;
            Target = target;
            RawDamage = rawDamage;
            Source = source;
            ElapsedSeconds = elapsedSeconds;
            IsPhysical = isPhysical;
            TreatAsMelee = treatAsMelee;
        }
    }

    /// <summary>The all-source damage pipeline: <c>Blocked(hit) → DoublePenanceMark → SanctifiedShield → redirect → subtract+clamp → RaiseDamageDealt → MirrorReflect → OnDamagedTriggers</c>.
    /// Hooks let the caller plug in the specific behaviours.</summary>
    internal static class DamagePipeline
    {
        /// <summary>
        /// The order matters. The mark and shield run before the redirect, so a redirected hit
        /// carries already-reduced damage. The reflect and triggers see the amount after reduction.
        /// </summary>
        public static DamageOutcome Resolve(in DamageHit hit, IDamagePipelineHooks hooks)
        {
            // 1) Block check — short-circuits before anything else.
            if (hooks.IsBlocked(hit))
                return DamageOutcome.Miss(hit.Target);

            // 2) Pre-subtract chain: Double-Penance mark then sanctified shield — both run before the redirect.
            int rawAfterPreSubtract = hooks.ApplyDoublePenanceMark(hit, hit.RawDamage);
            rawAfterPreSubtract = hooks.ApplySanctifiedShield(hit, rawAfterPreSubtract);

            // 3) Redirect.
            Entity actualTarget = hooks.ResolveRedirect(hit) ?? hit.Target;
            // A hit reduced to 0 or less is never redirected and stays on the original target.
            if (rawAfterPreSubtract <= 0)
                actualTarget = hit.Target;
            bool wentThroughRedirect = !ReferenceEquals(actualTarget, hit.Target);

            // 4) Subtract from the resolved target.
            actualTarget.CurrentHp -= rawAfterPreSubtract;
            // A negative amount left by the hooks would raise HP here; no upper clamp is applied.
            if (actualTarget.IsImmortal && actualTarget.CurrentHp < 1) actualTarget.CurrentHp = 1; // Immortal never drops below 1 HP.
            else if (actualTarget.CurrentHp < 0) actualTarget.CurrentHp = 0;

            // 5) DamageDealt broadcast, then mirror reflect.
            hooks.RaiseDamageDealt(hit, actualTarget, rawAfterPreSubtract);
            // The reflect runs even for redirected hits, using the redirect target.
            hooks.ApplyMirrorReflect(hit, actualTarget, rawAfterPreSubtract);

            // 6) Hit-triggered effects — only for hits that were not redirected.
            if (!wentThroughRedirect)
                hooks.RunTriggers(hit, actualTarget, rawAfterPreSubtract, wentThroughRedirect);

            return DamageOutcome.Hit(actualTarget, rawAfterPreSubtract, wentThroughRedirect);
        }
    }
}
