namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>Whether a viewer may see a caster's ground-target indicator.
    /// <para>Currently everyone sees it; the parameters are unused.</para></summary>
    public static class GroundCastTargetVisibility
    {
        /// <summary>
        /// Ignores every argument and returns true for all viewers.
        /// </summary>
        public static bool ViewerMaySee(Zalrotro.Simulation.Team casterTeam, bool viewerIsSpectator, Zalrotro.Simulation.Team viewerTeam)
            => true;

        /// <summary>
        /// Reads viewer before forwarding, so a null viewer throws even though the result does not
        /// depend on it.
        /// </summary>
        public static bool ViewerMaySee(Zalrotro.Simulation.Team casterTeam, IVfxViewerContext viewer)
            => ViewerMaySee(casterTeam, viewer.IsSpectator, viewer.ViewerTeam);
    }
}
