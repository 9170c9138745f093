/*
 * Tries to freeze a non-allied unit target with an escalating-chance roll keyed by skill, caster
 * and target. Targeting refuses allies; completion skips the roll when hard CC would block the
 * freeze or the target is already frozen, and a failed roll has no effect.
 */
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class FrostlockModule : SkillModuleBase
    {
        public const string DefaultKind = "escalatingFreeze";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Unit;
        }

        public override SkillRejectReason? ValidateTargeting(
            Entity caster,
            SkillDefinition skill,
            Entity target,
            Grid.Cell? targetCell,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            if (target == null || !TeamRules.IsAlly(target, caster))
            {
                return null;
            }
            return SkillRejectReason.SameTeam;
        }

        public override void OnCastCompleted(
            Entity caster,
            SkillDefinition skill,
            Entity target,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            // Checking hard CC and an existing freeze before rolling means these cases do not go
            // through RollEscalatingChance.
            if (services.WouldHardCcBlock(target, "freeze", elapsedSeconds))
            {
                return;
            }
            if (services.IsFrozen(target, elapsedSeconds))
            {
                return;
            }
            // Unlike the stone roll, this call passes no resistance stat.
            bool roll = services.RollEscalatingChance(
                skill.Id,
                caster.Id,
                target.Id,
                skill.EscalatingChanceLadderPercent,
                skill.EscalatingChanceDecayGapSeconds,
                elapsedSeconds
            );
            if (!roll)
            {
                return;
            }
            // A successful roll freezes for the skill's base duration, crediting the caster.
            services.ApplyFreeze(
                target,
                skill.FreezeDurationBaseMs,
                elapsedSeconds,
                caster.Id
            );
        }
    }
}
