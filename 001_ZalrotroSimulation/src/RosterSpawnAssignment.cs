using System;
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation;

/// <summary>
/// Roster-order team spawn cells matching pvp_tool FFA placement (not shuffled SpawnPool).
/// </summary>
public static class RosterSpawnAssignment
{
    /// <summary>
    /// Returns one cell per roster slot, in the same order as teams; an empty roster gives an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<Cell> AssignSpawnCells(ArenaLayout arena, IReadOnlyList<Team> teams)
    {
        var spawnCells = new List<Cell>(teams.Count);
        var perTeamCount = new Dictionary<Team, int>();
        int extraCounter = 0;
        foreach (var team in teams)
        {
            var teamCells = arena.GetTeamSpawnCells(team);
            if (teamCells.Count > 0)
            {
                // Each team's Nth member takes that team's Nth spawn cell, wrapping with modulo,
                // so a team with 2 cells and 3 members puts the third member back on the first
                // cell.
                int teamIndex = perTeamCount.TryGetValue(team, out var n) ? n : 0;
                perTeamCount[team] = teamIndex + 1;
                spawnCells.Add(teamCells[teamIndex % teamCells.Count]);
            }
            else
            {
                // Teams with no spawn cells fill a 4-wide grid from the player spawn cell: the 6th
                // such member (counter 5) lands at column 1, row 1.
                var baseCell = arena.PlayerSpawnCell;
                int col = extraCounter % 4;
                int row = extraCounter / 4;
                spawnCells.Add(new Cell(baseCell.X + col, baseCell.Y + row));
                extraCounter++;
            }
        }

        return spawnCells;
    }

    /// <summary>
    /// Start cells drawn from the shuffled <see cref="SpawnPool"/>; falls back to
    /// <see cref="AssignSpawnCells"/> when the pool cannot supply a cell for every slot.
    /// </summary>
    public static IReadOnlyList<Cell> AssignRandomSpawnCells(ArenaLayout arena, IReadOnlyList<Team> teams, Random rng)
    {
        var picked = SpawnPool.PickStartCells(arena, teams.Count, rng);
        // A short pick only happens when the pool is empty, since PickStartCells otherwise always
        // returns exactly count cells.
        if (picked.Count != teams.Count)
        {
            return AssignSpawnCells(arena, teams);
        }

        return picked;
    }
}
