using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Shared cylinder mesh for the magic column. UVs map u = around (seams at n = 0) and v = 0..1
    /// bottom to top - the same convention as the rim cone - because
    /// <see cref="CastCylinderMaterial"/> draws Skill/column_surface.png across them. Normals point
    /// out of the side wall; the shader emissives, so they are not lit.
    /// </summary>
    public static class CastCylinderMesh
    {
        private static readonly Dictionary<(float, float, float, Color), Mesh> Cache =
            new Dictionary<(float, float, float, Color), Mesh>();

        public static Mesh Build(float bottomRadius, float topRadius, float height, Color tint, int sides = 20)
        {
            // Fewer than three sides cannot enclose a wall, so the count is raised to a triangle.
            if (sides < 3)
            {
                sides = 3;
            }

            // One extra ring column duplicates n = 0 at u = 1, giving the texture seam its own
            // vertices; with 20 sides that is 21 columns and 42 vertices.
            int ringVertices = sides + 1;
            int vertexCount = ringVertices * 2; // interleaved bottom/top pairs
            var vertices = new Vector3[vertexCount];
            var uvs = new Vector2[vertexCount];
            var colors = new Color[vertexCount];
            // Two triangles per side, three indices each: 20 sides give 120 indices.
            var tris = new int[sides * 6];

            for (int n = 0; n < ringVertices; n++)
            {
                float t = (float)n / sides;
                float angle = t * Mathf.PI * 2f;
                float sin = Mathf.Sin(angle);
                float cos = Mathf.Cos(angle);
                int bottom = n * 2;
                int top = n * 2 + 1;
                // Sin on x and cos on z start the ring on +z and wind it the same way the rim mesh
                // does.
                vertices[bottom] = new Vector3(sin * bottomRadius, 0f, cos * bottomRadius);
                vertices[top] = new Vector3(sin * topRadius, height, cos * topRadius);
                uvs[bottom] = new Vector2(t, 0f);
                uvs[top] = new Vector2(t, 1f);
                colors[bottom] = tint;
                colors[top] = tint;
            }

            int tri = 0;
            for (int n = 0; n < sides; n++)
            {
                int bottom = n * 2;
                int top = n * 2 + 1;
                int nextBottom = (n + 1) * 2;
                int nextTop = (n + 1) * 2 + 1;
                // Winding order decides which face is front; reversing it flips the visible side
                // and the recalculated normals.
                tris[tri++] = bottom;
                tris[tri++] = top;
                tris[tri++] = nextBottom;
                tris[tri++] = top;
                tris[tri++] = nextTop;
                tris[tri++] = nextBottom;
            }

            var mesh = new Mesh
            {
                name = "Zalrotro_CastCylinder",
            };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Mesh GetOrBuild(float bottomRadius, float topRadius, float height, Color tint,
            int sides = 20)
        {
            // The side count is not in the key, so a cached mesh built with one count is returned
            // for any other count with the same dimensions and tint.
            var key = (bottomRadius, topRadius, height, tint);
            // A cached mesh that Unity has destroyed compares equal to null and is rebuilt rather
            // than returned.
            if (Cache.TryGetValue(key, out Mesh cached) && cached != null)
            {
                return cached;
            }

            Mesh mesh = Build(bottomRadius, topRadius, height, tint, sides);
            Cache[key] = mesh;
            return mesh;
        }

        /// <summary>BuildSourceMesh dispatches on mesh identity, so the scene must drop the caches too.</summary>
        public static void ClearCache()
        {
            foreach (Mesh mesh in Cache.Values)
            {
                // Meshes are created at runtime, so they are destroyed explicitly instead of being
                // left for the garbage collector.
                VfxStatusArt.DestroyAny(mesh);
            }
            Cache.Clear();
        }
    }
}
