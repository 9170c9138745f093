namespace Zalrotro.Presentation.Runtime.Vfx;

using Zalrotro.Simulation.Grid;
using UnityEngine;

/// <summary>Timing and geometry for the Templar reactions. The PARRY is the
/// offensive counter — cool streaks behind a sweeping crescent + sparks. The
/// SHIELD BLOCK is the defensive counter — GOLD streaks behind a "block
/// emblem". The reflect shows a beam sent back at the attacker, a glint on the
/// shield and a star on the struck attacker.</summary>
public static class TemplarReactionPhases
{
    // Side-aware anchoring (matches the warlock stage VFX convention): the
    // reaction appears on the attacker's side of the target.
    public const float ChestCells = 1.0f;
    public const float EmblemPopSeconds = 0.08f;   // ease-out pop-in
    public const float EmblemHoldEnd = 0.2f;   // fade begins
    public const float EmblemEnd = 0.4f;
    public const float EmblemScaleStart = 0.6f;
    public const float EmblemContentCells = 1.0f; // nominal on-screen cells
    public const float EmblemContentWidth = 0.703f;   // the card in its square frame
    public const float EmblemContentHeight = 0.891f;
    public const float EmblemCapCells = 1.1f;
    public const float TowardAttackerCells = 0.45f;  // horizontal pull

    // Deflect streaks: a radial burst behind the emblem that fades while
    // expanding a touch.
    public const float StreakEnd = 0.3f;             // burst gone
    public const float StreakContentCells = 1.2f;
    public const float StreakContentWidth = 0.70f;
    public const float StreakContentHeight = 0.73f;
    public const float StreakCapCells = 1.3f;
    public const float StreakPeakAlpha = 0.85f;

    // Spark burst: four sparks ride out from the emblem toward the attacker,
    // then fade, each starting 0.02s after the one before. None on the reflect.
    public const int SparkleCount = 4;
    public const float SparkleLifeSeconds = 0.3f;
    public const float SparkleStagger = 0.02f;
    public const float SparkleSizeCells = 0.2f;
    public const float SparkleContent = 0.85f;
    public const float SparkleTravelCells = 0.6f;

    // Parry phases.
    public const float ParryEnd = 0.35f;             // whole parry reaction done
    public const float CrescentSweepSeconds = 0.15f;
    public const float CrescentFadeStart = 0.20f;
    public const float CrescentStartRoll = -40f;
    public const float CrescentEndRoll = 20f;        // multiplied by the side, so it
                                                     // mirrors when the attacker is
                                                     // on the other side
    public const float CrescentContentCells = 1.2f;
    public const float CrescentContentWidth = 0.801f;
    public const float CrescentContentHeight = 0.895f;
    public const float RimSeconds = 0.4f;
    public const float ThreadEnd = 0.4f;
    public const float ThreadHoldEnd = 0.15f;
    public const float ThreadWidthCells = 0.10f;
    public const float CoveredGlintEnd = 0.25f;
    public const float CoveredGlintCells = 0.5f;
    public const float GlintContent = 0.8f;
    public const float ReflectGlintEnd = 0.25f;
    public const float ReflectGlintCells = 0.9f;

    // Reflect: a beam from the defender back to the attacker, a glint on the
    // shield and a star blink on the attacker.
    public const float ReflectEnd = 0.4f;

    // The beam: its head crawls out over 0.15s from 0.05, its tail follows
    // from 0.10, and it is gone at 0.22.
    public const float BeamStart = 0.05f;
    public const float BeamHeadEnd = 0.20f;
    public const float BeamTailStart = 0.10f;
    public const float BeamEnd = 0.22f;
    public const float BeamWidthCells = 0.25f;
    public const float BeamContentHeight = 0.7f;
    // Star blink on the attacker from 0.15 to 0.40.
    public const float StarStart = 0.15f;
    public const float StarEnd = 0.40f;
    public const float StarContentCells = 0.7f;
    public const float StarCapCells = 0.8f;
    // The shield glint sits beside the caster, on the attacker's side.
    public const float ShieldSideCells = 0.35f;
    public const float ShieldUpCells = 0.9f;

