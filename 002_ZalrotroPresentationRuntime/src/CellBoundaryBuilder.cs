using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Given a set of cells (a ground-targeted area-of-effect's resolved footprint cells),
    /// works out, for each one, which of its four edges (north/east/south/west) have NO
    /// neighbouring cell in the set — i.e. its true outer boundary edges, duplicate-free when
    /// cells are packed side-by-side, so every adjacent cell's SHARED interior edge is not
    /// drawn at all.
    /// <para>
    /// <b>Pure, Unity-free, HUD/scene-agnostic</b> — runs over a scattered set of cells as well
    /// as over a contiguous square footprint without duplicating its interior lines.
    /// </para>
    /// </summary>
    public static class CellBoundaryBuilder
    {
        /// <summary>
        /// Flags so one cell can carry any combination of its four outer edges.
        /// </summary>
        [Flags]
        public enum Edges
        {
            None = 0,
            North = 1 << 0,
            East = 1 << 1,
            South = 1 << 2,
            West = 1 << 3,
        }

        /// <param name="coveredCells">The resolved footprint cells (duplicates/order ignored).</param>
        /// <returns>
        /// One entry per distinct covered cell, mapping it to its set of OUTER boundary edges
        /// (edges with NO neighbouring cell in <paramref name="coveredCells"/>). Interior edges
        /// (shared with a covered neighbour) are omitted so an adjacent row/column of cells
        /// renders as one continuous boundary rather than stacked duplicate lines.
        /// </returns>
        public static IReadOnlyDictionary<Cell, Edges> BuildBoundaries(
            IReadOnlyCollection<Cell> coveredCells)
        {
            if (coveredCells == null)
            {
                throw new ArgumentNullException(nameof(coveredCells));
            }

            // Reuses the caller's HashSet without copying, which also drops duplicates from any
            // other collection.
            HashSet<Cell> set = coveredCells as HashSet<Cell>
                ?? new HashSet<Cell>(coveredCells);
            Dictionary<Cell, Edges> result = new Dictionary<Cell, Edges>(set.Count);

            foreach (Cell cell in set)
            {
                Edges edges = Edges.None;
                // North is +Y and East is +X; a single isolated cell gets all four flags.
                if (!set.Contains(new Cell(cell.X, cell.Y + 1))) edges |= Edges.North;
                if (!set.Contains(new Cell(cell.X + 1, cell.Y))) edges |= Edges.East;
                if (!set.Contains(new Cell(cell.X, cell.Y - 1))) edges |= Edges.South;
                if (!set.Contains(new Cell(cell.X - 1, cell.Y))) edges |= Edges.West;
                // Every covered cell gets an entry even when it is fully interior and its value is
                // None.
                result[cell] = edges;
            }

            return result;
        }

        /// <summary>
        /// Generates the cells of a solid <c>(2·radius+1) × (2·radius+1)</c> square centred on
        /// <paramref name="centerCell"/> (neighbourhood-8 matches chebyshev distance 1 — the
        /// common "adjacent 8 cells" footprint, e.g. <c>radiusCells = 1</c>). Contiguous, so
        /// <see cref="BuildBoundaries"/> produces one outer rectangle rather than a fragmented
        /// per-cell perimeter. A negative radius yields an empty set.
        /// </summary>
        public static HashSet<Cell> SquareFootprint(Cell centerCell, int radiusCells)
        {
            HashSet<Cell> cells = new HashSet<Cell>();
            // Radius 0 yields just the centre cell; radius 1 yields 9 cells.
            if (radiusCells < 0)
            {
                return cells;
            }

            for (int dx = -radiusCells; dx <= radiusCells; dx++)
            {
                for (int dy = -radiusCells; dy <= radiusCells; dy++)
                {
                    cells.Add(new Cell(centerCell.X + dx, centerCell.Y + dy));
                }
            }

            return cells;
        }
    }
}
