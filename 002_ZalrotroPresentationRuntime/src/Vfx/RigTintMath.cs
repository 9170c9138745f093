using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    // Pure colour math for rig tints, unit-testable without spinning up a Unity renderer.
    public static class RigTintMath
    {
        // Base authored tint ⊗ buff tint, component-wise — PER component, never a max();
        // the base alpha is kept.
        public static Color Compose(Color baseTint, Color buffTint)
        {
            return new Color(
                baseTint.r * buffTint.r,
                baseTint.g * buffTint.g,
                baseTint.b * buffTint.b,
                baseTint.a);
        }

        // A ghost fragment's color: that PART's authored color ⊗ the buff tint, with the
        // part's alpha scaled by the call-site's `alpha` (clamped to 0..1).
        public static Color Ghost(Color part, Color tint, float alpha)
        {
            return new Color(
                part.r * tint.r,
                part.g * tint.g,
                part.b * tint.b,
                part.a * Mathf.Clamp01(alpha));
        }

        // A linear fade from `alphaFrom` to 0 over `seconds`. <= 0 seconds means an instant
        // remove.
        public static float FadeAlpha(float alphaFrom, float elapsed, float seconds)
        {
            if (seconds <= 0f || elapsed >= seconds)
                return 0f;
            // Linear from the clamped start, for example alphaFrom 0.8 at half the time gives 0.4;
            // an elapsed time past the end returns 0 early.
            return Mathf.Clamp01(alphaFrom) * (1f - Mathf.Clamp01(elapsed / seconds));
        }
    }
}
