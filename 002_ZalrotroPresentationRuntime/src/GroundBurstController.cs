/*
 * Turns simulation events into short-lived visuals for ground-burst skills: Unearth, Unweave,
 * Starfall meteors, Truesight pulses, Templar block and reflect reactions, and Cantor song-cast
 * flashes. Each LateUpdate, Advance resolves the event source, preferring the gallery source over
 * the runner, and moves the HandleEvents subscription to it when it changes. When the source
 * drains a batch, each event goes first to the Templar and Cantor hooks and then, if neither
 * consumed it, to the main switch that spawns the other visuals. Spawned visuals are GameObject
 * trees under this transform, posed once at spawn and then advanced each frame until a fixed
 * lifetime ends or their own Finished flag is set. Start reads Starfall's splash radius and shadow
 * lead from design data, and a world reset destroys everything live.
 */
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Server-authored ground-burst skill effects.</summary>
    /// <remarks>
    /// <para><b>Unearth</b> (<c>SpawnUnearth</c> / <c>UpdateUnearth</c>): three field layers
    /// (crack field → rubble pass → inner glow, sorting <c>-6/-5/-4</c>) erased by the same
    /// footprint the server clips (<see cref="GroundEffectClipping.InitialErasedCellsFor"/>), plus
    /// the rim strips and the spike/dust pass placed by <see cref="UnearthSpikeLayout"/>.</para>
    /// <para><b>Unweave</b> (<c>SpawnUnweave</c> / <c>UpdateUnweave</c>): the rune sigil, its
    /// rotating swirl, the flash star and core, the shard motes, the four torn-edge marks and the
    /// footprint rim, each driven by <see cref="UnweavePhases"/>.</para>
    /// <para><b>Starfall</b> (<c>HandleMeteorShadow</c> / <c>HandleMeteorImpact</c> /
    /// <c>UpdateMeteorShadow</c> / <c>UpdateStarfallImpact</c>): a shadow and warning ring under
    /// the target with a descending meteor (<see cref="MeteorFallPath"/>), then the impact
    /// sequence (<see cref="StarfallImpactPhases"/>). Missing art falls back to a procedural
    /// marker quad.</para>
    /// <para><b>Truesight</b> (<c>SpawnTruesightPulse</c> / <c>UpdateTruesightPulse</c>): one pulse
    /// on the caster for a <c>CastStartedEvent</c> — the eye sigil, the expanding ring, the four
    /// boundary strips and the four orbiting sparkles.</para>
    /// <para>Templar block/reflect reactions and Cantor song-cast flashes are handled here too.</para>
    /// </remarks>
    public sealed class GroundBurstController : MonoBehaviour
    {
        /// <summary>
        /// Only a GroundEffectSpawnedEvent whose skill id is in this list reaches
        /// HandleGroundBurst. Meteor shadow and impact events are handled whatever this list holds.
        /// </summary>
        [Tooltip("Ground-effect-spawned skill ids handled here (Unearth/Starfall/Unweave) — see VfxGroundEffectVisibility.GroundBurstSkillIds.")]
        public List<string> groundBurstSkillIds = new List<string>();

        /// <summary>
        /// A listed id spawns a pulse, but the pulse always uses the Truesight art folder and the
        /// Truesight footprint radius, whatever the listed id is.
        /// </summary>
        [Tooltip("Cast-started skill ids handled here as a self pulse (Truesight only).")]
        public List<string> castPulseSkillIds = new List<string>();

        /// <summary>
        /// A CastCompletedEvent counts only when its id is listed here and SongFloorPhases.IsSong
        /// also accepts it. A matching event is consumed even when fizzled, so the main switch
        /// never sees it.
        /// </summary>
        [Tooltip("Cantor ticket 10: song skill ids (Canticle, Requiem) whose cast flash is an expanding note ring out to the song's radius. Driven by the real CastCompletedEvent (a song's cast is 0 ms, so there is no cast bar); the persistent aura itself is SongAuraVisualsController's, off the performing state.")]
        public List<string> songCastFlashSkillIds = new List<string>();

        [HideInInspector] public float unearthDurationSeconds = 0.6f;

        [HideInInspector] public float unweaveDurationSeconds = 0.8f;

        /// <summary>
        /// Each shadow copies this value when it spawns, so a change affects only later shadows.
        /// Advance removes a shadow once its elapsed time reaches the copied value.
        /// </summary>
        [Tooltip("Warlock ticket 05: a safety-net max lifetime for a meteor shadow that (shouldn't, but) never receives its own matching MeteorImpactEvent — e.g. the shadow's owning entity disconnected. A real shadow is normally removed the instant its own impact event arrives, well before this elapses.")]
        public float meteorShadowSafetyLifetimeSeconds = 3.0f;

        /// <summary>
        /// Fill height lifts the Unearth fill and the song-cast flash above the ground. Edge height
        /// plus 0.02 places the Unearth, Unweave and Starfall rim strips. Edge height alone places
        /// the Templar cell rim.
        /// </summary>
        public float fillHeightAboveGround = 0.02f;
        public float edgeHeightAboveGround = 0.03f;
        /// <summary>
        /// Width in cells of the footprint rim strips; the Templar cell rim uses its own thinner
        /// constant instead.
        /// </summary>
        public float edgeThicknessCells = 0.14f;

        /// <summary>
        /// Every fixed-lifetime visual, in spawn order. Advance walks it backward so that RemoveAt
        /// never skips an entry. HandleMeteorImpact scans it for the shadow that matches an impact.
        /// </summary>
        readonly List<ActiveVisual> _active = new List<ActiveVisual>();
        /// <summary>
        /// Each key is a texture's instance id plus the rectangle cut from it. Repeated Unearth
        /// casts that produce the same slice rectangles reuse the same sprites, and an entry whose
        /// sprite was destroyed is recreated on its next use.
        /// </summary>
        readonly Dictionary<(int, Rect), Sprite> _unearthSliceCache = new Dictionary<(int, Rect), Sprite>();

        /// <summary>
        /// Set to the current event list only while HandleEvents runs; the finally block clears it
        /// even when a handler throws.
        /// </summary>
        IReadOnlyList<ISimEvent> _batch;

        /// <summary>
        /// These ids are compared against event skill ids. The Unearth, Unweave and Truesight ids
        /// are also the art folder names passed to WarlockVfxLayer.Create.
        /// </summary>
        const string UnearthSkillId = "unearth";
        const string StarfallSkillId = "starfall";
        const string UnweaveSkillId = "unweave";
        const string TruesightSkillId = "truesight";

        /// <summary>
        /// Each value is the fraction of an art canvas that its drawn content fills. Dividing a
        /// target size by it enlarges the quad so that the content, not the canvas, matches the
        /// target. For example, a 3-cell target over 0.979 gives a quad about 3.064 cells wide.
        /// </summary>
        const float UnearthCrackContent = 0.979f;
        const float UnearthRubbleContent = 0.979f;
        const float UnearthGlowContent = 0.892f;
        const float UnearthDustContent = 0.9f;
        /// <summary>
        /// Handed to every spike layer as pivotY, so each spike's pivot sits this fraction of the
        /// canvas above its bottom edge.
        /// </summary>
        const float UnearthSpikePivotY = 0.01953125f;
        /// <summary>
        /// The shades scale only the RGB of authored spike and dust art. The dust alpha boost is
        /// capped at 1, and the size boost multiplies the size that UnearthPhases gives for the
        /// dust.
        /// </summary>
        const float UnearthSpikeShade = 0.8f;
        const float UnearthDustShade = 0.72f;
        const float UnearthDustAlphaBoost = 1.4f;
        const float UnearthDustSizeBoost = 1.3f;
        const float UnweaveSigilContent = 0.98f;
        const float UnweaveStarContent = 0.889f;
        /// <summary>
        /// A normalized sprite pivot used for the meteor layer and for every flicker frame, so
        /// swapping sprites keeps the meteor head at the same point.
        /// </summary>
        const float MeteorHeadPivotX = 0.72f;
        const float MeteorHeadPivotY = 0.26f;
        /// <summary>
        /// Two frames at 12 per second, so the meteor sprite alternates every 1/12 second.
        /// </summary>
        const int MeteorFlickerFrameCount = 2;
        const float MeteorFlickerFps = 12f;
        /// <summary>
        /// MeteorSizeCells is the side of the meteor quad in cells. WarningRimAlpha is the fixed
        /// rim opacity while a shadow waits. DecalContentFraction scales the crater, crack and
        /// shockwave decals the same way the content fractions above scale their art.
        /// </summary>
        const float MeteorSizeCells = 3.5f;
        const float WarningRimAlpha = 0.55f;
        const float DecalContentFraction = 0.88f;
        const float PulseRingContent = 0.895f;

        /// <summary>
        /// Both arrays are indexed by a spike slot's Variant, so they must keep the same length and
        /// order. Each content height is the fraction of that spike's canvas that the spike fills.
        /// </summary>
        static readonly string[] UnearthSpikeFiles = { "spike_0.png", "spike_1.png", "spike_2.png", "spike_3.png" };
        static readonly float[] UnearthSpikeContentHeight = { 0.76171875f, 0.625f, 0.640625f, 0.48046875f };

        // Exposed read-only for tests.
        internal int ActiveVisualCount => _active.Count;

        // The live meteor-shadow visuals' own roots, exposed read-only for tests.
        internal IEnumerable<GameObject> MeteorWarningRoots()
        {
            // A lazy iterator, so the list is walked only as the caller enumerates. Changing
            // _active during that enumeration makes List throw.
            foreach (ActiveVisual visual in _active)
            {
                if (visual is MeteorShadowVisual) yield return visual.Root;
            }
        }

        // The live starfall-impact visuals' own roots, exposed read-only for tests.
        internal IEnumerable<GameObject> StarfallImpactRoots()
        {
            foreach (ActiveVisual visual in _active)
            {
                if (visual is StarfallImpactVisual) yield return visual.Root;
            }
        }

        // The live Unweave visuals' own roots, exposed read-only for tests.
        internal IEnumerable<GameObject> UnweaveRoots()
        {
            foreach (ActiveVisual visual in _active)
            {
                if (visual is UnweaveVisual) yield return visual.Root;
            }
        }

        // The live Unearth visuals' own roots, exposed read-only for tests.
        internal IEnumerable<GameObject> UnearthRoots()
        {
            foreach (ActiveVisual visual in _active)
            {
                if (visual is UnearthVisual) yield return visual.Root;
            }
        }

        /// <summary>
        /// Returns the largest Elapsed in _active, or -1 when the list is empty. Templar and Cantor
        /// visuals are not counted.
        /// </summary>
        internal float DebugOldestElapsed
        {
            get
            {
                float oldest = -1.0f;
                foreach (ActiveVisual visual in _active) if (visual.Elapsed > oldest) oldest = visual.Elapsed;
                return oldest;
            }
        }

        /// <summary>
        /// Destroys the visual's GameObject tree before dropping the entry, so a removed visual
        /// leaves no renderers behind. The index is into _active.
        /// </summary>
        void RemoveAt(int index)
        {
            DestroyRoot(_active[index].Root);
            _active.RemoveAt(index);
        }

        /// <summary>
        /// Set by Start from design data. While it is null, SplashRadiusCells falls back to 1;
        /// tests may also set it directly.
        /// </summary>
        internal int? MeteorSplashRadiusCellsOverride;

        /// <summary>
        /// When set, this source wins over simulationRunner; Advance moves the subscription on the
        /// next frame after either field changes.
        /// </summary>
        public IVfxEventSource galleryEventSource;

        /// <summary>
        /// Returns null when neither field is set, which leaves the controller unsubscribed and
        /// most handlers returning early.
        /// </summary>
        IVfxEventSource ResolveSource()
        {
            if (galleryEventSource != null) return galleryEventSource;
            return simulationRunner == null ? null : simulationRunner;
        }

        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// The source that currently has HandleEvents attached. Handlers read entities, render
        /// positions, heights and the viewer context from it, and Advance keeps it in step with
        /// ResolveSource.
        /// </summary>
        IVfxEventSource _subscribedSource;

        /// <summary>
        /// Only these two block skill ids produce a Templar reaction. Any other AttackBlockedEvent
        /// falls through to the main switch, which has no case for it.
        /// </summary>
        const string TemplarShieldBlockSkillId = "shieldBlock";
        const string TemplarParrySkillId = "parry";

        const float TemplarReactionRimThicknessCells = 0.09f;

        /// <summary>
        /// Song flashes and Templar reactions are kept apart from _active: each ends when its own
        /// Finished flag turns true rather than after a fixed lifetime. ClearAll empties these
        /// lists as well.
        /// </summary>
        readonly List<SongCastPulseVisual> _cantorSongPulses = new List<SongCastPulseVisual>();
        readonly List<TemplarReactionVisual> _templarReactions = new List<TemplarReactionVisual>();

        /// <summary>Live song-cast-flash visual count, exposed READ-ONLY for tests.</summary>
        internal int CantorSongPulseCount => _cantorSongPulses.Count;

        /// <summary>The live song-cast-flash visuals themselves, exposed READ-ONLY for tests.</summary>
        internal IReadOnlyList<SongCastPulseVisual> CantorSongPulses => _cantorSongPulses;

        /// <summary>
        /// Spawns nothing without a subscribed source or a caster snapshot. The flash centers on
        /// the caster's render position when the source has one, else on the snapshot position. Its
        /// height is the sampled terrain height, not the surface top, plus fillHeightAboveGround,
        /// and its radius comes from the skill's footprint table.
        /// </summary>
        void CantorSpawnSongPulse(CastCompletedEvent completed)
        {
            if (_subscribedSource == null) return;
            if (!_subscribedSource.TryGetEntitySnapshot(completed.CasterId, out EntitySnapshot snapshot)) return;
            Vec2 cell = _subscribedSource.TryGetRenderPosition(completed.CasterId, out Vec2 rp) ? rp : snapshot.Position;
            float headY = _subscribedSource.SampleTerrainHeight(cell) + fillHeightAboveGround;
            Vector3 ground = GridWorldMapping.CellPositionToWorld(cell, headY);
            SongCastPulseVisual visual = new SongCastPulseVisual(
                transform, completed.SkillId, GroundEffectFootprint.RadiusCellsFor(completed.SkillId), ground);
            // Posed once with the camera rotation, or identity when there is no main camera.
            // AdvanceCantor then passes the rotation each frame.
            Camera cam = Camera.main;
            visual.Place(cam != null ? cam.transform.rotation : Quaternion.identity);
            _cantorSongPulses.Add(visual);
        }

        void SpawnTemplarBlock(AttackBlockedEvent blocked)
        {
            if (_subscribedSource == null) return;
            // Kind by case: the parry id gives Parry. Otherwise, a blocker other than the target
            // gives CoveredBlock, and a target that blocked for itself gives ShieldBlock. For
            // example, the shield-block id with blocker 7 and target 9 gives CoveredBlock.
            bool isParry = blocked.SkillId == TemplarParrySkillId;
            bool isShieldBlock = !isParry && blocked.BlockerId != blocked.TargetId;
            TemplarReactionKind kind = isParry
                ? TemplarReactionKind.Parry
                : (isShieldBlock ? TemplarReactionKind.CoveredBlock : TemplarReactionKind.ShieldBlock);
            // The root is named by kind and target cell. Parenting with worldPositionStays false
            // keeps its local transform at identity under the controller.
            GameObject root = new GameObject(
                $"Templar{kind}_{blocked.TargetCell.X}_{blocked.TargetCell.Y}");
            root.transform.SetParent(transform, false);

            // A rim highlight on the defended unit's own cell — omitted when that unit is no
            // longer resolvable.
            if (_subscribedSource.TryGetEntitySnapshot(blocked.TargetId, out EntitySnapshot targetSnapshot))
            {
                // The team color with alpha forced to 1, on the shared default material, at the
                // target cell's surface top plus edge height.
                Color targetEdge = ResolveEdgeColor(targetSnapshot.Team);
                BuildCellRim(
                    root.transform,
                    blocked.TargetCell,
                    new Color(targetEdge.r, targetEdge.g, targetEdge.b, 1.0f),
                    GroundFootprintMarker.GetSharedDefaultMaterial(),
                    SurfaceTopOf(blocked.TargetCell) + edgeHeightAboveGround,
                    TemplarReactionRimThicknessCells);
            }

            // Both points are cell centers on their own surface tops, fixed at spawn; only Apply,
            // run each frame, consults the source afterwards.
            Vector3 targetWorld = GridWorldMapping.CellCenterToWorld(blocked.TargetCell, SurfaceTopOf(blocked.TargetCell));
            Vector3 blockerWorld = GridWorldMapping.CellCenterToWorld(blocked.BlockerCell, SurfaceTopOf(blocked.BlockerCell));

            // The reaction takes the root; AdvanceTemplar or ClearTemplar later destroy it through
            // the reaction's Destroy.
            TemplarReactionVisual visual = new TemplarReactionVisual(
                root, kind, blocked.TargetId, blocked.BlockerId, blocked.AttackerId, targetWorld, blockerWorld);
            AddTemplarReaction(visual);
        }

        /// <summary>
        /// A Reflect reaction passes the attacker id as both the target and blocker roles, and the
        /// damage target as the attacker role. Both world points are the center of
        /// damage.TargetCell on its surface top. No cell rim is drawn.
        /// </summary>
        void SpawnTemplarReflect(DamageDealtEvent damage)
        {
            if (_subscribedSource == null) return;
            GameObject root = new GameObject($"TemplarReflect_{damage.AttackerId.Value}");
            root.transform.SetParent(transform, false);
            Vector3 attackerWorld = GridWorldMapping.CellCenterToWorld(damage.TargetCell, SurfaceTopOf(damage.TargetCell));
            TemplarReactionVisual visual = new TemplarReactionVisual(
                root, TemplarReactionKind.Reflect, damage.AttackerId, damage.AttackerId, damage.TargetId, attackerWorld, attackerWorld);
            AddTemplarReaction(visual);
        }

        /// <summary>
        /// Applied once at once so the reaction is posed on its spawn frame rather than waiting for
        /// the next AdvanceTemplar.
        /// </summary>
        void AddTemplarReaction(TemplarReactionVisual visual)
        {
            _templarReactions.Add(visual);
            visual.Apply(_subscribedSource, TemplarCameraRotation());
        }

        /// <summary>
        /// Without a main camera this falls back to a 45-degree pitch, the same fallback the meteor
        /// shadow uses.
        /// </summary>
        static Quaternion TemplarCameraRotation()
        {
            Camera cam = Camera.main;
            return cam != null ? cam.transform.rotation : Quaternion.Euler(45.0f, 0.0f, 0.0f);
        }

        /// <summary>Live templar reaction effect count (tests only — READ-ONLY).</summary>
        internal int TemplarReactionCount => _templarReactions.Count;
        internal TemplarReactionVisual TemplarReaction(int i) => _templarReactions[i];

        /// <summary>
        /// Only the block branch sets handled. A reflect DamageDealtEvent still continues to the
        /// main switch, which has no case for it.
        /// </summary>
        void HandleEventTemplar(ISimEvent evt, ref bool handled)
        {
            if (evt is AttackBlockedEvent b && (b.SkillId == TemplarShieldBlockSkillId || b.SkillId == TemplarParrySkillId))
            {
                SpawnTemplarBlock(b);
                handled = true;
            }
            else if (evt is DamageDealtEvent d && d.Source == DamageSource.Reflect)
            {
                SpawnTemplarReflect(d);
            }
        }

        void HandleEventCantor(ISimEvent evt, ref bool handled)
        {
            // The pattern match, the song test and the list check must all pass. Then the event is
            // consumed whether or not the cast fizzled.
            if (evt is CastCompletedEvent ccSong && SongFloorPhases.IsSong(ccSong.SkillId) && songCastFlashSkillIds.Contains(ccSong.SkillId))
            {
                handled = true;
                // A fizzled song cast spawns no flash.
                if (!ccSong.Fizzled)
                {
                    CantorSpawnSongPulse(ccSong);
                }
            }
        }

        /// <summary>
        /// Returns early without a source, so reactions pause but stay alive. The backward walk
        /// lets RemoveAt run safely. A finished reaction is destroyed; any other is reapplied with
        /// this frame's camera rotation.
        /// </summary>
        void AdvanceTemplar(float dt)
        {
            if (_templarReactions.Count == 0 || _subscribedSource == null) return;
            Quaternion camRotation = TemplarCameraRotation();
            for (int i = _templarReactions.Count - 1; i >= 0; i--)
            {
                TemplarReactionVisual visual = _templarReactions[i];
                visual.Advance(dt);
                if (visual.Finished)
                {
                    visual.Destroy();
                    _templarReactions.RemoveAt(i);
                }
                else
                {
                    visual.Apply(_subscribedSource, camRotation);
                }
            }
        }

        /// <summary>
        /// Unlike the Templar list, this runs even without a source, and it uses an identity
        /// rotation when there is no main camera.
        /// </summary>
        void AdvanceCantor(float dt)
        {
            if (_cantorSongPulses.Count == 0) return;
            Camera cam = Camera.main;
            Quaternion camRotation = cam != null ? cam.transform.rotation : Quaternion.identity;
            for (int i = _cantorSongPulses.Count - 1; i >= 0; i--)
            {
                _cantorSongPulses[i].Advance(dt, camRotation);
                if (_cantorSongPulses[i].Finished)
                {
                    _cantorSongPulses[i].Destroy();
                    _cantorSongPulses.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Destroys each reaction's objects before clearing, so no Templar GameObjects outlive a
        /// reset.
        /// </summary>
        void ClearTemplar()
        {
            foreach (TemplarReactionVisual v in _templarReactions) v.Destroy();
            _templarReactions.Clear();
        }

        void ClearCantor()
        {
            foreach (SongCastPulseVisual v in _cantorSongPulses) v.Destroy();
            _cantorSongPulses.Clear();
        }

        /// <summary>
        /// Stays at 0.6 s until Start reads a positive lead from design data. Each shadow copies
        /// the value when it spawns.
        /// </summary>
        float ShadowLeadSeconds => MeteorShadowLeadSecondsOverride ?? ShadowLeadBeforeDesignDataLoads;
        internal float? MeteorShadowLeadSecondsOverride;
        const float ShadowLeadBeforeDesignDataLoads = 0.6f;
        /// <summary>
        /// Read both when a shadow's rim is built and when an impact spawns, so a design-data load
        /// in between can give the two different radii.
        /// </summary>
        int SplashRadiusCells => MeteorSplashRadiusCellsOverride ?? SplashRadiusBeforeDesignDataLoads;
        const int SplashRadiusBeforeDesignDataLoads = 1;

        /// <summary>
        /// Runs as a coroutine, so every meteor spawned before loading finishes uses the default
        /// radius and lead. A load error or invalid data logs a warning and keeps both defaults.
        /// </summary>
        IEnumerator Start()
        {
            string skillsJson = null;
            string loadError = null;
            yield return DesignDataService.LoadText("design/skills.json", t => skillsJson = t, e => loadError = e);
            if (loadError != null)
            {
                Debug.LogWarning($"GroundBurstController: skills.json failed to load, Starfall impacts use the default splash radius: {loadError}");
                yield break;
            }
            try
            {
                var skills = DesignDataLoader.LoadSkills(skillsJson, "skills.json");
                // Without a Starfall entry, both overrides stay null and the defaults remain.
                if (skills.TryGetValue(StarfallSkillId, out SkillDefinition starfall))
                {
                    MeteorSplashRadiusCellsOverride = starfall.MeteorSplashRadiusCells;
                    // The splash radius is taken as given, but the lead only when positive. For
                    // example, 750 ms becomes 0.75 s, while 0 keeps the 0.6 s default.
                    if (starfall.MeteorShadowLeadMs > 0d)
                    {
                        MeteorShadowLeadSecondsOverride = (float)(starfall.MeteorShadowLeadMs / 1000d);
                    }
                }
            }
            catch (DesignDataException ex)
            {
                Debug.LogWarning($"GroundBurstController: skills.json invalid, Starfall impacts use the default splash radius: {ex.Message}");
            }
        }

        /// <summary>
        /// Detaches HandleEvents so the source no longer calls into a destroyed controller.
        /// </summary>
        void OnDestroy()
        {
            if (_subscribedSource != null) _subscribedSource.EventsDrained -= HandleEvents;
        }

        void LateUpdate()
        {
            // LateUpdate runs after every Update, so this step follows any simulation work done in
            // Update during the same frame.
            Advance(Time.deltaTime);
        }

        /// <summary>
        /// Each step re-resolves the source, advances Templar and Cantor visuals, then ages every
        /// entry in _active. Each entry is either removed once its lifetime ends or re-posed for
        /// its new elapsed time.
        /// </summary>
        internal void Advance(float deltaSeconds)
        {
            IVfxEventSource source = ResolveSource();
            // Compares by reference, so the switch happens exactly when the resolved object
            // changes. Detaching from the old source first keeps HandleEvents attached to at most
            // one source.
            if (!ReferenceEquals(source, _subscribedSource))
            {
                if (_subscribedSource != null) _subscribedSource.EventsDrained -= HandleEvents;
                _subscribedSource = source;
                if (_subscribedSource != null) _subscribedSource.EventsDrained += HandleEvents;
            }

            // These run before the early return, so reactions and song flashes keep advancing even
            // when _active is empty.
            AdvanceTemplar(deltaSeconds);
            AdvanceCantor(deltaSeconds);
            if (_active.Count == 0) return;

            for (int i = _active.Count - 1; i >= 0; i--)
            {
                ActiveVisual visual = _active[i];
                // Time is added before the checks, so a visual posed at 0 during spawn first
                // updates at the first frame's delta.
                visual.Elapsed += deltaSeconds;
                switch (visual)
                {
                    // The step that reaches the lifetime removes the visual without posing it
                    // again. For example, at 60 fps an Unearth burst goes once Elapsed first
                    // reaches 2.3 s, about the 138th frame.
                    case SimpleBurst burst:
                        if (visual.Elapsed >= burst.DurationSeconds) RemoveAt(i);
                        break;
                    case MeteorShadowVisual shadow:
                        if (visual.Elapsed >= shadow.SafetyLifetimeSeconds) RemoveAt(i);
                        else UpdateMeteorShadow(shadow);
                        break;
                    case StarfallImpactVisual impact:
                        if (visual.Elapsed >= 2.4f) RemoveAt(i);
                        else UpdateStarfallImpact(impact);
                        break;
                    case UnweaveVisual unweave:
                        if (visual.Elapsed >= 2.4f) RemoveAt(i);
                        else UpdateUnweave(unweave);
                        break;
                    case UnearthVisual unearth:
                        if (visual.Elapsed >= 2.3f) RemoveAt(i);
                        else UpdateUnearth(unearth);
                        break;
                    case TruesightPulseVisual pulse:
                        if (visual.Elapsed >= 1.7f) RemoveAt(i);
                        else UpdateTruesightPulse(pulse);
                        break;
                }
            }
        }

        /// <summary>
        /// Runs the same path as a real drain, but needs a source already resolved by Advance for
        /// handlers that read one.
        /// </summary>
        internal void HandleEventsForTests(IReadOnlyList<ISimEvent> events)
        {
            HandleEvents(events);
        }

        void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            _batch = events;
            try
            {
                foreach (ISimEvent evt in events)
                {
                    // Reset for each event, so one event's consumption never hides the next one.
                    bool handled = false;
                    HandleEventTemplar(evt, ref handled);
                    HandleEventCantor(evt, ref handled);
                    if (handled) continue;

                    // Only events not consumed by the Templar or Cantor hooks reach here. Types
                    // without a case are ignored.
                    switch (evt)
                    {
                        case GroundEffectSpawnedEvent spawned:
                            if (groundBurstSkillIds.Contains(spawned.SkillId)) HandleGroundBurst(spawned);
                            break;
                        case MeteorShadowEvent shadow:
                            HandleMeteorShadow(shadow);
                            break;
                        case MeteorImpactEvent impact:
                            HandleMeteorImpact(impact);
                            break;
                        case CastStartedEvent started:
                            if (castPulseSkillIds.Contains(started.SkillId)) SpawnPulse(started.CasterId);
                            break;
                        // Clears everything, including visuals spawned earlier in this same batch.
                        // Events after the reset in the batch still spawn normally.
                        case WorldResetEvent _:
                            ClearAll();
                            break;
                    }
                }
            }
            finally
            {
                _batch = null;
            }
        }

        /// <summary>
        /// Only Unearth and Unweave spawn here; any other listed id reaches this switch and spawns
        /// nothing.
        /// </summary>
        void HandleGroundBurst(GroundEffectSpawnedEvent spawned)
        {
            switch (spawned.SkillId)
            {
                case UnearthSkillId:
                    SpawnUnearth(spawned);
                    break;
                case UnweaveSkillId:
                    SpawnUnweave(spawned);
                    break;
            }
        }

        // The per-cell surface top the skill footprint sits on, shared with the footprint rim.
        float SurfaceTopOf(Cell cell) => _subscribedSource?.SampleSurfaceTop(cell) ?? 0f;

        // The owner's team color, resolved for the current viewer.
        Color ResolveEdgeColor(Team ownerTeam)
        {
            // The color depends on the subscribed source's viewer context as well as the owner
            // team, so one team can be tinted differently for different viewers.
            return VfxTeamColorPalette.ForRole(VfxViewerColorResolver.Resolve(ownerTeam, _subscribedSource.ViewerContext));
        }

        // ========================================
        //  Unearth
        // ========================================

        void SpawnUnearth(GroundEffectSpawnedEvent spawned)
        {
            // The spawn event supplies the center cell and footprint radius; the server-side erase
            // footprint is derived from the same event.
            int radius = spawned.FootprintRadiusCells;
            Cell center = spawned.CenterCell;

            var square = CellBoundaryBuilder.SquareFootprint(center, radius);
            // With no initially erased cells, covered is the same set object as square. Otherwise
            // it is the square with the erased cells removed.
            HashSet<Cell> covered = GroundEffectClipping.InitialErasedCellsFor(spawned) is { } erased
                ? GroundEffectClipping.Erase(square, erased)
                : square;
            // Collects the square cells that are missing from covered, which are the erased cells.
            // The spike layout receives them as underfoot.
            var underfoot = new HashSet<Cell>();
            foreach (Cell cell in square) // set subtraction without LINQ
            {
                if (!covered.Contains(cell))
                {
                    underfoot.Add(cell);
                }
            }

            Material mat = GroundFootprintMarker.GetSharedDefaultMaterial();
            Material add = GroundFootprintMarker.GetSharedAdditiveMaterial();

            // RimColor is resolved once here, so a later change in viewer context does not recolor
            // a burst that is already live.
            var v = new UnearthVisual
            {
                Cell = center,
                Radius = radius,
                RimColor = ResolveEdgeColor(spawned.OwnerTeam),
            };
            var root = new GameObject($"UnearthBurst_{spawned.GroundEffectId}");
            root.transform.SetParent(transform, false);
            v.Root = root;

            // The field's rim + fill — same geometry primitive as every other footprint decal.
            GroundEffectDecalBuilder.BuildFillAndEdges(
                root.transform, covered, Color.clear, v.RimColor,
                null, mat, mat, fillHeightAboveGround,
                edgeHeightAboveGround + 0.02f, edgeThicknessCells,
                SurfaceTopOf, false, true);
            // Collected right after the decal build, while only the builder's children exist under
            // root, so only its Edge_-prefixed strips can match. UpdateUnearth fades them by
            // RimAlpha.
            v.RimStrips = new List<SpriteRenderer>();
            foreach (SpriteRenderer child in root.GetComponentsInChildren<SpriteRenderer>(includeInactive: true))
            {
                if (child.name.StartsWith("Edge_")) v.RimStrips.Add(child);
            }

            // Three ground layers stacked by sorting order -6, -5 and -4, with small rising lifts
            // so they do not z-fight. Only the glow uses the additive material.
            v.Cracks = MakeGroundLayers("Cracks", root.transform, UnearthSkillId, "crack_field.png",
                mat, -6, center, radius, covered,
                contentFraction: UnearthCrackContent, lift: 0.036f);
            v.Rubble = MakeGroundLayers("Rubble", root.transform, UnearthSkillId, "rubble_field.png",
                mat, -5, center, radius, covered,
                contentFraction: UnearthRubbleContent, lift: 0.038f);
            v.Glow = MakeGroundLayers("Glow", root.transform, UnearthSkillId, "crack_glow.png",
                add, -4, center, radius, covered,
                contentFraction: UnearthGlowContent, lift: 0.042f);

            // Spikes avoid visible entities near the footprint.
            var avoidZones = new List<(float X, float Y)>();
            if (_subscribedSource != null)
            {
                foreach (EntitySnapshot entity in _subscribedSource.AllEntities)
                {
                    // The && binds tighter than ||, so an entity is skipped when it is dead, or
                    // when it is hidden, unrevealed and not on the viewer's team.
                    if (entity.IsDead || entity.IsHidden && !entity.IsRevealed
                        && entity.Team != _subscribedSource.ViewerContext.ViewerTeam)
                    {
                        continue;
                    }
                    Vec2 ep = _subscribedSource.TryGetRenderPosition(entity.Id, out Vec2 rp) ? rp : entity.Position;
                    // A square window on each axis. For a radius-1 burst centered on x 10, an
                    // entity at x 13.4 is kept (3.4 ≤ 3.5) and one at 13.6 is skipped.
                    if (Mathf.Abs(ep.X - center.X) > radius + 2.5f || Mathf.Abs(ep.Y - center.Y) > radius + 2.5f)
                    {
                        continue; // far outside the padded avoid window
                    }
                    avoidZones.Add((ep.X, ep.Y));
                }
            }
            Camera cam = Camera.main;
            // Only the camera forward's x and z go to the layout; without a main camera, world
            // forward is used instead.
            Vector3 forward = cam != null ? cam.transform.forward : Vector3.forward;
            List<UnearthSpikeLayout.Slot> slots = UnearthSpikeLayout.Generate(
                spawned.GroundEffectId, center, radius, underfoot, avoidZones, forward.x, forward.z);

            // All five per-slot arrays share the slot index, and UpdateUnearth reads them in
            // lockstep.
            v.Slots = slots.ToArray();
            v.SlotWorld = new Vector3[slots.Count];
            v.SpikeCanvasCells = new float[slots.Count];
            v.Spikes = new Layer[slots.Count];
            v.Dust = new Layer[slots.Count];
            for (int i = 0; i < slots.Count; i++)
            {
                UnearthSpikeLayout.Slot slot = slots[i];
                // Rounds each coordinate to the nearest cell, with halves going up (2.5 becomes 3
                // and -0.5 becomes 0), so the spike stands on the surface top of that cell.
                var slotCell = new Cell(Mathf.FloorToInt(slot.X + 0.5f), Mathf.FloorToInt(slot.Y + 0.5f));
                v.SlotWorld[i] = GridWorldMapping.CellPositionToWorld(
                    new Vec2(slot.X, slot.Y), SurfaceTopOf(slotCell));
                // Converts the desired visible spike height into a canvas size. For example, 1.5
                // cells with variant 1 (content 0.625) gives a 2.4-cell quad.
                v.SpikeCanvasCells[i] = slot.HeightCells / UnearthSpikeContentHeight[slot.Variant];
                // BOTTOM-anchored: the lit portion grows from the ground upward.
                v.Spikes[i] = MakeWarlockLayer($"Spike_{i}", root.transform, UnearthSkillId,
                    UnearthSpikeFiles[slot.Variant], mat, flat: false, bottomAnchored: true,
                    slot.SortingOrder, pivotY: UnearthSpikePivotY);
                // Dust is centered, not bottom-anchored; dust variant 0 picks dust_0.png and any
                // other value picks dust_1.png.
                v.Dust[i] = MakeWarlockLayer($"Dust_{i}", root.transform, UnearthSkillId,
                    slot.DustVariant == 0 ? "dust_0.png" : "dust_1.png", mat, flat: false,
                    bottomAnchored: false, slot.SortingOrder);
            }

            // The burst is posed once at elapsed 0, so its layers show correct enable states on
            // the spawn frame.
            _active.Add(v);
            UpdateUnearth(v);
        }

        /// <summary>
        /// Builds one ground art layer either as a single quad or as one slice per covered cell.
        /// Each slice cuts the matching part of the full texture, so together the slices show the
        /// same picture the single quad would.
        /// </summary>
        Layer[] MakeGroundLayers(
            string name, Transform parent, string folder, string fileName, Material material, int sortingOrder,
            Cell centre, int radius, IReadOnlyCollection<Cell> covered, float contentFraction, float lift)
        {
            float side = UnearthPhases.FootprintSide(radius);
            // The quad is enlarged so the art's content square, not its canvas, spans the
            // footprint side.
            float scale = side / contentFraction; // the art's content square spans its full quad

            // When the footprint is clipped or crosses different heights, the layer becomes one
            // slice per covered cell, each placed on its own cell's surface.
            float minTop = float.MaxValue;
            float maxTop = float.MinValue;
            foreach (Cell cell in covered)
            {
                float top = SurfaceTopOf(cell);
                if (top < minTop) minTop = top;
                if (top > maxTop) maxTop = top;
            }
            // The footprint counts as clipped when it holds fewer cells than side squared, and as
            // uneven when its surface tops differ by more than 0.01.
            bool terrainAware = covered.Count < side * side || covered.Count > 0 && maxTop - minTop > 0.01f;
            // An empty footprint yields no layers, and UpdateUnearth then has nothing to tint.
            if (covered.Count == 0) return new Layer[0];

            var single = MakeWarlockLayer(name, parent, folder, fileName, material, flat: true, bottomAnchored: false, sortingOrder);
            // A procedural fallback has no texture to slice, so it stays a single quad even on
            // uneven ground.
            if (!terrainAware || single.Procedural)
            {
                Vector3 c = GridWorldMapping.CellCenterToWorld(centre, SurfaceTopOf(centre) + lift);
                single.Renderer.transform.position = c;
                single.Renderer.transform.localScale = new Vector3(scale, scale, 1.0f);
                return new[] { single };
            }

            // The single renderer only served to resolve the sprite, so it is destroyed before the
            // slices are made.
            Sprite art = single.Renderer.sprite;
            DestroyRoot(single.Renderer.gameObject);
            Texture2D texture = art.texture;
            // For example, a 512-texel texture over a 4-cell quad gives 128 texels per cell, which
            // is also the slice's pixels-per-unit, so a one-cell rectangle spans one world unit.
            float texelsPerCell = texture.width / scale;

            var layers = new List<Layer>();
            foreach (Cell cell in covered)
            {
                var cellOffset = new Vector2Int(cell.X - centre.X, cell.Y - centre.Y);
                Rect rect = BlizzardGroundSlices.RectFor(cellOffset, scale, texture.width, 1f);
                // Cells whose rectangle comes back empty get no slice.
                if (rect.width <= 0f) continue;
                float pixelCentreX = (texture.width * 0.5f) + cellOffset.x * texelsPerCell;
                float pixelCentreY = (texture.height * 0.5f) + cellOffset.y * texelsPerCell;
                // The pivot puts the cell's own point of the texture at the renderer position. For
                // example, with offset x 1 and 128 texels per cell on a 512 texture, the center is
                // 384; a rect at x 320 and width 128 gives pivot x 0.5.
                var pivot = new Vector2((pixelCentreX - rect.x) / rect.width, (pixelCentreY - rect.y) / rect.height);
                var key = (texture.GetInstanceID(), rect);
                // A cached sprite that Unity destroyed compares equal to null, so it is rebuilt
                // rather than reused.
                if (!_unearthSliceCache.TryGetValue(key, out Sprite slice) || slice == null)
                {
                    slice = Sprite.Create(texture, rect, pivot, texelsPerCell, 0u, SpriteMeshType.FullRect);
                    slice.name = $"UnearthSlice_{rect.x:0}_{rect.y:0}";
                    _unearthSliceCache[key] = slice;
                }
                SpriteRenderer r = GroundFootprintMarker.CreateWithSprite(
                    $"{name}_{cell.X}_{cell.Y}", parent, slice, Color.white, material);
                r.transform.position = GridWorldMapping.CellCenterToWorld(cell, SurfaceTopOf(cell) + lift);
                r.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f); // the slice already spans one cell
                r.sortingOrder = sortingOrder;
                // Slices start hidden, and TintGround enables them once their phase alpha is above
                // zero.
                r.enabled = false;
                layers.Add(new Layer { Renderer = r, Additive = material == GroundFootprintMarker.GetSharedAdditiveMaterial() });
            }
            return layers.ToArray();
        }

        // Tints every ground layer; zero alpha hides it outright.
        static void TintGround(Layer[] layers, float alpha)
        {
            // Missing renderers are skipped. The color is reset from EffectiveTint on every call,
            // which is what keeps the crack shade from compounding across frames.
            foreach (Layer layer in layers)
            {
                if (layer.Renderer == null) continue;
                layer.Renderer.enabled = alpha > 0f;
                layer.Renderer.color = EffectiveTint(layer, alpha);
            }
        }

        void UpdateUnearth(UnearthVisual v)
        {
            float elapsed = v.Elapsed;

            // The crack tint must be set before the shade pass below; otherwise TintGround would
            // overwrite the shaded RGB.
            TintGround(v.Cracks, UnearthPhases.CrackAlpha(elapsed));
            // Each authored crack layer carries the shade as an RGB scale (alpha untouched);
            // procedural layers ignore it.
            float shade = UnearthPhases.CrackShade(elapsed);
            if (shade < 1f)
            {
                foreach (Layer layer in v.Cracks)
                {
                    if (layer.Renderer == null || layer.Additive || layer.Procedural) continue;
                    Color c = layer.Renderer.color;
                    layer.Renderer.color = new Color(c.r * shade, c.g * shade, c.b * shade, c.a);
                }
            }
            TintGround(v.Glow, UnearthPhases.GlowAlpha(elapsed));
            TintGround(v.Rubble, UnearthPhases.RubbleAlpha(elapsed));

            // Camera-aligned spikes growing up the on-screen vertical.
            Camera cam = Camera.main;
            Quaternion camRot = cam != null ? cam.transform.rotation : Quaternion.identity;
            // Spikes are rotated to the camera and stretched only along its up axis, so they grow
            // upward on screen from a fixed base.
            Vector3 camUp = camRot * Vector3.up;
            const float groundLift = 0.10f;

            for (int i = 0; i < v.Slots.Length; i++)
            {
                UnearthSpikeLayout.Slot slot = v.Slots[i];
                Layer layer = v.Spikes[i];
                float scale = UnearthPhases.SpikeScale(elapsed, slot.Stagger);
                float alpha = UnearthPhases.SpikeAlpha(elapsed, slot.Stagger);
                // A spike is hidden while its alpha is zero or its growth scale is at most 0.001,
                // which covers staggered spikes that have not started yet.
                bool visible = alpha > 0f && scale > 0.001f;
                layer.Renderer.enabled = visible;
                if (visible)
                {
                    float sideCells = v.SpikeCanvasCells[i];
                    var t = layer.Renderer.transform;
                    // Procedural fallback: the quad's pivot is its own center, so lift it by half
                    // the grown height to keep it rooted at the ground.
                    t.position = v.SlotWorld[i] + Vector3.up * groundLift
                        + (layer.Procedural ? camUp * (0.5f * sideCells * scale) : Vector3.zero);
                    t.rotation = camRot;
                    // Width stays the full canvas size, and only height follows the growth scale,
                    // so a spike at scale 0.5 is half as tall but just as wide.
                    t.localScale = new Vector3(sideCells, sideCells * scale, 1.0f);
                    Color litTint = EffectiveTint(layer, alpha);
                    // Only authored spike art is darkened by the spike shade; a procedural quad
                    // keeps its marker color.
                    if (!layer.Procedural) litTint = new Color(litTint.r * UnearthSpikeShade, litTint.g * UnearthSpikeShade, litTint.b * UnearthSpikeShade, litTint.a);
                    layer.Renderer.color = litTint;
                }

                Layer dust = v.Dust[i];
                float dustAlpha = UnearthPhases.DustAlpha(elapsed, slot.Stagger);
                dust.Renderer.enabled = dustAlpha > 0f;
                if (dustAlpha > 0f)
                {
                    // Dividing by the content fraction corrects the quad to the art size. For
                    // example, a phase size of 0.9 becomes 0.9 × 1.3 / 0.9 = 1.3 cells.
                    float dustScale = UnearthPhases.DustSizeCells(elapsed, slot.Stagger)
                        * UnearthDustSizeBoost / UnearthDustContent; // quad-to-art correction
                    var t = dust.Renderer.transform;
                    // Dust starts 0.18 above the spike base and rises further by the phase's lift,
                    // all along world up.
                    t.position = v.SlotWorld[i] + Vector3.up * (groundLift + 0.18f + UnearthPhases.DustLiftCells(elapsed, slot.Stagger));
                    t.rotation = camRot;
                    t.localScale = new Vector3(dustScale, dustScale, 1.0f);
                    // The boosted alpha is capped at 1. For example, a phase alpha of 0.5 becomes
                    // 0.7, and 0.8 becomes 1.0 instead of 1.12.
                    Color dustTint = EffectiveTint(dust, Mathf.Min(1f, dustAlpha * UnearthDustAlphaBoost));
                    if (!dust.Procedural) dustTint = new Color(dustTint.r * UnearthDustShade, dustTint.g * UnearthDustShade, dustTint.b * UnearthDustShade, dustTint.a);
                    dust.Renderer.color = dustTint;
                }
            }

            // The rim keeps the resolved team color and only scales its alpha; strips are disabled
            // whenever the rim alpha is zero.
            float rimAlpha = UnearthPhases.RimAlpha(elapsed);
            if (v.RimStrips != null)
            {
                Color rimColor = new Color(v.RimColor.r, v.RimColor.g, v.RimColor.b,
                    v.RimColor.a * rimAlpha);
                foreach (SpriteRenderer strip in v.RimStrips)
                {
                    if (strip == null) continue;
                    strip.color = rimColor;
                    strip.enabled = rimAlpha > 0f;
                }
            }
        }

        // ========================================
        //  Unweave
        // ========================================

        void SpawnUnweave(GroundEffectSpawnedEvent spawned)
        {
            // All Unweave layers sit on the center cell's surface top, sampled once at spawn, so
            // later terrain changes do not move the burst.
            int radius = spawned.FootprintRadiusCells;
            float groundY = SurfaceTopOf(spawned.CenterCell);
            var v = new UnweaveVisual
            {
                Cell = spawned.CenterCell,
                Radius = radius,
                GroundCenter = GridWorldMapping.CellCenterToWorld(spawned.CenterCell, groundY),
                RimColor = ResolveEdgeColor(spawned.OwnerTeam),
            };
            var root = new GameObject($"UnweaveBurst_{spawned.GroundEffectId}");
            root.transform.SetParent(transform, false);
            v.Root = root;

            Material mat = GroundFootprintMarker.GetSharedDefaultMaterial();
            Material add = GroundFootprintMarker.GetSharedAdditiveMaterial();

            // The sigil, swirl and star lie flat under one another by sorting order; the core,
            // motes and edges are added on top of them.
            v.Sigil = MakeWarlockLayer("Sigil", root.transform, UnweaveSkillId, "sigil.png", mat, flat: true, bottomAnchored: false, -5);
            v.Swirl = MakeWarlockLayer("Swirl", root.transform, UnweaveSkillId, "swirl.png", mat, flat: true, bottomAnchored: false, -4);
            v.Star = MakeWarlockLayer("FlashStar", root.transform, UnweaveSkillId, "flash_star.png", mat, flat: true, bottomAnchored: false, -3);
            // The core reuses art from the overcharge folder rather than the Unweave folder, on
            // the additive material, and is drawn as a billboard.
            v.Core = MakeWarlockLayer("FlashCore", root.transform, "overcharge", "surge_burst.png", add, flat: false, bottomAnchored: false, 5);

            // Motes alternate between two sprites by index parity.
            v.Motes = new Layer[UnweavePhases.MoteCount];
            for (int i = 0; i < v.Motes.Length; i++)
            {
                v.Motes[i] = MakeWarlockLayer($"Mote_{i}", root.transform, UnweaveSkillId,
                    i % 2 == 0 ? "mote_0.png" : "mote_1.png", mat, flat: false, bottomAnchored: false, 5);
            }

            // Four torn edges: indices 0 and 1 go on the +z and -z sides, and indices 2 and 3 on
            // the +x and -x sides.
            v.Edges = new Layer[4];
            for (int i = 0; i < v.Edges.Length; i++)
            {
                v.Edges[i] = MakeWarlockLayer($"TornEdge_{i}", root.transform, UnweaveSkillId,
                    "torn_edge.png", mat, flat: true, bottomAnchored: false, -4);
            }

            // The rim follows the full square footprint and ignores any erased cells, unlike the
            // Unearth rim.
            v.RimStrips = BuildFootprintRim(root.transform, spawned.CenterCell, radius, v.RimColor, mat,
                groundY + edgeHeightAboveGround + 0.02f, edgeThicknessCells);

            _active.Add(v);
            UpdateUnweave(v);
        }

        void UpdateUnweave(UnweaveVisual v)
        {
            float elapsed = v.Elapsed;
            Vector3 ground = v.GroundCenter;
            // The flash star is sized from a third of the footprint side. If the side were 3, the
            // star's quad would be 2.5 × 1 × scale / 0.889 cells.
            float side = UnweavePhases.FootprintSide(v.Radius);
            float third = side / 3f;

            Camera cam = Camera.main;
            Quaternion camRot = cam != null ? cam.transform.rotation : Quaternion.identity;
            Vector3 camUp = camRot * Vector3.up;
            const float lift = 0.1f;

            float sigilAlpha = UnweavePhases.SigilAlpha(elapsed);
            // The sigil, swirl, star and edges sit at small rising heights from 0.04 to 0.048 so
            // the flat layers do not z-fight.
            PlaceFlat(v.Sigil, new Vector3(ground.x, ground.y + 0.04f, ground.z), side / UnweaveSigilContent,
                new Color(1f, 1f, 1f, sigilAlpha), sigilAlpha > 0f, UnweavePhases.SigilRotationDegrees(elapsed));

            float swirlAlpha = UnweavePhases.SwirlAlpha(elapsed);
            PlaceFlat(v.Swirl, new Vector3(ground.x, ground.y + 0.044f, ground.z),
                side * UnweavePhases.SwirlScale(elapsed) / UnweaveSigilContent,
                new Color(1f, 1f, 1f, swirlAlpha), swirlAlpha > 0f, UnweavePhases.SwirlRotationDegrees(elapsed));

            float starAlpha = UnweavePhases.FlashStarAlpha(elapsed);
            PlaceFlat(v.Star, new Vector3(ground.x, ground.y + 0.046f, ground.z),
                2.5f * third * UnweavePhases.FlashStarScale(elapsed) / UnweaveStarContent,
                new Color(1f, 1f, 1f, starAlpha), starAlpha > 0f, 0f);

            float coreAlpha = UnweavePhases.FlashCoreAlpha(elapsed);
            // The core hovers 0.6 above the ground center, two-thirds of a cell wide, facing the
            // camera.
            PlaceBillboard(v.Core, ground + Vector3.up * (lift + 0.5f), camRot, camUp, 2f / 3f,
                new Color(1f, 1f, 1f, coreAlpha), coreAlpha > 0f);

            float moteAlpha = UnweavePhases.MoteAlpha(elapsed);
            for (int i = 0; i < v.Motes.Length; i++)
            {
                (float x, float z) = UnweavePhases.MotePosition(i, v.Radius, elapsed);
                // Mote offsets from UnweavePhases are applied in world x and z around the ground
                // center, 0.35 up.
                PlaceBillboard(v.Motes[i], ground + new Vector3(x, lift + 0.25f, z), camRot, camUp, UnweavePhases.MoteSizeCells,
                    new Color(1f, 1f, 1f, moteAlpha), moteAlpha > 0f);
            }

            float edgeAlpha = UnweavePhases.EdgeAlpha(elapsed);
            // Places each torn edge just inside the footprint border. For example, radius 1 with
            // an inset of 0.2 puts it 1.3 from the center.
            float edgeOffset = v.Radius + 0.5f - UnweavePhases.EdgeInsetCells;
            for (int i = 0; i < v.Edges.Length; i++)
            {
                bool northSouth = i < 2;
                float sign = i % 2 == 0 ? 1f : -1f;
                Vector3 offset = northSouth ? new Vector3(0f, 0f, sign * edgeOffset) : new Vector3(sign * edgeOffset, 0f, 0f);
                Layer edge = v.Edges[i];
                edge.Renderer.enabled = edgeAlpha > 0f;
                if (edgeAlpha <= 0f) continue;
                var t = edge.Renderer.transform;
                t.position = new Vector3(ground.x, ground.y + 0.048f, ground.z) + offset;
                // Laid flat by the 90-degree pitch, then yawed 90 degrees for the x-side edges so
                // they run along z.
                t.rotation = Quaternion.Euler(0f, northSouth ? 0f : 90f, 0f) * Quaternion.Euler(90f, 0f, 0f);
                t.localScale = new Vector3((side + 0.4f) / 8f, 0.4f, 1f);
                edge.Renderer.color = EffectiveTint(edge, edgeAlpha);
            }

            float rimAlpha = UnweavePhases.RimAlpha(elapsed);
            if (v.RimStrips != null)
            {
                var rimColor = new Color(v.RimColor.r, v.RimColor.g, v.RimColor.b, v.RimColor.a * rimAlpha);
                foreach (SpriteRenderer strip in v.RimStrips)
                {
                    if (strip == null) continue;
                    strip.color = rimColor;
                    strip.enabled = rimAlpha > 0f;
                }
            }
        }

        // Builds one layer from a skill's own art folder, exposing whether it fell back to the
        // procedural marker quad.
        Layer MakeWarlockLayer(string name, Transform parent, string folder, string fileName,
            Material material, bool flat, bool bottomAnchored, int sortingOrder,
            float pivotY = 0f)
        {
            // The blend mode comes from comparing the material with the shared additive one, so
            // callers choose blending by which material they pass.
            bool additive = material == GroundFootprintMarker.GetSharedAdditiveMaterial();
            WarlockVfxLayer layer = WarlockVfxLayer.Create(name, parent, folder, fileName,
                additive ? WarlockVfxLayer.Blend.AdditiveOnTop : WarlockVfxLayer.Blend.Alpha,
                flat, bottomAnchored, sortingOrder, pivotY);
            return new Layer
            {
                Renderer = layer.Renderer,
                Procedural = layer.Procedural,
                BottomAnchored = bottomAnchored,
                Additive = additive,
            };
        }

        // ========================================
        //  Starfall
        // ========================================

        void HandleMeteorShadow(MeteorShadowEvent shadow)
        {
            Material mat = GroundFootprintMarker.GetSharedDefaultMaterial();
            GroundFootprintMarker.GetSharedAdditiveMaterial();

            // The center cell's surface top is sampled once; the shadow, ring, rim and meteor path
            // all build on that fixed ground point.
            float groundY = SurfaceTopOf(shadow.Cell);
            var v = new MeteorShadowVisual
            {
                Cell = shadow.Cell,
                SafetyLifetimeSeconds = meteorShadowSafetyLifetimeSeconds,
                GroundCenter = GridWorldMapping.CellCenterToWorld(shadow.Cell, groundY),
                LeadSeconds = ShadowLeadSeconds,
                RimColor = ResolveEdgeColor(shadow.CasterTeam),
            };

            var root = new GameObject($"MeteorShadow_{shadow.Cell.X}_{shadow.Cell.Y}");
            root.transform.SetParent(transform, false);
            v.Root = root;

            // Back-to-front: the dark shadow, the warning ring, then the descending meteor.
            v.Shadow = GroundFootprintMarker.CreateWithSprite("Shadow", root.transform, SoftDiscSprite.GetShared(),
                new Color(0f, 0f, 0f, 0.3f), mat);
            // A soft black disc at sorting order -6; UpdateMeteorShadow sets its size and alpha
            // every frame from the fall path.
            v.Shadow.sortingOrder = -6;

            v.Ring = MakeLayer("WarningRing", root.transform, "warning_ring.png", mat, flat: true,
                bottomAnchored: false, sortingOrder: -4);

            // Every flicker frame is resolved with the same head pivot as the first meteor layer,
            // so a frame swap does not shift the head.
            var meteorPivot = new Vector2(MeteorHeadPivotX, MeteorHeadPivotY);
            v.Meteor = MakeLayer("Meteor", root.transform, "meteor_0.png", mat, flat: false,
                bottomAnchored: false, sortingOrder: 50, pivotOverride: meteorPivot);
            v.MeteorFrames = new Sprite[MeteorFlickerFrameCount];
            for (int i = 0; i < v.MeteorFrames.Length; i++)
            {
                // A frame that fails to resolve stays null, and the meteor simply keeps its
                // current sprite on that frame.
                v.MeteorFrames[i] = StarfallArt.TryResolve($"meteor_{i}.png", meteorPivot, out _);
            }

            // The whole splash area's rim is marked until impact.
            v.RimStrips = BuildFootprintRim(root.transform, shadow.Cell, SplashRadiusCells, v.RimColor, mat,
                groundY + edgeHeightAboveGround + 0.02f, edgeThicknessCells);

            // The shadow is posed at elapsed 0 before the first Advance, so it shows on its spawn
            // frame.
            _active.Add(v);
            UpdateMeteorShadow(v);
        }

        void UpdateMeteorShadow(MeteorShadowVisual v)
        {
            Camera cam = Camera.main;
            // Without a camera, a 45-degree pitch stands in, matching the Templar fallback.
            Quaternion camRot = cam != null ? cam.transform.rotation : Quaternion.Euler(45f, 0f, 0f);
            // Both axes use the horizontal projection of the camera's own axes.
            Vector3 camRight = camRot * Vector3.right;
            camRight.y = 0f;
            // If the camera looks straight down the horizontal projection is near zero, so the
            // world axes stand in.
            camRight = camRight.sqrMagnitude > 1e-6f ? camRight.normalized : Vector3.right;
            Vector3 camForward = camRot * Vector3.forward;
            camForward.y = 0f;
            camForward = camForward.sqrMagnitude > 1e-6f ? camForward.normalized : Vector3.forward;
            // The pitch is read from the rotation's Euler x and passed to the fall path with both
            // horizontal axes.
            float tilt = camRot.eulerAngles.x;

            Vector3 ground = v.GroundCenter;

            // MeteorFallPath turns the ground point, camera axes, lead time and elapsed time into
            // shadow, ring and meteor values for this frame.
            MeteorFallPath.Frame frame = MeteorFallPath.Evaluate(
                ground, camRight, camForward, tilt, v.LeadSeconds, v.Elapsed);

            SpriteRenderer shadow = v.Shadow;
            shadow.transform.position = new Vector3(ground.x, ground.y + 0.04f, ground.z);
            shadow.transform.localScale = new Vector3(frame.ShadowDiameter, frame.ShadowDiameter, 1f);
            shadow.color = new Color(0f, 0f, 0f, frame.ShadowAlpha);

            // The warning ring is a fixed-size flat decal centered on the target cell, faded by
            // the ring alpha.
            const float warningRingSide = 3.8636365f;
            PlaceFlat(v.Ring, new Vector3(ground.x, ground.y + 0.048f, ground.z),
                warningRingSide, new Color(1f, 1f, 1f, frame.RingAlpha), frame.RingAlpha > 0f);

            // Unlike the other rims, this one is shown at a constant 0.55 of the team alpha every
            // frame until the impact removes the shadow.
            if (v.RimStrips != null)
            {
                var rimColor = new Color(v.RimColor.r, v.RimColor.g, v.RimColor.b, v.RimColor.a * WarningRimAlpha);
                foreach (SpriteRenderer rim in v.RimStrips)
                {
                    if (rim == null) continue;
                    rim.color = rimColor;
                    rim.enabled = true;
                }
            }

            // The sprite flicker follows real elapsed time.
            int frameIndex = Mathf.FloorToInt(v.Elapsed * MeteorFlickerFps) % MeteorFlickerFrameCount;
            // For example, after 0.2 s the frame index is floor(2.4) mod 2, which is 0. Procedural
            // meteors never swap sprites.
            if (v.MeteorFrames[frameIndex] != null && !v.Meteor.Procedural)
            {
                v.Meteor.Renderer.sprite = v.MeteorFrames[frameIndex];
            }
            v.Meteor.Renderer.enabled = frame.MeteorVisible;
            if (frame.MeteorVisible)
            {
                var t = v.Meteor.Renderer.transform;
                // The meteor sits 0.10 above its path point, faces the camera, and is rolled about
                // the view axis by the frame's roll.
                t.position = frame.MeteorPosition + Vector3.up * 0.10f;
                t.rotation = camRot * Quaternion.Euler(0f, 0f, frame.RollDegrees);
                t.localScale = new Vector3(MeteorSizeCells, MeteorSizeCells, 1f);
                v.Meteor.Renderer.color = EffectiveTint(v.Meteor, 1f);
            }
        }

        void HandleMeteorImpact(MeteorImpactEvent impact)
        {
            // The impact removes the matching shadow's warning layers.
            for (int s = _active.Count - 1; s >= 0; s--)
            {
                // Scanning backward removes only the newest shadow on the impact cell. Any older
                // shadow on that cell waits for its own impact or the safety lifetime.
                if (_active[s] is MeteorShadowVisual shadowVisual && shadowVisual.Cell.Equals(impact.Cell))
                {
                    RemoveAt(s);
                    break;
                }
            }

            // Uses the splash radius current at impact, which can differ from the radius used for
            // the shadow's rim if design data loaded in between.
            int radius = SplashRadiusCells;

            float groundY = SurfaceTopOf(impact.Cell);
            var v = new StarfallImpactVisual
            {
                Cell = impact.Cell,
                SplashRadius = radius,
                GroundCenter = GridWorldMapping.CellCenterToWorld(impact.Cell, groundY),
                RimColor = ResolveEdgeColor(impact.CasterTeam),
            };

            var root = new GameObject($"MeteorImpact_{impact.Cell.X}_{impact.Cell.Y}");
            root.transform.SetParent(transform, false);
            v.Root = root;

            // Back-to-front: crater, cracks, shockwave, smoke, embers, explosion, flash.
            Material mat = GroundFootprintMarker.GetSharedDefaultMaterial();
            Material add = GroundFootprintMarker.GetSharedAdditiveMaterial();
            // Smoke and explosion frames share a bottom-center pivot with their bottom-anchored
            // layers, so frame swaps keep their base on the ground.
            var bottomCenter = new Vector2(0.5f, 0f);

            v.Crater = MakeLayer("Crater", root.transform, "crater.png", mat, flat: true,
                bottomAnchored: false, sortingOrder: -3);
            v.Cracks = MakeLayer("LavaCracks", root.transform, "lava_cracks.png", add, flat: true,
                bottomAnchored: false, sortingOrder: -2);
            v.Shockwave = MakeLayer("Shockwave", root.transform, "shockwave_ring.png", add, flat: true,
                bottomAnchored: false, sortingOrder: -1);

            v.Smoke = MakeLayer("Smoke", root.transform, "smoke_0.png", mat, flat: false,
                bottomAnchored: true, sortingOrder: 10);
            // Frame arrays are sized by StarfallImpactPhases, and each frame that fails to resolve
            // stays null.
            v.SmokeFrames = new Sprite[StarfallImpactPhases.SmokeFrameCount];
            for (int i = 0; i < v.SmokeFrames.Length; i++)
            {
                v.SmokeFrames[i] = StarfallArt.TryResolve($"smoke_{i}.png", bottomCenter, out _);
            }

            // Ember specs come from a seed derived from the impact cell, so two impacts on the
            // same cell get the same ember pattern.
            v.EmberSpecs = StarfallImpactPhases.BuildEmbers(StarfallImpactPhases.SeedForCell(impact.Cell.X, impact.Cell.Y), StarfallImpactPhases.EmberCount);
            v.Embers = new Layer[v.EmberSpecs.Length];
            for (int i = 0; i < v.Embers.Length; i++)
            {
                v.Embers[i] = MakeLayer($"Ember_{i}", root.transform, "embers.png", add, flat: false,
                    bottomAnchored: false, sortingOrder: 20);
            }

            v.Explosion = MakeLayer("Explosion", root.transform, "explosion_0.png", mat, flat: false,
                bottomAnchored: true, sortingOrder: 30);
            v.ExplosionFrames = new Sprite[StarfallImpactPhases.ExplosionFrameCount];
            for (int i = 0; i < v.ExplosionFrames.Length; i++)
            {
                v.ExplosionFrames[i] = StarfallArt.TryResolve($"explosion_{i}.png", bottomCenter, out _);
            }

            v.Flash = MakeLayer("Flash", root.transform, "flash.png", add, flat: false,
                bottomAnchored: false, sortingOrder: 40);

            // The impact rim replaces the shadow's rim, faded by the impact phase's rim alpha.
            v.RimStrips = BuildFootprintRim(root.transform, impact.Cell, radius, v.RimColor, mat,
                groundY + edgeHeightAboveGround + 0.02f, edgeThicknessCells);

            _active.Add(v);
            UpdateStarfallImpact(v);
        }

        // Builds one Starfall layer from its authored art, or a procedural marker quad when the
        // art is missing.
        Layer MakeLayer(string name, Transform parent, string fileName, Material material, bool flat,
            bool bottomAnchored, int sortingOrder, Vector2? pivotOverride = null)
        {
            // A pivot override wins. Otherwise bottom-anchored layers pivot at the bottom center
            // and all others at the center.
            Vector2 pivot = pivotOverride ?? (bottomAnchored ? new Vector2(0.5f, 0f) : new Vector2(0.5f, 0.5f));
            Sprite sprite = StarfallArt.TryResolve(fileName, pivot, out _);
            var layer = new Layer
            {
                Procedural = sprite == null,
                BottomAnchored = bottomAnchored,
                Additive = material == GroundFootprintMarker.GetSharedAdditiveMaterial(),
            };
            // A flat layer uses the rotated creator and a billboard layer the unrotated one; the
            // caller then orients each layer every frame.
            if (sprite != null)
            {
                layer.Renderer = flat
                    ? GroundFootprintMarker.CreateWithSprite(name, parent, sprite, Color.white, material)
                    : GroundFootprintMarker.CreateUnrotatedWithSprite(name, parent, sprite, Color.white, material);
            }
            else
            {
                // Missing art falls back to a marker-colored quad on the default material, even
                // for additive layers. Additive still records what the caller asked for, but
                // EffectiveTint ignores it for procedural layers.
                Material fallback = GroundFootprintMarker.GetSharedDefaultMaterial();
                layer.Renderer = flat
                    ? GroundFootprintMarker.Create(name, parent, VfxStatusArt.NoArtMarkerColor, fallback)
                    : GroundFootprintMarker.CreateUnrotated(name, parent, VfxStatusArt.NoArtMarkerColor, fallback);
            }
            // Every layer starts disabled, and the Place helpers enable it only while its alpha is
            // above zero.
            layer.Renderer.sortingOrder = sortingOrder;
            layer.Renderer.enabled = false;
            return layer;
        }

        void UpdateStarfallImpact(StarfallImpactVisual v)
        {
            StarfallImpactPhases.Frame frame = StarfallImpactPhases.Evaluate(v.Elapsed);

            Camera cam = Camera.main;
            Quaternion camRot = cam != null ? cam.transform.rotation : Quaternion.identity;
            Vector3 camUp = camRot * Vector3.up;
            // The splash square side in cells. For example, radius 1 gives 3, and the crater and
            // crack quads then span 3 / 0.88 ≈ 3.41 cells.
            float splashSide = (2 * v.SplashRadius + 1) * 1f;
            const float lift = 0.1f;
            Vector3 ground = v.GroundCenter;

            PlaceFlat(v.Crater, new Vector3(ground.x, ground.y + 0.042f, ground.z), splashSide / DecalContentFraction,
                new Color(1f, 1f, 1f, frame.CraterAlpha), frame.CraterAlpha > 0f);

            // The crack alpha is capped by whether another live crater lies on this cell or one of
            // the eight around it.
            float crackCap = StarfallImpactPhases.CrackTintCap(IsAnotherLiveCraterNear(v));
            PlaceFlat(v.Cracks, new Vector3(ground.x, ground.y + 0.044f, ground.z), splashSide / DecalContentFraction,
                new Color(1f, 1f, 1f, frame.CrackAlpha * crackCap), frame.CrackAlpha > 0f);

            // The shockwave's diameter is twice the phase radius, corrected by the decal content
            // fraction.
            PlaceFlat(v.Shockwave, new Vector3(ground.x, ground.y + 0.046f, ground.z),
                2f * frame.ShockwaveRadius / DecalContentFraction,
                new Color(1f, 1f, 1f, frame.ShockwaveAlpha), frame.ShockwaveAlpha > 0f);

            Vector3 flashPosition = ground + Vector3.up * (lift + 0.9f);
            PlaceBillboard(v.Flash, flashPosition, camRot, camUp, StarfallImpactPhases.FlashSizeCells * frame.FlashScale,
                new Color(1f, 1f, 1f, frame.FlashAlpha), frame.FlashAlpha > 0f);

            // A frame index from the phases only swaps the sprite when that frame resolved and the
            // layer has real art.
            if (v.ExplosionFrames[frame.ExplosionFrame] != null && !v.Explosion.Procedural)
            {
                v.Explosion.Renderer.sprite = v.ExplosionFrames[frame.ExplosionFrame];
            }
            // The explosion stands at the near edge of the splash, as seen from the camera.
            Vector3 camForward = camRot * Vector3.forward;
            camForward.y = 0f;
            camForward = camForward.sqrMagnitude > 1e-6f ? camForward.normalized : Vector3.zero;
            // The explosion is pulled toward the camera by the splash radius along the horizontal
            // view direction. When the camera looks straight down, that direction is zero and the
            // explosion stays at the center.
            Vector3 explosionBase = ground - camForward * (v.SplashRadius * 1f);
            PlaceBillboard(v.Explosion, explosionBase + Vector3.up * lift, camRot, camUp, StarfallImpactPhases.ExplosionSizeCells,
                new Color(1f, 1f, 1f, frame.ExplosionAlpha), frame.ExplosionVisible);

            if (v.SmokeFrames[frame.SmokeFrame] != null && !v.Smoke.Procedural)
            {
                v.Smoke.Renderer.sprite = v.SmokeFrames[frame.SmokeFrame];
            }
            // Smoke rises by the phase's height above the ground, with scale and alpha also taken
            // from the frame.
            PlaceBillboard(v.Smoke, ground + Vector3.up * (lift + frame.SmokeRise), camRot, camUp, frame.SmokeScale,
                new Color(1f, 1f, 1f, frame.SmokeAlpha), frame.SmokeAlpha > 0f);

            for (int i = 0; i < v.Embers.Length; i++)
            {
                (float x, float y, float z) = StarfallImpactPhases.EmberOffset(in v.EmberSpecs[i], v.Elapsed);
                // Each ember's offset comes from its own spec and the elapsed time. Its size is
                // twice the spec size, and all embers share one alpha.
                PlaceBillboard(v.Embers[i], ground + new Vector3(x, lift + 0.3f + y, z), camRot, camUp,
                    v.EmberSpecs[i].Size * 2f, new Color(1f, 1f, 1f, frame.EmberAlpha), frame.EmberAlpha > 0f);
            }

            // The rim follows the frame's rim alpha and is disabled once that alpha reaches zero.
            if (v.RimStrips != null)
            {
                var rimColor = new Color(v.RimColor.r, v.RimColor.g, v.RimColor.b, v.RimColor.a * frame.RimAlpha);
                foreach (SpriteRenderer rim in v.RimStrips)
                {
                    if (rim == null) continue;
                    rim.color = rimColor;
                    rim.enabled = frame.RimAlpha > 0f;
                }
            }
        }

        // Procedural layers keep the marker color; additive layers fade through their RGB.
        internal static Color EffectiveTint(Layer layer, float fade)
        {
            // A procedural quad keeps the marker color and fades only its alpha.
            if (layer.Procedural)
            {
                Color marker = VfxStatusArt.NoArtMarkerColor;
                return new Color(marker.r, marker.g, marker.b, marker.a * fade);
            }
            // An alpha-blended layer is white and fades through alpha.
            if (!layer.Additive) return new Color(1f, 1f, 1f, fade);
            // An additive layer fades through RGB with alpha fixed at 1, since additive blending
            // darkens toward invisible. For example, a fade of 0.25 gives (0.25, 0.25, 0.25, 1).
            return new Color(fade, fade, fade, 1f);
        }

        /// <summary>
        /// The overload without yaw leaves rotation untouched. This one, once visible, lays the
        /// quad flat with a 90-degree pitch and then turns it by the negated yaw about world up.
        /// </summary>
        static void PlaceFlat(Layer layer, Vector3 position, float sideCells, Color color, bool visible, float yawDegrees)
        {
            PlaceFlat(layer, position, sideCells, color, visible);
            if (visible)
            {
                layer.Renderer.transform.rotation = Quaternion.Euler(0f, -yawDegrees, 0f) * Quaternion.Euler(90f, 0f, 0f);
            }
        }

        static void PlaceFlat(Layer layer, Vector3 position, float sideCells, Color color, bool visible)
        {
            // A hidden layer keeps its last transform and color; only the enabled flag changes.
            layer.Renderer.enabled = visible;
            if (!visible) return;
            layer.Renderer.transform.position = position;
            layer.Renderer.transform.localScale = new Vector3(sideCells, sideCells, 1f);
            layer.Renderer.color = EffectiveTint(layer, color.a);
        }

        /// <summary>
        /// Sets position, camera-facing rotation, square scale and tint. Only the alpha of the
        /// given color is used, passed through EffectiveTint.
        /// </summary>
        static void PlaceBillboard(Layer layer, Vector3 position, Quaternion camRotation, Vector3 camUp, float sideCells, Color color, bool visible)
        {
            layer.Renderer.enabled = visible;
            if (!visible) return;
            var t = layer.Renderer.transform;
            // A procedural quad is centered, so a bottom-anchored one is lifted by half its size.
            t.position = layer.Procedural && layer.BottomAnchored ? position + camUp * (0.5f * sideCells) : position;
            t.rotation = camRotation;
            t.localScale = new Vector3(sideCells, sideCells, 1f);
            layer.Renderer.color = EffectiveTint(layer, color.a);
        }

        /// <summary>
        /// A Chebyshev distance of 1 or less covers the same cell and its eight neighbours. Only
        /// impacts whose crater phase still counts as live are considered.
        /// </summary>
        bool IsAnotherLiveCraterNear(StarfallImpactVisual self)
        {
            foreach (ActiveVisual visual in _active)
            {
                if (ReferenceEquals(visual, self)) continue;
                if (visual is StarfallImpactVisual other
                    && StarfallImpactPhases.CraterIsLive(other.Elapsed)
                    && other.Cell.ChebyshevDistanceTo(self.Cell) <= 1)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds one strip per boundary flag on each cell of the square footprint, in north, east,
        /// south, west order. The caller owns the returned list and fades the strips.
        /// </summary>
        internal static List<SpriteRenderer> BuildFootprintRim(Transform parent, Cell center, int radiusCells,
            Color edgeColor, Material material, float heightAboveGround, float thicknessCells)
        {
            var strips = new List<SpriteRenderer>();
            foreach (KeyValuePair<Cell, CellBoundaryBuilder.Edges> boundary in
                CellBoundaryBuilder.BuildBoundaries(CellBoundaryBuilder.SquareFootprint(center, radiusCells)))
            {
                foreach (CellBoundaryBuilder.Edges edge in new[]
                {
                    CellBoundaryBuilder.Edges.North, CellBoundaryBuilder.Edges.East,
                    CellBoundaryBuilder.Edges.South, CellBoundaryBuilder.Edges.West,
                })
                {
                    // Edges is a flag set, so a corner cell can contribute two strips.
                    if ((boundary.Value & edge) != 0)
                    {
                        strips.Add(GroundEffectDecalBuilder.CreateEdgeStrip(parent, boundary.Key, edge, edgeColor, material, heightAboveGround, thicknessCells));
                    }
                }
            }
            return strips;
        }

        /// <summary>
        /// Draws the boundary of a single cell. When BuildBoundaries has no entry for that cell, it
        /// draws nothing.
        /// </summary>
        static void BuildCellRim(Transform parent, Cell cell, Color edgeColor, Material material,
            float edgeHeightAboveGround, float edgeThicknessCells)
        {
            var cells = new HashSet<Cell> { cell };
            if (!CellBoundaryBuilder.BuildBoundaries(cells).TryGetValue(cell, out CellBoundaryBuilder.Edges edges)) return;
            if ((edges & CellBoundaryBuilder.Edges.North) != 0)
                GroundEffectDecalBuilder.CreateEdgeStrip(parent, cell, CellBoundaryBuilder.Edges.North, edgeColor, material, edgeHeightAboveGround, edgeThicknessCells);
            if ((edges & CellBoundaryBuilder.Edges.East) != 0)
                GroundEffectDecalBuilder.CreateEdgeStrip(parent, cell, CellBoundaryBuilder.Edges.East, edgeColor, material, edgeHeightAboveGround, edgeThicknessCells);
            if ((edges & CellBoundaryBuilder.Edges.South) != 0)
                GroundEffectDecalBuilder.CreateEdgeStrip(parent, cell, CellBoundaryBuilder.Edges.South, edgeColor, material, edgeHeightAboveGround, edgeThicknessCells);
            if ((edges & CellBoundaryBuilder.Edges.West) != 0)
                GroundEffectDecalBuilder.CreateEdgeStrip(parent, cell, CellBoundaryBuilder.Edges.West, edgeColor, material, edgeHeightAboveGround, edgeThicknessCells);
        }

        // ========================================
        //  Truesight
        // ========================================

        void SpawnTruesightPulse(EntityId casterId, EntitySnapshot snapshot)
        {
            // The radius comes from the footprint table, and the ground center is the caster's
            // current cell on its surface top, fixed at spawn.
            int radius = GroundEffectFootprint.RadiusCellsFor(TruesightSkillId);
            Cell cell = snapshot.CurrentCell;
            var v = new TruesightPulseVisual
            {
                CasterId = casterId,
                Radius = radius,
                GroundCenter = GridWorldMapping.CellCenterToWorld(cell, SurfaceTopOf(cell)),
            };
            var root = new GameObject("TruesightPulse");
            root.transform.SetParent(transform, false);
            v.Root = root;

            // The eye and sparkles are billboards drawn on top; the ring and border strips lie
            // flat at sorting order -4.
            v.Eye = WarlockVfxLayer.Create("Eye", root.transform, TruesightSkillId, "eye_sigil.png",
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5, 0f);
            v.Ring = WarlockVfxLayer.Create("PulseRing", root.transform, TruesightSkillId, "pulse_ring.png",
                WarlockVfxLayer.Blend.Alpha, true, false, -4, 0f);
            v.Border = new WarlockVfxLayer[4];
            for (int i = 0; i < v.Border.Length; i++)
            {
                v.Border[i] = WarlockVfxLayer.Create($"Border_{i}", root.transform, TruesightSkillId, "border_strip.png",
                    WarlockVfxLayer.Blend.Alpha, true, false, -4, 0f);
            }
            // Sparkle count comes from TruesightPulsePhases, which also places each sparkle by
            // index.
            v.Sparkles = new WarlockVfxLayer[TruesightPulsePhases.SparkleCount];
            for (int i = 0; i < v.Sparkles.Length; i++)
            {
                v.Sparkles[i] = WarlockVfxLayer.Create($"Sparkle_{i}", root.transform, TruesightSkillId, "gold_sparkle.png",
                    WarlockVfxLayer.Blend.AdditiveOnTop, false, false, 5, 0f);
            }

            // The pulse is posed once at elapsed 0 so its layers are set on the spawn frame.
            _active.Add(v);
            UpdateTruesightPulse(v);
        }

        void UpdateTruesightPulse(TruesightPulseVisual v)
        {
            float elapsed = v.Elapsed;
            Vector3 ground = v.GroundCenter;
            Camera cam = Camera.main;
            Quaternion camRot = cam != null ? cam.transform.rotation : Quaternion.identity;
            // Half the boundary side for this radius; both the border strips and the sparkle orbit
            // use it.
            float half = TruesightPulsePhases.BoundaryHalfCells(v.Radius);

            // The eye follows the caster's own render position.
            float eyeAlpha = TruesightPulsePhases.EyeAlpha(elapsed);
            if (eyeAlpha > 0f && _subscribedSource != null)
            {
                // Without a render position, this falls back to the ground center's world x and z.
                // The eye's height comes from the surface top of the rounded cell.
                Vec2 casterPos = _subscribedSource.TryGetRenderPosition(v.CasterId, out Vec2 rp) ? rp : new Vec2(ground.x, ground.z);
                Vector3 casterWorld = GridWorldMapping.CellPositionToWorld(casterPos,
                    SurfaceTopOf(new Cell(Mathf.RoundToInt(casterPos.X), Mathf.RoundToInt(casterPos.Y))));
                const float eyeSize = 1.263158f;
                // The eye sits 3.15 units along the camera's up axis above the caster, so it stays
                // above the caster on screen at any pitch.
                Vector3 eyePosition = casterWorld + camRot * Vector3.up * 3.15f;
                v.Eye.PlaceBillboard(eyePosition, camRot, eyeSize, eyeSize, eyeAlpha, 0f);
            }
            else
            {
                v.Eye.Hide();
            }

            float ringAlpha = TruesightPulsePhases.RingAlpha(elapsed);
            float ringRadius = TruesightPulsePhases.RingRadiusCells(elapsed, v.Radius);
            // The ring hides while its radius is 0.05 cells or less, so it never shows as a tiny
            // dot at the pulse start.
            if (ringAlpha > 0f && ringRadius > 0.05f)
            {
                v.Ring.PlaceFlat(new Vector3(ground.x, ground.y + 0.05f, ground.z), 2f * ringRadius / PulseRingContent, ringAlpha, 0f);
            }
            else
            {
                v.Ring.Hide();
            }

            float borderAlpha = TruesightPulsePhases.BorderAlpha(elapsed);
            const float borderThickness = 0.5f;
            for (int i = 0; i < v.Border.Length; i++)
            {
                WarlockVfxLayer strip = v.Border[i];
                if (borderAlpha <= 0f)
                {
                    strip.Hide();
                    continue;
                }
                // Indices 0 and 1 offset along +z and -z and run along x; indices 2 and 3 offset
                // along +x and -x and are yawed 90 degrees.
                bool northSouth = i < 2;
                float sign = i % 2 == 0 ? 1f : -1f;
                Vector3 offset = northSouth ? new Vector3(0f, 0f, sign * half) : new Vector3(sign * half, 0f, 0f);
                strip.Renderer.enabled = true;
                var t = strip.Renderer.transform;
                t.position = new Vector3(ground.x, ground.y + 0.048f, ground.z) + offset;
                t.rotation = Quaternion.Euler(0f, northSouth ? 0f : 90f, 0f) * Quaternion.Euler(90f, 0f, 0f);
                // The strip length covers the full boundary plus one thickness, so neighbouring
                // strips overlap at the corners. The x scale is divided by 8 and the y scale is
                // fixed at the thickness.
                t.localScale = new Vector3((2f * half + borderThickness) / 8f, borderThickness, 1f);
                strip.SetFade(borderAlpha);
            }

            float sparkleAlpha = TruesightPulsePhases.SparkleAlpha(elapsed);
            for (int i = 0; i < v.Sparkles.Length; i++)
            {
                if (sparkleAlpha <= 0f)
                {
                    v.Sparkles[i].Hide();
                    continue;
                }
                (float x, float z) = TruesightPulsePhases.SparklePosition(i, elapsed, half);
                const float sparkleSize = 0.35f;
                // Sparkles hover 0.15 above the ground center at offsets from their phase, all
                // sharing one size and alpha.
                v.Sparkles[i].PlaceBillboard(new Vector3(ground.x + x, ground.y + 0.15f, ground.z + z), camRot,
                    sparkleSize, sparkleSize, sparkleAlpha, 0f);
            }
        }

        /// <summary>
        /// No pulse spawns without a source or a caster snapshot.
        /// </summary>
        void SpawnPulse(EntityId casterId)
        {
            if (_subscribedSource == null || !_subscribedSource.TryGetEntitySnapshot(casterId, out EntitySnapshot snapshot)) return;
            SpawnTruesightPulse(casterId, snapshot);
        }

        /// <summary>
        /// Destroys the Templar reactions, the song flashes and every fixed-lifetime visual, and
        /// then empties all three lists.
        /// </summary>
        void ClearAll()
        {
            ClearTemplar();
            ClearCantor();
            foreach (ActiveVisual visual in _active) DestroyRoot(visual.Root);
            _active.Clear();
        }

        static void DestroyRoot(GameObject root)
        {
            if (root == null) return;
            // Object.Destroy is deferred and needs play mode, so edit-mode callers such as tests
            // get DestroyImmediate instead.
            if (Application.isPlaying)
            {
                Object.Destroy(root);
                return;
            }
            Object.DestroyImmediate(root);
        }

        /// <summary>
        /// The common base for _active: the root owns every renderer of the visual, and Elapsed is
        /// the seconds added by Advance.
        /// </summary>
        abstract class ActiveVisual
        {
            public GameObject Root;
            public float Elapsed;
        }

        /// <summary>
        /// Advance removes this kind once Elapsed reaches DurationSeconds, without any per-frame
        /// posing.
        /// </summary>
        sealed class SimpleBurst : ActiveVisual
        {
            public float DurationSeconds;
        }

        sealed class MeteorShadowVisual : ActiveVisual
        {
            public Cell Cell;
            public float SafetyLifetimeSeconds;
            public Vector3 GroundCenter;
            /// <summary>
            /// LeadSeconds is copied from ShadowLeadSeconds at spawn, and the fall path uses it
            /// every frame.
            /// </summary>
            public float LeadSeconds;
            public Color RimColor;
            public SpriteRenderer Shadow;
            public Layer Ring;
            public Layer Meteor;
            public Sprite[] MeteorFrames;
            public List<SpriteRenderer> RimStrips;
        }

        sealed class StarfallImpactVisual : ActiveVisual
        {
            public Cell Cell;
            public Vector3 GroundCenter;
            /// <summary>
            /// The splash radius is in cells, fixed at spawn, and sets the decal side and the
            /// explosion's offset.
            /// </summary>
            public int SplashRadius;
            public Color RimColor;
            public List<SpriteRenderer> RimStrips;
            public Layer Flash;
            public Layer Explosion;
            public Layer Smoke;
            public Layer Shockwave;
            public Layer Crater;
            public Layer Cracks;
            public Layer[] Embers;
            /// <summary>
            /// The ember specs run parallel to Embers by index.
            /// </summary>
            public StarfallImpactPhases.Ember[] EmberSpecs;
            public Sprite[] ExplosionFrames;
            public Sprite[] SmokeFrames;
        }

        sealed class UnweaveVisual : ActiveVisual
        {
            public Cell Cell;
            public int Radius;
            public Vector3 GroundCenter;
            public Color RimColor;
            public List<SpriteRenderer> RimStrips;
            public Layer Sigil;
            public Layer Swirl;
            public Layer Star;
            public Layer Core;
            public Layer[] Motes;
            public Layer[] Edges;
        }

        /// <summary>
        /// Slots, SlotWorld, SpikeCanvasCells, Spikes and Dust all share one index per spike slot.
        /// </summary>
        sealed class UnearthVisual : ActiveVisual
        {
            public Cell Cell;
            public int Radius;
            public Color RimColor;
            public List<SpriteRenderer> RimStrips;
            public Layer[] Cracks;
            public Layer[] Glow;
            public Layer[] Rubble;
            public UnearthSpikeLayout.Slot[] Slots;
            public Vector3[] SlotWorld;
            public float[] SpikeCanvasCells;
            public Layer[] Spikes;
            public Layer[] Dust;
        }

        /// <summary>
        /// Unlike the other visuals, this one uses WarlockVfxLayer objects directly and keeps the
        /// caster id so the eye can follow the caster.
        /// </summary>
        sealed class TruesightPulseVisual : ActiveVisual
        {
            public EntityId CasterId;
            public Vector3 GroundCenter;
            public int Radius;
            public WarlockVfxLayer Eye;
            public WarlockVfxLayer Ring;
            public WarlockVfxLayer[] Border;
            public WarlockVfxLayer[] Sparkles;
        }

        /// <summary>
        /// A Layer is a struct, so reading one from an array gives a copy. Its flags are set only
        /// at creation, and all later changes go through the shared Renderer reference.
        /// </summary>
        internal struct Layer
        {
            public SpriteRenderer Renderer;
            public bool Procedural;
            public bool BottomAnchored;
            public bool Additive;
        }
    }
}
