/*
 * Lays out Unearth spike sprites over a square footprint of cells as pure math. BaseSlots draws a
 * seeded, repeatable set of jittered candidate slots. Generate reruns it with the same seed and
 * filters those slots against erased cells and unit positions. Blocked drops a slot that crowds a
 * unit or sits in a strip just in front of it. IsBehindEveryNearbyUnit then picks each kept slot's
 * sorting order. The order of Rng draws in BaseSlots fixes every slot's values, so reordering
 * those draws changes every layout.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Shape-and-Place placement for Unearth: spikes erupt in the footprint cells. Pure geometry,
    /// testable without Unity or sprites. Splits into the seeded base lattice (Shape) and the
    /// place filtering (Place) so the filter is verified independently of the random geometry.
    ///
    /// Depth rule (Place): a spike stands BEHIND every unit it stands near, judged from the
    /// camera's forward direction; in front of a unit it would hide, it is dropped; a spike is
    /// never placed inside a unit.
    /// </summary>
    public static class UnearthSpikeLayout
    {
        /// <summary>
        /// A footprint with fewer cells than MinSlots gets one slot per cell: radius 1 gives 9
        /// cells and 9 slots, while radius 2 gives 25 cells and 12 to 16 slots.
        /// </summary>
        public const int MinSlots = 12;
        public const int MaxSlots = 16;
        public const int VariantCount = 4;
        public const float MinHeightCells = 0.45f;
        public const float MaxHeightCells = 0.9f;
        public const float UnitClearanceCells = 0.6f;
        public const float InFrontCells = 1.2f;
        public const float InFrontHalfWidthCells = 0.75f;
        public const float NearbyCells = 2f;
        public const int BehindSortingOrder = -1;
        public const int FrontSortingOrder = 5;

        /// <summary>
        /// X and Y are cell-space coordinates after jitter. Stagger lies in [0, 1).
        /// </summary>
        public readonly struct Slot
        {
            public readonly float X;
            public readonly float Y;
            public readonly float HeightCells;
            public readonly int Variant;
            public readonly int DustVariant;
            public readonly int SortingOrder;
            public readonly float Stagger;

            public Slot(float x, float y, float heightCells, int variant, int dustVariant, int sortingOrder, float stagger)
            {
                X = x;
                Y = y;
                HeightCells = heightCells;
                Variant = variant;
                DustVariant = dustVariant;
                SortingOrder = sortingOrder;
                Stagger = stagger;
            }
        }

        public static List<Slot> BaseSlots(int seed, Cell centre, int radiusCells)
        {
            var rng = new Rng(seed);
            int side = (radiusCells * 2) + 1;
            int cells = side * side;
            int count = Math.Min(cells, MinSlots + (int)(rng.Next01() * 5f)); // 12..16 inclusive
            if (count > MaxSlots)
            {
                count = MaxSlots;
            }

            // This is a partial Fisher–Yates shuffle. Only the first count entries are shuffled,
            // which gives count distinct cells with no repeats.
            var order = new int[cells];
            for (int i = 0; i < cells; i++)
            {
                order[i] = i;
            }
            for (int i = 0; i < count; i++)
            {
                // j lies in [i, cells); the clamp keeps it a valid index.
                int j = i + (int)(rng.Next01() * (cells - i));
                if (j >= cells)
                {
                    j = cells - 1;
                }
                (order[i], order[j]) = (order[j], order[i]);
            }

            var slots = new List<Slot>(count);
            for (int i = 0; i < count; i++)
            {
                int cellIndex = order[i];
                // Indices are row-major from the footprint's low corner. For example, index 5 with
                // side 3 gives column 2 and row 1, which is (centre.X + 1, centre.Y).
                int x = centre.X - radiusCells + (cellIndex % side);
                int y = centre.Y - radiusCells + (cellIndex / side);
                // Jitter stays within ±0.35, under half a cell, so rounding in Generate maps the
                // slot back to its source cell.
                float ox = (x + ((rng.Next01() - 0.5f) * 0.7f));
                float oy = (y + ((rng.Next01() - 0.5f) * 0.7f));
                float height = MinHeightCells + (rng.Next01() * (MaxHeightCells - MinHeightCells));
                // Next01 is below 1, so the variant is 0 to 3; the Min only guards that range.
                int variant = Math.Min(VariantCount - 1, (int)(rng.Next01() * VariantCount));
                int dust = rng.Next01() < 0.5f ? 0 : 1;
                float stagger = rng.Next01();
                // The sorting order -1 is a placeholder; Generate replaces it.
                slots.Add(new Slot(ox, oy, height, variant, dust, -1, stagger));
            }
            return slots;
        }

        public static List<Slot> Generate(
            int seed,
            Cell centre,
            int radiusCells,
            ICollection<Cell> erasedCells,
            IReadOnlyList<(float X, float Y)> units,
            float cameraForwardX,
            float cameraForwardY)
        {
            // Normalising lets along and lateral in Blocked be measured in cells.
            Normalize(ref cameraForwardX, ref cameraForwardY);
            var filtered = new List<Slot>();
            foreach (Slot s in BaseSlots(seed, centre, radiusCells))
            {
                // Rounds half up to the slot's cell so it can be checked against erasedCells.
                var cell = new Cell((int)Math.Floor(s.X + 0.5f), (int)Math.Floor(s.Y + 0.5f));
                if (erasedCells != null && erasedCells.Contains(cell))
                {
                    continue;
                }
                if (Blocked(s.X, s.Y, units, cameraForwardX, cameraForwardY))
                {
                    continue;
                }
                int order = IsBehindEveryNearbyUnit(s.X, s.Y, units, cameraForwardX, cameraForwardY)
                    ? BehindSortingOrder
                    : FrontSortingOrder;
                filtered.Add(new Slot(s.X, s.Y, s.HeightCells, s.Variant, s.DustVariant, order, s.Stagger));
            }
            return filtered;
        }

        public static bool Blocked(float x, float y, IReadOnlyList<(float X, float Y)> units, float fx, float fy)
        {
            if (units == null)
            {
                return false;
            }
            foreach ((float X, float Y) u in units)
            {
                float dx = x - u.X;
                float dy = y - u.Y;
                // 0.36 is UnitClearanceCells squared, so this drops any slot within 0.6 cells of a
                // unit.
                if ((dx * dx) + (dy * dy) < 0.36f)
                {
                    return true;
                }
                // along is positive when the spike lies beyond the unit along the camera forward.
                // lateral is the perpendicular offset.
                float along = (dx * fx) + (dy * fy);
                float lateral = (dx * -fy) + (dy * fx);
                // For example, with forward (0,1), a unit at (0,0) and a spike at (0.3,-1), along
                // is -1 and lateral is -0.3, so the spike is blocked.
                if (along < 0 && -along <= InFrontCells && Math.Abs(lateral) <= InFrontHalfWidthCells)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsBehindEveryNearbyUnit(float x, float y, IReadOnlyList<(float X, float Y)> units, float fx, float fy)
        {
            if (units == null)
            {
                return true;
            }
            foreach ((float X, float Y) u in units)
            {
                float dx = x - u.X;
                float dy = y - u.Y;
                // 4 is NearbyCells squared; units more than 2 cells away have no say.
                if ((dx * dx) + (dy * dy) > 4f)
                {
                    continue;
                }
                float along = (dx * fx) + (dy * fy);
                // A single nearby unit with the spike on its camera side gives the slot
                // FrontSortingOrder. No units, or none nearby, gives BehindSortingOrder.
                if (along < 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static void Normalize(ref float x, ref float y)
        {
            float len = (float)Math.Sqrt((x * x) + (y * y));
            // A near-zero vector falls back to (0,1) instead of dividing by zero.
            if (len < 0.0001f)
            {
                x = 0;
                y = 1;
                return;
            }
            x /= len;
            y /= len;
        }

        private struct Rng
        {
            private uint _s;

            public Rng(int seed)
            {
                _s = (uint)(seed * -1640531535) + 0x9E3779B9u;
                // A xorshift state of zero would stay zero forever.
                if (_s == 0)
                {
                    _s = 1;
                }
                // Two warm-up draws before the first returned value.
                Next01();
                Next01();
            }

            public float Next01()
            {
                _s ^= _s << 13;
                _s ^= _s >> 17;
                _s ^= _s << 5;
                // The low 24 bits divided by 2^24 give a value in [0, 1) that a float holds
                // exactly.
                return (_s & 0xFFFFFF) / 16777216f;
            }
        }
    }
}
