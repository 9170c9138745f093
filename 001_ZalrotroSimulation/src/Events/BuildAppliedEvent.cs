/*
 * Carries the build accepted for one entity and shows it only to the caster. OwnerId and OwnerTeam
 * reuse the entity's own id and team, so that entity counts as the event's owner.
 */
namespace Zalrotro.Simulation.Events
{
    public readonly struct BuildAppliedEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly EntityId EntityId;
        public readonly Team EntityTeam;
        public readonly PlayerBuild Build;
        public EntityId OwnerId => EntityId;
        public Team OwnerTeam => EntityTeam;

        public EventVisibility Visibility => EventVisibility.CasterOnly;

        public BuildAppliedEvent(EntityId entityId, Team entityTeam, PlayerBuild build)
        {
            EntityId = entityId;
            EntityTeam = entityTeam;
            Build = build;
        }
    }
}
