using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Keeps the fog band at a fixed offset from the camera's focus distance, the distance
    /// along the camera axis to the ground plane y = 0, so zooming does not change how much
    /// of the arena is fogged. The reference values are those of the parked camera.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class WardensCrossFog : MonoBehaviour
    {
        public float referenceFocusDistance = 62.5f;

        public float referenceFogStart = 70.0f;

        public float referenceFogEnd = 170.0f;

        /// <summary>
        /// When on, the reference distances are the MINIMUM the fog is allowed, so camera
        /// motion can only push fog FARTHER.
        /// </summary>
        public bool neverCloserThanReference;

        private void LateUpdate()
        {
            var camera = transform;
            var focusDist = referenceFocusDistance;
            // Only a camera looking down hits the ground plane; level or upward views keep the
            // reference focus distance.
            if (camera.forward.y < -0.01f)
            {
                // horizontal platform plane y = 0
                focusDist = camera.position.y / (-camera.forward.y);
            }

            // The start and end offsets stay constant. With the defaults, focus 62.5 gives 70/170,
            // and a zoom to focus 40 gives 47.5/147.5.
            var fogStart = focusDist + (referenceFogStart - referenceFocusDistance);
            var fogEnd = focusDist + (referenceFogEnd - referenceFocusDistance);
            if (neverCloserThanReference)
            {
                // The fog never comes nearer than the reference distances.
                fogStart = Mathf.Max(fogStart, referenceFogStart);
                // Each bound is clamped separately, so the band can narrow when only the start is
                // clamped.
                fogEnd = Mathf.Max(fogEnd, referenceFogEnd);
            }

            RenderSettings.fogStartDistance = fogStart;
            RenderSettings.fogEndDistance = fogEnd;
        }
    }
}
