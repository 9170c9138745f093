/*
 * Records for impacts that are scheduled now and resolved later: Cinder Ray strikes at a ray
 * crossing, Genesis Meteor strikes, and steam vents aimed at a target. Each record keeps the
 * owner, the owner's team, the skill id and its overcharge flag as they were at staging time.
 * Cinder strikes and steam vents are timed by a simulation tick number, while meteors use seconds,
 * with a separate shadow time that comes before impact. All fields except ShadowSent are readonly.
 */
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation
{
    // Cinder Ray (design §19): delayed strike at a ray crossing, staged per cast.
    internal sealed class PendingCinderStrike { public readonly int Id; public readonly EntityId OwnerId; public readonly Team OwnerTeam; public readonly string SkillId; public readonly Cell Crossing; public readonly long ImpactTick; public readonly bool IsOvercharged; public readonly Events.CinderRay[] Rays; public PendingCinderStrike(int id, EntityId ownerId, Team ownerTeam, string skillId, Cell crossing, long impactTick, bool isOvercharged, Events.CinderRay[] rays) { Id = id; OwnerId = ownerId; OwnerTeam = ownerTeam; SkillId = skillId; Crossing = crossing; ImpactTick = impactTick; IsOvercharged = isOvercharged; Rays = rays; } }

    // Genesis Meteor damaging strike (design §5): resolves after the shadow phase.
    internal sealed class PendingMeteor
    {
        /// <summary>
        /// The meteor is tied to a ground effect by that effect's id rather than by its own id.
        /// </summary>
        public readonly int GroundEffectId;
        public readonly EntityId OwnerId;
        public readonly Team OwnerTeam;
        public readonly string SkillId;
        public readonly Cell Cell;
        public readonly string? VariantId;
        public readonly int SplashRadiusCells;  // 0 = single cell
        /// <summary>
        /// Two timestamps: the shadow stage at ShadowAtSeconds, the damaging strike at
        /// ImpactAtSeconds.
        /// </summary>
        public readonly double ShadowAtSeconds;
        public readonly double ImpactAtSeconds;
        public readonly bool IsOvercharged;
        /// <summary>
        /// The only writable field, so the shadow stage can be marked as done on the existing
        /// record without rebuilding it.
        /// </summary>
        public bool ShadowSent;

        public PendingMeteor(int groundEffectId, EntityId ownerId, Team ownerTeam,
            string skillId, string? variantId, Cell cell, int splashRadiusCells,
            double shadowAtSeconds, double impactAtSeconds, bool isOvercharged)
        {
            GroundEffectId = groundEffectId;
            OwnerId = ownerId;
            OwnerTeam = ownerTeam;
            SkillId = skillId;
            VariantId = variantId;
            Cell = cell;
            SplashRadiusCells = splashRadiusCells;
            ShadowAtSeconds = shadowAtSeconds;
            ImpactAtSeconds = impactAtSeconds;
            IsOvercharged = isOvercharged;
        }
    }

    internal sealed class PendingSteamVent
    {
        public readonly int Id;
        public readonly EntityId OwnerId;
        public readonly Team OwnerTeam;
        /// <summary>
        /// Unlike the other records, a vent carries a specific target entity as well as a cell.
        /// </summary>
        public readonly EntityId TargetId;
        public readonly string SkillId;
        public readonly Cell VentCell;
        public readonly double RatioPct;
        public readonly bool IsOvercharged;
        /// <summary>
        /// Measured in simulation ticks (long), not seconds.
        /// </summary>
        public readonly long ImpactTick;

        public PendingSteamVent(int id, EntityId ownerId, Team ownerTeam, EntityId targetId,
            string skillId, Cell ventCell, double ratioPct, bool isOvercharged, long impactTick)
        {
            Id = id;
            OwnerId = ownerId;
            OwnerTeam = ownerTeam;
            TargetId = targetId;
            SkillId = skillId;
            VentCell = ventCell;
            RatioPct = ratioPct;
            IsOvercharged = isOvercharged;
            ImpactTick = impactTick;
        }
    }
}
