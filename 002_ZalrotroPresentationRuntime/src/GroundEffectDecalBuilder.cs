/*
 * Lays out a ground effect's decal as separate child sprites: one fill per covered Cell, then one
 * thin strip for each Cell side that CellBoundaryBuilder reports as exposed. BuildFillAndEdges
 * runs both passes and can skip either one, and CreateEdgeStrip places a single strip on the
 * chosen side of a Cell. Heights come from the optional surfaceTop callback plus a fixed offset
 * per layer, so fills and edges can sit at different heights over uneven ground.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    // Builds a ground effect's decal: one fill sprite per covered Cell and one edge strip per
    // exposed Cell edge of the covered area, each placed at the Cell's surface height.
    public static class GroundEffectDecalBuilder
    {
        // Fill + boundary decal pass. Edge pieces follow the area's boundary, not the Cell
        // count.
        public static void BuildFillAndEdges(
            Transform parent,
            IReadOnlyCollection<Cell> coveredCells,
            Color fillColor,
            Color edgeColor,
            Sprite fillSprite,
            Material fillMaterial,
            Material edgeMaterial,
            float fillHeightAboveGround,
            float edgeHeightAboveGround,
            float edgeThicknessCells,
            System.Func<Cell, float> surfaceTop = null,
            bool buildFill = true,
            bool buildEdges = true)
        {
            // When buildFill is false, the loop runs over an empty array and no fill sprites are
            // made.
            foreach (Cell c in buildFill ? coveredCells : System.Array.Empty<Cell>())
            {
                // With no fill sprite supplied, GroundFootprintMarker's default sprite is used.
                SpriteRenderer fill = fillSprite != null
                    ? GroundFootprintMarker.CreateWithSprite(
                        $"Fill_{c.X}_{c.Y}", parent, fillSprite, fillColor, fillMaterial)
                    : GroundFootprintMarker.Create(
                        $"Fill_{c.X}_{c.Y}", parent, fillColor, fillMaterial);
                // If surfaceTop is null, every Cell counts as height 0 and only the fixed offset
                // applies.
                fill.transform.position = GridWorldMapping.CellCenterToWorld(
                    c, (surfaceTop?.Invoke(c) ?? 0f) + fillHeightAboveGround);
                // Scale 1 makes the fill exactly one Cell wide, because a Cell is one world unit.
                fill.transform.localScale = new Vector3(1f, 1f, 1f);
            }
            if (!buildEdges)
            {
                return;
            }
            // An existing HashSet is reused as is; any other collection is copied once.
            var coveredSet = coveredCells as HashSet<Cell>
                             ?? new HashSet<Cell>(coveredCells);
            // Only Cells with exposed sides appear here; for example, a 3x3 area yields 12 strips
            // and its centre Cell yields none.
            foreach (KeyValuePair<Cell, CellBoundaryBuilder.Edges> kv in CellBoundaryBuilder.BuildBoundaries(coveredSet))
            {
                Cell c = kv.Key;
                CellBoundaryBuilder.Edges edges = kv.Value;
                // Each flag is tested on its own, so a corner Cell gets two strips and an isolated
                // Cell gets four.
                if ((edges & CellBoundaryBuilder.Edges.North) != 0)
                {
                    CreateEdgeStrip(parent, c, CellBoundaryBuilder.Edges.North, edgeColor, edgeMaterial, (surfaceTop?.Invoke(c) ?? 0f) + edgeHeightAboveGround, edgeThicknessCells);
                }
                if ((edges & CellBoundaryBuilder.Edges.East) != 0)
                {
                    CreateEdgeStrip(parent, c, CellBoundaryBuilder.Edges.East, edgeColor, edgeMaterial, (surfaceTop?.Invoke(c) ?? 0f) + edgeHeightAboveGround, edgeThicknessCells);
                }
                if ((edges & CellBoundaryBuilder.Edges.South) != 0)
                {
                    CreateEdgeStrip(parent, c, CellBoundaryBuilder.Edges.South, edgeColor, edgeMaterial, (surfaceTop?.Invoke(c) ?? 0f) + edgeHeightAboveGround, edgeThicknessCells);
                }
                if ((edges & CellBoundaryBuilder.Edges.West) != 0)
                {
                    CreateEdgeStrip(parent, c, CellBoundaryBuilder.Edges.West, edgeColor, edgeMaterial, (surfaceTop?.Invoke(c) ?? 0f) + edgeHeightAboveGround, edgeThicknessCells);
                }
            }
        }

        /// <summary>
        /// Centres the strip on the named side of the Cell, spanning the Cell's full length with
        /// the given thickness across it.
        /// </summary>
        public static SpriteRenderer CreateEdgeStrip(
            Transform parent, Cell cell, CellBoundaryBuilder.Edges edge, Color color,
            Material material, float heightAboveGround, float thicknessCells)
        {
            SpriteRenderer strip = GroundFootprintMarker.Create(
                $"Edge_{cell.X}_{cell.Y}_{edge}", parent, color, material);
            // One world unit per Cell, matching GridWorldMapping's Cell-to-world layout used for
            // the fills.
            float cellSize = 1f;
            Vector3 position;
            Vector3 scale;
            switch (edge)
            {
                case CellBoundaryBuilder.Edges.North:
                    // For example, Cell (2,3) puts its North strip at (2.5, height, 4), on the
                    // shared border with Cell (2,4).
                    position = new Vector3((cell.X + 0.5f) * cellSize, heightAboveGround, (cell.Y + 1f) * cellSize);
                    // North and South strips span the Cell along the first scale axis with
                    // thickness on the second; East and West swap the two.
                    scale = new Vector3(cellSize, thicknessCells, 1f);
                    break;
                case CellBoundaryBuilder.Edges.South:
                    position = new Vector3((cell.X + 0.5f) * cellSize, heightAboveGround, cell.Y * cellSize);
                    scale = new Vector3(cellSize, thicknessCells, 1f);
                    break;
                case CellBoundaryBuilder.Edges.East:
                    position = new Vector3((cell.X + 1f) * cellSize, heightAboveGround, (cell.Y + 0.5f) * cellSize);
                    scale = new Vector3(thicknessCells, cellSize, 1f);
                    break;
                // West and any other single value take this branch.
                default: // West
                    position = new Vector3(cell.X * cellSize, heightAboveGround, (cell.Y + 0.5f) * cellSize);
                    scale = new Vector3(thicknessCells, cellSize, 1f);
                    break;
            }
            strip.transform.position = position;
            strip.transform.localScale = scale;
            return strip;
        }
    }
}
