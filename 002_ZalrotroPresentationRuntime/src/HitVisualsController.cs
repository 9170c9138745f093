/*
 * Turns each drained batch of simulation events into short-lived hit visuals and advances, re-aims
 * and destroys them every frame. LateUpdate picks the event source, moves the EventsDrained
 * handler onto it, queues class art for prewarming and then advances every live visual.
 * HandleEvents keeps the current batch in _batch, so spawn helpers can correlate sibling events
 * (interrupts, dispels, splash, shatter). Dispatch then sends each cast completion to the
 * Arcanist, Templar, Cantor or Ascetic lane, or falls back to the built-in volley, frost shot,
 * projectile or burst. Built-in visuals live in _active, while each class lane keeps its own
 * visual list plus parallel entity-id lists. A world reset destroys all of them.
 */
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Reads the <c>CastCompletedEvent</c> stream forwarded by the subscribed event source's
    /// <c>EventsDrained</c> and draws a brief, non-interactive visual acknowledgement of each hit:
    /// <list type="bullet">
    /// <item><description><b><c>spellbolt</c></b> (all four elements): a five-bolt volley from
    /// the caster to the target, each bolt ending on a two-frame impact, followed by a short
    /// residue.</description></item>
    /// <item><description><b><c>frostlock</c></b>: a thrown ice shard, a two-frame ice burst
    /// and a low mist ring at the target.</description></item>
    /// <item><description>Projectile and instant-burst skills: a soft-disc bolt or burst,
    /// or the skill's own RO flipbook frames where its profile carries them.</description></item>
    /// <item><description>Arcanist, Templar, Cantor and Ascetic skills: their own dedicated
    /// one-shot visuals.</description></item>
    /// </list>
    /// It only ever reacts to already-emitted simulation events — it never computes, rolls
    /// or mutates session state — and every decoration it draws is a plain billboarded
    /// sprite, never a transform on the unit's own rig.
    /// </summary>
    public sealed class HitVisualsController : MonoBehaviour
    {
        /// <summary>
        /// Class ids noted present in the scene, prewarmed one per frame.
        /// </summary>
        private static readonly HashSet<string> PresentClasses = new HashSet<string>();

        /// <summary>
        /// Base for everything kept in _active. Root parents every sprite of one hit, so destroying
        /// it in RemoveAt or ClearAll tears the whole hit down. Elapsed holds seconds since spawn
        /// and is advanced only in AdvanceBuiltIn.
        /// </summary>
        private abstract class ActiveVisual
        {
            public GameObject Root;
            public float Elapsed;
        }

        /// <summary>
        /// Built-in hit burst. TickBurst uses FrameDelaysSeconds to choose between the flipbook
        /// path and the procedural grow-then-fade path.
        /// </summary>
        private sealed class BurstVisual : ActiveVisual
        {
            public SpriteRenderer Sprite;
            /// <summary>
            /// Scale at the end of the growth phase for the procedural disc, or the fixed scale of
            /// a flipbook. For multi-frame art this value has already been divided by the content
            /// fraction.
            /// </summary>
            public float PeakScale;
            public VfxHitVisibility.HitVisualProfile Profile;
            /// <summary>
            /// Lifetime in seconds; AdvanceBuiltIn removes the burst once Elapsed reaches it.
            /// Procedural bursts last burstPeakSeconds + burstFadeSeconds (0.40 s with the
            /// defaults); flipbooks last the art's total duration.
            /// </summary>
            public float DurationSeconds;

            /// <summary>
            /// Non-null for an RO flipbook hit (a fixed frame timeline); null for the
            /// procedural soft-disc burst.
            /// </summary>
            public IReadOnlyList<double> FrameDelaysSeconds;

            /// <summary>
            /// This flipbook burst's own content-bound pivot (<see cref="Pivot"/> is unused for the
            /// procedural disc burst — its plain soft-disc sprite keeps centred).
            /// </summary>
            public UnityEngine.Vector2 Pivot = new UnityEngine.Vector2(0.5f, 0.5f);
        }

        /// <summary>
        /// Soft-disc bolt that TickProjectile moves from Start to End over a fixed 0.4 s. It then
        /// replaces itself with a burst of the same skill and profile at End.
        /// </summary>
        private sealed class ProjectileVisual : ActiveVisual
        {
            public Transform Transform;
            /// <summary>
            /// Start and End are world points captured at spawn, so the projectile does not follow
            /// a target that moves afterwards.
            /// </summary>
            public Vector3 Start;
            public Vector3 End;
            public string SkillId;
            public VfxHitVisibility.HitVisualProfile Profile;
        }

        /// <summary>
        /// One animated <c>spellbolt</c> element volley — five energy bolts
        /// (<c>bolt_&lt;element&gt;.png</c>) released toward five lateral arrival points,
        /// each ending on its own two-frame impact flipbook
        /// (<c>impact_&lt;element&gt;_0/1.png</c>), followed by that element's own short
        /// visible residue.
        /// </summary>
        private sealed class VolleyVisual : ActiveVisual
        {
            /// <summary>
            /// Element chosen by ResolveVolleyElement. It selects the bolt and impact files and
            /// also feeds the tumble angle each tick.
            /// </summary>
            public string Element;
            /// <summary>
            /// Passed to BoltPosition for every bolt, so the earth element changes how bolts are
            /// placed along their flight.
            /// </summary>
            public bool Earth;
            /// <summary>
            /// Target's world point at spawn. Residue flecks are placed around this stored point,
            /// not around the live target.
            /// </summary>
            public Vector3 Target;
            /// <summary>
            /// Lateral axis computed from the camera rotation at spawn. Launch and arrival points
            /// are spread along it, and BoltPosition and the roll also receive it.
            /// </summary>
            public Vector3 FanAxis;
            /// <summary>
            /// Caster-to-target fan axis without the camera term; it is used only to offset residue
            /// flecks sideways on the ground.
            /// </summary>
            public Vector3 GroundAxis;
            /// <summary>
            /// Per-bolt start and end points, filled once at spawn and indexed 0..BoltCount-1 like
            /// the layer arrays below.
            /// </summary>
            public Vector3[] Launch = new Vector3[SpellboltVolleyLayout.BoltCount];
            public Vector3[] Arrival = new Vector3[SpellboltVolleyLayout.BoltCount];
            public Zalrotro.Presentation.Runtime.Vfx.WarlockVfxLayer[] Bolts =
                new Zalrotro.Presentation.Runtime.Vfx.WarlockVfxLayer[SpellboltVolleyLayout.BoltCount];
            /// <summary>
            /// Each bolt has one layer per impact frame; TickVolley shows at most one of the pair
            /// at a time.
            /// </summary>
            public Zalrotro.Presentation.Runtime.Vfx.WarlockVfxLayer[] Impact0 =
                new Zalrotro.Presentation.Runtime.Vfx.WarlockVfxLayer[SpellboltVolleyLayout.BoltCount];
            public Zalrotro.Presentation.Runtime.Vfx.WarlockVfxLayer[] Impact1 =
                new Zalrotro.Presentation.Runtime.Vfx.WarlockVfxLayer[SpellboltVolleyLayout.BoltCount];
            /// <summary>
            /// FleckCount residue sprites, all drawn from the element's second impact frame.
            /// </summary>
            public Zalrotro.Presentation.Runtime.Vfx.WarlockVfxLayer[] Flecks =
                new Zalrotro.Presentation.Runtime.Vfx.WarlockVfxLayer[SpellboltVolleyLayout.FleckCount];
        }

        /// <summary>
        /// <c>frostlock</c>'s own hit language — one thrown ice shard flying target-ward
        /// (<c>ice_shard.png</c>) that, on landing at ~0.4s, hands off to a short two-frame
        /// ice burst (<c>frost_burst_0/1.png</c>) and a low ground mist ring
        /// (<c>frost_mist_ring.png</c>).
        /// </summary>
        private sealed class FrostShotVisual : ActiveVisual
        {
            /// <summary>
            /// Caster and target world points at spawn; the shard, burst and mist do not follow
            /// later movement.
            /// </summary>
            public Vector3 Start;
            public Vector3 End;
            /// <summary>
            /// Target ground height, computed as End.y minus heightAboveGround, where the mist ring
            /// is laid flat.
            /// </summary>
            public float FootY;
            /// <summary>
            /// The shard, both burst frames and the mist are separate layers under Root, so each
            /// can be shown or hidden on its own every tick.
            /// </summary>
            public Zalrotro.Presentation.Runtime.Vfx.WarlockVfxLayer Shard;
            public Zalrotro.Presentation.Runtime.Vfx.WarlockVfxLayer Burst0;
            public Zalrotro.Presentation.Runtime.Vfx.WarlockVfxLayer Burst1;
            public Zalrotro.Presentation.Runtime.Vfx.WarlockVfxLayer Mist;
        }

        /// <summary>
        /// Last cast progress seen for one entity, plus the _arcanistClock time it was seen, so old
        /// samples can be aged out.
        /// </summary>
        private struct ArcanistCastSample
        {
            public float Progress;
            public float SeenAt;
        }

        /// <summary>
        /// Created on the first cast-bar break and null until then, which is why every use goes
        /// through ?. or ??=.
        /// </summary>
        private CastBarBreakPlayer _arcanistBarBreaks;
        /// <summary>
        /// Local seconds accumulated by PollArcanistCastProgress. It is compared only against
        /// SeenAt values, never against Unity time.
        /// </summary>
        private float _arcanistClock;
        /// <summary>
        /// Age limit for cast samples: a sample exactly 2 s old still counts, and an older one is
        /// dropped.
        /// </summary>
        private const float ArcanistCastSampleKeepSeconds = 2f;

        /// <summary>
        /// Rig lookup handed to flash after-images and used for the caster and target height scales
        /// of trash-talk shouts.
        /// </summary>
        public UnitRigLookup asceticRigLookup;

        /// <summary>
        /// The batch being handled right now. It is set only while HandleEvents runs and is null
        /// otherwise, so the batch-correlating spawn helpers work only during dispatch.
        /// </summary>
        private IReadOnlyList<ISimEvent> _batch;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// When assigned, takes precedence over simulationRunner, because ResolveSource checks it
        /// first every frame.
        /// </summary>
        public IVfxEventSource galleryEventSource;

        /// <summary>
        /// Provides the yaw for built-in bursts, the camera used by BillboardRotation, and the
        /// impulse target for nirvanasJudgment when no sink is set.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. Used so every burst/bolt here billboards the same yaw-only way CounterVisualsController's own orbiting spheres do.")]
        public CameraRigController cameraRig;

        /// <summary>
        /// Diameter in cells of a burst at SizeScale 1; projectile and burst sizes are multiples of
        /// it.
        /// </summary>
        public const float BaseBurstSizeCells = 1f;

        /// <summary>
        /// Holds only built-in visuals (bursts, projectiles, volleys and frost shots). Class lanes
        /// keep their own lists, which ActiveVisualCount does not count.
        /// </summary>
        private readonly List<ActiveVisual> _active = new List<ActiveVisual>();
        /// <summary>
        /// Class ids whose prewarm LateUpdate has already queued. Its count is compared with
        /// PresentClasses so the scan can be skipped once they match.
        /// </summary>
        private readonly HashSet<string> _prewarmedClasses = new HashSet<string>();

        /// <summary>
        /// Class-lane state comes in parallel sets: one visual list plus one or two EntityId lists
        /// at the same indices. Every Add and RemoveAt touches all lists of a set together, so one
        /// index always names the same hit.
        /// </summary>
        private readonly List<ArcanistDecoherenceVisual> _arcanistDecoherenceVisuals = new List<ArcanistDecoherenceVisual>();
        private readonly List<EntityId> _arcanistDecoherenceTargets = new List<EntityId>();
        private readonly List<ArcanistSilencingWordVisual> _arcanistSilencingWordVisuals = new List<ArcanistSilencingWordVisual>();
        private readonly List<EntityId> _arcanistSilencingWordTargets = new List<EntityId>();
        private readonly List<ArcanistManaSwapVisual> _arcanistManaSwapVisuals = new List<ArcanistManaSwapVisual>();
        private readonly List<EntityId> _arcanistManaSwapCasters = new List<EntityId>();
        private readonly List<EntityId> _arcanistManaSwapTargets = new List<EntityId>();
        private readonly List<ArcanistManaBurnVisual> _arcanistManaBurnVisuals = new List<ArcanistManaBurnVisual>();
        private readonly List<EntityId> _arcanistManaBurnCasters = new List<EntityId>();
        private readonly List<EntityId> _arcanistManaBurnTargets = new List<EntityId>();
        private readonly List<ArcanistFossilizeShotVisual> _arcanistFossilizeVisuals = new List<ArcanistFossilizeShotVisual>();
        private readonly List<EntityId> _arcanistFossilizeTargets = new List<EntityId>();
        /// <summary>
        /// Per-entity cast progress kept by PollArcanistCastProgress. It is read when a silencing
        /// word or a trash talk breaks a cast bar.
        /// </summary>
        private readonly Dictionary<EntityId, ArcanistCastSample> _arcanistLastCastProgress = new Dictionary<EntityId, ArcanistCastSample>();
        /// <summary>
        /// Scratch list reused every frame to collect expired keys before they are removed.
        /// </summary>
        private readonly List<EntityId> _arcanistStaleCasters = new List<EntityId>();
        private readonly List<SpiritShatterArcVisual> _asceticShatterArcs = new List<SpiritShatterArcVisual>();
        private readonly List<FlashAfterImageVisual> _asceticFlashes = new List<FlashAfterImageVisual>();
        private readonly List<NirvanaReleaseVisual> _asceticNirvanaReleases = new List<NirvanaReleaseVisual>();
        private readonly List<CantorBurstVisual> _cantorBursts = new List<CantorBurstVisual>();
        private readonly List<SweepingBlowVisual> _templarSweepingBlowVisuals = new List<SweepingBlowVisual>();
        private readonly List<EntityId> _templarSweepingBlowTargets = new List<EntityId>();
        private readonly List<TrashTalkShoutVisual> _templarTrashTalkVisuals = new List<TrashTalkShoutVisual>();
        private readonly List<EntityId> _templarTrashTalkTargets = new List<EntityId>();

        /// <summary>
        /// Allowlist of skill ids; empty means every skill draws. Dispatch filters every cast by
        /// it, HandleEventAscetic filters flashes through IsLive, and a non-empty list at Start
        /// turns class prewarming on.
        /// </summary>
        [Tooltip("Warlock ticket 03: when not empty, only these skill ids are drawn (the real game scene lists Spellbolt x4 and Frostlock, the only skills whose hit visuals are redrawn for play; the VFX Gallery leaves it empty = every skill, as before).")]
        public List<string> onlySkillIds = new List<string>();

        /// <summary>
        /// Skill-to-element pairs. Only assigning a different list instance makes
        /// ResolveCastElement rebuild _castElementLookup.
        /// </summary>
        [Tooltip("VfxHitVisibility.ProfileForSpellbolt's own castElement lookup — set from the same VfxSkillElementPairs list CastCircleController/CastFlashController already carry, by VfxGalleryController.RefreshSkillLabel.")]
        public List<SkillElementEntry> castElementEntries = new List<SkillElementEntry>();
        /// <summary>
        /// Replaced on the first ResolveCastElement call: _lastCastElementEntries starts null, so
        /// the reference test fails the first time.
        /// </summary>
        private Dictionary<string, string> _castElementLookup = new Dictionary<string, string>();

        /// <summary>
        /// Lift added to every world point by TryGetWorldPoint. ArcanistFoot, TemplarFoot and
        /// FrostShotVisual.FootY subtract the same value to get back to ground height.
        /// </summary>
        [Tooltip("Height above the ground (world units = Cells) a bolt/burst/tether is drawn at. Review round 1 must-fix (\"centre bursts on the body, not the cap\"): lowered from 0.9 (level with the dummy's own head/cap) to chest height, matching OnUnitStatusVisualsController's own body-anchored overlays.")]
        public float heightAboveGround = 0.7f;

        /// <summary>
        /// Projectile disc size as a fraction of the burst size: with SizeScale 1 the bolt is 0.55
        /// cells across.
        /// </summary>
        public float projectileSizeFraction = 0.55f;
        /// <summary>
        /// Procedural burst shape: it starts at 35% of peak size and reaches peak after
        /// burstPeakSeconds. Over burstFadeSeconds it then grows a further 30% while its alpha
        /// falls to zero.
        /// </summary>
        public float burstStartScaleFraction = 0.35f;
        public float burstPeakSeconds = 0.12f;
        public float burstFadeSeconds = 0.28f;
        public float burstFadeGrowFraction = 0.3f;

        /// <summary>
        /// Source that EventsDrained is currently attached to. Every position and terrain lookup
        /// also reads from it.
        /// </summary>
        private IVfxEventSource _subscribedSource;
        /// <summary>
        /// Set once in Start; while false, no class art is queued or pumped.
        /// </summary>
        private bool _prewarmPresentClasses;

        /// <summary>
        /// The exact <see cref="castElementEntries"/> list instance the lookup was last built
        /// from, so <see cref="ResolveCastElement"/> can lazily rebuild whenever a new table
        /// was swapped in.
        /// </summary>
        private List<SkillElementEntry> _lastCastElementEntries;

        /// <summary>
        /// Brightness ceiling for the procedural soft-disc bursts (a light, soft flash, not a
        /// flood of solid colour).
        /// </summary>
        private const float ProceduralBrightnessCap = 0.6f;

        /// <summary>
        /// Serial number of the last spawned volley; feeds each volley's arrival points.
        /// </summary>
        private int _volleyCounter;

        /// <summary>
        /// Diagnostics-only switch, off by default: when true, every
        /// <see cref="TickFrostShot"/> call draws no burst frame at all.
        /// </summary>
        public static bool DebugHideFrostBurst;
        /// <summary>
        /// Sums the five Arcanist visual lists. Cast-bar breaks are not included;
        /// ArcanistBarBreakCount reports them separately.
        /// </summary>
        internal int ArcanistActiveVisualCount => _arcanistDecoherenceVisuals.Count + _arcanistSilencingWordVisuals.Count + _arcanistManaSwapVisuals.Count + _arcanistManaBurnVisuals.Count + _arcanistFossilizeVisuals.Count;
        internal int ArcanistFossilizeCount => _arcanistFossilizeVisuals.Count;
        /// <summary>
        /// The index accessors read the live lists directly. The index must be below the matching
        /// Count and is valid only until the next Advance removes finished entries.
        /// </summary>
        internal float ArcanistFossilizeTravel(int index) => _arcanistFossilizeVisuals[index].TravelSeconds;

        internal int ArcanistManaSwapCount => _arcanistManaSwapVisuals.Count;
        internal bool ArcanistManaSwapSwapped(int index) => _arcanistManaSwapVisuals[index].Swapped;

        internal int ArcanistManaBurnCount => _arcanistManaBurnVisuals.Count;
        internal bool ArcanistManaBurnLanded(int index) => _arcanistManaBurnVisuals[index].Landed;

        internal int ArcanistSilencingWordCount => _arcanistSilencingWordVisuals.Count;
        internal bool ArcanistSilencingWordInterrupted(int index) => _arcanistSilencingWordVisuals[index].Interrupted;
        internal float ArcanistSilencingWordTravel(int index) => _arcanistSilencingWordVisuals[index].TravelSeconds;
        internal GameObject ArcanistSilencingWordRoot(int index) => _arcanistSilencingWordVisuals[index].Root;
        /// <summary>
        /// Zero before the first break, because the player is created lazily.
        /// </summary>
        internal int ArcanistBarBreakCount => _arcanistBarBreaks?.Count ?? 0;

        /// <summary>
        /// The most recent cast-progress sample seen for <paramref name="id"/> while it was
        /// still visibly casting, or <c>-1</c> once this never happened / the entry aged out.
        /// Test-access, hook-only instrumentation.
        /// </summary>
        internal float ArcanistLastCastProgress(EntityId id)
        {
            // Example: a sample seen at clock 5.0 is returned up to clock 7.0 and gives -1 after
            // that. This matches the eviction test in PollArcanistCastProgress.
            return _arcanistLastCastProgress.TryGetValue(id, out var sample)
                && _arcanistClock - sample.SeenAt <= ArcanistCastSampleKeepSeconds
                    ? sample.Progress
                    : -1f;
        }

        /// <summary>
        /// Fires a cast-bar break animation for <paramref name="target"/> — the one shared
        /// entry both <see cref="SpawnArcanistSilencingWord"/> and
        /// <see cref="SpawnTemplarTrashTalk"/> use.
        /// </summary>
        internal void ArcanistPlayCastBarBreak(EntityId target, float lastProgress, Vector3 targetFoot, float delaySeconds = 0f)
        {
            // Created lazily under this controller's transform, so the bar-break sprites share its
            // hierarchy.
            _arcanistBarBreaks ??= new CastBarBreakPlayer(transform);
            // A negative progress (no recent sample) falls back to a half-full bar. The bar sits
            // 3.3 units above the target's foot, and delaySeconds holds it back until the
            // travelling visual arrives.
            _arcanistBarBreaks.Play(target, lastProgress < 0f ? 0.5f : lastProgress, targetFoot + Vector3.up * 3.3f, delaySeconds);
        }

        internal int ArcanistDecoherenceGlyphCount(int index) => _arcanistDecoherenceVisuals[index].GlyphCount;
        internal float ArcanistDecoherenceTravel(int index) => _arcanistDecoherenceVisuals[index].TravelSeconds;
        internal GameObject ArcanistDecoherenceRoot(int index) => _arcanistDecoherenceVisuals[index].Root;

        /// <summary>
        /// Undoes the lift from TryGetWorldPoint. For example, a unit on terrain height 2.0 has
        /// world y 2.7 with the default 0.7, and its foot comes back as 2.0.
        /// </summary>
        private UnityEngine.Vector3 ArcanistFoot(UnityEngine.Vector3 world) => world - UnityEngine.Vector3.up * heightAboveGround;

        private void SpawnArcanistDecoherence(CastCompletedEvent completed)
        {
            // Reached only through DispatchArcanist, which has already returned when TargetId has
            // no value.
            var targetId = completed.TargetId.Value;
            // If either unit has neither a render position nor a snapshot, nothing is spawned and
            // this cast draws nothing.
            if (!TryGetWorldPoint(completed.CasterId, out var casterWorld) || !TryGetWorldPoint(targetId, out var targetWorld))
            {
                return;
            }

            // The correlation reads _batch, so it only works while HandleEvents is running. The
            // dispelled status ids found in the batch are handed to the visual.
            ArcanistBatchResult batch = ArcanistBatchCorrelation.For(_batch, completed.SkillId, completed.CasterId, targetId);
            ArcanistDecoherenceVisual visual = new ArcanistDecoherenceVisual(
                transform,
                ArcanistFoot(casterWorld),
                ArcanistFoot(targetWorld),
                batch.DispelledStatusIds,
                BillboardRotation());
            // The target id is stored at the same index, so AdvanceArcanist can keep re-aiming the
            // visual at the target's current foot.
            _arcanistDecoherenceVisuals.Add(visual);
            _arcanistDecoherenceTargets.Add(targetId);
        }

        private void SpawnArcanistSilencingWord(CastCompletedEvent completed)
        {
            var targetId = completed.TargetId.Value;
            if (!TryGetWorldPoint(completed.CasterId, out var casterWorld) || !TryGetWorldPoint(targetId, out var targetWorld))
            {
                return;
            }

            // TargetInterrupted is read from sibling events in the same drained batch.
            ArcanistBatchResult batch = ArcanistBatchCorrelation.For(_batch, completed.SkillId, completed.CasterId, targetId);
            Vector3 targetFoot = ArcanistFoot(targetWorld);
            ArcanistSilencingWordVisual visual = new ArcanistSilencingWordVisual(
                transform,
                ArcanistFoot(casterWorld),
                targetFoot,
                batch.TargetInterrupted,
                BillboardRotation());
            _arcanistSilencingWordVisuals.Add(visual);
            _arcanistSilencingWordTargets.Add(targetId);

            // The cast-bar break only plays when the target's cast was actually
            // interrupted, delayed until the word reaches it.
            if (!batch.TargetInterrupted)
            {
                return;
            }

            // The break waits visual.TravelSeconds, so it starts when the word arrives. It uses
            // the last progress recorded while the target was still casting.
            ArcanistPlayCastBarBreak(targetId, ArcanistLastCastProgress(targetId), targetFoot, visual.TravelSeconds);
        }

        private void SpawnArcanistManaSwap(CastCompletedEvent completed)
        {
            var targetId = completed.TargetId.Value;
            if (!TryGetWorldPoint(completed.CasterId, out var casterWorld) || !TryGetWorldPoint(targetId, out var targetWorld))
            {
                return;
            }

            // ManaSwapCompleted, taken from the batch, is passed straight to the visual.
            ArcanistBatchResult batch = ArcanistBatchCorrelation.For(_batch, completed.SkillId, completed.CasterId, targetId);
            _arcanistManaSwapVisuals.Add(new ArcanistManaSwapVisual(
                transform,
                ArcanistFoot(casterWorld),
                ArcanistFoot(targetWorld),
                batch.ManaSwapCompleted,
                BillboardRotation()));
            // Both caster and target are tracked, because the mana-swap feet are refreshed at both
            // ends every frame.
            _arcanistManaSwapCasters.Add(completed.CasterId);
            _arcanistManaSwapTargets.Add(targetId);
        }

        private void SpawnArcanistManaBurn(CastCompletedEvent completed)
        {
            var targetId = completed.TargetId.Value;
            if (!TryGetWorldPoint(completed.CasterId, out var casterWorld) || !TryGetWorldPoint(targetId, out var targetWorld))
            {
                return;
            }

            ArcanistBatchResult batch = ArcanistBatchCorrelation.For(_batch, completed.SkillId, completed.CasterId, targetId);
            _arcanistManaBurnVisuals.Add(new ArcanistManaBurnVisual(
                transform,
                ArcanistFoot(casterWorld),
                ArcanistFoot(targetWorld),
                batch.ManaBurnCompleted,
                BillboardRotation()));
            _arcanistManaBurnCasters.Add(completed.CasterId);
            _arcanistManaBurnTargets.Add(targetId);
        }

        private void SpawnArcanistFossilize(CastCompletedEvent completed)
        {
            var targetId = completed.TargetId.Value;
            if (!TryGetWorldPoint(completed.CasterId, out var casterWorld) || !TryGetWorldPoint(targetId, out var targetWorld))
            {
                return;
            }

            // Fossilize takes no batch facts, only the two feet and the camera rotation.
            _arcanistFossilizeVisuals.Add(new ArcanistFossilizeShotVisual(transform, ArcanistFoot(casterWorld), ArcanistFoot(targetWorld), BillboardRotation()));
            _arcanistFossilizeTargets.Add(targetId);
        }

        private void AdvanceArcanistFossilize(float dt, UnityEngine.Quaternion cam)
        {
            // Iterating in reverse keeps the indices of unvisited entries valid after RemoveAt.
            for (int i = _arcanistFossilizeVisuals.Count - 1; i >= 0; i--)
            {
                ArcanistFossilizeShotVisual visual = _arcanistFossilizeVisuals[i];
                // If the target can no longer be located, the visual keeps its last known foot
                // rather than being cancelled.
                if (TryGetWorldPoint(_arcanistFossilizeTargets[i], out var currentTarget))
                {
                    visual.SetTargetFoot(ArcanistFoot(currentTarget));
                }

                visual.Advance(dt, cam);
                if (!visual.Finished)
                {
                    continue;
                }

                // The visual is destroyed first, then the same index is removed from both parallel
                // lists so they stay aligned.
                visual.Destroy();
                _arcanistFossilizeVisuals.RemoveAt(i);
                _arcanistFossilizeTargets.RemoveAt(i);
            }
        }

        private void AdvanceArcanistManaSwap(float dt, UnityEngine.Quaternion cam)
        {
            for (int i = _arcanistManaSwapVisuals.Count - 1; i >= 0; i--)
            {
                ArcanistManaSwapVisual visual = _arcanistManaSwapVisuals[i];
                EntityId caster = _arcanistManaSwapCasters[i];
                EntityId target = _arcanistManaSwapTargets[i];
                // Feet are updated only when both ends resolve; otherwise both keep their previous
                // positions.
                if (TryGetWorldPoint(caster, out var cw) && TryGetWorldPoint(target, out var tw))
                {
                    visual.SetFeet(ArcanistFoot(cw), ArcanistFoot(tw));
                }

                // Unlike the other Arcanist visuals, this one is also handed the source and both
                // ids on every advance.
                visual.Advance(dt, cam, _subscribedSource, caster, target);
                if (!visual.Finished)
                {
                    continue;
                }

                visual.Destroy();
                _arcanistManaSwapVisuals.RemoveAt(i);
                _arcanistManaSwapCasters.RemoveAt(i);
                _arcanistManaSwapTargets.RemoveAt(i);
            }
        }

        private void AdvanceArcanistManaBurn(float dt, UnityEngine.Quaternion cam)
        {
            for (int i = _arcanistManaBurnVisuals.Count - 1; i >= 0; i--)
            {
                ArcanistManaBurnVisual visual = _arcanistManaBurnVisuals[i];
                // Both ends must resolve before the feet are refreshed, as in mana swap.
                if (TryGetWorldPoint(_arcanistManaBurnCasters[i], out var cw) && TryGetWorldPoint(_arcanistManaBurnTargets[i], out var tw))
                {
                    visual.SetFeet(ArcanistFoot(cw), ArcanistFoot(tw));
                }

                visual.Advance(dt, cam);
                if (!visual.Finished)
                {
                    continue;
                }

                visual.Destroy();
                _arcanistManaBurnVisuals.RemoveAt(i);
                _arcanistManaBurnCasters.RemoveAt(i);
                _arcanistManaBurnTargets.RemoveAt(i);
            }
        }

        private void AdvanceArcanistSilencingWord(float dt, UnityEngine.Quaternion cam)
        {
            for (int i = _arcanistSilencingWordVisuals.Count - 1; i >= 0; i--)
            {
                ArcanistSilencingWordVisual visual = _arcanistSilencingWordVisuals[i];
                // Keeps the word aimed at the target's current foot while it travels.
                if (TryGetWorldPoint(_arcanistSilencingWordTargets[i], out var currentTarget))
                {
                    visual.SetTargetFoot(ArcanistFoot(currentTarget));
                }

                visual.Advance(dt, cam);
                if (!visual.Finished)
                {
                    continue;
                }

                visual.Destroy();
                _arcanistSilencingWordVisuals.RemoveAt(i);
                _arcanistSilencingWordTargets.RemoveAt(i);
            }
        }

        /// <summary>
        /// Samples visible cast progress every frame so
        /// <see cref="SpawnArcanistSilencingWord"/>'s own
        /// <see cref="ArcanistPlayCastBarBreak"/> call can reuse the exact same
        /// fraction an observer just watched, not a hardcoded constant.
        /// </summary>
        private void PollArcanistCastProgress(float dt)
        {
            // The clock advances even when the source is not ready, so existing samples keep
            // ageing while no new ones arrive.
            _arcanistClock += dt;
            IVfxEventSource source = _subscribedSource;
            // The property pattern rejects a null source and a source that is not ready in one
            // test.
            if (source is not { IsReady: true })
            {
                return;
            }

            foreach (EntitySnapshot snapshot in source.AllEntities)
            {
                // Dead or idle units are not sampled, so the value kept is the last one seen
                // during the cast. A new cast by the same unit overwrites its entry.
                if (snapshot.IsCasting && !snapshot.IsDead)
                {
                    _arcanistLastCastProgress[snapshot.Id] = new ArcanistCastSample { Progress = snapshot.CastProgress, SeenAt = _arcanistClock };
                }
            }

            // An empty dictionary needs no age check.
            if (_arcanistLastCastProgress.Count == 0)
            {
                return;
            }

            // Expired keys are collected first and removed afterwards, so the dictionary is not
            // changed while it is being enumerated.
            _arcanistStaleCasters.Clear();
            foreach (KeyValuePair<EntityId, ArcanistCastSample> entry in _arcanistLastCastProgress)
            {
                // The test is strictly greater than, so a sample exactly 2.0 s old survives. This
                // is consistent with the <= test in ArcanistLastCastProgress.
                if (_arcanistClock - entry.Value.SeenAt > ArcanistCastSampleKeepSeconds)
                {
                    _arcanistStaleCasters.Add(entry.Key);
                }
            }

            foreach (EntityId stale in _arcanistStaleCasters)
            {
                _arcanistLastCastProgress.Remove(stale);
            }
        }

        internal int AsceticShatterArcCount => _asceticShatterArcs.Count;

        /// <summary>
        /// True when <paramref name="batch"/> holds a spirits counter change on
        /// <paramref name="target"/> with the <see cref="SpiritChangeReason"/>
        /// <c>Shattered</c> reason.
        /// </summary>
        internal static bool AsceticBatchShattersSpirits(IReadOnlyList<ISimEvent> batch, EntityId target)
        {
            // With no batch there is no shatter event, so the spirit-shatter arc falls back to its
            // bubble-only form.
            if (batch == null)
            {
                return false;
            }

            foreach (ISimEvent sim in batch)
            {
                // All four conditions must hold on a single event. A spirits change on another
                // unit, or for another reason, does not count.
                if (sim is CounterChangedEvent counterChanged
                    && counterChanged.CounterId == "spirits"
                    && counterChanged.Reason == SpiritChangeReason.Shattered
                    && counterChanged.TargetId.Equals(target))
                {
                    return true;
                }
            }

            return false;
        }

        internal IReadOnlyList<SpiritShatterArcVisual> AsceticShatterArcs => _asceticShatterArcs;

        internal int AsceticFlashCount => _asceticFlashes.Count;

        internal IReadOnlyList<FlashAfterImageVisual> AsceticFlashes => _asceticFlashes;

        internal int AsceticNirvanaReleaseCount => _asceticNirvanaReleases.Count;

        internal IReadOnlyList<NirvanaReleaseVisual> AsceticNirvanaReleases => _asceticNirvanaReleases;

        /// <summary>
        /// Incremented every time a <c>nirvanasJudgment</c> burst actually sends a
        /// camera impulse — a test seam, never read by gameplay.
        /// </summary>
        internal int AsceticImpulseCount { get; private set; }

        /// <summary>
        /// Optional camera-impulse sink; when null the impulse goes straight to
        /// <see cref="cameraRig"/>. Tests substitute their own capture delegate.
        /// </summary>
        internal System.Action<float, float, UnityEngine.Vector3> AsceticImpulseSink;

        private void SendNirvanaImpulse(UnityEngine.Vector3 point)
        {
            // Counted before delivery, so the count also rises when there is neither a sink nor a
            // camera rig.
            AsceticImpulseCount++;
            if (AsceticImpulseSink != null)
            {
                // Uses the same strength, duration and point as the rig call below; a sink, when
                // set, replaces the rig entirely.
                AsceticImpulseSink(0.18f, 0.25f, point);
                return;
            }

            if (cameraRig != null)
            {
                // With neither a sink nor a rig, the impulse is counted but goes nowhere.
                cameraRig.AddImpulse(0.18f, 0.25f, point);
            }
        }

        internal int CantorBurstCount => _cantorBursts.Count;

        internal IReadOnlyList<CantorBurstVisual> CantorBursts => _cantorBursts;

        /// <summary>
        /// Count of live Templar one-shot visuals (sweeping blow + trash talk). Neither
        /// Templar skill is in <c>_active</c>, so <see cref="ActiveVisualCount"/> does not
        /// include them.
        /// </summary>
        internal int TemplarActiveVisualCount => _templarSweepingBlowVisuals.Count + _templarTrashTalkVisuals.Count;

        internal int TemplarTrashTalkCount => _templarTrashTalkVisuals.Count;
        internal TrashTalkShoutVisual TemplarTrashTalk(int index) => _templarTrashTalkVisuals[index];
        internal int TemplarSweepingBlowCount => _templarSweepingBlowVisuals.Count;
        internal SweepingBlowVisual TemplarSweepingBlow(int index) => _templarSweepingBlowVisuals[index];

        /// <summary>
        /// Same ground recovery as ArcanistFoot: world y minus heightAboveGround.
        /// </summary>
        private Vector3 TemplarFoot(Vector3 world) => world - Vector3.up * heightAboveGround;

        /// <summary>
        /// Terrain-height-aware cell-center-to-world conversion: cells sit at their
        /// sampled terrain height, never <c>0f</c> while a source is subscribed.
        /// </summary>
        private Vector3 TemplarCellFoot(Cell cell) => GridWorldMapping.CellCenterToWorld(
            cell,
            _subscribedSource != null ? _subscribedSource.SampleTerrainHeight(cell) : 0f);

        private void SpawnTemplarSweepingBlow(CastCompletedEvent completed)
        {
            // DispatchTemplar has already returned for targetless casts.
            var targetId = completed.TargetId.Value;
            if (!TryGetWorldPoint(completed.CasterId, out var casterWorld)
                || !TryGetWorldPoint(targetId, out var targetWorld))
            {
                return;
            }

            // Correlate scans _batch for splash victims, collided ids, the push move and the
            // target cell of this caster and target.
            SweepingBlowOutcome outcome = SweepingBlowPhases.Correlate(_batch, completed.CasterId, targetId);

            List<Vector3> splashFeet = new List<Vector3>();
            List<EntityId> splashIds = new List<EntityId>();

            // Splash victims first, then any collided ids not already listed.
            List<EntityId> splashOrder = new List<EntityId>(outcome.SplashVictims);
            // The Contains check keeps each id once. An id that is both a victim and collided
            // keeps its place among the victims.
            foreach (EntityId collided in outcome.SplashCollided)
            {
                if (!splashOrder.Contains(collided))
                {
                    splashOrder.Add(collided);
                }
            }

            // Ids without a resolvable position are dropped from both lists together, so
            // splashIds[k] and splashFeet[k] stay paired.
            foreach (EntityId id in splashOrder)
            {
                if (TryGetWorldPoint(id, out var point))
                {
                    splashIds.Add(id);
                    splashFeet.Add(TemplarFoot(point));
                }
            }

            // Without a target cell in the batch, the cast-frame cell comes from the
            // live session snapshot.
            Cell targetCell;
            if (!outcome.HasTargetCell)
            {
                // Falls back to a default Cell when there is no source or no snapshot for the
                // target.
                targetCell = _subscribedSource is { } source && source.TryGetEntitySnapshot(targetId, out EntitySnapshot targetSnapshot)
                    ? targetSnapshot.CurrentCell
                    : default;
            }
            else
            {
                targetCell = outcome.TargetCell;
            }

            // Push endpoints are cell centres at terrain height, or default when nothing was
            // pushed. The surface-top lambda reads _subscribedSource when called, so it returns 0
            // once no source is subscribed.
            var visual = new SweepingBlowVisual(
                transform,
                TemplarFoot(casterWorld),
                TemplarFoot(targetWorld),
                outcome,
                splashFeet,
                outcome.Pushed ? TemplarCellFoot(outcome.PushFrom) : default,
                outcome.Pushed ? TemplarCellFoot(outcome.PushTo) : default,
                targetCell,
                c => _subscribedSource != null ? _subscribedSource.SampleSurfaceTop(c) : 0f,
                BillboardRotation(),
                splashIds);

            // The target id is stored at the same index so AdvanceTemplar can keep re-aiming the
            // blow.
            _templarSweepingBlowVisuals.Add(visual);
            _templarSweepingBlowTargets.Add(targetId);
        }

        private void SpawnTemplarTrashTalk(CastCompletedEvent completed)
        {
            var targetId = completed.TargetId.Value;
            if (!TryGetWorldPoint(completed.CasterId, out var casterWorld)
                || !TryGetWorldPoint(targetId, out var targetWorld))
            {
                return;
            }

            // Trash talk reuses the Arcanist batch correlation, but only for its interrupt fact.
            bool interrupted = ArcanistBatchCorrelation.For(_batch, completed.SkillId, completed.CasterId, targetId).TargetInterrupted;
            Vector3 targetFoot = TemplarFoot(targetWorld);

            // The caster and target height scales are read from asceticRigLookup when the shout is
            // created.
            var visual = new TrashTalkShoutVisual(
                transform,
                TemplarFoot(casterWorld),
                targetFoot,
                interrupted,
                BillboardRotation(),
                UnitRigLookup.HeightScaleOf(asceticRigLookup, completed.CasterId),
                UnitRigLookup.HeightScaleOf(asceticRigLookup, targetId));
            _templarTrashTalkVisuals.Add(visual);
            _templarTrashTalkTargets.Add(targetId);

            // Same shared cast-bar-break path Arcanist's SpawnArcanistSilencingWord uses.
            if (!interrupted)
            {
                return;
            }

            // A fixed 0.2 s delay, unlike silencing word, which waits for its own travel time.
            ArcanistPlayCastBarBreak(targetId, ArcanistLastCastProgress(targetId), targetFoot, 0.2f);
        }

        private void AdvanceTemplarTrashTalk(float dt, Quaternion cam)
        {
            for (int i = _templarTrashTalkVisuals.Count - 1; i >= 0; i--)
            {
                TrashTalkShoutVisual visual = _templarTrashTalkVisuals[i];
                if (TryGetWorldPoint(_templarTrashTalkTargets[i], out var currentTarget))
                {
                    // The target's height scale is re-read each frame along with its foot.
                    visual.SetTargetFoot(TemplarFoot(currentTarget), UnitRigLookup.HeightScaleOf(asceticRigLookup, _templarTrashTalkTargets[i]));
                }

                visual.Advance(dt, cam);
                if (!visual.Finished)
                {
                    continue;
                }

                visual.Destroy();
                _templarTrashTalkVisuals.RemoveAt(i);
                _templarTrashTalkTargets.RemoveAt(i);
            }
        }

        private bool IsLive(string skillId)
        {
            // A null or empty allowlist lets every skill through.
            return onlySkillIds == null || onlySkillIds.Count == 0 || onlySkillIds.Contains(skillId);
        }

        private void HandleEventAscetic(ISimEvent evt, ref bool handled)
        {
            // Only teleports made by a flash skill are handled here. Every other event goes on to
            // the cast-completion and reset checks.
            if (!(evt is TeleportedEvent teleported) || !VfxHitVisibility.IsFlash(teleported.SkillId))
            {
                return;
            }

            // handled is set before the allowlist and source checks, so a filtered flash teleport
            // is still consumed.
            handled = true;
            if (!IsLive(teleported.SkillId))
            {
                return;
            }

            IVfxEventSource source = _subscribedSource;
            if (source == null)
            {
                return;
            }

            // The after-image is built from the teleport's From and To cells, with null for the
            // last constructor argument.
            var flash = new FlashAfterImageVisual(transform, source, asceticRigLookup, teleported.EntityId, teleported.From, teleported.To, null);
            flash.Place(BillboardRotation());
            _asceticFlashes.Add(flash);
        }

        private void DispatchArcanist(CastCompletedEvent completed, ref bool handled)
        {
            // Every Arcanist skill needs a target. A targetless cast leaves handled false and
            // moves on to the later lanes.
            if (!completed.TargetId.HasValue)
            {
                return;
            }

            // Each branch matches one exact skill id; any other id leaves handled unchanged.
            if (completed.SkillId == "decoherence")
            {
                handled = true;
                SpawnArcanistDecoherence(completed);
                return;
            }

            if (completed.SkillId == "silencingWord")
            {
                handled = true;
                SpawnArcanistSilencingWord(completed);
                return;
            }

            if (completed.SkillId == "manaSwap")
            {
                handled = true;
                SpawnArcanistManaSwap(completed);
                return;
            }

            if (completed.SkillId == "manaBurn")
            {
                handled = true;
                SpawnArcanistManaBurn(completed);
                return;
            }

            if (completed.SkillId == "fossilize")
            {
                handled = true;
                SpawnArcanistFossilize(completed);
            }
        }

        private void DispatchTemplar(CastCompletedEvent completed, ref bool handled)
        {
            if (!completed.TargetId.HasValue)
            {
                return;
            }

            // Same exact-id matching as the Arcanist lane, for the two Templar skills.
            if (completed.SkillId == "sweepingBlow")
            {
                handled = true;
                SpawnTemplarSweepingBlow(completed);
                return;
            }

            if (completed.SkillId == "trashTalk")
            {
                handled = true;
                SpawnTemplarTrashTalk(completed);
            }
        }

        private void DispatchCantor(CastCompletedEvent completed, ref bool handled)
        {
            // Only skills that have a burst recipe belong to this lane.
            if (!CantorBurstRecipes.TryGet(completed.SkillId, out var recipe))
            {
                return;
            }
            // handled is set before the fizzle and source checks, so a recognised cantor skill
            // never reaches the built-in visuals.
            handled = true;

            // A fizzled cantor cast never draws the shield/mark/haste feedback, or it
            // would visibly play the attach cue with no matching gameplay change.
            if (completed.Fizzled)
            {
                return;
            }

            IVfxEventSource source = _subscribedSource;
            if (source == null)
            {
                return;
            }

            // Defensive fallback to the caster itself if no target is set.
            EntityId targetId = completed.TargetId ?? completed.CasterId;

            // sanctifiedShield fires once per group member — the caster's own copy draws
            // nothing here.
            if (recipe.SkillId == "sanctifiedShield" && targetId.Equals(completed.CasterId))
            {
                return;
            }

            // Slow stripping is checked only for divineHaste; every other recipe passes false.
            bool speedStripped = recipe.SkillId == "divineHaste"
                && CantorBurstRecipes.SlowStripped(_batch, targetId);
            var visual = new CantorBurstVisual(transform, recipe, source, completed.CasterId, targetId, speedStripped);
            // Placed once at spawn with the current camera rotation; AdvanceCantor moves it on
            // from there.
            visual.Place(BillboardRotation());
            _cantorBursts.Add(visual);
        }

        private void DispatchAscetic(CastCompletedEvent completed, ref bool handled)
        {
            // A fizzled or dead/confused caster must never present a release for an
            // action the gameplay lane rejects.
            if (completed.SkillId == "nirvanasJudgment")
            {
                handled = true;
                // handled stays true on these early returns, so the release never falls through to
                // a generic visual.
                if (completed.Fizzled || !completed.TargetId.HasValue || _subscribedSource == null)
                {
                    return;
                }

                // Resolve reads _batch to get the release centre and whether the release hit.
                NirvanaReleasePhases.Outcome outcome = NirvanaReleasePhases.Resolve(_batch, completed.CasterId, completed.TargetId.Value);
                var visual = new NirvanaReleaseVisual(transform, _subscribedSource, completed.CasterId, outcome.Center, outcome.Hit);
                visual.Place(BillboardRotation());
                _asceticNirvanaReleases.Add(visual);
                return;
            }

            // Any skill other than the two Ascetic ids leaves handled unchanged.
            if (completed.SkillId != "spiritShatter")
            {
                return;
            }

            handled = true;
            if (completed.Fizzled || !completed.TargetId.HasValue)
            {
                return;
            }

            IVfxEventSource source = _subscribedSource;
            if (source == null)
            {
                return;
            }

            EntityId targetId = completed.TargetId.Value;
            // If this batch has no spirits-shatter event for the target, the arc draws in its
            // bubble-only form.
            bool bubbleOnly = !AsceticBatchShattersSpirits(_batch, targetId);
            var visualS = new SpiritShatterArcVisual(transform, source, completed.CasterId, targetId, bubbleOnly);
            visualS.Place(BillboardRotation());
            _asceticShatterArcs.Add(visualS);
        }

        private void AdvanceArcanist(float dt)
        {
            // Cast progress is sampled every frame, whether or not any Arcanist visual is live.
            PollArcanistCastProgress(dt);
            UnityEngine.Quaternion cam = BillboardRotation();
            AdvanceArcanistSilencingWord(dt, cam);
            // Bar breaks advance right after silencing words and use the same camera rotation.
            _arcanistBarBreaks?.Advance(dt, cam);
            AdvanceArcanistManaSwap(dt, cam);
            AdvanceArcanistManaBurn(dt, cam);
            AdvanceArcanistFossilize(dt, cam);
            // This early exit covers only decoherence; the other Arcanist lists have already
            // advanced above.
            if (_arcanistDecoherenceVisuals.Count == 0)
            {
                return;
            }

            for (int i = _arcanistDecoherenceVisuals.Count - 1; i >= 0; i--)
            {
                ArcanistDecoherenceVisual visual = _arcanistDecoherenceVisuals[i];
                if (TryGetWorldPoint(_arcanistDecoherenceTargets[i], out var currentTarget))
                {
                    // Decoherence follows the target's current foot like the other single-target
                    // Arcanist visuals.
                    visual.SetTargetFoot(ArcanistFoot(currentTarget));
                }

                visual.Advance(dt, cam);
                if (!visual.Finished)
                {
                    continue;
                }

                visual.Destroy();
                _arcanistDecoherenceVisuals.RemoveAt(i);
                _arcanistDecoherenceTargets.RemoveAt(i);
            }
        }

        private void AdvanceTemplar(float dt)
        {
            // The trash-talk list always advances, and the sweeping-blow loop runs only when that
            // list is non-empty.
            UnityEngine.Quaternion cam = BillboardRotation();
            AdvanceTemplarTrashTalk(dt, cam);
            if (_templarSweepingBlowVisuals.Count == 0)
            {
                return;
            }

            for (int i = _templarSweepingBlowVisuals.Count - 1; i >= 0; i--)
            {
                SweepingBlowVisual visual = _templarSweepingBlowVisuals[i];
                if (TryGetWorldPoint(_templarSweepingBlowTargets[i], out var currentTarget))
                {
                    // Only the target foot is refreshed; splash and push positions stay as
                    // computed at spawn.
                    visual.SetTargetFoot(TemplarFoot(currentTarget));
                }

                visual.Advance(dt, cam);
                if (!visual.Finished)
                {
                    continue;
                }

                visual.Destroy();
                _templarSweepingBlowVisuals.RemoveAt(i);
                _templarSweepingBlowTargets.RemoveAt(i);
            }
        }

        private void AdvanceCantor(float dt)
        {
            if (_cantorBursts.Count == 0)
            {
                return;
            }

            UnityEngine.Quaternion cam = BillboardRotation();
            for (int i = _cantorBursts.Count - 1; i >= 0; i--)
            {
                // Advance returns true while the burst is still playing; false means destroy and
                // remove it.
                if (_cantorBursts[i].Advance(dt, cam))
                {
                    continue;
                }

                _cantorBursts[i].Destroy();
                _cantorBursts.RemoveAt(i);
            }
        }

        private void AdvanceAscetic(float dt)
        {
            // When no Ascetic visual is live, even the camera lookup is skipped.
            if (_asceticShatterArcs.Count == 0 && _asceticFlashes.Count == 0 && _asceticNirvanaReleases.Count == 0)
            {
                return;
            }

            UnityEngine.Quaternion cam = BillboardRotation();
            for (int i = _asceticNirvanaReleases.Count - 1; i >= 0; i--)
            {
                NirvanaReleaseVisual visual = _asceticNirvanaReleases[i];
                bool active = visual.Advance(dt, cam);
                // The impulse check comes before the active test, so an impulse that becomes due
                // on a visual's final frame is still sent. ImpulseSent limits it to one per
                // release.
                if (visual.HitReached && !visual.ImpulseSent)
                {
                    visual.ImpulseSent = true;
                    SendNirvanaImpulse(visual.LastCenterFoot);
                }

                if (active)
                {
                    continue;
                }

                visual.Destroy();
                _asceticNirvanaReleases.RemoveAt(i);
            }

            for (int i = _asceticFlashes.Count - 1; i >= 0; i--)
            {
                // Same contract as the cantor bursts: false from Advance ends the after-image.
                if (_asceticFlashes[i].Advance(dt, cam))
                {
                    continue;
                }

                _asceticFlashes[i].Destroy();
                _asceticFlashes.RemoveAt(i);
            }

            for (int i = _asceticShatterArcs.Count - 1; i >= 0; i--)
            {
                if (_asceticShatterArcs[i].Advance(dt, cam))
                {
                    continue;
                }

                _asceticShatterArcs[i].Destroy();
                _asceticShatterArcs.RemoveAt(i);
            }
        }

        private void ClearArcanist()
        {
            // Each visual is destroyed before its list is cleared, and the parallel id lists are
            // cleared with it.
            foreach (ArcanistDecoherenceVisual visual in _arcanistDecoherenceVisuals)
            {
                visual.Destroy();
            }

            _arcanistDecoherenceVisuals.Clear();
            _arcanistDecoherenceTargets.Clear();

            foreach (ArcanistSilencingWordVisual visual in _arcanistSilencingWordVisuals)
            {
                visual.Destroy();
            }

            _arcanistSilencingWordVisuals.Clear();
            _arcanistSilencingWordTargets.Clear();
            // Bar breaks are cleared here even when trash talk started them, because both share
            // this one player.
            _arcanistBarBreaks?.Clear();

            foreach (ArcanistManaSwapVisual visual in _arcanistManaSwapVisuals)
            {
                visual.Destroy();
            }

            _arcanistManaSwapVisuals.Clear();
            _arcanistManaSwapCasters.Clear();
            _arcanistManaSwapTargets.Clear();

            foreach (ArcanistManaBurnVisual visual in _arcanistManaBurnVisuals)
            {
                visual.Destroy();
            }

            _arcanistManaBurnVisuals.Clear();
            _arcanistManaBurnCasters.Clear();
            _arcanistManaBurnTargets.Clear();

            foreach (ArcanistFossilizeShotVisual visual in _arcanistFossilizeVisuals)
            {
                visual.Destroy();
            }

            _arcanistFossilizeVisuals.Clear();
            _arcanistFossilizeTargets.Clear();
            // Cast samples are dropped too, so a break right after a reset falls back to a half
            // bar until new samples arrive.
            _arcanistLastCastProgress.Clear();
        }

        private void ClearTemplar()
        {
            // Destroys every Templar visual before clearing its lists and target ids.
            foreach (SweepingBlowVisual visual in _templarSweepingBlowVisuals)
            {
                visual.Destroy();
            }

            _templarSweepingBlowVisuals.Clear();
            _templarSweepingBlowTargets.Clear();

            foreach (TrashTalkShoutVisual visual in _templarTrashTalkVisuals)
            {
                visual.Destroy();
            }

            _templarTrashTalkVisuals.Clear();
            _templarTrashTalkTargets.Clear();
        }

        private void ClearCantor()
        {
            // Destroys every cantor burst before the list is cleared.
            foreach (CantorBurstVisual visual in _cantorBursts)
            {
                visual.Destroy();
            }

            _cantorBursts.Clear();
        }

        private void ClearAscetic()
        {
            // Destroys every live Ascetic visual before each list is cleared.
            foreach (NirvanaReleaseVisual visual in _asceticNirvanaReleases)
            {
                visual.Destroy();
            }

            _asceticNirvanaReleases.Clear();

            foreach (SpiritShatterArcVisual visual in _asceticShatterArcs)
            {
                visual.Destroy();
            }

            _asceticShatterArcs.Clear();

            foreach (FlashAfterImageVisual visual in _asceticFlashes)
            {
                visual.Destroy();
            }

            _asceticFlashes.Clear();
        }

        private IVfxEventSource ResolveSource()
        {
            // The gallery source wins whenever assigned; otherwise simulationRunner is returned,
            // which may itself be null.
            if (galleryEventSource != null)
            {
                return galleryEventSource;
            }

            return simulationRunner;
        }

        /// <summary>
        /// Moves <paramref name="handleEvents"/> from <paramref name="subscribed"/> to <paramref name="resolved"/>
        /// when they differ. The old subscription is removed before the new one is added, so the
        /// handler is never attached to two sources.
        /// </summary>
        internal static void Resubscribe(ref IVfxEventSource subscribed, IVfxEventSource resolved, System.Action<IReadOnlyList<ISimEvent>> handleEvents)
        {
            // The comparison is by reference, so repeated calls with the same source do nothing
            // and per-frame calls do not stack handlers.
            if (!ReferenceEquals(resolved, subscribed))
            {
                if (subscribed != null)
                {
                    subscribed.EventsDrained -= handleEvents;
                }

                subscribed = resolved;
                // A null resolved source just leaves the handler detached.
                if (subscribed != null)
                {
                    subscribed.EventsDrained += handleEvents;
                }
            }
        }

        public static void NoteClassPresent(string classId)
        {
            // Null or empty ids are ignored, and duplicates collapse in the set. The set is
            // static, so notes from any caller land in one shared set.
            if (!string.IsNullOrEmpty(classId))
            {
                PresentClasses.Add(classId);
            }
        }

        private void Start()
        {
            // Clearing the static set here means classes noted before Start are not prewarmed.
            PresentClasses.Clear();
            // Prewarming is on only when the allowlist is non-empty.
            _prewarmPresentClasses = onlySkillIds != null && onlySkillIds.Count > 0;
        }

        private void PrewarmClass(string classId)
        {
            // The stopwatch times only the enqueue call; the log also shows how many files the
            // queue still has pending.
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            PrewarmClassArt(classId);
            UnityEngine.Debug.Log($"HitVisualsController: queued {classId} VFX art for prewarm in {sw.ElapsedMilliseconds} ms ({VfxPrewarmQueue.PendingCount} files pending)");
        }
        private void PrewarmClassArt(string classId) => ClassVfxPrewarm.Enqueue(classId);

        private void OnDisable()
        {
            // The flag is static, so it is reset on disable as well as on destroy, which stops it
            // staying set while this controller is inactive.
            DebugHideFrostBurst = false;
        }

        private void OnDestroy()
        {
            // The diagnostics switch never outlives this controller.
            DebugHideFrostBurst = false;

            // Detaches the handler from whichever source it was last attached to.
            if (_subscribedSource != null)
            {
                _subscribedSource.EventsDrained -= HandleEvents;
            }
        }

        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            // Batch-scoped context so per-event helpers can see every sibling event in
            // the same drained batch without threading the list through every
            // dispatch signature.
            _batch = events;
            // finally clears _batch even if a handler throws, so no later call sees a stale batch.
            try
            {
                HandleEventsBatch(events);
            }
            finally
            {
                _batch = null;
            }
        }

        private void HandleEventsBatch(IReadOnlyList<ISimEvent> events)
        {
            foreach (ISimEvent evt in events)
            {
                // Flash teleports are checked first; a consumed event skips the cast-completion
                // and reset checks.
                bool ascHandled = false;
                HandleEventAscetic(evt, ref ascHandled);
                if (ascHandled)
                {
                    continue;
                }
                // Each event reaches at most one branch: flash teleport, cast completion or world
                // reset.
                if (evt is CastCompletedEvent completed)
                {
                    Dispatch(completed);
                    continue;
                }

                // A world reset supersedes every live one-shot visual.
                if (evt is WorldResetEvent)
                {
                    // ClearAll destroys the built-in and class-lane visuals. Later events in the
                    // same batch can still spawn new ones.
                    ClearAll();
                }
            }
        }

        private void Dispatch(CastCompletedEvent completed)
        {
            // A fizzled cast never draws any hit presentation.
            if (completed.Fizzled)
            {
                return;
            }

            // The skill id drives every routing decision below.
            string skillId = completed.SkillId;

            // A non-empty onlySkillIds allowlist gates every lane, the class lanes included.
            if (onlySkillIds.Count > 0 && !onlySkillIds.Contains(skillId))
            {
                return;
            }

            // All four lanes run in order, and each sets handled only for ids it recognises. A
            // true handled skips the built-in visuals below.
            bool handled = false;
            DispatchArcanist(completed, ref handled);
            DispatchTemplar(completed, ref handled);
            DispatchCantor(completed, ref handled);
            DispatchAscetic(completed, ref handled);
            if (handled)
            {
                return;
            }

            // Flash skills draw through their teleport event in HandleEventAscetic, so their cast
            // completion draws nothing here.
            if (VfxHitVisibility.IsFlash(skillId))
            {
                return;
            }

            // Every built-in visual below needs a target.
            if (!completed.TargetId.HasValue)
            {
                return;
            }

            // Spellbolt skills get the element volley rather than a profile-driven projectile.
            if (VfxHitVisibility.IsSpellbolt(skillId))
            {
                SpawnSpellboltVolley(completed.CasterId, completed.TargetId.Value, skillId);
                return;
            }

            // frostlock has its own shard, burst and mist visual and never reaches the projectile
            // path.
            if (skillId == "frostlock")
            {
                SpawnFrostlockShot(completed.CasterId, completed.TargetId.Value);
                return;
            }

            // A projectile skill without a profile draws nothing; it does not fall back to a
            // burst.
            if (VfxHitVisibility.IsProjectileSkill(skillId))
            {
                if (TryResolveProfile(skillId, out var projectileProfile))
                {
                    SpawnProjectile(completed.CasterId, completed.TargetId.Value, skillId, projectileProfile);
                }

                return;
            }

            // Instant bursts appear at the target's current world point. A missing position or
            // profile skips the burst.
            if (VfxHitVisibility.IsInstantBurstSkill(skillId) && TryGetWorldPoint(completed.TargetId.Value, out var point)
                && TryResolveProfile(skillId, out var burstProfile))
            {
                SpawnBurst(point, skillId, burstProfile);
            }
        }

        private bool TryResolveProfile(string skillId, out VfxHitVisibility.HitVisualProfile profile)
        {
            // Spellbolt profiles are built from the element, so they always resolve; other skills
            // need an entry in Profiles.
            if (VfxHitVisibility.IsSpellbolt(skillId))
            {
                profile = VfxHitVisibility.ProfileForSpellbolt(ResolveCastElement(skillId));
                return true;
            }

            return VfxHitVisibility.Profiles.TryGetValue(skillId, out profile);
        }

        private string ResolveCastElement(string skillId)
        {
            // Rebuild lazily whenever a new table was swapped in — see
            // _lastCastElementEntries' own doc comment.
            if (!ReferenceEquals(_lastCastElementEntries, castElementEntries))
            {
                _lastCastElementEntries = castElementEntries;
                _castElementLookup = VfxSkillElementPairs.ToDictionary(castElementEntries);
            }

            // Skills missing from the table resolve to neutral.
            return _castElementLookup.TryGetValue(skillId, out string element) ? element : "neutral";
        }

        private bool TryGetWorldPoint(EntityId id, out Vector3 world)
        {
            // Reads the subscribed source rather than ResolveSource, so a newly assigned source is
            // used only after LateUpdate has resubscribed.
            IVfxEventSource source = _subscribedSource;
            if (source == null)
            {
                world = default;
                return false;
            }

            // The render position is preferred, and the snapshot position is the fallback. Both
            // are lifted to terrain height plus heightAboveGround; terrain 1.5 gives y 2.2 with
            // the default 0.7.
            if (source.TryGetRenderPosition(id, out Vec2 cellPosition))
            {
                world = GridWorldMapping.CellPositionToWorld(cellPosition, source.SampleTerrainHeight(cellPosition) + heightAboveGround);
                return true;
            }

            if (source.TryGetEntitySnapshot(id, out EntitySnapshot snapshot))
            {
                world = GridWorldMapping.CellPositionToWorld(snapshot.Position, source.SampleTerrainHeight(snapshot.Position) + heightAboveGround);
                return true;
            }

            world = default;
            return false;
        }

        private void SpawnProjectile(EntityId casterId, EntityId targetId, string skillId, VfxHitVisibility.HitVisualProfile profile)
        {
            // Without both points there is no flight path, so nothing is spawned.
            if (!TryGetWorldPoint(casterId, out var start) || !TryGetWorldPoint(targetId, out var end))
            {
                return;
            }

            // The projectile reuses the existing asset-backed overlay materials only —
            // never a debug cube, never a new shader.
            Material material = VfxStatusArt.GetOverlayMaterial(profile.Additive ? VfxStatusArt.ArtBlendKind.Additive : VfxStatusArt.ArtBlendKind.Alpha);

            // The root is parented without keeping world position, then moved to the caster's
            // world point.
            GameObject root = new GameObject("Projectile_" + skillId);
            root.transform.SetParent(transform, false);
            root.transform.position = start;

            // The disc colour is brightness-capped the same way as procedural bursts.
            SpriteRenderer sprite = GroundFootprintMarker.CreateUnrotatedWithSprite("Bolt", root.transform, SoftDiscSprite.GetShared(), CapProceduralAlpha(profile.Color), material);
            // Example: SizeScale 2 gives 1 × 2 × 0.55 = 1.1 cells.
            float size = BaseBurstSizeCells * profile.SizeScale * projectileSizeFraction;
            sprite.transform.localScale = Vector3.one * size;

            _active.Add(new ProjectileVisual
            {
                Root = root,
                Transform = root.transform,
                Start = start,
                End = end,
                SkillId = skillId,
                Profile = profile
            });
        }

        private void SpawnBurst(Vector3 position, string skillId, VfxHitVisibility.HitVisualProfile profile)
        {
            // A profile carrying real RO source-frame PNGs draws those; any other
            // profile keeps the procedural soft-disc burst.
            Material material = VfxStatusArt.GetOverlayMaterial(profile.Additive ? VfxStatusArt.ArtBlendKind.Additive : VfxStatusArt.ArtBlendKind.Alpha);

            // Burst roots are parented under this controller, so world resets and teardown reach
            // them.
            GameObject root = new GameObject("Burst_" + skillId);
            root.transform.SetParent(transform, false);
            root.transform.position = position;

            // Used only on the procedural path; the flipbook path computes the same product into
            // peakScale.
            float baseSize = BaseBurstSizeCells * profile.SizeScale;
            // Procedural bursts are capped at ProceduralBrightnessCap; art-backed
            // bursts stay at a constant white tint.
            Color startColor = profile.Art != null ? Color.white : CapProceduralAlpha(profile.Color);

            // The shared soft disc is the first sprite on both paths. TickBurst swaps in flipbook
            // frames on its first tick.
            SpriteRenderer sprite = GroundFootprintMarker.CreateUnrotatedWithSprite("Disc", root.transform, SoftDiscSprite.GetShared(), startColor, material);
            float peakScale;
            float durationSeconds;
            IReadOnlyList<double> frameDelaysSeconds = null;
            Vector2 pivot = new Vector2(0.5f, 0.5f);
            if (profile.Art != null)
            {
                // Frames are spaced evenly: 600 ms over 6 frames gives 0.1 s per frame and a 0.6 s
                // lifetime.
                double framePeriod = profile.Art.TotalDurationMs / 1000.0 / profile.Art.FramePaths.Length;
                frameDelaysSeconds = VfxStrPlaybackClock.UniformFrameDelays(profile.Art.FramePaths.Length, framePeriod);
                durationSeconds = (float)(profile.Art.TotalDurationMs / 1000.0);
                // Multi-frame flipbooks scale up by their content fraction so the
                // packed frames' own padding does not shrink the visible mark.
                peakScale = BaseBurstSizeCells * profile.SizeScale;
                if (profile.Art.FramePaths.Length > 1)
                {
                    RoStrContentGeometry.Geometry geometry = RoStrContentGeometry.ForFlipbook(
                        profile.Art.ExtractionFolder, profile.Art.FramePaths);
                    // A content fraction of 0.5 doubles the scale, so the visible content keeps
                    // its intended size.
                    peakScale /= geometry.ContentFraction;
                    pivot = geometry.Pivot;
                }

                sprite.transform.localScale = Vector3.one * peakScale;
            }
            else
            {
                // With the defaults this is 0.12 + 0.28 = 0.40 s.
                durationSeconds = burstPeakSeconds + burstFadeSeconds;
                peakScale = baseSize;
                // Starts at 35% of peak, e.g. 0.35 cells for SizeScale 1.
                sprite.transform.localScale = Vector3.one * (baseSize * burstStartScaleFraction);
            }

            _active.Add(new BurstVisual
            {
                Root = root,
                Sprite = sprite,
                PeakScale = peakScale,
                Profile = profile,
                DurationSeconds = durationSeconds,
                FrameDelaysSeconds = frameDelaysSeconds,
                Pivot = pivot
            });
        }

        private static Color CapProceduralAlpha(Color color)
        {
            // Scales only RGB, and only when the brightest channel exceeds the cap. Hue is kept
            // and alpha is untouched.
            float maxChannel = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            if (maxChannel > ProceduralBrightnessCap)
            {
                // Example: (1.0, 0.5, 0.2) has its brightest channel at 1.0, so it scales by 0.6
                // to (0.6, 0.3, 0.12).
                float scale = ProceduralBrightnessCap / maxChannel;
                color.r *= scale;
                color.g *= scale;
                color.b *= scale;
            }

            return color;
        }

        private void LateUpdate()
        {
            // The source is resolved every frame because galleryEventSource and simulationRunner
            // can be assigned or swapped at runtime.
            Resubscribe(ref _subscribedSource, ResolveSource(), HandleEvents);

            // The count check skips the scan once every noted class has been queued.
            if (_prewarmPresentClasses && PresentClasses.Count != _prewarmedClasses.Count)
            {
                foreach (string classId in PresentClasses)
                {
                    // Add returns false for a class that is already queued.
                    if (!_prewarmedClasses.Add(classId))
                    {
                        continue;
                    }

                    // One class's queue + warmup per LateUpdate frame instead of all
                    // back to back; the next frame picks up whichever class is still
                    // pending.
                    PrewarmClass(classId);
                    // Stopping after the first new class limits the work to one class per frame.
                    break;
                }
            }

            // Incremental upload for every already-queued class that has not
            // finished yet.
            if (_prewarmPresentClasses)
            {
                // The queue is pumped every frame while prewarming is on, even after every class
                // is queued.
                VfxPrewarmQueue.Pump();
            }

            // Visuals advance after the resubscribe, so they read positions from the current
            // source.
            Advance(Time.deltaTime);
        }

        internal void DebugHandleEvents(IVfxEventSource source, IReadOnlyList<ISimEvent> events)
        {
            // Sets the source directly without attaching to EventsDrained, so this batch resolves
            // positions against the given source.
            _subscribedSource = source;
            HandleEvents(events);
        }

        /// <summary>
        /// Counts only the built-in visuals in _active.
        /// </summary>
        internal int ActiveVisualCount => _active.Count;

        internal void Advance(float dt)
        {
            // Built-in visuals advance first, then the Arcanist, Templar, Cantor and Ascetic
            // lanes, each over its own lists.
            AdvanceBuiltIn(dt);
            AdvanceArcanist(dt);
            AdvanceTemplar(dt);
            AdvanceCantor(dt);
            AdvanceAscetic(dt);
        }

        // Invariant: a fixed-duration one-shot — never a fade-extended or persistent
        // pose. Each visual's fixed RO flipbook durations (or the procedural
        // burst/projectile durations) bound its whole lifetime.
        private void AdvanceBuiltIn(float dt)
        {
            if (_active.Count == 0)
            {
                return;
            }

            // Built-in visuals use a yaw-only rotation about the vertical axis, or identity when
            // the rig is missing or not ready.
            UnityEngine.Quaternion cam = cameraRig != null && cameraRig.IsReady
                ? UnityEngine.Quaternion.Euler(0f, cameraRig.YawDegrees, 0f)
                : UnityEngine.Quaternion.identity;

            for (int i = _active.Count - 1; i >= 0; i--)
            {
                ActiveVisual active = _active[i];
                // Elapsed grows before the tick, so the first drawn frame after spawn already
                // includes one frame of time.
                active.Elapsed += dt;

                if (active is BurstVisual burstVisual)
                {
                    TickBurst(burstVisual, cam);
                    // The burst is ticked once more on its final frame before it is removed.
                    if (active.Elapsed >= burstVisual.DurationSeconds)
                    {
                        RemoveAt(i);
                    }

                    continue;
                }

                if (active is ProjectileVisual projectile)
                {
                    // Projectiles remove themselves inside TickProjectile, which is why it
                    // receives the index.
                    TickProjectile(projectile, cam, i);
                    continue;
                }

                if (active is VolleyVisual volley)
                {
                    TickVolley(volley);
                    // The volley lives for TotalSeconds, regardless of when each bolt finishes.
                    if (active.Elapsed >= SpellboltVolleyLayout.TotalSeconds)
                    {
                        RemoveAt(i);
                    }

                    continue;
                }

                if (active is FrostShotVisual frostShot)
                {
                    TickFrostShot(frostShot);
                    // Frost-shot lifetime is the travel time plus the longer of the burst and mist
                    // windows after impact.
                    if (active.Elapsed >= FrostlockShotPhases.TravelSeconds + Mathf.Max(FrostlockShotPhases.BurstEndSeconds, FrostlockShotPhases.MistSeconds))
                    {
                        RemoveAt(i);
                    }
                }
            }
        }

        private UnityEngine.Quaternion BillboardRotation()
        {
            // Camera preference is the rig's camera, then Camera.main, then a fixed 45° downward
            // pitch with no yaw.
            UnityEngine.Camera cam = cameraRig != null && cameraRig.rig != null
                ? cameraRig.rig
                : UnityEngine.Camera.main;
            return cam != null ? cam.transform.rotation : UnityEngine.Quaternion.Euler(45f, 0f, 0f);
        }

        /// <summary>
        /// The element one volley release should use: live cast-pair facts first;
        /// the namespaced <c>spellbolt.&lt;element&gt;</c> suffix is only a fallback.
        /// </summary>
        private string ResolveVolleyElement(string skillId)
        {
            string resolved = ResolveCastElement(skillId);
            // Only the four volley elements are accepted from the table. Neutral or any other
            // value falls back to the id suffix.
            if (resolved is "fire" or "water" or "wind" or "earth")
            {
                return resolved;
            }

            // Example: spellbolt.water with no table entry yields water, and an id without a dot
            // yields fire.
            int dot = skillId.LastIndexOf('.');
            return dot >= 0 ? skillId.Substring(dot + 1) : "fire";
        }

        private static string BoltFile(string element)
        {
            // Any element outside the three named cases draws the fire bolt.
            return element switch
            {
                "water" => "bolt_water.png",
                "wind" => "bolt_wind.png",
                "earth" => "bolt_earth.png",
                _ => "bolt_fire.png",
            };
        }

        private static string ImpactFile(string element, int frame)
        {
            // Frame 0 picks the first impact file and any other frame picks the second; unknown
            // elements use the fire pair.
            return element switch
            {
                "water" => frame == 0 ? "impact_water_0.png" : "impact_water_1.png",
                "wind" => frame == 0 ? "impact_wind_0.png" : "impact_wind_1.png",
                "earth" => frame == 0 ? "impact_earth_0.png" : "impact_earth_1.png",
                _ => frame == 0 ? "impact_fire_0.png" : "impact_fire_1.png",
            };
        }

        /// <summary>
        /// One whole volley release: five bolt clips plus an impact per bolt plus
        /// the residue flecks — all parented under one parent GameObject whose lifetime
        /// <see cref="ActiveVisual"/>/<see cref="RemoveAt"/> already manages (one
        /// release = one active entry, never five).
        /// </summary>
        private void SpawnSpellboltVolley(EntityId casterId, EntityId targetId, string skillId)
        {
            if (!TryGetWorldPoint(casterId, out var casterWorld) || !TryGetWorldPoint(targetId, out var targetWorld))
            {
                return;
            }

            string element = ResolveVolleyElement(skillId);
            // Pre-increment, so the first volley is number 1. The number is passed into every
            // arrival point of this volley.
            int volleyIndex = ++_volleyCounter;

            GameObject root = new GameObject("Volley_" + skillId);
            root.transform.SetParent(transform, false);

            var volley = new VolleyVisual
            {
                Root = root,
                Element = element,
                Earth = SpellboltVolleyLayout.IsEarth(element),
                Target = targetWorld,
                FanAxis = SpellboltVolleyLayout.ScreenFanAxis(casterWorld, targetWorld, BillboardRotation()),
                GroundAxis = SpellboltVolleyLayout.FanAxis(casterWorld, targetWorld),
            };

            const string fxNamespace = "spellbolt";

            // Launch and arrival points are fixed here, so the bolts do not follow the units
            // afterwards.
            for (int i = 0; i < SpellboltVolleyLayout.BoltCount; i++)
            {
                volley.Launch[i] = SpellboltVolleyLayout.LaunchPoint(casterWorld, volley.FanAxis, i);
                volley.Arrival[i] = SpellboltVolleyLayout.ArrivalPoint(targetWorld, volley.FanAxis, i, volleyIndex);
                // Every layer is created up front; TickVolley shows or hides each one every tick.
                volley.Bolts[i] = WarlockVfxLayer.Create($"Bolt_{i}", root.transform, fxNamespace, BoltFile(element),
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5, 0f);
                volley.Impact0[i] = WarlockVfxLayer.Create($"Impact0_{i}", root.transform, fxNamespace, ImpactFile(element, 0),
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5, 0f);
                volley.Impact1[i] = WarlockVfxLayer.Create($"Impact1_{i}", root.transform, fxNamespace, ImpactFile(element, 1),
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5, 0f);
            }

            for (int i = 0; i < SpellboltVolleyLayout.FleckCount; i++)
            {
                volley.Flecks[i] = WarlockVfxLayer.Create($"Fleck_{i}", root.transform, fxNamespace, ImpactFile(element, 1),
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5, 0f);
            }

            _active.Add(volley);
            // Ticked once at Elapsed 0, so every layer gets its first placement or Hide right
            // away.
            TickVolley(volley);
        }

        private void TickVolley(VolleyVisual volley)
        {
            var cam = BillboardRotation();
            for (int i = 0; i < SpellboltVolleyLayout.BoltCount; i++)
            {
                // Negative until bolt i's staggered launch time; the bolt is drawn only inside its
                // flight window.
                float sinceLaunch = volley.Elapsed - SpellboltVolleyLayout.LaunchSeconds(i);
                if (sinceLaunch >= 0f && sinceLaunch < SpellboltVolleyLayout.FlightSeconds)
                {
                    float t = sinceLaunch / SpellboltVolleyLayout.FlightSeconds;
                    Vector3 current = SpellboltVolleyLayout.BoltPosition(volley.Launch[i], volley.Arrival[i], t, volley.Earth, volley.FanAxis);
                    // A point 0.05 further along the flight (capped at 1) gives the direction used
                    // for the roll.
                    Vector3 lead = SpellboltVolleyLayout.BoltPosition(volley.Launch[i], volley.Arrival[i], Mathf.Min(1f, t + 0.05f), volley.Earth, volley.FanAxis);
                    float roll = SpellboltVolleyLayout.RollDegrees(lead - current, cam)
                        + SpellboltVolleyLayout.TumbleDegrees(volley.Element, sinceLaunch);
                    volley.Bolts[i].PlaceBillboard(current, cam,
                        SpellboltVolleyLayout.BoltCanvasWidthCells, SpellboltVolleyLayout.BoltCanvasHeightCells,
                        1f, roll);
                }
                else
                {
                    volley.Bolts[i].Hide();
                }

                // Negative while the bolt is in flight; impact frames are chosen from the time
                // since arrival.
                float sinceImpact = sinceLaunch - SpellboltVolleyLayout.FlightSeconds;
                int frame = SpellboltVolleyLayout.ImpactFrame(sinceImpact);
                float cellsTall = SpellboltVolleyLayout.ImpactCanvasCells(sinceImpact);
                float alpha = SpellboltVolleyLayout.ImpactAlpha(sinceImpact);
                // Any frame value other than 0 or 1 hides both impact layers.
                if (frame == 0)
                {
                    volley.Impact0[i].PlaceBillboard(volley.Arrival[i], cam, cellsTall, cellsTall, alpha, 0f);
                }
                else
                {
                    volley.Impact0[i].Hide();
                }

                if (frame == 1)
                {
                    volley.Impact1[i].PlaceBillboard(volley.Arrival[i], cam, cellsTall, cellsTall, alpha, 0f);
                }
                else
                {
                    volley.Impact1[i].Hide();
                }
            }

            // Residue timing starts from the end of the last bolt's impact, not from each bolt's
            // own impact.
            float sinceLastImpactEnd = volley.Elapsed - SpellboltVolleyLayout.LastImpactEndSeconds;
            float residueAlpha = SpellboltVolleyLayout.ResidueAlpha(sinceLastImpactEnd);
            // 10/44.
            float fleckSize = 10f / 44f;
            for (int i = 0; i < SpellboltVolleyLayout.FleckCount; i++)
            {
                // While the residue alpha is zero or below, every fleck stays hidden.
                if (residueAlpha <= 0f)
                {
                    volley.Flecks[i].Hide();
                    continue;
                }

                Vector2 offset = SpellboltVolleyLayout.FleckOffset(i);
                // Flecks sit around the spawn-time target point, offset sideways along the ground
                // axis and raised by the residue rise.
                Vector3 pos = volley.Target + volley.GroundAxis * offset.x + Vector3.up * (offset.y + SpellboltVolleyLayout.ResidueRise(sinceLastImpactEnd));
                volley.Flecks[i].PlaceBillboard(pos, cam, fleckSize, fleckSize, residueAlpha, 0f);
            }
        }

        private void SpawnFrostlockShot(EntityId casterId, EntityId targetId)
        {
            if (!TryGetWorldPoint(casterId, out var casterWorld) || !TryGetWorldPoint(targetId, out var targetWorld))
            {
                return;
            }

            // One root per shot holds all four layers, so RemoveAt tears down the whole shot.
            GameObject root = new GameObject("FrostlockShot");
            root.transform.SetParent(transform, false);

            const string fxNamespace = "frostlock";

            var shot = new FrostShotVisual
            {
                Root = root,
                Start = casterWorld,
                End = targetWorld,
                FootY = targetWorld.y - heightAboveGround,
                Shard = WarlockVfxLayer.Create("Shard", root.transform, fxNamespace, "ice_shard.png", WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5, 0f),
                Burst0 = WarlockVfxLayer.Create("Burst0", root.transform, fxNamespace, "frost_burst_0.png", WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5, 0f),
                Burst1 = WarlockVfxLayer.Create("Burst1", root.transform, fxNamespace, "frost_burst_1.png", WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5, 0f),
                Mist = WarlockVfxLayer.Create("Mist", root.transform, fxNamespace, "frost_mist_ring.png", WarlockVfxLayer.Blend.Alpha, true, false, -5, 0f),
            };
            _active.Add(shot);
            // Ticked once at spawn, so the shard is placed before the next frame.
            TickFrostShot(shot);
        }

        private void TickFrostShot(FrostShotVisual shot)
        {
            var cam = BillboardRotation();
            float elapsed = shot.Elapsed;

            // --- Shard: target-ward flight over the first 0.4s, then hidden.
            if (elapsed < FrostlockShotPhases.TravelSeconds)
            {
                // t runs from 0 to 1 over the flight, and the bob adds height on top of the
                // straight line.
                float t = elapsed / FrostlockShotPhases.TravelSeconds;
                Vector3 shardPos = Vector3.Lerp(shot.Start, shot.End, t) + Vector3.up * FrostlockShotPhases.ShardBob(t);
                float shardRoll = SpellboltVolleyLayout.RollDegrees(shot.End - shot.Start, cam)
                    + FrostlockShotPhases.ShardSpinDegrees(elapsed);
                shot.Shard.PlaceBillboard(shardPos, cam,
                    FrostlockShotPhases.ShardCanvasWidthCells, FrostlockShotPhases.ShardCanvasHeightCells, 1f, shardRoll);
            }
            else
            {
                shot.Shard.Hide();
            }

            // --- Burst: frame 0 then frame 1 over the burst window, padded
            // canvas so the hoarfrost stays inside the square matte.
            float sinceImpact = elapsed - FrostlockShotPhases.TravelSeconds;
            // The hidden-burst diagnostic reads a -1 sentinel: no burst frame draws.
            int burstFrame = DebugHideFrostBurst ? -1 : FrostlockShotPhases.BurstFrame(sinceImpact);
            // Content size divided by content fraction gives the canvas size: content 1.0 with
            // fraction 0.5 draws a 2-cell canvas.
            float burstCells = FrostlockShotPhases.BurstContentCells(sinceImpact) / FrostlockShotPhases.BurstContentFraction;
            float burstAlpha = FrostlockShotPhases.BurstAlpha(sinceImpact);
            if (burstFrame == 0)
            {
                shot.Burst0.PlaceBillboard(shot.End, cam, burstCells, burstCells, burstAlpha, 0f);
            }
            else
            {
                shot.Burst0.Hide();
            }

            if (burstFrame == 1)
            {
                shot.Burst1.PlaceBillboard(shot.End, cam, burstCells, burstCells, burstAlpha, 0f);
            }
            else
            {
                shot.Burst1.Hide();
            }

            // --- Mist: flat ring at the target's feet, padded canvas so the
            // translucent ring frame never squares off.
            float mistAlpha = FrostlockShotPhases.MistAlpha(sinceImpact);
            // The ring lies flat 0.05 above the target's ground height. It is placed on every
            // tick, including before impact.
            shot.Mist.PlaceFlat(
                new Vector3(shot.End.x, shot.FootY + 0.05f, shot.End.z),
                FrostlockShotPhases.MistContentCells(sinceImpact) / FrostlockShotPhases.MistContentFraction,
                mistAlpha, 0f);
        }

        private void TickBurst(BurstVisual burst, UnityEngine.Quaternion yaw)
        {
            // The rotation is applied every tick on both paths.
            burst.Sprite.transform.rotation = yaw;

            // A fixed-timeline RO flipbook hit draws the frame the shared playback clock
            // currently lands on; only Elapsed >= DurationSeconds tears it down.
            if (burst.FrameDelaysSeconds != null)
            {
                VfxHitVisibility.RoHitArt art = burst.Profile.Art;
                // Non-looping lookup of the frame index for the current Elapsed in the delay list.
                int frameIndex = VfxStrPlaybackClock.FrameIndex(burst.Elapsed, burst.FrameDelaysSeconds, false);
                Sprite frame = VfxStatusArt.TryResolveSprite(art.ExtractionFolder, art.FramePaths[frameIndex], burst.Pivot, out bool missing);
                // A frame that fails to resolve falls back to the shared soft disc.
                burst.Sprite.sprite = frame != null ? frame : SoftDiscSprite.GetShared();
                // The packed source frames draw white; the source-missing marker
                // keeps its own loud marker colour instead.
                burst.Sprite.color = missing ? VfxStatusArt.NoArtMarkerColor : Color.white;
                return;
            }

            Color color = burst.Sprite.color;

            if (burst.Elapsed <= burstPeakSeconds)
            {
                // A zero peak time skips growth and jumps straight to full peak scale.
                float t = burstPeakSeconds > 0f ? burst.Elapsed / burstPeakSeconds : 1f;
                float s = Mathf.Lerp(burst.PeakScale * burstStartScaleFraction, burst.PeakScale, t);
                burst.Sprite.transform.localScale = Vector3.one * s;
                return;
            }

            // A zero fade time jumps straight to fully faded.
            float fadeT = burstFadeSeconds > 0f ? Mathf.Clamp01((burst.Elapsed - burstPeakSeconds) / burstFadeSeconds) : 1f;
            // Example with the defaults: at Elapsed 0.26, fadeT is 0.5 and the scale is 1.15 ×
            // PeakScale.
            float grown = burst.PeakScale * (1f + fadeT * burstFadeGrowFraction);
            burst.Sprite.transform.localScale = Vector3.one * grown;
            // The alpha is read back from the sprite each frame, so the fade compounds and reaches
            // zero at fadeT 1.
            color.a = Mathf.Lerp(color.a, 0f, fadeT);
            burst.Sprite.color = color;
        }

        private void TickProjectile(ProjectileVisual projectile, UnityEngine.Quaternion yaw, int index)
        {
            // Fixed 0.4 s flight; at Elapsed 0.2 the projectile is halfway.
            float t = Mathf.Clamp01(projectile.Elapsed / 0.4f);
            projectile.Transform.position = Vector3.Lerp(projectile.Start, projectile.End, t);
            projectile.Transform.rotation = yaw;

            // The end point, skill id and profile are copied first, because RemoveAt destroys the
            // root and removes the entry.
            if (projectile.Elapsed >= 0.4f)
            {
                Vector3 end = projectile.End;
                string skillId = projectile.SkillId;
                VfxHitVisibility.HitVisualProfile profile = projectile.Profile;
                RemoveAt(index);
                // The new burst is appended to _active beyond the reverse loop's current index, so
                // it is first ticked on the next frame.
                SpawnBurst(end, skillId, profile);
            }
        }

        private static void DestroyRoot(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            // Outside play mode the object is destroyed immediately rather than deferred.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(root);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(root);
            }
        }

        private void RemoveAt(int index)
        {
            // The root is destroyed before the entry is removed, so the index still points at it.
            DestroyRoot(_active[index].Root);
            _active.RemoveAt(index);
        }

        private void ClearAll()
        {
            // Built-in roots go first, then each class lane clears its own lists.
            foreach (ActiveVisual visual in _active)
            {
                DestroyRoot(visual.Root);
            }

            _active.Clear();
            ClearArcanist();
            ClearTemplar();
            ClearCantor();
            ClearAscetic();
        }
    }
}
