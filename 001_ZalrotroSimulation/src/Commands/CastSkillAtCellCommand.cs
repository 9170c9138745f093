/*
 * Immutable command carrying the caster, a skill id and a grid Cell as its target instead of an
 * entity id; the constructor only stores the three values and checks none of them.
 */
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Commands
{
    public readonly struct CastSkillAtCellCommand : ICommand
    {
        public readonly EntityId EntityId;
        public readonly string SkillId;
        public readonly Cell TargetCell;

        public CastSkillAtCellCommand(EntityId entityId, string skillId, Cell targetCell)
        {
            EntityId = entityId;
            SkillId = skillId;
            TargetCell = targetCell;
        }
    }
}
