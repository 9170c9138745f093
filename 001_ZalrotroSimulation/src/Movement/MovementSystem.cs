/*
 * Manages how entities move on the arena grid. Move and stop commands set or clear an entity's
 * path; pathfinding calls feed an occupancy predicate, and AdvanceEntity then spends each tick's
 * time walking along the path edge by edge. Knockback, landing-cell search and teleport move
 * entities directly. SetCurrentCell keeps per-cell occupancy counts for players when body overlap
 * is off, and IsOccupied reads those counts. Moves, knockbacks and collisions add events to the
 * shared pending-event list for later consumers.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Casting;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Statuses;
using Zalrotro.Simulation.Systems;

namespace Zalrotro.Simulation.Movement
{
    /// <summary>
    /// Turns move/stop commands into per-tick cell advancement, and resolves knockback,
    /// landing cells and teleports. Body overlap obeys the config's body-overlap switch.
    /// </summary>
    internal sealed class MovementSystem : ICastHost
    {
        /// <summary>
        /// The cost of a diagonal edge relative to an orthogonal one, so a diagonal step takes
        /// about 1.414 times as long in AdvanceEntity.
        /// </summary>
        private static readonly double DiagonalCost = Math.Sqrt(2.0);

        private readonly WorldContext _ctx;
        private readonly Pathfinder _pathfinder;
        /// <summary>
        /// Player counts per in-bounds cell, stored row-major at Y * width + X. Cells outside the
        /// arena are counted in the dictionary below instead.
        /// </summary>
        private readonly int[] _occupancyCounts;
        private readonly int _occupancyWidth;
        private readonly int _occupancyHeight;
        private readonly Dictionary<Cell, int> _outOfBoundsOccupancy = new Dictionary<Cell, int>();
        private readonly Func<Cell, bool> _isOccupied;
        /// <summary>
        /// Set by OccupiedCellsExcluding and read by IsOccupied whenever the shared predicate runs.
        /// A predicate therefore reflects the most recent exclusion call, not the call that
        /// returned it.
        /// </summary>
        private Cell _excludedOccupantCell;
        private bool _excludedOccupantCounts = true;
        private ArenaLayout _arena { get { return _ctx.Arena; } }
        private bool _allowBodyOverlap { get { return _ctx.Config.EffectiveAllowBodyOverlap(_ctx.Arena); } }
        private SimulationConfig _config { get { return _ctx.Config; } }
        private Dictionary<EntityId, Entity> _entities { get { return _ctx.Entities; } }
        private List<ISimEvent> _pendingEvents { get { return _ctx.PendingEvents; } }

        internal MovementSystem(WorldContext ctx)
        {
            _ctx = ctx;
            _pathfinder = new Pathfinder(ctx.Arena);
            // Cached once so every OccupiedCellsExcluding call returns this same delegate instance
            // instead of allocating a new one.
            _isOccupied = IsOccupied;
            _occupancyWidth = ctx.Arena.Width;
            _occupancyHeight = ctx.Arena.Height;
            _occupancyCounts = new int[_occupancyWidth * _occupancyHeight];
        }

        internal void HandleMove(MoveCommand move)
        {
            Entity entity;
            if (!_entities.TryGetValue(move.EntityId, out entity))
                return;
            if (entity.IsCasting && !entity.WalkingCast)
                return; // stationary casts root; walking cast may walk
            // Status checks take elapsed seconds computed as the tick number times the tick
            // duration. Any lock, hard crowd control, death or root drops the move silently.
            if (entity.IsMotionUncancellableLocked(_ctx.Tick * _config.TickDurationSeconds) || StatusSystem.IsHardCcd(entity, _ctx.Tick * _config.TickDurationSeconds) || entity.IsDead || entity.Statuses.IsActive("rooted", _ctx.Tick * _config.TickDurationSeconds))
                return;
            // Performing a song rejects the move with an event rather than ignoring it.
            if (entity.Performing != null)
            { _pendingEvents.Add(new SkillRejectedEvent(entity.Id, entity.Team, entity.Performing.SongId, SkillRejectReason.Performing)); return; }
            entity.PendingCastSkillId = null; entity.PendingCastTargetId = null; entity.PendingCastTargetPlannedForCell = null; entity.AttackTargetId = null; entity.AttackTargetPlannedForCell = null; // moving cancels winding up

            Func<Cell, bool> excludeOccupied = OccupiedCellsExcluding(entity.Id);
            bool reached;
            // Path[0] is the cell the entity is currently walking toward. The new route starts
            // from there, so the half-crossed edge is finished instead of snapped back.
            if (entity.IsMoving)
            {
                // Changing destination mid-stride continues out of the current edge.
                Cell currentEdgeDestination = entity.Path[0];
                // When the goal cannot be reached, `reached` is left unused. Whatever path the
                // pathfinder returns is followed anyway.
                List<Cell> retarget = FindPath(currentEdgeDestination, move.TargetCell, out reached, excludeOccupied);
                entity.ContinueEdgeThenFollow(currentEdgeDestination, retarget);
            }
            else
            {
                List<Cell> path = FindPath(entity.CurrentCell, move.TargetCell, out reached, excludeOccupied);
                entity.SetPath(path);
            }
        }

        internal void HandleStop(StopCommand stop)
        {
            Entity entity;
            if (!_entities.TryGetValue(stop.EntityId, out entity))
                return;
            entity.PendingCastSkillId = null; entity.PendingCastTargetId = null; entity.PendingCastTargetPlannedForCell = null; entity.AttackTargetId = null; entity.AttackTargetPlannedForCell = null; // stop cancels winding up
            entity.ClearPath();
        }

        internal Action<bool> PathfindingProbe { get; set; }
        internal Action<bool> PathfindingResultProbe { get; set; }

        internal List<Cell> FindPath(Cell start, Cell goal, out bool reached, Func<Cell, bool> occupied = null)
        {
            // Reports true before pathfinding and false afterwards, even if the search throws. The
            // result probe fires only when a search returns normally.
            PathfindingProbe?.Invoke(true);
            try { var result = _pathfinder.FindPath(start, goal, out reached, occupied); PathfindingResultProbe?.Invoke(reached); return result; }
            finally { PathfindingProbe?.Invoke(false); }
        }

        internal List<Cell> FindPathTowardRange(Cell start, Cell target, int range, out bool reached, Func<Cell, bool> occupied = null)
        {
            PathfindingProbe?.Invoke(true);
            try { var result = _pathfinder.FindPathTowardRange(start, target, range, out reached, occupied); PathfindingResultProbe?.Invoke(reached); return result; }
            finally { PathfindingProbe?.Invoke(false); }
        }

        /// <summary>Occupancy predicate for one entity's body only, or null when overlap is allowed.</summary>
        internal Func<Cell, bool> OccupiedCellsExcluding(EntityId excludeId)
        {
            // Returning null lets pathfinding ignore bodies entirely when overlap is enabled.
            if (_allowBodyOverlap)
                return null;

            // The indexer throws if the entity id is not registered, so callers must pass a live
            // entity.
            Entity entity = _entities[excludeId];
            _excludedOccupantCell = entity.CurrentCell;
            // A dead character is not counted by IsOccupied, so excluding it would
            // incorrectly unblock its own cell as if a counted occupant had just been removed.
            _excludedOccupantCounts = entity.Kind != EntityKind.Player || !entity.IsDead;
            return _isOccupied;
        }

        internal KnockbackResult Knockback(Entity source, Entity target, int cells, double elapsedSeconds)
        {
            // A zero or negative distance moves nothing and emits no event.
            if (cells <= 0)
                return KnockbackResult.None;
            if (target.Statuses.IsActive("rooted", elapsedSeconds))
            { _pendingEvents.Add(new KnockbackCollisionEvent(source.Id, target.Id, target.CurrentCell, KnockbackBlocker.Rooted)); return new KnockbackResult(false, true, KnockbackBlocker.Rooted, target.CurrentCell); }

            (int stepX, int stepY) = Direction8(source.CurrentCell, target.CurrentCell);
            Cell origin = target.CurrentCell;
            Cell cell = origin;
            // The target advances one cell per step and stops before the first wall or occupied
            // cell. Example: 3 cells with a wall at the second step ends one cell out; the result
            // reports moved, blocked and Wall, with the wall cell as the contact.
            for (int step = 0; step < cells; step++)
            {
                var next = new Cell(cell.X + stepX, cell.Y + stepY);
                KnockbackBlocker? blocker = null;
                if (!_arena.IsWalkable(next))
                {
                    blocker = KnockbackBlocker.Wall;
                }
                else if (IsOccupiedByOtherCharacter(next, target))
                {
                    blocker = KnockbackBlocker.Character;
                }

                if (blocker != null)
                {
                    FinishKnockback(source, target, origin, cell);
                    _pendingEvents.Add(new KnockbackCollisionEvent(source.Id, target.Id, next, blocker.Value));
                    return new KnockbackResult(cell != origin, true, blocker.Value, next);
                }
                cell = next;
            }

            // An unblocked push travels the full distance and emits only the moved and
            // knocked-back events.
            FinishKnockback(source, target, origin, cell);
            return new KnockbackResult(true, false, KnockbackBlocker.Wall, cell);
        }

        internal Cell? FindLandingCell(Entity mover, Cell desired)
        {
            if (IsLandable(mover, desired))
                return desired;

            // Candidates are ranked by squared distance from the mover's current cell, not from
            // the desired cell. Ties are broken by X and then Y, and the fourth tuple element is
            // always 0.
            Cell? best = null;
            (int dx, int dy, int x, int y) bestKey = (int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue);
            // Search only the increasing Chebyshev ring. Once a line-valid cell is found
            // inside a ring, any later ring is necessarily farther.
            for (int radius = 1; radius <= 3; radius++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                    for (int dy = -radius; dy <= radius; dy++)
                    {
                        // Keeps only cells on the ring's border. For example, radius 2 yields 16
                        // cells from the 25 in the square.
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != radius)
                            continue;
                        var candidate = new Cell(desired.X + dx, desired.Y + dy);
                        if (!IsLandable(mover, candidate) ||
                            !_arena.IsStraightLineWalkable(mover.CurrentCell, candidate))
                            continue;
                        int deltaX = candidate.X - mover.CurrentCell.X;
                        int deltaY = candidate.Y - mover.CurrentCell.Y;
                        var key = (deltaX * deltaX + deltaY * deltaY, candidate.X, candidate.Y, 0);
                        if (best == null || key.CompareTo(bestKey) < 0)
                        { best = candidate; bestKey = key; }
                    }
                // The best candidate of the nearest ring wins, even if a farther ring holds a cell
                // closer to the mover. With nothing landable within 3 cells, the result is null.
                if (best != null)
                    return best;
            }
            return null;
        }

        private bool IsLandable(Entity mover, Cell cell)
        {
            // A cell is landable when it is walkable and holds no other entity apart from dead
            // players.
            return _arena.IsWalkable(cell) && !IsOccupiedByOtherCharacter(cell, mover);
        }

        internal void Teleport(Entity entity, Cell destination, string skillId)
        {
            Cell from = entity.CurrentCell;
            // Teleporting onto the current cell does nothing, so no events are raised.
            if (from == destination)
                return;
            SetCurrentCell(entity, destination);
            entity.ClearPath();
            // The generic moved event is added before the teleport-specific one, so consumers see
            // them in that order.
            _pendingEvents.Add(new EntityMovedEvent(entity.Id, from, destination));
            _pendingEvents.Add(new TeleportedEvent(entity.Id, skillId, from, destination));
        }

        private void FinishKnockback(Entity source, Entity target, Cell from, Cell to)
        {
            // A push that never left the origin produces no move events; the caller still reports
            // any collision.
            if (to == from)
                return;
            SetCurrentCell(target, to);
            target.ClearPath();
            _pendingEvents.Add(new EntityMovedEvent(target.Id, from, to));
            _pendingEvents.Add(new KnockedBackEvent(source.Id, target.Id, from, to));
        }

        private bool IsOccupiedByOtherCharacter(Cell cell, Entity except)
        {
            foreach (Entity entity in _entities.Values)
                if (!ReferenceEquals(entity, except) && (entity.Kind != EntityKind.Player || !entity.IsDead) && entity.CurrentCell == cell) return true;
            return false;
        }

        /// <summary>8-direction step → (dx,dy): index = round(bearing/45°) mod 8.</summary>
        internal static (int dx, int dy) Direction8(Cell from, Cell to)
        {
            (int stepX, int stepY) = (to.X - from.X, to.Y - from.Y);
            // A zero offset gives no direction, so it falls back to (1, 1).
            if (stepX == 0 && stepY == 0)
                return (1, 1); // degenerate zero offset defaults to diagonal
            // atan2(dx, dy): bearing measured clockwise from +Y
            double bearingDegrees = ((Math.Atan2(stepX, stepY) * (180.0 / Math.PI)) % 360.0 + 360.0) % 360.0;
            // Example: offset (3, 1) has a bearing of about 71.6 degrees. That is 1.59 steps,
            // which rounds to 2, giving (1, 0). Bearings rounding to 8 wrap to 0 through the
            // modulo.
            int index = (int)Math.Round(bearingDegrees / 45.0) % 8;
            return CompassSteps[index];
        }

        /// <summary>Fold index: 0=0°,1=45°,…,7=315° (45°/turn, clockwise from 0° = +Y).</summary>
        private static readonly (int dx, int dy)[] CompassSteps =
        {
            (0, 1), (1, 1), (1, 0), (1, -1), (0, -1), (-1, -1), (-1, 0), (-1, 1),
        };

        private bool IsOccupied(Cell cell)
        {
            int distinctOccupants;
            // The unsigned casts turn negative coordinates into huge values, so one comparison per
            // axis rejects both ends of the range.
            if ((uint)cell.X < (uint)_occupancyWidth && (uint)cell.Y < (uint)_occupancyHeight)
                distinctOccupants = _occupancyCounts[cell.Y * _occupancyWidth + cell.X];
            else if (!_outOfBoundsOccupancy.TryGetValue(cell, out distinctOccupants))
                return false;
            // A zero count is a quick no; a positive count triggers the exact recount below.
            if (distinctOccupants <= 0)
                return false;

            // Living characters on the cell (dead characters no longer block)
            int coveringCount = 0;
            foreach (Entity entity in _entities.Values)
                if (entity.Kind == EntityKind.Player && !entity.IsDead && entity.CurrentCell == cell) coveringCount += 1;
            // Example: the excluded mover plus one other living player on its cell gives 2 > 1, so
            // the cell is occupied. The mover alone gives 1 > 1, so it is free.
            int distinctLiveOccupants = coveringCount;
            // Exclude a counted entity still recorded on the cell (its own body).
            return distinctLiveOccupants > (cell == _excludedOccupantCell && _excludedOccupantCounts ? 1 : 0);
        }

        internal void AddOccupant(Cell cell)
        {
            // Occupancy is not tracked while overlap is allowed, so counts stay untouched during
            // that time.
            if (_allowBodyOverlap)
                return;

            if ((uint)cell.X < (uint)_occupancyWidth && (uint)cell.Y < (uint)_occupancyHeight)
            {
                _occupancyCounts[cell.Y * _occupancyWidth + cell.X]++;
                return;
            }

            // A missing entry reads as 0, so the first occupant stores 1.
            _outOfBoundsOccupancy.TryGetValue(cell, out int occupancy);
            _outOfBoundsOccupancy[cell] = occupancy + 1;
        }

        internal void SetCurrentCell(Entity entity, Cell cell)
        {
            // Only players that actually change cell are counted. Their previous cell must already
            // be counted, or the dictionary lookup below throws.
            if (!_allowBodyOverlap && entity.Kind == EntityKind.Player && entity.CurrentCell != cell)
            {
                Cell previousCell = entity.CurrentCell;
                if ((uint)previousCell.X < (uint)_occupancyWidth && (uint)previousCell.Y < (uint)_occupancyHeight)
                    _occupancyCounts[previousCell.Y * _occupancyWidth + previousCell.X]--;
                else
                {
                    int occupancy = _outOfBoundsOccupancy[previousCell] - 1;
                    // Entries are removed at zero so out-of-bounds lookups keep treating the cell
                    // as empty.
                    if (occupancy == 0) _outOfBoundsOccupancy.Remove(previousCell);
                    else _outOfBoundsOccupancy[previousCell] = occupancy;
                }
                AddOccupant(cell);
            }
            // The position is updated even when counting is skipped, so callers always use this
            // method to move entities.
            entity.CurrentCell = cell;
        }

        internal void AdvanceEntity(Entity entity, double dt, double elapsedSeconds)
        {
            if (StatusSystem.IsHardCcd(entity, elapsedSeconds) || entity.IsFlinched(elapsedSeconds) || entity.IsDead || entity.Statuses.IsActive("rooted", elapsedSeconds))
                return;
            // Movement locks still let a walking cast keep walking along an existing path; all
            // other locked entities stay put.
            if (entity.IsMotionUncancellableLocked(elapsedSeconds))
            {
                if (!entity.WalkingCast || !entity.IsMoving)
                    return;
            }

            double remaining = dt;
            // Caps the steps per tick so an infinite speed or time step cannot loop forever.
            int budget = 1000; // adversarial Infinity speed/dt guard
            double walkingCastPenalty = entity.WalkingCast && entity.IsCasting
                ? _config.WalkingCastMoveSpeedPenaltyPercent / 100.0 : 0.0;
            // Slow is capped at 90 percent and overall speed is floored at 10 percent. Example: 50
            // percent slow with a 20 percent walking-cast penalty gives 0.5 times 0.8, or 0.4 of
            // the base speed, before haste.
            double slowRatio = Math.Min(90, StatusSystem.TotalSlowPercent(entity, "slowMove") + StatusSystem.SelfMoveSlowPercent(entity, elapsedSeconds, _ctx.Skills)) / 100.0;
            double speedRatio = Math.Max(0.1, (1 - slowRatio) * (1 - walkingCastPenalty));
            double moveSpeedMultiplier = StatusSystem.MoveHasteMultiplier(entity, elapsedSeconds, entity.MountMoveSpeedPercent);
            double cellsPerSecond = _config.MoveSpeedCellsPerSecond * speedRatio * moveSpeedMultiplier;
            while (remaining > 0 && entity.IsMoving && budget-- > 0)
            {
                Cell next = entity.Path[0];
                double edgeSeconds = ((next.X != entity.CurrentCell.X && next.Y != entity.CurrentCell.Y)
                        ? DiagonalCost : 1.0) / cellsPerSecond;
                // EdgeProgress is the fraction of the current edge already crossed, so only the
                // rest of the edge is still to cover.
                double remainingInEdge = edgeSeconds * (1.0 - entity.EdgeProgress);
                // The tiny tolerance stops rounding from leaving an edge just short when the time
                // left matches it exactly. Example: 2 cells per second on a half-crossed
                // orthogonal edge needs 0.25 seconds.
                if (remaining + 1e-9 >= remainingInEdge)
                {
                    // step over this edge onto next's center
                    remaining -= remainingInEdge;
                    Cell from = entity.CurrentCell;
                    SetCurrentCell(entity, next);
                    entity.Path.RemoveAt(0);
                    entity.EdgeProgress = 0f;
                    _pendingEvents.Add(new EntityMovedEvent(entity.Id, from, next));
                    // Finishing a step clears the interrupted-cast pose and gives the cast
                    // timeline a chance to cancel the motion by walking.
                    entity.MustWalkToClearInterruptedCastPose = false; CastTimeline.TryWalkCancelMotion(entity, elapsedSeconds);
                }
                else
                {
                    // still crossing this edge
                    entity.EdgeProgress += (float)(remaining / edgeSeconds);
                    remaining = 0;
                }
            }
        }

        /// <summary>
        /// Cast code reaches pathfinding through these explicit forwards, so its searches fire the
        /// same probes and use the same occupancy state.
        /// </summary>
        List<Cell> ICastHost.FindPathTowardRange(Cell start, Cell target, int range, out bool reached, Func<Cell, bool> occupied) { return FindPathTowardRange(start, target, range, out reached, occupied); }
        Func<Cell, bool> ICastHost.OccupiedCellsExcluding(EntityId excludeId) { return OccupiedCellsExcluding(excludeId); }
    }
}
