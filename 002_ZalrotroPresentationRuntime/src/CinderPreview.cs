using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The ground preview of the two Cinder stages, by the simulation's own rules
    /// (CinderLoomModule, GroundEffectSystem.LaunchCinderStrike):
    /// planting puts one seed at each offset from the aimed cell and skips walls, and is refused
    /// only when every offset is a wall; igniting runs one ray from each live seed to the
    /// crossing cell, stopping before the first wall, and is refused when the crossing lies
    /// farther than CrossingMaxChebyshev from where the seeds were planted.
    /// </summary>
    public static class CinderPreview
    {
        /// <summary>Seed cells, and the offsets that land on a wall as blocked; all invalid when no
        /// seed could be planted.</summary>
        public static List<CinderPreviewCell> Plant(SkillDefinition plant, Cell cursor, ArenaLayout arena)
        {
            var cells = new List<CinderPreviewCell>(plant.SeedOffsets.Count);
            bool anySeed = false;
            foreach (Cell offset in plant.SeedOffsets)
            {
                var cell = new Cell(cursor.X + offset.X, cursor.Y + offset.Y);
                bool blocked = arena.IsBlocked(cell);
                anySeed |= !blocked;
                cells.Add(new CinderPreviewCell(cell, blocked ? CinderPreviewKind.Blocked : CinderPreviewKind.Seed));
            }
            return anySeed ? cells : AllInvalid(cells);
        }

        /// <summary>
        /// The rays from <paramref name="seeds"/> (the local player's live seeds, in plant order) to
        /// <paramref name="crossing"/>: seed cells, ray cells, and cells two or more rays reach as
        /// overlap. All invalid when there is no seed or the crossing is out of reach.
        /// </summary>
        public static List<CinderPreviewCell> Ignite(SkillDefinition plant, IReadOnlyList<GroundEffectSnapshot> seeds, Cell crossing, ArenaLayout arena)
        {
            var cells = new List<CinderPreviewCell>();
            if (seeds.Count == 0)
            {
                cells.Add(new CinderPreviewCell(crossing, CinderPreviewKind.Invalid));
                return cells;
            }

            var order = new List<Cell>();
            var rayCounts = new Dictionary<Cell, int>();
            var seedCells = new HashSet<Cell>();
            foreach (GroundEffectSnapshot seed in seeds)
            {
                seedCells.Add(seed.CenterCell);
                foreach (Cell cell in arena.RayCells(seed.CenterCell, crossing))
                {
                    if (!rayCounts.TryGetValue(cell, out int count))
                    {
                        order.Add(cell);
                    }
                    rayCounts[cell] = count + 1;
                }
            }

            // The plant was aimed at the first seed's cell minus its own offset.
            GroundEffectSnapshot first = seeds[0];
            Cell offset = plant.SeedOffsets[first.SeedIndex.Value];
            var origin = new Cell(first.CenterCell.X - offset.X, first.CenterCell.Y - offset.Y);
            bool inReach = crossing.ChebyshevDistanceTo(origin) <= plant.CrossingMaxChebyshev;

            foreach (Cell cell in order)
            {
                CinderPreviewKind kind;
                if (seedCells.Contains(cell)) kind = CinderPreviewKind.Seed;
                else kind = rayCounts[cell] > 1 ? CinderPreviewKind.Overlap : CinderPreviewKind.Ray;
                cells.Add(new CinderPreviewCell(cell, kind));
            }
            return inReach ? cells : AllInvalid(cells);
        }

        private static List<CinderPreviewCell> AllInvalid(List<CinderPreviewCell> cells)
        {
            for (int i = 0; i < cells.Count; i++)
            {
                cells[i] = new CinderPreviewCell(cells[i].Cell, CinderPreviewKind.Invalid);
            }
            return cells;
        }
    }
}
