/*
 * Turns one batch of simulation events into a SweepingBlowOutcome, and gives the time curves used
 * to draw a sweeping blow. Correlate scans the batch for events between the caster and the main
 * target, and also collects splash and pushed victims. TotalSeconds and DrawsImpact then read that
 * outcome to decide which phases play. The Alpha, ContentAt, Offset and Life functions map elapsed
 * seconds t to opacity, size in cells and position for each layer. Each Alpha and ContentAt
 * function returns zero outside its own window, so a caller can evaluate all of them on every
 * frame.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public static class SweepingBlowPhases
    {
        public const string SkillId = "sweepingBlow";

        /// <summary>
        /// Passed to CellBoundaryBuilder.SquareFootprint as the radius of the splash square that
        /// the gold ring outlines.
        /// </summary>
        public const int SplashRadiusCells = 1;

        /// <summary>
        /// Lift in cells above a foot; the slash, impact stars and victim stars stand at this
        /// height.
        /// </summary>
        public const float ChestCells = 1.0f;

        public const float WaistCells = 0.8f;

        /// <summary>
        /// The slash is seen from 0 to 0.15 s. It fades in until 0.04 s, holds its peak, then fades
        /// out from 0.10 s.
        /// </summary>
        public const float SlashEnd = 0.15f;

        public const float SlashFadeInEnd = 0.04f;

        public const float SlashFadeOutStart = 0.10f;

        /// <summary>
        /// How far the slash sits from the caster along the caster→target direction.
        /// </summary>
        public const float SlashTowardCells = 0.6f;

        public const float SlashPeakAlpha = 0.95f;

        public const float SlashContentCells = 1.0f;

        public const float SlashWidthFraction = 0.44f;

        /// <summary>
        /// The crescent art fills 0.89 of its canvas height, so SlashCanvasHeight divides by this
        /// to make the visible crescent SlashContentCells tall.
        /// </summary>
        public const float SlashHeightFraction = 0.89f;

        public const float SlashAspect = 2.0f;

        /// <summary>
        /// Roll in degrees added on top of the slash's ray angle, eased from -30 to 20 across the
        /// slash window.
        /// </summary>
        public const float SlashStartRoll = -30f;

        public const float SlashEndRoll = 20f;

        /// <summary>
        /// The impact star lives from 0.08 s to 0.35 s. During its first 0.08 s it grows from 0.6
        /// of full size.
        /// </summary>
        public const float ImpactStart = 0.08f;

        public const float ImpactEnd = 0.35f;

        public const float ImpactPopSeconds = 0.08f;

        public const float ImpactStartScale = 0.6f;

        public const float ImpactContentCells = 1.2f;

        public const float ImpactCapCells = 1.4f;

        /// <summary>
        /// Share of the star canvas that the art fills. ImpactCanvas divides by it for the impact,
        /// spark and collision stars.
        /// </summary>
        public const float ImpactContentFraction = 0.88f;

        public const float ImpactPeakAlpha = 0.80f;

        /// <summary>
        /// The ring holds full alpha until 0.1 s, then fades to zero at 0.4 s; 0.4 s is also the
        /// shortest TotalSeconds.
        /// </summary>
        public const float RingEnd = 0.4f;

        public const float RingHoldEnd = 0.1f;

        public const float RingPeakAlpha = 0.85f;

        public const float RingThicknessCells = 0.09f;

        /// <summary>
        /// The strike sparks at each victim live from 0.08 s to 0.30 s and pop from half size over
        /// 0.06 s.
        /// </summary>
        public const float SparkStart = 0.08f;

        public const float SparkEnd = 0.30f;

        public const float SparkContentCells = 0.6f;

        public const float SparkPopSeconds = 0.06f;

        public const float SparkStartScale = 0.5f;

        public const float SparkPeakAlpha = 0.75f;

        /// <summary>
        /// The streak head runs from 0.10 s to 0.30 s, and the streak has faded out by 0.45 s.
        /// </summary>
        public const float PushStart = 0.10f;

        public const float PushEnd = 0.45f;

        public const float PushRunEnd = 0.30f;

        public const float StreakWidthCells = 0.4f;

        public const float StreakLengthCells = 1.0f;

        public const float StreakContentWidth = 0.81f;

        public const float StreakContentHeight = 0.83f;

        public const float StreakPeakAlpha = 0.85f;

        /// <summary>
        /// Dust puffs start 0.05 s apart. DustSpan shortens each puff's life so that the last one
        /// ends exactly at DustEnd.
        /// </summary>
        public const int DustCount = 2;

        public const float DustStart = 0.10f;

        public const float DustEnd = 0.50f;

        public const float DustStagger = 0.05f;

        public const float DustStartCells = 0.35f;

        public const float DustEndCells = 0.70f;

        public const float DustContentFraction = 0.85f;

        public const float DustPeakAlpha = 0.60f;

        public const float DustSideCells = 0.35f;

        public const float DustRiseCells = 0.25f;

        /// <summary>
        /// The collision star lives from 0.18 s to 0.50 s. Rubble and sparkle ages are measured
        /// from CollisionStart.
        /// </summary>
        public const float CollisionStart = 0.18f;

        public const float CollisionEnd = 0.50f;

        public const float CollisionPopSeconds = 0.08f;

        public const float CollisionStarOffsetCells = 0.40f;

        public const float CollisionContentCells = 1.4f;

        public const float CollisionCapCells = 1.6f;

        public const float CollisionPeakAlpha = 0.85f;

        /// <summary>
        /// RubbleCount - 1 divides the rubble fan, and these counts size the layer arrays in
        /// SweepingBlowVisual.
        /// </summary>
        public const int RubbleCount = 5;

        public const int SparkleCount = 4;

        public const float RubbleSizeCells = 0.22f;

        public const float RubbleContentFraction = 0.6f;

        public const float RubbleFlyCells = 0.8f;

        public const float RubbleFlySeconds = 0.18f;

        /// <summary>
        /// Downward acceleration that applies only once a rubble piece has finished its outward
        /// flight.
        /// </summary>
        public const float RubbleFallPerSecondSquared = 3.0f;

        public const float RubbleFadeStart = 0.30f;

        public const float SparkleSizeCells = 0.2f;

        public const float SparkleContent = 0.85f;

        public const float SparkleTravelCells = 0.6f;

        public const float SparkleLifeSeconds = 0.30f;

        public const float SparkleStagger = 0.02f;

        /// <summary>
        /// Takes the latest end among the phases that will run. A blocked hit gives 0.4 s, or 0.5 s
        /// when a splash victim was damaged. An unblocked push gives max(0.4, 0.35, 0.5) = 0.5 s.
        /// </summary>
        public static float TotalSeconds(SweepingBlowOutcome outcome)
        {
            var total = RingEnd;
            if (outcome.SplashCollided != null && outcome.SplashCollided.Count > 0)
            {
                total = Mathf.Max(total, CollisionEnd);
            }

            // A blocked hit draws no impact, dust or collision layers, so only the ring and the
            // splash stars count toward its length.
            if (outcome.Blocked)
            {
                return total;
            }

            total = Mathf.Max(total, ImpactEnd);
            if (outcome.Pushed) total = Mathf.Max(total, DustEnd);
            if (outcome.Collided) total = Mathf.Max(total, CollisionEnd);
            return total;
        }

        /// <summary>
        /// The impact star and everything that depends on it (streak, dust, collision) are built
        /// only for unblocked hits.
        /// </summary>
        public static bool DrawsImpact(SweepingBlowOutcome outcome)
        {
            return !outcome.Blocked;
        }

        /// <summary>
        /// With content 1.0 and fraction 0.89, the height is about 1.124 cells; at aspect 2 the
        /// width is about 2.247 cells.
        /// </summary>
        public static float SlashCanvasHeight => SlashContentCells / SlashHeightFraction;

        public static float SlashCanvasWidth => SlashCanvasHeight * SlashAspect;

        /// <summary>
        /// The alpha rises linearly, holds, then falls linearly. For example, t = 0.02 gives
        /// 0.95·0.02/0.04 = 0.475, and t = 0.125 gives 0.95·(1 − 0.025/0.05) = 0.475.
        /// </summary>
        public static float SlashAlpha(float t)
        {
            if (t < 0f || t >= SlashEnd)
            {
                return 0f;
            }

            if (t < SlashFadeInEnd)
            {
                return SlashPeakAlpha * t / SlashFadeInEnd;
            }

            if (t < SlashFadeOutStart)
            {
                return SlashPeakAlpha;
            }

            return SlashPeakAlpha * (1f - (t - SlashFadeOutStart) / (SlashEnd - SlashFadeOutStart));
        }

        /// <summary>
        /// Smoothstep eases the roll over the slash window and clamps it afterwards. At t = 0.075,
        /// Smooth(0.5) = 0.5, which gives Lerp(-30, 20, 0.5) = -5 degrees.
        /// </summary>
        public static float SlashRoll(float t)
        {
            var smooth = Smooth(Mathf.Clamp01(t / SlashEnd));
            return Mathf.Lerp(SlashStartRoll, SlashEndRoll, smooth);
        }

        /// <summary>
        /// The size pops from 0.72 to 1.2 cells during the first 0.08 s. It then shrinks to 1.08
        /// cells over the remaining 0.35 − 0.08 − 0.08 = 0.19 s.
        /// </summary>
        public static float ImpactContentAt(float t)
        {
            if (t < ImpactStart || t >= ImpactEnd)
            {
                return 0f;
            }

            var age = t - ImpactStart;
            if (age < ImpactPopSeconds)
            {
                return ImpactContentCells * Mathf.Lerp(ImpactStartScale, 1f, age / ImpactPopSeconds);
            }

            var settle = (age - ImpactPopSeconds) / (ImpactEnd - ImpactStart - ImpactPopSeconds);
            return ImpactContentCells * Mathf.Lerp(1f, 0.9f, settle);
        }

        /// <summary>
        /// The alpha stays at 0.80 during the pop, then falls linearly to zero over the same 0.19 s
        /// settle as the size.
        /// </summary>
        public static float ImpactAlpha(float t)
        {
            if (t < ImpactStart || t >= ImpactEnd)
            {
                return 0f;
            }

            var age = t - ImpactStart;
            if (age < ImpactPopSeconds)
            {
                return ImpactPeakAlpha;
            }

            var fade = (age - ImpactPopSeconds) / (ImpactEnd - ImpactStart - ImpactPopSeconds);
            return ImpactPeakAlpha * (1f - fade);
        }

        /// <summary>
        /// Converts visible art size into canvas size. For example, 1.2 cells of star needs a
        /// canvas of 1.2/0.88 ≈ 1.364 cells.
        /// </summary>
        public static float ImpactCanvas(float contentCells)
        {
            return contentCells / ImpactContentFraction;
        }

        /// <summary>
        /// The alpha holds at 0.85 until 0.1 s, then falls linearly. At t = 0.25, fade = 0.5, which
        /// gives 0.425.
        /// </summary>
        public static float RingAlpha(float t)
        {
            if (t < 0f || t >= RingEnd)
            {
                return 0f;
            }

            if (t < RingHoldEnd)
            {
                return RingPeakAlpha;
            }

            var fade = (t - RingHoldEnd) / (RingEnd - RingHoldEnd);
            return RingPeakAlpha * (1f - fade);
        }

        /// <summary>
        /// The size grows from 0.3 to 0.6 cells over 0.06 s. It then shrinks to 0.51 cells over the
        /// remaining 0.16 s.
        /// </summary>
        public static float SparkContentAt(float t)
        {
            if (t < SparkStart || t >= SparkEnd)
            {
                return 0f;
            }

            var age = t - SparkStart;
            if (age < SparkPopSeconds)
            {
                return SparkContentCells * Mathf.Lerp(SparkStartScale, 1f, age / SparkPopSeconds);
            }

            return SparkContentCells * Mathf.Lerp(1f, 0.85f, (age - SparkPopSeconds) / (SparkEnd - SparkStart - SparkPopSeconds));
        }

        public static float SparkAlpha(float t)
        {
            if (t < SparkStart || t >= SparkEnd)
            {
                return 0f;
            }

            var age = t - SparkStart;
            if (age < SparkPopSeconds)
            {
                return SparkPeakAlpha;
            }

            return SparkPeakAlpha * (1f - (age - SparkPopSeconds) / (SparkEnd - SparkStart - SparkPopSeconds));
        }

        /// <summary>
        /// Returns the head's eased fraction of the push path. It stays 0 until 0.10 s, reaches 0.5
        /// at t = 0.20 s, and holds at 1 from 0.30 s.
        /// </summary>
        public static float StreakHead(float t)
        {
            if (t <= PushStart)
            {
                return 0f;
            }

            return Smooth(Mathf.Clamp01((t - PushStart) / (PushRunEnd - PushStart)));
        }

        /// <summary>
        /// The fade-in takes DustStagger (0.05 s). The alpha then holds at 0.85 until the head
        /// stops at 0.30 s and fades to zero at 0.45 s.
        /// </summary>
        public static float StreakAlpha(float t)
        {
            if (t < PushStart || t >= PushEnd)
            {
                return 0f;
            }

            var age = t - PushStart;
            if (age < DustStagger)
            {
                return StreakPeakAlpha * age / DustStagger;
            }

            if (t < PushRunEnd)
            {
                return StreakPeakAlpha;
            }

            return StreakPeakAlpha * (1f - (t - PushRunEnd) / (PushEnd - PushRunEnd));
        }

        public static float StreakCanvasWidth(float lengthCells)
        {
            return lengthCells / StreakContentWidth;
        }

        public static float StreakCanvasHeight => StreakWidthCells / StreakContentHeight;

        /// <summary>
        /// For a 3-cell push at head 0.5, 1.5 is capped to 1.0 cell. At head 0.01 over 2 cells,
        /// 0.02 is raised to the DustStagger value of 0.05.
        /// </summary>
        public static float StreakLength(float head, float pushCells)
        {
            // The streak grows from a short nub with the distance covered, capped at its full length.
            return Mathf.Min(StreakLengthCells, Mathf.Max(DustStagger, head * pushCells));
        }

        /// <summary>
        /// A puff's own age. Puff 1 starts 0.05 s later than puff 0, so at t = 0.2 its life is 0.2
        /// − 0.15 = 0.05; a negative life means it has not started.
        /// </summary>
        public static float DustLife(int i, float t)
        {
            return t - (DustStart + i * DustStagger);
        }

        /// <summary>
        /// 0.50 − 0.10 − 0.05 = 0.35 s. The last puff runs from 0.15 s to 0.50 s.
        /// </summary>
        public static float DustSpan => DustEnd - DustStart - (DustCount - 1) * DustStagger;

        /// <summary>
        /// The puff grows linearly from 0.35 to 0.70 cells across its life.
        /// </summary>
        public static float DustContentAt(float life)
        {
            if (life < 0f || life >= DustSpan)
            {
                return 0f;
            }

            return Mathf.Lerp(DustStartCells, DustEndCells, life / DustSpan);
        }

        /// <summary>
        /// Ramps up over the first 20% of the life (0.07 s), then falls linearly. For example,
        /// settle 0.6 gives envelope 1 − 0.4/0.8 = 0.5, so alpha 0.30.
        /// </summary>
        public static float DustAlpha(float life)
        {
            if (life < 0f || life >= DustSpan)
            {
                return 0f;
            }

            const float fadeInFraction = 0.2f;
            var settle = life / DustSpan;
            var envelope = settle < fadeInFraction
                ? settle / fadeInFraction
                : 1f - (settle - fadeInFraction) / (1f - fadeInFraction);
            return DustPeakAlpha * envelope;
        }

        /// <summary>
        /// Even puffs drift left and odd puffs drift right, both rising. At the end of a life, the
        /// offset is (∓0.35, 0.25). The Max guard keeps the division finite.
        /// </summary>
        public static Vector2 DustOffset(int i, float life)
        {
            var progress = Mathf.Clamp01(life / Mathf.Max(DustSpan, 0.0001f));
            var side = i % 2 == 0 ? -1f : 1f;
            var x = side * DustSideCells * progress;
            var y = DustRiseCells * progress;
            return new Vector2(x, y);
        }

        /// <summary>
        /// The pop starts from DustEndCells (0.70) of full size: 0.98 cells grows to 1.4 over 0.08
        /// s, then settles to 1.26 cells by 0.50 s.
        /// </summary>
        public static float CollisionContentAt(float t)
        {
            if (t < CollisionStart || t >= CollisionEnd)
            {
                return 0f;
            }

            var age = t - CollisionStart;
            if (age < CollisionPopSeconds)
            {
                return CollisionContentCells * Mathf.Lerp(DustEndCells, 1f, age / CollisionPopSeconds);
            }

            return CollisionContentCells * Mathf.Lerp(1f, 0.9f, (age - CollisionPopSeconds) / (CollisionEnd - CollisionStart - CollisionPopSeconds));
        }

        /// <summary>
        /// The alpha holds at 0.85 during the pop, then falls linearly to zero over the remaining
        /// 0.24 s.
        /// </summary>
        public static float CollisionAlpha(float t)
        {
            if (t < CollisionStart || t >= CollisionEnd)
            {
                return 0f;
            }

            var age = t - CollisionStart;
            if (age < CollisionPopSeconds)
            {
                return CollisionPeakAlpha;
            }

            return CollisionPeakAlpha * (1f - (age - CollisionPopSeconds) / (CollisionEnd - CollisionStart - CollisionPopSeconds));
        }

        /// <summary>
        /// Each piece leaves along its own angle, spread from 20° to 160°; with 5 pieces these are
        /// 20, 55, 90, 125 and 160. The distance eases out to 0.8 cells over 0.18 s, then gravity
        /// pulls it down. For example, at age 0.28 s the drop is 0.5·3·0.1² = 0.015.
        /// </summary>
        public static Vector2 RubbleOffset(int i, float age)
        {
            if (age < 0f)
            {
                return Vector2.zero;
            }

            var angle = Mathf.Deg2Rad * Mathf.Lerp(SlashEndRoll, 160f, i / (float)(RubbleCount - 1));
            var flight = Mathf.Clamp01(age / RubbleFlySeconds);
            var fly = RubbleFlyCells * (1f - (1f - flight) * (1f - flight));
            var falling = Mathf.Max(0f, age - RubbleFlySeconds);
            var x = Mathf.Cos(angle) * fly;
            var y = Mathf.Sin(angle) * fly - 0.5f * RubbleFallPerSecondSquared * falling * falling;
            return new Vector2(x, y);
        }

        /// <summary>
        /// The rubble is opaque until 0.30 s into the collision. It then fades over the 0.02 s left
        /// before the collision window ends at 0.32 s.
        /// </summary>
        public static float RubbleAlpha(float age)
        {
            var end = CollisionEnd - CollisionStart;
            if (age < 0f || age >= end)
            {
                return 0f;
            }

            if (age < RubbleFadeStart)
            {
                return 1f;
            }

            return 1f - (age - RubbleFadeStart) / (end - RubbleFadeStart);
        }

        /// <summary>
        /// Each sparkle starts 0.02 s after the previous one.
        /// </summary>
        public static float SparkleLife(int i, float age)
        {
            return age - i * SparkleStagger;
        }

        /// <summary>
        /// Sparkles leave diagonally at 45, 135, 225 and 315 degrees. Each travels linearly out to
        /// 0.6 cells over 0.30 s, then stays there.
        /// </summary>
        public static Vector2 SparkleOffset(int i, float life)
        {
            if (life < 0f)
            {
                return Vector2.zero;
            }

            var angle = Mathf.Deg2Rad * (45f + i * 360f / SparkleCount);
            var radius = SparkleTravelCells * Mathf.Clamp01(life / SparkleLifeSeconds);
            return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
        }

        /// <summary>
        /// The alpha falls linearly from 1 to 0 over the sparkle's 0.30 s life.
        /// </summary>
        public static float SparkleAlpha(float life)
        {
            if (life < 0f || life >= SparkleLifeSeconds)
            {
                return 0f;
            }

            return 1f - life / SparkleLifeSeconds;
        }

        /// <summary>
        /// Reads the batch in order and keeps only events sourced by the caster. The first block or
        /// damage event against the target fixes impactCell. A later knockback or collision event
        /// overwrites the earlier one's cells or blocker. Other-target damage and collisions are
        /// collected once each.
        /// </summary>
        public static SweepingBlowOutcome Correlate(
            IReadOnlyList<ISimEvent> batch,
            EntityId caster,
            EntityId target)
        {
            var attackBlocked = false;
            var attackLanded = false;
            var knockbackApplied = false;
            var collided = false;
            var launchFrom = default(Cell);
            var launchTo = default(Cell);
            var blocker = KnockbackBlocker.Wall;
            // Collects caster basic-attack damage with a positive amount on any entity other than
            // the target or the caster itself.
            var splashCollided = new List<EntityId>();
            var pushedVictims = new List<EntityId>();
            // Set by whichever comes first, an AttackBlockedEvent or a DamageDealtEvent on the
            // target, so impactCell always comes from the earliest contact.
            var resolved = false;
            var impactCell = default(Cell);

            if (batch != null)
            {
                foreach (var evt in batch)
                {
                    switch (evt)
                    {
                        case AttackBlockedEvent blocked:
                            if (blocked.AttackerId.Equals(caster) && blocked.TargetId.Equals(target))
                            {
                                attackBlocked = true;
                                if (!resolved)
                                {
                                    resolved = true;
                                    impactCell = blocked.TargetCell;
                                }
                            }

                            break;

                        case KnockedBackEvent knockback:
                            if (knockback.SourceId.Equals(caster) && knockback.TargetId.Equals(target))
                            {
                                knockbackApplied = true;
                                launchFrom = knockback.From;
                                launchTo = knockback.To;
                            }

                            break;

                        case KnockbackCollisionEvent chokePoint:
                            if (chokePoint.SourceId.Equals(caster) && chokePoint.TargetId.Equals(target))
                            {
                                collided = true;
                                blocker = chokePoint.Blocker;
                            }
                            else if (chokePoint.SourceId.Equals(caster)
                                     && !chokePoint.TargetId.Equals(target)
                                     && !pushedVictims.Contains(chokePoint.TargetId))
                            {
                                // A second victim pressed into the ragdoll's path and stopped.
                                pushedVictims.Add(chokePoint.TargetId);
                            }

                            break;

                        case DamageDealtEvent damage:
                            // Only basic-attack damage on the target counts as landed. Unlike
                            // splash damage, a zero amount still counts.
                            if (damage.AttackerId.Equals(caster)
                                && damage.Source == DamageSource.BasicAttack
                                && damage.TargetId.Equals(target))
                            {
                                attackLanded = true;
                                if (!resolved)
                                {
                                    resolved = true;
                                    impactCell = damage.TargetCell;
                                }
                            }
                            else if (damage.AttackerId.Equals(caster)
                                     && damage.Source == DamageSource.BasicAttack
                                     && damage.Amount > 0
                                     && !damage.TargetId.Equals(target)
                                     && !damage.TargetId.Equals(caster)
                                     && !splashCollided.Contains(damage.TargetId))
                            {
                                splashCollided.Add(damage.TargetId);
                            }

                            break;
                    }
                }
            }

            // Any knockback or collision overrides a block. Otherwise the hit counts as blocked
            // when a block was seen or nothing landed, so a null or empty batch yields Blocked.
            attackBlocked = !knockbackApplied && !collided && (attackBlocked || !attackLanded);
            return new SweepingBlowOutcome(attackBlocked, knockbackApplied, launchFrom, launchTo, collided, blocker,
                splashCollided, resolved, impactCell, pushedVictims);
        }

        /// <summary>
        /// Smoothstep 3x² − 2x³. For example, 0.25 maps to 0.15625 and 0.5 maps to 0.5.
        /// </summary>
        private static float Smooth(float x)
        {
            return x * x * (3f - 2f * x);
        }
    }
}
