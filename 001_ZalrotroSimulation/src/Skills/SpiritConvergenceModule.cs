/*
 * Raises a living caster's spirits to the skill's fill target, with the skill's duration converted
 * from milliseconds to seconds and the change tagged as converged.
 */
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class SpiritConvergenceModule : SkillModuleBase
    {
        public const string DefaultKind = "spiritConvergence";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Self;
        }

        public override void OnSelfCastCompleted(
            Entity caster,
            SkillDefinition skill,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            if (caster.IsDead)
            {
                return;
            }
            services.FillSpirits(
                caster,
                skill.SpiritsFillTo,
                skill.DurationMs / 1000.0,
                SpiritChangeReason.Converged,
                elapsedSeconds
            );
        }
    }
}
