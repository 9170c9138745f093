/*
 * Builds the match HUD's top bar and the training room's UI on UI Toolkit. TopBarModel turns a
 * MatchView into a plain TopBarState value, and TopBarView.Bind writes that value into labels and
 * style classes. TrainingConfirmView is a modal popup that tracks a selected class and a sex per
 * class, and reports the choice through its EnterClicked and CancelClicked events.
 * TrainingPanelController waits for the SimulationRunner's practice world, then builds a
 * TrainingPanelModel wired to the runner's command submit, adds a TrainingPanelView to the HUD and
 * binds the model to the class and sex being played. The model's Switch, SetFreeSp, Restart and
 * Leave do nothing until Bind has set Ready.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Match;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Pure HUD state for the top bar, free of Unity UI types.
    /// "Waiting" means the UI has no snapshot yet.
    /// </summary>
    public readonly struct TopBarState
    {
        /// <summary>
        /// The scores are already oriented to the viewer, because Compute puts the viewer's own
        /// team's wins in LeftScore.
        /// </summary>
        public readonly int LeftScore;
        public readonly int RightScore;
        public readonly string RoundText;
        public readonly string TimerText;
        public readonly int TimerSeconds; // -1 = no value
        public readonly bool SuddenDeath;
        public readonly bool Waiting;
        public readonly bool MatchOver;
        /// <summary>
        /// Defaults to true in the constructor, so only the new-mode and practice builders pass
        /// false to hide the scores.
        /// </summary>
        public readonly bool ShowScores;

        public TopBarState(int leftScore, int rightScore, string roundText, string timerText, int timerSeconds, bool suddenDeath, bool waiting, bool matchOver, bool showScores = true)
        {
            LeftScore = leftScore;
            RightScore = rightScore;
            RoundText = roundText;
            TimerText = timerText;
            TimerSeconds = timerSeconds;
            SuddenDeath = suddenDeath;
            Waiting = waiting;
            MatchOver = matchOver;
            ShowScores = showScores;
        }
    }

    public static class TopBarModel
    {
        /// <summary>
        /// Returns the waiting state until a snapshot is known, the match-over state once a winner
        /// exists, and the live round state otherwise.
        /// </summary>
        public static TopBarState Compute(in MatchView view, Team? viewerTeam, int roundsToWin)
        {
            // Known==false means the UI simply has no snapshot yet.
            if (!view.Known)
            {
                return new TopBarState(0, 0, Loc.T("hud.waiting"), Loc.T("hud.timerNone"), -1, false, true, false);
            }

            // Only a Team B viewer is flipped. A Team A viewer and a null viewerTeam both see Team
            // A's wins on the left.
            bool sideB = viewerTeam == Team.B;
            int viewerLeft = sideB ? view.WinsTeamB : view.WinsTeamA;
            int viewerRight = sideB ? view.WinsTeamA : view.WinsTeamB;

            int bestOf = BestOf(roundsToWin);
            // Once a winner is set, the clock is pinned to 0:00 with TimerSeconds 0 and
            // SuddenDeath false, whatever time is left in the view.
            if (view.MatchWinner.HasValue)
            {
                return new TopBarState(viewerLeft, viewerRight, Loc.T("hud.matchOver", ("bo", bestOf)), FormatTimer(0), 0, false, false, true);
            }

            // Prep shows only the round number. SuddenDeath shows a fixed label and sets the
            // SuddenDeath flag. Any other phase shows round n of bestOf, e.g. round 2 of 5 when
            // roundsToWin is 3.
            int seconds = WholeSeconds(view.RemainingSeconds);
            string round = view.Phase == MatchPhase.Prep ? Loc.T("hud.prep", ("n", view.RoundNumber))
                : view.Phase == MatchPhase.SuddenDeath ? Loc.T("hud.sudden")
                : Loc.T("hud.round", ("n", view.RoundNumber), ("bo", bestOf));

            return new TopBarState(viewerLeft, viewerRight, round, FormatTimer(seconds), seconds, view.Phase == MatchPhase.SuddenDeath, false, false);
        }

        /// <summary>Shared new-mode top bar: the mode name in the middle and the match time,
        /// with no scores shown.</summary>
        public static TopBarState ComputeNewMode(in MatchView view, MatchMode mode)
        {
            // Every mode other than PartyPlay gets the hud.ffa name, and that name stays in the
            // middle of the bar even after the match ends.
            string modeName = Loc.T(mode == MatchMode.PartyPlay ? "hud.partyPlay" : "hud.ffa");
            if (!view.Known)
            {
                return new TopBarState(0, 0, Loc.T("hud.waiting"), Loc.T("hud.timerNone"), -1, false, true, false, showScores: false);
            }

            if (view.MatchWinner.HasValue)
            {
                return new TopBarState(0, 0, modeName, FormatTimer(0), 0, false, false, true, showScores: false);
            }

            int seconds = WholeSeconds(view.RemainingSeconds);
            return new TopBarState(0, 0, modeName, FormatTimer(seconds), seconds, false, false, false, showScores: false);
        }

        public static TopBarState ComputePractice(in MatchView view)
        {
            // The practice bar has no timer text and a TimerSeconds of -1. Waiting follows
            // view.Known, but the round line keeps the practice label even while it waits.
            return new TopBarState(0, 0, Loc.T("hud.practice"), "", -1, false, !view.Known, false, showScores: false);
        }

        /// <summary>
        /// Clamps to at least one win first: 3 gives 5, and 1, 0 or a negative value all give 1.
        /// </summary>
        public static int BestOf(int roundsToWin) => Math.Max(1, roundsToWin) * 2 - 1;

        public static int WholeSeconds(double remainingSeconds)
        {
            // Rounds up, so 4.2 shows as 5. Subtracting the tiny epsilon keeps a whole value with
            // float noise above it, such as 5.0000000001, at 5 instead of 6. Negative input is
            // clamped to 0.
            return (int)Math.Ceiling(Math.Max(0, remainingSeconds) - 9.9999999999999995E-10);
        }

        public static string FormatTimer(int wholeSeconds)
        {
            // Negative input is clamped to zero. Minutes are not padded and are not capped at 59:
            // 125 gives "2:05" and 3600 gives "60:00". Invariant culture keeps the digits the same
            // in every locale.
            wholeSeconds = Math.Max(0, wholeSeconds);
            return (wholeSeconds / 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + (wholeSeconds % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The match HUD's top bar under UI Toolkit: side slots, the two scores and the clock
    /// between them, plus a network-status line.
    /// </summary>
    public sealed class TopBarView
    {
        /// <summary>
        /// Used both as the root element's name and as its style class.
        /// </summary>
        public const string RootName = "topbar-layer";

        public VisualElement Root { get; }
        public VisualElement LeftSlot { get; }
        public VisualElement RightSlot { get; }
        public Label LeftScore { get; }
        public Label RightScore { get; }

        /// <summary>Match clock text.</summary>
        public Label Timer { get; }

        /// <summary>Round / phase line shown under the timer.</summary>
        public Label Round { get; }

        /// <summary>The clock box holding the timer and round line.</summary>
        public VisualElement Clock { get; }

        /// <summary>The clock's drop shadow.</summary>
        public VisualElement ClockGlow { get; }

        /// <summary>Network-status line; hidden until <see cref="SetPing"/> sends text.</summary>
        public Label Ping { get; }

        public TopBarView()
        {
            // Every container ignores picking, so the bar does not take pointer events from the
            // game view underneath.
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Ignore };
            Root.AddToClassList(RootName);

            var bar = new VisualElement { name = "topbar", pickingMode = PickingMode.Ignore };
            bar.AddToClassList("hud-panel");
            bar.AddToClassList("topbar");

            LeftSlot = new VisualElement { name = "topbar-left", pickingMode = PickingMode.Ignore };
            LeftSlot.AddToClassList("topbar-side");
            RightSlot = new VisualElement { name = "topbar-right", pickingMode = PickingMode.Ignore };
            RightSlot.AddToClassList("topbar-side");

            var mid = new VisualElement { name = "topbar-mid", pickingMode = PickingMode.Ignore };
            mid.AddToClassList("topbar-mid");

            // The score-a and score-b classes belong to the left and right slots, not to teams, so
            // after Compute's swap a Team B viewer's own wins carry score-a.
            LeftScore = MakeLabel("score-left", "font-title", "score", "score-a");
            RightScore = MakeLabel("score-right", "font-title", "score", "score-b");
            var clock = new VisualElement { name = "clock-wrap", pickingMode = PickingMode.Ignore };
            clock.AddToClassList("clock-wrap");
            ClockGlow = UiPanelDecor.MakeShadow(0f, new Color(1f, 0.3019608f, 0.40392157f, 0.75f));
            ClockGlow.name = "clock-glow";
            ClockGlow.AddToClassList("clock-glow");
            Clock = new VisualElement { name = "clock", pickingMode = PickingMode.Ignore };
            Clock.AddToClassList("clock");
            Timer = MakeLabel("clock-t", "font-title", "clock-t");
            Round = MakeLabel("clock-r", "font-body", "clock-r");
            Clock.Add(Timer);
            Clock.Add(Round);
            // The glow is added before Clock, so the clock box is drawn over its shadow.
            clock.Add(ClockGlow);
            clock.Add(Clock);
            mid.Add(LeftScore);
            mid.Add(clock);
            mid.Add(RightScore);
            bar.Add(LeftSlot);
            bar.Add(mid);
            bar.Add(RightSlot);
            Ping = MakeLabel("topbar-ping", "font-body", "topbar-ping");
            // The ping line starts hidden and is only shown by SetPing.
            Ping.style.display = DisplayStyle.None;
            bar.Add(Ping);
            Root.Add(UiPanelDecor.Wrap(bar, 5f, 0.55f));
        }

        /// <summary>
        /// Applies one computed state: the two scores (hidden when the mode shows none), the clock
        /// and the round line, and the sudden-death / waiting / match-over looks as classes.
        /// </summary>
        public void Bind(in TopBarState state)
        {
            // Each label goes through SetText, which writes only when the text differs, so
            // repeated Binds with an unchanged state do not reassign any text.
            SetText(LeftScore, state.LeftScore.ToString(System.Globalization.CultureInfo.InvariantCulture));
            SetText(RightScore, state.RightScore.ToString(System.Globalization.CultureInfo.InvariantCulture));
            DisplayStyle scores = state.ShowScores ? DisplayStyle.Flex : DisplayStyle.None;
            LeftScore.style.display = scores;
            RightScore.style.display = scores;
            // Null texts are shown as empty labels.
            SetText(Timer, state.TimerText ?? "");
            SetText(Round, state.RoundText ?? "");
            Clock.EnableInClassList("clock-sd", state.SuddenDeath);
            Clock.EnableInClassList("clock-waiting", state.Waiting);
            Clock.EnableInClassList("clock-over", state.MatchOver);
            // The red glow marks the sudden-death clock only.
            ClockGlow.style.display = state.SuddenDeath ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void SetPing(string text)
        {
            SetText(Ping, text);
            // An empty string hides the line. The inline display style is written only when it
            // actually changes.
            DisplayStyle display = text.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
            if (Ping.style.display != display)
            {
                Ping.style.display = display;
            }
        }

        /// <summary>
        /// The compare-before-assign lets callers push the same text every frame without rewriting
        /// the label.
        /// </summary>
        private static void SetText(Label label, string text)
        {
            if (label.text != text)
            {
                label.text = text;
            }
        }

        /// <summary>
        /// Rich text is turned off so any tags in the text are displayed as typed, not interpreted.
        /// </summary>
        private static Label MakeLabel(string name, params string[] classes)
        {
            var label = new Label { name = name, pickingMode = PickingMode.Ignore };
            label.enableRichText = false;
            foreach (string cls in classes)
            {
                label.AddToClassList(cls);
            }
            return label;
        }
    }


    // ---------------- training room (1v0, not a match) ----------------

    /// <summary>
    /// The training confirmation popup: pick a class and its sex, then enter or cancel.
    /// Keyboard is handled here on the trickle-down phase and stops propagation, so
    /// ENTER/ESC do not reach handlers behind the modal.
    /// </summary>
    public sealed class TrainingConfirmView
    {
        public const string RootName = "training-confirm";

        public VisualElement Root { get; }
        /// <summary>
        /// Reads the inline display style, which only Open and Close set.
        /// </summary>
        public bool Shown => Root.style.display == DisplayStyle.Flex;

        public event Action<string, CharacterSex> EnterClicked;
        public event Action CancelClicked;

        private readonly Label _lookLabel;
        private readonly Button _male;
        private readonly Button _female;
        private readonly Label _blocked;

        public Button MaleButton => _male;
        public Button FemaleButton => _female;

        /// <summary>The class currently highlighted in the popup.</summary>
        public string SelectedClass { get; private set; } = "Warlock";

        /// <summary>The blocked-reason text while it is shown, otherwise empty.</summary>
        public string BlockedText => _blocked.style.display != DisplayStyle.None ? _blocked.text : "";

        /// <summary>
        /// The sex chosen per class; a class without an entry falls back to its default.
        /// </summary>
        private readonly Dictionary<string, CharacterSex> _sex = new Dictionary<string, CharacterSex>();
        /// <summary>
        /// A null class id is looked up as "", but the fallback default is asked for with the
        /// original id.
        /// </summary>
        public CharacterSex SexOf(string classId)
            => _sex.TryGetValue(classId ?? "", out CharacterSex remembered) ? remembered : ClassSexRules.DefaultOf(classId);

        public CharacterSex SelectedSex => SexOf(SelectedClass);
        /// <summary>
        /// Built once in the constructor, one entry per id in RoomScreenModel.ClassOrder. Select
        /// and SetSex use it to restyle the cards and redraw portraits.
        /// </summary>
        private readonly Dictionary<string, (VisualElement Card, VisualElement Portrait, Label Tag)> _cards
            = new Dictionary<string, (VisualElement, VisualElement, Label)>();

        /// <summary>
        /// An empty string means no card carries the last-played tag.
        /// </summary>
        private string _lastPlayed = "";

        public TrainingConfirmView()
        {
            // The root takes pointer picking and can be focused, so the modal catches clicks and
            // can receive key events after Open focuses it.
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Position };
            Root.focusable = true;
            Root.AddToClassList("tr-modal");
            Root.style.display = DisplayStyle.None;
            // The trickle-down registration lets the root see a key before any focused child
            // button, so OnKey can stop it first.
            Root.RegisterCallback<KeyDownEvent>(OnKey, TrickleDown.TrickleDown);

            var panel = new VisualElement { pickingMode = PickingMode.Ignore };
            panel.AddToClassList("tr-panel");
            Root.Add(panel);

            panel.Add(Lbl(Loc.T("training.confirm.title"), "tr-title", "font-title"));
            panel.Add(Lbl(Loc.T("training.confirm.body"), "tr-body", "font-body"));

            // One card per class with its portrait, name and a "last played" tag.
            var classes = new VisualElement { pickingMode = PickingMode.Ignore };
            classes.AddToClassList("tr-classes");
            foreach (string id in RoomScreenModel.ClassOrder)
            {
                string classId = id;
                // Each card's click selects its own class id.
                var card = new Button(() => Select(classId)) { name = RootName + "-" + classId };
                card.enableRichText = false;
                card.AddToClassList("tr-card");
                var art = new VisualElement { pickingMode = PickingMode.Ignore };
                art.AddToClassList("tr-face");
                card.Add(art);
                card.Add(Lbl(Loc.TDyn("class." + classId), "tr-card-name", "font-body"));
                var tag = Lbl("", "tr-card-tag", "font-body");
                card.Add(tag);
                _cards[classId] = (card, art, tag);
                classes.Add(card);
            }

            panel.Add(classes);

            var look = new VisualElement { pickingMode = PickingMode.Ignore };
            look.AddToClassList("tr-look");
            _lookLabel = Lbl("", "tr-look-label", "font-body");
            look.Add(_lookLabel);

            _male = SexButton(CharacterSex.Male);
            _female = SexButton(CharacterSex.Female);
            look.Add(_male);
            look.Add(_female);
            var spacer = new VisualElement { pickingMode = PickingMode.Ignore };
            spacer.style.flexGrow = 1;
            look.Add(spacer);
            look.Add(Lbl(Loc.T("training.confirm.map"), "tr-map", "font-body"));
            panel.Add(look);

            var note = Lbl(Loc.T("training.confirm.note"), "tr-note", "font-body");
            panel.Add(note);

            _blocked = Lbl("", "tr-blocked", "font-body");
            _blocked.name = RootName + "-blocked";
            _blocked.style.display = DisplayStyle.None;
            panel.Add(_blocked);

            var buttons = new VisualElement { pickingMode = PickingMode.Ignore };
            buttons.AddToClassList("tr-actions");
            var cancel = new Button(Cancel) { name = RootName + "-cancel" };
            cancel.text = Loc.T("training.confirm.cancel");
            cancel.enableRichText = false;
            cancel.AddToClassList("tr-btn");
            cancel.AddToClassList("font-title");
            var enter = new Button(PressEnter) { name = RootName + "-enter" };
            enter.text = Loc.T("training.confirm.enter");
            enter.enableRichText = false;
            enter.AddToClassList("tr-btn");
            enter.AddToClassList("tr-btn-gold");
            enter.AddToClassList("font-title");
            buttons.Add(cancel);
            buttons.Add(enter);
            panel.Add(buttons);

            // Applies the highlight, portraits and sex buttons before the first Open, so the popup
            // is already consistent when shown.
            Select(SelectedClass);
        }

        public void Open(string lastPlayed, SettingsFile settings)
        {
            // A last-played id that is not in ClassOrder is dropped, so no card gets the tag.
            _lastPlayed = Array.IndexOf(RoomScreenModel.ClassOrder, lastPlayed) >= 0 ? lastPlayed : "";
            // Start each class on the sex stored in the settings, or on the class default.
            foreach (string classId in RoomScreenModel.ClassOrder)
            {
                CharacterSex fallback = ClassSexRules.DefaultOf(classId);
                // Each Open overwrites the per-class sexes from the settings passed in. With null
                // settings every class starts on its default.
                _sex[classId] = settings?.WantedSex(classId, fallback) ?? fallback;
            }

            // Clears any blocked reason left over from a previous showing.
            SetBlocked(null);
            // Opens on the last-played class when it is valid, otherwise on Warlock.
            Select(_lastPlayed.Length > 0 ? _lastPlayed : "Warlock");
            Root.style.display = DisplayStyle.Flex;
            // Focus is needed so keyboard events reach the root's trickle-down handler.
            Root.Focus();
        }

        public void Close()
        {
            Root.style.display = DisplayStyle.None;
        }

        public void Select(string classId)
        {
            // Null and unknown ids are ignored and leave the current selection as it was.
            if (!_cards.ContainsKey(classId ?? ""))
            {
                return;
            }

            SelectedClass = classId;
            foreach (var pair in _cards)
            {
                pair.Value.Card.EnableInClassList("tr-card-on", pair.Key == classId);
                // The tag and portrait are refreshed on every card, not just the selected one,
                // each with that class's own remembered sex.
                pair.Value.Tag.text = pair.Key == _lastPlayed ? Loc.T("training.confirm.last") : "";
                ClassPortraits.Apply(pair.Value.Portrait, pair.Key, SexOf(pair.Key));
            }

            _lookLabel.text = Loc.T("training.confirm.look", ("class", Loc.TDyn("class." + classId)));
            RefreshLook();
        }

        public void SetSex(CharacterSex sex)
        {
            // A sex the selected class does not have is ignored, matching the disabled button.
            if (!ClassSexRules.Has(SelectedClass, sex))
            {
                return;
            }

            // Also remembered in the player's settings.
            _sex[SelectedClass] = sex;
            // The choice is written to LocalProfile.Settings when it exists, but it is not saved
            // here.
            LocalProfile.Settings?.RememberSex(SelectedClass, sex);
            // Only the selected card's portrait needs redrawing, since no other class's sex
            // changed.
            ClassPortraits.Apply(_cards[SelectedClass].Portrait, SelectedClass, sex);
            RefreshLook();
        }

        public void SetBlocked(string reason)
        {
            // Null or empty text hides the line, and any other text shows it.
            bool on = !string.IsNullOrEmpty(reason);
            _blocked.text = on ? reason : "";
            _blocked.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void PressEnter()
        {
            // Sends the selected class together with its resolved sex, either the remembered one
            // or the class default.
            EnterClicked?.Invoke(SelectedClass, SelectedSex);
        }

        public void Cancel()
        {
            CancelClicked?.Invoke();
        }

        private void RefreshLook()
        {
            CharacterSex sex = SelectedSex;
            // A sex button is disabled when the class lacks that sex. The highlight follows
            // SelectedSex.
            _male.SetEnabled(ClassSexRules.Has(SelectedClass, CharacterSex.Male));
            _female.SetEnabled(ClassSexRules.Has(SelectedClass, CharacterSex.Female));
            _male.EnableInClassList("tr-sex-on", sex == CharacterSex.Male);
            _female.EnableInClassList("tr-sex-on", sex == CharacterSex.Female);
        }

        private void OnKey(KeyDownEvent e)
        {
            // Only consumed keys are stopped, so other keys still reach handlers behind the modal.
            if (HandleKey(e.keyCode))
            {
                e.StopPropagation();
            }
        }

        /// <summary>
        /// Returns whether the key was consumed: Enter enters, Escape cancels, and only
        /// while the popup is shown.
        /// </summary>
        public bool HandleKey(KeyCode key)
        {
            // While hidden, no key is consumed, even though the handler stays registered.
            if (!Shown)
            {
                return false;
            }

            if (key == KeyCode.Return || key == KeyCode.KeypadEnter)
            {
                PressEnter();
                return true;
            }

            if (key == KeyCode.Escape)
            {
                Cancel();
                return true;
            }

            return false;
        }

        private Button SexButton(CharacterSex sex)
        {
            // The button captures its sex and routes through SetSex, so the ClassSexRules check
            // applies to clicks too.
            var button = new Button(() => SetSex(sex)) { name = RootName + (sex == CharacterSex.Male ? "-male" : "-female") };
            button.text = Loc.T(sex == CharacterSex.Female ? "room.sex.female" : "room.sex.male");
            button.enableRichText = false;
            button.AddToClassList("tr-sex");
            button.AddToClassList("font-body");
            return button;
        }

        private static Label Lbl(string text, params string[] classes)
        {
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.enableRichText = false;
            foreach (string cls in classes)
            {
                label.AddToClassList(cls);
            }
            return label;
        }
    }

    /// <summary>
    /// Hooks the training panel into the HUD once the practice world is ready, and hides it
    /// while the ESC menu is open.
    /// </summary>
    public sealed class TrainingPanelController : UnityEngine.MonoBehaviour
    {
        [UnityEngine.TooltipAttribute("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        [UnityEngine.TooltipAttribute("Assigned by the editor scene-builder script.")]
        public ClosedTestUiRoot uiRoot;

        private EscMenuController _esc;

        public TrainingPanelModel Model { get; private set; }
        public TrainingPanelView View { get; private set; }

        private void Start()
        {
            if (uiRoot == null)
            {
                // An unassigned field falls back to the shared instance.
                uiRoot = ClosedTestUiRoot.Instance;
            }

            if (simulationRunner == null || uiRoot == null || uiRoot.HudRoot == null)
            {
                // Disabling the component stops Update, and without a view no hooks are made.
                enabled = false;
                return;
            }

            // Build when the practice world becomes ready, or right away if it already is.
            simulationRunner.PracticeWorldReady += Build;
            if (simulationRunner.IsReady && simulationRunner.IsPracticeWorld)
            {
                Build();
            }
        }

        private void Update()
        {
            if (View == null)
            {
                return;
            }

            if (_esc == null)
            {
                // The search is retried each frame until an ESC menu is found, then the result is
                // cached.
                _esc = UnityEngine.Object.FindFirstObjectByType<EscMenuController>();
            }

            // The panel is hidden while the ESC menu is open.
            View.Host.style.visibility = _esc != null && _esc.IsOpen ? Visibility.Hidden : Visibility.Visible;
        }

        private void OnDestroy()
        {
            if (simulationRunner != null)
            {
                // Unsubscribing keeps the runner's event from calling Build on a destroyed
                // controller.
                simulationRunner.PracticeWorldReady -= Build;
            }
            // The view is disposed before its host element is removed from the HUD.
            View?.Dispose();
            View?.Host.RemoveFromHierarchy();
        }

        private void Build()
        {
            // The panel is built at most once per controller.
            if (View != null)
            {
                return;
            }

            // A class switch sets SimulationRunner.PracticeSex through applySex. Commands go to
            // the runner's SubmitCommand, and BACK goes to TrainingSession.Leave.
            Model = new TrainingPanelModel(
                simulationRunner.LocalEntityId,
                simulationRunner.SubmitCommand,
                sex => SimulationRunner.PracticeSex = sex,
                TrainingSession.Leave,
                LocalProfile.Settings,
                LocalProfile.SaveSettings);

            View = new TrainingPanelView(Model, TrainingSession.FromLobby);
            uiRoot.HudRoot.Add(View.Host);

            // The runner's offline class is used when set, otherwise the practice default. This
            // Bind sets Ready and fires the first Changed.
            Model.Bind(simulationRunner.OfflineClassId ?? SimulationRunner.PracticeClassId, simulationRunner.OfflineSex);
        }
    }

    /// <summary>
    /// State of the training panel: class switch, FREE SP, RESTART and BACK, each sent as
    /// commands through the submit callback once the model is bound.
    /// </summary>
    public sealed class TrainingPanelModel
    {
        /// <summary>
        /// The local entity that every per-player command targets.
        /// </summary>
        private readonly Zalrotro.Simulation.EntityId _local;
        /// <summary>
        /// Sink for every command the panel sends. Each command is submitted at once, with no
        /// queueing here.
        /// </summary>
        private readonly System.Action<Zalrotro.Simulation.Commands.ICommand> _submit;
        private readonly System.Action<Zalrotro.Server.Net.Protocol.CharacterSex> _applySex;
        private readonly System.Action _leave;
        private readonly SettingsFile _settings;
        private readonly System.Action _saveSettings;

        /// <summary>
        /// Stays empty until Bind runs, so no class matches it yet.
        /// </summary>
        public string CurrentClass { get; private set; } = "";
        public bool Ready { get; private set; }
        public Zalrotro.Server.Net.Protocol.CharacterSex CurrentSex { get; private set; }
        public bool FreeSp { get; private set; }
        /// <summary>
        /// Purely local, set only by SetCollapsed.
        /// </summary>
        public bool Collapsed { get; private set; }

        public event System.Action Changed;

        public TrainingPanelModel(
            Zalrotro.Simulation.EntityId local,
            System.Action<Zalrotro.Simulation.Commands.ICommand> submit,
            System.Action<Zalrotro.Server.Net.Protocol.CharacterSex> applySex,
            System.Action leave,
            SettingsFile settings,
            System.Action saveSettings)
        {
            _local = local;
            _submit = submit;
            _applySex = applySex;
            _leave = leave;
            _settings = settings;
            _saveSettings = saveSettings;
        }

        /// <summary>Marks the model ready with the class and sex currently played.</summary>
        public void Bind(string classId, Zalrotro.Server.Net.Protocol.CharacterSex sex)
        {
            // Calling Bind again replaces the class and sex and fires Changed again.
            Ready = true;
            CurrentClass = classId ?? "";
            CurrentSex = sex;
            Changed?.Invoke();
        }

        /// <summary>The sex this class will be played at.</summary>
        public Zalrotro.Server.Net.Protocol.CharacterSex SexOf(string classId)
        {
            // For the class being played, the live sex wins over whatever the settings hold.
            if (classId == CurrentClass)
            {
                return CurrentSex;
            }

            Zalrotro.Server.Net.Protocol.CharacterSex fallback
                = Zalrotro.Server.Net.Protocol.ClassSexRules.DefaultOf(classId);
            // With null settings, other classes use their rule default.
            return _settings?.WantedSex(classId, fallback) ?? fallback;
        }

        public bool Switch(string classId)
        {
            // Returns false with nothing sent when the model is not ready, the class is already
            // playing, or the id is not in ClassOrder.
            if (!Ready || classId == CurrentClass
                || System.Array.IndexOf(RoomScreenModel.ClassOrder, classId) < 0)
            {
                return false;
            }

            // The sex is applied first, then SetClassCommand and ResetCommand are submitted in
            // that order, so the switch also resets the room.
            Zalrotro.Server.Net.Protocol.CharacterSex sex = SexOf(classId);
            _applySex.Invoke(sex);
            _submit.Invoke(new Zalrotro.Simulation.Commands.SetClassCommand(_local, classId));
            _submit.Invoke(new Zalrotro.Simulation.Commands.ResetCommand());

            CurrentClass = classId;
            CurrentSex = sex;
            // The new class is recorded as last played and saved only when settings exist. A null
            // save callback skips the save.
            if (_settings != null)
            {
                _settings.lastPlayedClassId = classId;
                _saveSettings?.Invoke();
            }

            Changed?.Invoke();
            return true;
        }

        public void SetFreeSp(bool on)
        {
            if (!Ready)
            {
                return;
            }

            // FreeSp is set locally as soon as the command is submitted, so it reflects what was
            // asked, not a confirmed result.
            FreeSp = on;
            _submit.Invoke(new Zalrotro.Simulation.Commands.SetInfiniteSpCommand(_local, on));
            Changed?.Invoke();
        }

        public void Restart()
        {
            // Restart changes no model state, so it fires no Changed event.
            if (Ready)
            {
                _submit.Invoke(new Zalrotro.Simulation.Commands.ResetCommand());
            }
        }

        /// <summary>
        /// Purely local View state — unlike the other members this sends no command and
        /// does not even need <see cref="Ready"/>.
        /// </summary>
        public void SetCollapsed(bool collapsed)
        {
            Collapsed = collapsed;
            Changed?.Invoke();
        }

        public void Leave()
        {
            // Before Bind, BACK does nothing.
            if (Ready)
            {
                _leave.Invoke();
            }
        }
    }
}
