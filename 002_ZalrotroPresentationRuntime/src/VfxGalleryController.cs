/*
 * Drives a debug panel that previews VFX entries by raising synthetic simulation events into a set
 * of presentation controllers, all fed from one shared VfxGalleryEventSource. Awake points every
 * assigned controller at that source, registers the dummies' body renderers and builds the UI.
 * Start registers the caster and ally dummies as entity snapshots and starts LoadSheet, which
 * fills each controller's skill-id filters from the parsed sheet and builds the sorted list of
 * entries the panel cycles through. The Fire methods build a list of ISimEvent, usually copy the
 * current viewer team and spectator flag onto the source first, raise the list and log which event
 * types the source passed on. The class keeps its own state across button presses: the picked
 * entry, caster team, viewer mode, ground-effect ids, spirit counts, Stone phase, Cover link,
 * Cantor shield and selection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Bottom-left runtime panel for the standalone VFX Gallery scene.
    /// Lists every entry of design/vfx.json's skills and sharedVisuals sections; firing an
    /// event pushes it through the gallery's own controllers via VfxGalleryEventSource —
    /// the same code path those controllers run in the real game, never a reimplementation.
    ///
    /// Deliberately does NOT reimplement any controller's own guard logic. Viewer
    /// visibility uses the dedicated VfxGalleryEventSource.ViewerTeam seam instead.
    /// </summary>
    public sealed class VfxGalleryController : MonoBehaviour
    {
        /// <summary>
        /// Assigned by the editor scene-builder script. The Screen Space Overlay
        /// canvas this panel is built under.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. The Screen Space Overlay canvas this panel is built under.")]
        public Transform uiRoot;

        /// <summary>
        /// Assigned by the editor scene-builder script. The gallery's own
        /// synthetic-event GroundEffectVisualsController (galleryEventSource already wired).
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. The gallery's own synthetic-event GroundEffectVisualsController (galleryEventSource already wired).")]
        public GroundEffectVisualsController galleryGroundEffectVisuals;

        /// <summary>
        /// Assigned by the editor scene-builder script. The gallery's own synthetic-event
        /// CastCircleController (galleryEventSource already wired).
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. The gallery's own synthetic-event CastCircleController (galleryEventSource already wired).")]
        public CastCircleController galleryCastCircle;

        /// <summary>
        /// Assigned by the editor scene-builder script. The gallery's own
        /// synthetic-event CastFlashController (galleryEventSource already wired) — plays
        /// the one-shot cast flash for whichever picked entry has no castCircle template.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. vfx-base ticket 04's own synthetic-event CastFlashController (galleryEventSource already wired) — plays the one-shot cast flash for whichever picked entry has no castCircle template.")]
        public CastFlashController galleryCastFlash;

        /// <summary>
        /// Assigned by the editor scene-builder script. The gallery's
        /// own synthetic-event GroundCastTargetMarkerController (galleryEventSource already
        /// wired) — draws the landing telegraph (every viewer since 2026-10-05; rim colour
        /// is viewer-relative) for whichever picked entry's FireCastStart raises
        /// GroundCastTargetCellEvent.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. vfx-base ticket 04 review round 2's own synthetic-event GroundCastTargetMarkerController (galleryEventSource already wired) — draws the landing telegraph (every viewer since 2026-10-05; rim colour is viewer-relative) for whichever picked entry's FireCastStart raises GroundCastTargetCellEvent.")]
        public GroundCastTargetMarkerController galleryGroundCastTargetMarker;

        /// <summary>
        /// Assigned by the editor scene-builder script. The gallery's own
        /// synthetic-event OnUnitStatusVisualsController (galleryEventSource already wired)
        /// — plays Stone/Stun/Rooted/Slow/the Double Penance mark/Provoked/Revealed/the
        /// 'frozen' demo look on the gallery's own caster dummy.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. vfx-base ticket 03's own synthetic-event OnUnitStatusVisualsController (galleryEventSource already wired) — plays Stone/Stun/Rooted/Slow/the Double Penance mark/Provoked/Revealed/the 'frozen' demo look on the gallery's own caster dummy.")]
        public OnUnitStatusVisualsController galleryOnUnitStatusVisuals;

        /// <summary>
        /// Assigned by the editor scene-builder script.
        /// The real body renderer of the Dummy capsule SceneBuilder spawns at
        /// GalleryCell for GalleryCasterId — registered with the gallery's own synthetic
        /// source so Stone can tint it in place instead of drawing a separate overlay
        /// quad.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. vfx-base ticket 03 review round 1 must-fix: the real body renderer of the Dummy capsule SceneBuilder spawns at GalleryCell for GalleryCasterId — registered with the gallery's own synthetic source so Stone can tint it in place instead of drawing a separate overlay quad.")]
        public Renderer galleryCasterBodyRenderer;

        /// <summary>
        /// Assigned by the editor scene-builder script.
        /// The real body
        /// renderer of the Dummy capsule SceneBuilder now spawns at GalleryAllyCell for
        /// GalleryTargetId — registered the same way galleryCasterBodyRenderer is, so
        /// LinkVisualsController's own tether has a real body to end on, not empty air.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. vfx-base ticket 06 review round 1 must-fix ('Cover's tether runs from the caster to empty air'): the real body renderer of the Dummy capsule SceneBuilder now spawns at GalleryAllyCell for GalleryTargetId — registered the same way galleryCasterBodyRenderer is, so LinkVisualsController's own tether has a real body to end on, not empty air.")]
        public Renderer galleryAllyBodyRenderer;

        /// <summary>
        /// Assigned by the editor scene-builder script. The gallery's own
        /// synthetic-event GenericGroundEffectVisualsController (galleryEventSource
        /// already wired) — Barrier/Windwall/Mudsnare/Null Ground's persistent fixtures.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. vfx-base ticket 05's own synthetic-event GenericGroundEffectVisualsController (galleryEventSource already wired) — Barrier/Windwall/Mudsnare/Null Ground's persistent fixtures.")]
        public GenericGroundEffectVisualsController galleryGenericGroundEffectVisuals;

        /// <summary>
        /// Assigned by the editor scene-builder script. The gallery's own
        /// synthetic-event SongAuraVisualsController (galleryEventSource already wired)
        /// — Canticle/Requiem's caster-following song areas.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. vfx-base ticket 05's own synthetic-event SongAuraVisualsController (galleryEventSource already wired) — Canticle/Requiem's caster-following song areas.")]
        public SongAuraVisualsController gallerySongAuraVisuals;

        /// <summary>
        /// Assigned by the editor scene-builder script. The gallery's own
        /// synthetic-event GroundBurstController (galleryEventSource already wired) —
        /// Unearth/Starfall/Unweave's one-shot bursts, plus Truesight's reveal pulse.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. vfx-base ticket 05's own synthetic-event GroundBurstController (galleryEventSource already wired) — Unearth/Starfall/Unweave's one-shot bursts, plus Truesight's reveal pulse.")]
        public GroundBurstController galleryGroundBurst;

        /// <summary>
        /// Assigned by the editor scene-builder script. The gallery's own
        /// synthetic-event BuffAuraVisualsController (galleryEventSource already wired)
        /// — Sanctified Shield/Overcharge/Shield Wall/Mirror Shield/Sharpen's sheens plus
        /// Awakened/Berserk's body tint+trail.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. vfx-base ticket 06's own synthetic-event BuffAuraVisualsController (galleryEventSource already wired) — Sanctified Shield/Overcharge/Shield Wall/Mirror Shield/Sharpen's sheens plus Awakened/Berserk's body tint+trail.")]
        public BuffAuraVisualsController galleryBuffAuraVisuals;

        /// <summary>
        /// Assigned by the editor scene-builder script. The gallery's own
        /// synthetic-event LinkVisualsController (galleryEventSource already wired) —
        /// Cover's tether line to its linked ally.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. vfx-base ticket 06's own synthetic-event LinkVisualsController (galleryEventSource already wired) — Cover's tether line to its linked ally.")]
        public LinkVisualsController galleryLinkVisuals;

        /// <summary>
        /// Assigned by the editor scene-builder script. The gallery's own
        /// synthetic-event CounterVisualsController (galleryEventSource already wired)
        /// — Spirits' orbiting spheres.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. vfx-base ticket 06's own synthetic-event CounterVisualsController (galleryEventSource already wired) — Spirits' orbiting spheres.")]
        public CounterVisualsController galleryCounterVisuals;

        /// <summary>
        /// Assigned by the editor scene-builder script. The gallery's own
        /// synthetic-event BuffBarController (galleryEventSource already wired) —
        /// the level-C buff bar on whichever unit is currently selected.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. vfx-base ticket 06's own synthetic-event BuffBarController (galleryEventSource already wired) — the level-C buff bar on whichever unit is currently selected.")]
        public BuffBarController galleryBuffBar;

        /// <summary>
        /// Assigned by the editor scene-builder script. The gallery's own
        /// synthetic-event HitVisualsController (galleryEventSource already wired) —
        /// Heal/Deliverance/Spellbolt/Frostlock/Nirvana's Judgment/Sweeping Blow/Trash
        /// Talk/Decoherence/Silencing Word/Mana Burn/Mana Swap/Fossilize/Flash/Spirit
        /// Shatter's own bolt/burst/tether/trail.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. vfx-base ticket 07's own synthetic-event HitVisualsController (galleryEventSource already wired) — Heal/Deliverance/Spellbolt/Frostlock/Nirvana's Judgment/Sweeping Blow/Trash Talk/Decoherence/Silencing Word/Mana Burn/Mana Swap/Fossilize/Flash/Spirit Shatter's own bolt/burst/tether/trail.")]
        public HitVisualsController galleryHitVisuals;

        /// <summary>
        /// Assigned by the editor scene-builder script. The gallery's own
        /// synthetic-event GroundBurstController (galleryEventSource already
        /// wired) — Shield Block/Parry's block/parry flash.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. vfx-base ticket 07's own synthetic-event GroundBurstController (galleryEventSource already wired) — Shield Block/Parry's block/parry flash, deferred from ticket 06.")]
        public GroundBurstController galleryDefensiveReaction;

        /// <summary>
        /// Assigned by the editor scene-builder script. The
        /// gallery's own synthetic-event HeldItemMarkerController (galleryEventSource +
        /// watchedEntityId=GalleryCasterId already wired) — the sheet's new 'heldItemSwap'
        /// shared visual.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. vfx-base ticket 07: the gallery's own synthetic-event HeldItemMarkerController (galleryEventSource + watchedEntityId=GalleryCasterId already wired) — the sheet's new 'heldItemSwap' shared visual.")]
        public HeldItemMarkerController galleryHeldItemMarker;

        /// <summary>
        /// Assigned by the editor scene-builder script. The real, live simulation —
        /// Blizzard plays through this one directly (spec: 'Blizzard plays through it as
        /// the reference case'), never through the synthetic source.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. The real, live simulation — Blizzard plays through this one directly (spec: 'Blizzard plays through it as the reference case'), never through the synthetic source.")]
        public SimulationRunner realSimulationRunner;

        /// <summary>
        /// Assigned by the editor scene-builder script.
        /// The same CameraRigController the real Player follows — this class only ever
        /// swaps its public 'target' Transform (the plain follow-point
        /// CameraRigController.LateUpdate already reads every frame), never its own
        /// yaw/zoom/math, so 'Focus Gallery' below needs no changes to that class at all.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script (arena-followups 03, item 1). The same CameraRigController the real Player follows — this class only ever swaps its public 'target' Transform (the plain follow-point CameraRigController.LateUpdate already reads every frame), never its own yaw/zoom/math, so 'Focus Gallery' below needs no changes to that class at all.")]
        public CameraRigController cameraRig;

        /// <summary>
        /// Which arena this Gallery scene was built on (one Gallery
        /// scene per arena) — picks GalleryCell.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. Map + vfx-base merge: which arena this Gallery scene was built on (one Gallery scene per arena) — picks GalleryCell.")]
        public ArenaId galleryArena = ArenaId.Sandbox;

        /// <summary>
        /// Total shield capacity the Cantor shield demo splits into equal parts per hit; see
        /// FireCantorShieldHit for how the part size is derived.
        /// </summary>
        private const int GalleryShieldCapacity = 1000;
        /// <summary>
        /// Status id used both to look up the shield's hit count in skills.json and for the
        /// applied/expired events on the ally dummy.
        /// </summary>
        private const string CantorShieldId = "sanctifiedShield";

        /// <summary>
        /// The one event source every gallery controller is pointed at in Awake; every synthetic
        /// event and entity snapshot in this class goes through it.
        /// </summary>
        private readonly VfxGalleryEventSource _source = new VfxGalleryEventSource();
        /// <summary>
        /// Sorted, merged ids of the sheet's skills and sharedVisuals sections; stays empty until
        /// LoadSheet succeeds, and most Fire methods return early while it is empty.
        /// </summary>
        private List<string> _skillIds = new List<string>();
        /// <summary>
        /// Index into _skillIds of the picked entry; CycleSkill keeps it in 0..Count-1 and
        /// SelectSkill only sets it to an index that exists.
        /// </summary>
        private int _skillIndex;
        /// <summary>
        /// Team stamped on the caster snapshot and on team-owned events; the viewer context is
        /// derived from it, so flipping it changes what 'My Team' and 'Enemy Team' mean.
        /// </summary>
        private Team _casterTeam = Team.A;
        /// <summary>
        /// Cycled MyTeam -&gt; EnemyTeam -&gt; Spectator -&gt; MyTeam by CycleViewerMode; the
        /// enum's 0..2 values are relied on by its modulo arithmetic.
        /// </summary>
        private ViewerMode _viewerMode = ViewerMode.MyTeam;
        /// <summary>
        /// Monotonic id counter shared by every ground effect this class spawns (Ground Spawn,
        /// spawn-at, overlap demos), so no two spawned effects share an id.
        /// </summary>
        private int _nextGroundEffectId = 1;
        /// <summary>
        /// Id of the effect the 'Ground Spawn' button last spawned, or null; Ground Spawn expires
        /// it before spawning again, Barrier Block requires it, and FireHit uses it to pick the
        /// damage source.
        /// </summary>
        private int? _activeGroundEffectId;
        /// <summary>
        /// Set by FireCastStart and cleared by FireCastEnd, so Cast End does nothing unless a Cast
        /// Start came first.
        /// </summary>
        private bool _casting;
        /// <summary>
        /// Stone alternates phases on successive 'Status/Buff On' presses: true means the next
        /// press applies "stonePetrifying", false means "stone".
        /// </summary>
        private bool _stonePetrifyingNext = true;
        /// <summary>
        /// Which Stone status id is currently on the caster, so ending it expires the same id that
        /// was applied; null when no Stone phase is active.
        /// </summary>
        private string _stoneActiveStatusId;
        /// <summary>
        /// Caster's spirit count as reported in CounterChangedEvent; the cast-end skills clamp it
        /// to 0..MaxSpiritsCount, while the Spirits entry's on/off buttons use their own bounds.
        /// </summary>
        private int _spiritsCount;
        private const int MaxSpiritsCount = 5;
        /// <summary>
        /// Index into HeldItemIds of the item last sent; FireHeldItemSwap advances it before use,
        /// so the first press sends the second item.
        /// </summary>
        private int _heldItemIndex;
        /// <summary>
        /// Link id of the Cover tether this class applied through the Spirits/Cover status buttons,
        /// or null when none is up; blocks a second link until it is ended.
        /// </summary>
        private int? _coverLinkId;
        private int _nextLinkId = 1;
        /// <summary>
        /// Mirrors whether the caster is currently selected on the source, so SelectCaster and
        /// DeselectCaster can skip redundant calls and keep the button label in step.
        /// </summary>
        private bool _selected;
        /// <summary>
        /// Whether the Cantor shield status is currently applied to the ally dummy; the next Shield
        /// Hit re-applies it when false.
        /// </summary>
        private bool _cantorShieldUp;
        /// <summary>
        /// Hits left before the shield breaks, reset to the design hit count whenever the shield is
        /// (re)applied.
        /// </summary>
        private int _cantorShieldHitsLeft;
        private int _cantorShieldCapacityLeft;
        /// <summary>
        /// Hit count read from skills.json on the first Shield Hit; null means not loaded yet, and
        /// a failed load or parse caches 0 so the file is not read again.
        /// </summary>
        private int? _cantorShieldDesignHits;
        private static readonly EntityId TemplarGalleryAttackerId = new EntityId(-1002);
        /// <summary>
        /// Negative ids are used for the gallery's dummies, with separate ids for the caster and
        /// for the ally/target standing beside it.
        /// </summary>
        private static readonly EntityId GalleryCasterId = new EntityId(-1000);
        private static readonly EntityId GalleryTargetId = new EntityId(-1001);
        /// <summary>
        /// Two held items FireHeldItemSwap toggles between on the caster snapshot.
        /// </summary>
        private static readonly string[] HeldItemIds = { "staffAndShield", "twoHandStaff" };
        /// <summary>
        /// Fake cast time before Starfall Rain's CastCompletedEvent; every meteor shadow and impact
        /// in the rain is scheduled at or after this offset.
        /// </summary>
        internal const float StarfallRainFakeCastSeconds = 1f;
        /// <summary>
        /// Seven cell offsets from GalleryCell for successive meteors; meteor m lands at offset m %
        /// 7, so an eighth meteor reuses the first offset (0, 0).
        /// </summary>
        internal static readonly (int dx, int dy)[] StarfallRainOffsets =
        {
            (0, 0), (1, 1), (2, -2), (-2, 1), (-1, -2), (2, 1), (-2, 2),
        };
        private static readonly EntityId GalleryEnemyCasterId = new EntityId(-1002);
        /// <summary>
        /// Lifetime sent with Blizzard (iceField) spawns and the overlap demo's Null Grounds, long
        /// enough that they stay up while the demo steps play.
        /// </summary>
        private const double GalleryBlizzardDurationSeconds = 60.0;
        /// <summary>
        /// Ids of every ground effect the overlap and Blizzard-holes demos spawned, so
        /// ClearGroundOverlapDemo can expire them all in one go.
        /// </summary>
        private readonly List<int> _overlapDemoGroundEffectIds = new List<int>();
        /// <summary>
        /// Spirit count of the target dummy for the Spirit Shatter demo; it starts full and each
        /// Spirit Shatter cast end removes one until it reaches zero.
        /// </summary>
        private int _enemySpiritsCount = MaxSpiritsCount;
        /// <summary>
        /// Hits blocked by the current Ground Spawn effect; reset to zero on each spawn and
        /// increased once per Barrier Block press.
        /// </summary>
        private int _barrierBlockedCount;
        private Coroutine _overlapDemoRoutine;
        /// <summary>
        /// Five statuses the buff bar stack demo applies together to the caster and later expires
        /// together.
        /// </summary>
        private static readonly string[] BuffBarStackDemoSkillIds =
        {
            "halo", "divineHaste", "blessedArms", "quickeningRite", "ironWill",
        };
        /// <summary>
        /// Damage numbers used for synthetic hits: one point of damage leaving the target at zero
        /// hp.
        /// </summary>
        private const int SyntheticHitAmount = 1;
        private const int SyntheticTargetHpAfter = 0;

        /// <summary>
        /// Parsed vfx.json; null until LoadSheet succeeds, and only read once _skillIds is
        /// non-empty.
        /// </summary>
        private VfxSheet _sheet;
        /// <summary>
        /// Labels created in BuildHierarchy and rewritten as the picked entry, team, viewer mode,
        /// selection, camera focus or log message change.
        /// </summary>
        private Text _skillLabel;
        private Text _skillDetailLabel;
        private Text _casterTeamButtonLabel;
        private Text _viewerModeButtonLabel;
        private Text _selectButtonLabel;
        private Text _focusButtonLabel;
        private Text _logLabel;

        /// <summary>
        /// The gallery's fixed demo cell, derived from galleryArena via GalleryCellFor().
        /// </summary>
        public Cell GalleryCell => GalleryCellFor(galleryArena);

        /// <summary>
        /// Maps each arena to its fixed demo cell; Sandbox and any arena not listed fall through to
        /// (35, 35).
        /// </summary>
        public static Cell GalleryCellFor(ArenaId arenaId) => arenaId switch
        {
            ArenaId.WardensCross => new Cell(26, 30),
            ArenaId.CrownfallIsles => new Cell(30, 36),
            ArenaId.RuinedTown => new Cell(30, 33),
            _ => new Cell(35, 35),
        };

        /// <summary>
        /// The ally dummy's cell, three cells along X from GalleryCell — where
        /// GalleryTargetId stands, so LinkVisualsController's tether has a body to end on.
        /// </summary>
        public Cell GalleryAllyCell => AllyCellFor(GalleryCell);

        /// <summary>
        /// Three cells along Y from the gallery caster — where the
        /// one-shot Flash demo's end-teleport lands (the "destination" half of the
        /// two-part reference).
        /// </summary>
        public Cell GalleryFlashDestinationCell => new Cell(GalleryCell.X, GalleryCell.Y + 3);

        /// <summary>
        /// Returns the cell three columns along X from the given one; for the Sandbox cell (35, 35)
        /// that is (38, 35).
        /// </summary>
        public static Cell AllyCellFor(Cell galleryCell) => new Cell(galleryCell.X + 3, galleryCell.Y);

        /// <summary>
        /// The gallery focus anchor's world position: the Gallery Cell's own terrain
        /// center, if SimulationRunner.SampleTerrainHeight is handed in;
        /// GridWorldMapping.CellCenterToWorld(cell, 0f) otherwise.
        /// </summary>
        public static Vector3 GalleryFocusWorldPosition(ArenaId arenaId, Func<Cell, float> sampleTerrainHeight)
        {
            // When no height sampler is passed the terrain height is 0, so the anchor sits on the
            // grid plane rather than on the terrain.
            var cell = GalleryCellFor(arenaId);
            var terrainHeight = sampleTerrainHeight != null ? sampleTerrainHeight(cell) : 0f;
            return GridWorldMapping.CellCenterToWorld(cell, terrainHeight);
        }

        /// <summary>
        /// True once LoadSheet has produced at least one entry; before that, most Fire methods and
        /// label refreshes fall back to their empty cases.
        /// </summary>
        public bool IsReady => _skillIds.Count > 0;

        /// <summary>
        /// 'Focus Gallery' button state — read by the smoke tests to assert the camera
        /// flips (CameraRigController.target == the gallery focus anchor while on) and
        /// back (== the Player's own Transform while off).
        /// </summary>
        public bool IsFocusedOnGallery => _focusedOnGallery;

        /// <summary>
        /// Camera follow target captured in Awake before any focus toggle, so turning focus off can
        /// hand back that exact Transform.
        /// </summary>
        private Transform _playerTarget;
        /// <summary>
        /// Created on first focus and reused afterwards, parented under this object.
        /// </summary>
        private Transform _galleryFocusAnchor;
        private bool _focusedOnGallery;

        /// <summary>
        /// galleryGroundEffectVisuals and galleryCastCircle are dereferenced here, in LoadSheet and
        /// in RefreshSkillLabel without a null check, so the scene must assign both; every other
        /// controller field is optional and skipped when unassigned.
        /// </summary>
        private void Awake()
        {
            // Wired up front (not only in Start()) so BuildHierarchy()'s initial selection
            // and any caller that fires an event before Start() has run still hit a live
            // source rather than a silently null one.
            galleryGroundEffectVisuals.galleryEventSource = _source;
            galleryCastCircle.galleryEventSource = _source;
            if (galleryCastFlash != null)
            {
                galleryCastFlash.galleryEventSource = _source;
            }
            if (galleryGroundCastTargetMarker != null)
            {
                galleryGroundCastTargetMarker.galleryEventSource = _source;
            }
            if (galleryOnUnitStatusVisuals != null)
            {
                galleryOnUnitStatusVisuals.galleryEventSource = _source;
            }
            if (galleryGenericGroundEffectVisuals != null)
            {
                galleryGenericGroundEffectVisuals.galleryEventSource = _source;
            }
            if (gallerySongAuraVisuals != null)
            {
                gallerySongAuraVisuals.galleryEventSource = _source;
            }
            if (galleryGroundBurst != null)
            {
                galleryGroundBurst.galleryEventSource = _source;
            }
            if (galleryBuffAuraVisuals != null)
            {
                galleryBuffAuraVisuals.galleryEventSource = _source;
            }
            if (galleryLinkVisuals != null)
            {
                galleryLinkVisuals.galleryEventSource = _source;
            }
            if (galleryCounterVisuals != null)
            {
                galleryCounterVisuals.galleryEventSource = _source;
            }
            if (galleryBuffBar != null)
            {
                galleryBuffBar.galleryEventSource = _source;
            }
            if (galleryHitVisuals != null)
            {
                galleryHitVisuals.galleryEventSource = _source;
            }
            if (galleryDefensiveReaction != null)
            {
                galleryDefensiveReaction.galleryEventSource = _source;
            }
            if (galleryHeldItemMarker != null)
            {
                galleryHeldItemMarker.galleryEventSource = _source;
                // The held-item marker only reacts to the entity it watches, so it is pointed at
                // the caster dummy that FireHeldItemSwap updates.
                galleryHeldItemMarker.watchedEntityId = GalleryCasterId;
            }
            if (galleryCasterBodyRenderer != null)
            {
                // Registers each dummy's real body renderer under its entity id so controllers
                // resolving a unit's body through the source find these capsules.
                _source.SetBodyRenderer(GalleryCasterId, galleryCasterBodyRenderer);
            }
            if (galleryAllyBodyRenderer != null)
            {
                _source.SetBodyRenderer(GalleryTargetId, galleryAllyBodyRenderer);
            }
            // The lambda reads realSimulationRunner each time it is invoked, so a runner assigned
            // or changed after Awake is still picked up.
            _source.TerrainProvider = () => realSimulationRunner != null
                ? realSimulationRunner.Terrain
                : null;
            // Stored before any focus toggle can overwrite cameraRig.target.
            _playerTarget = cameraRig != null ? cameraRig.target : null;
            // Copies the initial viewer team and spectator flag onto the source before the UI
            // exists, so the source starts out consistent with the 'My Team' default.
            SyncSourceViewerContext();
            // Must run before any RefreshSkillLabel or Log call that writes to the panel's labels,
            // since those labels are created here.
            BuildHierarchy();
        }

        private void Start()
        {
            // Synthetic caster: the gallery's own caster dummy at GalleryCell.
            _source.SetEntity(new EntitySnapshot(
                GalleryCasterId, GalleryCell, null, 0f, Vec2.FromCell(GalleryCell),
                EntityKind.Player, 1, 1, 0, 0, null, 0f, false, 0, 0, 0, null, null, _casterTeam));
            // Synthetic ally/target: the second dummy at GalleryAllyCell (GalleryCell + (3, 0)).
            _source.SetEntity(new EntitySnapshot(
                GalleryTargetId, GalleryAllyCell, null, 0f, Vec2.FromCell(GalleryAllyCell),
                EntityKind.Player, 1, 1, 0, 0, null, 0f, false, 0, 0, 0, null, null, _casterTeam));
            // Runs after both dummies are registered, so anything the sheet load triggers already
            // finds them on the source.
            StartCoroutine(LoadSheet());
        }

        /// <summary>
        /// Loads and parses design/vfx.json, then configures the controllers' filters from it; any
        /// load or parse failure logs and stops, leaving _skillIds empty so the panel stays in its
        /// loading state.
        /// </summary>
        private IEnumerator LoadSheet()
        {
            // Hold the gallery's own controllers until the redrawn art preload is done —
            // VfxRedrawnPreloader's ready flag is the single gate.
            yield return VfxRedrawnPreloader.WaitUntilReady();
            // A non-zero failure count is only logged; loading carries on regardless.
            if (VfxRedrawnPreloader.FailedCount != 0)
            {
                Log($"Redrawn preload: {VfxArtSetService.PreloadedRedrawnCount} files cached, failed count {VfxRedrawnPreloader.FailedCount}.");
            }

            string json = null;
            string error = null;
            // Whichever callback fires sets json or error; a null error means json is parsed next.
            yield return DesignDataService.LoadText(
                "design/vfx.json",
                onSuccess: t => json = t,
                onError: e => error = e);
            if (error != null)
            {
                Log($"VFX sheet failed to load: {error}");
                yield break;
            }
            try
            {
                // Only DesignDataException is caught; any other exception from parsing ends this
                // coroutine with no log line from here.
                _sheet = DesignDataLoader.LoadVfxSheet(json, "vfx.json");
            }
            catch (DesignDataException e)
            {
                Log($"VFX sheet failed to parse: {e.Message}");
                yield break;
            }
            // Each controller gets the id list computed from the sheet for its own kind of visual,
            // so a controller only reacts to events for ids in its list.
            galleryGroundEffectVisuals.handledSkillIds =
                VfxGroundEffectVisibility.StormFixtureSkillIds(_sheet);
            if (galleryGenericGroundEffectVisuals != null)
            {
                galleryGenericGroundEffectVisuals.handledSkillIds =
                    VfxGroundEffectVisibility.GroundFixtureSkillIds(_sheet);
            }
            if (gallerySongAuraVisuals != null)
            {
                gallerySongAuraVisuals.handledStatusIds =
                    VfxGroundEffectVisibility.SongAuraSkillIds(_sheet);
            }
            if (galleryGroundBurst != null)
            {
                galleryGroundBurst.groundBurstSkillIds =
                    VfxGroundEffectVisibility.GroundBurstSkillIds(_sheet);
                // Truesight is listed by hand as the one cast-pulse skill instead of being derived
                // from the sheet.
                galleryGroundBurst.castPulseSkillIds = new List<string> { "truesight" };
            }
            if (galleryBuffAuraVisuals != null)
            {
                galleryBuffAuraVisuals.sheenSkillIds =
                    VfxBuffVisibility.SheenOverlayBuffSkillIds(_sheet);
                galleryBuffAuraVisuals.bodyTintSkillIds =
                    VfxBuffVisibility.BodyTintBuffSkillIds(_sheet);
            }
            if (galleryLinkVisuals != null)
            {
                galleryLinkVisuals.handledSkillIds =
                    VfxBuffVisibility.LinkSkillIds(_sheet);
            }
            if (galleryCounterVisuals != null)
            {
                galleryCounterVisuals.handledCounterIds =
                    VfxBuffVisibility.CounterSkillIds(_sheet);
            }
            if (galleryBuffBar != null)
            {
                galleryBuffBar.handledSkillIds =
                    VfxBuffVisibility.BuffBarSkillIds(_sheet);
            }

            // Every skill entry + every non-skill sharedVisuals entry, in one
            // flat list ("skill vs non-skill is display metadata only, never a separate
            // code path" — the panel treats both kinds identically).
            _skillIds = _sheet.Skills.Keys.Concat(_sheet.SharedVisuals.Keys)
                .OrderBy(id => id, StringComparer.Ordinal).ToList();
            // Starts on iceField when the sheet has it; IndexOf returns -1 otherwise and Math.Max
            // turns that into 0, the first sorted entry.
            _skillIndex = Math.Max(0, _skillIds.IndexOf("iceField"));
            // Refreshing here also sets the cast-circle, cast-flash and hit-visual filters for the
            // initial entry.
            RefreshSkillLabel();
            Log($"Loaded {_skillIds.Count} VFX sheet entries.");
        }

        /// <summary>
        /// Resolves the picked id to its sheet entry, or null while nothing is loaded.
        /// </summary>
        private VfxSheetEntry CurrentEntry()
        {
            if (_skillIds.Count == 0)
            {
                return null;
            }
            var id = _skillIds[_skillIndex];
            // Skills is tried first, so an id present in both sections always resolves to the
            // skill entry; the SharedVisuals indexer is reached only for ids taken from its own
            // keys.
            return _sheet.Skills.TryGetValue(id, out var skill) ? skill : _sheet.SharedVisuals[id];
        }

        private string CurrentSkillId()
        {
            return _skillIds.Count > 0 ? _skillIds[_skillIndex] : null;
        }

        /// <summary>
        /// Moves the pick by delta and wraps around both ends.
        /// </summary>
        private void CycleSkill(int delta)
        {
            if (_skillIds.Count == 0)
            {
                return;
            }
            // C#'s % keeps the sign of the left operand, so from index 0 with delta -1 and 10
            // entries the result is -1; the fix-up below turns it into 9.
            _skillIndex = (_skillIndex + delta) % _skillIds.Count;
            if (_skillIndex < 0)
            {
                _skillIndex += _skillIds.Count;
            }
            RefreshSkillLabel();
        }

        /// <summary>
        /// Writes the picked entry's labels and retargets the cast circle, cast flash and hit
        /// visuals to that one entry, so the next Cast Start/End exercises only this skill's
        /// visuals.
        /// </summary>
        private void RefreshSkillLabel()
        {
            var entry = CurrentEntry();
            if (entry == null)
            {
                _skillLabel.text = "(loading...)";
                _skillDetailLabel.text = "";
                return;
            }
            // Leaving Stone resets its phase tracking, so coming back to Stone starts again with
            // the petrifying phase.
            if (entry.Id != "stone")
            {
                _stonePetrifyingNext = true;
                _stoneActiveStatusId = null;
            }
            _skillLabel.text = $"{entry.DisplayName} (RO: {entry.RoName})";
            _skillDetailLabel.text =
                $"templates: {string.Join(", ", entry.Templates)}\n" +
                $"art: {entry.ArtStatus}\n" +
                $"telegraph: {entry.Telegraph}\n" +
                $"cast: {entry.CastVisual}\n" +
                $"hit: {entry.HitVisual}\n" +
                $"status: {entry.StatusVisual}";

            // This gallery spawns its own single CastCircleController
            // instance, so enabling a timed entry's circle just means registering exactly
            // this skill id as castCircleSkillIds' one entry. Instant entries register an
            // empty list — the cast-flash instance below covers those instead, filtered by
            // the same VfxCastVisibility.EffectiveCastKind seam (never entry.CastVisual raw).
            bool isSheetSkill = _sheet.Skills.ContainsKey(entry.Id);
            // Only entries in the skills section can be timed; sharedVisuals entries never drive
            // the circle or the flash.
            bool timed = isSheetSkill
                && VfxCastVisibility.EffectiveCastKind(entry) == "timed";
            // A skill's own bespoke paired cast visual already covers its cast, so this
            // generic instance never doubles up.
            bool genericCircle = timed && VfxLiveSkills.BespokeCastCircleSkillIds()
                .Contains(entry.Id) == false;
            // For example, a timed skill with no bespoke circle gets [its id]; an instant skill, a
            // bespoke one or a shared visual gets an empty list, so the generic circle ignores its
            // casts.
            galleryCastCircle.castCircleSkillIds = genericCircle
                ? new List<string> { entry.Id }
                : new List<string>();

            // Forward this entry's own castElement to every gallery consumer below, reusing
            // the same one-entry filter as galleryCastCircle.
            var elementEntries = entry.CastElement != null
                ? new List<SkillElementEntry> { new SkillElementEntry(entry.Id, entry.CastElement) }
                : new List<SkillElementEntry>();
            // The same one-entry element list is handed to the circle, the flash and the hit
            // visuals, so all three colour the picked entry alike.
            galleryCastCircle.castElementEntries = elementEntries;

            // This gallery's single cast-flash instance plays the
            // one-shot for the currently-picked sheet skill whenever its effective cast kind
            // is not "timed" and the skill has no cast flash of its own.
            if (galleryCastFlash != null)
            {
                // The flash gets [id] only for a sheet skill that is not timed and has no own cast
                // flash; shared visuals, timed skills and skills with their own flash get an empty
                // list.
                galleryCastFlash.castFlashSkillIds =
                    !isSheetSkill || timed || VfxLiveSkills.OwnCastFlashSkillIds().Contains(entry.Id)
                    ? new List<string>()
                    : new List<string> { entry.Id };
                galleryCastFlash.castElementEntries = elementEntries;
            }

            if (galleryHitVisuals != null)
            {
                galleryHitVisuals.castElementEntries = elementEntries;
            }
        }

        /// <summary>
        /// Device-smoke-only seam: points this gallery's 'Viewing as' control at a
        /// specific viewer. CycleViewerMode() is the only production writer of _viewerMode
        /// and always ends in SyncSourceViewerContext() — this just calls it until the
        /// same end state, so the smoke drives the exact same wiring the UI button does.
        /// </summary>
        public void SetViewerModeForSmokeCapture(bool enemyTeam, bool spectator)
        {
            // Spectator wins when both flags are set.
            var target = spectator ? ViewerMode.Spectator : enemyTeam ? ViewerMode.EnemyTeam : ViewerMode.MyTeam;
            // The three modes cycle, so this loop runs at most twice; each step goes through
            // CycleViewerMode and so updates the button label and the source.
            while (_viewerMode != target)
            {
                CycleViewerMode();
            }
        }

        /// <summary>
        /// Device-smoke-only seam: jumps this gallery's own picked skill to an exact sheet
        /// id instead of cycling one &lt; &gt; step at a time. No-op (logged) if the id isn't
        /// in _skillIds.
        /// </summary>
        public void SelectSkill(string id)
        {
            // Ids are matched exactly (List.IndexOf with string equality), so the casing must
            // match the sheet keys.
            var index = _skillIds.IndexOf(id);
            if (index < 0)
            {
                Debug.LogWarning($"VfxGalleryController: SelectSkill('{id}') — no such VFX sheet entry (sheet loaded: {_skillIds.Count > 0}).");
                return;
            }
            _skillIndex = index;
            RefreshSkillLabel();
        }

        /// <summary>
        /// Flipping the team re-syncs the viewer context, since MyTeam and EnemyTeam are defined
        /// relative to the caster's team.
        /// </summary>
        private void ToggleCasterTeam()
        {
            _casterTeam = Opposite(_casterTeam);
            _casterTeamButtonLabel.text = _casterTeam == Team.A ? "Team A" : "Team B";
            SyncSourceViewerContext();
        }

        private void CycleViewerMode()
        {
            // Relies on the enum values being 0, 1 and 2: from Spectator (2) the next value is (2
            // + 1) % 3 = 0, MyTeam.
            _viewerMode = (ViewerMode)(((int)_viewerMode + 1) % 3);
            _viewerModeButtonLabel.text = _viewerMode switch
            {
                ViewerMode.MyTeam => "My Team",
                ViewerMode.EnemyTeam => "Enemy Team",
                _ => "Spectator",
            };
            SyncSourceViewerContext();
        }

        /// <summary>
        /// The viewer's context for the current 'Viewing as' mode: the caster's own team,
        /// the opposite team, or a spectator. Feeds VfxGalleryEventSource.ViewerTeam/
        /// IsSpectator via SyncSourceViewerContext.
        /// </summary>
        private IVfxViewerContext CurrentViewerContext()
        {
            // A spectator context always reports Team.A as its team alongside the spectator flag.
            return _viewerMode switch
            {
                ViewerMode.MyTeam => new StaticViewerContext(false, _casterTeam),
                ViewerMode.EnemyTeam => new StaticViewerContext(false, Opposite(_casterTeam)),
                _ => new StaticViewerContext(true, Team.A),
            };
        }

        private static Team Opposite(Team team) => team == Team.A ? Team.B : Team.A;

        /// <summary>
        /// Flips this gallery's own CameraRigController.target
        /// between its original follow-the-Player anchor and a dedicated synthetic anchor
        /// sitting exactly on the Gallery Cell's own terrain center. This only ever
        /// reassigns the one public Transform CameraRigController.LateUpdate already reads
        /// every frame as its follow point (never that class's own yaw/zoom/math). Turning
        /// it off restores the exact original reference captured in Awake().
        /// </summary>
        public void ToggleFocusGallery()
        {
            // Without a camera rig the toggle state is left unchanged, so the button label still
            // reads 'Focus Gallery'.
            if (cameraRig == null)
            {
                Debug.LogWarning("VfxGalleryController: Focus Gallery has no cameraRig wired up — rebuild the VFX Gallery scenes via Editor menu \"Zalrotro/Build All VFX Gallery Scenes\" (or \"Zalrotro/Build VFX Gallery Scene (Sandbox)\" for just the sandbox) and try again.");
                Log("Focus Gallery: no camera rig — rebuild the VFX Gallery scenes (see console).");
                return;
            }
            // Same for an unloaded rig: returns before flipping the state.
            if (!cameraRig.IsReady)
            {
                Log("Focus Gallery: the camera rig hasn't finished loading design/camera.json yet — try again in a moment.");
                return;
            }

            // State flips only after both checks pass, so the label and the camera target stay in
            // step.
            _focusedOnGallery = !_focusedOnGallery;
            if (_focusedOnGallery)
            {
                // Creating the anchor once and reusing it keeps a single focus object under this
                // controller however often focus is toggled.
                if (_galleryFocusAnchor == null)
                {
                    var anchor = new GameObject("VfxGalleryFocusAnchor");
                    anchor.transform.SetParent(transform, false);
                    _galleryFocusAnchor = anchor.transform;
                }
                // Recomputed on every switch-on, so the anchor tracks the current terrain height
                // when a runner is present and falls back to height 0 when it is not.
                _galleryFocusAnchor.position = GalleryFocusWorldPosition(galleryArena, realSimulationRunner != null
                    ? realSimulationRunner.SampleTerrainHeight
                    : null);
                cameraRig.target = _galleryFocusAnchor;
                // Reset to the fixed overview angle so the whole Gallery Cell is actually in
                // frame, rather than the player's own yaw/zoom.
                cameraRig.ResetToDefault();
                Log($"Focus Gallery: camera now centred on the Gallery Cell ({GalleryCell.X},{GalleryCell.Y}).");
            }
            else
            {
                // Hands back the Transform captured in Awake, which may be null if the rig had no
                // target then.
                cameraRig.target = _playerTarget;
                Log("Focus Gallery: camera back to following the Player.");
            }
            if (_focusButtonLabel != null)
            {
                _focusButtonLabel.text = _focusedOnGallery ? "Follow Player" : "Focus Gallery";
            }
        }

        /// <summary>
        /// Copies the current viewer mode onto the source's viewer team and spectator flag; the
        /// Fire methods call this before raising so visibility filtering uses the mode shown on the
        /// button.
        /// </summary>
        private void SyncSourceViewerContext()
        {
            var context = CurrentViewerContext();
            _source.ViewerTeam = context.ViewerTeam;
            _source.IsSpectator = context.IsSpectator;
        }

        /// <summary>
        /// Simulates "an entity starting to cast the currently-picked skill" at the
        /// gallery's synthetic caster, targeted at GalleryCell (no target unit needed).
        /// </summary>
        public void FireCastStart()
        {
            // No-op until the sheet has loaded.
            var entry = CurrentEntry();
            if (entry == null)
            {
                return;
            }
            // Arms FireCastEnd; without this flag Cast End returns early.
            _casting = true;
            // Refresh the caster's snapshot to reflect the picked skill being cast.
            _source.SetEntity(new EntitySnapshot(
                GalleryCasterId, GalleryCell, null, 0f, Vec2.FromCell(GalleryCell),
                EntityKind.Player, 1, 1, 0, 0, entry.Id, 0f, false, 0, 0, 0, null, null, _casterTeam));
            SyncSourceViewerContext();
            // Every cast start raises a CastStartedEvent for the picked id; the ground-target and
            // counter events below are added only for the entries that need them.
            var events = new List<ISimEvent>
            {
                new CastStartedEvent(GalleryCasterId, entry.Id, null, 1.5),
            };
            // The check is on the sheet entry's templates list, not on the skill id.
            if (entry.Templates.Contains("groundEffect"))
            {
                // Ground-targeted entries also raise the landing telegraph at GalleryCell.
                events.Add(new GroundCastTargetCellEvent(GalleryCasterId, _casterTeam, entry.Id, GalleryCell));
            }
            // The target's current spirit count is sent at cast start so the bolt can show it; the
            // count itself only changes at cast end.
            if (entry.Id == "spiritShatter")
            {
                // Spirit Shatter's bolt shows the target's spirit count at cast start.
                events.Add(new CounterChangedEvent(GalleryTargetId, "spirits",
                    _enemySpiritsCount, SpiritChangeReason.None));
            }
            // Raise returns the events the source let through, which the log lists by type name.
            var delivered = _source.Raise(events);
            // The log wording follows the same effective cast kind RefreshSkillLabel used to
            // choose between circle and flash.
            Log(VfxCastVisibility.EffectiveCastKind(entry) == "timed"
                ? $"Cast start: {entry.DisplayName} ({RoleLabel()}) — cast circle should now show at the gallery Cell. Events survived filter: {EventNames(delivered)}."
                : $"Cast start: {entry.DisplayName} ({RoleLabel()}) — this entry's effective cast kind is instant; a one-shot cast flash should have played at the gallery Cell instead (vfx-base ticket 04). Events survived filter: {EventNames(delivered)}.");
        }

        public void FireCastEnd()
        {
            var entry = CurrentEntry();
            // A second Cast End without a new Cast Start does nothing because _casting was cleared
            // by the first.
            if (entry == null || !_casting)
            {
                return;
            }
            _casting = false;
            // Restore the "no cast in progress" snapshot (no spell name) Start() set up.
            _source.SetEntity(new EntitySnapshot(
                GalleryCasterId, GalleryCell, null, 0f, Vec2.FromCell(GalleryCell),
                EntityKind.Player, 1, 1, 0, 0, null, 0f, false, 0, 0, 0, null, null, _casterTeam));
            // Projectile, instant-burst and Mana Swap skills complete against the ally dummy;
            // anything else completes without a target unit.
            EntityId? targetUnitId = (VfxHitVisibility.IsProjectileSkill(entry.Id) || VfxHitVisibility.IsInstantBurstSkill(entry.Id) || VfxHitVisibility.IsManaSwap(entry.Id))
                ? GalleryTargetId
                : (EntityId?)null;
            // Ground entries complete at GalleryCell; Flash completes at its landing cell.
            Cell? castTargetCell = entry.Templates.Contains("groundEffect")
                ? GalleryCell
                : VfxHitVisibility.IsFlash(entry.Id)
                    ? GalleryFlashDestinationCell
                    : (Cell?)null;
            // The completion event always goes first in the batch, before any teleport, counter,
            // status or damage event added below.
            var events = new List<ISimEvent>
            {
                new CastCompletedEvent(GalleryCasterId, entry.Id, targetUnitId, castTargetCell),
            };
            // The teleport runs from GalleryCell to the same destination cell used as the
            // completion target above.
            if (VfxHitVisibility.IsFlash(entry.Id))
            {
                // The second half of the one-shot Flash demo — a
                // synthetic TeleportedEvent from GalleryCell to the landing cell.
                events.Add(new TeleportedEvent(GalleryCasterId, entry.Id, GalleryCell, GalleryFlashDestinationCell));
            }
            // At most one of these spirit branches runs per cast end; for example, with 4 spirits
            // Gather Spirit gives 5, a second one stays at 5, and Flash then drops it to 4.
            if (entry.Id == "gatherSpirit")
            {
                _spiritsCount = Mathf.Min(_spiritsCount + 1, MaxSpiritsCount);
                events.Add(new CounterChangedEvent(GalleryCasterId, "spirits",
                    _spiritsCount, SpiritChangeReason.Gathered));
            }
            else if (entry.Id == "spiritConvergence")
            {
                _spiritsCount = MaxSpiritsCount;
                events.Add(new CounterChangedEvent(GalleryCasterId, "spirits",
                    _spiritsCount, SpiritChangeReason.Converged));
            }
            else if (entry.Id == "awakening" && _spiritsCount > 0)
            {
                _spiritsCount = 0;
                events.Add(new CounterChangedEvent(GalleryCasterId, "spirits",
                    0, SpiritChangeReason.SpentByAwakening));
            }
            else if (entry.Id == "flash" && _spiritsCount > 0)
            {
                _spiritsCount--;
                events.Add(new CounterChangedEvent(GalleryCasterId, "spirits",
                    _spiritsCount, SpiritChangeReason.SpentByFlash));
            }
            else if (entry.Id == "nirvanasJudgment" && _spiritsCount > 0)
            {
                _spiritsCount = 0;
                events.Add(new CounterChangedEvent(GalleryCasterId, "spirits",
                    0, SpiritChangeReason.SpentByNirvanasJudgment));
            }
            // Awakening applies its own status to the caster, driving the
            // Awakened breathing tint+trail.
            if (entry.Id == "awakening")
            {
                // Added whether or not spirits were spent, so Awakening always shows its tint and
                // trail.
                events.Add(new StatusAppliedEvent(GalleryCasterId, "awakening", 180.0));
            }
            if (entry.Id == "nirvanasJudgment")
            {
                // One point of damage leaving the target at zero hp, at GalleryCell, marked as
                // skill damage.
                events.Add(new DamageDealtEvent(GalleryCasterId, GalleryTargetId, SyntheticHitAmount,
                    SyntheticTargetHpAfter, GalleryCell, DamageSource.Skill));
            }
            // Spirit Shatter consumes one of the target's spirits at cast end.
            if (entry.Id == "spiritShatter" && _enemySpiritsCount > 0)
            {
                // Decremented before the event is built, so the event carries the new count; for
                // example 5 becomes 4. At zero the event is skipped.
                --_enemySpiritsCount;
                events.Add(new CounterChangedEvent(GalleryTargetId, "spirits",
                    _enemySpiritsCount, SpiritChangeReason.Shattered));
            }
            var delivered = _source.Raise(events);
            Log($"Cast end: {entry.DisplayName}. Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Manual smoke: cycles the gallery's own synthetic caster's
        /// HeldItem snapshot through 'staffAndShield' &lt;-&gt; 'twoHandStaff', relaying
        /// HeldItemChangedEvent through the real source.Raise path — this gallery's own
        /// watchedEntityId is already GalleryCasterId (wired in Awake).
        /// </summary>
        public void FireHeldItemSwap()
        {
            SyncSourceViewerContext();
            // Advances first, then reads: from index 0 the first press sends "twoHandStaff", the
            // next "staffAndShield", and so on.
            _heldItemIndex = (_heldItemIndex + 1) % HeldItemIds.Length;
            var itemId = HeldItemIds[_heldItemIndex];
            // The snapshot is updated before the event is raised, so a controller reading the
            // entity during the event sees the new item.
            _source.SetEntity(new EntitySnapshot(
                GalleryCasterId, GalleryCell, null, 0f, Vec2.FromCell(GalleryCell),
                EntityKind.Player, 1, 1, 0, 0, null, 0f, false, 0, 0, 0, null, itemId, _casterTeam));
            var events = new List<ISimEvent> { new HeldItemChangedEvent(GalleryCasterId, itemId) };
            var delivered = _source.Raise(events);
            Log($"Held Item swapped to {itemId} — the marker should flash white then settle. Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Manual smoke: fires one simulated AttackBlockedEvent for
        /// whichever of 'shieldBlock'/'parry' the current selection is, against the
        /// gallery's own synthetic caster dummy — routed through the real source.Raise
        /// path (a block flash on the gallery dummy, visible to every viewer role).
        /// </summary>
        public void FireDefensiveReaction()
        {
            var entry = CurrentEntry();
            if (entry == null)
            {
                return;
            }
            // Only the two defensive entries are accepted; anything else logs a hint and raises
            // nothing.
            if (entry.Id != "shieldBlock" && entry.Id != "parry")
            {
                Log($"Block/Parry Flash: {entry.DisplayName} isn't Shield Block or Parry — pick one of those first.");
                return;
            }
            SyncSourceViewerContext();
            // Passes the ally dummy's id first and the caster dummy's id in the second and third
            // positions, with GalleryCell for both cells, so the block shows on the caster dummy.
            var events = new List<ISimEvent>
            {
                new AttackBlockedEvent(
                    GalleryTargetId,
                    GalleryCasterId,
                    GalleryCasterId,
                    entry.Id,
                    GalleryCell,
                    GalleryCell),
            };
            var delivered = _source.Raise(events);
            Log($"Block/Parry flash: {entry.DisplayName} as a real AttackBlockedEvent on the caster dummy, visible to every viewer role. Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Spawns the currently-picked entry's ground effect at GalleryCell, expiring any
        /// ground effect this button spawned before.
        /// </summary>
        public void FireGroundSpawn()
        {
            var entry = CurrentEntry();
            if (entry == null)
            {
                return;
            }
            // Expiring the previous effect first keeps at most one Ground Spawn effect alive at a
            // time.
            if (_activeGroundEffectId != null)
            {
                FireGroundExpire();
            }
            // Post-increment: the first spawn uses id 1 and leaves the counter at 2.
            var id = _nextGroundEffectId++;
            _activeGroundEffectId = id;
            // A fresh effect starts with no blocked hits, so the next Barrier Block reports hit 1.
            _barrierBlockedCount = 0;
            SyncSourceViewerContext();
            // Radius in cells around the centre; the footprint is 2 * radius + 1 cells wide.
            var radius = GroundEffectFootprint.RadiusCellsFor(entry.Id);
            var isIceField = entry.Id == "iceField";
            // Blizzard (iceField) spawns as a 60 s circle; every other entry as a 4.5 s square.
            var events = new List<ISimEvent>
            {
                new GroundEffectSpawnedEvent(id, GalleryCasterId, _casterTeam, entry.Id, GalleryCell, radius,
                    isIceField ? GalleryBlizzardDurationSeconds : 4.5,
                    shape: isIceField ? GroundEffectShape.Circle : GroundEffectShape.Square),
            };
            // Unweave also erases its own footprint in the same batch, after the spawn event.
            if (entry.Id == "unweave")
            {
                events.Add(new GroundAreaErasedEvent(GalleryCell, radius, entry.Id));
            }
            var delivered = _source.Raise(events);
            // For example radius 1 gives a 3x3 area and radius 5 an 11x11 one.
            var size = 2 * radius + 1;
            Log(entry.Templates.Contains("groundEffect")
                ? $"Ground spawn: {entry.DisplayName} ({RoleLabel()}) — a {size}x{size} area should now be visible at the gallery Cell. Events survived filter: {EventNames(delivered)}."
                : $"Ground spawn: {entry.DisplayName} — this entry has no groundEffect template; nothing is expected to render here yet. Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Manual smoke/demo seam: spawns one ground effect at
        /// GalleryCell (or an explicit cell offset from it) for an explicitly-named skill
        /// id — the gallery's own 'Ground Spawn' button is hardcoded to whichever entry
        /// is currently cycled in the panel, so smoke cases call this directly instead.
        /// </summary>
        public void FireGroundSpawnAt(string skillId, int dx, int dy, double durationSeconds)
        {
            // Unlike FireGroundSpawn, this does not touch _activeGroundEffectId or the overlap
            // demo list, so the Ground Expire and Clear Demo buttons do not expire these effects.
            SyncSourceViewerContext();
            var id = _nextGroundEffectId++;
            // dx and dy offset the centre from GalleryCell; for example (2, -1) from (35, 35)
            // spawns at (37, 34).
            var cell = new Cell(GalleryCell.X + dx, GalleryCell.Y + dy);
            var radius = GroundEffectFootprint.RadiusCellsFor(skillId);
            var events = new List<ISimEvent>
            {
                new GroundEffectSpawnedEvent(id, GalleryCasterId, _casterTeam, skillId, cell, radius, durationSeconds,
                    shape: skillId == "iceField" ? GroundEffectShape.Circle : GroundEffectShape.Square),
            };
            if (skillId == "unweave")
            {
                // Unweave spawns AND erases its footprint.
                events.Add(new GroundAreaErasedEvent(cell, radius, skillId));
            }
            _source.Raise(events);
            Log($"Ground spawn at +({dx},{dy}): {skillId} r{radius}, {durationSeconds:0.#} s.");
        }

        /// <summary>
        /// Manual smoke seam: simulates one blocked hit on the
        /// currently-active ground effect (a Barrier/Windwall dome/veil) for whichever of
        /// the two entries is currently picked in the panel.
        /// </summary>
        public void FireBarrierBlock()
        {
            // Needs Barrier or Windwall picked and a live Ground Spawn effect, since the blocked
            // hit is reported against that effect's id.
            var entry = CurrentEntry();
            if (entry == null || (entry.Id != "barrier" && entry.Id != "windwall") || _activeGroundEffectId == null)
            {
                Log("Barrier Block: pick Barrier or Windwall and press Ground Spawn first.");
                return;
            }
            SyncSourceViewerContext();
            // Incremented before the event is built, so the first press reports blockedHitCount 1.
            ++_barrierBlockedCount;
            bool isWindwall = entry.Id == "windwall";
            // Windwall is sent with a hit limit of 0 and Barrier with 11, so only Barrier counts
            // towards a limit.
            var blocked = new GroundEffectBlockedHitEvent(
                GalleryTargetId,
                GalleryCasterId,
                _activeGroundEffectId.Value,
                entry.Id,
                _casterTeam,
                GalleryCell,
                blockedHitCount: _barrierBlockedCount,
                blockedHitsLimit: isWindwall ? 0 : 11);
            var delivered = _source.Raise(new List<ISimEvent> { blocked });
            Log(isWindwall
                ? $"Windwall block: a deflect swirl where the hit crossed the veil and the nearest wall segment brightens (never the Barrier crack). Events survived filter: {EventNames(delivered)}."
                : $"Barrier block: a hex ripple and starburst on the dome side facing the attacker (the 11th hit breaks it on the next expiry). Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// A synthetic MeteorShadowEvent at this gallery's own cell.
        /// </summary>
        public void FireMeteorShadow()
        {
            // Fires one Starfall meteor shadow at GalleryCell for the caster's team; pair it with
            // Meteor Impact to see the full sequence.
            SyncSourceViewerContext();
            var events = new List<ISimEvent>
            {
                new MeteorShadowEvent(GalleryCasterId, _casterTeam, "starfall", GalleryCell),
            };
            var delivered = _source.Raise(events);
            Log($"Meteor shadow: a dark marker should now be visible at the gallery Cell. Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Manual companion to the meteor shadow: a synthetic MeteorImpactEvent with
        /// matching identity at this gallery's own cell.
        /// </summary>
        public void FireMeteorImpact()
        {
            // Uses the same caster, team, skill id and cell as FireMeteorShadow so the impact
            // matches the earlier shadow.
            SyncSourceViewerContext();
            var events = new List<ISimEvent>
            {
                new MeteorImpactEvent(GalleryCasterId, _casterTeam, "starfall", GalleryCell),
            };
            var delivered = _source.Raise(events);
            Log($"Meteor impact: the shadow should be gone; explosion over the 3x3 with the team rim, crater fades by ~2.4 s. Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// One scheduled event in the Starfall Rain timeline: seconds after the demo's start, and
        /// the event to raise then.
        /// </summary>
        internal readonly struct RainStep
        {
            public readonly float Time;
            public readonly ISimEvent Event;

            public RainStep(float time, ISimEvent evt)
            {
                Time = time;
                Event = evt;
            }
        }

        /// <summary>
        /// Builds the full Starfall Rain timeline: cast start and landing marker at 0 s, cast
        /// completion at StarfallRainFakeCastSeconds, then a shadow and an impact per meteor,
        /// returned sorted by time.
        /// </summary>
        internal List<RainStep> BuildStarfallRainSteps(int meteorCount, double durationMs, double leadMs)
        {
            var steps = new List<RainStep>();
            steps.Add(new RainStep(0f, new CastStartedEvent(
                GalleryCasterId, "starfall", null, 1.5)));
            steps.Add(new RainStep(0f, new GroundCastTargetCellEvent(
                GalleryCasterId, _casterTeam, "starfall", GalleryCell)));
            steps.Add(new RainStep(
                StarfallRainFakeCastSeconds,
                new CastCompletedEvent(GalleryCasterId, "starfall", null, GalleryCell)));
            // Impacts are spread evenly over the duration after the fake cast; with 7 meteors over
            // 6000 ms, meteor 0 lands at 1 + 6/7 = 1.857 s and meteor 6 at 1 + 6 = 7 s.
            for (var m = 0; m < meteorCount; m++)
            {
                // Offsets repeat past seven meteors, so several meteors can land on the same cell.
                var (dx, dy) = StarfallRainOffsets[m % StarfallRainOffsets.Length];
                var cell = new Cell(GalleryCell.X + dx, GalleryCell.Y + dy);
                var impactTime = StarfallRainFakeCastSeconds
                    + (float)(durationMs / 1000.0 * (m + 1) / meteorCount);
                // Each shadow leads its impact by leadMs but never before the cast completes: with
                // a 600 ms lead meteor 0's shadow is at max(1, 1.257) = 1.257 s, and a lead of
                // 2000 ms would clamp it to 1 s.
                var shadowTime = Mathf.Max(
                    StarfallRainFakeCastSeconds,
                    impactTime - (float)(leadMs / 1000.0));
                steps.Add(new RainStep(shadowTime, new MeteorShadowEvent(
                    GalleryCasterId, _casterTeam, "starfall", cell)));
                steps.Add(new RainStep(impactTime, new MeteorImpactEvent(
                    GalleryCasterId, _casterTeam, "starfall", cell)));
            }
            // Shadows and impacts of different meteors interleave, so the list is sorted so the
            // playback loop can walk it front to back.
            steps.Sort((a, b) => a.Time.CompareTo(b.Time));
            return steps;
        }

        /// <summary>
        /// Time-compressed demonstrator for the Starfall cast: one CastStartedEvent, a
        /// GroundCast landing marker, a CastCompletedEvent at the same landing anchor, then
        /// the cast-window-paced MeteorShadowEvent+MeteorImpactEvent sequence — fake events
        /// only, never Simulation code.
        /// </summary>
        public void FireStarfallRain()
        {
            // Runs as a coroutine on this MonoBehaviour, so it stops if the object is disabled or
            // destroyed.
            StartCoroutine(RunStarfallRain());
        }

        /// <summary>
        /// Reads Starfall's meteor count, duration and shadow lead from skills.json, falling back
        /// to 7 meteors, 6000 ms and 600 ms, then plays the timeline in real time.
        /// </summary>
        private IEnumerator RunStarfallRain()
        {
            // Any value missing, zero or negative in skills.json keeps these defaults.
            var meteorCount = 7;
            var durationMs = 6000.0;
            var leadMs = 600.0;
            string json = null;
            string loadError = null;
            yield return DesignDataService.LoadText(
                "design/skills.json",
                onSuccess: t => json = t,
                onError: e => loadError = e);
            if (loadError == null)
            {
                try
                {
                    // A missing "starfall" entry keeps the defaults without logging.
                    if (DesignDataLoader.LoadSkills(json, "skills.json").TryGetValue("starfall", out var starfall))
                    {
                        if (starfall.MeteorCount > 0) meteorCount = starfall.MeteorCount;
                        if (starfall.DurationMs > 0) durationMs = starfall.DurationMs;
                        if (starfall.MeteorShadowLeadMs > 0) leadMs = starfall.MeteorShadowLeadMs;
                    }
                }
                catch (DesignDataException e)
                {
                    Debug.LogWarning($"VfxGalleryController: skills.json invalid for the Starfall Rain demo, using defaults: {e.Message}");
                }
            }
            else
            {
                Debug.LogWarning($"VfxGalleryController: skills.json failed to load for the Starfall Rain demo, using defaults: {loadError}");
            }
            SyncSourceViewerContext();
            // The demo's own caster really is on a (fake) cast, so let unit-driven relays
            // see that spell name instead of their idle snapshot.
            _source.SetEntity(new EntitySnapshot(
                GalleryCasterId, GalleryCell, null, 0f, Vec2.FromCell(GalleryCell),
                EntityKind.Player, 1, 1, 0, 0, "starfall", 0f, false, 0, 0, 0, null, null, _casterTeam));
            // Built after the values are settled, so the log below reports the figures the
            // timeline actually uses.
            var steps = BuildStarfallRainSteps(meteorCount, durationMs, leadMs);
            Log($"Starfall Rain: {meteorCount} meteors over {durationMs / 1000.0:0.##} s, shadow {leadMs / 1000.0:0.###} s before each impact.");
            // Steps are timed against Time.time, so the schedule follows scaled game time.
            var start = Time.time;
            var next = 0;
            // Drains every step whose time has passed since the start and raises them together
            // once per frame; for example a frame at 1.3 s sends the 1.0 s CastCompletedEvent and
            // the 1.257 s shadow in one batch.
            while (next < steps.Count)
            {
                var batch = new List<ISimEvent>();
                while (next < steps.Count && steps[next].Time <= Time.time - start)
                {
                    var step = steps[next++];
                    batch.Add(step.Event);
                    // The cast ends at the completion step, so the caster snapshot goes back to
                    // idle (no spell name) before that batch is raised.
                    if (step.Event is CastCompletedEvent)
                    {
                        _source.SetEntity(new EntitySnapshot(
                            GalleryCasterId, GalleryCell, null, 0f, Vec2.FromCell(GalleryCell),
                            EntityKind.Player, 1, 1, 0, 0, null, 0f, false, 0, 0, 0, null, null, _casterTeam));
                    }
                }
                // Frames with nothing due raise nothing and log nothing.
                if (batch.Count > 0)
                {
                    SyncSourceViewerContext();
                    var delivered = _source.Raise(batch);
                    Log($"Starfall Rain t={Time.time - start:0.00}s: {EventNames(batch)}; survived filter: {EventNames(delivered)}.");
                }
                // Waits one frame between checks, so step times are honoured only to frame
                // precision.
                yield return null;
            }
        }

        /// <summary>
        /// Plays the ground overlap demo step by step: Blizzard, my team's Null Ground,
        /// the enemy's Null Ground, then an Unweave where both Null Grounds overlap.
        /// </summary>
        public void FireGroundOverlapDemo()
        {
            // Stopping the previous run first keeps a restarted demo from interleaving with an old
            // one still waiting on its delays.
            if (_overlapDemoRoutine != null)
            {
                StopCoroutine(_overlapDemoRoutine);
            }
            // StartCoroutine runs RunGroundOverlapDemo up to its first yield before returning, so
            // the ClearGroundOverlapDemo call inside it still sees the previous routine reference,
            // not this one.
            _overlapDemoRoutine = StartCoroutine(RunGroundOverlapDemo());
        }

        /// <summary>
        /// Spawns a Blizzard, the enemy's Null Ground and an Unweave inside the Blizzard,
        /// all at once.
        /// </summary>
        public void FireBlizzardHolesDemo()
        {
            // Clearing first keeps the ids list to just this demo's three effects.
            ClearGroundOverlapDemo();
            FireOverlapDemoBlizzard();
            FireOverlapDemoNullGroundEnemy();
            FireOverlapDemoUnweaveInsideBlizzard();
        }

        /// <summary>
        /// Seven cells along X from GalleryCell, close enough that both radius-5 Null Grounds
        /// overlap.
        /// </summary>
        private Cell OverlapDemoEnemyCell => new Cell(GalleryCell.X + 7, GalleryCell.Y);

        /// <summary>
        /// Spawns the four steps 0.6 s apart in unscaled time, so the sequence keeps its pace even
        /// with the game's time scale changed.
        /// </summary>
        private IEnumerator RunGroundOverlapDemo()
        {
            // Expires whatever an earlier demo left behind before spawning anything.
            ClearGroundOverlapDemo();
            FireOverlapDemoBlizzard();
            yield return new WaitForSecondsRealtime(0.6f);
            FireOverlapDemoNullGroundMine();
            yield return new WaitForSecondsRealtime(0.6f);
            FireOverlapDemoNullGroundEnemy();
            yield return new WaitForSecondsRealtime(0.6f);
            FireOverlapDemoUnweave();
        }

        /// <summary>
        /// A radius-3 circular Blizzard at GalleryCell for the caster's team, tracked for clearing.
        /// </summary>
        public void FireOverlapDemoBlizzard()
        {
            SyncSourceViewerContext();
            var id = _nextGroundEffectId++;
            _overlapDemoGroundEffectIds.Add(id);
            _source.Raise(new List<ISimEvent>
            {
                new GroundEffectSpawnedEvent(id, GalleryCasterId, _casterTeam, "iceField", GalleryCell, 3, GalleryBlizzardDurationSeconds, shape: GroundEffectShape.Circle),
            });
            Log("Overlap demo: Blizzard spawned at the gallery Cell.");
        }

        /// <summary>
        /// A radius-5 square, so 11x11, owned by the caster's team and centred on GalleryCell.
        /// </summary>
        public void FireOverlapDemoNullGroundMine()
        {
            var id = _nextGroundEffectId++;
            _overlapDemoGroundEffectIds.Add(id);
            _source.Raise(new List<ISimEvent>
            {
                new GroundEffectSpawnedEvent(id, GalleryCasterId, _casterTeam, "nullGround", GalleryCell, 5, GalleryBlizzardDurationSeconds, shape: GroundEffectShape.Square),
            });
            Log("Overlap demo: Null Ground (my team, 11x11) erodes Blizzard underneath it.");
        }

        /// <summary>
        /// Owned by a different caster id and the opposite team, centred seven cells along X from
        /// GalleryCell.
        /// </summary>
        public void FireOverlapDemoNullGroundEnemy()
        {
            var id = _nextGroundEffectId++;
            _overlapDemoGroundEffectIds.Add(id);
            var enemyTeam = Opposite(_casterTeam);
            _source.Raise(new List<ISimEvent>
            {
                new GroundEffectSpawnedEvent(id, GalleryEnemyCasterId, enemyTeam, "nullGround", OverlapDemoEnemyCell, 5, GalleryBlizzardDurationSeconds, shape: GroundEffectShape.Square),
            });
            Log("Overlap demo: the enemy's Null Ground erodes only the overlapping Cells of Null Ground (my team) — not entirely, since it's a different owner.");
        }

        /// <summary>
        /// Places a 3x3 Unweave where the two Null Grounds overlap.
        /// </summary>
        public void FireOverlapDemoUnweave()
        {
            var id = _nextGroundEffectId++;
            _overlapDemoGroundEffectIds.Add(id);
            // Integer midpoint of the two centres: with Sandbox's X of 35 and the enemy at 42, (35
            // + 42) / 2 = 38; the Null Grounds span 30..40 and 37..47, so 37..39 lies in the
            // overlap.
            var midpoint = new Cell((GalleryCell.X + OverlapDemoEnemyCell.X) / 2, GalleryCell.Y);
            // The short 0.8 s spawn plus the erase in one batch gives the burst and the hole
            // together.
            _source.Raise(new List<ISimEvent>
            {
                new GroundEffectSpawnedEvent(id, GalleryCasterId, _casterTeam, "unweave", midpoint, 1, 0.8, shape: GroundEffectShape.Square),
                new GroundAreaErasedEvent(midpoint, 1, "unweave"),
            });
            Log("Overlap demo: Unweave punches a hole where both Null Grounds overlap.");
        }

        public void FireOverlapDemoUnweaveInsideBlizzard()
        {
            var id = _nextGroundEffectId++;
            _overlapDemoGroundEffectIds.Add(id);
            // One cell left of and one above GalleryCell, so its 3x3 footprint sits inside the
            // radius-3 Blizzard.
            var cell = new Cell(GalleryCell.X - 1, GalleryCell.Y + 1);
            _source.Raise(new List<ISimEvent>
            {
                new GroundEffectSpawnedEvent(id, GalleryCasterId, _casterTeam, "unweave", cell, 1, 0.8, shape: GroundEffectShape.Square),
                new GroundAreaErasedEvent(cell, 1, "unweave"),
            });
            Log("Overlap demo: Unweave punches a 3x3 hole inside Blizzard.");
        }

        /// <summary>
        /// Stops a running overlap demo and expires every effect either demo spawned, then forgets
        /// their ids.
        /// </summary>
        public void ClearGroundOverlapDemo()
        {
            if (_overlapDemoRoutine != null)
            {
                StopCoroutine(_overlapDemoRoutine);
                _overlapDemoRoutine = null;
            }
            // One Raise per id, each expiry visible to everyone.
            foreach (var id in _overlapDemoGroundEffectIds)
            {
                _source.Raise(new List<ISimEvent>
                {
                    new GroundEffectExpiredEvent(id, "", GalleryCell, GalleryCasterId, _casterTeam, EventVisibility.Everyone),
                });
            }
            _overlapDemoGroundEffectIds.Clear();
        }

        /// <summary>
        /// Expires the currently-active ground effect spawned by 'Ground Spawn'.
        /// </summary>
        public void FireGroundExpire()
        {
            // Nothing to expire unless Ground Spawn has an effect up.
            if (_activeGroundEffectId == null)
            {
                return;
            }
            var entry = CurrentEntry();
            // Uses the entry picked now for the skill id, falling back to no id when nothing is
            // loaded.
            var events = new List<ISimEvent>
            {
                new GroundEffectExpiredEvent(_activeGroundEffectId.Value, entry?.Id ?? "", GalleryCell, GalleryCasterId, _casterTeam, EventVisibility.Everyone),
            };
            var delivered = _source.Raise(events);
            // Cleared after raising, so a later Ground Spawn will not try to expire this effect
            // again.
            _activeGroundEffectId = null;
            Log($"Ground effect expired. Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Gives the gallery's synthetic caster a 5 s status for the currently-picked
        /// entry. Spirits adds one spirit, Cover links the caster to its ally dummy, and
        /// Stone alternates between its petrifying and stone phases.
        /// </summary>
        public void FireStatusApplied()
        {
            // Three entries take their own path before the generic 5 s status: Spirits, Cover and
            // Stone.
            var entry = CurrentEntry();
            if (entry == null)
            {
                return;
            }
            SyncSourceViewerContext();
            if (entry.Id == "spirits")
            {
                // Counts up by one per press, clamped at 8 here.
                _spiritsCount = Mathf.Min(_spiritsCount + 1, 8);
                var gained = _source.Raise(new List<ISimEvent>
                {
                    new CounterChangedEvent(GalleryCasterId, entry.Id, _spiritsCount, SpiritChangeReason.Gathered),
                });
                Log($"Spirit gained: {entry.DisplayName} now at {_spiritsCount}. Events survived filter: {EventNames(gained)}.");
                return;
            }
            if (entry.Id == "cover")
            {
                // Only one Cover link at a time; a fresh link id is taken from _nextLinkId, so a
                // relinked Cover gets a new id.
                if (_coverLinkId == null)
                {
                    _coverLinkId = _nextLinkId++;
                    var linked = _source.Raise(new List<ISimEvent>
                    {
                        new LinkAppliedEvent(_coverLinkId.Value, GalleryCasterId, _casterTeam, GalleryTargetId, entry.Id),
                    });
                    Log($"Cover linked: {entry.DisplayName} — a tether should now connect the caster and its ally dummy. Events survived filter: {EventNames(linked)}.");
                    return;
                }
                Log("Cover: already linked to the ally dummy — press 'Status/Buff Off' to drop it before linking again.");
                return;
            }
            var statusId = entry.Id;
            // Successive presses give "stonePetrifying", then "stone" on every later press until
            // the phase tracking is reset by ending Stone or picking another entry.
            if (entry.Id == "stone")
            {
                statusId = _stonePetrifyingNext ? "stonePetrifying" : "stone";
                _stonePetrifyingNext = false;
                _stoneActiveStatusId = statusId;
            }
            // Everything else, including Stone's chosen phase, is applied to the caster dummy for
            // 5 s.
            var delivered = _source.Raise(new List<ISimEvent>
            {
                new StatusAppliedEvent(GalleryCasterId, statusId, 5.0),
            });
            var phase = entry.Id == "stone" ? $" ({statusId})" : "";
            // The log lists the sheet's buff visibility levels when the entry has any.
            Log(entry.BuffVisibilityLevels.Count > 0
                ? $"Status/buff applied: {entry.DisplayName}{phase} (levels: {string.Join(",", entry.BuffVisibilityLevels)}). Events survived filter: {EventNames(delivered)}."
                : $"Status applied: {entry.DisplayName}{phase}. Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Mirror of FireStatusApplied: Spirits counts down, Cover drops its link, and anything
        /// else expires as if its duration ran out.
        /// </summary>
        public void FireStatusEnded()
        {
            var entry = CurrentEntry();
            if (entry == null)
            {
                return;
            }
            if (entry.Id == "spirits")
            {
                // Floors at zero, so pressing at 0 still raises an event carrying 0.
                _spiritsCount = Mathf.Max(_spiritsCount - 1, 0);
                var spent = _source.Raise(new List<ISimEvent>
                {
                    new CounterChangedEvent(GalleryCasterId, entry.Id, _spiritsCount, SpiritChangeReason.None),
                });
                Log($"Spirit spent: {entry.DisplayName} now at {_spiritsCount}. Events survived filter: {EventNames(spent)}.");
                return;
            }
            if (entry.Id == "cover")
            {
                if (_coverLinkId != null)
                {
                    var unlinked = _source.Raise(new List<ISimEvent>
                    {
                        new LinkEndedEvent(_coverLinkId.Value, entry.Id),
                    });
                    Log($"Cover unlinked. Events survived filter: {EventNames(unlinked)}.");
                    // Cleared only after the link-ended event is raised, so a new Cover link can
                    // be applied on the next press.
                    _coverLinkId = null;
                    return;
                }
                Log("Cover: no active link to drop.");
                return;
            }
            // For Stone this ends whichever phase is currently on.
            var statusId = ResolveEndingStatusId(entry);
            var delivered = _source.Raise(new List<ISimEvent>
            {
                new StatusExpiredEvent(GalleryCasterId, statusId, StatusExpireReason.DurationElapsed),
            });
            // After ending Stone, the next Status/Buff On starts again with the petrifying phase.
            ResetStonePhaseTracking(entry);
            Log($"Status/buff ended (expiry): {entry.DisplayName}. Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Same as the generic expiry path of FireStatusEnded but with BrokenByHit as the reason;
        /// it has no Spirits or Cover special case, so those entries get a plain
        /// StatusExpiredEvent.
        /// </summary>
        public void FireStatusEndedBroken()
        {
            var entry = CurrentEntry();
            if (entry == null)
            {
                return;
            }
            var statusId = ResolveEndingStatusId(entry);
            var delivered = _source.Raise(new List<ISimEvent>
            {
                new StatusExpiredEvent(GalleryCasterId, statusId, StatusExpireReason.BrokenByHit),
            });
            ResetStonePhaseTracking(entry);
            Log($"Status/buff ended (break): {entry.DisplayName}. Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// For example after one Status/Buff On on Stone this returns "stonePetrifying"; with no
        /// Stone phase tracked it returns the entry's own id.
        /// </summary>
        private string ResolveEndingStatusId(VfxSheetEntry entry)
        {
            return entry.Id == "stone" && _stoneActiveStatusId != null
                ? _stoneActiveStatusId
                : entry.Id;
        }

        /// <summary>
        /// Only Stone carries phase tracking; other entries are left alone.
        /// </summary>
        private void ResetStonePhaseTracking(VfxSheetEntry entry)
        {
            if (entry.Id != "stone")
            {
                return;
            }
            _stonePetrifyingNext = true;
            _stoneActiveStatusId = null;
        }

        /// <summary>
        /// A successful swap raises its completion event before the cast completion; a failed one
        /// raises only the cast completion.
        /// </summary>
        public void FireArcanistManaSwap(bool swapped)
        {
            SyncSourceViewerContext();
            var events = new List<ISimEvent>();
            if (swapped)
            {
                // Fixed SP figures for the two dummies after the swap.
                events.Add(new ManaSwapCompletedEvent(GalleryCasterId, GalleryTargetId, casterSpAfter: 60, targetSpAfter: 40));
            }
            events.Add(new CastCompletedEvent(GalleryCasterId, "manaSwap", GalleryTargetId, null));
            var delivered = _source.Raise(events);
            Log($"Mana Swap ({(swapped ? "swapped" : "no swap")}). Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Mana Burn's burst renders through HitVisualsController's own 'manaBurn' entry,
        /// driven here via a native ManaBurnCompletedEvent when the burn landed, followed
        /// by the CastCompletedEvent either way.
        /// </summary>
        public void FireArcanistManaBurn(bool landed)
        {
            // A landed burn adds the burn event before the cast completion; a failed roll sends
            // the cast completion alone.
            SyncSourceViewerContext();
            var events = new List<ISimEvent>();
            if (landed)
            {
                events.Add(new ManaBurnCompletedEvent(GalleryCasterId, GalleryTargetId, amountBurned: 40));
            }
            events.Add(new CastCompletedEvent(GalleryCasterId, "manaBurn", GalleryTargetId, null));
            var delivered = _source.Raise(events);
            Log($"Mana Burn ({(landed ? "landed" : "failed roll")}). Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Three buffs dispelled from the ally dummy, followed by Decoherence's cast completion on
        /// it in the same batch.
        /// </summary>
        public void FireArcanistDecoherenceStrips()
        {
            SyncSourceViewerContext();
            var events = new List<ISimEvent>
            {
                new StatusExpiredEvent(GalleryTargetId, "divineHaste", StatusExpireReason.Dispelled),
                new StatusExpiredEvent(GalleryTargetId, "halo", StatusExpireReason.Dispelled),
                new StatusExpiredEvent(GalleryTargetId, "overcharge", StatusExpireReason.Dispelled),
                new CastCompletedEvent(GalleryCasterId, "decoherence", GalleryTargetId, null),
            };
            var delivered = _source.Raise(events);
            Log($"Decoherence x3: a prism bolt, then three glyphs above the target's head. Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Runs as a coroutine so the first press can load skills.json before the hit; the Shield
        /// Hit button starts it with StartCoroutine.
        /// </summary>
        public IEnumerator FireCantorShieldHit()
        {
            if (_cantorShieldDesignHits == null)
            {
                string json = null;
                yield return DesignDataService.LoadText(
                    "design/skills.json",
                    onSuccess: t => json = t,
                    onError: e => Log($"Shield Hit: skills.json failed to load: {e}"));
                // Set to 0 before parsing, so a failed load or parse still leaves a value and
                // later presses skip the file.
                _cantorShieldDesignHits = 0;
                try
                {
                    if (json != null && DesignDataLoader.LoadSkills(json, "skills.json").TryGetValue(CantorShieldId, out var skill))
                    {
                        _cantorShieldDesignHits = skill.ShieldHits;
                    }
                }
                catch (DesignDataException e)
                {
                    Log($"Shield Hit: skills.json invalid: {e.Message}");
                }
            }
            SyncSourceViewerContext();
            var events = new List<ISimEvent>();
            // A shield that is down is re-applied in the same batch as the hit, so the first press
            // both raises the shield and hits it.
            if (!_cantorShieldUp)
            {
                _cantorShieldUp = true;
                _cantorShieldHitsLeft = _cantorShieldDesignHits.Value;
                _cantorShieldCapacityLeft = GalleryShieldCapacity;
                events.Add(new StatusAppliedEvent(GalleryTargetId, CantorShieldId, 120.0));
            }
            var designHits = _cantorShieldDesignHits.Value;
            // Splits capacity into designHits + 2 parts; with 3 design hits each hit absorbs 1000
            // / 5 = 200, so three hits leave 400. With no hit count each hit absorbs 100.
            var capacityPerPart = designHits > 0
                ? GalleryShieldCapacity / (designHits + 2)
                : 100;
            // Both values floor at zero.
            _cantorShieldHitsLeft = Mathf.Max(0, _cantorShieldHitsLeft - 1);
            _cantorShieldCapacityLeft = Mathf.Max(0, _cantorShieldCapacityLeft - capacityPerPart);
            events.Add(new ShieldAbsorbedEvent(GalleryCasterId, GalleryTargetId, capacityPerPart, _cantorShieldCapacityLeft, _cantorShieldHitsLeft, designHits > 0));
            // With 3 design hits the third press expires the shield as HitsDepleted and the fourth
            // re-applies it. With 0 design hits the shield never expires from here.
            if (designHits > 0 && _cantorShieldHitsLeft == 0)
            {
                events.Add(new StatusExpiredEvent(GalleryTargetId, CantorShieldId, StatusExpireReason.HitsDepleted));
                _cantorShieldUp = false;
            }
            var delivered = _source.Raise(events);
            Log($"Shield Hit: {_cantorShieldHitsLeft} hits left. Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Raises an expiry with the given reason; if the shield is not up it is applied first in
        /// the same batch, so the end visual always has a shield to end.
        /// </summary>
        public void FireCantorShieldEnd(StatusExpireReason reason)
        {
            SyncSourceViewerContext();
            var events = new List<ISimEvent>();
            if (!_cantorShieldUp)
            {
                events.Add(new StatusAppliedEvent(GalleryTargetId, CantorShieldId, 120.0));
            }
            events.Add(new StatusExpiredEvent(GalleryTargetId, CantorShieldId, reason));
            // Marks the shield down, so the next Shield Hit re-applies it with full hits and
            // capacity.
            _cantorShieldUp = false;
            var delivered = _source.Raise(events);
            Log($"Shield end ({reason}). Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Public entry point for smoke tests; returns false when the id has no burst recipe.
        /// </summary>
        public bool FireCantorBurstForSmoke(string skillId)
        {
            return FireCantorBurst(skillId);
        }

        internal bool FireCantorBurst(string skillId)
        {
            // Ids without a Cantor burst recipe, including null, are refused before anything is
            // raised.
            if (skillId == null || !CantorBurstRecipes.TryGet(skillId, out _))
            {
                Log($"Cantor Burst: '{skillId}' has no Cantor burst recipe.");
                return false;
            }
            SyncSourceViewerContext();
            // The ally dummy is passed as the caster and the caster dummy as the target, at
            // GalleryCell.
            var delivered = _source.Raise(new List<ISimEvent>
            {
                new CastCompletedEvent(GalleryTargetId, skillId, GalleryCasterId, GalleryCell),
            });
            Log($"Cantor Burst: {skillId}. Events survived filter: {EventNames(delivered)}.");
            return true;
        }

        /// <summary>
        /// Applies the named status to the caster dummy for 30 s.
        /// </summary>
        public void FireTemplarBeat(string statusId)
        {
            SyncSourceViewerContext();
            var delivered = _source.Raise(new List<ISimEvent>
            {
                new StatusAppliedEvent(GalleryCasterId, statusId, 30),
            });
            Log($"Templar beat {statusId}. Events survived filter: {EventNames(delivered)}.");
        }

        public void FireTemplarLateAura()
        {
            SyncSourceViewerContext();
            var statuses = new[]
            {
                new GenericStatusSnapshot("shieldWall", 0, 0),
                new GenericStatusSnapshot("mirrorShield", 30, 0),
                new GenericStatusSnapshot("sharpen", 30, 0),
            };
            // The statuses are carried in the caster snapshot and no StatusAppliedEvent is raised,
            // so the demo covers statuses that are already on when a controller first sees the
            // unit.
            _source.SetEntity(new EntitySnapshot(
                GalleryCasterId, GalleryCell, null, 0f, Vec2.FromCell(GalleryCell),
                EntityKind.Player, 1, 1, 0, 0, null, 0f, false, 0, 0, 0, null, null, _casterTeam,
                null, true, true, true, false, false, false, statuses));
            // Raised after the snapshot is set, so anything reacting to the reset reads the
            // snapshot that already carries the statuses.
            var delivered = _source.Raise(new List<ISimEvent> { new WorldResetEvent() });
            Log($"Templar late auras (Shield Wall, Mirror Shield, Sharpen already on). Events survived filter: {EventNames(delivered)}.");
        }

        public void FireTemplarCoverLink()
        {
            SyncSourceViewerContext();
            // These Templar demos use fixed link id 1 rather than _nextLinkId, so link, redirect,
            // covered block and end all refer to the same link.
            var delivered = _source.Raise(new List<ISimEvent>
            {
                new LinkAppliedEvent(1, GalleryCasterId, _casterTeam, GalleryTargetId, "cover"),
            });
            Log($"Templar cover link to the gallery ally. Events survived filter: {EventNames(delivered)}.");
        }

        public void FireTemplarCoverRedirect()
        {
            SyncSourceViewerContext();
            // The link is raised in its own batch first, so it already exists when the swing and
            // damage batch arrives.
            _source.Raise(new List<ISimEvent>
            {
                new LinkAppliedEvent(1, GalleryCasterId, _casterTeam, GalleryTargetId, "cover"),
            });
            // The swing targets the ally dummy while the damage lands on the caster dummy, from a
            // separate attacker id.
            var delivered = _source.Raise(new List<ISimEvent>
            {
                new BasicAttackSwingEvent(TemplarGalleryAttackerId, GalleryTargetId, GalleryCell, 1.0),
                new DamageDealtEvent(
                    TemplarGalleryAttackerId,
                    GalleryCasterId,
                    120,
                    880,
                    GalleryCell,
                    DamageSource.BasicAttack),
            });
            Log($"Templar cover redirect (swing on the ally + damage on the Templar). Events survived filter: {EventNames(delivered)}.");
        }

        public void FireTemplarCoverEnd()
        {
            SyncSourceViewerContext();
            var delivered = _source.Raise(new List<ISimEvent>
            {
                new LinkEndedEvent(1, "cover"),
            });
            Log($"Templar cover link ended. Events survived filter: {EventNames(delivered)}.");
        }

        public void FireTemplarCoveredBlock()
        {
            SyncSourceViewerContext();
            // Same ordering as the redirect: link first, then the block in a later batch.
            _source.Raise(new List<ISimEvent>
            {
                new LinkAppliedEvent(1, GalleryCasterId, _casterTeam, GalleryTargetId, "cover"),
            });
            var delivered = _source.Raise(new List<ISimEvent>
            {
                new AttackBlockedEvent(
                    TemplarGalleryAttackerId,
                    GalleryTargetId,
                    GalleryCasterId,
                    "shieldBlock",
                    GalleryAllyCell,
                    GalleryCell),
            });
            Log($"Templar covered block (ally hit, the Templar blocks). Events survived filter: {EventNames(delivered)}.");
        }

        public void FireTemplarReflect()
        {
            SyncSourceViewerContext();
            // Reflect damage from the caster dummy onto the ally dummy, at the ally's cell.
            var delivered = _source.Raise(new List<ISimEvent>
            {
                new DamageDealtEvent(
                    GalleryCasterId,
                    GalleryTargetId,
                    60,
                    940,
                    GalleryAllyCell,
                    DamageSource.Reflect),
            });
            Log($"Templar reflect (Mirror Shield damage onto the attacker). Events survived filter: {EventNames(delivered)}.");
        }

        public void FireTemplarBerserkEnd(bool burnedOut)
        {
            SyncSourceViewerContext();
            // Burn out and a normal end send the same status id and differ only in the expiry
            // reason.
            var delivered = _source.Raise(new List<ISimEvent>
            {
                new StatusExpiredEvent(GalleryCasterId, "berserk",
                    burnedOut
                        ? StatusExpireReason.BurnedOut
                        : StatusExpireReason.DurationElapsed),
            });
            Log($"Templar berserk end ({(burnedOut ? "BurnedOut" : "DurationElapsed")}). Events survived filter: {EventNames(delivered)}.");
        }

        public void FireTemplarLateBerserk()
        {
            SyncSourceViewerContext();
            // Like FireTemplarLateAura, the status arrives only through the snapshot before a
            // world reset.
            _source.SetEntity(new EntitySnapshot(
                GalleryCasterId, GalleryCell, null, 0f, Vec2.FromCell(GalleryCell),
                EntityKind.Player, 1, 1, 0, 0, null, 0f, false, 0, 0, 0, null, null, _casterTeam,
                null, true, true, true, false, false, false, new[] { new GenericStatusSnapshot("berserk", 30, 0) }));
            var delivered = _source.Raise(new List<ISimEvent> { new WorldResetEvent() });
            Log($"Templar late berserk (already on). Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Puts the gallery's counters and phases back to their starting values, restores the idle
        /// caster snapshot and raises a world reset.
        /// </summary>
        public void ResetGalleryVisuals()
        {
            _stonePetrifyingNext = true;
            _stoneActiveStatusId = null;
            _activeGroundEffectId = null;
            _overlapDemoGroundEffectIds.Clear();
            _spiritsCount = 0;
            _coverLinkId = null;
            // The target's spirits go back to full, matching the field's initial value.
            _enemySpiritsCount = MaxSpiritsCount;
            _heldItemIndex = 0;
            _source.SetEntity(new EntitySnapshot(
                GalleryCasterId, GalleryCell, null, 0f, Vec2.FromCell(GalleryCell),
                EntityKind.Player, 1, 1, 0, 0, null, 0f, false, 0, 0, 0, null, null, _casterTeam));
            // The reset is raised after the snapshot is restored, so anything reacting to it sees
            // the idle caster.
            _source.Raise(new List<ISimEvent> { new WorldResetEvent() });
        }

        /// <summary>
        /// Writes to the Unity console and to the panel's log label; the label is skipped until
        /// BuildHierarchy has created it.
        /// </summary>
        private void Log(string message)
        {
            Debug.Log($"{nameof(VfxGalleryController)}: {message}");
            if (_logLabel != null)
            {
                _logLabel.text = message;
            }
        }

        /// <summary>
        /// Lists the type names of the events, or "(none)" when the source let nothing through.
        /// </summary>
        private static string EventNames(IReadOnlyList<ISimEvent> events)
        {
            return events.Count == 0
                ? "(none)"
                : string.Join(", ", events.Select(e => e.GetType().Name));
        }

        /// <summary>
        /// Resolves how the caster's team appears to the current viewer mode.
        /// </summary>
        private string RoleLabel()
        {
            return VfxViewerColorResolver.Resolve(_casterTeam, CurrentViewerContext()).ToString();
        }

        /// <summary>
        /// Builds the panel's rows top to bottom under uiRoot and hooks each button to its method;
        /// the labels kept in fields are the ones other methods rewrite later.
        /// </summary>
        private void BuildHierarchy()
        {
            var panel = DebugUiKit.CreatePanel("VfxGalleryPanel", uiRoot,
                new Vector2(0, 0), new Vector2(0, 0), new Vector2(12, 12), 380);

            DebugUiKit.CreateLabel(panel.transform, "VFX Gallery", 16, FontStyle.Bold);

            var focusRow = DebugUiKit.CreateRow(panel.transform);
            var focusButton = DebugUiKit.CreateSmallButton(focusRow.transform, "Focus Gallery", 176);
            // The button's child Text is kept so ToggleFocusGallery can relabel it.
            _focusButtonLabel = focusButton.GetComponentInChildren<Text>();
            focusButton.onClick.AddListener(ToggleFocusGallery);
            DebugUiKit.CreateLabel(focusRow.transform, "(camera: Gallery Cell / Player)", 10);

            var skillRow = DebugUiKit.CreateRow(panel.transform);
            DebugUiKit.CreateSmallButton(skillRow.transform, "<", 24, 22).onClick.AddListener(() => CycleSkill(-1));
            _skillLabel = DebugUiKit.CreateLabel(skillRow.transform, "(loading...)", 13, FontStyle.Bold);
            // A fixed preferred width keeps the row steady as skill names of different lengths
            // cycle through.
            _skillLabel.gameObject.AddComponent<LayoutElement>().preferredWidth = 300;
            DebugUiKit.CreateSmallButton(skillRow.transform, ">", 24, 22).onClick.AddListener(() => CycleSkill(1));

            // Starts empty; RefreshSkillLabel fills it once the sheet has loaded.
            _skillDetailLabel = DebugUiKit.CreateLabel(panel.transform, "", 11);

            var teamRow = DebugUiKit.CreateRow(panel.transform);
            DebugUiKit.CreateLabel(teamRow.transform, "Caster team:", 12).gameObject.AddComponent<LayoutElement>().preferredWidth = 100;
            var teamButton = DebugUiKit.CreateSmallButton(teamRow.transform, "Team A", 90);
            _casterTeamButtonLabel = teamButton.GetComponentInChildren<Text>();
            teamButton.onClick.AddListener(ToggleCasterTeam);

            var viewerRow = DebugUiKit.CreateRow(panel.transform);
            DebugUiKit.CreateLabel(viewerRow.transform, "Viewing as:", 12).gameObject.AddComponent<LayoutElement>().preferredWidth = 100;
            var viewerButton = DebugUiKit.CreateSmallButton(viewerRow.transform, "My Team", 90);
            _viewerModeButtonLabel = viewerButton.GetComponentInChildren<Text>();
            viewerButton.onClick.AddListener(CycleViewerMode);

            DebugUiKit.CreateLabel(panel.transform, "Presentation events (spec: 'the gallery emits the same events the Simulation will'):", 11);

            var castRow = DebugUiKit.CreateRow(panel.transform);
            DebugUiKit.CreateSmallButton(castRow.transform, "Cast Start", 116).onClick.AddListener(FireCastStart);
            DebugUiKit.CreateSmallButton(castRow.transform, "Cast End", 116).onClick.AddListener(FireCastEnd);

            var groundRow = DebugUiKit.CreateRow(panel.transform);
            DebugUiKit.CreateSmallButton(groundRow.transform, "Ground Spawn", 116).onClick.AddListener(FireGroundSpawn);
            DebugUiKit.CreateSmallButton(groundRow.transform, "Ground Expire", 116).onClick.AddListener(FireGroundExpire);

            var blockRow = DebugUiKit.CreateRow(panel.transform);
            DebugUiKit.CreateSmallButton(blockRow.transform, "Barrier Block", 116).onClick.AddListener(FireBarrierBlock);

            var meteorRow = DebugUiKit.CreateRow(panel.transform);
            DebugUiKit.CreateSmallButton(meteorRow.transform, "Meteor Shadow", 116).onClick.AddListener(FireMeteorShadow);
            DebugUiKit.CreateSmallButton(meteorRow.transform, "Meteor Impact", 116).onClick.AddListener(FireMeteorImpact);
            DebugUiKit.CreateSmallButton(meteorRow.transform, "Starfall Rain", 116).onClick.AddListener(FireStarfallRain);

            var statusRow = DebugUiKit.CreateRow(panel.transform);
            DebugUiKit.CreateSmallButton(statusRow.transform, "Status/Buff On", 116).onClick.AddListener(FireStatusApplied);
            DebugUiKit.CreateSmallButton(statusRow.transform, "Status/Buff Off", 116).onClick.AddListener(FireStatusEnded);
            var hitRow = DebugUiKit.CreateRow(panel.transform);
            DebugUiKit.CreateSmallButton(hitRow.transform, "Hit", 116).onClick.AddListener(FireHit);

            // The Arcanist, Templar and Cantor rows sit between the Hit row and the overlap demo
            // row.
            BuildButtonsArcanist(panel.transform);
            BuildButtonsTemplar(panel.transform);
            BuildButtonsCantor(panel.transform);

            var groundOverlapRow = DebugUiKit.CreateRow(panel.transform);
            DebugUiKit.CreateSmallButton(groundOverlapRow.transform, "Ground Overlap Demo", 176).onClick.AddListener(FireGroundOverlapDemo);
            DebugUiKit.CreateSmallButton(groundOverlapRow.transform, "Blizzard Holes", 136).onClick.AddListener(FireBlizzardHolesDemo);
            DebugUiKit.CreateSmallButton(groundOverlapRow.transform, "Clear Demo", 116).onClick.AddListener(ClearGroundOverlapDemo);
            var selectRow = DebugUiKit.CreateRow(panel.transform);
            DebugUiKit.CreateLabel(selectRow.transform, "Caster selected:", 12).gameObject.AddComponent<LayoutElement>().preferredWidth = 100;
            var selectButton = DebugUiKit.CreateSmallButton(selectRow.transform, "Not selected", 116);
            _selectButtonLabel = selectButton.GetComponentInChildren<Text>();
            selectButton.onClick.AddListener(ToggleSelection);

            var buffBarDemoRow = DebugUiKit.CreateRow(panel.transform);
            DebugUiKit.CreateSmallButton(buffBarDemoRow.transform, "Buff Bar Stack Demo", 176).onClick.AddListener(FireBuffBarStackDemo);
            DebugUiKit.CreateSmallButton(buffBarDemoRow.transform, "Clear Demo", 116).onClick.AddListener(ClearBuffBarStackDemo);

            var heldItemRow = DebugUiKit.CreateRow(panel.transform);
            DebugUiKit.CreateSmallButton(heldItemRow.transform, "Held Item Swap", 176).onClick.AddListener(FireHeldItemSwap);
            DebugUiKit.CreateSmallButton(heldItemRow.transform, "Block/Parry Flash", 176).onClick.AddListener(FireDefensiveReaction);

            // Created last, so Log calls before this point only reach the console.
            _logLabel = DebugUiKit.CreateLabel(panel.transform, "Pick a skill, then fire an event.", 11, FontStyle.Italic);
        }

        /// <summary>
        /// Arcanist buttons: Decoherence's triple dispel, plus the success and failure paths of
        /// Mana Swap and Mana Burn.
        /// </summary>
        private void BuildButtonsArcanist(Transform panel)
        {
            var arcanistManaRow = DebugUiKit.CreateRow(panel);
            DebugUiKit.CreateSmallButton(arcanistManaRow.transform, "Decoherence x3", 116).onClick.AddListener(FireArcanistDecoherenceStrips);

            var arcanistManaRow2 = DebugUiKit.CreateRow(panel);
            DebugUiKit.CreateSmallButton(arcanistManaRow2.transform, "Swap done", 80).onClick.AddListener(() => FireArcanistManaSwap(swapped: true));
            DebugUiKit.CreateSmallButton(arcanistManaRow2.transform, "Swap none", 80).onClick.AddListener(() => FireArcanistManaSwap(swapped: false));
            DebugUiKit.CreateSmallButton(arcanistManaRow2.transform, "Burn hit", 72).onClick.AddListener(() => FireArcanistManaBurn(landed: true));
            DebugUiKit.CreateSmallButton(arcanistManaRow2.transform, "Burn miss", 72).onClick.AddListener(() => FireArcanistManaBurn(landed: false));
        }

        /// <summary>
        /// Templar buttons: individual status beats, late-joined auras, the Cover link sequence,
        /// reflect and Berserk's two ways of ending.
        /// </summary>
        private void BuildButtonsTemplar(Transform panel)
        {
            var templarBeatRow = DebugUiKit.CreateRow(panel);
            DebugUiKit.CreateSmallButton(templarBeatRow.transform, "Wall on", 62)
                .onClick.AddListener(() => FireTemplarBeat("shieldWall"));
            DebugUiKit.CreateSmallButton(templarBeatRow.transform, "Mirror on", 66)
                .onClick.AddListener(() => FireTemplarBeat("mirrorShield"));
            DebugUiKit.CreateSmallButton(templarBeatRow.transform, "Block on", 62)
                .onClick.AddListener(() => FireTemplarBeat("shieldBlock"));
            var templarBeatRow2 = DebugUiKit.CreateRow(panel);
            DebugUiKit.CreateSmallButton(templarBeatRow2.transform, "Parry on", 62)
                .onClick.AddListener(() => FireTemplarBeat("parry"));
            DebugUiKit.CreateSmallButton(templarBeatRow2.transform, "Flurry", 56)
                .onClick.AddListener(() => FireTemplarBeat("flurry"));
            DebugUiKit.CreateSmallButton(templarBeatRow2.transform, "Iron Will", 62)
                .onClick.AddListener(() => FireTemplarBeat("ironWill"));
            var templarBeatRow3 = DebugUiKit.CreateRow(panel);
            DebugUiKit.CreateSmallButton(templarBeatRow3.transform, "Sharpen", 56)
                .onClick.AddListener(() => FireTemplarBeat("sharpen"));
            DebugUiKit.CreateSmallButton(templarBeatRow3.transform, "Late auras", 66)
                .onClick.AddListener(FireTemplarLateAura);
            DebugUiKit.CreateSmallButton(templarBeatRow3.transform, "Cover link", 66)
                .onClick.AddListener(FireTemplarCoverLink);
            var templarBeatRow4 = DebugUiKit.CreateRow(panel);
            DebugUiKit.CreateSmallButton(templarBeatRow4.transform, "Cover Redirect", 92)
                .onClick.AddListener(FireTemplarCoverRedirect);
            DebugUiKit.CreateSmallButton(templarBeatRow4.transform, "Cover end", 62)
                .onClick.AddListener(FireTemplarCoverEnd);
            var templarBeatRow5 = DebugUiKit.CreateRow(panel);
            DebugUiKit.CreateSmallButton(templarBeatRow5.transform, "Covered Block", 92)
                .onClick.AddListener(FireTemplarCoveredBlock);
            DebugUiKit.CreateSmallButton(templarBeatRow5.transform, "Reflect", 56)
                .onClick.AddListener(FireTemplarReflect);
            var templarBeatRow6 = DebugUiKit.CreateRow(panel);
            DebugUiKit.CreateSmallButton(templarBeatRow6.transform, "Berserk on", 70)
                .onClick.AddListener(() => FireTemplarBeat("berserk"));
            DebugUiKit.CreateSmallButton(templarBeatRow6.transform, "Burn out", 62)
                .onClick.AddListener(() => FireTemplarBerserkEnd(burnedOut: true));
            DebugUiKit.CreateSmallButton(templarBeatRow6.transform, "Berserk off", 70)
                .onClick.AddListener(() => FireTemplarBerserkEnd(burnedOut: false));
        }

        /// <summary>
        /// Cantor buttons: a burst for the currently picked skill, and the shield's hit, break and
        /// time-out paths.
        /// </summary>
        private void BuildButtonsCantor(Transform panel)
        {
            var cantorBurstRow = DebugUiKit.CreateRow(panel);
            // The skill id is read at click time, so the burst follows whichever entry is picked
            // then.
            DebugUiKit.CreateSmallButton(cantorBurstRow.transform, "Cantor Burst", 116)
                .onClick.AddListener(() => FireCantorBurst(CurrentSkillId()));
            var cantorShieldRow = DebugUiKit.CreateRow(panel);
            // Each click starts a new coroutine.
            DebugUiKit.CreateSmallButton(cantorShieldRow.transform, "Shield Hit", 90)
                .onClick.AddListener(() => StartCoroutine(FireCantorShieldHit()));
            DebugUiKit.CreateSmallButton(cantorShieldRow.transform, "Shield Break", 100)
                .onClick.AddListener(() => FireCantorShieldEnd(StatusExpireReason.HitsDepleted));
            DebugUiKit.CreateSmallButton(cantorShieldRow.transform, "Shield Time-out", 110)
                .onClick.AddListener(() => FireCantorShieldEnd(StatusExpireReason.DurationElapsed));
        }

        /// <summary>
        /// Selects the caster before applying the statuses, so the buff bar, shown for the selected
        /// unit, picks them up.
        /// </summary>
        public void FireBuffBarStackDemo()
        {
            SyncSourceViewerContext();
            // SelectCaster returns at once if the caster is already selected.
            SelectCaster();
            var events = new List<ISimEvent>();
            foreach (var id in BuffBarStackDemoSkillIds)
            {
                events.Add(new StatusAppliedEvent(GalleryCasterId, id, 30.0));
            }
            var delivered = _source.Raise(events);
            Log($"Buff bar stack demo: applied {BuffBarStackDemoSkillIds.Length} B+C buffs to the caster and selected it — the buff bar should now show all {BuffBarStackDemoSkillIds.Length}. Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Expires the same five statuses as having run their course; the caster stays selected.
        /// </summary>
        public void ClearBuffBarStackDemo()
        {
            var events = new List<ISimEvent>();
            foreach (var id in BuffBarStackDemoSkillIds)
            {
                events.Add(new StatusExpiredEvent(GalleryCasterId, id, StatusExpireReason.DurationElapsed));
            }
            _source.Raise(events);
            Log("Buff bar stack demo cleared.");
        }

        /// <summary>
        /// Simulates this unit entering the "selected" set — buff/link/counter/buffbar
        /// controllers gate their own show state on VfxGalleryEventSource's selection.
        /// Selection state is tracked here rather than on the Button components.
        /// </summary>
        public void SelectCaster()
        {
            if (_selected)
            {
                return;
            }
            // The flag is set before calling the source, keeping it in step with what was last
            // sent.
            _selected = true;
            _source.Select(GalleryCasterId);
            if (_selectButtonLabel != null)
            {
                _selectButtonLabel.text = "Selected";
            }
        }

        /// <summary>
        /// Mirror of SelectCaster: a no-op when nothing is selected, otherwise clears the source's
        /// selection and relabels the button.
        /// </summary>
        public void DeselectCaster()
        {
            if (!_selected)
            {
                return;
            }
            _selected = false;
            _source.Deselect();
            if (_selectButtonLabel != null)
            {
                _selectButtonLabel.text = "Not selected";
            }
        }

        /// <summary>
        /// Wired to the 'Caster selected' button; routes through the guarded methods so flag,
        /// source and label change together.
        /// </summary>
        private void ToggleSelection()
        {
            if (_selected)
            {
                DeselectCaster();
            }
            else
            {
                SelectCaster();
            }
        }

        /// <summary>
        /// Raises one synthetic damage hit from the caster dummy to the ally dummy for the picked
        /// entry.
        /// </summary>
        private void FireHit()
        {
            var entry = CurrentEntry();
            if (entry == null)
            {
                return;
            }
            SyncSourceViewerContext();
            // While a Ground Spawn effect is up the hit counts as ground-effect damage; otherwise
            // as skill damage.
            var source = _activeGroundEffectId != null ? DamageSource.GroundEffect : DamageSource.Skill;
            var events = new List<ISimEvent>
            {
                new DamageDealtEvent(GalleryCasterId, GalleryTargetId, SyntheticHitAmount, SyntheticTargetHpAfter, GalleryCell, source),
            };
            var delivered = _source.Raise(events);
            Log($"Hit: {entry.DisplayName} — {entry.HitVisual}. Events survived filter: {EventNames(delivered)}.");
        }

        /// <summary>
        /// Fixed viewer context built fresh from the current viewer mode whenever the gallery needs
        /// one.
        /// </summary>
        private sealed class StaticViewerContext : IVfxViewerContext
        {
            public bool IsSpectator { get; }
            public Team ViewerTeam { get; }

            public StaticViewerContext(bool isSpectator, Team viewerTeam)
            {
                IsSpectator = isSpectator;
                ViewerTeam = viewerTeam;
            }
        }

        /// <summary>
        /// Values must stay 0, 1 and 2 in this order, since CycleViewerMode steps through them with
        /// modulo 3 arithmetic.
        /// </summary>
        private enum ViewerMode
        {
            MyTeam = 0,
            EnemyTeam = 1,
            Spectator = 2,
        }
    }
}
