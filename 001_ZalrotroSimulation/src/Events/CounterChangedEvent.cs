namespace Zalrotro.Simulation.Events
{
    public readonly struct CounterChangedEvent : ISimEvent
    {
        public readonly EntityId TargetId;
        public readonly string CounterId;
        /// <summary>
        /// Count is the new total, not a delta.
        /// </summary>
        public readonly int Count;

        /// <summary>
        /// Why the counter changed (design.md §8.3) — for an Absolute
        /// Devotion release and for a spirit being given up. Recorder
        /// annotation only.
        /// </summary>
        public readonly SpiritChangeReason Reason;

        public EventVisibility Visibility => EventVisibility.Everyone;

        public CounterChangedEvent(
            EntityId targetId, string counterId, int count,
            SpiritChangeReason reason = SpiritChangeReason.None)
        {
            // Defaults to None for counters unrelated to spirits.
            Reason = reason;
            TargetId = targetId;
            CounterId = counterId;
            Count = count;
        }
    }
}
