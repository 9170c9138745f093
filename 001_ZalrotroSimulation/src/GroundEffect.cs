/*
 * GroundEffect models a skill effect placed on the grid: owner and team, center, radius, shape,
 * tick interval and lifetime, plus per-skill extras that are set after construction. Cells can be
 * erased one at a time, which removes them from the active area without changing its shape.
 * GroundEffectSnapshot is the immutable outward copy, with hit counts per target
 * (GroundEffectHitCount), a blocked-hit count and the erased cells. Null lists in the snapshot
 * become empty arrays.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation
{
    internal sealed class GroundEffect
    {
        public readonly int Id;
        public readonly EntityId OwnerId;
        public readonly Team OwnerTeam;
        public readonly string SkillId;
        public readonly Cell CenterCell;
        public readonly int FootprintRadiusCells;
        public readonly double TickIntervalSeconds;
        public readonly EventVisibility Visibility;
        public readonly string? VariantId;
        public readonly int KnockbackDistanceCells;
        public readonly double SpawnedAtSeconds;
        public readonly double ExpiresAtSeconds;
        public readonly GroundEffectShape Shape;
        public readonly bool IsOvercharged;
        // Per-region erasure markers (Cinder Ray crossing). Separate set mapped into the snapshot.
        HashSet<Cell> _erasedCells;
        /// <summary>
        /// A cell is active only when it lies inside the shaped footprint and has not been erased.
        /// With no erasures the set is null and only the shape test applies.
        /// </summary>
        public bool IsCellActive(Cell cell) => GroundEffectShapeMath.Contains(cell, CenterCell, FootprintRadiusCells, Shape) && (_erasedCells == null || !_erasedCells.Contains(cell));
        public bool EraseCell(Cell cell)
        {
            // Cells outside the footprint cannot be erased and return false. The set is created on
            // first use, and true is returned even when the cell was already erased.
            if (!GroundEffectShapeMath.Contains(cell, CenterCell, FootprintRadiusCells, Shape)) { return false; }
            (_erasedCells ?? (_erasedCells = new HashSet<Cell>())).Add(cell); return true;
        }
        public IReadOnlyList<Cell> ErasedCells
        {
            get
            {
                // Returns a new sorted copy on each read, ordered by X, then Y, so output order
                // does not depend on HashSet order. For example, erased (2,1) and (1,5) come out
                // as (1,5), (2,1).
                if (_erasedCells == null || _erasedCells.Count == 0) { return Array.Empty<Cell>(); }
                var sorted = new List<Cell>(_erasedCells);
                sorted.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
                return sorted;
            }
        }


        // THE SPORE STAFF (design §15) per-effect carry: the target a Dig Snare GROUNDING caught
        // (re-grounded live every tick while UNDER), and the SEED skill's per-cast roll index
        // (the area-harvest staff-band lookup).
        public EntityId? CaughtTargetId;
        public int? SeedIndex;

        /// <summary>
        /// Only the identity, placement and timing values go through the constructor, which
        /// defaults to Team.A, Everyone visibility, a square shape and no overcharge. The mutable
        /// fields below are assigned by the creator afterwards.
        /// </summary>
        public GroundEffect(int id, EntityId ownerId, string skillId, Cell centerCell,
            int footprintRadiusCells, double tickIntervalSeconds, int knockbackDistanceCells,
            double spawnedAtSeconds, double expiresAtSeconds,
            string? variantId = null,
            Team ownerTeam = Team.A,
            EventVisibility visibility = EventVisibility.Everyone,
            GroundEffectShape shape = GroundEffectShape.Square,
            bool isOvercharged = false)
        {
            Id = id;
            OwnerId = ownerId;
            OwnerTeam = ownerTeam;
            SkillId = skillId;
            CenterCell = centerCell;
            FootprintRadiusCells = footprintRadiusCells;
            TickIntervalSeconds = tickIntervalSeconds;
            KnockbackDistanceCells = knockbackDistanceCells;
            SpawnedAtSeconds = spawnedAtSeconds;
            ExpiresAtSeconds = expiresAtSeconds;
            VariantId = variantId;
            Visibility = visibility;
            Shape = shape;
            IsOvercharged = isOvercharged;
        }

        // Hands Freeze base duration unit, scaled per freeze target.
        public double FreezeDurationBaseMs;

        public int DeepRatioPct, ShallowRatioPct;

        // Hand of Anubis (design §21.2) tile lanes: per-cast slow bands. 0 = regular Hands.
        public int SlowMovePercent;
        public int SlowMoveMs;
    }

    /// <summary>
    /// Pairs a target with the number of hits this effect has landed on it, for the snapshot.
    /// </summary>
    public readonly struct GroundEffectHitCount
    {
        public readonly EntityId TargetId;
        public readonly int HitCount;

        public GroundEffectHitCount(EntityId targetId, int hitCount)
        {
            TargetId = targetId;
            HitCount = hitCount;
        }
    }

    /// <summary>
    /// Immutable copy for consumers. RemainingSeconds replaces the absolute spawn and expiry times.
    /// </summary>
    public readonly struct GroundEffectSnapshot
    {
        public readonly int Id;
        public readonly EntityId OwnerId;
        public readonly Team OwnerTeam;
        public readonly string SkillId;
        public readonly Cell CenterCell;
        public readonly int FootprintRadiusCells;
        public readonly double RemainingSeconds;
        public readonly EventVisibility Visibility;
        public readonly IReadOnlyList<GroundEffectHitCount> HitCounts;
        public readonly GroundEffectShape Shape;
        public readonly int BlockedHitCount;
        public readonly IReadOnlyList<Cell> ErasedCells;
        public readonly EntityId? CaughtTargetId;
        public readonly int? SeedIndex;

        public GroundEffectSnapshot(int id, EntityId ownerId, string skillId, Cell centerCell,
            int footprintRadiusCells, double remainingSeconds,
            Team ownerTeam = Team.A,
            EventVisibility visibility = EventVisibility.Everyone,
            IReadOnlyList<GroundEffectHitCount>? hitCounts = null,
            GroundEffectShape shape = GroundEffectShape.Square, int blockedHitCount = 0,
            IReadOnlyList<Cell>? erasedCells = null,
            EntityId? caughtTargetId = null, int? seedIndex = null)
        {
            Id = id;
            OwnerId = ownerId;
            OwnerTeam = ownerTeam;
            SkillId = skillId;
            CenterCell = centerCell;
            FootprintRadiusCells = footprintRadiusCells;
            RemainingSeconds = remainingSeconds;
            Visibility = visibility;
            // Null hit counts and null erased cells both become empty arrays, so snapshot lists
            // are never null.
            HitCounts = hitCounts ?? Array.Empty<GroundEffectHitCount>();
            Shape = shape;
            BlockedHitCount = blockedHitCount;
            ErasedCells = erasedCells ?? Array.Empty<Cell>();
            CaughtTargetId = caughtTargetId;
            SeedIndex = seedIndex;
        }
    }
}
