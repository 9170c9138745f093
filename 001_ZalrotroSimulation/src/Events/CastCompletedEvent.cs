using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    /// <summary>
    /// TargetId and TargetCell are null when the skill had no target of that kind.
    /// </summary>
    public readonly struct CastCompletedEvent : ISimEvent
    {
        public readonly EntityId CasterId;
        public readonly string SkillId;
        public readonly EntityId? TargetId;
        public readonly Cell? TargetCell;

        /// <summary>
        /// A targeted cast that fired into the void: no valid target. The
        /// cast still ends (not restartable), and nothing landed.
        /// </summary>
        public readonly bool Fizzled;

        public EventVisibility Visibility => EventVisibility.Everyone;

        public CastCompletedEvent(EntityId casterId, string skillId, EntityId? targetId, Cell? targetCell, bool fizzled = false)
        {
            CasterId = casterId;
            SkillId = skillId;
            TargetId = targetId;
            TargetCell = targetCell;
            Fizzled = fizzled;
        }
    }
}
