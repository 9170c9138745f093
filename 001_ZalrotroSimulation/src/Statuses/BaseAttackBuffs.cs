/*
 * Computes the attack and magic attack of an entity's current held item, plus flat bonuses from
 * the active buff statuses listed in BuffStatusIds. Pack builds the status Data value. AtkBonus
 * and MatkBonus both go through Sum, which reads one 16-bit half of Data from each listed status
 * that is present and unexpired. The effective values and BaseAtkRatio add those bonuses to the
 * held item's base numbers, and return 0 or 1.0 when there is no held item.
 */
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Simulation.Statuses
{
    /// <summary>
    /// Additive flat current-held weapon buff. Blessed Arms Data packs ATK in
    /// bits 0-15 and MATK in bits 16-31.
    /// </summary>
    internal static class BaseAttackBuffs
    {
        /// <summary>
        /// Status ids whose Data is read as a packed ATK/MATK bonus; adding an id here makes HasAny
        /// and both bonus sums include it.
        /// </summary>
        private static readonly string[] BuffStatusIds = { "blessedArms" };

        public static int Pack(int atkFlat, int matkFlat)
        {
            // Each half is masked to 16 bits and Sum reads it back unsigned, so bonuses stay in
            // 0..65535; for example Pack(12, 5) gives 12 | (5 << 16) = 327692.
            return (atkFlat & 0xFFFF) | ((matkFlat & 0xFFFF) << 16);
        }

        internal static bool HasAny(Entity entity, double elapsedSeconds)
        {
            for (var i = 0; i < BuffStatusIds.Length; i++)
            {
                if (entity.Statuses.IsActive(BuffStatusIds[i], elapsedSeconds))
                {
                    return true;
                }
            }

            return false;
        }

        internal static int AtkBonus(Entity entity, double elapsedSeconds)
        {
            return Sum(entity, elapsedSeconds, shift: 0);
        }

        internal static int MatkBonus(Entity entity, double elapsedSeconds)
        {
            return Sum(entity, elapsedSeconds, shift: 16);
        }

        internal static int EffectiveBaseAtk(Entity entity, double elapsedSeconds)
        {
            if (!HeldItemRules.TryGetCurrentHeldItem(entity, out var held))
            {
                return 0;
            }

            return held.BaseAtk + AtkBonus(entity, elapsedSeconds);
        }

        internal static int EffectiveBaseMatk(Entity entity, double elapsedSeconds)
        {
            if (!HeldItemRules.TryGetCurrentHeldItem(entity, out var held))
            {
                return 0;
            }

            return held.BaseMatk + MatkBonus(entity, elapsedSeconds);
        }

        // Unequipped/fist entities have no BaseAtk to multiply.
        internal static double BaseAtkRatio(Entity entity, double elapsedSeconds)
        {
            if (!HeldItemRules.TryGetCurrentHeldItem(entity, out var held) || held.BaseAtk <= 0)
            {
                return 1.0;
            }

            // Example: base ATK 80 with a bonus of 20 gives (80 + 20) / 80 = 1.25.
            return (double)(held.BaseAtk + AtkBonus(entity, elapsedSeconds)) / held.BaseAtk;
        }

        private static int Sum(Entity entity, double elapsedSeconds, int shift)
        {
            var total = 0;
            for (var i = 0; i < BuffStatusIds.Length; i++)
            {
                if (entity.Statuses.TryGet(BuffStatusIds[i], out var status)
                    && status.IsActive(elapsedSeconds))
                {
                    // The mask after the shift keeps each bonus in 0..65535, even when a large
                    // MATK half has set bit 31 and made Data negative.
                    total += (status.Data >> shift) & 0xFFFF;
                }
            }
            return total;
        }
    }
}
