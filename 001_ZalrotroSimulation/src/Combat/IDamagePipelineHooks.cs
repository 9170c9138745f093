/*
 * Hooks a damage pipeline calls on one hit, passed by read-only reference: block test, damage
 * adjustments, redirect target, then damage-dealt, reflect and trigger callbacks.
 */
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Songs;

namespace Zalrotro.Simulation.Combat
{
    internal interface IDamagePipelineHooks
    {
        bool IsBlocked(in DamageHit hit);
        /// <summary>
        /// Returns the damage after this adjustment; the next hook returns its own adjusted damage.
        /// </summary>
        int ApplyDoublePenanceMark(in DamageHit hit, int damage);
        int ApplySanctifiedShield(in DamageHit hit, int damage);
        Entity ResolveRedirect(in DamageHit hit);
        void RaiseDamageDealt(in DamageHit hit, Entity actualTarget, int appliedDamage);
        void ApplyMirrorReflect(in DamageHit hit, Entity actualTarget, int appliedDamage);
        void RunTriggers(in DamageHit hit, Entity actualTarget, int appliedDamage, bool wentThroughRedirect);
    }
}