    /// <summary>How long the reaction lives.</summary>
    public static float TotalSeconds(TemplarReactionKind kind)
    {
        // Covered block lives until the later of the shield block and the thread ends; both are
        // 0.4s, so it matches ShieldBlock today. Reflect and any other kind fall through to
        // ReflectEnd.
        return kind switch
        {
            TemplarReactionKind.ShieldBlock => ReflectEnd,          // defensive: gold radial streaks
            TemplarReactionKind.CoveredBlock => Mathf.Max(ReflectEnd, ThreadEnd),
            TemplarReactionKind.Parry => ParryEnd,                  // offensive: crescent + sparks
            _ => ReflectEnd,
        };
    }

    /// <summary>Camera side the attacker is on: -1 for left, +1 for right
    /// (also when roughly dead ahead).</summary>
    public static float Side(float attackerRightDot)
    {
        // The 0.05 dead zone keeps a near-zero dot from flickering between sides; anything from
        // -0.05 up, including exactly ahead, counts as right.
        return attackerRightDot < -0.05f ? -1f : 1f;
    }

    /// <summary>Camera-right offset toward the attacker. The pull goes the way
    /// the attacker actually is; while the attacker is roughly dead ahead
    /// (rightDot ≈ 0) it shrinks to a minimum share of the full pull.</summary>
    public static float TowardOffsetRight(float attackerRightDot)
    {
        // The side comes from Side, so a dot of -0.03 still pulls right, though lateral is tiny.
        float side = Side(attackerRightDot);
        // The 1.5 gain saturates the pull at |dot| ≥ 0.667. Example: dot 0.4 gives lateral 0.6 and
        // an offset of 0.45 × 0.6 = 0.27 cells.
        float lateral = Mathf.Clamp01(Mathf.Abs(attackerRightDot) * 1.5f);
        // The floor of 0.35 keeps a minimum pull of 0.1575 cells, so the emblem never sits dead
        // centre over the defender.
        return side * TowardAttackerCells * Mathf.Max(0.35f, lateral);
    }

    /// <summary>Emblem scale over its life: eases out from 0.6 to 1.0 over the pop.</summary>
    public static float EmblemScale(float age)
    {
        // Before birth the emblem has zero size rather than the 0.6 start scale.
        if (age < 0f)
        {
            return 0f;
        }
        float t = Mathf.Clamp01(age / EmblemPopSeconds);
        // Quadratic ease-out: t = 0.5 gives 0.75, so the scale is 0.9 halfway through the 0.08s
        // pop.
        float eased = 1f - ((1f - t) * (1f - t));
        return Mathf.Lerp(EmblemScaleStart, 1f, eased);
    }

    /// <summary>Emblem alpha: solid, then fade over EmblemHoldEnd→EmblemEnd.</summary>
    public static float EmblemAlpha(float age)
    {
        if (age < 0f || age >= EmblemEnd)
        {
            return 0f;
        }
        if (age <= EmblemHoldEnd)
        {
            return 1f;
        }
        // A linear fade over 0.2s: age 0.3 gives 0.5.
        return 1f - ((age - EmblemHoldEnd) / (EmblemEnd - EmblemHoldEnd));
    }

    /// <summary>Size (square plane side, cells) for the emblem, fitted so the
    /// card's longer on-screen dimension is EmblemContentCells.</summary>
    public static float EmblemCanvasCells =>
        EmblemContentCells / Mathf.Max(EmblemContentWidth, EmblemContentHeight);

    /// <summary>Rendered card size (cells) at an age: the scale envelope
    /// applied to the nominal content.</summary>
    public static float EmblemContentAt(float age) => EmblemContentCells * EmblemScale(age);

    /// <summary>Streak-burst alpha: fades from its peak.</summary>
    public static float StreakAlpha(float age)
    {
        if (age < 0f || age >= StreakEnd)
        {
            return 0f;
        }
        // A linear fade from 0.85 at birth to 0 at 0.3s; there is no fade-in.
        return StreakPeakAlpha * (1f - (age / StreakEnd));
    }

