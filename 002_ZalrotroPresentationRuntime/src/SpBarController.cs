/*
 * Shows a world-space SP bar for one entity, preferring the watched id and otherwise using the
 * runner's local entity. The bar hierarchy is built hidden in Awake. Each LateUpdate reads that
 * entity's snapshot and hides the bar when SP is not shown or MaxSp is not positive. Otherwise it
 * places the bar at the entity's position, pushed toward the camera and raised above the sampled
 * terrain, and sizes the fill from current over max SP. The bar is then turned to the camera rig's
 * yaw.
 */
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>SP bar near a body. Shows only while the watched entity's
    /// snapshot carries SP (SP is self-only on the wire, so HasSp is false
    /// for every other viewer).</summary>
    public sealed class SpBarController : MonoBehaviour
    {
        /// <summary>Height above the ground used when the bar is drawn
        /// under the feet.</summary>
        public const float UnderFeetHeightAboveGround = 0.1f;

        /// <summary>
        /// Added to the terrain height sampled at the bar's own pushed cell, not at the entity's
        /// cell.
        /// </summary>
        [Tooltip("Height above the ground (world units = Cells) the bar is drawn at — below the cast bar so the two never overlap, but still above the retuned player sprite's own head (review finding F4). Ticket 'Rig casting in game...': the real game scenes now use UnderFeetHeightAboveGround instead (RO-style, under the feet) — this field/default is unchanged for every OTHER caller (the local-RO build variant, out of that ticket's scope).")]
        public float heightAboveGround = 2.05f;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// Null falls back to the runner's local entity each frame, so the target follows
        /// LocalEntityId if that changes.
        /// </summary>
        [Tooltip("vfx-base ticket 07's watchedEntityId convention (see HeldItemMarkerController/WarlockCharacterRigController's own tooltips) — null (the default, every existing head-height caller) means simulationRunner.LocalEntityId. Ticket 'Rig casting in game...': a remote body's own under-feet SP bar (RemotePlayerVisualsController.CreateBody) sets this explicitly to that body's own id, so it reads THAT entity's own per-viewer EntitySnapshot (ADR-0006: SP is self-only — a remote body's own SP bar only ever actually shows for its OWNER's own client, since HasSp is false for every other viewer).")]
        public EntityId? watchedEntityId;

        /// <summary>
        /// Only read after LateUpdate has checked simulationRunner for null.
        /// </summary>
        private Zalrotro.Simulation.EntityId WatchedEntityId => watchedEntityId ?? simulationRunner.LocalEntityId;

        [Tooltip("Assigned by the editor scene-builder script. Used so the bar billboards the same way sprites/damage numbers/the cast bar do.")]
        public CameraRigController cameraRig;

        /// <summary>
        /// The distance in cells the bar is moved along the ground toward the camera's yaw
        /// direction; 0 leaves it over the entity's position.
        /// </summary>
        [Tooltip("Fable review (ticket 'Rig casting in game...'): Cells the bar is pushed toward the camera along the ground so an UNDER-FEET bar reads below the soles on screen instead of across the boots (StatBarPresentation.UnderFeetTowardCameraCells). 0 (the default) for every legacy head-height caller.")]
        public float towardCameraCells;

        /// <summary>
        /// At this scale the 200 by 18 canvas is 1.4 by 0.126 world units.
        /// </summary>
        private const float WorldSpaceCanvasScale = 0.007f;
        private const float BarWidth = 200f;
        private const float BarHeight = 18f;

        private GameObject _barRoot;
        private Transform _barTransform;
        private RectTransform _fillRect;

        /// <summary>
        /// Built hidden so nothing shows before the first snapshot with SP arrives.
        /// </summary>
        private void Awake()
        {
            BuildHierarchy();
            _barRoot.SetActive(false);
        }

        private void BuildHierarchy()
        {
            _barRoot = new GameObject("SpBar", typeof(RectTransform), typeof(Canvas));
            _barTransform = _barRoot.transform;
            _barTransform.SetParent(transform, false);
            Canvas canvas = _barRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 6;
            RectTransform barRect = _barRoot.GetComponent<RectTransform>();
            barRect.sizeDelta = new Vector2(BarWidth, BarHeight);
            _barTransform.localScale = Vector3.one * WorldSpaceCanvasScale;

            GameObject background = new GameObject("Background", typeof(RectTransform), typeof(Image));
            background.transform.SetParent(_barTransform, false);
            RectTransform bgRect = (RectTransform)background.transform;
            // Full-stretch anchors with a zero sizeDelta make the background exactly cover the
            // bar.
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            bgRect.sizeDelta = Vector2.zero;
            background.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.65f);

            GameObject fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(_barTransform, false);
            _fillRect = (RectTransform)fill.transform;
            // Anchored to the left edge and stretched vertically with a left pivot, so sizeDelta.x
            // alone sets a width that grows rightward while the height stays full.
            _fillRect.anchorMin = new Vector2(0f, 0f);
            _fillRect.anchorMax = new Vector2(0f, 1f);
            _fillRect.pivot = new Vector2(0f, 0.5f);
            _fillRect.anchoredPosition = Vector2.zero;
            _fillRect.sizeDelta = new Vector2(0f, 0f);
            fill.GetComponent<Image>().color = new Color(0.3f, 0.4f, 0.95f);
        }

        private void LateUpdate()
        {
            // Before the runner is ready, or while the entity has no snapshot, the bar keeps
            // whatever visibility and placement it last had.
            if (simulationRunner == null || !simulationRunner.IsReady) return;
            if (!simulationRunner.TryGetEntitySnapshot(WatchedEntityId, out EntitySnapshot snapshot)) return;
            // A MaxSp of zero or less hides the bar too, since there is no range to fill.
            if (!StatBarPresentation.ShouldShow(snapshot.HasSp) || snapshot.MaxSp <= 0)
            {
                if (_barRoot.activeSelf) _barRoot.SetActive(false);
                return;
            }
            if (!_barRoot.activeSelf) _barRoot.SetActive(true);

            // Uses the render position when available, else the snapshot position.
            Vec2 headCell = simulationRunner.TryGetRenderPosition(WatchedEntityId, out Vec2 renderPos) ? renderPos : snapshot.Position;
            // Push toward the viewer along the ground (0 for the legacy
            // head-height callers).
            Vector3 pushToward = StatBarPresentation.TowardCameraOffset(
                cameraRig != null && cameraRig.IsReady ? cameraRig.YawDegrees : 0f, towardCameraCells);
            // The offset's x and z become the cell's X and Y, since the grid lies in the world's
            // ground plane.
            Vec2 barCell = new Vec2(headCell.X + pushToward.x, headCell.Y + pushToward.z);
            _barTransform.position = GridWorldMapping.CellPositionToWorld(barCell, simulationRunner.SampleTerrainHeight(barCell) + heightAboveGround);

            float fraction = StatBarPresentation.FillFraction(snapshot.CurrentSp, snapshot.MaxSp);
            // The fill width scales with the fraction: 0.5 gives 100 of the 200 canvas units.
            _fillRect.sizeDelta = new Vector2(BarWidth * fraction, 0f);

            // Only yaw is applied; if the rig is not ready the bar keeps its last rotation.
            if (cameraRig != null && cameraRig.IsReady)
            {
                _barTransform.rotation = Quaternion.Euler(0f, cameraRig.YawDegrees, 0f);
            }
        }
    }
}
