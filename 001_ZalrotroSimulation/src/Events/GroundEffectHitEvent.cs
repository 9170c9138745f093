/*
 * Tells everyone that a ground effect struck a target, and gives the running hit count and the
 * number of hits required.
 */
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    public readonly struct GroundEffectHitEvent : ISimEvent
    {
        public readonly EntityId TargetId;
        public readonly int GroundEffectId;
        public readonly string SkillId;
        /// <summary>
        /// Stored as given; nothing in this struct checks or reacts when HitCount reaches
        /// HitsRequired.
        /// </summary>
        public readonly int HitCount;
        public readonly int HitsRequired;

        public EventVisibility Visibility => EventVisibility.Everyone;

        public GroundEffectHitEvent(
            EntityId targetId,
            int groundEffectId,
            string skillId,
            int hitCount,
            int hitsRequired)
        {
            TargetId = targetId;
            GroundEffectId = groundEffectId;
            SkillId = skillId;
            HitCount = hitCount;
            HitsRequired = hitsRequired;
        }
    }
}
