using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.DesignData
{
    /// <summary>
    /// Grid-based floor plan. Cells not flagged as blocked are walkable.
    /// </summary>
    public sealed class ArenaLayout
    {
        public readonly int Width;
        public readonly int Height;
        public readonly Cell PlayerSpawnCell;

        private readonly Dictionary<Cell, CellKind> _kinds;
        /// <summary>
        /// Indexed as y * Width + x; for Width 10 the cell (3, 2) sits at slot 23. Only in-bounds
        /// cells are ever read from it.
        /// </summary>
        private readonly CellKind[] _kindGrid;   // contiguous CellKind cache, y*Width + x
        private readonly Dictionary<Cell, double> _heights;
        private readonly Dictionary<Cell, Surface> _surfaces;
        private readonly Dictionary<Cell, WallProp> _wallProps;
        private readonly Dictionary<Cell, CellVisual> _visuals;
        /// <summary>
        /// Built from the kind map, not the legacy set, so it holds exactly the cells whose kind is
        /// Wall.
        /// </summary>
        private readonly HashSet<Cell> _blockedCells;
        /// <summary>
        /// <see cref="CellKind.Spawn"/> cells available for client-controlled NPC training dummies.
        /// </summary>
        private readonly IReadOnlyList<Cell> _dummySpawnCells;

        /// <summary>Spawn cells for the original player's team 0 (orange, west).</summary>
        private readonly IReadOnlyList<Cell> _teamASpawnCells;

        /// <summary>Spawn cells for team 1 (gold, east).</summary>
        private readonly IReadOnlyList<Cell> _teamBSpawnCells;

        /// <summary>Extra interior Spawn markers (serpent rebel NPCs, etc.). Never start-team slots.</summary>
        private readonly IReadOnlyList<Cell> _extraSpawnCells;

        /// <summary>
        /// Arcade mode: skips actor-vs-actor body collision during integration. Default false (Nexus arena unchanged).
        /// </summary>
        public readonly bool AllowBodyOverlap;

        /// <summary>
        /// Legacy form: every blocked cell becomes a Wall, every other cell reads as Floor, and no
        /// heights, surfaces, team or extra spawns are set.
        /// </summary>
        public ArenaLayout(
            int width,
            int height,
            Cell playerSpawnCell,
            HashSet<Cell> blocked,
            IReadOnlyList<Cell>? dummySpawnCells = null,
            bool allowBodyOverlap = false)
            : this(
                width,
                height,
                playerSpawnCell,
                BuildLegacyKinds(blocked),
                heights: null,
                surfaces: null,
                wallProps: null,
                dummySpawnCells,
                teamASpawnCells: null,
                teamBSpawnCells: null,
                visuals: null,
                allowBodyOverlap,
                extraSpawnCells: null)
        {
        }

        /// <summary>
        /// Preferred v2 constructor — now with explicit <paramref name="visuals"/> and
        /// <paramref name="extraSpawnCells"/> so v3 JSON cell-visuals and serpent spawns
        /// flow through. The simpler v1 form (above) passes <c>null</c> for both.
        /// </summary>
        public ArenaLayout(
            int width,
            int height,
            Cell playerSpawnCell,
            Dictionary<Cell, CellKind> kinds,
            Dictionary<Cell, double>? heights,
            Dictionary<Cell, Surface>? surfaces,
            Dictionary<Cell, WallProp>? wallProps,
            IReadOnlyList<Cell>? dummySpawnCells,
            IReadOnlyList<Cell>? teamASpawnCells,
            IReadOnlyList<Cell>? teamBSpawnCells,
            Dictionary<Cell, CellVisual>? visuals = null,
            bool allowBodyOverlap = false,
            IReadOnlyList<Cell>? extraSpawnCells = null)
        {
            Width = width;
            Height = height;
            PlayerSpawnCell = playerSpawnCell;
            AllowBodyOverlap = allowBodyOverlap;
            // A null kind map becomes empty, so every in-bounds cell then reads as Floor.
            _kinds = kinds ?? new Dictionary<Cell, CellKind>();
            // Densify the CellKind map into a flat array for
            // hot-query reads (GetKind / IsBlocked / IsWalkable). Default (missing) cells
            // remain Floor.
            _kindGrid = new CellKind[Width * Height];
            // Keys outside Width by Height are dropped from the dense grid but stay in _kinds and
            // _blockedCells, so BlockedCells can list cells that GetKind reports only through the
            // out-of-bounds Wall rule.
            foreach (var kv in _kinds)
            {
                var c = kv.Key;
                if (c.X >= 0 && c.X < Width && c.Y >= 0 && c.Y < Height)
                    _kindGrid[c.Y * Width + c.X] = kv.Value;
            }
            // Missing optional maps become empty so the getters fall back to their defaults
            // instead of needing null checks.
            _heights = heights ?? new Dictionary<Cell, double>();
            _surfaces = surfaces ?? new Dictionary<Cell, Surface>();
            _wallProps = wallProps ?? new Dictionary<Cell, WallProp>();
            _visuals = visuals ?? new Dictionary<Cell, CellVisual>();
            _dummySpawnCells = dummySpawnCells ?? Array.Empty<Cell>();
            _teamASpawnCells = teamASpawnCells ?? Array.Empty<Cell>();
            _teamBSpawnCells = teamBSpawnCells ?? Array.Empty<Cell>();
            _extraSpawnCells = extraSpawnCells ?? Array.Empty<Cell>();
            // Filled after _kinds is settled so it matches the dense grid for in-bounds cells.
            _blockedCells = new HashSet<Cell>();
            foreach (var kv in _kinds)
                if (kv.Value == CellKind.Wall) _blockedCells.Add(kv.Key);
        }

        /// <summary>
        /// A null set yields an empty map, which makes the whole arena Floor.
        /// </summary>
        private static Dictionary<Cell, CellKind> BuildLegacyKinds(HashSet<Cell>? blocked)
        {
            var d = new Dictionary<Cell, CellKind>();
            if (blocked != null)
                foreach (var c in blocked) d[c] = CellKind.Wall;
            return d;
        }

        public IReadOnlyList<Cell> DummySpawnCells => _dummySpawnCells;

        /// <summary>A copy that omits the NPC-dummy Spawn markers but keeps team flags and data.
        /// Used by the multi-player server so the 8 dummies spawn only for the first player.</summary>
        public ArenaLayout WithoutDummySpawnCells()
        {
            // With no dummy cells the layout is returned as is, so callers must not count on
            // getting a new instance.
            if (_dummySpawnCells.Count == 0) return this;
            // The kind and data maps are shared with the original rather than copied, and the
            // dense grid is rebuilt from the same kinds.
            return new ArenaLayout(
                Width, Height, PlayerSpawnCell, _kinds, _heights, _surfaces, _wallProps,
                dummySpawnCells: null,
                teamASpawnCells: _teamASpawnCells,
                teamBSpawnCells: _teamBSpawnCells,
                visuals: _visuals,
                allowBodyOverlap: AllowBodyOverlap,
                extraSpawnCells: _extraSpawnCells);
        }

        /// <summary>Interior rebel serpent Spawn cells (if any).</summary>
        public IReadOnlyList<Cell> ExtraSpawnCells => _extraSpawnCells;

        /// <summary>Team spawn cells for Training and future PVP (extra interior Spawn cells are not team slots).</summary>
        public IReadOnlyList<Cell> GetTeamSpawnCells(Team team)
        {
            // Only the two start teams are accepted; any other team is rejected before a list is
            // chosen.
            TeamRules.RequireTwoTeam(team, nameof(ArenaLayout) + "." + nameof(GetTeamSpawnCells));
            return team == Team.A ? _teamASpawnCells : _teamBSpawnCells;
        }

        public bool InBounds(Cell cell) =>
            cell.X >= 0 && cell.X < Width && cell.Y >= 0 && cell.Y < Height;

        public CellKind GetKind(Cell cell)
        {
            // Anything off the grid counts as Wall, so it is blocked, not walkable, has height 0
            // and surface None.
            if (!InBounds(cell)) return CellKind.Wall; // unknown = block everything (safe default)
            // O(1) contiguous read instead of Dictionary<Cell,CellKind>.
            return _kindGrid[cell.Y * Width + cell.X];
        }

        public bool IsBlocked(Cell cell) => GetKind(cell) == CellKind.Wall;
        /// <summary>
        /// Only Floor is walkable; Spawn and any other non-Wall kind are neither blocked nor
        /// walkable.
        /// </summary>
        public bool IsWalkable(Cell cell) => GetKind(cell) == CellKind.Floor;
        public IReadOnlyCollection<Cell> BlockedCells => _blockedCells;

        /// <summary>
        /// Height is only kept for Floor cells; walls, other kinds and out-of-bounds cells always
        /// read 0.
        /// </summary>
        public double GetHeight(Cell cell) =>
            GetKind(cell) != CellKind.Floor ? 0.0 : (_heights.TryGetValue(cell, out var h) ? h : 0.0);

        /// <summary>
        /// Floor cells without an authored surface default to Ground; non-Floor cells give None.
        /// </summary>
        public Surface GetSurface(Cell cell) =>
            GetKind(cell) != CellKind.Floor ? Surface.None
            : (_surfaces.TryGetValue(cell, out var s) ? s : Surface.Ground);

        /// <summary>
        /// Wall cells without an authored prop default to the plain Wall prop; any other cell gives
        /// None.
        /// </summary>
        public WallProp GetWallProp(Cell cell) =>
            GetKind(cell) != CellKind.Wall ? WallProp.None
            : (_wallProps.TryGetValue(cell, out var w) ? w : WallProp.Wall);

        /// <summary>
        /// Bounds are checked directly because visuals do not depend on the cell kind.
        /// </summary>
        public CellVisual GetVisual(Cell cell) =>
            !InBounds(cell) ? CellVisual.None
            : (_visuals.TryGetValue(cell, out var v) ? v : CellVisual.None);

        /// <summary>
        /// Line of sight between two cell centers using a Bresenham ray: visibility is
        /// blocked by any wall cell strictly between the endpoints. The endpoints
        /// themselves are not checked.
        /// </summary>
        public bool HasLineOfSight(Cell from, Cell to) => LineClear(from, to, walkableOnly: false);

        /// <summary>Straight corridor: first cell checked excludes from; no wall or pit/cavity in between.</summary>
        public bool IsStraightLineWalkable(Cell from, Cell to) => LineClear(from, to, walkableOnly: true);

        /// <summary>Bresenham path from <paramref name="from"/> to <paramref name="to"/>; includes from; stops before the first blocked cell.</summary>
        public List<Cell> RayCells(Cell from, Cell to)
        {
            // Unlike LineClear, the start cell is tested too: a blocked start gives an empty list,
            // and a blocked target is left off the list.
            var list = new List<Cell>(8);
            int x2 = to.X, y2 = to.Y;
            int dx = Math.Abs(x2 - from.X), dy = -Math.Abs(y2 - from.Y);
            int sx = from.X < x2 ? 1 : -1, sy = from.Y < y2 ? 1 : -1;
            int err = dx + dy;
            int x = from.X, y = from.Y;
            while (true)
            {
                var c = new Cell(x, y);
                // The check comes before Add, so the list ends at the last open cell and never
                // holds a wall.
                if (IsBlocked(c)) break;
                list.Add(c);
                // Equal endpoints give a single-cell list when that cell is open.
                if (x == x2 && y == y2) break;
                int e2 = 2 * err;
                // Both steps can fire on one pass, which makes a diagonal move.
                if (e2 >= dy) { err += dy; x += sx; }
                if (e2 <= dx) { err += dx; y += sy; }
            }
            return list;
        }

        /// <summary>
        /// Only cells strictly between the endpoints are tested; the start is never checked and the
        /// loop exits before the target. Adjacent or equal cells are always clear.
        /// </summary>
        private bool LineClear(Cell from, Cell to, bool walkableOnly)
        {
            int x0 = from.X, y0 = from.Y, x1 = to.X, y1 = to.Y;
            int dx = Math.Abs(x1 - x0), dy = -Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1;
            int sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            int x = x0, y = y0;
            while (x != x1 || y != y1)
            {
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x += sx; }
                if (e2 <= dx) { err += dx; y += sy; }
                // Stops before the target so a wall or non-walkable target does not fail the line.
                if (x == x1 && y == y1) break;
                var cell = new Cell(x, y);
                // Sight fails only on Wall; a walkable line also fails on any non-Floor kind and
                // on leaving the grid, since that reads as Wall.
                if (walkableOnly ? !IsWalkable(cell) : IsBlocked(cell)) return false;
            }
            return true;
        }
    }

    /// <summary>One named elevated footbridge: an ordered left-to-right walkway between two
    /// manor sides, crossing the central void on its deck.</summary>
    public sealed class ArenaBridgePath
    {
        public readonly string Name;

        /// <summary>Ordered deck points: first is the player-side anchor, last the
        /// enemy-side anchor (authored left-to-right before any mirroring).</summary>
        public readonly IReadOnlyList<Vec2> Points;

        /// <summary>Deck height (head space) per point, parallel to <see cref="Points"/>.</summary>
        public readonly IReadOnlyList<double> Heights;

        /// <summary>Nominal deck width in cells (used for the sim approach check).</summary>
        public readonly double Width;

        /// <summary>Render style: "ruins" (locked default) | "plank" | "bone".</summary>
        public readonly string Style;

        /// <summary>
        /// Lists are stored as given; Heights is expected to match Points in length, which is not
        /// checked here.
        /// </summary>
        public ArenaBridgePath(
            string name,
            IReadOnlyList<Vec2> points,
            IReadOnlyList<double> heights,
            double width,
            string style)
        {
            Name = name;
            Points = points;
            Heights = heights;
            Width = width;
            Style = style;
        }
    }

    /// <summary>
    /// Map-only presentation metadata parsed from optional arena.json keys. Lives on
    /// <see cref="MapDefinition"/>, NEVER on ArenaLayout, so the engine/fingerprints stay
    /// untouched. Empty (no bridges, no zones) when absent — v1 maps unaffected.
    /// </summary>
    public sealed class ArenaPresentationHints
    {
        public readonly IReadOnlyList<ArenaBridgePath> Bridges;

        /// <summary>Keyed zones (voidChamber, ashField, ruinsCluster, southHollow,
        /// northRoots, medicineRoot) as ordered cell lists.</summary>
        public readonly IReadOnlyDictionary<string, IReadOnlyList<Cell>> Zones;

        public ArenaPresentationHints(
            IReadOnlyList<ArenaBridgePath>? bridges,
            IReadOnlyDictionary<string, IReadOnlyList<Cell>>? zones)
        {
            // Null inputs become empty collections so readers can iterate without null checks.
            Bridges        = bridges ?? new List<ArenaBridgePath>();
            Zones          = zones   ?? new Dictionary<string, IReadOnlyList<Cell>>();
        }

        /// <summary>
        /// Shared instance for maps that carry no hints.
        /// </summary>
        public static readonly ArenaPresentationHints Empty =
            new ArenaPresentationHints(null, null);
    }
}
