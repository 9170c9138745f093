using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    /// <summary>
    /// One committed swing's window elapsed with the target still valid: the
    /// gap to the next swing has begun. ExecutedSkillId stays basic-attack;
    /// this names the act so presentation can voice the swing itself.
    /// </summary>
    public readonly struct BasicAttackSwingEvent : ISimEvent
    {
        public readonly EntityId AttackerId;
        public readonly EntityId TargetId;
        public readonly Cell TargetCell;

        /// <summary>Seconds until the next committed swing begins.</summary>
        public readonly double NextSwingInSeconds;

        public EventVisibility Visibility => EventVisibility.Everyone;

        public BasicAttackSwingEvent(
            EntityId attackerId,
            EntityId targetId,
            Cell targetCell,
            double nextSwingInSeconds)
        {
            AttackerId = attackerId;
            TargetId = targetId;
            TargetCell = targetCell;
            // Negative gaps are clamped to 0, so consumers never see a negative timer.
            NextSwingInSeconds = nextSwingInSeconds < 0 ? 0 : nextSwingInSeconds;
        }
    }
}
