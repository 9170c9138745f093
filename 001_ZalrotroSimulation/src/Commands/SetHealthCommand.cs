/*
 * Carries a debug HP value for one entity; HandleSetHealth ignores unknown ids and clamps Hp to
 * [0, MaxHp].
 */
namespace Zalrotro.Simulation.Commands
{
    /// <summary>Test/dev verb: sets an entity's current HP.</summary>
    public readonly struct SetHealthCommand : ICommand
    {
        public readonly EntityId EntityId;
        public readonly int Hp;

        public SetHealthCommand(EntityId entityId, int hp)
        {
            EntityId = entityId;
            Hp = hp;
        }
    }
}
