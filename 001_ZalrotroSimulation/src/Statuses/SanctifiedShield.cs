/*
 * Models a shield status that absorbs physical damage until its capacity or its hit count runs
 * out. Data holds capacity in bits 8-31 and remaining hits in bits 0-7; Pack, CapacityOf and
 * HitsOf convert between them. TryAbsorb takes damage from the capacity and spends one hit. It
 * then either removes the status with the reason it ended or stores a new instance with the
 * reduced values.
 */
using Zalrotro.Simulation.Events;

namespace Zalrotro.Simulation.Statuses
{
    internal readonly struct ShieldAbsorbResult
    {
        public readonly int Absorbed;
        public readonly int Remainder;
        public readonly int RemainingCapacity;
        public readonly int RemainingHits;
        public readonly StatusExpireReason? Ended;

        public ShieldAbsorbResult(
            int absorbed,
            int remainder,
            int remainingCapacity,
            int remainingHits,
            StatusExpireReason? ended)
        {
            Absorbed = absorbed;
            Remainder = remainder;
            RemainingCapacity = remainingCapacity;
            RemainingHits = remainingHits;
            Ended = ended;
        }
    }

    internal static class SanctifiedShield
    {
        public const int MaxCapacity = 0xFFFFFF;
        public const int MaxHits = 0xFF;

        public static int Pack(int capacity, int hits)
        {
            // Capacity is clamped to 0..0xFFFFFF and hits to 0..255; a large capacity sets bit 31,
            // so Data can be negative.
            return ((System.Math.Max(0, System.Math.Min(MaxCapacity, capacity)) & MaxCapacity) << 8)
                | (System.Math.Max(0, System.Math.Min(MaxHits, hits)) & MaxHits);
        }

        /// <summary>
        /// The mask after the arithmetic shift drops the sign-extended bits, so a negative Data
        /// still yields the stored capacity.
        /// </summary>
        public static int CapacityOf(int data) => (data >> 8) & MaxCapacity;

        public static int HitsOf(int data) => data & MaxHits;

        public static ShieldAbsorbResult TryAbsorb(
            Entity target,
            bool isPhysical,
            int damage,
            double elapsedSeconds)
        {
            if (!isPhysical
                || damage <= 0
                || !target.Statuses.TryGet("sanctifiedShield", out var shield)
                || !shield.IsActive(elapsedSeconds))
            {
                // Here the remaining capacity and hits are reported as 0 and say nothing about a
                // shield that may still be present.
                return new ShieldAbsorbResult(0, damage, 0, 0, null);
            }

            var capacity = CapacityOf(shield.Data);
            var hits = HitsOf(shield.Data);
            var absorbed = System.Math.Min(damage, capacity);
            capacity -= absorbed;
            // Each absorbing hit costs one hit, whatever its size.
            hits--;

            StatusExpireReason? ended = null;
            // Capacity is checked first, so when both run out on the same hit the reason is
            // CapacityDepleted.
            if (capacity <= 0)
            {
                ended = StatusExpireReason.CapacityDepleted;
            }
            else if (hits <= 0)
            {
                ended = StatusExpireReason.HitsDepleted;
            }

            if (ended.HasValue)
            {
                target.Statuses.Remove("sanctifiedShield");
            }
            else
            {
                // The updated counts are stored by replacing the instance while keeping its id,
                // source, tick and expiry.
                target.Statuses.Apply(new StatusInstance(
                    shield.StatusId,
                    shield.SourceId,
                    shield.AppliedAtTick,
                    shield.ExpiresAtSeconds,
                    Pack(capacity, hits)));
            }

            // Example: capacity 100 with 3 hits takes 40, giving absorbed 40, remainder 0, and 60
            // capacity and 2 hits left. It then takes 150, giving absorbed 60, remainder 90, and
            // CapacityDepleted.
            return new ShieldAbsorbResult(absorbed, damage - absorbed, capacity, hits, ended);
        }
    }
}
