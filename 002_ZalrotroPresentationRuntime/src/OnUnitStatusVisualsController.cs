/*
 * Draws per-unit status-effect visuals from simulation status events. HandleEvents is attached to
 * the event source's EventsDrained, and each StatusApplied, StatusExpired or WorldReset event goes
 * first to the Arcanist, Templar and Cantor handlers; only when none of them claims it does it
 * reach the generic hard-CC, slow-stack and simple-overlay tables, which are keyed by target.
 * Every LateUpdate, Tick rebinds the subscription if the source changed, replays statuses already
 * active on a newly bound source, optionally synthesizes expiries for statuses that vanished while
 * a unit was out of view, and then advances each table: it repositions quads, animates the active,
 * fading and popping phases, and destroys finished entries. Expiries start a fade on natural
 * expiry and a pop for any other reason, and hard-CC endings can be held back by a break-release
 * delay found in the current batch.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Every spawned quad, ring and flash is parented to this component's transform, so destroying
    /// its GameObject also removes all of them. The dictionaries below are the only record of which
    /// unit owns which child.
    /// </summary>
    public sealed class OnUnitStatusVisualsController : MonoBehaviour
    {
        /// <summary>
        /// Compared by exact string against event StatusIds. "stonePetrifying" and "stone" both map
        /// to HardCcKind.Stone and also drive the Arcanist fossilize visual, so one event feeds two
        /// visuals.
        /// </summary>
        private const string ArcanistPetrifyingStatusId = "stonePetrifying";

        private const string ArcanistStoneStatusId = "stone";

        /// <summary>
        /// Added to the surface-top height of the unit's current cell in TickArcanist to form the
        /// ring base, so the ring sits just above the surface rather than level with it.
        /// </summary>
        private const float ArcanistRingLiftCells = 0.04f;

        /// <summary>
        /// Height above the feet used for the fossilize chest anchor and the shatter centre. It is
        /// also the world-space fallback height ArcanistBodyCentre returns when no snapshot is
        /// available.
        /// </summary>
        private const float ArcanistChestCells = 1.15f;

        private const string ArcanistRootedStatusId = "rooted";

        /// <summary>
        /// All three Cantor ids are claimed by HandleEventCantor, which sets handled, so they never
        /// reach the generic simple-overlay path.
        /// </summary>
        private const string CantorSinStatusId = "weightOfSin";
        private const string CantorBrandStatusId = "doublePenanceMark";
        private const string CantorRequiemStatusId = "requiemLinger";

        /// <summary>
        /// One fossilize visual per unit, created lazily by ArcanistFossilizeVisualFor.
        /// TickArcanist destroys it once the unit has no snapshot, is dead, or the visual reports
        /// Idle.
        /// </summary>
        private readonly Dictionary<EntityId, ArcanistFossilizeUnitVisual> _arcanistFossilize =
            new Dictionary<EntityId, ArcanistFossilizeUnitVisual>();

        /// <summary>
        /// Scratch list filled during enumeration and drained afterwards, because removing from the
        /// dictionary inside its own foreach would invalidate the enumerator. Every other "Done"
        /// and "ToRemove" list here follows the same pattern.
        /// </summary>
        private readonly List<EntityId> _arcanistFossilizeDone =
            new List<EntityId>();

        /// <summary>
        /// Gravity-well catch visuals, one per rooted unit. Each is paired with a
        /// GravityWellRegistry record, which is ended by ArcanistEndCatch, by the removal pass in
        /// TickArcanistCatches, or by ClearArcanist.
        /// </summary>
        private readonly Dictionary<EntityId, GravityWellCatchVisual> _arcanistCatches =
            new Dictionary<EntityId, GravityWellCatchVisual>();

        private readonly List<EntityId> _arcanistCatchesDone = new List<EntityId>();

        /// <summary>
        /// One mark per target for each Cantor status. A second Applied event while a mark is still
        /// tracked calls CancelEnd on the existing mark instead of adding another.
        /// </summary>
        private readonly Dictionary<EntityId, WeightOfSinMarkVisual> _cantorSinMarks =
            new Dictionary<EntityId, WeightOfSinMarkVisual>();

        private readonly Dictionary<EntityId, DoublePenanceMarkVisual> _cantorBrands =
            new Dictionary<EntityId, DoublePenanceMarkVisual>();

        private readonly Dictionary<EntityId, RequiemLingerVisual> _cantorRequiem =
            new Dictionary<EntityId, RequiemLingerVisual>();

        private readonly List<EntityId> _cantorRequiemDone = new List<EntityId>();

        private readonly List<EntityId> _cantorBrandDone = new List<EntityId>();

        private readonly List<EntityId> _cantorSinDone = new List<EntityId>();

        /// <summary>
        /// Provoked marks, reused across re-applications through TemplarAngerMarkFor and removed
        /// only when TickTemplar finds them Idle or the unit gone.
        /// </summary>
        private readonly Dictionary<EntityId, AngerMarkVisual> _templarAngerMarks =
            new Dictionary<EntityId, AngerMarkVisual>();

        private readonly List<EntityId> _templarAngerDone = new List<EntityId>();

        [Tooltip("How long a natural-expiry fade takes, in real seconds.")]
        public float fadeOutSeconds = 0.5f;

        [Tooltip("How long a broken/cured/replaced-by-nothing (i.e. every non-expiry) " +
                 "ending's quick pop takes, in real seconds — shorter than " +
                 "fadeOutSeconds so the two read as distinctly different even from a " +
                 "single captured frame.")]
        public float popOutSeconds = 0.22f;

        [Tooltip("How much an ending pop scales UP by (relative to its normal size) " +
                 "while fading, on top of the alpha drop — the extra cue that makes a " +
                 "pop visually distinct from a fade even in a still screenshot.")]
        public float popScaleMultiplier = 1.5f;

        [Tooltip("Height above the ground (world units = Cells) a head-anchored " +
                 "overlay (Stun, the Double Penance mark, Provoked) sits at.")]
        public float headHeightCells = 1.35f;

        [Tooltip("Height above the ground (world units = Cells) a body-anchored " +
                 "overlay (Frozen, Stone's own overlay fallback) is centred at.")]
        public float bodyHeightCells = 0.6f;

        [Tooltip("Height above the ground (world units = Cells) a feet-anchored " +
                 "billboard overlay (Slow's Move mote, Rooted's ground decal) sits at.")]
        public float feetHeightCells = 0.12f;

        [Tooltip("How many seconds one full pulse cycle (Revealed's rippling outline) takes.")]
        public float pulseSeconds = 1.1f;

        [Tooltip("vfx-base merge: the ice-casing art's own native aspect (256x320 at " +
                 "PPU=width) — see FrozenStatusController.iceCasingSpriteAspect. Kept " +
                 "in step with that controller so the Gallery's Frozen is the same " +
                 "height in Cells as Blizzard's.")]
        public float iceCasingSpriteAspect = 1.25f;

        [Tooltip("vfx-base merge: side length (Cells) of the shatter-sheet burst quad " +
                 "— same value as FrozenStatusController.shatterEffectSizeCells.")]
        public float shatterEffectSizeCells = 1.4f;

        [Tooltip("vfx-base merge: how long the shatter-sheet burst takes, in real " +
                 "seconds — same value as FrozenStatusController.shatterSeconds, so " +
                 "the Gallery's break beat is timed like Blizzard's rather than like " +
                 "popOutSeconds.")]
        public float shatterSeconds = 0.35f;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// When set, ResolveSource returns this instead of simulationRunner, and
        /// ReconcileWithSnapshots defaults to off. Gallery playback is then driven only by the
        /// events it emits.
        /// </summary>
        public IVfxEventSource galleryEventSource;

        /// <summary>
        /// Filter for the generic path only. HandleApplied and HandleExpired consult it through
        /// IsStatusHandled, while the Arcanist, Templar and Cantor handlers run whatever it
        /// contains.
        /// </summary>
        public HashSet<string> handledStatusIds;

        [Tooltip("Assigned by the editor scene-builder script. Used so every " +
                 "overlay here billboards the same way the cast bar/frost " +
                 "pips/the Frozen casing do.")]
        public CameraRigController cameraRig;

        [Tooltip("keypose-ingame 05: finds the target's rig so head-anchored " +
                 "overlays clear the mounted Templar's head. Optional (null = " +
                 "fixed height).")]
        public UnitRigLookup rigLookup;

        [Tooltip("vfx-base merge: assigned by the editor scene-builder script " +
                 "(StormGustArtImporter) — the Redrawn art set's Frozen: the 3 " +
                 "Storm Gust ice-casing melt-stage sprites " +
                 "(Assets/Art/StormGust/ice_casing_stage0/1/2.png), the same " +
                 "array FrozenStatusController draws for a real Blizzard " +
                 "Freeze. The RO Original set keeps resolving RO's own Freeze " +
                 "sprite through the art-set service instead. Null/empty under " +
                 "Redrawn shows the no-art marker on the plain quad.")]
        public Sprite[] iceCasingStageSprites;

        [Tooltip("vfx-base merge: assigned by the editor scene-builder script " +
                 "(StormGustArtImporter) — the 6-frame Storm Gust shatter-burst " +
                 "sheet (Assets/Art/StormGust/shatter_sheet.png), played on a " +
                 "Storm Gust casing's break exactly like FrozenStatusController " +
                 "does. Null/empty (or an RO Original crystal) keeps the " +
                 "Gallery's plain scale-up pop.")]
        public Sprite[] shatterFrameSprites;

        /// <summary>
        /// Written through a MaterialPropertyBlock so that each shatter quad gets its own boost
        /// value without changing the shared overlay material.
        /// </summary>
        private static readonly int AlphaBoostShaderId = Shader.PropertyToID("_AlphaBoost");
        /// <summary>
        /// Created on first use and then reused for every shatter frame.
        /// </summary>
        private MaterialPropertyBlock _shatterPropertyBlock;

        private static readonly Color[] FrozenColorByStage = new Color[]
        {
            new Color(0.82f, 0.96f, 1.00f, 0.58f),
            new Color(0.80f, 0.94f, 1.00f, 0.55f),
            new Color(0.78f, 0.92f, 1.00f, 0.40f),
        };

        private static readonly float[] FrozenHeightFractionByStage = new float[]
        {
            1.00f,
            0.62f,
            0.32f,
        };

        private const float FrozenFullHeightCells = 1.2f;
        private const float FrozenWidthCells = 0.6f;
        private const string FrozenIconRelativePath = "sprites/1a097c05-얼음땡/frame-000.png";

        /// <summary>
        /// The first two colours tint the freestanding Stone card and the break flash. The two
        /// BodyMultiplier colours are multiplied channel by channel into the body material's base
        /// colour through Multiply, which keeps the base alpha.
        /// </summary>
        private static readonly Color StonePetrifyingColor = new Color(0.30f, 0.30f, 0.30f, 0.55f);
        private static readonly Color StoneStonedColor = new Color(0.10f, 0.10f, 0.10f, 0.62f);
        private static readonly Color StonePetrifyingBodyMultiplier = new Color(0.30f, 0.30f, 0.30f, 1f);
        private static readonly Color StoneStonedBodyMultiplier = new Color(0.10f, 0.10f, 0.10f, 1f);
        /// <summary>
        /// Card and break-flash size in Cells, width by height. The flash's pop scales both axes by
        /// the same factor.
        /// </summary>
        private const float StoneWidthCells = 0.62f;
        private const float StoneHeightCells = 1.15f;

        private const string StunIconRelativePath = "sprites/70d92d94-status-stun/frame-000.png";

        /// <summary>
        /// Stun draws this many separate star quads. Their per-frame offsets and widths come from
        /// StunActFrames; offsets are given in pixels and converted at 24 pixels per cell.
        /// </summary>
        private const int StunLayerCount = 5;
        private const int StunActFrameCount = 6;
        private const double StunActFrameDelayMs = 100.0;
        private const float StunOffsetPixelsToCells = 1f / 24f;
        private const float StunLayerBaseSizeCells = 0.5f;

        /// <summary>
        /// Shape is [frame, layer, field] = [6, 5, 3]. Field 0 is the x offset in pixels, field 1
        /// the y offset in pixels (negated when applied), and field 2 a width factor multiplied by
        /// StunLayerBaseSizeCells. Example: frame 0, layer 1 = (14, -7, 0.5) gives a local position
        /// of (0.583, 0.292) cells and a scale of 0.25.
        /// </summary>
        private static readonly float[,,] StunActFrames = new float[,,]
        {
            {
                { 6f, 1f, 0.5f }, { 14f, -7f, 0.5f }, { 0f, -14f, 0.39f }, { -13f, -9f, 0.41f }, { -6f, 0f, 0.52f }
            },
            {
                { 9f, 0f, 0.5f }, { 13f, -9f, 0.5f }, { -2f, -14f, 0.39f }, { -14f, -8f, 0.41f }, { -4f, 1f, 0.52f }
            },
            {
                { 10f, -1f, 0.5f }, { 11f, -11f, 0.5f }, { -4f, -13f, 0.39f }, { -13f, -6f, 0.41f }, { -2f, 2f, 0.52f }
            },
            {
                { 11f, -2f, 0.5f }, { 9f, -12f, 0.5f }, { -7f, -12f, 0.39f }, { -12f, -5f, 0.41f }, { 0f, 2f, 0.52f }
            },
            {
                { 13f, -4f, 0.5f }, { 7f, -13f, 0.5f }, { -9f, -11f, 0.39f }, { -10f, -3f, 0.41f }, { 2f, 2f, 0.52f }
            },
            {
                { 14f, -5f, 0.5f }, { 4f, -14f, 0.5f }, { -11f, -10f, 0.39f }, { -8f, -1f, 0.41f }, { 3f, 2f, 0.52f }
            },
        };

        public const float RootedRimSilhouetteRadiusFraction = 0.06f;

        /// <summary>
        /// RevealedColor is the def's procedural colour, used when no art is set.
        /// RevealedRippleTint replaces it once art resolves, and RevealedCardColor tints the
        /// UnitAuraCard, whose alpha comes from RevealedCardAlpha.
        /// </summary>
        private static readonly Color RevealedColor = new Color(1.00f, 0.82f, 0.32f, 0.50f);
        private static readonly Color RevealedRippleTint = new Color(1.00f, 0.82f, 0.32f, 1f);
        private static readonly Color RevealedCardColor = new Color(1.00f, 0.80f, 0.20f, 1f);

        private const string RevealedStatusId = "revealed";
        /// <summary>
        /// Bounds for RevealedCardAlpha. The card's alpha swings between them over each
        /// pulseSeconds cycle.
        /// </summary>
        public const float RevealedCardMinAlpha = 0.50f;
        public const float RevealedCardMaxAlpha = 0.70f;
        /// <summary>
        /// While active, the pulse grows Revealed's ripple linearly from the minimum to the maximum
        /// size each cycle. The ending uses the def's SizeCells, which is the minimum.
        /// </summary>
        private const float RevealedMinSizeCells = 0.5f;
        private const float RevealedMaxSizeCells = 1f;

        /// <summary>
        /// The _BaseColor property, read once and then written on the body renderer's material for
        /// the Stone body tint.
        /// </summary>
        private static readonly int BaseColorPropertyId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Static description of a simple overlay. It covers where the overlay anchors (feet, or
        /// head height scaled by the rig), whether it lies flat with identity rotation or
        /// billboards by camera yaw, blend mode, fallback colour and size, pulsing, and its art
        /// source: either a frame list played at ArtFrameDelayMs or one relative path inside
        /// ArtExtractionFolder.
        /// </summary>
        private sealed class SimpleDef
        {
            public string StatusId;
            public bool AtFeet;
            public bool FlatOnGround;
            public bool Additive;
            public Color Color;
            public float SizeCells;
            public bool Pulse;
            public string ArtExtractionFolder;
            public string ArtRelativePath;
            public string[] ArtFramePaths;
            public double ArtFrameDelayMs;
            public float RimSilhouetteRadiusFraction;
        }

        /// <summary>
        /// Only Revealed is defined, so FindSimpleDef returns null for every other id and
        /// HandleApplied shows nothing for them. Revealed's five frames play at the stun frame
        /// delay of 100 ms.
        /// </summary>
        private static readonly SimpleDef[] SimpleDefs = new SimpleDef[]
        {
            new SimpleDef
            {
                StatusId = RevealedStatusId,
                AtFeet = true,
                Color = RevealedColor,
                SizeCells = RevealedMinSizeCells,
                Pulse = true,
                ArtExtractionFolder = "truesight",
                ArtFramePaths = new string[]
                {
                    "sprites/c326df8a-sight/frame-000.png",
                    "sprites/c326df8a-sight/frame-001.png",
                    "sprites/c326df8a-sight/frame-002.png",
                    "sprites/c326df8a-sight/frame-003.png",
                    "sprites/c326df8a-sight/frame-004.png",
                },
                ArtFrameDelayMs = StunActFrameDelayMs,
            },
        };

        /// <summary>
        /// Slot order for the slow motes: index i selects the mote, rim, lifecycle, colour and
        /// height. ApplySlow and ExpireSlow index these arrays with (int)kind, so each Kind's
        /// integer value must equal its position here.
        /// </summary>
        private static readonly Vfx.SlowStackVisualState.Kind[] SlowKindOrder = new Vfx.SlowStackVisualState.Kind[]
        {
            Vfx.SlowStackVisualState.Kind.Move,
            Vfx.SlowStackVisualState.Kind.Cast,
            Vfx.SlowStackVisualState.Kind.Attack,
        };

        /// <summary>
        /// Per-slot mote colours, in SlowKindOrder order: Move, Cast, Attack.
        /// </summary>
        private static readonly Color[] SlowKindColor = new Color[]
        {
            new Color(0.55f, 0.50f, 0.25f, 0.92f),
            new Color(0.35f, 0.55f, 0.95f, 0.92f),
            new Color(0.95f, 0.45f, 0.15f, 0.92f),
        };

        /// <summary>
        /// Vertical offsets above the feet anchor. Move sits at the feet, Cast at 0.65 cells and
        /// Attack at 0.95 cells, so stacked slows read as separate dots.
        /// </summary>
        private static readonly float[] SlowKindHeightAboveFeetCells = new float[]
        {
            0f,
            0.65f,
            0.95f,
        };

        private const float SlowMoteSizeCells = 0.24f;

        /// <summary>
        /// The source whose EventsDrained currently has HandleEvents attached. Tick swaps it when
        /// ResolveSource returns a different object, and OnDestroy detaches it.
        /// </summary>
        private IVfxEventSource _subscribedSource;

        /// <summary>
        /// Reset on every source change, so that LateScanStatuses runs once for the newly bound
        /// source after it first reports IsReady.
        /// </summary>
        private bool _lateScanDone;

        /// <summary>
        /// Inspection accessor. Returns null when no fossilize visual is tracked for the unit.
        /// </summary>
        internal ArcanistFossilizeUnitVisual ArcanistFossilizeOf(EntityId id)
        {
            ArcanistFossilizeUnitVisual v;
            return _arcanistFossilize.TryGetValue(id, out v) ? v : null;
        }

        internal int ArcanistFossilizeCount => _arcanistFossilize.Count;

        internal GravityWellCatchVisual ArcanistCatchOf(EntityId id)
        {
            GravityWellCatchVisual v;
            return _arcanistCatches.TryGetValue(id, out v) ? v : null;
        }

        internal int ArcanistCatchCount => _arcanistCatches.Count;

        /// <summary>
        /// Alpha multiplier for the Stone overlay card. It is 0 while petrifying and for any
        /// non-Player kind, and FrozenWidthCells (0.6) for a stoned Player. Example:
        /// StoneStonedColor's alpha of 0.62 × 0.6 gives 0.372 for a stoned Player, and 0 for a
        /// stoned unit of any other kind.
        /// </summary>
        internal static float ArcanistStoneCardAlphaScale(bool petrifying, EntityKind kind)
        {
            if (petrifying)
            {
                return 0f;
            }
            return kind == EntityKind.Player ? FrozenWidthCells : 0f;
        }

        /// <summary>
        /// Get-or-create. New visuals are parented to this transform and stay in the table until
        /// TickArcanist or ClearArcanist destroys them.
        /// </summary>
        private ArcanistFossilizeUnitVisual ArcanistFossilizeVisualFor(EntityId id)
        {
            ArcanistFossilizeUnitVisual v;
            if (_arcanistFossilize.TryGetValue(id, out v))
            {
                return v;
            }
            v = new ArcanistFossilizeUnitVisual(transform);
            _arcanistFossilize[id] = v;
            return v;
        }

        /// <summary>
        /// Returns the world-space point the shatter is centred on. It prefers the interpolated
        /// render position over the snapshot's sim position and adds terrain height plus
        /// ArcanistChestCells. With no ready source or no snapshot, it falls back to the world
        /// point (0, 1.15, 0).
        /// </summary>
        private Vector3 ArcanistBodyCentre(EntityId id)
        {
            var source = ResolveSource();
            EntitySnapshot snapshot;
            if (source == null || !source.IsReady || !source.TryGetEntitySnapshot(id, out snapshot))
            {
                return Vector3.up * ArcanistChestCells;
            }
            Vec2 renderCell;
            var position = source.TryGetRenderPosition(id, out renderCell) ? renderCell : snapshot.Position;
            return GridWorldMapping.CellPositionToWorld(
                position,
                source.SampleTerrainHeight(position) + ArcanistChestCells);
        }

        /// <summary>
        /// Starts or restarts a catch. sinceCatch lets a late start begin partway in
        /// (LateScanStatusArcanist passes 0.8 s), and known supplies a snapshot the caller already
        /// holds. The registry is told of the catch only when a snapshot is available, since it
        /// needs the unit's current cell and team.
        /// </summary>
        private void ArcanistBeginCatch(
            EntityId id,
            float sinceCatch,
            bool late = false,
            EntitySnapshot? known = null)
        {
            GravityWellCatchVisual v;
            if (!_arcanistCatches.TryGetValue(id, out v))
            {
                v = new GravityWellCatchVisual(transform);
                _arcanistCatches[id] = v;
            }
            v.Begin(sinceCatch);

            var source = ResolveSource();
            EntitySnapshot snapshot = default;
            bool haveSnapshot = known.HasValue;
            if (haveSnapshot)
            {
                snapshot = known.Value;
            }
            else if (source != null && source.IsReady)
            {
                haveSnapshot = source.TryGetEntitySnapshot(id, out snapshot);
            }
            if (haveSnapshot)
            {
                GravityWellRegistry.NoteCatch(id, snapshot.CurrentCell, snapshot.Team, late);
            }
        }

        private void ArcanistEndCatch(EntityId id)
        {
            // Rooted's expiry is the release moment; the shared registry
            // entry ends with it.
            GravityWellRegistry.EndCatch(id);
            // Release leaves the visual in the table. TickArcanistCatches destroys it once it
            // reports Idle.
            GravityWellCatchVisual v;
            if (_arcanistCatches.TryGetValue(id, out v))
            {
                v.Release();
            }
        }

        /// <summary>
        /// Advances every catch at its unit's feet, facing the camera. Nothing advances while the
        /// source is missing or not ready, so the catches hold their last pose until it recovers.
        /// </summary>
        private void TickArcanistCatches(float dt)
        {
            if (_arcanistCatches.Count == 0)
            {
                return;
            }

            var source = ResolveSource();
            if (source == null || !source.IsReady)
            {
                return;
            }

            // Camera fallback chain: the rig's camera, then Camera.main, then a fixed 45-degree
            // pitch, so billboards still get a rotation when no camera exists.
            var camera = cameraRig != null && cameraRig.rig != null ? cameraRig.rig : Camera.main;
            Quaternion rotation = camera != null ? camera.transform.rotation : Quaternion.Euler(45f, 0f, 0f);

            _arcanistCatchesDone.Clear();
            foreach (var pair in _arcanistCatches)
            {
                EntitySnapshot snapshot;
                // A unit with no snapshot or a dead one is dropped immediately, without waiting
                // for its release animation.
                if (!source.TryGetEntitySnapshot(pair.Key, out snapshot) || snapshot.IsDead)
                {
                    _arcanistCatchesDone.Add(pair.Key);
                    continue;
                }
                Vec2 renderCell;
                var position = source.TryGetRenderPosition(pair.Key, out renderCell)
                    ? renderCell
                    : snapshot.Position;
                Vector3 feet = GridWorldMapping.CellPositionToWorld(
                    position,
                    source.SampleTerrainHeight(position));
                pair.Value.Advance(dt, rotation, feet);
                if (pair.Value.Idle)
                {
                    _arcanistCatchesDone.Add(pair.Key);
                }
            }
            // Every dropped unit's registry entry is ended here as well, so a death without a
            // Rooted expiry still clears the shared record.
            foreach (var id in _arcanistCatchesDone)
            {
                GravityWellRegistry.EndCatch(id);
                GravityWellCatchVisual v;
                if (_arcanistCatches.TryGetValue(id, out v))
                {
                    v.Destroy();
                }
                _arcanistCatches.Remove(id);
            }
        }

        /// <summary>
        /// Rooted is claimed (handled = true) and never reaches the generic simple path. Petrifying
        /// and Stone leave handled false, so the same event also reaches HandleApplied or
        /// HandleExpired and drives the HardCcKind.Stone overlay or body tint.
        /// </summary>
        private void HandleEventArcanist(ISimEvent evt, ref bool handled)
        {
            switch (evt)
            {
                case StatusAppliedEvent applied:
                    if (applied.StatusId == ArcanistRootedStatusId)
                    {
                        ArcanistBeginCatch(applied.TargetId, 0f);
                        handled = true;
                        return;
                    }
                    if (applied.StatusId == ArcanistPetrifyingStatusId)
                    {
                        // Petrifying starts at elapsed 0 with the event's full duration. Late
                        // starts go through LateScanStatusArcanist instead, which estimates the
                        // elapsed time.
                        ArcanistFossilizeVisualFor(applied.TargetId).BeginPetrifying(
                            (float)applied.DurationSeconds,
                            0f);
                        return;
                    }
                    if (applied.StatusId == ArcanistStoneStatusId)
                    {
                        ArcanistFossilizeVisualFor(applied.TargetId).BeginStone();
                        return;
                    }
                    break;
                case StatusExpiredEvent expired:
                    if (expired.StatusId == ArcanistRootedStatusId)
                    {
                        ArcanistEndCatch(expired.TargetId);
                        handled = true;
                        return;
                    }
                    if (expired.StatusId == ArcanistPetrifyingStatusId ||
                        expired.StatusId == ArcanistStoneStatusId)
                    {
                        ArcanistFossilizeUnitVisual fossilize;
                        if (_arcanistFossilize.TryGetValue(expired.TargetId, out fossilize))
                        {
                            // Uses the same call and arguments HandleExpired uses for the hard-CC
                            // entry, so the fossilize ending and the Stone overlay ending are held
                            // for the same time.
                            float holdSeconds = StatusBreakHold.HoldSecondsFor(
                                _batch, expired.TargetId, expired.StatusId, expired.Reason);
                            Vector3 shatterCentre = ArcanistBodyCentre(expired.TargetId);
                            if (expired.StatusId == ArcanistPetrifyingStatusId)
                            {
                                // For Petrifying the flag is true only for DurationElapsed; for
                                // Stone it is true only for Cured. Every other reason passes
                                // false.
                                fossilize.EndPetrifying(
                                    expired.Reason == StatusExpireReason.DurationElapsed,
                                    shatterCentre,
                                    holdSeconds);
                            }
                            else
                            {
                                fossilize.EndStone(
                                    expired.Reason == StatusExpireReason.Cured,
                                    shatterCentre,
                                    holdSeconds);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Destroys every catch and fossilize visual and clears the whole GravityWellRegistry, not
        /// only the entries this controller noted.
        /// </summary>
        private void ClearArcanist()
        {
            foreach (var visual in _arcanistCatches.Values)
            {
                visual.Destroy();
            }
            _arcanistCatches.Clear();
            GravityWellRegistry.Clear();
            foreach (var visual in _arcanistFossilize.Values)
            {
                visual.Destroy();
            }
            _arcanistFossilize.Clear();
        }

        /// <summary>
        /// Catches tick first. Fossilize visuals then receive three anchors: the feet on the
        /// terrain at the render position, a ring base on the surface top of the unit's integer
        /// current cell lifted by ArcanistRingLiftCells, and a chest point ArcanistChestCells above
        /// the feet.
        /// </summary>
        private void TickArcanist(float dt)
        {
            TickArcanistCatches(dt);
            if (_arcanistFossilize.Count == 0)
            {
                return;
            }

            var source = ResolveSource();
            if (source == null || !source.IsReady)
            {
                return;
            }

            var camera = cameraRig != null && cameraRig.rig != null ? cameraRig.rig : Camera.main;
            Quaternion rotation = camera != null ? camera.transform.rotation : Quaternion.Euler(45f, 0f, 0f);

            _arcanistFossilizeDone.Clear();
            foreach (var pair in _arcanistFossilize)
            {
                var visual = pair.Value;
                EntitySnapshot snapshot;
                if (!source.TryGetEntitySnapshot(pair.Key, out snapshot) || snapshot.IsDead)
                {
                    _arcanistFossilizeDone.Add(pair.Key);
                    continue;
                }
                Vec2 renderCell;
                var position = source.TryGetRenderPosition(pair.Key, out renderCell)
                    ? renderCell
                    : snapshot.Position;
                Vector3 feet = GridWorldMapping.CellPositionToWorld(
                    position,
                    source.SampleTerrainHeight(position));
                Vector3 ringBase = GridWorldMapping.CellPositionToWorld(
                    position,
                    source.SampleSurfaceTop(snapshot.CurrentCell) + ArcanistRingLiftCells);
                visual.Advance(
                    dt,
                    rotation,
                    feet,
                    ringBase,
                    feet + Vector3.up * ArcanistChestCells);
                if (visual.Idle)
                {
                    _arcanistFossilizeDone.Add(pair.Key);
                }
            }
            // Removal happens after enumeration. Destroy is called only on entries still present
            // in the dictionary.
            foreach (var id in _arcanistFossilizeDone)
            {
                ArcanistFossilizeUnitVisual visual;
                if (_arcanistFossilize.TryGetValue(id, out visual))
                {
                    visual.Destroy();
                }
                _arcanistFossilize.Remove(id);
            }
        }

        /// <summary>
        /// Inspection accessor. Returns null when no Provoked mark is tracked for the unit.
        /// </summary>
        internal AngerMarkVisual TemplarAngerMarkOf(EntityId id)
        {
            AngerMarkVisual v;
            return _templarAngerMarks.TryGetValue(id, out v) ? v : null;
        }

        internal int TemplarAngerMarkCount => _templarAngerMarks.Count;

        /// <summary>
        /// Get-or-create; a reused mark is restarted by the caller's Begin call rather than
        /// rebuilt.
        /// </summary>
        private AngerMarkVisual TemplarAngerMarkFor(EntityId id)
        {
            AngerMarkVisual v;
            if (_templarAngerMarks.TryGetValue(id, out v))
            {
                return v;
            }
            v = new AngerMarkVisual(transform);
            _templarAngerMarks[id] = v;
            return v;
        }

        /// <summary>
        /// "provoked" is claimed on both Applied and Expired, even when no mark exists, so the
        /// generic path never sees it. End leaves the mark in the table until TickTemplar finds it
        /// Idle.
        /// </summary>
        private void HandleEventTemplar(ISimEvent evt, ref bool handled)
        {
            switch (evt)
            {
                case StatusAppliedEvent applied:
                    if (applied.StatusId == "provoked")
                    {
                        TemplarAngerMarkFor(applied.TargetId).Begin();
                        handled = true;
                    }
                    break;
                case StatusExpiredEvent expired:
                    if (expired.StatusId == "provoked")
                    {
                        AngerMarkVisual angerMark;
                        if (_templarAngerMarks.TryGetValue(expired.TargetId, out angerMark))
                        {
                            angerMark.End();
                        }
                        handled = true;
                    }
                    break;
            }
        }

        private void ClearTemplar()
        {
            foreach (var visual in _templarAngerMarks.Values)
            {
                visual.Destroy();
            }
            _templarAngerMarks.Clear();
        }

        /// <summary>
        /// Same removal rules as the Arcanist ticks. Advance also receives the source, the unit id
        /// and UnitRigLookup.HeightScaleOf(rigLookup, id), and rigLookup may be null.
        /// </summary>
        private void TickTemplar(float dt)
        {
            if (_templarAngerMarks.Count == 0)
            {
                return;
            }

            var source = ResolveSource();
            if (source == null || !source.IsReady)
            {
                return;
            }

            var camera = cameraRig != null && cameraRig.rig != null ? cameraRig.rig : Camera.main;
            Quaternion rotation = camera != null ? camera.transform.rotation : Quaternion.Euler(45f, 0f, 0f);

            _templarAngerDone.Clear();
            foreach (var pair in _templarAngerMarks)
            {
                var visual = pair.Value;
                EntitySnapshot snapshot;
                if (!source.TryGetEntitySnapshot(pair.Key, out snapshot) || snapshot.IsDead)
                {
                    _templarAngerDone.Add(pair.Key);
                    continue;
                }
                Vec2 renderCell;
                var position = source.TryGetRenderPosition(pair.Key, out renderCell)
                    ? renderCell
                    : snapshot.Position;
                Vector3 feet = GridWorldMapping.CellPositionToWorld(
                    position,
                    source.SampleTerrainHeight(position));
                visual.Advance(
                    dt,
                    rotation,
                    feet,
                    source,
                    pair.Key,
                    UnitRigLookup.HeightScaleOf(rigLookup, pair.Key));
                if (visual.Idle)
                {
                    _templarAngerDone.Add(pair.Key);
                }
            }
            foreach (var id in _templarAngerDone)
            {
                AngerMarkVisual visual;
                if (_templarAngerMarks.TryGetValue(id, out visual))
                {
                    visual.Destroy();
                }
                _templarAngerMarks.Remove(id);
            }
        }

        internal int CantorSinMarkCount => _cantorSinMarks.Count;
        internal int CantorBrandCount => _cantorBrands.Count;
        internal int CantorRequiemCount => _cantorRequiem.Count;

        /// <summary>
        /// These accessors return false with a null mark when the unit has no tracked mark for that
        /// status.
        /// </summary>
        internal bool TryGetCantorSinMark(EntityId id, out WeightOfSinMarkVisual mark) =>
            _cantorSinMarks.TryGetValue(id, out mark);

        internal bool TryGetCantorBrand(EntityId id, out DoublePenanceMarkVisual mark) =>
            _cantorBrands.TryGetValue(id, out mark);

        internal bool TryGetCantorRequiem(EntityId id, out RequiemLingerVisual mark) =>
            _cantorRequiem.TryGetValue(id, out mark);

        /// <summary>
        /// Prefers the already-subscribed source so the mark reads from the source that delivered
        /// its event, and returns without a mark when no source exists. A tracked mark, possibly
        /// mid-ending, is revived with CancelEnd. A new mark is placed at once with the current
        /// billboard rotation, before its first Advance.
        /// </summary>
        private void StartCantorSinMark(EntityId id, bool lateStart)
        {
            var source = _subscribedSource ?? ResolveSource();
            if (source == null)
            {
                return;
            }
            WeightOfSinMarkVisual existing;
            if (_cantorSinMarks.TryGetValue(id, out existing))
            {
                existing.CancelEnd();
                return;
            }
            var mark = new WeightOfSinMarkVisual(transform, source, id, lateStart);
            mark.Place(CantorBillboardRotation());
            _cantorSinMarks[id] = mark;
        }

        private void ClearCantorSinMarks()
        {
            foreach (var mark in _cantorSinMarks.Values)
            {
                mark.Destroy();
            }
            _cantorSinMarks.Clear();
        }

        /// <summary>
        /// Same get-or-revive rule as StartCantorSinMark, for the Double Penance brand.
        /// </summary>
        private void StartCantorBrand(EntityId id, bool lateStart)
        {
            var source = _subscribedSource ?? ResolveSource();
            if (source == null)
            {
                return;
            }
            DoublePenanceMarkVisual existing;
            if (_cantorBrands.TryGetValue(id, out existing))
            {
                existing.CancelEnd();
                return;
            }
            var mark = new DoublePenanceMarkVisual(transform, source, id, lateStart);
            mark.Place(CantorBillboardRotation());
            _cantorBrands[id] = mark;
        }

        private void ClearCantorBrands()
        {
            foreach (var mark in _cantorBrands.Values)
            {
                mark.Destroy();
            }
            _cantorBrands.Clear();
        }

        /// <summary>
        /// Same get-or-revive rule as StartCantorSinMark, for the requiem linger.
        /// </summary>
        private void StartCantorRequiem(EntityId id, bool lateStart)
        {
            var source = _subscribedSource ?? ResolveSource();
            if (source == null)
            {
                return;
            }
            RequiemLingerVisual existing;
            if (_cantorRequiem.TryGetValue(id, out existing))
            {
                existing.CancelEnd();
                return;
            }
            var mark = new RequiemLingerVisual(transform, source, id, lateStart);
            mark.Place(CantorBillboardRotation());
            _cantorRequiem[id] = mark;
        }

        private void ClearCantorRequiem()
        {
            foreach (var mark in _cantorRequiem.Values)
            {
                mark.Destroy();
            }
            _cantorRequiem.Clear();
        }

        /// <summary>
        /// Same camera fallback chain as the Arcanist and Templar ticks: the rig's camera, then
        /// Camera.main, then a fixed 45-degree pitch.
        /// </summary>
        private Quaternion CantorBillboardRotation()
        {
            var camera = cameraRig != null && cameraRig.rig != null ? cameraRig.rig : Camera.main;
            return camera != null ? camera.transform.rotation : Quaternion.Euler(45f, 0f, 0f);
        }

        /// <summary>
        /// WorldReset does not set handled, so after these clears HandleEventsBatch still calls
        /// ClearAll, which clears the Cantor tables again along with everything else.
        /// </summary>
        private void HandleEventCantor(ISimEvent evt, ref bool handled)
        {
            switch (evt)
            {
                case StatusAppliedEvent applied:
                    if (applied.StatusId == CantorSinStatusId)
                    {
                        // A reapplication reuses the live mark rather than
                        // restarting it.
                        StartCantorSinMark(applied.TargetId, lateStart: false);
                        handled = true;
                    }
                    else if (applied.StatusId == CantorBrandStatusId)
                    {
                        StartCantorBrand(applied.TargetId, lateStart: false);
                        handled = true;
                    }
                    else if (applied.StatusId == CantorRequiemStatusId)
                    {
                        StartCantorRequiem(applied.TargetId, lateStart: false);
                        handled = true;
                    }
                    break;
                case StatusExpiredEvent expired:
                    if (expired.StatusId == CantorSinStatusId)
                    {
                        WeightOfSinMarkVisual mark;
                        if (_cantorSinMarks.TryGetValue(expired.TargetId, out mark))
                        {
                            mark.BeginEnd();
                        }
                        handled = true;
                    }
                    else if (expired.StatusId == CantorBrandStatusId)
                    {
                        DoublePenanceMarkVisual mark;
                        if (_cantorBrands.TryGetValue(expired.TargetId, out mark))
                        {
                            // Cured and Superseded count as triggered. DurationElapsed and any
                            // other reason end the brand untriggered.
                            bool triggered = expired.Reason == StatusExpireReason.Cured
                                || expired.Reason == StatusExpireReason.Superseded;
                            mark.BeginEnd(triggered);
                        }
                        handled = true;
                    }
                    else if (expired.StatusId == CantorRequiemStatusId)
                    {
                        RequiemLingerVisual mark;
                        if (_cantorRequiem.TryGetValue(expired.TargetId, out mark))
                        {
                            mark.BeginEnd();
                        }
                        handled = true;
                    }
                    break;
                case WorldResetEvent _:
                    // A world reset clears the marks along with the sim.
                    ClearCantorSinMarks();
                    ClearCantorBrands();
                    ClearCantorRequiem();
                    break;
            }
        }

        /// <summary>
        /// Besides the three mark tables, this clears every StatusBreakHold held record, including
        /// those noted for Stone in HandleExpired.
        /// </summary>
        private void ClearCantor()
        {
            ClearCantorSinMarks();
            ClearCantorBrands();
            ClearCantorRequiem();
            StatusBreakHold.ClearAllHeld();
        }

        /// <summary>
        /// Each mark's Advance returns false once it has finished, and finished marks are destroyed
        /// after their loop. Brands and requiem marks tick before sin marks; the early return when
        /// there are no sin marks skips only the sin part.
        /// </summary>
        private void TickCantor(float dt)
        {
            var rotation = CantorBillboardRotation();

            if (_cantorBrands.Count > 0)
            {
                _cantorBrandDone.Clear();
                foreach (var pair in _cantorBrands)
                {
                    if (!pair.Value.Advance(dt, rotation))
                    {
                        _cantorBrandDone.Add(pair.Key);
                    }
                }
                foreach (var id in _cantorBrandDone)
                {
                    _cantorBrands[id].Destroy();
                    _cantorBrands.Remove(id);
                }
            }

            if (_cantorRequiem.Count > 0)
            {
                _cantorRequiemDone.Clear();
                foreach (var pair in _cantorRequiem)
                {
                    if (!pair.Value.Advance(dt, rotation))
                    {
                        _cantorRequiemDone.Add(pair.Key);
                    }
                }
                foreach (var id in _cantorRequiemDone)
                {
                    _cantorRequiem[id].Destroy();
                    _cantorRequiem.Remove(id);
                }
            }

            if (_cantorSinMarks.Count == 0)
            {
                return;
            }
            _cantorSinDone.Clear();
            foreach (var pair in _cantorSinMarks)
            {
                if (!pair.Value.Advance(dt, rotation))
                {
                    _cantorSinDone.Add(pair.Key);
                }
            }
            foreach (var id in _cantorSinDone)
            {
                _cantorSinMarks[id].Destroy();
                _cantorSinMarks.Remove(id);
            }
        }

        /// <summary>
        /// The gallery source wins over simulationRunner. The result may be null when neither is
        /// set, and every caller checks for that.
        /// </summary>
        private IVfxEventSource ResolveSource()
        {
            if (galleryEventSource != null)
            {
                return galleryEventSource;
            }
            return simulationRunner;
        }

        /// <summary>
        /// Falls back to default(Team) when the unit has no snapshot, so rim colours then follow
        /// the default team.
        /// </summary>
        private static Team OwnerTeamOf(IVfxEventSource source, EntityId targetId)
        {
            EntitySnapshot snapshot;
            return source.TryGetEntitySnapshot(targetId, out snapshot) ? snapshot.Team : default(Team);
        }

        /// <summary>
        /// Detaches from the last bound source so a destroyed component is not called back from
        /// EventsDrained.
        /// </summary>
        void OnDestroy()
        {
            if (_subscribedSource != null)
            {
                _subscribedSource.EventsDrained -= HandleEvents;
            }
        }

        /// <summary>
        /// Runs the same path as a drained batch, including setting _batch for break-hold lookups.
        /// </summary>
        internal void DebugHandleEvents(IReadOnlyList<ISimEvent> events)
        {
            HandleEvents(events);
        }

        // The batch currently being processed, null outside HandleEvents.
        // StatusBreakHold.HoldSecondsFor searches it for a break release
        // that follows an Expired in the same drain.
        private IReadOnlyList<ISimEvent> _batch;

        /// <summary>
        /// The finally block clears _batch even if a handler throws, so a later StatusBreakHold
        /// lookup never searches a stale batch.
        /// </summary>
        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            _batch = events;
            try
            {
                HandleEventsBatch(events);
            }
            finally
            {
                _batch = null;
            }
        }

        /// <summary>
        /// Every event is offered to all three class handlers in turn. The generic switch runs only
        /// when none of them set handled, so a handler that leaves handled false shares the event
        /// with the generic visuals.
        /// </summary>
        private void HandleEventsBatch(IReadOnlyList<ISimEvent> events)
        {
            foreach (var evt in events)
            {
                bool handled = false;
                HandleEventArcanist(evt, ref handled);
                HandleEventTemplar(evt, ref handled);
                HandleEventCantor(evt, ref handled);
                if (handled)
                {
                    continue;
                }

                switch (evt)
                {
                    case StatusAppliedEvent applied:
                        HandleApplied(applied);
                        break;
                    case StatusExpiredEvent expired:
                        HandleExpired(expired);
                        break;
                    case WorldResetEvent _:
                        // Clear every visual with the sim rather than
                        // leaving orphaned bodies behind.
                        ClearAll();
                        break;
                }
            }
        }

        /// <summary>
        /// Maps status ids to the shared hard-CC entry kinds; both Arcanist stone ids become Stone.
        /// When it returns false, callers do not read kind.
        /// </summary>
        private static bool TryGetHardCcKind(string statusId, out HardCcKind kind)
        {
            switch (statusId)
            {
                case "frozen":
                    kind = HardCcKind.Frozen;
                    return true;
                case ArcanistPetrifyingStatusId:
                case ArcanistStoneStatusId:
                    kind = HardCcKind.Stone;
                    return true;
                case "stun":
                    kind = HardCcKind.Stun;
                    return true;
                default:
                    kind = HardCcKind.Frozen;
                    return false;
            }
        }

        /// <summary>
        /// Distinguishes the two stone ids for colour choice. When it returns false, callers do not
        /// read phase.
        /// </summary>
        private static bool TryGetStonePhase(string statusId, out StonePhase phase)
        {
            switch (statusId)
            {
                case ArcanistPetrifyingStatusId:
                    phase = StonePhase.Petrifying;
                    return true;
                case ArcanistStoneStatusId:
                    phase = StonePhase.Stoned;
                    return true;
                default:
                    phase = StonePhase.Petrifying;
                    return false;
            }
        }

        /// <summary>
        /// Maps the three kind-specific slow ids. The bare "slow" id is handled separately by
        /// HandleApplied and HandleExpired.
        /// </summary>
        private static bool TryGetSlowKind(string statusId, out Vfx.SlowStackVisualState.Kind kind)
        {
            switch (statusId)
            {
                case "slowMove":
                    kind = Vfx.SlowStackVisualState.Kind.Move;
                    return true;
                case "slowCast":
                    kind = Vfx.SlowStackVisualState.Kind.Cast;
                    return true;
                case "slowAttack":
                    kind = Vfx.SlowStackVisualState.Kind.Attack;
                    return true;
                default:
                    kind = Vfx.SlowStackVisualState.Kind.Move;
                    return false;
            }
        }

        /// <summary>
        /// Selects between the lighter petrifying colours and the darker stoned colours, for both
        /// the card and the body tint.
        /// </summary>
        private enum StonePhase
        {
            Petrifying,
            Stoned,
        }

        // Per-target, per-kind active Hard-CC entry.
        private sealed class HardCcEntry
        {
            /// <summary>
            /// The kind the current GameObjects were built for, null until the first build.
            /// ApplyHardCc rebuilds whenever it differs from the applied kind.
            /// </summary>
            public HardCcKind? VisualKind;

            /// <summary>
            /// Null for a body-tinted Stone, which draws on the unit's own renderer. TickHardCc
            /// skips positioning when it is null.
            /// </summary>
            public GameObject Root;

            public SpriteRenderer Rim;

            public SpriteRenderer Sprite;
            /// <summary>
            /// Stun only, each of length StunLayerCount. StunLayerBaseLocalScale keeps each layer's
            /// last active scale, so the pop ending scales from it.
            /// </summary>
            public SpriteRenderer[] StunLayers;
            public SpriteRenderer[] StunRims;
            public Vector3[] StunLayerBaseLocalScale;
            public FrozenIceBlock Block;
            /// <summary>
            /// The sprite the quad factory created, kept as the fallback whenever art fails to
            /// resolve.
            /// </summary>
            public Sprite ProceduralSprite;
            /// <summary>
            /// Exactly one of the three lifecycles is non-null after CreateHardCcVisual, matching
            /// VisualKind.
            /// </summary>
            public FrozenCasingLifecycle FrozenLifecycle;
            public StoneCasingLifecycle StoneLifecycle;
            public SimpleStatusOverlayLifecycle StunLifecycle;

            // True while this Freeze shows the Storm Gust casing
            // (iceCasingStageSprites) rather than the resolved icon.
            public bool UsesStormGustCasing;

            // The quad the shatter-sheet burst renders into — null while alive.
            public SpriteRenderer ShatterEffect;

            public StonePhase StonePhase;

            // Stone only: the resolved target's body Renderer and its
            // base material color, tinted through the renderer's own
            // material instead of a freestanding quad.
            public bool UsesBodyTint;
            public Renderer BodyRenderer;
            /// <summary>
            /// Captured once when the body-tint entry is built. Every tint multiplies from it, and
            /// every restore writes it back.
            /// </summary>
            public Color BodyBaseColor;

            // The flash shown above the unit when a body-tinted Stone ends early.
            public GameObject BreakFlashRoot;
            public SpriteRenderer BreakFlashSprite;

            /// <summary>
            /// TotalDurationSeconds and AppliedAtTime give the remaining time; EndStartTime is when
            /// the ending began. LastColor and LastSizeCells hold the active look that the ending
            /// fades or pops from.
            /// </summary>
            public double TotalDurationSeconds;
            public float AppliedAtTime;
            public float EndStartTime;
            public Color LastColor;
            public float LastSizeCells;
            /// <summary>
            /// Decides whether an apply replaced the previous kind and whether an expiry still
            /// applies to the current kind, so an expiry for a kind no longer shown is ignored.
            /// </summary>
            public readonly HardCcVisualLifecycle Coordinator = new HardCcVisualLifecycle();
        }

        /// <summary>
        /// One per (target, status id), created on the first Applied and destroyed when its ending
        /// reaches t = 1.
        /// </summary>
        private sealed class SimpleOverlay
        {
            public SimpleDef Def;
            public GameObject Root;
            public SpriteRenderer Sprite;
            public SpriteRenderer Rim;
            public Sprite ProceduralSprite;
            /// <summary>
            /// Stamped by ExpireSimple; the ending's progress t is measured from it.
            /// </summary>
            public float EndStartTime;

            // The colour the overlay was last drawn with while active, used
            // as the base of its ending fade/pop.
            public Color BaseColor;
            public readonly SimpleStatusOverlayLifecycle Lifecycle = new SimpleStatusOverlayLifecycle();

            // Drawn only for SimpleDef.StatusId == RevealedStatusId, null for
            // every other status.
            public UnitAuraCard Card;

            /// <summary>
            /// Reset on every re-apply, so frame-based art restarts at frame 0.
            /// </summary>
            public float AppliedAtTime;

            /// <summary>
            /// Set by RefreshSimpleArt each active frame. When true, TickSimple draws the no-art
            /// marker colour instead of the def or art tint.
            /// </summary>
            public bool IsNoArtMarker;
        }

        /// <summary>
        /// One root per slowed unit, holding one mote for each slow kind; each mote has its own
        /// lifecycle and ending start time.
        /// </summary>
        private sealed class SlowVisual
        {
            public GameObject Root;
            public SpriteRenderer[] Motes;
            public SpriteRenderer[] Rims;
            private static SimpleStatusOverlayLifecycle[] CreateMoteLifecycles()
            {
                var lifecycles = new SimpleStatusOverlayLifecycle[SlowKindOrder.Length];
                for (int i = 0; i < lifecycles.Length; i++)
                {
                    lifecycles[i] = new SimpleStatusOverlayLifecycle();
                }
                return lifecycles;
            }

            /// <summary>
            /// Stack tracks which kinds are active. AppliedOrder lists only kinds added through the
            /// bare "slow" id, oldest first, so ExpireSlowMostRecentKind can end the last of them.
            /// </summary>
            public readonly SlowStackVisualState Stack = new SlowStackVisualState();
            public readonly SimpleStatusOverlayLifecycle[] MoteLifecycles =
                CreateMoteLifecycles();
            public readonly float[] MoteEndStartTime = new float[SlowKindOrder.Length];
            public readonly List<Vfx.SlowStackVisualState.Kind> AppliedOrder =
                new List<Vfx.SlowStackVisualState.Kind>(3);
        }

        /// <summary>
        /// Returns null when the unit has no hard-CC entry or its entry is not a Stone.
        /// </summary>
        internal StoneCasingLifecycle.CasingState? DebugStoneState(EntityId id)
        {
            HardCcEntry entry;
            return _hardCc.TryGetValue(id, out entry) && entry.StoneLifecycle != null
                ? entry.StoneLifecycle.State
                : (StoneCasingLifecycle.CasingState?)null;
        }

        /// <summary>
        /// Keyed by target only: one entry per unit holds whichever hard-CC kind is current, and a
        /// different kind rebuilds it.
        /// </summary>
        private readonly Dictionary<EntityId, HardCcEntry> _hardCc =
            new Dictionary<EntityId, HardCcEntry>();

        /// <summary>
        /// Keyed by (target, status id), so one unit can show several simple overlays at once.
        /// </summary>
        private readonly Dictionary<(EntityId, string), SimpleOverlay> _simple =
            new Dictionary<(EntityId, string), SimpleOverlay>();

        private readonly Dictionary<EntityId, SlowVisual> _slow =
            new Dictionary<EntityId, SlowVisual>();

        // Scratch lists, reused every frame (below) so the per-frame
        // "remove what fully faded" pass doesn't allocate.
        private readonly List<EntityId> _hardCcToRemove = new List<EntityId>();

        private readonly List<(EntityId, string)> _simpleToRemove = new List<(EntityId, string)>();

        private readonly List<EntityId> _slowToRemove = new List<EntityId>();

        /// <summary>
        /// Runs after every Update of the frame and drives all per-frame work with Time.deltaTime.
        /// </summary>
        private void LateUpdate()
        {
            Tick();
        }

        internal void Tick()
        {
            Tick(Time.deltaTime);
        }

        /// <summary>
        /// Order matters here. The subscription is rebound first, then the one-time late scan, then
        /// reconciliation, then the held breaks, and only then the visual ticks, so a synthetic or
        /// released expiry starts its ending in the same frame.
        /// </summary>
        internal void Tick(float deltaSeconds)
        {
            var source = ResolveSource();
            // Runs on the first tick and whenever galleryEventSource or simulationRunner changes.
            // The old source is detached so events are never handled twice.
            if (source != _subscribedSource)
            {
                if (_subscribedSource != null)
                {
                    _subscribedSource.EventsDrained -= HandleEvents;
                }
                _subscribedSource = source;
                _lateScanDone = false;
                if (_subscribedSource != null)
                {
                    _subscribedSource.EventsDrained += HandleEvents;
                }
            }

            // While the source is missing or not ready nothing ticks, so visuals stay where they
            // are and the late scan waits.
            if (source == null || !source.IsReady)
            {
                return;
            }

            if (!_lateScanDone)
            {
                _lateScanDone = true;
                LateScanStatuses(source);
            }

            if (ReconcileWithSnapshots)
            {
                ReconcileOnRegainedView(source);
            }

            // Generic overlays billboard by camera yaw only, which keeps them upright. Identity is
            // used when the rig is not ready.
            var yaw = cameraRig != null && cameraRig.IsReady
                ? Quaternion.Euler(0f, cameraRig.YawDegrees, 0f)
                : Quaternion.identity;

            TickHeldHardCc(deltaSeconds);
            TickHardCc(source, yaw);
            TickSimple(source, yaw);
            TickSlow(source, yaw);
            TickArcanist(deltaSeconds);
            TickTemplar(deltaSeconds);
            TickCantor(deltaSeconds);
        }

        // Snapshot reconciliation runs by default only outside the gallery;
        // ReconcileOverride forces it on or off.
        private bool ReconcileWithSnapshots =>
            ReconcileOverride
                ?? galleryEventSource == null;

        internal bool? ReconcileOverride;

        /// <summary>
        /// The ids checked for silent disappearance. "frozen" and the bare "slow" id are not among
        /// them, so those visuals are never ended by reconciliation.
        /// </summary>
        private static readonly string[] ReconcileStatusIds =
        {
            "stun",
            ArcanistStoneStatusId,
            ArcanistPetrifyingStatusId,
            "slowMove",
            "slowCast",
            "slowAttack",
            RevealedStatusId,
            ArcanistRootedStatusId,
            "provoked",
            CantorSinStatusId,
            CantorBrandStatusId,
            CantorRequiemStatusId,
        };

        // The reconcile frame each unit was last seen on. A unit whose
        // last-seen frame is not the immediately preceding one was not
        // watched continuously, so its statuses are checked again.
        private readonly Dictionary<EntityId, int> _lastSeenFrame =
            new Dictionary<EntityId, int>();

        /// <summary>
        /// Incremented once per ReconcileOnRegainedView call, not once per Unity frame, so
        /// "previous frame" means the previous reconcile pass.
        /// </summary>
        private int _reconcileFrame;

        // Reusable single-element batch for the synthetic Expired events.
        private readonly List<ISimEvent> _reconcileBatch = new List<ISimEvent>(1);

        /// <summary>
        /// Example: a unit stamped at pass 10 and seen again at 11 is continuous and skipped. If it
        /// is absent from AllEntities at 11 and back at 12, 10 ≠ 11, so its statuses are checked. A
        /// first sighting is also checked. Each status found gone gets a DurationElapsed Expired,
        /// which fades rather than pops. Handlers that track no visual for that status do nothing,
        /// except Rooted, which always ends its registry entry.
        /// </summary>
        private void ReconcileOnRegainedView(IVfxEventSource source)
        {
            _reconcileFrame++;
            foreach (var snapshot in source.AllEntities)
            {
                // Dead units are neither checked nor stamped, so a revived unit counts as a gap.
                if (snapshot.IsDead)
                {
                    continue;
                }
                int lastSeen;
                bool gapOrUnseen = !_lastSeenFrame.TryGetValue(
                    snapshot.Id,
                    out lastSeen) || lastSeen != _reconcileFrame - 1;
                // Stamped before the gap test, so a unit that is checked now counts as continuous
                // on the next pass.
                _lastSeenFrame[snapshot.Id] = _reconcileFrame;
                if (!gapOrUnseen)
                {
                    continue;
                }

                foreach (var statusId in ReconcileStatusIds)
                {
                    if (!BuffAuraVisualsController.StatusGone(
                            source, snapshot.Id, statusId))
                    {
                        continue;
                    }
                    // Stone and Petrifying share one visual: only expire it
                    // when neither of the two is still present.
                    if (statusId == ArcanistStoneStatusId && !BuffAuraVisualsController.StatusGone(
                            source, snapshot.Id, ArcanistPetrifyingStatusId))
                    {
                        continue;
                    }
                    if (statusId == ArcanistPetrifyingStatusId && !BuffAuraVisualsController.StatusGone(
                            source, snapshot.Id, ArcanistStoneStatusId))
                    {
                        continue;
                    }
                    // Example: a unit that lost both Stone and Petrifying gets two synthetic
                    // expiries, one per id, each in its own single-item batch.
                    _reconcileBatch.Clear();
                    _reconcileBatch.Add(new StatusExpiredEvent(
                        snapshot.Id, statusId, StatusExpireReason.DurationElapsed));
                    // Goes through HandleEvents rather than HandleExpired, so the class handlers
                    // see the event too and _batch is the single-item batch.
                    HandleEvents(_reconcileBatch);
                }
            }
        }

        /// <summary>
        /// Walks each entity's GenericStatuses and restarts only Arcanist, Templar and Cantor
        /// visuals. Generic hard-CC, slow and Revealed visuals are not rebuilt by this scan.
        /// </summary>
        private void LateScanStatuses(IVfxEventSource source)
        {
            foreach (var entity in source.AllEntities)
            {
                if (entity.GenericStatuses == null)
                {
                    continue;
                }
                foreach (var status in entity.GenericStatuses)
                {
                    bool handled = false;
                    LateScanStatusArcanist(entity, status.StatusId, ref handled);
                    LateScanStatusTemplar(entity, status.StatusId, ref handled);
                    LateScanStatusCantor(entity, status.StatusId, ref handled);
                }
            }
        }

        // Starts the visuals for a status that was already active before
        // this controller saw its Applied event.
        private void LateScanStatusArcanist(
            Zalrotro.Simulation.EntitySnapshot entity,
            string statusId,
            ref bool handled)
        {
            if (statusId == ArcanistRootedStatusId)
            {
                GravityWellCatchVisual existing;
                // A live catch is left alone; a missing or Idle one starts 0.8 s in, with late set
                // and the scanned snapshot passed along.
                if (!_arcanistCatches.TryGetValue(entity.Id, out existing) || existing.Idle)
                {
                    ArcanistBeginCatch(entity.Id, 0.8f, late: true, known: entity);
                }
            }
            else if (statusId == ArcanistPetrifyingStatusId || statusId == ArcanistStoneStatusId)
            {
                var v = ArcanistFossilizeVisualFor(entity.Id);
                if (statusId == ArcanistStoneStatusId)
                {
                    // Stone starts only when no ring is showing, and Petrifying only when no crust
                    // is showing, so a repeat scan does not restart a running visual.
                    if (v.Ring == ArcanistFossilizeUnitVisual.RingMode.None)
                    {
                        v.BeginStone();
                    }
                }
                else if (v.Crust == ArcanistFossilizeUnitVisual.CrustMode.None)
                {
                    // If several generic entries carry the id, the last one wins. If none do,
                    // remaining stays 0 and the visual starts fully through.
                    float remainingSeconds = 0f;
                    foreach (var generic in entity.GenericStatuses)
                    {
                        if (generic.StatusId == statusId)
                        {
                            remainingSeconds = (float)generic.RemainingSeconds;
                        }
                    }
                    // A fixed 5 s length is used because the snapshot gives only the remaining
                    // time. Example: 1.5 s remaining starts 3.5 s in; more than 5 s remaining
                    // clamps the elapsed time to 0.
                    const float PetrifyingSeconds = 5f;
                    v.BeginPetrifying(
                        PetrifyingSeconds,
                        Mathf.Clamp(PetrifyingSeconds - remainingSeconds, 0f, PetrifyingSeconds));
                }
            }
        }

        private void LateScanStatusTemplar(
            Zalrotro.Simulation.EntitySnapshot entity,
            string statusId,
            ref bool handled)
        {
            if (statusId != "provoked")
            {
                return;
            }
            AngerMarkVisual existing;
            if (!_templarAngerMarks.TryGetValue(entity.Id, out existing) || existing.Idle)
            {
                // A late Provoked mark starts 0.25 s into its appearance.
                TemplarAngerMarkFor(entity.Id).Begin(sinceOn: 0.25f);
            }
        }

        private void LateScanStatusCantor(
            Zalrotro.Simulation.EntitySnapshot entity,
            string statusId,
            ref bool handled)
        {
            // Each Cantor status starts a mark only when none is tracked, with lateStart set. All
            // three are claimed so the generic scan path stays out of it.
            if (statusId == CantorBrandStatusId)
            {
                if (!_cantorBrands.ContainsKey(entity.Id))
                {
                    StartCantorBrand(entity.Id, lateStart: true);
                }
                handled = true;
            }
            else if (statusId == CantorRequiemStatusId)
            {
                if (!_cantorRequiem.ContainsKey(entity.Id))
                {
                    StartCantorRequiem(entity.Id, lateStart: true);
                }
                handled = true;
            }
            else if (statusId == CantorSinStatusId)
            {
                if (!_cantorSinMarks.ContainsKey(entity.Id))
                {
                    StartCantorSinMark(entity.Id, lateStart: true);
                }
                handled = true;
            }
        }

        // True when no filter is configured (handledStatusIds null or empty
        // = all statuses) or the status is in the filter.
        private bool IsStatusHandled(string statusId)
        {
            // Example: a null or empty set handles "stun"; a set containing only "revealed" makes
            // HandleApplied and HandleExpired ignore "stun".
            return handledStatusIds == null
                || handledStatusIds.Count == 0
                || handledStatusIds.Contains(statusId);
        }

        /// <summary>
        /// Checks in order: hard-CC ids, the bare "slow" id, the kind-specific slow ids, then the
        /// simple defs. Any other id produces no generic visual.
        /// </summary>
        private void HandleApplied(StatusAppliedEvent applied)
        {
            if (!IsStatusHandled(applied.StatusId))
            {
                return;
            }

            HardCcKind kind;
            if (TryGetHardCcKind(applied.StatusId, out kind))
            {
                ApplyHardCc(
                    ResolveSource(),
                    applied.TargetId,
                    kind,
                    applied.StatusId,
                    applied.DurationSeconds);
                return;
            }

            // The bare "slow" id has no kind of its own and takes the first free slot.
            if (applied.StatusId == "slow")
            {
                ApplySlowNextKind(applied.TargetId);
                return;
            }

            Vfx.SlowStackVisualState.Kind slowKind;
            if (TryGetSlowKind(applied.StatusId, out slowKind))
            {
                ApplySlow(applied.TargetId, slowKind);
                return;
            }

            SimpleDef def = FindSimpleDef(applied.StatusId);
            if (def != null)
            {
                ApplySimple(applied.TargetId, def);
            }
        }

        private void HandleExpired(StatusExpiredEvent expired)
        {
            if (!IsStatusHandled(expired.StatusId))
            {
                return;
            }

            // Any reason other than DurationElapsed counts as early, which selects the pop ending
            // over the fade.
            bool endedEarly = expired.Reason != StatusExpireReason.DurationElapsed;

            HardCcKind kind;
            if (TryGetHardCcKind(expired.StatusId, out kind))
            {
                float holdSeconds = StatusBreakHold.HoldSecondsFor(
                    _batch, expired.TargetId, expired.StatusId, expired.Reason);
                // A hold is kept only when the unit has a hard-CC entry, and it replaces any
                // earlier pending hold for that unit. A Stone hold is also recorded in
                // StatusBreakHold.
                if (holdSeconds > 0f && _hardCc.ContainsKey(expired.TargetId))
                {
                    _heldHardCc[expired.TargetId] = new HeldHardCcBreak
                    {
                        Kind = kind,
                        Remaining = holdSeconds,
                        EndedEarly = endedEarly,
                    };
                    if (kind == HardCcKind.Stone)
                    {
                        StatusBreakHold.NoteHeld(expired.TargetId, holdSeconds);
                    }
                    return;
                }
                // Without a hold, or without an entry, the ending starts now; ExpireHardCc ignores
                // units that have no entry.
                ExpireHardCc(expired.TargetId, kind, endedEarly);
                return;
            }

            if (expired.StatusId == "slow")
            {
                ExpireSlowMostRecentKind(expired.TargetId, endedEarly);
                return;
            }

            Vfx.SlowStackVisualState.Kind expiredSlowKind;
            if (TryGetSlowKind(expired.StatusId, out expiredSlowKind))
            {
                ExpireSlow(expired.TargetId, expiredSlowKind, endedEarly);
                return;
            }

            ExpireSimple(expired.TargetId, expired.StatusId, endedEarly);
        }

        // --- Hard CC: one active instance per (target, kind) at a time. ---

        private void ApplyHardCc(
            IVfxEventSource source,
            EntityId targetId,
            HardCcKind kind,
            string statusId,
            double durationSeconds)
        {
            // Creates the per-target entry on first use; a re-apply reuses it.
            HardCcEntry entry;
            if (!_hardCc.TryGetValue(targetId, out entry))
            {
                entry = new HardCcEntry();
                _hardCc[targetId] = entry;
            }

            // A new apply cancels any pending held expiry, so the held break cannot end the newly
            // applied status later.
            _heldHardCc.Remove(targetId);
            StatusBreakHold.ClearHeld(targetId);

            // The visual is rebuilt when the coordinator reports the previous kind was replaced,
            // or when the built visual belongs to another kind. A body tint is restored first so
            // the new visual starts from the original colour.
            if (entry.Coordinator.Apply(kind).ReplacedPrevious
                || entry.VisualKind != kind)
            {
                RestoreBodyTintIfAny(entry);
                if (entry.Root != null)
                {
                    Destroy(entry.Root);
                }
                CreateHardCcVisual(entry, kind, source, targetId);
            }
            else
            {
                // A re-trigger of the same kind on a live instance restarts
                // its lifecycle rather than rebuilding the visual.
                switch (kind)
                {
                    case HardCcKind.Frozen:
                        entry.FrozenLifecycle.OnStatusApplied();
                        entry.Block?.Reset();
                        break;
                    case HardCcKind.Stone:
                        entry.StoneLifecycle.OnStatusApplied();
                        DestroyStoneBreakFlash(entry);
                        break;
                    case HardCcKind.Stun:
                        entry.StunLifecycle.OnStatusApplied();
                        break;
                }
                // Reactivates the root in case it had been hidden.
                if (entry.Root != null)
                {
                    entry.Root.SetActive(true);
                }
            }

            // The stone phase is updated on rebuilds and re-applies alike, so Petrifying turning
            // into Stone switches colours. Duration and apply time restart for every kind.
            if (kind == HardCcKind.Stone && TryGetStonePhase(statusId, out StonePhase phase))
            {
                entry.StonePhase = phase;
            }
            entry.TotalDurationSeconds = durationSeconds;
            entry.AppliedAtTime = Time.time;
        }

        /// <summary>
        /// Leaves the material unchanged when the entry is not body-tinted or the renderer has been
        /// destroyed. The tint fields and any break flash are cleared in every case.
        /// </summary>
        private void RestoreBodyTintIfAny(HardCcEntry entry)
        {
            if (entry.UsesBodyTint && entry.BodyRenderer != null)
            {
                entry.BodyRenderer.material.SetColor(BaseColorPropertyId, entry.BodyBaseColor);
            }
            entry.UsesBodyTint = false;
            entry.BodyRenderer = null;
            DestroyStoneBreakFlash(entry);
        }

        // Hard CC expiries held back while a break release is pending.
        private readonly Dictionary<EntityId, HeldHardCcBreak> _heldHardCc =
            new Dictionary<EntityId, HeldHardCcBreak>();

        /// <summary>
        /// A pending expiry: the kind and early-ended flag to pass to ExpireHardCc, and the seconds
        /// left on the hold.
        /// </summary>
        private struct HeldHardCcBreak
        {
            public HardCcKind Kind;
            public float Remaining;
            public bool EndedEarly;
        }

        /// <summary>
        /// Iterates a copy of the keys because the loop writes entries back and removes them.
        /// Example: a 0.3 s hold at dt = 0.1 counts 0.2, then 0.1, then about 0, and is released on
        /// the frame it reaches 0 or below.
        /// </summary>
        private void TickHeldHardCc(float dt)
        {
            if (_heldHardCc.Count == 0)
            {
                return;
            }
            foreach (var id in new List<EntityId>(_heldHardCc.Keys))
            {
                var held = _heldHardCc[id];
                held.Remaining -= dt;
                if (held.Remaining > 0f)
                {
                    _heldHardCc[id] = held;
                    continue;
                }
                _heldHardCc.Remove(id);
                ExpireHardCc(id, held.Kind, held.EndedEarly);
            }
        }

        /// <summary>
        /// Does nothing when the unit has no entry or the coordinator rejects the expiry for this
        /// kind. Otherwise it stamps the ending start and tells the kind's lifecycle whether the
        /// ending was early.
        /// </summary>
        private void ExpireHardCc(EntityId targetId, HardCcKind kind, bool endedEarly)
        {
            HardCcEntry entry;
            if (!_hardCc.TryGetValue(targetId, out entry)
                || !entry.Coordinator.Expire(kind, endedEarly).Applies)
            {
                return;
            }
            entry.EndStartTime = Time.time;

            switch (kind)
            {
                case HardCcKind.Frozen:
                    entry.FrozenLifecycle.OnStatusExpired(endedEarly);
                    entry.Block?.Break();
                    break;
                case HardCcKind.Stone:
                    entry.StoneLifecycle.OnStatusExpired(endedEarly);
                    // A body-tinted Stone that ends early also gets a break flash.
                    if (entry.UsesBodyTint && endedEarly)
                    {
                        CreateStoneBreakFlash(entry);
                    }
                    break;
                case HardCcKind.Stun:
                    entry.StunLifecycle.OnStatusExpired(endedEarly);
                    break;
            }
        }

        // A small, brief burst above the unit that brackets the body tint
        // while it fades back.
        private void CreateStoneBreakFlash(HardCcEntry entry)
        {
            DestroyStoneBreakFlash(entry);

            var flashRoot = new GameObject("StoneBreakFlash");
            flashRoot.transform.SetParent(transform, false);
            var material = VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha);
            var flashSprite = GroundFootprintMarker.CreateUnrotated(
                "Overlay", flashRoot.transform, Color.white, material);
            flashSprite.transform.localScale = new Vector3(
                StoneWidthCells, StoneHeightCells, 1f);

            entry.BreakFlashRoot = flashRoot;
            entry.BreakFlashSprite = flashSprite;
        }

        /// <summary>
        /// Clears the references even when the root was already destroyed, so later checks see
        /// null.
        /// </summary>
        private void DestroyStoneBreakFlash(HardCcEntry entry)
        {
            if (entry.BreakFlashRoot != null)
            {
                Destroy(entry.BreakFlashRoot);
            }
            entry.BreakFlashRoot = null;
            entry.BreakFlashSprite = null;
        }

        // Stone uses the target's own body renderer when one resolves
        // (SetColor on its assigned material, never the shared one); every
        // other case builds a freestanding overlay.
        private void CreateHardCcVisual(
            HardCcEntry entry,
            HardCcKind kind,
            IVfxEventSource source,
            EntityId targetId)
        {
            entry.VisualKind = kind;
            entry.FrozenLifecycle = kind == HardCcKind.Frozen ? new FrozenCasingLifecycle() : null;
            entry.StoneLifecycle = kind == HardCcKind.Stone ? new StoneCasingLifecycle() : null;
            entry.StunLifecycle = kind == HardCcKind.Stun ? new SimpleStatusOverlayLifecycle() : null;
            entry.Root = null;
            entry.Sprite = null;
            entry.StunLayers = null;
            entry.Rim = null;
            entry.Block = null;
            entry.StunRims = null;
            entry.UsesBodyTint = false;
            entry.BodyRenderer = null;
            DestroyStoneBreakFlash(entry);

            Renderer bodyRenderer;
            // A Stone whose target exposes a body renderer tints that renderer and returns with no
            // Root.
            if (kind == HardCcKind.Stone
                && source.TryGetBodyRenderer(targetId, out bodyRenderer)
                && bodyRenderer != null)
            {
                entry.UsesBodyTint = true;
                entry.BodyRenderer = bodyRenderer;
                entry.BodyBaseColor = bodyRenderer.material.GetColor(BaseColorPropertyId);
                return;
            }

            var root = new GameObject($"HardCcOverlay_{kind}");
            root.transform.SetParent(transform, false);

            var ccMaterial = VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha);
            entry.Root = root;
            // Stun builds five star quads, each with its own rim; layer 0's factory sprite serves
            // as the shared fallback sprite.
            if (kind == HardCcKind.Stun)
            {
                entry.StunLayers = new SpriteRenderer[StunLayerCount];
                entry.StunLayerBaseLocalScale = new Vector3[StunLayerCount];
                entry.StunRims = new SpriteRenderer[StunLayerCount];
                for (int i = 0; i < StunLayerCount; i++)
                {
                    entry.StunLayers[i] = GroundFootprintMarker.CreateUnrotated(
                        $"Star_{i}", root.transform, Color.white, ccMaterial);
                    entry.StunRims[i] = VfxOnUnitRim.Create(entry.StunLayers[i], ccMaterial);
                }
                entry.ProceduralSprite = entry.StunLayers[0].sprite;
            }
            else
            {
                var layer = GroundFootprintMarker.CreateUnrotated(
                    "Overlay", root.transform, Color.white, ccMaterial);
                entry.ProceduralSprite = layer.sprite;
                entry.Sprite = layer;
                entry.Rim = VfxOnUnitRim.Create(layer, ccMaterial);

                // For Frozen the overlay sprite is hidden and an ice block is built instead.
                // PositionOverlay lifts Root bodyHeightCells above the terrain, so the block
                // root's offset of -bodyHeightCells puts it back on the ground; the ring sits 0.04
                // cells higher.
                if (kind == HardCcKind.Frozen)
                {
                    layer.enabled = false;
                    var blockRoot = new GameObject("FrozenBlockRoot").transform;
                    blockRoot.SetParent(root.transform, false);
                    blockRoot.localPosition = new Vector3(0f, -bodyHeightCells, 0f);
                    var ring = GroundFootprintMarker.Create("FrozenRing", blockRoot, Color.white);
                    ring.transform.localPosition = new Vector3(0f, 0.04f, 0f);
                    entry.Block = new FrozenIceBlock(blockRoot, ring, ccMaterial, targetId.Value);
                    entry.Block.SetSize(
                        FrozenIceBlockMath.BlockWidthCells(0f),
                        FrozenIceBlockMath.BlockHeightCells(1f));
                }
            }
        }

        // Frozen's per-stage sprite/color/height pick. Under the Storm Gust
        // casing art source the sprite is the casing's per-stage sprite.
        private void ApplyFrozenStage(HardCcEntry entry)
        {
            int stageIndex = IceCasingMeltStage.StageForRemainingFraction(RemainingFraction(entry));
            bool isNoArtMarker;
            bool usedStageSprite = false;
            if (FrozenCasingArt.CurrentSource() == FrozenCasingArt.Source.StormGustCasing)
            {
                usedStageSprite = FrozenCasingArt.TryStageSprite(
                    iceCasingStageSprites, stageIndex, out var stageSprite);
                entry.Sprite.sprite = usedStageSprite
                    ? stageSprite
                    : entry.ProceduralSprite;
                isNoArtMarker = !usedStageSprite;
            }
            else
            {
                Sprite art = VfxStatusArt.TryResolveSprite(
                    "frozen", FrozenIconRelativePath, out isNoArtMarker);
                // A missing sprite keeps the procedural fallback visible.
                entry.Sprite.sprite = art != null ? art : entry.ProceduralSprite;
            }
            entry.UsesStormGustCasing = usedStageSprite;
            Color stageColor = isNoArtMarker
                ? VfxStatusArt.NoArtMarkerColor
                : FrozenColorByStage[stageIndex];
            float fullHeight = FrozenFullHeightCells * FrozenHeightFractionByStage[stageIndex];
            entry.Sprite.transform.localScale = new Vector3(
                FrozenWidthCells,
                FrozenVisualHeight(entry, fullHeight),
                1f);
            entry.Sprite.transform.localPosition = new Vector3(
                0f,
                fullHeight / 2f - bodyHeightCells,
                0f);
            entry.Sprite.color = stageColor;
            entry.LastColor = stageColor;
            entry.LastSizeCells = fullHeight;
        }

        // The Storm Gust casing is drawn at its own aspect; see
        // FrozenStatusController.FrozenVisualHeight.
        private float FrozenVisualHeight(HardCcEntry entry, float heightCells)
        {
            // Under the Storm Gust casing the height is divided by the art's aspect. Example: 1.2
            // cells with aspect 1.25 gives 0.96. A non-positive aspect leaves the height
            // unchanged.
            if (!entry.UsesStormGustCasing || iceCasingSpriteAspect <= 0f)
            {
                return heightCells;
            }
            return heightCells / iceCasingSpriteAspect;
        }

        // The Storm Gust casing's break burst — see
        // FrozenStatusController.TryBeginShatter.
        private bool TryBeginFrozenShatter(HardCcEntry entry)
        {
            if (!entry.UsesStormGustCasing
                || shatterFrameSprites == null
                || shatterFrameSprites.Length == 0
                || entry.Sprite == null)
            {
                return false;
            }

            var material = VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha);
            var effect = GroundFootprintMarker.CreateUnrotated(
                "ShatterEffect", entry.Root.transform, Color.white, material);
            effect.sprite = shatterFrameSprites[0];
            effect.transform.localPosition = new Vector3(
                0f,
                entry.LastSizeCells * 0.5f - bodyHeightCells,
                0f);
            effect.transform.localScale = new Vector3(
                shatterEffectSizeCells, shatterEffectSizeCells, 1f);

            entry.Sprite.gameObject.SetActive(false);
            entry.ShatterEffect = effect;
            return true;
        }

        private bool TickFrozenShatter(HardCcEntry entry)
        {
            float t = shatterSeconds > 0f
                ? Mathf.Clamp01((Time.time - entry.EndStartTime) / shatterSeconds)
                : 1f;
            var frame = FrozenCasingArt.ShatterFrameFor(
                t, shatterFrameSprites.Length);

            var effect = entry.ShatterEffect;
            effect.sprite = shatterFrameSprites[frame.Index];
            effect.color = Color.white;
            effect.transform.localScale = new Vector3(
                shatterEffectSizeCells * frame.SizeBoost,
                shatterEffectSizeCells * frame.SizeBoost,
                1f);
            if (_shatterPropertyBlock == null)
            {
                _shatterPropertyBlock = new MaterialPropertyBlock();
            }
            effect.GetPropertyBlock(_shatterPropertyBlock);
            _shatterPropertyBlock.SetFloat(AlphaBoostShaderId, frame.AlphaBoost);
            effect.SetPropertyBlock(_shatterPropertyBlock);
            return t >= 1f;
        }

        /// <summary>
        /// Called every active frame, and records LastColor and LastSizeCells = 1.15 as the base
        /// for the ending. A zero card alpha also zeroes the rim through the caller.
        /// </summary>
        private void ApplyStoneOverlayStage(HardCcEntry entry, EntityKind kind)
        {
            var color = entry.StonePhase == StonePhase.Petrifying ? StonePetrifyingColor : StoneStonedColor;
            color.a *= ArcanistStoneCardAlphaScale(
                entry.StonePhase == StonePhase.Petrifying, kind);
            entry.Sprite.transform.localScale = new Vector3(StoneWidthCells, StoneHeightCells, 1f);
            entry.Sprite.color = color;
            entry.LastColor = color;
            entry.LastSizeCells = StoneHeightCells;
        }

        // Body-tint version: SetColor on the renderer's own assigned
        // material, blended back toward the base color as the ending plays.
        private void TickStoneBodyTint(HardCcEntry entry, EntityId targetId, IVfxEventSource source, Quaternion yaw)
        {
            if (entry.BodyRenderer == null)
            {
                // Nothing left to restore.
                DestroyStoneBreakFlash(entry);
                _hardCcToRemove.Add(targetId);
                return;
            }

            if (entry.StoneLifecycle.State == StoneCasingLifecycle.CasingState.Active)
            {
                var activeColor = entry.StonePhase == StonePhase.Petrifying
                    ? StonePetrifyingBodyMultiplier
                    : StoneStonedBodyMultiplier;
                entry.BodyRenderer.material.SetColor(
                    BaseColorPropertyId,
                    Multiply(entry.BodyBaseColor, activeColor));
                return;
            }

            // The ending blends from tinted back to base. Example: a 0.5 s fade at 0.25 s gives t
            // = 0.5, halfway between the two.
            bool isFading = entry.StoneLifecycle.State == StoneCasingLifecycle.CasingState.FadingOut;
            float end = isFading ? fadeOutSeconds : popOutSeconds;
            float t = end > 0f ? Mathf.Clamp01((Time.time - entry.EndStartTime) / end) : 1f;

            var endColor = entry.StonePhase == StonePhase.Petrifying
                ? StonePetrifyingBodyMultiplier
                : StoneStonedBodyMultiplier;
            var tinted = Color.Lerp(
                Multiply(entry.BodyBaseColor, endColor),
                entry.BodyBaseColor,
                t);
            entry.BodyRenderer.material.SetColor(BaseColorPropertyId, tinted);

            // The break flash grows and fades while the tint fades back.
            if (!isFading && entry.BreakFlashRoot != null)
            {
                PositionOverlay(entry.BreakFlashRoot.transform, source, targetId, bodyHeightCells, yaw);
                float flashSize = Mathf.Lerp(1f, popScaleMultiplier, t);
                entry.BreakFlashSprite.transform.localScale = new Vector3(
                    StoneWidthCells * flashSize, StoneHeightCells * flashSize, 1f);
                var flashColor = entry.StonePhase == StonePhase.Petrifying
                    ? StonePetrifyingColor
                    : StoneStonedColor;
                float flashAlpha = 1f - t;
                entry.BreakFlashSprite.color = new Color(
                    flashColor.r, flashColor.g, flashColor.b, flashColor.a * flashAlpha);
            }

            // At t = 1 the exact base colour is written back, so the restored colour carries no
            // interpolation drift.
            if (t >= 1f)
            {
                // Explicit restore to the exact captured base.
                entry.BodyRenderer.material.SetColor(BaseColorPropertyId, entry.BodyBaseColor);
                DestroyStoneBreakFlash(entry);
                _hardCcToRemove.Add(targetId);
            }
        }

        /// <summary>
        /// Multiplies RGB and keeps a's alpha, so tinting never changes the body's transparency.
        /// </summary>
        private static Color Multiply(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a);

        /// <summary>
        /// Art is resolved every frame. All five layers share one sprite and colour; only position
        /// and scale change per layer.
        /// </summary>
        private void ApplyStunFrame(HardCcEntry entry)
        {
            Sprite art = VfxStatusArt.TryResolveSprite(
                "stun", StunIconRelativePath, out bool isNoArtMarker);
            Color color = isNoArtMarker ? VfxStatusArt.NoArtMarkerColor : Color.white;

            // The frame index comes from the time since apply, so a re-apply restarts the star
            // pattern.
            int frameIndex = VfxActPlayback.FrameIndexForElapsed(
                Time.time - entry.AppliedAtTime, StunActFrameCount, StunActFrameDelayMs);
            for (int i = 0; i < StunLayerCount; i++)
            {
                var layer = entry.StunLayers[i];
                layer.sprite = art != null ? art : entry.ProceduralSprite;
                layer.color = color;
                float offsetXPixels = StunActFrames[frameIndex, i, 0];
                float offsetYPixels = StunActFrames[frameIndex, i, 1];
                float widthPixels = StunActFrames[frameIndex, i, 2];
                layer.transform.localPosition = new Vector3(
                    offsetXPixels * StunOffsetPixelsToCells,
                    -offsetYPixels * StunOffsetPixelsToCells,
                    0f);
                // Example: a width factor of 0.5 × 0.5 gives a uniform scale of 0.25 cells. The
                // scale is stored so TickStunEnding can grow it.
                var layerScale = Vector3.one * (widthPixels * (StunLayerBaseSizeCells / 1f));
                layer.transform.localScale = layerScale;
                entry.StunLayerBaseLocalScale[i] = layerScale;
            }

            entry.LastColor = color;
        }

        /// <summary>
        /// Example: a pop of 0.22 s at 0.11 s gives t = 0.5, alpha 0.5 and size 1.25 ×
        /// LastSizeCells. A Frozen sprite is widened only when popping and uses the casing-aspect
        /// height; every other kind is scaled uniformly by sizeCells. Returns true once t reaches
        /// 1.
        /// </summary>
        private bool TickEnding(bool isFading, HardCcEntry entry)
        {
            float end = isFading ? fadeOutSeconds : popOutSeconds;
            float t = end > 0f ? Mathf.Clamp01((Time.time - entry.EndStartTime) / end) : 1f;
            float alpha = 1f - t;
            float sizeCells = isFading
                ? entry.LastSizeCells
                : entry.LastSizeCells * Mathf.Lerp(1f, popScaleMultiplier, t);
            entry.Sprite.color = new Color(entry.LastColor.r, entry.LastColor.g, entry.LastColor.b, entry.LastColor.a * alpha);
            entry.Sprite.transform.localScale = entry.VisualKind == HardCcKind.Frozen
                ? new Vector3(
                    FrozenWidthCells * (isFading ? 1f : Mathf.Lerp(1f, popScaleMultiplier, t)),
                    FrozenVisualHeight(entry, sizeCells),
                    1f)
                : Vector3.one * sizeCells;
            return t >= 1f;
        }

        /// <summary>
        /// Same timing as TickEnding, applied to every stun layer from its stored base scale.
        /// </summary>
        private bool TickStunEnding(bool isFading, HardCcEntry entry)
        {
            float end = isFading ? fadeOutSeconds : popOutSeconds;
            float t = end > 0f ? Mathf.Clamp01((Time.time - entry.EndStartTime) / end) : 1f;
            float alpha = 1f - t;
            float sizeScale = isFading ? 1f : Mathf.Lerp(1f, popScaleMultiplier, t);
            for (int i = 0; i < entry.StunLayers.Length; i++)
            {
                entry.StunLayers[i].color = new Color(
                    entry.LastColor.r, entry.LastColor.g, entry.LastColor.b,
                    entry.LastColor.a * alpha);
                entry.StunLayers[i].transform.localScale = entry.StunLayerBaseLocalScale[i] * sizeScale;
            }
            return t >= 1f;
        }

        /// <summary>
        /// The remaining seconds are the total minus the time since apply; IceCasingMeltStage turns
        /// that into a fraction of the total.
        /// </summary>
        private float RemainingFraction(HardCcEntry entry)
        {
            return (float)IceCasingMeltStage.RemainingFraction(
                entry.TotalDurationSeconds - (Time.time - entry.AppliedAtTime),
                entry.TotalDurationSeconds);
        }

        /// <summary>
        /// Dead units are removed at once, with any tint restored. A unit with no snapshot is not
        /// removed here. Body-tinted Stones skip the overlay path entirely.
        /// </summary>
        private void TickHardCc(IVfxEventSource source, Quaternion yaw)
        {
            if (_hardCc.Count == 0)
            {
                return;
            }

            _hardCcToRemove.Clear();
            foreach (var pair in _hardCc)
            {
                var targetId = pair.Key;
                var entry = pair.Value;
                EntitySnapshot snapshot;
                if (source.TryGetEntitySnapshot(targetId, out snapshot) && snapshot.IsDead)
                {
                    if (entry.UsesBodyTint)
                    {
                        RestoreBodyTintIfAny(entry);
                    }
                    _hardCcToRemove.Add(targetId);
                    continue;
                }
                if (entry.UsesBodyTint)
                {
                    TickStoneBodyTint(entry, targetId, source, yaw);
                    continue;
                }
                if (entry.Root == null)
                {
                    continue;
                }

                Team ownerTeam = OwnerTeamOf(source, targetId);
                IVfxViewerContext viewerContext = source.ViewerContext;
                PositionOverlay(entry.Root.transform, source, targetId, bodyHeightCells, yaw);
                if (!entry.VisualKind.HasValue)
                {
                    continue;
                }

                switch (entry.VisualKind.Value)
                {
                    case HardCcKind.Frozen:
                    {
                        // While Frozen, the block shows the remaining seconds and the team rim.
                        // After the break it runs its break animation with the rim fading by time
                        // since break, and the entry is removed once TickBreak reports done.
                        if (entry.FrozenLifecycle.State == FrozenCasingLifecycle.CasingState.Frozen)
                        {
                            entry.Block.ApplyFrozen(
                                (float)(RemainingFraction(entry) * entry.TotalDurationSeconds),
                                entry.TotalDurationSeconds,
                                1f);
                            entry.Block.SetTeamRim(FrozenIceBlock.TeamRimColor(ownerTeam, viewerContext), 1f);
                            break;
                        }
                        float sinceBreak = Time.time - entry.EndStartTime;
                        bool broken = entry.Block.TickBreak(sinceBreak);
                        entry.Block.SetTeamRim(
                            FrozenIceBlock.TeamRimColor(ownerTeam, viewerContext),
                            FrozenIceBlockMath.BlockAlphaAfterBreak(sinceBreak));
                        if (broken)
                        {
                            _hardCcToRemove.Add(targetId);
                        }
                        break;
                    }
                    case HardCcKind.Stone:
                    {
                        // While Active, the card is restaged each frame from the unit's kind; the
                        // rim's alpha is 1 or 0 depending on whether the card is visible at all.
                        if (entry.StoneLifecycle.State == StoneCasingLifecycle.CasingState.Active)
                        {
                            EntitySnapshot stoneSnapshot;
                            ApplyStoneOverlayStage(
                                entry,
                                source.TryGetEntitySnapshot(targetId, out stoneSnapshot)
                                    ? stoneSnapshot.Kind
                                    : default(EntityKind));
                            VfxOnUnitRim.Sync(
                                entry.Rim,
                                entry.Sprite,
                                VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha),
                                VfxStatusArt.ArtBlendKind.Alpha,
                                ownerTeam,
                                viewerContext,
                                entry.LastColor.a > 0f ? 1f : 0f,
                                0f);
                            break;
                        }
                        bool stoneFading = entry.StoneLifecycle.State == StoneCasingLifecycle.CasingState.FadingOut;
                        bool stoneDone = TickEnding(stoneFading, entry);
                        // Dividing the current alpha by LastColor.a recovers the ending's 1 - t,
                        // so the rim fades in step with the card.
                        float stoneAlpha = entry.LastColor.a > 0f ? entry.Sprite.color.a / entry.LastColor.a : 0f;
                        VfxOnUnitRim.Sync(
                            entry.Rim,
                            entry.Sprite,
                            VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha),
                            VfxStatusArt.ArtBlendKind.Alpha,
                            ownerTeam,
                            viewerContext,
                            stoneAlpha,
                            0f);
                        if (stoneDone)
                        {
                            _hardCcToRemove.Add(targetId);
                        }
                        break;
                    }
                    case HardCcKind.Stun:
                    {
                        // Active stuns animate their frame and keep the rims fully opaque. Ending
                        // stuns derive the rim alpha from layer 0 the same way Stone does.
                        if (entry.StunLifecycle.State == SimpleStatusOverlayLifecycle.OverlayState.Active)
                        {
                            ApplyStunFrame(entry);
                            SyncStunRims(entry, ownerTeam, viewerContext, 1f);
                            break;
                        }
                        bool stunFading = entry.StunLifecycle.State == SimpleStatusOverlayLifecycle.OverlayState.FadingOut;
                        bool stunDone = TickStunEnding(stunFading, entry);
                        float stunAlpha = entry.LastColor.a > 0f
                            ? entry.StunLayers[0].color.a / entry.LastColor.a
                            : 0f;
                        SyncStunRims(entry, ownerTeam, viewerContext, stunAlpha);
                        if (stunDone)
                        {
                            _hardCcToRemove.Add(targetId);
                        }
                        break;
                    }
                }
            }

            // Destroys the root where there is one; a body-tinted entry has no root and has
            // already been restored.
            foreach (var id in _hardCcToRemove)
            {
                HardCcEntry entry;
                if (_hardCc.TryGetValue(id, out entry) && entry.Root != null)
                {
                    Destroy(entry.Root);
                }
                _hardCc.Remove(id);
            }
        }

        /// <summary>
        /// Syncs one rim per star layer at the same alpha fraction with no silhouette radius.
        /// </summary>
        private static void SyncStunRims(
            HardCcEntry entry,
            Team ownerTeam,
            IVfxViewerContext viewer,
            float alphaFraction)
        {
            for (int i = 0; i < entry.StunLayers.Length; i++)
            {
                VfxOnUnitRim.Sync(
                    entry.StunRims[i],
                    entry.StunLayers[i],
                    VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha),
                    VfxStatusArt.ArtBlendKind.Alpha,
                    ownerTeam,
                    viewer,
                    alphaFraction,
                    0f);
            }
        }

        // --- Simple, status-driven overlays. ---

        private void ApplySimple(EntityId targetId, SimpleDef def)
        {
            // A first apply builds the root, the quad, the rim and, for Revealed, the aura card. A
            // re-apply restarts the lifecycle, resets the animation time and reactivates the root.
            var key = (targetId, def.StatusId);
            SimpleOverlay overlay;
            if (!_simple.TryGetValue(key, out overlay))
            {
                overlay = new SimpleOverlay
                {
                    Def = def,
                    AppliedAtTime = Time.time,
                };
                var root = new GameObject($"StatusOverlay_{def.StatusId}");
                root.transform.SetParent(transform, false);

                var overlayMaterial = VfxStatusArt.GetOverlayMaterial(
                    def.Additive
                        ? VfxStatusArt.ArtBlendKind.Additive
                        : VfxStatusArt.ArtBlendKind.Alpha);
                SpriteRenderer layer;
                // Flat defs use a ground-plane quad. Billboarded defs without art use the shared
                // soft disc. Defs with art use a plain unrotated quad whose sprite becomes the
                // no-art fallback.
                if (def.FlatOnGround)
                {
                    layer = GroundFootprintMarker.Create("Overlay", root.transform, def.Color, overlayMaterial);
                }
                else if (def.ArtExtractionFolder == null)
                {
                    // A billboarded point effect uses the shared soft disc
                    // sprite rather than the ground-plane one.
                    layer = GroundFootprintMarker.CreateUnrotatedWithSprite(
                        "Overlay",
                        root.transform,
                        SoftDiscSprite.GetShared(),
                        def.Color,
                        overlayMaterial);
                }
                else
                {
                    // `layer.sprite` stays as the no-art fallback.
                    layer = GroundFootprintMarker.CreateUnrotated("Overlay", root.transform, def.Color, overlayMaterial);
                }
                layer.transform.localScale = Vector3.one * def.SizeCells;

                overlay.ProceduralSprite = layer.sprite;
                overlay.Sprite = layer;
                overlay.Rim = VfxOnUnitRim.Create(
                    layer,
                    VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha));
                overlay.Root = root;
                if (def.StatusId == RevealedStatusId)
                {
                    overlay.Card = new UnitAuraCard(
                        root.transform, "RevealedAuraCard", RevealedCardColor);
                }
                _simple[key] = overlay;
            }
            else
            {
                overlay.Lifecycle.OnStatusApplied();
                overlay.AppliedAtTime = Time.time;
                overlay.Root.SetActive(true);
            }
        }

        /// <summary>
        /// Does nothing when the overlay is not tracked. Otherwise the lifecycle picks fade or pop,
        /// and the ending time is stamped for TickSimple.
        /// </summary>
        private void ExpireSimple(EntityId targetId, string statusId, bool endedEarly)
        {
            var key = (targetId, statusId);
            SimpleOverlay overlay;
            if (!_simple.TryGetValue(key, out overlay))
            {
                return;
            }

            overlay.Lifecycle.OnStatusExpired(endedEarly);
            overlay.EndStartTime = Time.time;
        }

        // Swaps in the status's art (animated when it has frames), keeping
        // the procedural sprite when none resolves.
        private static void RefreshSimpleArt(SimpleOverlay overlay)
        {
            // Frame lists take precedence over ArtRelativePath. The frame index comes from time
            // since apply, and a failed resolve falls back to the procedural sprite.
            var def = overlay.Def;
            if (def.ArtFramePaths != null && def.ArtFramePaths.Length > 0)
            {
                float elapsed = Time.time - overlay.AppliedAtTime;
                int frameIndex = VfxActPlayback.FrameIndexForElapsed(
                    elapsed, def.ArtFramePaths.Length, def.ArtFrameDelayMs);
                Sprite art = VfxStatusArt.TryResolveSprite(
                    def.ArtExtractionFolder,
                    def.ArtFramePaths[frameIndex],
                    out var isNoArtMarker);
                overlay.Sprite.sprite = art != null ? art : overlay.ProceduralSprite;
                overlay.IsNoArtMarker = isNoArtMarker;
                return;
            }
            if (def.ArtExtractionFolder != null)
            {
                var art = VfxStatusArt.TryResolveSprite(
                    def.ArtExtractionFolder, def.ArtRelativePath, out bool isNoArtMarker);
                overlay.Sprite.sprite = art != null ? art : overlay.ProceduralSprite;
                overlay.IsNoArtMarker = isNoArtMarker;
                return;
            }
            overlay.IsNoArtMarker = false;
        }

        /// <summary>
        /// Each overlay is repositioned every frame. Active overlays refresh art and pulse; ending
        /// overlays fade or pop from the colour recorded while active, and are removed at t = 1.
        /// </summary>
        private void TickSimple(IVfxEventSource source, Quaternion yaw)
        {
            if (_simple.Count == 0)
            {
                return;
            }

            _simpleToRemove.Clear();
            foreach (var pair in _simple)
            {
                var targetId = pair.Key.Item1;
                var overlay = pair.Value;
                if (overlay.Root == null)
                {
                    continue;
                }

                Team ownerTeam = OwnerTeamOf(source, targetId);
                IVfxViewerContext viewerContext = source.ViewerContext;
                // Head-anchored overlays never sit lower than headHeightCells. Example: a rig
                // scale of 0.8 clamps to 1, giving 1.35 cells, while 1.3 gives 1.755.
                float heightCells = overlay.Def.AtFeet
                    ? feetHeightCells
                    : headHeightCells * Mathf.Max(1f, UnitRigLookup.HeightScaleOf(rigLookup, targetId));
                Quaternion rotation = overlay.Def.FlatOnGround ? Quaternion.identity : yaw;
                PositionOverlay(overlay.Root.transform, source, targetId, heightCells, rotation);

                var state = overlay.Lifecycle.State;
                if (state == SimpleStatusOverlayLifecycle.OverlayState.Active)
                {
                    RefreshSimpleArt(overlay);
                    // Colour priority: the no-art marker, then the Revealed ripple tint or white
                    // when the art folder is set, then the def's own colour.
                    Color baseColor = overlay.IsNoArtMarker
                        ? VfxStatusArt.NoArtMarkerColor
                        : overlay.Def.ArtExtractionFolder != null
                            ? (overlay.Def.StatusId == RevealedStatusId ? RevealedRippleTint : Color.white)
                            : overlay.Def.Color;
                    overlay.BaseColor = baseColor;
                    float sizeCells = overlay.Def.SizeCells;
                    if (overlay.Def.Pulse)
                    {
                        // Example: with pulseSeconds = 1.1 and Time.time = 1.65, phase is 0.5, so
                        // the size is 0.75 cells and alpha is half the base. A non-positive
                        // pulseSeconds holds phase at 0.
                        float phase = pulseSeconds > 0f
                            ? (Time.time % pulseSeconds) / pulseSeconds
                            : 0f;
                        sizeCells = Mathf.Lerp(RevealedMinSizeCells, RevealedMaxSizeCells, phase);
                        overlay.Sprite.color = new Color(
                            baseColor.r, baseColor.g, baseColor.b, baseColor.a * (1f - phase));
                    }
                    else
                    {
                        overlay.Sprite.color = baseColor;
                    }
                    overlay.Sprite.transform.localScale = Vector3.one * sizeCells;
                    // The rim follows the pulse's alpha ratio; a zero-alpha base keeps the rim
                    // fully opaque.
                    float rimAlpha = baseColor.a > 0f ? overlay.Sprite.color.a / baseColor.a : 1f;
                    PlaceRevealedCard(overlay, source, targetId, 1f);
                    VfxOnUnitRim.Sync(
                        overlay.Rim,
                        overlay.Sprite,
                        VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha),
                        overlay.Def.Additive
                            ? VfxStatusArt.ArtBlendKind.Additive
                            : VfxStatusArt.ArtBlendKind.Alpha,
                        ownerTeam,
                        viewerContext,
                        rimAlpha,
                        overlay.Def.RimSilhouetteRadiusFraction);
                    continue;
                }

                // Any state other than Active, FadingOut or PoppingOut is left untouched this
                // frame.
                if (state != SimpleStatusOverlayLifecycle.OverlayState.FadingOut
                    && state != SimpleStatusOverlayLifecycle.OverlayState.PoppingOut)
                {
                    continue;
                }

                bool isFading = state == SimpleStatusOverlayLifecycle.OverlayState.FadingOut;
                float end = isFading ? fadeOutSeconds : popOutSeconds;
                float t = end > 0f
                    ? Mathf.Clamp01((Time.time - overlay.EndStartTime) / end)
                    : 1f;
                // The ending scales from the def's SizeCells, not from the last pulsed size.
                float endSizeCells = isFading
                    ? overlay.Def.SizeCells
                    : overlay.Def.SizeCells * Mathf.Lerp(1f, popScaleMultiplier, t);
                overlay.Sprite.transform.localScale = Vector3.one * endSizeCells;
                overlay.Sprite.color = new Color(
                    overlay.BaseColor.r,
                    overlay.BaseColor.g,
                    overlay.BaseColor.b,
                    overlay.BaseColor.a * (1f - t));
                PlaceRevealedCard(overlay, source, targetId, 1f - t);
                VfxOnUnitRim.Sync(
                    overlay.Rim,
                    overlay.Sprite,
                    VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha),
                    overlay.Def.Additive
                        ? VfxStatusArt.ArtBlendKind.Additive
                        : VfxStatusArt.ArtBlendKind.Alpha,
                    ownerTeam,
                    viewerContext,
                    1f - t,
                    overlay.Def.RimSilhouetteRadiusFraction);
                if (t >= 1f)
                {
                    _simpleToRemove.Add(pair.Key);
                }
            }

            foreach (var key in _simpleToRemove)
            {
                SimpleOverlay overlay;
                if (_simple.TryGetValue(key, out overlay) && overlay.Root != null)
                {
                    Destroy(overlay.Root);
                }
                _simple.Remove(key);
            }
        }

        // --- Per-kind movement-speed "one mote each" stack overlay. ---

        private SlowVisual GetOrCreateSlowVisual(EntityId targetId)
        {
            // Motes are laid out left to right at x = (i - 1) × 0.24 × 1.8, that is -0.432, 0 and
            // 0.432 cells, each at its kind's height.
            SlowVisual visual;
            if (_slow.TryGetValue(targetId, out visual))
            {
                return visual;
            }

            visual = new SlowVisual();
            var root = new GameObject("StatusOverlay_slow");
            root.transform.SetParent(transform, false);

            var motes = new SpriteRenderer[SlowKindOrder.Length];
            var rims = new SpriteRenderer[SlowKindOrder.Length];
            var moteMaterial = VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha);
            for (int i = 0; i < SlowKindOrder.Length; i++)
            {
                var sprite = GroundFootprintMarker.CreateUnrotatedWithSprite(
                    $"Mote_{SlowKindOrder[i]}",
                    root.transform,
                    SoftDiscSprite.GetShared(),
                    SlowKindColor[i],
                    moteMaterial);
                sprite.transform.localScale = Vector3.one * SlowMoteSizeCells;
                sprite.transform.localPosition =
                    new Vector3((i - 1) * SlowMoteSizeCells * 1.8f, SlowKindHeightAboveFeetCells[i], 0f);
                // Motes start hidden and appear only when their kind is applied.
                sprite.gameObject.SetActive(false);
                motes[i] = sprite;
                rims[i] = VfxOnUnitRim.Create(sprite, moteMaterial);
            }

            visual.Root = root;
            visual.Motes = motes;
            visual.Rims = rims;
            _slow[targetId] = visual;
            return visual;
        }

        /// <summary>
        /// Reactivates the root, marks the kind active, restarts its lifecycle and resets its
        /// colour and scale, which revives a mote that was mid-ending.
        /// </summary>
        private void ApplySlow(EntityId targetId, Vfx.SlowStackVisualState.Kind kind)
        {
            var visual = GetOrCreateSlowVisual(targetId);
            int index = (int)kind;
            visual.Root.SetActive(true);
            visual.Stack.Apply(kind);
            visual.MoteLifecycles[index].OnStatusApplied();
            visual.Motes[index].color = SlowKindColor[index];
            visual.Motes[index].transform.localScale = Vector3.one * SlowMoteSizeCells;
            visual.Motes[index].gameObject.SetActive(true);
        }

        // The first unused of Move/Cast/Attack; no-op if all three active.
        private void ApplySlowNextKind(EntityId targetId)
        {
            // Example: with Move already active, a bare "slow" takes Cast and appends it to
            // AppliedOrder. With all three active it adds nothing.
            var visual = GetOrCreateSlowVisual(targetId);
            Vfx.SlowStackVisualState.Kind? nextKind = null;
            foreach (var kind in SlowKindOrder)
            {
                if (!visual.Stack.IsActive(kind))
                {
                    nextKind = kind;
                    break;
                }
            }
            if (nextKind == null)
            {
                return;
            }
            ApplySlow(targetId, nextKind.Value);
            visual.AppliedOrder.Add(nextKind.Value);
        }

        /// <summary>
        /// Ignores units with no slow visual. Remove drops the kind's first occurrence in
        /// AppliedOrder; the mote then starts its ending.
        /// </summary>
        private void ExpireSlow(
            EntityId targetId,
            Vfx.SlowStackVisualState.Kind kind,
            bool endedEarly)
        {
            SlowVisual visual;
            if (!_slow.TryGetValue(targetId, out visual))
            {
                return;
            }
            visual.Stack.Expire(kind);
            visual.AppliedOrder.Remove(kind);
            int index = (int)kind;
            visual.MoteLifecycles[index].OnStatusExpired(endedEarly);
            visual.MoteEndStartTime[index] = Time.time;
        }

        // `slow` names no kind of its own, so it ends the most recently
        // applied, still-active Move/Cast/Attack mote.
        private void ExpireSlowMostRecentKind(EntityId targetId, bool endedEarly)
        {
            SlowVisual visual;
            if (!_slow.TryGetValue(targetId, out visual) || visual.AppliedOrder.Count == 0)
            {
                return;
            }
            // Example: bare slows applied as Move then Cast end Cast first.
            var kind = visual.AppliedOrder[visual.AppliedOrder.Count - 1];
            ExpireSlow(targetId, kind, endedEarly);
        }

        /// <summary>
        /// A mote is hidden once its ending finishes. A unit's slow visual is destroyed only when
        /// no mote is still showing and no kind remains active in the stack.
        /// </summary>
        private void TickSlow(IVfxEventSource source, Quaternion yaw)
        {
            if (_slow.Count == 0)
            {
                return;
            }

            _slowToRemove.Clear();
            foreach (var pair in _slow)
            {
                var targetId = pair.Key;
                var visual = pair.Value;
                if (visual.Root == null)
                {
                    continue;
                }

                const bool isDead = false;
                if (visual.Root.activeSelf == isDead)
                {
                    visual.Root.SetActive(!isDead);
                }
                if (isDead)
                {
                    continue;
                }

                Team ownerTeam = OwnerTeamOf(source, targetId);
                IVfxViewerContext viewerContext = source.ViewerContext;
                PositionOverlay(visual.Root.transform, source, targetId, feetHeightCells, yaw);

                // This becomes true if any mote is active or still mid-ending.
                bool anyStillShowing = false;
                for (int i = 0; i < visual.Motes.Length; i++)
                {
                    var mote = visual.Motes[i];
                    if (!mote.gameObject.activeSelf)
                    {
                        continue;
                    }
                    if (visual.MoteLifecycles[i].State == SimpleStatusOverlayLifecycle.OverlayState.Active)
                    {
                        mote.color = SlowKindColor[i];
                        mote.transform.localScale = Vector3.one * SlowMoteSizeCells;
                        VfxOnUnitRim.Sync(
                            visual.Rims[i],
                            mote,
                            VfxStatusArt.GetOverlayMaterial(
                                VfxStatusArt.ArtBlendKind.Alpha),
                            VfxStatusArt.ArtBlendKind.Alpha,
                            ownerTeam,
                            viewerContext,
                            1f,
                            0f);
                        anyStillShowing = true;
                        continue;
                    }

                    bool isFading = visual.MoteLifecycles[i].State ==
                        SimpleStatusOverlayLifecycle.OverlayState.FadingOut;
                    // The same fade or pop timing as the other endings, measured from this mote's
                    // own end-start time.
                    float end = isFading ? fadeOutSeconds : popOutSeconds;
                    float t = end > 0f
                        ? Mathf.Clamp01((Time.time - visual.MoteEndStartTime[i]) / end)
                        : 1f;
                    float alpha = 1f - t;
                    float sizeCells = isFading
                        ? SlowMoteSizeCells
                        : SlowMoteSizeCells * Mathf.Lerp(1f, popScaleMultiplier, t);
                    var baseColor = SlowKindColor[i];
                    mote.color = new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * alpha);
                    mote.transform.localScale = Vector3.one * sizeCells;
                    VfxOnUnitRim.Sync(
                        visual.Rims[i],
                        mote,
                        VfxStatusArt.GetOverlayMaterial(
                            VfxStatusArt.ArtBlendKind.Alpha),
                        VfxStatusArt.ArtBlendKind.Alpha,
                        ownerTeam,
                        viewerContext,
                        alpha,
                        0f);
                    if (t >= 1f)
                    {
                        mote.gameObject.SetActive(false);
                    }
                    else
                    {
                        anyStillShowing = true;
                    }
                }

                if (!anyStillShowing && !visual.Stack.AnyActive)
                {
                    _slowToRemove.Add(targetId);
                }
            }

            foreach (var id in _slowToRemove)
            {
                SlowVisual visual;
                if (_slow.TryGetValue(id, out visual) && visual.Root != null)
                {
                    Destroy(visual.Root);
                }
                _slow.Remove(id);
            }
        }

        // --- Shared. ---

        private static void PositionOverlay(
            Transform root,
            IVfxEventSource source,
            EntityId targetId,
            float heightCells,
            Quaternion rotation)
        {
            // Uses the render position, then the snapshot position, then the default position when
            // neither exists. The height is the terrain height at that position plus heightCells.
            Vec2 cell;
            Vec2 position;
            position = source.TryGetRenderPosition(targetId, out cell)
                ? cell
                : source.TryGetEntitySnapshot(targetId, out var snapshot)
                    ? snapshot.Position
                    : default;
            root.position = GridWorldMapping.CellPositionToWorld(
                position,
                source.SampleTerrainHeight(position) + heightCells);
            root.rotation = rotation;
        }

        private static SimpleDef FindSimpleDef(string statusId)
        {
            // A linear search over the defs; returns null when the id has no def.
            foreach (var def in SimpleDefs)
            {
                if (def.StatusId == statusId)
                {
                    return def;
                }
            }
            return null;
        }

        /// <summary>
        /// Peaks at mid-phase. Example: phase 0 gives 0.5, 0.25 gives 0.6 and 0.5 gives 0.7.
        /// </summary>
        public static float RevealedCardAlpha(float phase) =>
            Mathf.Lerp(
                RevealedCardMinAlpha,
                RevealedCardMaxAlpha,
                1f - Mathf.Abs(phase * 2f - 1f));

        /// <summary>
        /// Only Revealed has a card. It faces Camera.main (identity when none) rather than the rig,
        /// and fade scales its alpha during the ending.
        /// </summary>
        private void PlaceRevealedCard(
            SimpleOverlay overlay,
            IVfxEventSource source,
            EntityId targetId,
            float fade)
        {
            if (overlay.Card == null)
            {
                return;
            }
            float phase = pulseSeconds > 0f
                ? (Time.time % pulseSeconds) / pulseSeconds
                : 0f;
            var camera = Camera.main;
            var rotation = camera != null
                ? camera.transform.rotation
                : Quaternion.identity;
            var color = RevealedCardColor;
            overlay.Card.Place(
                source,
                targetId,
                rotation,
                new Color(
                    color.r,
                    color.g,
                    color.b,
                    RevealedCardAlpha(phase) * fade),
                compensateNoBody: false);
        }

        /// <summary>
        /// Restores every body tint before destroying roots so no unit keeps the stone colour. It
        /// also drops pending held breaks and clears the Arcanist, Templar and Cantor tables.
        /// </summary>
        private void ClearAll()
        {
            foreach (var entry in _hardCc.Values)
            {
                RestoreBodyTintIfAny(entry);
                if (entry.Root != null)
                {
                    Destroy(entry.Root);
                }
            }
            _hardCc.Clear();
            _heldHardCc.Clear();

            foreach (var overlay in _simple.Values)
            {
                if (overlay.Root != null)
                {
                    Destroy(overlay.Root);
                }
            }
            _simple.Clear();

            foreach (var visual in _slow.Values)
            {
                if (visual.Root != null)
                {
                    Destroy(visual.Root);
                }
            }
            _slow.Clear();

            ClearArcanist();
            ClearTemplar();
            ClearCantor();
        }
    }
}
