/*
 * Computes the stateless timing, size and alpha curves for a frost shot. A spinning shard travels
 * for 0.4 s. An impact burst and a mist then play from arrival, and after a further 0.3 s climb
 * the target is encased. Each function takes seconds measured from an origin the caller chooses
 * (cast, arrival, climb start or casing start), so the caller samples it every frame and no state
 * is kept here. OnsetAt chooses the stage from the time since the cast and whether the freeze
 * status has ended. FrostlockFreezeTargets reads one batch of simulation events and returns the
 * entities that were targeted by a completed frost cast and also got the freeze status.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public static class FrostlockShotPhases
    {
        public enum Onset { Waiting, Climbing, Casing, Cancelled }

        public const string SkillId = "frostlock";

        public const float TravelSeconds = 0.4f;
        public const float ShardLengthCells = 0.7f;
        public const float ShardContentFraction = 0.89f;
        public const float ShardSpinDegreesPerSecond = 720f;
        public const float ShardBobCells = 0.05f;

        public const float BurstFrame0Seconds = 0.08f;
        public const float BurstEndSeconds = 0.35f;
        public const float BurstFadeStartSeconds = 0.20f;
        public const float BurstStartCells = 1.0f;
        public const float BurstPeakCells = 1.3f;
        public const float BurstMaxCells = 1.4f;
        public const float BurstContentFraction = 0.89f;

        public const float MistSeconds = 0.8f;
        public const float MistStartCells = 0.9f;
        public const float MistEndCells = 1.4f;
        public const float MistStartAlpha = 0.6f;
        public const float MistContentFraction = 0.895f;

        public const float ClimbSeconds = 0.3f;
        public const float CrossfadeSeconds = 0.15f;

        /// <summary>
        /// Casing starts 0.4 + 0.3 = 0.7 s after the cast, which is when OnsetAt switches to
        /// Casing.
        /// </summary>
        public static float CasingDelaySeconds => TravelSeconds + ClimbSeconds;

        /// <summary>
        /// The shard fills only 89% of its canvas, so the canvas is widened to 0.7 / 0.89 ≈ 0.787
        /// cells, and its height is half of that, ≈ 0.393 cells.
        /// </summary>
        public static float ShardCanvasWidthCells => ShardLengthCells / ShardContentFraction;
        public static float ShardCanvasHeightCells => ShardCanvasWidthCells * 0.5f;

        public static float ShardSpinDegrees(float t) => ShardSpinDegreesPerSecond * t;

        /// <summary>
        /// t01 is normalized progress, so the shard makes one full sine bob of ±0.05 cells as t01
        /// goes from 0 to 1.
        /// </summary>
        public static float ShardBob(float t01) => ShardBobCells * Mathf.Sin(t01 * Mathf.PI * 2f);

        /// <summary>
        /// Returns -1 before arrival and from 0.35 s on, frame 0 for the first 0.08 s, and frame 1
        /// after that. For example, 0.1 s gives frame 1.
        /// </summary>
        public static int BurstFrame(float sinceArrival)
        {
            if (sinceArrival < 0f || sinceArrival >= BurstEndSeconds) return -1;
            return sinceArrival < BurstFrame0Seconds ? 0 : 1;
        }

        /// <summary>
        /// Holds 1.0 cell through 0.08 s and then grows linearly to 1.3 cells at 0.35 s, clamped
        /// after that. For example, 0.215 s gives t = 0.5 and 1.15 cells.
        /// </summary>
        public static float BurstContentCells(float sinceArrival)
        {
            if (sinceArrival <= BurstFrame0Seconds) return BurstStartCells;
            float t = Mathf.Clamp01((sinceArrival - BurstFrame0Seconds)
                                    / (BurstEndSeconds - BurstFrame0Seconds));
            return Mathf.Lerp(BurstStartCells, BurstPeakCells, t);
        }

        /// <summary>
        /// Fully opaque through 0.20 s, then fades linearly to 0 at 0.35 s. For example, 0.275 s
        /// gives 0.5. Outside [0, 0.35) the result is 0.
        /// </summary>
        public static float BurstAlpha(float sinceArrival)
        {
            if (sinceArrival < 0f || sinceArrival >= BurstEndSeconds) return 0f;
            if (sinceArrival <= BurstFadeStartSeconds) return 1f;
            return 1f - (sinceArrival - BurstFadeStartSeconds)
                      / (BurstEndSeconds - BurstFadeStartSeconds);
        }

        /// <summary>
        /// Grows from 0.9 to 1.4 cells over 0.8 s. Times before arrival clamp to 0.9 cells and
        /// later times clamp to 1.4 cells.
        /// </summary>
        public static float MistContentCells(float sinceArrival)
            => Mathf.Lerp(MistStartCells, MistEndCells, Mathf.Clamp01(sinceArrival / MistSeconds));

        public static float MistAlpha(float sinceArrival)
        {
            if (sinceArrival < 0f || sinceArrival >= MistSeconds) return 0f;
            // Starts at 0.6 alpha and falls linearly to 0 at 0.8 s. For example, 0.4 s gives 0.3.
            return MistStartAlpha * (1f - sinceArrival / MistSeconds);
        }

        public static float ClimbHeightFraction(float sinceClimbStart)
        {
            float t = Mathf.Clamp01(sinceClimbStart / ClimbSeconds);
            // Quadratic ease-out, 1 - (1 - t)², so growth is fast at first and slows near the top.
            // For example, 0.15 s gives t = 0.5 and a height fraction of 0.75.
            return 1f - (1f - t) * (1f - t);
        }

        /// <summary>
        /// Stays at 1 for the whole 0.3 s climb, then fades to 0 over the 0.15 s crossfade. For
        /// example, 0.375 s gives 0.5.
        /// </summary>
        public static float ClimbAlpha(float sinceClimbStart)
        {
            float afterGrow = sinceClimbStart - ClimbSeconds;
            if (afterGrow <= 0f) return 1f;
            return Mathf.Clamp01(1f - afterGrow / CrossfadeSeconds);
        }

        /// <summary>
        /// The checks run in order. Past 0.7 s the result is Casing even if the status has already
        /// ended. Before that, an ended status cancels both the Waiting and Climbing stages.
        /// </summary>
        public static Onset OnsetAt(float sinceCast, bool statusEnded)
        {
            if (sinceCast >= CasingDelaySeconds) return Onset.Casing;
            if (statusEnded) return Onset.Cancelled;
            if (sinceCast >= TravelSeconds) return Onset.Climbing;
            return Onset.Waiting;
        }

        /// <summary>
        /// Ramps linearly from 0 to 1 over the 0.15 s crossfade.
        /// </summary>
        public static float CasingFadeIn(float sinceCasingStart)
            => Mathf.Clamp01(sinceCasingStart / CrossfadeSeconds);

        /// <summary>
        /// Works in two passes, so the order of events in the batch does not matter. The first pass
        /// gathers the targets of non-fizzled frost casts that have a target. The second pass keeps
        /// each status-applied target whose status id matches and that is in that set. The result
        /// is empty rather than null when no such cast exists.
        /// </summary>
        public static HashSet<EntityId> FrostlockFreezeTargets(
            IReadOnlyList<ISimEvent> events, string freezeStatusId)
        {
            HashSet<EntityId> casters = null;
            foreach (ISimEvent e in events)
                if (e is CastCompletedEvent c
                    && c.SkillId == SkillId && !c.Fizzled && c.TargetId.HasValue)
                {
                    // The set is created only when a matching cast is found, so a batch with no
                    // frost cast skips the second pass.
                    casters ??= new HashSet<EntityId>();
                    casters.Add(c.TargetId.Value);
                }

            var frozen = new HashSet<EntityId>();
            if (casters == null) return frozen;
            foreach (ISimEvent e in events)
                if (e is StatusAppliedEvent s
                    && s.StatusId == freezeStatusId && casters.Contains(s.TargetId))
                    frozen.Add(s.TargetId);
            return frozen;
        }
    }
}
