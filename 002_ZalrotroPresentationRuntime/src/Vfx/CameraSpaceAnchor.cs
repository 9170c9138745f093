/*
 * Places attachment points for shield and blade visuals relative to a ground position. Only the
 * camera yaw is used, so sideways offsets stay screen-aligned while heights stay world-up; all
 * distances are in cells.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public static class CameraSpaceAnchor
    {
        public const float ShieldRightCells = -0.35f;

        public const float ShieldUpCells = 0.9f;

        public const float BladeRightCells = 0.45f;

        public const float BladeBaseUpCells = 0.6f;

        public const float BladeTipUpCells = 2.1f;

        public const float BladeTipLeanCells = 0.1f;

        /// <summary>
        /// Yaw 0 gives +X; other yaws rotate it around the world up axis.
        /// </summary>
        public static Vector3 Right(float yawDegrees)
        {
            return Quaternion.Euler(0f, yawDegrees, 0f) * Vector3.right;
        }

        public static Vector3 TowardCamera(float yawDegrees)
        {
            return Quaternion.Euler(0f, yawDegrees, 0f) * Vector3.back;
        }

        public static Vector3 Offset(Vector3 ground, float yawDegrees, float rightCells, float upCells)
        {
            return ground + Right(yawDegrees) * rightCells + Vector3.up * upCells;
        }

        /// <summary>
        /// A negative right offset puts the shield to the left of the anchor as seen along the yaw.
        /// </summary>
        public static Vector3 ShieldPoint(Vector3 ground, float yawDegrees)
        {
            return Offset(ground, yawDegrees, ShieldRightCells, ShieldUpCells);
        }

        public static void BladeLine(Vector3 ground, float yawDegrees, out Vector3 grip, out Vector3 tip)
        {
            grip = Offset(ground, yawDegrees, BladeRightCells, BladeBaseUpCells);
            // 0.55 equals BladeRightCells plus BladeTipLeanCells, so the blade leans 0.1 cells
            // outward over its 1.5-cell rise.
            tip = Offset(ground, yawDegrees, 0.55f, BladeTipUpCells);
        }

        /// <summary>
        /// t 0 is the grip and 1 the tip; values outside that range are clamped.
        /// </summary>
        public static Vector3 BladePoint(Vector3 ground, float yawDegrees, float t)
        {
            CameraSpaceAnchor.BladeLine(ground, yawDegrees, out var grip, out var tip);
            return Vector3.Lerp(grip, tip, Mathf.Clamp01(t));
        }
    }
}
