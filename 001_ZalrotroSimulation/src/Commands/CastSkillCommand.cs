/*
 * Immutable command carrying the caster, a skill id and a target entity id; construction only
 * stores the three values without checking them.
 */
namespace Zalrotro.Simulation.Commands
{
    public readonly struct CastSkillCommand : ICommand
    {
        public readonly EntityId EntityId;
        public readonly string SkillId;
        public readonly EntityId TargetId;

        public CastSkillCommand(EntityId entityId, string skillId, EntityId targetId)
        {
            EntityId = entityId;
            SkillId = skillId;
            TargetId = targetId;
        }
    }
}
