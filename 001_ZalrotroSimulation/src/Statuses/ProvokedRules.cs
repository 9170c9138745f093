/*
 * Reads the "provoked" status as two percentages, an outgoing attack bonus in the high 16 bits of
 * Data and a damage-taken increase in the low 16 bits, and turns each into a multiplier; a Data of
 * 0 selects the debug constants instead.
 */
using System;

namespace Zalrotro.Simulation.Statuses
{
    internal static class ProvokedRules
    {
        private const int DebugAtkPercent = 30;
        private const int DebugDamageTakenPercent = 50;

        public static int Pack(int atkPercent, int damageTakenPercent)
        {
            // Attack percent is clamped to 0..32767 so the shifted value never sets the sign bit.
            // Pack(25, 40) gives (25 << 16) | 40, which reads back as 1.25 and 1.40. Pack(0, 0)
            // gives 0, which the readers treat as unset and replace with 30 and 50.
            return (Math.Min(Math.Max(atkPercent, 0), short.MaxValue) << 16)
                | Math.Min(Math.Max(damageTakenPercent, 0), 0xFFFF);
        }

        public static double AtkMultiplier(Entity entity, double elapsedSeconds)
        {
            if (!entity.Statuses.TryGet("provoked", out var provoked)
                || !provoked.IsActive(elapsedSeconds))
            {
                return 1.0;
            }

            var atkPercent = provoked.Data == 0
                ? DebugAtkPercent
                : provoked.Data >> 16;
            return 1.0 + atkPercent / 100.0;
        }

        public static double DamageTakenMultiplier(Entity entity, double elapsedSeconds)
        {
            if (!entity.Statuses.TryGet("provoked", out var provoked)
                || !provoked.IsActive(elapsedSeconds))
            {
                return 1.0;
            }

            var damageTakenPercent = provoked.Data == 0
                ? DebugDamageTakenPercent
                : provoked.Data & 0xFFFF;
            return 1.0 + damageTakenPercent / 100.0;
        }
    }
}
