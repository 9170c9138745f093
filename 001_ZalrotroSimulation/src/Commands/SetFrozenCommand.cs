namespace Zalrotro.Simulation.Commands
{
    /// <summary>Test/dev verb: freezes an entity for the given duration.</summary>
    public readonly struct SetFrozenCommand : ICommand
    {
        public readonly EntityId EntityId;
        /// <summary>
        /// Duration is in seconds of simulation time.
        /// </summary>
        public readonly double DurationSeconds;

        public SetFrozenCommand(EntityId entityId, double durationSeconds)
        {
            EntityId = entityId;
            DurationSeconds = durationSeconds;
        }
    }
}
