/*
 * Converts polar placements around an effect's centre into local offsets and provides
 * camera-relative helpers for sorting and orienting billboards.
 */
using System;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public static class BlizzardVortexLayout
    {
        /// <summary>
        /// Angle 0 points along +Z and 90 along +X in the ground plane; the height goes straight
        /// into Y.
        /// </summary>
        public static Vector3 OffsetAt(float radius, float height, float angleDeg)
        {
            float radians = angleDeg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(radians) * radius, height, Mathf.Cos(radians) * radius);
        }

        /// <summary>
        /// Ignores height; an offset at right angles to the view counts as near.
        /// </summary>
        public static bool IsNearSide(Vector3 offset, Vector3 camForwardFlat)
        {
            return Dot(offset, camForwardFlat) <= 0f;
        }

        /// <summary>
        /// Motion shorter than 1e-4 returns 0 instead of an arbitrary direction.
        /// </summary>
        public static float ScreenRollDegrees(Vector2 screenNow, Vector2 screenNext)
        {
            Vector2 motion = screenNext - screenNow;
            if (motion.sqrMagnitude < 1E-08f)
            {
                return 0f;
            }

            return Mathf.Atan2(motion.y, motion.x) * 57.29578f;
        }

        /// <summary>
        /// A view straight up or down has almost no horizontal part, so +Z is used instead.
        /// </summary>
        public static Vector3 FlattenForward(Vector3 forward)
        {
            forward.y = 0f;
            if (!(forward.sqrMagnitude < 1E-06f))
            {
                return forward.normalized;
            }

            return Vector3.forward;
        }

        private static float Dot(Vector3 offset, Vector3 f)
        {
            return offset.x * f.x + offset.z * f.z;
        }
    }
}
