using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    // Pure, Unity-free rules deciding which ground-effect Cells are erased or replaced.
    public static class GroundEffectClipping
    {
        public const string NullGroundSkillId = "nullGround";

        // The covered Cells minus the explicitly erased Cells.
        public static HashSet<Cell> Erase(
            IReadOnlyCollection<Cell> covered, IReadOnlyCollection<Cell> erasedCells)
        {
            if (covered == null)
            {
                throw new System.ArgumentNullException(nameof(covered));
            }
            if (erasedCells == null)
            {
                throw new System.ArgumentNullException(nameof(erasedCells));
            }
            // A HashSet input is used as-is for O(1) lookups; any other collection is copied once.
            HashSet<Cell> erasedSet = erasedCells as HashSet<Cell>
                                       ?? new HashSet<Cell>(erasedCells);
            // Duplicate covered Cells collapse into one.
            HashSet<Cell> kept = new HashSet<Cell>();
            foreach (Cell c in covered)
            {
                if (!erasedSet.Contains(c))
                {
                    kept.Add(c);
                }
            }
            return kept;
        }

        // Whether a new nullGround effect fully replaces an existing nullGround effect of the
        // same owner.
        public static bool ShouldFullyReplace(
            EntityId existingOwnerId, string existingSkillId,
            EntityId newOwnerId, string newSkillId)
        {
            // Both skills must be nullGround and the owner the same; any other pairing is never a
            // full replacement.
            return existingSkillId == NullGroundSkillId
                && newSkillId == NullGroundSkillId
                && existingOwnerId == newOwnerId;
        }

        // The Cells an event erases: a nullGround GroundEffectSpawnedEvent's square footprint,
        // or a GroundAreaErasedEvent's square area. Every other event returns null.
        public static HashSet<Cell> ErasingCellsFor(ISimEvent evt)
        {
            if (evt is GroundEffectSpawnedEvent spawned && spawned.SkillId == NullGroundSkillId)
            {
                return CellBoundaryBuilder.SquareFootprint(spawned.CenterCell, spawned.FootprintRadiusCells);
            }
            if (evt is GroundAreaErasedEvent erased)
            {
                // Erasure areas are square regardless of any shape on the event.
                return CellBoundaryBuilder.SquareFootprint(erased.CenterCell, erased.RadiusCells);
            }
            return null;
        }

        // Like ErasingCellsFor, except that when both the spawned effect and the fixture are
        // nullGround and the fixture's footprint overlaps the erased Cells, the erase grows to
        // the spawned effect's shape one Cell wider.
        public static HashSet<Cell> ErasingCellsForFixture(
            ISimEvent evt, string fixtureSkillId, IReadOnlyCollection<Cell> fixtureFullFootprint)
        {
            HashSet<Cell> baseErased = ErasingCellsFor(evt);
            // Only a nullGround spawn against a nullGround fixture can widen the erase; every
            // other case returns ErasingCellsFor's result, including null.
            if (baseErased == null || !(evt is GroundEffectSpawnedEvent ge)
                || ge.SkillId != NullGroundSkillId || fixtureSkillId != NullGroundSkillId)
            {
                return baseErased;
            }
            foreach (Cell c in fixtureFullFootprint)
            {
                if (baseErased.Contains(c))
                {
                    // On the first overlapping Cell, the erase becomes the spawn's own shape with
                    // radius +1, e.g. radius 2 becomes 3.
                    return GroundEffectShapeMath.BuildCellSet(
                        ge.CenterCell, ge.FootprintRadiusCells + 1, ge.Shape);
                }
            }
            return baseErased;
        }

        // The spawn's own erased Cells as a set, or null when there are none.
        public static HashSet<Cell> InitialErasedCellsFor(GroundEffectSpawnedEvent spawned)
        {
            // Returns null rather than an empty set so callers can treat "no erasure" by null
            // check.
            return spawned.ErasedCells.Count > 0
                ? new HashSet<Cell>(spawned.ErasedCells)
                : null;
        }
    }
}
