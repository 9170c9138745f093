namespace Zalrotro.Simulation.Commands
{
    /// <summary>Ends the prep phase early. No payload.</summary>
    public readonly struct EndPrepCommand : ICommand
    {
    }
}
