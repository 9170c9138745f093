/*
 * Draws one Null Ground effect as per-cell tile and flash sprites, plus pooled rising motes and,
 * on expiry, five centre dots. Rebuild receives the current live cells: it creates sprites for new
 * cells and starts the erase timer for cells that dropped out. Advance takes the owner's elapsed
 * time and frame delta, ticks erase timers and re-poses tiles and motes from the
 * NullGroundTilePhases curves. StartLate shifts the body clock past the snap. Once ApplyExpire
 * runs, Advance does nothing, and ApplyExpire alone poses the fading tiles and dots; tiles are
 * never removed, only marked erased and then gone.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Null Ground's per-ground-effect body (Battle/NullGround.md): one tile and one flash per live cell. Each tile
    /// snaps in ring by ring (Snap) with its flash on top (Flash), erased tiles fade where they stand (Erased),
    /// drifting white motes rise over live tiles (Motes), and on expiry the tiles fade while the centre dots show.
    /// </summary>
    public sealed class NullGroundBody : FixtureBodyBase
    {
        /// <summary>
        /// Tiles sit lowest, flashes and centre dots above them, and motes above both.
        /// </summary>
        private const int TileSorting = -6;
        private const int FlashSorting = -4;
        private const int MoteSorting = 5;

        private readonly FixtureBodyContext _ctx;
        /// <summary>
        /// _tiles and _order hold the same Tile objects: the dictionary finds a cell's tile, and
        /// the list keeps spawn order for iteration.
        /// </summary>
        private readonly Dictionary<Cell, Tile> _tiles = new();
        private readonly List<Tile> _order = new(); // spawn order
        /// <summary>
        /// Six slots suffice: with a birth every 0.25s and a 1.2s life at most five motes overlap,
        /// and birth i goes to slot i % 6, so live motes never share a slot.
        /// </summary>
        private readonly WarlockVfxLayer[] _motes = new WarlockVfxLayer[6]; // one per pool slot, built on first use
        private readonly List<WarlockVfxLayer> _dots = new();
        /// <summary>
        /// Reused each frame; AliveMotes clears and refills it.
        /// </summary>
        private readonly List<NullGroundTilePhases.MoteSlot> _alive = new(6);
        /// <summary>
        /// Last elapsed passed to Advance; adding _lateOffset gives Elapsed.
        /// </summary>
        private float _elapsed;
        private float _lateOffset;
        private bool _late;
        /// <summary>
        /// Set by ApplyExpire; from then on Advance returns at once.
        /// </summary>
        private bool _expired;

        public NullGroundBody(FixtureBodyContext ctx)
        {
            _ctx = ctx;
            Root = new GameObject("NullGroundBody");
            Root.transform.SetParent(ctx.Parent, false);
        }

        /// <summary>The body's own clock, pushed past the settle when the body starts late.</summary>
        public float Elapsed => _elapsed + _lateOffset;

        /// <summary>Live tiles: neither gone nor erased.</summary>
        public int LiveTileCount
        {
            get
            {
                var n = 0;
                foreach (var tile in _order)
                {
                    if (!tile.Gone && tile.ErasedFor < 0f)
                    {
                        n++;
                    }
                }

                return n;
            }
        }

        /// <summary>
        /// Counts fading tiles and those already gone, since ErasedFor stays non-negative after
        /// Gone is set.
        /// </summary>
        public int ErasedTileCount
        {
            get
            {
                var n = 0;
                foreach (var tile in _order)
                {
                    if (tile.ErasedFor >= 0f)
                    {
                        n++;
                    }
                }

                return n;
            }
        }

        /// <summary>Alive motes (visible pool slots).</summary>
        public int MoteCount
        {
            get
            {
                var n = 0;
                foreach (var layer in _motes)
                {
                    // Slots are created lazily, so unused ones are still null.
                    if (layer != null && layer.Renderer != null && layer.Renderer.enabled)
                    {
                        n++;
                    }
                }

                return n;
            }
        }

        public int DotCount
        {
            get
            {
                var n = 0;
                foreach (var dot in _dots)
                {
                    if (dot.Renderer != null && dot.Renderer.enabled)
                    {
                        n++;
                    }
                }

                return n;
            }
        }

        /// <summary>The live tile's renderers, for presentation probes (null when that cell has no body tile).</summary>
        public bool TryGetTile(Cell cell, out SpriteRenderer tile, out SpriteRenderer flash)
        {
            // Returns true for any cell that ever got a tile, including erased or gone ones, since
            // entries are never removed.
            tile = null;
            flash = null;
            if (!_tiles.TryGetValue(cell, out var body))
            {
                return false;
            }

            tile = body.Layer.Renderer;
            flash = body.Flash.Renderer;
            return true;
        }

        /// <summary>Null Ground has no fill.</summary>
        public override bool BuildRoFill => false;
        /// <summary>
        /// NullGroundTilePhases gives the longer of the 0.3s tile fade and the 0.6s dot fade, so
        /// 0.6s.
        /// </summary>
        public override float ExpireFadeSeconds => NullGroundTilePhases.ExpireTotalSeconds;

        public override void Rebuild(IReadOnlyCollection<Cell> liveCells)
        {
            // Copied into a set so the erase pass can test each tile's cell for membership.
            var live = new HashSet<Cell>(liveCells);

            // Gone cells erase where they stand.
            foreach (var tile in _order)
            {
                // Only tiles not already erasing get ErasedFor = 0, so calling Rebuild again with
                // the same cells does not restart their fade.
                if (tile.ErasedFor < 0f && !live.Contains(tile.Cell))
                {
                    tile.ErasedFor = 0f;
                }
            }

            // New cells snap in by ring.
            foreach (var cell in live)
            {
                // Any cell already in _tiles is skipped, whether live, erasing or gone, so a cell
                // that returns to the live set keeps its existing tile.
                if (_tiles.ContainsKey(cell))
                {
                    continue;
                }

                // Ring is the Chebyshev distance from the centre: centre (5,5) and cell (7,4) give
                // ring 2, so that tile's snap and flash start 0.08s in.
                var tile = new Tile
                {
                    Cell = cell,
                    Ring = NullGroundTilePhases.Ring(_ctx.CenterCell, cell),
                };
                // Without a SurfaceTop callback the tile sits at height 0, plus the 0.04 lift.
                var top = _ctx.SurfaceTop != null ? _ctx.SurfaceTop(cell) : 0f;
                tile.Position = GridWorldMapping.CellCenterToWorld(cell, top + 0.04f);
                const string name = "null-ground";
                var parent = Root.transform;
                tile.Layer = WarlockVfxLayer.Create("Tile", parent, name, "tile.png", WarlockVfxLayer.Blend.Alpha, true, false, TileSorting);
                tile.Flash = WarlockVfxLayer.Create("TileFlash", parent, name, "tile_flash.png",
                    WarlockVfxLayer.Blend.Additive, true, false, FlashSorting);
                // Positions are fixed once here; every later placement reuses tile.Position.
                tile.Layer.Renderer.transform.position = tile.Position;
                tile.Flash.Renderer.transform.position = tile.Position;
                _tiles[cell] = tile;
                _order.Add(tile);
            }

            // Poses the new tiles at the current Elapsed immediately instead of waiting for the
            // next Advance.
            PlaceTiles();
        }

        public override void Advance(float dt, float elapsed)
        {
            if (_expired)
            {
                return;
            }

            // The clock comes from the caller rather than from summing dt; dt only drives the
            // erase timers.
            _elapsed = elapsed;

            // Erased tiles fade where they stand; past the fade they are gone for good.
            foreach (var tile in _order)
            {
                if (tile.ErasedFor >= 0f && !tile.Gone)
                {
                    // At 60 fps a tile reaches the 0.25s fade after 15 frames and is then flagged
                    // Gone, which hides it in PlaceTiles.
                    tile.ErasedFor += dt;
                    if (tile.ErasedFor >= NullGroundTilePhases.ErasedFadeSeconds)
                    {
                        tile.Gone = true;
                    }
                }
            }

            PlaceTiles();
            PlaceMotes();
        }

        public override void StartLate(float elapsed)
        {
            _late = true;
            // The time for the outermost ring to finish both snap and flash, plus 0.01s: radius 3
            // gives 0.04×3 + max(0.12, 0.2) + 0.01 = 0.33s, so every tile shows at full scale with
            // its flash over.
            _lateOffset = NullGroundTilePhases.AllSettledSeconds(Mathf.Max(0, _ctx.FootprintRadiusCells)) + 0.01f;
            PlaceTiles();
        }

        public override void ApplyExpire(float expiredFor)
        {
            _expired = true;

            // The tiles fade where they stand while the centre dots show over the live centre cells.
            var fade = NullGroundTilePhases.ExpireTileFade(expiredFor);
            // Live and erasing tiles are drawn at full settled size with both fades multiplied in:
            // a live tile at expiredFor 0.15 has alpha 0.55 × 0.5 = 0.275.
            foreach (var tile in _order)
            {
                if (tile.Gone)
                {
                    tile.Layer.Hide();
                    tile.Flash.Hide();
                }
                else
                {
                    // An erasing tile's ErasedFor no longer advances, because Advance returns
                    // early after expiry, so its erase fade holds where it stopped.
                    var erased = tile.ErasedFor >= 0f ? NullGroundTilePhases.ErasedFade(tile.ErasedFor) : 1f;
                    tile.Layer.PlaceFlat(tile.Position,
                        NullGroundTilePhases.Canvas(1f, NullGroundTilePhases.TileContentFraction),
                        NullGroundTilePhases.TileAlpha * fade * erased, 0f);
                    tile.Flash.Hide();
                }
            }

            // Motes end at expiry; null slots were never built.
            foreach (var layer in _motes)
            {
                layer?.Hide();
            }

            // Dots are created on the first expire call and reused on later ones.
            EnsureDots();
            // Dots start at 0.6 alpha and reach 0 at 0.6s; at 0.15s the alpha is 0.45.
            var dotAlpha = NullGroundTilePhases.DotAlpha(expiredFor);
            for (int i = 0; i < _dots.Count; i++)
            {
                // Each dot is 0.25 / 0.64 ≈ 0.39 cells across and shows only over a cross cell
                // whose tile is still live; the others are placed at alpha 0.
                _dots[i].PlaceFlat(DotPosition(i),
                    NullGroundTilePhases.Canvas(NullGroundTilePhases.DotContentCells,
                        NullGroundTilePhases.MoteContentFraction),
                    DotLive(i) ? dotAlpha : 0f, 0f);
            }
        }

        // The centre dots: the centre cell and its four neighbours.
        private static readonly int[] DotDx = { 0, 1, -1, 0, 0 };
        /// <summary>
        /// Index 0 is the centre, 1 and 2 step along X, and 3 and 4 along Y; both arrays must keep
        /// the same length because EnsureDots counts from DotDx.
        /// </summary>
        private static readonly int[] DotDy = { 0, 0, 0, 1, -1 };

        private Cell DotCell(int i)
        {
            return new Cell(_ctx.CenterCell.X + DotDx[i], _ctx.CenterCell.Y + DotDy[i]);
        }

        private bool DotLive(int i)
        {
            // Uses the same test as LiveTileCount: the tile exists, is not gone and is not
            // erasing.
            return _tiles.TryGetValue(DotCell(i), out var tile) && !tile.Gone && tile.ErasedFor < 0f;
        }

        private Vector3 DotPosition(int i)
        {
            // A cross cell with no tile still gets a position, computed as in Rebuild, so its dot
            // has a place even at alpha 0.
            if (!_tiles.TryGetValue(DotCell(i), out var tile))
            {
                var top0 = _ctx.SurfaceTop != null ? _ctx.SurfaceTop(DotCell(i)) : 0f;
                return GridWorldMapping.CellCenterToWorld(DotCell(i), top0 + 0.04f);
            }

            return tile.Position;
        }

        private void EnsureDots()
        {
            if (_dots.Count > 0)
            {
                return;
            }

            for (int i = 0; i < DotDx.Length; i++)
            {
                _dots.Add(WarlockVfxLayer.Create("CentreDot", Root.transform, "null-ground", "mote.png",
                    WarlockVfxLayer.Blend.Additive, true, false, FlashSorting));
            }
        }

        /// <summary>Both per-tile animations — Snap (commitment 4) and Flash (commitment 5) — on the ground plane.</summary>
        private void PlaceTiles()
        {
            // Root compares null once its GameObject is destroyed, which stops posing on a
            // torn-down body.
            if (Root == null)
            {
                return;
            }

            var e = Elapsed;
            // Settled sizes are 1/0.98 ≈ 1.020 cells for the tile and 1/0.96 ≈ 1.042 for the
            // flash, so the visible art spans one cell.
            var tileContentCells = NullGroundTilePhases.Canvas(1f, NullGroundTilePhases.TileContentFraction);
            var flashContentCells = NullGroundTilePhases.Canvas(1f, NullGroundTilePhases.FlashContentFraction);
            foreach (var tile in _order)
            {
                if (tile.Gone)
                {
                    tile.Layer.Hide();
                    tile.Flash.Hide();
                    continue;
                }

                if (tile.ErasedFor >= 0f)
                {
                    // A dying tile holds its settled size while it fades, with its erase flash.
                    tile.Layer.PlaceFlat(tile.Position, tileContentCells,
                        NullGroundTilePhases.TileAlpha * NullGroundTilePhases.ErasedFade(tile.ErasedFor), 0f);
                    tile.Flash.PlaceFlat(tile.Position, flashContentCells,
                        NullGroundTilePhases.ErasedFlashAlpha(tile.ErasedFor), 0f);
                    continue;
                }

                // Ring 2 at Elapsed 0.14 is 0.06s into its snap, smoothstep 0.5, which gives scale
                // 0.8, alpha 0.275 and flash 0.8 × (1 − 0.3) = 0.56.
                tile.Layer.PlaceFlat(tile.Position, tileContentCells * NullGroundTilePhases.TileScale(e, tile.Ring),
                    NullGroundTilePhases.TileAlphaAt(e, tile.Ring), 0f);
                tile.Flash.PlaceFlat(tile.Position, flashContentCells, NullGroundTilePhases.FlashAlpha(e, tile.Ring), 0f);
            }
        }

        private void PlaceMotes()
        {
            if (Root == null)
            {
                return;
            }

            // Camera rotation comes from the rig if set, otherwise from Camera.main, otherwise
            // identity.
            var camera = _ctx.CameraRig != null ? _ctx.CameraRig.rig : null;
            if (camera == null)
            {
                camera = Camera.main;
            }

            var cam = camera != null ? camera.transform.rotation : Quaternion.identity;
            // GroundEffectId seeds the offset hash, so the same effect and radius put mote index i
            // on the same cell every time.
            NullGroundTilePhases.AliveMotes(_ctx.GroundEffectId, _ctx.FootprintRadiusCells, Elapsed, _alive);
            int filled = 0;
            foreach (var mote in _alive)
            {
                var cell = new Cell(_ctx.CenterCell.X + mote.OffsetX, _ctx.CenterCell.Y + mote.OffsetY);
                // Offsets cover the whole square around the centre, so a mote can also land on a
                // cell that never had a tile; that mote is skipped too.
                if (!_tiles.TryGetValue(cell, out var tile) || tile.Gone || tile.ErasedFor >= 0f)
                {
                    // Its cell's tile is gone/erased: the mote vanishes with it.
                    continue;
                }

                // One pool slot per simultaneously-alive mote; a slot not used this frame is hidden below.
                var layer = _motes[mote.Slot];
                if (layer == null)
                {
                    layer = _motes[mote.Slot] = WarlockVfxLayer.Create("Mote", Root.transform,
                        "null-ground", "mote.png", WarlockVfxLayer.Blend.AdditiveOnTop, false, false,
                        MoteSorting);
                }

                // 0.25 / 0.64 ≈ 0.39 cells square, lifted by HeightCells, which rises from 0 to 1
                // cell over the mote's 1.2s life.
                var content = NullGroundTilePhases.Canvas(NullGroundTilePhases.MoteContentCells,
                    NullGroundTilePhases.MoteContentFraction);
                layer.PlaceBillboardFitted(tile.Position + Vector3.up * mote.HeightCells,
                    cam, content, content, mote.Alpha, 0f);
                // One bit per slot marks it as drawn this frame; six slots fit easily in an int.
                filled |= 1 << mote.Slot;
            }

            // Slots with no alive mote, or with a mote over a missing or erased tile, are hidden,
            // so MoteCount matches what was drawn.
            for (int i = 0; i < _motes.Length; i++)
            {
                if ((filled & (1 << i)) == 0)
                {
                    _motes[i]?.Hide();
                }
            }
        }

        /// <summary>
        /// A mutable per-cell record shared by _tiles and _order; once Gone is set, both renderers
        /// are hidden on every later pass while the objects remain.
        /// </summary>
        private sealed class Tile
        {
            public Cell Cell;
            public int Ring;
            public Vector3 Position;
            public WarlockVfxLayer Layer;
            public WarlockVfxLayer Flash;
            public bool Gone;
            public float ErasedFor = -1f; // >= 0 while fading where it stands (Erased phase)
        }
    }
}
