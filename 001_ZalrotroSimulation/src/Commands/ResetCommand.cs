namespace Zalrotro.Simulation.Commands
{
    /// <summary>Resets the world to its starting state. No payload.</summary>
    public readonly struct ResetCommand : ICommand
    {
    }
}
