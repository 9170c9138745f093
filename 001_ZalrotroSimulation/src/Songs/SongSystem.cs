/*
 * Runs song performances and answers how songs affect units. Start puts a PerformanceState on the
 * singer. Each Advance then prunes spent lingers, ends performances that must stop, drains SP on
 * schedule, grants contacts, and last syncs enemy-song slows. Ally songs leave an end time in the
 * unit's SongLingerUntilSeconds, which SumReduction turns into cast-time and skill-delay
 * reductions. Enemy songs instead go through StatusSystem as a timed slow status plus area slows
 * keyed by song and singer. An aura is every cell within RadiusCells of the singer's current cell
 * by Chebyshev distance, minus the punched hole offsets.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Statuses;
using Zalrotro.Simulation.Systems;

namespace Zalrotro.Simulation.Songs
{
    /// <summary>
    /// A song holds a fixed circle around its singer for as long as it plays, and a unit in that
    /// circle hears it. Movement projects the same circle, holes included, around the singer's new
    /// cell; what was already heard stays as the lingering contact, not the aura.
    /// </summary>
    internal sealed class SongSystem
    {
        /// <summary>
        /// Tolerance for time comparisons, so a linger end or drain falling within 1e-9 s of now
        /// counts as reached.
        /// </summary>
        private const double Epsilon = 1e-9;

        private readonly WorldContext _ctx;
        private readonly StatusSystem _statuses;
        /// <summary>
        /// Both properties read through to the shared context on every access, so they always see
        /// the current entity and skill tables.
        /// </summary>
        private Dictionary<EntityId, Entity> _entities => _ctx.Entities;
        private IReadOnlyDictionary<string, SkillDefinition> _skills => _ctx.Skills;

        /// <summary>
        /// Reused buffers let keys be collected before the dictionaries being enumerated are
        /// changed, which enumeration would not allow, without allocating each tick.
        /// </summary>
        private readonly List<string> _scratchKeys = new List<string>();
        private readonly List<int> _scratchInstances = new List<int>();
        private readonly List<string> _scratchSongIds = new List<string>();

        internal SongSystem(WorldContext ctx, StatusSystem statuses)
        {
            _ctx = ctx;
            _statuses = statuses;
        }

        /// <summary>
        /// Status id of the timed slow that enemy songs leave behind; a song with id "lull" gets
        /// "lullLinger".
        /// </summary>
        internal static string LingerCarrierId(SkillDefinition song)
        {
            return song.Id + "Linger";
        }

        /// Begins performing. Pending casts, attack targets and the current path are dropped.
        internal void Start(Entity caster, SkillDefinition song, double elapsedSeconds)
        {
            // Any earlier performance on the caster is replaced. Millisecond fields are converted
            // to seconds, so DurationMs 30000 started at 10 s ends at 40 s.
            caster.Performing = new PerformanceState(
                song.Id,
                elapsedSeconds,
                elapsedSeconds + (song.DurationMs / 1000d),
                song.FootprintRadiusCells,
                song.SongSpDrainSp,
                song.SongSpDrainEveryMs / 1000d);
            caster.PendingCastSkillId = null;
            caster.PendingCastTargetId = null;
            caster.PendingCastTargetCell = null;
            caster.PendingCastTargetPlannedForCell = null;
            caster.AttackTargetId = null;
            caster.AttackTargetPlannedForCell = null;
            caster.ClearPath();
        }

        internal void End(Entity singer)
        {
            // Lingers already granted are kept, so their effect runs out on its own time; ClearAll
            // drops them as well.
            singer.Performing = null;
        }

        internal void ClearAll(Entity entity)
        {
            entity.Performing = null;
            entity.SongLingerUntilSeconds.Clear();
        }

        /// Whether a specific cell is inside an instance's projected region.
        internal static bool IsActiveAuraCell(Entity singer, Cell cell)
        {
            // Holes are stored as offsets, so they move with the singer. With the singer at (5,5),
            // radius 2 and a hole (1,0), cell (6,5) is excluded; after the singer moves to (7,5),
            // cell (8,5) is excluded instead.
            var perf = singer.Performing;
            if (perf == null)
            {
                return false;
            }

            var projectionCenter = singer.CurrentCell;
            if (projectionCenter.ChebyshevDistanceTo(cell) > perf.RadiusCells)
            {
                return false;
            }

            return !perf.HasHole(new Cell(cell.X - projectionCenter.X, cell.Y - projectionCenter.Y));
        }

        private static bool CanAffect(Entity singer, SkillDefinition song, Entity unit)
        {
            if (unit.IsDead)
            {
                return false;
            }

            // Only SongAffectsEnemies decides which side is affected, and a dead unit is never
            // affected by either kind.
            return song.SongAffectsEnemies
                ? TeamRules.IsEnemy(unit, singer)
                : TeamRules.IsAlly(unit, singer);
        }

        /// True while the unit's lingering contact with the song still has time left.
        private static bool IsLingerRunning(Entity unit, string songId, double elapsedSeconds)
        {
            double until;
            // A linger ending within Epsilon of now already counts as finished, matching
            // PruneLingers.
            return unit.SongLingerUntilSeconds.TryGetValue(songId, out until)
                && until > elapsedSeconds + Epsilon;
        }

        /// True while the unit is inside any instance's projected region. Holes are part of that
        /// question on purpose: a unit standing in a hole is not heard.
        internal bool IsInside(Entity unit, string songId)
        {
            // Only singers of this song whose definition is in the skill table and who can affect
            // the unit are checked. The first one whose aura covers the unit's cell answers true.
            foreach (var singer in _entities.Values)
            {
                var perf = singer.Performing;
                if (perf == null || perf.SongId != songId
                    || !_skills.TryGetValue(songId, out var song)
                    || !CanAffect(singer, song, unit))
                {
                    continue;
                }

                if (IsActiveAuraCell(singer, unit.CurrentCell))
                {
                    return true;
                }
            }

            return false;
        }

        internal bool HasEffect(Entity unit, string songId, double elapsedSeconds)
        {
            // A unit has the effect either through a running linger or by standing in a live aura,
            // so it keeps the effect for the linger time after leaving.
            return IsLingerRunning(unit, songId, elapsedSeconds) || IsInside(unit, songId);
        }

        internal double CastTimeReductionFraction(Entity unit, double elapsedSeconds)
        {
            return SumReduction(unit, elapsedSeconds, castTime: true);
        }

        internal double SkillDelayReductionFraction(Entity unit, double elapsedSeconds)
        {
            var raw = SumReduction(unit, elapsedSeconds, castTime: false);
            // Only skill delay is capped at 1; two songs at 60% give 1.2 for cast time but 1.0 for
            // delay.
            return raw < 1.0 ? raw : 1.0;
        }

        /// Running lingers and the auras the unit stands in add up. A song that already lingers on
        /// the unit, or that an earlier singer already contributes, is not counted again.
        private double SumReduction(Entity unit, double elapsedSeconds, bool castTime)
        {
            var total = 0.0;

            if (unit.SongLingerUntilSeconds.Count > 0)
            {
                // Each running linger counts once; a linger whose song id is missing from the
                // skill table adds nothing.
                foreach (var pair in unit.SongLingerUntilSeconds)
                {
                    if (pair.Value <= elapsedSeconds + Epsilon)
                    {
                        continue;
                    }
                    if (_skills.TryGetValue(pair.Key, out var song))
                    {
                        total += Percent(song, castTime);
                    }
                }
            }

            // An aura is skipped when its song already lingers on the unit, so a song counts by
            // linger or by aura but never both. A 20% song that lingers and is also sung around
            // the unit still adds only 0.2.
            foreach (var singer in _entities.Values)
            {
                var perf = singer.Performing;
                if (perf == null
                    || IsLingerRunning(unit, perf.SongId, elapsedSeconds)
                    || !_skills.TryGetValue(perf.SongId, out var song)
                    || !CanAffect(singer, song, unit)
                    || !IsActiveAuraCell(singer, unit.CurrentCell)
                    || SongAlreadyCountedBefore(singer, perf.SongId, unit))
                {
                    continue;
                }

                total += Percent(song, castTime);
            }

            return total;
        }

        /// True when an earlier singer of the same song already contributes to this unit, which keeps
        /// two projections of one song from counting twice. The walk stops at the singer itself,
        /// compared by reference.
        private bool SongAlreadyCountedBefore(Entity singer, string songId, Entity unit)
        {
            // Depends on _entities enumerating in the same order as the loop in SumReduction, so
            // the first qualifying singer of a song is the one counted and later ones are skipped.
            foreach (var other in _entities.Values)
            {
                if (ReferenceEquals(other, singer))
                {
                    return false;
                }

                var perf = other.Performing;
                if (perf == null
                    || perf.SongId != songId
                    || !_skills.TryGetValue(songId, out var song)
                    || !CanAffect(other, song, unit)
                    || !IsActiveAuraCell(other, unit.CurrentCell))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        private static double Percent(SkillDefinition song, bool castTime)
        {
            // Percent fields hold whole percents, so 25 becomes 0.25.
            var percent = castTime
                ? song.SongCastTimeReductionPercent
                : song.SongSkillDelayReductionPercent;
            return percent / 100d;
        }

        /// Punches holes into every performance whose circle reaches an unweave cell, stored as
        /// offsets from the singer. Returns how many new holes were opened.
        internal int PunchHoles(ICollection<Cell> unweaveCells)
        {
            // Unweave cells outside a singer's radius are ignored. The offset is taken from the
            // singer's cell at this moment, so the hole then travels with the singer. Repeated
            // cells are not counted, because AddHole returns false for them.
            var punched = 0;
            foreach (var singer in _entities.Values)
            {
                var perf = singer.Performing;
                if (perf == null)
                {
                    continue;
                }

                var projectionCenter = singer.CurrentCell;
                foreach (var center in unweaveCells)
                {
                    if (projectionCenter.ChebyshevDistanceTo(center) > perf.RadiusCells)
                    {
                        continue;
                    }

                    var offset = new Cell(center.X - projectionCenter.X, center.Y - projectionCenter.Y);
                    if (perf.AddHole(offset))
                    {
                        punched++;
                    }
                }
            }

            return punched;
        }

        internal void Advance(double elapsedSeconds)
        {
            // Spent lingers are removed first. IsLingerRunning would already ignore them, but
            // without this the dictionaries would keep growing.
            foreach (var entity in _entities.Values)
            {
                if (entity.SongLingerUntilSeconds.Count == 0)
                {
                    continue;
                }
                PruneLingers(entity, elapsedSeconds);
            }

            foreach (var singer in _entities.Values)
            {
                var perf = singer.Performing;
                if (perf == null)
                {
                    continue;
                }

                // A performance whose song id is missing from the skill table ends at once, as
                // does one that ShouldEnd stops.
                if (_skills.TryGetValue(perf.SongId, out var song) && !ShouldEnd(singer, perf, song, elapsedSeconds))
                {
                    // Catches up every drain that has come due, so one long step can apply
                    // several. A drain every 2 s, started at 0 s and advanced to 5 s with none
                    // done, drains twice, at 2 s and 4 s. NextDrainAtSeconds returns MaxValue when
                    // there is no drain, which keeps the loop from running. With InfiniteSp the
                    // drains are still counted but SP is untouched.
                    while (elapsedSeconds + Epsilon >= perf.NextDrainAtSeconds)
                    {
                        if (!singer.InfiniteSp)
                        {
                            singer.CurrentSp = Math.Max(0, singer.CurrentSp - perf.DrainSp);
                        }
                        perf.DrainsDone++;
                    }

                    // Running out of SP ends the performance on this step, before any contact is
                    // granted.
                    if (!singer.InfiniteSp && singer.CurrentSp <= 0)
                    {
                        End(singer);
                    }
                    else
                    {
                        GrantContacts(singer, perf, song, elapsedSeconds);
                    }
                }
                else
                {
                    End(singer);
                }
            }

            // Runs after every performance has been kept or ended, so the slows reflect the auras
            // as they stand after this step.
            SyncEnemySongSlows(elapsedSeconds);
        }

        /// Enemy-song slows live in the area-slow layer rather than in lingering contacts, because
        /// they have to vanish as soon as the unit is no longer covered by the projection.
        private void SyncEnemySongSlows(double elapsedSeconds)
        {
            // The first pass removes enemy-song area slows whose singer no longer covers the unit,
            // whether the singer is gone, sings another song, or the unit is out of reach or in a
            // hole.
            foreach (var entity in _entities.Values)
            {
                if (entity.ActiveAreaSlowPercentByKindAndSource.Count == 0)
                {
                    continue;
                }

                foreach (var kind in SlowKinds)
                {
                    if (!entity.ActiveAreaSlowPercentByKindAndSource.TryGetValue(kind, out var bySong))
                    {
                        continue;
                    }

                    // Song ids and source ids are copied out before ClearAreaSlowSource is called
                    // on the same entity's slow dictionaries.
                    _scratchSongIds.Clear();
                    foreach (var songId in bySong.Keys)
                    {
                        if (_skills.TryGetValue(songId, out var song)
                            && song.IsSong
                            && song.SongAffectsEnemies)
                        {
                            _scratchSongIds.Add(songId);
                        }
                    }

                    foreach (var songId in _scratchSongIds)
                    {
                        if (!bySong.TryGetValue(songId, out var bySource))
                        {
                            continue;
                        }

                        _scratchInstances.Clear();
                        _scratchInstances.AddRange(bySource.Keys);
                        foreach (var sourceId in _scratchInstances)
                        {
                            // Source keys are the singer's id value, as stored by
                            // SetAreaSlowSource below.
                            if (!CoversEnemy(new EntityId(sourceId), songId, entity))
                            {
                                _statuses.ClearAreaSlowSource(
                                    entity, kind, songId, sourceId, elapsedSeconds);
                            }
                        }
                    }
                }
            }

            // The second pass sets a slow-move source and a slow-attack source for each enemy-song
            // singer and each covered enemy, keyed by song id and singer id.
            foreach (var singer in _entities.Values)
            {
                var perf = singer.Performing;
                if (perf == null
                    || !_skills.TryGetValue(perf.SongId, out var song)
                    || !song.SongAffectsEnemies)
                {
                    continue;
                }

                foreach (var enemy in _entities.Values)
                {
                    if (!CanAffect(singer, song, enemy) || !IsActiveAuraCell(singer, enemy.CurrentCell))
                    {
                        continue;
                    }

                    // Speed increases are stripped before the slows go on, unless the enemy is
                    // spawn protected.
                    if (!enemy.IsSpawnProtected(elapsedSeconds))
                    {
                        _statuses.StripSpeedBuffs(enemy, elapsedSeconds);
                    }

                    _statuses.SetAreaSlowSource(
                        enemy, "slowMove", song.Id, singer.Id.Value,
                        song.SlowMovePercent, elapsedSeconds, singer.Id);
                    _statuses.SetAreaSlowSource(
                        enemy, "slowAttack", song.Id, singer.Id.Value,
                        song.SlowAttackIntervalPercent, elapsedSeconds, singer.Id);
                }
            }
        }

        private bool CoversEnemy(EntityId singerId, string songId, Entity unit)
        {
            if (!_entities.TryGetValue(singerId, out var singer))
            {
                return false;
            }
            var perf = singer.Performing;
            if (perf == null || perf.SongId != songId)
            {
                return false;
            }
            if (!_skills.TryGetValue(songId, out var song)
                || !CanAffect(singer, song, unit))
            {
                return false;
            }
            return IsActiveAuraCell(singer, unit.CurrentCell);
        }

        private void GrantContacts(Entity singer, PerformanceState perf, SkillDefinition song, double elapsedSeconds)
        {
            foreach (var entity in _entities.Values)
            {
                if (!CanAffect(singer, song, entity) || !IsActiveAuraCell(singer, entity.CurrentCell))
                {
                    continue;
                }

                // An enemy song only applies the timed slow, and only when it is not already
                // active. Its timer is therefore not pushed out while the unit stays inside; it is
                // reapplied after it runs out. Enemy songs never write SongLingerUntilSeconds.
                if (song.SongAffectsEnemies)
                {
                    var carrier = LingerCarrierId(song);
                    if (!entity.Statuses.IsActive(carrier, elapsedSeconds))
                    {
                        _statuses.ApplyTimedSlow(
                            entity, carrier, song.SongLingerMs / 1000d,
                            singer.Id, song.SlowMovePercent, 0, song.SlowAttackIntervalPercent, elapsedSeconds);
                    }
                    continue;
                }

                // A linger is set only when none is running, so standing in the aura does not
                // extend it. A 5 s linger granted at 10 s runs to 15 s and is granted again from
                // 15 s if the unit is still inside.
                if (!IsLingerRunning(entity, song.Id, elapsedSeconds))
                {
                    entity.SongLingerUntilSeconds[song.Id] = elapsedSeconds + (song.SongLingerMs / 1000d);
                }
            }
        }

        /// <summary>
        /// Death, hard crowd control, reaching the end time, or holding an item the song does not
        /// allow each end the performance.
        /// </summary>
        private bool ShouldEnd(Entity singer, PerformanceState perf, SkillDefinition song, double elapsedSeconds)
        {
            if (singer.IsDead)
            {
                return true;
            }
            if (StatusSystem.IsHardCcd(singer, elapsedSeconds))
            {
                return true;
            }
            if (elapsedSeconds + Epsilon >= perf.EndsAtSeconds)
            {
                return true;
            }
            if (!HeldItemKeepsPerformance(singer, song))
            {
                return true;
            }
            return false;
        }

        /// Whether the singer's held item still allows the song being performed.
        internal bool HeldItemKeepsPerformance(Entity singer)
        {
            // With no performance, or a song id missing from the skill table, the held item keeps
            // the performance.
            var perf = singer.Performing;
            return perf == null || !_skills.TryGetValue(perf.SongId, out var song)
                || HeldItemKeepsPerformance(singer, song);
        }

        private static bool HeldItemKeepsPerformance(Entity singer, SkillDefinition song)
        {
            // A song with no allowed-item list, or a singer holding nothing, keeps the
            // performance; otherwise the held id must match an entry exactly.
            return song.AllowedHeldItemIds == null || singer.CurrentHeldItemId == null
                || ContainsItem(song.AllowedHeldItemIds, singer.CurrentHeldItemId);
        }

        private static bool ContainsItem(IReadOnlyList<string> items, string id)
        {
            for (var index = 0; index < items.Count; index++)
            {
                if (items[index] == id)
                {
                    return true;
                }
            }
            return false;
        }

        private void PruneLingers(Entity entity, double elapsedSeconds)
        {
            // Keys are gathered first, then removed, so the dictionary is not changed while it is
            // being enumerated.
            _scratchKeys.Clear();
            foreach (var pair in entity.SongLingerUntilSeconds)
            {
                if (pair.Value <= elapsedSeconds + Epsilon)
                {
                    _scratchKeys.Add(pair.Key);
                }
            }
            foreach (var key in _scratchKeys)
            {
                entity.SongLingerUntilSeconds.Remove(key);
            }
        }

        /// <summary>
        /// The two area-slow kinds checked by the first pass of SyncEnemySongSlows, which are the
        /// same kinds its second pass sets.
        /// </summary>
        private static readonly string[] SlowKinds = { "slowMove", "slowAttack" };
    }
}
