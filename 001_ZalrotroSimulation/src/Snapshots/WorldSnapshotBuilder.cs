/*
 * Turns the live world into a per-tick WorldState, with one snapshot per entity keyed by id and
 * one per ground effect. The current time is derived from the tick count, and most timers are
 * reported as the time left from that moment. Timers that are spent are clamped at zero or left
 * out. Status and song-linger lists are sorted by id with ordinal comparison, so the output order
 * does not depend on dictionary or status order.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Spirits;
using Zalrotro.Simulation.Statuses;
using Zalrotro.Simulation.Systems;

namespace Zalrotro.Simulation.Snapshots
{
    internal static class WorldSnapshotBuilder
    {
        /// <summary>
        /// Walks every entity once, then every ground effect in the source's enumeration order. It
        /// returns the tick together with both collections.
        /// </summary>
        internal static WorldState Build(WorldContext ctx, IGroundEffectSnapshotSource ground)
        {
            var entitySnapshots = new Dictionary<EntityId, EntitySnapshot>(ctx.Entities.Count);
            // Elapsed time is recomputed from the tick rather than stored; for example, tick 50 at
            // 0.1 s per tick gives 5.0 s. Every remaining time below is measured from this value.
            var elapsedSeconds = ctx.Tick * ctx.Config.TickDurationSeconds;

            foreach (var entity in ctx.Entities.Values)
            {
                // A moving entity is between its current cell and Path[0], and its position is
                // interpolated by EdgeProgress, so 0.25 puts it a quarter of the way along that
                // edge. Path[0] is read only while IsMoving is true.
                var nextCell = entity.IsMoving ? (Cell?)entity.Path[0] : null;
                var worldPosition = entity.IsMoving
                    ? Vec2.Lerp(entity.CurrentCell, entity.Path[0], entity.EdgeProgress)
                    : Vec2.FromCell(entity.CurrentCell);

                var foregroundProgress = 0f;
                // The bar shows how far the cast has come.
                if (entity.IsCasting)
                {
                    // Progress is elapsed cast time over total cast time, capped at 1; a cast from
                    // 2.0 s to 4.0 s, read at 3.0 s, gives 0.5. A zero or negative duration
                    // reports a full bar instead of dividing by zero.
                    var castDuration = entity.CastEndsAtSeconds - entity.CastStartedAtSeconds;
                    foregroundProgress = castDuration > 0.0
                        ? (float)Math.Min(1.0, (elapsedSeconds - entity.CastStartedAtSeconds) / castDuration)
                        : 1f;
                }

                // Freeze gets its own flag and remaining time, which is why the generic status
                // list skips it. The remaining time stays 0 when the freeze status is missing or
                // has no expiry.
                var isFrozen = entity.IsFrozen(elapsedSeconds);
                var freezeRemaining = 0.0;
                if (isFrozen && entity.Statuses.TryGet("freeze", out var freeze) &&
                    freeze.ExpiresAtSeconds.HasValue)
                {
                    freezeRemaining = Math.Max(0.0, freeze.ExpiresAtSeconds.Value - elapsedSeconds);
                }

                // castRequested is the whole cast length, not the time left, whereas
                // delayRequested is the delay still to run, clamped at 0 once it has passed.
                var castRequested = entity.IsCasting ? entity.CastEndsAtSeconds - entity.CastStartedAtSeconds : 0.0;
                var delayRequested = entity.SkillDelayUntilSeconds.HasValue
                    ? Math.Max(0.0, entity.SkillDelayUntilSeconds.Value - elapsedSeconds)
                    : 0.0;

                // The map stays null unless some cooldown has time left. Entries within 1e-9 s of
                // expiry count as finished, so rounding cannot report a sliver of cooldown.
                Dictionary<string, double>? skillCooldownRequested = null;
                if (entity.SkillCooldownUntilSeconds.Count > 0)
                {
                    foreach (var pair in entity.SkillCooldownUntilSeconds)
                    {
                        var remaining = pair.Value - elapsedSeconds;
                        if (remaining <= 1e-9)
                        {
                            continue;
                        }
                        skillCooldownRequested ??= new Dictionary<string, double>();
                        skillCooldownRequested[pair.Key] = remaining;
                    }
                }

                var genericStatuses = BuildGenericStatusSnapshots(entity, elapsedSeconds);

                // Arguments are positional and must follow the EntitySnapshot constructor's order.
                // The literal null and true values are the same for every entity, and hole offsets
                // are copied into a new array, or passed as null when there are none.
                entitySnapshots[entity.Id] = new EntitySnapshot(
                    entity.Id,
                    entity.CurrentCell,
                    nextCell,
                    entity.EdgeProgress,
                    worldPosition,
                    entity.Kind,
                    entity.CurrentHp,
                    entity.MaxHp,
                    entity.CurrentSp,
                    entity.MaxSp,
                    entity.CastingSkillId,
                    foregroundProgress,
                    isFrozen,
                    freezeRemaining,
                    castRequested,
                    delayRequested,
                    skillCooldownRequested,
                    entity.CurrentHeldItemId,
                    entity.Team,
                    null,
                    true,
                    true,
                    true,
                    entity.IsHidden,
                    entity.IsRevealed(elapsedSeconds),
                    entity.IsFlinched(elapsedSeconds),
                    genericStatuses,
                    entity.IsStoned(elapsedSeconds),
                    entity.Performing?.SongId,
                    entity.Performing != null && entity.Performing.HoleOffsets.Count > 0
                        ? entity.Performing.HoleOffsets.ToArray()
                        : null,
                    BuildSongLingerSnapshots(entity, elapsedSeconds));
            }

            // Remaining time is clamped at 0. Hit counts and the blocked hit count are asked of
            // the ground source per effect id.
            var groundSnapshots = new List<GroundEffectSnapshot>(ground.Effects.Count);
            foreach (var effect in ground.Effects)
            {
                var requestedRemaining = Math.Max(0.0, effect.ExpiresAtSeconds - elapsedSeconds);
                groundSnapshots.Add(new GroundEffectSnapshot(
                    effect.Id,
                    effect.OwnerId,
                    effect.SkillId,
                    effect.CenterCell,
                    effect.FootprintRadiusCells,
                    requestedRemaining,
                    effect.OwnerTeam,
                    effect.Visibility,
                    ground.BuildHitCounts(effect.Id),
                    effect.Shape,
                    ground.BuildBlockedHitCount(effect.Id),
                    effect.ErasedCells,
                    effect.CaughtTargetId,
                    effect.SeedIndex));
            }

            return new WorldState(ctx.Tick, entitySnapshots, groundSnapshots);
        }

        /// What a client needs to keep showing a contact after the source has moved or ended.
        private static IReadOnlyList<GenericStatusSnapshot>? BuildSongLingerSnapshots(Entity entity, double elapsedSeconds)
        {
            // Returns null rather than an empty list when nothing lingers or every linger has run
            // out. The data field is always 0, so the only value carried is the time left.
            if (entity.SongLingerUntilSeconds.Count == 0)
            {
                return null;
            }

            List<GenericStatusSnapshot>? snapshots = null;
            foreach (var pair in entity.SongLingerUntilSeconds)
            {
                var remaining = pair.Value - elapsedSeconds;
                // Lingers within 1e-9 s of their end are treated as over, matching the cooldown
                // cut-off above.
                if (remaining <= 1e-9)
                {
                    continue;
                }
                (snapshots ??= new List<GenericStatusSnapshot>()).Add(
                    new GenericStatusSnapshot(pair.Key, remaining, 0));
            }
            // Sorted by id so the dictionary's enumeration order cannot change the output.
            snapshots?.Sort(static (a, b) => string.CompareOrdinal(a.StatusId, b.StatusId));
            return snapshots;
        }

        /// <summary>
        /// Unlike the linger list, this one returns an empty array rather than null. Inactive
        /// statuses are left out, and a status with no expiry reports 0 remaining.
        /// </summary>
        private static IReadOnlyList<GenericStatusSnapshot> BuildGenericStatusSnapshots(Entity entity, double elapsedSeconds)
        {
            // Read-only: spirits are reported as they stand and never advanced here.
            List<GenericStatusSnapshot>? snapshots = null;
            foreach (var instance in entity.Statuses.All)
            {
                var status = instance;
                // Freeze is skipped because Build already reports it through the entity's own
                // freeze fields.
                if (status.StatusId == "freeze")
                {
                    continue;
                }

                if (!status.IsActive(elapsedSeconds))
                {
                    continue;
                }

                var remaining = status.ExpiresAtSeconds.HasValue
                    ? Math.Max(0.0, status.ExpiresAtSeconds.Value - elapsedSeconds)
                    : 0.0;

                (snapshots ??= new List<GenericStatusSnapshot>()).Add(
                    new GenericStatusSnapshot(
                        status.StatusId,
                        remaining,
                        status.Data));
            }

            if (entity.SpiritExpiresAtSeconds.Count > 0)
            {
                // A count, not a timer: the remaining time is zero and the data holds the token count.
                (snapshots ??= new List<GenericStatusSnapshot>()).Add(
                    new GenericStatusSnapshot(
                        SpiritSystem.CounterId,
                        0.0,
                        entity.SpiritExpiresAtSeconds.Count));
            }

            // No statuses and no spirits gives the shared empty array, with no list allocated.
            if (snapshots == null)
            {
                return Array.Empty<GenericStatusSnapshot>();
            }
            // Ordinal sort by id places the spirit counter among the statuses by its id, not at
            // the end.
            snapshots.Sort(static (a, b) => string.CompareOrdinal(a.StatusId, b.StatusId));
            return snapshots;
        }
    }
}
