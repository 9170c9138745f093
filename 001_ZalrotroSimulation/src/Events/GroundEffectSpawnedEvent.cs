using System.Collections.Generic;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    public readonly struct GroundEffectSpawnedEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly int GroundEffectId;
        public readonly EntityId OwnerId;
        public readonly Team OwnerTeam;
        public readonly string SkillId;
        public readonly Cell CenterCell;
        /// <summary>
        /// The radius is read with Shape, using the same rules as GroundEffectShapeMath.
        /// </summary>
        public readonly int FootprintRadiusCells;
        public readonly double DurationSeconds;
        private readonly EventVisibility _visibility;

        /// <summary>
        /// Footprint shape: Square for every footprint that predates the
        /// trivial shapeon, explicit per effect thereafter.
        /// </summary>
        public readonly GroundEffectShape Shape;

        /// <summary>
        /// Cells this effect's spawn wiped from other living effects, with the
        /// ordering contract GroundEffect.ErasedCells defines. Empty when the
        /// earth was fresh. The wiped effects carry their own ended/erased
        /// records; dressing-only shapeon spawns also announce the wipe
        /// through GroundAreaErasedEvent (same-tick order: erasure first).
        /// </summary>
        public readonly IReadOnlyList<Cell> ErasedCells;

        public EventVisibility Visibility => _visibility;
        EntityId IOwnedSimEvent.OwnerId => OwnerId;
        Team IOwnedSimEvent.OwnerTeam => OwnerTeam;

        public GroundEffectSpawnedEvent(
            int groundEffectId,
            EntityId ownerId,
            Team ownerTeam,
            string skillId,
            Cell centerCell,
            int footprintRadiusCells,
            double durationSeconds,
            EventVisibility visibility = EventVisibility.Everyone,
            GroundEffectShape shape = GroundEffectShape.Square,
            IReadOnlyList<Cell> erasedCells = null)
        {
            GroundEffectId = groundEffectId;
            OwnerId = ownerId;
            OwnerTeam = ownerTeam;
            SkillId = skillId;
            CenterCell = centerCell;
            FootprintRadiusCells = footprintRadiusCells;
            DurationSeconds = durationSeconds;
            _visibility = visibility;
            Shape = shape;
            // Null becomes an empty list, so consumers never need a null check.
            ErasedCells = erasedCells ?? System.Array.Empty<Cell>();
        }
    }
}
