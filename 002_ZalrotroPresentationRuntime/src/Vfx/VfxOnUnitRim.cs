using System.Collections.Generic;
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The always-on team rim behind an on-unit overlay: a child copy of the overlay's sprite, one
    /// sorting step below it and slightly larger, drawn with the rim-edge shader in the owner's
    /// viewer-relative team colour. A positive silhouette radius hands the shader a closed
    /// coverage patch (<see cref="VfxSilhouetteMask"/>) so the rim follows the art's silhouette
    /// rather than every hole in it.
    /// </summary>
    public static class VfxOnUnitRim
    {
        public const string RimShaderName = "Zalrotro/OnUnitRimEdge";

        /// <summary>How much larger than its overlay the rim copy is drawn.</summary>
        public const float RimScale = 1.08f;

        private static readonly int SilhouetteTexId = Shader.PropertyToID("_SilhouetteTex");
        private static readonly int UseSilhouetteId = Shader.PropertyToID("_UseSilhouette");
        private static readonly int AdditiveMaskId = Shader.PropertyToID("_AdditiveMask");

        /// <summary>One rim material per overlay material, built on first use.</summary>
        private static readonly Dictionary<Material, Material> RimMaterials = new Dictionary<Material, Material>();

        private static MaterialPropertyBlock _block;

        /// <summary>Creates the rim for <paramref name="layer"/>, hidden until its first <see cref="Sync"/>.</summary>
        public static SpriteRenderer Create(SpriteRenderer layer, Material material)
        {
            var go = new GameObject("Rim");
            go.transform.SetParent(layer.transform, false);
            go.transform.localScale = new Vector3(RimScale, RimScale, 1f);
            var rim = go.AddComponent<SpriteRenderer>();
            rim.sprite = layer.sprite;
            rim.sharedMaterial = RimMaterialFor(material);
            rim.sortingOrder = layer.sortingOrder - 1;
            rim.enabled = false;
            return rim;
        }

        /// <summary>
        /// Brings the rim in line with its overlay this frame: same sprite and flip, the owner's
        /// team colour at <paramref name="alphaFraction"/> of the palette alpha. The rim hides while
        /// its overlay is hidden or the fraction (or the palette, with rims off) is zero.
        /// </summary>
        public static void Sync(
            SpriteRenderer rim,
            SpriteRenderer layer,
            Material material,
            VfxStatusArt.ArtBlendKind blend,
            Team ownerTeam,
            IVfxViewerContext viewer,
            float alphaFraction,
            float silhouetteRadiusFraction = 0f)
        {
            if (rim == null)
            {
                return;
            }

            Color team = VfxTeamColorPalette.ForRole(VfxViewerColorResolver.Resolve(ownerTeam, viewer));
            float alpha = team.a * Mathf.Clamp01(alphaFraction);
            bool show = layer != null && layer.enabled && layer.gameObject.activeInHierarchy
                && layer.sprite != null && alpha > 0f;
            rim.enabled = show;
            if (!show)
            {
                return;
            }

            rim.sprite = layer.sprite;
            rim.flipX = layer.flipX;
            rim.flipY = layer.flipY;
            rim.sharedMaterial = RimMaterialFor(material);
            rim.sortingOrder = layer.sortingOrder - 1;
            rim.color = new Color(team.r, team.g, team.b, alpha);

            Texture2D patch = silhouetteRadiusFraction > 0f
                ? VfxSilhouetteMask.GetOrBuild(layer.sprite.texture, blend, silhouetteRadiusFraction)
                : null;
            _block ??= new MaterialPropertyBlock();
            rim.GetPropertyBlock(_block);
            // Without a patch the shader falls back to its plain edge pass.
            _block.SetFloat(UseSilhouetteId, patch != null ? 1f : 0f);
            if (patch != null)
            {
                _block.SetTexture(SilhouetteTexId, patch);
            }

            _block.SetFloat(AdditiveMaskId, blend == VfxStatusArt.ArtBlendKind.Additive ? 1f : 0f);
            rim.SetPropertyBlock(_block);
        }

        /// <summary>Destroys the built rim materials (called from <see cref="VfxStatusArt.ClearCache"/>).</summary>
        public static void ClearCache()
        {
            foreach (Material material in RimMaterials.Values)
            {
                VfxStatusArt.DestroyAny(material);
            }

            RimMaterials.Clear();
        }

        private static Material RimMaterialFor(Material overlay)
        {
            if (RimMaterials.TryGetValue(overlay, out Material rim) && rim != null)
            {
                return rim;
            }

            Shader shader = Shader.Find(RimShaderName);
            // A build without the rim shader draws a copy of the overlay's material, tinted by colour.
            rim = shader != null ? new Material(shader) : new Material(overlay);
            rim.name = "Zalrotro_OnUnitRim_" + overlay.name;
            RimMaterials[overlay] = rim;
            return rim;
        }
    }
}
