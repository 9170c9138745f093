/*
 * Names the held item a player wants to wield; it is rejected if the player doesn't hold it, is
 * casting or is berserk.
 */
namespace Zalrotro.Simulation.Commands
{
    /// <summary>Switches a player's held item.</summary>
    public readonly struct SwitchHeldItemCommand : ICommand
    {
        public readonly EntityId EntityId;
        public readonly string HeldItemId;

        public SwitchHeldItemCommand(EntityId entityId, string heldItemId)
        {
            EntityId = entityId;
            HeldItemId = heldItemId;
        }
    }
}
