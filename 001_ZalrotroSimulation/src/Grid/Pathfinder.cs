/*
 * Finds grid paths with Dijkstra's search over eight-way moves. Orthogonal steps cost 1 and
 * diagonal steps cost √2, and a diagonal may not cut a corner past an unwalkable cell. All scratch
 * arrays are sized once for the arena and reused, and a generation stamp marks which entries
 * belong to the current search instead of clearing them. FindPath heads for a clamped goal, and
 * FindPathTowardRange stops at the cheapest cell in range and in line of sight of a target. Both
 * fall back to the discovered cell closest to the target, and both return the same shared list, so
 * each call overwrites the previous result.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Simulation.Grid
{
    internal sealed class Pathfinder
    {
        /// <summary>
        /// The tolerance used when comparing summed costs, because sums that include √2 steps are
        /// not exact in floating point.
        /// </summary>
        private const double Epsilon = 1e-9;
        private static readonly double DiagonalCost = Math.Sqrt(2);

        /// <summary>
        /// The four orthogonal offsets come first, then the four diagonals. Both the search and the
        /// component flood fill walk this same list.
        /// </summary>
        private static readonly (int Dx, int Dy)[] Directions =
        {
            (1, 0), (-1, 0), (0, 1), (0, -1),
            (1, 1), (1, -1), (-1, 1), (-1, -1),
        };

        // Largest squared distance to the target at which a chase toward an unenterable
        // target counts the remaining candidates and may stop early.
        private const int EarlyOutMaxDistSq = 20 * 20;

        private readonly ArenaLayout _arena;
        /// <summary>
        /// Per-cell arrays indexed by x * height + y, with one extra final slot shared by every
        /// out-of-bounds cell. An entry is only meaningful when that cell's _seen stamp equals the
        /// current generation.
        /// </summary>
        private readonly double[] _distance;
        private readonly int[] _parent;
        /// <summary>
        /// A binary min-heap of cell indices, ordered by distance and then by coordinates.
        /// _heapPosition maps each index back to its slot, so a lowered cost can sift up in place.
        /// </summary>
        private readonly int[] _heap;
        private readonly int[] _heapPosition;
        /// <summary>
        /// Records the cells touched by the current search in discovery order, so result scans
        /// visit only those cells rather than the whole board.
        /// </summary>
        private readonly int[] _discovered;
        private readonly uint[] _seen;
        /// <summary>
        /// A cell is settled once it has been popped from the heap, and from then on its distance
        /// is final.
        /// </summary>
        private readonly uint[] _settled;
        private readonly List<Cell> _path;
        /// <summary>
        /// Holds a connected-component id for each board cell, or -1 for an unwalkable cell. It is
        /// null until the first search that needs it, and after that it is kept; it is built from
        /// walkability alone and never from occupancy.
        /// </summary>
        private int[] _component;
        private uint _generation;
        private int _heapCount;
        private int _discoveredCount;
        /// <summary>
        /// The start of the current search. CellAt returns this cell for the sentinel index, so an
        /// off-board start still maps back to a cell.
        /// </summary>
        private Cell _start;

        public Pathfinder(ArenaLayout arena)
        {
            _arena = arena;
            // Allocates one slot per board cell plus one shared sentinel; for example, a 10 by 8
            // arena needs 81 slots. Because the size is computed in a checked context, an
            // oversized arena throws instead of wrapping.
            var boardCount = checked(arena.Width * arena.Height + 1); // + out-of-bounds sentinel
            _distance = new double[boardCount];
            _parent = new int[boardCount];
            _heap = new int[boardCount];
            _heapPosition = new int[boardCount];
            _discovered = new int[boardCount];
            _seen = new uint[boardCount];
            _settled = new uint[boardCount];
            // The path visits each cell at most once, so it never outgrows the board.
            _path = new List<Cell>(boardCount);
        }

        /// <summary>
        /// Returns the steps from start to goal, excluding the start and including the goal, and
        /// sets reachedGoal when the goal was reached. Otherwise the path leads to the discovered
        /// cell closest to the goal. The returned list is overwritten by the next call.
        /// </summary>
        public List<Cell> FindPath(
            Cell start,
            Cell goal,
            out bool reachedGoal,
            Func<Cell, bool> occupied = null)
        {
            _path.Clear();
            // Clamps the goal onto the board. For example, (-3, 12) on a 10 by 8 arena becomes (0,
            // 7).
            goal = new Cell(
                Math.Min(Math.Max(goal.X, 0), _arena.Width - 1),
                Math.Min(Math.Max(goal.Y, 0), _arena.Height - 1));
            if (goal == start)
            {
                reachedGoal = true;
                return _path; // already there — the path stays empty
            }

            // With a range of -1 and towardRange false, this is a plain search. It returns once
            // the goal is settled, or stops early when the goal cannot be entered.
            Search(start, goal, -1, occupied, false);
            var goalIndex = Index(goal);
            // A goal stamped in this generation was reached through walkable, unoccupied cells, so
            // Reconstruct can follow its parent links back to the start.
            reachedGoal = _seen[goalIndex] == _generation;
            return Reconstruct(reachedGoal ? goalIndex : ClosestReachableTo(goal));
        }

        public List<Cell> FindPathTowardRange(
            Cell start, Cell target, int range, out bool reachedRange, Func<Cell, bool> occupied = null)
        {
            _path.Clear();
            // Checks whether the start is already close enough to act, in which case no movement
            // is needed. Unlike InRange, this check does not exclude standing on the target
            // itself.
            if (start.ChebyshevDistanceTo(target) <= range && _arena.HasLineOfSight(start, target))
            {
                reachedRange = true;
                return _path; // already able to act — the path stays empty
            }

            // Passing towardRange skips the component early-out and instead stops the search once
            // popped costs pass the best in-range cost found so far.
            Search(start, target, range, occupied, true);
            var best = -1;
            var bestDistance = double.MaxValue;
            // Closest path, then lower coordinates where equal; discovery order does
            // not break ties.
            for (var i = 0; i < _discoveredCount; i++)
            {
                var index = _discovered[i];
                // Discovered but unsettled cells may still hold costs that are not final, so only
                // settled cells are candidates.
                if (_settled[index] != _generation)
                {
                    continue;
                }

                var cell = CellAt(index);
                if (!InRange(cell, target, range))
                {
                    continue;
                }

                var distance = _distance[index];
                // Costs within Epsilon of each other count as tied. For example, 3.0 and 3.0 +
                // 1e-12 tie, and the cell with the smaller x, then the smaller y, wins.
                if (best < 0 || distance < bestDistance - Epsilon
                             || (Math.Abs(distance - bestDistance) <= Epsilon && ComesBefore(cell, CellAt(best))))
                {
                    best = index;
                    bestDistance = distance;
                }
            }

            reachedRange = best >= 0;
            return Reconstruct(reachedRange ? best : ClosestReachableTo(target));
        }

        /// <summary>
        /// A candidate the search may settle on during a chase: in range of the target, not
        /// the target itself, and with line of sight to it.
        /// </summary>
        private bool InRange(Cell cell, Cell target, int range)
        {
            return cell != target && cell.ChebyshevDistanceTo(target) <= range
                                  && _arena.HasLineOfSight(cell, target);
        }

        /// <summary>
        /// Runs Dijkstra's search from the start. In toward-range mode it tracks the cheapest
        /// in-range cost and stops once costs exceed it. Otherwise it returns when the target is
        /// settled, or stops early when the target cannot be entered and no unsettled cell could
        /// come closer to it.
        /// </summary>
        private void Search(
            Cell start,
            Cell target,
            int range,
            Func<Cell, bool> occupied,
            bool towardRange = false)
        {
            // Advancing the generation invalidates every earlier mark at once. When the counter
            // wraps to 0, the marks are cleared for real, so a stale stamp can never match the new
            // generation.
            if (++_generation == 0)
            {
                Array.Clear(_seen, 0, _seen.Length);
                Array.Clear(_settled, 0, _settled.Length);
                _generation = 1;
            }

            _start = start;
            _discoveredCount = 0;
            _heapCount = 0;
            // The start gets cost 0 and parent -1, and that -1 is where Reconstruct stops walking
            // back.
            Discover(Index(start), 0, -1);

            var bestImprovement = double.MaxValue;
            // When the target itself cannot be entered, the chase settles for the cell
            // closest to it. Once no unsettled cell on the same component could come closer
            // or tie, the rest of the frontier cannot change that choice and the search stops.
            var canSettleTarget = false;
            var component = -1;
            // Components are only used when both ends are on the board. An unwalkable start gets
            // component -1, which also leaves the early-out switched off.
            if (!towardRange && _arena.InBounds(start) && _arena.InBounds(target))
            {
                EnsureComponents();
                component = _component[Index(start)];
                // Example: when the target is occupied, unwalkable or on a different component,
                // the search chases the cell closest to it instead.
                canSettleTarget = component >= 0 && !Enterable(target, component, occupied);
            }

            // bestLimit is the smallest squared distance to the target among settled cells, and
            // restartDistance is the cost at which that distance was first settled.
            // pendingSameCost counts unsettled enterable cells strictly closer to the target, and
            // equalPending counts those exactly as close.
            var bestLimit = int.MaxValue;
            var equalPending = 0;
            var restartDistance = 0.0;
            var closedTargetShells = false;
            var pendingSameCost = 0;

            while (_heapCount > 0)
            {
                var settled = Pop();
                var costSoFar = _distance[settled];
                // The slack is Epsilon times the slot count. On an 81-slot board, for example, a
                // cost up to about 8.1e-8 above the best still proceeds.
                if (towardRange && costSoFar > bestImprovement + Epsilon * _distance.Length)
                {
                    break; // everything left arrives at or after the cell already on hand
                }

                // The heap pops costs in non-decreasing order, so this cell's distance can no
                // longer drop.
                _settled[settled] = _generation;

                var currentCell = CellAt(settled);
                if (!towardRange && currentCell == target)
                {
                    return;
                }

                if (canSettleTarget)
                {
                    var dx = currentCell.X - target.X;
                    var dy = currentCell.Y - target.Y;
                    // This is the squared straight-line distance to the target, so a cell 3 across
                    // and 4 up scores 25.
                    var limit = dx * dx + dy * dy;
                    if (limit < bestLimit)
                    {
                        bestLimit = limit;
                        restartDistance = costSoFar;
                        // Shells close only within a squared distance of 400. Farther away, the
                        // pending counts are never taken and the search cannot stop early.
                        closedTargetShells = limit <= EarlyOutMaxDistSq;
                        if (closedTargetShells)
                        {
                            CountPending(target, bestLimit, component, occupied, out pendingSameCost, out equalPending);
                        }
                    }
                    else if (closedTargetShells && limit == bestLimit)
                    {
                        // Settling another cell at the best distance uses up one of the counted
                        // ties.
                        equalPending--;
                    }

                    if (closedTargetShells && pendingSameCost == 0
                        && (equalPending == 0 || costSoFar > restartDistance + 1e-6))
                    {
                        // No unsettled cell can come closer, and no tie can still settle at this cost.
                        return;
                    }
                }

                // An in-range cell only lowers the stop threshold. Cells at the same cost keep
                // settling, so the caller can choose among the ties.
                if (towardRange && InRange(currentCell, target, range))
                {
                    bestImprovement = Math.Min(bestImprovement, costSoFar);
                }

                foreach (var (dx, dy) in Directions)
                {
                    var next = new Cell(currentCell.X + dx, currentCell.Y + dy);
                    if (!_arena.IsWalkable(next))
                    {
                        continue;
                    }

                    // The occupancy callback filters only neighbours and never the start cell, so
                    // a searcher standing on an occupied cell can still leave it.
                    if (occupied != null && occupied(next))
                    {
                        continue;
                    }

                    var diagonal = dx != 0 && dy != 0;
                    // Example: moving from (2,2) to (3,3) requires both (3,2) and (2,3) to be
                    // walkable. Whether those side cells are occupied is not checked.
                    if (diagonal
                        && (!_arena.IsWalkable(new Cell(currentCell.X + dx, currentCell.Y))
                        || !_arena.IsWalkable(new Cell(currentCell.X, currentCell.Y + dy))))
                    {
                        continue; // no cutting corners through walls
                    }

                    var nextIndex = Index(next);
                    // Adds 1 for an orthogonal step and about 1.414 for a diagonal one, so one
                    // diagonal step is cheaper than the two orthogonal steps that reach the same
                    // cell.
                    var candidate = costSoFar + (diagonal ? DiagonalCost : 1);
                    if (_seen[nextIndex] != _generation)
                    {
                        Discover(nextIndex, candidate, settled);
                    }
                    else if (candidate < _distance[nextIndex] - Epsilon) // ties keep the first path found
                    {
                        _distance[nextIndex] = candidate;
                        _parent[nextIndex] = settled;
                        // Its distance can only have fallen, so it can only move up.
                        SiftUp(_heapPosition[nextIndex]);
                    }
                }
            }
        }

        /// <summary>
        /// Can a move enter <paramref name="cell"/> — it lies on the given connected
        /// component and is not occupied per the callback.
        /// </summary>
        private bool Enterable(Cell cell, int component, Func<Cell, bool> occupied)
        {
            // Search calls this only after its in-bounds check, which matters because _component
            // has no sentinel slot.
            return _component[Index(cell)] == component && (occupied == null || !occupied(cell));
        }

        /// <summary>
        /// Counts the unsettled, unoccupied cells on the given component within the squared
        /// distance <paramref name="limit"/> of <paramref name="goal"/>, split into those
        /// strictly closer (<paramref name="less"/>) and those at exactly that distance
        /// (<paramref name="tie"/>).
        /// </summary>
        private void CountPending(Cell goal, int limit, int component,
            Func<Cell, bool> occupied, out int less, out int tie)
        {
            less = 0;
            tie = 0;
            // Sets r to the integer square root of limit; for example, limit 10 gives r = 3, which
            // bounds the square scanned around the goal.
            var r = 0;
            while ((r + 1) * (r + 1) <= limit)
            {
                r++;
            }

            var width = _arena.Width;
            var height = _arena.Height;
            for (var x = Math.Max(goal.X - r, 0); x <= Math.Min(goal.X + r, width - 1); x++)
            {
                for (var y = Math.Max(goal.Y - r, 0); y <= Math.Min(goal.Y + r, height - 1); y++)
                {
                    var dx = x - goal.X;
                    var dy = y - goal.Y;
                    var distSq = dx * dx + dy * dy;
                    if (distSq > limit)
                    {
                        continue;
                    }

                    // Uses the same x * height + y layout as Index, and the loop bounds already
                    // keep x and y on the board.
                    var i = x * height + y;
                    // Skips cells on another component, unwalkable cells (component -1) and cells
                    // already settled, because this search cannot newly settle any of them.
                    if (_component[i] != component || _settled[i] == _generation)
                    {
                        continue;
                    }

                    if (occupied != null && occupied(new Cell(x, y)))
                    {
                        continue;
                    }

                    if (distSq < limit)
                    {
                        less++;
                    }
                    else
                    {
                        tie++;
                    }
                }
            }
        }

        /// <summary>
        /// Labels each walkable cell with a component id using a breadth-first flood fill. It runs
        /// only once per Pathfinder, and later calls return at once.
        /// </summary>
        private void EnsureComponents()
        {
            if (_component != null)
            {
                return;
            }

            var width = _arena.Width;
            var height = _arena.Height;
            // Unlike the search arrays, this array has no sentinel slot.
            _component = new int[width * height];
            for (var i = 0; i < _component.Length; i++)
            {
                _component[i] = -1;
            }

            // Flood fill with the same move rule the search uses: orthogonal steps freely,
            // diagonals only when both orthogonal cells are walkable.
            var queue = new int[_component.Length];
            // Component ids count up from 0 in the order the x-major scan meets each unlabelled
            // walkable cell.
            var id = 0;
            for (var start = 0; start < _component.Length; start++)
            {
                // start / height and start % height turn the index back into x and y, reversing x
                // * height + y.
                if (_component[start] >= 0 || !_arena.IsWalkable(new Cell(start / height, start % height)))
                {
                    continue;
                }

                // head and tail reset to 0 for each component. A cell is queued only once, when it
                // is labelled, so the board-sized queue never overflows.
                var head = 0;
                var tail = 0;
                _component[start] = id;
                queue[tail++] = start;
                while (head < tail)
                {
                    var current = queue[head++];
                    var cx = current / height;
                    var cy = current % height;
                    foreach (var (dx, dy) in Directions)
                    {
                        var nx = cx + dx;
                        var ny = cy + dy;
                        var next = new Cell(nx, ny);
                        if (!_arena.IsWalkable(next))
                        {
                            continue;
                        }

                        if (dx != 0 && dy != 0
                            && (!_arena.IsWalkable(new Cell(nx, cy)) || !_arena.IsWalkable(new Cell(cx, ny))))
                        {
                            continue;
                        }

                        var nextIndex = nx * height + ny;
                        if (_component[nextIndex] < 0)
                        {
                            _component[nextIndex] = id;
                            queue[tail++] = nextIndex;
                        }
                    }
                }

                id++;
            }
        }

        /// <summary>
        /// Stamps a new cell for this generation, records its cost and parent, appends it to the
        /// discovery list and pushes it onto the heap. Callers check _seen first, apart from the
        /// start, which is always discovered first.
        /// </summary>
        private void Discover(int index, double cost, int parent)
        {
            _seen[index] = _generation;
            _distance[index] = cost;
            _parent[index] = parent;
            _discovered[_discoveredCount++] = index;
            _heap[_heapCount] = index;
            _heapPosition[index] = _heapCount;
            SiftUp(_heapCount++);
        }

        /// <summary>
        /// Orders the heap by lower distance first, and breaks exact ties by smaller x and then
        /// smaller y, so pop order does not depend on insertion order.
        /// </summary>
        private bool Less(int a, int b)
        {
            return _distance[a] < _distance[b]
                || (_distance[a] == _distance[b] && ComesBefore(CellAt(a), CellAt(b)));
        }

        private static bool ComesBefore(Cell a, Cell b)
        {
            return a.X < b.X || (a.X == b.X && a.Y < b.Y);
        }

        /// <summary>
        /// Moves the entry at position toward the root, shifting each greater parent down a level
        /// and keeping _heapPosition in step. For example, position 5 compares with parent 2 and
        /// then with 0.
        /// </summary>
        private void SiftUp(int position)
        {
            var settled = _heap[position];
            while (position > 0)
            {
                var parent = (position - 1) / 2;
                if (!Less(settled, _heap[parent]))
                {
                    break;
                }

                _heap[position] = _heap[parent];
                _heapPosition[_heap[position]] = position;
                position = parent;
            }

            _heap[position] = settled;
            _heapPosition[settled] = position;
        }

        /// <summary>
        /// Removes the root, then sinks the last entry down from the top, choosing the smaller
        /// child at each level. If the heap held only one entry, that entry is simply returned.
        /// </summary>
        private int Pop()
        {
            var ret = _heap[0];
            var relocated = _heap[--_heapCount];
            if (_heapCount == 0)
            {
                return ret;
            }

            var position = 0;
            for (; ; )
            {
                var child = position * 2 + 1;
                if (child >= _heapCount)
                {
                    break;
                }

                if (child + 1 < _heapCount && Less(_heap[child + 1], _heap[child]))
                {
                    child++;
                }

                if (!Less(_heap[child], relocated))
                {
                    break;
                }

                _heap[position] = _heap[child];
                _heapPosition[_heap[position]] = position;
                position = child;
            }

            _heap[position] = relocated;
            _heapPosition[relocated] = position;
            return ret;
        }

        /// <summary>
        /// Ranks every discovered cell, settled or not, first by squared straight-line distance to
        /// the goal, then by path cost, then by smaller x and y. For example, two cells at squared
        /// distance 2 with costs 3 and 2.4 resolve to the 2.4 cell. The start is always discovered,
        /// so a cell is always found; when it is the start itself, the path comes back empty.
        /// </summary>
        private int ClosestReachableTo(Cell goal)
        {
            var best = -1;
            var bestDistSq = double.MaxValue;
            var bestDistance = double.MaxValue;
            for (var i = 0; i < _discoveredCount; i++)
            {
                var index = _discovered[i];
                var cell = CellAt(index);
                var deltaX = cell.X - goal.X;
                var deltaY = cell.Y - goal.Y;
                // Converts to double before multiplying, so large coordinate differences cannot
                // overflow int.
                var distSq = (double)deltaX * deltaX + (double)deltaY * deltaY;
                var distance = _distance[index];
                if (best < 0
                    || distSq < bestDistSq - Epsilon
                    || (Math.Abs(distSq - bestDistSq) <= Epsilon && distance < bestDistance - Epsilon)
                    || (Math.Abs(distSq - bestDistSq) <= Epsilon && Math.Abs(distance - bestDistance) <= Epsilon
                        && ComesBefore(cell, CellAt(best))))
                {
                    best = index;
                    bestDistSq = distSq;
                    bestDistance = distance;
                }
            }

            return best;
        }

        /// <summary>
        /// Maps an on-board cell to x * height + y; for example, (2, 3) on a board of height 8
        /// gives 19. Every off-board cell shares the final sentinel slot.
        /// </summary>
        private int Index(Cell cell)
        {
            if (!_arena.InBounds(cell))
            {
                return _distance.Length - 1; // the out-of-bounds sentinel
            }

            return cell.X * _arena.Height + cell.Y;
        }

        /// <summary>
        /// Reverses Index, and maps the sentinel back to the current search's start cell.
        /// </summary>
        private Cell CellAt(int index)
        {
            if (index == _distance.Length - 1)
            {
                return _start;
            }

            return new Cell(index / _arena.Height, index % _arena.Height);
        }

        /// <summary>
        /// Follows parent links from the destination back to the start, whose parent is -1, and
        /// collects every cell except the start. The list is then reversed into
        /// start-to-destination order. It appends to _path, which both public methods clear first.
        /// </summary>
        private List<Cell> Reconstruct(int destination)
        {
            for (var index = destination; _parent[index] >= 0; index = _parent[index])
            {
                _path.Add(CellAt(index));
            }

            _path.Reverse();
            return _path;
        }
    }
}
