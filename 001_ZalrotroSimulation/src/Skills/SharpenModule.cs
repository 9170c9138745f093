using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Statuses;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// Sharpen — a self-targeted skill: applies the <c>sharpen</c> status to the caster for the skill's
    /// duration, with the skill's <c>AtkBonusFlat</c> as its payload. A dead or berserked caster gains nothing.
    /// </summary>
    internal sealed class SharpenModule : SkillModuleBase
    {
        public const string DefaultKind = "sharpen";
        public override string Kind => DefaultKind;
        public override bool Supports(SkillTargetingType targetingType) => targetingType == SkillTargetingType.Self;

        public override void OnSelfCastCompleted(Entity caster, SkillDefinition skill, double elapsedSeconds, ISkillWorldServices services)
        {
            if (caster.IsDead)
            {
                return;
            }

            // A berserked caster ignores new buffs.
            if (caster.Statuses.IsActive("berserk", elapsedSeconds))
            {
                return;
            }

            // skill.AtkBonusFlat is stored as the payload. The status reads it for the bonus, not
            // the skill definition.
            services.ApplyStatus(caster, DefaultKind, skill.DurationMs / 1000.0, caster.Id, elapsedSeconds, skill.AtkBonusFlat);
        }
    }
}
