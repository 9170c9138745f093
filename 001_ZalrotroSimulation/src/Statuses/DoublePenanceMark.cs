/*
 * Lets a one-time "doublePenanceMark" status multiply the next damage its target takes, then
 * removes the mark; Pack turns a fractional multiplier into the integer Data that TryConsume
 * reads.
 */
using System;

namespace Zalrotro.Simulation.Statuses
{
    internal readonly struct MarkResult
    {
        public readonly int Damage;
        public readonly bool Consumed;
        public readonly int Multiplier;

        public MarkResult(int damage, bool consumed, int multiplier = 1)
        {
            Damage = damage;
            Consumed = consumed;
            Multiplier = multiplier;
        }
    }

    internal static class DoublePenanceMark
    {
        // TEST-ONLY constant default if Data is unset.
        private const int DebugAppliedMultiplier = 2;

        public static MarkResult TryConsume(Entity target, int damage, double elapsedSeconds)
        {
            if (!target.Statuses.TryGet("doublePenanceMark", out var mark) || !mark.IsActive(elapsedSeconds))
            {
                return new MarkResult(damage, false);
            }

            // Data of 0 or less falls back to the default; for example damage 150 with Data 3
            // yields 450.
            var multiplier = mark.Data > 0 ? mark.Data : DebugAppliedMultiplier;
            // Removal comes before the checked multiply, so an OverflowException from the multiply
            // still leaves the mark gone.
            target.Statuses.Remove("doublePenanceMark");
            return new MarkResult(checked(damage * multiplier), true, multiplier);
        }

        public static int Pack(double multiplier)
        {
            // Math.Round rounds halves to even, so 2.5 packs to 2 and 3.5 to 4; anything that
            // rounds below 1, such as 0.3, packs to 1.
            return (int)Math.Max(1, Math.Round(multiplier));
        }
    }
}
