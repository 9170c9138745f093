/*
 * Describes one held item by its id and display name, with optional BaseIntervalMs, BaseAtk and
 * BaseMatk values and two flags, all fixed after construction.
 */
namespace Zalrotro.Simulation.DesignData
{
    public sealed class HeldItemDefinition
    {
        public readonly string Id;
        public readonly string DisplayName;
        public readonly int BaseIntervalMs;
        public readonly int BaseAtk;
        public readonly int BaseMatk;
        public readonly bool HasShield;
        public readonly bool GrantsTwoHandStaffCastReduction;

        /// <summary>
        /// Only id and displayName are required. Omitted values default to 0 or false, so an item
        /// declared with just an id and a name has no stats and no flags set.
        /// </summary>
        public HeldItemDefinition(
            string id,
            string displayName,
            int baseIntervalMs = 0,
            int baseAtk = 0,
            int baseMatk = 0,
            bool hasShield = false,
            bool grantsTwoHandStaffCastReduction = false)
        {
            Id = id;
            DisplayName = displayName;
            BaseIntervalMs = baseIntervalMs;
            BaseAtk = baseAtk;
            BaseMatk = baseMatk;
            HasShield = hasShield;
            GrantsTwoHandStaffCastReduction = grantsTwoHandStaffCastReduction;
        }
    }
}
