using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>The room screen's chat log — a pure model (no Unity), so the chat logic tests in
    /// playmode and the receiving client keeps one pane's worth of history.</summary>
    public sealed class RoomChatModel
    {
        /// <summary>
        /// Keeps at most this many lines; the oldest line drops first once a new one goes past it,
        /// so the pane never holds more than 60.
        /// </summary>
        public const int MaxLines = 60;

        private readonly List<RoomChatLine> _lines = new List<RoomChatLine>();
        private readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        private readonly HashSet<int> _spectators = new HashSet<int>();
        private readonly Dictionary<int, string> _publicIds = new Dictionary<int, string>();
        /// <summary>
        /// The last snapshot seen. While it is null the next snapshot counts as the room's first,
        /// which logs the created line instead of a join and leave diff.
        /// </summary>
        private RoomStateData _previous;
        private int _version;

        /// <summary>The local block list, consulted live on every read — a block only ever
        /// hides.</summary>
        public BlockList Blocks { get; set; }

        /// <summary>
        /// Reading the lines purges blocked senders first, so a block made after a line arrived
        /// hides it on the very next read.
        /// </summary>
        public IReadOnlyList<RoomChatLine> Lines
        {
            get
            {
                PurgeBlocked();
                return _lines;
            }
        }

        /// <summary>Drops history from senders blocked since their line arrived — immediate
        /// hiding (invariant 9 fails-closed toward hiding). No-op without a live block list.</summary>
        void PurgeBlocked()
        {
            if (Blocks == null || Blocks.Count == 0)
                return;
            // The version bumps only when something was actually removed, so a purge that finds
            // nothing forces no repaint.
            if (_lines.RemoveAll(l => Blocks.IsBlocked(l.SenderPublicId)) > 0)
                _version++;
        }

        /// <summary>Bumps on every change, so the view repaints the log only when it moved.</summary>
        public int Version
        {
            // Also purges before answering, so a block alone moves the version and the view
            // repaints without any new line.
            get
            {
                PurgeBlocked();
                return _version;
            }
        }

        /// <summary>
        /// Clears names, public ids and the previous snapshot together, so the next OnRoomState
        /// logs a fresh created line instead of diffing against an old room.
        /// </summary>
        public void Reset()
        {
            _lines.Clear();
            _names.Clear();
            _publicIds.Clear();
            _spectators.Clear();
            _previous = null;
            _version++;
        }

        /// <summary>The name a sender is logged under, for the toast line. Never blank.</summary>
        public string NameOf(int playerId)
            => _names.TryGetValue(playerId, out string name) ? name : "?";

        /// <summary>The blocked check for one sender — chat-history public ids live here, not in the
        /// view's row list, so the load-time filter can't see them; this closes that gap.</summary>
        public bool IsBlockedSender(int senderId)
            => Blocks != null && _publicIds.TryGetValue(senderId, out string id) && Blocks.IsBlocked(id);

        /// <summary>
        /// Diffs a fresh authoritative snapshot against the last one and logs what changed —
        /// roster churn is the presence log teammates read during botfill. Call before updating
        /// anything else from the snapshot, so the previous membership is still intact.
        /// </summary>
        public void OnRoomState(RoomStateData room)
        {
            // now maps player id to display name; where maps player id to the localized section
            // label, used only by join lines.
            var now = new Dictionary<int, string>();
            var where = new Dictionary<int, string>();
            Collect(room.TeamA, now, where, Loc.T("room.chat.where.teamA"));
            Collect(room.TeamB, now, where, Loc.T("room.chat.where.teamB"));
            Collect(room.FfaPlayers, now, where, Loc.T("room.chat.where.ffaPlayers"));
            Collect(room.Spectators, now, where, Loc.T("room.chat.where.spectators"));

            // Rebuilt from each snapshot, so a player moved off the spectator row stops being
            // tagged as a spectator on their next chat line.
            _spectators.Clear();
            if (room.Spectators != null)
                foreach (RoomMember m in room.Spectators)
                    if (m != null)
                        _spectators.Add(m.PlayerId);

            // Matched rooms get a generic created line; hosted rooms name the owner and show the
            // code.
            if (_previous == null)
            {
                Add(RoomChatKind.System,
                    room.Matched
                        ? Loc.T("mm.room.chat.created")
                        : Loc.T("room.chat.created",
                            ("name", NameOfOwner(room, now)), ("code", room.Code)));
            }
            else
            {
                // The previous membership needs names only, so throwaway label maps take the where
                // output.
                var before = new Dictionary<int, string>();
                Collect(_previous.TeamA, before, new Dictionary<int, string>(), "");
                Collect(_previous.TeamB, before, new Dictionary<int, string>(), "");
                Collect(_previous.FfaPlayers, before, new Dictionary<int, string>(), "");
                Collect(_previous.Spectators, before, new Dictionary<int, string>(), "");
                // A player who only moved between sections is in both maps and logs nothing; only
                // true arrivals and departures log.
                foreach (KeyValuePair<int, string> p in now)
                    if (!before.ContainsKey(p.Key))
                        Add(RoomChatKind.System, Loc.T("room.chat.joined",
                            ("name", p.Value), ("where", where[p.Key])));
                foreach (KeyValuePair<int, string> p in before)
                    if (!now.ContainsKey(p.Key))
                        Add(RoomChatKind.System, Loc.T("room.chat.left", ("name", p.Value)));
            }

            // Names are merged, never cleared, so a player who left still resolves in NameOf for
            // lines logged before they went.
            foreach (KeyValuePair<int, string> p in now)
                _names[p.Key] = p.Value;
            RememberPublicIds(room.TeamA);
            RememberPublicIds(room.TeamB);
            RememberPublicIds(room.FfaPlayers);
            RememberPublicIds(room.Spectators);

            // Holds the snapshot reference itself, so the next call diffs against exactly what
            // this one logged.
            _previous = room;
        }

        void RememberPublicIds(IReadOnlyList<RoomMember> list)
        {
            if (list == null)
                return;
            foreach (RoomMember m in list)
                if (m != null)
                    _publicIds[m.PlayerId] = m.PublicId;
        }

        /// <summary>Logs one player message: <c>"Name: text"</c>. Spectators show as speaking
        /// spectators — teammates-only visibility is the system line's job.</summary>
        public void OnChat(int senderId, string text)
        {
            // The client-side safety net (invariant 11): a block drops live lines from that
            // sender at the door. The server already stops fanning a blocked sender, so this is
            // defense in depth against a stale event.
            if (IsBlockedSender(senderId))
                return;
            // The public id is stored with the line so PurgeBlocked can hide it later; a sender
            // with no known id gets an empty id and no later purge can match it.
            Add(_spectators.Contains(senderId) ? RoomChatKind.Spectator : RoomChatKind.Player,
                Loc.T("room.chat.line", ("name", NameOf(senderId)), ("text", text)),
                _publicIds.TryGetValue(senderId, out string id) ? id : "");
        }

        static string NameOfOwner(RoomStateData room, Dictionary<int, string> members)
            => members.TryGetValue(room.OwnerPlayerId, out string name) ? name : "?";

        /// <summary>
        /// Null lists and null seats are skipped. Lists run in order and later entries overwrite,
        /// so a player listed twice takes the last section's label.
        /// </summary>
        static void Collect(IReadOnlyList<RoomMember> list, Dictionary<int, string> names,
                            Dictionary<int, string> where, string label)
        {
            if (list == null)
                return;
            foreach (RoomMember m in list)
            {
                if (m == null)
                    continue;
                names[m.PlayerId] = NameLabel.Display(m);
                where[m.PlayerId] = label;
            }
        }

        void Add(RoomChatKind kind, string text, string senderPublicId = "")
        {
            _lines.Add(new RoomChatLine { Kind = kind, Text = text,
                SenderPublicId = senderPublicId ?? "" });
            // Removes at most one line per add, which holds the cap because each add grows the
            // list by one.
            if (_lines.Count > MaxLines)
                _lines.RemoveAt(0);
            _version++;
        }
    }
}
