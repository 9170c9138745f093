using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>The health fill's colour by fraction: above 0.5 green, above 0.25
    /// yellow, else red. Strict greater-than thresholds, so exactly half reads yellow
    /// and exactly a quarter reads red.</summary>
    public static class HpBarColor
    {
        /// <summary>Above this fraction of max HP the fill reads green.</summary>
        public const float GreenAboveFraction = 0.5f;
        /// <summary>Above this fraction the fill reads yellow; at or below it the
        /// fill reads red.</summary>
        public const float YellowAboveFraction = 0.25f;

        static readonly Color Green = new Color(0.35f, 0.85f, 0.35f);
        static readonly Color Yellow = new Color(0.95f, 0.85f, 0.25f);
        static readonly Color Red = new Color(0.90f, 0.25f, 0.25f);

        /// <summary>The threshold colour for a fill of <paramref name="fraction"/>.</summary>
        public static Color ForFraction(float fraction)
        {
            // NaN fails both comparisons and reads red.
            if (fraction > GreenAboveFraction) return Green;
            // Exactly 0.5 fails the first test and lands here as yellow.
            if (fraction > YellowAboveFraction) return Yellow;
            // Covers 0.25 exactly, zero, and negative fractions.
            return Red;
        }
    }
}
