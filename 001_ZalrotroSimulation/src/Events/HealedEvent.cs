/*
 * Reports to everyone that a caster healed a target.
 */
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    public readonly struct HealedEvent : ISimEvent
    {
        public readonly EntityId CasterId;
        public readonly EntityId TargetId;
        /// <summary>
        /// Defaults to true. When it is false, the heal is reported without a meaningful amount,
        /// and Amount only echoes the value that was passed in.
        /// </summary>
        public readonly bool HasAmount;
        public readonly int Amount;

        public EventVisibility Visibility => EventVisibility.Everyone;

        public HealedEvent(EntityId casterId, EntityId targetId, int amount, bool hasAmount = true)
        {
            CasterId = casterId;
            TargetId = targetId;
            HasAmount = hasAmount;
            Amount = amount;
        }
    }
}
