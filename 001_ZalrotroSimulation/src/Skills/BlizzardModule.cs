/*
 * Runs a ground-targeted field that deals magic damage on each hit, counts each target's unblocked
 * hits, and freezes a target once the count reaches the skill's threshold. CanGroundEffectTarget
 * keeps frozen targets out of the field, and OnGroundEffectHit does the work: damage, then hit
 * counting and an event, then either a freeze or a knockback. The per-target hit count is held by
 * the world services, keyed by effect and target id.
 */
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Skills;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class BlizzardModule : SkillModuleBase
    {
        public const string DefaultKind = "groundFreezeField";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Ground;
        }

        /// <summary>
        /// Targets that are already frozen are not valid, so they take no damage and gain no hit
        /// count until the freeze ends.
        /// </summary>
        public override bool CanGroundEffectTarget(
            GroundEffect effect,
            SkillDefinition skill,
            Entity target,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            return !services.IsFrozen(target, elapsedSeconds);
        }

        public override void OnGroundEffectHit(
            GroundEffect effect,
            SkillDefinition skill,
            Entity owner,
            Entity target,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            // The effect's variant, if it has one and the skill defines it, overrides the skill's
            // damage ratio and freeze threshold; otherwise the skill's own values are used.
            SkillVariantDefinition variant = null;
            if (effect.VariantId != null)
            {
                skill.Variants?.TryGetValue(effect.VariantId, out variant);
            }
            double ratio =
                variant != null ? variant.MatkRatioPercentPerHit : skill.MatkRatioPercentPerHit;
            Combat.DamageOutcome hit = services.ApplyMagicDamage(
                owner,
                target,
                ratio,
                DamageSource.GroundEffect,
                elapsedSeconds,
                null,
                effect.IsOvercharged
            );
            // A blocked hit ends the tick early: it adds no hit count, raises no event and causes
            // no knockback.
            if (hit.Blocked)
            {
                return;
            }
            int hitsSoFar = services.RegisterGroundEffectHit(effect, target.Id);
            int hitsRequired = variant != null
                ? variant.HitsRequiredToFreeze
                : skill.HitsRequiredToFreeze;
            services.RaiseEvent(
                new GroundEffectHitEvent(target.Id, effect.Id, effect.SkillId, hitsSoFar, hitsRequired)
            );
            // A threshold below 1 turns freezing off. Example: with hitsRequired 3, the third
            // unblocked hit freezes the target. If hard CC would block the freeze, the count is
            // kept and the code falls through to knockback, so the next hit checks again.
            if (hitsRequired >= 1 && hitsSoFar >= hitsRequired && !services.WouldHardCcBlock(target, "freeze", elapsedSeconds))
            {
                // Resetting before the freeze means a target needs a full new set of hits to be
                // frozen again.
                services.ResetGroundEffectHitCount(effect, target.Id);
                services.ApplyFreeze(
                    target,
                    skill.FreezeDurationBaseMs,
                    elapsedSeconds,
                    owner.Id
                );
                // A freezing hit never also knocks the target back.
                return;
            }
            // Knockback applies only when the target is not shielded from the owner team's
            // hostility.
            if (!TeamRules.ShieldsFromHostile(effect.OwnerTeam, target, elapsedSeconds))
            {
                services.ApplyGroundEffectKnockback(target, effect, elapsedSeconds);
            }
        }
    }
}
