using System;
using Zalrotro.Server.Net.Match;
using Zalrotro.Server.Net.Protocol;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The "empty room" lobby fork's controller: turns a live <see cref="LobbyClient"/>'s
    /// authoritative room snapshot into a <see cref="RoomScreenState"/> for
    /// <see cref="RoomScreenModel"/> and binds it onto a <see cref="RoomScreenView"/>. Lazy
    /// construction, client accessed through a <see cref="Func{T}"/> — callers decide when to
    /// arrange, mirroring the other panel controllers.
    /// <para/>
    /// <b>This class owns no wire logic.</b> Every affordance calls a method on the client
    /// (<see cref="LobbyClient.TakeSlot(int,int)"/>, etc.) or, where it owns confirmation UX, the
    /// client's own sender: leave (destructive) shows a styled
    /// <see cref="RoomScreenView.ShowConfirm"/> modal, and only on confirm calls the injected
    /// <see cref="LeaveConfirmed"/> — the caller's <c>MarkUserLeaving() →
    /// client.Send(client.BuildLeaveRoom())</c> lambda. Kick (destructive too) does the same via
    /// <see cref="AskKick(int, string)"/> → <c>client.OwnerKick(playerId)</c> on confirm.
    /// </summary>
    public sealed class RoomScreenController
    {
        readonly Func<LobbyClient> _client;

        /// <summary>The side log the screen binds onto — pure model underneath (no Unity), so the
        /// chat logic is covered without a scene.</summary>
        public RoomChatModel Chat { get; } = new RoomChatModel();

        /// <summary>
        /// Index into the client's chat lines already fed to Chat; Poll moves it forward one line
        /// at a time.
        /// </summary>
        int _chatSeen;
        RoomStateData _room;
        /// <summary>
        /// Absolute realtimeSinceStartup deadline; 0 means no pick countdown is running. Example:
        /// 30 seconds left at time 100 gives 130.
        /// </summary>
        float _pickDeadline;
        /// <summary>
        /// The class id the remembered body was last asked for; empty means not asked yet, so the
        /// next classed seat asks again.
        /// </summary>
        string _sexAskedFor = "";

        /// <summary>Where the Copy button puts the room code — a seam so tests can drive the click
        /// without touching the system clipboard.</summary>
        public Action<string> Clipboard = text => GUIUtility.systemCopyBuffer = text;

        /// <summary>Gear button → the caller's settings modal. Held here (not wired in the view) so
        /// a controller callback always survives a rebind.</summary>
        public Action OpenSettings;

        public RoomScreenView View { get; }
        public RoomScreenState State { get; private set; }

        /// <summary>The last committed match's result (from a fresh RoomState carrying one). Held
        /// here — not on RoomScreenState — because every rebind recomputes a fresh state.</summary>
        public RoomMatchResult LastResult { get; set; }

        /// <summary>
        /// Fired on a confirmed leave. The caller's lambda clears client state and sends
        /// <c>MarkUserLeaving() → client.Send(client.BuildLeaveRoom())</c>.
        /// </summary>
        public Action LeaveConfirmed;

        /// <summary>Report requested (id, nickname) — the caller opens the confirm modal and calls
        /// SubmitMemberReport on confirm, showing the locked inline result after.</summary>
        public Action<string, string> ReportRequested;

        /// <summary>Profile (classes-played card) requested for one member, by public id.</summary>
        public Action<string> ProfileRequested;

        /// <summary>Block/unblock requested: (publicId, nickname, isBlocked) — the caller shows the
        /// confirm dialog and flips the block only on confirm.</summary>
        public Action<string, string, bool> BlockRequested;

        /// <summary>
        /// Read fresh on every recompute rather than cached, so a changed block list takes effect
        /// on the next refresh.
        /// </summary>
        public System.Func<BlockList> Blocks = () => null;

        public RoomScreenController(RoomScreenView view, Func<LobbyClient> client)
        {
            View = view;
            _client = client;

            view.BackClicked += AskLeave;
            view.LeaveClicked += AskLeave;
            view.GearClicked += () => OpenSettings?.Invoke();

            view.CopyClicked += CopyCode;

            view.RenameSubmitted += name => _client()?.OwnerRename(name);

            view.SlotTakeClicked += (team, index) => _client()?.TakeSlot(team, index);
            view.SlotMoveClicked += (pid, team) => MovePlayer(pid, team);
            view.SlotKickClicked += (pid, nick) => AskKick(pid, nick);
            view.SpectatorMoveClicked += pid => MovePlayer(pid, -1);
            view.ReportClicked += (id, nick) => ReportRequested?.Invoke(id, nick);
            view.ProfileClicked += id => ProfileRequested?.Invoke(id);
            view.BlockClicked += (id, nick, block) => BlockRequested?.Invoke(id, nick, block);
            view.SpectatorKickClicked += (pid, nick) => AskKick(pid, nick);
            view.MoveSelfClicked += MoveSelf;

            view.ClassClicked += PressClass;
            view.SexClicked += PressSex;

            // The settings message carries map, visibility and prep time together, so each picker
            // resends the other two from the last snapshot; with no snapshot held it sends
            // nothing.
            view.MapChosen += map =>
            {
                if (_room != null)
                    _client()?.OwnerSettings(map, _room.IsPublic, _room.PrepSeconds);
            };
            view.VisibilityChosen += isPublic =>
            {
                if (_room != null)
                    _client()?.OwnerSettings(_room.Map, isPublic, _room.PrepSeconds);
            };
            view.PrepChosen += secs =>
            {
                if (_room != null)
                    _client()?.OwnerSettings(_room.Map, _room.IsPublic, secs);
            };
            view.ModeChosen += mode => _client()?.OwnerSetMode(mode);
            view.BotFillChosen += on => _client()?.OwnerSetBotFill(on);
            view.PartyChosen += party => _client()?.SetParty(party);
            view.ShuffleClicked += () => _client()?.OwnerShuffle();
            view.StartClicked += () => _client()?.OwnerStart();

            view.ChatSubmitted += text =>
            {
                var ac = _client();
                ac?.RoomChat(text);
            };
        }

        /// <summary>The block list just changed — recompute so a teammate whose slot was
        /// substituted by "???" restores, and the chat log repaints from the same block check.</summary>
        public void RefreshSafety()
        {
            LobbyClient client = _client();
            if (client == null || _room == null)
                return;
            Chat.Blocks = Blocks();
            // Recomputes from the held snapshot with no new diff, so no presence lines or sounds
            // fire for a block change.
            State = RoomScreenModel.Compute(_room, client.PlayerId, LastResult, null, Blocks());
            View.Bind(State);
            View.SetChat(Chat);
        }

        /// <summary>
        /// The authoritative "enter / rebind" path: called by the caller's screen-enter callback,
        /// paralleling <c>controller.Bind(session)</c> in the other controllers. Consumes the
        /// client's current latest room snapshot (no ownership of the client itself) and, when no
        /// room is held at all (the left-room / disconnect → Landing zero-client case), leaves the
        /// view untouched rather than binding a fabricated empty state.
        /// </summary>
        public void Enter()
        {
            LobbyClient client = _client();
            // With no room on the client the view keeps what it shows; nothing is reset.
            if (client?.Room == null)
                return;
            // Resets the chat log before OnRoomState so the snapshot logs as a first one (a
            // created line), not as a diff against a stale room.
            Chat.Reset();
            View.HideConfirm();
            // A rebind: earlier history already showed and the next new line must toast.
            _chatSeen = client.ChatLines.Count;
            // Cleared so the remembered body is asked for again after a rebind.
            _sexAskedFor = "";
            OnRoomState(client.Room);
        }

        /// <summary>
        /// The single entry the caller uses when a room-scoped message arrives (historically the
        /// `room.Room != null` branch of OnMessage, widened to RoomState or MatchStarted — both
        /// carry a populated RoomStateData): recomputes the whole state from the wire snapshot and
        /// rebinds. Caller-owned presentation-refresh hook, alongside
        /// <see cref="SavedSessionPresenter.RefreshFromClient"/>.
        /// </summary>
        public void OnRoomState(RoomStateData room)
        {
            LobbyClient client = _client();
            if (client == null)
                return;
            // A snapshot carrying a result replaces the banner; a different room code drops the
            // old result; otherwise the previous result stays.
            if (room.LastResult != null)
                LastResult = HostedMatchReturn.ToRoomResult(room.LastResult);
            else if (_room != null && _room.Code != room.Code)
                LastResult = null;
            // Audible presence cues from the diff, before any recompute or rebind and even when
            // the change turns out to be our own session's (a leave is still the room's news).
            RoomPresenceDiff.Compute(_room, room, client.PlayerId,
                out int joined, out int left);
            if (joined > 0)
                UiSound.Play(UiSoundEvent.PlayerJoin);
            if (left > 0)
                UiSound.Play(UiSoundEvent.PlayerLeave);

            // The pick timer ran out while the viewer had no class — if the server picked one,
            // announce it once.
            bool autofilled = _room != null && _room.Code == room.Code
                && _room.PickSecondsLeft > 0 && room.PickSecondsLeft == 0
                && (State?.ViewerClassId ?? "").Length == 0;

            // Poll turns this deadline into the shown countdown.
            _pickDeadline = room.PickSecondsLeft > 0
                ? Time.realtimeSinceStartup + room.PickSecondsLeft : 0f;
            _room = room;
            Chat.Blocks = Blocks();
            // Chat diffs against its own previous snapshot, and must run before the state
            // recompute as its contract asks.
            Chat.OnRoomState(room);
            State = RoomScreenModel.Compute(room, client.PlayerId, LastResult, null, Blocks());
            View.Bind(State);
            View.SetChat(Chat);
            AskRememberedSex();
            if (autofilled && State.ViewerClassId.Length > 0)
                View.ShowToast(Loc.T("mm.room.autoPicked", ("class", Loc.TDyn("class." + State.ViewerClassId))),
                    4000);
        }

        /// <summary>
        /// Once per pick, right after authoritative membership confirms a classed seat: if the
        /// player remembered this class, ask for it. Never on a bundle resend for the same pick.
        /// </summary>
        void AskRememberedSex()
        {
            string pick = State?.ViewerClassId ?? "";
            // One ask per class id: a resent snapshot with the same pick returns here, and so does
            // a pick cleared to empty.
            if (pick == _sexAskedFor)
                return;
            _sexAskedFor = pick;
            // Asks only while the room waits and a class is held.
            if (pick.Length == 0 || !State.Waiting)
                return;
            LocalProfile.EnsureLoaded();
            CharacterSex? remembered = LocalProfile.Settings?.WantedSex(pick, State.ViewerSex);
            if (remembered.HasValue)
                _client()?.PickSex(remembered.Value);
        }

        /// <summary>
        /// The viewer chose a body: remember it per class on this device and ask the server.
        /// Adoption is the authoritative ViewerSex echo in the next state.
        /// </summary>
        public void PressSex(CharacterSex sex)
        {
            LocalProfile.EnsureLoaded();
            if (LocalProfile.Settings != null && State != null)
            {
                // Remembered under the current class id, which may be empty when no class is
                // picked yet.
                LocalProfile.Settings.RememberSex(State.ViewerClassId, sex);
                LocalProfile.SaveSettings();
            }
            _client()?.PickSex(sex);
        }

        /// <summary>
        /// Routes an informational message into the screen's toast — the widening of the old
        /// LobbyPanel.Message gate: this screen now shows every room/matchmaking message
        /// (counts, "you left the room", moderation) in its own surface.
        /// </summary>
        public void OnMessage(string text, bool isError = true)
        {
            if (string.IsNullOrEmpty(text))
                return;
            if (isError)
                UiSound.Play(UiSoundEvent.Error);
            View.ShowToast(text, 3000);
        }

        /// <summary>
        /// Caller-driven polling hook (mirroring <c>TokenEditorController</c>'s): nothing in this
        /// controller runs on its own cadence, and it only tracks a monotonic
        /// <see cref="LobbyClient.ChatLines"/> count — the authoritative log beneath the eligibility
        /// gate — so a burst after the client's bound cap can't freeze the cursor.
        /// </summary>
        public void Poll()
        {
            LobbyClient client = _client();
            if (client == null)
                return;
            // Ceiling keeps the counter on 1 until the deadline passes; after that it can read 0
            // or below, since the deadline is only reset by the next snapshot.
            if (_pickDeadline > 0f)
                View.SetPickCountdown(Mathf.CeilToInt(_pickDeadline - Time.realtimeSinceStartup));

            System.Collections.Generic.IReadOnlyList<(int, string)> lines = client.ChatLines;
            // Feeds every line past the cursor in order. The cursor relies on the count only
            // growing; the blocked check and spectator tag are applied inside Chat.OnChat.
            while (_chatSeen < lines.Count)
            {
                (int sender, string text) = lines[_chatSeen++];
                Chat.OnChat(sender, text);
                // The viewer's own echoed lines play no chat sound.
                if (sender != client.PlayerId)
                    UiSound.Play(UiSoundEvent.ChatIn);
            }
            // Called on every poll; the view can compare Chat.Version to skip repainting when
            // nothing changed.
            View.SetChat(Chat);
        }

        /// <summary>
        /// Leave/Back button. Always confirms: the modal words the owner variant about ownership
        /// passing when they're the one leaving.
        /// </summary>
        public void AskLeave()
        {
            bool ownerLeaving = State != null && State.ViewerIsOwner;
            View.ShowConfirm(Loc.T("room.confirm.leave.title"),
                Loc.T(ownerLeaving ? "room.confirm.leave.owner" : "room.confirm.leave.member"),
                Loc.T("room.confirm.leave.yes"), () => LeaveConfirmed?.Invoke());
        }

        /// <summary>
        /// Kick (owner-only, on a humans-mode room — never the ??? sentinels): always confirms,
        /// then <c>client.OwnerKick(playerId)</c>.
        /// </summary>
        public void AskKick(int playerId, string nickname)
        {
            View.ShowConfirm(
                Loc.T("room.confirm.kick.title", ("name", nickname)),
                Loc.T("room.confirm.kick.body"),
                Loc.T("room.confirm.kick.yes"),
                () => _client()?.OwnerKick(playerId));
        }

        public void PressClass(string classId)
        {
            // The picker's own shipped copy is already there — no extra toast.
            _client()?.PickClass(classId);
        }

        /// <summary>Copy from the code chip → the clipboard + an 1800ms toast.</summary>
        public void CopyCode()
        {
            if (_room == null)
                return;
            Clipboard?.Invoke(_room.Code);
            View.ShowToast(Loc.T("room.copied"), 1800);
        }

        void MoveSelf()
        {
            if (State == null)
                return;
            if (State.Seat == RoomSeat.Spectator)
                _client()?.MoveToPlayers();
            else
                _client()?.MoveToSpectators();
        }

        /// <summary>
        /// Owner move. Outside team mode the player goes to the first open free-for-all seat. A
        /// team of -1 (from the spectator row) picks the team with fewer seated humans, team A on
        /// a tie, and falls to the other team when that one is full; the player then lands on the
        /// first open slot. Identity is the wire id (invariant 3).
        /// </summary>
        void MovePlayer(int playerId, int team)
        {
            if (_room == null)
                return;
            // In free-for-all modes the team argument is ignored and the player goes to the first
            // open seat on team 0; with all seats full nothing is sent.
            if (_room.Mode != RoomMode.Standard)
            {
                int open = FirstOpen(_room, 0);
                if (open >= 0)
                    _client()?.OwnerMove(playerId, 0, open);
                return;
            }
            if (team < 0)
            {
                int humansA = CountSeated(_room, 0);
                // Team B only when strictly fewer humans, so a tie goes to team A.
                team = CountSeated(_room, 1) < humansA ? 1 : 0;
                if (FirstOpen(_room, team) < 0)
                    team = 1 - team;
            }
            // If both teams are full, slot 0 is sent and the server decides.
            int placed = FirstOpen(_room, team);
            if (placed < 0)
                placed = 0;
            _client()?.OwnerMove(playerId, team, placed);
        }

        /// <summary>
        /// Counts non-null seats among the first five team slots; outside team mode it counts every
        /// non-null free-for-all seat and ignores team.
        /// </summary>
        public static int CountSeated(RoomStateData room, int team)
        {
            if (room.Mode != RoomMode.Standard)
            {
                int ffa = 0;
                foreach (RoomMember m in room.FfaPlayers)
                    if (m != null)
                        ffa++;
                return ffa;
            }
            System.Collections.Generic.IReadOnlyList<RoomMember> list =
                team == 0 ? room.TeamA : room.TeamB;
            int humans = 0;
            for (int i = 0; i < RoomStateData.SlotsPerTeam && i < list.Count; i++)
                if (list[i] != null)
                    humans++;
            return humans;
        }

        /// <summary>
        /// Returns the first index that is null or past the list end, within 20 free-for-all seats
        /// or 5 team slots; -1 when all are taken.
        /// </summary>
        public static int FirstOpen(RoomStateData room, int team)
        {
            if (room.Mode != RoomMode.Standard)
            {
                for (int i = 0; i < RoomStateData.FfaSlots; i++)
                    if (i >= room.FfaPlayers.Count || room.FfaPlayers[i] == null)
                        return i;
                return -1;
            }
            System.Collections.Generic.IReadOnlyList<RoomMember> list =
                team == 0 ? room.TeamA : room.TeamB;
            for (int i = 0; i < RoomStateData.SlotsPerTeam; i++)
                if (i >= list.Count || list[i] == null)
                    return i;
            return -1;
        }
    }
}
