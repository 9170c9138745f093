using System;
using System.Globalization;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Match;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>A banner animation in progress — the visual state of one frame. <see cref="Kind"/> None = invisible.</summary>
    public readonly struct BannerState
    {
        /// <summary>
        /// Scale 1 and alpha 0, so a bound None is invisible even apart from its kind.
        /// </summary>
        public static readonly BannerState None = new BannerState(BannerKind.None, "", "", 0f, 0f, 1f);

        public BannerState(BannerKind kind, string title, string subtitle, float alpha, float offsetY, float scale, string hint = "")
        {
            Kind = kind;
            Title = title;
            Subtitle = subtitle;
            Alpha = alpha;
            OffsetY = offsetY;
            Scale = scale;
            // A null hint becomes empty, so the view can always read Hint.Length.
            Hint = hint ?? "";
        }

        public readonly BannerKind Kind;
        public readonly string Title;
        public readonly string Subtitle;
        public readonly float Alpha;
        public readonly float OffsetY;
        public readonly float Scale;
        /// <summary>EXTENSIONS §13.4: small highlighted instruction under the match-end result. Empty = none (all other banners).</summary>
        public readonly string Hint;
        /// <summary>
        /// A banner whose kind is set but whose alpha has faded to 0 still counts as hidden.
        /// </summary>
        public bool IsVisible => Kind != BannerKind.None && Alpha > 0f;
    }

    /// <summary>
    /// The watch-first phase/banner state machine (GUI_WIREFRAME §3). Pure and under test: the match-phase stream drives the banner,
    /// the time source is injected (unscaled, so pause does not eat the animation). A phase recompute that lands on an already-seen
    /// event must not replay its banner.
    /// </summary>
    public sealed class PhaseBannerModel
    {
        /// <summary>A transient (non match-end) result banner lives this long.</summary>
        public const double MaxBannerSeconds = 2;
        /// <summary>Pre-round countdown length (design note). The simulation holds the first tick 3 s after entering PreRound.</summary>
        public const double CountdownSeconds = 3;

        private int _roundsToWin;
        private Team? _viewerTeam;
        private bool _hasPrevious;
        private MatchPhaseChangedEvent _previous;

        private BannerKind _activeKind = BannerKind.None;
        private double _activeStartedAt;
        private string _activeTitle = "";
        private string _activeSubtitle = "";
        private string _activeHint = "";

        // Simulated countdown (number > 0): id = number + round, so a pause reschedule is the same banner.
        private int _countdownNumber = -1;
        private int _countdownRound = -1;
        private string _countdownTitle = "";
        private string _countdownSubtitle = "";

        public PhaseBannerModel(Team? viewerTeam, int roundsToWin)
        {
            _viewerTeam = viewerTeam;
            _roundsToWin = roundsToWin;
        }

        public Team? ViewerTeam { get => _viewerTeam; set => _viewerTeam = value; }
        public int RoundsToWin { get => _roundsToWin; set => _roundsToWin = value; }

        /// <summary>The post-match restart (replay / rematch) sets this: the restarted match's events (model reset) raise no banners.</summary>
        public bool NewModeSuppressed { get; set; }

        /// <summary>Feeds one phase event from the match's ordered event flush. Must be called with the simulation's OWN simulated-second count,
        /// never the Unity clock, so the banner timeline follows the simulation. The first event only primes the model. A delivery replay
        /// (the same phase snapshot twice) is ignored, or a recompute after an already-processed event would replay its banner.</summary>
        public void OnPhaseEvent(in MatchPhaseChangedEvent e, double nowSeconds)
        {
            // A repeated snapshot leaves _previous as it is; otherwise a recompute would compare
            // the event against itself and replay the banner.
            if (_hasPrevious && SameEvent(in _previous, in e))
            {
                return;
            }

            bool firstEvent = !_hasPrevious;
            var previous = _previous;
            _previous = e;
            _hasPrevious = true;
            // The first event and suppressed events still update _previous, so the next real
            // change is compared against the latest state.
            if (firstEvent || NewModeSuppressed)
            {
                return;
            }

            // Match end is checked first: the final round's win also raises the round total, and
            // the match banner must win over the round banner.
            if (e.MatchWinner.HasValue && !previous.MatchWinner.HasValue)
            {
                StartMatchEnd(in e, nowSeconds);
            }
            else if (!e.MatchWinner.HasValue && e.Phase == Simulation.Match.MatchPhase.Prep
                     && e.RoundWinsTeamA + e.RoundWinsTeamB > previous.RoundWinsTeamA + previous.RoundWinsTeamB)
            {
                // Only one team's total can rise per round, so if A did not rise the win is B's.
                Team winner = e.RoundWinsTeamA > previous.RoundWinsTeamA ? Team.A : Team.B;
                StartRoundResult(in e, winner, nowSeconds);
            }
            else if (e.Phase == Simulation.Match.MatchPhase.SuddenDeath && previous.Phase != Simulation.Match.MatchPhase.SuddenDeath)
            {
                Start(BannerKind.SuddenDeath, Loc.T("banner.sd"), Loc.T("banner.sd.sub"), nowSeconds);
            }
        }

        /// <summary>The banner to draw now: the simulated countdown wins, else the last result banner until it times out.</summary>
        public BannerState Evaluate(double nowSeconds, in MatchView current)
        {
            // Countdown follows only the simulated timer (stops with the pause timer). number 3 at the PreRound start, → 1.
            if (current.Known
                && current.CountdownEnabled
                && current.Phase == Simulation.Match.MatchPhase.Prep
                && !current.MatchWinner.HasValue
                && current.RemainingSeconds > 0
                && current.RemainingSeconds <= CountdownSeconds)
            {
                // RemainingSeconds lies in (0, 3]; WholeSeconds is clamped to 1..3, so, for
                // example, 2.4 s shows 3 when WholeSeconds rounds up.
                int number = Math.Min(3, Math.Max(1, TopBarModel.WholeSeconds(current.RemainingSeconds)));
                // t is the fraction of the current second already gone: at 2.9 s left with number
                // 3, t = 0.1.
                float t = (float)(1 - (current.RemainingSeconds - (number - 1)));
                // The digit starts at 1.25x and shrinks to 1x over the first quarter of each
                // second, for example 1.15x at t = 0.1.
                float scale = 1f + 0.25f * Math.Max(0f, 1f - t * 4f);
                // The texts are rebuilt only when the digit or round changes, so a rescheduled
                // pause at the same number does not reallocate them.
                if (number != _countdownNumber || current.RoundNumber != _countdownRound)
                {
                    _countdownNumber = number;
                    _countdownRound = current.RoundNumber;
                    _countdownTitle = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    _countdownSubtitle = Loc.T("banner.countdown.sub", ("n", current.RoundNumber));
                }

                return new BannerState(BannerKind.Countdown, _countdownTitle, _countdownSubtitle, 1f, 0f, scale);
            }

            if (_activeKind == BannerKind.None)
            {
                return BannerState.None;
            }

            double elapsed = nowSeconds - _activeStartedAt;

            // MatchEnd holds until the match closes; transients time out.
            bool holds = _activeKind == BannerKind.MatchEnd;
            // A negative elapsed time (the clock is behind the start) hides the banner instead of
            // showing it early.
            if (elapsed < 0 || (!holds && elapsed >= MaxBannerSeconds))
            {
                return BannerState.None;
            }

            // Match end caps elapsed at 0.2 s, so lifeFraction stops at 0.1, the end of the fade-in, and the
            // banner stays fully shown.
            float lifeFraction = (float)(holds ? Math.Min(elapsed, 0.2) / MaxBannerSeconds : elapsed / MaxBannerSeconds);
            // Fade in over the first 10% (0.2 s) and out over the last 15% (0.3 s) of the 2 s
            // life: at 1.9 s, lifeFraction = 0.95 and alpha is about 0.33.
            float alpha = lifeFraction < 0.1f ? lifeFraction / 0.1f : (lifeFraction > 0.85f ? 1f - (lifeFraction - 0.85f) / 0.15f : 1f);
            // The banner slides down from -10 px to 0 during the fade-in.
            float offsetY = lifeFraction < 0.1f ? -10f * (1f - lifeFraction / 0.1f) : 0f;
            return new BannerState(_activeKind, _activeTitle, _activeSubtitle, Math.Max(0f, Math.Min(1f, alpha)), offsetY, 1f, _activeHint);
        }

        /// <summary>Fresh match (rematch): the model resets, and the new match's events raise no banners while <see cref="NewModeSuppressed"/>.</summary>
        public void Reset()
        {
            // The countdown fields are kept; the countdown banner comes from Evaluate's view, not
            // from the event history.
            _hasPrevious = false;
            _activeKind = BannerKind.None;
        }

        private void Start(BannerKind kind, string title, string subtitle, double nowSeconds, string hint = "")
        {
            _activeKind = kind;
            _activeTitle = title;
            _activeSubtitle = subtitle;
            _activeHint = hint;
            _activeStartedAt = nowSeconds;
        }

        private void StartRoundResult(in MatchPhaseChangedEvent e, Team winner, double nowSeconds)
        {
            if (_viewerTeam.HasValue)
            {
                // Scores are shown from the viewer's side; a spectator gets the A–B order and a
                // team letter instead.
                int mine = _viewerTeam.Value == Team.A ? e.RoundWinsTeamA : e.RoundWinsTeamB;
                int theirs = _viewerTeam.Value == Team.A ? e.RoundWinsTeamB : e.RoundWinsTeamA;
                bool won = winner == _viewerTeam.Value;
                Start(won ? BannerKind.RoundWon : BannerKind.RoundLost,
                    Loc.T(won ? "banner.won" : "banner.lost"),
                    Loc.T("banner.score", ("a", mine), ("b", theirs)), nowSeconds);
            }
            else
            {
                Start(BannerKind.TeamWinsRound, Loc.T("banner.teamWinsRound", ("team", TeamLetter(winner))),
                    Loc.T("banner.score", ("a", e.RoundWinsTeamA), ("b", e.RoundWinsTeamB)), nowSeconds);
            }
        }

        private void StartMatchEnd(in MatchPhaseChangedEvent e, double nowSeconds)
        {
            Team winner = e.MatchWinner!.Value;
            int winnerScore = winner == Team.A ? e.RoundWinsTeamA : e.RoundWinsTeamB;
            int loserScore = winner == Team.A ? e.RoundWinsTeamB : e.RoundWinsTeamA;
            // The match banner under the result states the match format.
            string matchSubtitle = Loc.T("banner.match.sub", ("bo", TopBarModel.BestOf(_roundsToWin)), ("a", winnerScore), ("b", loserScore), ("team", TeamLetter(winner)));

            // EXTENSIONS §13.4: the match-end result carries the restart hint (replay / rematch).
            string title = !_viewerTeam.HasValue
                ? Loc.T("banner.matchOver")
                : Loc.T(winner == _viewerTeam.Value ? "banner.victory" : "banner.defeat");
            // Only players get the restart hint; spectators get an empty hint, which hides the
            // third line.
            Start(BannerKind.MatchEnd, title, matchSubtitle, nowSeconds, _viewerTeam.HasValue ? Loc.T("banner.match.next") : "");
        }

        private static string TeamLetter(Team team)
        {
            return team == Team.A ? "A" : "B";
        }

        private static bool SameEvent(in MatchPhaseChangedEvent a, in MatchPhaseChangedEvent b)
        {
            return a.Phase == b.Phase && a.RoundNumber == b.RoundNumber
                && a.RoundWinsTeamA == b.RoundWinsTeamA && a.RoundWinsTeamB == b.RoundWinsTeamB
                && a.MatchWinner == b.MatchWinner && a.PhaseEndsAtTick == b.PhaseEndsAtTick;
        }
    }

    /// <summary>The banner layer: a passthrough stage over the HUD with one centred element (GUI_WIREFRAME §3.1). Built as UI Toolkit
    /// elements under a layer dictionary element so the closed-test scene can host it on any root; the Bind(BannerState) binding is
    /// the whole presentation contract — ClosedTestUi owns the model and the lifetime.</summary>
    public sealed class PhaseBannerView
    {
        /// <summary>Layer dictionary element name (STYLEGUIDE §1.2) — the passthrough half of the PRD §8.4 invariant (the игровая HUD
        /// layer sits below it; under `ui-debug` the Debug panel is ABOVE it — both halves pinned in
        /// `HudPassthroughInvariantTests`).</summary>
        public const string RootName = "banner-layer";

        public PhaseBannerView()
        {
            Root = new VisualElement
            {
                name = RootName,
                pickingMode = PickingMode.Ignore,
            };
            // The element name and the class are both set, so styles and queries can use either
            // one.
            Root.AddToClassList(RootName);

            Banner = new VisualElement
            {
                name = "banner",
                pickingMode = PickingMode.Ignore,
            };
            Banner.AddToClassList("banner");

            Title = new Label
            {
                name = "banner-b1",
                enableRichText = false,
                pickingMode = PickingMode.Ignore,
            };
            Title.AddToClassList("font-title");
            Title.AddToClassList("banner-b1");

            Subtitle = new Label
            {
                name = "banner-b2",
                enableRichText = false,
                pickingMode = PickingMode.Ignore,
            };
            Subtitle.AddToClassList("banner-b2");

            Hint = new Label
            {
                name = "banner-b3",
                enableRichText = false,
                pickingMode = PickingMode.Ignore,
            };
            Hint.AddToClassList("banner-b3");
            // The hint line starts hidden, and Bind shows it only when the text is not empty.
            Hint.style.display = DisplayStyle.None;

            Banner.Add(Title);
            Banner.Add(Subtitle);
            Banner.Add(Hint);
            Banner.style.display = DisplayStyle.None;
            Root.Add(Banner);
        }

        public VisualElement Root { get; }
        public VisualElement Banner { get; }
        public Label Title { get; }
        public Label Subtitle { get; }
        public Label Hint { get; }

        public bool IsShowing => Banner.style.display != DisplayStyle.None;

        private BannerKind _shownKind;

        /// <summary>Binds a banner frame: kind colours + text + fade/offset/scale. None hides the layer content.</summary>
        public void Bind(in BannerState state)
        {
            if (!state.IsVisible)
            {
                // The display style is written only on a change of kind, to avoid restyling every
                // frame.
                if (_shownKind != BannerKind.None)
                {
                    Banner.style.display = DisplayStyle.None;
                    _shownKind = BannerKind.None;
                }

                return;
            }

            // The kind class is swapped only when the kind changes; the texts and animation values
            // below are updated every frame.
            if (_shownKind != state.Kind)
            {
                ApplyKind(state.Kind);
                _shownKind = state.Kind;
                Banner.style.display = DisplayStyle.Flex;
            }

            // Text is assigned only when it differs, to avoid needless relayout.
            if (Title.text != state.Title) Title.text = state.Title;
            if (Subtitle.text != state.Subtitle) Subtitle.text = state.Subtitle;
            // EXTENSIONS §13.4: the restart hint is an optional third line — only the match-end banner carries one.
            if (Hint.text != state.Hint) Hint.text = state.Hint;
            var hintDisplay = state.Hint.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            if (Hint.style.display != hintDisplay) Hint.style.display = hintDisplay;
            Banner.style.opacity = state.Alpha;
            Banner.style.translate = new Translate(0, state.OffsetY);
            Title.style.scale = new Scale(new Vector2(state.Scale, state.Scale));
        }

        private void ApplyKind(BannerKind kind)
        {
            // Replace the kind modifier class (GUI_WIREFRAME §3.2; "ban-sd" = sudden death).
            string[] kindClasses = { "ban-countdown", "ban-won", "ban-lost", "ban-team", "ban-sd", "ban-end" };
            // Every kind class is removed first, so exactly one class stays on the banner.
            foreach (string c in kindClasses)
            {
                Banner.RemoveFromClassList(c);
            }

            string kindClass = kind switch
            {
                BannerKind.Countdown => "ban-countdown",
                BannerKind.RoundWon => "ban-won",
                BannerKind.RoundLost => "ban-lost",
                BannerKind.TeamWinsRound => "ban-team",
                BannerKind.MatchEnd => "ban-end",
                _ => "ban-sd",
            };
            Banner.AddToClassList(kindClass);
        }
    }
}
