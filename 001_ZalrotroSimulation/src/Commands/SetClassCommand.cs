namespace Zalrotro.Simulation.Commands
{
    /// <summary>Test/dev verb: swaps the subject's class. Build/stats come from the class's first preset; positions, statuses, buffs reset; CurrentHp = MaxHp.</summary>
    public readonly struct SetClassCommand : ICommand
    {
        /// <summary>
        /// ClassId is looked up in PlayerCommands.Classes; an unknown id makes the command a no-op.
        /// </summary>
        public readonly EntityId EntityId;
        public readonly string ClassId;

        public SetClassCommand(EntityId entityId, string classId)
        {
            EntityId = entityId;
            ClassId = classId;
        }
    }
}
