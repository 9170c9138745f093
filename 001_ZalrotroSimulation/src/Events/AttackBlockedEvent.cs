using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    /// <summary>
    /// An attack's path is held by a defensive-reaction blocker: no damage has
    /// been assessed yet. The attacker's committed window still resolves.
    /// </summary>
    public readonly struct AttackBlockedEvent : ISimEvent
    {
        /// <summary>
        /// Sent before damage resolution, so no amount is carried.
        /// </summary>
        public readonly EntityId AttackerId;
        public readonly EntityId TargetId;
        public readonly EntityId BlockerId;
        public readonly string SkillId;
        public readonly Cell TargetCell;
        public readonly Cell BlockerCell;

        public EventVisibility Visibility => EventVisibility.Everyone;

        public AttackBlockedEvent(
            EntityId attackerId,
            EntityId targetId,
            EntityId blockerId,
            string skillId,
            Cell targetCell,
            Cell blockerCell)
        {
            AttackerId = attackerId;
            TargetId = targetId;
            BlockerId = blockerId;
            SkillId = skillId;
            TargetCell = targetCell;
            BlockerCell = blockerCell;
        }
    }
}
