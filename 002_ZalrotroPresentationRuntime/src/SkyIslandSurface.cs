using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The continuous surface of a sky-island arena (Crownfall Isles). Island floors blend their
    /// cell heights over shared corners that average only the floor cells touching them, so island
    /// rims stay at deck level instead of sagging; the bridges' decks span the gaps at the heights
    /// authored along their paths; everything else is open sky far below the islands.
    /// </summary>
    public sealed class SkyIslandSurface
    {
        /// <summary>The height reported over open sky.</summary>
        public const float VoidHeight = -30f;

        private readonly ArenaLayout _arena;
        private readonly IReadOnlyList<ArenaBridgePath> _bridges;
        private readonly TerrainHeightField _corners;

        public SkyIslandSurface(ArenaLayout arena, ArenaPresentationHints hints)
        {
            _arena = arena;
            _bridges = (hints ?? ArenaPresentationHints.Empty).Bridges;
            // Only a floor cell's corners are read, and each touches that floor cell, so the
            // grid's corner averages serve.
            _corners = new TerrainHeightField(arena);
        }

        /// <summary>The surface height at grid position (x, y): a bridge deck, an island floor, or the sky.</summary>
        public float SampleHeight(float x, float y)
        {
            if (TrySampleBridge(x, y, out float deck))
            {
                return deck;
            }

            int cellX = Mathf.FloorToInt(x);
            int cellY = Mathf.FloorToInt(y);
            var cell = new Cell(cellX, cellY);
            if (!_arena.InBounds(cell) || _arena.GetKind(cell) != CellKind.Floor)
            {
                return VoidHeight;
            }

            float tx = Mathf.Clamp01(x - cellX);
            float ty = Mathf.Clamp01(y - cellY);
            float h00 = _corners.VertexHeight(cellX, cellY);
            float h10 = _corners.VertexHeight(cellX + 1, cellY);
            float h01 = _corners.VertexHeight(cellX, cellY + 1);
            float h11 = _corners.VertexHeight(cellX + 1, cellY + 1);
            return Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), ty);
        }

        /// <summary>The deck height where (x, y) lies within half a bridge's width of its path.</summary>
        private bool TrySampleBridge(float x, float y, out float height)
        {
            foreach (ArenaBridgePath bridge in _bridges)
            {
                float halfWidth = (float)bridge.Width * 0.5f;
                for (int i = 0; i + 1 < bridge.Points.Count; i++)
                {
                    Vec2 a = bridge.Points[i];
                    Vec2 b = bridge.Points[i + 1];
                    float abx = b.X - a.X, aby = b.Y - a.Y;
                    float lengthSq = abx * abx + aby * aby;
                    float t = lengthSq > 0f ? Mathf.Clamp01(((x - a.X) * abx + (y - a.Y) * aby) / lengthSq) : 0f;
                    float px = a.X + abx * t - x, py = a.Y + aby * t - y;
                    if (px * px + py * py <= halfWidth * halfWidth)
                    {
                        height = Mathf.Lerp((float)bridge.Heights[i], (float)bridge.Heights[i + 1], t);
                        return true;
                    }
                }
            }
            height = 0f;
            return false;
        }
    }
}
