using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    /// <summary>
    /// A pending seed's lifetime ran out before it was struck (design.md §6.3).
    /// Emitted at removal, per seed — the strike's impact event reports only the
    /// seeds that landed.
    /// </summary>
    public readonly struct CinderSeedFizzleEvent : ISimEvent, IOwnedSimEvent
    {
        /// <summary>
        /// Identifies the seed's own ground effect, so its dressing can be removed.
        /// </summary>
        public readonly int GroundEffectId;
        public readonly EntityId OwnerId;
        public readonly Team OwnerTeam;

        /// <summary>The seed's selection rank (0..3). Dressing only.</summary>
        public readonly int SeedIndex;

        public readonly Cell Cell;

        public EventVisibility Visibility => EventVisibility.Everyone;
        /// <summary>
        /// Explicit implementations expose the public fields through the interface.
        /// </summary>
        EntityId IOwnedSimEvent.OwnerId => OwnerId;
        Team IOwnedSimEvent.OwnerTeam => OwnerTeam;

        public CinderSeedFizzleEvent(
            int groundEffectId,
            EntityId ownerId,
            Team ownerTeam,
            int seedIndex,
            Cell cell)
        {
            GroundEffectId = groundEffectId;
            OwnerId = ownerId;
            OwnerTeam = ownerTeam;
            SeedIndex = seedIndex;
            Cell = cell;
        }
    }
}
