/*
 * Carries only the id of the entity whose attack should stop; no target or timing travels with it.
 */
namespace Zalrotro.Simulation.Commands
{
    /// <summary>Stops an entity's attack.</summary>
    public readonly struct StopAttackCommand : ICommand
    {
        public readonly EntityId EntityId;

        public StopAttackCommand(EntityId entityId)
        {
            EntityId = entityId;
        }
    }
}
