/*
 * Adds flat STR, INT and DEX bonuses from the active buff statuses in StatBuffStatusIds to an
 * entity's build values. Pack builds the Data value. Every Effective method and IntBonus go
 * through Sum, which reads one byte of Data from each listed status that is present and unexpired,
 * so each status adds 0..255 per stat.
 */
using Zalrotro.Simulation.Combat;

namespace Zalrotro.Simulation.Statuses
{
    /// <summary>
    /// Additive flat status buff. Data packs three 8-bit deltas: STR bits 0-7,
    /// INT bits 8-15, DEX bits 16-23.
    /// </summary>
    internal static class StatBuffs
    {
        /// <summary>
        /// Adding an id here makes its Data count toward all three stats and toward HasAny.
        /// </summary>
        private static readonly string[] StatBuffStatusIds = { "halo" };

        public static int Pack(int str, int intStat, int dex)
        {
            // Example: Pack(5, 3, 2) = 5 | (3 << 8) | (2 << 16) = 131845; with build STR 10,
            // EffectiveStr then gives 15.
            return (str & 0xFF) | ((intStat & 0xFF) << 8) | ((dex & 0xFF) << 16);
        }

        public static int EffectiveStr(Entity entity, double elapsedSeconds)
        {
            return entity.Build.Str + Sum(entity, elapsedSeconds, shift: 0);
        }

        public static int EffectiveInt(Entity entity, double elapsedSeconds)
        {
            return entity.Build.IntStat + Sum(entity, elapsedSeconds, shift: 8);
        }

        public static int EffectiveDex(Entity entity, double elapsedSeconds)
        {
            return entity.Build.Dex + Sum(entity, elapsedSeconds, shift: 16);
        }

        /// <summary>
        /// Returns only the buff part of EffectiveInt, without the build value.
        /// </summary>
        internal static int IntBonus(Entity entity, double elapsedSeconds)
        {
            return Sum(entity, elapsedSeconds, shift: 8);
        }

        internal static bool HasAny(Entity entity, double elapsedSeconds)
        {
            for (var i = 0; i < StatBuffStatusIds.Length; i++)
            {
                if (entity.Statuses.IsActive(StatBuffStatusIds[i], elapsedSeconds))
                {
                    return true;
                }
            }
            return false;
        }

        private static int Sum(Entity entity, double elapsedSeconds, int shift)
        {
            var total = 0;
            for (var i = 0; i < StatBuffStatusIds.Length; i++)
            {
                if (entity.Statuses.TryGet(StatBuffStatusIds[i], out var status)
                    && status.IsActive(elapsedSeconds))
                {
                    total += ((status.Data >> shift) & 0xFF);
                }
            }
            return total;
        }
    }
}
