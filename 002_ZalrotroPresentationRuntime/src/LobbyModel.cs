using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The lobby browser's view data (no Unity types, so the lobby
    /// decisions — code normalization, the room-name default, the filter in
    /// <c>RoomRowActions</c> — are unit-testable). Changes to the list or the
    /// filter bump <see cref="RoomsVersion"/>.
    /// </summary>
    public sealed class LobbyModel
    {
        public IReadOnlyList<RoomListEntry> Rooms { get; private set; } = Array.Empty<RoomListEntry>();
        public int RoomsVersion { get; private set; }

        public string Nickname = "";
        public bool OnlyFreeSlots;

        /// <summary>Transient message from the last lobby reply;
        /// <c>null</c> when none.</summary>
        public string Message { get; private set; }
        public bool MessageIsError { get; private set; }

        // create-form inputs
        public bool CreatePublic = true;
        private string _createName; // null = the generated default (follows the nickname)

        /// <summary>
        /// Replaces the list and bumps the version.
        /// </summary>
        public void SetRooms(IReadOnlyList<RoomListEntry> rooms)
        {
            // Null becomes an empty list, so Visible and ShownText never see null.
            Rooms = rooms ?? Array.Empty<RoomListEntry>();
            RoomsVersion++;
        }

        public void SetFilter(bool onlyFree)
        {
            // A call with the same value changes nothing, so views keyed on the version do not
            // rebuild.
            if (OnlyFreeSlots == onlyFree)
            {
                return;
            }
            OnlyFreeSlots = onlyFree;
            RoomsVersion++;
        }

        public List<RoomListEntry> Visible => RoomRowActions.Filter(Rooms, OnlyFreeSlots);

        public string ShownText => Loc.T("lobby.shown", ("n", Visible.Count), ("total", Rooms.Count));

        public string Code { get; private set; } = "";

        public string SetCode(string raw)
        {
            Code = CodeEntryModel.Normalize(raw);
            return Code;
        }

        public bool CanSubmitCode => CodeEntryModel.CanSubmit(Code);

        public const int MaxRoomNameChars = 24;

        /// <summary>The generated default name for the nickname, cut to the
        /// hard cap with trailing whitespace removed.</summary>
        public static string DefaultRoomName(string nickname)
        {
            var raw = Loc.T("lobby.create.defaultName", ("nickname", (nickname ?? "").Trim()));
            if (raw.Length <= MaxRoomNameChars)
            {
                return raw;
            }

            // Cutting at 24 can leave a space at the end; TrimEnd removes it, so the result can be
            // shorter than 24.
            return raw.Substring(0, MaxRoomNameChars).TrimEnd();
        }

        /// <summary>What the create form shows: the last typed name, or the
        /// default that tracks the nickname until the user types their own.</summary>
        public string CreateNameShown => _createName ?? DefaultRoomName(Nickname);

        public void SetCreateName(string typed)
        {
            _createName = typed;
        }

        /// <summary>The name to send: typed name trimmed, or the default for
        /// the current nickname when nothing was typed.</summary>
        public string CreateNameResolved()
        {
            var typed = (_createName ?? "").Trim();
            // A typed name of only spaces counts as nothing typed and falls back to the default.
            return typed.Length > 0 ? typed : DefaultRoomName(Nickname);
        }

        /// <summary>
        /// Only the typed name can go over the cap, because the default is always cut to 24
        /// characters. A typed name of 25 characters cannot be created.
        /// </summary>
        public bool CanCreate => CreateNameResolved().Length <= MaxRoomNameChars;

        public void SetMessage(string text, bool isError = false)
        {
            Message = string.IsNullOrEmpty(text) ? null : text;
            // An error flag never comes without a message; an empty text clears both.
            MessageIsError = isError && Message != null;
        }

        /// <summary>"Updated 4s ago" text for the refresh hint.</summary>
        public static string UpdatedText(double secondsSinceUpdate)
        {
            // Under 3 seconds shows the "now" text. Past that the seconds are truncated, so 4.9
            // shows as 4.
            return secondsSinceUpdate < 3
                ? Loc.T("lobby.updated.now")
                : Loc.T("lobby.updated.ago", ("s", (int)secondsSinceUpdate));
        }
    }

    /// <summary>
    /// Decides the lobby page's navigation from the lobby snapshot (no Unity
    /// types): a room appearing enters the room view, a later state change
    /// re-renders it, a room closing returns to the browser. The closed
    /// reason and lobby errors are only <i>messages</i> on return.
    /// </summary>
    public sealed class LobbyFlowTracker
    {
        public FrontendScreen Screen { get; private set; } = FrontendScreen.Lobby;

        /// <summary>The user left deliberately; a matching room-closed must not
        /// produce a closed message (their own leave is success).</summary>
        public void MarkLeaving()
        {
            _leaving = true;
        }

        private int _stateSeen;
        private int _closedSeen;
        private int _errorsSeen;
        private bool _leaving;

        /// <summary>
        /// Takes the snapshot's counts as already seen, so old closes and errors are not replayed,
        /// and sets the screen from HasRoom alone.
        /// </summary>
        public void Resync(LobbySnapshot snap)
        {
            _stateSeen = snap.RoomStateCount;
            _closedSeen = snap.RoomClosedCount;
            // A null error list counts as zero, the same as Update treats it.
            _errorsSeen = snap.Errors == null ? 0 : snap.Errors.Count;
            Screen = snap.HasRoom ? FrontendScreen.Room : FrontendScreen.Lobby;
            _leaving = false;
        }

        public LobbyFlowUpdate Update(LobbySnapshot snap)
        {
            var update = new LobbyFlowUpdate { ServerUpdating = snap.ServerUpdating };

            // A disconnect returns at once and leaves the counters untouched, so the closes and
            // errors from that snapshot are still handled on a later update.
            if (snap.TransportDisconnected)
            {
                update.Disconnected = true;
                update.Message = RejectMessages.Disconnected();
                update.MessageIsError = true;
                return update;
            }

            // Checked before the has-room branch, so a snapshot that both closes and has no room
            // returns to the browser. The counters are compared, not reset, so an old close seen
            // again does nothing.
            if (snap.RoomClosedCount > _closedSeen && snap.HasRoom == false)
            {
                _closedSeen = snap.RoomClosedCount;
                _stateSeen = snap.RoomStateCount;
                // The leaving flag is consumed here whether or not a close reason came with it, so
                // one deliberate leave silences only one closed message.
                var left = _leaving;
                _leaving = false;
                var wasInRoom = Screen == FrontendScreen.Room;

                Screen = FrontendScreen.Lobby;
                // LeftRoom is also set when a close reason arrives while the lobby screen was
                // already showing, so the page can still show the reason.
                update.LeftRoom = wasInRoom || snap.LastClosed.HasValue;
                if (snap.LastClosed.HasValue && left == false)
                {
                    update.Message = LobbyMessages.Closed(snap.LastClosed.Value);
                    // Closed may give null for a reason with no text; the error flag then stays
                    // false so no empty error is shown.
                    update.MessageIsError = update.Message != null;
                }
            }
            else if (snap.HasRoom)
            {
                if (Screen != FrontendScreen.Room)
                {
                    Screen = FrontendScreen.Room;
                    update.EnteredRoom = true;
                }
                if (snap.RoomStateCount > _stateSeen)
                {
                    update.RoomChanged = true;
                }
                // Always taken from the snapshot, so a lower count after a reconnect does not
                // block later changes.
                _stateSeen = snap.RoomStateCount;
            }

            // Runs after the close handling, so a new lobby error replaces the closed message in
            // the same update. Only the newest error is shown; earlier unseen ones are skipped.
            if (snap.Errors != null && snap.Errors.Count > _errorsSeen)
            {
                var latest = snap.Errors[snap.Errors.Count - 1];
                update.Message = LobbyMessages.Error(latest.Item2);
                update.MessageIsError = true;
                _errorsSeen = snap.Errors.Count;
            }

            return update;
        }
    }

    /// <summary>
    /// The pure view data of the room page (no Unity types): header text
    /// plus the five numbered slots — filled lines (owner marked), empty
    /// slots — and the spectators.
    /// </summary>
    public static class RoomPlaceholderModel
    {
        public static string Title(RoomStateData room)
        {
            return Loc.T("room.title", ("name", room.Name));
        }

        public static string CodeLine(RoomStateData room)
        {
            return Loc.T("room.code", ("code", room.Code));
        }

        public static string InfoLine(RoomStateData room)
        {
            return Loc.T("room.info",
                ("map", RoomRowActions.MapText(room.Map)),
                ("status", room.Status == RoomStatusKind.InMatch
                    ? Loc.T("lobby.pill.inMatch")
                    : Loc.T("lobby.pill.waiting")),
                ("visibility", room.IsPublic
                    ? Loc.T("lobby.create.public")
                    : Loc.T("lobby.create.private")));
        }

        /// <summary>Exactly 5 lines; index i is slot i+1 relative to the side.</summary>
        public static List<string> TeamLines(IReadOnlyList<RoomMember> team, int ownerId)
        {
            var lines = new List<string>();
            for (var i = 0; i < 5; i++)
            {
                // A short or null team still gives five lines, with the missing slots shown as
                // empty.
                var m = team != null && i < team.Count ? team[i] : null;
                lines.Add(MemberLine(i + 1, m, ownerId));
            }
            return lines;
        }

        public static List<string> SpectatorLines(RoomStateData room)
        {
            var lines = new List<string>();
            foreach (var m in room.Spectators)
            {
                lines.Add(MemberLine(0, m, room.OwnerPlayerId));
            }
            if (lines.Count == 0)
            {
                lines.Add(Loc.T("room.noSpectators"));
            }
            return lines;
        }

        private static string MemberLine(int slot, RoomMember m, int ownerId)
        {
            // Slot 0 means no number prefix; spectator lines use it.
            var prefix = slot > 0 ? slot + ". " : "";
            if (m == null)
            {
                return prefix + Loc.T("room.empty");
            }
            // A member with no class id gets the no-class text instead of a dynamic key built from
            // "class." alone.
            var cls = string.IsNullOrEmpty(m.ClassId) ? Loc.T("room.noClass") : Loc.TDyn("class." + m.ClassId);
            var crown = m.PlayerId == ownerId ? Loc.T("room.ownerTag") : "";
            return prefix + m.Nickname + " · " + cls + crown;
        }

        public static int MemberCount(RoomStateData room)
        {
            var n = room.Spectators.Count;
            // Null team entries are free slots and are not counted; spectators are all counted.
            foreach (var m in room.TeamA) { if (m != null) { n++; } }
            foreach (var m in room.TeamB) { if (m != null) { n++; } }
            return n;
        }
    }
}
