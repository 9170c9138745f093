using System.Collections.Generic;

namespace Zalrotro.Simulation.DesignData
{
    /// <summary>Immutable class config for server combat and snapshots (see <c>DEV_ENVIRONMENT.md</c> bootstrap pack).</summary>
    public sealed class ClassDefinition
    {
        /// <summary>
        /// The fields are readonly, but the lists are kept as the caller passed them.
        /// </summary>
        public readonly string Id;
        public readonly int BaseHp;
        public readonly int BaseSp;
        public readonly int BaseCarryCapacity;
        public readonly IReadOnlyList<HeldItemDefinition> HeldItems;
        public readonly string DefaultHeldItemId;
        public readonly IReadOnlyList<string> SkillIds;
        /// <summary>
        /// Named builds that fixed-build sims can look up by Id.
        /// </summary>
        public readonly IReadOnlyList<BuildPreset> PresetBuilds;

        /// <summary>True for classes that may cast while walking.</summary>
        public readonly bool WalkingCast;

        /// <summary>Client rig pack id (e.g. "warlock"). Server snapshot uses this instead of a baked-in RigKind.</summary>
        public readonly string RigId;

        /// <summary>MS% added when mounted (e.g. 0.2 = +20%). Warlock base is 0.</summary>
        public readonly double MountMoveSpeedPercent;

        /// <summary>
        /// With no rig given, the rig defaults to "warlock"; walking cast defaults to off and the
        /// mount bonus to 0.
        /// </summary>
        public ClassDefinition(
            string id,
            int baseHp,
            int baseSp,
            int baseCarryCapacity,
            IReadOnlyList<HeldItemDefinition> heldItems,
            string defaultHeldItemId,
            IReadOnlyList<string> skillIds,
            IReadOnlyList<BuildPreset> presetBuilds,
            bool walkingCast = false,
            string rigId = "warlock",
            double mountMoveSpeedPercent = 0d)
        {
            Id = id;
            BaseHp = baseHp;
            BaseSp = baseSp;
            BaseCarryCapacity = baseCarryCapacity;
            // Lists are stored without null or content checks, so DefaultHeldItemId is not checked
            // against HeldItems here.
            HeldItems = heldItems;
            DefaultHeldItemId = defaultHeldItemId;
            SkillIds = skillIds;
            PresetBuilds = presetBuilds;
            WalkingCast = walkingCast;
            RigId = rigId;
            MountMoveSpeedPercent = mountMoveSpeedPercent;
        }
    }
}
