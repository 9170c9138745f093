/*
 * Computes the timing and placement values a renderer needs for a ground patch: spread-in scale
 * and alpha, expiry fade, bubble slots with per-frame bubble states, and ripple size and alpha.
 * Bubble layout depends only on the ground effect id: BubbleCountFor and BubbleSlots derive
 * everything from it, so the same id always yields the same slots. BubbleAt then turns a slot plus
 * the patch age into a frame, and its clock only starts once the spread-in has finished.
 * RippleTracker is the only stateful piece. It is stepped once per frame per unit to decide when a
 * footstep ripple spawns, and each ripple is then drawn with RippleDiameter and RippleAlpha.
 */
using System;
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Pure phase and placement math for the mud-snare ground patch:
    /// the spread-in, the expiry fade, seeded bubble slots with their
    /// grow / hold / pop cycle, and footstep ripples while a unit moves
    /// through a live cell.
    /// </summary>
    public static class MudsnarePatchPhases
    {
        public const float SpreadSeconds = 0.35f;
        public const float SpreadScaleStart = 0.3f;
        public const float ExpireFadeSeconds = 0.5f;
        /// <summary>
        /// The patch content fills this fraction of its canvas, so PatchCanvasCells divides by it;
        /// radius 1 gives a 3-cell footprint and a canvas of about 3.06 cells.
        /// </summary>
        public const float PatchContentFraction = 0.98f;

        public const int MinBubbles = 2;
        public const int MaxBubbles = 3;
        public const float BubbleMinSeparationCells = 1f;
        public const float BubbleEdgeInsetCells = 0.6f;
        /// <summary>
        /// Grow, hold and pop together take 1.9 s, below the 2 s floor BubbleAt puts on the period,
        /// so each cycle ends with at least 0.1 s of rest.
        /// </summary>
        public const float BubbleGrowSeconds = 1.2f;
        public const float BubbleHoldSeconds = 0.5f;
        public const float BubblePopSeconds = 0.2f;
        public const float BubbleMinPeriodSeconds = 2.5f;
        public const float BubbleMaxPeriodSeconds = 3.5f;
        /// <summary>
        /// Growth runs from the min to the max content size, and a popping bubble spans 0.8 to 1.0
        /// of the pop size.
        /// </summary>
        public const float BubbleMaxContentCells = 0.85f;
        public const float BubbleMinContentCells = 0.2f;
        public const float BubblePopContentCells = 1f;

        /// <summary>
        /// Each ripple lives 0.8 s while widening from 0.5 to 1 cell and fading from alpha 0.5, and
        /// a tracker allows at most one about every 0.4 s.
        /// </summary>
        public const float RippleIntervalSeconds = 0.4f;
        public const float RippleLifeSeconds = 0.8f;
        public const float RippleStartDiameterCells = 0.5f;
        public const float RippleEndDiameterCells = 1f;
        public const float RippleStartAlpha = 0.5f;
        public const float RippleAdditiveGain = 1.2f;
        public const float TeamEdgeThicknessCells = 0.08f;
        /// <summary>
        /// A unit counts as moving when it has travelled at least 0.05 cells between samples taken
        /// every 0.1 s.
        /// </summary>
        public const float RippleMoveThresholdCells = 0.05f;
        public const float RippleSampleSeconds = 0.1f;

        /// <summary>Cells across the square footprint of the given radius.</summary>
        public static float FootprintSide(int radiusCells) => 2 * radiusCells + 1;

        /// <summary>Sprite canvas size so its content covers the footprint.</summary>
        public static float PatchCanvasCells(int radiusCells)
            => FootprintSide(radiusCells) / PatchContentFraction;

        /// <summary>
        /// Linear 0 → 1 over SpreadSeconds, clamped at both ends, so negative times give 0.
        /// </summary>
        public static float SpreadProgress(float t)
        {
            if (t <= 0f) return 0f;
            if (t >= SpreadSeconds) return 1f;
            return t / SpreadSeconds;
        }

        /// <summary>SpreadScaleStart → 1 with a quadOut ease over the spread.</summary>
        public static float SpreadScale(float t)
        {
            float p = SpreadProgress(t);
            // Quad ease-out: at p = 0.5 eased is 0.75, so the scale is 0.3 + 0.7 × 0.75 = 0.825;
            // at p = 1 it is exactly 1 because 0.3 + 0.7 = 1.
            float eased = 1f - (1f - p) * (1f - p);
            return SpreadScaleStart + 0.7f * eased;
        }

        public static float SpreadAlpha(float t) => SpreadProgress(t);

        /// <summary>
        /// Full alpha at or before expiry, then linear to 0 over 0.5 s; 0.25 s after expiry gives
        /// 0.5.
        /// </summary>
        public static float ExpireAlpha(float secondsSinceExpiry)
        {
            if (secondsSinceExpiry <= 0f) return 1f;
            if (secondsSinceExpiry >= ExpireFadeSeconds) return 0f;
            return 1f - secondsSinceExpiry / ExpireFadeSeconds;
        }

        /// <summary>
        /// Hash clears the sign bit, so the modulo is 0 or 1 and the count is MinBubbles or
        /// MinBubbles + 1.
        /// </summary>
        public static int BubbleCountFor(int groundEffectId)
            => MinBubbles + Hash(groundEffectId, 0) % 2;

        /// <summary>
        /// Deterministic bubble positions (cells from the patch center) for one
        /// ground effect. Candidates on erased cells or too close to an
        /// accepted slot are skipped; at most 80 candidates are tried.
        /// </summary>
        public static List<BubbleSlot> BubbleSlots(int groundEffectId, int radiusCells, Func<int, int, bool> isErased = null)
        {
            var slots = new List<BubbleSlot>();
            int wanted = BubbleCountFor(groundEffectId);
            // Largest offset from the center along each axis: the footprint half-width minus the
            // edge inset, e.g. radius 2 gives 2.5 − 0.6 = 1.9. Radius 0 would give −0.1, so it is
            // raised to a tiny positive reach and bubbles sit at the center.
            float reach = radiusCells + 0.5f - BubbleEdgeInsetCells;
            if (reach <= 0f) reach = 0.01f;
            // The seed comes from the id and is truncated to 32 bits, so the same id always
            // replays the same sequence.
            uint state = (uint)(groundEffectId * 2654435761L + 12345L);
            // The loop stops after 80 attempts even if fewer slots fit, so a small or mostly
            // erased patch can return fewer bubbles, or none.
            for (int attempt = 0; attempt < 80 && slots.Count < wanted; attempt++)
            {
                // Four values are drawn per attempt before any rejection, so skipped candidates
                // advance the state the same way and the layout depends only on the id, radius and
                // erased set.
                float x = (Next(ref state) * 2f - 1f) * reach;
                float y = (Next(ref state) * 2f - 1f) * reach;
                float period = BubbleMinPeriodSeconds + Next(ref state) * (BubbleMaxPeriodSeconds - BubbleMinPeriodSeconds);
                float jitter = Next(ref state) * 0.4f;
                // The candidate is rounded to its nearest cell before the erased check; with no
                // callback every cell counts as live.
                if (isErased != null && isErased((int)Math.Floor(x + 0.5f), (int)Math.Floor(y + 0.5f))) continue;

                // Rejects candidates closer than one cell to any accepted slot, comparing squared
                // distances to avoid a square root.
                bool clear = true;
                foreach (BubbleSlot other in slots)
                {
                    float dx = other.X - x;
                    float dy = other.Y - y;
                    if (dx * dx + dy * dy < BubbleMinSeparationCells * BubbleMinSeparationCells)
                    {
                        clear = false;
                        break;
                    }
                }
                if (clear)
                {
                    // Delays are staggered by acceptance order: the first slot starts 0.3–0.7 s
                    // after the spread, the second 1.1–1.5 s, the third 1.9–2.3 s.
                    slots.Add(new BubbleSlot
                    {
                        X = x,
                        Y = y,
                        PeriodSeconds = period,
                        StartDelaySeconds = 0.3f + 0.8f * slots.Count + jitter,
                    });
                }
            }
            return slots;
        }

        /// <summary>Bubble state at the given patch age: rest until its
        /// delay, then a repeating grow → hold → pop → rest cycle.</summary>
        public static BubbleFrame BubbleAt(BubbleSlot slot, float secondsSinceSpawn)
        {
            float age = secondsSinceSpawn - SpreadSeconds - slot.StartDelaySeconds;
            if (age < 0f) return new BubbleFrame { Phase = BubblePhase.Rest };
            // The period has a 2 s floor so the 1.9 s grow–hold–pop sequence always fits. Example:
            // period 3 and age 1.5 give cycle 1.5, which is past the 1.2 s grow, landing 0.3 s
            // into hold with progress 0.6.
            float period = Math.Max(slot.PeriodSeconds, 2f);
            float cycle = age % period;
            if (cycle < BubbleGrowSeconds)
            {
                float p = cycle / BubbleGrowSeconds;
                // Smoothstep easing of size; alpha reaches full a quarter of the way through the
                // grow.
                float eased = p * p * (3f - 2f * p);
                return new BubbleFrame
                {
                    Phase = BubblePhase.Grow,
                    Progress = p,
                    ContentCells = BubbleMinContentCells + (BubbleMaxContentCells - BubbleMinContentCells) * eased,
                    Alpha = Math.Min(1f, p * 4f),
                };
            }
            cycle -= BubbleGrowSeconds;
            if (cycle < BubbleHoldSeconds)
            {
                return new BubbleFrame
                {
                    Phase = BubblePhase.Hold,
                    Progress = cycle / BubbleHoldSeconds,
                    ContentCells = BubbleMaxContentCells,
                    Alpha = 1f,
                };
            }
            cycle -= BubbleHoldSeconds;
            if (cycle < BubblePopSeconds)
            {
                // Over 0.2 s the pop swells from 0.8 to 1.0 of the pop size while alpha falls from
                // 1 to 0.
                float p = cycle / BubblePopSeconds;
                return new BubbleFrame
                {
                    Phase = BubblePhase.Pop,
                    Progress = p,
                    ContentCells = BubblePopContentCells * (0.8f + 0.2f * p),
                    Alpha = 1f - p,
                };
            }
            // The rest of the period after the pop.
            return new BubbleFrame { Phase = BubblePhase.Rest };
        }

        public static float RippleDiameter(float age)
        {
            // Age is clamped to the life, so an expired ripple stays at 1 cell; at 0.4 s the
            // diameter is 0.75.
            float p = Clamp01(age / RippleLifeSeconds);
            return RippleStartDiameterCells + (RippleEndDiameterCells - RippleStartDiameterCells) * p;
        }

        public static float RippleAlpha(float age)
            => RippleStartAlpha * (1f - Clamp01(age / RippleLifeSeconds));

        private static int Hash(int a, int b)
        {
            // Integer multiply-xor mix; overflow wraps, and the final mask clears the sign bit so
            // the result is never negative.
            int h = a * 73856093 ^ b * 19349663;
            int m = (h ^ (int)((uint)h >> 13)) * 1540483477;
            return (m ^ (int)((uint)m >> 15)) & int.MaxValue;
        }

        private static float Next(ref uint state)
        {
            // A 32-bit linear congruential step; the top 24 bits of the new state are divided by
            // 2^24 to give a float in [0, 1).
            state = state * 1664525u + 1013904223u;
            return ((state >> 8) & 0xFFFFFFu) / 16777216f;
        }

        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        /// <summary>Samples a unit's position every RippleSampleSeconds and
        /// reports when a new ripple should spawn under a moving unit.</summary>
        public sealed class RippleTracker
        {
            /// <summary>
            /// Position at the last sample; movement is measured against it, not against the
            /// previous frame.
            /// </summary>
            private float _refX;
            private float _refY;
            private float _sinceSample;
            /// <summary>
            /// Time left before another ripple may spawn; it keeps counting down even while the
            /// unit is outside a live cell.
            /// </summary>
            private float _cooldown;
            private bool _hasRef;
            private bool _moving;

            public bool IsMoving => _moving;

            public bool Step(float x, float y, float dt, bool insideLiveCell)
            {
                // The first call only records the start position, so a unit is not moving until a
                // later sample shows displacement.
                if (!_hasRef)
                {
                    _refX = x;
                    _refY = y;
                    _hasRef = true;
                    _sinceSample = 0f;
                    _moving = false;
                }
                // Frame times accumulate until a sample is due; between samples the moving flag
                // keeps its last value.
                _sinceSample += dt;
                if (_sinceSample >= RippleSampleSeconds)
                {
                    float dx = x - _refX;
                    float dy = y - _refY;
                    _moving = dx * dx + dy * dy >= RippleMoveThresholdCells * RippleMoveThresholdCells;
                    _refX = x;
                    _refY = y;
                    _sinceSample = 0f;
                }
                if (_cooldown > 0f) _cooldown -= dt;
                // Fires on the step where the cooldown has reached zero or below, then re-arms it,
                // so a unit moving steadily through live cells gets a ripple roughly every 0.4 s.
                if (!insideLiveCell || !_moving || _cooldown > 0f) return false;
                _cooldown = RippleIntervalSeconds;
                return true;
            }
        }

        /// <summary>
        /// One sampled bubble state; Progress is 0–1 within the current phase, and Rest frames
        /// leave every number at 0.
        /// </summary>
        public struct BubbleFrame
        {
            public BubblePhase Phase;
            public float ContentCells;
            public float Alpha;
            public float Progress;
        }

        public enum BubblePhase
        {
            Rest = 0,
            Grow = 1,
            Hold = 2,
            Pop = 3,
        }

        public struct BubbleSlot
        {
            /// <summary>
            /// Offset from the patch center in cells, drawn within ±reach on each axis.
            /// </summary>
            public float X;
            public float Y;
            public float PeriodSeconds;
            public float StartDelaySeconds;
        }
    }
}
