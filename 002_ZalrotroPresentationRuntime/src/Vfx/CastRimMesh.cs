using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The cast rim: a band around the attachment ring whose cross-section mirrors the rim line --
    /// a clean coloured core with inner/outer halos below and beside the band. Plus four thin
    /// star sparkles on the ring.
    /// </summary>
    public static class CastRimMesh
    {
        /// <summary>
        /// The mesh walks its ring on the same 64-tick phase the casting-section ticks use.
        /// </summary>
        public const int Segments = 64;

        /// <summary>How far the sparkle colour leans toward white.</summary>
        public const float SparkleMix = 0.65f;

        /// <summary>
        /// (lateral -1..1, vertical -0.6..1, alpha) across the band's cross-section.
        /// </summary>
        private static readonly (float lateral, float vertical, float alpha)[] Profile =
        {
            (0f, -0.6f, 0f),     // Inner edge (below the ring)
            (-1f, 0f, 0.30f),    // Inner side
            (-0.5f, 0f, 1.00f),  // Core
            (0.5f, 0f, 1.00f),   // Core
            (1f, 0f, 0.30f),     // Outer side
            (0f, 1f, 0f),        // Outer edge (above the ring)
        };

        /// <summary>
        /// Radius, widths, colour and sparkle flag fully determine the mesh, so equal requests
        /// share one instance.
        /// </summary>
        private static readonly Dictionary<(float, float, float, Color, bool), Mesh> Cache =
            new Dictionary<(float, float, float, Color, bool), Mesh>();

        public static Mesh GetOrBuild(float radius, float lineWidth, float glowWidth, Color color, bool sparkles = true)
        {
            var key = (radius, lineWidth, glowWidth, color, sparkles);
            if (Cache.TryGetValue(key, out Mesh cached) && cached != null)
            {
                return cached;
            }

            Mesh mesh = Build(radius, lineWidth, glowWidth, color, sparkles);
            Cache[key] = mesh;
            return mesh;
        }

        public static Mesh Build(float radius, float lineWidth, float glowWidth, Color color, bool sparkles = true)
        {
            var positions = new List<Vector3>();
            var colors = new List<Color>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            // Each ring step emits one vertex per profile entry: 64 steps times 6 entries gives
            // 384 band vertices.
            int ps = Profile.Length;
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * Mathf.PI * 2f / Segments;
                var dir = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                foreach ((float lateral, float vertical, float alpha) in Profile)
                {
                    // Lateral spans half the line width each way and vertical scales by the glow
                    // width; with radius 1, line 0.1 and glow 0.2 the inner edge lands at 0.88 and
                    // the outer edge at 1.2.
                    float offset = radius + (lateral * lineWidth * 0.5f) + (vertical * glowWidth);
                    // The 0.01 floor keeps a halo from crossing the centre and inverting when glow
                    // exceeds the radius.
                    positions.Add(dir * Mathf.Max(0.01f, offset));
                    colors.Add(new Color(color.r, color.g, color.b, alpha));
                    // Every vertex gets the same centre UV, so the band's look comes only from
                    // vertex colour and alpha.
                    uvs.Add(new Vector2(0.5f, 0.5f));
                }
            }

            for (int i = 0; i < Segments; i++)
            {
                int current = i * ps;
                // The modulo joins the last step back to the first, closing the ring without a
                // duplicate seam column.
                int next = ((i + 1) % Segments) * ps;
                // Strips link adjacent profile entries, so six entries give five strips per step.
                for (int j = 0; j < ps - 1; j++)
                {
                    triangles.Add(current + j);
                    triangles.Add(next + j);
                    triangles.Add(current + j + 1);
                    triangles.Add(current + j + 1);
                    triangles.Add(next + j);
                    triangles.Add(next + j + 1);
                }
            }

            // The star: four thin near-white diamonds at the quarter points of the ring, each a fan
            // from its centre to four tips.
            float arm = Mathf.Max(lineWidth * 4f, 0.28f);
            Color sparkle = Color.Lerp(color, Color.white, SparkleMix);
            // Segments / 16 yields the four quarter points; with sparkles off the loop does not
            // run.
            for (int t = 0; t < (sparkles ? Segments / 16 : 0); t++)
            {
                float angle = t * Mathf.PI * 0.5f;
                var far = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // The tangent is the outward direction rotated a quarter turn in the ground plane,
                // giving the diamond's side tips.
                var tangent = new Vector3(far.z, 0f, -far.x);
                Vector3 center = far * radius;
                int vertexStart = positions.Count;
                positions.Add(center);
                // An opaque centre with transparent tips makes each sparkle fade outward along its
                // arms.
                colors.Add(new Color(sparkle.r, sparkle.g, sparkle.b, 1f));
                positions.Add(center + (far * arm));
                colors.Add(new Color(sparkle.r, sparkle.g, sparkle.b, 0f));
                positions.Add(center + (tangent * arm));
                colors.Add(new Color(sparkle.r, sparkle.g, sparkle.b, 0f));
                positions.Add(center - (far * arm));
                colors.Add(new Color(sparkle.r, sparkle.g, sparkle.b, 0f));
                positions.Add(center - (tangent * arm));
                colors.Add(new Color(sparkle.r, sparkle.g, sparkle.b, 0f));
                for (int v = 0; v < 5; v++)
                {
                    uvs.Add(new Vector2(0.5f, 0.5f));
                }
                for (int side = 0; side < 4; side++)
                {
                    triangles.Add(vertexStart);
                    triangles.Add(vertexStart + 1 + side);
                    triangles.Add(vertexStart + 1 + ((side + 1) % 4));
                }
            }

            var mesh = new Mesh
            {
                name = "Zalrotro_CastRim",
            };
            mesh.SetVertices(positions);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // No normals are computed; the band and sparkles rely on vertex colour alone.
            mesh.RecalculateBounds();
            return mesh;
        }

        public static void ClearCache()
        {
            Cache.Clear();
        }
    }
}
