/*
 * Marks the end of a ground effect with its id, skill, centre cell, owner and team. Most events
 * here have a fixed visibility, but this one uses the visibility the caller passes in.
 */
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    public readonly struct GroundEffectExpiredEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly int GroundEffectId;
        public readonly string SkillId;
        public readonly Cell CenterCell;
        public readonly EntityId OwnerId;
        public readonly Team OwnerTeam;
        /// <summary>
        /// Holds the Visibility value. It is set once in the constructor, so each expiry keeps
        /// whatever audience the code that raised it chose.
        /// </summary>
        private readonly EventVisibility _visibility;

        public EventVisibility Visibility => _visibility;
        EntityId IOwnedSimEvent.OwnerId => OwnerId;
        Team IOwnedSimEvent.OwnerTeam => OwnerTeam;

        public GroundEffectExpiredEvent(
            int groundEffectId,
            string skillId,
            Cell centerCell,
            EntityId ownerId,
            Team ownerTeam,
            EventVisibility visibility)
        {
            GroundEffectId = groundEffectId;
            SkillId = skillId;
            CenterCell = centerCell;
            OwnerId = ownerId;
            OwnerTeam = ownerTeam;
            _visibility = visibility;
        }
    }
}
