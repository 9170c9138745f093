/*
 * Builds a Unity mesh for one surface type. Each floor cell of that surface that passes an
 * optional filter becomes its own four-vertex quad, with corner heights from the height field, UVs
 * in grid units and grey vertex colours. Neighbouring quads share no vertices, but they read the
 * same corner heights, so their edges meet without gaps. Vertex shade darkens near walls and
 * varies with smooth noise. BuildMesh then packs the lists into the mesh.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;

using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Builds continuous terrain meshes from walkable cells and the shared vertex
    /// height field.
    /// </summary>
    public static class TerrainMeshBuilder
    {
        public static Mesh BuildFloorMesh(ArenaLayout arena, TerrainHeightField field, Surface surface,
            System.Func<Cell, bool> extraFilter = null)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var colors = new List<Color>();
            var triangles = new List<int>();

            for (int y = 0; y < arena.Height; y++)
            {
                for (int x = 0; x < arena.Width; x++)
                {
                    var cell = new Cell(x, y);
                    if (arena.GetKind(cell) != CellKind.Floor ||
                        arena.GetSurface(cell) != surface)
                        continue;

                    // The filter can only drop cells; when it is null, every matching floor cell
                    // is kept.
                    if (extraFilter != null && !extraFilter(cell))
                        continue;

                    float h00 = field.VertexHeight(x, y);
                    float h10 = field.VertexHeight(x + 1, y);
                    float h11 = field.VertexHeight(x + 1, y + 1);
                    float h01 = field.VertexHeight(x, y + 1);

                    int baseIndex = vertices.Count;

                    // Grid x and y map to world X and Z, with the height on Y.
                    vertices.Add(new Vector3(x, h00, y));
                    vertices.Add(new Vector3(x + 1, h10, y));
                    vertices.Add(new Vector3(x + 1, h11, y + 1));
                    vertices.Add(new Vector3(x, h01, y + 1));

                    // One UV unit spans one cell.
                    uvs.Add(new Vector2(x, y));
                    uvs.Add(new Vector2(x + 1, y));
                    uvs.Add(new Vector2(x + 1, y + 1));
                    uvs.Add(new Vector2(x, y + 1));

                    colors.Add(ShadeColor(ComputeVertexShade(arena, x, y)));
                    colors.Add(ShadeColor(ComputeVertexShade(arena, x + 1, y)));
                    colors.Add(ShadeColor(ComputeVertexShade(arena, x + 1, y + 1)));
                    colors.Add(ShadeColor(ComputeVertexShade(arena, x, y + 1)));

                    // Splits along the diagonal from corner 0 to corner 2. Both triangles run
                    // clockwise seen from above, which Unity treats as the front face, so the
                    // upper side renders.
                    triangles.Add(baseIndex + 0);
                    triangles.Add(baseIndex + 2);
                    triangles.Add(baseIndex + 1);
                    triangles.Add(baseIndex + 0);
                    triangles.Add(baseIndex + 3);
                    triangles.Add(baseIndex + 2);
                }
            }

            return BuildMesh($"Terrain_{surface}", vertices, uvs, colors, triangles);
        }

        public static Color ShadeColor(float shade)
        {
            return new Color(shade, shade, shade, 1f);
        }

        public static float ComputeVertexShade(ArenaLayout arena, float vx, float vy)
        {
            // The vertex coordinate is rounded and used as a cell coordinate, so the wall rings
            // are centred on the cell whose lower corner this vertex is.
            int cx = Mathf.RoundToInt(vx);
            int cy = Mathf.RoundToInt(vy);

            float cliffShade = 0f;
            if (HasBlockingNeighbor(arena, cx, cy, 1))
                cliffShade = 1f;
            else if (HasBlockingNeighbor(arena, cx, cy, 2))
                cliffShade = 0.45f;

            // A wall in ring 1 gives 0.35, a wall only in ring 2 gives 0.55, and no wall gives 1.
            // Next to a wall the product stays near the 0.40 floor; for example, 0.35 * 0.85 =
            // 0.30 is clamped up to 0.40.
            float cliffInfluence = Mathf.Max(0.35f, 1f - cliffShade);
            // The 0.12 scale makes one noise lattice step span about eight cells.
            float noise = 0.85f + 0.30f * ValueNoise(vx * 0.12f, vy * 0.12f);

            return Mathf.Clamp(cliffInfluence * noise, 0.40f, 1.15f);
        }

        private static bool HasBlockingNeighbor(ArenaLayout arena, int vx, int vy, int ring)
        {
            for (int dy = -ring; dy <= ring; dy++)
            {
                for (int dx = -ring; dx <= ring; dx++)
                {
                    // Only cells at Chebyshev distance exactly equal to ring are tested, so ring 1
                    // checks 8 cells and ring 2 checks the outer 16.
                    if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) != ring)
                        continue;

                    var kind = arena.GetKind(new Cell(vx + dx, vy + dy));
                    // Out-of-bounds cells read as Wall, so the grid edge is shaded like a
                    // cliff.
                    if (kind == CellKind.Wall)
                        return true;
                }
            }

            return false;
        }

        public static float ValueNoise(float x, float y)
        {
            int x0 = Mathf.FloorToInt(x);
            int y0 = Mathf.FloorToInt(y);
            float sx = Smooth(x - x0);
            float sy = Smooth(y - y0);

            float n00 = Hash(x0, y0);
            float n10 = Hash(x0 + 1, y0);
            float n01 = Hash(x0, y0 + 1);
            float n11 = Hash(x0 + 1, y0 + 1);

            // Expanded bilinear blend of the four lattice values with smoothed weights. Each value
            // lies in [0, 1), so the result does too.
            return n00 + (n10 - n00) * sx + (n01 - n00) * sy + (n00 - n10 - n01 + n11) * sx * sy;
        }

        /// <summary>
        /// Smoothstep is 0 at 0 and 1 at 1 with flat ends, so the noise has no creases at lattice
        /// lines.
        /// </summary>
        private static float Smooth(float t) => t * t * (3f - 2f * t);

        private static float Hash(int x, int y)
        {
            float v = Mathf.Sin(x * 127.1f + y * 311.7f) * 43758.5453f;
            // Taking the fractional part keeps the value in [0, 1). Equal inputs give equal
            // values, so the shading is the same on every build.
            return v - Mathf.Floor(v);
        }

        private static Mesh BuildMesh(
            string name,
            List<Vector3> vertices,
            List<Vector2> uvs,
            List<Color> colors,
            List<int> triangles)
        {
            var mesh = new Mesh { name = name };
            // 16-bit index buffers stop at 65535, so larger meshes switch to 32-bit indices.
            if (vertices.Count > 65000)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            // Quads share no vertices, so each quad's normals come only from its own two
            // triangles.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
