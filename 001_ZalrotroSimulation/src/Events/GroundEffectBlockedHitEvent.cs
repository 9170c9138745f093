/*
 * Tells everyone that a ground effect stopped an attacker's hit on a target at one cell. It also
 * names the effect, its skill and its owning team.
 */
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    public readonly struct GroundEffectBlockedHitEvent : ISimEvent
    {
        public readonly EntityId AttackerId;
        public readonly EntityId TargetId;
        public readonly int GroundEffectId;
        public readonly string SkillId;
        public readonly Team OwnerTeam;
        public readonly Cell Cell;
        /// <summary>
        /// The number of hits this effect has blocked so far, read together with BlockedHitsLimit.
        /// Both values are copied from the caller unchanged, and nothing here compares one to the
        /// other.
        /// </summary>
        public readonly int BlockedHitCount;
        public readonly int BlockedHitsLimit;

        public EventVisibility Visibility => EventVisibility.Everyone;

        public GroundEffectBlockedHitEvent(
            EntityId attackerId,
            EntityId targetId,
            int groundEffectId,
            string skillId,
            Team ownerTeam,
            Cell cell,
            int blockedHitCount,
            int blockedHitsLimit)
        {
            AttackerId = attackerId;
            TargetId = targetId;
            GroundEffectId = groundEffectId;
            SkillId = skillId;
            OwnerTeam = ownerTeam;
            Cell = cell;
            BlockedHitCount = blockedHitCount;
            BlockedHitsLimit = blockedHitsLimit;
        }
    }
}
