using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Pure placement rules for the overhead health/mana bar, in 3/4ths ("under
    /// feet") view. No Unity objects are involved, so the rules can do EditMode
    /// math coverage without instantiating a BoardView.
    ///
    /// Ratio-only by design: a caller supplies the current and maximum value
    /// and nothing else.
    /// </summary>
    public static class StatBarPresentation
    {
        /// <summary>
        /// How far, in cells, the bar is pulled toward the camera from the
        /// target's world root.
        /// </summary>
        public const float UnderFeetTowardCameraCells = 0.6f;

        public static bool ShouldShow(bool hasField) => hasField;

        /// <summary>
        /// World-space offset from the target's root, toward the camera's
        /// ground-plane projection, for an overhead-quad pivot: the
        /// negation of the camera's world-forward, yawed about world up, so
        /// even a degenerate zero yaw produces a genuinely toward-camera
        /// (negative world Z) offset rather than a sideways one.
        /// </summary>
        public static Vector3 TowardCameraOffset(float yawDegrees, float cells)
        {
            // Zero cells short-circuits the rotation; any other value, even negative, scales the
            // backward vector.
            if (cells == 0f) return Vector3.zero;
            Quaternion q = Quaternion.Euler(0f, yawDegrees, 0f);
            // Yaw 0 gives (0, 0, -cells), pointing toward the camera along -Z.
            return -(q * Vector3.forward) * cells;
        }

        /// <summary>
        /// Pure fill fraction in [0, 1].
        ///
        /// Negative <c>current</c> also clamps to 0, and a non-positive
        /// <c>max</c> gives an empty bar.
        /// </summary>
        public static float FillFraction(int current, int max)
        {
            if (max <= 0) return 0f;
            // The float division avoids integer truncation, so 3 of 4 gives 0.75, and current
            // above max clamps to 1.
            return Mathf.Clamp01((float)current / max);
        }
    }
}
