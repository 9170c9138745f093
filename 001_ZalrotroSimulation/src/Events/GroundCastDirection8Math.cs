using System;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    public static class GroundCastDirection8Math
    {
        /// <summary>
        /// Snaps the direction from <paramref name="from"/> to <paramref name="to"/>
        /// to one of eight 45-degree sectors.
        /// </summary>
        public static GroundCastDirection8 Compute(Cell from, Cell to)
        {
            var dx = to.X - from.X;
            var dy = to.Y - from.Y;
            // Atan2(dx, dy) measures the angle from +Y toward +X, not the usual convention.
            var degrees = Math.Atan2(dx, dy) * (180.0 / Math.PI);
            if (degrees < 0)
            {
                degrees += 360;
            }

            // Rounding to the nearest 45 degrees, with midpoints rounded away from zero; the
            // modulo folds 360 back to sector 0.
            var sector = (int)Math.Round(degrees / 45, MidpointRounding.AwayFromZero) % 8;
            // The +4 rotates the sector half a turn to map onto the enum's numbering.
            return (GroundCastDirection8)((sector + 4) % 8);
        }
    }
}
