using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Statuses;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// Puts a timed status on the target that carries flat attack and magic attack bonuses,
    /// packed into the status data. A target in berserk gets nothing.
    /// </summary>
    internal sealed class BlessedArmsModule : SkillModuleBase
    {
        public const string DefaultKind = "blessedArms";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Unit;
        }

        public override void OnCastCompleted(
            Entity caster,
            SkillDefinition skill,
            Entity? target,
            double elapsedSeconds,
            ISkillWorldServices services)
        {
            if (target == null || target.IsDead)
            {
                return;
            }

            // Berserk blocks the buff entirely; nothing is applied or refreshed.
            if (target.Statuses.IsActive(BerserkModule.DefaultKind, elapsedSeconds))
            {
                return;
            }

            services.ApplyStatus(
                target,
                DefaultKind,
                skill.DurationMs / 1000d,
                caster.Id,
                elapsedSeconds,
                BaseAttackBuffs.Pack(skill.AtkBonusFlat, skill.MatkBonusFlat));
        }
    }
}
