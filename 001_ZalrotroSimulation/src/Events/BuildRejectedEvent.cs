/*
 * Reports why a build was refused for one entity and shows it only to the caster. The owner
 * properties return that entity's id and team, so the refused entity is treated as the event's
 * owner.
 */
namespace Zalrotro.Simulation.Events
{
    public readonly struct BuildRejectedEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly EntityId EntityId;
        public readonly Team EntityTeam;
        public readonly BuildRejectReason Reason;
        public EntityId OwnerId => EntityId;
        public Team OwnerTeam => EntityTeam;

        public EventVisibility Visibility => EventVisibility.CasterOnly;

        public BuildRejectedEvent(EntityId entityId, Team entityTeam, BuildRejectReason reason)
        {
            EntityId = entityId;
            EntityTeam = entityTeam;
            Reason = reason;
        }
    }
}
