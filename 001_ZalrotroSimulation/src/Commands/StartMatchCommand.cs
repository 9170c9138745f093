namespace Zalrotro.Simulation.Commands
{
    /// <summary>Starts the match flow. No payload.</summary>
    public readonly struct StartMatchCommand : ICommand
    {
    }
}
