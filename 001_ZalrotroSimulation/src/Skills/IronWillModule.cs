using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Statuses;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// Iron Will — a self-targeted skill: applies the <c>ironWill</c> status to the caster for the skill's
    /// duration, carrying <c>skill.IronWillMaxHits</c> as its payload. A dead caster gains nothing.
    /// </summary>
    internal sealed class IronWillModule : SkillModuleBase
    {
        public const string DefaultKind = "ironWill";
        public override string Kind => DefaultKind;
        public override bool Supports(SkillTargetingType targetingType) => targetingType == SkillTargetingType.Self;

        /// <summary>
        /// This only runs for self-targeted casts, because Supports admits SkillTargetingType.Self
        /// alone.
        /// </summary>
        public override void OnSelfCastCompleted(Entity caster, SkillDefinition skill, double elapsedSeconds, ISkillWorldServices services)
        {
            if (caster.IsDead)
            {
                return;
            }
            // Duration is given in milliseconds and passed in seconds, so a DurationMs of 2500
            // becomes 2.5. IronWillMaxHits goes in as the status payload.
            services.ApplyStatus(caster, IronWillModule.DefaultKind, skill.DurationMs / 1000.0, caster.Id, elapsedSeconds,
                skill.IronWillMaxHits);
        }
    }
}
