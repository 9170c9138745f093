/*
 * Team, spawn cell and archetype stats for one roster position; if stats is null, it falls back to
 * ArchetypeStats.Fallback.
 */
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation
{
    public sealed class PlayerRosterSlot
    {
        public readonly Team Team;
        public readonly Cell SpawnCell;
        public readonly ArchetypeStats Stats;

        public PlayerRosterSlot(Team team, Cell spawnCell, ArchetypeStats stats)
        {
            Team = team;
            SpawnCell = spawnCell;
            Stats = stats ?? ArchetypeStats.Fallback;
        }
    }
}
