using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>Parry — a self-targeted skill; applies the <c>parry</c> status to the caster for the skill's duration.</summary>
    internal sealed class ParryModule : SkillModuleBase
    {
        public const string DefaultKind = "parry";
        public override string Kind => DefaultKind;
        public override bool Supports(SkillTargetingType targetingType) => targetingType == SkillTargetingType.Self;
        public override void OnSelfCastCompleted(Entity caster, SkillDefinition skill, double elapsedSeconds, ISkillWorldServices services)
            => services.ApplyStatus(caster, DefaultKind, skill.DurationMs / 1000.0, caster.Id, elapsedSeconds);
    }
}
