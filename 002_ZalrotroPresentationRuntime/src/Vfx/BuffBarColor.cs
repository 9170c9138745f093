/*
 * Gives each buff index a distinct bright colour by stepping the hue by a fixed fraction, then
 * keeping it at least 0.08 away from both team palette hues.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public static class BuffBarColor
    {
        private const float GoldenRatioConjugate = 0.618034f;

        private const float StartOffset = 0.25f;

        public const float MinHueDistanceFromReservedHues = 0.08f;

        public static Color ForIndex(int index)
        {
            // Before nudging, index 0 gives hue 0.25 and index 1 about 0.868; saturation 0.65 and
            // value 1 are fixed.
            return Color.HSVToRGB(NudgeAwayFromReservedHues(((float)index * GoldenRatioConjugate + StartOffset) % 1f), 0.65f, 1f);
        }

        internal static float NudgeAwayFromReservedHues(float hue)
        {
            hue = Mathf.Repeat(hue, 1f);
            hue = NudgeAwayFrom(hue, HueOf(VfxTeamColorPalette.Theirs));
            hue = NudgeAwayFrom(hue, HueOf(VfxTeamColorPalette.Ours));
            return hue;
        }

        /// <summary>
        /// A hue that is too close moves to exactly the minimum distance, on the side where it
        /// already lies, wrapping around 0 and 1.
        /// </summary>
        private static float NudgeAwayFrom(float hue, float reservedHue)
        {
            if (HueDistance(hue, reservedHue) >= MinHueDistanceFromReservedHues)
            {
                return hue;
            }

            float side = Mathf.Repeat(hue - reservedHue + 0.5f, 1f) - 0.5f < 0f ? -1f : 1f;
            return Mathf.Repeat(reservedHue + side * MinHueDistanceFromReservedHues, 1f);
        }

        private static float HueOf(Color color)
        {
            Color.RGBToHSV(color, out var H, out var _, out var _);
            return H;
        }

        /// <summary>
        /// Distance around the hue circle, at most 0.5.
        /// </summary>
        private static float HueDistance(float a, float b)
        {
            float distance = Mathf.Abs(a - b);
            return Mathf.Min(distance, 1f - distance);
        }
    }
}
