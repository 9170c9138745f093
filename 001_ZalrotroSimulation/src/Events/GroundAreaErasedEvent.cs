using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    /// <summary>
    /// Ground dressing changed across a cell area without a ground effect's own
    /// lifecycle record: the trivial shapeon's wipe of still-living earth. The
    /// wiped living effects carry their own ended/erased events; this one is
    /// the dressing renderer's single signal that the footprint changed.
    /// </summary>
    public readonly struct GroundAreaErasedEvent : ISimEvent
    {
        public readonly Cell CenterCell;
        /// <summary>
        /// The area is given as center and radius; no shape is carried.
        /// </summary>
        public readonly int RadiusCells;
        public readonly string SourceSkillId;

        public EventVisibility Visibility => EventVisibility.Everyone;

        public GroundAreaErasedEvent(Cell centerCell, int radiusCells, string sourceSkillId)
        {
            CenterCell = centerCell;
            RadiusCells = radiusCells;
            SourceSkillId = sourceSkillId;
        }
    }
}
