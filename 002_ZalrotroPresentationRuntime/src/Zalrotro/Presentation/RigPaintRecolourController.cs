/*
 * Holds five live zone colours and five baked default colours for a rig instance, and pushes them,
 * with a per-direction mask texture, into each part's SpriteRenderer through a
 * MaterialPropertyBlock. SetPalette, SetDefaultPalette and ResetToDefaultPalette only change
 * serialized fields, so nothing on screen changes until ApplyDirection or ApplyPalette runs.
 * ApplyDirection records the direction on the root controller and maps east-facing directions to
 * their west source. For each RigPaintPartColourMask child it swaps in the recolour material,
 * looks up the mask, and writes the mask plus all ten colours into that renderer's block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Zalrotro.Presentation
{
    public sealed class RigPaintRecolourController : MonoBehaviour
    {
        /// <summary>
        /// These are the five zone keys; ApplyPaletteToBlock and ResetToDefaultPalette loop over
        /// them, and the error messages list them. A key here that a switch or property-id map
        /// below lacks would throw during those loops.
        /// </summary>
        public static readonly IReadOnlyList<string> ZoneOrder = new[]
        {
            "skin",
            "hair",
            "eyes",
            "outfit_primary",
            "outfit_secondary",
        };

        /// <summary>
        /// A direction on the left borrows the mask stored under the direction on the right, so
        /// ApplyDirection(rig, "NE") looks up masks under "NW". Any direction not listed, such as
        /// "S", uses its own key.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> MirrorSourceDirection =
            new Dictionary<string, string>
            {
                { "E", "W" },
                { "NE", "NW" },
                { "SE", "SW" },
            };

        [SerializeField] private Material recolourMaterial;

        /// <summary>
        /// Set by the importer to the BuildPalettedMaterial sidecar. Used only to
        /// relocate existing instances onto a current material when their stored
        /// material is missing or is a stale revision
        /// (e.g. the old white-tint Shader Graph).
        /// </summary>
        public Material RecolourMaterial
        {
            get { return recolourMaterial; }
            set { recolourMaterial = value; }
        }

        /// <summary>
        /// Live zone colours, written to the shader's _XxxColor properties; they stay white until a
        /// palette is set.
        /// </summary>
        [SerializeField] private Color skinColor = Color.white;
        [SerializeField] private Color hairColor = Color.white;
        [SerializeField] private Color eyeColor = Color.white;
        [SerializeField] private Color outfitPrimaryColor = Color.white;
        [SerializeField] private Color outfitSecondaryColor = Color.white;

        /// <summary>
        /// Baked baseline for each zone, sent as _DefaultXxxColor; these are also the values
        /// ResetToDefaultPalette copies back into the live colours.
        /// </summary>
        [SerializeField] private Color defaultSkinColor = Color.white;
        [SerializeField] private Color defaultHairColor = Color.white;
        [SerializeField] private Color defaultEyeColor = Color.white;
        [SerializeField] private Color defaultOutfitPrimaryColor = Color.white;
        [SerializeField] private Color defaultOutfitSecondaryColor = Color.white;

        /// <summary>
        /// Holds the last direction passed to ApplyDirection and is serialized so ApplyPalette can
        /// redraw with it; it starts as "S".
        /// </summary>
        [SerializeField] private string currentDirection = "S";

        public string CurrentDirection
        {
            get { return currentDirection; }
        }

        /// <summary>
        /// Zone names match exactly and case-sensitively; any other string, null included, throws
        /// rather than returning a fallback colour.
        /// </summary>
        public Color GetZoneColor(string zone)
        {
            switch (zone)
            {
                case "skin": return skinColor;
                case "hair": return hairColor;
                case "eyes": return eyeColor;
                case "outfit_primary": return outfitPrimaryColor;
                case "outfit_secondary": return outfitSecondaryColor;
                default:
                    throw new ArgumentException(
                        "RigPaintRecolourController.GetZoneColor: unknown zone '" + zone + "', expected one of " + string.Join(", ", ZoneOrder));
            }
        }

        public Color GetDefaultZoneColor(string zone)
        {
            switch (zone)
            {
                case "skin": return defaultSkinColor;
                case "hair": return defaultHairColor;
                case "eyes": return defaultEyeColor;
                case "outfit_primary": return defaultOutfitPrimaryColor;
                case "outfit_secondary": return defaultOutfitSecondaryColor;
                default:
                    throw new ArgumentException(
                        "RigPaintRecolourController.GetDefaultZoneColor: unknown zone '" + zone + "', expected one of " + string.Join(", ", ZoneOrder));
            }
        }

        /// <summary>
        /// Records the importer's bind-time slot palette as the per-zone neutral baseline.
        /// Once set, every material block carries this alongside the live zone colour so
        /// the shader remaps a pixel only where it differs from the baked palette.
        /// </summary>
        public void SetDefaultPalette(IReadOnlyDictionary<string, Color> paletteByZone)
        {
            // Zones absent from the dictionary keep their previous defaults. An unknown key throws
            // partway through, so zones enumerated before it are already updated.
            foreach (var (zone, color) in paletteByZone)
            {
                switch (zone)
                {
                    case "skin": defaultSkinColor = color; break;
                    case "hair": defaultHairColor = color; break;
                    case "eyes": defaultEyeColor = color; break;
                    case "outfit_primary": defaultOutfitPrimaryColor = color; break;
                    case "outfit_secondary": defaultOutfitSecondaryColor = color; break;
                    default:
                        throw new ArgumentException(
                            "RigPaintRecolourController.SetDefaultPalette: unknown zone '" + zone + "', expected one of " + string.Join(", ", ZoneOrder));
                }
            }
        }

        /// <summary>
        /// Copies each default into its live colour; renderers keep showing the old colours until
        /// ApplyPalette or ApplyDirection is called.
        /// </summary>
        public void ResetToDefaultPalette()
        {
            foreach (var zone in ZoneOrder)
            {
                SetZoneColor(zone, GetDefaultZoneColor(zone));
            }
        }

        private void SetZoneColor(string zone, Color value)
        {
            switch (zone)
            {
                case "skin": skinColor = value; break;
                case "hair": hairColor = value; break;
                case "eyes": eyeColor = value; break;
                case "outfit_primary": outfitPrimaryColor = value; break;
                case "outfit_secondary": outfitSecondaryColor = value; break;
                default:
                    throw new ArgumentException(
                        $"RigPaintRecolourController.SetZoneColor: unknown zone '{zone}', expected one of {string.Join(", ", ZoneOrder)}");
            }
        }

        /// <summary>
        /// Behaves like SetDefaultPalette (partial updates, and a throw midway on an unknown key)
        /// but works on the live colours. It also leaves renderers untouched until a later apply.
        /// </summary>
        public void SetPalette(IReadOnlyDictionary<string, Color> paletteByZone)
        {
            foreach (var (zone, color) in paletteByZone)
            {
                SetZoneColor(zone, color);
            }
        }

        /// <summary>
        /// Property ids are resolved once when the type loads and are reused for every block write.
        /// </summary>
        private static readonly int MaskTexId = Shader.PropertyToID("_MaskTex");
        private static readonly IReadOnlyDictionary<string, int> ZonePropertyId =
            new Dictionary<string, int>
            {
                { "skin", Shader.PropertyToID("_SkinColor") },
                { "hair", Shader.PropertyToID("_HairColor") },
                { "eyes", Shader.PropertyToID("_EyeColor") },
                { "outfit_primary", Shader.PropertyToID("_OutfitPrimaryColor") },
                { "outfit_secondary", Shader.PropertyToID("_OutfitSecondaryColor") },
            };

        private static readonly IReadOnlyDictionary<string, int> DefaultZonePropertyId =
            new Dictionary<string, int>
            {
                { "skin", Shader.PropertyToID("_DefaultSkinColor") },
                { "hair", Shader.PropertyToID("_DefaultHairColor") },
                { "eyes", Shader.PropertyToID("_DefaultEyeColor") },
                { "outfit_primary", Shader.PropertyToID("_DefaultOutfitPrimaryColor") },
                { "outfit_secondary", Shader.PropertyToID("_DefaultOutfitSecondaryColor") },
            };

        /// <summary>
        /// Writes ten colours into each block: the live colour and the default colour for each
        /// zone.
        /// </summary>
        private void ApplyPaletteToBlock(MaterialPropertyBlock block)
        {
            foreach (var zone in ZoneOrder)
            {
                block.SetColor(ZonePropertyId[zone], GetZoneColor(zone));
                // The neutral baseline rides along with the live colour so the
                // pixel remap is self-contained per renderer. _DefaultXxxColor
                // defaults to white on blocks that do not carry it (gallery
                // previews), which the shader's neutral threshold reads as no
                // remap.
                block.SetColor(DefaultZonePropertyId[zone], GetDefaultZoneColor(zone));
            }
        }

        public static void ApplyDirection(GameObject rigInstance, string direction)
        {
            // Only the root object is searched for the controller; the parts are found below it.
            var controller = rigInstance.GetComponent<RigPaintRecolourController>();
            if (controller == null)
            {
                throw new InvalidOperationException(
                    "RigPaintRecolourController.ApplyDirection: rigInstance has no RigPaintRecolourController -- run RigPaintColourImporter first.");
            }
            // Recorded first and unconditionally, even for a direction that no mask has an entry
            // for.
            controller.currentDirection = direction;

            var sourceDirection = MirrorSourceDirection.TryGetValue(direction, out var mirrored)
                ? mirrored
                : direction;

            // Passing true includes inactive children, so hidden parts are updated as well.
            var masks = rigInstance.GetComponentsInChildren<RigPaintPartColourMask>(true);
            foreach (var mask in masks)
            {
                // Mask components on objects without a SpriteRenderer are skipped.
                var renderer = mask.GetComponent<SpriteRenderer>();
                if (renderer == null)
                {
                    continue;
                }
                if (controller.recolourMaterial != null)
                {
                    // Relocate onto the current material whenever it differs, not just when
                    // missing: an instance baked before the recolour graph went palette-aware
                    // carries the old white-tint graph and needs repointing.
                    renderer.sharedMaterial = controller.recolourMaterial;
                }

                // When a recolour material is set, the swap above happens even if this lookup
                // fails. A part with no mask for this direction ends up on the recolour material
                // with its previous property block unchanged.
                if (!mask.TryGet(sourceDirection, out var maskTexture))
                {
                    continue;
                }

                // Reading the renderer's current block first keeps any other properties already on
                // it; only the mask and the zone colours are overwritten.
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                block.SetTexture(MaskTexId, maskTexture);
                controller.ApplyPaletteToBlock(block);
                renderer.SetPropertyBlock(block);
            }
        }

        public static void ApplyPalette(GameObject rigInstance)
        {
            var controller = rigInstance.GetComponent<RigPaintRecolourController>();
            if (controller == null)
            {
                throw new InvalidOperationException(
                    "RigPaintRecolourController.ApplyPalette: rigInstance has no RigPaintRecolourController -- run RigPaintColourImporter first.");
            }
            // Passes the stored direction to ApplyDirection, so it also redoes the material swap
            // and the mask lookup, not just the colours.
            ApplyDirection(rigInstance, controller.currentDirection);
        }
    }
}
