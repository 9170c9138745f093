/*
 * Turns an arena grid into heights. The constructor averages the heights of the floor cells around
 * each grid corner into a corner table, and sampling blends the four corners of the cell a point
 * falls in. Plaza floor returns its own flat height, and a wall cell can report a ledge top above
 * its highest floor neighbour. When a sky-island surface is attached, point and cell sampling read
 * it instead of the table.
 */
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Height definition for the play grid.
    /// Blocked cells provide a ledge top; rendering and world sampling use smooth vertices.
    /// </summary>
    public sealed class TerrainHeightField
    {
        private readonly ArenaLayout _arena;
        private readonly int _width;
        private readonly int _height;
        /// <summary>
        /// Corner heights indexed as y * (_width + 1) + x. The constructor fills them once, and
        /// VertexHeight and the mesh quads read them.
        /// </summary>
        private readonly float[] _vertexHeights;
        private readonly SkyIslandSurface _skyIslands;

        /// <summary>
        /// SampleSurfaceTop adds this to a wall's highest floor neighbour, so neighbours at heights
        /// 1 and 3 give a wall top of 3.45.
        /// </summary>
        public const float LedgeLipHeight = 0.45f;

        /// <summary>
        /// Overload that also drapes grid sampling onto the sky-island
        /// heightfield, so figures placed through the grid-cell APIs
        /// (<c>SampleHeight(cell)</c>) touch the terrain instead of hovering over it.
        /// </summary>
        public TerrainHeightField(ArenaLayout arena, SkyIslandSurface skyIslands)
            : this(arena)
        {
            _skyIslands = skyIslands;
        }

        public SkyIslandSurface SkyIslands => _skyIslands;

        /// <summary>
        /// 1.5 with a sky-island surface attached and 1 otherwise; nothing in this class applies
        /// it.
        /// </summary>
        public float HeightScale => _skyIslands != null ? 1.5f : 1f;

        public TerrainHeightField(ArenaLayout arena)
        {
            _arena = arena;
            _width = arena?.Width ?? 0;
            _height = arena?.Height ?? 0;
            // One height per grid corner, so a W by H grid stores (W+1)*(H+1) values in row-major
            // order. Without an arena the one corner stays at height 0.
            _vertexHeights = new float[(_width + 1) * (_height + 1)];
            if (arena == null)
            {
                return;
            }

            for (int y = 0; y <= _height; y++)
            {
                for (int x = 0; x <= _width; x++)
                {
                    float sum = 0f;
                    int count = 0;
                    // Corner (x, y) touches the cells x-1..x by y-1..y, and only in-bounds floor
                    // cells count. For example, floor at heights 2 and 4 plus two walls gives 3.
                    for (int dy = -1; dy <= 0; dy++)
                    {
                        for (int dx = -1; dx <= 0; dx++)
                        {
                            var c = new Cell(x + dx, y + dy);
                            if (arena.InBounds(c) && arena.GetKind(c) == CellKind.Floor)
                            {
                                sum += (float)arena.GetHeight(c);
                                count++;
                            }
                        }
                    }

                    // A corner with no floor cell around it, such as one enclosed by walls, gets
                    // 0.
                    _vertexHeights[y * (_width + 1) + x] = count > 0 ? sum / count : 0f;
                }
            }
        }

        public float VertexHeight(int vertexX, int vertexY)
        {
            // Clamping maps out-of-range corners to the nearest edge, so cellX + 1 on the last
            // column still reads a stored value. A null arena is 0 by 0 and always reads index 0.
            int x = Mathf.Clamp(vertexX, 0, _width);
            int y = Mathf.Clamp(vertexY, 0, _height);
            return _vertexHeights[y * (_width + 1) + x];
        }

        public float SampleHeight(Vec2 position)
        {
            if (_skyIslands != null)
                return _skyIslands.SampleHeight(position.X, position.Y);

            int cellX = Mathf.FloorToInt(position.X);
            int cellY = Mathf.FloorToInt(position.Y);

            if (_arena != null)
            {
                var footCell = new Cell(cellX, cellY);
                // Plaza floor is flat, so any point on it gets the cell's own height rather than
                // the blended corners.
                if (_arena.GetKind(footCell) == CellKind.Floor &&
                    _arena.GetSurface(footCell) == Surface.Plaza)
                {
                    return (float)_arena.GetHeight(footCell);
                }
            }

            float tx = Mathf.Clamp01(position.X - cellX);
            float ty = Mathf.Clamp01(position.Y - cellY);

            float h00 = VertexHeight(cellX, cellY);
            float h10 = VertexHeight(cellX + 1, cellY);
            float h01 = VertexHeight(cellX, cellY + 1);
            float h11 = VertexHeight(cellX + 1, cellY + 1);

            // At (2.25, 3.5), tx is 0.25 and ty is 0.5, giving the midpoint between the bottom and
            // top edge blends.
            float ground = Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), ty);
            return ground;
        }

        public float SampleHeight(Cell cell)
        {
            return SampleHeight(new Vec2(cell.X + 0.5f, cell.Y + 0.5f));
        }

        public float SampleSurfaceTop(Cell cell)
        {
            // Only wall cells get a ledge top; floor cells, a missing arena or sky islands use the
            // centre height.
            if (_skyIslands != null || _arena == null)
                return SampleHeight(cell);

            if (_arena.GetKind(cell) != CellKind.Wall)
                return SampleHeight(cell);

            bool hasNeighbor = false;
            float highest = 0f;

            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0)
                        continue;

                    var neighbor = new Cell(cell.X + dx, cell.Y + dy);
                    if (!_arena.InBounds(neighbor) ||
                        _arena.GetKind(neighbor) != CellKind.Floor)
                        continue;

                    float h = (float)_arena.GetHeight(neighbor);
                    // The first neighbour always sets highest, so negative floor heights are not
                    // masked by the starting 0.
                    if (!hasNeighbor || h > highest)
                        highest = h;
                    hasNeighbor = true;
                }
            }

            // A wall with no floor among its eight neighbours has no ledge and falls back to the
            // blended height.
            if (!hasNeighbor)
                return SampleHeight(cell);

            return highest + LedgeLipHeight;
        }
    }
}
