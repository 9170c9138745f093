namespace Zalrotro.Simulation.Commands
{
    /// <summary>Test/dev verb: applies a status directly to a target for the given duration.</summary>
    public readonly struct SetStatusCommand : ICommand
    {
        public readonly EntityId EntityId;
        /// <summary>
        /// StatusId is a string key such as "cover" or "berserk"; DurationSeconds is simulation
        /// time.
        /// </summary>
        public readonly string StatusId;
        public readonly double DurationSeconds;

        public SetStatusCommand(EntityId entityId, string statusId, double durationSeconds)
        {
            EntityId = entityId;
            StatusId = statusId;
            DurationSeconds = durationSeconds;
        }
    }
}
