/*
 * Validates and applies a cover link from caster to a unit target. Targeting refuses berserk
 * targets and new links beyond the skill's cap, and cast completion rechecks death and berserk
 * before asking the world services to create the link for the skill's duration.
 */
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class CoverModule : SkillModuleBase
    {
        public const string DefaultKind = "cover";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Unit;
        }

        public override SkillRejectReason? ValidateTargeting(
            Entity caster,
            SkillDefinition skill,
            Entity target,
            Cell? targetCell,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            // A null target passes here; this check only concerns a chosen unit.
            if (target == null)
            {
                return null;
            }
            if (target.Statuses.IsActive("berserk", elapsedSeconds))
            {
                return SkillRejectReason.InvalidTarget;
            }
            // Refreshing an existing link is allowed even at the cap. Example: MaxLinks 2 with two
            // links active rejects a third target but accepts a re-cast on a linked one. MaxLinks
            // 0 disables the cap.
            if (skill.MaxLinks > 0
                && !services.HasCoverLink(caster, target, elapsedSeconds)
                && services.CountCoverLinks(caster, elapsedSeconds) >= skill.MaxLinks)
            {
                return SkillRejectReason.LinkCapReached;
            }
            return null;
        }

        public override void OnCastCompleted(
            Entity caster,
            SkillDefinition skill,
            Entity target,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            if (target == null || target.IsDead || caster.IsDead)
            {
                return;
            }
            // Rechecked at completion because the target can go berserk while the cast is in
            // progress.
            if (target.Statuses.IsActive("berserk", elapsedSeconds))
            {
                return;
            }
            // DurationMs is converted to seconds, so 5000 becomes 5.0.
            services.ApplyCoverLink(caster, target, skill.DurationMs / 1000.0, elapsedSeconds);
        }
    }
}
