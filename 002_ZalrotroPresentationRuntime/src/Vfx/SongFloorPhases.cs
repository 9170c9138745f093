using System;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>Pure math for the two Bard songs' GROUND visuals: the pulse ring, beams
    /// and rising notes, and the looping floor, its notes and its end fade. Split from
    /// <see cref="SongFloorVisual"/> so it runs in plain tests with no Unity runtime.</summary>
    public static class SongFloorPhases
    {
        public const string CanticleId = "canticle";
        public const string RequiemId = "requiem";

        // The level-2 (pulse) ground ring — a one-shot expanding ring stepped OUT
        // across its lifetime (it never shrinks back).
        public const float PulseSeconds = 0.7f;
        public const float PulseRingStartCells = 0.5f;
        public const float RingContentFraction = 0.895f;
        /// <summary>Requiem's decorative circle has a different transparent border
        /// than Canticle's, so its radius fraction is measured separately.</summary>
        public const float RequiemRingContentFraction = 0.889f;
        public const float PulseRingAlpha = 0.9f;
        /// <summary>The ring fades from this time to the end of the pulse.</summary>
        public const float PulseRingFadeFrom = 0.5f;

        // The level-2 (pulse) beams — a ring of vertical light wedges shooting up,
        // then fading so the burst ends with the pulse.
        public const int PulseRayCount = 6;
        /// <summary>Rays start at 0.2 s, peak at 0.45 s, then fade out by the pulse's end.</summary>
        public const float PulseRayStart = 0.2f;
        public const float PulseRayPeak = 0.45f;
        public const float PulseRayMaxAlpha = 0.5f;
        /// <summary>A ray is a wedge over the cell just outside the ring, twice as tall
        /// as it is wide.</summary>
        public const float RayWidthCells = 1.2f;
        public const float RayHeightCells = 2.4f;

        // The level-2 (pulse) 8 music notes — a one-shot arc rising out of the floor.
        // Canticle is cyan (`note_*.png`); Requiem is the same motif in green
        // (`green_note_0/1.png`).
        public const int PulseNoteCount = 8;
        public const float PulseNoteSizeCells = 0.45f;
        public const float PulseNoteLiftCells = 1.0f;

        // The level-3 (loop) floor art's content fraction of its canvas: the canvas
        // side is the footprint side divided by this.
        public const float FloorContentFraction = 0.98f;

        // The level-3 (loop) floor — sine-eased breathing between alpha rails.
        public const float FloorPeriodSeconds = 3f;
        public const float CanticleAlphaMin = 0.45f;
        public const float CanticleAlphaMax = 0.55f;
        public const float RequiemAlphaMin = 0.40f;
        public const float RequiemAlphaMax = 0.50f;

        /// <summary>The thickness of the flat status edge, in cells.</summary>
        public const float TeamEdgeThicknessCells = 0.08f;

        // The level-3 (loop) notes — Canticle's `note_0..3.png`, Requiem's
        // `green_note_0/1.png`. Each bobs up and down while circling the centre,
        // billboarded to face the camera.
        public const float NotePeriodSeconds = 4f;
        public const float NoteHeightMin = 0.2f;
        public const float NoteHeightMax = 1.4f;
        public const int CanticleNoteCount = 6;
        public const int RequiemNoteCount = 5;
        public const float CanticleNoteSizeCells = 0.45f;
        public const float RequiemNoteSizeCells = 0.4f;
        /// <summary>The note art's content fraction: a note's billboard side is its
        /// size divided by this.</summary>
        public const float NoteFractionY = 0.891f;
        public const float NoteMaxAlpha = 0.95f;
        /// <summary>Requiem's loop notes are fainter than Canticle's.</summary>
        public const float RequiemNoteMaxAlpha = 0.55f;
        /// <summary>How fast the notes orbit the centre (rad/sec); Requiem's orbit
        /// is slower than Canticle's.</summary>
        public const float CanticleNoteDrift = 0.18f;
        public const float RequiemNoteDrift = 0.10f;

        /// <summary>The level-3 song-end fade: after the song ends, ground and notes
        /// gradually disappear over this many seconds.</summary>
        public const float EndSeconds = 0.6f;

        public static float LoopNoteMaxAlpha(string songId)
        {
            return songId == RequiemId ? RequiemNoteMaxAlpha : NoteMaxAlpha;
        }

        /// <summary>Canticle or Requiem.</summary>
        public static bool IsSong(string skillId)
        {
            return skillId == CanticleId || skillId == RequiemId;
        }

        /// <summary>The side of the song's square footprint, in cells.</summary>
        public static float FloorSideCells(int radius)
        {
            return 2 * radius + 1;
        }

        /// <summary>The floor art's canvas side, in cells, so its content covers the footprint.</summary>
        public static float FloorCanvasCells(int radius)
        {
            return FloorSideCells(radius) / FloorContentFraction;
        }

        public static float FloorAlphaMin(string songId)
        {
            return songId == RequiemId ? RequiemAlphaMin : CanticleAlphaMin;
        }

        public static float FloorAlphaMax(string songId)
        {
            return songId == RequiemId ? RequiemAlphaMax : CanticleAlphaMax;
        }

        /// <summary>The floor's own CYCLE (level 3): alpha between its two rails with a
        /// sine ease, one full in-out cycle per period, starting at the low rail.</summary>
        public static float FloorAlpha(string songId, float elapsed)
        {
            // Cosine starts the phase at 0 and reaches 1 at half the period, so the floor sits on
            // the low rail at 0 s and the high rail at 1.5 s. Negative elapsed is clamped to the
            // low rail.
            float phase = 0.5f
                - 0.5f * (float)Math.Cos(2.0 * Math.PI * Math.Max(0f, elapsed) / FloorPeriodSeconds);
            // Any id other than Requiem, null included, falls back to Canticle's rails. Canticle
            // runs 0.45 to 0.55 and Requiem 0.40 to 0.50.
            float lo = songId == RequiemId ? RequiemAlphaMin : CanticleAlphaMin;
            float hi = songId == RequiemId ? RequiemAlphaMax : CanticleAlphaMax;
            return lo + (hi - lo) * phase;
        }

        /// <summary>How many notes this song keeps (Canticle six, Requiem five).</summary>
        public static int NoteCount(string songId)
        {
            return songId == RequiemId ? RequiemNoteCount : CanticleNoteCount;
        }

        public static float NoteSizeCells(string songId)
        {
            return songId == RequiemId ? RequiemNoteSizeCells : CanticleNoteSizeCells;
        }

        public static float NoteDrift(string songId)
        {
            return songId == RequiemId ? RequiemNoteDrift : CanticleNoteDrift;
        }

        /// <summary>The radius of the ring the level-3 notes circle: the song's own radius.</summary>
        public static float NoteRingRadius(int songRadius)
        {
            return songRadius;
        }

        /// <summary>The angle for note <paramref name="index"/> at <paramref name="elapsed"/>.</summary>
        public static float NoteAngle(string songId, int index, float elapsed)
        {
            // The notes are spaced evenly and then all turn together at the song's drift rate. For
            // Canticle, note 2 of 6 starts at 2.094 rad and has moved 0.18 rad after 1 s.
            return (float)(2.0 * Math.PI * index / NoteCount(songId))
                + NoteDrift(songId) * elapsed;
        }

        /// <summary>Each note's OWN bob — a cosine over `[NoteHeightMin, NoteHeightMax]`,
        /// the notes spread across the period so they do not move in step.</summary>
        public static float NoteHeight(string songId, int index, float elapsed)
        {
            // The index offset spreads the notes across one bob period, so for Requiem note 1 is a
            // fifth of a period (0.8 s) ahead of note 0.
            float phase = (elapsed / NotePeriodSeconds) + (float)index / NoteCount(songId);
            // This 0..1 ease is 0 at phase 0, so with index 0 and elapsed 0 the note starts at
            // NoteHeightMin (0.2) and peaks at 1.4 at half a period.
            float cos = 0.5f - 0.5f * (float)Math.Cos(2.0 * Math.PI * phase);
            return NoteHeightMin + (NoteHeightMax - NoteHeightMin) * cos;
        }

        /// <summary>The note art for <paramref name="index"/>. Canticle cycles its three
        /// ball colours, with its last note using `note_3`; Requiem alternates two
        /// green notes.</summary>
        public static string NoteFile(string songId, int index)
        {
            if (songId == RequiemId)
            {
                return index % 2 == 0 ? "green_note_0.png" : "green_note_1.png";
            }
            // This check must come before the modulo. Otherwise index 5 would map to note_2, since
            // 5 % 3 is 2.
            if (index == CanticleNoteCount - 1)
            {
                return "note_3.png";
            }
            switch (index % 3)
            {
                case 0: return "note_0.png";
                case 1: return "note_1.png";
                default: return "note_2.png";
            }
        }

        /// <summary>The song's PNG folder: the song's OWN `Vfx/&lt;songId&gt;`.</summary>
        public static string FloorFolder(string songId)
        {
            // Any id that is not Requiem, unknown ids included, resolves to the Canticle folder.
            return songId == RequiemId ? RequiemId : CanticleId;
        }

        /// <summary>The level-3 (loop) floor art under the song's own folder.</summary>
        public static string FloorFile(string songId)
        {
            return songId == RequiemId ? "requiem_floor.png" : "canticle_floor.png";
        }

        /// <summary>The song's decorative ring art: Requiem's own, otherwise the
        /// standard note ring.</summary>
        public static string RingFile(string songId)
        {
            return songId == RequiemId ? "requiem_note_ring.png" : "note_ring.png";
        }

        /// <summary>The radius fraction of whichever note ring <paramref name="songId"/>
        /// renders (<see cref="RingFile"/>).</summary>
        public static float RingFraction(string songId)
        {
            return songId == RequiemId ? RequiemRingContentFraction : RingContentFraction;
        }

        /// <summary>The song-end fade-out — 1 when the song ends, 0 once
        /// <see cref="EndSeconds"/> have run.</summary>
        public static float EndFade(float sinceEnd)
        {
            // The end fade is linear. At 0.3 s past the end it returns 0.5, and it clamps to 0
            // from 0.6 s on. A negative input clamps to 1.
            return 1f - Clamp01(sinceEnd / EndSeconds);
        }

        /// <summary>The pulse ring's radius at <paramref name="t"/> — easing OUT over the
        /// pulse from its start radius to the footprint's edge.</summary>
        public static float PulseRingRadius(float t, int songRadius)
        {
            float k = Clamp01(t / PulseSeconds);
            // This is a quadratic ease-out, so the ring moves fast early and slows late. At t =
            // 0.35 s, k is 0.5 and eased is 0.75, so radius 2 gives 0.5 + 1.5 = 2.0 cells.
            float eased = 1f - (1f - k) * (1f - k);
            // The ring starts half a cell out and ends at radius + 0.5, which is the footprint's
            // outer edge.
            return PulseRingStartCells + songRadius * eased;
        }

        /// <summary>The pulse ring's canvas side at a radius whose art bleeds past its own
        /// nominal width — by the song's FRACTION (see
        /// <see cref="RingContentFraction"/>).</summary>
        public static float PulseRingCanvasCells(float radius, string songId)
        {
            // Dividing by the content fraction widens the canvas so the drawn circle, not the
            // canvas, hits the radius. A radius of 2.5 gives 5 / 0.895, about 5.59 cells.
            return 2f * radius / RingFraction(songId);
        }

        /// <summary>The pulse ring's alpha at <paramref name="t"/>: full while it steps out,
        /// then a fade over the end of the pulse.</summary>
        public static float PulseRingAlphaAt(float t)
        {
            if (t < 0f || t >= PulseSeconds)
            {
                return 0f;
            }
            if (t <= PulseRingFadeFrom)
            {
                return PulseRingAlpha;
            }
            // This is a linear fade from 0.9 at 0.5 s to 0 at 0.7 s. At 0.6 s it returns 0.45.
            return PulseRingAlpha * (1f - (t - PulseRingFadeFrom) / (PulseSeconds - PulseRingFadeFrom));
        }

        /// <summary>How far the pulse's beams have GROWN at <paramref name="t"/>, 0..1 —
        /// from the ray start to the end of the pulse.</summary>
        public static float RayProgress(float t)
        {
            // Rays stay at 0 until 0.2 s, then grow linearly over the remaining 0.5 s. At 0.45 s
            // the progress is 0.5.
            return Clamp01((t - PulseRayStart) / (PulseSeconds - PulseRayStart));
        }

        /// <summary>A beam's alpha at <paramref name="t"/>: zero until the ray start, then
        /// grows to its peak and fades out by the end of the pulse.</summary>
        public static float RayAlpha(float t)
        {
            if (t <= PulseRayStart || t >= PulseSeconds)
            {
                return 0f;
            }
            if (t <= PulseRayPeak)
            {
                // This ramp climbs over 0.25 s. At 0.325 s it gives half of the 0.5 peak, 0.25.
                return PulseRayMaxAlpha * (t - PulseRayStart) / (PulseRayPeak - PulseRayStart);
            }
            // The fade runs from the peak at 0.45 s to 0 at the 0.7 s pulse end. At 0.575 s it
            // returns 0.25.
            return PulseRayMaxAlpha * (1f - (t - PulseRayPeak) / (PulseSeconds - PulseRayPeak));
        }

        /// <summary>How far up its arc a note has come at <paramref name="t"/>.</summary>
        public static float PulseNoteLift(float t)
        {
            return PulseNoteLiftCells * Clamp01(t / PulseSeconds);
        }

        /// <summary>A note's alpha over its arc: a fast rise, then a fade over the second
        /// half of the pulse.</summary>
        public static float PulseNoteAlpha(float t)
        {
            if (t < 0f || t >= PulseSeconds)
            {
                return 0f;
            }
            // k is the 0..1 share of the pulse. The rise branch covers the first half, and the
            // fade branch covers the second half linearly from full to 0.
            float k = t / PulseSeconds;
            float rise = Math.Min(1f, k / 0.15f); // up within the first ~105 ms
            float fade = k <= 0.5f ? 1f : 1f - (k - 0.5f) / 0.5f;
            // The strict k < 0.5 hands exactly 0.5 to the fade branch, which returns 1 there, so
            // the two branches meet at the same value. The arc uses NoteMaxAlpha, not Requiem's
            // fainter loop value.
            return NoteMaxAlpha * (k < 0.5f ? rise : fade);
        }

        /// <summary>Note <paramref name="index"/>'s bearing around the pulse's ring.</summary>
        public static float PulseAngle(int index, int count)
        {
            return (float)(2.0 * Math.PI * index / count);
        }

        /// <summary>Whether the level-3 floor must be DESTROYED and cut again rather than
        /// reused: on the first build, when the hole key changes, or when it switches
        /// between whole and sliced.</summary>
        public static bool NeedsRecut(bool builtOnce, int builtHoleKey, int holeKey,
            bool builtSliced, bool sliced)
        {
            // Any one of the three conditions forces a recut. A hole-key change alone is enough
            // even when the sliced flag stays the same.
            return !builtOnce || builtHoleKey != holeKey || builtSliced != sliced;
        }

        /// <summary>Whether the floor may be RIGIDLY TRANSLATED to the carrier's new cell
        /// instead of re-cut: nothing else calls for a recut, no world erasure is held,
        /// and the ground was and is level at the same height.</summary>
        public static bool CanTranslate(bool recut, bool worldErasureHeld, bool flatBefore,
            bool flatNow, float heightDelta)
        {
            // World-erased cells can change under a moving floor, so a translation
            // could leave the floor drawn over them.
            return !recut && !worldErasureHeld && flatBefore && flatNow &&
                   Math.Abs(heightDelta) < 0.01f;
        }

        static float Clamp01(float value)
        {
            if (value < 0f)
            {
                return 0f;
            }
            return value > 1f ? 1f : value;
        }
    }
}
