/*
 * Decides which grid cells a ground effect's footprint covers, either by testing one cell or by
 * building the whole set. Both methods use the same shape rules. Circle keeps cells whose squared
 * Euclidean distance is at most radius squared. EvenSquare is offset one cell toward positive
 * coordinates. Any other shape falls back to a Chebyshev square, which spans 2r + 1 cells per
 * side.
 */
using System.Collections.Generic;

namespace Zalrotro.Simulation.Grid
{
    public static class GroundEffectShapeMath
    {
        public static bool Contains(Cell candidate, Cell center, int radiusCells, GroundEffectShape shape)
        {
            if (shape == GroundEffectShape.Circle)
            {
                var dx = candidate.X - center.X;
                var dy = candidate.Y - center.Y;
                return dx * dx + dy * dy <= radiusCells * radiusCells;
            }

            // An EvenSquare spans 2r cells per axis, at offsets 1 - r through r. For example, r =
            // 2 covers offsets -1 to 2, four cells wide, so the centre sits just left of and below
            // the middle.
            if (shape == GroundEffectShape.EvenSquare)
            {
                var dx = candidate.X - center.X;
                var dy = candidate.Y - center.Y;
                return dx >= 1 - radiusCells
                    && dx <= radiusCells
                    && dy >= 1 - radiusCells
                    && dy <= radiusCells;
            }

            return candidate.ChebyshevDistanceTo(center) <= radiusCells;
        }

        public static HashSet<Cell> BuildCellSet(Cell centerCell, int radiusCells, GroundEffectShape shape)
        {
            var cells = new HashSet<Cell>();
            if (radiusCells < 0)
            {
                return cells;
            }

            // Uses the same bounds as Contains. A radius of 0 gives an empty EvenSquare, because
            // the loop runs from 1 to 0, which matches Contains rejecting every cell for that
            // radius. A Circle or Square of radius 0 holds only the centre.
            var minimum = shape == GroundEffectShape.EvenSquare ? 1 - radiusCells : -radiusCells;
            for (var dx = minimum; dx <= radiusCells; dx++)
            {
                for (var dy = minimum; dy <= radiusCells; dy++)
                {
                    if (shape == GroundEffectShape.Circle && dx * dx + dy * dy > radiusCells * radiusCells)
                    {
                        continue;
                    }

                    cells.Add(new Cell(centerCell.X + dx, centerCell.Y + dy));
                }
            }

            return cells;
        }
    }
}
