/*
 * Each LateUpdate turns this object to the camera rig's pitch and yaw so it faces the camera, and
 * does nothing while the rig is missing or not ready.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed class SpriteBillboard : MonoBehaviour
    {
        public const float GroundLiftWorldUnits = 0.1f;

        [Tooltip("Assigned by the editor scene-builder script. The camera rig this billboard orients against.")]
        public CameraRigController cameraRig;

        private void LateUpdate()
        {
            if (cameraRig == null || !cameraRig.IsReady) return;
            transform.rotation = Quaternion.Euler(cameraRig.PitchDegrees, cameraRig.YawDegrees, 0f);
        }
    }
}
