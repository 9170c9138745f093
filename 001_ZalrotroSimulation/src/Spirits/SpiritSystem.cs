using System;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Systems;

namespace Zalrotro.Simulation.Spirits
{
    /// <summary>
    /// Spirits are timed tokens held per unit, oldest first. Once the cap is reached, gaining a
    /// token drops the oldest one. The dead hold none.
    /// </summary>
    internal sealed class SpiritSystem
    {
        /// <summary>
        /// Expiries within this margin of the current time count as passed, so rounding in the tick
        /// arithmetic cannot keep a token alive one extra tick.
        /// </summary>
        private const double Epsilon = 1e-9;

        public const string CounterId = "spirits";

        private readonly WorldContext _ctx;

        internal SpiritSystem(WorldContext ctx)
        {
            _ctx = ctx;
        }

        /// Tokens the unit currently holds.
        internal static int Count(Entity entity)
        {
            return entity.SpiritExpiresAtSeconds.Count;
        }

        /// Gains <paramref name="count"/> tokens toward the cap, dropping the oldest when full.
        internal void Add(
            Entity entity,
            int count,
            int cap,
            double durationSeconds,
            SpiritChangeReason reason,
            double elapsedSeconds)
        {
            // A non-positive count or cap is a no-op and raises no event.
            if (entity.IsDead || count <= 0 || cap <= 0)
            {
                return;
            }

            var tokens = entity.SpiritExpiresAtSeconds;
            for (var index = 0; index < count; index++)
            {
                // Tokens are stored oldest first, so removing index 0 drops the oldest; with cap 3
                // and three held, gaining two drops the two oldest.
                if (tokens.Count >= cap)
                {
                    tokens.RemoveAt(0);
                }

                // Each token expires independently, so the list stays sorted by expiry only while
                // every gain uses the same duration.
                tokens.Add(elapsedSeconds + durationSeconds);
            }

            Raise(entity, reason);
        }

        /// Fills to at least <paramref name="fillTo"/> tokens, all expiries refreshed.
        internal void Fill(
            Entity entity,
            int fillTo,
            double durationSeconds,
            SpiritChangeReason reason,
            double elapsedSeconds)
        {
            if (entity.IsDead || fillTo <= 0)
            {
                return;
            }

            var tokens = entity.SpiritExpiresAtSeconds;
            // Fill never lowers the count: holding 5 and filling to 3 keeps 5 tokens, all with the
            // new expiry.
            var target = Math.Max(fillTo, tokens.Count);
            tokens.Clear();
            for (var index = 0; index < target; index++)
            {
                tokens.Add(elapsedSeconds + durationSeconds);
            }

            Raise(entity, reason);
        }

        /// Removes up to <paramref name="count"/> tokens, oldest first. Returns how many went.
        internal int Spend(Entity entity, int count, SpiritChangeReason reason)
        {
            var tokens = entity.SpiritExpiresAtSeconds;
            // A negative or zero count, or an empty list, spends nothing and raises no event.
            var toSpend = Math.Min(count, tokens.Count);
            if (toSpend <= 0)
            {
                return 0;
            }

            tokens.RemoveRange(0, toSpend);
            Raise(entity, reason);
            return toSpend;
        }

        internal int Clear(Entity entity, SpiritChangeReason reason)
        {
            var before = entity.SpiritExpiresAtSeconds.Count;
            if (before == 0)
            {
                return 0;
            }

            entity.SpiritExpiresAtSeconds.Clear();
            Raise(entity, reason);
            return before;
        }

        /// Drops every token whose expiry has passed; the dead hold none.
        internal void Advance(Entity entity, double elapsedSeconds)
        {
            var tokens = entity.SpiritExpiresAtSeconds;
            if (tokens.Count == 0)
            {
                return;
            }

            if (entity.IsDead)
            {
                // A dead unit loses all tokens here and reports Cleared rather than Expired.
                Clear(entity, SpiritChangeReason.Cleared);
                return;
            }

            var expired = 0;
            // The scan stops at the first live token, which relies on the list being ordered by
            // expiry.
            while (expired < tokens.Count && tokens[expired] <= elapsedSeconds + Epsilon)
            {
                expired++;
            }

            if (expired == 0)
            {
                return;
            }

            tokens.RemoveRange(0, expired);
            Raise(entity, SpiritChangeReason.Expired);
        }

        private void Raise(Entity entity, SpiritChangeReason reason)
        {
            // The event carries the count after the change, not the delta.
            _ctx.PendingEvents.Add(new CounterChangedEvent(
                entity.Id, CounterId, entity.SpiritExpiresAtSeconds.Count, reason));
        }
    }
}
