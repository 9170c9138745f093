using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Match;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Server.Net.Transport;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Composes a <see cref="LiteNetLibClientTransport"/> + <see cref="HeadlessClient"/> + <see cref="NetworkInterpolationBuffer"/>
    /// into one player-bootstrap session for networked runtime (PRESENTATION DESIGN §3.5).
    /// The buffer is keyed in server SIM ticks; <see cref="Poll"/> advances it in real render seconds and
    /// sends the once-per-<b>server-tick</b> Ack to the host (via <see cref="HeadlessClient.SendAck"/>).
    /// </summary>
    public sealed class NetworkSession : IDisposable
    {
        private readonly HeadlessClient _client;
        private readonly IClientTransport _transport;
        private readonly LiteNetLibClientTransport _realTransport;
        private readonly Func<double> _nowSeconds;
        public NetworkInterpolationBuffer Buffer { get; }

        private readonly double _tickDurationSeconds;
        private readonly IReadOnlyDictionary<string, SkillDefinition> _skills;
        private double _lastUpSentAtSeconds = double.NegativeInfinity;

        // Late-grafted ground effects discovered by OnSnapshotApplied (PRESENTATION DESIGN §3.6.3.1):
        // the GroundEffectSpawnedEvent to feed to the controller together with the seconds already
        // elapsed since spawn — see DrainLateGroundEffectArrivals.
        private List<(GroundEffectSpawnedEvent Event, double ElapsedSeconds)> _pendingLateGroundEffectArrivals
            = new List<(GroundEffectSpawnedEvent Event, double ElapsedSeconds)>();

        // Late-graft despawns (see DrainLateGroundEffectRemovals): ids of ground effects the snapshots
        // reported as removed, so the caller can drop the matching TrackedGroundEffect rendering.
        private List<int> _pendingLateGroundEffectRemovals = new List<int>();

        // Per-ground-effect-id: the most recent snapshot's HitCounts. Diffed against the next snapshot's
        // HitCounts to find changed entries -- see ComputeHitCountSeeds and PRESENTATION DESIGN
        // §3.6.3.1 "Same class of issue: the per-target hit counter".
        private readonly Dictionary<int, IReadOnlyList<GroundEffectHitCount>> _lastSeenHitCountsByGroundEffectId
            = new Dictionary<int, IReadOnlyList<GroundEffectHitCount>>();

        // Late-seeds for the per-target hit-counter state. Holds a target entity id, the ground effect id,
        // the snapshot's hit-count for that target, and the ground effect's HitsRequiredToFreeze from its
        // design definition (PRESENTATION DESIGN §3.6.4.1). Drained by DrainLateGroundEffectHitCountSeeds.
        private List<(EntityId TargetEntityId, int GroundEffectId, int HitCount, int HitsRequiredToFreeze)> _pendingHitCountSeeds
            = new List<(EntityId TargetEntityId, int GroundEffectId, int HitCount, int HitsRequiredToFreeze)>();

        // Per-ground-effect-id: the most recent snapshot's erased-cell set. Diffed against the next
        // snapshot's set to find ground effects whose erased-underneath cells changed (PRESENTATION
        // DESIGN §3.6.3.1 "the eraser model"). Drained by DrainLateGroundEffectErasedCellSeeds.
        private readonly Dictionary<int, IReadOnlyList<Cell>> _lastSeenErasedCellsByGroundEffectId
            = new Dictionary<int, IReadOnlyList<Cell>>();
        private Dictionary<int, HashSet<Cell>> _pendingLateErasedCellSeeds
            = new Dictionary<int, HashSet<Cell>>();

        /// <param name="bufferMs">Desired interpolation window in milliseconds. PRESENTATION DESIGN §3.5.</param>
        public NetworkSession(GatedClientTransport gate, LiteNetLibClientTransport realTransport, int playerId,
            double tickDurationSeconds, Func<double> nowSecondsProvider, IdCatalogue catalogue,
            IReadOnlyDictionary<string, SkillDefinition>? skills = null, double bufferMs = 100.0)
        {
            _nowSeconds = nowSecondsProvider;
            // A tick duration of zero or less would make the Ack check fire on every poll and
            // would break the buffer's tick-to-seconds mapping. Such a value falls back to 0.05 s,
            // which is 20 Hz.
            _tickDurationSeconds = tickDurationSeconds > 0.0 ? tickDurationSeconds : 0.05;
            _skills = skills ?? new Dictionary<string, SkillDefinition>();
            _realTransport = realTransport;
            _transport = gate;
            LocalPlayerId = playerId;
            _client = new HeadlessClient(_transport, playerId, "", catalogue);
            // The window is given in milliseconds but the buffer takes seconds. The default of 100
            // ms becomes 0.1 s.
            Buffer = new NetworkInterpolationBuffer(_tickDurationSeconds, bufferMs / 1000.0);
            // Subscribe before the gate opens, so a snapshot that arrives as soon as traffic flows
            // cannot be missed.
            _client.SnapshotApplied += OnSnapshotApplied;
            gate.Open();
        }

        /// <summary>The latest ground effect snapshots from the server, keyed by ground effect id.</summary>
        public IReadOnlyDictionary<int, GroundEffectSnapshot> GroundEffects => _client.GroundEffects;

        /// <summary>
        /// The member's own transport connection state, delegated to the underlying client: true between the
        /// host accepting the join and the connection closing; false before the join completes, while
        /// <see cref="WasRejected"/> is set, and after the transport closes (leave/disconnect).
        /// </summary>
        public bool IsConnected => _client.IsConnected;

        public bool WasRejected => _client.WasRejected;
        public HelloRejectReason? RejectReason => _client.RejectReason;
        public EntityId? AssignedEntityId => _client.AssignedEntityId;
        public int LocalPlayerId { get; }
        /// <summary>The authoritative class the server assigned on the participant accept; empty until it arrives.</summary>
        public string AssignedClassId => _client.AssignedClassId;
        /// <summary>
        /// The team this session's player belongs to: 0 until the participant accept ships
        /// the value; afterwards Team1/Team2 on 2v2, always Team1 on solo. The viewer uses this to classify
        /// own vs. ally vs. enemy on the health bars (PRESENTATION DESIGN §3.5).
        /// </summary>
        public Team Team => _client.Team;
        /// <summary>This member's spectate viewer role: Participant until the view confirmation arrives.</summary>
        public ViewerRole Role => _client.Role;
        public EntityId? FollowedEntityId => _client.FollowedEntityId;

        /// <summary>Spectator shortcut that selects a follow target by sending <see cref="SetFollowTargetMessage"/>.</summary>
        public void SubmitSetFollowTarget(EntityId target) => _client.SubmitSetFollowTarget(target);

        public long LastAppliedTick => _client.LastAppliedTick;
        public double ServerTickRateHz => _client.ServerTickRateHz;

        /// <summary>
        /// The transport's measured round-trip time in whole milliseconds: 0
        /// until the first round trip is measured.
        /// </summary>
        public int PingMs => _realTransport.RoundTripMs;

        /// <summary>Latest roster snapshot from the server (empty until the first RosterUpdate arrives).</summary>
        public IReadOnlyList<MatchRosterEntry> Roster => _client.Roster;
        /// <summary>Latest ally-vitals snapshot (replaced wholesale per message; empty until the first arrives).</summary>
        public IReadOnlyDictionary<EntityId, AllyVitalsEntry> AllyVitals => _client.AllyVitals;

        /// <summary>Kill-feed beats scheduled by the buffer (raised with the display cursor at their server tick).</summary>
        public event Action<KillFeedEntry> KillFeedReceived
        {
            // The handler is attached directly to the client's event, so the client raises it;
            // this session does not.
            add => _client.KillFeedReceived += value;
            remove => _client.KillFeedReceived -= value;
        }

        /// <summary>Latest score snapshot (default until the first MatchScore arrives).</summary>
        public MatchScoreMessage Score => _client.Score;
        /// <summary>The match outcome, or <c>null</c> until a MatchEnd arrives (reliable; a late joiner still gets it).</summary>
        public MatchEndMessage MatchEnd => _client.MatchEnd;
        /// <summary>Chat lines scheduled by the buffer (raised with the display cursor at their delayed server tick).</summary>
        public event Action<ChatLineEntry> ChatLineReceived
        {
            add => _client.ChatLineReceived += value;
            remove => _client.ChatLineReceived -= value;
        }
        /// <summary>Teammate pings scheduled by the buffer (raised with the display cursor at their delayed server tick).</summary>
        public event Action<PingShownEntry> PingShownReceived
        {
            add => _client.PingShownReceived += value;
            remove => _client.PingShownReceived -= value;
        }

        /// <summary>
        /// Latest per-player prep-action share state: empty until the first <c>PrepShareMessage</c> arrives (see
        /// <see cref="HeadlessClient.PrepShares"/>).
        /// </summary>
        public IReadOnlyDictionary<int, PrepShareEntry> PrepShares => _client.PrepShares;
        /// <summary>Count of <c>PrepShareMessage</c>s received this session (test-readable observability).</summary>
        public int PrepShareMessageCount => _client.PrepShareMessageCount;

        /// <summary>Latest <c>ReadyStateMessage</c> the server defined for this player (null until the first arrives).</summary>
        public ReadyStateMessage ReadyState => _client.ReadyState;

        /// <summary>Count of <c>ReadyStateMessage</c>s received this session (test-readable observability).</summary>
        public int ReadyStateMessageCount => _client.ReadyStateMessageCount;

        public void SubmitReadyToggle()
        {
            _client.SubmitReadyToggle();
            _lastUpSentAtSeconds = _nowSeconds();
        }

        public bool SubmitChat(ChatChannel channel, string text) => _client.SubmitChat(channel, text);
        public void SubmitPing(PingKind kind, Cell cell, EntityId? entity = null) => _client.SubmitPing(kind, cell, entity);

        public NetworkSession(NetworkedSessionOptions options, double tickDurationSeconds, Func<double> nowSecondsProvider,
            IdCatalogue catalogue, IReadOnlyDictionary<string, SkillDefinition>? skills = null)
        {
            _nowSeconds = nowSecondsProvider;
            _tickDurationSeconds = tickDurationSeconds > 0.0 ? tickDurationSeconds : 0.05;
            _skills = skills ?? new Dictionary<string, SkillDefinition>();
            _realTransport = new LiteNetLibClientTransport(options.Host, options.Port);
            _transport = _realTransport;
            // Optional link-conditioning decorator, the client half of the negative-conditions harness.
            if (options.SimLatencyMs > 0 || options.SimJitterMs > 0 || options.SimLossPercent > 0)
            {
                var conditions = new Server.Net.Transport.LinkConditions(
                    options.SimLatencyMs, options.SimJitterMs, options.SimLossPercent);
                // The client sends through the wrapper, while _realTransport still points at the
                // LiteNetLib transport so PingMs reads the measured round trip.
                _transport = new LatencySimulatingClientTransport(_realTransport, conditions);
            }
            LocalPlayerId = options.PlayerId;
            _client = new HeadlessClient(_transport, options.PlayerId, options.Token, catalogue);
            Buffer = new NetworkInterpolationBuffer(_tickDurationSeconds, options.BufferMs / 1000.0);
            // As in the other constructor, the handler is attached before Connect so the first
            // snapshot is recorded.
            _client.SnapshotApplied += OnSnapshotApplied;
            _client.Connect();
        }

        /// <summary>
        /// Shared snapshot wiring: forward every received snapshot into the interpolation buffer and
        /// compute the late-graft state (ground effect arrivals and removals, per-target hit counts,
        /// erased-underneath cells) that no delivered event will drive. The results are handed off to
        /// the simulation controller via the matching Drain* method.
        /// </summary>
        private void OnSnapshotApplied(long tick)
        {
            // Copy the client's entity table so the buffered tick keeps this snapshot's state even
            // after later snapshots update the client's live dictionary.
            var entityState = new Dictionary<EntityId, EntitySnapshot>(_client.Entities);
            var now = _nowSeconds();

            // The new tick (with its just-received authoritative entity snapshots).
            Buffer.RecordTick(tick, entityState,
                _client.EventsAtTick(tick), now);

            // The (target, ground effect id) hit pairs and spawned ground effect ids that a delivered
            // event in this snapshot will already drive; the late-graft paths skip them.
            HashSet<(EntityId TargetId, int GroundEffectId)>? eventCoveredHitPairs = null;
            HashSet<int>? eventCoveredGroundEffectSpawnIds = null;
            // Collect the keys from this tick's events before the recovery loop adds keys from
            // other ticks in the batch. The late-graft passes below read both sets, so this
            // collection must finish before they run.
            CollectEventCoveredKeys(_client.EventsAtTick(tick));

            // Recovery: also record any ticks from the most recently received batch that differ from
            // `tick`, anchored at `now`.
            foreach (long serverTick in _client.EventTicksInLastSnapshot)
            {
                // This tick was already recorded above through RecordTick. Recording it again here
                // would add its events to the buffer a second time.
                if (serverTick == tick) continue;
                var recoveredEvents = _client.EventsAtTick(serverTick);
                Buffer.RecordEventsForAlreadyKnownOrRecoveredTick(
                    serverTick,
                    recoveredEvents,
                    entityState,
                    now);
                // Recovered ticks can also carry spawn and hit events that will play through the
                // buffer. Their keys are added here so the late-graft passes do not seed the same
                // effect or hit a second time.
                CollectEventCoveredKeys(recoveredEvents);
            }

            // Ground effects that newly appeared in this snapshot without a delivered spawn event
            // (late join, dropped datagram) get a late-arrival (PRESENTATION DESIGN §3.6.3.1).
            foreach (int groundEffectId in _client.GroundEffectsNewlyAppearedThisSnapshot)
            {
                // A spawn event for this id is already on its way through the buffer. Adding a
                // late arrival as well would create the effect twice.
                if (eventCoveredGroundEffectSpawnIds != null && eventCoveredGroundEffectSpawnIds.Contains(groundEffectId)) continue;
                // The id can appear in the newly-appeared list without an entry in GroundEffects.
                // Such an id is skipped rather than queued with no snapshot.
                if (_client.GroundEffects.TryGetValue(groundEffectId, out var groundEffect))
                {
                    _pendingLateGroundEffectArrivals.Add(ResolveLateArrival(groundEffect, _skills));
                }
            }

            // Ground effects that vanished this snapshot: forget their diff state and queue a removal.
            if (_client.GroundEffectsRemovedThisSnapshot.Count > 0)
            {
                foreach (int removedId in _client.GroundEffectsRemovedThisSnapshot)
                {
                    // Dropping the diff state means that if an id comes back later, its lastSeen
                    // lookup returns null. It is then treated as a first sighting and seeded
                    // again.
                    _lastSeenHitCountsByGroundEffectId.Remove(removedId);
                    _lastSeenErasedCellsByGroundEffectId.Remove(removedId);
                }
                // Removals add up across snapshots until DrainLateGroundEffectRemovals runs. An id
                // reported by more than one snapshot before a drain is listed more than once.
                _pendingLateGroundEffectRemovals.AddRange(_client.GroundEffectsRemovedThisSnapshot);
            }

            // Late-seed per-target hit counts that changed this snapshot, except pairs a delivered
            // GroundEffectHitEvent already drives (PRESENTATION DESIGN §3.6.4.1).
            var hitCountSeeds = ComputeHitCountSeeds(
                _client.GroundEffects,
                _lastSeenHitCountsByGroundEffectId,
                _skills,
                eventCoveredHitPairs);
            // Skip the AddRange when the result is the shared empty array, which is the common
            // case on quiet snapshots.
            if (hitCountSeeds.Count > 0)
            {
                _pendingHitCountSeeds.AddRange(hitCountSeeds);
            }
            // Late-seed erased cells for any ground effect whose erased-underneath set changed (or
            // that is new) this snapshot (PRESENTATION DESIGN §3.6.3.1 "the eraser model").
            var erasedSeeds = ComputeErasedCellSeeds(
                _client.GroundEffects,
                _lastSeenErasedCellsByGroundEffectId);
            foreach (var (groundEffectId, cells) in erasedSeeds)
            {
                // Several snapshots can arrive between two drains. Their erased cells for the same
                // id are merged into one set, so the drain yields one entry per id, without
                // duplicate cells.
                if (!_pendingLateErasedCellSeeds.TryGetValue(groundEffectId, out var bucket))
                {
                    bucket = new HashSet<Cell>();
                    _pendingLateErasedCellSeeds[groundEffectId] = bucket;
                }
                bucket.UnionWith(cells);
            }

            void CollectEventCoveredKeys(IReadOnlyList<ISimEvent> events)
            {
                foreach (var evt in events)
                {
                    if (evt is GroundEffectHitEvent hit)
                        (eventCoveredHitPairs ??= new HashSet<(EntityId TargetId, int GroundEffectId)>()).Add((hit.TargetId, hit.GroundEffectId));
                    else if (evt is GroundEffectSpawnedEvent sp)
                        (eventCoveredGroundEffectSpawnIds ??= new HashSet<int>()).Add(sp.GroundEffectId);
                }
            }
        }

        /// <summary>
        /// Pure late-seed computation for the per-target hit-counter state graft path
        /// (PRESENTATION DESIGN §3.6.3.2 "discovery seeding" + §3.6.4.1 hit-progress bookkeeping).
        /// For every ground effect id in <paramref name="currentGroundEffects"/>, if its
        /// <see cref="GroundEffectSnapshot.HitCounts"/> differ from
        /// the per-id state stored in <paramref name="lastSeenHitCountsByGroundEffectId"/>, yield
        /// one (target, id, count, hits required) seed for every per-target count > 0 that is not in
        /// <paramref name="eventCoveredHitPairs"/>, and mutate the dictionary to remember the new state.
        /// </summary>
        public static IReadOnlyList<(EntityId TargetEntityId, int GroundEffectId, int HitCount, int HitsRequiredToFreeze)> ComputeHitCountSeeds(
            IReadOnlyDictionary<int, GroundEffectSnapshot> currentGroundEffects,
            Dictionary<int, IReadOnlyList<GroundEffectHitCount>> lastSeenHitCountsByGroundEffectId,
            IReadOnlyDictionary<string, SkillDefinition> skills,
            ISet<(EntityId TargetId, int GroundEffectId)>? eventCoveredHitPairs = null)
        {
            // An empty table returns at once without touching the dictionary. Entries for ids no
            // longer present are pruned only by the removal path in OnSnapshotApplied.
            if (currentGroundEffects.Count == 0) return Array.Empty<(EntityId, int, int, int)>();
            var sortedIds = new List<int>(currentGroundEffects.Keys);
            // Sorting the ids gives a deterministic seed order from one run to the next, whatever
            // the enumeration order of the source dictionary.
            sortedIds.Sort();
            List<(EntityId TargetEntityId, int GroundEffectId, int HitCount, int HitsRequiredToFreeze)>? seeds = null;
            foreach (var id in sortedIds)
            {
                var snapshot = currentGroundEffects[id];
                // A null lastSeen marks the first sighting of an id. The first sighting always
                // passes the equality check and produces seeds.
                var lastSeen = lastSeenHitCountsByGroundEffectId.TryGetValue(id, out var prev) ? prev : null;
                if (lastSeen is not null && HitCountsEqual(lastSeen, snapshot.HitCounts)) continue;
                // The new state is stored before the empty check. An id whose first HitCounts is
                // empty is still remembered, so the next equal empty list is skipped.
                lastSeenHitCountsByGroundEffectId[id] = snapshot.HitCounts;
                if (snapshot.HitCounts.Count == 0) continue;
                // The skill is looked up once per changed ground effect, not once per target
                // entry.
                int hitsRequired = ResolveHitsRequired(snapshot.SkillId, skills);
                foreach (var entry in snapshot.HitCounts)
                {
                    // Targets with zero or negative counts give no seed, so the controller gets
                    // only real hit progress.
                    if (entry.HitCount <= 0) continue;
                    // A delivered GroundEffectHitEvent for this (target, id) pair will drive the
                    // counter itself. A seed on top of it would count the hit twice.
                    if (eventCoveredHitPairs is not null && eventCoveredHitPairs.Contains((entry.TargetId, id))) continue;
                    (seeds ??= new List<(EntityId, int, int, int)>())
                        .Add((entry.TargetId, id, entry.HitCount, hitsRequired));
                }
            }
            // An untouched null list maps to the shared empty array, so quiet snapshots allocate
            // nothing.
            return seeds switch { null => Array.Empty<(EntityId, int, int, int)>(), var s => s };
        }

        /// <summary>Pairwise compare two per-ground-effect hit-count state lists. Returns false on a
        /// length difference, an inequality on any slot's target id, or a count difference.</summary>
        private static bool HitCountsEqual(IReadOnlyList<GroundEffectHitCount> a, IReadOnlyList<GroundEffectHitCount> b)
        {
            // The comparison is slot by slot, so it depends on order. The same entries in a
            // different order count as a change, and every entry with a positive count is seeded
            // again.
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                var ea = a[i];
                if (!ea.TargetId.Equals(b[i].TargetId) || a[i].HitCount != b[i].HitCount) return false;
            }
            return true;
        }

        /// <summary>
        /// Pure late-seed computation for the erased cells of a snapshot's ground effects. Mirrors
        /// <see cref="ComputeHitCountSeeds"/> for the cell-repaint state path: for every ground effect id in
        /// <paramref name="currentGroundEffects"/>, if its <see cref="GroundEffectSnapshot.ErasedCells"/>
        /// differ from the per-id state stored in
        /// <paramref name="lastSeenErasedCellsByGroundEffectId"/>, yield one (id, cells) seed with the
        /// entire current erased set and mutate the dictionary to remember the new state.
        /// </summary>
        /// <returns>Seeds for every ground effect id whose erased set is non-empty AND different
        /// from the prior entry.</returns>
        public static IReadOnlyList<(int GroundEffectId, IReadOnlyList<Cell> Cells)> ComputeErasedCellSeeds(
            IReadOnlyDictionary<int, GroundEffectSnapshot> currentGroundEffects,
            Dictionary<int, IReadOnlyList<Cell>> lastSeenErasedCellsByGroundEffectId)
        {
            if (currentGroundEffects.Count == 0) return Array.Empty<(int, IReadOnlyList<Cell>)>();
            var sortedIds = new List<int>(currentGroundEffects.Keys);
            sortedIds.Sort();
            List<(int GroundEffectId, IReadOnlyList<Cell> Cells)>? seeds = null;
            foreach (var id in sortedIds)
            {
                var snapshot = currentGroundEffects[id];
                var lastSeen = lastSeenErasedCellsByGroundEffectId.TryGetValue(id, out var prev) ? prev : null;
                // Equality here is decided by GroundEffectSnapshotCodec.ErasedCellsEqual. Its
                // notion of "same set" decides when a repaint seed is issued.
                if (lastSeen is not null && GroundEffectSnapshotCodec.ErasedCellsEqual(lastSeen, snapshot.ErasedCells)) continue;
                // As in ComputeHitCountSeeds, an empty set is remembered, so a later identical
                // empty set produces no seed.
                lastSeenErasedCellsByGroundEffectId[id] = snapshot.ErasedCells;
                // When an erased set changes to empty, nothing is seeded. Only non-empty sets
                // reach the controller.
                if (snapshot.ErasedCells.Count == 0) continue;
                (seeds ??= new List<(int, IReadOnlyList<Cell>)>())
                    .Add((id, snapshot.ErasedCells));
            }
            return seeds switch
            {
                null => Array.Empty<(int, IReadOnlyList<Cell>)>(),
                var s => s,
            };
        }

        /// <summary>Resolve a ground effect's <c>HitsRequiredToFreeze</c> from its server-side
        /// <see cref="GroundEffectSnapshot.SkillId"/> via the injected designs catalogue. An unresolved id
        /// defaults to 3 rather than throwing, so a misuse can never stall the buffer.</summary>
        public static int ResolveHitsRequired(string skillId, IReadOnlyDictionary<string, Zalrotro.Simulation.DesignData.SkillDefinition> skills)
            => skills.TryGetValue(skillId, out var design)
                ? design.HitsRequiredToFreeze
                : 3;

        /// <summary>Drain the late-grafted per-ground-effect hit-count seeds accumulated since the last
        /// drain so the caller can forward each one to the controller (PRESENTATION DESIGN §3.6.4.1
        /// "visual hit bookkeeping").</summary>
        public IReadOnlyList<(EntityId TargetEntityId, int GroundEffectId, int HitCount, int HitsRequiredToFreeze)> DrainLateGroundEffectHitCountSeeds()
        {
            if (_pendingHitCountSeeds.Count == 0) return Array.Empty<(EntityId, int, int, int)>();
            // The list itself is handed to the caller, and a fresh list takes its place. Seeds
            // added later never change a list that has already been returned.
            var drained = _pendingHitCountSeeds;
            _pendingHitCountSeeds = new List<(EntityId, int, int, int)>();
            return drained;
        }

        public IReadOnlyList<(int GroundEffectId, IReadOnlyList<Cell> Cells)> DrainLateGroundEffectErasedCellSeeds()
        {
            if (_pendingLateErasedCellSeeds.Count == 0) return Array.Empty<(int, IReadOnlyList<Cell>)>();
            // The pending HashSets are copied into new lists, so the caller gets stable snapshots
            // while the dictionary is replaced. The order of cells within an entry follows HashSet
            // enumeration and is not guaranteed.
            var drained = new List<(int, IReadOnlyList<Cell>)>(_pendingLateErasedCellSeeds.Count);
            foreach (var kvp in _pendingLateErasedCellSeeds)
            {
                drained.Add((kvp.Key, new List<Cell>(kvp.Value)));
            }
            _pendingLateErasedCellSeeds = new Dictionary<int, HashSet<Cell>>();
            return drained;
        }

        /// <summary>
        /// Pure late-arrival computation for a ground effect discovered in a snapshot without a delivered
        /// spawn event. The duration comes from the <see cref="SkillDefinition"/> for the snapshot's
        /// <c>SkillId</c>; when that is missing from the injected catalogue it falls back to the
        /// snapshot's remaining seconds (so zero elapsed). The elapsed time is the duration minus the
        /// remaining seconds, never negative (PRESENTATION DESIGN §3.6.3.1).</summary>
        public static (GroundEffectSpawnedEvent Event, double ElapsedSeconds) ResolveLateArrival(
            GroundEffectSnapshot snapshot, IReadOnlyDictionary<string, SkillDefinition> skills)
        {
            // DurationMs is in milliseconds and RemainingSeconds is in seconds. For example, 4000
            // ms with 2.5 s remaining gives a duration of 4.0 and an elapsed time of 1.5 s.
            double durationSeconds = skills.TryGetValue(snapshot.SkillId, out var design)
                ? design.DurationMs / 1000.0
                : snapshot.RemainingSeconds;
            // When the skill is missing, the duration equals the remaining time, so the elapsed
            // time is 0. A remaining time longer than the design duration is clamped to 0 rather
            // than going negative.
            double elapsed = Math.Max(0.0, durationSeconds - snapshot.RemainingSeconds);
            // The erased-underneath set the snapshot carries rides the late-arrival event so the
            // controller can paint those cells at late-arrival time (PRESENTATION DESIGN §3.6.3.1).
            return (
                new GroundEffectSpawnedEvent(
                    snapshot.Id,
                    snapshot.OwnerId,
                    snapshot.OwnerTeam,
                    snapshot.SkillId,
                    snapshot.CenterCell,
                    snapshot.FootprintRadiusCells,
                    durationSeconds,
                    EventVisibility.Everyone,
                    snapshot.Shape,
                    snapshot.ErasedCells),
                ElapsedSeconds: elapsed);
        }

        /// <summary>Drain any ground effects discovered since the last drain that need a
        /// <see cref="GroundEffectSpawnedEvent"/> driven to the visuals layer (§3.6.3.1). The erased-cell
        /// set rides the event's <see cref="GroundEffectSpawnedEvent.ErasedCells"/> field.</summary>
        public IReadOnlyList<(GroundEffectSpawnedEvent Event, double ElapsedSeconds)> DrainLateGroundEffectArrivals()
        {
            if (_pendingLateGroundEffectArrivals.Count == 0) return Array.Empty<(GroundEffectSpawnedEvent, double)>();
            // Same ownership rule as the other drains: the returned list belongs to the caller,
            // and the field is replaced with a new one.
            var drained = _pendingLateGroundEffectArrivals;
            _pendingLateGroundEffectArrivals = new List<(GroundEffectSpawnedEvent, double)>();
            return drained;
        }

        /// <summary>Drain the ground effect removals accumulated since the last drain so the caller can
        /// drop the matching TrackedGroundEffect renderings. One entry per ground effect id a snapshot
        /// reported as removed.</summary>
        public IReadOnlyList<int> DrainLateGroundEffectRemovals()
        {
            if (_pendingLateGroundEffectRemovals.Count == 0) return Array.Empty<int>();
            var drained = _pendingLateGroundEffectRemovals;
            _pendingLateGroundEffectRemovals = new List<int>();
            return drained;
        }

        /// <summary>
        /// Poll the underlying client, send the once-per-tick Ack when due, and advance the buffer to
        /// <c>nowSecondsProvider()</c>. Call once per Update() from the networked session object.
        /// </summary>
        public void Poll()
        {
            // Polling first lets any snapshots received since the last frame run OnSnapshotApplied
            // and record their ticks before Buffer.Advance moves the display cursor.
            _client.PollEvents();
            var now = _nowSeconds();
            // Acks are sent at most once per tick duration. With 0.05 s that is about 20 per
            // second. Before the first send the timestamp is negative infinity, so the first
            // connected Poll always sends one. Submit methods reset the same timestamp, so after a
            // submit the next Ack waits a full tick.
            if (IsConnected && now - _lastUpSentAtSeconds >= _tickDurationSeconds)
            {
                _client.SendAck();
                _lastUpSentAtSeconds = now;
            }
            // The buffer advances every frame, even while disconnected, so scheduled beats already
            // buffered keep playing out.
            Buffer.Advance(now);
        }

        public void SubmitCommand(ICommand command)
        {
            _client.SubmitGeneric(command);
            _lastUpSentAtSeconds = _nowSeconds();
        }

        public void SubmitMoveTo(Cell targetCell)
        {
            _client.SubmitMove(targetCell);
            _lastUpSentAtSeconds = _nowSeconds();
        }

        /// <summary>
        /// Only _transport is disposed. This is the gate, the latency wrapper, or the real
        /// transport, depending on which constructor ran.
        /// </summary>
        public void Dispose() => _transport.Dispose();
    }
}
