using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.U2D.Animation;
using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Drives the paint rig's attack playback: plays the corresponding
    /// Animator state (RigPaintAttack_*) for a held-item set and direction.</summary>
    public static class RigPaintAttackController
    {
        public const string ClipPrefix = "RigPaintAttack_";

        /// <summary>Mirrored directions play their source direction's clip
        /// (RigPaintRecolourController.MirrorSourceDirection); every other
        /// direction plays its own.</summary>
        public static string StateName(string heldItemSet, string direction)
        {
            // Mirrored directions share their source's clip; e.g. with a mirror map entry for "E"
            // pointing at "W", held set "unarmed" facing "E" gives "RigPaintAttack_unarmed_W".
            var clipDirection = RigPaintRecolourController.MirrorSourceDirection.TryGetValue(
                direction, out var mirrored) ? mirrored : direction;
            return ClipPrefix + heldItemSet + "_" + clipDirection;
        }

        /// <summary>Plays the attack state at normal speed, first swapping in
        /// <paramref name="attackController"/> when one is given and not
        /// already assigned.</summary>
        public static void PlayAttack(
            Animator animator,
            RuntimeAnimatorController attackController,
            string heldItemSet,
            string direction)
        {
            // Only reassigning when different avoids resetting the Animator, since assigning
            // runtimeAnimatorController rebinds it; a null attackController keeps whatever
            // controller is already there.
            if (attackController != null && animator.runtimeAnimatorController != attackController)
            {
                animator.runtimeAnimatorController = attackController;
            }

            // Speed is forced to 1 because the walk playback scales animator.speed and that
            // scaling would otherwise carry over into the attack.
            animator.speed = 1f;
            animator.Play(StateName(heldItemSet, direction));
        }
    }
}
