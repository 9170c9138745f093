using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Footprint of an even-square pool (Stillwater): radius r spans offsets 1-r..r on each axis
    /// from its target cell, so the 4x4 pool of r = 2 is centred on the grid corner at
    /// (target.X + 1, target.Y + 1), and its deep core is the inner 2x2 (offsets 0..1). The same
    /// rule as the simulation's <see cref="GroundEffectShapeMath"/>.
    /// </summary>
    public static class StillwaterFootprint
    {
        /// <summary>The deep core's radius in the pool's own shape (offsets 0..1).</summary>
        public const int DeepRadiusCells = 1;

        public static bool IsEvenSquare(SkillDefinition skill) => skill.AreaShape == GroundEffectShape.EvenSquare;

        /// <summary>
        /// The target cell of a ground cast aimed at <paramref name="worldPoint"/>: an even-square
        /// pool is centred on the grid corner nearest the point; every other shape takes the cell
        /// under the point.
        /// </summary>
        public static Cell TargetFor(SkillDefinition skill, Vector3 worldPoint)
        {
            if (!IsEvenSquare(skill))
            {
                return GridWorldMapping.WorldToCell(worldPoint);
            }
            // The centre corner sits one cell up and right of the target cell.
            return new Cell(
                Mathf.RoundToInt(worldPoint.x / GridWorldMapping.CellSize) - 1,
                Mathf.RoundToInt(worldPoint.z / GridWorldMapping.CellSize) - 1);
        }

        /// <summary>The pool's cells, row by row from the lowest corner.</summary>
        public static List<Cell> Cells(Cell target, int radius)
        {
            var cells = new List<Cell>();
            for (int dy = 1 - radius; dy <= radius; dy++)
            {
                for (int dx = 1 - radius; dx <= radius; dx++)
                {
                    cells.Add(new Cell(target.X + dx, target.Y + dy));
                }
            }
            return cells;
        }

        public static bool IsDeep(Cell cell, Cell target) =>
            GroundEffectShapeMath.Contains(cell, target, DeepRadiusCells, GroundEffectShape.EvenSquare);
    }
}
