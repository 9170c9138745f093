/*
 * Immutable command naming an entity and an integer damage amount; any int, including zero or
 * negative, is stored.
 */
namespace Zalrotro.Simulation.Commands
{
    public readonly struct DebugHitCommand : ICommand
    {
        public readonly EntityId EntityId;
        public readonly int Damage;

        public DebugHitCommand(EntityId entityId, int damage)
        {
            EntityId = entityId;
            Damage = damage;
        }
    }
}
