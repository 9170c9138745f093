/*
 * Every LateUpdate, after Update and animation, passes its renderers to
 * KeyposeMountRig.RemapAnimatedOrders.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed class MountedOrderFollower : MonoBehaviour
    {
        public SpriteRenderer[] renderers;
        private void LateUpdate() { KeyposeMountRig.RemapAnimatedOrders(renderers); }
    }
}
