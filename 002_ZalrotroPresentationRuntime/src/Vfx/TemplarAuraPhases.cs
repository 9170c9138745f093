using UnityEngine;
using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The pure timing/geometry maths behind the Templar aura: the pulsing
    /// shell, the gold mirror card, its edge glints and the weapon sharpen
    /// light-up, flare, aura and motes. Everything here is a function of the
    /// effect's age in seconds, so a rewind resets it exactly.
    /// </summary>
    public static class TemplarAuraPhases
    {
        public const float FadeOutSeconds = 0.3f;

        public const float ShellOwnerDelay = 0.35f;
        public const float ShellOwnerFadeIn = 0.35f;
        public const float ShellAllyFadeIn = 0.30f;
        public const float AllyWeight = 0.75f;
        public const float ShellWidthCells = 1.6f;
        public const float ShellHeightCells = 2.7f;
        // Content height/width of the shell texture as a fraction of its square.
        public const float ShellContentWidth = 0.895f;
        public const float ShellContentHeight = 0.828f;
        public const float ShellBottomMargin = 0.086f;
        public const float ShellBottomCells = -0.2f;
        public const float ShellAlphaMid = 0.4f;
        public const float ShellAlphaSwing = 0.05f;
        public const float ShellPeriodSeconds = 2f;
        public const float ShellRingAlpha = 0.85f;

        public const float ShellPeakAge = 2.5f;

        public const float MirrorDelay = 0.65f;
        public const float MirrorFadeIn = 0.30f;
        public const float MirrorCardAlphaMid = 0.25f;
        public const float MirrorCardAlphaSwing = 0.05f;
        public const float MirrorCardPeriodSeconds = 2.2f;
        public const float MirrorPeakAge = 2.75f;

        public const float GlintPeriodSeconds = 1.8f;
        public const float GlintLengthSeconds = 0.25f;
        public const float GlintPeakLocal = 0.09f;
        public const float GlintSizeCells = 0.5f;

        public const float SharpenLightUpSeconds = 0.3f;
        public const float SharpenFlareStart = 0.3f;
        public const float SharpenFlareEnd = 0.5f;
        public const float SharpenAuraDelay = 0.5f;
        public const float SharpenAuraFadeIn = 0.15f;
        public const float AuraAlphaMid = 0.625f;
        public const float AuraAlphaSwing = 0.125f;
        public const float AuraPeriodSeconds = 1.4f;
        public const float SharpenPeakAge = 2.25f;

        public const float LightUpSizeCells = 0.3f;
        public const float FlareSizeCells = 1.2f;
        public const float FlareContent = 0.89f;
        public const float FlarePeakAlpha = 0.85f;

        public const float AuraWidthCells = 1.3f;
        public const float AuraHeightCells = 0.3f;
        public const float AuraContentWidth = 0.953f;
        public const float AuraContentHeight = 0.84f;

        public const int MoteSlots = 3;
        public const float MoteIntervalSeconds = 0.5f;
        public const float MoteLifeSeconds = 0.9f;
        public const float MoteRiseCells = 0.6f;
        public const float MoteSizeCells = 0.24f;

        /// <summary>Shell alpha: breathe around the mid value by the swing,
        /// one full 2-second sine.</summary>
        public static float ShellAlpha(float age)
        {
            // Period 2 s, so age 0.5 gives 0.4 + 0.05 = 0.45 and age 1.5 gives 0.35; the alpha
            // always stays within 0.35..0.45.
            return ShellAlphaMid + ShellAlphaSwing * Mathf.Sin(Mathf.PI * 2f * age / ShellPeriodSeconds);
        }

        /// <summary>Shell scale for an envelope level: 0.9 at level 0,
        /// full size at level 1.</summary>
        public static float ShellScale(float level)
        {
            return Mathf.Lerp(0.9f, 1f, TemplarActivationPhases.Smooth(level, 0f, 1f));
        }

        /// <summary>The shell texture's full canvas in cells at the given scale:
        /// the visible shell size divided by its content fraction.</summary>
        public static Vector2 ShellCanvasCells(float scale = 1f)
        {
            // Dividing by the content fraction grows the canvas so the visible shell is exactly
            // 1.6 by 2.7 cells, e.g. a canvas height of 2.7 / 0.828 ≈ 3.26 cells.
            return new Vector2(ShellWidthCells / ShellContentWidth, ShellHeightCells / ShellContentHeight) * scale;
        }

        public static float ShellCanvasBottomCells(float scale = 1f)
        {
            // Drops the canvas by its transparent bottom margin so the drawn shell base lands at
            // ShellBottomCells: -0.2 - 0.086 * 3.26 ≈ -0.48 at scale 1.
            return ShellBottomCells - ShellBottomMargin * ShellCanvasCells(scale).y;
        }

        public static float MirrorCardAlpha(float age)
        {
            return MirrorCardAlphaMid + MirrorCardAlphaSwing * Mathf.Sin(Mathf.PI * 2f * age / MirrorCardPeriodSeconds);
        }

        public static readonly Color MirrorCardColor = new Color(1f, 0.74f, 0.20f, 1f);

        /// <summary>Small integer hash → [0,1); the per-entity seed for
        /// the mote/glint streams.</summary>
        public static float Hash01(int a, int b)
        {
            unchecked
            {
                // The multiplies are meant to wrap; the unchecked block keeps them from throwing
                // in a checked build.
                uint h = (uint)(a * 73856093) ^ (uint)(b * 19349663) ^ 0x9E3779B9u;
                h = (h ^ (h >> 16)) * 0x7FEB352Du;
                h = (h ^ (h >> 15)) * 0x846CA68Bu;
                // Keeps the low 24 bits and divides by 2^24, so the result lies in [0, 1) and
                // never reaches 1.
                return ((h ^ (h >> 16)) & 0xFFFFFFu) / 16777216f;
            }
        }

        public static float GlintOffset(EntityId id)
        {
            // Each entity gets a phase shift in [0, 1.8) s, so neighbouring units do not glint in
            // step.
            return Hash01(id.Value, 1) * GlintPeriodSeconds;
        }

        /// <summary>Which 1.8 s pop `age` falls in (the jitter keys on it).</summary>
        public static int GlintPopIndex(float age, EntityId id)
        {
            return Mathf.FloorToInt((age + GlintOffset(id)) / GlintPeriodSeconds);
        }

        /// <summary>Age into the current pop; 0.25 s pop, then dark.</summary>
        public static float GlintLocal(float age, EntityId id)
        {
            float shifted = age + GlintOffset(id);
            // This is a floored modulo, so the result stays in [0, 1.8) even for a negative
            // shifted age, where the % operator would give a negative value.
            return shifted - Mathf.Floor(shifted / GlintPeriodSeconds) * GlintPeriodSeconds;
        }

        public static float GlintAlpha(float age, EntityId id)
        {
            // No glints while the mirror card is still delayed.
            if (age < MirrorDelay)
            {
                return 0f;
            }

            float local = GlintLocal(age, id);
            // Only the first 0.25 s of each 1.8 s period lights up; the rest of the period stays
            // dark.
            if (local >= GlintLengthSeconds)
            {
                return 0f;
            }

            return TemplarActivationPhases.Pulse(local, 0f, 0.06f, 0.12f, GlintLengthSeconds);
        }

        public static float GlintScale(float age, EntityId id)
        {
            return Mathf.Lerp(0.7f, 1f, TemplarActivationPhases.Smooth(GlintLocal(age, id), 0f, 0.15f));
        }

        /// <summary>±0.08 horizontal, ±0.1 vertical spot offset for pop
        /// `pop` of this entity (distinct h/v streams of the same id hash).</summary>
        public static Vector2 GlintJitter(EntityId id, int pop)
        {
            return new Vector2(
                (Hash01(id.Value, 100 + pop) - 0.5f) * 0.16f,
                (Hash01(id.Value, 200 + pop) - 0.5f) * 0.2f);
        }

        public static float NextGlintPeakAge(EntityId id, float afterAge)
        {
            // Subtracting the peak offset before rounding up makes a peak exactly at afterAge
            // count as the next peak. Ages before MirrorDelay are clamped, so the result is never
            // a peak that falls during the dark delay.
            float shifted = Mathf.Max(afterAge, MirrorDelay) + GlintOffset(id) - GlintPeakLocal;
            return Mathf.CeilToInt(shifted / GlintPeriodSeconds) * GlintPeriodSeconds + GlintPeakLocal - GlintOffset(id);
        }

        public static float AuraAlpha(float age)
        {
            // Phase starts at SharpenAuraDelay, so the sine starts at the mid value 0.625 as the
            // aura appears and swings within 0.5..0.75.
            return AuraAlphaMid + AuraAlphaSwing * Mathf.Sin(Mathf.PI * 2f * (age - SharpenAuraDelay) / AuraPeriodSeconds);
        }

        public static float LightUpT(float introAge)
        {
            return Mathf.Clamp01(introAge / SharpenLightUpSeconds);
        }

        /// <summary>The light-up orb's alpha: a pulse over the first 0.3 s,
        /// zero outside it.</summary>
        public static float LightUpAlpha(float introAge)
        {
            if (introAge < 0f || introAge >= SharpenLightUpSeconds)
            {
                return 0f;
            }

            return TemplarActivationPhases.Pulse(introAge, 0f, 0.05f, 0.24f, SharpenLightUpSeconds);
        }

        public static float FlareAlpha(float introAge)
        {
            // Flare spans intro ages 0.3 to 0.5 s: it rises until 0.38 and falls from 0.42, and
            // peaks at FlarePeakAlpha.
            return FlarePeakAlpha * TemplarActivationPhases.Pulse(introAge, SharpenFlareStart, SharpenFlareStart + 0.08f, 0.42f, SharpenFlareEnd);
        }

        public static float FlareScale(float introAge)
        {
            return Mathf.Lerp(0.6f, 1f, TemplarActivationPhases.Smooth(introAge, SharpenFlareStart, SharpenFlareStart + 0.15f));
        }

        public static readonly Color SharpenTint = new Color(1f, 0.86f, 0.45f, 1f);

        public struct Mote
        {
            public bool Active;
            public float Alpha;
            public float RiseCells;
            public float BladeT;
        }

        /// <summary>One of the mote slots at `age`: inactive before the
        /// 0.5 s spawn offset, then each slot spawns on its own turn of a
        /// 0.5 s grid and lives `MoteLifeSeconds`; rise climbs linearly over
        /// the life and `BladeT` picks a hashed point along the blade.</summary>
        public static Mote MoteFor(int slot, float age, EntityId id)
        {
            Mote mote = default(Mote);
            const float spawnOffset = 0.5f;
            float local = age - spawnOffset;
            if (local < 0f)
            {
                return mote;
            }

            int n = Mathf.FloorToInt(local / MoteIntervalSeconds);
            // k is the last grid index no later than n that is congruent to slot modulo 3. The
            // inner + MoteSlots makes the result positive when n - slot is negative. For example,
            // slot 2 with n = 4 gives k = 2.
            int k = n - (((n - slot) % MoteSlots) + MoteSlots) % MoteSlots;
            // A negative k means this slot has not had its first turn yet.
            if (k < 0)
            {
                return mote;
            }

            float age0 = local - k * MoteIntervalSeconds;
            // The 0.9 s life is shorter than the 1.5 s cycle of the 3 slots, so each slot is dark
            // for the last 0.6 s of its cycle.
            if (age0 < 0f || age0 >= MoteLifeSeconds)
            {
                return mote;
            }

            mote.Active = true;
            mote.Alpha = MoteLifeSeconds * TemplarActivationPhases.Pulse(age0, 0f, 0.15f, 0.5f, MoteLifeSeconds);
            mote.RiseCells = MoteRiseCells * (age0 / MoteLifeSeconds);
            // The 300+ salt keys the hash on the spawn index, so each new mote picks a new point
            // in 0.25..0.95 along the blade.
            mote.BladeT = 0.25f + 0.7f * Hash01(id.Value, 300 + k);
            return mote;
        }
    }
}
