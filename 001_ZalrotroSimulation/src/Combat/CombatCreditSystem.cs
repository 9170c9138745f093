/*
 * Records hostile hits and debuffs against each player, and ally support each player receives, as
 * contributions stamped with their tick, kept only within a rolling window. SweepDeaths finds
 * players who have newly died and passes each one once to ResolveDeath. ResolveDeath names the
 * killer, gathers assists, updates scores and queues a PlayerKilledEvent. The Record methods must
 * run before the sweep in the same tick, or the final hit falls outside the contributions a death
 * is judged on.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Simulation.Combat
{
    /// <summary>
    /// Immutable tally; Bump replaces the whole value, and the default value reads as zero kills,
    /// assists and deaths.
    /// </summary>
    public readonly struct PlayerScore
    {
        public readonly int Kills;
        public readonly int Assists;
        public readonly int Deaths;
        public PlayerScore(int kills, int assists, int deaths)
        { Kills = kills; Assists = assists; Deaths = deaths; }
    }

    internal sealed class CombatCreditSystem
    {
        private readonly Systems.WorldContext _ctx;
        private readonly long _windowTicks;
        private const double DefaultWindowSeconds = 10.0;
        /// <summary>
        /// IsDamage separates hits, which can make a killer, from debuffs and support, which can
        /// only earn an assist.
        /// </summary>
        private readonly struct Contribution
        {
            public readonly EntityId Source;
            public readonly long Tick;
            public readonly bool IsDamage;
            public Contribution(EntityId source, long tick, bool isDamage) { Source = source; Tick = tick; IsDamage = isDamage; }
        }

        /// <summary>
        /// Hits and debuffs are keyed by victim; support is keyed by the player who received it, so
        /// the killer's supporters can be looked up at a death.
        /// </summary>
        private readonly Dictionary<EntityId, List<Contribution>> _againstVictim = new Dictionary<EntityId, List<Contribution>>();
        private readonly Dictionary<EntityId, List<Contribution>> _receivedBySupport = new Dictionary<EntityId, List<Contribution>>();
        /// <summary>
        /// A player stays in this set until seen alive again, so one death is not resolved on every
        /// sweep.
        /// </summary>
        private readonly HashSet<EntityId> _deadSeen = new HashSet<EntityId>();
        /// <summary>
        /// Keyed by the raw id, so Scores lists players in ascending id order.
        /// </summary>
        private readonly SortedDictionary<int, PlayerScore> _scores = new SortedDictionary<int, PlayerScore>();

        internal CombatCreditSystem(Systems.WorldContext ctx)
        {
            _ctx = ctx;
            double windowSeconds = ctx.Config.ModeRules != null && ctx.Config.ModeRules.AssistWindowSeconds > 0
                ? ctx.Config.ModeRules.AssistWindowSeconds : DefaultWindowSeconds;
            // Rounds the window up to whole ticks: 10 s at 0.05 s ticks gives 200, and the epsilon
            // stops float error just above a whole number from adding a tick.
            _windowTicks = (long)Math.Ceiling(windowSeconds / ctx.Config.TickDurationSeconds - 1e-9);
        }

        internal IReadOnlyList<KeyValuePair<EntityId, PlayerScore>> Scores
        {
            get
            {
                var list = new List<KeyValuePair<EntityId, PlayerScore>>(_scores.Count);
                foreach (var kv in _scores) list.Add(new KeyValuePair<EntityId, PlayerScore>(new EntityId(kv.Key), kv.Value));
                return list;
            }
        }

        internal PlayerScore GetScore(EntityId id) => _scores.TryGetValue(id.Value, out var s) ? s : default;

        internal void Reset()
        {
            _againstVictim.Clear();
            _receivedBySupport.Clear();
            _deadSeen.Clear();
            _scores.Clear();
        }

        internal void RecordDamage(Entity attacker, Entity target, int amount)
        {
            // Only positive damage between two distinct players on enemy teams is kept.
            if (amount <= 0 || !IsEnemyPlayerPair(attacker, target)) return;
            Add(_againstVictim, target.Id, new Contribution(attacker.Id, _ctx.Tick, isDamage: true));
        }

        internal void RecordDebuff(Entity target, EntityId? sourceId)
        {
            if (!sourceId.HasValue) return;
            if (!_ctx.Entities.TryGetValue(sourceId.Value, out var debuffer) || !IsEnemyPlayerPair(debuffer, target)) return;
            Add(_againstVictim, target.Id, new Contribution(debuffer.Id, _ctx.Tick, isDamage: false));
        }

        internal void RecordSupport(Entity target, EntityId? sourceId)
        {
            // Self-support earns nothing, and both ends must be allied players.
            if (!sourceId.HasValue || sourceId.Value.Equals(target.Id)) return;
            if (!_ctx.Entities.TryGetValue(sourceId.Value, out var support)
                || support.Kind != EntityKind.Player || target.Kind != EntityKind.Player) return;
            if (!TeamRules.IsAlly(support, target)) return;
            Add(_receivedBySupport, target.Id, new Contribution(support.Id, _ctx.Tick, isDamage: false));
        }

        private static bool IsEnemyPlayerPair(Entity a, Entity b)
            => a != null && b != null
                && a.Kind == EntityKind.Player && b.Kind == EntityKind.Player
                && !ReferenceEquals(a, b)
                && TeamRules.IsEnemy(a, b);

        private void Add(Dictionary<EntityId, List<Contribution>> map, EntityId key, Contribution contribution)
        {
            if (!map.TryGetValue(key, out List<Contribution> list)) { list = new List<Contribution>(); map[key] = list; }
            // Walks backwards so RemoveAt skips nothing. With a window of 200 at tick 500, an
            // entry from tick 300 stays and one from tick 299 is pruned. Only the list being
            // appended to is pruned, and hits from one source pile up while a repeated debuff or
            // support replaces its older entry.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Contribution existing = list[i];
                if (_ctx.Tick - existing.Tick > _windowTicks) { list.RemoveAt(i); continue; }
                if (!contribution.IsDamage && !existing.IsDamage && existing.Source.Equals(contribution.Source))
                    list.RemoveAt(i); // same source re-applying restarts that contribution's timer
            }
            list.Add(contribution);
        }

        internal void SweepDeaths()
        {
            foreach (Entity entity in _ctx.Entities.Values)
            {
                if (entity.Kind != EntityKind.Player) continue;
                // Clearing the mark lets this player's next death resolve again.
                if (!entity.IsDead) { _deadSeen.Remove(entity.Id); continue; }
                if (!_deadSeen.Add(entity.Id)) continue;
                ResolveDeath(entity);
            }
        }

        private void ResolveDeath(Entity victim)
        {
            EntityId? executioner = null;
            var assistSet = new SortedSet<int>();
            // 1) Killer: latest in-window DAMAGE contribution.
            if (_againstVictim.TryGetValue(victim.Id, out List<Contribution> damageList))
            {
                // Lists are appended in tick order, so the first in-window hit found from the end
                // is the newest; with none, the death has no killer.
                for (int i = damageList.Count - 1; i >= 0; i--)
                {
                    Contribution c = damageList[i];
                    if (_ctx.Tick - c.Tick > _windowTicks) continue;
                    if (c.IsDamage && executioner == null) executioner = c.Source;
                }
                // 2) Other in-window enemy contributors against the victim.
                foreach (Contribution c in damageList)
                {
                    if (_ctx.Tick - c.Tick > _windowTicks) continue;
                    // Any other in-window enemy, including a debuff-only one, assists; the
                    // SortedSet drops duplicates and orders the ids.
                    if (executioner.HasValue && c.Source.Equals(executioner.Value)) continue;
                    assistSet.Add(c.Source.Value);
                }
                // Drops the victim's history so it cannot credit a later death.
                _againstVictim.Remove(victim.Id);
            }
            // 3) Players who supported the killer within the window also assist, if they are enemies of the victim.
            if (executioner.HasValue && _receivedBySupport.TryGetValue(executioner.Value, out List<Contribution> supportList))
            {
                foreach (Contribution c in supportList)
                {
                    if (_ctx.Tick - c.Tick > _windowTicks) continue;
                    if (c.Source.Equals(executioner.Value) || c.Source.Equals(victim.Id)) continue;
                    if (_ctx.Entities.TryGetValue(c.Source, out Entity supporter) && TeamRules.IsEnemy(supporter, victim))
                        assistSet.Add(c.Source.Value);
                }
            }
            _receivedBySupport.Remove(victim.Id);
            var assistIds = new EntityId[assistSet.Count];
            int assistIndex = 0;
            foreach (int id in assistSet) assistIds[assistIndex++] = new EntityId(id);
            // The victim always gets a death, even with no killer or assists.
            Bump(victim.Id, deaths: 1);
            if (executioner.HasValue) Bump(executioner.Value, kills: 1);
            foreach (EntityId v in assistIds) Bump(v, assists: 1);
            // Scores update and a kill event is raised for every player death (there is no PvE
            // match mode to leave it out).
            _ctx.PendingEvents.Add(new PlayerKilledEvent(victim.Id, executioner, assistIds));
        }

        private void Bump(EntityId id, int kills = 0, int assists = 0, int deaths = 0)
        {
            PlayerScore current = GetScore(id);
            _scores[id.Value] = new PlayerScore(current.Kills + kills, current.Assists + assists, current.Deaths + deaths);
        }
    }
}
