using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    /// <summary>
    /// One of an entity's own cells changed ground (design.md §3.7.7). A
    /// multi-cell occupant publishes one event per cell actually gained or
    /// lost — kept cells stay out of the event, so a shrink names exactly the
    /// cells the entity left.
    /// </summary>
    public readonly struct EntityMovedEvent : ISimEvent
    {
        public readonly EntityId EntityId;
        public readonly Cell From;
        public readonly Cell To;

        public EventVisibility Visibility => EventVisibility.Everyone;

        /// <summary>
        /// Multi-cell movers emit one of these per cell gained or lost.
        /// </summary>
        public EntityMovedEvent(EntityId entityId, Cell from, Cell to)
        {
            EntityId = entityId;
            From = from;
            To = to;
        }
    }
}
