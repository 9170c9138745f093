using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    // One orb's per-frame state: a presentation-only visual extension drawn around its caster.
    public struct SpiritOrbPose
    {
        /// <summary>
        /// Identifies the orb across frames so its state can carry over.
        /// </summary>
        public int Id;
        // Caster-local space: +z is the caster's Forward, +y the level Up.
        public Vector3 Offset;
        // Radians about the caster's Forward axis.
        public float Angle;
        // Whether the orb draws in front of the caster.
        public bool Front;
        /// <summary>
        /// Size multiplier on the orb's base size.
        /// </summary>
        public float Scale;
        // The orb's own alpha.
        public float Alpha;
        /// <summary>
        /// Red, White and Gold weight the orb's color mix.
        /// </summary>
        public float Red;
        public float White;
        public float Gold;
        /// <summary>
        /// PopAlpha and PopScale drive the brief pop on appearing or leaving.
        /// </summary>
        public float PopAlpha;
        public float PopScale;
        public float TrailAlpha;
        // The trail's elongation along its direction of travel; 1.0 is round.
        public float TrailStretch;
        /// <summary>
        /// The streak fades independently of the trail.
        /// </summary>
        public float StreakAlpha;
        // Radians about the caster's Forward: orients the streak along the direction of travel.
        public float StreakRoll;
        // The orb is on its way out.
        public bool Leaving;
    }
}
