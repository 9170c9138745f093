using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    /// <summary>
    /// A ground-cast skill's targeted board cell, announced at cast start: one
    /// ahead of the caster's facing snapped to the eight-way sector
    /// (GroundCastDirection8Math) and clamped toward the caster when the arena
    /// wall cuts the facing ray short — uniformly for every cast width.
    /// Everyone: the cell is a public warning while the windup shows.
    /// </summary>
    public readonly struct GroundCastTargetCellEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly EntityId CasterId;
        public readonly Team CasterTeam;
        public readonly string SkillId;
        public readonly Cell TargetCell;

        /// <summary>
        /// The caster serves as owner for ownership-based routing.
        /// </summary>
        public EntityId OwnerId => CasterId;
        public Team OwnerTeam => CasterTeam;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public GroundCastTargetCellEvent(EntityId casterId, Team casterTeam, string skillId, Cell targetCell)
        {
            CasterId = casterId;
            CasterTeam = casterTeam;
            SkillId = skillId;
            TargetCell = targetCell;
        }
    }
}
