/*
 * Records for everyone that a strike landed, with its id, owner, team, skill and crossing cell.
 * The owner members are also exposed through the owned-event interface, and those explicit
 * implementations return the public fields of the same name.
 */
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    /// <summary>
    /// Cinder Strikes landed. Explosions, damage, will-gain, and Ashen Refrain
    /// marks arrive as their own events (design.md §6.4, §6.5, §7.1).
    /// </summary>
    public readonly struct CinderStrikeImpactEvent : ISimEvent, IOwnedSimEvent
    {
        /// <summary>
        /// The telegraph event carries the same kind of strike id together with the rays and impact
        /// tick, which this event leaves out.
        /// </summary>
        public readonly int StrikeId;
        public readonly EntityId OwnerId;
        public readonly Team OwnerTeam;
        public readonly string SkillId;
        public readonly Cell Crossing;

        public EventVisibility Visibility => EventVisibility.Everyone;
        EntityId IOwnedSimEvent.OwnerId => OwnerId;
        Team IOwnedSimEvent.OwnerTeam => OwnerTeam;

        public CinderStrikeImpactEvent(
            int strikeId,
            EntityId ownerId,
            Team ownerTeam,
            string skillId,
            Cell crossing)
        {
            StrikeId = strikeId;
            OwnerId = ownerId;
            OwnerTeam = ownerTeam;
            SkillId = skillId;
            Crossing = crossing;
        }
    }
}
