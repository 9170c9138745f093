using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Match;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Derives the presentation HUD mode (<see cref="HudModeResolver"/>) from
    /// the runner's solved viewer role each frame, shows the client-local mode
    /// label, and handles the roster click / arrow / digit interactions that
    /// retarget spectator views. The skill bar, own frame, potions and
    /// offscreen arrows are never instantiated in dead/spectator mode.
    /// </summary>
    public sealed class ViewerModeController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public ClosedTestUiRoot uiRoot;

        [Tooltip("Assigned by the editor scene-builder script. Source of the portrait click and the portrait order.")]
        public RosterHudController rosterHud;

        [Tooltip("Assigned by the editor scene-builder script. Found at runtime when empty.")]
        public CameraRigController cameraRig;

        public ModeLabelView Label { get; private set; }
        public DeathCardView DeathCard { get; private set; }
        public HudMode Mode { get; private set; }
        public ModeLabelState CurrentLabel { get; private set; } = ModeLabelState.Hidden;

        private HudMode _previousMode;
        private float _nextHudSearch;
        /// <summary>
        /// Starts well in the past so Alpha() returns 0 before any death has been recorded.
        /// </summary>
        private float _diedAt = -100f;
        private ClosedTestHudController _hud;
        private bool _subscribed;

        private void Start()
        {
            if (uiRoot == null) uiRoot = ClosedTestUiRoot.Instance;
            if (uiRoot == null || uiRoot.HudRoot == null)
            {
                Debug.LogWarning("ViewerModeController: no ClosedTestUiRoot in the scene, the mode label stays empty.");
                enabled = false;
                return;
            }
            Label = new ModeLabelView();
            uiRoot.HudRoot.Add(Label.Root);
            DeathCard = new DeathCardView();
            uiRoot.HudRoot.Add(DeathCard.Root);
        }

        private void OnDestroy()
        {
            // The unsubscribe is guarded by _subscribed because the subscription is made lazily in
            // LateUpdate.
            if (_subscribed && rosterHud != null) rosterHud.PortraitClicked -= OnPortraitClicked;
        }

        private void LateUpdate()
        {
            if (Label == null) return;
            // Subscribed here rather than in Start, so a roster assigned after Start is still
            // picked up.
            if (!_subscribed && rosterHud != null)
            {
                rosterHud.PortraitClicked += OnPortraitClicked;
                _subscribed = true;
            }
            if (simulationRunner == null || !simulationRunner.IsReady)
            {
                // While the runner is not ready, reset to Player so a later death starts a fresh
                // card timer.
                Mode = HudMode.Player;
                _previousMode = HudMode.Player;
                DeathCard.Bind(0f, finalRound: false);
                CurrentLabel = ModeLabelState.Hidden;
                Label.Bind(CurrentLabel);
                return;
            }
            Mode = simulationRunner.HudMode;
            // Only the Player→DeadFollower transition stamps the time. Spectator→DeadFollower
            // keeps the old stamp, so no card shows then.
            if (Mode == HudMode.DeadFollower && _previousMode == HudMode.Player) _diedAt = Time.unscaledTime;
            _previousMode = Mode;
            // The HUD lookup is retried at most once per second of unscaled time, because
            // FindAnyObjectByType is a scene scan.
            if (_hud == null && Time.unscaledTime >= _nextHudSearch)
            {
                _hud = FindAnyObjectByType<ClosedTestHudController>();
                _nextHudSearch = Time.unscaledTime + 1f;
            }
            // With no HUD found, the card is allowed by default.
            bool cardAllowed = _hud == null || DeathCardModel.Allowed(_hud.Mode, _hud.CurrentBanner.Kind);
            DeathCard.Bind(
                Mode == HudMode.DeadFollower && cardAllowed && !PrepUiController.PanelActive
                    ? DeathCardModel.Alpha(Time.unscaledTime - _diedAt)
                    : 0f,
                finalRound: _hud != null && DeathCardModel.IsFinalRound(_hud.CurrentView.RoundNumber));
            var network = simulationRunner.Network;
            CurrentLabel = ModeLabelModel.Compute(Mode, network?.FollowedEntityId, simulationRunner.Roster, _abbreviationOf);
            if (_hud != null)
            {
                var view = _hud.CurrentView;
                // Once there is a match winner, the label is hidden regardless of mode.
                if (view.MatchWinner.HasValue) CurrentLabel = ModeLabelState.Hidden;
            }
            if (PrepUiController.PanelActive) CurrentLabel = ModeLabelState.Hidden;
            Label.Bind(CurrentLabel);
            // The label updates before this early return. Only the hotkeys are suppressed while
            // typing.
            if (DebugUiKit.IsTypingInField() || LocalProfile.InputCaptureActive) return;
            if (Mode == HudMode.DeadFollower)
            {
                if (Input.GetKeyDown(KeyCode.LeftArrow)) CycleFollow(-1);
                else if (Input.GetKeyDown(KeyCode.RightArrow)) CycleFollow(1);
            }
            else if (Mode == HudMode.Spectator)
            {
                for (int i = 0; i < JumpKeys.Length; i++)
                    if (Input.GetKeyDown(JumpKeys[i])) JumpToKeyIndex(i);
            }
        }

        private void CycleFollow(int direction)
        {
            var network = simulationRunner.Network;
            if (network == null) return;
            var next = FollowCycleModel.Cycle(simulationRunner.Roster, simulationRunner.ViewerTeam, simulationRunner.NetworkPlayerId, network.FollowedEntityId, direction);
            // Nothing is sent when the target is unchanged, so repeated presses with a single ally
            // make no network traffic.
            if (next.HasValue && !next.Equals(network.FollowedEntityId)) network.SubmitSetFollowTarget(next.Value);
        }

        private void OnPortraitClicked(int playerId)
        {
            if (simulationRunner == null || !simulationRunner.IsReady) return;
            var network = simulationRunner.Network;
            if (Mode == HudMode.DeadFollower && network != null)
            {
                var target = FollowCycleModel.FromPortrait(simulationRunner.Roster, simulationRunner.ViewerTeam, simulationRunner.NetworkPlayerId, playerId);
                if (target.HasValue && !target.Equals(network.FollowedEntityId)) network.SubmitSetFollowTarget(target.Value);
            }
            else if (Mode == HudMode.Spectator)
            {
                var roster = simulationRunner.Roster;
                for (int i = 0; i < roster.Count; i++)
                {
                    // Spectators jump the camera locally and never submit a follow target.
                    if (roster[i].PlayerId == playerId) { JumpTo(roster[i].EntityId); break; }
                }
            }
        }

        private void JumpToKeyIndex(int keyIndex)
        {
            if (rosterHud == null) return;
            var target = SpectatorJumpModel.Resolve(rosterHud.LeftPortraitStates, rosterHud.RightPortraitStates, simulationRunner.Roster, keyIndex);
            if (target.HasValue) JumpTo(target.Value);
        }

        /// <summary>Client-local camera focus move — never a network or
        /// determinism path (Distributed Match Session spectator contract).</summary>
        public void JumpTo(EntityId entity)
        {
            if (cameraRig == null) cameraRig = FindAnyObjectByType<CameraRigController>();
            // A missing rig or arena turns this into a silent no-op.
            if (cameraRig == null || simulationRunner.Arena == null) return;
            if (!simulationRunner.TryGetRenderPosition(entity, out var cell)) return;
            // The bounds passed are the maximum cell indices, not the sizes.
            cameraRig.FocusOnCell(new Vector2(cell.X, cell.Y), simulationRunner.Arena.Width - 1, simulationRunner.Arena.Height - 1);
        }

        /// <summary>
        /// The abbreviation comes from a localization key of the form class.&lt;id&gt;.abbr.
        /// </summary>
        private readonly Func<string, string> _abbreviationOf = classId => Loc.TDyn("class." + classId + ".abbr");

        // 1-5 left portraits left→right, 6-0 right portraits left→right.
        private static readonly KeyCode[] JumpKeys =
        {
            KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
            KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0,
        };
    }

    /// <summary>Which HUD surfaces exist in a presentation mode. Elements that
    /// do not exist are never instantiated, so none of their per-frame work
    /// (icon/short-name/status hashing, skill-bar tweens) runs.</summary>
    public readonly struct HudWidgets
    {
        public readonly bool TopBar;
        public readonly bool KillFeed;
        public readonly bool Chat;
        public readonly bool SkillBar;
        public readonly bool OwnFrame;
        public readonly bool Potions;
        public readonly bool TeammateFrames;
        public readonly bool OffscreenArrows;
        public readonly bool ModeLabel;

        public HudWidgets(bool skillBar, bool ownFrame, bool potions, bool teammateFrames, bool offscreenArrows, bool modeLabel)
        {
            TopBar = true;
            KillFeed = true;
            Chat = true;
            SkillBar = skillBar;
            OwnFrame = ownFrame;
            Potions = potions;
            TeammateFrames = teammateFrames;
            OffscreenArrows = offscreenArrows;
            ModeLabel = modeLabel;
        }
    }

    /// <summary>Pure: Distributed Match Session presentation-mode derivation
    /// from the solved viewer role (Zalrotro.Server.Net.Protocol.ViewerRole).
    /// UI mode is authoritative only while networked.</summary>
    public static class HudModeResolver
    {
        public static HudMode Resolve(bool networked, ViewerRole role)
        {
            if (!networked) return HudMode.Player;
            return role switch
            {
                ViewerRole.DeadFollower => HudMode.DeadFollower,
                ViewerRole.Spectator or ViewerRole.Observer or ViewerRole.Replay => HudMode.Spectator,
                _ => HudMode.Player,
            };
        }

        /// Authorized viewers keep their signed team. Otherwise the followed
        /// entity's team, or the default team when there is none.
        public static Team ResolveTeam(bool networked, ViewerRole role, Team handshakeTeam, Team? entityTeam)
        {
            // `is A or B` binds as one pattern, so this reads networked && (Player or
            // DeadFollower).
            if (networked && role is ViewerRole.Player or ViewerRole.DeadFollower) return handshakeTeam;
            // With no entity team, this falls back to default(Team).
            return entityTeam.GetValueOrDefault();
        }

        public static HudWidgets WidgetsFor(HudMode mode) => mode switch
        {
            HudMode.DeadFollower => new HudWidgets(skillBar: false, ownFrame: false, potions: false, teammateFrames: true, offscreenArrows: false, modeLabel: true),
            HudMode.Spectator => new HudWidgets(skillBar: false, ownFrame: false, potions: false, teammateFrames: false, offscreenArrows: false, modeLabel: true),
            _ => new HudWidgets(skillBar: true, ownFrame: true, potions: true, teammateFrames: true, offscreenArrows: true, modeLabel: false),
        };

        public static bool CanIssueCommands(HudMode mode) => mode == HudMode.Player;
    }

    /// Pure: the client-local mode label content, or hidden.
    public readonly struct ModeLabelState
    {
        public readonly bool Visible;
        public readonly bool IsSpectating;
        public readonly string Name;
        public readonly string ClassAbbreviation;

        public ModeLabelState(bool visible, bool isSpectating, string name, string classAbbreviation)
        {
            Visible = visible;
            IsSpectating = isSpectating;
            Name = name ?? "";
            ClassAbbreviation = classAbbreviation ?? "";
        }

        public static ModeLabelState Hidden => new ModeLabelState(false, false, "", "");
    }

    public static class ModeLabelModel
    {
        /// <param name="followed">The client's own local selection
        /// (SimulationNetworkSession.FollowedEntityId). Resolved against the
        /// match roster for a "Name / Class" label; the bare status shows when
        /// there is no selection or it is not on the roster.</param>
        public static ModeLabelState Compute(HudMode mode, EntityId? followed, IReadOnlyList<MatchRosterEntry> roster, Func<string, string> abbreviationOf)
        {
            if (mode == HudMode.Spectator)
                return new ModeLabelState(true, true, "", "");
            if (mode != HudMode.DeadFollower) return ModeLabelState.Hidden;
            if (followed.HasValue)
            {
                for (int i = 0; i < roster.Count; i++)
                {
                    var entry = roster[i];
                    if (entry.EntityId.Equals(followed.Value))
                        return new ModeLabelState(true, false, NameLabel.Display(roster[i]), abbreviationOf(roster[i].ClassId));
                }
            }
            return new ModeLabelState(true, false, "", "");
        }
    }

    /// Pure: the death card shown after the viewer dies.
    public static class DeathCardModel
    {
        public const float ShowSeconds = 3f;
        public const float FadeSeconds = 0.5f;

        /// Only shown in the competitive mode; round and match banners take
        /// precedence.
        public static bool Allowed(MatchMode mode, BannerKind banner)
        {
            return mode == MatchMode.Standard
                && banner != BannerKind.RoundWon && banner != BannerKind.RoundLost
                && banner != BannerKind.TeamWinsRound && banner != BannerKind.SuddenDeath
                && banner != BannerKind.MatchEnd;
        }

        /// <summary>
        /// Rounds are checked as three or more, so a fourth round also counts as final.
        /// </summary>
        public static bool IsFinalRound(int roundNumber) => roundNumber >= 3;

        /// 3s total, fading linearly to 0 over the last 0.5s.
        public static float Alpha(float sinceDeathSeconds)
        {
            // A negative elapsed time, from an unset or future stamp, hides the card.
            if (sinceDeathSeconds < 0f || sinceDeathSeconds >= ShowSeconds) return 0f;
            float remaining = ShowSeconds - sinceDeathSeconds;
            // For example, 2.75s after death gives 0.25 / 0.5 = 0.5 alpha.
            return remaining >= FadeSeconds ? 1f : remaining / FadeSeconds;
        }
    }

    /// Pure: dead-state player cycle order over the live roster.
    public static class FollowCycleModel
    {
        /// Living allies sorted by network player id; wraps at both ends, never
        /// targets the viewer, skips dead and disconnected players, and falls
        /// back to the cycle start when the current selection is nothing or stale.
        public static EntityId? Cycle(IReadOnlyList<MatchRosterEntry> roster, Team team, int selfPlayerId, EntityId? current, int direction)
        {
            var cycle = new List<MatchRosterEntry>();
            for (int i = 0; i < roster.Count; i++)
            {
                var entry = roster[i];
                if (entry.Team == team && entry.PlayerId != selfPlayerId && entry.Alive && entry.Connected) cycle.Add(entry);
            }
            if (cycle.Count == 0) return null;
            cycle.Sort((a, b) => a.PlayerId.CompareTo(b.PlayerId));
            int currentIndex = -1;
            if (current.HasValue)
            {
                for (int i = 0; i < cycle.Count; i++)
                {
                    if (cycle[i].EntityId.Equals(current.Value)) { currentIndex = i; break; }
                }
            }
            // A stale or absent selection goes to the first entry going forward and to the last
            // going backward.
            if (currentIndex < 0) return cycle[direction >= 0 ? 0 : cycle.Count - 1].EntityId;
            int step = direction >= 0 ? 1 : -1;
            // The double modulo keeps the result non-negative. For example (0 - 1) % 3 = -1, then
            // (-1 + 3) % 3 = 2.
            return cycle[((currentIndex + step) % cycle.Count + cycle.Count) % cycle.Count].EntityId;
        }

        /// Portrait click target: a living connected ally other than the
        /// viewer; null otherwise.
        public static EntityId? FromPortrait(IReadOnlyList<MatchRosterEntry> roster, Team team, int selfPlayerId, int clickedPlayerId)
        {
            for (int i = 0; i < roster.Count; i++)
            {
                var entry = roster[i];
                if (entry.PlayerId == clickedPlayerId)
                {
                    if (entry.Team != team || entry.PlayerId == selfPlayerId || !entry.Alive || !entry.Connected) return null;
                    return entry.EntityId;
                }
            }
            return null;
        }
    }

    /// Pure: spectator jump-key target selection.
    public static class SpectatorJumpModel
    {
        /// Keys 1-0 pick a spectated entity as a camera focus point.
        /// 1-5 = left portraits left→right, 6-0 = right portraits — the
        /// display-space order of RosterHudController.LeftSlots/RightSlots.
        public static EntityId? Resolve(IReadOnlyList<PortraitState> left, IReadOnlyList<PortraitState> right, IReadOnlyList<MatchRosterEntry> roster, int keyIndex)
        {
            if (keyIndex < 0 || keyIndex > 9) return null;
            PortraitState state;
            // The left list is indexed directly when it holds more than five portraits. Otherwise
            // indices past its count fall through to the right side.
            if (keyIndex < left.Count) state = left[keyIndex];
            else
            {
                int rightIndex = keyIndex - 5;
                // Keys 1-5 beyond the left count return null instead of reaching into the right
                // list.
                if (keyIndex < 5 || rightIndex >= right.Count) return null;
                state = right[rightIndex];
            }
            for (int i = 0; i < roster.Count; i++)
            {
                if (roster[i].PlayerId == state.PlayerId) return roster[i].EntityId;
            }
            return null;
        }
    }

    /// Pure: spectator free-camera movement.
    public static class SpectatorCameraModel
    {
        /// Clamp inset (CameraRigController clamps with it too); any
        /// client-local free camera keeps at least this much arena visible.
        public const float FreeCameraInsetCells = 8f;

        public const float BaseSpeedCellsPerSecond = 30f;

        /// <summary>Client-local spectator free camera (Distributed Match
        /// Session: never a command, replay, or combat-state mutation).
        /// Right/up are -1..1 axis values; the result is world-cell meters
        /// along the current yaw, speed-scaled so far zoom-out still crosses
        /// the arena in a few seconds.</summary>
        public static void Move(float inputRight, float inputUp, float yawDegrees, float distanceCells, float deltaSeconds, out float dx, out float dy)
        {
            // Input is normalised so diagonal movement is no faster than straight movement.
            float magnitude = (float)Math.Sqrt(inputRight * inputRight + inputUp * inputUp);
            if (magnitude < 0.0001f || deltaSeconds <= 0f)
            {
                dx = 0f;
                dy = 0f;
                return;
            }
            inputRight /= magnitude;
            inputUp /= magnitude;
            float yaw = yawDegrees * Mathf.Deg2Rad;
            float sin = (float)Math.Sin(yaw);
            float cos = (float)Math.Cos(yaw);
            // Rotates the input by the yaw so "up" follows the camera heading.
            float right = inputRight * cos + inputUp * sin;
            float up = -inputRight * sin + inputUp * cos;
            // Speed scales with zoom distance relative to 80 cells, with a floor of 0.25. At 160
            // cells the camera moves 60 cells/s; at 10 cells it moves 7.5 cells/s.
            float speedScale = Math.Max(0.25f, distanceCells / DefaultDistanceCells);
            float speed = BaseSpeedCellsPerSecond * speedScale * deltaSeconds;
            dx = right * speed;
            dy = up * speed;
        }

        public const float DefaultDistanceCells = 80f;

        /// Edge-pan detector for the HUD spectator camera: returns the unit
        /// direction the cursor is pushing against (right/up in -1..1) when it
        /// sits within EdgePanMarginPixels of the screen border, else zero.
        /// Corner pushes combine into a diagonal; outside the window the
        /// detector stays idle.
        public const float EdgePanMarginPixels = 8f;
        public static void EdgePan(float pointerX, float pointerY, float screenWidth, float screenHeight, out float right, out float up)
        {
            right = 0f;
            up = 0f;
            // A pointer exactly on the border still counts as inside.
            if (pointerX < 0f || pointerY < 0f || pointerX > screenWidth || pointerY > screenHeight) return;
            if (pointerX <= EdgePanMarginPixels) right = -1f;
            else if (pointerX >= screenWidth - EdgePanMarginPixels) right = 1f;
            if (pointerY <= EdgePanMarginPixels) up = -1f;
            else if (pointerY >= screenHeight - EdgePanMarginPixels) up = 1f;
        }

        /// Clamp a free spectator camera's focus point inside the arena world
        /// rectangle ([0,W]x[0,H], shrunk by the inset up to a quarter of each
        /// side). Keeps a custom camera from drifting off-arena.
        public static void ClampToArena(ref float x, ref float y, float arenaWidthCells, float arenaHeightCells, float insetCells = 0f)
        {
            // The inset is capped at a quarter of each side. A 20-cell arena caps it at 5, leaving
            // a valid range of [5, 15].
            float insetX = Math.Min(insetCells, arenaWidthCells * 0.25f);
            float insetY = Math.Min(insetCells, arenaHeightCells * 0.25f);
            x = Math.Min(Math.Max(x, insetX), arenaWidthCells - insetX);
            y = Math.Min(Math.Max(y, insetY), arenaHeightCells - insetY);
        }
    }
}
