/*
 * A float point used to place positions between grid cells, including points interpolated along a
 * move.
 */
namespace Zalrotro.Simulation.Grid
{
    public readonly struct Vec2
    {
        public readonly float X;
        public readonly float Y;

        public Vec2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vec2 FromCell(Cell cell)
        {
            return new Vec2(cell.X, cell.Y);
        }

        /// <summary>
        /// Clamps t to the range 0 to 1, so the ends return exact cell coordinates. For example,
        /// going from (0,0) to (4,2) at t = 0.25 gives (1,0.5).
        /// </summary>
        public static Vec2 Lerp(Cell from, Cell to, float t)
        {
            if (t <= 0f)
            {
                return FromCell(from);
            }

            if (t >= 1f)
            {
                return FromCell(to);
            }

            return new Vec2(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t);
        }

        public override string ToString()
        {
            // Shows up to three decimals with trailing zeros dropped, for example (1.5,2), using
            // the current culture's number format.
            return string.Format("({0:0.###},{1:0.###})", X, Y);
        }
    }
}
