/*
 * Removes each status listed in the skill's cure list from a living unit target, tagging each
 * removal as cured.
 */
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class DeliveranceModule : SkillModuleBase
    {
        public const string DefaultKind = "deliverance";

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
            // A null cure list makes the cast a no-op; an empty list removes nothing.
            var cured = skill.CuresStatusIds;
            if (cured == null)
            {
                return;
            }
            for (int i = 0; i < cured.Count; i++)
            {
                // Each listed id is passed to RemoveStatus as is, including ids the target does
                // not currently have.
                services.RemoveStatus(target, cured[i], StatusExpireReason.Cured, elapsedSeconds);
            }
        }
    }
}
