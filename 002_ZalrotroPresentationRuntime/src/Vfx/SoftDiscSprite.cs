/*
 * Builds once and caches a 64×64 white sprite whose alpha is 1 out to 78% of its radius and then
 * falls smoothly to 0 at the edge. The first GetShared call creates the texture; later calls
 * return the same Sprite.
 */
using UnityEngine;
namespace Zalrotro.Presentation.Runtime.Vfx
{
    public static class SoftDiscSprite
    {
        const int SizeTexels = 64;

        public const float PlateauRadiusFraction = 0.78f;

        static Sprite _shared;

        /// <summary>
        /// Smoothstep falloff past the plateau. For example a normalised radius of 0.89 gives f =
        /// 0.5, d = 0.5, alpha 0.5. Radii of 1 or more give 0.
        /// </summary>
        public static float AlphaAt(float normalizedRadius)
        {
            float t = Mathf.Clamp01(normalizedRadius);
            if (t <= PlateauRadiusFraction) return 1f;
            float f = (t - PlateauRadiusFraction) / (1f - PlateauRadiusFraction);
            float d = 1f - f;
            return d * d * (3f - 2f * d);
        }

        public static Sprite GetShared()
        {
            if (_shared != null) return _shared;

            // No mipmaps; the texture is generated once and used at small sizes.
            var tex = new Texture2D(SizeTexels, SizeTexels, TextureFormat.RGBA32, false)
            {
                name = "Zalrotro_SoftDisc",
            };
            // The centre falls between texels at 31.5, so the disc is symmetric. Dividing by 32
            // makes the edge midpoints reach about 0.98, and the corners exceed 1, so they are
            // transparent.
            const float centre = (SizeTexels - 1) * 0.5f;
            float halfWidth = SizeTexels * 0.5f;
            var pixels = new Color32[SizeTexels * SizeTexels];
            for (int y = 0; y < SizeTexels; y++)
            {
                for (int x = 0; x < SizeTexels; x++)
                {
                    float dx = x - centre;
                    float dy = y - centre;
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / halfWidth;
                    pixels[y * SizeTexels + x] = new Color(1f, 1f, 1f, AlphaAt(r));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(updateMipmaps: false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            // Pixels-per-unit equals the texel size, so the sprite is one world unit across,
            // pivoted at its centre.
            _shared = Sprite.Create(tex, new Rect(0, 0, SizeTexels, SizeTexels),
                new Vector2(0.5f, 0.5f), SizeTexels);
            _shared.name = "Zalrotro_SoftDiscSprite";
            return _shared;
        }
    }
}
