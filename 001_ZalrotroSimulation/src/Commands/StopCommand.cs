/*
 * Carries only the id of the entity to stop, with no other data.
 */
namespace Zalrotro.Simulation.Commands
{
    /// <summary>Stops an entity.</summary>
    public readonly struct StopCommand : ICommand
    {
        public readonly EntityId EntityId;

        public StopCommand(EntityId entityId)
        {
            EntityId = entityId;
        }
    }
}
