using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// A wall whose eight neighbours hold at least one non-wall cell is a boundary wall and
    /// shows the boundary wall texture; walls surrounded only by walls stay BLACK.
    /// </summary>
    public static class WallBoundaryClassifier
    {
        public static bool IsBoundaryWall(ArenaLayout arena, Cell cell)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    // The cell itself is skipped, so only the eight surrounding cells decide,
                    // diagonals included.
                    if (dx == 0 && dy == 0) continue;
                    var neighbor = new Cell(cell.X + dx, cell.Y + dy);
                    // Any neighbour kind other than Wall counts as open ground, and the first one
                    // found ends the scan.
                    if (arena.GetKind(neighbor) != CellKind.Wall) return true;
                }
            }

            return false;
        }
    }
}
