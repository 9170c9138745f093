using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// How a side reads to the viewer: a player sees its own team as Ally and the other as Enemy;
    /// a spectator (no team) sees the two teams by name.
    /// </summary>
    public static class SideRelations
    {
        public static SideRelation Of(Team team, Team? viewerTeam)
        {
            if (!viewerTeam.HasValue)
            {
                return team == Team.A ? SideRelation.TeamA : SideRelation.TeamB;
            }
            return team == viewerTeam.Value ? SideRelation.Ally : SideRelation.Enemy;
        }
    }
}
