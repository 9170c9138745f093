using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The Star Mage look: <see cref="RoDirectionalSpriteAnimator"/>'s frame selection over the
    /// Star Mage action/direction frame set, for the watched entity — the local player, or a
    /// remote player's body on a rig built by <see cref="CharacterVisualRigFactory"/>. A
    /// debug-forced action holds one frame until cleared.
    /// </summary>
    public sealed class StarMageDirectionalSpriteAnimator : RoDirectionalSpriteAnimator
    {
        [Tooltip("The entity this body draws. Null (the default) means the local player (simulationRunner.LocalEntityId).")]
        public EntityId? watchedEntityId;

        private (string Action, int Direction, int Frame)? _forced;

        protected override EntityId WatchedId => watchedEntityId ?? base.WatchedId;

        protected override void Start()
        {
            // A rig built at run time gets its frames after Awake; they are read again here.
            if (actionFrames != null)
            {
                Awake();
            }

            base.Start();
        }

        /// <summary>Shows one frame of <paramref name="action"/> and holds it until <see cref="ClearDebugForce"/>.</summary>
        public void DebugForceAction(string action, int direction, int frame)
        {
            _forced = (action, direction, frame);
            if (spriteRenderer != null)
            {
                ApplyFrame(action, direction, frame);
            }
        }

        public void ClearDebugForce() => _forced = null;

        protected override void LateUpdate()
        {
            if (!_forced.HasValue)
            {
                base.LateUpdate();
            }
        }
    }
}
