using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    // Phase and geometry math for the overcharge aura — RuneRing, OverchargeRune, SurgeArc,
    // CondenseCrackle, SurgeBurst and their 0.3s phases, plus the team card. Presentation only
    // — never feeds the simulation.
    public static class OverchargeAuraPhases
    {
        // Phase durations, seconds — the aura's OWN timeline.
        // SURGE plays over [0, SurgeSeconds), BURST over [SurgeSeconds, BurstEndSeconds); the
        // loop from BurstEndSeconds until the buff clears; the final EndFadeSeconds fade the
        // whole node out once it has.
        public const float SurgeSeconds = 0.30f;
        /// <summary>
        /// The burst fills the 0.2s between SurgeSeconds and this; BurstSizeCells divides by that
        /// gap, so the two must never be equal.
        /// </summary>
        public const float BurstEndSeconds = 0.50f;
        public const float LoopStart = BurstEndSeconds;
        public const float EndFadeSeconds = 0.30f;

        // Kit geometry, IN CELLS. The ring rests as a horizontal disc at foot level; the glyphs
        // and arcs face the camera.
        public const float RingSizeCells = 2.0f;
        public const float RingPeriodSeconds = 1.2f;
        public const float GlyphSizeCells = 0.7f;
        public const float ArcSizeCells = 1.5f;
        public const float BurstMinSizeCells = 1.3f;
        /// <summary>
        /// Twice the minimum, so the flare grows from 1.3 to 2.6 cells across the burst.
        /// </summary>
        public const float BurstMaxSizeCells = BurstMinSizeCells * 2.0f;
        public const float OrbitPeriodSeconds = 3.0f;
        public const float OrbitRadiusCells = 0.9f;
        public const float OrbitMinHeightCells = 0.4f;
        public const float OrbitMaxHeightCells = 1.9f;
        public const int GlyphCount = 3;
        public const float ArcsPerSecond = 4.0f;
        public const float ArcShowSeconds = 0.12f;  // a draw is visible only while in [0, this) of its slot
        public const float ArcMinRadiusCells = 0.6f;
        public const float ArcMaxRadiusCells = 0.9f;
        public const float ArcMinHeightCells = 0.3f;
        public const float ArcMaxHeightCells = 1.8f;
        public const float SurgeArcRadiusCells = 0.7f;
        public const float SurgeArcTopHeightCells = 2.2f;
        public const float AuraMinAlpha = 0.5f;
        public const float AuraMaxAlpha = 0.7f;

        // When the VIEWER CAME with the aura already up, the node's own clock STARTS past the
        // ceremony, so every phase reads directly off Elapsed: starting the clock at zero for a
        // late arrival would run a STALE surge-burst rather than the steady loop.
        public static float StartElapsed(bool lateViewer)
        {
            // A late viewer starts at 0.5s, so RingScale and RingAlpha are already in their loop
            // branch and SurgeArcAlpha and BurstFade read 0 from the first frame.
            return lateViewer ? BurstEndSeconds : 0f;
        }

        // 0.5 + 0.5·sin(2π t / period): an 0..1 breath.
        private static float Pulse01(float t, float period)
        {
            return 0.5f + 0.5f * Mathf.Sin(Mathf.PI * 2.0f * t / period);
        }

        // --- RuneRing ------------------------------------------------------------------------

        // Scale of the whole ring: grows from 0.6 to full over the surge, then a slow ±5% breath.
        public static float RingScale(float t)
        {
            if (t < SurgeSeconds)
                return Mathf.Lerp(ArcMinRadiusCells, 1.0f, Mathf.Clamp01(t / SurgeSeconds));
            // The breath starts at the surge's end, so at t = SurgeSeconds it reads exactly 1.0
            // and joins the surge ramp without a jump.
            return 1.0f + 0.05f * Mathf.Sin(Mathf.PI * 2.0f * (t - SurgeSeconds) / RingPeriodSeconds);
        }

        // Opacity: blooms on during the surge, then breathes between 0.7 and 0.9.
        public static float RingAlpha(float t)
        {
            if (t < SurgeSeconds)
                return Mathf.Lerp(0.0f, 0.8f, Mathf.Clamp01(t / SurgeSeconds));
            return Mathf.Lerp(0.7f, 0.9f, Pulse01(t - SurgeSeconds, RingPeriodSeconds));
        }

        // --- SurgeArc — the 3 arcs the surge throws up -----------------------------------------

        // 360° / 3 per arc, first at 0°.
        public static float SurgeArcAngleDegrees(int index)
        {
            // The divisor is the literal 3, matching the three surge layers, and is not tied to
            // GlyphCount.
            return index * (360.0f / 3.0f);
        }

        // 0 → 1 over the surge, then gone (-1 = finished, not a position).
        public static float SurgeProgress(float t)
        {
            // Callers must treat a negative value as "finished"; SurgeArcHeight clamps it to 0 and
            // SurgeArcAlpha returns 0 on it.
            return t < SurgeSeconds ? Mathf.Clamp01(t / SurgeSeconds) : -1.0f;
        }

        // Rising height over the surge; 0 once finished.
        public static float SurgeArcHeight(float t)
        {
            return Mathf.Max(0.0f, SurgeProgress(t)) * SurgeArcTopHeightCells;
        }

        // Snaps on as it throws itself up, burns out by the end.
        public static float SurgeArcAlpha(float t)
        {
            float a = SurgeProgress(t);
            if (a < 0.0f) return 0.0f;
            // Full opacity by a = 1/6 (0.05s), then falls as 1 − a²: at a = 0.5 alpha is 0.75, and
            // at a = 1 it would be 0, though the surge ends just before that.
            return Mathf.Min(1.0f, a * 6.0f) * (1.0f - a * a);
        }

        // --- SurgeBurst — one flare as the ring finishes coalescing ----------------------------

        public static bool BurstActive(float t)
        {
            return t >= SurgeSeconds && t < BurstEndSeconds;
        }

        public static float BurstSizeCells(float t)
        {
            float width = BurstEndSeconds - SurgeSeconds;
            // Clamped, so it holds 1.3 cells before the burst and 2.6 after; callers gate on
            // BurstFade for visibility.
            float u = Mathf.Clamp01((t - SurgeSeconds) / width);
            return Mathf.Lerp(BurstMinSizeCells, BurstMaxSizeCells, u);
        }

        // 0→1 fast in the first quarter of the flare, 1→0 over the rest: a bloom, not a hold.
        public static float BurstFade(float t)
        {
            if (!BurstActive(t)) return 0.0f;
            float u = (t - SurgeSeconds) / (BurstEndSeconds - SurgeSeconds);
            // With a 0.2s window, a peak at u = 0.25 is t = 0.35s; at t = 0.45 (u = 0.75) the fade
            // is about 0.33.
            return u < 0.25f ? u / 0.25f : 1.0f - (u - 0.25f) / 0.75f;
        }

        // --- OverchargeRune — the three orbiting glyph plates ----------------------------------

        // The glyph's position on its orbit, in DEGREES counter-clockwise from dead-ahead.
        public static float OrbitAngleDegrees(int index, float t)
        {
            // the per-slot offset, then one full turn per OrbitPeriodSeconds
            return index * (360.0f / GlyphCount) + 360.0f * t / OrbitPeriodSeconds;
        }

        // Where on its orbit glyph `index` stands at time `t`.
        public readonly struct OrbitPoint
        {
            public readonly float Right;
            public readonly float Toward;   // forward (away) is positive
            public readonly float Height;

            /// <summary>
            /// Positive Toward is away from the camera, so "Front" here means behind the unit, and
            /// the visual gives that side sortingOrder 5.
            /// </summary>
            public bool Front => Toward > 0.0f;

            public OrbitPoint(float right, float toward, float height)
            {
                Right = right;
                Toward = toward;
                Height = height;
            }
        }

        public static OrbitPoint Orbit(int index, float t)
        {
            float radians = OrbitAngleDegrees(index, t) * Mathf.Deg2Rad;
            float radius = OrbitRadiusCells;
            // the band breathes so the three do not form a ring; the phase steps each one on
            float height = OrbitMinHeightCells
                + ArcSizeCells * (0.5f + 0.5f * Mathf.Sin(Mathf.PI * 2.0f * t / OrbitPeriodSeconds + index * 2.1f));
            return new OrbitPoint(Mathf.Cos(radians) * radius, Mathf.Sin(radians) * radius, height);
        }

        // The glyphs do not blink in one at a time — they all COME ON together as the surge
        // lands, so the viewer sees "the rune has finished coalescing" in one instant.
        public static float GlyphAlpha(float t)
        {
            // Zero until the surge ends, then ramps over 0.2s to 0.95; a late viewer at 0.5s
            // already sees them fully on.
            float On = Mathf.Clamp01((t - SurgeSeconds) / 0.2f);
            return On * 0.95f;
        }

        // --- CondenseCrackle — one discharge at a time through the loop ------------------------

        // A stateless integer hash; unsigned overflow wraps deliberately.
        private static uint Hash(int n)
        {
            unchecked
            {
                // Multiplies and xor-shifts mix nearby slot numbers into unrelated bits, so the
                // same time always gives the same arc on every client.
                uint h = (uint)n * 0x9E3779B1u;
                h = (h ^ (h >> 15)) * 0x85EBCA77u;
                h = (h ^ (h >> 13)) * 0xC2B2AE3Du;
                return h ^ (h >> 16);
            }
        }

        // One potential discharge slot at time t, all fields already derived.
        public readonly struct ArcSlot
        {
            public readonly bool Active;
            public readonly int Index;
            public readonly float AngleDegrees;
            public readonly float RadiusCells;
            public readonly float HeightCells;
            public readonly bool Mirror;

            public bool Front => Mathf.Sin(AngleDegrees * Mathf.Deg2Rad) > 0.0f;

            public ArcSlot(bool active, int index, float angle, float radius, float height, bool mirror)
            {
                Active = active;
                Index = index;
                AngleDegrees = angle;
                RadiusCells = radius;
                HeightCells = height;
                Mirror = mirror;
            }
        }

        public static ArcSlot Arc(float t)
        {
            if (t < LoopStart)
                return new ArcSlot(false, 0, 0.0f, 0.0f, 0.0f, false);

            float f = t * ArcsPerSecond;
            // One slot every 1/ArcsPerSecond = 0.25s; with ArcShowSeconds 0.12, each arc shows for
            // about half its slot, and slots 2 and 3 both start after LoopStart.
            int n = Mathf.FloorToInt(f);
            float age = (f - n) / ArcsPerSecond;   // seconds since this slot opened
            uint h = Hash(n);
            // Separate bit ranges of one hash pick frame, angle, radius, height and mirror, so
            // those fields vary on their own. For example, bits 12..19 give radius, 0..255 mapped
            // to 0.6..0.9 cells.
            int index = (int)(h % 3u);
            float angle = (h >> 3) % 360u;
            float spread = (h >> 12 & 255u) / 255.0f;
            float height = (h >> 20 & 255u) / 255.0f;
            return new ArcSlot(
                active: age < ArcShowSeconds,
                index: index,
                angle: angle,
                radius: Mathf.Lerp(ArcMinRadiusCells, ArcMaxRadiusCells, spread),
                height: Mathf.Lerp(ArcMinHeightCells, ArcMaxHeightCells, height),
                mirror: (h >> 1 & 1u) == 1u);
        }

        // --- Whole-aura envelope ---------------------------------------------------------------

        // The card's breath between AuraMinAlpha and AuraMaxAlpha, warmed in over BurstEndSeconds.
        public static float AuraAlpha(float t)
        {
            float warm = Mathf.Clamp01(t / BurstEndSeconds);
            // The breath is scaled by a warm-up, so the card is 0 at t = 0 and reaches its full
            // 0.5..0.7 swing at 0.5s.
            return Mathf.Lerp(AuraMinAlpha, AuraMaxAlpha, Pulse01(t, RingPeriodSeconds)) * warm;
        }

        // The node's whole-aura multiplier once the buff has ended: it drains over
        // EndFadeSeconds — alpha 1 → 0, scale unchanged.
        public static float EndFade(float secondsSinceEnd)
        {
            // At 0.15s since the end this gives 0.5; it stays 0 past 0.3s, which is when Finished
            // turns true.
            return Mathf.Clamp01(1f - secondsSinceEnd / EndFadeSeconds);
        }
    }
}
