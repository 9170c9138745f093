/*
 * Immutable command value naming an acting entity and the entity it targets, both fixed at
 * construction.
 */
namespace Zalrotro.Simulation.Commands
{
    public readonly struct AttackCommand : ICommand
    {
        public readonly EntityId EntityId;
        public readonly EntityId TargetId;

        public AttackCommand(EntityId entityId, EntityId targetId)
        {
            EntityId = entityId;
            TargetId = targetId;
        }
    }
}
