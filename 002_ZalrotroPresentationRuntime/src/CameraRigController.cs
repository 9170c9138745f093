using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Drives the fixed second Camera ("CameraRig"). Initialized from design/camera.json
    /// via <see cref="Initialize"/>; with design data not yet loaded the rig simply holds
    /// its scene position.
    ///
    /// Follows the player: the pitch/distance stay fixed and LateUpdate poses the
    /// rig (pitch, current yaw, distance back along the focus->camera axis above the
    /// followed entity) over the SimulationRunner's render position
    /// (SimulationRunner.TryGetRenderPosition).
    ///
    /// Viewer-mode handoff: when this viewer is a debug
    /// Spectator, the rig centers on a free focus panned with WASD/edge-pan; otherwise
    /// it follows the followed entity as usual. Without a ready SimulationRunner the rig
    /// follows the assigned target transform.
    ///
    /// Input is right-mouse-button drag (orbit yaw), mouse scroll (zoom), double
    /// right-click or Space (reset). Zoom steps by the configured notch distance scaled
    /// by the local profile's zoom sensitivity. Yaw wraps [0, 360); distance clamps to
    /// [distance.minCells, distance.maxCells].
    /// </summary>
    public sealed class CameraRigController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script. The character the rig follows and orbits.")]
        public Transform target;

        [Tooltip("Assigned by the editor scene-builder script. The perspective camera this rig drives.")]
        public Camera rig;

        [Tooltip("Closed-test UI ticket 07: optional; found at runtime when empty. Gives the rig the viewer's HUD mode (a DeadFollower follows its teammate, a Spectator flies free).")]
        public SimulationRunner simulationRunner;

        public bool IsReady { get; private set; }
        public float YawDegrees { get; private set; }
        public float PitchDegrees { get; private set; }
        public float DistanceCells { get; private set; }

        // Spectator-only freefly pan: used only when this
        // viewer is a debug Spectator. FreeFocusPlaced is false until the first update
        // after entering Spectator; then the pan focus is seeded from the arena center,
        // since SpectatorCameraModel's pan is a relative velocity input, not an absolute seed.
        public Vector2 FreeFocusCells { get; private set; }
        public bool FreeFocusPlaced { get; private set; }

        // Maximum time between a right-button release and the next press, and maximum
        // pointer movement between them, for the pair to count as a double-click.
        public const float DoubleClickMaxIntervalSeconds = 0.35f;
        public const float DoubleClickMaxMovementPixels = 6f;

        private CameraConfig _config;
        private bool _dragging;
        private Vector3 _lastMousePosition;

        private Vector3 _lastRightMouseUpPosition;

        // A right press over a pickable UI element is not accepted: it neither starts a
        // drag nor counts toward a double-click. Only the release of an accepted press
        // records the click's time/position.
        private bool _rightDownAccepted;
        private float _rightMouseDownTime;
        private Vector3 _rightMouseDownPosition;

        // Jab follow-through: queued camera impulses, evaluated
        // each LateUpdate. _appliedShiftNdc is the projection shift last applied, so the
        // projection is only rewritten when ScreenShiftNdc changes.
        private readonly CameraImpulse _impulses = new CameraImpulse();
        private float _appliedShiftNdc;

        /// <summary>Whether the Spectator free camera pans when the mouse touches the screen edge.</summary>
        public bool EdgePanEnabled { get; set; } = true;

        private float _lastRightMouseUpTime = float.NegativeInfinity;

        /// <summary>
        /// Virtual shift of the camera projection, NDC units — the hit-stop reframe hook
        /// (<see cref="VfxHitStopWindow"/>); applied by this rig's LateUpdate.
        /// </summary>
        public static float ScreenShiftNdc { get; set; }

        /// <summary>
        /// Jab follow-through: queues a camera impulse (recoil
        /// kick + dip) when impulses are enabled and the world point is on screen; LateUpdate
        /// adds its decaying offset on top of the base pose.
        /// </summary>
        public void AddImpulse(float amplitudeCells, float seconds, Vector3 worldPoint)
        {
            // Dropped silently when impulses are globally off or no camera is wired, so callers
            // need no checks.
            if (!CameraImpulse.Enabled || rig == null) return;
            var viewport = rig.WorldToViewportPoint(worldPoint);
            // A hit that is off screen queues no shake.
            if (!CameraImpulse.IsOnScreen(viewport)) return;
            // Unscaled time keeps shakes decaying during hit-stop or a paused timescale.
            _impulses.Add(amplitudeCells, seconds, Time.unscaledTime);
        }

        /// <summary>
        /// Poses the rig, then adds the impulse offset on top of that pose and applies
        /// <see cref="ScreenShiftNdc"/> to the projection when it changed.
        /// </summary>
        private void LateUpdate()
        {
            // True only when a pose was written this frame, so the impulse is never added to a
            // stale transform and cannot accumulate across frames.
            var isSpecial = LateUpdateCore();
            if (rig == null) return;

            var impulse = _impulses.Evaluate(Time.unscaledTime);
            if (isSpecial && impulse != 0f)
            {
                var transform = rig.transform;
                // The offset is applied after the pose, so the next frame's pose wipes it; the
                // vertical part is half the sideways part.
                transform.position += transform.right * impulse + transform.up * (impulse * 0.5f);
            }

            var target = ScreenShiftNdc;
            // The projection is rewritten only when the shift changes, because
            // ResetProjectionMatrix drops any earlier custom matrix.
            if (Mathf.Approximately(target, _appliedShiftNdc)) return;
            _appliedShiftNdc = target;
            // Resetting first makes the shift absolute rather than stacking onto the previous one.
            rig.ResetProjectionMatrix();
            if (Mathf.Approximately(target, 0f)) return;
            var matrix = rig.projectionMatrix;
            // Offsets the horizontal term of the projection, sliding the image sideways in NDC
            // without moving the camera.
            matrix[0, 2] -= target; // image moves by -shift; subject with it
            rig.projectionMatrix = matrix;
        }

        /// <summary>
        /// Returns whether a pose was applied to the rig this frame.
        /// </summary>
        private bool LateUpdateCore()
        {
            if (!IsReady || rig == null) return false;

            if (simulationRunner != null && simulationRunner.IsReady)
            {
                // A Spectator selection wins over the followed entity: debug free-fly
                // around the pan focus, so the mode can watch the whole field.
                if (simulationRunner.IsSpectatorViewer && FreeFocusPlaced)
                {
                    var freeFocus = new Vec2(FreeFocusCells.x, FreeFocusCells.y);
                    // The free focus sits on the terrain surface with no extra lift.
                    ComputeTransform(
                        GridWorldMapping.CellPositionToWorld(freeFocus, simulationRunner.SampleTerrainHeight(freeFocus)),
                        (float)_config.PitchDegrees, YawDegrees, DistanceCells, out var freeFocusPosition, out var freeFocusRotation);
                    rig.transform.SetPositionAndRotation(freeFocusPosition, freeFocusRotation);
                    return true;
                }
                if (simulationRunner.TryGetFollowedEntity(out var followedId)
                    && simulationRunner.TryGetRenderPosition(followedId, out var cellPosition))
                {
                    // Terrain-conforming focus point: the follow point rides the
                    // terrain's surface under the player instead of staying glued to the
                    // cell plane, so the camera rises and falls with the ridges/pits.
                    ComputeTransform(
                        GridWorldMapping.CellPositionToWorld(cellPosition, simulationRunner.SampleTerrainHeight(cellPosition) + 0.1f),
                        (float)_config.PitchDegrees, YawDegrees, DistanceCells, out var position, out var rotation);
                    rig.transform.SetPositionAndRotation(position, rotation);
                    return true;
                }
            }

            // Reached when the runner is absent, not ready or has no followed entity with a render
            // position.
            if (target == null)
            {
                return false;
            }

            var focus = target.position;
            ComputeTransform(
                new Vector3(focus.x, focus.y, focus.z),
                (float)_config.PitchDegrees, YawDegrees, DistanceCells, out var fallbackPosition, out var fallbackRotation);
            rig.transform.SetPositionAndRotation(fallbackPosition, fallbackRotation);
            return true;
        }

        private void Awake()
        {
            if (rig == null)
            {
                // Falls back to a Camera on the same object when none was assigned.
                rig = GetComponent<Camera>();
            }
        }

        private void Start()
        {
            StartCoroutine(LoadAndInit());
        }

        /// <summary>
        /// Loads design/camera.json and initializes the rig from it. A missing/malformed
        /// file is reported and the rig keeps its scene position.
        /// </summary>
        private System.Collections.IEnumerator LoadAndInit()
        {
            string json = null;
            string loadError = null;
            yield return DesignDataService.LoadText(
                "design/camera.json",
                t => json = t,
                e => loadError = e);

            if (loadError != null)
            {
                Debug.LogError(loadError);
                // On a load error Initialize is never called, IsReady stays false, and Update and
                // LateUpdate do nothing.
                yield break;
            }

            CameraConfig config;
            try
            {
                config = DesignDataLoader.LoadCameraConfig(json, "camera.json");
            }
            catch (DesignDataException ex)
            {
                Debug.LogError("CameraRigController: design data failed to load: " + ex.Message);
                yield break;
            }

            Initialize(config);
        }

        /// <summary>
        /// Applies design-data camera behavior: perspective projection with the configured
        /// vertical field of view, locked pitch, default orbit placement around the focus,
        /// and clamped distance.
        /// </summary>
        public void Initialize(CameraConfig config)
        {
            _config = config;
            // Pitch is locked to the config; the pose math reads _config.PitchDegrees directly, so
            // this property only reports it.
            PitchDegrees = (float)_config.PitchDegrees;

            if (rig != null)
            {
                rig.orthographic = false;
                rig.fieldOfView = (float)_config.VerticalFovDegrees;
            }

            ResetToDefault();
            // Set last so no frame runs input or posing before yaw and distance hold their
            // defaults.
            IsReady = true;
        }

        /// <summary>
        /// Restores the camera to its configured default yaw and view distance.
        /// </summary>
        public void ResetToDefault()
        {
            YawDegrees = (float)_config.DefaultYawDegrees;
            DistanceCells = (float)_config.DistanceDefaultCells;
        }

        private void Update()
        {
            if (!IsReady) return;

            if (Input.GetMouseButtonDown(1))
            {
                // Recorded only on the press, so a press over UI disables this whole gesture
                // through its release.
                _rightDownAccepted = !UiToolkitFocus.IsPointerOverPickableElement(Input.mousePosition);
            }

            if (_rightDownAccepted && Input.GetMouseButtonDown(1))
            {
                var now = Time.unscaledTime;
                _rightMouseDownTime = now;
                _rightMouseDownPosition = Input.mousePosition;
                // Checked against the previous accepted release: a press within 0.35 s and 6
                // pixels of it resets instead of starting a drag.
                if (IsDoubleClick(now, _rightMouseDownPosition, _lastRightMouseUpTime, _lastRightMouseUpPosition))
                {
                    ResetToDefault();
                    // Consume the gesture: a triple-fast-click must not read as a second
                    // double.
                    _lastRightMouseUpTime = float.NegativeInfinity;
                }
                else
                {
                    _dragging = true;
                    _lastMousePosition = Input.mousePosition;
                }
            }

            // Keyed off the button going up, not off drag motion, so a press-release with
            // no intervening movement still registers as a click. Only the release of an
            // accepted press (see _rightDownAccepted) records the click's time/position.
            if (Input.GetMouseButtonUp(1))
            {
                _dragging = false;
                if (_rightDownAccepted)
                {
                    _lastRightMouseUpTime = Time.unscaledTime;
                    _lastRightMouseUpPosition = Input.mousePosition;
                }
                // Cleared on every release so the next press is judged afresh.
                _rightDownAccepted = false;
            }

            if (_dragging)
            {
                // Only horizontal motion is used; vertical drag is ignored because pitch is fixed.
                var delta = Input.mousePosition - _lastMousePosition;
                _lastMousePosition = Input.mousePosition;
                ApplyDrag(delta.x);
            }

            var scroll = Input.mouseScrollDelta.y;
            // Not when the pointer is over a pickable UI element.
            if (!Mathf.Approximately(scroll, 0f)
                && !UiToolkitFocus.IsPointerOverPickableElement(Input.mousePosition))
            {
                ApplyZoom(scroll);
            }

            // Space also resets the view; ignored while a menu input field owns the keyboard.
            if (Input.GetKeyDown(KeyCode.Space) && !DebugUiKit.IsTypingInField())
            {
                ResetToDefault();
            }

            UpdateSpectatorFreeCamera();
        }

        /// <summary>
        /// Spectator freefly field drive: polls the keyboard/
        /// edge-pan input only while this viewer's selection is a debug Spectator, hands it
        /// to SpectatorCameraModel.Move, then clamps the driven focus to the arena's cell
        /// extent with a small fixed margin. FocusOnCell reuses the same clamp. Skipped
        /// entirely for non-Spectator viewers, where the base pose's entity tracking is the
        /// whole contract.
        /// </summary>
        private void UpdateSpectatorFreeCamera()
        {
            // A viewer can be wired after this rig, so the runner
            // is looked up when none is assigned.
            if (simulationRunner == null)
            {
                // The lookup repeats every frame while none is found.
                simulationRunner = Object.FindAnyObjectByType<SimulationRunner>();
            }
            if (simulationRunner == null || !simulationRunner.IsReady || !simulationRunner.IsSpectatorViewer
                || simulationRunner.Arena == null)
            {
                return;
            }

            var arena = simulationRunner.Arena;
            if (!FreeFocusPlaced)
            {
                // Seeds the focus at the arena's centre cell: a 21x21 arena gives (10, 10).
                FocusOnCell(new Vector2((arena.Width - 1) * 0.5f, (arena.Height - 1) * 0.5f),
                    arena.Width - 1, arena.Height - 1);
            }

            float inputRight = 0f;
            float inputUp = 0f;
            // No keys or edge-pan while typing or while input capture is active; the pan still
            // runs with zero input.
            bool polled = !DebugUiKit.IsTypingInField() && !LocalProfile.InputCaptureActive;
            if (polled)
            {
                if (Input.GetKey(KeyCode.D)) inputRight += 1f;
                if (Input.GetKey(KeyCode.A)) inputRight -= 1f;
                if (Input.GetKey(KeyCode.W)) inputUp += 1f;
                if (Input.GetKey(KeyCode.S)) inputUp -= 1f;
                // Edge-pan applies only when no key is held, the window has focus and no drag is
                // in progress, so dragging to the screen edge to orbit does not also pan.
                if (EdgePanEnabled && Application.isFocused && Mathf.Approximately(inputRight, 0f) && Mathf.Approximately(inputUp, 0f) && !_dragging)
                {
                    var mouse = Input.mousePosition;
                    SpectatorCameraModel.EdgePan(mouse.x, mouse.y, Screen.width, Screen.height, out inputRight, out inputUp);
                }
            }

            ApplyFreePan(inputRight, inputUp, Time.unscaledDeltaTime, arena.Width - 1, arena.Height - 1);
        }

        /// <summary>
        /// Seam isolating SpectatorCameraModel.Move + the arena focus clamp so a test can
        /// drive it without touching the Input static.
        /// </summary>
        public void ApplyFreePan(float inputRight, float inputUp, float deltaSeconds,
            float arenaWidthCells, float arenaHeightCells)
        {
            SpectatorCameraModel.Move(inputRight, inputUp, YawDegrees, DistanceCells, deltaSeconds,
                out var focusX, out var focusY);
            // Move returns a per-frame delta, so the focus is advanced from its current value and
            // then clamped.
            var nextX = FreeFocusCells.x + focusX;
            var nextY = FreeFocusCells.y + focusY;
            // Clamped with an 8-cell margin, the same as FocusOnCell, so both paths keep the focus
            // within the same bounds.
            SpectatorCameraModel.ClampToArena(ref nextX, ref nextY, arenaWidthCells, arenaHeightCells,
                SpectatorCameraModel.FreeCameraInsetCells);
            FreeFocusCells = new Vector2(nextX, nextY);
        }

        /// <summary>
        /// Points the pan at a specific cell (the close-up teammate hotkeys, and the
        /// first-frame arena-center seed) — clamped to the same footprint as every other
        /// pan path so a hotkey can never strand the focus off the arena edge.
        /// </summary>
        public void FocusOnCell(Vector2 cellPosition, float arenaWidthCells, float arenaHeightCells)
        {
            var x = cellPosition.x;
            var y = cellPosition.y;
            SpectatorCameraModel.ClampToArena(ref x, ref y, arenaWidthCells, arenaHeightCells,
                SpectatorCameraModel.FreeCameraInsetCells);
            FreeFocusCells = new Vector2(x, y);
            // Marks the focus seeded so the arena-centre seed in UpdateSpectatorFreeCamera runs
            // only once.
            FreeFocusPlaced = true;
        }

        /// <summary>
        /// True when a mouse button-down at <paramref name="downTime"/>/
        /// <paramref name="downPosition"/> follows a mouse-up at <paramref name="previousUpTime"/>
        /// /<paramref name="previousUpPosition"/> within both the time and movement windows.
        /// previousUpTime = negative infinity (no recorded release) fails the time check,
        /// so it never counts as a double-click.
        /// </summary>
        public static bool IsDoubleClick(float downTime, Vector3 downPosition,
            float previousUpTime, Vector3 previousUpPosition)
        {
            // With previousUpTime at negative infinity the difference is infinite, which always
            // fails here.
            if (downTime - previousUpTime > DoubleClickMaxIntervalSeconds)
            {
                return false;
            }

            // Inclusive bound: exactly 6 pixels of movement still counts.
            return Vector3.Distance(downPosition, previousUpPosition) <= DoubleClickMaxMovementPixels;
        }

        /// <summary>
        /// Applies a horizontal drag delta (in pixels) to the yaw, scaled by the
        /// configured sensitivity and wrapped into [0, 360).
        /// </summary>
        public void ApplyDrag(float deltaPixelsX)
        {
            YawDegrees = WrapDegrees(YawDegrees + deltaPixelsX * (float)_config.RotateSensitivityDegreesPerPixel);
        }

        /// <summary>
        /// Sets yaw to an explicit angle, wrapped into [0, 360).
        /// </summary>
        public void SetYawDegrees(float degrees)
        {
            YawDegrees = WrapDegrees(degrees);
        }

        /// <summary>
        /// Applies scroll-wheel notches to the distance: one notch changes distance by
        /// the configured zoom step (scaled by the local profile's zoom sensitivity), and
        /// the result is clamped to [distance.minCells, distance.maxCells].
        /// </summary>
        public void ApplyZoom(float scrollNotches)
        {
            float step = DisplayOptions.ScaledZoomStep(
                (float)_config.ZoomStepDistanceCellsPerScrollNotch,
                LocalProfile.ZoomSensitivity);
            // Positive scroll moves the camera closer.
            var adjusted = DistanceCells - scrollNotches * step;
            DistanceCells = Mathf.Clamp(adjusted, (float)_config.DistanceMinCells, (float)_config.DistanceMaxCells);
        }

        private static float WrapDegrees(float degrees)
        {
            // C# % keeps the sign of the dividend, so -30 gives -30 and the next line maps it to
            // 330.
            degrees %= 360f;
            if (degrees < 0f) degrees += 360f;
            return degrees;
        }

        /// <summary>
        /// Pure orbit math: the orbit rotation rotates only the forward axis (yaw and
        /// pitch), and the camera sits at focus minus that forward direction times
        /// distance, so it looks at focus from distance away. Pitch positive pitches
        /// the view downward.
        /// </summary>
        public static void ComputeTransform(
            Vector3 focus, float pitchDegrees, float yawDegrees, float distance,
            out Vector3 position, out Quaternion rotation)
        {
            rotation = Quaternion.Euler(pitchDegrees, yawDegrees, 0f);
            // With pitch 45, yaw 0 and distance 10 the camera sits about 7.07 behind and 7.07
            // above the focus.
            position = focus - (rotation * Vector3.forward) * distance;
        }
    }
}
