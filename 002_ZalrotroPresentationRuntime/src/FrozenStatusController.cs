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
    /// A ground-plane marker under every entity currently Frozen, plus an ice casing (a <see cref="FrozenIceBlock"/>)
    /// around the same entity, sized off the entity's own rig bounds when one can be resolved and off the fixed
    /// fallback sizes otherwise. The casing's melt stage follows the replicated <c>FrozenRemainingSeconds</c> against
    /// the freeze's total duration (see <see cref="IceCasingMeltStage"/>).
    ///
    /// <para>The end of a freeze is decided by the simulator's own <see cref="StatusExpiredEvent.Reason"/>: a natural
    /// expiry fades the casing out, a break shatters it (see <see cref="FrozenCasingLifecycle"/>). A casing whose
    /// entity's replicated <c>IsFrozen</c> drops without such an event is ended by <see cref="ReconcileFrozenFlags"/>.
    /// </para>
    ///
    /// <para>A fresh Freeze that lands while the old casing's shatter pieces are still in flight moves those pieces
    /// into a separate, self-driving <see cref="OrphanShatter"/> (ticked every <c>LateUpdate</c>) so they finish on
    /// their own while the new casing starts.
    /// </para>
    ///
    /// <para>A FrostLock hit's Freeze is not shown at once: an ice climb rises at the target first, and the casing
    /// begins at the onset given by <see cref="FrostlockShotPhases"/>, fading in from there.
    /// </para>
    /// </summary>
    public sealed class FrozenStatusController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        [Tooltip("Assigned by the editor scene-builder script. Used so the casing billboards the same way sprites/bars do.")]
        public CameraRigController cameraRig;

        [Tooltip("Ticket 'Rig casting in game, Frozen sized to the body...' (designer decision 2026-09-28: "
            + "'size it from each character's own visual bounds... not a fixed Star Mage number'): the LOCAL player's own "
            + "rig controller, when the real game scenes draw the Warlock rig — assigned by the editor scene-builder "
            + "script, null everywhere else (VFX Gallery/local-RO/Warlock Rig Debug, all still fixed-size — out of this "
            + "ticket's scope). Used only to size THIS entity's own casing (ResolveCasingSizeCells); a Dummy, or any "
            + "scene without a rig, keeps the fixed casingWidthCells/casingFullHeightCells below unchanged.")]
        public WarlockCharacterRigController localWarlockRigController;

        [Tooltip("Ticket 'Rig casting in game, Frozen sized to the body...': looks up a REMOTE body's own rig controller by "
            + "EntityId (RemotePlayerVisualsController.TryGetRigController) so a remote Warlock's own Frozen casing is "
            + "sized off ITS OWN real geometry too, not just the local player's — assigned by the editor scene-builder "
            + "script (always present in the real game scenes; harmless null elsewhere).")]
        public RemotePlayerVisualsController remotePlayerVisuals;

        [Tooltip("Height above the ground (world units = Cells) the ice casing's own FOOT sits at — right at ground level, "
            + "covering a Dummy capsule's own rounded base too (the casing's own ZTest-Always material, see "
            + "Shaders/IceCasingOverlay.shader, means it never z-fights the ground either).")]
        public float casingFootHeightAboveGround;

        [Tooltip("Storm Gust ticket 08: assigned by the editor scene-builder script (StormGustArtImporter) — the 3 Codex "
            + "placeholder ice-casing melt-stage sprites (Assets/Art/StormGust/ice_casing_stage0/1/2.png), indexed 0 "
            + "(just frozen) .. 2 (about to thaw), same order as CasingColorByStage/CasingHeightFractionByStage below. "
            + "vfx-base merge (designer's Frozen remap, FrozenCasingArt): this IS the Redrawn art set's Frozen — drawn "
            + "whenever the effective art set is Redrawn; the RO Original set keeps resolving RO's own Freeze sprite "
            + "through the art-set service instead. Null/empty under Redrawn shows the no-art marker on the plain "
            + "white-quad casing (e.g. a test host with no art wired).")]
        public Sprite[] iceCasingStageSprites;

        [Tooltip("Storm Gust ticket 08: assigned by the editor scene-builder script (StormGustArtImporter) — the 6-frame "
            + "Codex placeholder shatter-burst sheet (Assets/Art/StormGust/shatter_sheet.png), playback order. Plays the "
            + "hit-break of a Storm Gust casing (the Redrawn set's Frozen, see iceCasingStageSprites); the RO Original "
            + "set's casing keeps vfx-base's plain 4-square flying-shard shatter, and so does a Redrawn host with no "
            + "sheet wired. A known weak spot (BAKEOFF_LOG.md ticket 08): frames 4-5 are very faint in the source art — "
            + "FrozenCasingArt.ShatterFrameFor's size/alpha boosts compensate in code rather than regenerating the art.")]
        public Sprite[] shatterFrameSprites;

        [Tooltip("Height above the ground (world units = Cells) the ground-plane frozen decal is drawn at — just above "
            + "GroundEffectVisualsController's own effect squares, so a Frozen Dummy standing inside an active Ice Field "
            + "never z-fights with it.")]
        public float decalHeightAboveGround = 0.04f;

        [Tooltip("Side length (Cells) of the ground-plane frozen decal — smaller than a Ground Effect's own footprint "
            + "square, sized to read as 'this one Dummy', not an area.")]
        public float decalSizeCells = 0.9f;

        [Tooltip("FALLBACK width of the ice casing sprite, in Cells — used for a Dummy (a capsule, not a rig — 'Dummies "
            + "may stay as they are', ticket 01) and for any entity this controller can't resolve a live rig for (see "
            + "ResolveCasingSizeCells). A Warlock-rigged character (local or remote) instead gets its OWN real width, "
            + "computed fresh per Freeze — see localWarlockRigController/remotePlayerVisuals.")]
        public float casingWidthCells = 0.6f;

        [Tooltip("FALLBACK full (stage-0, freshly-frozen) height of the ice casing sprite, in Cells — see casingWidthCells's "
            + "own tooltip for when this applies. A little over a Dummy capsule's own height (1 Cell, "
            + "SceneBuilder.CreateDummyVisuals) so a flat-topped/bottomed rectangle still fully covers the capsule's own "
            + "ROUNDED caps, which taper in narrower than the casing's own width right at the very top/bottom.")]
        public float casingFullHeightCells = 1.2f;

        [Tooltip("How long the natural-expiry fade takes, in real seconds (spec story 35: melting out fades away).")]
        public float fadeOutSeconds = 0.5f;

        [Tooltip("How long the hit-break shatter takes, in real seconds (spec story 35: a break shatters) — shorter "
            + "than fadeOutSeconds so the two read as distinctly different even from a single captured frame (a snappy "
            + "pop vs. a slow melt-out).")]
        public float shatterSeconds = 0.35f;

        [Tooltip("How far (Cells) the shatter's shards fly outward from the casing's own centre by the end of "
            + "shatterSeconds.")]
        public float shatterSpreadCells = 0.45f;

        [Tooltip("Side length (Cells) of the shatter-sheet burst quad, when wired — bigger than the casing itself so the "
            + "burst reads as bursting OUT from it, not clipped to its footprint.")]
        public float shatterEffectSizeCells = 1.4f;

        private const string FreezeStatusId = "freeze";

        // The RO Original art set resolves RO's own casing sprite through the art-set service; FrozenCasingArt
        // decides per effective set which casing art a host shows (Redrawn -> the StormGust sheets wired above).
        private const string FrozenArtExtractionFolder = "frozen";
        private const string FrozenIconRelativePath = "sprites/1a097c05-얼음땡/frame-000.png";

        // Test-Support Exception: when set, replaces the replicated IsFrozen read / the hidden-from-viewer check.
        internal Func<EntityId, bool?> FrozenFlagOverride;
        internal Func<EntityId, bool> HiddenFromViewerOverride;

        private MaterialPropertyBlock _shatterPropertyBlock;
        private static Material _alwaysOnTopMaterial;

        private static readonly Color DecalColor = Color.white;

        // Casing tint and height fraction per melt stage (0 = just frozen .. 2 = about to thaw).
        private static readonly Color[] CasingColorByStage =
        {
            new Color(0.82f, 0.96f, 1f, 0.46f),
            new Color(0.8f, 0.94f, 1f, 0.44f),
            new Color(0.78f, 0.92f, 1f, 0.34f)
        };
        /// <summary>
        /// Stage fractions of the full height: stage 1 keeps 62%, stage 2 keeps 32%.
        /// </summary>
        private static readonly float[] CasingHeightFractionByStage = { 1f, 0.62f, 0.32f };

        // The four fallback shard unit offsets (nw, ne, sw, se), scaled by the casing's own width/height.
        private static readonly Vector2[] ShardOffsetDirections = { new Vector2(-1f, 1f), new Vector2(1f, 1f), new Vector2(-1f, -1f), new Vector2(1f, -1f) };

        /// <summary>
        /// The shatter sheet's frame-by-frame alpha boost is written to this shader property.
        /// </summary>
        private static readonly int AlphaBoostShaderId = Shader.PropertyToID("_AlphaBoost");

        private sealed class FrozenOverlay
        {
            /// <summary>
            /// The lifecycle is the only authority on Frozen, FadingOut or Shattering. The
            /// overlay's own fields follow it.
            /// </summary>
            public readonly FrozenCasingLifecycle Lifecycle = new FrozenCasingLifecycle();

            public Transform Decal;
            public SpriteRenderer DecalRenderer;

            // The ice block that is actually drawn around the entity.
            public FrozenIceBlock Block;

            public Transform CasingRoot;
            public SpriteRenderer CasingSprite;
            public Transform[] Shards;
            public SpriteRenderer[] ShardRenderers;
            public SpriteRenderer ShatterEffect;

            // When the current fade/shatter state began.
            public float StateStartTime;

            // The Freeze's full duration, in seconds — the denominator of the remaining-duration fraction that
            // drives IceCasingMeltStage's melt-stage selection.
            public double TotalDurationSeconds;

            public Color LastColor;
            public float LastHeight;
            public bool IsNoArtMarker;
            public SpriteRenderer Rim;

            /// <summary>
            /// -1 forces the first ApplyStage to fit the sprite.
            /// </summary>
            public int LastSizingStage = -1;
            /// <summary>
            /// A value of -1 means no onset fade-in is running. A value ≥ 0 is the Time.time the
            /// FrostLock casing began fading in.
            /// </summary>
            public float OnsetStartTime = -1f;
            /// <summary>
            /// Starts true to match a freshly built block, so the first hidden result is forwarded.
            /// </summary>
            public bool BlockVisible = true;

            // True when the casing sprite is a wired Storm Gust melt-stage sprite.
            public bool UsesStormGustCasing;

            // The casing's own resolved footprint (see ResolveCasingSizeCells); ApplyStage re-fits the casing
            // sprite off this whenever the melt stage or the sprite changes.
            public float WidthCells;
            public float FullHeightCells;
            public bool SizeResolvedFromRig;
            public Sprite LastSizingSprite;

            // The procedural fallback sprite, captured once when the casing sprite is created (CreateOverlay).
            public Sprite ProceduralSprite;
        }

        // A FrostLock-hit Freeze waiting for its casing onset, with the ice climb playing meanwhile.
        private sealed class PendingFreeze
        {
            public EntityId Id;
            public double DurationSeconds;
            public float Elapsed;
            public bool OnsetDone;
            public GameObject ClimbRoot;
            public WarlockVfxLayer Climb;
            public float WidthCells;
            public float FullHeightCells;
            public bool FromRig;
        }

        private sealed class OrphanShatter
        {
            public Transform Root;
            public Transform[] Shards;
            public SpriteRenderer[] ShardRenderers;
            public SpriteRenderer ShatterEffect;
            public FrozenIceBlock.ShardGroup Group;
            public EntityId TargetId;
            public float StateStartTime;
            public Color LastColor;
            public float LastHeight;
            public float WidthCells;

            // Which lifecycle this orphan piece belonged to, so the finished callback goes to that lifecycle,
            // not whatever overlay lives at the same EntityId key by then.
            public FrozenCasingLifecycle SourceLifecycle;
        }

        private struct HeldBreak
        {
            public float Remaining;
            public StatusExpireReason Reason;
        }

        private readonly Dictionary<EntityId, FrozenOverlay> _active = new Dictionary<EntityId, FrozenOverlay>();
        private readonly List<EntityId> _toRemove = new List<EntityId>();
        private readonly List<OrphanShatter> _orphanShatters = new List<OrphanShatter>();
        private readonly Dictionary<EntityId, PendingFreeze> _pending = new Dictionary<EntityId, PendingFreeze>();

        // A status end that StatusBreakHold says to hold for a moment before the casing ends; counted down in
        // TickHeldBreaks, after which EndFreeze runs with the stored reason.
        private readonly Dictionary<EntityId, HeldBreak> _heldBreaks = new Dictionary<EntityId, HeldBreak>();
        private readonly List<EntityId> _pendingDone = new List<EntityId>();

        private void TickHeldBreaks(float dt)
        {
            if (_heldBreaks.Count == 0)
            {
                return;
            }

            // The keys are copied first because EndFreeze runs inside the loop and the dictionary
            // is written to as it goes; enumerating the live key collection while doing that would
            // throw.
            foreach (var targetId in new List<EntityId>(_heldBreaks.Keys))
            {
                var held = _heldBreaks[targetId];
                held.Remaining -= dt;
                if (held.Remaining > 0f)
                {
                    // HeldBreak is a struct, so the decremented copy has to be stored back.
                    // Without this the countdown would never advance.
                    _heldBreaks[targetId] = held;
                    continue;
                }

                _heldBreaks.Remove(targetId);
                // The entry is removed before EndFreeze runs, so the held end fires exactly once
                // per hold.
                EndFreeze(targetId, held.Reason);
            }
        }

        private void Start()
        {
            if (simulationRunner != null)
            {
                // Events arrive in drained batches. FrostLock detection relies on seeing the whole
                // batch at once.
                simulationRunner.EventsDrained += HandleEvents;
            }
        }

        private void OnDestroy()
        {
            if (simulationRunner != null)
            {
                // Unsubscribing stops a destroyed controller from being called by a runner that
                // outlives it.
                simulationRunner.EventsDrained -= HandleEvents;
            }
        }

        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            // One scan over the drained batch collects every EntityId a FrostLock hit freezes this tick; those
            // get the delayed climb-then-casing onset instead of an immediate casing.
            var frostlockBreakTargets = FrostlockShotPhases.FrostlockFreezeTargets(events, FreezeStatusId);
            foreach (var rawEvent in events)
            {
                switch (rawEvent)
                {
                    case StatusAppliedEvent applied when applied.StatusId == FreezeStatusId:
                        if (frostlockBreakTargets.Contains(applied.TargetId))
                        {
                            QueueDelayedFreeze(applied.TargetId, applied.DurationSeconds);
                            break;
                        }

                        // A direct Freeze takes over from any FrostLock onset still waiting and
                        // from any held end. Otherwise that pending onset or held end could later
                        // restart or end the casing that begins here.
                        CancelPending(applied.TargetId);
                        _heldBreaks.Remove(applied.TargetId);
                        BeginFreeze(applied.TargetId, applied.DurationSeconds);
                        break;

                    case StatusExpiredEvent expired when expired.StatusId == FreezeStatusId:
                        // An expiry that arrives before the FrostLock onset has no casing to end
                        // yet. Only the queued climb is dropped, and no casing ever appears for
                        // that freeze.
                        if (_pending.TryGetValue(expired.TargetId, out var pending) && !pending.OnsetDone)
                        {
                            CancelPending(expired.TargetId);
                            break;
                        }

                        var holdSeconds = StatusBreakHold.HoldSecondsFor(events, expired.TargetId, expired.StatusId, expired.Reason);
                        // A hold is stored only when a casing exists. With no overlay, EndFreeze
                        // returns at once anyway, so a zero or unneeded hold goes straight
                        // through.
                        if (holdSeconds > 0f && _active.ContainsKey(expired.TargetId))
                        {
                            _heldBreaks[expired.TargetId] = new HeldBreak
                            {
                                Remaining = holdSeconds,
                                Reason = expired.Reason
                            };
                        }
                        else
                        {
                            EndFreeze(expired.TargetId, expired.Reason);
                        }

                        break;

                    case WorldResetEvent:
                        // A world reset drops every casing, orphan, pending onset and held end
                        // without any fade.
                        ClearAll();
                        break;
                }
            }
        }

        private void QueueDelayedFreeze(EntityId targetId, double durationSeconds)
        {
            // A second FrostLock hit on the same target restarts the timeline from zero and
            // discards the earlier climb object.
            CancelPending(targetId);
            var pending = new PendingFreeze { Id = targetId, DurationSeconds = durationSeconds };
            // The footprint is resolved here, at queue time, so the climb is sized to the body
            // before any casing exists.
            ResolveCasingSizeCells(targetId, out pending.WidthCells, out pending.FullHeightCells, out pending.FromRig);
            _pending[targetId] = pending;
        }

        private void CancelPending(EntityId targetId)
        {
            if (!_pending.TryGetValue(targetId, out var pending))
            {
                return;
            }

            if (pending.ClimbRoot != null)
            {
                // Destroy is deferred and only valid in play mode; edit-mode tests and tools need
                // DestroyImmediate.
                if (Application.isPlaying)
                {
                    Destroy(pending.ClimbRoot);
                }
                else
                {
                    DestroyImmediate(pending.ClimbRoot);
                }
            }

            _pending.Remove(targetId);
        }

        private void TickPending()
        {
            TickPending(Time.deltaTime);
        }

        private void TickPending(float dt)
        {
            if (_pending.Count == 0)
            {
                return;
            }

            _pendingDone.Clear();
            foreach (var pair in _pending)
            {
                var pending = pair.Value;
                pending.Elapsed += dt;
                // The climb timeline starts 0.4 s after the hit. At Elapsed 0.6, sinceClimb is
                // 0.2; before 0.4 it is negative.
                var sinceClimb = pending.Elapsed - FrostlockShotPhases.TravelSeconds;
                var onset = FrostlockShotPhases.OnsetAt(pending.Elapsed, false);
                // The climb is created once, on the first tick past Wait, and only while the
                // casing onset has not happened yet.
                if (onset != FrostlockShotPhases.Onset.Waiting && !pending.OnsetDone && pending.ClimbRoot == null)
                {
                    CreateClimb(pending);
                }

                if (!pending.OnsetDone && onset == FrostlockShotPhases.Onset.Casing)
                {
                    pending.OnsetDone = true;
                    // BeginFreeze sets OnsetStartTime back to -1, so the fade-in start has to be
                    // written after it, not before.
                    BeginFreeze(pending.Id, pending.DurationSeconds);
                    if (_active.TryGetValue(pending.Id, out var casing))
                    {
                        casing.OnsetStartTime = Time.time;
                    }
                }

                if (pending.ClimbRoot != null)
                {
                    PlaceClimb(pending, sinceClimb);
                }

                // The entry is retired only after the casing has begun and the climb has run 0.45
                // s, which means at Elapsed ≥ 0.85.
                if (pending.OnsetDone && sinceClimb >= FrostlockShotPhases.ClimbSeconds + FrostlockShotPhases.CrossfadeSeconds)
                {
                    _pendingDone.Add(pair.Key);
                }
            }

            // Entries are removed after the loop, because CancelPending edits _pending and that is
            // not allowed while it is being enumerated.
            foreach (var targetId in _pendingDone)
            {
                CancelPending(targetId);
            }
        }

        private void CreateClimb(PendingFreeze pending)
        {
            pending.ClimbRoot = new GameObject($"IceClimb_{pending.Id.Value}");
            pending.ClimbRoot.transform.SetParent(transform, false);
            pending.Climb = WarlockVfxLayer.Create(
                "Climb",
                pending.ClimbRoot.transform,
                "frostlock",
                "ice_climb.png",
                WarlockVfxLayer.Blend.AlphaOnTop,
                false,
                false,
                5,
                0f);
        }

        private void PlaceClimb(PendingFreeze pending, float sinceClimb)
        {
            if (simulationRunner == null)
            {
                return;
            }

            // Fallback chain for the position: interpolated render position, then the snapshot
            // position, then the origin cell when neither exists.
            var cell = simulationRunner.TryGetRenderPosition(pending.Id, out var rendered)
                ? rendered
                : simulationRunner.TryGetEntitySnapshot(pending.Id, out var snapshot) ? snapshot.Position : new Vec2();
            var groundHeight = simulationRunner.SampleTerrainHeight(cell);
            pending.ClimbRoot.transform.position = GridWorldMapping.CellPositionToWorld(cell, groundHeight + casingFootHeightAboveGround);
            if (cameraRig != null && cameraRig.IsReady)
            {
                // A rig-sized body tilts with the camera pitch as well as the yaw, to match the
                // billboarded rig. The fallback capsule size only turns with the yaw.
                pending.ClimbRoot.transform.rotation = pending.FromRig
                    ? Quaternion.Euler(cameraRig.PitchDegrees, cameraRig.YawDegrees, 0f)
                    : Quaternion.Euler(0f, cameraRig.YawDegrees, 0f);
            }

            // The height is floored at 0.02 Cells so FitToBox never gets a zero-height box at the
            // very start of the climb.
            var visibleHeight = Mathf.Max(0.02f, pending.FullHeightCells * FrostlockShotPhases.ClimbHeightFraction(sinceClimb));
            FrozenCasingArt.FitToBox(FrozenCasingArt.OpaqueExtent(pending.Climb.Renderer.sprite), pending.WidthCells, visibleHeight, out var scale, out var offset);
            pending.Climb.Renderer.transform.localScale = scale;
            pending.Climb.Renderer.transform.localPosition = offset;
            // Same hidden rule as TryIsHiddenFromViewer, but it skips HiddenFromViewerOverride.
            var hiddenFromViewer = simulationRunner.TryGetEntitySnapshot(pending.Id, out var targetSnapshot)
                && targetSnapshot.IsHidden
                && !targetSnapshot.IsRevealed
                && targetSnapshot.Team != simulationRunner.ViewerContext.ViewerTeam;
            pending.Climb.Renderer.enabled = !hiddenFromViewer;
            pending.Climb.SetFade(FrostlockShotPhases.ClimbAlpha(sinceClimb));
        }

        private void BeginFreeze(EntityId targetId, double durationSeconds)
        {
            var isNew = !_active.TryGetValue(targetId, out var overlay);
            if (isNew)
            {
                overlay = CreateOverlay(targetId);
                _active[targetId] = overlay;
            }

            // OnStatusApplied reports whether the previous casing's break pieces are still worth
            // keeping, which decides below whether they are detached or destroyed.
            var readyFresh = overlay.Lifecycle.OnStatusApplied();
            if (!isNew)
            {
                // A REUSED overlay (its own lifecycle was still finishing, or had just finished, a previous casing's
                // own fade/shatter) — re-resolve its footprint fresh off the target's real rig bounds, exactly
                // like a brand-new overlay's own CreateOverlay does, so a Frozen reapplied to this SAME target
                // picks up ITS own, possibly different, geometry rather than carrying the previous one's over.
                ResolveCasingSizeCells(targetId, out overlay.WidthCells, out overlay.FullHeightCells, out overlay.SizeResolvedFromRig);
                if (readyFresh)
                {
                    // The previous casing's shatter pieces may still be mid-flight — detach them into their own
                    // animation so the previous effect still plays out beside the new casing.
                    DetachOrphanShatter(targetId, overlay);
                }
                else
                {
                    DestroyShards(overlay);
                }

                // BeginShatter deactivated this object, so a reused overlay has to turn it back
                // on.
                overlay.CasingSprite.gameObject.SetActive(true);
                overlay.DecalRenderer.color = DecalColor;
                overlay.Block.Reset();
            }

            // An immediate Freeze has no onset fade. The FrostLock path sets this again after this
            // method returns.
            overlay.OnsetStartTime = -1f;
            overlay.TotalDurationSeconds = durationSeconds;
            // The stage starts at 0 (full height) on every Freeze, fresh or reapplied.
            // UpdateMeltStage moves it on from the next LateUpdate.
            ApplyStage(overlay, 0);
        }

        // reason decides fade vs. shatter here — only the sim's own StatusExpiredEvent.Reason can tell a natural
        // expiry and a break apart.
        private void EndFreeze(EntityId targetId, StatusExpireReason reason)
        {
            // Only a Frozen casing can end. A duplicate expiry, or one arriving during a fade or
            // shatter, is ignored.
            if (!_active.TryGetValue(targetId, out var overlay) || overlay.Lifecycle.State != FrozenCasingLifecycle.CasingState.Frozen)
            {
                return;
            }

            // Only these two reasons shatter. Every other reason, including the Dispelled that
            // ReconcileFrozenFlags passes in, fades out.
            var playShatter = reason == StatusExpireReason.Cured
                || reason == StatusExpireReason.BrokenByHit;
            overlay.Lifecycle.OnStatusExpired(playShatter);
            // TickFade and TickShatter measure their elapsed time from this moment.
            overlay.StateStartTime = Time.time;

            if (playShatter)
            {
                BeginShatter(overlay);
            }
            else
            {
                overlay.Block.Break();
            }
        }

        // Test-Support Exception: the subscriber's own private event handler, driven against a fabricated
        // IReadOnlyList<ISimEvent> directly rather than the real SimulationRunner.EventsDrained event. Never
        // called by production code.
        internal void DebugHandleEvents(IReadOnlyList<ISimEvent> events)
        {
            HandleEvents(events);
        }

        // Test-Support Exception: advances FrostLock's cast-onset pending-freeze timeline and the held breaks by an
        // explicit caller-supplied dt (the production equivalent is LateUpdate, driven by Time.deltaTime). Never
        // called by production code.
        internal void Advance(float dt)
        {
            TickPending(dt);
            TickHeldBreaks(dt);
        }

        // Test-Support Exception.
        internal int HeldBreakCount => _heldBreaks.Count;

        // Test-Support Exception: this host's own current FrozenCasingLifecycle state for `id`'s overlay, or
        // null if it has no overlay at all.
        internal FrozenCasingLifecycle.CasingState? CasingStateOf(EntityId id)
        {
            return _active.TryGetValue(id, out var overlay) ? overlay.Lifecycle.State : null;
        }

        // Test-Support Exception: starts `id`'s casing onset fade-in now, as the FrostLock pending path does at its
        // casing onset.
        internal void DebugBeginOnset(EntityId id)
        {
            if (_active.TryGetValue(id, out var overlay))
            {
                overlay.OnsetStartTime = Time.time;
            }
        }

        // Test-Support Exception.
        internal int ActiveCasingCount => _active.Count;

        internal int PendingCount => _pending.Count;

        // null means this entity's flag can't be read (no runner or no snapshot) and the caller leaves that
        // overlay alone rather than inventing a value.
        private bool? ReplicatedFrozen(EntityId id)
        {
            if (FrozenFlagOverride != null)
            {
                return FrozenFlagOverride(id);
            }

            if (simulationRunner == null || !simulationRunner.TryGetEntitySnapshot(id, out var snapshot))
            {
                return null;
            }

            return snapshot.IsFrozen;
        }

        internal void ReconcileFrozenFlags()
        {
            // A casing overlay still tied to a live entity must never outlive that entity's own replicated
            // IsFrozen — a dropped final event (server-restart reset, reconnect gap) would otherwise strand a
            // casing forever.
            foreach (var pair in _active)
            {
                var overlay = pair.Value;
                // Skipped: casings already ending, casings still fading in from a FrostLock onset,
                // and casings whose end is on hold. The replicated flag can lag behind in those
                // windows.
                if (overlay.Lifecycle.State != FrozenCasingLifecycle.CasingState.Frozen || overlay.OnsetStartTime >= 0f
                    || _heldBreaks.ContainsKey(pair.Key))
                {
                    continue;
                }

                var stillFrozen = ReplicatedFrozen(pair.Key);
                // A null result (no snapshot) is deliberately not treated as false, so an
                // unreadable entity keeps its casing.
                if (stillFrozen == false)
                {
                    EndFreeze(pair.Key, StatusExpireReason.Dispelled);
                }
            }
        }

        private void LateUpdate()
        {
            if (simulationRunner == null || !simulationRunner.IsReady)
            {
                return;
            }

            // Pending onsets and held ends advance before the early-out below, so they keep
            // running even when no casing is active.
            TickPending();
            TickHeldBreaks(Time.deltaTime);

            if (_active.Count == 0 && _orphanShatters.Count == 0)
            {
                return;
            }

            // The reconcile runs before the positioning loop, so a casing ended here already
            // starts its fade this frame.
            ReconcileFrozenFlags();

            _toRemove.Clear();
            foreach (var pair in _active)
            {
                var id = pair.Key;
                var overlay = pair.Value;
                var cell = simulationRunner.TryGetRenderPosition(id, out var rendered)
                    ? rendered
                    : simulationRunner.TryGetEntitySnapshot(id, out var snapshot) ? snapshot.Position : new Vec2();
                var groundHeight = simulationRunner.SampleTerrainHeight(cell);
                overlay.Decal.position = GridWorldMapping.CellPositionToWorld(cell, groundHeight + decalHeightAboveGround);
                overlay.CasingRoot.position = GridWorldMapping.CellPositionToWorld(cell, groundHeight + casingFootHeightAboveGround);
                if (cameraRig != null && cameraRig.IsReady)
                {
                    overlay.CasingRoot.rotation = overlay.SizeResolvedFromRig
                        ? Quaternion.Euler(cameraRig.PitchDegrees, cameraRig.YawDegrees, 0f)
                        : Quaternion.Euler(0f, cameraRig.YawDegrees, 0f);
                }

                // With no snapshot the rim uses Team.B.
                var team = simulationRunner.TryGetEntitySnapshot(id, out var casingSnapshot) ? casingSnapshot.Team : Team.B;
                var viewer = simulationRunner.ViewerContext;

                // A casing built before the target's rig had real bounds to measure (fallback size) keeps
                // re-resolving while still Frozen, and adopts the rig's size once it is available.
                if (!overlay.SizeResolvedFromRig && overlay.Lifecycle.State == FrozenCasingLifecycle.CasingState.Frozen)
                {
                    ResolveCasingSizeCells(id, out var refreshedWidth, out var refreshedHeight, out var refreshedFromRig);
                    if (refreshedFromRig)
                    {
                        overlay.WidthCells = refreshedWidth;
                        overlay.FullHeightCells = refreshedHeight;
                        overlay.SizeResolvedFromRig = true;
                        // Clearing the sizing cache forces ApplyStage to re-fit the sprite to the
                        // new footprint on the next stage update.
                        overlay.LastSizingStage = -1;
                        overlay.LastSizingSprite = null;
                    }
                }

                ApplyViewerVisibility(id, overlay);

                switch (overlay.Lifecycle.State)
                {
                    case FrozenCasingLifecycle.CasingState.Frozen:
                    {
                        UpdateMeltStage(id, overlay);
                        var fadeIn = overlay.OnsetStartTime >= 0f
                            ? FrostlockShotPhases.CasingFadeIn(Time.time - overlay.OnsetStartTime)
                            : 1f;
                        // Once the fade-in completes, the onset marker is cleared. This lets
                        // ReconcileFrozenFlags check this casing again.
                        if (fadeIn >= 1f && overlay.OnsetStartTime >= 0f)
                        {
                            overlay.OnsetStartTime = -1f;
                        }

                        UpdateIceBlock(id, overlay, fadeIn);
                        overlay.Block.SetTeamRim(FrozenIceBlock.TeamRimColor(team, viewer), fadeIn);
                        break;
                    }

                    case FrozenCasingLifecycle.CasingState.FadingOut:
                    {
                        var faded = TickFade(overlay);
                        // The block's own break alpha drives the team rim the same way for a fade and a shatter.
                        var blockAlpha = FrozenIceBlockMath.BlockAlphaAfterBreak(Time.time - overlay.StateStartTime);
                        overlay.Block.SetTeamRim(FrozenIceBlock.TeamRimColor(team, viewer), blockAlpha);
                        if (faded)
                        {
                            // Overlays are destroyed after the loop, because DestroyOverlay
                            // removes entries from _active.
                            _toRemove.Add(id);
                        }

                        break;
                    }

                    case FrozenCasingLifecycle.CasingState.Shattering:
                    {
                        var finished = TickShatter(overlay);
                        var blockAlpha = FrozenIceBlockMath.BlockAlphaAfterBreak(Time.time - overlay.StateStartTime);
                        overlay.Block.SetTeamRim(FrozenIceBlock.TeamRimColor(team, viewer), blockAlpha);
                        if (finished)
                        {
                            _toRemove.Add(id);
                        }

                        break;
                    }
                }
            }

            if (_toRemove.Count > 0)
            {
                foreach (var id in _toRemove)
                {
                    DestroyOverlay(id);
                }
            }

            // Iterating backwards keeps the indices valid across RemoveAt.
            for (var i = _orphanShatters.Count - 1; i >= 0; i--)
            {
                if (TickOrphanShatter(_orphanShatters[i]))
                {
                    DestroyOrphanShatter(_orphanShatters[i]);
                    _orphanShatters.RemoveAt(i);
                }
            }
        }

        // Re-pushes the block's size, the remaining freeze time and the onset fade-in every frame while Frozen.
        private void UpdateIceBlock(EntityId targetId, FrozenOverlay overlay, float fadeIn)
        {
            var remainingSeconds = 0f;
            // Remaining time stays 0 when there is no snapshot or the entity is no longer frozen.
            if (simulationRunner.TryGetEntitySnapshot(targetId, out var snapshot) && snapshot.IsFrozen)
            {
                remainingSeconds = (float)snapshot.FrozenRemainingSeconds;
            }

            // A fallback-sized casing passes 0 width and 1 height to the block math instead of
            // casingWidthCells/casingFullHeightCells.
            var width = FrozenIceBlockMath.BlockWidthCells(overlay.SizeResolvedFromRig ? overlay.WidthCells : 0f);
            var height = FrozenIceBlockMath.BlockHeightCells(overlay.SizeResolvedFromRig ? overlay.FullHeightCells : 1f);

            overlay.Block.SetSize(width, height);
            // The onset fade-in multiplies both the block and its ring, so a FrostLock casing
            // grows in as one piece.
            overlay.Block.ApplyFrozen(remainingSeconds, overlay.TotalDurationSeconds, fadeIn);
            overlay.Block.SetRingAlpha(fadeIn);
        }

        // A freeze on a hidden entity follows its ENTITY's current team visibility, re-evaluated every
        // LateUpdate. Returns false when there's no runner or no snapshot — the caller leaves an unresolvable
        // state alone.
        private bool TryIsHiddenFromViewer(EntityId targetId, out bool hidden)
        {
            if (HiddenFromViewerOverride != null)
            {
                hidden = HiddenFromViewerOverride(targetId);
                return true;
            }

            hidden = false;
            if (simulationRunner == null || !simulationRunner.TryGetEntitySnapshot(targetId, out var snapshot))
            {
                return false;
            }

            // Hidden only to other teams and only while not revealed. Teammates always see the
            // casing.
            hidden = snapshot.IsHidden
                && !snapshot.IsRevealed
                && snapshot.Team != simulationRunner.ViewerContext.ViewerTeam;
            return true;
        }

        private void ApplyViewerVisibility(EntityId targetId, FrozenOverlay overlay)
        {
            if (TryIsHiddenFromViewer(targetId, out var hidden))
            {
                SetBlockVisible(overlay, !hidden);
            }
        }

        // Test-Support Exception.
        internal void DebugApplyViewerVisibility()
        {
            foreach (var pair in _active)
            {
                ApplyViewerVisibility(pair.Key, pair.Value);
            }

            // An orphaned shard piece follows target visibility independently too — it's no longer parented under
            // its overlay's CasingRoot, so ApplyViewerVisibility above never reaches it.
            foreach (var orphan in _orphanShatters)
            {
                ApplyOrphanVisibility(orphan);
            }
        }

        private void ApplyOrphanVisibility(OrphanShatter orphan)
        {
            // An orphan shatter has no block of its own: plain SetActive on its group root.
            if (orphan.Group == null || orphan.Group.Root == null)
            {
                return;
            }

            if (TryIsHiddenFromViewer(orphan.TargetId, out var hidden))
            {
                // Orphans have no block to forward to, so the group root's active flag alone
                // controls visibility.
                orphan.Group.Root.gameObject.SetActive(!hidden);
            }
        }

        // Forwards to the block only on an actual change.
        private static void SetBlockVisible(FrozenOverlay overlay, bool visible)
        {
            // Cached so the block sees a SetVisible call only on real changes, not every frame.
            if (overlay.BlockVisible == visible)
            {
                return;
            }

            overlay.BlockVisible = visible;
            overlay.Block.SetVisible(visible);
        }

        // The casing's melt stage tracks its own remaining-duration fraction, recomputed every LateUpdate;
        // ApplyStage only re-fits the sprite when the stage or the sprite actually changes.
        private void UpdateMeltStage(EntityId targetId, FrozenOverlay overlay)
        {
            // No snapshot, or a flag that has already dropped, keeps the last stage. The casing
            // does not jump while it is ending.
            if (!simulationRunner.TryGetEntitySnapshot(targetId, out var snapshot) || !snapshot.IsFrozen)
            {
                return;
            }

            var stage = IceCasingMeltStage.StageForRemainingFraction(
                IceCasingMeltStage.RemainingFraction(snapshot.FrozenRemainingSeconds, overlay.TotalDurationSeconds));
            ApplyStage(overlay, stage);
        }

        private void ApplyStage(FrozenOverlay overlay, int stage)
        {
            // Storm Gust casing source: the wired melt-stage sprite, or the procedural sprite flagged as no-art when
            // none is wired. Otherwise RO's own Freeze sprite through the art-set service.
            bool noArt;
            var usesStormGustCasing = false;
            if (FrozenCasingArt.CurrentSource() == FrozenCasingArt.Source.StormGustCasing)
            {
                // TryStageSprite fails on a null or short array. The procedural sprite is then
                // shown in the no-art marker colour.
                usesStormGustCasing = FrozenCasingArt.TryStageSprite(iceCasingStageSprites, stage, out var stageSprite);
                overlay.CasingSprite.sprite = usesStormGustCasing ? stageSprite : overlay.ProceduralSprite;
                noArt = !usesStormGustCasing;
            }
            else
            {
                var originalSprite = VfxStatusArt.TryResolveSprite(FrozenArtExtractionFolder, FrozenIconRelativePath, out noArt);
                overlay.CasingSprite.sprite = originalSprite != null ? originalSprite : overlay.ProceduralSprite;
            }

            overlay.IsNoArtMarker = noArt;
            overlay.UsesStormGustCasing = usesStormGustCasing;
            // Height per stage from the fallback 1.2 Cells: 1.2, 0.744, 0.384.
            var heightCells = overlay.FullHeightCells * CasingHeightFractionByStage[stage];
            var color = noArt ? VfxStatusArt.NoArtMarkerColor : CasingColorByStage[stage];

            // Re-fitting costs an opaque-extent scan, so it runs only when the stage or the sprite
            // changes. The colour is still written every call.
            if (stage != overlay.LastSizingStage || overlay.CasingSprite.sprite != overlay.LastSizingSprite)
            {
                FrozenCasingArt.FitToBox(FrozenCasingArt.OpaqueExtent(overlay.CasingSprite.sprite), overlay.WidthCells, heightCells,
                    out var scale, out var offset);
                overlay.CasingSprite.transform.localPosition = offset;
                overlay.CasingSprite.transform.localScale = scale;
                overlay.LastSizingStage = stage;
                overlay.LastSizingSprite = overlay.CasingSprite.sprite;
            }

            overlay.CasingSprite.color = color;

            // LastColor and LastHeight are what an orphaned shatter keeps drawing with after
            // detaching.
            overlay.LastColor = color;
            overlay.LastHeight = heightCells;
        }

        private bool TickFade(FrozenOverlay overlay)
        {
            // A natural-expiry fade runs on the block's own real-time break decay, the same model as the shatter.
            var elapsed = Time.time - overlay.StateStartTime;
            return overlay.Block.TickBreak(elapsed);
        }

        // The hit-break shatter: hides the casing sprite and lets the block's own break pieces fly and fade.
        private void BeginShatter(FrozenOverlay overlay)
        {
            overlay.CasingSprite.gameObject.SetActive(false);
            overlay.Block.Break();
        }

        // Shows the shatter-sheet frame for normalised progress `t`; the frame's alpha boost goes through the
        // renderer's material property block.
        private void TickShatterEffectFrame(SpriteRenderer effect, float t)
        {
            // The index comes from ShatterFrameFor over the wired array length. It is only called
            // when a ShatterEffect exists.
            var frame = FrozenCasingArt.ShatterFrameFor(t, shatterFrameSprites.Length);
            effect.sprite = shatterFrameSprites[frame.Index];
            effect.color = Color.white;
            effect.transform.localScale = new Vector3(shatterEffectSizeCells * frame.SizeBoost, shatterEffectSizeCells * frame.SizeBoost, 1f);

            if (_shatterPropertyBlock == null)
            {
                _shatterPropertyBlock = new MaterialPropertyBlock();
            }

            // The block is read before writing so that other per-renderer properties already set
            // on it survive.
            effect.GetPropertyBlock(_shatterPropertyBlock);
            _shatterPropertyBlock.SetFloat(AlphaBoostShaderId, frame.AlphaBoost);
            effect.SetPropertyBlock(_shatterPropertyBlock);
        }

        private bool TickShatter(FrozenOverlay overlay)
        {
            var elapsed = Time.time - overlay.StateStartTime;
            return overlay.Block.TickBreak(elapsed);
        }

        // Hands `overlay`'s still-flying shard group off into its own self-driving OrphanShatter, reparented under
        // this controller so the next casing at the same target no longer moves it. StateStartTime is copied
        // through verbatim rather than restarted. Reports finished to the source lifecycle synchronously when there
        // were no shard pieces at all, so the lifecycle is never left waiting with nothing left to animate.
        private void DetachOrphanShatter(EntityId targetId, FrozenOverlay overlay)
        {
            var detached = overlay.Block.DetachShards(transform);

            // A null result means there were no pieces to move. The lifecycle is told at once so
            // it never waits on an orphan that does not exist.
            if (detached == null)
            {
                overlay.Lifecycle.OnOrphanShatterFinished();
                return;
            }

            _orphanShatters.Add(new OrphanShatter
            {
                Root = detached.Root,
                Group = detached,
                TargetId = targetId,
                StateStartTime = overlay.StateStartTime,
                LastColor = overlay.LastColor,
                LastHeight = overlay.LastHeight,
                WidthCells = overlay.WidthCells,
                SourceLifecycle = overlay.Lifecycle,
            });
        }

        private bool TickOrphanShatter(OrphanShatter orphan)
        {
            ApplyOrphanVisibility(orphan);
            if (orphan.Group != null)
            {
                // Block-owned groups drive themselves. The code below only covers the older sheet
                // and four-shard paths.
                return orphan.Group.Tick(Time.time - orphan.StateStartTime, Time.deltaTime);
            }

            // With shatterSeconds 0.35, 0.175 s in gives t = 0.5. A zero or negative duration
            // finishes at once with t = 1.
            var t = shatterSeconds > 0f ? Mathf.Clamp01((Time.time - orphan.StateStartTime) / shatterSeconds) : 1f;
            if (orphan.ShatterEffect != null)
            {
                TickShatterEffectFrame(orphan.ShatterEffect, t);
                return t >= 1f;
            }

            for (var i = 0; i < orphan.Shards.Length; i++)
            {
                var direction = ShardOffsetDirections[i].normalized;
                // Each shard starts a quarter of the width and height off the centre at
                // mid-height. Example with width 0.6 and height 1.2: nw starts at (-0.15, 0.9),
                // and at t = 1 it ends near (-0.468, 1.218) after 0.45 Cells along the diagonal.
                var origin = new Vector3(ShardOffsetDirections[i].x * orphan.WidthCells * 0.25f,
                    orphan.LastHeight / 2f + ShardOffsetDirections[i].y * orphan.LastHeight * 0.25f, 0f);
                orphan.Shards[i].localPosition = origin + new Vector3(direction.x, direction.y, 0f) * (t * shatterSpreadCells);
                // Alpha falls linearly from the last casing alpha to 0 as t goes to 1.
                orphan.ShardRenderers[i].color = WithAlpha(orphan.LastColor, orphan.LastColor.a * (1f - t));
            }

            return t >= 1f;
        }

        private void DestroyOrphanShatter(OrphanShatter orphan)
        {
            // The orphan's own animation has either played its full length or it is being torn down mid-flight —
            // either way, tell the source lifecycle its displaced group is done.
            orphan.SourceLifecycle?.OnOrphanShatterFinished();
            if (orphan.Group != null)
            {
                orphan.Group.Destroy();
                return;
            }

            if (orphan.Root != null)
            {
                Destroy(orphan.Root.gameObject);
            }
        }

        private static Color WithAlpha(Color color, float alpha)
        {
            return new Color(color.r, color.g, color.b, alpha);
        }

        // One shared material on the IceCasingOverlay shader, created on first use.
        private static Material GetAlwaysOnTopMaterial()
        {
            if (_alwaysOnTopMaterial != null)
            {
                return _alwaysOnTopMaterial;
            }

            // The shader must be included in the build. Shader.Find returns null for a shader that
            // was stripped.
            var shader = Shader.Find("Zalrotro/IceCasingOverlay");
            if (shader == null)
            {
                // Missing shader is treated as a setup error and thrown, not drawn with a default
                // material.
                throw new InvalidOperationException("FrozenStatusController: Shaders/IceCasingOverlay.shader not found.");
            }

            _alwaysOnTopMaterial = new Material(shader) { name = "Zalrotro_IceCasingOverlay" };
            return _alwaysOnTopMaterial;
        }

        // A thin wrapper over the shared Vfx.UnitRigLookup.TryGetRig — this controller's own two injected fields
        // are exactly that helper's own parameters; the fixed fallback sizes apply when no rig bounds resolve.
        private void ResolveCasingSizeCells(EntityId targetId, out float widthCells, out float fullHeightCells, out bool resolvedFromRig)
        {
            // The fallback sizes apply when either lookup fails: no rig found, or a rig whose
            // bounds cannot yet be measured.
            if (UnitRigLookup.TryGetRig(simulationRunner, localWarlockRigController, remotePlayerVisuals, targetId, out var rigController)
                && rigController.TryComputeVisualBoundsCells(out widthCells, out fullHeightCells))
            {
                resolvedFromRig = true;
            }
            else
            {
                widthCells = casingWidthCells;
                fullHeightCells = casingFullHeightCells;
                resolvedFromRig = false;
            }
        }

        private FrozenOverlay CreateOverlay(EntityId id)
        {
            // The decal and the casing are separate roots under this controller, positioned every
            // LateUpdate and not parented to the entity.
            var decalRenderer = GroundFootprintMarker.Create($"FrozenDecal_{id.Value}", transform, DecalColor);

            var casingRootGameObject = new GameObject($"IceCasing_{id.Value}");
            var casingRoot = casingRootGameObject.transform;
            casingRoot.SetParent(transform, false);

            var overlayMaterial = GetAlwaysOnTopMaterial();

            // The casing sprite renderer starts disabled — the ice block is what's actually drawn around the
            // same anchor.
            var casingSprite = GroundFootprintMarker.CreateUnrotated(
                $"Casing",
                casingRoot,
                CasingColorByStage[0],
                overlayMaterial);
            // casingSprite.sprite is still the procedural sprite at this point; it is captured
            // below as ProceduralSprite before ApplyStage can replace it.
            casingSprite.enabled = false;

            // The block shares the casing root and the always-on-top material, and it takes the
            // decal renderer.
            var block = new FrozenIceBlock(casingRoot, decalRenderer, overlayMaterial, id.Value);
            ResolveCasingSizeCells(id, out var widthCells, out var fullHeightCells, out var resolvedFromRig);
            return new FrozenOverlay
            {
                Decal = decalRenderer.transform,
                DecalRenderer = decalRenderer,
                CasingRoot = casingRoot,
                CasingSprite = casingSprite,
                Block = block,
                ProceduralSprite = casingSprite.sprite,
                WidthCells = widthCells,
                FullHeightCells = fullHeightCells,
                SizeResolvedFromRig = resolvedFromRig,
            };
        }

        private void DestroyShards(FrozenOverlay overlay)
        {
            // Used when a reapplied Freeze arrives and the old lifecycle says its pieces are not
            // kept. Destroying them keeps leftovers from hanging beside the new casing.
            if (overlay.ShatterEffect != null)
            {
                Destroy(overlay.ShatterEffect.gameObject);
                overlay.ShatterEffect = null;
            }

            if (overlay.Shards == null)
            {
                return;
            }

            foreach (var shard in overlay.Shards)
            {
                if (shard != null)
                {
                    Destroy(shard.gameObject);
                }
            }

            overlay.Shards = null;
            overlay.ShardRenderers = null;
        }

        private void DestroyOverlay(EntityId id)
        {
            if (!_active.TryGetValue(id, out var overlay))
            {
                return;
            }

            // The block is destroyed before the roots it was built under.
            overlay.Block?.Destroy();
            if (overlay.Decal != null)
            {
                Destroy(overlay.Decal.gameObject);
            }

            if (overlay.CasingRoot != null)
            {
                Destroy(overlay.CasingRoot.gameObject);
            }

            _active.Remove(id);
        }

        private void ClearAll()
        {
            // The keys are copied because DestroyOverlay removes from _active.
            foreach (var id in new List<EntityId>(_active.Keys))
            {
                DestroyOverlay(id);
            }

            // Orphans are destroyed through DestroyOrphanShatter so their source lifecycles still
            // get the finished call.
            foreach (var orphan in _orphanShatters)
            {
                DestroyOrphanShatter(orphan);
            }

            _orphanShatters.Clear();
            foreach (var pending in _pending.Values)
            {
                if (pending.ClimbRoot != null)
                {
                    // Pending climbs are destroyed here directly rather than through
                    // CancelPending, which would edit _pending during this loop.
                    Destroy(pending.ClimbRoot);
                }
            }

            _pending.Clear();
            // Held ends are dropped with their casings, so nothing fires EndFreeze after the
            // reset.
            _heldBreaks.Clear();
        }
    }
}
