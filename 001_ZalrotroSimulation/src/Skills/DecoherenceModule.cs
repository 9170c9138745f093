/*
 * Dispels all removable statuses from a unit target through the world services, unless the target
 * is shielded from the caster's hostility, in which case the completed cast does nothing.
 */
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class DecoherenceModule : SkillModuleBase
    {
        public const string DefaultKind = "decoherence";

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
            if (TeamRules.ShieldsFromHostile(caster, target, elapsedSeconds))
            {
                return;
            }
            services.TryDispelAll(target, elapsedSeconds);
        }
    }
}
