/*
 * Plain data for one mote: whether it is active, its angle, radius, height and alpha. Front is
 * true when the angle's sine is positive, for example at 90° but not at 270°.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public struct TemplarMote
    {
        public bool Active;

        public float AngleDegrees;

        public float RadiusCells;

        public float HeightCells;

        public float Alpha;

        public bool Front => Mathf.Sin(AngleDegrees * Mathf.Deg2Rad) > 0f;
    }
}
