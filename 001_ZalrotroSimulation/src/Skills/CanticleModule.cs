/*
 * Hands a completed self-cast to the world services, which start a performance for the caster. The
 * kind string comes from the constructor, so one module class can be registered under more than
 * one kind.
 */
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class CanticleModule : SkillModuleBase
    {
        public const string DefaultKind = "canticle";

        private readonly string _kind;

        public CanticleModule(string kind = DefaultKind)
        {
            _kind = kind;
        }

        public override string Kind => _kind;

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
            services.StartPerformance(caster, skill, elapsedSeconds);
        }
    }
}
