namespace Zalrotro.Simulation.Commands
{
    /// <summary>Test/dev verb: turns hiding on or off for an entity.</summary>
    public readonly struct SetHiddenCommand : ICommand
    {
        /// <summary>
        /// Enabled true turns hiding on; false turns it off.
        /// </summary>
        public readonly EntityId EntityId;
        public readonly bool Enabled;

        public SetHiddenCommand(EntityId entityId, bool enabled)
        {
            EntityId = entityId;
            Enabled = enabled;
        }
    }
}
