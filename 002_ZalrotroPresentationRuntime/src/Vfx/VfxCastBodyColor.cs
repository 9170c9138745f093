/*
 * Maps an element name to the art for the cast ring drawn around a caster's body: texture file,
 * tint, rotation, additive blending and two size ratios. A null or unknown element name falls back
 * to the "neutral" entry, so a lookup always yields art.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public static class VfxCastBodyColor
    {
        public const string DefaultElement = "neutral";

        /// <summary>
        /// Keys are case sensitive, so "Fire" falls back to neutral. In each row the third argument
        /// is rotates and the last is additive. Neutral is the only row that does not rotate, and
        /// earth is the only one that is not additive.
        /// </summary>
        private static readonly Dictionary<string, ElementArt> ByElement =
            new Dictionary<string, ElementArt>
            {
                ["neutral"] = new ElementArt("ring_yellow.tga.png", new Color(1f, 1f, 1f, 0.8f), false, 5f, 4f, true),
                ["water"] = new ElementArt("ring_blue.tga.png", new Color(0.5f, 0.5f, 1f, 0.6f), true, 4f, 3f, true),
                ["earth"] = new ElementArt("ring_yellow.tga.png", new Color(1f, 1f, 1f, 1f), true, 4f, 3f, false),
                ["fire"] = new ElementArt("ring_red.tga.png", new Color(1f, 0.4f, 0.4f, 0.7f), true, 4f, 3f, true),
                ["wind"] = new ElementArt("ring_white.tga.png", new Color(0.6f, 1f, 0.6f, 0.6f), true, 4f, 3f, true),
                ["poison"] = new ElementArt("ring_purple.tga.png", new Color(0.8f, 0.8f, 0.8f, 0.7f), true, 4f, 3f, true),
                ["holy"] = new ElementArt("ring_white.tga.png", new Color(1f, 1f, 1f, 0.8f), true, 5f, 4f, true),
                ["dark"] = new ElementArt("ring_black.tga.png", new Color(1f, 1f, 1f, 0.8f), true, 5f, 4f, true),
                ["ghost"] = new ElementArt("ring_white.tga.png", new Color(1f, 1f, 1f, 0.8f), true, 5f, 4f, true),
                ["undead"] = new ElementArt("ring_black.tga.png", new Color(1f, 1f, 1f, 0.8f), true, 5f, 4f, true),
            };

        /// <summary>
        /// Null is replaced by "neutral" before the lookup, because Dictionary.TryGetValue throws
        /// on a null key. Any other missing key also returns the neutral art.
        /// </summary>
        public static ElementArt ForElement(string element) =>
            ByElement.TryGetValue(element ?? DefaultElement, out var art) ? art : ByElement[DefaultElement];

        public readonly struct ElementArt
        {
            public readonly string TextureFileName;
            public readonly Color Tint;
            public readonly bool Rotates;
            public readonly bool Additive;
            public readonly float TopSizeRatio;
            public readonly float HeightRatio;

            /// <summary>
            /// Parameter order (tint, rotates, sizes, additive) differs from the field declaration
            /// order, so check positions when adding table rows.
            /// </summary>
            public ElementArt(
                string textureFileName,
                Color tint,
                bool rotates,
                float topSizeRatio,
                float heightRatio,
                bool additive)
            {
                TextureFileName = textureFileName;
                Tint = tint;
                Rotates = rotates;
                TopSizeRatio = topSizeRatio;
                HeightRatio = heightRatio;
                Additive = additive;
            }
        }
    }
}
