/*
 * Immutable command carrying only the id of the entity it applies to.
 */
namespace Zalrotro.Simulation.Commands
{
    public readonly struct InterruptCastCommand : ICommand
    {
        public readonly EntityId EntityId;

        public InterruptCastCommand(EntityId entityId)
        {
            EntityId = entityId;
        }
    }
}
