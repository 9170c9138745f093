using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    /// <summary>
    /// One ray's cells, each tagged with the pending seed (selection rank 0..3)
    /// whose strike it carries. Dressing only — the warning disk stays one
    /// composite over the union of rays (design.md §6.4).
    /// </summary>
    public readonly struct CinderRay
    {
        /// <summary>
        /// SeedIndex is for dressing; SeedGroundEffectId links the ray to the seed's effect.
        /// </summary>
        public readonly int SeedIndex;
        public readonly int SeedGroundEffectId;
        /// <summary>
        /// The array is shared, not copied, so mutating it after construction changes the event.
        /// </summary>
        public readonly Cell[] Cells;

        public CinderRay(int seedIndex, int seedGroundEffectId, Cell[] cells)
        {
            SeedIndex = seedIndex;
            SeedGroundEffectId = seedGroundEffectId;
            Cells = cells;
        }
    }

    /// <summary>
    /// Cinder Strikes announced (design.md §6.4). Discloses every pending seed
    /// cell, the source's final crossing, and the shared impact tick — the crossing
    /// as data so the preview tests it and the renderer paints it, never a duplicate
    /// of the trigger's arithmetic. Everyone: the strike is a public warning.
    /// </summary>
    public readonly struct CinderStrikeTelegraphEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly int StrikeId;
        public readonly EntityId OwnerId;
        public readonly Team OwnerTeam;
        public readonly string SkillId;
        public readonly Cell Crossing;
        /// <summary>
        /// Absolute tick, so preview and impact agree on timing without recomputing it.
        /// </summary>
        public readonly long ImpactTick;

        /// <summary>
        /// The junction ray(s) — one CinderRay per seed whose line carries it —
        /// in fixed +x, -x, +y, -y order, per seed in selection rank order. Every
        /// ray includes the crossing itself. Listed so the renderer can draw the
        /// rays as connected cells rather than scanning GroundEffect state (the
        /// selection data does not survive the source's removal).
        /// </summary>
        public readonly CinderRay[] Rays;

        public EventVisibility Visibility => EventVisibility.Everyone;
        EntityId IOwnedSimEvent.OwnerId => OwnerId;
        Team IOwnedSimEvent.OwnerTeam => OwnerTeam;

        public CinderStrikeTelegraphEvent(
            int strikeId,
            EntityId ownerId,
            Team ownerTeam,
            string skillId,
            Cell crossing,
            long impactTick,
            CinderRay[] rays)
        {
            StrikeId = strikeId;
            OwnerId = ownerId;
            OwnerTeam = ownerTeam;
            SkillId = skillId;
            Crossing = crossing;
            ImpactTick = impactTick;
            // The array is stored as given; the +x, -x, +y, -y order documented above is for the
            // producer to keep.
            Rays = rays;
        }
    }
}
