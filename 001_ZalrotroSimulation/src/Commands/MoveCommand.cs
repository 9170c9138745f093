/*
 * Immutable command pairing an entity id with a target grid Cell; both values are set once in the
 * constructor and never change.
 */
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Commands
{
    public readonly struct MoveCommand : ICommand
    {
        public readonly EntityId EntityId;
        public readonly Cell TargetCell;

        public MoveCommand(EntityId entityId, Cell targetCell)
        {
            EntityId = entityId;
            TargetCell = targetCell;
        }
    }
}
