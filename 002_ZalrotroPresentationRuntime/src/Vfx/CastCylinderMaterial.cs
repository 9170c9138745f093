using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// One material per generated column texture. VfxSpriteTextureFactory returns the same Texture2D
    /// for an equal-keyed request, so an identity is a complete cache key. The mesh is assigned
    /// directly: BuildSourceMesh still dispatches authored Sprites, and a column is never one.
    /// </summary>
    public static class CastCylinderMaterial
    {
        private static readonly Dictionary<(Texture, bool), Material> Cache =
            new Dictionary<(Texture, bool), Material>();

        public static Material GetForTexture(Texture texture, bool additive)
        {
            // Keyed on texture identity plus blend mode, so each texture yields at most two
            // materials.
            var key = (texture, additive);
            if (Cache.TryGetValue(key, out Material cached) && cached != null)
            {
                return cached;
            }

            // Shader.Find only locates shaders included in the build; failing loudly here beats
            // drawing with a missing material.
            Shader shader = Shader.Find("Zalrotro/CastCylinder");
            if (shader == null)
            {
                throw new System.InvalidOperationException(
                    $"{nameof(CastCylinderMaterial)}: Shaders/CastCylinder.shader not found.");
            }
            var material = new Material(shader)
            {
                name = $"Zalrotro_CastCylinder_{texture.name}_{(additive ? "Additive" : "Alpha")}",
            };
            material.mainTexture = texture;
            // Additive adds the column onto the scene (One); otherwise ordinary alpha blending
            // keeps the destination weighted by one minus source alpha.
            material.SetFloat("_DstBlend", additive ? (float)UnityEngine.Rendering.BlendMode.One
                : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            Cache[key] = material;
            return material;
        }

        public static void ClearCache()
        {
            // Unlike the mesh caches, the materials are dropped from the dictionary but not
            // destroyed here.
            Cache.Clear();
        }
    }
}
