using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Statuses;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// Quickening Rite — a unit-targeted skill: applies the <c>quickeningRite</c> status to a living target
    /// for the skill's duration, recording the caster as its source. A berserked target gains nothing.
    /// </summary>
    internal sealed class QuickeningRiteModule : SkillModuleBase
    {
        public const string DefaultKind = "quickeningRite";
        public override string Kind => DefaultKind;
        public override bool Supports(SkillTargetingType targetingType) => targetingType == SkillTargetingType.Unit;

        public override void OnCastCompleted(Entity caster, SkillDefinition skill, Entity target, double elapsedSeconds, ISkillWorldServices services)
        {
            // A null target is tolerated here even though the parameter is non-nullable.
            if (target is null || target.IsDead)
            {
                return;
            }

            // A berserked target ignores new buffs.
            if (target.Statuses.IsActive("berserk", elapsedSeconds))
            {
                return;
            }

            services.ApplyStatus(target, DefaultKind, skill.DurationMs / 1000.0, caster.Id, elapsedSeconds);
        }
    }
}
