/*
 * Shows the local character's held item as a world-space text caption that floats above it, turns
 * to match the camera yaw, is tinted by held-item id, and flashes white with a scale punch when
 * that item changes. Awake builds the hidden canvas and text once. LateUpdate attaches
 * HandleEvents to the runner's EventsDrained and then, every frame, either hides the caption or
 * places, turns and recolours it from the local entity's snapshot. HandleEvents only records when
 * the flash starts, and LateUpdate works out the flash progress from that time.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// A billboarded World Space text caption of the Local
    /// Character's current Held Item (<c>bible</c> → "Night Order: Bible",
    /// <c>mic</c> → "Open Mic", <c>knuckle</c> → "Brawler's Stance",
    /// <c>rosary</c> → "Penance") above the head and above the existing
    /// action cast bar/pip rows/hairline, flashing to full white and back
    /// over ~0.6 seconds on every <see cref="HeldItemChangedEvent"/>.
    /// Deliberately does NOT replace Frost Pips / Cast Bar / hairline; the
    /// flash lives here rather than reusing
    /// <c>HeldItemMarkerController</c>'s own colour swap so this label never
    /// collides with a later
    /// rework of that marker.
    /// </summary>
    public sealed class HeldItemLabelController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;
        [Tooltip("Height above the ground (Cells) of the caption, above the head, the cast bar and the rejection pop-up's rise (2.1 to 3.1).")]
        public float heightAboveGround = 3.8f;
        [Tooltip("Seconds the swap flash takes to settle.")]
        public float flashSeconds = 0.6f;
        [Tooltip("Assigned by the editor scene-builder script. The label billboards with the camera yaw like the other overhead text.")]
        public CameraRigController cameraRig;
        public UnitRigLookup rigLookup;

        /// <summary>
        /// Turns canvas pixels into world units, so the 260 by 60 sizeDelta becomes 3.12 by 0.72
        /// world units.
        /// </summary>
        private const float CanvasScale = 0.012f;

        /// <summary>
        /// Ids missing from this map are drawn in DefaultColor, and keys are matched by the default
        /// ordinal, case-sensitive string comparison.
        /// </summary>
        private static readonly Dictionary<string, Color> ColorByHeldItemId = new Dictionary<string, Color>
        {
            // Mirrors CharacterLookController.PaletteById's own "bible"/
            // "mic" colours and HeldItemMarkerController's
            // "staffAndShield"/"twoHandStaff" shield-blue/staff-gold — no
            // new visual language.
            { "bible", new Color(0.98f, 0.86f, 0.4f) },
            { "mic", new Color(0.35f, 0.88f, 0.98f) },
            { "knuckle", new Color(0.98f, 0.55f, 0.35f) },
            { "rosary", new Color(0.78f, 0.62f, 0.98f) },
        };

        private static readonly Color DefaultColor = new Color(0.9f, 0.9f, 0.9f);

        private Transform _root;
        private Text _text;
        /// <summary>
        /// Starting at negative infinity makes the flash progress infinite, which clamps to 1, so
        /// there is no flash until the first change.
        /// </summary>
        private float _flashStart = float.NegativeInfinity;
        /// <summary>
        /// Tracks which runner HandleEvents is attached to, so a reassigned runner swaps the
        /// handler and OnDestroy detaches it from the right one.
        /// </summary>
        private SimulationRunner _subscribed;

        private void Awake()
        {
            var canvasObject = new GameObject("HeldItemLabel");
            canvasObject.transform.SetParent(transform, false);
            canvasObject.transform.localScale = Vector3.one * CanvasScale;

            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvasObject.GetComponent<RectTransform>().sizeDelta = new Vector2(260f, 60f);

            _text = canvasObject.AddComponent<Text>();
            // Unity 6000.5's own Legacy font is a ".ttf" builtin resource
            // load, same pattern CharacterLookController's own popup text
            // already uses.
            _text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _text.fontSize = 34;
            _text.fontStyle = FontStyle.Bold;
            _text.alignment = TextAnchor.MiddleCenter;
            _text.horizontalOverflow = HorizontalWrapMode.Overflow;
            _text.verticalOverflow = VerticalWrapMode.Overflow;
            _text.raycastTarget = false;

            var outline = canvasObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            outline.effectDistance = new Vector2(2f, -2f);

            _root = canvasObject.transform;
            // Stays hidden until LateUpdate finds a label to show.
            _root.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_subscribed != null)
            {
                _subscribed.EventsDrained -= HandleEvents;
            }
        }

        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            if (simulationRunner == null)
            {
                return;
            }

            foreach (var simEvent in events)
            {
                // Only the local entity's changes restart the flash, and several changes in one
                // batch just set the same start time.
                if (simEvent is HeldItemChangedEvent heldItemChanged &&
                    heldItemChanged.EntityId.Equals(simulationRunner.LocalEntityId))
                {
                    _flashStart = Time.time;
                }
            }
        }

        private void LateUpdate()
        {
            if (simulationRunner == null || _root == null)
            {
                return;
            }

            // Subscribing here rather than in Awake still picks up a runner that is assigned or
            // replaced later, and the old handler is removed first so events are not handled
            // twice.
            if (_subscribed != simulationRunner)
            {
                if (_subscribed != null)
                {
                    _subscribed.EventsDrained -= HandleEvents;
                }
                _subscribed = simulationRunner;
                _subscribed.EventsDrained += HandleEvents;
            }

            if (!simulationRunner.IsReady ||
                !simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out var snapshot))
            {
                _root.gameObject.SetActive(false);
                return;
            }

            // A null label, whether from death or from the resolver, hides the caption for this
            // frame.
            var label = snapshot.IsDead
                ? null
                : ClassKitResolver.HeldItemLabelFor(
                    simulationRunner.Classes,
                    simulationRunner.Skills,
                    snapshot.CurrentHeldItemId);
            _root.gameObject.SetActive(label != null);
            if (label == null)
            {
                return;
            }

            // Uses the render position when one is available and falls back to the snapshot's cell
            // position otherwise.
            var gridPosition = simulationRunner.TryGetRenderPosition(simulationRunner.LocalEntityId, out var renderPosition)
                ? renderPosition
                : snapshot.Position;
            // The rig height scale is floored at 1, so taller rigs raise the caption but smaller
            // ones never lower it: a height of 3.8 with a scale of 1.5 gives 5.7 above the
            // terrain, and with a scale of 0.8 it stays at 3.8.
            _root.position = GridWorldMapping.CellPositionToWorld(
                gridPosition,
                simulationRunner.SampleTerrainHeight(gridPosition) + heightAboveGround *
                    (rigLookup != null ? Mathf.Max(1f, rigLookup.HeightScaleOf(simulationRunner.LocalEntityId)) : 1f));
            if (cameraRig != null && cameraRig.IsReady)
            {
                _root.rotation = Quaternion.Euler(0f, cameraRig.YawDegrees, 0f);
            }

            var baseColor = ColorByHeldItemId.TryGetValue(snapshot.CurrentHeldItemId, out var c) ? c : DefaultColor;
            // With flashSeconds at 0.6, a change 0.3 seconds ago gives t = 0.5, so the colour is
            // halfway from white to the base colour and the scale is 1.3 times normal. A
            // flashSeconds of zero or less skips the flash and avoids dividing by zero.
            var t = flashSeconds > 0f ? Mathf.Clamp01((Time.time - _flashStart) / flashSeconds) : 1f;
            _text.text = label;
            _text.color = Color.Lerp(Color.white, baseColor, t);
            // The punch starts at 1.6 times CanvasScale and settles to 1 times as t reaches 1.
            _root.localScale = Vector3.one * CanvasScale * (1f + (1f - t) * 0.6f);
        }
    }
}
