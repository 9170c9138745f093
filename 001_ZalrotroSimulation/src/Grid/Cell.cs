using System;
using Zalrotro.Simulation.Combat;

namespace Zalrotro.Simulation.Grid
{
    /// <summary>Grid coordinate (column X, row Y), zero-based. Immutable, value-equal.</summary>
    public readonly struct Cell : IEquatable<Cell>
    {
        public readonly int X;
        public readonly int Y;

        public Cell(int x, int y)
        {
            X = x;
            Y = y;
        }

        public bool Equals(Cell other) => X == other.X && Y == other.Y;

        public override bool Equals(object? obj) => obj is Cell other && Equals(other);

        // Fixed arithmetic, NOT string.GetHashCode, so the value stays identical
        // across processes, runtimes and cultures.
        public override int GetHashCode() => X * 397 ^ Y;

        public static bool operator ==(Cell a, Cell b) => a.Equals(b);
        public static bool operator !=(Cell a, Cell b) => !a.Equals(b);

        public override string ToString() => $"({X},{Y})";

        /// <summary>
        /// Exclusive Chebyshev adjacency: both axes differ by no more than 1.
        /// THIS cell is false; cells two or more rows/columns apart are false;
        /// orthogonal and diagonal neighbours are true.
        /// </summary>
        public bool IsAdjacentTo(Cell other)
        {
            int dx = Math.Abs(X - other.X);
            int dy = Math.Abs(Y - other.Y);
            // Excludes the cell itself, so every cell has at most eight neighbours.
            return dx <= 1 && dy <= 1 && !(dx == 0 && dy == 0);
        }

        /// <summary>
        /// Chebyshev (max-axis) distance: the number of moves a unit takes to travel from
        /// this cell to <paramref name="other"/> with free diagonal movement. Diagonal
        /// neighbours are distance 1. Identical cells are distance 0.
        /// </summary>
        public int ChebyshevDistanceTo(Cell other)
            => Math.Max(Math.Abs(X - other.X), Math.Abs(Y - other.Y));
    }
}
