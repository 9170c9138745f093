using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Statuses;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// Mana Burn — a unit-targeted skill: an allied target is rejected with
    /// <see cref="SkillRejectReason.SameTeam"/>. On completion a dead target or one shielded from the caster
    /// is skipped; otherwise the skill's escalating-chance ladder is rolled
    /// (<see cref="ISkillWorldServices.RollEscalatingChance"/>) and, on success, the target's SP is burned
    /// (<see cref="ISkillWorldServices.BurnSp"/>).
    /// </summary>
    internal sealed class ManaBurnModule : SkillModuleBase
    {
        public const string DefaultKind = "manaBurn";
        public override string Kind => DefaultKind;
        public override bool Supports(SkillTargetingType targetingType) => targetingType == SkillTargetingType.Unit;

        /// <summary>
        /// A null target passes this check. Only a living or dead ally is turned away here, and the
        /// shared target-rule gate handles the rest.
        /// </summary>
        public override SkillRejectReason? ValidateTargeting(
            Entity caster,
            SkillDefinition skill,
            Entity? target,
            Cell? targetCell,
            double elapsedSeconds,
            ISkillWorldServices services)
            => target is not null && TeamRules.IsAlly(target, caster)
                ? SkillRejectReason.SameTeam
                : null;

        public override void OnCastCompleted(Entity caster, SkillDefinition skill, Entity target, double elapsedSeconds, ISkillWorldServices services)
        {
            // A shielded target is skipped before the chance roll. The escalating ladder therefore
            // never advances against a target the caster cannot affect.
            if (target.IsDead || TeamRules.ShieldsFromHostile(caster, target, elapsedSeconds))
            {
                return;
            }

            // The roll is keyed by skill, caster and target, so each caster and target pair climbs
            // its own ladder. The decay gap in seconds lets the ladder fall back between casts.
            if (!services.RollEscalatingChance(
                    skill.Id,
                    caster.Id,
                    target.Id,
                    skill.EscalatingChanceLadderPercent,
                    skill.EscalatingChanceDecayGapSeconds,
                    elapsedSeconds))
            {
                return;
            }

            // SP is burned only after a successful roll. A failed roll leaves both entities
            // unchanged.
            services.BurnSp(caster, target);
        }
    }
}
