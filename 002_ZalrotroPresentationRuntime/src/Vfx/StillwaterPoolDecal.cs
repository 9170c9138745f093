using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The authored Stillwater pool decal over an even-square footprint (radius r covers offsets
    /// 1-r..r, so r = 2 is a 4x4 block): one water-surface rect per cell cut from
    /// <c>pool_surface.png</c>'s 4x4 split, the deep edge across the whole pool, and a
    /// team-coloured rim strip on each outer side of the boundary cells. Every piece follows the
    /// ground under its own cell; dried cells drop their rect and rim.
    /// </summary>
    public sealed class StillwaterPoolDecal
    {
        public const string SurfaceFile = "pool_surface.png";
        public const string DeepEdgeFile = "deep_edge.png";
        public const float RimThicknessCells = 0.08f;

        private const int SurfaceSorting = -6;
        private const int DeepEdgeSorting = -5;
        private const int RimSorting = -4;

        private readonly List<Cell> _cells = new List<Cell>();
        private readonly List<SpriteRenderer> _surfaces = new List<SpriteRenderer>();
        private readonly List<Cell> _rimCells = new List<Cell>();
        private readonly Color _team;
        private readonly float _side;

        /// <summary>The deep-edge layer across the whole pool.</summary>
        public SpriteRenderer PoolEdge { get; private set; }

        /// <summary>The team rim strips, one per outer side of a boundary cell.</summary>
        public List<SpriteRenderer> Rim { get; } = new List<SpriteRenderer>();

        /// <summary>Surface rects drawn by the last <see cref="Apply"/>.</summary>
        public int DrawnRectCount { get; private set; }

        private StillwaterPoolDecal(Color team, float side)
        {
            _team = team;
            _side = side;
        }

        /// <summary>
        /// Builds the decal under <paramref name="parent"/> for the even square of
        /// <paramref name="radius"/> around <paramref name="origin"/>; <paramref name="height"/>
        /// gives each cell's world height. Everything starts hidden until <see cref="Apply"/>.
        /// </summary>
        public static StillwaterPoolDecal Build(Transform parent, Cell origin, Func<Cell, float> height, Color team, int radius)
        {
            int r = radius;
            int side = 2 * r;
            // The even square's centre sits on the corner shared by its four middle cells.
            var centre = new Vector3(origin.X + 1f, height(origin), origin.Y + 1f);
            var decal = new StillwaterPoolDecal(team, side);
            Material alpha = GroundFootprintMarker.GetSharedDefaultMaterial();
            Sprite[] split = WaterFireSprites.Cells(SurfaceFile);

            for (int dy = 1 - r; dy <= r; dy++)
            {
                for (int dx = 1 - r; dx <= r; dx++)
                {
                    var cell = new Cell(origin.X + dx, origin.Y + dy);
                    // The 4x4 split covers a radius-2 pool one rect per cell; other sizes wrap it.
                    int col = ((dx - (1 - r)) % 4 + 4) % 4;
                    int row = ((dy - (1 - r)) % 4 + 4) % 4;
                    SpriteRenderer surface = split != null
                        ? GroundFootprintMarker.CreateWithSprite($"PoolRect_{dx}_{dy}", parent, split[row * 4 + col], Color.white, alpha)
                        : GroundFootprintMarker.Create($"PoolRect_{dx}_{dy}", parent, VfxStatusArt.NoArtMarkerColor, alpha);
                    surface.transform.position = GridWorldMapping.CellCenterToWorld(cell, height(cell));
                    surface.sortingOrder = SurfaceSorting;
                    surface.enabled = false;
                    decal._cells.Add(cell);
                    decal._surfaces.Add(surface);

                    AddRim(decal, parent, cell, height, dx == 1 - r, -1, 0, alpha);
                    AddRim(decal, parent, cell, height, dx == r, 1, 0, alpha);
                    AddRim(decal, parent, cell, height, dy == 1 - r, 0, -1, alpha);
                    AddRim(decal, parent, cell, height, dy == r, 0, 1, alpha);
                }
            }

            Sprite deep = WaterFireSprites.Get(DeepEdgeFile);
            decal.PoolEdge = deep != null
                ? GroundFootprintMarker.CreateWithSprite("PoolDeepEdge", parent, deep, Color.white, alpha)
                : GroundFootprintMarker.Create("PoolDeepEdge", parent, VfxStatusArt.NoArtMarkerColor, alpha);
            decal.PoolEdge.transform.position = centre + Vector3.up * 0.005f;
            decal.PoolEdge.transform.localScale = new Vector3(side, side, 1f);
            decal.PoolEdge.sortingOrder = DeepEdgeSorting;
            decal.PoolEdge.color = new Color(1f, 1f, 1f, 0f);
            return decal;
        }

        private static void AddRim(StillwaterPoolDecal decal, Transform parent, Cell cell, Func<Cell, float> height,
            bool outer, int nx, int ny, Material material)
        {
            if (!outer)
            {
                return;
            }

            SpriteRenderer strip = GroundFootprintMarker.Create($"PoolRim_{cell.X}_{cell.Y}_{nx}_{ny}", parent, decal._team, material);
            Vector3 centre = GridWorldMapping.CellCenterToWorld(cell, height(cell) + 0.01f);
            // The strip lies along the cell's outer side, just inside the boundary.
            float inset = 0.5f - RimThicknessCells * 0.5f;
            strip.transform.position = centre + new Vector3(nx * inset, 0f, ny * inset);
            strip.transform.localScale = nx != 0
                ? new Vector3(RimThicknessCells, 1f, 1f)
                : new Vector3(1f, RimThicknessCells, 1f);
            strip.sortingOrder = RimSorting;
            strip.enabled = false;
            decal.Rim.Add(strip);
            decal._rimCells.Add(cell);
        }

        /// <summary>
        /// One frame: the surface rects at <paramref name="alpha"/>, each scaled by
        /// <paramref name="scale"/> about its cell, the deep edge at
        /// <paramref name="deepEdgeAlpha"/> while any cell is wet, and the rim at the surface
        /// alpha. Cells <paramref name="isDry"/> reports dry draw nothing.
        /// </summary>
        public void Apply(float alpha, float scale, float deepEdgeAlpha, Func<Cell, bool> isDry)
        {
            int drawn = 0;
            for (int i = 0; i < _surfaces.Count; i++)
            {
                bool show = alpha > 0f && (isDry == null || !isDry(_cells[i]));
                SpriteRenderer surface = _surfaces[i];
                surface.enabled = show;
                if (!show)
                {
                    continue;
                }

                Color c = surface.color;
                surface.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(alpha));
                surface.transform.localScale = new Vector3(scale, scale, 1f);
                drawn++;
            }

            DrawnRectCount = drawn;

            float deep = drawn > 0 ? Mathf.Clamp01(deepEdgeAlpha) : 0f;
            PoolEdge.enabled = deep > 0f;
            PoolEdge.color = new Color(PoolEdge.color.r, PoolEdge.color.g, PoolEdge.color.b, deep);
            PoolEdge.transform.localScale = new Vector3(_side * scale, _side * scale, 1f);

            for (int i = 0; i < Rim.Count; i++)
            {
                bool show = alpha > 0f && (isDry == null || !isDry(_rimCells[i]));
                Rim[i].enabled = show;
                if (show)
                {
                    Rim[i].color = new Color(_team.r, _team.g, _team.b, _team.a * Mathf.Clamp01(alpha));
                }
            }
        }
    }
}
