namespace Zalrotro.Simulation.Commands
{
    /// <summary>Test/dev verb: turns sudden death on or off.</summary>
    public readonly struct SetSuddenDeathCommand : ICommand
    {
        /// <summary>
        /// A single world-wide flag; it names no entity.
        /// </summary>
        public readonly bool Enabled;

        public SetSuddenDeathCommand(bool enabled)
        {
            Enabled = enabled;
        }
    }
}
