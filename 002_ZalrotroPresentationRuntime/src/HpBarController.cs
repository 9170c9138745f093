using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using Zalrotro.Presentation.Runtime.Vfx;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Red HP bar lying on the ground under the watched entity's own feet, built as a small
    /// world-space canvas. `watchedEntityId` names the watched body (null = the local player);
    /// the bar shows only while that entity has a damageable HP pool.
    /// </summary>
    public sealed class HpBarController : MonoBehaviour
    {
        [Tooltip("Height above the ground (world units = Cells) the bar is drawn at — RO-style, right under the feet, ABOVE SpBarController.UnderFeetHeightAboveGround so the two read top-to-bottom as HP then SP (the primary reading closer to the body).")]
        public float heightAboveGround = UnderFeetHeightAboveGround;

        [Tooltip("Fable review: Cells the bar is pushed toward the camera along the ground so it reads UNDER the soles on screen instead of across the boots — StatBarPresentation.UnderFeetTowardCameraCells (see its own doc comment).")]
        public float towardCameraCells = StatBarPresentation.UnderFeetTowardCameraCells;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// Null (the default) means simulationRunner.LocalEntityId (the local player's own bar).
        /// A remote body's own bar sets this explicitly to that body's own id.
        /// </summary>
        [Tooltip("vfx-base ticket 07's watchedEntityId convention (see HeldItemMarkerController/WarlockCharacterRigController's own tooltips) — null (the default) means simulationRunner.LocalEntityId (the local player's own bar). A remote body's own bar (RemotePlayerVisualsController.CreateBody) sets this explicitly to that body's own id.")]
        public EntityId? watchedEntityId;

        /// <summary>Default bar height: the bar lies on the ground directly under the character's feet.</summary>
        public const float UnderFeetHeightAboveGround = 0.24f;

        /// <summary>
        /// Assigned by the editor scene-builder script. Used so the bar billboards the same way
        /// sprites/damage numbers/the SP bar already do.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. Used so the bar billboards the same way sprites/damage numbers/the SP bar do.")]
        public CameraRigController cameraRig;

        /// <summary>
        /// Reads simulationRunner when watchedEntityId is null; callers check simulationRunner
        /// first.
        /// </summary>
        private EntityId WatchedEntityId => watchedEntityId ?? simulationRunner.LocalEntityId;

        // --- Bar layout (world-space canvas) ---
        private const float WorldSpaceCanvasScale = 0.007f; // world units per canvas unit

        private const float BarWidth = 200f;
        private const float BarHeight = 20f;

        private GameObject _barRoot;
        private Transform _barTransform;
        private RectTransform _fillRect;
        private UnityEngine.UI.Image _fillImage;

        private void Awake()
        {
            BuildHierarchy();
            // Starts hidden, so nothing shows before the first LateUpdate with a valid snapshot.
            _barRoot.SetActive(false);
        }

        private void BuildHierarchy()
        {
            // Root container — a world-space Canvas, parented under this controller's own transform.
            _barRoot = new GameObject("HpBar", typeof(RectTransform), typeof(Canvas));
            _barTransform = _barRoot.transform;
            _barTransform.SetParent(transform, false);

            var canvas = _barRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            // Sorts above other world canvases with a lower order.
            canvas.sortingOrder = 6;
            var rootRect = _barRoot.GetComponent<RectTransform>();
            rootRect.sizeDelta = new Vector2(BarWidth, BarHeight);
            _barTransform.localScale = Vector3.one * WorldSpaceCanvasScale;

            // Background — fills the root's own rect exactly (anchors 0,0 to 1,1 with zero size delta).
            var bg = new GameObject("Background", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            bg.transform.SetParent(_barTransform, false);
            var bgRect = (RectTransform)bg.transform;
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            bgRect.sizeDelta = Vector2.zero;
            bg.GetComponent<UnityEngine.UI.Image>().color = new Color(0f, 0f, 0f, 0.65f);

            // Fill — anchored to the root's own left edge with pivot (0, 0.5), stretched to the full
            // height, so setting `sizeDelta.x` alone extends it rightward from that edge.
            var fillGo = new GameObject("Fill", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            fillGo.transform.SetParent(_barTransform, false);
            _fillRect = (RectTransform)fillGo.transform;
            _fillRect.anchorMin = new Vector2(0f, 0f);
            _fillRect.anchorMax = new Vector2(0f, 1f);
            _fillRect.pivot = new Vector2(0f, 0.5f);
            _fillRect.anchoredPosition = Vector2.zero;
            // Zero width at first; LateUpdate sets the real width before the bar can be seen.
            _fillRect.sizeDelta = new Vector2(0f, 0f);
            _fillImage = fillGo.GetComponent<UnityEngine.UI.Image>();
            _fillImage.color = HpBarColor.ForFraction(1f);
        }

        private void LateUpdate()
        {
            if (simulationRunner == null || !simulationRunner.IsReady)
            {
                return;
            }

            // The watched body may have no snapshot this frame (not spawned yet, despawned); try again next frame.
            if (!simulationRunner.TryGetEntitySnapshot(WatchedEntityId, out var watched))
            {
                return;
            }

            // Visibility is derived from state every frame.
            bool shouldShow = StatBarPresentation.ShouldShow(watched.HasHp) && watched.MaxHp > 0;
            if (!shouldShow)
            {
                if (_barRoot.activeSelf)
                {
                    _barRoot.SetActive(false);
                }

                return;
            }

            // Only toggles on a change, which avoids needless activation calls every frame.
            if (!_barRoot.activeSelf)
            {
                _barRoot.SetActive(true);
            }

            // Position the bar at the watched body's own drawn position (falling back to its simulated
            // position) above the terrain under it.
            Vec2 renderPosition = simulationRunner.TryGetRenderPosition(WatchedEntityId, out var visualPosition)
                ? visualPosition
                : watched.Position;
            // Push the bar toward the camera along the ground so it reads under the soles on screen.
            Vector3 towardCameraOffset = StatBarPresentation.TowardCameraOffset(
                cameraRig != null && cameraRig.IsReady ? cameraRig.YawDegrees : 0f,
                towardCameraCells);
            Vec2 barCell = new Vec2(
                renderPosition.X + towardCameraOffset.x,
                renderPosition.Y + towardCameraOffset.z);
            _barTransform.position = GridWorldMapping.CellPositionToWorld(
                barCell,
                simulationRunner.SampleTerrainHeight(barCell) + heightAboveGround);

            // Left-anchored fill: resizing the width is the entire update.
            float fraction = StatBarPresentation.FillFraction(watched.CurrentHp, watched.MaxHp);
            // Zero height delta, because the vertical anchors stretch the fill to the full bar
            // height.
            _fillRect.sizeDelta = new Vector2(BarWidth * fraction, 0f);
            _fillImage.color = HpBarColor.ForFraction(fraction);

            // The root container billboards with the camera yaw.
            if (cameraRig != null && cameraRig.IsReady)
            {
                // Keeps its previous rotation while the rig is not ready.
                _barTransform.rotation = Quaternion.Euler(0f, cameraRig.YawDegrees, 0f);
            }
        }
    }
}
