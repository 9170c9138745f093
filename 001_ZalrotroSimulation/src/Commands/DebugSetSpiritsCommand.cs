/*
 * Immutable command naming an entity and an integer count; the constructor stores the count as
 * given, without clamping.
 */
namespace Zalrotro.Simulation.Commands
{
    public readonly struct DebugSetSpiritsCommand : ICommand
    {
        public readonly EntityId EntityId;
        public readonly int Count;

        public DebugSetSpiritsCommand(EntityId entityId, int count)
        {
            EntityId = entityId;
            Count = count;
        }
    }
}