    /// <summary>Streak-burst scale: expands slightly out (capped).</summary>
    public static float StreakScale(float age)
    {
        // The burst grows from 0.8 to full size over its first 0.1s and then holds; negative ages
        // clamp to 0.8.
        return Mathf.Lerp(0.8f, 1f, Mathf.Clamp01(age / 0.10f));
    }

    /// <summary>Size (square plane side, cells) for the streak burst, fitted
    /// so its longer on-screen dimension is StreakContentCells.</summary>
    public static float StreakCanvasCells =>
        StreakContentCells / Mathf.Max(StreakContentWidth, StreakContentHeight);

    /// <summary>Progress (0 at launch → 1 at land) of each spark's OWN flight
    /// inside the staggered burst, or -1 once that spark is finished. Stagger
    /// 0.02 is slot order only — every spark lives the same 0.30s.</summary>
    public static float SparkleProgress(float age, int slot)
    {
        // Slot 3 launches at 0.06s and finishes at 0.36s, so sparks outlast the 0.35s parry and
        // the last one is cut when the reaction ends.
        float local = age - (slot * SparkleStagger);
        // A progress of -1 is the "not flying" signal; SparkleAlpha turns it into 0.
        if (local is < 0f or >= SparkleLifeSeconds)
        {
            return -1f;
        }
        return local / SparkleLifeSeconds;
    }

    /// <summary>Spark light: ramps in over the first fifth of its flight, then
    /// fades out by the end.</summary>
    public static float SparkleAlpha(float progress)
    {
        if (progress < 0f)
        {
            return 0f;
        }
        if (progress < 0.2f)
        {
            // At progress 0 exactly the alpha is 0, so a spark is hidden on its launch frame.
            return progress / 0.2f;
        }
        // From 0.2 this falls linearly to 0 at progress 1: 0.6 gives 0.5.
        return 1f - ((progress - 0.2f) / 0.8f);
    }

    /// <summary>How far out along the toward side the spark sits at this point
    /// of its own flight: it eases out — fast off the emblem, slowing as it
    /// approaches its peak of 0.6 + 0.1·slot.</summary>
    public static float SparkleForward(float progress, int slot)
    {
        // Only valid for progress in [0,1]; a finished spark's -1 would give a negative eased
        // value, so callers must skip it first.
        float eased = 1f - ((1f - progress) * (1f - progress));
        // The reach grows per slot: slot 0 peaks at 0.6 cells and slot 3 at 0.9.
        // SparkleTravelCells is not used here.
        return (0.6f + (0.1f * slot)) * eased;
    }

    /// <summary>Vertical lift per spark (cells) — four distinct starting
    /// heights, lifting a little as they fly.</summary>
    public static float SparkleLift(int slot, float progress)
    {
        float[] start = { 0.25f, -0.1f, 0.4f, 0.05f };
        // The modulo keeps slots beyond four from indexing past the table; they reuse its heights.
        return start[slot % start.Length] + (0.2f * progress);
    }

    /// <summary>Crescent roll angle (degrees): a smooth sweep over
    /// CrescentSweepSeconds, then held.</summary>
    public static float CrescentRoll(float age)
    {
        float t = Mathf.Clamp01(age / CrescentSweepSeconds);
        // Smoothstep: the sweep runs from -40° to 20°, passing -10° at t = 0.5.
        float eased = (t * t) * (3f - (2f * t));
        return Mathf.Lerp(CrescentStartRoll, CrescentEndRoll, eased);
    }

    /// <summary>Crescent alpha: a 0.03s fade-in, solid to CrescentFadeStart,
    /// then fade to ParryEnd.</summary>
    public static float CrescentAlpha(float age)
    {
        if (age < 0f || age >= ParryEnd)
        {
            return 0f;
        }
        if (age < 0.03f)
        {
            return age / 0.03f;
        }
        if (age <= CrescentFadeStart)
        {
            return 1f;
        }
        // From 0.20 to 0.35 the fade takes 0.15s; age 0.275 gives 0.5.
        return 1f - ((age - CrescentFadeStart) / (ParryEnd - CrescentFadeStart));
    }

