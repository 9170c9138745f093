using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One shown ping marker: who threw it (one live marker per sender), what kind,
    /// where, and when it was shown.
    /// </summary>
    public readonly struct PingMarkerState
    {
        public readonly int SenderPlayerId;
        public readonly PingKind Kind;
        public readonly Cell Cell;
        public readonly EntityId? Entity;
        public readonly string Label;
        public readonly double ShownAt;

        public PingMarkerState(int senderPlayerId, PingKind kind, Cell cell, EntityId? entity,
            string label, double shownAt)
        {
            SenderPlayerId = senderPlayerId;
            Kind = kind;
            Cell = cell;
            Entity = entity;
            Label = label;
            ShownAt = shownAt;
        }
    }

    /// <summary>
    /// The bounded set of currently shown markers: a newer marker from the same sender
    /// replaces the older one, a hard cap keeps the oldest-first eviction, and visibility
    /// is decided by the [shownAt, shownAt + lifetime) window with no separate expiry
    /// clock. Presentation-only state.
    /// </summary>
    public sealed class PingMarkerModel
    {
        private readonly List<PingMarkerState> _markers = new List<PingMarkerState>();

        public const double LifetimeSeconds = 4.0;
        public const int MaxMarkers = 12;

        /// <summary>
        /// Stores <paramref name="marker"/>, replacing any existing marker from the same
        /// sender first (one live marker per sender) and evicting the oldest of the
        /// remaining set past <see cref="MaxMarkers"/>.
        /// </summary>
        public void Add(PingMarkerState marker)
        {
            // Walking backwards keeps the indices valid while items are removed. This also clears
            // any duplicates from the same sender.
            for (int i = _markers.Count - 1; i >= 0; i--)
            {
                if (_markers[i].SenderPlayerId == marker.SenderPlayerId)
                {
                    _markers.RemoveAt(i);
                }
            }
            _markers.Add(marker);
            // Removal happens after the add and the replace, and only one item is removed at a
            // time. Because the list is insertion-ordered, index 0 is always the oldest, and the
            // count can only exceed the cap by one.
            if (_markers.Count > MaxMarkers)
            {
                _markers.RemoveAt(0);
            }
        }

        /// <summary>Drops every marker, e.g. across a world reset.</summary>
        public void Clear()
        {
            _markers.Clear();
        }

        /// <summary>
        /// Adds every marker still inside its lifetime window at <paramref name="now"/> to
        /// <paramref name="into"/> (cleared first), and prunes the list to those same
        /// markers: expiry is this one rule, no separate clock.
        /// </summary>
        public void Visible(double now, List<PingMarkerState> into)
        {
            // A marker is still visible while less than 4 seconds have passed, and expires at
            // exactly 4 seconds. For example, one shown at 10.0 is visible at 13.99 and gone at
            // 14.0.
            _markers.RemoveAll(m => now - m.ShownAt >= LifetimeSeconds);
            into.Clear();
            into.AddRange(_markers);
        }

        /// <summary>
        /// The sender's live marker, if one is currently shown for
        /// <paramref name="playerId"/>.
        /// </summary>
        public bool TryGetLive(int playerId, double now, out PingMarkerState marker)
        {
            for (int i = 0; i < _markers.Count; i++)
            {
                // This check uses the same window as Visible but prunes nothing, so an expired
                // marker stays stored until the next Visible or Add.
                if (_markers[i].SenderPlayerId == playerId && now - _markers[i].ShownAt < LifetimeSeconds)
                {
                    marker = _markers[i];
                    return true;
                }
            }
            marker = default(PingMarkerState);
            return false;
        }
    }
}
