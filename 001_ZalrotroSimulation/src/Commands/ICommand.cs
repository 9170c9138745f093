namespace Zalrotro.Simulation.Commands
{
    /// <summary>Marker for every command a World accepts through Submit.</summary>
    public interface ICommand
    {
    }
}
