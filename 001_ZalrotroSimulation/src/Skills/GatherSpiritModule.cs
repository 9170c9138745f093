/*
 * Adds the skill's spirit gain to a living caster, capped at MaxSpirits, with the skill's duration
 * converted from milliseconds to seconds and the change tagged as gathered.
 */
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class GatherSpiritModule : SkillModuleBase
    {
        public const string DefaultKind = "gatherSpirit";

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
            services.AddSpirits(
                caster,
                skill.SpiritsGained,
                skill.MaxSpirits,
                skill.DurationMs / 1000.0,
                SpiritChangeReason.Gathered,
                elapsedSeconds
            );
        }
    }
}
