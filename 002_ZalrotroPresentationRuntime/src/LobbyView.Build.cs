/*
 * Builds the whole lobby screen in one constructor: a root with backdrop, a wrap holding the top
 * bar, the tab strip, a shared message line and the play and custom bodies, then the matchmaking
 * popup layer. Every button and field is wired to raise one of the view's events, so the view only
 * reports clicks and edits and leaves the decisions to whoever subscribes. The constructor also
 * stores the elements later updates need in fields, so all of them must be set before the closing
 * ShowTab call switches bodies. The three helpers keep container, spacer and button setup uniform.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class LobbyView
    {
        /// <summary>
        /// Builds the lobby tree. Build order sets stacking: the backdrop goes in first, and the
        /// match-found popup is added last so it sits above the screen content. The screen opens on
        /// the play tab.
        /// </summary>
        public LobbyView()
        {
            // The root takes pointer events itself, while the backdrop and every Group container
            // ignore them, so clicks fall through empty layout to the root and not to a decorative
            // layer.
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Position };
            Root.AddToClassList("fe-screen");
            Root.AddToClassList("lb-screen");
            FrontendArt.Apply(Root);
            var backdrop = new VisualElement { pickingMode = PickingMode.Ignore };
            backdrop.AddToClassList("fe-backdrop");
            Root.Add(backdrop);

            var wrap = Group("lobby-wrap", "lb-wrap");
            Root.Add(wrap);

            // ---- Top bar: the nickname chip, the connection and ping pills, the head counts, the
            // shop bar, the gear and quit.
            var top = Group("lobby-topbar", "lb-topbar");
            var chip = Group("lobby-chip", "lb-chip");
            _chipAvatar = Lbl("", "lb-avatar");
            chip.Add(_chipAvatar);
            _chipName = Lbl("", "lb-chip-name font-title");
            _chipName.name = "lobby-nickname";
            chip.Add(_chipName);
            ChangeButton = Btn("lobby-change", Loc.T("lobby.card.change"), "lb-btn-small", () => ChangeNicknameClicked?.Invoke());
            chip.Add(ChangeButton);
            top.Add(chip);
            _connection = Lbl("", "lb-pill");
            _connection.name = "lobby-connection";
            top.Add(_connection);
            _ping = Lbl("", "lb-pill");
            _ping.name = "lobby-ping";
            top.Add(_ping);
            _headCounts = Lbl("", "lb-dim lb-counts");
            _headCounts.name = "lobby-counts";
            top.Add(_headCounts);
            top.Add(Fill());
            ShopBar = new ShopTopBar("lobby-");
            top.Add(ShopBar.Root);
            // Built directly instead of through Btn, so it gets "lb-gear" and an icon but not the
            // shared "lb-btn" class or a text.
            GearButton = new Button(() => GearClicked?.Invoke()) { name = "lobby-gear", enableRichText = false };
            GearButton.AddToClassList("lb-gear");
            PressFeedback.AddGearIcon(GearButton);
            top.Add(GearButton);
            top.Add(Btn("lobby-quit", Loc.T("title.quit"), "lb-btn-ghost", () => QuitClicked?.Invoke()));
            wrap.Add(top);

            // ---- The play / custom tabs, the search chip beside them, and practice.
            var tabs = Group("lobby-tabs", "lb-tabs");
            // The tab buttons only call ShowTab; true selects the play body, false the custom
            // body.
            PlayTabButton = Btn("lobby-tab-play", Loc.T("lobby.tab.play"), "lb-seg-btn lb-tab", () => ShowTab(true));
            tabs.Add(PlayTabButton);
            CustomTabButton = Btn("lobby-tab-custom", Loc.T("lobby.tab.custom"), "lb-seg-btn lb-tab", () => ShowTab(false));
            tabs.Add(CustomTabButton);
            _searchChip = Group("lobby-search-chip", "lb-search-chip");
            _searchChipText = Lbl("", "lb-search-chip-text");
            _searchChipText.name = "lobby-search-chip-text";
            _searchChip.Add(_searchChipText);
            // The search chip sits inside the tab strip, so it stays visible whichever tab is
            // open.
            SearchCancelButton = Btn("lobby-search-cancel", Loc.T("mm.play.cancel"), "lb-btn-small lb-btn-ghost", () => SearchCancelClicked?.Invoke());
            _searchChip.Add(SearchCancelButton);
            tabs.Add(_searchChip);
            tabs.Add(Fill());
            TrainingButton = Btn("lobby-training", Loc.T("lobby.training"), "lb-btn-ghost", () => TrainingClicked?.Invoke());
            tabs.Add(TrainingButton);
            _trainingReason = Lbl("", "lb-dim lb-training-reason");
            _trainingReason.name = "lobby-training-reason";
            // Hidden until there is a reason to show beside the training button.
            _trainingReason.style.display = DisplayStyle.None;
            tabs.Add(_trainingReason);
            wrap.Add(tabs);

            // The message line shows on both tabs.
            _message = Lbl("", "lb-message");
            _message.name = "lobby-message";
            _message.style.display = DisplayStyle.None;
            wrap.Add(_message);

            // ---- Play tab: the matchmaking panel.
            _playBody = Group("lobby-play", "lb-body");
            // The panel's PopupLayer is not added here; it goes on the root at the very end so it
            // stacks above the wrap.
            Matchmaking = new MatchmakingPanel();
            _playBody.Add(Matchmaking.View);
            wrap.Add(_playBody);

            // ---- Custom tab: the room table, and beside it join-by-code, create and the party box.
            _customBody = Group("lobby-custom", "lb-body lb-custom");
            var rooms = Card("lobby-rooms");
            rooms.AddToClassList("lb-rooms");
            var roomsHead = Group("lobby-rooms-head", "lb-card-head");
            roomsHead.Add(Lbl(Loc.T("lobby.rooms.title"), "lb-card-title font-title"));
            _shown = Lbl("", "lb-dim");
            _shown.name = "lobby-shown";
            roomsHead.Add(_shown);
            roomsHead.Add(Fill());
            _updated = Lbl("", "lb-dim");
            _updated.name = "lobby-updated";
            roomsHead.Add(_updated);
            FreeSlotsToggle = new Toggle(Loc.T("lobby.filter.freeSlots")) { name = "lobby-free-slots" };
            FreeSlotsToggle.AddToClassList("lb-toggle");
            // Passes the toggle's new state, so subscribers get true when only rooms with free
            // slots should show.
            FreeSlotsToggle.RegisterValueChangedCallback(e => FilterChanged?.Invoke(e.newValue));
            roomsHead.Add(FreeSlotsToggle);
            RefreshButton = Btn("lobby-refresh", Loc.T("lobby.refresh"), "lb-btn-small", () => RefreshClicked?.Invoke());
            roomsHead.Add(RefreshButton);
            rooms.Add(roomsHead);
            // The column heads use the same cell classes as the rows in BuildRow.
            var th = Group("lobby-table-head", "lb-tr lb-th");
            AddCell(th, Loc.T("lobby.col.room"), "lb-c-room", "lb-th-text");
            AddCell(th, Loc.T("lobby.col.owner"), "lb-c-owner", "lb-th-text");
            AddCell(th, Loc.T("lobby.col.players"), "lb-c-players", "lb-th-text");
            AddCell(th, Loc.T("lobby.col.spectators"), "lb-c-spect", "lb-th-text");
            AddCell(th, Loc.T("lobby.col.map"), "lb-c-map", "lb-th-text");
            AddCell(th, Loc.T("lobby.col.status"), "lb-c-status", "lb-th-text");
            AddCell(th, "", "lb-c-action", "lb-th-text");
            rooms.Add(th);
            RowScroll = new ScrollView(ScrollViewMode.Vertical) { name = "lobby-rows" };
            RowScroll.AddToClassList("lb-rows");
            // Lets the row list take the rooms card's remaining height, leaving the head and the
            // column heads at their natural size.
            RowScroll.style.flexGrow = 1f;
            rooms.Add(RowScroll);
            _empty = Lbl("", "lb-dim lb-empty");
            _empty.name = "lobby-empty";
            // Hidden while there are rows; it stands in for an empty table.
            _empty.style.display = DisplayStyle.None;
            rooms.Add(_empty);
            _customBody.Add(rooms);

            var side = Group("lobby-side", "lb-side");
            var codeCard = Card("lobby-code-card");
            codeCard.Add(Lbl(Loc.T("lobby.code.title"), "lb-caption"));
            var boxes = new VisualElement { name = "lobby-code-boxes", pickingMode = PickingMode.Position };
            boxes.AddToClassList("lb-code-boxes");
            // Exactly six boxes; _codeBoxes keeps them in index order, so box i draws the i-th
            // character of the code.
            for (var i = 0; i < 6; i++)
            {
                var box = Lbl("", "lb-code-box font-title");
                box.name = "lobby-code-box-" + i;
                _codeBoxes.Add(box);
                boxes.Add(box);
            }
            // The real input lies see-through over the boxes, so a click on them focuses it; the
            // boxes draw what it holds. isDelayed off: the boxes follow every keystroke.
            CodeField = new TextField { name = "lobby-code", isDelayed = false };
            CodeField.AddToClassList("lb-code-input");
            CodeField.style.position = Position.Absolute;
            CodeField.style.left = 0;
            CodeField.style.top = 0;
            CodeField.style.right = 0;
            CodeField.style.bottom = 0;
            CodeField.style.opacity = 0f;
            CodeField.RegisterValueChangedCallback(OnCodeChanged);
            CodeField.RegisterCallback<FocusInEvent>(_ => RefreshActiveBox());
            CodeField.RegisterCallback<FocusOutEvent>(_ => RefreshActiveBox());
            // Added after the six boxes, so it stacks above them and receives the click and the
            // keystrokes.
            boxes.Add(CodeField);
            codeCard.Add(boxes);
            var codeActions = Group(null, "lb-actions");
            // Both buttons send the same code; the second argument is true for watching and false
            // for joining as a player.
            WatchCodeButton = Btn("lobby-watch-code", Loc.T("lobby.code.watch"), "lb-btn-blue", () => JoinCodeClicked?.Invoke(CurrentCode, true));
            JoinCodeButton = Btn("lobby-join-code", Loc.T("lobby.code.join"), "lb-btn-gold", () => JoinCodeClicked?.Invoke(CurrentCode, false));
            // An empty code can't be sent.
            WatchCodeButton.SetEnabled(false);
            JoinCodeButton.SetEnabled(false);
            codeActions.Add(WatchCodeButton);
            codeActions.Add(JoinCodeButton);
            codeCard.Add(codeActions);
            side.Add(codeCard);

            var createCard = Card("lobby-create-card");
            createCard.Add(Lbl(Loc.T("lobby.create.title"), "lb-caption"));
            RoomNameField = new TextField { name = "lobby-room-name", isDelayed = false };
            RoomNameField.AddToClassList("lb-field");
            // With isDelayed off this raises RoomNameEdited on every keystroke, not only when the
            // field loses focus.
            RoomNameField.RegisterValueChangedCallback(e => RoomNameEdited?.Invoke(e.newValue));
            createCard.Add(RoomNameField);
            var seg = Group("lobby-visibility", "lb-seg");
            // Each visibility button records its choice in _lastPublic before raising
            // VisibilityChosen, so a later create click sends the same value without reading the
            // buttons' classes.
            PublicButton = Btn("lobby-public", Loc.T("lobby.create.public"), "lb-seg-btn", () => { _lastPublic = true; VisibilityChosen?.Invoke(true); });
            PrivateButton = Btn("lobby-private", Loc.T("lobby.create.private"), "lb-seg-btn", () => { _lastPublic = false; VisibilityChosen?.Invoke(false); });
            seg.Add(PublicButton);
            seg.Add(PrivateButton);
            createCard.Add(seg);
            _visibilityNote = Lbl("", "lb-dim");
            _visibilityNote.name = "lobby-visibility-note";
            createCard.Add(_visibilityNote);
            // The create button sends the visibility last chosen or bound.
            CreateButton = Btn("lobby-create", Loc.T("lobby.create.button"), "lb-btn-gold", () => CreateClicked?.Invoke(RoomNameField.value, _lastPublic));
            createCard.Add(CreateButton);
            side.Add(createCard);
            // Opens public, as a new LobbyModel does.
            _lastPublic = true;
            // The highlight, the stored flag and the note must agree; changing the opening
            // visibility means changing all three lines together.
            PublicButton.AddToClassList("lb-seg-on");
            VisibilityNoteFor(true);

            // The party box shows only for a party of two or more.
            _partyBox = Card("lobby-party-box");
            _partyBox.AddToClassList("lb-party-box");
            _partyBoxTitle = Lbl("", "lb-caption");
            _partyBoxTitle.name = "lobby-party-title";
            _partyBox.Add(_partyBoxTitle);
            _partyBoxDiscs = Group("lobby-party-discs", "lb-party-discs");
            _partyBox.Add(_partyBoxDiscs);
            // Lets a party member return to matchmaking from the custom tab.
            BackToPlayButton = Btn("lobby-back-to-play", Loc.T("lobby.backToPlay"), "lb-btn-small", () => ShowTab(true));
            _partyBox.Add(BackToPlayButton);
            // Hidden at build time; the party box appears only once a party of two or more is
            // shown.
            _partyBox.style.display = DisplayStyle.None;
            side.Add(_partyBox);
            _customBody.Add(side);
            wrap.Add(_customBody);

            // Added to the root after the wrap, so later children draw on top and the popup covers
            // every screen element.
            Root.Add(Matchmaking.PopupLayer);
            // Must come last: ShowTab uses the play and custom bodies, which exist only from this
            // point.
            ShowTab(true);
        }

        /// <summary>
        /// A layout container that ignores the pointer; its children still take clicks. The class
        /// string is split on single spaces, so "lb-tr lb-th" adds two classes. A null name is
        /// allowed, as for the code actions row.
        /// </summary>
        private static VisualElement Group(string name, string classes)
        {
            var g = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            foreach (var c in classes.Split(' ')) g.AddToClassList(c);
            return g;
        }

        /// <summary>
        /// An empty spacer that grows to fill free room in a row, pushing every later sibling to
        /// the far end; the top bar uses it to push the shop bar, gear and quit right.
        /// </summary>
        private static VisualElement Fill()
        {
            var f = new VisualElement { pickingMode = PickingMode.Ignore };
            f.style.flexGrow = 1f;
            return f;
        }

        /// <summary>
        /// Every button gets the shared "lb-btn" class before its own classes, and rich text is off
        /// so the label shows exactly as given. The click is wrapped so a null action gives a
        /// button that does nothing instead of throwing.
        /// </summary>
        private static Button Btn(string name, string text, string classes, Action click)
        {
            var b = new Button(() => click?.Invoke()) { name = name, text = text, enableRichText = false };
            b.AddToClassList("lb-btn");
            foreach (var c in classes.Split(' ')) b.AddToClassList(c);
            return b;
        }
    }
}
