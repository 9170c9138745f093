using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// Mirror Shield — a self-targeted skill: applies the <c>mirrorShield</c> status to the caster for the
    /// skill's duration.
    /// </summary>
    internal sealed class MirrorShieldModule : SkillModuleBase
    {
        public const string DefaultKind = "mirrorShield";
        public override string Kind => DefaultKind;
        public override bool Supports(SkillTargetingType targetingType) => targetingType == SkillTargetingType.Self;

        /// <summary>
        /// Unlike IronWill, this applies no dead-caster check and no payload, so the status always
        /// carries its default payload.
        /// </summary>
        public override void OnSelfCastCompleted(Entity caster, SkillDefinition skill, double elapsedSeconds, ISkillWorldServices services)
            => services.ApplyStatus(caster, MirrorShieldModule.DefaultKind, skill.DurationMs / 1000.0, caster.Id, elapsedSeconds);
    }
}
