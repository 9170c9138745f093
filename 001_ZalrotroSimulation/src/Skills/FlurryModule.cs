/*
 * Gives the living caster a timed self speed buff whose packed speed value is 0 and which is
 * flagged to cure only attack slows.
 */
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class FlurryModule : SkillModuleBase
    {
        public const string DefaultKind = "flurry";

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
            services.ApplySpeedBuff(
                caster,
                DefaultKind,
                skill.DurationMs / 1000.0,
                caster.Id,
                0,
                elapsedSeconds,
                cureAttackSlowsOnly: true
            );
        }
    }
}
