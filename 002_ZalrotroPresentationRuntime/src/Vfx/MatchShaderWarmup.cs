using UnityEngine;
using UnityEngine.Rendering;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// JIT warm-up for the shader variants a match's cast art compiles on
    /// first use, so a cast does not hitch: Kyrie's book glow
    /// (CharacterSpriteBillboardDepthCorrected's BOOK_LAYER), an opposing
    /// caster's ice casing (IceCasingOverlay and IceCasingOverlayAdditive),
    /// Cantor's rim and snap tints (OnUnitRimEdge), and the silence beam
    /// and slam wave (CastCylinder).
    /// </summary>
    public static class MatchShaderWarmup
    {
        /// <summary>Shader name and the keywords a draw enables.</summary>
        static readonly (string Shader, string[] Keywords)[] Variants =
        {
            ("Zalrotro/CharacterSpriteBillboardDepthCorrected", new[] { "BOOK_LAYER" }),
            ("Zalrotro/IceCasingOverlay", new string[0]),
            ("Zalrotro/IceCasingOverlayAdditive", new string[0]),
            ("Zalrotro/OnUnitRimEdge", new string[0]),
            ("Zalrotro/CastCylinder", new string[0]),
            // The arena's decal layer, Meteor's impact disc.
            ("Zalrotro/GroundDecalAdditive", new string[0]),
        };

        public static int VariantCount { get { return Variants.Length; } }

        /// <summary>
        /// Declares every variant in a collection, warms it up, then
        /// destroys the collection. Returns how many were declared.
        /// Call once per session.
        /// </summary>
        public static int Warm()
        {
            // The collection exists only to issue WarmUp for this list. It is destroyed before
            // returning.
            ShaderVariantCollection bundle = new ShaderVariantCollection();
            int declared = 0;
            foreach ((string shaderName, string[] keywords) in Variants)
            {
                Shader shader = Shader.Find(shaderName);
                // Add returns false for a variant that is already in the collection or is not
                // valid. That case is logged and not counted.
                bool accepted = false;
                try
                {
                    accepted = shader != null
                        && bundle.Add(new ShaderVariantCollection.ShaderVariant(shader, PassType.Normal, keywords));
                }
                catch (System.ArgumentException)
                {
                }
                if (accepted)
                {
                    declared++;
                    continue;
                }
                Debug.LogWarning("MatchShaderWarmup: variant of '" + shaderName
                                 + "' not accepted (shader missing from the build, or the keywords changed);"
                                 + " regenerate the list.");
            }
            // This warms only the variants that were accepted. An empty collection still goes
            // through WarmUp and then the destroy.
            bundle.WarmUp();
            VfxStatusArt.DestroyAny(bundle);
            return declared;
        }
    }
}
