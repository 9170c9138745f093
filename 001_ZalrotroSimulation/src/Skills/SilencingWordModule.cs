using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// Silencing Word — a unit-targeted skill: an allied target is rejected with
    /// <see cref="SkillRejectReason.SameTeam"/>; on completion the target's cast is interrupted
    /// (<see cref="ISkillWorldServices.InterruptCast"/>).
    /// </summary>
    internal sealed class SilencingWordModule : SkillModuleBase
    {
        public const string DefaultKind = "silencingWord";
        public override string Kind => DefaultKind;
        public override bool Supports(SkillTargetingType targetingType) => targetingType == SkillTargetingType.Unit;

        /// <summary>
        /// Same gate as Mana Burn, and a null target is let through.
        /// </summary>
        public override SkillRejectReason? ValidateTargeting(
            Entity caster,
            SkillDefinition skill,
            Entity? target,
            Cell? targetCell,
            double elapsedSeconds,
            ISkillWorldServices services)
            => target is not null && TeamRules.IsAlly(target, caster)
                ? SkillRejectReason.SameTeam
                : null;

        public override void OnCastCompleted(Entity caster, SkillDefinition skill, Entity target, double elapsedSeconds, ISkillWorldServices services)
        {
            // No shield check: the interruption always applies.
            services.InterruptCast(target);
        }
    }
}
