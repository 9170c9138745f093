/*
 * Keeps one world-space uGUI canvas of pip images per target entity. A canvas is created on that
 * target's first ground-effect hit. It is torn down when the target gets the "freeze" status, when
 * every ground effect tracked on it has expired, or on a world reset. Drained hit events and late
 * hit-count seeds both go through ShowHit, which stores a StormHitState per ground effect id and
 * rebuilds the pips from whichever state FrostPipLayout selects. LateUpdate applies late seeds
 * first, then moves and yaw-aligns every live canvas.
 */
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// A row of ice pips floating above a unit's head, one per Frost Trail /
    /// Storm hit the unit has taken so far ("carry the damage earned" progress, not a countdown).
    /// Driven by the <see cref="GroundEffectHitEvent"/>/<see cref="StatusAppliedEvent"/>/
    /// <see cref="GroundEffectExpiredEvent"/> events the runner drains each tick, plus the runner's
    /// late hit-count seeds. Which storm's pips show is decided by <see cref="FrostPipLayout"/>'s
    /// own pure half.
    /// </summary>
    public sealed class FrostPipsController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// Optional; when null, every pip row sits at plain heightAboveGround with no per-rig
        /// scaling.
        /// </summary>
        public UnitRigLookup rigLookup;

        [Tooltip("Assigned by the editor scene-builder script. Used so pips billboard the same way sprites/bars/FrozenStatusController's icon do.")]
        public CameraRigController cameraRig;

        [Tooltip("Height above the ground (world units = Cells) the pip row is drawn at — above FrozenStatusController's own status icon (1.9) so a target about to freeze never has its pips overlapped by its own (not-yet-applied) Frozen icon.")]
        public float heightAboveGround = 2.3f;

        [Tooltip("Horizontal spacing between pip centres, in uGUI pixels (FrostPipLayout's own generic 'caller's own unit' spacing).")]
        public float pipSpacingPx = 22f;

        [Tooltip("Side length of one pip square, in uGUI pixels. Review round 1 (ticket 08): raised from 16 so a tinted pip reads as clearly larger than a 0.22-Cell snow fleck rather than blending in with them.")]
        public float pipSizePx = 24f;

        [Tooltip("Storm Gust ticket 08: assigned by the editor scene-builder script (StormGustArtImporter) — the Codex placeholder frost-pip art (Assets/Art/StormGust/frost_pip_filled.png / frost_pip_empty.png). Null on either falls back to the plain FilledColor/EmptyColor squares below (e.g. a test host with no art wired).")]
        public Sprite filledPipSprite;

        [Tooltip("Storm Gust ticket 08: see filledPipSprite's own tooltip.")]
        public Sprite emptyPipSprite;

        /// <summary>
        /// Applied as Image tint, so these multiply over the pip sprites when art is wired and are
        /// the whole look when it is not.
        /// </summary>
        private static readonly Color FilledColor = new Color(0.85f, 0.98f, 1f, 0.95f);
        private static readonly Color EmptyColor = new Color(0.08f, 0.14f, 0.22f, 0.85f);

        // uGUI's own internal pixel-scale vs a world-space Canvas's own unit.
        private const float PipsWorldSpaceCanvasScale = 0.02f;

        // Per-target tracking: which ground effects hit it, and how many distinct hits each shows.
        private readonly Dictionary<EntityId, PipDisplay> _active = new Dictionary<EntityId, PipDisplay>();
        /// <summary>
        /// Stamped onto every StormHitState so FrostPipLayout can tell newer updates from older
        /// ones; ClearAll does not reset it.
        /// </summary>
        private int _nextSequenceOrder;

        /// <summary>
        /// Root is the canvas transform. Pips holds the live images so the next render can destroy
        /// them. StormsByGroundEffectId keeps only the latest state per effect id.
        /// </summary>
        private sealed class PipDisplay
        {
            public Transform Root;
            public readonly List<Image> Pips = new List<Image>();
            public readonly Dictionary<int, FrostPipLayout.StormHitState> StormsByGroundEffectId = new Dictionary<int, FrostPipLayout.StormHitState>();
        }

        private void Start()
        {
            if (simulationRunner != null)
            {
                // Subscribed only here, so a runner assigned after Start never delivers events to
                // this controller.
                simulationRunner.EventsDrained += HandleEvents;
            }
        }

        private void OnDestroy()
        {
            if (simulationRunner != null)
            {
                simulationRunner.EventsDrained -= HandleEvents;
            }
        }

        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            foreach (ISimEvent e in events)
            {
                switch (e)
                {
                    case GroundEffectHitEvent hit:
                        ShowHit(hit.TargetId, hit.GroundEffectId, hit.HitCount, hit.HitsRequired);
                        break;
                    // Only the status id "freeze" matches; other statuses fall through. Removing
                    // the display drops every storm tracked on the target, so a later hit starts a
                    // fresh canvas.
                    case StatusAppliedEvent applied when applied.StatusId == "freeze":
                        RemoveDisplay(applied.TargetId);
                        break;
                    // Strips this effect from every target; targets left with no effects lose
                    // their canvas, and the others re-render.
                    case GroundEffectExpiredEvent expired:
                        RemoveDisplaysForEffect(expired.GroundEffectId);
                        break;
                    case WorldResetEvent _:
                        ClearAll();
                        break;
                }
            }
        }

        private void LateUpdate()
        {
            // Until the runner is ready, no seeds are drained and no canvas is moved.
            if (simulationRunner == null || !simulationRunner.IsReady)
            {
                return;
            }

            // Late hits arrive here -- after the EventsDrained epoch -- as seeds their per-hit
            // event could not carry. Apply seeds before positioning this frame.
            IReadOnlyList<(EntityId targetId, int groundEffectId, int hitCount, int hitsRequired)> lateSeeds =
                simulationRunner.DrainLateGroundEffectHitCountSeeds();
            for (int s = 0; s < lateSeeds.Count; s++)
            {
                (EntityId targetId, int groundEffectId, int hitCount, int hitsRequired) = lateSeeds[s];
                ShowHit(targetId, groundEffectId, hitCount, hitsRequired);
            }

            if (_active.Count == 0)
            {
                return;
            }

            // Stream-interpolated XZ (or authoritative position off-presentation) paired with the
            // sampled terrain Y.
            foreach ((EntityId entityId, PipDisplay display) in _active)
            {
                // Fallback order is render position, then snapshot position, then default(Vec2). A
                // display whose entity has neither stays alive at the default cell until an event
                // removes it.
                if (!simulationRunner.TryGetRenderPosition(entityId, out Vec2 cell))
                {
                    if (simulationRunner.TryGetEntitySnapshot(entityId, out EntitySnapshot snapshot))
                    {
                        cell = snapshot.Position;
                    }
                    else
                    {
                        cell = default(Vec2);
                    }
                }

                // The rig-owned HeightScale multiplier. Null rigLookup (a test host) keeps the
                // plain +heightAboveGround.
                float pipUnitHeightScale = rigLookup != null ? Mathf.Max(1f, rigLookup.HeightScaleOf(entityId)) : 1f;
                // The rig scale is clamped to at least 1. A scale of 0.5 still gives 2.3 units
                // above the sampled terrain, while 1.5 gives 2.3 × 1.5 = 3.45.
                display.Root.position = GridWorldMapping.CellPositionToWorld(
                    cell, simulationRunner.SampleTerrainHeight(cell) + heightAboveGround * pipUnitHeightScale);

                if (cameraRig != null && cameraRig.IsReady)
                {
                    // Only yaw is copied, so the row turns with the camera but stays upright.
                    display.Root.rotation = Quaternion.Euler(0f, cameraRig.YawDegrees, 0f);
                }
            }
        }

        /// <summary>
        /// Repeated hits from the same effect overwrite its state rather than adding to it. Each
        /// call takes a fresh sequence number, so the most recently updated storm carries the
        /// highest order.
        /// </summary>
        private void ShowHit(EntityId targetId, int groundEffectId, int hitCount, int hitsRequired)
        {
            if (!_active.TryGetValue(targetId, out PipDisplay display))
            {
                display = CreateDisplay(targetId);
                _active[targetId] = display;
            }

            display.StormsByGroundEffectId[groundEffectId] = new FrostPipLayout.StormHitState(
                groundEffectId, hitCount, hitsRequired, _nextSequenceOrder++);
            RenderDisplay(display);
        }

        /// <summary>
        /// Every change destroys and rebuilds all pip images for this target rather than editing
        /// them in place.
        /// </summary>
        private void RenderDisplay(PipDisplay display)
        {
            foreach (Image pip in display.Pips)
            {
                Destroy(pip.gameObject);
            }
            display.Pips.Clear();

            // The values are copied into a new list for FrostPipLayout. A negative id means
            // nothing is shown, leaving an empty canvas in place.
            int displayedId = FrostPipLayout.SelectDisplayedGroundEffectId(
                new List<FrostPipLayout.StormHitState>(display.StormsByGroundEffectId.Values));
            if (displayedId < 0)
            {
                return;
            }

            FrostPipLayout.StormHitState state = display.StormsByGroundEffectId[displayedId];
            IReadOnlyList<FrostPipLayout.Pip> pips = FrostPipLayout.BuildPips(state.HitCount, state.HitsRequired, pipSpacingPx);
            foreach (FrostPipLayout.Pip pip in pips)
            {
                GameObject pipObject = new GameObject("Pip", typeof(RectTransform), typeof(Image));
                // Passing false keeps local values, so pips inherit the canvas's 0.02 scale. A 24
                // px pip becomes 0.48 world units, and the 22 px spacing becomes 0.44.
                pipObject.transform.SetParent(display.Root, false);
                RectTransform pipRect = pipObject.GetComponent<RectTransform>();
                pipRect.sizeDelta = new Vector2(pipSizePx, pipSizePx);
                // Pixel row centred on the Canvas's own origin.
                pipRect.anchoredPosition = new Vector2(pip.OffsetX, 0f);
                Image image = pipObject.GetComponent<Image>();
                Sprite art = pip.Filled ? filledPipSprite : emptyPipSprite;
                // The filled/empty tint applies over the art; with no sprite wired the tinted
                // square itself is the fallback.
                image.sprite = art;
                image.color = pip.Filled ? FilledColor : EmptyColor;
                display.Pips.Add(image);
            }
        }

        /// <summary>
        /// Each canvas is parented under this controller and named by the target's id value. Its
        /// 240×40 rect at scale 0.02 spans 4.8×0.8 world units.
        /// </summary>
        private PipDisplay CreateDisplay(EntityId targetId)
        {
            GameObject root = new GameObject($"FrostPips_{targetId.Value}", typeof(RectTransform), typeof(Canvas));
            root.transform.SetParent(transform, false);

            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 6;

            RectTransform rect = root.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(240f, 40f);
            root.transform.localScale = Vector3.one * PipsWorldSpaceCanvasScale;

            return new PipDisplay { Root = root.transform };
        }

        /// <summary>
        /// Unknown targets are a no-op. Root can compare equal to null once its GameObject has been
        /// destroyed elsewhere, which is why it is checked.
        /// </summary>
        private void RemoveDisplay(EntityId targetId)
        {
            if (!_active.TryGetValue(targetId, out PipDisplay display))
            {
                return;
            }
            if (display.Root != null)
            {
                Destroy(display.Root.gameObject);
            }
            _active.Remove(targetId);
        }

        private void RemoveDisplaysForEffect(int groundEffectId)
        {
            // Emptied targets are collected and removed after the loop, because removing entries
            // from _active while enumerating it would break the enumerator. The list is only
            // allocated when needed.
            List<EntityId> emptied = null;
            foreach ((EntityId targetId, PipDisplay display) in _active)
            {
                // Remove returns false for targets this effect never hit, so those displays are
                // not re-rendered.
                if (display.StormsByGroundEffectId.Remove(groundEffectId))
                {
                    if (display.StormsByGroundEffectId.Count == 0)
                    {
                        (emptied ?? (emptied = new List<EntityId>())).Add(targetId);
                    }
                    else
                    {
                        RenderDisplay(display);
                    }
                }
            }
            if (emptied != null)
            {
                foreach (EntityId targetId in emptied)
                {
                    RemoveDisplay(targetId);
                }
            }
        }

        /// <summary>
        /// Destroys every canvas and forgets all targets, but _nextSequenceOrder keeps counting.
        /// </summary>
        private void ClearAll()
        {
            foreach (PipDisplay display in _active.Values)
            {
                if (display.Root != null)
                {
                    Destroy(display.Root.gameObject);
                }
            }
            _active.Clear();
        }
    }
}
