using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The textures each ground effect's placed body is drawn with, keyed by skill id,
    /// with a fill tint and blend mode. <see cref="ForSkill"/> is null for a skill with
    /// no art.
    /// </summary>
    public static class GroundEffectBodyArt
    {
        /// <summary>The texture path format (extraction-relative).</summary>
        const string TexturePathFormat = "textures/data/texture/effect/{0}";

        /// <summary>
        /// Keys are skill ids, while the first Art argument is the extraction folder; for
        /// nullGround the two differ.
        /// </summary>
        static readonly Dictionary<string, Art> ArtBySkillId = new Dictionary<string, Art>
        {
            { "barrier",   new Art("barrier",   string.Format(TexturePathFormat, "alpha_down.tga.png"),    new Color(0.85f, 0.90f, 1.0f, 0.35f), VfxStatusArt.ArtBlendKind.Alpha) },
            { "windwall",  new Art("windwall",  string.Format(TexturePathFormat, "freeze_a_small.bmp.png"), new Color(0.85f, 0.95f, 1.0f, 0.22f), VfxStatusArt.ArtBlendKind.Additive) },
            { "mudsnare",  new Art("mudsnare",  string.Format(TexturePathFormat, "bubble_b.bmp.png"),      new Color(0.42f, 0.32f, 0.16f, 0.55f), VfxStatusArt.ArtBlendKind.Additive) },
            { "nullGround", new Art("null-ground", string.Format(TexturePathFormat, "aaa copy.bmp.png"),
                new Color(0.55f, 0.50f, 0.55f, 0.45f), VfxStatusArt.ArtBlendKind.Additive) },
            { "canticle",   new Art("canticle", string.Format(TexturePathFormat, "spell_01.bmp.png"),
                new Color(0.85f, 0.75f, 0.95f, 0.30f), VfxStatusArt.ArtBlendKind.Additive) },
            { "requiem",    new Art("requiem",
                new Color(0.35f, 0.85f, 0.5f, 0.3f)) },
        };

        /// <summary>One ground-body art entry.</summary>
        public readonly struct Art
        {
            /// <summary>
            /// Folder the relative path is resolved against.
            /// </summary>
            public readonly string ExtractionFolder;
            /// <summary>
            /// Null when the entry has no texture, so callers must draw the body with the tint
            /// alone.
            /// </summary>
            public readonly string RelativeTexturePath;
            /// <summary>The fill tint.</summary>
            public readonly Color FillTint;
            public readonly VfxStatusArt.ArtBlendKind Blend;

            public Art(string extractionFolder, string relativeTexturePath,
                Color fillTint, VfxStatusArt.ArtBlendKind blend)
            {
                ExtractionFolder = extractionFolder;
                RelativeTexturePath = relativeTexturePath;
                FillTint = fillTint;
                Blend = blend;
            }

            /// <summary>
            /// Textureless entry: FillTint only, Alpha blending.
            /// </summary>
            public Art(string extractionFolder, Color fillTint)
            {
                ExtractionFolder = extractionFolder;
                RelativeTexturePath = null;
                FillTint = fillTint;
                Blend = VfxStatusArt.ArtBlendKind.Alpha;
            }
        }

        /// <summary>The body art for <paramref name="skillId"/>, or null.</summary>
        public static Art? ForSkill(string skillId)
            => ArtBySkillId.TryGetValue(skillId, out Art art) ? art : (Art?)null;
    }
}
