using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.U2D.Animation;
using Zalrotro.Simulation;
using System.Linq;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Drives the paint rig's walk-cycle playback: plays the Animator state
    /// for the current direction (RigPaintWalk_ + direction) with its speed
    /// scaled from the RO walk cycle (RoAnimationTiming.WalkCycleSeconds).</summary>
    public static class RigPaintMotionController
    {
        public const string WalkStatePrefix = "RigPaintWalk_";

        /// <summary>Mirrored directions share their source direction's clip
        /// (RigPaintRecolourController.MirrorSourceDirection); every other
        /// direction plays its own.</summary>
        public static string StateNameForDirection(string direction)
        {
            var clipDirection = RigPaintRecolourController.MirrorSourceDirection.TryGetValue(
                direction, out var mirrored) ? mirrored : direction;
            return WalkStatePrefix + clipDirection;
        }

        /// <summary>Speed multiplier for the looping walk clip at the given movement speed:
        /// the clip length divided by the RO walk cycle's duration.
        /// clipLengthSeconds &lt;= 0 falls back to a multiplier of 1.</summary>
        public static float WalkSpeedMultiplier(double cellsPerSecond, float clipLengthSeconds)
        {
            // Guards division by zero or a negative clip length from a clip that isn't loaded.
            if (clipLengthSeconds <= 0f)
            {
                return 1f;
            }

            // Example: 1000/150 cells per second gives 0.1 s per frame, an 0.8 s cycle; for a 1.6
            // s clip the speed is 2.
            return (float)(clipLengthSeconds / RoAnimationTiming.WalkCycleSeconds(cellsPerSecond));
        }

        /// <summary>Plays the direction's walk cycle.</summary>
        public static void PlayWalk(
            Animator animator,
            string direction,
            double cellsPerSecond,
            float clipLengthSeconds)
        {
            // Speed is set before Play so the first frame of the state already runs at the walk
            // cadence.
            animator.speed = WalkSpeedMultiplier(cellsPerSecond, clipLengthSeconds);
            animator.Play(StateNameForDirection(direction));
        }
    }
}