    /// <summary>Plane size (square side, cells) for the crescent, fitted so its
    /// longer on-screen dimension is CrescentContentCells.</summary>
    public static float CrescentCanvasCells =>
        CrescentContentCells / Mathf.Max(CrescentContentWidth, CrescentContentHeight);

    /// <summary>Brief gold thread alpha: solid to ThreadHoldEnd, then fade
    /// to ThreadEnd.</summary>
    public static float ThreadAlpha(float age)
    {
        if (age < 0f || age >= ThreadEnd)
        {
            return 0f;
        }
        if (age <= ThreadHoldEnd)
        {
            return 1f;
        }
        return 1f - ((age - ThreadHoldEnd) / (ThreadEnd - ThreadHoldEnd));
    }

    /// <summary>Covered-block glint: appear over the first 30%, then fade.</summary>
    public static float CoveredGlintAlpha(float age)
    {
        if (age < 0f || age >= CoveredGlintEnd)
        {
            return 0f;
        }
        // t is normalised to the 0.25s life, so the peak comes at 0.075s.
        float t = age / CoveredGlintEnd;
        if (t < 0.3f)
        {
            return t / 0.3f;
        }
        return 1f - ((t - 0.3f) / 0.7f);
    }

    /// <summary>Reflect glint on the shield face: peak at a quarter of its
    /// life, then fade to 0.</summary>
    public static float ReflectGlintAlpha(float age)
    {
        // The window and normalisation use CoveredGlintEnd; it equals ReflectGlintEnd at 0.25s, so
        // the peak is at 0.0625s.
        if (age < 0f || age >= CoveredGlintEnd)
        {
            return 0f;
        }
        float t = age / CoveredGlintEnd;
        if (t < 0.25f)
        {
            return t / 0.25f;
        }
        return 1f - ((t - 0.25f) / 0.75f);
    }

    /// <summary>Reflect glint scale: rises from 0.7 to 1.1 over the glint's
    /// life.</summary>
    public static float ReflectGlintScale(float age)
    {
        // Keeps growing through the glint's life and holds at 1.1 after it ends.
        return Mathf.Lerp(0.7f, 1.1f, Mathf.Clamp01(age / ReflectGlintEnd));
    }

    /// <summary>Head progress: 0.15s from the defender to the attacker.</summary>
    public static float BeamHead(float age) =>
        Mathf.Clamp01((age - BeamStart) / 0.15f);

    /// <summary>Tail progress: follows from 0.10 to BeamEnd.</summary>
    public static float BeamTail(float age) =>
        Mathf.Clamp01((age - 0.10f) / (BeamEnd - 0.10f));

    /// <summary>The stroke exists from BeamStart until BeamEnd.</summary>
    public static bool BeamVisible(float age) => age >= BeamStart && age < BeamEnd;

    /// <summary>Attacker star blink: appears at StarStart, rises quickly,
    /// then fades out by StarEnd.</summary>
    public static float StarAlpha(float age)
    {
        if (age < StarStart || age >= StarEnd)
        {
            return 0f;
        }
        // The 0.25 span equals StarEnd - StarStart, so t runs 0–1; the peak is at 0.2125s.
        float t = (age - StarStart) / 0.25f;
        if (t < 0.25f)
        {
            return t / 0.25f;
        }
        return 1f - ((t - 0.25f) / 0.75f);
    }

    /// <summary>Star pop: scales in from 0.6 over 0.1s after StarStart.</summary>
    public static float StarScale(float age)
    {
        // Before StarStart the clamp holds 0.6, which is harmless because alpha is 0 there.
        return Mathf.Lerp(0.6f, 1f, Mathf.Clamp01((age - StarStart) / 0.1f));
    }

    /// <summary>The shield's camera-right offset: the attacker-facing side of
    /// the caster, so the glint reads ON the blocking shield.</summary>
    public static float ShieldRight(float attackerRightDot)
    {
        return Side(attackerRightDot) * ShieldSideCells;
    }
}
