/*
 * Announces the start of a cast to everyone: who casts, which skill, the optional entity target
 * and how long the cast runs. The ground-cast direction defaults to null, so casts that have no
 * facing sector can leave it out.
 */
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    public readonly struct CastStartedEvent : ISimEvent
    {
        public readonly EntityId CasterId;
        public readonly string SkillId;
        public readonly EntityId? TargetId;
        /// <summary>
        /// Stored exactly as passed, with no clamping, so a negative or zero duration reaches
        /// listeners unchanged.
        /// </summary>
        public readonly double CastDurationSeconds;

        /// <summary>
        /// Facing-sector axis for ground casts (Stormcall), resolved against
        /// the caster's position when the cast began.
        /// </summary>
        public readonly GroundCastDirection8? GroundCastDirection;

        public EventVisibility Visibility => EventVisibility.Everyone;

        public CastStartedEvent(
            EntityId casterId,
            string skillId,
            EntityId? targetId,
            double castDurationSeconds,
            GroundCastDirection8? groundCastDirection = null)
        {
            CasterId = casterId;
            SkillId = skillId;
            TargetId = targetId;
            CastDurationSeconds = castDurationSeconds;
            GroundCastDirection = groundCastDirection;
        }
    }
}
