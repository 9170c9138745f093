/*
 * Computes every frame value of the ascetic casting effect as pure functions of their arguments,
 * with no per-cast state. TryKind maps a skill id to an AsceticCastKind, and the per-kind lookups
 * pick that kind's ring size, content fraction and hand-off durations. Charge-phase methods take
 * the charge fraction p and the stage clock to produce the scale, alpha, spin and placement of the
 * ring, streaks, orb, motes, sparks and the Nirvana pieces. Release and collapse methods take the
 * age since a hand-off, fade toward zero, and report through ReleaseDone and CollapseDone when
 * that hand-off has finished. Most curves go through clamped ramps, so p outside 0..1 saturates
 * instead of overshooting.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The ascetic casting-effect as PURE phase math - no Unity object, deterministic in
    /// its inputs, unit-testable without a scene or a renderer.
    /// `p` 0..1 is the charge fraction; `t` is seconds in the stage.
    /// </summary>
    public static class AsceticCastPhases
    {
        // --- ring constants -------------------------------------------------------------
        public const float GatherCircleCells = 1.8f;
        public const float ConvergeCircleCells = 2.4f;
        public const float GatherContentFraction = 0.895f;
        public const float ConvergeContentFraction = 0.893f;
        public const float RimScale = 1.07f;
        // --- shatter --------------------------------------------------------------------
        public const float ShatterCircleCells = 1.6f;
        public const float ShatterContentFraction = 0.893f;
        public const float ShatterRampEnd = 0.25f;        // the first quarter of the charge ramps up
        public const float ShatterAlphaMax = 0.85f;
        /// <summary>
        /// Negative, so the Shatter ring turns the opposite way to the Gather ring's positive 20
        /// degrees per second in CircleSpinDegrees.
        /// </summary>
        public const float ShatterSpinDegreesPerSecond = -25f;
        public const float ShatterReleaseSeconds = 0.25f;
        public const float ShatterCollapseSeconds = 0.25f;
        // --- sparks ---------------------------------------------------------------------
        public const int SparkCount = 2;                  // two jets
        public const float SparkStartP = 0.7f;            // at 70% of the charge
        public const float SparkRampP = 0.08f;            // fast rise from the charge-time mark
        public const float SparkAlphaMax = 0.8f;
        public const float SparkContentCells = 0.3f;
        /// <summary>
        /// SparkAlpha takes the absolute value of sin(t * 14 * pi), so the flicker peaks 14 times a
        /// second, once every 1/14 s.
        /// </summary>
        public const float SparkFlickerHertz = 14f;       // the arcing flicker
        public const float SparkSideCells = 0.5f;
        public const float SparkHeightCells = 1f;
        public const float GatherRampEnd = 0.25f;         // first quarter of the charge ramps up
        public const float ConvergeRampEnd = 0.3f;
        public const float GatherAlphaMax = 0.85f;
        public const float ConvergeAlphaMax = 0.9f;
        public const float GatherSpinDegreesPerSecond = 20f;   // one full turn per 18 s, clockwise
        /// <summary>
        /// Only the Converge ring uses this pulse, in CircleAlpha, at 1.5 full sine cycles per
        /// second.
        /// </summary>
        public const float MarkerPulseHertz = 1.5f;

        // --- arcane up-streaks ----------------------------------------------------------
        public const int StreakCount = 3;
        /// <summary>
        /// At 0.3 cells per second over the 2-cell loop, each streak climbs the full loop once
        /// every 6.67 s or so.
        /// </summary>
        public const float StreakRiseCellsPerSecond = 0.3f;
        /// <summary>Streak alpha cap.</summary>
        public const float StreakAlphaMax = 0.5f;
        public const float StreakLoopHeightCells = 2f;
        public const float StreakRadiusCells = 0.8f;
        /// <summary>Glyph length along the streak.</summary>
        public const float StreakLengthCells = 0.9f;
        /// <summary>Glyph width across.</summary>
        public const float StreakWidthCells = 0.12f;

        // --- charge orb -----------------------------------------------------------------
        public const float OrbStartContent = 0.1f;
        public const float OrbEndContent = 0.42f;
        /// <summary>
        /// The pop rises from 0.9 to its peak at 0.95 and falls to zero at 1; both spans are 0.05
        /// wide, so the pop is a symmetric triangle.
        /// </summary>
        public const float OrbPopStart = 0.9f;
        public const float OrbPopPeak = 0.95f;
        public const float OrbPopEnd = 1f;

        // --- gather/converge charge motes -----------------------------------------------
        public const int MoteCount = 4;
        public const float MotePeriodSeconds = 1.2f;      // each mote's repeating inward drift
        public const float MoteStartRadiusCells = 1.6f;
        public const float MoteEndRadiusCells = 0.3f;
        public const float MoteScale = 0.5f;
        public const float MoteAlphaMax = 0.4f;           // 102/255
        public const float MoteDriftDegreesPerSecond = 40f;
        public const float MoteHeightCells = 1f;

        // --- transition hand-offs - release and collapse bridge the stages --------------
        public const float GatherReleaseSeconds = 0.3f;
        public const float ConvergeReleaseSeconds = 0.4f;
        public const float GatherCollapseSeconds = 0.25f;
        public const float ConvergeCollapseSeconds = 0.3f;
        public const float OrbCollapseSeconds = 0.2f;
        /// <summary>Converge ring release shrink 1 -> 0.9.</summary>
        public const float ConvergeReleaseEndScale = 0.9f;
        /// <summary>Frames (beyond 0) a handed-off actor may keep alive before it is forced.</summary>
        public const int GraceFrames = 1;

        // --- nirvana --------------------------------------------------------------------
        public const float NirvanaSigilCells = 3f;
        public const float NirvanaSigilContent = 0.896f;
        public const float NirvanaSigilRampEnd = 0.25f;
        public const float NirvanaGlowContent = 0.871f;
        /// <summary>
        /// NirvanaGlowAlpha uses this value twice: as the end of the glow's fade-in ramp and as the
        /// point where its pulse begins.
        /// </summary>
        public const float NirvanaGlowStartP = 0.25f;
        public const float NirvanaGlowHertz = 2f;
        public const float NirvanaGlowAlphaMax = 0.85f;
        public const float NirvanaSigilReleaseSeconds = 0.6f;
        public const float NirvanaSigilCollapseSeconds = 0.5f;
        public const float NirvanaBodyReleaseSeconds = 0.2f;
        public const float NirvanaBodyCollapseSeconds = 0.25f;
        public const float FlameStartP = 0.1f;
        public const float FlameFadeInP = 0.05f;
        public const float FlameWidthCells = 1.8f;
        public const float FlameBackHeightCells = 2.8f;
        public const float FlameBackAlphaFrom = 0.45f;
        public const float FlameBackAlphaTo = 0.8f;
        public const float FlameFrontAlphaFrom = 0.2f;
        public const float FlameFrontAlphaCap = 0.3f;
        public const float FlameFlickerHertz = 8f;
        public const float FlameBackPivotY = 0.012f;
        public const float FlameFrontPivotY = 0f;
        public const float BeadStartP = 0.2f;
        public const float BeadFadeInP = 0.1f;
        public const float BeadWidthCells = 1.9f;
        public const float BeadContentX = 0.713f;
        public const float BeadHeightCells = 1f;
        public const float BeadAlphaMax = 0.95f;
        public const float BeadSpinDegreesPerSecond = 90f;
        public const float BeadWobbleDegrees = 5f;
        public const float BeadBobCells = 0.05f;
        public const int RockCount = 5;
        public const float RockStartP = 0.3f;
        public const float RockFadeInP = 0.05f;
        public const float RockMaxHeightCells = 1.4f;
        public const float RockContent = 0.891f;
        public const float PillarStartP = 0.6f;
        public const float PillarFullP = 0.8f;            // out at 60%, full height by 80%
        public const float PillarWidthCells = 1.5f;
        public const float PillarHeightCells = 5f;
        public const float PillarFlickerHertz = 6f;
        public const float PillarAddAlpha = 0.7f;
        public const float PillarEdgeAlpha = 0.55f;
        public const float PillarContentX = 0.82f;
        public const float PillarContentY = 0.572f;
        public const float PillarEdgeContentX = 0.898f;
        public const float PillarEdgeContentY = 0.561f;
        public const float PillarPivotY = 0.012f;
        public const float PillarEdgePivotY = 0.014f;

        /// <summary>
        /// Maps the four known skill ids to their kind. Any other id, including null, hits the
        /// default branch, which sets kind to Gather only to fill the out parameter and returns
        /// false, so callers must check the result before using kind.
        /// </summary>
        public static bool TryKind(string skillId, out AsceticCastKind kind)
        {
            switch (skillId)
            {
                case "gatherSpirit":
                    kind = AsceticCastKind.Gather;
                    return true;
                case "spiritConvergence":
                    kind = AsceticCastKind.Converge;
                    return true;
                case "spiritShatter":
                    kind = AsceticCastKind.Shatter;
                    return true;
                case "nirvanasJudgment":
                    kind = AsceticCastKind.Nirvana;
                    return true;
                default:
                    kind = AsceticCastKind.Gather;
                    return false;
            }
        }

        /// <summary>
        /// The default branch answers for Converge and for any kind not listed. ContentFraction,
        /// ReleaseSeconds and CollapseSeconds below follow the same switch pattern.
        /// </summary>
        public static float CircleCells(AsceticCastKind kind)
        {
            switch (kind)
            {
                case AsceticCastKind.Nirvana: return NirvanaSigilCells;
                case AsceticCastKind.Shatter: return ShatterCircleCells;
                case AsceticCastKind.Gather: return GatherCircleCells;
                default: return ConvergeCircleCells;
            }
        }

        public static float ContentFraction(AsceticCastKind kind)
        {
            switch (kind)
            {
                case AsceticCastKind.Nirvana: return NirvanaSigilContent;
                case AsceticCastKind.Shatter: return ShatterContentFraction;
                case AsceticCastKind.Gather: return GatherContentFraction;
                default: return ConvergeContentFraction;
            }
        }

        public static float ReleaseSeconds(AsceticCastKind kind)
        {
            switch (kind)
            {
                case AsceticCastKind.Nirvana: return NirvanaSigilReleaseSeconds;
                case AsceticCastKind.Shatter: return ShatterReleaseSeconds;
                case AsceticCastKind.Gather: return GatherReleaseSeconds;
                default: return ConvergeReleaseSeconds;
            }
        }

        public static float CollapseSeconds(AsceticCastKind kind)
        {
            switch (kind)
            {
                case AsceticCastKind.Nirvana: return NirvanaSigilCollapseSeconds;
                case AsceticCastKind.Shatter: return ShatterCollapseSeconds;
                case AsceticCastKind.Gather: return GatherCollapseSeconds;
                default: return ConvergeCollapseSeconds;
            }
        }

        /// <summary>
        /// Linear 0-to-1 rise that is full once p reaches end, with a clamp at both sides. For
        /// example, p = 0.1 with end 0.25 gives 0.4, and any negative p gives 0.
        /// </summary>
        private static float Ramp(float p, float end)
        {
            return Mathf.Clamp01(p / end);
        }

        /// <summary>
        /// Each kind grows from its own starting fraction to full size over its ramp. For example,
        /// Gather at p = 0.1 has a ramp of 0.4, so Lerp(0.6, 1, 0.4) = 0.76.
        /// </summary>
        public static float CircleScale(AsceticCastKind kind, float p)
        {
            switch (kind)
            {
                case AsceticCastKind.Nirvana: return Mathf.Lerp(0.3f, 1f, Ramp(p, NirvanaSigilRampEnd));
                case AsceticCastKind.Shatter: return Mathf.Lerp(0.7f, 1f, Ramp(p, ShatterRampEnd));
                case AsceticCastKind.Gather: return Mathf.Lerp(0.6f, 1f, Ramp(p, GatherRampEnd));
                default: return Mathf.Lerp(0.85f, 1f, Ramp(p, ConvergeRampEnd));
            }
        }

        /// <summary>
        /// Gather and Shatter fade in linearly to their caps. Nirvana fades in to a full 1.
        /// Converge, through the fallthrough, also pulses with the stage clock t.
        /// </summary>
        public static float CircleAlpha(AsceticCastKind kind, float p, float t)
        {
            if (kind == AsceticCastKind.Gather)
            {
                return Mathf.Lerp(0f, GatherAlphaMax, Ramp(p, GatherRampEnd));
            }
            if (kind == AsceticCastKind.Shatter)
            {
                return Mathf.Lerp(0f, ShatterAlphaMax, Ramp(p, ShatterRampEnd));
            }
            if (kind == AsceticCastKind.Nirvana)
            {
                return Ramp(p, NirvanaSigilRampEnd);
            }
            // The pulse swings between 0 and 1 and is mapped to a 0.85-1 factor. At t = 0 the
            // pulse is 0.5, so a fully ramped Converge ring gets 0.9 * 0.925 = 0.8325.
            float pulse = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * MarkerPulseHertz * t);
            return Mathf.Lerp(0f, ConvergeAlphaMax, Ramp(p, ConvergeRampEnd)) * Mathf.Lerp(0.85f, 1f, pulse);
        }

        /// <summary>
        /// Only Shatter and Gather spin; Converge and Nirvana stay at 0 degrees. The angle grows
        /// without bound with t.
        /// </summary>
        public static float CircleSpinDegrees(AsceticCastKind kind, float t)
        {
            switch (kind)
            {
                case AsceticCastKind.Shatter: return ShatterSpinDegreesPerSecond * t;
                case AsceticCastKind.Gather: return GatherSpinDegreesPerSecond * t;
                default: return 0f;
            }
        }

        /// <summary>
        /// Each streak rises at a constant speed and wraps inside a 2-cell loop, with start heights
        /// a third of the loop apart. For example, index 1 at t = 5 gives (1.5 + 0.667) % 2 =
        /// 0.167.
        /// </summary>
        public static float StreakHeight(int index, float t)
        {
            float loop = StreakLoopHeightCells;
            float h = (t * StreakRiseCellsPerSecond + loop * index / StreakCount) % loop;
            // C#'s % keeps the sign of the dividend, so a negative t would give a negative
            // remainder; adding the loop maps it back into 0..2.
            return h < 0f ? h + loop : h;
        }

        /// <summary>
        /// sin(pi * u) is zero at the bottom and top of the loop, so the wrap in StreakHeight is
        /// invisible. Alpha peaks at 0.5 halfway up, at 1 cell, and is scaled by a charge ramp that
        /// is full at p = 0.25.
        /// </summary>
        public static float StreakAlpha(int index, float t, float p)
        {
            float u = StreakHeight(index, t) / StreakLoopHeightCells;
            return StreakAlphaMax * Mathf.Sin(Mathf.PI * u) * Ramp(p, 0.25f);
        }

        /// <summary>
        /// Spreads the three streaks 120 degrees apart with a 30-degree offset, giving 30, 150 and
        /// 270.
        /// </summary>
        public static float StreakAngleDegrees(int index)
        {
            return 360f * index / StreakCount + 30f;
        }

        /// <summary>
        /// The result is relative to the orb's end size, so p = 1 gives 1 and p = 0 gives 0.1 /
        /// 0.42, about 0.238. p is clamped, so it never goes past these bounds.
        /// </summary>
        public static float OrbScale(float p)
        {
            return Mathf.Lerp(OrbStartContent, OrbEndContent, Mathf.Clamp01(p)) / OrbEndContent;
        }

        /// <summary>
        /// The orb is fully opaque once p reaches 0.1. For example, p = 0.05 gives 0.5.
        /// </summary>
        public static float OrbAlpha(float p)
        {
            return Mathf.Clamp01(p / 0.1f);
        }

        /// <summary>
        /// Zero outside the open window (0.9, 1). Inside it the value climbs linearly to 1 at 0.95
        /// and then drops back. For example, p = 0.92 gives 0.4 and p = 0.98 gives 0.4.
        /// </summary>
        public static float OrbPopAlpha(float p)
        {
            if (p <= OrbPopStart || p >= OrbPopEnd)
            {
                return 0f;
            }
            if (p < OrbPopPeak)
            {
                return (p - OrbPopStart) / (OrbPopPeak - OrbPopStart);
            }
            return (OrbPopEnd - p) / (OrbPopPeak - OrbPopStart);
        }

        /// <summary>
        /// Each mote's position in its 1.2 s cycle, with the four motes offset by a quarter cycle
        /// each. For example, index 1 at t = 0.6 gives 0.5 + 0.25 = 0.75. A negative remainder is
        /// shifted into 0..1 in the same way as StreakHeight.
        /// </summary>
        public static float MotePhase(int index, float t)
        {
            float phase = (t / MotePeriodSeconds + (float)index / MoteCount) % 1f;
            return phase < 0f ? phase + 1f : phase;
        }

        /// <summary>
        /// Drifts inward from 1.6 to 0.3 cells as the phase runs 0 to 1, then jumps back out when
        /// the phase wraps. For example, phase 0.75 gives 0.625.
        /// </summary>
        public static float MoteRadius(int index, float t)
        {
            return Mathf.Lerp(MoteStartRadiusCells, MoteEndRadiusCells, MotePhase(index, t));
        }

        /// <summary>
        /// The four base angles sit 90 degrees apart (0, 90, 180, 270), and all motes orbit
        /// together at 40 degrees per second.
        /// </summary>
        public static float MoteAngleDegrees(int index, float t)
        {
            return 90f * index + MoteDriftDegreesPerSecond * t;
        }

        /// <summary>
        /// Because sin(pi * phase) is zero at phase 0 and 1, a mote is invisible at the moment it
        /// jumps from the inner radius back to the outer one. The charge ramp is full at p = 0.3.
        /// </summary>
        public static float MoteAlpha(int index, float t, float p)
        {
            return MoteAlphaMax * Mathf.Sin(Mathf.PI * MotePhase(index, t)) * Ramp(p, 0.3f);
        }

        /// <summary>
        /// Shatter starts its fade from its own 0.85 alpha cap; every other kind starts from 1. The
        /// fade is linear to zero over the kind's release time. For example, Gather at age 0.15 s
        /// gives 0.5.
        /// </summary>
        public static float ReleaseAlpha(AsceticCastKind kind, float age)
        {
            float start = kind == AsceticCastKind.Shatter ? ShatterAlphaMax : 1f;
            return start * (1f - Mathf.Clamp01(age / ReleaseSeconds(kind)));
        }

        /// <summary>
        /// Only Converge shrinks during release, from 1 to 0.9 over 0.4 s. For example, age 0.2
        /// gives 0.95. Other kinds keep scale 1.
        /// </summary>
        public static float ReleaseScale(AsceticCastKind kind, float age)
        {
            if (kind == AsceticCastKind.Converge)
            {
                return Mathf.Lerp(1f, ConvergeReleaseEndScale, Mathf.Clamp01(age / ConvergeReleaseSeconds));
            }
            return 1f;
        }

        /// <summary>
        /// Becomes true once age reaches the same duration that ReleaseAlpha uses to reach zero, so
        /// both agree on when the fade ends.
        /// </summary>
        public static bool ReleaseDone(AsceticCastKind kind, float age)
        {
            return age >= ReleaseSeconds(kind);
        }

        /// <summary>
        /// Scales the alpha supplied by the caller linearly to zero over the kind's collapse time.
        /// For example, a start alpha of 0.6 for Gather at age 0.125 s gives 0.3.
        /// </summary>
        public static float CollapseAlpha(AsceticCastKind kind, float startAlpha, float age)
        {
            return startAlpha * (1f - Mathf.Clamp01(age / CollapseSeconds(kind)));
        }

        /// <summary>
        /// A 1-to-0 multiplier over 0.2 s, independent of kind.
        /// </summary>
        public static float OrbCollapseFactor(float age)
        {
            return 1f - Mathf.Clamp01(age / OrbCollapseSeconds);
        }

        /// <summary>
        /// Sparks stay hidden until p passes 0.7 and reach full strength at 0.78. For example, p =
        /// 0.74 gives ramp 0.5. The flicker ranges from 0.35 to 1, and each index is shifted by 2.1
        /// rad so the two jets do not flicker in step.
        /// </summary>
        public static float SparkAlpha(int index, float p, float t)
        {
            float ramp = Mathf.Clamp01((p - SparkStartP) / SparkRampP);
            if (ramp <= 0f)
            {
                return 0f;
            }
            float flicker = 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(t * SparkFlickerHertz * Mathf.PI + index * 2.1f));
            return SparkAlphaMax * ramp * flicker;
        }

        /// <summary>
        /// Each jet sits at a base point with a small jitter: plus or minus 0.08 cells across and
        /// 0.1 cells up, at different frequencies. Index 1's base is moved to (0.62, 0.82), so the
        /// jets do not overlap.
        /// </summary>
        public static Vector2 SparkOffset(int index, float t)
        {
            return new Vector2(
                SparkSideCells + 0.08f * Mathf.Sin(t * 23f + index * 1.7f) + 0.12f * index,
                SparkHeightCells + 0.1f * Mathf.Sin(t * 17f + index * 3.1f) - 0.18f * index);
        }

        /// <summary>
        /// The Nirvana body fades linearly to zero over 0.2 s in Release and over 0.25 s in
        /// Collapse. Every other stage returns full strength, 1.
        /// </summary>
        public static float NirvanaBodyFade(AsceticCastStage stage, float age)
        {
            switch (stage)
            {
                case AsceticCastStage.Collapse: return 1f - Mathf.Clamp01(age / NirvanaBodyCollapseSeconds);
                case AsceticCastStage.Release: return 1f - Mathf.Clamp01(age / NirvanaBodyReleaseSeconds);
                default: return 1f;
            }
        }

        /// <summary>
        /// The glow ramps in until p = 0.25. For example, p = 0.1 gives 0.85 * 0.4 = 0.34. After
        /// that it is full but pulses at 2 Hz.
        /// </summary>
        public static float NirvanaGlowAlpha(float p, float clock)
        {
            float ramp = Ramp(p, NirvanaGlowStartP);
            if (ramp <= 0f)
            {
                return 0f;
            }
            // Until the ramp completes, the pulse stays at 1, so the fade-in is not modulated.
            // After that the pulse varies between 0.65 and 1.
            float pulse = p < NirvanaGlowStartP
                ? 1f
                : 0.65f + 0.35f * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * NirvanaGlowHertz * clock));
            return NirvanaGlowAlphaMax * ramp * pulse;
        }

        /// <summary>
        /// Clamped linear rise from start to start + over; zero before start.
        /// </summary>
        private static float FadeIn(float p, float start, float over)
        {
            return Mathf.Clamp01((p - start) / over);
        }

        /// <summary>
        /// Rises from 0.45 to 0.8 across p = 0.1..1, multiplied by a fade-in that is complete at p
        /// = 0.15. For example, p = 0.125 gives about 0.46 * 0.5, which is about 0.23.
        /// </summary>
        public static float FlameBackAlpha(float p)
        {
            if (p < FlameStartP)
            {
                return 0f;
            }
            float grow = Mathf.Clamp01((p - FlameStartP) / (1f - FlameStartP));
            return Mathf.Lerp(FlameBackAlphaFrom, FlameBackAlphaTo, grow) * FadeIn(p, FlameStartP, FlameFadeInP);
        }

        /// <summary>
        /// Same shape as the back flame but between 0.2 and 0.3, with the result never above the
        /// 0.3 cap.
        /// </summary>
        public static float FlameFrontAlpha(float p)
        {
            if (p < FlameStartP)
            {
                return 0f;
            }
            float grow = Mathf.Clamp01((p - FlameStartP) / (1f - FlameStartP));
            return Mathf.Min(FlameFrontAlphaCap, Mathf.Lerp(FlameFrontAlphaFrom, FlameFrontAlphaCap, grow)) * FadeIn(p, FlameStartP, FlameFadeInP);
        }

        /// <summary>
        /// Alternates between 0 and 1 every 1/8 s. The &amp; 1 keeps the result in {0, 1} even for
        /// a negative clock in two's-complement ints, which matches the two entries of
        /// FlameBackContent and FlameFrontContent.
        /// </summary>
        public static int FlameFrame(float clock)
        {
            return (int)Mathf.Floor(clock * FlameFlickerHertz) & 1;
        }

        /// <summary>
        /// The bead appears at p = 0.2 and reaches its 0.95 cap by p = 0.3. For example, p = 0.25
        /// gives 0.475.
        /// </summary>
        public static float BeadAlpha(float p)
        {
            if (p < BeadStartP)
            {
                return 0f;
            }
            return BeadAlphaMax * FadeIn(p, BeadStartP, BeadFadeInP);
        }

        /// <summary>
        /// Wobbles by plus or minus 5 degrees with a 4 s period, since sin(pi/2 * clock) repeats
        /// every 4 s.
        /// </summary>
        public static float BeadRollDegrees(float clock)
        {
            return BeadWobbleDegrees * Mathf.Sin(Mathf.PI * 0.5f * clock);
        }

        /// <summary>
        /// Same 4 s period as the roll, shifted by 1 rad so the bob and the wobble do not peak
        /// together; it moves plus or minus 0.05 cells.
        /// </summary>
        public static float BeadBob(float clock)
        {
            return BeadBobCells * Mathf.Sin(Mathf.PI * 0.5f * clock + 1f);
        }

        /// <summary>
        /// Rocks rise from p = 0.3 to p = 1 along the smoothstep curve u*u*(3 - 2u), which starts
        /// and ends with zero slope. For example, p = 0.65 gives u = 0.5, which eases to 0.5.
        /// </summary>
        public static float RockHeight(int index, float p)
        {
            float u = Mathf.Clamp01((p - RockStartP) / (1f - RockStartP));
            float eased = u * u * (3f - 2f * u);
            // index * 37 % 10 gives 0, 7, 4, 1, 8 for indices 0 to 4. Each rock's height factor is
            // then 0.7, 0.933, 0.833, 0.733 and 0.967, so their peak heights differ.
            return RockMaxHeightCells * (0.7f + 0.3f * (index * 37 % 10) / 9f) * eased;
        }

        /// <summary>
        /// Rocks become visible at p = 0.3 and are fully opaque by p = 0.35.
        /// </summary>
        public static float RockAlpha(float p)
        {
            if (p < RockStartP)
            {
                return 0f;
            }
            return FadeIn(p, RockStartP, RockFadeInP);
        }

        /// <summary>
        /// Five rocks spaced 72 degrees apart with a 15-degree offset, all orbiting at 18 degrees
        /// per second.
        /// </summary>
        public static float RockAngleDegrees(int index, float clock)
        {
            return 360f * index / RockCount + 15f + 18f * clock;
        }

        /// <summary>
        /// Cycles the radius through 0.55, 0.67 and 0.79 cells by index % 3.
        /// </summary>
        public static float RockRadiusCells(int index)
        {
            return 0.55f + 0.12f * (index % 3);
        }

        /// <summary>
        /// Even-indexed rocks roll forward and odd-indexed rocks roll backward at 45 degrees per
        /// second. Each starts 53 degrees further on than the one before.
        /// </summary>
        public static float RockRollDegrees(int index, float clock)
        {
            return (index % 2 == 0 ? 1f : -1f) * 45f * clock + 53f * index;
        }

        /// <summary>
        /// Returns a variant in 0..2 for non-negative indices; a negative index would give a
        /// negative remainder.
        /// </summary>
        public static int RockArt(int index)
        {
            return index % 3;
        }

        /// <summary>
        /// The pillar grows from p = 0.6 to p = 0.8 along SmoothStep and shrinks with the body
        /// fade, clamped to 0..1. For example, p = 0.7 gives 2.5 cells, and with bodyFade 0.5 it
        /// gives 1.25 cells.
        /// </summary>
        public static float PillarHeight(float p, float bodyFade)
        {
            float grow = Mathf.Clamp01((p - PillarStartP) / (PillarFullP - PillarStartP));
            return PillarHeightCells * Mathf.SmoothStep(0f, 1f, grow) * Mathf.Clamp01(bodyFade);
        }

        /// <summary>
        /// Brightness multiplier that swings between 0.8 and 1 at 6 Hz.
        /// </summary>
        public static float PillarFlicker(float clock)
        {
            return 0.8f + 0.2f * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * PillarFlickerHertz * clock));
        }

        /// <summary>
        /// Uses the same per-kind duration as CollapseAlpha, so it turns true exactly when that
        /// fade reaches zero.
        /// </summary>
        public static bool CollapseDone(AsceticCastKind kind, float age)
        {
            return age >= CollapseSeconds(kind);
        }

        /// <summary>
        /// Two entries, one for each value FlameFrame can return.
        /// </summary>
        public static readonly Vector2[] FlameBackContent =
        {
            new Vector2(0.895f, 0.74f),
            new Vector2(0.891f, 0.633f),
        };

        public static readonly Vector2[] FlameFrontContent =
        {
            new Vector2(0.891f, 0.711f),
            new Vector2(0.891f, 0.727f),
        };

        /// <summary>
        /// Five entries, the same number as RockCount.
        /// </summary>
        public static readonly float[] RockCells = { 0.3f, 0.25f, 0.35f, 0.28f, 0.32f };
    }
}
