/*
 * Reports to everyone how much damage an attacker dealt to a target, along with the target's cell
 * and the damage source. The target's remaining hit points are optional and are flagged by
 * HasTargetHpAfter.
 */
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    public readonly struct DamageDealtEvent : ISimEvent
    {
        public readonly EntityId AttackerId;
        public readonly EntityId TargetId;
        public readonly int Amount;
        /// <summary>
        /// True unless the caller passes false. When it is false, TargetHpAfter holds only whatever
        /// value the caller supplied and does not describe the target.
        /// </summary>
        public readonly bool HasTargetHpAfter;
        public readonly int TargetHpAfter;
        public readonly Cell TargetCell;
        public readonly DamageSource Source;

        public EventVisibility Visibility => EventVisibility.Everyone;

        public DamageDealtEvent(
            EntityId attackerId,
            EntityId targetId,
            int amount,
            int targetHpAfter,
            Cell targetCell,
            DamageSource source,
            bool hasTargetHpAfter = true)
        {
            AttackerId = attackerId;
            TargetId = targetId;
            Amount = amount;
            HasTargetHpAfter = hasTargetHpAfter;
            TargetHpAfter = targetHpAfter;
            TargetCell = targetCell;
            Source = source;
        }
    }
}
