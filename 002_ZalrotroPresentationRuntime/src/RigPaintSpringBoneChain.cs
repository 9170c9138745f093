using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.U2D.Animation;
using Zalrotro.Simulation;
using System.Linq;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Runtime secondary motion for the paint rig: a damped spring simulated in
    /// Play mode. A body part hung on a joint with this component trails its parent's
    /// rotation: <see cref="Tick"/> reads the parent's angular velocity, springs the part's
    /// own rotation toward a gravity-leaning target (overshoot + settle at
    /// <see cref="Stiffness"/> / <see cref="Damping"/>), and keeps the PIVOT planted at
    /// <see cref="JointLocal"/> — rotating about its own transform origin would drag the
    /// attached part off the joint.</summary>
    public sealed class RigPaintSpringBoneChain : MonoBehaviour
    {
        public float Stiffness = 16f;
        public float Damping = 0.82f;
        public float GravityDeg = 2f;
        public float MaxAngleDeg = 26f;
        public float VelocityReactionSeconds = 0.05f;
        public Vector2 JointLocal;

        /// <summary>Per-direction pivot table: <c>JointsByDirection[i]</c> is the pivot
        /// for source direction <c>JointDirections[i]</c>, read back by
        /// <see cref="SetDirection"/>.</summary>
        public string[] JointDirections = new string[0];
        public Vector2[] JointsByDirection = new Vector2[0];

        /// <summary>Pins this component to <paramref name="sourceDirection"/>'s own pivot
        /// and resets the transient spring state along with the pose — the next
        /// <see cref="Tick"/> re-initializes from the parent's current angle.
        /// An unknown direction or empty table keeps the current pivot.</summary>
        public void SetDirection(string sourceDirection)
        {
            // Arrays are matched by index and iteration stops at the shorter one, so an unpaired
            // trailing direction is ignored.
            if (JointDirections != null && JointsByDirection != null)
            {
                for (int i = 0; i < JointDirections.Length && i < JointsByDirection.Length; ++i)
                {
                    if (JointDirections[i] == sourceDirection)
                    {
                        JointLocal = JointsByDirection[i];
                        break;
                    }
                }
            }

            // Clearing the pose and _initialized makes the next Tick restart from the new pivot
            // without swinging from the old direction's angle.
            _initialized = false;
            transform.localRotation = Quaternion.identity;
            transform.localPosition = Vector3.zero;
        }

        private float _currentAngleDeg;
        private float _angularVelocityDegPerSec;
        private float _lastParentAngleDeg;
        private bool _initialized;

        /// <summary>Resolved current displacement (degrees about Z) — test observability.</summary>
        public float CurrentAngleDeg => _currentAngleDeg;

        private void OnEnable()
        {
            // Re-enabling re-seeds from the parent's current angle; a stale _lastParentAngleDeg
            // would otherwise produce a huge one-frame velocity.
            _initialized = false;
        }

        /// <summary>Runs after the Animator has posed the parent this frame, so the spring
        /// reads the current-frame parent angle.</summary>
        private void LateUpdate()
        {
            Tick(Time.deltaTime);
        }

        /// <summary>Advances the spring one frame with an explicit delta — EditMode
        /// observability without wall-clock waits (a non-positive delta is a no-op).</summary>
        public void Tick(float deltaTime)
        {
            if (deltaTime <= 0f)
            {
                return;
            }

            // Unity reports euler z in [0, 360); normalizing to [-180, 180] keeps the reference
            // angle signed.
            float parentAngle = transform.parent != null
                ? NormalizeDeg(transform.parent.localEulerAngles.z)
                : 0f;

            if (!_initialized)
            {
                // Start at rest on the gravity pose with the parent's CURRENT facing
                // as reference — no first-frame jolt, no spin-up from zero.
                _lastParentAngleDeg = parentAngle;
                // Clamped so a GravityDeg beyond MaxAngleDeg can't start the part outside the
                // swing window.
                _currentAngleDeg = Mathf.Clamp(GravityDeg, -MaxAngleDeg, MaxAngleDeg);
                _angularVelocityDegPerSec = 0f;
                _initialized = true;
            }

            // DeltaAngle wraps the parent's frame-to-frame change into (-180, 180], so an
            // euler angle crossing the 0/360 seam doesn't produce a phantom velocity.
            float parentAngularVelocityDeg = Mathf.DeltaAngle(_lastParentAngleDeg, parentAngle) / deltaTime;
            _lastParentAngleDeg = parentAngle;

            // Target = gravity lean opposing the parent's own angular velocity, capped to
            // the swing window so a sharp turn reads as trailing, not a full flick.
            float target = Mathf.Clamp(
                -parentAngularVelocityDeg * VelocityReactionSeconds
                + GravityDeg,
                -MaxAngleDeg, MaxAngleDeg);

            float angularAcceleration = (target - _currentAngleDeg) * Stiffness;
            _angularVelocityDegPerSec += angularAcceleration * deltaTime;
            // Damping is per 60 Hz frame; raising it to deltaTime*60 gives the same decay per
            // second at any frame rate, e.g. 0.82^2 at 30 Hz.
            _angularVelocityDegPerSec *= Mathf.Pow(
                Mathf.Clamp01(Damping), deltaTime * 60f); // frame-rate invariant landing
            // Clamping the angle without zeroing the velocity lets the spring press against the
            // limit and then ease back.
            _currentAngleDeg = Mathf.Clamp(
                _currentAngleDeg + _angularVelocityDegPerSec * deltaTime,
                -MaxAngleDeg, MaxAngleDeg);

            transform.localRotation = Quaternion.Euler(0f, 0f, _currentAngleDeg);

            // Rotation about self leaves the origin fixed — shift by the pivot's own swing so
            // the joint stays planted where the part attaches (pivot path: p - R*p).
            transform.localPosition = JointPivotPosition(JointLocal, _currentAngleDeg);
        }

        private static Vector3 JointPivotPosition(Vector2 joint, float rotationDeg)
        {
            // Explicit cos/sin rotation of the joint point.
            float rad = rotationDeg * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad);
            float sin = Mathf.Sin(rad);
            Vector2 rotated = new Vector2(
                cos * joint.x - sin * joint.y,
                sin * joint.x + cos * joint.y);
            // Offset is p - R*p, so rotating about the origin and then translating keeps the joint
            // point p fixed; a zero JointLocal gives no offset.
            Vector2 pivot = new Vector2(joint.x - rotated.x, joint.y - rotated.y);
            return new Vector3(pivot.x, pivot.y, 0f);
        }

        private static float NormalizeDeg(float deg)
        {
            // C# % keeps the sign of the dividend, so negatives are handled by the second check,
            // e.g. -270 gives 90.
            deg %= 360f;
            if (deg > 180f)
            {
                deg -= 360f;
            }
            if (deg < -180f)
            {
                deg += 360f;
            }
            return deg;
        }
    }
}
