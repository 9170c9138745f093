namespace Zalrotro.Simulation.Commands
{
    /// <summary>Test/dev verb: turns infinite SP on or off for an entity.</summary>
    public readonly struct SetInfiniteSpCommand : ICommand
    {
        /// <summary>
        /// Enabled true turns infinite SP on; false turns it off.
        /// </summary>
        public readonly EntityId EntityId;
        public readonly bool Enabled;

        public SetInfiniteSpCommand(EntityId entityId, bool enabled)
        {
            EntityId = entityId;
            Enabled = enabled;
        }
    }
}
