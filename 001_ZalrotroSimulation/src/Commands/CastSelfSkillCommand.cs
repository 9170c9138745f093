/*
 * Immutable command pairing an acting entity with a skill id and no target; the skill id string is
 * stored unchecked.
 */
namespace Zalrotro.Simulation.Commands
{
    public readonly struct CastSelfSkillCommand : ICommand
    {
        public readonly EntityId EntityId;
        public readonly string SkillId;

        public CastSelfSkillCommand(EntityId entityId, string skillId)
        {
            EntityId = entityId;
            SkillId = skillId;
        }
    }
}
