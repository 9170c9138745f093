/*
 * Teleports the caster to a ground cell. ValidateTargeting checks range, a walkable straight line,
 * a walkable destination and an available landing cell, in that order. OnPositionCastCompleted
 * runs the same validation again, then pays any spirit cost, moves the caster to the landing cell
 * and clears a root.
 */
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class FlashModule : SkillModuleBase
    {
        public const string DefaultKind = "flash";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Ground;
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
            // With no cell given there is nothing to check yet.
            if (!targetCell.HasValue)
            {
                return null;
            }
            Cell cell = targetCell.Value;
            // Range is Chebyshev distance against a range that may depend on the held item.
            // Example: from (0,0) to (3,-2) is 3 cells.
            if (caster.CurrentCell.ChebyshevDistanceTo(cell)
                > skill.EffectiveRangeCells(caster.CurrentHeldItemId))
            {
                return SkillRejectReason.OutOfRange;
            }
            if (!services.IsStraightLineWalkable(caster.CurrentCell, cell))
            {
                return SkillRejectReason.PathBlocked;
            }
            if (!services.IsWalkableCell(cell))
            {
                return SkillRejectReason.InvalidTarget;
            }
            // The landing cell can differ from the clicked cell; if none can be found the cast is
            // refused.
            if (!services.FindLandingCell(caster, cell).HasValue)
            {
                return SkillRejectReason.InvalidTarget;
            }
            return null;
        }

        public override void OnPositionCastCompleted(
            Entity caster,
            SkillDefinition skill,
            Cell targetCell,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            if (caster.IsDead)
            {
                return;
            }
            // The target is validated again at completion because walls, walkability or position
            // may have changed during the cast; a failure cancels silently.
            if (ValidateTargeting(caster, skill, null, targetCell, elapsedSeconds, services)
                != null)
            {
                return;
            }
            Cell? landing = services.FindLandingCell(caster, targetCell);
            if (!landing.HasValue)
            {
                return;
            }
            // Spirits are spent only after every check has passed, and not at all while awakening
            // is active if the skill allows it.
            if (skill.SpiritCost > 0)
            {
                bool spiritFree = skill.SpiritFreeWhileAwakened
                                  && caster.Statuses.IsActive("awakening", elapsedSeconds);
                if (!spiritFree)
                {
                    services.SpendSpirits(
                        caster,
                        skill.SpiritCost,
                        SpiritChangeReason.SpentByFlash
                    );
                }
            }
            services.Teleport(caster, landing.Value, skill.Id, elapsedSeconds);
            // The root is removed after the teleport, with a reason that records it ended by
            // teleporting.
            if (caster.Statuses.IsActive("rooted", elapsedSeconds))
            {
                services.RemoveStatus(
                    caster,
                    "rooted",
                    StatusExpireReason.Teleported,
                    elapsedSeconds
                );
            }
        }
    }
}
