using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    // Who is watching the battle: a spectator, or a player viewing from their own team's side.
    public interface IVfxViewerContext
    {
        bool IsSpectator { get; }
        /// <summary>
        /// Read for team-relative coloring when the viewer is not a spectator.
        /// </summary>
        Team ViewerTeam { get; }
    }
}
