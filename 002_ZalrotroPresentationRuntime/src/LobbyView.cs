using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The lobby screen, built in code: the room rows with their filter, create / join-by-code, the head counts,
    /// the matchmaking party box and search chip, the connection and ping pills, and a message "alert".
    /// </summary>
    public sealed partial class LobbyView
    {
        public const string RootName = "lobby-screen";

        public Func<BlockList> BlocksSource = () => null;
        public string SelfPublicId;
        private int _blocksVersion = -1;

        // 6 single-character code boxes, always driven by the hidden code field.
        private readonly List<Label> _codeBoxes = new List<Label>();
        private readonly Label _shown, _updated, _message, _empty, _chipName, _chipAvatar;
        private readonly VisualElement _playBody, _customBody, _searchChip;
        private readonly Label _searchChipText, _headCounts;
        private readonly VisualElement _partyBox;
        private readonly Label _partyBoxTitle;
        private readonly VisualElement _partyBoxDiscs;
        private readonly Label _connection, _ping, _visibilityNote;
        public VisualElement Root { get; }
        public Button RefreshButton { get; }
        public ScrollView RowScroll { get; }
        public Toggle FreeSlotsToggle { get; }
        public TextField CodeField { get; }
        public Button JoinCodeButton { get; }
        public Button WatchCodeButton { get; }
        public TextField RoomNameField { get; }
        public Button PublicButton { get; }
        public Button PrivateButton { get; }
        public Button CreateButton { get; }
        public Button ChangeButton { get; }
        public Button GearButton { get; }
        /// <summary>The shop top bar.</summary>
        public ShopTopBar ShopBar { get; }
        public event Action QuitClicked;
        /// <summary>The clickable 플레이/직접 생성 tabs.</summary>
        public Button PlayTabButton { get; }
        public Button CustomTabButton { get; }
        /// <summary>The matchmaking search panel.</summary>
        public MatchmakingPanel Matchmaking { get; }
        public Button SearchCancelButton { get; }
        public event Action SearchCancelClicked;
        /// <summary>Switches back to the play tab.</summary>
        public Button BackToPlayButton { get; }
        /// <summary>Which tab is showing right now.</summary>
        public bool PlayTabActive { get; private set; } = true;
        public event Action RefreshClicked;
        public event Action<bool> FilterChanged;
        /// <summary>(room code, the row's action).</summary>
        public event Action<string, RoomRowAction> RowClicked;
        public event Action<string, bool> JoinCodeClicked;   // (normalised code, watch)
        public event Action<string, bool> CreateClicked;     // (name, public)
        public event Action ChangeNicknameClicked;
        public event Action GearClicked;
        public event Action<string> CodeEdited;              // every keystroke, normalised
        public event Action<string, string> ReportOwnerClicked; // (ownerPublicId, ownerNickname)
        public event Action<string, string, bool> BlockOwnerClicked; // (ownerPublicId, ownerNickname, block = not yet blocked)
        public event Action<string> RoomNameEdited;          // every keystroke
        public event Action<bool> VisibilityChosen;          // true = public
        public string MessageText => _message.text;
        public bool MessageShown => _message.style.display != DisplayStyle.None;
        public string ShownText => _shown.text;
        public string UpdatedText => _updated.text;
        public int RowCount => _rowCount;
        public bool EmptyShown => _empty.style.display != DisplayStyle.None;
        /// <summary>The ping pill text.</summary>
        public string PingText => _ping.text;
        /// <summary>"● &lt;connection state&gt;" pill text.</summary>
        public string ConnectionText => _connection.text;
        /// <summary>The nickname chip label.</summary>
        public string CardNicknameText => _chipName.text;
        /// <summary>Head counts only, never player names.</summary>
        public string CountsText => _headCounts.text;
        public bool SearchChipShown => _searchChip.style.display != DisplayStyle.None;
        /// <summary>The chip beside 직접 생성: "빠른 대전 검색중  00:12" while searching on another tab.</summary>
        public string SearchChipText => _searchChipText.text;
        public bool PartyBoxShown => _partyBox.style.display != DisplayStyle.None;
        /// <summary>"파티 보기 N / 5" — the party count.</summary>
        public string PartyBoxTitleText => _partyBoxTitle.text;
        public int PartyBoxDiscCount => _partyBoxDiscs.childCount;
        public bool CustomShown => _customBody.style.display != DisplayStyle.None;
        public bool PlayShown => _playBody.style.display != DisplayStyle.None;
        public string VisibilityNoteText => _visibilityNote.text;
        public string CodeBoxText(int i) => _codeBoxes[i].text;
        // The unavailable reason is shown as tooltip and via TrainingReasonText.
        public Button TrainingButton { get; }
        public event Action TrainingClicked;
        public string TrainingReasonText => _trainingReason.text;
        private readonly Label _trainingReason;

        /// <summary>
        /// Sets the training button's enabled state and tooltip (the tip when enabled, the reason when disabled).
        /// </summary>
        public void SetTraining(bool enabled, string reason)
        {
            // Checked first so SetEnabled is only called when the state actually changes.
            if (TrainingButton.enabledSelf != enabled) TrainingButton.SetEnabled(enabled);

            var tipText = enabled ? Loc.T("training.button.tip") : reason;
            // The tooltip is only assigned when its text changes.
            if (TrainingButton.tooltip != tipText) TrainingButton.tooltip = tipText;

            // _trainingReason label: show reason text when disabled
            var labelText = enabled ? "" : reason;
            // The label is written only when its text changes.
            if (_trainingReason.text != labelText) _trainingReason.text = labelText;
            // Hidden when enabled, and also when disabled with no reason, so an empty label never
            // takes space.
            _trainingReason.style.display = enabled || string.IsNullOrEmpty(reason) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        private string CurrentCode => CodeEntryModel.Normalize(CodeField.value);

        public void Bind(LobbyModel model)
        {
            // The guest's own nickname chip.
            _chipName.text = model.Nickname;
            _chipAvatar.text = Initials(model.Nickname);

            // Rows and the block list are separate sources, both identity-versioned: a fresh RoomList does not
            // change the block set and a block/unblock does not change the rooms, so either can alone need a rebuild.
            var blocksVersion = BlocksSource.Invoke()?.Version ?? 0;
            // Rebuild only when either version changed; rebuilding every Bind would recreate every
            // row and button on each refresh.
            if (_rowsVersion != model.RoomsVersion || _blocksVersion != blocksVersion)
            {
                _rowsVersion = model.RoomsVersion; _blocksVersion = blocksVersion;
                RebuildRows(model);
            }
            _shown.text = model.ShownText;
            FreeSlotsToggle.SetValueWithoutNotify(model.OnlyFreeSlots);

            // 6 code boxes — always driven by the hidden input
            if (CodeField.value != model.Code) CodeField.SetValueWithoutNotify(model.Code);
            for (var i = 0; i < _codeBoxes.Count; i++) _codeBoxes[i].text = CodeEntryModel.BoxText(model.Code, i);
            RefreshActiveBox();
            JoinCodeButton.SetEnabled(model.CanSubmitCode);
            WatchCodeButton.SetEnabled(model.CanSubmitCode);

            // Compared first so the field is only written when the text differs.
            if (RoomNameField.value != model.CreateNameShown) RoomNameField.SetValueWithoutNotify(model.CreateNameShown);
            // Remembers the last visibility pushed by the model.
            _lastPublic = model.CreatePublic;
            PublicButton.EnableInClassList("lb-seg-on", model.CreatePublic);
            PrivateButton.EnableInClassList("lb-seg-on", !model.CreatePublic);
            VisibilityNoteFor(model.CreatePublic);
            CreateButton.SetEnabled(model.CanCreate);

            var has = !string.IsNullOrEmpty(model.Message);
            // Hidden when the message is null or empty; a null message is stored as an empty
            // string.
            _message.style.display = has ? DisplayStyle.Flex : DisplayStyle.None;
            _message.text = model.Message ?? "";
            _message.EnableInClassList("lb-message-error", model.MessageIsError);
        }

        /// <summary>play tab (true) or create tab (false).</summary>
        public void ShowTab(bool play)
        {
            PlayTabActive = play;
            _playBody.style.display = play ? DisplayStyle.Flex : DisplayStyle.None;
            _customBody.style.display = play ? DisplayStyle.None : DisplayStyle.Flex;
            PlayTabButton.EnableInClassList("lb-seg-on", play);
            CustomTabButton.EnableInClassList("lb-seg-on", !play);
            RefreshSearchChip();
        }
        private bool _searching;
        private string _chipTimer;

        /// <summary>party widget + head count + cancel button (leader only, while connected).</summary>
        public void SetMatchmaking(MatchmakingState s)
        {
            _headCounts.text = s.CountsText;
            _searching = s.Searching;
            // Only a connected party leader can cancel the search.
            SearchCancelButton.SetEnabled(s.Connected && s.IsLeader);
            // Discs come from the seats in the state.
            var showBox = s.PartySize >= 2;
            _partyBox.style.display = showBox ? DisplayStyle.Flex : DisplayStyle.None;
            if (showBox)
            {
                _partyBoxTitle.text = Loc.T("mm.box.title", ("n", s.PartySize), ("max", 5));
                // Discs are cleared and rebuilt on every call so they always match the current
                // seats, with empty seats skipped.
                _partyBoxDiscs.Clear();
                foreach (var seat in s.Seats)
                    if (!seat.Empty) _partyBoxDiscs.Add(Lbl(seat.Initials, "lb-avatar lb-mini-disc"));
            }
            RefreshSearchChip();
        }
        /// <summary>The chip beside 직접 생성 — searching shows it elsewhere too.</summary>
        public void SetSearchElapsed(int seconds)
        {
            _chipTimer = MatchmakingText.Timer(seconds);
            RefreshSearchChip();
        }
        private void RefreshSearchChip()
        {
            // The chip only shows on the create tab; on the play tab the search is already visible
            // in the matchmaking panel.
            var showChip = _searching && !PlayTabActive;
            _searchChip.style.display = showChip ? DisplayStyle.Flex : DisplayStyle.None;
            // Text is refreshed even while hidden so it is current the moment the chip shows;
            // before any elapsed time the timer is null.
            _searchChipText.text = Loc.T("mm.chip.searching", ("t", _chipTimer));
        }

        public void SetUpdated(string text) { _updated.text = text ?? ""; }

        /// <summary>
        /// Connection state + ping. A positive ping shows its value; with no ping yet, settled shows the
        /// under-1ms text and otherwise no number.
        /// </summary>
        public void SetConnection(bool connected, int pingMs, bool settled = false)
        {
            _connection.text = "● " + (connected ? Loc.T("lobby.card.connected") : Loc.T("lobby.card.disconnected"));
            _connection.EnableInClassList("lb-pill-red", !connected);
            _connection.EnableInClassList("lb-pill-green", connected);
            // Disconnected always shows no number; connected with a positive ping shows its value;
            // a ping of 0 or less shows under 1 ms only once settled.
            _ping.text = !connected ? Loc.T("lobby.card.pingNone")
                : pingMs > 0 ? Loc.T("lobby.card.ping", ("ms", pingMs))
                : settled ? Loc.T("lobby.card.pingUnder1")
                : Loc.T("lobby.card.pingNone");   // don't invent a number before the first Heartbeat stamp
        }

        private void VisibilityNoteFor(bool isPublic)
        {
            _visibilityNote.text = isPublic ? Loc.T("lobby.create.publicNote") : Loc.T("lobby.create.privateNote");
        }

        private void OnCodeChanged(ChangeEvent<string> e)
        {
            var normalised = CodeEntryModel.Normalize(e.newValue);
            // Written back without notify so normalising does not raise a second change event and
            // loop.
            if (normalised != e.newValue) CodeField.SetValueWithoutNotify(normalised);
            for (var i = 0; i < _codeBoxes.Count; i++) _codeBoxes[i].text = CodeEntryModel.BoxText(normalised, i);
            JoinCodeButton.SetEnabled(CodeEntryModel.CanSubmit(normalised));
            WatchCodeButton.SetEnabled(CodeEntryModel.CanSubmit(normalised));
            RefreshActiveBox();
            // Listeners get the normalised code, never the raw keystroke text.
            CodeEdited?.Invoke(normalised);
        }

        /// <summary>The focus ring sits on the first empty box while the field holds focus.</summary>
        private void RefreshActiveBox()
        {
            // The ring counts as focused when the focused element is the field or anything inside
            // it, since the focusable text input is a child of the TextField.
            var focused = CodeField.focusController?.focusedElement != null && CodeField.Contains(CodeField.focusController.focusedElement as VisualElement);
            // Capped at 5 so a full code of 6 keeps the ring on the last box (index 5) instead of
            // moving past the end; an empty code puts it on box 0.
            var n = Mathf.Min(CodeEntryModel.Normalize(CodeField.value).Length, 5);
            for (var i = 0; i < _codeBoxes.Count; i++) _codeBoxes[i].EnableInClassList("lb-code-box-active", focused && i == n);
        }

        private int _rowsVersion = -1, _rowCount;
        private bool _lastPublic;

        private void RebuildRows(LobbyModel model)
        {
            RowScroll.Clear();
            var rows = model.Visible;
            // Kept for RowCount so callers need not count children of the scroll view.
            _rowCount = rows.Count;
            foreach (var room in rows) RowScroll.Add(BuildRow(room));
            _empty.style.display = rows.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            // With rows hidden but rooms present, the text says the filter hid them rather than
            // that no rooms exist.
            _empty.text = model.Rooms.Count == 0 ? Loc.T("lobby.rooms.empty") : Loc.T("lobby.rooms.emptyFiltered");
        }

        /// <summary>One table row: name, owner, players, spectators, map, status, action.</summary>
        private VisualElement BuildRow(RoomListEntry room)
        {
            var row = new VisualElement { name = "lobby-row-" + room.Code };
            row.AddToClassList("lb-tr");
            row.AddToClassList("lb-row");
            AddCell(row, room.Name, "lb-c-room", "lb-room-name").AddToClassList("font-title");
            AddOwnerCell(row, room);
            int capacity = RoomRowActions.Capacity(room), spectatorMax = 5;
            var players = new VisualElement { pickingMode = PickingMode.Ignore };
            players.AddToClassList("lb-c-players"); players.AddToClassList("lb-count");
            var playersNum = Lbl(room.Players.ToString(), "lb-count-num"); playersNum.AddToClassList("font-title");
            // Marked full once players reach capacity, including a count above capacity.
            playersNum.EnableInClassList("lb-count-full", room.Players >= capacity);
            players.Add(playersNum); players.Add(Lbl("/" + capacity, "lb-count-of"));
            row.Add(players);
            var spect = new VisualElement { pickingMode = PickingMode.Ignore };
            spect.AddToClassList("lb-c-spect"); spect.AddToClassList("lb-count");
            var spectNum = Lbl(room.Spectators.ToString(), "lb-count-num"); spectNum.AddToClassList("font-title");
            // Spectator capacity is fixed at 5 here, independent of the room's player capacity.
            spectNum.EnableInClassList("lb-count-full", room.Spectators >= spectatorMax);
            spect.Add(spectNum); spect.Add(Lbl("/" + spectatorMax, "lb-count-of"));
            row.Add(spect);
            AddCell(row, RoomRowActions.ModeText(room.Mode) + " · " + RoomRowActions.MapText(room.Map), "lb-c-map", "lb-map");
            var status = new VisualElement { pickingMode = PickingMode.Ignore };
            status.AddToClassList("lb-c-status");
            var inMatch = room.Status == RoomStatusKind.InMatch;
            var statusText = inMatch
                ? Loc.T("lobby.pill.inMatchRound", ("round", room.Round), ("a", room.ScoreA), ("b", room.ScoreB))
                : Loc.T("lobby.pill.waiting");
            var pill = Lbl("● " + statusText, inMatch ? "lb-pill-amber lb-round" : "lb-pill-green");
            status.Add(pill);
            row.Add(status);
            var action = RoomRowActions.Choose(room);
            var cell = new VisualElement { pickingMode = PickingMode.Ignore };
            cell.AddToClassList("lb-c-action");
            // Copied into a local so the click handler captures this row's code.
            var code = room.Code;
            // The action is fixed when the row is built; a changed room only updates the button
            // after the next rebuild.
            var btn = new Button(() => RowClicked?.Invoke(code, action)) { name = "lobby-row-btn-" + room.Code };
            btn.text = RoomRowActions.Label(action); btn.enableRichText = false;
            btn.AddToClassList("lb-btn"); btn.AddToClassList("lb-row-btn");
            // Join is gold, Full is ghost, and every other action is blue.
            btn.AddToClassList(action == RoomRowAction.Join ? "lb-btn-gold" : action == RoomRowAction.Full ? "lb-btn-ghost" : "lb-btn-blue");
            // A full room's button stays visible but disabled, so its click handler never fires.
            btn.SetEnabled(action != RoomRowAction.Full);
            cell.Add(btn); row.Add(cell);
            return row;
        }

        /// <summary>
        /// Finds the row button by the name built in BuildRow; returns null when no row with that
        /// code is present.
        /// </summary>
        public Button RowButton(string code) => Root.Q<Button>("lobby-row-btn-" + code);

        private static string Initials(string nickname) => MatchmakingState.Initials(nickname);

        private static Label Lbl(string text, string classes)
        {
            var l = new Label(text) { pickingMode = PickingMode.Ignore };
            // Rich text is off so text such as a nickname containing tags is drawn literally.
            l.enableRichText = false;   // nicknames are text to draw, not tags
            // Classes are split on single spaces, so the caller must pass names separated by
            // exactly one space.
            foreach (var c in classes.Split(' ')) l.AddToClassList(c);
            return l;
        }

        /// <summary>
        /// The owner-name cell. The 신고/차단 buttons appear ONLY for a real other player — never for your own room
        /// and never for a room with no owner named.
        /// </summary>
        private void AddOwnerCell(VisualElement row, RoomListEntry room)
        {
            var blocks = BlocksSource.Invoke();
            // Report and block buttons need a named owner that is not this player and a loaded
            // block list; without the list the cell falls back to plain text.
            var hasOtherOwner = !string.IsNullOrEmpty(room.OwnerPublicId) && room.OwnerPublicId != SelfPublicId && blocks != null;
            // Only evaluated when hasOtherOwner is true, which guarantees blocks is not null here.
            var blocked = hasOtherOwner && blocks.IsBlocked(room.OwnerPublicId);
            var ownerName = blocked ? room.OwnerNickname + " " + Loc.T("lobby.ownerBlocked") : room.OwnerNickname;
            if (!hasOtherOwner) { AddCell(row, ownerName, "lb-c-owner", "lb-owner"); return; }

            var cell = new VisualElement { pickingMode = PickingMode.Ignore };
            cell.AddToClassList("lb-c-owner"); cell.AddToClassList("lb-owner-cell");
            cell.Add(Lbl(ownerName, "lb-owner"));

            var report = new Button(() => ReportOwnerClicked?.Invoke(room.OwnerPublicId, room.OwnerNickname))
            { name = "lobby-report-" + room.Code };
            report.text = Loc.T("room.report"); report.tooltip = Loc.T("lobby.ownerReport"); report.enableRichText = false;
            // The third argument is the opposite of the current state, so the same button blocks
            // an unblocked owner and unblocks a blocked one.
            var block = new Button(() => BlockOwnerClicked?.Invoke(room.OwnerPublicId, room.OwnerNickname, !blocked))
            { name = "lobby-block-" + room.Code };
            block.text = blocked ? Loc.T("room.unblock") : Loc.T("room.block");
            block.tooltip = blocked ? Loc.T("room.unblockTip") : Loc.T("lobby.ownerBlock");
            block.enableRichText = false;
            report.AddToClassList("lb-owner-act"); block.AddToClassList("lb-owner-act");
            cell.Add(report); cell.Add(block);
            row.Add(cell);
        }

        private static Label AddCell(VisualElement row, string text, string cellClass, string textClass)
        {
            var c = Lbl(text, cellClass + " " + textClass);
            row.Add(c);
            return c;
        }

        private static VisualElement Card(string name)
        {
            var c = new VisualElement { name = name };
            c.AddToClassList("lb-card");
            c.AddToClassList("hud-panel");
            return c;
        }
    }
}
