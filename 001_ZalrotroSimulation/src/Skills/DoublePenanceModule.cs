/*
 * Places a timed mark on a unit target that carries the skill's packed damage multiplier. Targets
 * that are frozen or stoned are refused at targeting and skipped again at completion, using the
 * same shared check, since the target's state can change during the cast.
 */
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Statuses;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class DoublePenanceModule : SkillModuleBase
    {
        public const string DefaultKind = "doublePenance";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Unit;
        }

        public override Events.SkillRejectReason? ValidateTargeting(
            Entity caster,
            SkillDefinition skill,
            Entity target,
            Grid.Cell? targetCell,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            // A null target is not refused here; only frozen or stoned targets are.
            if (target == null || !IsFrozenOrStoned(target, elapsedSeconds))
            {
                return null;
            }
            return Events.SkillRejectReason.TargetFrozenOrStoned;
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
            // Repeats the targeting check because freeze or stone may have landed while the cast
            // was running.
            if (IsFrozenOrStoned(target, elapsedSeconds))
            {
                return;
            }
            services.ApplyStatus(
                target,
                "doublePenanceMark",
                skill.DurationMs / 1000.0,
                caster.Id,
                elapsedSeconds,
                DoublePenanceMark.Pack(skill.MarkDamageMultiplier)
            );
        }

        /// <summary>
        /// Either status alone is enough to make the target invalid.
        /// </summary>
        private static bool IsFrozenOrStoned(Entity target, double elapsedSeconds)
        {
            return target.Statuses.IsActive("freeze", elapsedSeconds)
                   || target.Statuses.IsActive("stone", elapsedSeconds);
        }
    }
}
