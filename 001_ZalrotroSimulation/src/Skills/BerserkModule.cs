/*
 * Registers the berserk kind for self targeting only. When such a cast finishes, it passes the
 * caster, skill and current time to the world services.
 */
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>Starts berserk on the caster once the self cast completes.</summary>
    internal sealed class BerserkModule : SkillModuleBase
    {
        public const string DefaultKind = "berserk";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Self;
        }

        public override void OnSelfCastCompleted(
            Entity caster,
            SkillDefinition skill,
            double elapsedSeconds,
            ISkillWorldServices services)
        {
            // A caster who died before the cast finished gets no berserk, because the services
            // call is skipped.
            if (caster.IsDead)
            {
                return;
            }

            services.StartBerserk(caster, skill, elapsedSeconds);
        }
    }
}
