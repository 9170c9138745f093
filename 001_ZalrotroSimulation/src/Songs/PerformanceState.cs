using System.Collections.Generic;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Songs
{
    /// On-unit state for the single performance a singer can have at a time.
    internal sealed class PerformanceState
    {
        public readonly string SongId;
        public readonly double StartedAtSeconds;
        public readonly double EndsAtSeconds;
        public readonly int RadiusCells;
        public readonly int DrainSp;
        public readonly double DrainEverySeconds;
        /// Each hole is a cell's offset from the singer's cell at the time it was punched.
        public readonly List<Cell> HoleOffsets = new List<Cell>();

        /// <summary>
        /// Counts drains already charged; the next due time is derived from it rather than stored.
        /// </summary>
        public int DrainsDone;

        /// When the next drain is due, counted from the start of the performance.
        public double NextDrainAtSeconds
        {
            get
            {
                // A zero or negative drain amount or period means no drain is ever due; the
                // negated comparison also treats NaN as no period.
                if (DrainSp <= 0 || !(DrainEverySeconds > 0d))
                {
                    return double.MaxValue;
                }
                // With a start at 10 s, a period of 2 s and 3 drains done, the next drain is due
                // at 10 + 4 × 2 = 18 s.
                return StartedAtSeconds + ((DrainsDone + 1) * DrainEverySeconds);
            }
        }

        public PerformanceState(
            string songId, double startedAtSeconds, double endsAtSeconds,
            int radiusCells, int drainSp, double drainEverySeconds)
        {
            SongId = songId;
            StartedAtSeconds = startedAtSeconds;
            EndsAtSeconds = endsAtSeconds;
            RadiusCells = radiusCells;
            DrainSp = drainSp;
            DrainEverySeconds = drainEverySeconds;
        }

        /// <summary>
        /// Linear scan; hole lists are small enough that the sorted order is not used for lookup.
        /// </summary>
        public bool HasHole(Cell offset)
        {
            for (var index = 0; index < HoleOffsets.Count; index++)
            {
                if (HoleOffsets[index].Equals(offset))
                {
                    return true;
                }
            }

            return false;
        }

        /// Punches the offset unless it is already open. Offsets are kept in a canonical order so the
        /// projected area does not depend on the order they were delivered in.
        public bool AddHole(Cell offset)
        {
            var insertAt = 0;
            for (; insertAt < HoleOffsets.Count; insertAt++)
            {
                var current = HoleOffsets[insertAt];
                if (current.Equals(offset))
                {
                    return false;
                }
                // Sorts by X, then Y, and inserts before the first larger offset, so a duplicate
                // is always met before the break.
                if (current.X > offset.X || (current.X == offset.X && current.Y > offset.Y))
                {
                    break;
                }
            }

            HoleOffsets.Insert(insertAt, offset);
            return true;
        }
    }
}
