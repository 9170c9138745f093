/*
 * Byte-sized area shapes taken by QueryUnitsInArea; Square is the zero default.
 */
using Zalrotro.Simulation.Snapshots;

namespace Zalrotro.Simulation.Grid
{
    public enum GroundEffectShape : byte
    {
        Square,
        Circle,
        EvenSquare,
    }
}
