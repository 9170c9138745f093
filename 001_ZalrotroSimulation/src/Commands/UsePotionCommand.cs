/*
 * Asks one entity to use a potion of the given type, HP or SP; it carries no amount or target.
 */
namespace Zalrotro.Simulation.Commands
{
    /// <summary>Uses a potion of the given type.</summary>
    public readonly struct UsePotionCommand : ICommand
    {
        public readonly EntityId EntityId;
        public readonly PotionType Type;

        public UsePotionCommand(EntityId entityId, PotionType type)
        {
            EntityId = entityId;
            Type = type;
        }
    }
}
