using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Null Ground's pure presentation math (Battle/NullGround.md): the per-tile Snap (progressive, Chebyshev
    /// ring delay) and Flash envelopes, the erased vanish, the drifting white motes' positions and phases, the
    /// centre-dot expire reveal — all pure so a test can prove them without Unity. A canvas size is content
    /// cells / the fraction of the frame the visible art spans.
    /// </summary>
    public static class NullGroundTilePhases
    {
        /// <summary>Snap (commitment 4): 40ms per Chebyshev ring of delay, 0.12s scale-in from 0.6×.</summary>
        public const float SnapDelayPerRingSeconds = 0.040f;

        public const float SnapSeconds = 0.12f;
        public const float SnapScaleStart = 0.6f;

        /// <summary>Settled tile: 0.55 alpha.</summary>
        public const float TileAlpha = 0.55f;

        /// <summary>Flash (commitment 5): each tile's 0.2s fade down from its peak.</summary>
        public const float FlashSeconds = 0.2f;

        public const float FlashPeakAlpha = 0.8f;

        /// <summary>Erased (commitment 3): an erased tile's fade.</summary>
        public const float ErasedFadeSeconds = 0.25f;

        /// <summary>Expire: the whole pattern's tile fade.</summary>
        public const float TileExpireFadeSeconds = 0.3f;

        /// <summary>Expire: the centre dots' fade.</summary>
        public const float DotsSeconds = 0.6f;

        /// <summary>The centre dots' starting alpha.</summary>
        public const float DotPeakAlpha = 0.6f;

        /// <summary>The dot art's content size (0.25cell).</summary>
        public const float DotContentCells = 0.25f;

        /// <summary>The tile art spans 98% of its frame.</summary>
        public const float TileContentFraction = 0.98f;

        /// <summary>The flash spans 0.96 of its frame.</summary>
        public const float FlashContentFraction = 0.96f;

        /// <summary>The mote art's fraction of frame is 0.64.</summary>
        public const float MoteContentFraction = 0.64f;

        /// <summary>At most this many motes are alive at once, one per pool slot.</summary>
        public const int MoteMaxAlive = 6;

        /// <summary>A new mote is born every 0.25s.</summary>
        public const float MotePeriodSeconds = 0.25f;

        /// <summary>A mote's lifetime, over which it rises MoteRiseCells.</summary>
        public const float MoteRiseSeconds = 1.2f;

        public const float MoteRiseCells = 1f;
        public const float MoteContentCells = 0.25f;
        public const float MotePeakAlpha = 0.8f;
        public const float MoteFadeInFraction = 0.2f;
        public const float MoteFadeOutStartFraction = 0.7f;

        /// <summary>The whole expire: the longer of the tile fade and the dot fade.</summary>
        public static float ExpireTotalSeconds => Mathf.Max(TileExpireFadeSeconds, DotsSeconds);

        /// <summary>Canvas size for a content size and the fraction of the frame it spans.</summary>
        public static float Canvas(float contentCells, float contentFraction)
        {
            // A fraction of zero or less is read as the art filling its frame, so there is no
            // division by zero.
            return contentFraction <= 0f ? contentCells : contentCells / contentFraction;
        }

        /// <summary>The Chebyshev ring of a cell around the centre.</summary>
        public static int Ring(Cell centre, Cell cell)
        {
            // Chebyshev distance: (3, -1) from the centre is ring 3, and diagonals count the same
            // as straight lines.
            return Mathf.Max(Mathf.Abs(cell.X - centre.X), Mathf.Abs(cell.Y - centre.Y));
        }

        /// <summary>When every tile out to this radius has snapped in and flashed.</summary>
        public static float AllSettledSeconds(int radius)
        {
            // Radius 2 gives 0.08 + max(0.12, 0.2) = 0.28s.
            return SnapDelay(radius) + Mathf.Max(SnapSeconds, FlashSeconds);
        }

        public static float SnapDelay(int ring)
        {
            return SnapDelayPerRingSeconds * Mathf.Max(0, ring);
        }

        public static float SnapProgress(float elapsed, int ring)
        {
            // Ease in and out from 0 to 1; before the delay it is 0, so the tile is invisible and
            // at 0.6 scale.
            return Smooth(Mathf.Clamp01((elapsed - SnapDelay(ring)) / SnapSeconds));
        }

        /// <summary>One live tile's Snap scale (commitment 4): 0.6 until its ring's delay passes, then 0.12s to 1.0.</summary>
        public static float TileScale(float elapsed, int ring)
        {
            return Mathf.Lerp(SnapScaleStart, 1f, SnapProgress(elapsed, ring));
        }

        public static float TileAlphaAt(float elapsed, int ring)
        {
            return TileAlpha * SnapProgress(elapsed, ring);
        }

        /// <summary>One live tile's flash (commitment 5): from its peak down to 0 over 0.2s after its ring's delay.</summary>
        public static float FlashAlpha(float elapsed, int ring)
        {
            var local = elapsed - SnapDelay(ring);
            // A linear drop from 0.8 to 0; at 0.1s after the delay it is 0.4.
            return local < 0f || local >= FlashSeconds ? 0f : FlashPeakAlpha * (1f - local / FlashSeconds);
        }

        /// <summary>The same fading flash over the start of a tile's erase.</summary>
        public static float ErasedFlashAlpha(float erasedFor)
        {
            return erasedFor < 0f || erasedFor >= FlashSeconds ? 0f : FlashPeakAlpha * (1f - erasedFor / FlashSeconds);
        }

        public static float ErasedFade(float erasedFor)
        {
            return FadeOut(erasedFor, ErasedFadeSeconds);
        }

        /// <summary>Expired: the whole pattern's tile art fades down to 0.</summary>
        public static float ExpireTileFade(float expiredFor)
        {
            return FadeOut(expiredFor, TileExpireFadeSeconds);
        }

        public static float DotAlpha(float expiredFor)
        {
            return DotPeakAlpha * FadeOut(expiredFor, DotsSeconds);
        }

        public static float FadeOut(float seconds, float fadeSeconds)
        {
            // A zero or negative duration means the thing is already gone, not infinitely long.
            return fadeSeconds <= 0f ? 0f : 1f - Mathf.Clamp01(seconds / fadeSeconds);
        }

        /// <summary>
        /// One alive mote's presentation state.
        /// </summary>
        public readonly struct MoteSlot
        {
            public readonly int Slot;
            public readonly int Index;
            public readonly int OffsetX;
            public readonly int OffsetY;
            public readonly float Age01;
            public readonly float HeightCells;
            public readonly float Alpha;

            public MoteSlot(int slot, int index, int ox, int oy, float age01)
            {
                Slot = slot;
                Index = index;
                OffsetX = ox;
                OffsetY = oy;
                Age01 = age01;
                HeightCells = age01 * MoteRiseCells;
                Alpha = MoteAlphaAt(age01);
            }
        }

        /// <summary>
        /// One mote's alpha at its age: a smooth fade in, a hold, a smooth fade out. 0 outside (0,1).
        /// </summary>
        public static float MoteAlphaAt(float age01)
        {
            if (age01 <= 0f || age01 >= 1f)
            {
                return 0f;
            }

            if (age01 < MoteFadeInFraction)
            {
                return MotePeakAlpha * Smooth(age01 / MoteFadeInFraction);
            }

            // The fade-out starts at 0.7 but is divided by TileExpireFadeSeconds (0.3), so it
            // finishes right at age 1.0.
            return age01 <= MoteFadeOutStartFraction
                ? MotePeakAlpha
                : MotePeakAlpha * (1f - Smooth((age01 - MoteFadeOutStartFraction) / TileExpireFadeSeconds));
        }

        /// <summary>
        /// A mote's fixed cell offset: hash(seed*7919 + index*104729 + 13) split into (dx,dy) ∈ [-radius..radius]².
        /// </summary>
        public static void MoteOffset(int seed, int radius, int index, out int ox, out int oy)
        {
            var r = Mathf.Max(0, radius);
            // Radius 2 gives span 5, so each offset falls in -2..2; the second axis uses the
            // hash's higher digits in base span.
            var span = 2 * r + 1;
            var h = Hash(seed * 7919 + index * 104729 + 13);
            ox = (int)(h % (uint)span) - r;
            oy = (int)((h / (uint)span) % (uint)span) - r;
        }

        /// <summary>All motes alive at this body elapsed: the births in [floor((t−1.2)/period)+1 … floor(t/period)]
        /// not yet expired, oldest→newest, each in slot index % MoteMaxAlive.</summary>
        public static void AliveMotes(int seed, int radius, float elapsed, List<MoteSlot> result)
        {
            result.Clear();
            if (elapsed < 0f)
            {
                return;
            }

            var newest = Mathf.FloorToInt(elapsed / MotePeriodSeconds);
            // With the 1.2s life and 0.25s period, at most 5 births overlap (for example at t =
            // 1.3s, births 1 to 5), which stays under the 6-slot cap.
            var first = Mathf.Max(0, Mathf.FloorToInt((elapsed - MoteRiseSeconds) / MotePeriodSeconds) + 1);
            for (var i = first; i <= newest && result.Count < MoteMaxAlive; i++)
            {
                // Births within the window are kept only while 0 <= age < 1.2s; the window's edges
                // can still admit an index that has just expired, and this check drops it.
                var age = elapsed - i * MotePeriodSeconds;
                if (age < 0f || age >= MoteRiseSeconds)
                {
                    continue;
                }

                MoteOffset(seed, radius, i, out var ox, out var oy);
                // Slots are assigned by index mod 6, so neighbouring births never share a slot
                // while both are alive.
                result.Add(new MoteSlot(i % MoteMaxAlive, i, ox, oy, age / MoteRiseSeconds));
            }
        }

        private static uint Hash(int n)
        {
            // The multiplications are meant to wrap; unchecked keeps them from throwing in a
            // checked build.
            unchecked
            {
                var h = (uint)n * 0x9E3779B1u;
                h = (h ^ (h >> 15)) * 0x85EBCA77u;
                h = (h ^ (h >> 13)) * 0xC2B2AE3Du;
                return h ^ (h >> 16);
            }
        }

        private static float Smooth(float u)
        {
            // Smoothstep: 0 and 1 at the ends with zero slope there; at 0.5 it gives 0.5.
            return u * u * (3f - 2f * u);
        }
    }
}
