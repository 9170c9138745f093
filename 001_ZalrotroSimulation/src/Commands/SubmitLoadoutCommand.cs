/*
 * Carries one player's requested potion loadout as two counts, one for HP potions and one for SP
 * potions, the two PotionType keys the loadout dictionaries use.
 */
namespace Zalrotro.Simulation.Commands
{
    /// <summary>Submits a player's potion loadout.</summary>
    public readonly struct SubmitLoadoutCommand : ICommand
    {
        public readonly EntityId EntityId;
        public readonly int HpPotionCount;
        public readonly int SpPotionCount;

        public SubmitLoadoutCommand(EntityId entityId, int hpPotionCount, int spPotionCount)
        {
            EntityId = entityId;
            HpPotionCount = hpPotionCount;
            SpPotionCount = spPotionCount;
        }
    }
}
