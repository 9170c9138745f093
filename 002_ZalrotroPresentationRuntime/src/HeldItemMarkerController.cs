using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The LOCAL
    /// Character's Held Item, rendered as a small flat marker placed above
    /// the existing shadow blob and below the hairline status indicator,
    /// so the Star Mage still reads. Reads
    /// <c>SimulationRunner.EntitySnapshot.CurrentHeldItemId</c> (its
    /// own forced-command across two ticks) — <see cref="
    /// HeldItemChangedEvent"/> drives a brief color flash on every switch.
    ///
    /// Generalized from a hardcoded
    /// <c>simulationRunner.LocalEntityId</c> subscribe/early-out to
    /// <see cref="IVfxEventSource"/> + an optional watched-entity override,
    /// so the VFX Gallery (Trail Runner) can drive its own
    /// Caster's Held Item marker from the Gallery's own synthetic clock and
    /// use a separate Held Item loadout instead of the Character Select
    /// player's. Same priority and same default (null → LocalEntityId) as
    /// <see cref="CharacterLookController"/>/<see cref="UnitRigLookup"/>.
    ///
    /// A third marker shape — the 1-hand staff + shield
    /// combo (a vertical staff bar plus a small shield square beside it),
    /// distinct from the one-handed staff bar — driven by the
    /// <c>"staffAndShield"</c> Held Item id, also wired (via
    /// the scene metadata's own <c>heldItemSprites</c> map) to a Codex
    /// placeholder icon (see Assets/Art/StormGust/GENERATION_NOTES.md) that
    /// <see cref="SpriteForHeldItem"/> uses when present, falling back to the
    /// shape markers below otherwise (e.g. a test host with no art wired).
    /// </summary>
    public sealed class HeldItemMarkerController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;
        /// <summary>
        /// Plain C# interface field, so Unity does not serialize it. It has to be assigned from
        /// code.
        /// </summary>
        [Tooltip("vfx-base ticket 07: the VFX Gallery's own synthetic-event source — wins over simulationRunner when set, same priority every other dual-source controller here uses.")]
        public IVfxEventSource galleryEventSource;
        [Tooltip("vfx-base ticket 07: which entity's Held Item this marker watches — null (the default, unchanged real-scene behaviour) means simulationRunner.LocalEntityId; the Gallery assigns its own GalleryCasterId instead.")]
        public EntityId? watchedEntityId;
        [Tooltip("Height above the ground (world units = Cells) the marker is drawn at — above FrostPipsController's own row (2.3) and CharacterLookController's own popup spawn height (2.4), so a Held Item switch's flash never overlaps either. Review round 1 (ticket 08): raised from 2.6 so the icon art clears the Star Mage's own hairline/HP bar from the default camera instead of reading as a hair accessory.")]
        public float heightAboveGround = 3.1f;
        [Tooltip("Width/height (Cells) of the vertical staff bar.")]
        public Vector2 staffSizeCells = new Vector2(0.12f, 0.5f);
        [Tooltip("Side length (Cells) of the shield square, shown only for the 1-hand staff + shield Held Item.")]
        public float shieldSizeCells = 0.22f;
        [Tooltip("How long the swap flash takes to settle back to the steady-state colour, in seconds (Time.time-scaled — round 1 review fix: nothing in Presentation sets Time.timeScale today, so this reads the same as real seconds, but the tooltip no longer claims a guarantee the code doesn't make).")]
        public float flashSeconds = 0.3f;
        [Tooltip("Assigned by the editor scene-builder script. Used so the marker billboards the same way sprites/bars/pips do.")]
        public CameraRigController cameraRig;
        [Tooltip("Storm Gust ticket 08: assigned by the editor scene-builder script (StormGustArtImporter) — the Codex placeholder Held Item icon art (Assets/Art/StormGust/held_staff_shield.png / held_two_hand_staff.png), keyed by Held Item id the same way ColorByHeldItemId already is. Empty/missing falls back to the plain staff-bar + shield-square shapes below (e.g. a test host with no art wired).")]
        public Sprite staffAndShieldSprite;
        [Tooltip("Storm Gust ticket 08: see staffAndShieldSprite's own tooltip.")]
        public Sprite twoHandStaffSprite;
        [Tooltip("Side length (Cells) of the Held Item icon, when art is wired. Review round 1 (ticket 08): raised from 0.5 alongside heightAboveGround so the icon floats clearly above the sprite instead of reading as a hair accessory.")]
        public float iconSizeCells = 0.8f;

        private static readonly Dictionary<string, Color> ColorByHeldItemId = new Dictionary<string, Color>
        {
            // A shield-blue/staff-gold palette mirroring the Star Mage's own
            // accent (the marker colors the shield
            // (blue) and staff (gold)) — reads both Held Items at a glance
            // and stays distinguishable from Frost Pips' blue-white pale
            // tint (see FrostPipsController.PipColor).
            { "staffAndShield", new Color(0.85f, 0.68f, 0.3f) },
            { "twoHandStaff", new Color(0.58f, 0.38f, 0.95f) },
        };

        private static readonly Color UnknownHeldItemColor = new Color(0.6f, 0.6f, 0.6f);
        private static readonly Color FlashColor = Color.white;

        private Transform _root;
        private SpriteRenderer _staffRenderer;
        private SpriteRenderer _shieldRenderer;

        /// <summary>
        /// Negative infinity puts t at 1 immediately, so the marker starts in its steady colour
        /// with no punch.
        /// </summary>
        private float _flashStartTime = float.NegativeInfinity;
        /// <summary>
        /// The source HandleEvents is currently attached to. It is compared by reference so each
        /// source is subscribed exactly once and the old one is released on change.
        /// </summary>
        private IVfxEventSource _subscribedSource;

        /// <summary>
        /// Dereferences simulationRunner when no override is set. A gallery-only setup with no
        /// runner must assign watchedEntityId.
        /// </summary>
        private EntityId WatchedEntityId => watchedEntityId ?? simulationRunner.LocalEntityId;

        private IVfxEventSource ResolveSource()
        {
            if (galleryEventSource != null)
            {
                return galleryEventSource;
            }
            // The gallery source wins whenever it is set. The runner is used only as the fallback.
            return simulationRunner;
        }

        private void Awake()
        {
            _root = new GameObject("HeldItemMarker").transform;
            _root.SetParent(transform, false);

            _staffRenderer = GroundFootprintMarker.CreateUnrotated("Staff", _root, UnknownHeldItemColor);
            _staffRenderer.transform.localScale = new Vector3(staffSizeCells.x, staffSizeCells.y, 1f);

            _shieldRenderer = GroundFootprintMarker.CreateUnrotated("Shield", _root, UnknownHeldItemColor);
            // Places the shield just right of the bar with a small gap, and slightly lowered. With
            // the defaults it sits at x = 0.06 + 0.121 = 0.181 and y = -0.1.
            _shieldRenderer.transform.localPosition = new Vector3(
                staffSizeCells.x * 0.5f + shieldSizeCells * 0.55f,
                -staffSizeCells.y * 0.2f,
                0f);
            _shieldRenderer.transform.localScale = new Vector3(shieldSizeCells, shieldSizeCells, 1f);
            // Off by default. ApplyLook shows it only for "staffAndShield" when no icon sprite is
            // wired.
            _shieldRenderer.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_subscribedSource != null)
            {
                _subscribedSource.EventsDrained -= HandleEvents;
            }
        }

        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            foreach (var simEvent in events)
            {
                if (simEvent is HeldItemChangedEvent)
                {
                    // PROJECTION (docs/presentation.md §7) matching
                    // CharacterLookController's own tier-up pattern.
                    var heldItemChanged = (HeldItemChangedEvent)simEvent;
                    // Only the watched entity's swaps flash. Events for other entities in the same
                    // drain are ignored.
                    if (heldItemChanged.EntityId == WatchedEntityId)
                    {
                        _flashStartTime = Time.time;
                    }
                }
            }
        }

        private void LateUpdate()
        {
            // Dual-source, same
            // priority as CharacterLookController/UnitRigLookup's own
            // event-subscription split.
            var source = ResolveSource();
            // Re-checked every frame because galleryEventSource can be set or cleared at runtime.
            // This moves the subscription between sources without double handlers.
            if (!ReferenceEquals(source, _subscribedSource))
            {
                if (_subscribedSource != null)
                {
                    _subscribedSource.EventsDrained -= HandleEvents;
                }
                _subscribedSource = source;
                if (_subscribedSource != null)
                {
                    _subscribedSource.EventsDrained += HandleEvents;
                }
            }

            if (source == null || !source.IsReady || _root == null)
            {
                return;
            }

            // When the snapshot is missing, the root keeps its last active state and position
            // rather than being hidden.
            if (!source.TryGetEntitySnapshot(WatchedEntityId, out var snapshot))
            {
                return;
            }

            var heldItemId = snapshot.CurrentHeldItemId;
            var hasHeldItem = !string.IsNullOrEmpty(heldItemId);
            // A null or empty id hides the whole marker, including any icon.
            _root.gameObject.SetActive(hasHeldItem);
            if (!hasHeldItem)
            {
                return;
            }

            ApplyLook(heldItemId);

            var gridPosition = source.TryGetRenderPosition(WatchedEntityId, out var renderPosition)
                ? renderPosition
                : snapshot.Position;
            _root.position = GridWorldMapping.CellPositionToWorld(
                gridPosition,
                source.SampleTerrainHeight(gridPosition) + heightAboveGround);

            if (cameraRig != null && cameraRig.IsReady)
            {
                _root.rotation = Quaternion.Euler(0f, cameraRig.YawDegrees, 0f);
            }
        }

        private void ApplyLook(string heldItemId)
        {
            var steadyColor = ColorByHeldItemId.TryGetValue(heldItemId, out var c) ? c : UnknownHeldItemColor;
            // t is 0 at the swap and reaches 1 after flashSeconds. A value of zero or less skips
            // the flash entirely.
            var t = flashSeconds > 0f ? Mathf.Clamp01((Time.time - _flashStartTime) / flashSeconds) : 1f;
            var flashedColor = Color.Lerp(FlashColor, steadyColor, t);
            // A small scale punch that settles back to 1 alongside the
            // color, so a switch reads as "something changed" even at a
            // glance (not just a subtle hue shift on a tiny marker).
            var scaleBoost = 1f + (1f - t) * 0.35f;

            // A wired icon replaces both shapes. The staff renderer is reused to draw the icon,
            // and the shield is hidden.
            var icon = SpriteForHeldItem(heldItemId);
            if (icon != null)
            {
                _staffRenderer.sprite = icon;
                _staffRenderer.color = flashedColor;
                // The icon path resets position and scale on every frame. The shape path below
                // sets only scale, so a sprite already assigned to the staff renderer stays on it
                // after switching to the shape path.
                _staffRenderer.transform.localPosition = Vector3.zero;
                _staffRenderer.transform.localScale = new Vector3(iconSizeCells * scaleBoost, iconSizeCells * scaleBoost, 1f);
                _shieldRenderer.gameObject.SetActive(false);
                return;
            }

            _staffRenderer.color = flashedColor;
            // The punch peaks at 1.35× and settles to 1×. With the defaults, the bar starts at
            // 0.162 × 0.675 Cells.
            _staffRenderer.transform.localScale = new Vector3(staffSizeCells.x * scaleBoost, staffSizeCells.y * scaleBoost, 1f);

            // Only this exact id gets the shield. Every other id, including unknown ones, draws
            // just the bar in its palette colour or in grey.
            var isStaffAndShield = heldItemId == "staffAndShield";
            // The 2-Hand Staff as the fallback — the
            // only other Held Item there is; any future Held Item
            // beyond these two falls back to the plain staff bar until this
            // marker grows a per-Held Item shape too.
            _shieldRenderer.gameObject.SetActive(isStaffAndShield);
            if (isStaffAndShield)
            {
                _shieldRenderer.color = flashedColor;
                _shieldRenderer.transform.localScale = new Vector3(shieldSizeCells * scaleBoost, shieldSizeCells * scaleBoost, 1f);
            }
        }

        private Sprite SpriteForHeldItem(string heldItemId)
        {
            // Mirrors the contract's own heldItemSprites map — see
            // Assets/Art/StormGust/GENERATION_NOTES.md's own rationale for
            // why the only shipped Held Item art is the Codex
            // placeholder icon, not per-Held Item cell-overlay frames.
            switch (heldItemId)
            {
                case "staffAndShield":
                    return staffAndShieldSprite;
                case "twoHandStaff":
                    return twoHandStaffSprite;
                // Any id other than the two known ones gets no icon, so it falls back to the shape
                // markers. An unassigned sprite field returns null and falls back the same way.
                default:
                    return null;
            }
        }
    }
}
