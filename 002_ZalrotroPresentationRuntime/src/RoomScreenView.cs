/*
 * Builds a Unity UI Toolkit room lobby screen in code and redraws it from `RoomScreenState`
 * snapshots. The constructor builds a fixed skeleton once: header, two team panels, an FFA panel,
 * a spectator strip, a bottom split with classes, chat and settings, and a confirm overlay. Each
 * `Bind` call then clears and rebuilds the per-player and per-option children. User actions leave
 * the view only as C# events carrying ids and values captured when the elements were built; the
 * view never changes room state itself. Chat, loadout row, pick countdown, toast and confirm
 * dialog are driven by separate public methods outside `Bind`.
 */
using System;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using UnityEngine;
using UnityEngine.UIElements;
using static Zalrotro.Presentation.Runtime.PressFeedback;
using Label = UnityEngine.UIElements.Label;
using TextField = UnityEngine.UIElements.TextField;
namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Holds references to every element it later rewrites, so `Bind`, `SetChat` and the other
    /// public setters can update text and visibility without querying the tree.
    /// </summary>
    public sealed class RoomScreenView
    {
        /// <summary>
        /// Element name given to `Root`, so a caller can locate this screen in a larger visual tree
        /// by name.
        /// </summary>
        public const string RootName = "room-screen";

        /// <summary>
        /// Top of the element tree this view owns; the caller is expected to attach it to a panel.
        /// The confirm overlay is its last child, above the main content.
        /// </summary>
        public VisualElement Root { get; }
        /// <summary>
        /// Header actions carry no payload; only a listener decides what back, leave and the gear
        /// button do.
        /// </summary>
        public event Action BackClicked;
        public event Action LeaveClicked;
        public event Action GearClicked;
        public ShopTopBar ShopBar { get; private set; }

        /// <summary>
        /// Payload events raised by rebuilt elements. `SlotTakeClicked` sends (team, index);
        /// `SlotMoveClicked` sends (player id, target team); `SlotKickClicked` sends (player id,
        /// nickname) and serves both team slots and FFA rows. `BlockClicked` sends the wanted new
        /// blocked state, not the current one.
        /// </summary>
        public event Action CopyClicked;
        public event Action<string> RenameSubmitted;
        public event Action<int, int> SlotTakeClicked;
        public event Action<int, int> SlotMoveClicked;
        public event Action<int, string> SlotKickClicked;
        public event Action<int> SpectatorMoveClicked;
        public event Action<string, string> ReportClicked;
        public event Action<string> ProfileClicked;
        public event Action<string, string, bool> BlockClicked;
        public event Action<int, string> SpectatorKickClicked;
        public event Action MoveSelfClicked;
        public event Action<string> ClassClicked;
        public event Action LoadoutChangeClicked;
        public event Action<CharacterSex> SexClicked;
        public event Action<RoomMap> MapChosen;
        public event Action<bool> VisibilityChosen;
        public event Action<int> PrepChosen;
        public event Action<bool> BotFillChosen;
        public event Action<RoomMode> ModeChosen;
        public event Action<int> PartyChosen;
        public event Action ShuffleClicked;
        public event Action StartClicked;
        public event Action<string> ChatSubmitted;

        /// <summary>
        /// Buttons exposed for inspection. `Start` and `Shuffle` are recreated by the settings
        /// rebuild, so a stored reference goes stale after the next `Bind`.
        /// </summary>
        public Button StartButton => _start;
        public Button ShuffleButton => _shuffle;
        public Button MoveSelfButton => _moveSelf;
        public Button RenameButton => _renameButton;
        public Button CopyButton => _copyButton;
        public TextField ChatField => _chatField;

        /// <summary>
        /// Read-only mirrors of what is on screen, useful for checking a `Bind` result without
        /// walking the tree.
        /// </summary>
        public string RoomNameText => _roomName.text;
        public string OwnerLineText => _ownerLine.text;
        public string CodeText => _code.text;
        public string PlayersText => _players.text;
        public string SpectatorsText => _spectatorsCount.text;
        public string BannerText => _bannerTitle.text;
        /// <summary>
        /// A panel counts as shown when its inline display style is anything other than `None`.
        /// Class-based stylesheet hiding is not considered.
        /// </summary>
        public bool BannerShown => _banner.style.display != DisplayStyle.None;
        /// <summary>
        /// Empty until some `Bind` has built the Start button and its reason label.
        /// </summary>
        public string StartReasonText => _startReasonLabel == null ? "" : _startReasonLabel.text;
        public string ToastText => _toast.text;
        public bool ToastShown => _toast.style.display != DisplayStyle.None;
        public bool ConfirmShown => _confirmLayer.style.display != DisplayStyle.None;
        public string ConfirmTitleText => _confirmTitle.text;
        public string ConfirmBodyText => _confirmBody.text;
        public int FfaRowCount => _ffaRows.childCount;
        public bool FfaShown => _ffa.style.display != DisplayStyle.None;
        public bool TeamsShown => _teams.style.display != DisplayStyle.None;
        /// <summary>
        /// Counts built slot elements across both teams, open slots included.
        /// </summary>
        public int SlotCount => _slotRows[0].childCount + _slotRows[1].childCount;
        public int ClassCardCount => _classCards.childCount;
        public int SpectatorChipCount => _spectatorChips.childCount;

        private Label _roomName;
        private TextField _renameField;
        private Button _renameButton;
        private Label _visibility;
        private Label _ownerLine;
        private VisualElement _banner;
        private Label _bannerTitle;
        private Label _bannerSub;
        private Label _code;
        private Button _copyButton;
        private Label _players;
        private Label _spectatorsCount;
        private VisualElement _teams;
        private VisualElement _ffa;
        private VisualElement _ffaRows;
        private Label _ffaCount;
        private VisualElement _spectatorChips;
        private Button _moveSelf;
        private Label _moveReason;
        private Label _spectatorTitle;
        private VisualElement _classCards;
        private VisualElement _sexRow;
        private Label _classCaption;
        private VisualElement _settings;
        private Button _shuffle;
        private Button _start;
        private Label _startReasonLabel;
        private ScrollView _chatScroll;
        private TextField _chatField;
        private Label _toast;
        private VisualElement _confirmLayer;
        private Label _confirmTitle;
        private Label _confirmBody;
        private Button _confirmYes;
        /// <summary>
        /// Callback for the confirm dialog's yes button, set by `ShowConfirm` and cleared whenever
        /// the dialog hides.
        /// </summary>
        private Action _confirmAction;
        /// <summary>
        /// True while the rename text field replaces the room name label. `Bind` leaves the field's
        /// value alone during this time.
        /// </summary>
        private bool _renaming;
        /// <summary>
        /// Pending delayed hide of the toast, kept so a newer toast or an explicit hide can pause
        /// it.
        /// </summary>
        private IVisualElementScheduledItem _toastHide;
        /// <summary>
        /// Banner text from the previous `Bind`. A change in it, or in `_lastWaiting`, dismisses
        /// the toast.
        /// </summary>
        private string _lastBanner;
        private VisualElement _loadoutRow;
        private Label _loadoutText;
        private Label _loadoutNote;
        private Button _loadoutChange;
        private Label _pickLabel;

        /// <summary>
        /// Per-team arrays are indexed 0 for team A and 1 for team B and are filled once in
        /// `BuildTeams`.
        /// </summary>
        private readonly Label[] _teamCount = new Label[2];
        private readonly VisualElement[] _slotRows = new VisualElement[2];
        /// <summary>
        /// Starts at -1 so the first `SetChat` call always renders, unless a model reports version
        /// -1.
        /// </summary>
        private int _chatVersion = -1;
        /// <summary>
        /// Starts true, so the first `Bind` with `Waiting` false counts as a change and hides any
        /// toast.
        /// </summary>
        private bool _lastWaiting = true;
        private readonly Label[] _yourTeam = new Label[2];

        public RoomScreenView()
        {
            // The root picks pointer events by position, so clicks on its empty area are caught
            // here. Purely decorative children set `Ignore` and let clicks through.
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Position };
            Root.AddToClassList("fe-screen");
            FrontendArt.Apply(Root);
            var bg = new VisualElement { pickingMode = PickingMode.Ignore };
            bg.AddToClassList("fe-backdrop");
            Root.Add(bg);

            // Call order below fixes the vertical order of the sections inside the wrapper.
            // `BuildConfirm` adds its overlay straight to `Root`, after the wrapper, so it draws
            // on top.
            var wrap = new VisualElement { name = "rs-wrap", pickingMode = PickingMode.Ignore };
            wrap.AddToClassList("rs-wrap");
            Root.Add(wrap);
            BuildHeader(wrap);
            BuildTeams(wrap);
            BuildSpectators(wrap);
            BuildSplit(wrap);
            BuildConfirm();
        }

        /// <summary>
        /// Lays out the header row left to right: back button, name and owner column, result
        /// banner, room code with copy, player and spectator stats, shop bar, gear and leave.
        /// </summary>
        private void BuildHeader(VisualElement wrap)
        {
            var header = Panel("rs-header", "rs-header");
            var back = Btn("rs-back", Loc.T("room.back"), "lb-btn-small", () => BackClicked?.Invoke());
            back.AddToClassList("rs-back");
            header.Add(back);

            var titleCol = new VisualElement { pickingMode = PickingMode.Ignore };
            titleCol.AddToClassList("rs-title-col");
            var nameRow = new VisualElement { pickingMode = PickingMode.Ignore };
            nameRow.AddToClassList("rs-row");
            _roomName = Lbl("", "rs-name font-title");
            nameRow.Add(_roomName);
            _renameField = new TextField { name = "rs-rename-field" };
            // The rename field accepts at most 24 characters; the name is also trimmed on commit.
            _renameField.maxLength = 24;
            _renameField.AddToClassList("rs-rename-field");
            _renameField.style.display = DisplayStyle.None;
            // Enter commits the new name and Escape abandons editing. Either key stops propagation
            // so the key press does not also reach handlers further up the tree.
            _renameField.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    CommitRename();
                    e.StopPropagation();
                }
                else if (e.keyCode == KeyCode.Escape)
                {
                    SetRenaming(false);
                    e.StopPropagation();
                }
            });
            nameRow.Add(_renameField);
            // One button serves both steps: the first click opens the field, the next click
            // commits it. `SetRenaming` relabels the button between the two.
            _renameButton = Btn("rs-rename", Loc.T("room.rename"), "lb-btn-small", () =>
            {
                if (_renaming) CommitRename();
                else SetRenaming(true);
            });
            _renameButton.AddToClassList("rs-rename");
            nameRow.Add(_renameButton);
            titleCol.Add(nameRow);

            var metaRow = new VisualElement { pickingMode = PickingMode.Ignore };
            metaRow.AddToClassList("rs-row");
            _visibility = Lbl("", "rs-pill-gold");
            metaRow.Add(_visibility);
            _ownerLine = Lbl("", "rs-dim");
            metaRow.Add(_ownerLine);
            titleCol.Add(metaRow);
            header.Add(titleCol);

            var mid = new VisualElement { pickingMode = PickingMode.Ignore };
            mid.AddToClassList("rs-header-mid");
            _banner = new VisualElement { name = "rs-banner", pickingMode = PickingMode.Ignore };
            _banner.AddToClassList("rs-banner");
            _bannerTitle = Lbl("", "rs-banner-title font-title");
            _bannerSub = Lbl(Loc.T("room.banner.sub"), "rs-banner-sub");
            _banner.Add(_bannerTitle);
            _banner.Add(_bannerSub);
            // The banner starts hidden; `Bind` shows it only when the state carries banner text.
            _banner.style.display = DisplayStyle.None;
            mid.Add(_banner);
            header.Add(mid);

            var codeBox = new VisualElement { name = "rs-codebox" };
            codeBox.AddToClassList("rs-stat");
            codeBox.AddToClassList("rs-codebox");
            var codeCol = new VisualElement { pickingMode = PickingMode.Ignore };
            codeCol.Add(Lbl(Loc.T("room.codeLabel"), "rs-stat-label"));
            _code = Lbl("", "rs-code font-title");
            codeCol.Add(_code);
            codeBox.Add(codeCol);
            _copyButton = Btn("rs-copy", Loc.T("room.copy"), "lb-btn-small", () => CopyClicked?.Invoke());
            _copyButton.AddToClassList("rs-copy");
            codeBox.Add(_copyButton);
            header.Add(codeBox);

            // `StatBox` appends a labelled box to the header and returns only its value label,
            // which `Bind` later fills.
            _players = StatBox(header, Loc.T("room.playersLabel"));
            _spectatorsCount = StatBox(header, Loc.T("room.spectatorsLabel"));

            ShopBar = new ShopTopBar("rs-");
            header.Add(ShopBar.Root);

            // The gear is built directly as a `Button` rather than through `Btn`, so it gets no
            // `lb-btn` class. Its content is added by `AddGearIcon`.
            var gear = new Button(() => GearClicked?.Invoke()) { name = "rs-gear", enableRichText = false };
            gear.AddToClassList("lb-gear");
            AddGearIcon(gear);
            gear.AddToClassList("rs-gear");
            header.Add(gear);

            var leave = Btn("rs-leave", Loc.T("room.leave"), "lb-btn-ghost", () => LeaveClicked?.Invoke());
            leave.AddToClassList("rs-leave-btn");
            leave.AddToClassList("rs-btn-danger");
            header.Add(leave);

            wrap.Add(header);
        }

        /// <summary>
        /// Builds two team panels (index 0 named "a", 1 named "b"), each with a hidden "your team"
        /// pill, a count label and an empty slot row. Then it builds a separate free-for-all panel.
        /// `Bind` shows either the teams container or the FFA panel, never both.
        /// </summary>
        private void BuildTeams(VisualElement wrap)
        {
            var teams = new VisualElement { name = "rs-teams", pickingMode = PickingMode.Ignore };
            teams.AddToClassList("rs-teams");
            for (var t = 0; t < 2; t++)
            {
                var panel = Panel("rs-team-" + (t == 0 ? "a" : "b"), "rs-team");
                var header = new VisualElement { pickingMode = PickingMode.Ignore };
                header.AddToClassList("rs-row");
                var tag = Lbl(Loc.T(t == 0 ? "room.teamA" : "room.teamB"),
                              t == 0 ? "rs-team-tag rs-team-tag-a" : "rs-team-tag rs-team-tag-b");
                header.Add(tag);
                _yourTeam[t] = Lbl(Loc.T("room.yourTeam"), "rs-pill-gold rs-your-team");
                _yourTeam[t].style.display = DisplayStyle.None;
                header.Add(_yourTeam[t]);
                header.Add(Lbl(Loc.T(t == 0 ? "room.teamAHint" : "room.teamBHint"), "rs-dim"));
                var fill = new VisualElement { pickingMode = PickingMode.Ignore };
                // A growing spacer pushes the team count label to the far edge of the header row.
                fill.style.flexGrow = 1f;
                header.Add(fill);
                _teamCount[t] = Lbl("", "rs-team-count font-title");
                header.Add(_teamCount[t]);
                panel.Add(header);
                _slotRows[t] = new VisualElement
                {
                    name = "rs-slots-" + (t == 0 ? "a" : "b"),
                    pickingMode = PickingMode.Ignore,
                };
                _slotRows[t].AddToClassList("rs-slots");
                panel.Add(_slotRows[t]);
                teams.Add(panel);
            }
            wrap.Add(teams);
            // The container is kept so `Bind` can hide both team panels at once in free-for-all
            // mode.
            _teams = teams;

            _ffa = Panel("rs-ffa", "rs-team rs-ffa");
            var ffaHeader = new VisualElement { pickingMode = PickingMode.Ignore };
            ffaHeader.AddToClassList("rs-row");
            ffaHeader.Add(Lbl(Loc.T("room.ffa.title"), "rs-team-tag rs-team-tag-a"));
            ffaHeader.Add(Lbl(Loc.T("room.ffa.hint"), "rs-dim"));
            var ffaFill = new VisualElement { pickingMode = PickingMode.Ignore };
            ffaFill.style.flexGrow = 1f;
            ffaHeader.Add(ffaFill);
            _ffaCount = Lbl("", "rs-team-count font-title");
            ffaHeader.Add(_ffaCount);
            _ffa.Add(ffaHeader);
            _ffaRows = new VisualElement { name = "rs-ffa-rows", pickingMode = PickingMode.Ignore };
            _ffaRows.AddToClassList("rs-ffa-rows");
            _ffa.Add(_ffaRows);
            // The FFA panel starts hidden; team mode is the default until a `Bind` says otherwise.
            _ffa.style.display = DisplayStyle.None;
            wrap.Add(_ffa);
        }

        /// <summary>
        /// Spectator strip: a title, a chip area rebuilt by `Bind`, a hint with a reason line, and
        /// the move-self button. The button's label, enabled state and visibility all come from
        /// `Bind`.
        /// </summary>
        private void BuildSpectators(VisualElement wrap)
        {
            var panel = Panel("rs-spectators", "rs-spec");
            _spectatorTitle = Lbl("", "rs-spec-title font-title");
            panel.Add(_spectatorTitle);
            _spectatorChips = new VisualElement
            {
                name = "rs-spectator-chips",
                pickingMode = PickingMode.Ignore,
            };
            _spectatorChips.AddToClassList("rs-spec-chips");
            panel.Add(_spectatorChips);

            var right = new VisualElement { pickingMode = PickingMode.Ignore };
            right.AddToClassList("rs-spec-right");
            right.Add(Lbl(Loc.T("room.spectatorHint"), "rs-dim rs-spec-hint"));
            _moveReason = Lbl("", "rs-dim rs-spec-reason");
            right.Add(_moveReason);
            panel.Add(right);
            // Built with empty text because the label depends on the viewer's side and is set on
            // every `Bind`.
            _moveSelf = Btn("rs-move-self", "", "lb-btn-small", () => MoveSelfClicked?.Invoke());
            _moveSelf.AddToClassList("rs-move-self");
            panel.Add(_moveSelf);

            wrap.Add(panel);
        }

        /// <summary>
        /// Builds the bottom split in order: class picker, chat, then settings. The settings panel
        /// is only a container here; `BuildSettings` fills it on every `Bind`.
        /// </summary>
        private void BuildSplit(VisualElement wrap)
        {
            var bottom = new VisualElement { name = "rs-bottom", pickingMode = PickingMode.Ignore };
            bottom.AddToClassList("rs-bottom");

            var classes = Panel("rs-classes", "rs-classes");
            var classHeader = new VisualElement { pickingMode = PickingMode.Ignore };
            classHeader.AddToClassList("rs-row");
            classHeader.Add(UiPanelDecor.Header(Lbl(Loc.T("room.yourClass"), "rs-panel-title font-title")));
            var fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.style.flexGrow = 1f;
            classHeader.Add(fill);
            _classCaption = Lbl("", "rs-dim");
            classHeader.Add(_classCaption);
            // The toast sits in the class header beside the caption. `ShowToast` hides the caption
            // while the toast is up and `HideToastNow` restores it.
            _toast = Lbl("", "rs-toast");
            _toast.name = "rs-toast";
            _toast.style.display = DisplayStyle.None;
            classHeader.Add(_toast);
            classes.Add(classHeader);
            _classCards = new VisualElement { name = "rs-class-cards", pickingMode = PickingMode.Ignore };
            _classCards.AddToClassList("rs-class-cards");
            classes.Add(_classCards);
            _sexRow = new VisualElement { name = "rs-sex-row", pickingMode = PickingMode.Ignore };
            _sexRow.AddToClassList("rs-sex-row");
            classes.Add(_sexRow);
            _loadoutRow = new VisualElement { name = "rs-loadout" };
            _loadoutRow.AddToClassList("rs-loadout");
            _loadoutRow.style.display = DisplayStyle.None;
            _loadoutText = Lbl("", "rs-loadout-text");
            _loadoutText.name = "rs-loadout-text";
            _loadoutRow.Add(_loadoutText);
            _loadoutChange = Btn("rs-loadout-change", Loc.T("shop.room.change"), "lb-btn-small", () => LoadoutChangeClicked?.Invoke());
            _loadoutRow.Add(_loadoutChange);
            // The "differs" note is a sibling of the loadout row, not a child, so `SetLoadoutRow`
            // toggles the two independently.
            _loadoutNote = Lbl(Loc.T("shop.room.differs"), "rs-dim");
            _loadoutNote.name = "rs-loadout-note";
            _loadoutNote.style.display = DisplayStyle.None;
            classes.Add(_loadoutRow);
            classes.Add(_loadoutNote);
            bottom.Add(classes);

            var chat = Panel("rs-chat", "rs-chat");
            var chatHeader = new VisualElement { pickingMode = PickingMode.Ignore };
            chatHeader.AddToClassList("rs-row");
            chatHeader.Add(Lbl(Loc.T("room.chat.tab"), "rs-chat-tab"));
            var chatFill = new VisualElement { pickingMode = PickingMode.Ignore };
            chatFill.style.flexGrow = 1f;
            chatHeader.Add(chatFill);
            chatHeader.Add(Lbl(Loc.T("room.chat.hint"), "rs-dim"));
            chat.Add(chatHeader);
            // Scrollbars are hidden; the log is kept pinned to its newest line by
            // `SnapChatToBottom` after each redraw.
            _chatScroll = new ScrollView(ScrollViewMode.Vertical) { name = "rs-chat-log" };
            _chatScroll.AddToClassList("rs-chat-log");
            _chatScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _chatScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            chat.Add(_chatScroll);
            _chatField = new TextField { name = "rs-chat-input" };
            // Chat input is capped at 120 characters.
            _chatField.maxLength = 120;
            _chatField.AddToClassList("rs-chat-input");
            // Only Enter keys act here. The field is cleared on any Enter, but the event fires
            // only for text that is not empty after trimming. For example, "  hi " sends "hi",
            // while "   " just clears the field.
            _chatField.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
                var raw = (_chatField.value ?? "").Trim();
                _chatField.value = "";
                if (raw.Length > 0) ChatSubmitted?.Invoke(raw);
                e.StopPropagation();
            });
            chat.Add(_chatField);
            // The placeholder is a label inside the field, shown only while the value is empty.
            // Clearing the value after a send raises a change event and brings it back.
            var placeholder = Lbl(Loc.T("room.chat.placeholder"), "rs-chat-placeholder");
            _chatField.Add(placeholder);
            _chatField.RegisterValueChangedCallback(e =>
                placeholder.style.display = string.IsNullOrEmpty(e.newValue) ? DisplayStyle.Flex : DisplayStyle.None);
            bottom.Add(chat);

            // The settings panel is created empty and added after the bottom row joins the
            // wrapper. It still lands third inside the bottom row.
            _settings = Panel("rs-settings", "rs-settings");
            wrap.Add(bottom);
            bottom.Add(_settings);
        }

        /// <summary>
        /// Modal overlay: the layer picks by position so, while displayed, it absorbs clicks meant
        /// for the screen beneath. Cancel and yes both route through `HideConfirm`.
        /// </summary>
        private void BuildConfirm()
        {
            _confirmLayer = new VisualElement { name = "rs-confirm", pickingMode = PickingMode.Position };
            _confirmLayer.AddToClassList("rs-confirm");
            var box = new VisualElement { pickingMode = PickingMode.Position };
            box.AddToClassList("rs-confirm-box");
            box.AddToClassList("hud-panel");
            _confirmTitle = Lbl("", "rs-confirm-title font-title");
            _confirmBody = Lbl("", "rs-confirm-body");
            box.Add(_confirmTitle);
            box.Add(_confirmBody);
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("rs-row");
            row.AddToClassList("rs-confirm-buttons");
            var cancel = Btn("rs-confirm-cancel", Loc.T("room.confirm.cancel"), "lb-btn-ghost", HideConfirm);
            // The yes label is left blank because each `ShowConfirm` supplies its own wording.
            _confirmYes = Btn("rs-confirm-yes", "", "rs-btn-danger", ConfirmYes);
            row.Add(cancel);
            row.Add(_confirmYes);
            box.Add(row);
            _confirmLayer.Add(box);
            _confirmLayer.style.display = DisplayStyle.None;
            Root.Add(_confirmLayer);
        }

        /// <summary>
        /// Redraws the whole screen from one state snapshot. Fixed labels are overwritten, while
        /// every list is cleared and rebuilt, so callbacks on old elements are discarded with them.
        /// Expects `TeamCountText` and `Slots` to hold at least two entries and every list to be
        /// non-null.
        /// </summary>
        public void Bind(RoomScreenState s)
        {
            _roomName.text = s.RoomName;
            _renameButton.style.display = s.CanRename ? DisplayStyle.Flex : DisplayStyle.None;
            // Losing rename permission forces the editor closed. While editing continues, the
            // field keeps the user's typing instead of being reset to the current name.
            if (!s.CanRename) SetRenaming(false);
            if (!_renaming)
                _renameField.SetValueWithoutNotify(s.RoomName);
            _visibility.text = s.VisibilityText;
            _ownerLine.text = s.OwnerLine;
            _code.text = s.Code;
            // The copy button is hidden for matched rooms and shown otherwise.
            _copyButton.style.display = s.Matched ? DisplayStyle.None : DisplayStyle.Flex;
            _players.text = s.PlayersText;
            _spectatorsCount.text = s.SpectatorsText;
            // Null banner text hides the banner; the last shown title stays on the label but is
            // not visible.
            _banner.style.display = s.BannerText == null ? DisplayStyle.None : DisplayStyle.Flex;
            if (s.BannerText != null) SetBanner(s.BannerText);
            _banner.EnableInClassList("rs-banner-won", s.BannerViewerWon);
            // The toast is dropped when the banner or waiting flag differs from the previous
            // `Bind`. For example, a banner going from null to some text, or `Waiting` flipping
            // from true to false, hides it. Repeating the same state keeps it.
            if (s.BannerText != _lastBanner || s.Waiting != _lastWaiting)
                HideToast();
            _lastBanner = s.BannerText;
            _lastWaiting = s.Waiting;

            // The "your team" pill appears only in team mode and only on the panel whose index
            // equals `ViewerTeam`. A value other than 0 or 1 shows neither.
            for (var t = 0; t < 2; t++)
            {
                _yourTeam[t].style.display = !s.IsFfa && s.ViewerTeam == t ? DisplayStyle.Flex : DisplayStyle.None;
            }

            _teams.style.display = s.IsFfa ? DisplayStyle.None : DisplayStyle.Flex;
            _ffa.style.display = s.IsFfa ? DisplayStyle.Flex : DisplayStyle.None;
            _ffaCount.text = s.FfaCountText;
            // FFA rows are rebuilt even in team mode, where the panel is hidden.
            _ffaRows.Clear();
            foreach (var row in s.FfaRows) _ffaRows.Add(BuildFfaRow(row));

            for (var t = 0; t < 2; t++)
            {
                _teamCount[t].text = s.TeamCountText[t];
                _slotRows[t].Clear();
                foreach (var slot in s.Slots[t]) _slotRows[t].Add(BuildSlot(slot, s));
            }

            _spectatorTitle.text = Loc.T("room.spectators") + " " + s.SpectatorsText;
            _spectatorChips.Clear();
            foreach (var chip in s.SpectatorChips) _spectatorChips.Add(BuildChip(chip));

            _moveSelf.style.display = s.SpectatorMoveVisible ? DisplayStyle.Flex : DisplayStyle.None;
            _moveSelf.text = s.SpectatorMoveLabel;
            _moveSelf.SetEnabled(s.SpectatorMoveEnabled);
            // The reason line shows only when the move is disabled and a reason is given;
            // otherwise it collapses.
            _moveReason.text = s.SpectatorMoveEnabled ? "" : s.SpectatorMoveDisabledReason;
            _moveReason.style.display = string.IsNullOrEmpty(_moveReason.text) ? DisplayStyle.None : DisplayStyle.Flex;

            _classCaption.text = s.ClassCaption;
            _classCards.Clear();
            foreach (var card in s.ClassCards) _classCards.Add(BuildClassCard(card));

            // The sex selector is rebuilt from scratch: a caption label followed by a segment
            // holding one button per entry in `SexButtons`.
            _sexRow.Clear();
            _sexRow.Add(Lbl(Loc.T("room.sex"), "rs-dim rs-sex-label"));
            var sexSeg = new VisualElement { name = "rs-sex-seg", pickingMode = PickingMode.Ignore };
            sexSeg.AddToClassList("rs-seg");
            _sexRow.Add(sexSeg);
            foreach (var btn in s.SexButtons)
            {
                // Copies the sex into a local so each button's lambda raises its own value.
                var sex = btn.Sex;
                var b = SegButton(btn.Label, btn.Selected, btn.Enabled, () => SexClicked?.Invoke(sex));
                b.AddToClassList("rs-sex-btn");
                // Only the byte value 0 gives the "male" element name and tooltip; every other
                // value gets "female".
                b.name = "rs-sex-" + ((byte)sex == 0 ? "male" : "female");
                b.tooltip = Loc.T((byte)sex == 0 ? "room.sex.male" : "room.sex.female");
                sexSeg.Add(b);
            }

            // Settings are rebuilt last. This also replaces `_start`, `_shuffle` and `_pickLabel`,
            // which the public accessors and `SetPickCountdown` read.
            BuildSettings(s);
        }

        private void SetBanner(string text) => _bannerTitle.text = text;

        /// <summary>
        /// One free-for-all row, named after the player id. The viewer's row reuses the slot
        /// highlight class. `PartyTag` must be non-null since its length is checked, and the class
        /// label is dimmed when no class is chosen.
        /// </summary>
        private VisualElement BuildFfaRow(RoomFfaRow row)
        {
            var el = new VisualElement { name = "rs-ffa-" + row.PlayerId };
            el.AddToClassList("rs-ffa-row");
            if (row.IsYou) el.AddToClassList("rs-slot-you");
            if (row.IsOwner) el.Add(Lbl("♛", "rs-owner-badge"));
            el.Add(Lbl(row.Nickname, "rs-ffa-name"));
            var fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.style.flexGrow = 1f;
            el.Add(fill);
            if (row.PartyTag.Length > 0) el.Add(Lbl(row.PartyTag, "rs-pill-gold rs-ffa-party"));
            el.Add(Lbl(row.HasClass ? row.ClassName + " " + row.SexMark : row.ClassName,
                       row.HasClass ? "rs-ffa-class" : "rs-ffa-class rs-dim"));
            if (row.CanKick)
            {
                int pid = row.PlayerId;
                string nick = row.Nickname;
                // FFA kicks raise the same `SlotKickClicked` event as team slots, carrying the
                // player id and nickname captured at build time.
                var kick = new Button(() => SlotKickClicked?.Invoke(pid, nick)) { name = "rs-kick-ffa-" + pid, text = Loc.T("room.kick"), tooltip = Loc.T("room.kickTip"), enableRichText = false };
                kick.AddToClassList("rs-icon-btn");
                kick.AddToClassList("rs-icon-kick");
                el.Add(kick);
            }
            // The "ffa-" prefix keeps the safety buttons' element names distinct from those built
            // for slots ("team-index") and chips ("chip-id").
            AddSafetyButtons(el, row.PublicId, row.Nickname, row.CanReport, row.IsBlocked, "ffa-" + row.PlayerId);
            return el;
        }

        /// <summary>
        /// Appends profile, report and block buttons to `parent`, or nothing when `canReport` is
        /// false. All three share that one flag. `key` only makes element names unique.
        /// </summary>
        private void AddSafetyButtons(VisualElement parent, string publicId, string nickname, bool canReport, bool isBlocked, string key)
        {
            if (!canReport) return;
            var profile = new Button(() => ProfileClicked?.Invoke(publicId)) { name = "rs-profile-" + key, text = Loc.T("room.profile"), tooltip = Loc.T("room.profileTip"), enableRichText = false };
            profile.AddToClassList("rs-icon-btn");
            profile.AddToClassList("rs-icon-small");
            parent.Add(profile);
            var report = new Button(() => ReportClicked?.Invoke(publicId, nickname)) { name = "rs-report-" + key, text = Loc.T("room.report"), tooltip = Loc.T("room.reportTip"), enableRichText = false };
            report.AddToClassList("rs-icon-btn");
            report.AddToClassList("rs-icon-small");
            parent.Add(report);
            // Block toggles: it sends the opposite of the current state and is labelled "unblock"
            // when the player is already blocked.
            var block = new Button(() => BlockClicked?.Invoke(publicId, nickname, !isBlocked)) { name = "rs-block-" + key, text = isBlocked ? Loc.T("room.unblock") : Loc.T("room.block"), tooltip = isBlocked ? Loc.T("room.unblockTip") : Loc.T("room.blockTip"), enableRichText = false };
            block.AddToClassList("rs-icon-btn");
            block.AddToClassList("rs-icon-small");
            parent.Add(block);
        }

        /// <summary>
        /// Builds one team slot named "rs-slot-team-index". An open slot returns early with a plus
        /// sign and optional hint. An occupied slot gets, in order, a top bar with badges and
        /// actions, a figure, and a name card.
        /// </summary>
        private VisualElement BuildSlot(RoomSlotState slot, RoomScreenState s)
        {
            var el = new VisualElement { name = $"rs-slot-{slot.Team}-{slot.Index}" };
            el.AddToClassList("rs-slot");
            el.AddToClassList(slot.Team == 0 ? "rs-slot-a" : "rs-slot-b");
            if (slot.IsOpen)
            {
                el.AddToClassList("rs-slot-open");
                var center = new VisualElement { pickingMode = PickingMode.Ignore };
                center.AddToClassList("rs-open-center");
                center.Add(Lbl("+", "rs-open-plus font-title"));
                center.Add(Lbl(Loc.T("room.openSlot"), "rs-open-title"));
                if (slot.OpenHint.Length > 0) center.Add(Lbl(slot.OpenHint, "rs-dim rs-open-hint"));
                el.Add(center);
                // A takeable open slot is clickable as a whole through a click callback on the
                // element itself; there is no inner button. Team and index are copied to locals
                // for the lambda.
                if (slot.CanTake)
                {
                    el.AddToClassList("rs-slot-takeable");
                    int team = slot.Team, index = slot.Index;
                    el.RegisterCallback<ClickEvent>(_ => SlotTakeClicked?.Invoke(team, index));
                }
                return el;
            }
            // Marks the viewer's own slot for highlighting.
            if (slot.IsYou) el.AddToClassList("rs-slot-you");

            var top = new VisualElement { pickingMode = PickingMode.Ignore };
            top.AddToClassList("rs-slot-top");
            if (slot.IsOwner)
            {
                var badge = Lbl("♛ " + Loc.T("room.owner"), "rs-owner-badge");
                top.Add(badge);
            }
            var fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.style.flexGrow = 1f;
            top.Add(fill);
            if (slot.CanMove)
            {
                // The move event carries the destination team (`MoveTargetTeam`), while the
                // element name keeps the slot's current team and index.
                int pid = slot.PlayerId, team = slot.MoveTargetTeam, oldTeam = slot.Team;
                var move = new Button(() => SlotMoveClicked?.Invoke(pid, team)) { name = $"rs-move-{oldTeam}-{slot.Index}", text = Loc.T("room.move"), tooltip = Loc.T("room.moveTip"), enableRichText = false };
                move.AddToClassList("rs-icon-btn");
                top.Add(move);
            }
            if (slot.CanKick)
            {
                int pid = slot.PlayerId;
                string nick = slot.Nickname;
                var kick = new Button(() => SlotKickClicked?.Invoke(pid, nick)) { name = $"rs-kick-{slot.Team}-{slot.Index}", text = Loc.T("room.kick"), tooltip = Loc.T("room.kickTip"), enableRichText = false };
                kick.AddToClassList("rs-icon-btn");
                kick.AddToClassList("rs-icon-kick");
                top.Add(kick);
            }
            AddSafetyButtons(top, slot.PublicId, slot.Nickname, slot.CanReport, slot.IsBlocked, slot.Team + "-" + slot.Index);
            el.Add(top);

            var figure = new VisualElement { name = "rs-figure", pickingMode = PickingMode.Ignore };
            figure.AddToClassList("rs-figure");
            var ring = new VisualElement { pickingMode = PickingMode.Ignore };
            ring.AddToClassList("rs-ring");
            ring.AddToClassList(slot.Team == 0 ? "rs-ring-a" : "rs-ring-b");
            // The team-coloured ring appears only once a class is chosen.
            if (slot.HasClass) figure.Add(ring);
            // A sprite is used only when a class is chosen and `RoomArt` finds it. Otherwise a
            // silhouette stands in, with a question mark when `ShowNoClassIcon` is set.
            var sprite = RoomArt.Get(slot.SpriteName);
            if (slot.HasClass && sprite != null)
            {
                var img = new VisualElement { pickingMode = PickingMode.Ignore };
                img.AddToClassList("rs-sprite");
                img.style.backgroundImage = new StyleBackground(sprite);
                figure.Add(img);
            }
            else figure.Add(Silhouette(slot.ShowNoClassIcon));
            el.Add(figure);

            var card = new VisualElement { pickingMode = PickingMode.Ignore };
            card.AddToClassList("rs-namecard");
            // The disc shows the class abbreviation, or "?" without a class. When
            // `ClassPortraits.Apply` reports success, the text is cleared so only the applied
            // portrait shows.
            var disc = Lbl(slot.HasClass ? slot.ClassAbbr : "?", slot.Team == 0 ? "rs-disc rs-disc-a" : "rs-disc rs-disc-b");
            if (slot.HasClass && ClassPortraits.Apply(disc, slot.ClassId, slot.Sex)) disc.text = "";
            card.Add(disc);
            var names = new VisualElement { pickingMode = PickingMode.Ignore };
            names.AddToClassList("rs-namecol");
            var nickRow = new VisualElement { pickingMode = PickingMode.Ignore };
            nickRow.AddToClassList("rs-row");
            nickRow.Add(Lbl(slot.Nickname, "rs-nick"));
            if (slot.IsYou) nickRow.Add(Lbl(Loc.T("room.you"), "rs-you"));
            names.Add(nickRow);
            names.Add(Lbl(slot.HasClass ? slot.ClassName + " " + slot.SexMark : slot.ClassName,
                          slot.HasClass ? "rs-classname" : "rs-classname rs-classname-none"));
            card.Add(names);
            el.Add(card);
            return el;
        }

        /// <summary>
        /// Builds a plain head-and-body placeholder figure from two styled elements, optionally
        /// with a "?" overlay. It is static and shared by slots and class cards.
        /// </summary>
        private static VisualElement Silhouette(bool questionMark)
        {
            var sil = new VisualElement { name = "rs-silhouette", pickingMode = PickingMode.Ignore };
            sil.AddToClassList("rs-silhouette");
            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("rs-sil-head");
            var body = new VisualElement { pickingMode = PickingMode.Ignore };
            body.AddToClassList("rs-sil-body");
            sil.Add(head);
            sil.Add(body);
            if (questionMark) sil.Add(Lbl("?", "rs-sil-q font-title"));
            return sil;
        }

        /// <summary>
        /// A free chip is a placeholder meaning a spectator place is open. A player chip shows
        /// initials, the nickname with a "you" suffix for the viewer, and optional move, kick and
        /// safety buttons.
        /// </summary>
        private VisualElement BuildChip(RoomSpectatorChip chip)
        {
            var el = new VisualElement { name = chip.IsFree ? "rs-chip-free" : "rs-chip-" + chip.PlayerId };
            el.AddToClassList("rs-chip");
            if (chip.IsFree)
            {
                el.AddToClassList("rs-chip-free");
                el.Add(Lbl(Loc.T("room.spectatorFree"), "rs-dim"));
            }
            else
            {
                el.Add(Lbl(chip.Initials, "rs-chip-avatar"));
                el.Add(Lbl(chip.Nickname + (chip.IsYou ? " " + Loc.T("room.you") : ""), "rs-chip-name"));
                if (chip.CanMove)
                {
                    int pid = chip.PlayerId;
                    // Moving a spectator sends only the player id; there is no target team.
                    var move = new Button(() => SpectatorMoveClicked?.Invoke(pid)) { text = Loc.T("room.move"), tooltip = Loc.T("room.moveToPlayers"), enableRichText = false };
                    move.AddToClassList("rs-icon-btn");
                    move.AddToClassList("rs-icon-small");
                    el.Add(move);
                }
                if (chip.CanKick)
                {
                    int pid = chip.PlayerId;
                    string nick = chip.Nickname;
                    var kick = new Button(() => SpectatorKickClicked?.Invoke(pid, nick)) { text = Loc.T("room.kick"), tooltip = Loc.T("room.kickTip"), enableRichText = false };
                    kick.AddToClassList("rs-icon-btn");
                    kick.AddToClassList("rs-icon-kick");
                    kick.AddToClassList("rs-icon-small");
                    el.Add(kick);
                }
                AddSafetyButtons(el, chip.PublicId, chip.Nickname, chip.CanReport, chip.IsBlocked, "chip-" + chip.PlayerId);
            }
            return el;
        }

        /// <summary>
        /// A null `text` hides both the loadout row and its note, and leaves the previous text and
        /// button state untouched. Otherwise the row shows, and the note shows only when `differs`
        /// is true. For example, ("Kit", false, true) shows the row with an enabled button and no
        /// note.
        /// </summary>
        public void SetLoadoutRow(string text, bool differs, bool changeEnabled)
        {
            _loadoutRow.style.display = text == null ? DisplayStyle.None : DisplayStyle.Flex;
            _loadoutNote.style.display = text != null && differs ? DisplayStyle.Flex : DisplayStyle.None;
            if (text == null) return;
            _loadoutText.text = text;
            _loadoutChange.SetEnabled(changeEnabled);
        }

        /// <summary>
        /// Builds one class card with state classes for selected, disabled and taken by a teammate.
        /// The tint on the art depends on these flags.
        /// </summary>
        private VisualElement BuildClassCard(RoomClassCard card)
        {
            var el = new VisualElement { name = "rs-class-" + card.ClassId };
            el.AddToClassList("rs-class");
            if (card.Selected) el.AddToClassList("rs-class-selected");
            if (!card.Enabled) el.AddToClassList("rs-class-disabled");
            if (card.TakenByTeammate) el.AddToClassList("rs-class-taken");
            var art = new VisualElement { pickingMode = PickingMode.Ignore };
            art.AddToClassList("rs-class-art");
            var sprite = RoomArt.Get(card.SpriteName);
            if (sprite != null)
            {
                art.style.backgroundImage = new StyleBackground(sprite);
                // A card taken by a teammate gets the darker tint. A disabled card gets the
                // lighter one only when it is not selected, so a selected but disabled card keeps
                // its natural colours.
                if (card.TakenByTeammate)
                {
                    art.style.unityBackgroundImageTintColor = new StyleColor(new Color(0.25f, 0.25f, 0.28f, 0.9f));
                }
                else if (!card.Enabled && !card.Selected)
                {
                    art.style.unityBackgroundImageTintColor = new StyleColor(new Color(0.6f, 0.6f, 0.65f, 0.85f));
                }
            }
            else art.Add(Silhouette(false));
            el.Add(art);
            el.Add(Lbl(card.Name, "rs-class-name"));
            el.Add(Lbl(card.SubText, card.Selected ? "rs-class-sub rs-class-sub-pick" : "rs-class-sub"));
            // Disabled cards register no click handler, so clicking them raises nothing.
            if (card.Enabled)
            {
                var id = card.ClassId;
                el.RegisterCallback<ClickEvent>(_ => ClassClicked?.Invoke(id));
            }
            return el;
        }

        /// <summary>
        /// Rebuilds the settings panel. Matched rooms get a read-only summary and return early.
        /// Other rooms get mode, party, map, bot fill, visibility, prep and format rows, then a
        /// footer with shuffle and start. Only the owner's rooms with `SettingsEditable` get
        /// working controls.
        /// </summary>
        private void BuildSettings(RoomScreenState s)
        {
            _settings.Clear();
            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("rs-row");
            head.Add(UiPanelDecor.Header(Lbl(Loc.T("room.settings"), "rs-panel-title font-title")));
            if (s.ViewerIsOwner) head.Add(Lbl(Loc.T("room.settingsOwner"), "rs-pill-gold"));
            var fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.style.flexGrow = 1f;
            head.Add(fill);
            // The header hint picks one of four texts: FFA or team hint for the owner, and matched
            // or ordinary read-only text for everyone else.
            head.Add(Lbl(s.ViewerIsOwner ? Loc.T(s.IsFfa ? "room.settingsHintFfa" : "room.settingsHint")
            : Loc.T(s.Matched ? "mm.room.settingsReadOnly" : "room.settingsReadOnly"), "rs-dim"));
            _settings.Add(head);
            // Cleared first so `SetPickCountdown` becomes a no-op unless this rebuild creates a
            // fresh countdown label.
            _pickLabel = null;
            if (s.Matched)
            {
                AddSettingRow(Loc.T("mm.room.composition"), row =>
                {
                    row.Add(SegButton(s.MatchedSummary, true, true, null, false));
                }, null);
                AddSettingRow(Loc.T("room.setting.map"), row =>
                {
                    // Shows the selected map's label, or an empty pill when no option is marked
                    // selected.
                    row.Add(SegButton(s.MapOptions.Find(o => o.Selected)?.Label ?? "", true, true, null, false));
                }, null);
                // A positive `PickSecondsLeft` shows a live countdown. Zero or less shows the
                // "starting" notice instead.
                if (s.PickSecondsLeft > 0)
                {
                    _pickLabel = Lbl("", "mm-pick-count font-title");
                    _pickLabel.name = "rs-pick-count";
                    _settings.Add(_pickLabel);
                    _settings.Add(Lbl(Loc.T("mm.room.pickNotice"), "rs-dim rs-setting-hint-below mm-pick-notice"));
                    SetPickCountdown(s.PickSecondsLeft);
                }
                else
                {
                    _settings.Add(Lbl(Loc.T("mm.room.starting"), "rs-dim rs-setting-hint-below mm-pick-notice"));
                }
                return;
            }
            // Mode buttons are greyed out unless the settings are editable. Each lambda captures
            // its own option value.
            AddSettingRow(Loc.T("room.setting.mode"), row =>
            {
                foreach (var opt in s.ModeOptions)
                {
                    var v = opt.Value;
                    row.Add(SegButton(opt.Label, opt.Selected, s.SettingsEditable, () => ModeChosen?.Invoke(v)));
                }
            }, null);
            // The party row appears only when options exist. Its buttons are always enabled,
            // regardless of `SettingsEditable`.
            if (s.PartyOptions.Count > 0)
            {
                AddSettingRow(Loc.T("room.setting.party"), row =>
                {
                    foreach (var opt in s.PartyOptions)
                    {
                        var v = opt.Value;
                        row.Add(SegButton(opt.Label, opt.Selected, true, () => PartyChosen?.Invoke(v)));
                    }
                }, null);
                _settings.Add(Lbl(Loc.T("room.setting.partyHint"), "rs-dim rs-setting-hint-below"));
            }
            // The map row is a stepper that wraps at both ends. With 3 maps and index 0 selected,
            // prev is (0+3-1)%3 = 2 and next is 1. If no option is selected, `FindIndex` returns
            // -1, which is clamped to 0. It needs at least one option, since n = 0 would divide by
            // zero.
            AddSettingRow(Loc.T("room.setting.map"), row =>
            {
                var n = s.MapOptions.Count;
                int i = Mathf.Max(0, s.MapOptions.FindIndex(o => o.Selected));
                var prev = s.MapOptions[(i + n - 1) % n].Value;
                var next = s.MapOptions[(i + 1) % n].Value;
                var left = SegButton("‹", false, s.SettingsEditable, () => MapChosen?.Invoke(prev));
                left.name = "rs-map-prev";
                left.tooltip = Loc.T("room.map.prev");
                left.AddToClassList("rs-step-btn");
                var right = SegButton("›", false, s.SettingsEditable, () => MapChosen?.Invoke(next));
                right.name = "rs-map-next";
                right.tooltip = Loc.T("room.map.next");
                right.AddToClassList("rs-step-btn");
                var val = Lbl(s.MapOptions[i].Label, "rs-step-val");
                val.name = "rs-map-value";
                row.Add(left);
                row.Add(val);
                row.Add(right);
            }, null);
            if (s.MapHint.Length > 0) _settings.Add(Lbl(s.MapHint, "rs-dim rs-setting-hint-below"));
            // An editable off/on toggle is shown when bot fill is visible. Otherwise a read-only
            // pill shows when text is supplied, and with neither nothing is added.
            if (s.BotFillVisible)
            {
                AddSettingRow(Loc.T("room.setting.botFill"), row =>
                {
                    row.Add(SegButton(Loc.T("room.botFill.off"), !s.BotFillOn,
                        s.SettingsEditable, () => BotFillChosen?.Invoke(false)));
                    row.Add(SegButton(Loc.T("room.botFill.on"), s.BotFillOn,
                        s.SettingsEditable, () => BotFillChosen?.Invoke(true)));
                }, null);
                _settings.Add(Lbl(Loc.T("room.setting.botFillHint"), "rs-dim rs-setting-hint-below"));
            }
            else if (s.BotFillReadOnlyText.Length > 0)
            {
                AddSettingRow(Loc.T("room.setting.botFill"), row =>
                {
                    row.Add(SegButton(s.BotFillReadOnlyText, true, true, null, false));
                }, null);
            }
            AddSettingRow(Loc.T("room.setting.visibility"), row =>
            {
                foreach (var opt in s.VisibilityOptions)
                {
                    var v = opt.Value;
                    row.Add(SegButton(opt.Label, opt.Selected, s.SettingsEditable, () => VisibilityChosen?.Invoke(v)));
                }
            }, null);
            AddSettingRow(Loc.T("room.setting.prep"), row =>
            {
                foreach (var opt in s.PrepOptions)
                {
                    var v = opt.Value;
                    row.Add(SegButton(opt.Label, opt.Selected, s.SettingsEditable, () => PrepChosen?.Invoke(v)));
                }
            }, Loc.T("room.setting.prepHint"));
            // Format is display-only. Its hint is omitted in free-for-all mode.
            AddSettingRow(Loc.T("room.setting.format"), row =>
            {
                row.Add(SegButton(s.FormatText, true, true, null, false));
            }, s.IsFfa ? null : Loc.T("room.setting.formatHint"));
            var foot = new VisualElement { pickingMode = PickingMode.Ignore };
            foot.AddToClassList("rs-settings-foot");
            // Shuffle and start are nulled before the rebuild so the public accessors reflect only
            // what this rebuild created.
            _shuffle = null;
            if (s.ShuffleVisible)
            {
                _shuffle = Btn("rs-shuffle", Loc.T("room.shuffle"), "lb-btn-ghost", () => ShuffleClicked?.Invoke());
                _shuffle.SetEnabled(s.ShuffleEnabled);
                foot.Add(_shuffle);
            }
            _start = null;
            if (s.StartVisible)
            {
                _start = Btn("rs-start", s.StartLabel, "lb-btn-gold", () => StartClicked?.Invoke());
                _start.AddToClassList("rs-start");
                _start.AddToClassList("font-title");
                _start.SetEnabled(s.StartEnabled);
                foot.Add(_start);
                // The reason label gets an extra "bad" class when start is disabled, so the same
                // text can be styled as a blocker.
                var reason = Lbl(s.StartReason, s.StartEnabled ? "rs-start-reason" : "rs-start-reason rs-start-reason-bad");
                reason.name = "rs-start-reason";
                foot.Add(reason);
                _startReasonLabel = reason;
            }
            _settings.Add(foot);
        }

        /// <summary>
        /// Empty when the current settings view has no countdown.
        /// </summary>
        public string PickCountText => _pickLabel == null ? "" : _pickLabel.text;

        /// <summary>
        /// Updates the countdown text in place without a full `Bind`. It does nothing when no
        /// countdown label exists, and negative seconds display as 0.
        /// </summary>
        public void SetPickCountdown(int seconds)
        {
            if (_pickLabel != null)
                _pickLabel.text = Loc.T("mm.room.pickCount", ("n", Mathf.Max(0, seconds)));
        }

        /// <summary>
        /// Appends a labelled row to the settings panel. `fill` populates the segment container,
        /// and a non-null `hint` adds a trailing dim label. Rows and loose hint labels appear in
        /// the order they are added.
        /// </summary>
        private void AddSettingRow(string label, Action<VisualElement> fill, string hint)
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("rs-setting-row");
            row.Add(Lbl(label, "rs-setting-label"));
            var seg = new VisualElement { pickingMode = PickingMode.Ignore };
            seg.AddToClassList("rs-seg");
            fill(seg);
            row.Add(seg);
            if (hint != null) row.Add(Lbl(hint, "rs-dim rs-setting-hint"));
            _settings.Add(row);
        }

        /// <summary>
        /// Builds a segmented option button; `on` marks the selected option. With `interactive`
        /// false the button ignores pointer events, so read-only pills keep their enabled look but
        /// cannot be pressed. A null `click` is allowed.
        /// </summary>
        private static Button SegButton(string text, bool on, bool enabled, Action click, bool interactive = true)
        {
            var b = new Button(() => click?.Invoke()) { text = text, enableRichText = false };
            b.AddToClassList("rs-seg-btn");
            if (on) b.AddToClassList("rs-seg-on");
            b.SetEnabled(enabled);
            if (!interactive) b.pickingMode = PickingMode.Ignore;
            return b;
        }

        /// <summary>
        /// Skips the redraw when the model's version equals the last rendered one. Otherwise it
        /// rebuilds every line, styling system and spectator lines apart, and snaps to the bottom
        /// 30 ms later, once the new labels have been laid out.
        /// </summary>
        public void SetChat(RoomChatModel chat)
        {
            if (chat.Version == _chatVersion) return;
            _chatVersion = chat.Version;
            _chatScroll.Clear();
            foreach (var line in chat.Lines)
            {
                var el = Lbl(line.Text,
                    line.Kind == RoomChatKind.System ? "rs-chat-line rs-chat-system" :
                    line.Kind == RoomChatKind.Spectator ? "rs-chat-line rs-chat-spec" : "rs-chat-line");
                _chatScroll.Add(el);
            }
            _chatScroll.schedule.Execute(SnapChatToBottom).StartingIn(30);
        }

        /// <summary>
        /// Scrolls so the last line sits at the bottom of the viewport. The offset is content
        /// height minus viewport height, clamped at 0, and it is skipped while layout is still
        /// unresolved (NaN). Lines starting above that offset are hidden: with content 300 and
        /// viewport 200, the offset is 100, so a line at y 80 is hidden while one at y 100 stays
        /// visible.
        /// </summary>
        private void SnapChatToBottom()
        {
            var content = _chatScroll.contentContainer;
            var topmost = Mathf.Max(0f, content.layout.height - _chatScroll.contentViewport.layout.height);
            if (float.IsNaN(topmost)) return;
            _chatScroll.scrollOffset = new Vector2(0f, topmost);
            foreach (var line in content.Children())
                line.style.visibility = topmost > 0.5f && line.layout.yMin < topmost - 0.5f
                    ? Visibility.Hidden : Visibility.Visible;
        }

        public int ChatLineCount => _chatScroll.contentContainer.childCount;
        /// <summary>
        /// The cast holds because `SetChat` adds only labels to the log.
        /// </summary>
        public string ChatLineText(int i) => ((Label)_chatScroll.contentContainer[i]).text;

        /// <summary>
        /// Shows a message in place of the class caption for `durationMs` (3000 by default). Any
        /// earlier pending hide is paused first, so each new toast gets its full time.
        /// </summary>
        public void ShowToast(string text, long durationMs = 3000)
        {
            _toast.text = text;
            _toast.style.display = DisplayStyle.Flex;
            _classCaption.style.display = DisplayStyle.None;
            _toastHide?.Pause();
            _toastHide = _toast.schedule.Execute(HideToastNow);
            _toastHide.StartingIn(durationMs);
        }

        /// <summary>
        /// Cancels the pending timer and hides at once, restoring the caption.
        /// </summary>
        public void HideToast()
        {
            _toastHide?.Pause();
            HideToastNow();
        }

        private void HideToastNow()
        {
            _toast.style.display = DisplayStyle.None;
            _classCaption.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Replaces any action still pending from an earlier confirm, then brings the overlay to
        /// the front of `Root` so it draws above later-added siblings.
        /// </summary>
        public void ShowConfirm(string title, string body, string yesLabel, Action onYes)
        {
            _confirmTitle.text = title;
            _confirmBody.text = body;
            _confirmYes.text = yesLabel;
            _confirmAction = onYes;
            _confirmLayer.style.display = DisplayStyle.Flex;
            _confirmLayer.BringToFront();
        }

        /// <summary>
        /// Dropping the action means a later stray `ConfirmYes` does nothing.
        /// </summary>
        public void HideConfirm()
        {
            _confirmAction = null;
            _confirmLayer.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Takes the action before hiding, because `HideConfirm` nulls it. The action runs only
        /// after the dialog has closed, so an action that opens another confirm keeps its new
        /// dialog open.
        /// </summary>
        public void ConfirmYes()
        {
            var action = _confirmAction;
            HideConfirm();
            action?.Invoke();
        }

        /// <summary>
        /// Swaps the name label and the edit field and relabels the shared button. Focus is
        /// scheduled rather than immediate, because the field has only just been made displayed.
        /// </summary>
        private void SetRenaming(bool on)
        {
            _renaming = on;
            _roomName.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
            _renameField.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            _renameButton.text = Loc.T(on ? "room.renameSave" : "room.rename");
            if (on) _renameField.schedule.Execute(() => _renameField.Focus());
        }

        /// <summary>
        /// Closes the editor and raises `RenameSubmitted` only for a trimmed, non-empty name that
        /// differs from the shown one. For example, " Arena " renamed from "Lobby" sends "Arena",
        /// while a blank field or the same name sends nothing.
        /// </summary>
        private void CommitRename()
        {
            var name = (_renameField.value ?? "").Trim();
            SetRenaming(false);
            if (name.Length > 0 && name != _roomName.text)
                RenameSubmitted?.Invoke(name);
        }

        /// <summary>
        /// Builds a section panel that picks by position, so its background blocks clicks, and
        /// carries the shared panel classes plus `cls`.
        /// </summary>
        private static VisualElement Panel(string name, string cls)
        {
            var p = new VisualElement { name = name, pickingMode = PickingMode.Position };
            p.AddToClassList("hud-panel");
            p.AddToClassList("rs-panel");
            p.AddToClassList(cls);
            return p;
        }

        /// <summary>
        /// Builds a non-interactive, plain-text label. `classes` is split on single spaces, so it
        /// must not contain doubled or leading spaces.
        /// </summary>
        private static Label Lbl(string text, string classes)
        {
            var l = new Label(text) { pickingMode = PickingMode.Ignore, enableRichText = false };
            foreach (var c in classes.Split(' ')) l.AddToClassList(c);
            return l;
        }

        /// <summary>
        /// Builds a styled button with `lb-btn` plus one extra class; a null `click` is tolerated.
        /// </summary>
        private static Button Btn(string name, string text, string cls, Action click)
        {
            var b = new Button(() => click?.Invoke()) { name = name, text = text, enableRichText = false };
            b.AddToClassList("lb-btn");
            b.AddToClassList(cls);
            return b;
        }

        /// <summary>
        /// Appends a caption-and-value box to `parent` and returns the empty value label for later
        /// filling.
        /// </summary>
        private static Label StatBox(VisualElement parent, string label)
        {
            var box = new VisualElement { pickingMode = PickingMode.Ignore };
            box.AddToClassList("rs-stat");
            box.Add(Lbl(label, "rs-stat-label"));
            var value = Lbl("", "rs-stat-value font-title");
            box.Add(value);
            parent.Add(box);
            return value;
        }
    }
}
