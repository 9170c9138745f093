using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Mana Swap's cast art (ManaSwapArt.gd): two helical mana strands drawn
    /// between the casters, four orbs crossing them, a flash, a card and
    /// rising motes once the swap lands. On the no-swap path the strands
    /// grow and then pull back towards the caster.
    ///
    /// The helix is centred on the straight line between the two casters and
    /// bends sideways through a sine wave running along it, tapering to a
    /// point at each end. It drifts along at
    /// <see cref="HelixSpinRadiansPerSecond"/>.
    /// </summary>
    public static class ManaSwapPhases
    {
        /// <summary>CAST_READY_TO_LAND_DELAY_SECONDS.</summary>
        public const float LinkSeconds = 0.2f;

        public const float SwapEndSeconds = 0.7f;

        public const float DissolveEndSeconds = 1.1f;

        public const float NoSwapGrowSeconds = 0.3f;
        /// <summary>
        /// This comes to 0.1 s, the time the no-swap strands take to pull back after they finish
        /// growing.
        /// </summary>
        public const float NoSwapSnapSeconds = NoSwapGrowSeconds - LinkSeconds;
        public const float NoSwapRetractFraction = 0.6f;

        /// <summary>MAX_LINE_WIDTH_CELLS.</summary>
        public const float StrandWidthCells = 0.1f;
        public const float HelixAmplitudeCells = 0.18f;
        public const float HelixWavelengthCells = 1.2f;
        public const float HelixSpinRadiansPerSecond = 6f;

        /// <summary>The strand sprite's tile length.</summary>
        public const float StrandTileCells = 0.5f;

        public const int OrbCount = 4;
        public const int OrbsPerDirection = 2;
        public const float OrbStartSeconds = LinkSeconds;
        public const float OrbStaggerSeconds = 0.2f;
        public const float OrbTravelSeconds = 0.3f;

        // energy_orb.png's aura fills nearly all of its frame.
        public const float OrbContentCells = 0.25f;
        public const float OrbContentFraction = 0.97f;

        public const float FlashStartCells = 0.6f;
        public const float FlashPeakCells = 1.3f;
        public const float MaxFlashCells = 1.4f;
        public const float FlashGrowSeconds = 0.2f;
        public const float FlashPeakAlpha = 0.55f;

        /// <summary>The flash sprite's content share of its frame.</summary>
        public const float FlashContentFraction = 0.89f;

        public const float CardPeakAlpha = 0.55f;
        public const float CardFadeInSeconds = 0.1f;
        public const int MoteCount = 8;

        /// <summary>nature_swap_mote_soft.png's content size.</summary>
        public const float MoteContentCells = 0.1f;

        /// <summary>MANA_SWAP_MOTE_RISE_CELLS.</summary>
        public const float MoteRiseCells = 0.5f;

        /// <summary>
        /// The no-swap path lasts 0.1 + 0.3 = 0.4 s, when the retraction ends. The swap path lasts
        /// until the dissolve at 1.1 s.
        /// </summary>
        public static float TotalSeconds(bool swapped) { return swapped ? DissolveEndSeconds : NoSwapSnapSeconds + NoSwapGrowSeconds; }

        /// <summary>How far the strands have grown along the line, 0..1.</summary>
        public static float GrowFraction(bool swapped, float t)
        {
            if (t <= 0f)
            {
                return 0f;
            }
            // On the no-swap path the strands grow more slowly, over 0.3 s instead of 0.2 s.
            float growing = swapped ? LinkSeconds : NoSwapGrowSeconds;
            return Mathf.Clamp01(t / growing);
        }

        /// <summary>How far the strand ends reach; on the no-swap path they pull back by NoSwapRetractFraction.</summary>
        public static float EndFraction(bool swapped, float t)
        {
            float grown = GrowFraction(swapped, t);
            if (swapped || t <= NoSwapGrowSeconds)
            {
                return grown;
            }
            // The strand ends go back from 1 to 0.4 over 0.1 s, so they never fully return to the
            // caster.
            float retracted = Mathf.Clamp01((t - NoSwapGrowSeconds) / NoSwapSnapSeconds);
            return 1f - NoSwapRetractFraction * retracted;
        }

        /// <summary>1 while the strands hold, then fading out.</summary>
        public static float StrandAlpha(bool swapped, float t)
        {
            if (t < 0f)
            {
                return 0f;
            }
            if (swapped)
            {
                return t < SwapEndSeconds ? 1f : 1f - Mathf.Clamp01((t - SwapEndSeconds) / (DissolveEndSeconds - SwapEndSeconds));
            }
            return t < NoSwapGrowSeconds ? 1f : 1f - Mathf.Clamp01((t - NoSwapGrowSeconds) / NoSwapSnapSeconds);
        }

        /// <summary>
        /// Both strands follow one sine half a turn apart, and the pattern
        /// drifts along the line over time. The swell makes both ends meet
        /// the line at zero.
        /// </summary>
        public static float HelixOffset(int strand, float s, float lengthCells, float t)
        {
            // Zero at s = 0 and s = 1, so the strands are pinned to both casters. The s values are
            // clamped, so out-of-range input stays pinned too.
            float swell = Mathf.Sin(Mathf.PI * Mathf.Clamp01(s));
            // The phase per unit of s scales with the line's length in cells, so the wavelength
            // stays 1.2 cells whatever the distance.
            float phase = 2f * Mathf.PI * s * lengthCells / HelixWavelengthCells + t * HelixSpinRadiansPerSecond
                          + (strand == 0 ? 0f : Mathf.PI);
            return HelixAmplitudeCells * swell * Mathf.Sin(phase);
        }

        /// <summary>-1 before the orb starts or after it lands, 0..1 across the flight.</summary>
        public static float OrbProgress(int orbIndex, float t)
        {
            // Orbs 0 and 2 launch at 0.2 s and orbs 1 and 3 at 0.4 s, so each direction has one
            // orb in each wave.
            int wave = orbIndex % OrbsPerDirection;
            float start = OrbStartSeconds + wave * OrbStaggerSeconds;
            // Both ends of the flight are inclusive, so progress returns 0 at launch and 1 at
            // landing before it turns to -1.
            return t < start || t > start + OrbTravelSeconds ? -1f : Mathf.Clamp01((t - start) / OrbTravelSeconds);
        }

        /// <summary>The first half runs to the target, the other half back.</summary>
        public static bool OrbRunsToTarget(int orbIndex) { return orbIndex < OrbsPerDirection; }

        public static float FlashContentCellsAt(float t)
        {
            // Before LinkSeconds the value clamps at 0.6 cells, and FlashAlpha hides the flash
            // there.
            return Mathf.Lerp(FlashStartCells, FlashPeakCells, Mathf.Clamp01((t - LinkSeconds) / FlashGrowSeconds));
        }

        /// <summary>
        /// Fades in to <see cref="FlashPeakAlpha"/> over CardFadeInSeconds
        /// from LinkSeconds, then fades out until the swap lands.
        /// </summary>
        public static float FlashAlpha(float t)
        {
            const float landed = SwapEndSeconds;
            if (t < LinkSeconds || t >= landed)
            {
                return 0f;
            }
            // The flash shares the card's fade-in time. It peaks at 0.3 s and falls to 0 by 0.7 s.
            const float fadeStart = LinkSeconds + CardFadeInSeconds;
            return t < fadeStart
                ? FlashPeakAlpha * (t - LinkSeconds) / CardFadeInSeconds
                : FlashPeakAlpha * (1f - (t - fadeStart) / (landed - fadeStart));
        }

        public static float CardAlpha(float t)
        {
            if (t < 0.2f || t >= DissolveEndSeconds)
            {
                return 0f;
            }
            // The literals 0.2 and 0.3 are LinkSeconds and LinkSeconds + CardFadeInSeconds. They
            // must stay in step with those constants.
            return t < 0.3f ? CardPeakAlpha * (t - 0.2f) / CardFadeInSeconds
                : t < SwapEndSeconds ? CardPeakAlpha
                : CardPeakAlpha * (1f - (t - SwapEndSeconds) / (DissolveEndSeconds - SwapEndSeconds));
        }

        /// <summary>-1 when the motes are not in the air.</summary>
        public static float MoteProgress(float t)
        {
            return t < SwapEndSeconds || t >= DissolveEndSeconds
                ? -1f : (t - SwapEndSeconds) / (DissolveEndSeconds - SwapEndSeconds);
        }

        /// <summary>Evenly along the line, bottom to top.</summary>
        public static float MoteLineFraction(int index)
        {
            return (index + 0.5f) / MoteCount;
        }

        /// <summary>RiseFraction 0.6..1 by index hash, then MANA_SWAP_MOTE_RISE_CELLS.</summary>
        public static float MoteRise(int index, float progress)
        {
            // (index·5) % 8 gives each index a different step from 0 to 7, so neighbouring motes
            // rise to different heights. Index 1 gives 0.5 × (0.6 + 0.4·5/7) ≈ 0.443 cells.
            float rise = MoteRiseCells * (0.6f + 0.4f * ((index * 5) % MoteCount) / (MoteCount - 1f));
            return rise * progress;
        }

        /// <summary>The frame size of a sprite whose content is <paramref name="contentFraction"/> of its frame.</summary>
        public static float Canvas(float contentCells, float contentFraction)
        {
            // A fraction of zero or less returns the content size itself, which avoids dividing by
            // zero.
            return contentFraction > 0f ? contentCells / contentFraction : contentCells;
        }
    }
}
