/*
 * Pure timing curves for Mana Burn's cast art, with no state: each function maps t, the seconds
 * since the cast began, to an alpha, size or offset for the portal, beam, burst, crystals, wisps
 * or miss ring. A caller evaluates them all with the same t each frame, runs until TotalSeconds
 * for the hit or miss path, and turns content sizes into sprite frame sizes with Canvas.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Mana Burn's cast art (ManaBurnArt.gd): a portal, a beam, then a
    /// burst with six crystals flying out and three wisps rising. A miss
    /// plays the beam and a fizzle ring instead, shorter.
    /// </summary>
    public static class ManaBurnPhases
    {
        /// <summary>The portal's life at the start of the cast.</summary>
        public const float PortalSeconds = 0.15f;

        public const float PortalContentCells = 0.7f;

        /// <summary>creepy_portal.png's content share of its frame.</summary>
        public const float PortalWidthFraction = 0.852f;
        public const float PortalPeakAlpha = 0.9f;

        public const float BeamStartSeconds = 0.05f;
        public const float BeamPeakSeconds = 0.15f;
        public const float BeamEndSeconds = 0.25f;

        public const float BeamWidthCells = 0.12f;

        public const float BurstStartSeconds = 0.25f;
        public const float BurstEndSeconds = 0.55f;
        public const float BurstGrowSeconds = 0.1f;
        public const float BurstStartCells = 0.6f;
        public const float BurstPeakCells = 1.3f;
        public const float BurstPeakAlpha = 0.55f;

        /// <summary>The burst sprite's content share of its frame.</summary>
        public const float BurstContentFraction = 0.94f;

        public const int CrystalCount = 6;
        public const int WispCount = 3;

        public const float CrystalContentCells = 0.2f;
        public const float CrystalContentFraction = 0.6f;
        public const float CrystalStartRadius = 0.4f;
        public const float CrystalEndRadius = 0.9f;
        public const float CrystalFlySeconds = 0.2f;
        public const float CrystalFallCellsPerSecondSquared = 2.4f;
        public const float CrystalFadeStartSeconds = 0.5f;
        public const float CrystalEndSeconds = 0.75f;

        public const float WispStartSeconds = 0.3f;
        public const float WispStaggerSeconds = 0.1f;
        public const float WispLifeSeconds = 0.6f;
        public const float WispRiseCells = 1.2f;

        public const float WispStartHeightCells = 0.5f;
        public const float WispContentWidthCells = 0.25f;
        public const float WispContentHeightCells = 0.5f;
        public const float WispWidthFraction = 0.75f;
        public const float WispHeightFraction = 0.91f;

        public const float WispPeakAlpha = 0.8f;
        public const float WispEndSeconds = 1.1f;

        public const float FizzleStartSeconds = 0.25f;
        public const float FizzleSeconds = 0.4f;
        public const float FizzleStartCells = 0.3f;
        public const float FizzleEndCells = 0.5f;

        /// <summary>The miss ring's content share of its frame.</summary>
        public const float FizzleContentFraction = 0.77f;

        public static float TotalSeconds(bool landed)
        {
            // A hit lasts until the last wisp ends, 1.1 s; a miss ends with the fizzle ring, 0.25
            // + 0.4 = 0.65 s.
            return landed ? WispEndSeconds : FizzleSeconds + FizzleStartSeconds;
        }

        public static float PortalAlpha(float t)
        {
            if (t < 0f || t >= PortalSeconds)
            {
                return 0f;
            }
            // The portal ramps from 0 to 0.9 until the beam starts at 0.05 s, then falls linearly
            // to 0 at 0.15 s; at t = 0.1 it is 0.9 × (1 − 0.05 / 0.1) = 0.45.
            return t < BeamStartSeconds ? PortalPeakAlpha * t / BeamStartSeconds
                : PortalPeakAlpha * (1f - (t - BeamStartSeconds) / (PortalSeconds - BeamStartSeconds));
        }

        public static float BeamLengthFraction(float t)
        {
            // The length reaches 1 at 0.15 s and is clamped there, so it stays full even after
            // BeamWidthAt has fallen to zero.
            return t <= BeamStartSeconds ? 0f : Mathf.Clamp01((t - BeamStartSeconds) / (BeamPeakSeconds - BeamStartSeconds));
        }

        public static float BeamWidthAt(float t)
        {
            if (t <= BeamStartSeconds || t >= BeamEndSeconds)
            {
                return 0f;
            }
            // The width is a triangle that peaks at 0.12 cells at 0.15 s; at t = 0.2 it is 0.12 ×
            // (1 − 0.05 / 0.1) = 0.06.
            return t < BeamPeakSeconds
                ? BeamWidthCells * (t - BeamStartSeconds) / (BeamPeakSeconds - BeamStartSeconds)
                : BeamWidthCells * (1f - (t - BeamPeakSeconds) / (BeamEndSeconds - BeamPeakSeconds));
        }

        public static float SinceBurst(float t) { return t - BurstStartSeconds; }

        public static float BurstContentCellsAt(float t)
        {
            // Before the burst, SinceBurst is negative and clamps to 0, so the size holds at 0.6
            // cells; it then reaches 1.3 by t = 0.35 and stays there.
            return Mathf.Lerp(BurstStartCells, BurstPeakCells, Mathf.Clamp01(SinceBurst(t) / BurstGrowSeconds));
        }

        public static float BurstAlpha(float t)
        {
            float since = SinceBurst(t);
            if (since < 0f || since >= BurstEndSeconds - BurstStartSeconds)
            {
                return 0f;
            }
            // This is a local 0.05 s rise, so the fade takes 0.55 − 0.25 − 0.05 = 0.25 s; at t =
            // 0.4 the alpha is 0.55 × (1 − 0.1 / 0.25) = 0.33.
            const float grow = 0.05f;
            float fade = BurstEndSeconds - BurstStartSeconds - grow;
            return since < grow ? BurstPeakAlpha * since / grow
                : BurstPeakAlpha * (1f - (since - grow) / fade);
        }

        public static Vector2 CrystalOffset(int index, float t)
        {
            float since = SinceBurst(t);
            if (since < 0f)
            {
                return Vector2.zero;
            }
            // Six crystals are set 60° apart, starting at 20°. Each flies from a radius of 0.4 to
            // 0.9 in 0.2 s while falling on a parabola; at t = 0.75 the drop is 0.5 × 2.4 × 0.5² =
            // 0.3 cells.
            float angle = (20f + index * 60f) * Mathf.Deg2Rad;
            float radius = Mathf.Lerp(CrystalStartRadius, CrystalEndRadius, Mathf.Clamp01(since / CrystalFlySeconds));
            float drop = 0.5f * CrystalFallCellsPerSecondSquared * since * since;
            return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius - drop);
        }

        public static float CrystalAlpha(float t)
        {
            float since = SinceBurst(t);
            if (since < 0f || since >= CrystalEndSeconds - BurstStartSeconds)
            {
                return 0f;
            }
            // Both values are 0.25 s after the burst, so a crystal is fully opaque until t = 0.5
            // and then fades linearly to 0 at t = 0.75.
            const float fadeStart = CrystalFadeStartSeconds - BurstStartSeconds;
            const float fade = (CrystalEndSeconds - BurstStartSeconds) - fadeStart;
            return since < fadeStart ? 1f : 1f - (since - fadeStart) / fade;
        }

        public static float WispLife(int index, float t)
        {
            // Wisp i starts at 0.3 + 0.1i s and lives 0.6 s, so wisp 2 runs from 0.5 s to 1.1 s,
            // which matches WispEndSeconds. The −1 outside that window tells WispAlpha to return
            // 0.
            float since = t - (WispStartSeconds + index * WispStaggerSeconds);
            return since < 0f || since >= WispLifeSeconds ? -1f : since / WispLifeSeconds;
        }

        /// <summary>The wisp's bottom-centre height, rising WispRiseCells over its life.</summary>
        public static float WispHeight(float life)
        {
            return WispStartHeightCells + WispRiseCells * life;
        }

        /// <summary>The wisp's sideways offset: -0.28, 0 or 0.28 cells.</summary>
        public static float WispSide(int index)
        {
            return (index - 1) * 0.28f;
        }

        public static float WispAlpha(float life)
        {
            // The alpha follows a half sine that peaks at 0.8 at mid-life and is 0 at both ends.
            return life < 0f ? 0f : WispPeakAlpha * Mathf.Sin(Mathf.PI * Mathf.Clamp01(life));
        }

        public static float FizzleContentCellsAt(float t)
        {
            // The ring grows from 0.3 to 0.5 cells between 0.25 s and 0.65 s; outside that window
            // the clamp holds it at either end.
            return Mathf.Lerp(FizzleStartCells, FizzleEndCells,
                Mathf.Clamp01((t - FizzleStartSeconds) / FizzleSeconds));
        }

        public static float FizzleAlpha(float t)
        {
            float since = t - FizzleStartSeconds;
            if (since < 0f || since >= FizzleSeconds)
            {
                return 0f;
            }
            // The ring fades linearly from full alpha at 0.25 s to 0 at 0.65 s.
            return 1f - since / FizzleSeconds;
        }

        /// <summary>The frame size for content of <paramref name="contentCells"/> that takes up <paramref name="contentFraction"/> of the frame.</summary>
        public static float Canvas(float contentCells, float contentFraction)
        {
            // A fraction of zero or less returns the content size unchanged instead of dividing by
            // it; for the portal, 0.7 / 0.852 ≈ 0.822 cells.
            return contentFraction > 0f ? contentCells / contentFraction : contentCells;
        }
    }
}
