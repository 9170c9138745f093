using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.DesignData;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>The pointer→wire read of the quick ping gesture — Alt+LMB = one quick ping, Alt+drag/hold/release = the
    /// wheel. The pure decisions (gesture resolution, who-the-cell-is-over) live in Zalrotro.Simulation.RoundFlow.QuickPing; this class
    /// only reads the screen and the terrain.</summary>
    public sealed class PingController : MonoBehaviour
    {
        /// <summary>Pointer travel (pixels) after which a held ping gesture opens the wheel.</summary>
        public const float DragThresholdPixels = 14f;

        /// <summary>The wiring of record is the editor scene-builder script. <see cref="ClosedTestUiRoot.Instance"/> is the fallback.</summary>
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// When this is null, Start falls back to ClosedTestUiRoot.Instance.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script.")]
        public ClosedTestUiRoot uiRoot;

        /// <summary>Live ping markers.</summary>
        public PingMarkerModel Markers { get; } = new PingMarkerModel();

        /// <summary>The ping key is a PER-CLASS binding — the class of the local player's entity is looked up in <see cref="LocalProfile"/>'s keymap.</summary>
        public static KeyCode PingKey => LocalProfile.KeyFor(LocalProfile.CurrentClassId, "ping", KeyCode.LeftAlt);

        public PingWheelView Wheel { get; private set; }
        public PingMarkerView MarkerView { get; private set; }

        public static bool IsPingKeyHeld => Input.GetKey(PingKey);

        /// <summary>True while a gesture is in progress (the pointer is down) — used by the kill-switch Escape test.</summary>
        public bool GestureActive => _pressing;

        /// <summary>True only on the frame the in-progress ping gesture was cancelled by the kill-switch escape, AFTER the ping
        /// controller's Update has run — so the escape can be "owned" by the ping layer and Esc then does not top up the pause pool
        /// (the escape poller reads this because play-mode / HUD-hidden Esc otherwise feeds the pool). Self-invalidating: a frame
        /// EARLIER than the current one can never answer true.</summary>
        public bool EscEndedGestureThisFrame => _escFrame == Time.frameCount;

        private readonly List<PingMarkerState> _live = new List<PingMarkerState>();
        private readonly List<(PingKind Kind, string Label, Vector2 Pos)> _items = new List<(PingKind Kind, string Label, Vector2 Pos)>();
        private NetworkSession _subscribedTo;
        private int _escFrame = -1;

        private void Start()
        {
            // With no UI roots the component disables itself, so Update never runs and Wheel stays
            // null.
            if (uiRoot == null) uiRoot = ClosedTestUiRoot.Instance;
            if (uiRoot == null || uiRoot.HudRoot == null || uiRoot.OverlayRoot == null)
            {
                Debug.LogWarning("PingController: no ClosedTestUiRoot in the scene, pings stay off.");
                enabled = false;
                return;
            }

            MarkerView = new PingMarkerView();
            Wheel = new PingWheelView();
            uiRoot.HudRoot.Add(MarkerView.Root);
            uiRoot.OverlayRoot.Add(Wheel.Root);
        }

        private void OnDestroy()
        {
            Unsubscribe();
        }

        private void Unsubscribe()
        {
            if (_subscribedTo != null)
            {
                _subscribedTo.PingShownReceived -= OnPingShown;
            }

            _subscribedTo = null;
        }

        /// <summary>The localized word for a ping kind.</summary>
        public static string KindWord(PingKind kind)
        {
            return kind switch
            {
                PingKind.Go => Loc.T("ping.go"),
                PingKind.Attack => Loc.T("ping.attack"),
                PingKind.Help => Loc.T("ping.help"),
                _ => Loc.T("ping.careful"),
            };
        }

        /// <summary>A live ping badge for a player (the scoreboard's, PRD §3.2) — true with the соклановец's live badge word.</summary>
        public bool TryGetBadge(int playerId, out string badge)
        {
            badge = "";
            // Liveness uses the unscaled clock, the same one the markers were stamped with in
            // OnPingShown.
            if (!Markers.TryGetLive(playerId, Time.unscaledTimeAsDouble, out PingMarkerState state)) return false;
            badge = BadgeWord(state.Kind);
            return true;
        }

        /// <summary>The LIVE ping KIND of a player, for the HUD's targeting screen-space mark (a help ping over a соклановец
        /// shows ❣, PRD §5/§8.3). Same liveness window as <see cref="TryGetBadge"/>.</summary>
        public bool TryGetBadgeKind(int playerId, out PingKind kind)
        {
            kind = PingKind.Go;
            if (!Markers.TryGetLive(playerId, Time.unscaledTimeAsDouble, out PingMarkerState state)) return false;
            kind = state.Kind;
            return true;
        }

        private static string BadgeWord(PingKind kind)
        {
            return kind switch
            {
                PingKind.Go => Loc.T("ping.badge.go"),
                PingKind.Attack => Loc.T("ping.badge.attack"),
                PingKind.Help => Loc.T("ping.badge.help"),
                _ => Loc.T("ping.badge.careful"),
            };
        }

        private void OnPingShown(PingShownEntry ping)
        {
            string sender = RosterNames.Of(simulationRunner != null ? simulationRunner.Roster : null, ping.SenderPlayerId);
            string label = Loc.T("ping.marker", ("kind", KindWord(ping.Kind)), ("name", sender));
            // Markers are stamped with unscaled time, so they keep ageing while the game is
            // paused.
            Markers.Add(new PingMarkerState(ping.SenderPlayerId, ping.Kind, ping.Cell, ping.Entity, label, Time.unscaledTimeAsDouble));

            // Someone else's ping plays a sound.
            if (!(simulationRunner != null && simulationRunner.Network != null && simulationRunner.Network.LocalPlayerId == ping.SenderPlayerId))
            {
                UiSound.Play(UiSoundEvent.Ping);
            }
        }

        /// <summary>The ping applies in a live multiplayer transport (spectators too — PRD §5.4) and the closed-test lobby — NOT the solo
        /// host, where there is nothing to mark (PRD §3.4).</summary>
        private bool Online =>
            simulationRunner != null && simulationRunner.IsReady && simulationRunner.IsNetworked && simulationRunner.Network != null;

        private static bool CanPing(ViewerRole role)
        {
            return role == ViewerRole.Player || role == ViewerRole.Spectator;
        }

        private void Update()
        {
            // Wheel is null only when Start disabled the controller, so this guards the views used
            // below.
            if (Wheel == null) return;

            if (!Online)
            {
                // Leaving online mode drops the subscription, any open gesture and all markers,
                // and binds an empty list.
                Unsubscribe();
                EndGesture();
                Markers.Clear();
                MarkerView.Bind(System.Array.Empty<(PingKind Kind, string Label, Vector2 Pos)>());
                return;
            }

            // A new session object swaps the subscription and drops markers left from the old
            // session.
            if (!ReferenceEquals(_subscribedTo, simulationRunner.Network))
            {
                Unsubscribe();
                _subscribedTo = simulationRunner.Network;
                _subscribedTo.PingShownReceived += OnPingShown;
                Markers.Clear();
            }

            if (CanPing(simulationRunner.Network.Role))
            {
                HandleInput();
            }
            else
            {
                EndGesture();
            }

            UpdateMarkers();
        }

        private void HandleInput()
        {
            if (!_pressing)
            {
                // A gesture begins only on the press frame with the ping key held, and never while
                // typing in a text field.
                if (!Input.GetMouseButtonDown(0) || !Input.GetKey(PingKey) || DebugUiKit.IsTypingInField())
                {
                    return;
                }

                // A modifier-click over a pickable UI element (chat input, modal, dialog, full screen) is not a ping
                // (UiToolkitFocus.IsPointerOverPickableElement, the shared classification).
                if (UiToolkitFocus.IsPointerOverPickableElement(Input.mousePosition))
                {
                    return;
                }

                BeginGesture();
                return;
            }

            // Esc is checked before the release, so a cancel on the same frame as the release
            // sends nothing.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // A kill-switch escape CANCELS the ping — no quick ping, no wheel (PRD §5.4).
                _escFrame = Time.frameCount;
                EndGesture();
                return;
            }

            var screen = (Vector2)Input.mousePosition;
            // Once the pointer moves past 14 px the wheel stays open, even if it moves back.
            if (!_wheelOpen && (screen - _downScreen).magnitude > DragThresholdPixels)
            {
                _wheelOpen = true;
                Wheel.Open(_downPanel);
            }

            if (_wheelOpen)
            {
                Wheel.Highlight(WedgeUnderPointer());
            }

            if (Input.GetMouseButtonUp(0))
            {
                if (_wheelOpen)
                {
                    PingKind? kind = WedgeUnderPointer();
                    // Releasing outside a wedge sends nothing.
                    if (kind.HasValue) Send(kind.Value);
                }
                else
                {
                    // A release without a drag is a quick ping, whose kind is taken from the
                    // cell's occupant.
                    Send(null);
                }

                EndGesture();
            }
        }

        private bool _pressing;
        private bool _wheelOpen;
        private Vector2 _downScreen;
        private Vector2 _downPanel;
        private Cell _downCell;
        private bool _downHasCell;
        private Camera _camera;

        private void BeginGesture()
        {
            _pressing = true;
            _wheelOpen = false;
            _downScreen = Input.mousePosition;
            _downPanel = ScreenToPanel(_downScreen);
            // A missing camera or a missed ground hit leaves no cell, so the release sends
            // nothing.
            _downHasCell = false;

            if (_camera == null) _camera = Camera.main;
            if (_camera == null) return;

            if (TerrainPicker.TryPickGroundPoint(_camera.ScreenPointToRay(Input.mousePosition), simulationRunner.Terrain, out Vector3 point))
            {
                _downCell = GridWorldMapping.WorldToCell(point);
                _downHasCell = true;
            }
        }

        private void EndGesture()
        {
            _pressing = false;
            _wheelOpen = false;
            if (Wheel != null) Wheel.Close();
        }

        private Vector2 ScreenToPanel(Vector2 screen)
        {
            IPanel panel = uiRoot.OverlayRoot.panel;
            // Screen y grows upward and panel y downward, so it is flipped; with no panel the
            // flipped screen position is used as is.
            return panel == null ? new Vector2(screen.x, Screen.height - screen.y) : RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
        }

        private PingKind? WedgeUnderPointer()
        {
            // The offset is measured from the press point, which is where the wheel was opened.
            float dx = ScreenToPanel(Input.mousePosition).x - _downPanel.x;
            float dy = ScreenToPanel(Input.mousePosition).y - _downPanel.y;
            return PingWheelModel.HitTest(dx, dy);
        }

        private void Send(PingKind? wheelKind)
        {
            // The target is the cell under the press, not the release, so dragging to choose a
            // wedge does not move the ping.
            if (!_downHasCell) return;
            // The ARENA is the declared boundary (PointerRayOffArena): a ground hit outside the grid is no ping.
            ArenaLayout arena = simulationRunner.Arena;
            // The bounds check applies only when an arena is known.
            if (arena != null && (_downCell.X < 0 || _downCell.Y < 0 || _downCell.X >= arena.Width || _downCell.Y >= arena.Height))
            {
                return;
            }

            // The occupant of the cell (if any) decides the quick ping kind and the marked entity.
            PingOccupant occupant = QuickPingResolver.Find(simulationRunner.State, simulationRunner.LocalEntityId, _downCell, out EntityId? entity);
            PingKind kind = wheelKind ?? QuickPingResolver.Resolve(occupant);
            simulationRunner.Network.SubmitPing(kind, _downCell, entity);
        }

        private void UpdateMarkers()
        {
            double now = Time.unscaledTimeAsDouble;
            Markers.Visible(now, _live);

            // Each marker sits over its cell; an entity marker follows its actor's render position.
            _items.Clear();
            if (_camera == null) _camera = Camera.main;
            Rect layout = uiRoot.HudRoot.layout;
            // A layout of 1 px or less means the panel is not laid out yet, so no markers are
            // placed.
            if (_camera != null && layout.width > 1f && layout.height > 1f)
            {
                foreach (PingMarkerState state in _live)
                {
                    // An entity ping follows the actor while a render position exists; otherwise
                    // it falls back to the cell.
                    Vec2 pos = state.Entity.HasValue && simulationRunner.TryGetRenderPosition(state.Entity.Value, out Vec2 rendered)
                        ? rendered
                        : new Vec2(state.Cell.X, state.Cell.Y);
                    Vector3 world = GridWorldMapping.CellPositionToWorld(pos, simulationRunner.SampleTerrainHeight(pos));
                    Vector3 view = _camera.WorldToViewportPoint(world);
                    // Points behind the camera (z ≤ 0) or outside the viewport are skipped.
                    if (view.z <= 0f || view.x < 0f || view.x > 1f || view.y < 0f || view.y > 1f) continue;
                    // Viewport y grows upward and panel y downward; for example, view.y = 0.25 on
                    // a 800 px layout gives y = 600.
                    _items.Add((state.Kind, state.Label, new Vector2(view.x * layout.width, (1f - view.y) * layout.height)));
                }
            }

            MarkerView.Bind(_items);
        }
    }
}
