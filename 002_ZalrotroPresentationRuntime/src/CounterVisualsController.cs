#nullable disable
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
    /// The generic counter renderer: for every unit with an active counter, it owns an orb per
    /// counter point and drives the shared <see cref="SpiritOrbitModel"/> — the counting sequence,
    /// the orbit, and the break sequence — from the simulation's drained counter events.
    ///
    /// Orbs are children of a per-counter root and are placed around the unit's render position,
    /// each orb carrying its own pose from the orbit model.
    ///
    /// The ascetic's cast visuals (<see cref="AsceticCastVisuals"/>) are driven from the same event stream.
    /// </summary>
    public sealed class CounterVisualsController : MonoBehaviour
    {
        public UnitRigLookup asceticRigLookup;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>Gallery worlds assign their own event source here; it takes precedence over the simulation runner.</summary>
        public IVfxEventSource galleryEventSource;

        [Tooltip("Counter-templated skill ids this instance reacts to — set from VfxBuffVisibility.CounterSkillIds by VfxGalleryController.LoadSheet.")]
        public List<string> handledCounterIds = new();

        [Tooltip("Assigned by the editor scene-builder script. Orbs are camera-relative: the orbit's near side faces the camera.")]
        public CameraRigController cameraRig;

        /// <summary>Simultaneous orbs drawn per counter before capping.</summary>
        public const int MaxRenderedSpheres = 8;

        private const string SpiritsCounterId = "spirits";

        static readonly Color RedTint = new(1.00f, 0.35f, 0.30f, 1f);

        private sealed class OrbView
        {
            public GameObject Root;
            public WarlockVfxLayer Orb, Gold, Glow, Trail, Pop, Streak;
            // On-unit rims, fit to Orb/Gold.
            public SpriteRenderer OrbRim, GoldRim;
        }

        private sealed class CounterVisual
        {
            public GameObject Root;
            public readonly SpiritOrbitModel Model = new();
            public readonly Dictionary<int, OrbView> Views = new();
            public readonly List<SpiritOrbPose> Poses = new();
        }

        private readonly Dictionary<(EntityId Id, string CounterId), CounterVisual> _active = new();
        private readonly List<(EntityId Id, string CounterId)> _scratchRemove = new();
        private readonly HashSet<int> _scratchIds = new();
        private readonly List<int> _scratchViewIds = new();
        private readonly HashSet<EntityId> _eventSeen = new();
        private readonly List<(EntityId Id, int Count)> _scratchBootstrap = new();

        private IVfxEventSource _subscribedSource;

        // Lazily constructed: the anchor must be this controller's transform, which does not exist yet
        // when constructor-time field initialisers run.
        private AsceticCastVisuals _castVisuals;

        private AsceticCastVisuals CastVisuals =>
            _castVisuals ??= new AsceticCastVisuals(transform);

        /// <summary>Test/tooling seam: allows the snapshot bootstrap even while a gallery event source is assigned.</summary>
        internal bool DebugAllowGalleryBootstrap;

        /// <summary>
        /// A counter id listed itself, or the spirits counter once any counter skill is listed: the
        /// sheet lists the skills (Gather Spirit, Spirit Convergence), and every one of them builds spirits.
        /// </summary>
        private bool Handles(string counterId) =>
            handledCounterIds.Contains(counterId) || (counterId == SpiritsCounterId && handledCounterIds.Count > 0);

        private IVfxEventSource ResolveSource() =>
            galleryEventSource != null ? galleryEventSource : (IVfxEventSource)simulationRunner;

        private void OnDestroy()
        {
            if (_subscribedSource != null)
            {
                _subscribedSource.EventsDrained -= HandleEvents;
            }
        }

        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            // Pass 1: collect the targets of completed shatter casts in this batch, so the counter
            // consumption they cause holds before breaking, whatever order the events arrive in.
            HashSet<EntityId> shatterBeatThreeTargets = null;
            foreach (var ev in events)
            {
                if (ev is CastCompletedEvent cast && !cast.Fizzled && cast.SkillId == "spiritShatter" && cast.TargetId != null)
                {
                    (shatterBeatThreeTargets ??= new HashSet<EntityId>()).Add(cast.TargetId.Value);
                }
            }

            for (var i = 0; i < events.Count; i++)
            {
                // Every event goes to the cast visuals first, including counter events for ids
                // this controller ignores and world resets.
                CastVisuals.HandleEvent(events[i]);
                switch (events[i])
                {
                    case CounterChangedEvent change:
                        if (!Handles(change.CounterId))
                        {
                            break;
                        }

                        // Marking the unit as event-named stops the snapshot bootstrap from
                        // seeding it again, which would double-count orbs the events already
                        // created.
                        _eventSeen.Add(change.TargetId);
                        // A consumed change on a target of a non-fizzled spiritShatter completion
                        // in the same batch gets a 0.25 s hold before breaking. Pass 1 finds those
                        // targets, so the hold is given even when the completion comes after the
                        // change in the batch.
                        SetCount(change.TargetId, change.CounterId, change.Count, change.Reason,
                            bootstrap: false,
                            shatterHoldSeconds: change.Reason == SpiritChangeReason.Shattered
                                && shatterBeatThreeTargets != null
                                && shatterBeatThreeTargets.Contains(change.TargetId)
                                ? 0.25f
                                : null);
                        break;
                    case WorldResetEvent:
                        // A reset replays the event history — drop all live orb visuals so the
                        // replay restarts cleanly.
                        _eventSeen.Clear();
                        ClearAll();
                        break;
                }
            }
        }

        private void SetCount(EntityId targetId, string counterId, int count, SpiritChangeReason reason,
            bool bootstrap, float? shatterHoldSeconds = null)
        {
            var key = (targetId, counterId);
            // The count is clamped to 0..MaxRenderedSpheres, so a count of 12 drives 8 orbs and a
            // negative count drives zero.
            var clamped = Mathf.Clamp(count, 0, MaxRenderedSpheres);
            if (!_active.TryGetValue(key, out var visual))
            {
                // Zero or negative counts never create a visual. An existing visual is still told
                // the new count, so its orbs can break and leave.
                if (clamped <= 0)
                {
                    return;
                }

                var root = new GameObject($"Counter_{counterId}");
                root.transform.SetParent(transform, false);
                visual = new CounterVisual { Root = root };
                _active[key] = visual;
            }

            // A bootstrap seeds the model directly, with no gain sequence. Only event-driven
            // changes go through Apply with their reason.
            if (bootstrap)
            {
                visual.Model.Bootstrap(clamped);
            }
            else if (shatterHoldSeconds is { } holdSeconds)
            {
                visual.Model.Apply(clamped, reason, holdSeconds);
            }
            else
            {
                visual.Model.Apply(clamped, reason);
            }
        }

        private void LateUpdate()
        {
            var source = ResolveSource();
            // The source is re-resolved every frame, so assigning or clearing galleryEventSource
            // at runtime moves the subscription. The old handler is detached first, so events are
            // never handled twice.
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

            // Subscription runs before Advance, so a newly assigned source is hooked up before its
            // first bootstrap and render pass.
            Advance(Time.deltaTime, source);
        }

        internal void Advance(float dt, IVfxEventSource source)
        {
            // Bootstrap runs before the per-visual loop, so a unit seeded this frame is advanced
            // and drawn in the same frame.
            BootstrapFromSnapshots(source);

            // The rig's displayed rotation and its settled goal yaw are tracked separately: sprites
            // face the displayed camera rotation, while the orbit is laid out around the goal yaw.
            // Without a ready rig both fall back to identity.
            var displayYaw = (cameraRig != null && cameraRig.IsReady)
                ? (cameraRig.rig != null ? cameraRig.rig.transform.rotation : Quaternion.Euler(0f, cameraRig.YawDegrees, 0f))
                : Quaternion.identity;
            var goalYaw = (cameraRig != null && cameraRig.IsReady)
                ? Quaternion.Euler(0f, cameraRig.YawDegrees, 0f)
                : Quaternion.identity;

            // Cast visuals advance even when no counter visual is active, so the early return
            // below must stay after this call.
            CastVisuals.Advance(dt, source, displayYaw, goalYaw);

            if (_active.Count == 0)
            {
                return;
            }

            // Emptied visuals are collected and removed after the loop, because removing from
            // _active while enumerating it would throw.
            _scratchRemove.Clear();
            foreach (var pair in _active)
            {
                var visual = pair.Value;

                // Nirvana's Judgment wind-up: while the unit is casting it, the orbit model is told the
                // cast progress. Removal of emptied visuals is deferred to _scratchRemove below.
                if (source != null
                    && source.TryGetEntitySnapshot(pair.Key.Id, out var unit))
                {
                    visual.Model.SetNirvanaWindup(unit.IsCasting && unit.CastingSkillId == "nirvanasJudgment", unit.CastProgress);
                }
                else
                {
                    visual.Model.SetNirvanaWindup(false, 0f);
                }

                visual.Model.Advance(dt);

                // An empty model means every orb has finished leaving. Its object tree is
                // destroyed here, and its key is dropped after the loop.
                if (visual.Model.IsEmpty)
                {
                    DestroyVisual(visual);
                    _scratchRemove.Add(pair.Key);
                    continue;
                }

                Vector3? centre = null;
                // Team defaults to A (the player's) when there is no snapshot, as with a render position but
                // no snapshot.
                var unitTeam = Team.A;
                if (source != null)
                {
                    // Render position first, so the orbit follows a walking unit; the snapshot
                    // position is the fallback.
                    if (source.TryGetRenderPosition(pair.Key.Id, out var renderPosition))
                    {
                        // Height follows the surface under the unit's rounded position.
                        centre = GridWorldMapping.CellPositionToWorld(renderPosition, source.SampleSurfaceTop(
                            new Cell(Mathf.RoundToInt(renderPosition.X), Mathf.RoundToInt(renderPosition.Y))));
                    }

                    if (source.TryGetEntitySnapshot(pair.Key.Id, out var snapshot))
                    {
                        unitTeam = snapshot.Team;
                        if (centre == null)
                        {
                            centre = GridWorldMapping.CellPositionToWorld(snapshot.Position, source.SampleSurfaceTop(
                                new Cell(Mathf.RoundToInt(snapshot.Position.X), Mathf.RoundToInt(snapshot.Position.Y))));
                        }
                    }
                }

                // With no position from either source, the root is hidden rather than destroyed.
                // The model keeps advancing, so the orbs reappear in their current state once the
                // unit has a position again.
                visual.Root.SetActive(centre != null);
                if (centre == null)
                {
                    continue;
                }

                // Poses are re-evaluated only for visible visuals. Render then creates views for
                // new pose ids and destroys those whose ids left.
                visual.Model.Evaluate(visual.Poses);
                Render(visual, centre.Value, goalYaw, displayYaw, unitTeam, source);
            }

            foreach (var key in _scratchRemove)
            {
                _active.Remove(key);
            }
        }

        private void Render(CounterVisual visual, Vector3 centre, Quaternion yaw, Quaternion camRotation,
            Team team, IVfxEventSource source)
        {
            // This holds the ids present in the current poses. Any view not in it is destroyed
            // after the loop.
            _scratchIds.Clear();
            foreach (var pose in visual.Poses)
            {
                var sphere = pose;
                _scratchIds.Add(sphere.Id);
                if (!visual.Views.TryGetValue(sphere.Id, out var view))
                {
                    view = CreateView(visual.Root.transform, sphere.Id);
                    visual.Views[sphere.Id] = view;
                }

                view.Root.SetActive(true);
                // The pose offset is authored at yaw 0: its ground-plane part rotates with the yaw,
                // its height is added unrotated.
                var position = centre
                    + yaw * new Vector3(sphere.Offset.x, 0f, sphere.Offset.z)
                    + Vector3.up * sphere.Offset.y;
                var order = SpiritOrbitLayout.SortingOrderFor(sphere.Front);
                var tint = Color.Lerp(Color.white, RedTint, sphere.Red);
                // Gold crossfades only over 0.3..0.7 of sphere.Gold. For example, Gold 0.5 gives a
                // fade of 0.5, so orb and gold each draw at half of sphere.Alpha.
                var goldFade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.7f, sphere.Gold));
                PlaceTinted(view.Orb, position, camRotation, SpiritOrbitLayout.OrbCanvasCells * sphere.Scale, SpiritOrbitLayout.OrbCanvasCells * sphere.Scale, sphere.Alpha * (1f - goldFade), tint,
                    0f, order);
                PlaceTinted(view.Gold, position, camRotation, SpiritOrbitLayout.GoldCanvasCells * sphere.Scale, SpiritOrbitLayout.GoldCanvasCells * sphere.Scale, sphere.Alpha * goldFade, Color.white,
                    0f, order);
                // Rims follow whichever base orb is drawing now.
                SyncRim(view.OrbRim, view.Orb, team, source, sphere.Alpha * (1f - goldFade), order);
                SyncRim(view.GoldRim, view.Gold, team, source, sphere.Alpha * goldFade, order);
                var glowFade = SpiritOrbitLayout.GlowBaseAlpha * sphere.Alpha;
                PlaceTinted(view.Glow, position, camRotation, SpiritOrbitLayout.GlowCanvasCells * sphere.Scale, SpiritOrbitLayout.GlowCanvasCells * sphere.Scale, glowFade,
                    Color.Lerp(Color.white, RedTint, sphere.Red), 0f, SpiritOrbitLayout.GlowSortingOrder(order));
                // Trail: offset behind the orb and rolled along its direction of travel; its width
                // stretches with the pose's trail stretch.
                var trailRoll = SpiritOrbitLayout.TangentRollDegrees(sphere.Angle, yaw, camRotation);
                var trailWidth = SpiritOrbitLayout.TrailCanvasWidthCells * sphere.TrailStretch;
                // The trail is pushed back along the roll direction by 0.275 of its width. With a
                // stretch of 1 (width 0.91), that offset is about 0.25.
                var trailBack = camRotation * (Quaternion.Euler(0f, 0f, trailRoll) * Vector3.left);
                PlaceTinted(view.Trail, position + trailBack * (0.5f * trailWidth * 0.55f), camRotation,
                    trailWidth, SpiritOrbitLayout.TrailCanvasHeightCells, sphere.TrailAlpha * sphere.Alpha, tint, trailRoll,
                    SpiritOrbitLayout.TrailSortingOrder(order));
                // Pop flare: additive, also shown during the white beat.
                const int topOrder = 5;
                // During the white beat the pop shows at 0.9 of White, at a fixed 0.7 scale
                // whenever White exceeds PopAlpha.
                var popAlpha = Mathf.Max(sphere.PopAlpha, sphere.White * 0.9f);
                var popScale = sphere.White > sphere.PopAlpha ? 0.7f : sphere.PopScale;
                PlaceTinted(view.Pop, position, camRotation, SpiritOrbitLayout.PopCanvasCells * popScale, SpiritOrbitLayout.PopCanvasCells * popScale, popAlpha, Color.white,
                    0f, topOrder);
                // Light streak: offset from the orb along its horizontal orbit direction, rotated by the yaw.
                var tangent = new Vector3(sphere.Offset.x, 0f, sphere.Offset.z).normalized;
                var streakPos = position + yaw * (tangent * 0.595f);
                PlaceTinted(view.Streak, streakPos, camRotation, SpiritOrbitLayout.StreakCanvasWidthCells, SpiritOrbitLayout.StreakCanvasLengthCells, sphere.StreakAlpha, Color.white,
                    sphere.StreakRoll, 4);
            }

            // Stale ids are collected first and removed afterwards, because the dictionary cannot
            // change while its keys are enumerated.
            _scratchViewIds.Clear();
            foreach (var id in visual.Views.Keys)
            {
                if (!_scratchIds.Contains(id))
                {
                    _scratchViewIds.Add(id);
                }
            }

            foreach (var id in _scratchViewIds)
            {
                DestroyObject(visual.Views[id].Root);
                visual.Views.Remove(id);
            }
        }

        /// <summary>
        /// Additive layers multiply their colour by the tint; alpha layers take the tint's RGB and
        /// keep their own alpha.
        /// </summary>
        internal static void PlaceTinted(WarlockVfxLayer layer, Vector3 position, Quaternion camRotation,
            float width, float height, float fade, Color tint, float roll, int order)
        {
            layer.Renderer.sortingOrder = order;
            var s = layer.Renderer.sprite;
            // Width is scaled by the sprite's height/width ratio. Procedural layers, missing
            // sprites and zero-width rects use 1, so the division never sees zero.
            var heightWidthRatio = layer.Procedural || s == null || s.rect.width <= 0f
                ? 1f
                : s.rect.height / s.rect.width;
            layer.PlaceBillboard(position, camRotation, width * heightWidthRatio, height, fade, roll);
            // The tint is applied after PlaceBillboard, because placement sets the fade that an
            // alpha layer keeps here. Hidden and procedural layers are left untouched.
            if (!layer.Renderer.enabled || layer.Procedural)
            {
                return;
            }

            var current = layer.Renderer.color;
            // Additive colours are multiplied by the tint with alpha reset to 1. Alpha layers take
            // the tint's RGB and keep the alpha placement just set.
            layer.Renderer.color = layer.Additive
                ? new Color(current.r * tint.r, current.g * tint.g, current.b * tint.b)
                : new Color(tint.r, tint.g, tint.b, current.a);
        }

        /// <summary>
        /// Fits, colours and orders an on-unit rim for a counter orb layer: disabled when the layer is hidden or there is no event
        /// source; otherwise synced to the layer's renderer for the given team and viewer.
        /// </summary>
        internal static void SyncRim(SpriteRenderer rim, WarlockVfxLayer layer, Team team, IVfxEventSource source,
            float alpha, int order)
        {
            if (rim == null)
            {
                return;
            }

            // A rim needs the source's viewer context, so without a source it is hidden.
            if (!layer.Renderer.enabled || source == null)
            {
                rim.enabled = false;
                return;
            }

            var blend = VfxStatusArt.ArtBlendKind.Alpha;
            VfxOnUnitRim.Sync(rim, layer.Renderer, VfxStatusArt.GetOverlayMaterial(blend), blend, team, source.ViewerContext,
                Mathf.Clamp01(alpha));
            rim.sortingOrder = SpiritOrbitLayout.RimSortingOrder(order);
        }

        private static OrbView CreateView(Transform parent, int id)
        {
            var root = new GameObject($"Orb_{id}");
            root.transform.SetParent(parent, false);
            // All layers share the "spirits" sorting group. Glow and streak sit one below the orb,
            // and the trail two below.
            const int baseOrder = 5;
            const string sort = SpiritsCounterId;
            var orbView = new OrbView
            {
                Root = root,
                Orb = WarlockVfxLayer.Create("orb", root.transform, sort, "orb.png", WarlockVfxLayer.Blend.AlphaOnTop,
                    flat: false, bottomAnchored: false, sortingOrder: baseOrder),
                Gold = WarlockVfxLayer.Create("orb_gold", root.transform, sort, "orb_gold.png", WarlockVfxLayer.Blend.AlphaOnTop,
                    flat: false, bottomAnchored: false, sortingOrder: baseOrder),
                Glow = WarlockVfxLayer.Create("orb_glow", root.transform, sort, "orb_glow.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                    flat: false, bottomAnchored: false, sortingOrder: baseOrder - 1),
                Trail = WarlockVfxLayer.Create("orb_trail", root.transform, sort, "orb_trail.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                    flat: false, bottomAnchored: false, sortingOrder: baseOrder - 2),
                Pop = WarlockVfxLayer.Create("orb_pop", root.transform, sort, "orb_pop.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                    flat: false, bottomAnchored: false, sortingOrder: baseOrder),
                Streak = WarlockVfxLayer.Create("light_streak", root.transform, sort, "light_streak.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                    flat: false, bottomAnchored: false, sortingOrder: baseOrder - 1)
            };
            // One rim per base orb layer, hidden until the first sync.
            var base_ = VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha);
            orbView.OrbRim = VfxOnUnitRim.Create(orbView.Orb.Renderer, base_);
            orbView.GoldRim = VfxOnUnitRim.Create(orbView.Gold.Renderer, base_);
            // Rims start disabled so a new view shows no rim before its first SyncRim.
            orbView.OrbRim.enabled = false;
            orbView.GoldRim.enabled = false;
            return orbView;
        }

        /// <summary>
        /// Seeds spirit counters from the entity snapshots for units no counter event has named yet.
        /// Skipped while a gallery event source is assigned, unless <see cref="DebugAllowGalleryBootstrap"/> is set.
        /// </summary>
        private void BootstrapFromSnapshots(IVfxEventSource source)
        {
            // Seeding only reads the spirits status. It is skipped unless that counter id is
            // handled, and skipped for gallery sources unless the debug flag is set.
            if (source == null || (galleryEventSource != null && !DebugAllowGalleryBootstrap) ||
                !Handles(SpiritsCounterId))
            {
                return;
            }

            _scratchBootstrap.Clear();
            foreach (var entity in source.AllEntities)
            {
                // Dead units and units an event already named are skipped, so bootstrap only fills
                // gaps and never overrides event state.
                if (entity.IsDead || _eventSeen.Contains(entity.Id))
                {
                    continue;
                }

                for (var i = 0; i < entity.GenericStatuses.Count; i++)
                {
                    var status = entity.GenericStatuses[i];
                    if (status.StatusId == SpiritsCounterId && status.Data > 0)
                    {
                        _scratchBootstrap.Add((entity.Id, status.Data));
                    }
                }
            }

            // Seeds are gathered first and applied afterwards, so nothing changes while
            // source.AllEntities is being enumerated.
            foreach (var seed in _scratchBootstrap)
            {
                // Marking the unit as seen makes the seeding happen once per unit until a reset.
                _eventSeen.Add(seed.Id);
                SetCount(seed.Id, SpiritsCounterId, seed.Count, SpiritChangeReason.None, bootstrap: true);
            }
        }

        private static void DestroyVisual(CounterVisual visual)
        {
            // Destroying the root takes all orb views with it, since they are its children.
            DestroyObject(visual.Root);
            // Deliberately no views.Clear(): the caller removes the key and the visual together.
        }

        /// <summary>EditMode-safe teardown.</summary>
        private static void DestroyObject(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            // Destroy is deferred to the end of the frame and is only valid in play mode. Outside
            // play mode DestroyImmediate is required.
            if (Application.isPlaying)
            {
                Destroy(go);
            }
            else
            {
                DestroyImmediate(go);
            }
        }

        private void ClearAll()
        {
            foreach (var visual in _active.Values)
            {
                DestroyVisual(visual);
            }

            // The cast visuals are only cleared if already built, so a reset does not construct
            // them.
            _active.Clear();
            // A world reset also ends any current ascetic cast.
            if (_castVisuals != null)
            {
                _castVisuals.Clear();
            }
        }

        // -- Test/tooling seams. --

        internal void DebugHandleEvents(IReadOnlyList<ISimEvent> events) => HandleEvents(events);

        internal int DebugActiveOrbCount(EntityId id, string counterId = SpiritsCounterId)
            => _active.TryGetValue((id, counterId), out var visual) ? visual.Model.Count : 0;

        internal int DebugLeavingOrbCount(EntityId id, string counterId = SpiritsCounterId)
            => _active.TryGetValue((id, counterId), out var visual) ? visual.Model.LeavingCount : 0;

        internal int DebugRenderedOrbCount(EntityId id, string counterId = SpiritsCounterId)
            => _active.TryGetValue((id, counterId), out var visual) ? visual.Views.Count : 0;

        internal System.Collections.Generic.List<int> DebugOrbSortingOrders(EntityId id, string counterId = SpiritsCounterId)
        {
            var orders = new System.Collections.Generic.List<int>();
            if (!_active.TryGetValue((id, counterId), out var visual))
            {
                return orders;
            }

            foreach (var pose in visual.Poses)
            {
                if (visual.Views.TryGetValue(pose.Id, out var view))
                {
                    orders.Add(view.Orb.Renderer.sortingOrder);
                }
            }

            return orders;
        }

        /// <summary>
        /// Drawn footprint of the first rendered orb: its trail size and centre and its orb centre, plus the size of
        /// the first enabled light streak. Sizes are zero when nothing is drawn.
        /// </summary>
        internal bool DebugFirstOrbDrawn(EntityId id, out Vector2 trailSize, out Vector3 trailCentre,
            out Vector2 streakSize, out Vector3 orbCentre, string counterId = SpiritsCounterId)
        {
            // Outputs are defaulted before the lookup, so a missing visual still returns zero
            // sizes.
            streakSize = trailSize = default;
            orbCentre = trailCentre = default;
            var anyOrb = false;
            if (!_active.TryGetValue((id, counterId), out var visual))
            {
                return false;
            }

            foreach (var pose in visual.Poses)
            {
                if (!visual.Views.TryGetValue(pose.Id, out var view))
                {
                    continue;
                }

                trailSize = DrawnSize(view.Trail.Renderer);
                trailCentre = view.Trail.Renderer.transform.position;
                orbCentre = view.Orb.Renderer.transform.position;
                anyOrb = true;
                break;
            }

            foreach (var pose in visual.Poses)
            {
                if (visual.Views.TryGetValue(pose.Id, out var view) && view.Streak.Renderer.enabled)
                {
                    streakSize = DrawnSize(view.Streak.Renderer);
                    break;
                }
            }

            return anyOrb;
        }

        private static Vector2 DrawnSize(SpriteRenderer r)
        {
            if (r.sprite == null || !r.enabled)
            {
                return Vector2.zero;
            }

            return new Vector2(
                r.sprite.bounds.size.x * r.transform.lossyScale.x,
                r.sprite.bounds.size.y * r.transform.lossyScale.y);
        }

        internal int DebugCounterVisualCount => _active.Count;

        internal AsceticCastVisuals DebugCastVisuals => CastVisuals;

        internal SpiritOrbitModel DebugModel(EntityId id, string counterId = SpiritsCounterId)
            => _active.TryGetValue((id, counterId), out var visual) ? visual.Model : null;
    }
}
