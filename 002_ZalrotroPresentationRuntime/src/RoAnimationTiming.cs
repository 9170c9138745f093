using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Pure frame-timing math for RO sprite animation: which walk/attack/cast/hurt
    /// frame index should be showing at a given time. Deliberately free of any
    /// UnityEngine surface so it's EditMode-testable directly.
    /// </summary>
    public static class RoAnimationTiming
    {
        public const int WalkFrameCount = 8;
        public const int AttackFrameCount = 5;
        public const int CastFrameCount = 6;
        public const int HurtFrameCount = 3;

        public const double HurtFrameDelaySeconds = 0.1;
        public const double CastFrameDelaySeconds = 0.1;
        public const double WalkBaseFrameDelaySeconds = 0.1;

        /// <summary>
        /// The reference move speed WalkBaseFrameDelaySeconds was authored at:
        /// 150ms per cell. A faster character's per-frame delay shrinks
        /// proportionally.
        /// </summary>
        private const double WalkDelayScaleReferenceMs = 150.0;

        /// <summary>
        /// How long the cast-release pose plays: every cast frame at the cast
        /// frame delay.
        /// </summary>
        public const double CastReleaseDurationSeconds = CastFrameCount * CastFrameDelaySeconds;

        /// <summary>
        /// Walk-cycle frame index for a movement speed: the faster the character,
        /// the quicker through its own 8 frames, anchored at 100ms/frame for a
        /// 150ms-per-cell move speed.
        /// cellsPerSecond &lt;= 0 falls back to the reference cadence.
        /// </summary>
        public static int WalkFrameIndex(double timeSeconds, double cellsPerSecond)
        {
            double frameDurationSeconds = WalkFrameDurationSeconds(cellsPerSecond);
            return WrappedIndex(timeSeconds, frameDurationSeconds, WalkFrameCount);
        }

        private static double WalkFrameDurationSeconds(double cellsPerSecond)
        {
            // Non-positive speed uses the 150 ms reference, giving the base 0.1 s per frame.
            double moveSpeedMs = cellsPerSecond > 0 ? 1000.0 / cellsPerSecond : WalkDelayScaleReferenceMs;
            // Frame delay scales linearly with ms per cell, e.g. 5 cells per second is 200 ms per
            // cell, giving 0.1*200/150 ≈ 0.133 s per frame.
            return (WalkBaseFrameDelaySeconds * moveSpeedMs) / WalkDelayScaleReferenceMs;
        }

        /// <summary>
        /// One full walk cycle's duration for a movement speed: all 8 walk frames
        /// at that speed's frame duration.
        /// </summary>
        public static double WalkCycleSeconds(double cellsPerSecond)
        {
            return WalkFrameDurationSeconds(cellsPerSecond) * WalkFrameCount;
        }

        /// <summary>
        /// Attack frame index from how long the current swing has been playing: 5
        /// frames spanning the attack interval (0.5s when the interval isn't
        /// positive), clamped to the last frame once elapsed exceeds the interval
        /// — RoDirectionalSpriteAnimator's own window closes at exactly this same
        /// interval, so the clamp is just defense in depth.
        /// </summary>
        public static int AttackFrameIndex(double elapsedSeconds, double attackIntervalSeconds)
        {
            // Example: a 1 s interval gives 0.2 s per frame; at 0.45 s elapsed the frame is 2.
            double frameDurationSeconds = (attackIntervalSeconds > 0 ? attackIntervalSeconds : 0.5) / AttackFrameCount;
            return ClampedIndex(elapsedSeconds, frameDurationSeconds, AttackFrameCount);
        }

        /// <summary>
        /// Cast hold pose: always the first cast frame.
        /// </summary>
        public static int CastHoldFrameIndex() => 0;

        /// <summary>
        /// Cast release pose: the cast frames played from the release's start,
        /// clamped to the last frame.
        /// </summary>
        public static int CastReleaseFrameIndex(double elapsedSeconds)
        {
            return ClampedIndex(elapsedSeconds, CastFrameDelaySeconds, CastFrameCount);
        }

        /// <summary>
        /// Hurt-clip frame index from how long the current hurt has been playing, clamped to the last
        /// of the 3 frames.
        /// </summary>
        public static int HurtFrameIndex(double elapsedSeconds)
        {
            return ClampedIndex(elapsedSeconds, HurtFrameDelaySeconds, HurtFrameCount);
        }

        private static int WrappedIndex(double elapsedSeconds, double frameDurationSeconds, int frameCount)
        {
            if (frameDurationSeconds <= 0 || frameCount <= 0)
            {
                return 0;
            }

            // Casting to int truncates toward zero, so negative times give negative remainders;
            // adding frameCount maps, e.g., -1 to 7.
            int index = (int)(elapsedSeconds / frameDurationSeconds) % frameCount;
            if (index < 0)
            {
                index += frameCount;
            }

            return index;
        }

        private static int ClampedIndex(double elapsedSeconds, double frameDurationSeconds, int frameCount)
        {
            if (frameDurationSeconds <= 0 || frameCount <= 0)
            {
                return 0;
            }

            // Truncation to int can overflow for very large elapsed/duration ratios; the clamp
            // below assumes values in range.
            int index = (int)(elapsedSeconds / frameDurationSeconds);
            if (index < 0)
            {
                index = 0;
            }

            if (index > frameCount - 1)
            {
                index = frameCount - 1;
            }

            return index;
        }
    }
}
