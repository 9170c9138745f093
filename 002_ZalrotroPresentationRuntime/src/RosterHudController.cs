/*
 * Each LateUpdate rebuilds every roster widget's state from the runner's roster and the current
 * network session, then binds those lists to views that Start creates once and attaches to the HUD
 * root. The five state lists are reused: cleared and refilled every frame, so outside readers
 * always see what the last frame produced. Kill events arrive asynchronously through the session's
 * event and are buffered with their arrival time; the feed lines are derived from that buffer each
 * frame. A teammate's last seen HP fraction is cached across frames so a frame can still show a
 * value once that teammate leaves view.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The roster part of the match HUD: the two portrait strips (the viewer's side on the left,
    /// team A on the left for spectators), the teammate frames, the off-screen arrows to teammates
    /// and the kill feed fed by <see cref="NetworkSession.KillFeedReceived"/>. Each widget shows only
    /// where <see cref="HudModeResolver.WidgetsFor"/> allows it, and only in a networked match.
    /// A portrait click is reported through <see cref="PortraitClicked"/>; a frame click casts the
    /// armed skill on that teammate (<see cref="ClickInputController.HandleFrameClick"/>).
    /// </summary>
    public sealed class RosterHudController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public ClosedTestUiRoot uiRoot;

        [Tooltip("Assigned by the editor scene-builder script. Found at runtime when empty; its camera places the off-screen arrows.")]
        public CameraRigController cameraRig;

        [Tooltip("Assigned by the editor scene-builder script. The runner's own when empty.")]
        public ClickInputController clickInput;

        /// <summary>A kill line stays fully visible this long, then fades out over <see cref="FeedFadeSeconds"/>.</summary>
        public const float FeedShowSeconds = 6f;
        public const float FeedFadeSeconds = 1f;
        /// <summary>
        /// Only the newest kills up to this count are turned into lines; older buffered kills stay
        /// hidden until they expire.
        /// </summary>
        public const int FeedLineCount = 3;

        /// <summary>Distance in pixels between an arrow chip and the screen edge.</summary>
        public const float ArrowInsetPx = 28f;

        /// <summary>
        /// These stay null until Start succeeds, and LateUpdate uses LeftPortraits being null as
        /// its signal to do nothing.
        /// </summary>
        public PortraitStripView LeftPortraits { get; private set; }
        public PortraitStripView RightPortraits { get; private set; }
        public TeammateFramesView Frames { get; private set; }
        public OffscreenArrowsView Arrows { get; private set; }
        public KillFeedView Feed { get; private set; }

        /// <summary>
        /// Each view is rebuilt in LateUpdate; when the match goes offline the lists keep their
        /// last contents.
        /// </summary>
        public IReadOnlyList<PortraitState> LeftPortraitStates => _left;
        public IReadOnlyList<PortraitState> RightPortraitStates => _right;
        public IReadOnlyList<TeammateFrameState> FrameStates => _frames;
        public IReadOnlyList<ArrowChipState> ArrowStates => _arrows;
        public IReadOnlyList<KillLine> FeedLines => _feed;

        /// <summary>Raised with the player id of a clicked portrait (dead follow / spectator jump).</summary>
        public event Action<int> PortraitClicked;

        private readonly List<PortraitState> _left = new List<PortraitState>();
        private readonly List<PortraitState> _right = new List<PortraitState>();
        private readonly List<TeammateFrameState> _frames = new List<TeammateFrameState>();
        private readonly List<ArrowChipState> _arrows = new List<ArrowChipState>();
        private readonly List<KillLine> _feed = new List<KillLine>();
        /// <summary>
        /// Kill entries paired with the Time.unscaledTime they arrived at; BuildFeed drops those
        /// older than show plus fade time (7 s).
        /// </summary>
        private readonly List<(KillFeedEntry Entry, float At)> _kills = new List<(KillFeedEntry Entry, float At)>();
        /// <summary>
        /// HP fraction per teammate entity from the last frame its frame was Live; entries are
        /// overwritten but never removed.
        /// </summary>
        private readonly Dictionary<EntityId, float> _lastKnownHp = new Dictionary<EntityId, float>();
        /// <summary>
        /// Looks up the localized short class label under the key "class.&lt;classId&gt;.abbr".
        /// </summary>
        private readonly Func<string, string> _abbreviationOf = classId => Loc.TDyn("class." + classId + ".abbr");
        /// <summary>
        /// The session OnKill is currently subscribed to, kept so the subscription can be moved
        /// when the session changes and removed on destroy.
        /// </summary>
        private NetworkSession _feedSource;

        private void Start()
        {
            if (uiRoot == null) uiRoot = ClosedTestUiRoot.Instance;
            // Without a HUD root nothing can be attached, so the controller disables itself and
            // the views stay null.
            if (uiRoot == null || uiRoot.HudRoot == null)
            {
                Debug.LogWarning("RosterHudController: no ClosedTestUiRoot in the scene, the roster HUD stays empty.");
                // Disabling stops LateUpdate, but OnDestroy still runs and copes with the null
                // views.
                enabled = false;
                return;
            }

            LeftPortraits = new PortraitStripView("portraits-left");
            RightPortraits = new PortraitStripView("portraits-right");
            Frames = new TeammateFramesView();
            Arrows = new OffscreenArrowsView();
            Feed = new KillFeedView();
            LeftPortraits.Clicked += OnPortraitClicked;
            RightPortraits.Clicked += OnPortraitClicked;
            Frames.FrameClicked += OnFrameClicked;
            // Added in this order, so later roots such as the kill feed draw on top of earlier
            // ones.
            uiRoot.HudRoot.Add(LeftPortraits.Root);
            uiRoot.HudRoot.Add(RightPortraits.Root);
            uiRoot.HudRoot.Add(Frames.Root);
            uiRoot.HudRoot.Add(Arrows.Root);
            uiRoot.HudRoot.Add(Feed.Root);
        }

        private void OnDestroy()
        {
            // Unsubscribing keeps the session from calling back into a destroyed controller.
            if (_feedSource != null) _feedSource.KillFeedReceived -= OnKill;
            // The null checks cover the case where Start returned early and never created the
            // views.
            LeftPortraits?.Root.RemoveFromHierarchy();
            RightPortraits?.Root.RemoveFromHierarchy();
            Frames?.Root.RemoveFromHierarchy();
            Arrows?.Root.RemoveFromHierarchy();
            Feed?.Root.RemoveFromHierarchy();
        }

        private void OnPortraitClicked(int playerId) => PortraitClicked?.Invoke(playerId);

        private void OnFrameClicked(EntityId ally)
        {
            // The runner's ClickInputController is looked up on first use and cached in the field.
            if (clickInput == null && simulationRunner != null) clickInput = simulationRunner.GetComponent<ClickInputController>();
            if (clickInput != null) clickInput.HandleFrameClick(ally);
        }

        /// <summary>
        /// Unscaled time keeps the feed's fade running while the game is paused or time-scaled;
        /// BuildFeed measures age on the same clock.
        /// </summary>
        private void OnKill(KillFeedEntry entry) => _kills.Add((entry, Time.unscaledTime));

        private void LateUpdate()
        {
            if (LeftPortraits == null) return;
            // A session counts only once the runner is ready and networked; in every other case
            // the widgets are hidden.
            NetworkSession network = simulationRunner != null && simulationRunner.IsReady && simulationRunner.IsNetworked
                ? simulationRunner.Network
                : null;
            // The feed is subscribed as soon as a session exists, so no kill is missed.
            if (network != _feedSource)
            {
                // Moving the handler off the old session stops a stale session from feeding the
                // new match's kill list.
                if (_feedSource != null) _feedSource.KillFeedReceived -= OnKill;
                _feedSource = network;
                if (_feedSource != null) _feedSource.KillFeedReceived += OnKill;
            }

            // Offline the Player mode is only a placeholder, since every widget below is hidden
            // when not online.
            HudWidgets widgets = HudModeResolver.WidgetsFor(network != null ? simulationRunner.HudMode : HudMode.Player);
            bool online = network != null;
            Show(LeftPortraits.Root, online && widgets.TopBar);
            Show(RightPortraits.Root, online && widgets.TopBar);
            Show(Frames.Root, online && widgets.TeammateFrames);
            Show(Arrows.Root, online && widgets.OffscreenArrows);
            Show(Feed.Root, online && widgets.KillFeed);
            if (!online) return;

            IReadOnlyList<MatchRosterEntry> roster = simulationRunner.Roster;
            int self = simulationRunner.NetworkPlayerId;
            // Spectators get a null team, which puts team A on the left and leaves frames and
            // arrows empty.
            Team? viewerTeam = simulationRunner.IsSpectatorViewer ? (Team?)null : simulationRunner.ViewerTeam;

            BuildPortraits(roster, self, viewerTeam);
            // Portraits accept clicks only outside Player mode, where PortraitClicked is used for
            // following or jumping.
            LeftPortraits.SetClickable(simulationRunner.HudMode != HudMode.Player);
            RightPortraits.SetClickable(simulationRunner.HudMode != HudMode.Player);
            LeftPortraits.Bind(_left);
            RightPortraits.Bind(_right);

            BuildFrames(network, roster, self, viewerTeam);
            Frames.Bind(_frames);

            BuildArrows(roster, self, viewerTeam);
            Arrows.Bind(_arrows);

            BuildFeed(roster, viewerTeam);
            Feed.Bind(_feed);
        }

        private static void Show(VisualElement root, bool visible)
        {
            root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void BuildPortraits(IReadOnlyList<MatchRosterEntry> roster, int self, Team? viewerTeam)
        {
            _left.Clear();
            _right.Clear();
            // With viewer team B, team B fills the left strip; with a spectator, team A does.
            Team leftTeam = viewerTeam ?? Team.A;
            for (int i = 0; i < roster.Count; i++)
            {
                MatchRosterEntry entry = roster[i];
                var state = new PortraitState(entry.PlayerId, NameLabel.Display(entry), _abbreviationOf(entry.ClassId),
                    entry.ClassId, entry.Sex, SideRelations.Of(entry.Team, viewerTeam), entry.Alive, entry.Connected,
                    entry.PlayerId == self);
                (entry.Team == leftTeam ? _left : _right).Add(state);
            }
        }

        /// <summary>
        /// Teammates only (never yourself): the ally vitals the server sends win; otherwise the
        /// snapshot when the teammate is in view; otherwise the last HP seen.
        /// </summary>
        private void BuildFrames(NetworkSession network, IReadOnlyList<MatchRosterEntry> roster, int self, Team? viewerTeam)
        {
            _frames.Clear();
            if (!viewerTeam.HasValue) return;
            for (int i = 0; i < roster.Count; i++)
            {
                MatchRosterEntry entry = roster[i];
                // The viewer and every player on another team are skipped.
                if (entry.PlayerId == self || entry.Team != viewerTeam.Value) continue;

                TeammateFrameKind kind;
                float hp;
                if (network.AllyVitals.TryGetValue(entry.EntityId, out AllyVitalsEntry vitals))
                {
                    kind = vitals.IsDead ? TeammateFrameKind.Down : TeammateFrameKind.Live;
                    // Server vitals give a fraction such as 250 / 500 = 0.5; a MaxHp of 0 yields 0
                    // rather than a division by zero.
                    hp = vitals.MaxHp > 0 ? (float)vitals.Hp / vitals.MaxHp : 0f;
                }
                else if (simulationRunner.TryGetEntitySnapshot(entry.EntityId, out EntitySnapshot snapshot))
                {
                    kind = snapshot.IsDead ? TeammateFrameKind.Down : snapshot.HasHp ? TeammateFrameKind.Live : TeammateFrameKind.HpHidden;
                    // -1 marks an unknown HP, used when the snapshot hides HP or has no usable
                    // maximum.
                    hp = snapshot.HasHp && snapshot.MaxHp > 0 ? (float)snapshot.CurrentHp / snapshot.MaxHp : -1f;
                }
                else
                {
                    kind = TeammateFrameKind.LastKnown;
                    // A teammate never seen Live has no cache entry and also gets -1.
                    hp = _lastKnownHp.TryGetValue(entry.EntityId, out float known) ? known : -1f;
                }
                // The roster's Alive flag overrides every source, so a dead player always shows as
                // Down.
                if (!entry.Alive) kind = TeammateFrameKind.Down;
                // Only Live values are cached, so a Down or hidden frame never overwrites the last
                // real HP.
                if (kind == TeammateFrameKind.Live) _lastKnownHp[entry.EntityId] = hp;

                _frames.Add(new TeammateFrameState(entry.EntityId, NameLabel.Display(entry), _abbreviationOf(entry.ClassId),
                    entry.ClassId, entry.Sex, entry.Connected, kind, hp));
            }
        }

        /// <summary>One chip per living teammate whose body is off the screen, pinned to the border in
        /// the teammate's direction.</summary>
        private void BuildArrows(IReadOnlyList<MatchRosterEntry> roster, int self, Team? viewerTeam)
        {
            _arrows.Clear();
            if (!viewerTeam.HasValue) return;
            // While no rig is found, this scene search repeats every frame.
            if (cameraRig == null) cameraRig = FindAnyObjectByType<CameraRigController>();
            Camera camera = cameraRig != null && cameraRig.rig != null ? cameraRig.rig : Camera.main;
            if (camera == null) return;

            float width = Screen.width;
            float height = Screen.height;
            var centre = new Vector2(width * 0.5f, height * 0.5f);
            for (int i = 0; i < roster.Count; i++)
            {
                MatchRosterEntry entry = roster[i];
                if (entry.PlayerId == self || entry.Team != viewerTeam.Value || !entry.Alive) continue;
                if (!simulationRunner.TryGetRenderPosition(entry.EntityId, out Vec2 position)) continue;

                Vector3 screen = camera.WorldToScreenPoint(
                    GridWorldMapping.CellPositionToWorld(position, simulationRunner.SampleTerrainHeight(position)));
                // A teammate in front of the camera and inside the screen rectangle needs no
                // arrow.
                if (screen.z > 0f && screen.x >= 0f && screen.x <= width && screen.y >= 0f && screen.y <= height) continue;

                // Panel space runs y down; a point behind the camera projects mirrored.
                var direction = new Vector2(screen.x, height - screen.y) - centre;
                if (screen.z < 0f) direction = -direction;
                // A projection on the exact centre has no direction to point in.
                if (direction.sqrMagnitude < 1e-6f) continue;
                // Reach scales the direction until it meets the inset border. On 1920x1080 the
                // centre is (960, 540); direction (1200, -300) gives x reach 932 / 1200 ≈ 0.777
                // and y reach 512 / 300 ≈ 1.707, so the smaller one places the chip at about
                // (1892, 307).
                float reach = Mathf.Min(
                    Mathf.Abs(direction.x) > 1e-4f ? (centre.x - ArrowInsetPx) / Mathf.Abs(direction.x) : float.MaxValue,
                    Mathf.Abs(direction.y) > 1e-4f ? (centre.y - ArrowInsetPx) / Mathf.Abs(direction.y) : float.MaxValue);
                Vector2 at = centre + direction * reach;
                // The angle is in degrees in panel space with y down; the example above gives
                // about -14°.
                var placement = new ArrowPlacement(at.x, at.y, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);
                _arrows.Add(new ArrowChipState(entry.PlayerId, placement, NameLabel.Display(entry)));
            }
        }

        /// <summary>The newest kills first, at most <see cref="FeedLineCount"/>, each fading out after
        /// <see cref="FeedShowSeconds"/>.</summary>
        private void BuildFeed(IReadOnlyList<MatchRosterEntry> roster, Team? viewerTeam)
        {
            float now = Time.unscaledTime;
            // A kill older than FeedShowSeconds + FeedFadeSeconds, 7 s, is dropped from the
            // buffer.
            _kills.RemoveAll(k => now - k.At > FeedShowSeconds + FeedFadeSeconds);
            _feed.Clear();
            // OnKill appends, so walking from the end gives newest first and stops once
            // FeedLineCount lines exist.
            for (int i = _kills.Count - 1; i >= 0 && _feed.Count < FeedLineCount; i--)
            {
                KillFeedEntry kill = _kills[i].Entry;
                float age = now - _kills[i].At;
                // Alpha stays 1 for six seconds and then falls linearly; at age 6.4 s it is 1 -
                // 0.4 / 1 = 0.6.
                float alpha = age <= FeedShowSeconds ? 1f : 1f - (age - FeedShowSeconds) / FeedFadeSeconds;

                // Players missing from the roster still get a line, named by NameOf's fallback.
                MatchRosterEntry? victim = Find(roster, kill.VictimPlayerId);
                MatchRosterEntry? killer = kill.KillerPlayerId.HasValue ? Find(roster, kill.KillerPlayerId.Value) : null;
                string skillId = kill.SkillId;
                // An empty skill id or the plain attack id shows no skill text; any other id uses
                // the localized short name.
                string skill = string.IsNullOrEmpty(skillId) || skillId == KillFeedEntry.AttackSkillId
                    ? ""
                    : Loc.TDyn("skill." + skillId + ".short");
                // When the killer or victim is not in the roster, that side is treated as Enemy.
                _feed.Add(new KillLine(
                    kill.KillerPlayerId.HasValue,
                    kill.KillerPlayerId.HasValue ? NameOf(killer, kill.KillerPlayerId.Value) : "",
                    killer?.ClassId,
                    killer.HasValue ? SideRelations.Of(killer.Value.Team, viewerTeam) : SideRelation.Enemy,
                    skillId,
                    skill,
                    NameOf(victim, kill.VictimPlayerId),
                    victim.HasValue ? SideRelations.Of(victim.Value.Team, viewerTeam) : SideRelation.Enemy,
                    kill.AssistCount,
                    alpha));
            }
        }

        /// <summary>
        /// Linear search returning the first entry with that id, or null when none matches.
        /// </summary>
        private static MatchRosterEntry? Find(IReadOnlyList<MatchRosterEntry> roster, int playerId)
        {
            for (int i = 0; i < roster.Count; i++)
            {
                if (roster[i].PlayerId == playerId) return roster[i];
            }
            return null;
        }

        /// <summary>
        /// Falls back to the default nickname generated from the player id.
        /// </summary>
        private static string NameOf(MatchRosterEntry? entry, int playerId) =>
            entry.HasValue ? NameLabel.Display(entry.Value) : NicknameRules.DefaultFor(playerId);
    }
}
