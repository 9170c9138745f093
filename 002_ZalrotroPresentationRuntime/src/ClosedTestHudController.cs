using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Match;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The closed-test HUD shell: template-mounted UI Toolkit panels
    /// driven by the MatchView model — top bar and phase banners.
    ///
    /// Reads the simulation state, never writes it: the HUD follows the server's authority.
    /// </summary>
    public sealed class ClosedTestHudController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public ClosedTestUiRoot uiRoot;

        public TopBarView TopBar { get; private set; }
        public PhaseBannerView Banners { get; private set; }
        /// <summary>The team whose victory reads Victory / Defeat; null for spectators so the top bar runs neutral.</summary>
        public Team? ViewerTeam { get; private set; }
        /// <summary>The networked session's mode (AC13); Standard when no score is known.</summary>
        public MatchMode Mode { get; private set; }

        private PhaseBannerModel _bannerModel;

        /// <summary>The last server phase event, if one has arrived.</summary>
        public bool TryGetLatestOnlinePhase(out MatchPhaseChangedEvent phase)
        {
            phase = _latestOnlinePhase;
            return _hasOnlinePhase;
        }

        private void Start()
        {
            // A missing inspector reference falls back to the scene singleton.
            if (uiRoot == null) uiRoot = ClosedTestUiRoot.Instance;
            if (uiRoot == null || uiRoot.HudRoot == null)
            {
                Debug.LogWarning("ClosedTestHudController: no ClosedTestUiRoot in the scene, the HUD stays empty.");
                // Disabling stops Update, which would otherwise read views that were never built.
                enabled = false;
                return;
            }

            TopBar = new TopBarView();
            uiRoot.HudRoot.Add(TopBar.Root);

            Banners = new PhaseBannerView();
            uiRoot.OverlayRoot.Add(Banners.Root);

            // The team and rounds given here are placeholders; Update overwrites ViewerTeam and
            // RoundsToWin every frame before Evaluate.
            _bannerModel = new PhaseBannerModel(Team.A, 2);
            // Subscription happens only after the views exist, so HandleEvents never runs on a
            // half-built HUD; OnDestroy removes it.
            if (simulationRunner != null)
                simulationRunner.EventsDrained += HandleEvents;
            // Only one PvP-modes controller per scene.
            if (FindFirstObjectByType<PvpModesHudController>() == null)
            {
                var pvp = gameObject.AddComponent<PvpModesHudController>();
                pvp.simulationRunner = simulationRunner;
                pvp.uiRoot = uiRoot;
                pvp.hud = this;
                pvp.chat = FindFirstObjectByType<ChatController>();
            }
        }

        private void OnDestroy()
        {
            if (simulationRunner != null)
                simulationRunner.EventsDrained -= HandleEvents;
        }

        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            foreach (var simEvent in events)
            {
                if (simEvent is MatchPhaseChangedEvent phaseEvent)
                {
                    _latestOnlinePhase = phaseEvent;
                    _hasOnlinePhase = true;
                    // The unscaled clock keeps banner timing going while Time.timeScale is 0.
                    _bannerModel?.OnPhaseEvent(phaseEvent, Time.unscaledTimeAsDouble);
                }
            }
        }

        private void Update()
        {
            if (TopBar == null)
                return;
            // Until the runner is ready the bar is hidden and banners cleared, and the key cache
            // is left as is.
            if (simulationRunner == null || !simulationRunner.IsReady)
            {
                TopBar.Root.style.display = UnityEngine.UIElements.DisplayStyle.None;
                Banners.Bind(BannerState.None);
                return;
            }

            TopBar.Root.style.display = UnityEngine.UIElements.DisplayStyle.Flex;

            // Without a match config the rounds to win default to 2, matching the banner model's
            // initial value.
            int roundsToWin = simulationRunner.Config != null
                ? simulationRunner.Config.RoundsToWin
                : 2;
            var viewerTeam = ResolveViewerTeam();
            ViewerTeam = viewerTeam;
            var networkSession = simulationRunner.IsNetworked ? simulationRunner.Network : null;
            Mode = networkSession?.Score?.Mode ?? MatchMode.Standard;
            _bannerModel.ViewerTeam = viewerTeam;
            _bannerModel.RoundsToWin = roundsToWin;
            // In a non-Standard mode the Standard win banner is suppressed so only one win panel
            // shows.
            _bannerModel.NewModeSuppressed = Mode != MatchMode.Standard; // AC06: one win panel, the mode_progress modal

            var view = BuildView();
            CurrentView = view;
            var key = new TopBarKey(view, viewerTeam, roundsToWin, Mode);
            // Rebinding only on a changed key avoids rebuilding the bar's texts each frame; the
            // clock is compared in whole seconds.
            if (!_hasTopBarKey || !key.Equals(_topBarKey))
            {
                _topBarKey = key;
                _hasTopBarKey = true;
                TopBar.Bind(!simulationRunner.IsNetworked
                    ? TopBarModel.ComputePractice(view)
                    : Mode == MatchMode.Standard ? TopBarModel.Compute(view, viewerTeam, roundsToWin)
                                                 : TopBarModel.ComputeNewMode(view, Mode));
            }

            // AC14: the corner's own link ping, updated only when it changes
            // and kept off the match-state rebind above.
            var session = simulationRunner.IsNetworked ? simulationRunner.Network : null;
            // -1 means no networked session, shown as an empty ping label.
            int shownPing = session != null ? session.PingMs : -1;
            // The sentinel int.MinValue never equals a real or -1 ping, so the first ready frame
            // always sets the label.
            if (shownPing != _shownPingMs)
            {
                _shownPingMs = shownPing;
                TopBar.SetPing(shownPing < 0 ? "" : Loc.T("chat.ping.ms", ("ms", shownPing)));
            }

            // The banner is evaluated every frame, since its timing depends on the clock, not on
            // the key.
            CurrentBanner = _bannerModel.Evaluate(Time.unscaledTimeAsDouble, view);
            Banners.Bind(CurrentBanner);

            // AC15-lite: the effect sounds follow the banner states (edge detection lives in the HUD layer,
            // the model stays free of audio).
            if (_phaseSounds.Feed(CurrentBanner, view.Phase, Time.unscaledTimeAsDouble) is { } sound)
                UiSound.Play(sound);
        }

        /// <summary>Builds this frame's MatchView: the local simulation in practice, else the networked server phase.</summary>
        private MatchView BuildView()
        {
            // Server authority is the HUD's only truth: the displayed phase comes
            // from the server's MatchPhaseChangedEvent, projected with the local tick.
            // Until the first event the view is the pre-match state. Practice alone shows a
            // locally-ticked phase so the greybox still opens on its own.
            if (!simulationRunner.IsNetworked && simulationRunner.Sim is { } world)
                return new MatchView(true, world.Phase, world.RoundNumber, world.RoundWinsTeamA,
                    world.RoundWinsTeamB, world.PhaseRemainingSeconds, world.MatchWinner, world.MatchClockStarted);

            // Networked play shows the waiting state until the first server phase event arrives,
            // never a locally guessed phase.
            if (!_hasOnlinePhase)
                return MatchView.Waiting;
            var session = simulationRunner.Network;
            // A missing or non-positive server tick rate falls back to 20 Hz so the projection
            // never divides by zero.
            double tickRate = session != null && session.ServerTickRateHz > 0
                ? session.ServerTickRateHz
                : 20d;
            long localTick = session != null ? session.LastAppliedTick : 0;
            return MatchView.FromEvent(_latestOnlinePhase, localTick, tickRate);
        }

        private Team? ResolveViewerTeam()
        {
            // Spectator sessions have no team — the top bar runs neutral, never Victory/Defeat.
            if (simulationRunner.IsNetworked && simulationRunner.Network != null &&
                IsSpectatorRole(simulationRunner.Network.Role))
                return null;
            // Outside spectator sessions the team comes from the runner, which may itself be null.
            return simulationRunner.ViewerTeam;
        }

        /// <summary>Whether the current role is a pure spectator (no team).</summary>
        internal static bool IsSpectatorRole(ViewerRole role) =>
            HudModeResolver.Resolve(networked: true, role) == HudMode.Spectator;

        /// <summary>Holds the last phase message so a rebind uses the server tick when the message arrives.</summary>
        private MatchPhaseChangedEvent _latestOnlinePhase;
        private bool _hasOnlinePhase;

        /// <summary>The last evaluated view (readable by tests).</summary>
        public MatchView CurrentView { get; private set; } = MatchView.Waiting;

        public BannerState CurrentBanner { get; private set; } = BannerState.None;

        private readonly PhaseSoundTracker _phaseSounds = new PhaseSoundTracker();

        /// <summary>The ping the corner currently shows (-2147483648 = never).</summary>
        private int _shownPingMs = int.MinValue;

        private TopBarKey _topBarKey;
        private bool _hasTopBarKey;
    }

    /// <summary>
    /// What defines the top bar's displayed texts each Update: the live match state, the rounds needed
    /// to win, the viewer's team and the mode. Clock seconds are reduced to whole seconds so that
    /// states that render identically do not trigger a rebind.
    /// </summary>
    internal readonly struct TopBarKey : System.IEquatable<TopBarKey>
    {
        private readonly bool _known;
        private readonly MatchPhase _phase;
        private readonly int _round;
        private readonly int _winsA;
        private readonly int _winsB;
        private readonly int _seconds;
        private readonly int _roundsToWin;
        private readonly Team? _winner;
        private readonly Team? _viewer;

        private readonly MatchMode _mode;

        public TopBarKey(in MatchView view, Team? viewer, int roundsToWin, MatchMode mode = MatchMode.Standard)
        {
            _known = view.Known;
            _phase = view.Phase;
            _round = view.RoundNumber;
            _winsA = view.WinsTeamA;
            _winsB = view.WinsTeamB;
            _seconds = TopBarModel.WholeSeconds(view.RemainingSeconds);
            _winner = view.MatchWinner;
            _viewer = viewer;
            _roundsToWin = roundsToWin;
            _mode = mode;
        }

        public bool Equals(TopBarKey o) =>
            _known == o._known && _phase == o._phase && _round == o._round &&
            _winsA == o._winsA && _winsB == o._winsB && _mode == o._mode && _seconds == o._seconds &&
            _winner == o._winner && _viewer == o._viewer && _roundsToWin == o._roundsToWin;

        public override bool Equals(object obj) => obj is TopBarKey o && Equals(o);

        /// <summary>
        /// Only round and seconds feed the hash; keys equal under Equals still share a hash because
        /// both fields are part of Equals.
        /// </summary>
        public override int GetHashCode() => ((_round * 397) ^ _seconds);
    }
}
