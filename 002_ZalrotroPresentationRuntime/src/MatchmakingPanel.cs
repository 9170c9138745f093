/*
 * Builds the whole play screen and a separate match-found popup in code once, at construction,
 * then redraws them from whatever the owner pushes in through Bind (a MatchmakingState),
 * SetElapsed and ShowFound. Clicks never change matchmaking state here; each button only raises an
 * event for the owner to act on, except the inline kick confirmation, which redraws the seats
 * locally. Bind stores the state that BuildSeats later reads, so seat redraws triggered by kick,
 * Keep or Remove reuse the last bound seats. ShowFound keeps a small cache of the payload, answer
 * and seconds it last drew, so repeated calls with unchanged input cost nothing.
 */
using System;
using Zalrotro.Server.Net.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The play panel: the party card (code + seats, an inline join field — no
    /// popup — kick on a member card) above the queue controls, and the windowed
    /// match-found confirmation popup. The whole layout is built in code here;
    /// this class fills the nodes, wires the buttons, and owns the inline kick
    /// confirm and the spinner's local rotation.
    /// </summary>
    public sealed class MatchmakingPanel
    {
        /// <summary>
        /// Root of the play screen; it ignores picking itself, so only the buttons and clickable
        /// seat cards inside it catch pointer events.
        /// </summary>
        public VisualElement View { get; }

        /// <summary>The match-found popup layer, hidden until a match is shown.</summary>
        public VisualElement PopupLayer { get; }

        public Button FindButton { get; }
        public Button PlayNowButton { get; }
        public Button CopyButton { get; }
        public Button JoinPartyButton { get; }
        public Button LeavePartyButton { get; }
        public Button CancelButton { get; }

        /// <summary>The inline join field — typed code or a pasted link.</summary>
        public TextField PartyCodeField { get; }

        public Button AcceptButton { get; }
        public Button DeclineButton { get; }

        /// <summary>
        /// The click events carry no state change of their own: the owner decides what happens and
        /// pushes the result back through Bind.
        /// </summary>
        public event Action FindClicked;
        public event Action PlayNowClicked;
        public event Action CopyCodeClicked;
        /// <summary>
        /// Carries the normalized code taken from the join field at click time, not the raw text.
        /// </summary>
        public event Action<string> JoinPartyClicked;
        public event Action LeavePartyClicked;
        /// <summary>
        /// Carries the PlayerId of the seat, and is raised only from the Remove button of the
        /// inline confirmation, never from the × button directly.
        /// </summary>
        public event Action<int> KickClicked;
        /// <summary>Searching-bar Cancel.</summary>
        public event Action CancelClicked;
        public event Action AcceptClicked;
        public event Action DeclineClicked;

        private readonly Label _subtitle;
        private readonly VisualElement _seats;
        private readonly Label _codeVal;
        private readonly Label _inviteHint;
        private readonly Label _joinHint;
        private readonly Label _waitLeader;
        private readonly VisualElement _searchBar;
        private readonly VisualElement _spinner;
        private readonly Label _timer;
        private readonly Label _status;
        private readonly VisualElement _pips;
        private readonly Label _popupLine;
        private readonly Label _popupRated;
        private readonly Label _popupTimer;
        private readonly VisualElement _popupPips;
        private readonly Label _popupAccepted;
        private readonly Label _popupRule;
        private readonly Label _popupWait;
        private readonly VisualElement _popupButtons;

        /// <summary>
        /// Last state given to Bind; BuildSeats reads its Seats, so seats can be redrawn locally
        /// between binds.
        /// </summary>
        private MatchmakingState _state;
        /// <summary>
        /// PlayerId of the member card that currently shows the inline remove confirmation, or -1
        /// for none; it survives rebinds and is reset only by Keep, Remove, or a seat with that id
        /// losing CanKick.
        /// </summary>
        private int _confirmKick = -1;
        /// <summary>
        /// True while the invite hint shows the copied confirmation, so the next Bind knows to put
        /// the normal hint back.
        /// </summary>
        private bool _copiedShown;
        /// <summary>
        /// These three record what the popup last drew; _shownSeconds starts at -1, a value the
        /// clamped seconds can never equal.
        /// </summary>
        private MatchFoundData _shownFound;
        private bool _shownAnswered;
        private int _shownSeconds = -1;

        public MatchmakingPanel()
        {
            View = new VisualElement { name = "play-view", pickingMode = PickingMode.Ignore };
            View.AddToClassList("pl-view");

            View.Add(Lbl(Loc.T("mm.play.title"), "pl-title font-title"));
            _subtitle = Lbl("", "pl-sub");
            _subtitle.name = "play-subtitle";
            View.Add(_subtitle);

            // Party card — the code + seats + the inline join field describe one
            // object, so they share one panel; the queue controls sit below it.
            _seats = new VisualElement { name = "play-seats", pickingMode = PickingMode.Ignore };
            _seats.AddToClassList("pl-seats");
            View.Add(_seats);

            var invite = new VisualElement { name = "play-invite", pickingMode = PickingMode.Ignore };
            invite.AddToClassList("pl-invite");
            invite.AddToClassList("hud-panel");
            var codeBlock = new VisualElement { pickingMode = PickingMode.Ignore };
            codeBlock.Add(Lbl(Loc.T("mm.play.codeLabel"), "lb-caption"));
            var codeRow = new VisualElement { pickingMode = PickingMode.Ignore };
            codeRow.AddToClassList("mm-party-row");
            _codeVal = Lbl("", "mm-party-codeval font-title");
            _codeVal.name = "play-code";
            codeRow.Add(_codeVal);
            CopyButton = Btn("play-copy", Loc.T("mm.play.copy"), "lb-btn lb-btn-small pl-copy", () => CopyCodeClicked?.Invoke());
            codeRow.Add(CopyButton);
            codeBlock.Add(codeRow);
            invite.Add(codeBlock);
            _inviteHint = Lbl(Loc.T("mm.play.inviteHint"), "lb-dim pl-invite-hint");
            _inviteHint.name = "play-invite-hint";
            invite.Add(_inviteHint);
            var psDivider = new VisualElement { pickingMode = PickingMode.Ignore };
            psDivider.AddToClassList("pl-divider");
            invite.Add(psDivider);
            var joinBlock = new VisualElement { pickingMode = PickingMode.Ignore };
            joinBlock.Add(Lbl(Loc.T("mm.play.joinLabel"), "lb-caption"));
            var joinRow = new VisualElement { pickingMode = PickingMode.Ignore };
            joinRow.AddToClassList("mm-party-row");
            // maxLength of -1 removes the length cap so a whole pasted link fits before it is
            // cleaned, and isDelayed false makes the value callback fire on every edit rather than
            // on commit.
            PartyCodeField = new TextField { name = "play-join-code", maxLength = -1, isDelayed = false };
            PartyCodeField.AddToClassList("lb-field");
            PartyCodeField.AddToClassList("mm-party-code");
            // The field is only rewritten when normalizing changed something, and
            // SetValueWithoutNotify keeps the rewrite from firing this callback again.
            PartyCodeField.RegisterValueChangedCallback(e =>
            {
                // Cleans pasted links down to the bare code.
                var clean = CodeEntryModel.Normalize(e.newValue);
                if (clean != e.newValue) PartyCodeField.SetValueWithoutNotify(clean);
            });
            joinRow.Add(PartyCodeField);
            // Normalizing once more at click time means the event always carries the cleaned form
            // of whatever the field holds.
            JoinPartyButton = Btn("play-join", Loc.T("mm.party.join"), "lb-btn lb-btn-gold", () =>
                JoinPartyClicked?.Invoke(CodeEntryModel.Normalize(PartyCodeField.value)));
            joinRow.Add(JoinPartyButton);
            joinBlock.Add(joinRow);
            _joinHint = Lbl("", "lb-dim");
            _joinHint.name = "play-join-hint";
            joinBlock.Add(_joinHint);
            invite.Add(joinBlock);
            LeavePartyButton = Btn("play-leave", Loc.T("mm.party.leave"), "lb-btn lb-btn-small pl-leave", () => LeavePartyClicked?.Invoke());
            invite.Add(LeavePartyButton);
            View.Add(invite);

            // Text starts empty; each Bind sets it from FindText.
            FindButton = Btn("play-find", "", "lb-btn lb-btn-gold lb-btn-big pl-find font-title", () => FindClicked?.Invoke());
            View.Add(FindButton);
            _waitLeader = Lbl("", "lb-dim pl-wait");
            _waitLeader.name = "play-wait-leader";
            View.Add(_waitLeader);

            // Searching — spinner + timer + status + segmented progress, Cancel at the end.
            _searchBar = new VisualElement { name = "play-searching", pickingMode = PickingMode.Ignore };
            _searchBar.AddToClassList("pl-search");
            _searchBar.AddToClassList("hud-panel");
            _spinner = new VisualElement { pickingMode = PickingMode.Ignore };
            _spinner.AddToClassList("pl-spinner");
            _searchBar.Add(_spinner);
            var box = new VisualElement { pickingMode = PickingMode.Ignore };
            box.style.flexGrow = 1;
            var wait = new VisualElement { pickingMode = PickingMode.Ignore };
            wait.AddToClassList("mm-party-row");
            _timer = Lbl("", "pl-timer font-title");
            _timer.name = "play-timer";
            _status = Lbl("", "pl-status");
            _status.name = "play-status";
            wait.Add(_timer);
            wait.Add(_status);
            box.Add(wait);
            var pipRow = new VisualElement { pickingMode = PickingMode.Ignore };
            pipRow.AddToClassList("mm-party-row");
            _pips = new VisualElement { name = "play-pips", pickingMode = PickingMode.Ignore };
            _pips.AddToClassList("pl-pips");
            // Exactly ten progress markers are created, and Bind indexes s.Pips by this child
            // count, so the state must supply at least ten entries.
            for (int i = 0; i < 10; i++) _pips.Add(Pip("pl-pip"));
            pipRow.Add(_pips);
            pipRow.Add(Lbl(Loc.T("mm.play.pipsCaption"), "lb-dim pl-pips-caption"));
            box.Add(pipRow);
            _searchBar.Add(box);
            CancelButton = Btn("play-cancel", Loc.T("mm.play.cancel"), "lb-btn lb-btn-ghost", () => CancelClicked?.Invoke());
            _searchBar.Add(CancelButton);
            View.Add(_searchBar);

            View.Add(Lbl(Loc.T("mm.play.meta"), "lb-dim pl-meta"));
            PlayNowButton = Btn("play-playnow", Loc.T("mm.play.playNow"), "pl-link", () => PlayNowClicked?.Invoke());
            View.Add(PlayNowButton);

            // ---- Match-found popup — wide modal window. ----
            PopupLayer = new VisualElement { name = "mm-popup", pickingMode = PickingMode.Position };
            PopupLayer.AddToClassList("rs-confirm");

            var popup = new VisualElement { pickingMode = PickingMode.Position };
            popup.AddToClassList("rs-confirm-box");
            popup.AddToClassList("hud-panel");
            popup.AddToClassList("pl-popup");
            popup.Add(Lbl(Loc.T("mm.popup.title"), "rs-confirm-title font-title"));

            _popupTimer = Lbl("", "pl-ring font-title");
            _popupTimer.name = "mm-popup-timer";
            popup.Add(_popupTimer);
            var resultRow = new VisualElement { pickingMode = PickingMode.Ignore };
            resultRow.AddToClassList("mm-party-row");
            _popupLine = Lbl("", "rs-confirm-body");
            _popupLine.name = "mm-popup-line";
            _popupRated = Lbl("", "rs-confirm-body mm-popup-rated");
            _popupRated.name = "mm-popup-rated";
            resultRow.Add(_popupLine);
            resultRow.Add(_popupRated);
            popup.Add(resultRow);
            _popupPips = new VisualElement { name = "mm-popup-pips", pickingMode = PickingMode.Ignore };
            _popupPips.AddToClassList("pl-pips");
            popup.Add(_popupPips);
            _popupAccepted = Lbl("", "lb-dim pl-popup-line");
            _popupAccepted.name = "mm-popup-accepted";
            _popupRule = Lbl("", "lb-dim pl-popup-line");
            _popupRule.name = "mm-popup-rule";
            _popupWait = Lbl(Loc.T("mm.popup.waiting"), "rs-confirm-body");
            _popupWait.name = "mm-popup-wait";
            popup.Add(_popupAccepted);
            popup.Add(_popupRule);
            popup.Add(_popupWait);
            _popupButtons = new VisualElement { pickingMode = PickingMode.Ignore };
            _popupButtons.AddToClassList("rs-row");
            _popupButtons.AddToClassList("rs-confirm-buttons");
            DeclineButton = Btn("mm-decline", Loc.T("mm.popup.decline"), "lb-btn lb-btn-ghost", () => DeclineClicked?.Invoke());
            AcceptButton = Btn("mm-accept", Loc.T("mm.popup.accept"), "lb-btn lb-btn-gold", () => AcceptClicked?.Invoke());
            _popupButtons.Add(DeclineButton);
            _popupButtons.Add(AcceptButton);
            popup.Add(_popupButtons);
            PopupLayer.Add(popup);
            // Hidden until ShowFound is called with a payload.
            PopupLayer.style.display = DisplayStyle.None;

            // The spinner rotates in real time, independent of rebinding.
            View.schedule.Execute(() =>
            {
                if (SearchBarShown)
                    _spinner.style.rotate = new StyleRotate(new Rotate(Angle.Degrees(Time.realtimeSinceStartup * 270f % 360f)));
            }).Every(80);
        }

        /// <summary>
        /// Read-only views of what is on screen, taken from the drawn elements rather than from the
        /// bound state.
        /// </summary>
        public string SubtitleText => _subtitle.text;
        public int SeatCount => _seats.childCount;
        /// <summary>
        /// Counts the empty seat cards by their style class after the last BuildSeats.
        /// </summary>
        public int EmptySeatCount => _seats.Query(className: "pl-seat-empty").ToList().Count;
        public string PartyCodeText => _codeVal.text;
        public string JoinHintText => _joinHint.text;
        public string WaitLeaderText => _waitLeader.text;
        public string TimerText => _timer.text;
        public string StatusText => _status.text;
        public int LitPips => _pips.Query(className: "pl-pip-on").ToList().Count;
        /// <summary>
        /// These checks read the inline display style that this class sets, not the resolved style
        /// from stylesheets.
        /// </summary>
        public bool PopupShown => PopupLayer.style.display != DisplayStyle.None;
        public string PopupLineText => _popupLine.text;
        public string PopupRatedText => _popupRated.text;
        public string PopupTimerText => _popupTimer.text;
        public string PopupAcceptedText => _popupAccepted.text;
        public string PopupRuleText => _popupRule.text;
        public bool PopupWaiting => _popupWait.style.display != DisplayStyle.None;
        public bool PopupButtonsShown => _popupButtons.style.display != DisplayStyle.None;

        /// <summary>
        /// Applies one state snapshot to every node; calling it again with a new snapshot fully
        /// replaces the seats and toggles each section.
        /// </summary>
        public void Bind(MatchmakingState s)
        {
            _state = s;
            _subtitle.text = s.Subtitle;
            FindButton.text = s.FindText;
            FindButton.SetEnabled(s.FindEnabled);
            // The Find button and the search bar are switched by the same flag, so exactly one of
            // them is shown.
            FindButton.style.display = s.Searching ? DisplayStyle.None : DisplayStyle.Flex;
            _waitLeader.text = s.PartyHint;
            // The leader hint shows only when it has text and no search is running; while
            // searching the search bar takes its place.
            _waitLeader.style.display = s.PartyHint.Length > 0 && !s.Searching ? DisplayStyle.Flex : DisplayStyle.None;
            _searchBar.style.display = s.Searching ? DisplayStyle.Flex : DisplayStyle.None;
            _status.text = s.StatusText;
            for (int i = 0; i < _pips.childCount; i++)
                _pips[i].EnableInClassList("pl-pip-on", s.Pips[i]);

            // Cancel is greyed out unless connected and leader, so other members see the search
            // but cannot stop it.
            CancelButton.SetEnabled(s.Connected && s.IsLeader);
            PlayNowButton.style.display = s.PlayNowVisible ? DisplayStyle.Flex : DisplayStyle.None;
            // Without a party, six dashes fill the code label, matching the
            // six-character party code.
            _codeVal.text = s.HasParty ? s.PartyCode : "------";
            // Any new state drops the copied confirmation and restores the normal invite hint.
            if (_copiedShown) { _copiedShown = false; _inviteHint.text = Loc.T("mm.play.inviteHint"); } // an update beats a brief confirmation
            PartyCodeField.SetEnabled(s.JoinPartyEnabled);
            JoinPartyButton.SetEnabled(s.JoinPartyEnabled);
            _joinHint.text = s.JoinHint;
            _joinHint.style.display = s.JoinHint.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            LeavePartyButton.style.display = s.LeavePartyVisible ? DisplayStyle.Flex : DisplayStyle.None;
            // Runs last because it reads the _state stored at the top of this method.
            BuildSeats();
        }

        /// <summary>Confirms a copy in the party card's invite hint until the next bind.</summary>
        public void ShowCopied()
        {
            // The flag lets the next Bind undo this text.
            _copiedShown = true;
            _inviteHint.text = Loc.T("mm.play.copied");
        }

        /// <summary>
        /// Throws away every seat card and recreates it from _state.Seats, which is how kick
        /// confirmation changes become visible without a new Bind.
        /// </summary>
        private void BuildSeats()
        {
            _seats.Clear();
            foreach (var seat in _state.Seats)
            {
                // A pending confirmation is dropped when that player's seat can no longer be
                // kicked, so a stale Remove button is never drawn.
                if (_confirmKick == seat.PlayerId && !seat.CanKick) _confirmKick = -1;
                _seats.Add(seat.Empty ? EmptySeat() : MemberSeat(seat));
            }
        }

        private VisualElement EmptySeat()
        {
            var seat = new VisualElement { pickingMode = PickingMode.Position };
            seat.AddToClassList("pl-seat");
            seat.AddToClassList("pl-seat-empty");
            // Clicking an empty seat raises the same event as the Copy button.
            seat.RegisterCallback<ClickEvent>(_ => CopyCodeClicked?.Invoke());
            var plus = Lbl("+", "pl-plus font-title");
            seat.Add(plus);
            seat.Add(Lbl(Loc.T("mm.play.copyCode"), "pl-seat-name"));
            seat.Add(Lbl(Loc.T("mm.play.copyHint"), "lb-dim"));
            return seat;
        }

        /// <summary>
        /// Builds one member card: a top row with leader tag and kick button, a portrait or
        /// initials disc, the name row, then either the kick confirmation or the last-played line.
        /// </summary>
        private VisualElement MemberSeat(PlaySeat seat)
        {
            var card = new VisualElement { name = "play-seat-" + seat.PlayerId, pickingMode = PickingMode.Position };
            card.AddToClassList("pl-seat");
            card.EnableInClassList("pl-seat-self", seat.IsSelf);

            var top = new VisualElement { pickingMode = PickingMode.Ignore };
            top.AddToClassList("pl-seat-top");
            if (seat.IsLeader) top.Add(Lbl(Loc.T("mm.play.leader"), "pl-leader"));
            var spacer = new VisualElement { pickingMode = PickingMode.Ignore };
            spacer.style.flexGrow = 1;
            top.Add(spacer);
            // The × button does not kick; it marks this player for confirmation and redraws the
            // seats so the Keep and Remove buttons appear.
            if (seat.CanKick)
            {
                // The id is copied into a local so each closure keeps its own player's value.
                var id = seat.PlayerId;
                top.Add(Btn("play-kick-" + id, "×", "lb-btn lb-btn-small pl-kick", () => { _confirmKick = id; BuildSeats(); }));
            }
            card.Add(top);

            var portrait = new VisualElement { pickingMode = PickingMode.Ignore };
            portrait.AddToClassList("pl-portrait");
            // When no portrait is applied for the class and sex, an initials disc is drawn
            // instead.
            if (!ClassPortraits.Apply(portrait, seat.ClassId, seat.Sex))
            {
                portrait.AddToClassList("pl-disc");
                portrait.Add(Lbl(seat.Initials, "pl-disc-text font-title"));
            }
            card.Add(portrait);

            var nameRow = new VisualElement { pickingMode = PickingMode.Ignore };
            nameRow.AddToClassList("mm-party-row");
            nameRow.Add(Lbl(seat.Name, "pl-seat-name"));
            if (seat.IsSelf) nameRow.Add(Lbl(Loc.T("mm.play.you"), "lb-dim pl-you"));
            card.Add(nameRow);

            // While a confirmation is pending, it replaces the last-played line on this card.
            if (_confirmKick == seat.PlayerId)
            {
                card.Add(Lbl(Loc.T("mm.play.remove", ("name", seat.Name)), "lb-dim"));
                var confirmRow = new VisualElement { pickingMode = PickingMode.Ignore };
                confirmRow.AddToClassList("mm-party-row");
                var id = seat.PlayerId;
                // Keep clears the pending id and redraws; Remove clears it and raises KickClicked
                // without redrawing, so the card keeps its confirmation until the next Bind
                // rebuilds the seats.
                confirmRow.Add(Btn("play-keep-" + id, Loc.T("mm.play.keep"), "lb-btn lb-btn-small", () => { _confirmKick = -1; BuildSeats(); }));
                confirmRow.Add(Btn("play-remove-" + id, Loc.T("mm.play.removeBtn"), "lb-btn lb-btn-small lb-btn-gold", () => { _confirmKick = -1; KickClicked?.Invoke(id); }));
                card.Add(confirmRow);
            }
            else if (seat.LastPlayedText.Length > 0) card.Add(Lbl(seat.LastPlayedText, "lb-dim"));
            return card;
        }

        /// <summary>
        /// Read by the spinner task, which only rotates while the search bar is visible.
        /// </summary>
        public bool SearchBarShown => _searchBar.style.display != DisplayStyle.None;

        /// <summary>Elapsed searching time, pushed each tick.</summary>
        public void SetElapsed(int seconds) => _timer.text = MatchmakingText.Timer(seconds);

        // ---- Match-found popup ----------------------------------------------

        /// <summary>
        /// Shows the match-found popup, or hides it for null. A call with the
        /// same payload, answer and seconds changes nothing; the markers and
        /// summary lines are only rebuilt for a new payload.
        /// </summary>
        public void ShowFound(MatchFoundData f, bool answered, int secondsLeft)
        {
            // A null payload hides the popup and forgets the cached payload, so showing the same
            // payload again later rebuilds its markers.
            if (f == null)
            {
                PopupLayer.style.display = DisplayStyle.None;
                _shownFound = null;
                return;
            }
            // Negative countdowns are clamped, so -3 shows as 0.
            secondsLeft = Mathf.Max(0, secondsLeft);
            // Nothing is redrawn when payload (compared with ==), answer and clamped seconds all
            // match the last call.
            if (f == _shownFound && answered == _shownAnswered && secondsLeft == _shownSeconds) return;
            if (f != _shownFound) // first show for this payload: (re)build the markers
            {
                _popupPips.Clear();
                var types = MatchmakingText.FoundPips(f);
                for (int i = 0; i < types.Length; i++)
                {
                    // When both humans and bots are present, a gap goes in before the marker at
                    // index Humans; with 3 humans and 2 bots that gap sits before the fourth
                    // marker.
                    if (i == f.Humans && f.Humans > 0 && f.Bots > 0) // divider between groups
                    {
                        var gap = new VisualElement { pickingMode = PickingMode.Ignore };
                        gap.AddToClassList("pl-pip-gap");
                        _popupPips.Add(gap);
                    }
                    var pip = Pip("pl-pip");
                    // Marker type 0 gets the lit class and type 2 the bot class; any other type
                    // stays a plain marker.
                    pip.EnableInClassList("pl-pip-on", types[i] == 0);
                    pip.EnableInClassList("pl-pip-bot", types[i] == 2);
                    _popupPips.Add(pip);
                }
                _popupLine.text = Loc.T("mm.popup.line", ("humans", f.Humans), ("bots", f.Bots));
                _popupRated.text = " · " + Loc.T(f.Rated ? "mm.popup.rated" : "mm.popup.unrated");
                _popupRule.text = MatchmakingText.AcceptRule(f);
            }
            // The cache is updated before drawing, so the next identical call returns early.
            _shownFound = f;
            _shownAnswered = answered;
            _shownSeconds = secondsLeft;
            PopupLayer.style.display = DisplayStyle.Flex;
            // The accept line and countdown are refreshed on every call that gets this far,
            // because they change while the payload object stays the same.
            _popupAccepted.text = MatchmakingText.AcceptLine(f);
            _popupTimer.text = secondsLeft.ToString();
            // Once answered, the wait line replaces the Accept and Decline buttons, so the player
            // cannot answer twice from this popup.
            _popupWait.style.display = answered ? DisplayStyle.Flex : DisplayStyle.None;
            _popupButtons.style.display = answered ? DisplayStyle.None : DisplayStyle.Flex;
        }

        // ---- Element helpers --------------------------------------------------

        private static VisualElement Pip(string cls)
        {
            // Markers ignore picking, so they never take clicks.
            var pip = new VisualElement { pickingMode = PickingMode.Ignore };
            pip.AddToClassList(cls);
            return pip;
        }

        private static Label Lbl(string text, string classes)
        {
            // Rich text is off, so text shows literally; classes are split on single spaces, one
            // class per word.
            var l = new Label(text) { pickingMode = PickingMode.Ignore };
            l.enableRichText = false;
            foreach (var c in classes.Split(' '))
                l.AddToClassList(c);
            return l;
        }

        private static Button Btn(string name, string text, string classes, Action click)
        {
            // The click action runs through a wrapping lambda when the button is clicked.
            var b = new Button(() => click()) { name = name };
            b.text = text;
            b.enableRichText = false; // caller text may contain <, > or &
            foreach (var c in classes.Split(' '))
                b.AddToClassList(c);
            return b;
        }
    }
}
