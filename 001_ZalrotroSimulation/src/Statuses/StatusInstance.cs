namespace Zalrotro.Simulation.Statuses
{
    /// <summary>
    /// Expiry is expressed in tick-derived simulated seconds so status timelines do not
    /// round to integer ticks at non-integer tickRate values.
    /// </summary>
    internal readonly struct StatusInstance
    {
        public readonly string StatusId;
        public readonly EntityId? SourceId;
        public readonly long AppliedAtTick;
        public readonly double? ExpiresAtSeconds;
        public readonly int Data;

        public StatusInstance(
            string statusId,
            EntityId? sourceId,
            long appliedAtTick,
            double? expiresAtSeconds = null,
            int data = 0)
        {
            StatusId = statusId;
            SourceId = sourceId;
            AppliedAtTick = appliedAtTick;
            ExpiresAtSeconds = expiresAtSeconds;
            Data = data;
        }

        public bool IsActive(double elapsedSeconds)
        {
            // The 1e-9 tolerance makes a status expire on the tick that reaches its expiry despite
            // floating-point error; a null expiry never ends.
            return !ExpiresAtSeconds.HasValue || elapsedSeconds + 1e-9 < ExpiresAtSeconds.Value;
        }
    }
}
