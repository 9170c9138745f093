using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Ground-effect area indication: a placed ground effect shows its area as a flat
    /// disc on the cell plane under it — an outlined team rim, a translucent element
    /// fill, and a slow ripple wave.
    /// </summary>
    public static class GroundAreaMarker
    {
        /// <summary>The steady disc rim's line half-width in cells.</summary>
        public const float EdgeLineWidthCells = 0.08f;
        /// <summary>The steady disc rim's glow half-width in cells.</summary>
        public const float EdgeGlowWidthCells = 0.35f;
        /// <summary>The wave's line half-width in cells.</summary>
        public const float WaveLineWidth = 0.05f;
        /// <summary>The wave's glow half-width in cells.</summary>
        public const float WaveGlowWidth = 0.1f;

        /// <summary>The wave's period: it restarts every interval of this length.</summary>
        public const float WavePeriodSeconds = 1.3f;

        /// <summary>The wave's scale at the end of its period, as a fraction of its
        /// scale at birth.</summary>
        public const float WaveEndScale = 0.1f;

        /// <summary>The wave's peak line/glow alpha.</summary>
        public const float WaveMaxAlpha = 0.5f;

        /// <summary>The element-colour fill's alpha at the disc's rim — translucent so
        /// it doesn't wash out the steady rim's colour.</summary>
        public const float FillAlpha = 0.14f;

        /// <summary>The number of segments around the fill disc.</summary>
        public const int FillSegments = 48;

        /// <summary>The wave's age fraction within its period, [0, 1) — a pure function
        /// of the clock, so every marker runs the same ripple in step.</summary>
        public static float Phase(float timeSeconds)
        {
            // Negative time still gives a phase in [0, 1) because Floor rounds down, e.g. -0.65 s
            // gives p = -0.5 and phase 0.5.
            float p = timeSeconds / WavePeriodSeconds;
            return p - Mathf.Floor(p);
        }

        /// <summary>The wave's scale multiplier at <paramref name="phase"/> ∈ [0, 1]:
        /// 1 at birth, <see cref="WaveEndScale"/> at the end.</summary>
        public static float WaveScale(float phase) => Mathf.Lerp(1f, WaveEndScale, Mathf.Clamp01(phase));

        /// <summary>The wave's tint at age <paramref name="phase"/>: <paramref name="rgb"/>
        /// at <see cref="WaveAlpha"/>, or transparent when
        /// <see cref="VfxTeamColorPalette.EffectRimsOn"/> is off.</summary>
        public static Color WaveTint(Color rgb, float phase)
        {
            // With rims off the colour keeps its RGB and only the alpha drops to zero.
            float a = VfxTeamColorPalette.EffectRimsOn ? WaveAlpha(phase) : 0f;
            return new Color(rgb.r, rgb.g, rgb.b, a);
        }

        /// <summary>The wave's line/glow alpha at age <paramref name="phase"/> ∈ [0, 1]:
        /// a short smoothstep fade-in over the first 12% of the period, then a quadratic
        /// fade-out, peaking below <see cref="WaveMaxAlpha"/>. <paramref name="phase"/> is
        /// clamped to [0, 1].</summary>
        public static float WaveAlpha(float phase)
        {
            phase = Mathf.Clamp01(phase);
            // Ramps 0 to 1 over phase 0 to 0.12 and saturates at 1 afterwards, since SmoothStep
            // clamps its input.
            float fadeIn = Mathf.SmoothStep(0f, 1f, phase / 0.12f);
            // At phase 0.12 this is 0.5 × 1 × 0.88² ≈ 0.387, the highest point, so the peak stays
            // under WaveMaxAlpha; it reaches 0 at phase 1.
            return WaveMaxAlpha * fadeIn * (1f - phase) * (1f - phase);
        }

        /// <summary>The disc's steady rim mesh (radius in world units), tinted by the
        /// opaque team colour.</summary>
        public static Mesh EdgeRingMesh(float radius, Color teamColor) =>
            CastRimMesh.GetOrBuild(radius, EdgeLineWidthCells, EdgeGlowWidthCells,
                new Color(teamColor.r, teamColor.g, teamColor.b, 1f), sparkles: false);

        /// <summary>The wave's unit ring (radius 1 world unit; scaled by
        /// <see cref="WaveScale"/> and the footprint by the caller).</summary>
        public static Mesh WaveRingMesh() => CastRimMesh.GetOrBuild(
            radius: 1f, lineWidth: WaveLineWidth, glowWidth: WaveGlowWidth,
            color: Color.white, sparkles: false);

        /// <summary>
        /// Keyed on exact float radius and Color, so radii that differ only by rounding build
        /// separate meshes.
        /// </summary>
        static readonly Dictionary<(float, Color), Mesh> FillCache =
            new Dictionary<(float, Color), Mesh>();

        /// <summary>The element fill disc (radius in world units): a translucent
        /// <paramref name="elementColor"/> triangle fan, cached per (radius, colour).</summary>
        public static Mesh FillMesh(float radius, Color elementColor)
        {
            var key = (radius, elementColor);
            // A destroyed Unity mesh compares equal to null, so a stale entry is rebuilt and
            // overwritten below.
            if (FillCache.TryGetValue(key, out Mesh m) && m != null) return m;

            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();

            verts.Add(Vector3.zero);
            // Centre alpha 0.098 against rim FillAlpha 0.14 makes the fill slightly fainter in the
            // middle.
            cols.Add(new Color(elementColor.r, elementColor.g, elementColor.b, 0.098f));
            uvs.Add(new Vector2(0.5f, 0.5f));

            for (int i = 0; i < FillSegments; i++)
            {
                // Sin for x and Cos for z starts the first rim vertex on +z and walks towards +x.
                float ang = i * Mathf.PI * 2f / FillSegments;
                verts.Add(new Vector3(Mathf.Sin(ang) * radius, 0f, Mathf.Cos(ang) * radius));
                cols.Add(new Color(elementColor.r, elementColor.g, elementColor.b, FillAlpha));
                // Every vertex shares the centre UV, so the fill takes a single texel rather than
                // mapping a texture.
                uvs.Add(new Vector2(0.5f, 0.5f));
            }
            for (int i = 0; i < FillSegments; i++)
            {
                tris.Add(0);
                tris.Add(1 + i);
                // Wraps the last segment back to vertex 1 to close the fan; 48 segments give 49
                // vertices and 144 indices.
                tris.Add(1 + (i + 1) % FillSegments);
            }

            var mesh = new Mesh { name = "Zalrotro_GroundAreaFill" };
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            // Called after all data is set so the bounds cover the full radius for culling.
            mesh.RecalculateBounds();
            FillCache[key] = mesh;
            return mesh;
        }

        /// <summary>Drop the cached fill meshes.</summary>
        public static void ClearCache() { FillCache.Clear(); }
    }
}
