/*
 * Shows per-unit buff visuals for statuses reported by a simulation event source: the overcharge
 * sheen, the Templar shield-wall shells, mirror, sharpen and berserk auras with their activation
 * beats, the Cantor sanctified-shield bubble with its cast glow, and the Ascetic awakening visual.
 * Each frame Tick picks the event source (gallery source first, else the simulation runner), moves
 * its EventsDrained subscription to it, and scans every entity's carried statuses once per
 * subscription or world reset, so a viewer that attaches late still shows buffs already in effect.
 * Drained batches go through HandleEvents, which offers each event to the Templar, Cantor and
 * Ascetic handlers before the overcharge and reset fallback; these create, restart or start ending
 * visuals held in per-entity dictionaries. The Tick methods then advance those visuals, end any
 * whose status has left the snapshot when reconciliation is on, hide or drop dead carriers, and
 * destroy finished visuals after each loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Runtime-side reactor for service-layer buff visibility: subscribes to
    /// the simulation's own status/cast events and drives an <see cref="OverchargeAuraVisual"/> per
    /// currently-carried sheen-overlay status. Event-driven, not per-frame-polling — the only per-frame
    /// work is advancing already-running visuals, same as every other <c>*AuraController</c> here.
    /// Sheen-overlay buffs — shield family, Templar mirror/sharpen/berserk, and Sanctified Shield.
    /// </summary>
    public sealed class BuffAuraVisualsController : MonoBehaviour
    {
        /// <summary>
        /// Status id checked against applied, expired and late-scanned statuses; overcharge visuals
        /// are only ever created when this id is also listed in sheenSkillIds.
        /// </summary>
        private const string OverchargeId = "overcharge";

        [Tooltip("Sheen-overlay skill ids this instance reacts to — set from VfxBuffVisibility.SheenOverlayBuffSkillIds by VfxGalleryController.LoadSheet, the same 'sheet-derived, not hand-maintained' shape every other handledSkillIds field here already uses.")]
        public List<string> sheenSkillIds = new List<string>();

        [Tooltip("Body-tint skill ids this instance reacts to — set from VfxBuffVisibility.BodyTintBuffSkillIds.")]
        public List<string> bodyTintSkillIds = new List<string>();
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;
        public float fadeOutSeconds = 0.5f;
        public float popOutSeconds = 0.22f;
        public float popScaleMultiplier = 1.5f;
        /// <summary>scene/player_pawn.prefab's cylinder scale y — kept as a plain number instead, so this
        /// stays "same proven approach, self-contained" rather than coupling to a live Transform.</summary>
        public float bodyHeightCells = 0.65f;
        /// <summary>
        /// When set (the gallery's GalleryVfxEventSource), this controller observes that stand-in
        /// source's drained-events fan-out and reads "current positions" from its own snapshot —
        /// ignoring the <see cref="simulationRunner"/> field entirely — so the preview can drive every
        /// aura in this class with zero SimulationRunner involvement (GAMELOOP §14.2).
        /// </summary>
        public IVfxEventSource galleryEventSource;

        /// <summary>
        /// Its yaw is also the fallback billboard rotation, pitched 45 degrees, when there is no
        /// main camera, and it receives the berserk and awakening camera impulses.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. Used so every sheen overlay billboards the same way the on-unit status overlays do.")]
        public CameraRigController cameraRig;

        /// <summary>
        /// At most one overcharge visual per entity; a second apply restarts the existing one
        /// instead of stacking.
        /// </summary>
        private readonly Dictionary<EntityId, OverchargeAuraVisual> _overcharge = new Dictionary<EntityId, OverchargeAuraVisual>();
        /// <summary>
        /// Finished ids are collected here during the dictionary walk and removed afterwards,
        /// because a Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private readonly List<EntityId> _overchargeToRemove = new List<EntityId>();
        /// <summary>
        /// One awakening visual per Ascetic entity; the companion list below plays the same
        /// collect-then-remove role as the overcharge scratch list.
        /// </summary>
        private readonly Dictionary<EntityId, AwakenedVisual> _asceticAwakened = new Dictionary<EntityId, AwakenedVisual>();
        private readonly List<EntityId> _asceticAwakenedDone = new List<EntityId>();
        private const string AsceticAwakenedStatusId = "awakening";
        public Vfx.UnitRigLookup asceticRigLookup;

        /// <summary>Test-only resolution override — same seam as CameraRigController's DesignDataLoadOverride.</summary>
        internal Func<EntityId, WarlockCharacterRigController> AsceticRigOverride;

        /// <summary>Test-only sink for the one-shot activation impulse — same seam as CameraRigController.AddImpulse.</summary>
        internal Action<float, float, Vector3> AsceticImpulseSink;

        internal int AsceticAwakenedCount => _asceticAwakened.Count;
        internal bool TryGetAsceticAwakened(EntityId id, out AwakenedVisual visual) => _asceticAwakened.TryGetValue(id, out visual);

        // ---- Cantor Sanctified Shield (design/skills.json id "sanctifiedShield") ----

        private const string CantorShieldStatusId = "sanctifiedShield";
        /// <summary>
        /// One bubble per shielded entity, created on the applied status, on a late scan, or on a
        /// shield hit for a carrier not yet tracked.
        /// </summary>
        private readonly Dictionary<EntityId, SanctifiedShieldBubbleVisual> _cantorShields = new Dictionary<EntityId, SanctifiedShieldBubbleVisual>();
        private readonly List<EntityId> _cantorShieldDone = new List<EntityId>();
        /// <summary>
        /// Created lazily through CantorCastGlow on first access and advanced every Cantor tick,
        /// with or without shields.
        /// </summary>
        private KyrieCastGlowVisual _cantorCastGlow;
        /// <summary>
        /// Width of the ally-cast latch window in rendered frames: a cast seen on frame 100 still
        /// latches a shield whose status applies on frame 103 (103 - 100 = 3), but not on frame
        /// 104, where the stale sweep drops it.
        /// </summary>
        private const int CantorAllyCastFrames = 3;
        private readonly List<EntityId> _cantorStaleScratch = new List<EntityId>();
        /// <summary>
        /// Maps an ally target to the frame its Sanctified Shield cast completed, kept until a
        /// shield picks it up or the record ages past the latch window.
        /// </summary>
        private readonly Dictionary<EntityId, int> _cantorAllyCasts = new Dictionary<EntityId, int>();

        internal int CantorShieldCount => _cantorShields.Count;
        internal bool TryGetCantorShield(EntityId id, out SanctifiedShieldBubbleVisual visual) => _cantorShields.TryGetValue(id, out visual);
        /// <summary>
        /// Lazily creates the glow parented to this controller, so tests and the Cantor tick share
        /// the one instance.
        /// </summary>
        internal KyrieCastGlowVisual CantorCastGlow => _cantorCastGlow ??= new KyrieCastGlowVisual(transform);

        // ---- Templar activation beats ----

        private readonly List<TemplarActivationVisual> _templarBeats = new List<TemplarActivationVisual>();
        /// <summary>
        /// Parallel to the beat list: the target at index i belongs to the beat at index i, so both
        /// lists must always be added to and removed from together.
        /// </summary>
        private readonly List<EntityId> _templarBeatTargets = new List<EntityId>();

        // ---- Templar duty auras ----

        private readonly CoverLinkMap _templarLinks = new CoverLinkMap();
        /// <summary>
        /// Keys are current shield-wall carriers; true means the status arrived live this session
        /// and the shell has not yet been built, false means it was found by a late scan or its
        /// shell already exists.
        /// </summary>
        private readonly Dictionary<EntityId, bool> _templarWallOwners = new Dictionary<EntityId, bool>();
        private readonly Dictionary<EntityId, TemplarShellVisual> _templarShells = new Dictionary<EntityId, TemplarShellVisual>();
        private readonly Dictionary<EntityId, TemplarMirrorVisual> _templarMirrors = new Dictionary<EntityId, TemplarMirrorVisual>();
        private readonly Dictionary<EntityId, TemplarSharpenVisual> _templarSharpens = new Dictionary<EntityId, TemplarSharpenVisual>();
        private readonly Dictionary<EntityId, BerserkAuraVisual> _templarBerserks = new Dictionary<EntityId, BerserkAuraVisual>();
        private const string TemplarShieldWallId = "shieldWall";
        private const string TemplarMirrorShieldId = "mirrorShield";
        private const string TemplarSharpenId = "sharpen";
        private const string TemplarBerserkId = "berserk";
        /// <summary>
        /// Counts berserk impulse requests, including ones where no shake is sent because the
        /// camera rig or source is missing.
        /// </summary>
        private int _templarBerserkImpulses = 0;

        /// <summary>
        /// Rebuilt every reconcile: wall owners get weight 1 and their living linked allies get
        /// TemplarAuraPhases.AllyWeight.
        /// </summary>
        private readonly Dictionary<EntityId, float> _templarShellWanted = new Dictionary<EntityId, float>();
        private readonly List<EntityId> _templarScratchIds = new List<EntityId>();

        /// <summary>
        /// Internal read-outs for tests; none of them changes state.
        /// </summary>
        internal int DebugTemplarShellCount => _templarShells.Count;
        internal TemplarShellVisual DebugTemplarShell(EntityId id) => _templarShells.TryGetValue(id, out var v) ? v : null;
        internal TemplarMirrorVisual DebugTemplarMirror(EntityId id) => _templarMirrors.TryGetValue(id, out var v) ? v : null;
        internal TemplarSharpenVisual DebugTemplarSharpen(EntityId id) => _templarSharpens.TryGetValue(id, out var v) ? v : null;
        internal BerserkAuraVisual DebugTemplarBerserk(EntityId id) => _templarBerserks.TryGetValue(id, out var v) ? v : null;
        internal int DebugTemplarBerserkImpulses => _templarBerserkImpulses;
        internal CoverLinkMap DebugTemplarLinks => _templarLinks;
        internal int DebugTemplarBeatCount => _templarBeats.Count;
        internal TemplarActivationVisual DebugTemplarBeat(int index) => _templarBeats[index];

        /// <summary>
        /// Scans the parallel lists for an entry whose target and beat kind both match.
        /// </summary>
        internal bool DebugTemplarHasBeat(EntityId target, TemplarBeat beat)
        {
            for (var i = 0; i < _templarBeats.Count; i++)
            {
                if (_templarBeatTargets[i].Equals(target) && _templarBeats[i].Beat == beat) return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces rather than stacks: any running beat of the same kind on the same target is
        /// destroyed first, walking backwards so RemoveAt does not skip the next entry, before the
        /// fresh beat is appended.
        /// </summary>
        private void StartTemplarBeat(EntityId target, TemplarBeat beat)
        {
            for (var i = _templarBeats.Count - 1; i >= 0; i--)
            {
                if (!_templarBeatTargets[i].Equals(target)) continue;
                if (_templarBeats[i].Beat != beat) continue;
                _templarBeats[i].Destroy();
                _templarBeats.RemoveAt(i);
                _templarBeatTargets.RemoveAt(i);
            }
            _templarBeats.Add(new TemplarActivationVisual(transform, beat));
            _templarBeatTargets.Add(target);
        }

        /// <summary>
        /// Handles the four Templar statuses and the activation beats; any status id outside those
        /// four cases falls through without setting handled, so the overcharge fallback can still
        /// see it.
        /// </summary>
        private void HandleEventTemplar(ISimEvent evt, ref bool handled)
        {
            _templarLinks.Handle(evt);
            switch (evt)
            {
                case StatusAppliedEvent applied:
                    // The beat is started for any status that TemplarActivationPhases maps to one,
                    // independently of the per-status cases below.
                    if (TemplarActivationPhases.TryBeatFor(applied.StatusId, out var beat))
                        StartTemplarBeat(applied.TargetId, beat);
                    switch (applied.StatusId)
                    {
                        case TemplarShieldWallId:
                            // Only records ownership; the shell itself is created or updated on
                            // the next tick by ReconcileTemplarShells.
                            _templarWallOwners[applied.TargetId] = true;
                            handled = true;
                            break;
                        case TemplarMirrorShieldId:
                            // startFull false plays the intro, whereas the late scan passes true
                            // for a status already running.
                            StartTemplarMirror(applied.TargetId, startFull: false);
                            handled = true;
                            break;
                        case TemplarSharpenId:
                            StartTemplarSharpen(applied.TargetId, startFull: false);
                            handled = true;
                            break;
                        case TemplarBerserkId:
                            StartTemplarBerserk(applied.TargetId, startFull: false);
                            // Only a live berserk application asks for the camera shake; a
                            // late-scanned berserk does not.
                            RequestTemplarBerserkImpulse(applied.TargetId);
                            handled = true;
                            break;
                    }
                    break;

                case StatusExpiredEvent expired:
                    switch (expired.StatusId)
                    {
                        case TemplarShieldWallId:
                            // Dropping the owner removes it, and the allies it covered, from the
                            // wanted set, so the next reconcile starts ending their shells.
                            _templarWallOwners.Remove(expired.TargetId);
                            handled = true;
                            break;
                        case TemplarMirrorShieldId:
                            if (_templarMirrors.TryGetValue(expired.TargetId, out var mirror)) mirror.BeginEnd();
                            handled = true;
                            break;
                        case TemplarSharpenId:
                            if (_templarSharpens.TryGetValue(expired.TargetId, out var sharpen)) sharpen.BeginEnd();
                            handled = true;
                            break;
                        case TemplarBerserkId:
                            if (_templarBerserks.TryGetValue(expired.TargetId, out var berserk))
                                berserk.BeginEnd(expired.Reason == StatusExpireReason.BurnedOut);
                            handled = true;
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles the Sanctified Shield cast, apply, expire and hit events plus the parts of a
        /// world reset that concern the Cantor.
        /// </summary>
        private void HandleEventCantor(ISimEvent evt, ref bool handled)
        {
            switch (evt)
            {
                case CastCompletedEvent cast:
                    // Only a completed, non-fizzled cast at a target other than the caster counts
                    // as an ally cast; self-casts keep the default formation start.
                    if (cast.SkillId == CantorShieldStatusId && !cast.Fizzled
                        && cast.TargetId.HasValue && !cast.TargetId.Value.Equals(cast.CasterId))
                    {
                        // If the bubble already exists and has not yet reached the ally formation
                        // point, its start is moved there directly instead of recording the frame.
                        if (_cantorShields.TryGetValue(cast.TargetId.Value, out var arriving)
                            && arriving.Elapsed < SanctifiedShieldPhases.FormStartAlly)
                            arriving.FormStart = SanctifiedShieldPhases.FormStartAlly;
                        else
                            _cantorAllyCasts[cast.TargetId.Value] = Time.frameCount; // normal case: the status follows this frame
                    }
                    break;
                // Not marked handled, so the same reset also reaches ClearAll in HandleEvents.
                case WorldResetEvent:
                    _cantorCastGlow?.Clear();
                    _cantorAllyCasts.Clear();
                    break;
                case StatusAppliedEvent applied:
                    if (applied.StatusId != CantorShieldStatusId) break;
                    StartCantorShield(applied.TargetId, lateViewer: false);
                    handled = true;
                    break;
                case StatusExpiredEvent expired:
                    if (expired.StatusId != CantorShieldStatusId) break;
                    if (_cantorShields.TryGetValue(expired.TargetId, out var visual))
                        visual.BeginEnd(expired.Reason);
                    handled = true;
                    break;
                // Never marks handled; the main switch has no case for this event anyway.
                case ShieldAbsorbedEvent absorbed:
                    if (!_cantorShields.TryGetValue(absorbed.TargetId, out var hit))
                        hit = StartCantorShield(absorbed.TargetId, lateViewer: true); // already carried from before this viewer spawned
                    // The hit gets the crack threshold and the attacker offset, which is null for
                    // self-hits or unreadable positions.
                    hit?.OnAbsorbed(absorbed, CantorShieldHits, CantorAttackerDelta(absorbed));
                    break;
            }
        }

        /// <summary>
        /// An awakening status starts the visual, snapping on when the unit's own awakening cast is
        /// in the same batch; its expiry starts the ending.
        /// </summary>
        private void HandleEventAscetic(ISimEvent evt, ref bool handled)
        {
            switch (evt)
            {
                case StatusAppliedEvent applied:
                    if (applied.StatusId != AsceticAwakenedStatusId) break;
                    StartAsceticAwakened(applied.TargetId, AsceticBatchHasAwakeningCast(applied.TargetId));
                    handled = true;
                    break;
                case StatusExpiredEvent expired:
                    if (expired.StatusId != AsceticAwakenedStatusId) break;
                    if (_asceticAwakened.TryGetValue(expired.TargetId, out var visual))
                        visual.BeginEnd();
                    handled = true;
                    break;
            }
        }

        /// <summary>
        /// The test override, when set, wins outright; otherwise the rig comes from the lookup, or
        /// null when there is no lookup or it has no rig for this id.
        /// </summary>
        private WarlockCharacterRigController ResolveAsceticRig(EntityId id)
        {
            if (AsceticRigOverride != null) return AsceticRigOverride(id);
            return asceticRigLookup != null && asceticRigLookup.TryGetRig(id, out var rig) ? rig : null;
        }

        /// <summary>Whether this same drained batch carried the Ascetic's own activation cast — the same-batch test that chooses snap-on vs rising-edge-on.</summary>
        private bool AsceticBatchHasAwakeningCast(EntityId unit)
        {
            // Null outside HandleEvents, so late-scanned or directly started visuals never count
            // as activations.
            if (_batch == null) return false;
            foreach (var evt in _batch)
            {
                if (evt is CastCompletedEvent cast && !cast.Fizzled
                    && cast.SkillId == AsceticAwakenedStatusId && cast.CasterId.Equals(unit))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A visual already running is restarted only for a fresh activation or when it was fading
        /// out; a plain re-application to a live visual leaves it as is. The impulse fires on every
        /// activation, new or existing.
        /// </summary>
        private void StartAsceticAwakened(EntityId id, bool activation)
        {
            if (_asceticAwakened.TryGetValue(id, out var existing))
            {
                if (activation || existing.Ending) existing.Restart(activation);
                if (activation) AsceticActivationImpulse(id);
                return;
            }
            _asceticAwakened[id] = new AwakenedVisual(transform, activation);
            if (activation) AsceticActivationImpulse(id);
        }

        /// <summary>
        /// Reads the unit's ground position from the render position first, then the snapshot, and
        /// gives up silently if neither is readable.
        /// </summary>
        private void AsceticActivationImpulse(EntityId id)
        {
            var source = ResolveSource();
            if (source == null) return;
            // Same render-position-with-snapshot-fallback read TemplarAuraAnchor uses — readable even when the rig is culled.
            Vector3 world;
            if (source.TryGetRenderPosition(id, out var renderPos)) world = GridWorldMapping.CellPositionToWorld(renderPos, 0f);
            else if (source.TryGetEntitySnapshot(id, out var snap)) world = GridWorldMapping.CellPositionToWorld(snap.Position, 0f);
            else return;

            // The test sink, when set, replaces the camera rig entirely, so tests see the same two
            // fixed values without shaking a camera.
            if (AsceticImpulseSink != null) { AsceticImpulseSink(0.10f, 0.12f, world); return; }
            if (cameraRig != null) cameraRig.AddImpulse(0.10f, 0.12f, world);
        }

        /// <summary>
        /// Destroys every Templar visual and forgets owners and links, because no expiry events
        /// follow a world reset.
        /// </summary>
        private void ClearTemplar()
        {
            foreach (var b in _templarBeats) b.Destroy();
            _templarBeats.Clear();
            _templarBeatTargets.Clear();
            foreach (var v in _templarShells.Values) v.Destroy();
            _templarShells.Clear();
            foreach (var v in _templarMirrors.Values) v.Destroy();
            _templarMirrors.Clear();
            foreach (var v in _templarSharpens.Values) v.Destroy();
            _templarSharpens.Clear();
            foreach (var v in _templarBerserks.Values) v.Destroy();
            _templarBerserks.Clear();
            _templarWallOwners.Clear();
            _templarLinks.Reset();
        }

        private void ClearCantor()
        {
            // Destroys every bubble and drops glow state and pending ally-cast records.
            foreach (var visual in _cantorShields.Values) visual.Destroy();
            _cantorShields.Clear();
            _cantorCastGlow?.Clear();
            _cantorAllyCasts.Clear();
        }

        private void ClearAscetic()
        {
            // Uses the false argument, while finished visuals removed by TickAscetic use true.
            foreach (var visual in _asceticAwakened.Values) visual.Destroy(false);
            _asceticAwakened.Clear();
        }

        /// <summary>
        /// Late-scan counterpart of the applied handler: it only starts visuals for ids not yet
        /// tracked, with startFull true so they appear already established.
        /// </summary>
        private void LateScanStatusTemplar(EntitySnapshot entity, string statusId, ref bool handled)
        {
            switch (statusId)
            {
                case TemplarShieldWallId:
                    // Marked false, not true, so ReconcileTemplarShells builds this owner's shell
                    // with the zero-delay late path rather than the live owner delay.
                    if (!_templarWallOwners.ContainsKey(entity.Id)) _templarWallOwners[entity.Id] = false;
                    handled = true;
                    break;
                case TemplarMirrorShieldId:
                    if (!_templarMirrors.ContainsKey(entity.Id)) StartTemplarMirror(entity.Id, startFull: true);
                    handled = true;
                    break;
                case TemplarSharpenId:
                    if (!_templarSharpens.ContainsKey(entity.Id)) StartTemplarSharpen(entity.Id, startFull: true);
                    handled = true;
                    break;
                case TemplarBerserkId:
                    if (!_templarBerserks.ContainsKey(entity.Id)) StartTemplarBerserk(entity.Id, startFull: true);
                    handled = true;
                    break;
            }
        }

        /// <summary>
        /// Starts a late-viewer bubble only when none exists, leaving running bubbles untouched.
        /// </summary>
        private void LateScanStatusCantor(EntitySnapshot entity, string statusId, ref bool handled)
        {
            if (statusId != CantorShieldStatusId) return;
            if (!_cantorShields.ContainsKey(entity.Id)) StartCantorShield(entity.Id, lateViewer: true);
            handled = true;
        }

        /// <summary>
        /// Starts the non-activation visual only when none exists, so no camera impulse fires for
        /// an awakening already in effect.
        /// </summary>
        private void LateScanStatusAscetic(EntitySnapshot entity, string statusId, ref bool handled)
        {
            if (statusId != AsceticAwakenedStatusId) return;
            if (!_asceticAwakened.ContainsKey(entity.Id)) StartAsceticAwakened(entity.Id, activation: false);
            handled = true;
        }

        /// <summary>
        /// The gallery source, when assigned, always takes precedence over the simulation runner.
        /// </summary>
        private Vfx.IVfxEventSource ResolveSource()
        {
            if (galleryEventSource != null) return galleryEventSource;
            return simulationRunner;
        }

        /// <summary>
        /// Detaches from whichever source Tick last subscribed to, so the source does not keep
        /// calling into a destroyed controller.
        /// </summary>
        private void OnDestroy()
        {
            if (_subscribedSource != null)
                _subscribedSource.EventsDrained -= HandleEvents;
        }

        /// <summary>
        /// Runs once per drained batch; the batch is exposed through _batch only for the duration
        /// of the loop, and the finally clears it even if a handler throws.
        /// </summary>
        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            _batch = events;
            try
            {
            foreach (var evt in events)
            {
                var handled = false;
                // All three family handlers see every event, in this order; handled from any of
                // them skips only the generic switch below.
                HandleEventTemplar(evt, ref handled);
                HandleEventCantor(evt, ref handled);
                HandleEventAscetic(evt, ref handled);
                if (handled) continue;
                switch (evt)
                {
                    case StatusAppliedEvent applied:
                        HandleApplied(applied);
                        break;
                    case StatusExpiredEvent expired:
                        HandleExpired(expired);
                        break;
                    case WorldResetEvent:
                        // No StatusExpiredEvent follows a reset; tear everything down here instead
                        // (GAMELOOP §8.3 — contract-level, not an actor-spawn-orchestrator concern).
                        ClearAll();
                        // Forces the next Tick to rescan snapshots, picking up statuses present in
                        // the reset world.
                        _lateScanDone = false;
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
        /// Overcharge visuals are gated on the sheet-derived id list, so a controller whose list
        /// lacks the overcharge id ignores it.
        /// </summary>
        private void HandleApplied(StatusAppliedEvent applied)
        {
            if (applied.StatusId == OverchargeId && sheenSkillIds.Contains(OverchargeId))
                ApplyOvercharge(applied.TargetId, lateViewer: false);
        }

        /// <summary>
        /// Not gated on the id list; it only acts when a visual for that entity exists.
        /// </summary>
        private void HandleExpired(StatusExpiredEvent expired)
        {
            if (expired.StatusId == OverchargeId
                && _overcharge.TryGetValue(expired.TargetId, out var visual))
                visual.BeginEnd();
        }

        // ---- late viewer attach (GAMELOOP §12.3) ----

        private bool _lateScanDone;
        private IReadOnlyList<ISimEvent> _batch;

        /// <summary>
        /// lateViewer is passed to the visual's constructor for new visuals only; an existing one
        /// is restarted instead.
        /// </summary>
        private void ApplyOvercharge(EntityId targetId, bool lateViewer)
        {
            if (_overcharge.TryGetValue(targetId, out var existing))
            {
                existing.Restart(); // GAMELOOP §4.6.2 idempotency rule
                return;
            }
            _overcharge[targetId] = new OverchargeAuraVisual(transform, lateViewer);
        }

        private void LateUpdate()
        {
            Tick(Time.deltaTime);
        }

        private IVfxEventSource _subscribedSource;

        /// <summary>
        /// Order matters: resubscribe first, stop if the source is missing or not ready, run the
        /// one-time late scan, then advance overcharge, Templar, Cantor and Ascetic visuals.
        /// </summary>
        internal void Tick(float deltaSeconds)
        {
            // Resolved every frame rather than captured once in Awake — the gallery's
            // GalleryVfxEventSource is registered on the controller's host object at
            // LoadSheet time, which happens after this controller's own Awake ran (the
            // controller has to exist before LoadSheet can even find where to register).
            var source = ResolveSource();
            // A changed source, including one becoming null, is unsubscribed, the new one
            // subscribed, and the late scan rearmed so the new source's existing statuses are
            // picked up.
            if (!ReferenceEquals(source, _subscribedSource))
            {
                if (_subscribedSource != null)
                    _subscribedSource.EventsDrained -= HandleEvents;
                _subscribedSource = source;
                _lateScanDone = false;
                if (_subscribedSource != null)
                    _subscribedSource.EventsDrained += HandleEvents;
            }

            // While the source is not ready, _lateScanDone stays false, so the scan waits until
            // the source is ready.
            if (source == null || !source.IsReady) return;

            if (!_lateScanDone)
            {
                _lateScanDone = true;
                ScanForActiveOvercharge(source);
            }

            TickOvercharge(source, deltaSeconds);
            TickTemplar(deltaSeconds);
            TickCantor(deltaSeconds);
            TickAscetic(deltaSeconds);
        }

        /// <summary>
        /// Walks every status on every entity once, giving each family its late-scan handler before
        /// checking overcharge.
        /// </summary>
        private void ScanForActiveOvercharge(IVfxEventSource source)
        {
            var wantSame = sheenSkillIds.Contains(OverchargeId);
            foreach (var entity in source.AllEntities)
            {
                if (entity.GenericStatuses == null) continue;
                foreach (var status in entity.GenericStatuses)
                {
                    var handled = false;
                    LateScanStatusTemplar(entity, status.StatusId, ref handled);
                    LateScanStatusCantor(entity, status.StatusId, ref handled);
                    LateScanStatusAscetic(entity, status.StatusId, ref handled);
                    // Skipping here only affects overcharge; the family late scans above have
                    // already run for this status.
                    if (!wantSame || _overcharge.ContainsKey(entity.Id)) continue;
                    if (status.StatusId == OverchargeId)
                        ApplyOvercharge(entity.Id, lateViewer: true);
                }
            }
        }

        /// <summary>
        /// Advances each overcharge visual, collects finished ones, ends visuals whose status
        /// disappeared, and toggles visibility for dead carriers before destroying the collected
        /// ids.
        /// </summary>
        private void TickOvercharge(IVfxEventSource source, float deltaSeconds)
        {
            if (_overcharge.Count == 0) return;

            _overchargeToRemove.Clear();
            var cam = Camera.main;
            // Billboard rotation falls back from the main camera to the rig's yaw at a 45 degree
            // pitch, then to identity when neither is available.
            var camRotation = cam != null
                ? cam.transform.rotation
                : cameraRig != null && cameraRig.IsReady
                    ? Quaternion.Euler(45f, cameraRig.YawDegrees, 0f)
                    : Quaternion.identity;

            foreach (var kvp in _overcharge)
            {
                var visual = kvp.Value;
                visual.Advance(deltaSeconds);
                if (visual.Finished)
                {
                    _overchargeToRemove.Add(kvp.Key);
                    continue;
                }
                // Independent status expire visuals reconcile against snapshot state: a missed
                // expire event would otherwise leave the visual running. Gallery previews drive
                // their own local model and never reconcile, or every visual would self-expire
                // the moment it spawns.
                if (!visual.Ending && ReconcileWithSnapshots && StatusGone(source, kvp.Key, OverchargeId))
                    visual.BeginEnd();

                // A dead carrier hides the visual instead of destroying it.
                var dead = source.TryGetEntitySnapshot(kvp.Key, out var snap) && snap.IsDead;
                // SetActive is called only when the state is wrong: a dead carrier with an active
                // root, or a living carrier with an inactive one.
                if (visual.Root != null && visual.Root.activeSelf == dead) visual.Root.SetActive(!dead);
                // Entities with no snapshot count as alive and are coloured as Team.A by
                // OwnerTeamOf.
                if (!dead) visual.Apply(source, kvp.Key, camRotation, OwnerTeamOf(source, kvp.Key), source.ViewerContext);
            }

            foreach (var id in _overchargeToRemove)
            {
                if (_overcharge.TryGetValue(id, out var visual))
                    visual.Destroy();
                _overcharge.Remove(id);
            }
        }

        /// <summary>
        /// With no override, reconciliation is on exactly when no gallery source is assigned.
        /// </summary>
        private bool ReconcileWithSnapshots => ReconcileOverride ?? (galleryEventSource == null);

        /// <summary>Test can pin reconciliation on/off explicitly.</summary>
        internal bool? ReconcileOverride;

        /// <summary>True only if the entity's snapshot is readable and carries no status with this id; false when the snapshot can't be read.</summary>
        internal static bool StatusGone(IVfxEventSource source, EntityId id, string statusId)
        {
            if (!source.TryGetEntitySnapshot(id, out var snap)) return false;
            if (snap.GenericStatuses != null)
                for (int i = 0; i < snap.GenericStatuses.Count; i++)
                    if (snap.GenericStatuses[i].StatusId == statusId) return false;
            return true; // readable but doesn't carry the status
        }

        /// <summary>
        /// Lets tests push a batch through the same path as the EventsDrained subscription.
        /// </summary>
        internal void DebugHandleEvents(IReadOnlyList<ISimEvent> events) => HandleEvents(events);

        // ---- Templar duty auras ----

        private void StartTemplarMirror(EntityId target, bool startFull)
        {
            // A mirror already running is only restarted if it was ending; a repeated apply does
            // not replay anything.
            if (_templarMirrors.TryGetValue(target, out var m)) { if (m.Ending) m.Restart(); return; }
            _templarMirrors[target] = new TemplarMirrorVisual(transform, target, startFull);
        }
        private void StartTemplarSharpen(EntityId target, bool startFull)
        {
            // Sharpen replays its intro on every repeat start, live or late-scanned, after
            // reviving it if it was ending.
            if (_templarSharpens.TryGetValue(target, out var s)) { if (s.Ending) s.Restart(); s.ReplayIntro(); return; }
            _templarSharpens[target] = new TemplarSharpenVisual(transform, target, startFull);
        }
        private void StartTemplarBerserk(EntityId target, bool startFull)
        {
            // Berserk replays its intro only for live applications, not when startFull comes from
            // a late scan.
            if (_templarBerserks.TryGetValue(target, out var b)) { if (b.Ending) b.Restart(); if (!startFull) b.ReplayIntro(); return; }
            _templarBerserks[target] = new BerserkAuraVisual(transform, target, startFull);
        }

        private void RequestTemplarBerserkImpulse(EntityId target)
        {
            _templarBerserkImpulses++;
            var source = ResolveSource();
            if (cameraRig == null || source == null || !source.IsReady) return;
            // The shake is anchored at the target's ground point from TemplarAuraAnchor.
            cameraRig.AddImpulse(BerserkAuraPhases.CameraShakeCells, BerserkAuraPhases.CameraShakeSeconds, TemplarAuraAnchor.GroundOf(source, target));
        }

        /// <summary>
        /// Unreadable snapshots count as alive.
        /// </summary>
        private static bool TemplarIsDead(IVfxEventSource source, EntityId id)
            => source.TryGetEntitySnapshot(id, out var snap) && snap.IsDead;

        /// <summary>
        /// Advances the duty auras first, then the activation beats, walking the beats backwards so
        /// removals keep the parallel lists aligned.
        /// </summary>
        private void TickTemplar(float dt)
        {
            var source = ResolveSource();
            if (source == null || !source.IsReady) return;
            var cam = Camera.main;
            var camRotation = cam != null
                ? cam.transform.rotation
                : cameraRig != null && cameraRig.IsReady
                    ? Quaternion.Euler(45f, cameraRig.YawDegrees, 0f)
                    : Quaternion.identity;

            TickTemplarAuras(source, dt, camRotation);

            if (_templarBeats.Count == 0) return;
            for (var i = _templarBeats.Count - 1; i >= 0; i--)
            {
                var beat = _templarBeats[i];
                var target = _templarBeatTargets[i];
                beat.Advance(dt);
                var dead = source.TryGetEntitySnapshot(target, out var snap) && snap.IsDead;
                // A beat on a dead target is destroyed at once rather than hidden.
                if (beat.Finished || dead)
                {
                    beat.Destroy();
                    _templarBeats.RemoveAt(i);
                    _templarBeatTargets.RemoveAt(i);
                    continue;
                }
                beat.Apply(source, target, camRotation, OwnerTeamOf(source, target), source.ViewerContext);
            }
        }

        /// <summary>
        /// Each of the four aura maps follows the same pass: advance, collect finished (or, except
        /// for shells, dead) ids, reconcile against snapshots, apply, then destroy collected ids
        /// after the walk.
        /// </summary>
        private void TickTemplarAuras(IVfxEventSource source, float dt, Quaternion camRotation)
        {
            // Must run before the shell loop so shells created or ended this frame are advanced in
            // the same tick.
            ReconcileTemplarShells(source);

            _templarScratchIds.Clear();
            foreach (var kvp in _templarShells)
            {
                var visual = kvp.Value;
                visual.Advance(dt);
                if (visual.Finished) { _templarScratchIds.Add(kvp.Key); continue; }
                // Shells have no dead check here; ReconcileTemplarShells leaves dead units out of
                // the wanted set, which starts their shells ending.
                visual.Apply(source, kvp.Key, camRotation, OwnerTeamOf(source, kvp.Key), source.ViewerContext);
            }
            foreach (var id in _templarScratchIds) { _templarShells[id].Destroy(); _templarShells.Remove(id); }

            _templarScratchIds.Clear();
            foreach (var kvp in _templarMirrors)
            {
                var visual = kvp.Value;
                visual.Advance(dt);
                if (visual.Finished || TemplarIsDead(source, kvp.Key)) { _templarScratchIds.Add(kvp.Key); continue; }
                // Independent status expire visuals reconcile against snapshot state; gallery
                // previews' local models expire by design and are exempt.
                if (!visual.Ending && ReconcileWithSnapshots && StatusGone(source, kvp.Key, TemplarMirrorShieldId)) visual.BeginEnd();
                visual.Apply(source, kvp.Key, camRotation);
            }
            foreach (var id in _templarScratchIds) { _templarMirrors[id].Destroy(); _templarMirrors.Remove(id); }

            _templarScratchIds.Clear();
            foreach (var kvp in _templarSharpens)
            {
                var visual = kvp.Value;
                visual.Advance(dt);
                if (visual.Finished || TemplarIsDead(source, kvp.Key)) { _templarScratchIds.Add(kvp.Key); continue; }
                if (!visual.Ending && ReconcileWithSnapshots && StatusGone(source, kvp.Key, TemplarSharpenId)) visual.BeginEnd();
                visual.Apply(source, kvp.Key, camRotation);
            }
            foreach (var id in _templarScratchIds) { _templarSharpens[id].Destroy(); _templarSharpens.Remove(id); }

            _templarScratchIds.Clear();
            foreach (var kvp in _templarBerserks)
            {
                var visual = kvp.Value;
                visual.Advance(dt);
                if (visual.Finished || TemplarIsDead(source, kvp.Key)) { _templarScratchIds.Add(kvp.Key); continue; }
                // The snapshot path passes false, unlike the event path which passes whether the
                // status burned out.
                if (!visual.Ending && ReconcileWithSnapshots && StatusGone(source, kvp.Key, TemplarBerserkId)) visual.BeginEnd(false);
                visual.Apply(source, kvp.Key, camRotation, OwnerTeamOf(source, kvp.Key), source.ViewerContext);
            }
            foreach (var id in _templarScratchIds) { _templarBerserks[id].Destroy(); _templarBerserks.Remove(id); }
        }

        /// <summary>
        /// Turns wall owners and their cover links into the set of wanted shells, then creates,
        /// reweights, revives or ends shells to match.
        /// </summary>
        private void ReconcileTemplarShells(IVfxEventSource source)
        {
            // Event-only tracking can miss expiries: drop wall owners whose status is gone
            // from the snapshot.
            if (ReconcileWithSnapshots)
            {
                _templarScratchIds.Clear();
                // Ids are collected first and removed afterwards, since the key collection cannot
                // change during enumeration.
                foreach (var id in _templarWallOwners.Keys)
                    if (StatusGone(source, id, TemplarShieldWallId)) _templarScratchIds.Add(id);
                foreach (var id in _templarScratchIds) _templarWallOwners.Remove(id);
            }

            _templarShellWanted.Clear();
            // Owners are weighted first so an owner who is also someone's ally keeps weight 1
            // instead of the ally weight.
            foreach (var owner in _templarWallOwners.Keys)
            {
                if (TemplarIsDead(source, owner)) continue;
                _templarShellWanted[owner] = 1f;
            }
            foreach (var owner in _templarWallOwners.Keys)
            {
                if (TemplarIsDead(source, owner)) continue;
                _templarScratchIds.Clear();
                // Fills the scratch list with the owner's linked allies; it is cleared for each
                // owner, so only that owner's allies are read.
                _templarLinks.AlliesOf(owner, _templarScratchIds);
                foreach (var ally in _templarScratchIds)
                    if (!_templarShellWanted.ContainsKey(ally) && !TemplarIsDead(source, ally)) _templarShellWanted[ally] = TemplarAuraPhases.AllyWeight;
            }
            _templarScratchIds.Clear();
            foreach (var kvp in _templarShellWanted)
            {
                var id = kvp.Key;
                if (_templarShells.TryGetValue(id, out var existing))
                {
                    // Existing shells take the current weight every reconcile, so a unit moving
                    // between owner and ally changes weight without a new shell.
                    existing.Weight = kvp.Value;
                    if (existing.Ending) existing.Restart();
                    continue;
                }
                // A live-applied owner gets the owner delay and fade-in once; its flag is then
                // cleared, so a later rebuild of this owner's shell takes the late path.
                if (_templarWallOwners.TryGetValue(id, out var liveApplied) && liveApplied)
                {
                    _templarShells[id] = new TemplarShellVisual(transform, id, kvp.Value, TemplarAuraPhases.ShellOwnerDelay, TemplarAuraPhases.ShellOwnerFadeIn, false);
                    _templarWallOwners[id] = false;
                }
                else if (_templarWallOwners.TryGetValue(id, out _))
                    _templarShells[id] = new TemplarShellVisual(transform, id, kvp.Value, 0f, 0.30f, true);
                else
                    _templarShells[id] = new TemplarShellVisual(transform, id, kvp.Value, 0f, TemplarAuraPhases.ShellAllyFadeIn, false);
            }
            // Shells no longer wanted, because the owner lost the status, died or unlinked, start
            // ending here and are destroyed once finished.
            foreach (var kvp in _templarShells)
                if (!_templarShellWanted.ContainsKey(kvp.Key)) kvp.Value.BeginEnd();
        }

        // ---- Cantor Sanctified Shield ----

        /// <summary>The shield's crack threshold comes from design data, read once and off-frame.</summary>
        internal int CantorShieldHits =>
            CantorShieldHitsOverride
            ?? (simulationRunner != null && simulationRunner.Skills != null
                && simulationRunner.Skills.TryGetValue(CantorShieldStatusId, out var loaded) && loaded.ShieldHits > 0
                ? loaded.ShieldHits
                : _cantorShieldHitsLoaded ?? 0);

        /// <summary>Test seam: pin the value without registering a simulation runner.</summary>
        internal int? CantorShieldHitsOverride;
        /// <summary>
        /// Stays null when the load failed, the json was invalid, or the skill's ShieldHits was not
        /// positive, which leaves CantorShieldHits at 0.
        /// </summary>
        private int? _cantorShieldHitsLoaded;
        /// <summary>
        /// Ensures the coroutine is started at most once per controller.
        /// </summary>
        private bool _cantorShieldLoadStarted;

        /// <summary>
        /// Coroutine started from TickCantor; load and parse failures are logged as warnings and
        /// never thrown.
        /// </summary>
        private System.Collections.IEnumerator LoadCantorShieldHits()
        {
            string json = null, error = null;
            yield return DesignDataService.LoadText("design/skills.json", t => json = t, e => error = e);
            if (error != null)
            {
                Debug.LogWarning("BuffAuraVisualsController: skills.json failed to load, the Sanctified Shield counts cracks from its first hit: " + error);
                yield break;
            }
            try
            {
                var skills = Zalrotro.Simulation.DesignData.DesignDataLoader.LoadSkills(json, "skills.json");
                if (skills.TryGetValue(CantorShieldStatusId, out var def) && def.ShieldHits > 0)
                    _cantorShieldHitsLoaded = def.ShieldHits;
            }
            catch (Zalrotro.Simulation.DesignData.DesignDataException e)
            {
                Debug.LogWarning("BuffAuraVisualsController: skills.json invalid, the Sanctified Shield counts cracks from its first hit: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the bubble so the shield-hit path can pass the hit on straight away; an existing
        /// bubble is restarted, gets a fresh threshold and may latch the ally formation start.
        /// </summary>
        private SanctifiedShieldBubbleVisual StartCantorShield(EntityId id, bool lateViewer)
        {
            if (_cantorShields.TryGetValue(id, out var existing))
            {
                existing.Restart();
                // An ally cast recorded within the last few frames latches the formation start.
                if (_cantorAllyCasts.TryGetValue(id, out var castFrame) && Time.frameCount - castFrame <= CantorAllyCastFrames)
                    existing.FormStart = SanctifiedShieldPhases.FormStartAlly;
                // The record is consumed whether or not it was still inside the window.
                _cantorAllyCasts.Remove(id);
                existing.SetShieldHits(CantorShieldHits);
                return existing;
            }
            var visual = new SanctifiedShieldBubbleVisual(transform, lateViewer, CantorShieldHits);
            var source = ResolveSource();
            // A new bubble is applied once immediately, using the same camera fallback but with
            // zero yaw when the rig is unusable, instead of waiting for the next tick.
            if (source != null && source.IsReady)
            {
                var cam = Camera.main;
                visual.Apply(source, id, cam != null ? cam.transform.rotation : Quaternion.Euler(45f, cameraRig != null && cameraRig.IsReady ? cameraRig.YawDegrees : 0f, 0f),
                    OwnerTeamOf(source, id), source.ViewerContext);
            }
            if (_cantorAllyCasts.TryGetValue(id, out var frame))
            {
                _cantorAllyCasts.Remove(id);
                if (Time.frameCount - frame <= CantorAllyCastFrames)
                    visual.FormStart = SanctifiedShieldPhases.FormStartAlly;
            }
            _cantorShields[id] = visual;
            return visual;
        }

        /// <summary>The eyes aim at the sim's own resolved impact vector, carrier-relative when the caster differs. Null means omni with a grounded lower hemisphere.</summary>
        private Vector3? CantorAttackerDelta(ShieldAbsorbedEvent evt)
        {
            var source = ResolveSource();
            if (source == null || evt.AttackerId.Equals(evt.TargetId)) return null;
            if (!source.TryGetRenderPosition(evt.AttackerId, out var attacker)
                || !source.TryGetRenderPosition(evt.TargetId, out var carrier)) return null;
            return GridWorldMapping.CellPositionToWorld(attacker, 0f) - GridWorldMapping.CellPositionToWorld(carrier, 0f);
        }

        /// <summary>
        /// Starts the design-data load when needed, advances the cast glow, ages out ally-cast
        /// records, then updates each bubble much like the overcharge loop.
        /// </summary>
        private void TickCantor(float dt)
        {
            var source = ResolveSource();
            if (source == null || !source.IsReady) return;
            // Only in play mode, without a test override, and only when the runner cannot supply
            // skills; otherwise CantorShieldHits reads the runner directly.
            if (!_cantorShieldLoadStarted && Application.isPlaying && !CantorShieldHitsOverride.HasValue)
            {
                var runner = simulationRunner;
                if (runner == null || runner.Skills == null)
                {
                    _cantorShieldLoadStarted = true;
                    StartCoroutine(LoadCantorShieldHits());
                }
            }
            var cam = Camera.main;
            var camRotation = cam != null
                ? cam.transform.rotation
                : cameraRig != null && cameraRig.IsReady
                    ? Quaternion.Euler(45f, cameraRig.YawDegrees, 0f)
                    : Quaternion.identity;
            CantorCastGlow.Advance(dt, source, camRotation);

            // Drop ally-cast records older than the latch window.
            if (_cantorAllyCasts.Count > 0)
            {
                var stale = _cantorStaleScratch; stale.Clear();
                foreach (var kvp in _cantorAllyCasts)
                    if (Time.frameCount - kvp.Value > CantorAllyCastFrames) stale.Add(kvp.Key);
                foreach (var id in stale) _cantorAllyCasts.Remove(id);
            }

            // The glow and the stale sweep above run even when no bubble exists.
            if (_cantorShields.Count == 0) return;
            _cantorShieldDone.Clear();
            var shieldHits = CantorShieldHits;
            foreach (var kvp in _cantorShields)
            {
                var visual = kvp.Value;
                // The threshold is reapplied every frame, so a value that finishes loading after
                // the bubble was created still takes effect.
                visual.SetShieldHits(shieldHits); // design is data
                visual.Advance(dt);
                if (visual.Finished) { _cantorShieldDone.Add(kvp.Key); continue; }
                if (ReconcileWithSnapshots && StatusGone(source, kvp.Key, CantorShieldStatusId)) visual.BeginEnd(default);
                var dead = source.TryGetEntitySnapshot(kvp.Key, out var snap) && snap.IsDead;
                // As with overcharge, a dead carrier's bubble is hidden and kept, then shown again
                // if the carrier is no longer dead.
                if (visual.Root != null && visual.Root.activeSelf == dead) visual.Root.SetActive(!dead);
                if (!dead) visual.Apply(source, kvp.Key, camRotation, OwnerTeamOf(source, kvp.Key), source.ViewerContext);
            }
            foreach (var id in _cantorShieldDone) { _cantorShields[id].Destroy(); _cantorShields.Remove(id); }
        }

        /// <summary>
        /// Skips resolving the source entirely when no awakening visual exists.
        /// </summary>
        private void TickAscetic(float dt)
        {
            if (_asceticAwakened.Count == 0) return;
            var source = ResolveSource();
            if (source == null || !source.IsReady) return;
            var cam = Camera.main;
            var camRotation = cam != null
                ? cam.transform.rotation
                : cameraRig != null && cameraRig.IsReady
                    ? Quaternion.Euler(45f, cameraRig.YawDegrees, 0f)
                    : Quaternion.identity;

            _asceticAwakenedDone.Clear();
            foreach (var kvp in _asceticAwakened)
            {
                var visual = kvp.Value;
                // The rig is resolved on every frame, so a rig that appears later is picked up; a
                // null rig is passed through as is.
                visual.Advance(dt, source, kvp.Key, camRotation, ResolveAsceticRig(kvp.Key));
                if (visual.Finished) { _asceticAwakenedDone.Add(kvp.Key); continue; }
                // Status gone from the snapshot without an expire event — end the visual.
                if (!visual.Ending && ReconcileWithSnapshots && StatusGone(source, kvp.Key, AsceticAwakenedStatusId)) visual.BeginEnd();
            }
            foreach (var id in _asceticAwakenedDone) { _asceticAwakened[id].Destroy(true); _asceticAwakened.Remove(id); }
        }

        /// <summary>
        /// Tears down all four families, including overcharge; called for a world reset because no
        /// expiry events follow one.
        /// </summary>
        private void ClearAll()
        {
            ClearTemplar();
            ClearCantor();
            ClearAscetic();
            foreach (var visual in _overcharge.Values) visual.Destroy();
            _overcharge.Clear();
        }

        internal int DebugOverchargeCount => _overcharge.Count;
        internal OverchargeAuraVisual DebugOvercharge(EntityId id) => _overcharge.TryGetValue(id, out var v) ? v : null;

        /// <summary>
        /// Falls back to Team.A when the snapshot cannot be read.
        /// </summary>
        private static Team OwnerTeamOf(IVfxEventSource source, EntityId targetId)
            => source.TryGetEntitySnapshot(targetId, out var snap) ? snap.Team : Team.A;
    }
}
