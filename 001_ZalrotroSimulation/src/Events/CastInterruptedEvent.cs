/*
 * Tells everyone that a caster's skill was cut off. It names only the caster and the skill, with
 * no target or timing.
 */
namespace Zalrotro.Simulation.Events
{
    public readonly struct CastInterruptedEvent : ISimEvent
    {
        public readonly EntityId CasterId;
        public readonly string SkillId;

        public EventVisibility Visibility => EventVisibility.Everyone;

        public CastInterruptedEvent(EntityId casterId, string skillId)
        {
            CasterId = casterId;
            SkillId = skillId;
        }
    }
}
