using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Client-side buffer of authoritative server tick snapshots for a networked simulation.
    ///
    /// Rendering never reads "the latest tick the server sent" directly; it reads a slightly OLDER
    /// tick ("current render tick"), and the gap (the configured <see cref="BufferSeconds"/>) absorbs
    /// network jitter and the fact that the client frequently has no new server tick yet to display.
    ///
    /// "Current render tick" is derived from a clock offset estimate (a received tick's server time
    /// minus its local arrival time). The estimate keeps the HIGHEST (most-advanced) sample seen,
    /// decaying slowly over real time (see <see cref="MaxOffsetDecayPerRealSecond"/>), so that
    /// jittered-late arrivals cannot drag it backward. <see cref="Advance"/> never moves render time
    /// backward. When the estimate sits more than <see cref="MaxOffsetAheadBeforeResetSeconds"/> ahead
    /// of the newest arrival (e.g. after the server was paused), <see cref="UpdateClockOffset"/>
    /// resets it to that arrival outright.
    /// </summary>
    public sealed class NetworkInterpolationBuffer
    {
        private sealed class TickRecord
        {
            public long Tick;
            public IReadOnlyDictionary<EntityId, EntitySnapshot> Entities;
            public IReadOnlyList<ISimEvent> Events;
        }

        // _prunedTicks only serves membership tests; once it holds more than PrunedTickWindow entries
        // it is trimmed to the ticks within that window of the newest received one, at most once per
        // PrunedTickTrimEvery ticks.
        private const long PrunedTickWindow = 512;
        /// <summary>
        /// With a window of 512 and trim interval of 64, the set can grow to roughly 512 + 64
        /// entries between trims.
        /// </summary>
        private const long PrunedTickTrimEvery = 64;

        // Keep a small number of ticks buffered beyond what BufferSeconds strictly requires, so
        // off-by-one rounding never removes the specific tick currently being rendered.
        private const int HistoryMarginTicks = 8;

        // Every authoritative tick snapshot received but not yet old enough to prune, keyed by
        // server tick number.
        private readonly SortedList<long, TickRecord> _history = new SortedList<long, TickRecord>();

        // Events of ticks pruned before their events were drained; handed out by the next
        // DrainDueEvents call rather than being dropped.
        private readonly List<ISimEvent> _orphanedEvents = new List<ISimEvent>();

        private readonly HashSet<long> _drainedEventTicks = new HashSet<long>();
        private readonly HashSet<long> _prunedTicks = new HashSet<long>();
        private long _lastPrunedTrimTick = long.MinValue;

        public double TickDurationSeconds { get; }
        public double BufferSeconds { get; set; }

        public long LatestReceivedTick { get; private set; } = -1;
        public double CurrentRenderTick { get; private set; } = -1;

        // Estimated server time minus local time, in seconds; see UpdateClockOffset.
        private double? _offsetSeconds;
        private const double MaxOffsetDecayPerRealSecond = 0.001;
        private const double MaxOffsetAheadBeforeResetSeconds = 0.5;
        private double _lastOffsetUpdateAtSeconds;

        // Bumped whenever a tick is recorded or the render tick moves, so consumers can tell their
        // cached result is stale.
        public int Version { get; private set; }

        // Memoize the assembled render WorldState per Version.
        private int _stateCacheVersion = -1;
        private WorldState _stateCache;

        public NetworkInterpolationBuffer(double tickDurationSeconds, double bufferSeconds = 0.1)
        {
            // A non-positive duration would divide by zero in tick math, so it falls back to 20
            // ticks per second.
            TickDurationSeconds = tickDurationSeconds > 0 ? tickDurationSeconds : 1.0 / 20.0;
            BufferSeconds = bufferSeconds;
        }

        /// <summary>
        /// Records a newly received authoritative server tick and, if it is the newest one, advances
        /// the clock offset estimate (see the class overview, above).
        /// receivedAtSeconds is the local time at which the tick arrived.
        /// </summary>
        public void RecordTick(long tick, IReadOnlyDictionary<EntityId, EntitySnapshot> entities, IReadOnlyList<ISimEvent> events, double receivedAtSeconds)
        {
            // A tick already pruned from the buffer is ignored - recording it again would replay
            // its events.
            if (_prunedTicks.Contains(tick))
            {
                return;
            }
            // Re-recording a buffered tick overwrites its snapshot; its drained flag is kept, so
            // its events are not replayed.
            _history[tick] = new TickRecord { Tick = tick, Entities = entities, Events = events };
            Version++;

            // Older or duplicate ticks still fill the history but never move the clock estimate.
            if (tick > LatestReceivedTick)
            {
                LatestReceivedTick = tick;
                UpdateClockOffset(tick, receivedAtSeconds);
            }

            PruneHistory();
        }

        private void UpdateClockOffset(long tick, double receivedAtSeconds)
        {
            // Example: tick 200 at 0.05 s/tick received at local 9.8 s gives offset 10.0 - 9.8 =
            // 0.2 s.
            double sampleOffsetSeconds = (tick * TickDurationSeconds) - receivedAtSeconds;
            if (_offsetSeconds is not { } current)
            {
                _offsetSeconds = sampleOffsetSeconds;
                _lastOffsetUpdateAtSeconds = receivedAtSeconds;
                return;
            }
            // Far-ahead reset: an idle gap (e.g. a paused server) leaves the estimate far ahead of
            // the newest arrival, which the decay would undo only very slowly. Re-anchor to the
            // newest arrival instead.
            if (current - sampleOffsetSeconds > MaxOffsetAheadBeforeResetSeconds)
            {
                _offsetSeconds = sampleOffsetSeconds;
                _lastOffsetUpdateAtSeconds = receivedAtSeconds;
                return;
            }

            // Track the MAXIMUM (most-advanced) offset seen, decayed over real time, rather than an
            // average: late (jittered) arrivals only ever produce smaller samples, so an average
            // would drift backward. The decay lets the estimate recover slowly if a single unusually
            // early sample pushed it too far ahead.
            double decayed = current - MaxOffsetDecayPerRealSecond * Math.Max(0, receivedAtSeconds - _lastOffsetUpdateAtSeconds);
            // Example: current 0.200, 10 s since the last update, decays to 0.190; a sample of
            // 0.195 then wins.
            _offsetSeconds = Math.Max(sampleOffsetSeconds, decayed);
            _lastOffsetUpdateAtSeconds = receivedAtSeconds;
        }

        /// <summary>
        /// Records events for a tick that may already be buffered: if it is, its events are
        /// replaced; otherwise the tick is recorded with the given fallback entities so it can
        /// still render.
        /// </summary>
        public void RecordEventsForAlreadyKnownOrRecoveredTick(
            long tick,
            IReadOnlyList<ISimEvent> events,
            IReadOnlyDictionary<EntityId, EntitySnapshot> fallbackEntities,
            double receivedAtSeconds)
        {
            if (_history.TryGetValue(tick, out var existing))
            {
                // Replacing events on a tick already marked drained does not hand them out again.
                existing.Events = events;
            }
            else
            {
                RecordTick(tick, fallbackEntities, events, receivedAtSeconds);
            }
        }

        private void PruneHistory()
        {
            // Example: 0.1 s buffer at 0.05 s/tick gives ceil(2) + 8 = 10 ticks kept behind the
            // newest.
            long tickSpan = (long)Math.Ceiling(BufferSeconds / TickDurationSeconds) + HistoryMarginTicks;

            // Keys[0] is the oldest tick since SortedList orders ascending.
            while (_history.Count > 0 && LatestReceivedTick - _history.Keys[0] > tickSpan)
            {
                long prunedTick = _history.Keys[0];
                // Undrained events are preserved as orphans so pruning before rendering never
                // loses them.
                if (!_drainedEventTicks.Contains(prunedTick) && _history.Values[0].Events is { Count: > 0 } events)
                {
                    _orphanedEvents.AddRange(events);
                }
                _history.RemoveAt(0);
                _drainedEventTicks.Remove(prunedTick);
                // Remembered so a late duplicate of this tick is rejected by RecordTick.
                _prunedTicks.Add(prunedTick);
            }

            if (_prunedTicks.Count > PrunedTickWindow
                && (_lastPrunedTrimTick == long.MinValue
                    || LatestReceivedTick - _lastPrunedTrimTick >= PrunedTickTrimEvery))
            {
                // Ticks below this are assumed too old ever to arrive again.
                long lowWatermark = LatestReceivedTick - PrunedTickWindow;
                _prunedTicks.RemoveWhere(t => t < lowWatermark);
                _lastPrunedTrimTick = LatestReceivedTick;
            }
        }

        /// <summary>Number of tick records currently buffered.</summary>
        public int BufferedTickCount => _history.Count;

        /// <summary>
        /// Moves the render tick to the estimated current server time minus
        /// <see cref="BufferSeconds"/>, never backward.
        /// </summary>
        public void Advance(double nowSeconds)
        {
            // Without a received tick there is no offset to derive render time from.
            if (LatestReceivedTick < 0 || _offsetSeconds is not { } offset)
            {
                return;
            }

            // Example: now 9.9, offset 0.2, buffer 0.1 gives 10.0 s, so render tick 200.0 at 0.05
            // s/tick.
            double offsetTargetConvertedNow = nowSeconds + offset - BufferSeconds;
            double offsetDerivedRenderTick = Math.Max(0.0, offsetTargetConvertedNow / TickDurationSeconds);
            // Render time must move forward monotonically.
            double newRenderTick = Math.Max(CurrentRenderTick, offsetDerivedRenderTick);
            // Version only changes on an actual move, keeping the RenderState cache valid when
            // idle.
            if (newRenderTick != CurrentRenderTick)
            {
                Version++;
            }
            CurrentRenderTick = newRenderTick;
        }

        private bool TryGetBracket(out TickRecord lower, out TickRecord upper, out float alpha)
        {
            lower = null;
            upper = null;
            alpha = 0;

            if (_history.Count == 0 || CurrentRenderTick < 0)
            {
                return false;
            }

            // The bracket is tick floor and floor+1, with alpha the fractional part; e.g. 200.4
            // gives ticks 200 and 201 at alpha 0.4.
            long floor = (long)Math.Floor(CurrentRenderTick);
            if (floor >= LatestReceivedTick)
            {
                // Nothing newer has arrived yet than what's being rendered - hold the newest
                // tick still (alpha 0) rather than extrapolating past it.
                return _history.TryGetValue(LatestReceivedTick, out var latest)
                    && (lower = upper = latest) != null;
            }

            // Either side may be missing if its tick never arrived or has already been pruned.
            bool hasLower = _history.TryGetValue(floor, out var lo);
            bool hasUpper = _history.TryGetValue(floor + 1, out var hi);

            if (hasLower && hasUpper)
            {
                lower = lo;
                upper = hi;
                alpha = (float)(CurrentRenderTick - floor);
                return true;
            }
            if (hasLower)
            {
                lower = upper = lo;
                alpha = 0;
                return true;
            }
            if (hasUpper)
            {
                lower = upper = hi;
                alpha = 0;
                return true;
            }
            // Neither neighbouring tick is buffered, e.g. a gap in received ticks.
            return false;
        }

        /// <summary>
        /// Position of an entity at the current render tick, interpolated between the two server
        /// snapshots currently bracketing it. Falls back to whichever side exists if they don't both.
        /// </summary>
        public bool TryGetRenderPosition(EntityId id, out Vec2 position)
        {
            if (!TryGetBracket(out var lower, out var upper, out float alpha))
            {
                position = default;
                return false;
            }

            // An entity present on only one side (spawned or despawned between ticks) snaps to
            // that side rather than interpolating.
            bool haveLower = lower.Entities.TryGetValue(id, out var from);
            bool haveUpper = upper.Entities.TryGetValue(id, out var to);

            if (haveLower && haveUpper)
            {
                position = new Vec2(
                    from.Position.X + (to.Position.X - from.Position.X) * alpha,
                    from.Position.Y + (to.Position.Y - from.Position.Y) * alpha);
                return true;
            }
            if (haveLower)
            {
                position = from.Position;
                return true;
            }
            if (haveUpper)
            {
                position = to.Position;
                return true;
            }

            position = default;
            return false;
        }

        public bool TryGetEntitySnapshot(EntityId id, out EntitySnapshot snapshot)
        {
            if (TryGetBracket(out var lower, out var upper, out _))
            {
                // The lower snapshot is preferred, so non-positional state changes at the tick
                // boundary rather than mid-way.
                if (lower.Entities.TryGetValue(id, out snapshot))
                {
                    return true;
                }
                if (upper.Entities.TryGetValue(id, out snapshot))
                {
                    return true;
                }
            }
            snapshot = default;
            return false;
        }

        /// <summary>
        /// Assembles an ordinary WorldState out of the current buffered render-tick snapshot, so the
        /// game's existing state-driven visuals can be driven by it unmodified.
        /// </summary>
        public WorldState RenderState()
        {
            // Memoized per buffer Version (see _stateCacheVersion).
            if (_stateCache != null && _stateCacheVersion == Version)
            {
                return _stateCache;
            }
            var combined = new Dictionary<EntityId, EntitySnapshot>();
            foreach (var entity in AllRenderEntities())
            {
                combined[entity.Id] = entity;
            }
            _stateCacheVersion = Version;
            // The tick number is truncated, so a fractional render tick reports the lower whole
            // tick.
            return _stateCache = new WorldState((long)CurrentRenderTick, combined, null);
        }

        public IEnumerable<EntitySnapshot> AllRenderEntities()
        {
            if (!TryGetBracket(out var lower, out var upper, out _))
            {
                yield break;
            }
            foreach (var entity in lower.Entities.Values)
            {
                yield return entity;
            }
            // When both sides are the same record, the lower pass already yielded everything.
            if (!ReferenceEquals(upper, lower))
            {
                foreach (var pair in upper.Entities)
                {
                    // Lower wins for entities on both sides; upper adds only entities that exist
                    // just there.
                    if (!lower.Entities.ContainsKey(pair.Key))
                    {
                        yield return pair.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Drains any orphaned events plus the buffered events of every recorded tick at or before
        /// the current render tick, each tick only once. Events of not-yet-reached ticks stay
        /// buffered for later.
        /// </summary>
        public List<ISimEvent> DrainDueEvents()
        {
            var drained = new List<ISimEvent>();
            if (_orphanedEvents.Count > 0)
            {
                drained.AddRange(_orphanedEvents);
                _orphanedEvents.Clear();
            }
            // Orphans are returned even before rendering starts, since their ticks are already
            // gone.
            if (CurrentRenderTick < 0)
            {
                return drained;
            }

            long renderTickFloor = (long)Math.Floor(CurrentRenderTick);

            foreach (long tick in _history.Keys)
            {
                if (tick > renderTickFloor)
                {
                    break;
                }
                // Add returns false for ticks already drained, giving the once-per-tick rule.
                if (_drainedEventTicks.Add(tick))
                {
                    drained.AddRange(_history[tick].Events);
                }
            }

            return drained;
        }
    }
}
