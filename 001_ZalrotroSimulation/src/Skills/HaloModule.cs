/*
 * Applies a timed stat buff to a living, non-berserk unit target, first removing each status in
 * the skill's cure list. Strength, INT and DEX bonuses are packed into one status value, and the
 * caster is recorded as the buff's source.
 */
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Statuses;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class HaloModule : SkillModuleBase
    {
        public const string DefaultKind = "halo";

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
            if (target == null || target.IsDead)
            {
                return;
            }
            // Berserk targets receive neither the cures nor the buff.
            if (target.Statuses.IsActive("berserk", elapsedSeconds))
            {
                return;
            }
            var cured = skill.CuresStatusIds;
            if (cured != null)
            {
                for (int i = 0; i < cured.Count; i++)
                {
                    services.RemoveStatus(
                        target,
                        cured[i],
                        StatusExpireReason.Cured,
                        elapsedSeconds
                    );
                }
            }
            // The buff is applied after the cures, so the cure list does not touch the status this
            // cast adds.
            services.ApplyStatus(
                target,
                DefaultKind,
                skill.DurationMs / 1000.0,
                caster.Id,
                elapsedSeconds,
                StatBuffs.Pack(skill.StatBonusStr, skill.StatBonusInt, skill.StatBonusDex)
            );
        }
    }
}
