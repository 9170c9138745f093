/*
 * Applies a timed speed buff to a living unit target under the kind's own status name. Movement
 * percent and attack-interval reduction percent are combined into one packed value by the status
 * system, the caster is recorded as its source, and the duration is converted from milliseconds to
 * seconds.
 */
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Statuses;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class DivineHasteModule : SkillModuleBase
    {
        public const string DefaultKind = "divineHaste";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Unit;
        }

        public override void OnCastCompleted(
            Entity caster,
            SkillDefinition skill,
            Entity target,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            if (target == null || target.IsDead)
            {
                return;
            }
            services.ApplySpeedBuff(
                target,
                DefaultKind,
                skill.DurationMs / 1000.0,
                caster.Id,
                StatusSystem.PackSpeedBuff(
                    skill.SpeedBuffMovePercent,
                    skill.SpeedBuffAttackIntervalReductionPercent
                ),
                elapsedSeconds
            );
        }
    }
}
