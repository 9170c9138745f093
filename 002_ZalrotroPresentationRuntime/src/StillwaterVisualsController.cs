/*
 * Keeps Unity sprite views and sound cues in step with the Stillwater pool and Steam Vent skills.
 * Simulation events come in batches from an event source through HandleEvents, which updates
 * StillwaterVisualModel and spawns pool, vent and burst views. LateUpdate re-subscribes to the
 * current source, applies late ground-effect arrivals, erasures and removals from the runner, then
 * calls Advance. Advance steps the model, removes pools whose grace period has run out, reshapes
 * every view, and ticks timed effects until each reports it is done. Play holds each cue to one
 * play per batch, using the shared skill sound player when it accepts the cue and a local clip
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed class StillwaterVisualsController : MonoBehaviour
    {
        public SimulationRunner simulationRunner;
        /// <summary>
        /// When set, this source overrides simulationRunner for events, surface heights and viewer
        /// context.
        /// </summary>
        public IVfxEventSource galleryEventSource;
        /// <summary>
        /// The source HandleEvents is currently attached to; LateUpdate compares it by reference
        /// against ResolveSource to detect a swap.
        /// </summary>
        private IVfxEventSource _subscribedSource;
        /// <summary>
        /// Gallery source first, then the runner; returns null when neither is assigned.
        /// </summary>
        private IVfxEventSource ResolveSource() => galleryEventSource ?? (IVfxEventSource)simulationRunner;

        private static readonly Color Fire = new Color(1f, 0.663f, 0.302f, 1f);
        private static readonly Color FrostGlow = new Color(0.812f, 0.902f, 1f, 1f);
        /// <summary>
        /// Built from the shared vent-warning RGB with alpha forced to 1, so the warning ring
        /// matches the phase tables.
        /// </summary>
        private static readonly Color VentCream = new Color(WaterFireVfxPhases.VentWarningRgb.r, WaterFireVfxPhases.VentWarningRgb.g,
            WaterFireVfxPhases.VentWarningRgb.b, 1f);
        private static readonly Color Steam = new Color(0.957f, 0.965f, 0.98f, 1f);

        /// <summary>
        /// Base colour of each additive renderer, keyed weakly so destroyed renderers do not stay
        /// reachable through the table; SetA scales this colour instead of the renderer's current
        /// one.
        /// </summary>
        private static readonly ConditionalWeakTable<SpriteRenderer, object> AdditiveBase =
            new ConditionalWeakTable<SpriteRenderer, object>();

        private readonly StillwaterVisualModel _model = new StillwaterVisualModel();
        /// <summary>
        /// Pool views keyed by ground-effect id; a view can outlive its model pool, in which case
        /// AnimatePool leaves it unchanged.
        /// </summary>
        private readonly Dictionary<int, PoolView> _poolViews = new Dictionary<int, PoolView>();
        /// <summary>
        /// Vent views keyed by owner key; Advance rebuilds a view when the model vent moves to a
        /// different cell.
        /// </summary>
        private readonly Dictionary<int, VentView> _ventViews = new Dictionary<int, VentView>();
        /// <summary>
        /// Timed effects (eruptions, puffs, steam jets, fades); each is removed and destroyed once
        /// its Tick returns true.
        /// </summary>
        private readonly List<Effect> _bursts = new List<Effect>();
        private readonly Dictionary<WaterFireCue, AudioClip> _clips = new Dictionary<WaterFireCue, AudioClip>();
        /// <summary>
        /// Reusable buffer of keys to remove, so the dictionaries and sets are never changed while
        /// they are being enumerated.
        /// </summary>
        private readonly List<int> _scratch = new List<int>();
        /// <summary>
        /// Every cue that passes the per-batch filter is appended here, including cues that the
        /// shared sound player ends up playing.
        /// </summary>
        internal readonly List<WaterFireCue> CueLog = new List<WaterFireCue>();
        internal readonly List<(WaterFireCue Cue, float Gain)> GainLog = new List<(WaterFireCue, float)>();
        /// <summary>
        /// Cues already played in the current HandleEvents batch; it is cleared at the start of
        /// each batch.
        /// </summary>
        private readonly HashSet<WaterFireCue> _batchCues = new HashSet<WaterFireCue>();
        /// <summary>
        /// Pool ids that the simulation has removed but the model still animates; they wait for
        /// RemovalGraceSeconds after Duration.
        /// </summary>
        private readonly HashSet<int> _stateRemoved = new HashSet<int>();
        private AudioSource _audio;

        [Tooltip("Assigned by SceneBuilder: Assets/Audio/Skills/{Stillwater,SteamVent}/waterfire_<cue>.wav, " +
                 "indexed by WaterFireCue. Empty or null slot = procedural fallback (logged once).")]
        public AudioClip[] cueClips;

        public static readonly string[] CueClipPaths =
        {
            "Assets/Audio/Skills/Stillwater/waterfire_poolfill.wav",
            "Assets/Audio/Skills/Stillwater/waterfire_erupt.wav",
            "Assets/Audio/Skills/SteamVent/waterfire_ventwarning.wav",
            "Assets/Audio/Skills/SteamVent/waterfire_ventburst.wav",
            "Assets/Audio/Skills/SteamVent/waterfire_ventpuff.wav",
            "Assets/Audio/Skills/Stillwater/waterfire_freeze.wav",
            "Assets/Audio/Skills/Stillwater/waterfire_slow.wav",
            "Assets/Audio/Skills/SteamVent/waterfire_ventcommit.wav",
            "Assets/Audio/Skills/SteamVent/waterfire_ventshatter.wav",
        };

        public StillwaterVisualModel Model => _model;
        public int PoolViewCount => _poolViews.Count;
        public int VentViewCount => _ventViews.Count;
        public int BurstCount => _bursts.Count;
        /// <summary>
        /// Splash rectangle count and a 1 or 0 geyser flag for the newest effect, or (0, 0) when
        /// there are none.
        /// </summary>
        internal (int Rects, int Crowns) LastBurstParts =>
            _bursts.Count == 0 ? (0, 0) : (_bursts[_bursts.Count - 1].SplashRects, _bursts[_bursts.Count - 1].Geyser ? 1 : 0);
        internal int LastBurstDrops => _bursts.Count == 0 ? 0 : _bursts[_bursts.Count - 1].Drops;
        internal Color? VentRingColor(int ownerKey) => _ventViews.TryGetValue(ownerKey, out var v) ? v.Ring.color : (Color?)null;
        /// <summary>
        /// Reports whether the deep edge has any alpha and how many rim renderers are enabled; an
        /// unknown id gives (false, 0).
        /// </summary>
        internal (bool DeepVisible, int DrawnRims) PoolOutline(int id) =>
            _poolViews.TryGetValue(id, out var v)
                ? (v.Decal.PoolEdge.color.a > 0f, v.Decal.Rim.Count(r => r.enabled))
                : (false, 0);
        internal int PoolRectCount(int id) => _poolViews.TryGetValue(id, out var v) ? v.Decal.DrawnRectCount : 0;
        internal int LastBurstCrowns => _bursts.Count == 0 ? 0 : _bursts[_bursts.Count - 1].Crowns;
        internal string LastBurstKind => _bursts.Count == 0 ? "" : _bursts[_bursts.Count - 1].Kind;
        internal int ChildCount => transform.childCount;
        internal Color? VentRimColor(int ownerKey) => _ventViews.TryGetValue(ownerKey, out var v) ? v.Rim.color : (Color?)null;
        internal Cell? VentViewCell(int ownerKey) => _ventViews.TryGetValue(ownerKey, out var v) ? v.Cell : (Cell?)null;

        /// <summary>
        /// When set, replaces the runner's tick for vent telegraph timing.
        /// </summary>
        internal Func<double> TickClock;
        /// <summary>
        /// Returns NaN when the runner is missing or not ready, or when networked without a
        /// non-negative render tick; otherwise it returns the render tick in networked play and the
        /// simulation tick locally.
        /// </summary>
        private double NowTick()
        {
            if (TickClock != null)
            {
                return TickClock();
            }
            var r = simulationRunner;
            if (r == null || !r.IsReady)
            {
                return double.NaN;
            }
            if (r.IsNetworked)
            {
                return r.Network != null && r.Network.Buffer.CurrentRenderTick >= 0d
                    ? r.Network.Buffer.CurrentRenderTick
                    : double.NaN;
            }
            return r.Sim.State.Tick;
        }

        /// <summary>
        /// Detaches from the event source so it does not call back into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (_subscribedSource != null)
            {
                _subscribedSource.EventsDrained -= HandleEvents;
            }
        }

        /// <summary>
        /// Resolving each frame means a change to galleryEventSource or simulationRunner takes
        /// effect without re-enabling the component.
        /// </summary>
        private void LateUpdate()
        {
            var source = ResolveSource();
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
            // Late arrivals, erasures and removals are drained before Advance, so they appear in
            // this frame's poses.
            if (simulationRunner != null)
            {
                // Late ground-effect arrivals carry their own elapsed time.
                foreach (var (sp, elapsed) in simulationRunner.DrainLateGroundEffectArrivals())
                {
                    HandleLateArrival(sp, (float)elapsed);
                }
                foreach (var (groundEffectId, cells) in simulationRunner.DrainLateGroundEffectErasedCellSeeds())
                {
                    HandleLateErasure(groundEffectId, cells);
                }
                foreach (var removed in simulationRunner.DrainLateGroundEffectRemovals())
                {
                    OnStateRemoval(removed);
                }
            }
            Advance(Time.deltaTime);
        }

        /// <summary>
        /// Order matters: the model advances first so pool elapsed times and vent ages are current
        /// before removal checks and animation read them.
        /// </summary>
        internal void Advance(float dt)
        {
            _model.Advance(dt);

            _scratch.Clear();
            // A pool removed from state is dropped only after its duration plus grace has passed,
            // for example Duration 8 and a 0.2 s buffer give removal once Elapsed exceeds 8.7.
            foreach (var id in _stateRemoved)
            {
                if (_model.TryGetPool(id, out var p) && p.Elapsed > p.Duration + RemovalGraceSeconds())
                {
                    _scratch.Add(id);
                }
            }
            foreach (var id in _scratch)
            {
                RemovePool(id);
            }
            // Forgets ids whose pool has left the model by any route, so the set cannot grow
            // without bound.
            _stateRemoved.RemoveWhere(id => !_model.TryGetPool(id, out _));

            _scratch.Clear();
            foreach (var kv in _poolViews)
            {
                AnimatePool(kv.Value, _model.TryGetPool(kv.Key, out var p) ? p : null);
            }

            _scratch.Clear();
            // Vent views with no matching model vent are destroyed before live vents are built or
            // reposed.
            foreach (var kv in _ventViews)
            {
                if (!VentLive(kv.Key))
                {
                    _scratch.Add(kv.Key);
                }
            }
            foreach (var k in _scratch)
            {
                Discard(_ventViews[k].Root);
                _ventViews.Remove(k);
            }
            foreach (var v in _model.Vents)
            {
                if (_ventViews.TryGetValue(v.OwnerKey, out var stale) && stale.Cell != v.Cell)
                {
                    // The vent moved: rebuild the view at its new cell.
                    Discard(stale.Root);
                    _ventViews.Remove(v.OwnerKey);
                }
                // A new view is built for a vent seen for the first time and for one just
                // discarded after a move.
                if (!_ventViews.TryGetValue(v.OwnerKey, out _))
                {
                    _ventViews[v.OwnerKey] = BuildVent(v);
                }
                AnimateVent(_ventViews[v.OwnerKey], v);
            }

            // Iterates backwards so RemoveAt does not skip the effect that follows a removed one.
            for (int i = _bursts.Count - 1; i >= 0; i--)
            {
                var b = _bursts[i];
                b.Age += dt;
                if (b.Tick(b.Age))
                {
                    Discard(b.Root);
                    _bursts.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Half a second plus the network buffer length, so a pool is not cut off while
        /// interpolated rendering still lags behind the state; offline the grace is 0.5 s.
        /// </summary>
        private float RemovalGraceSeconds() =>
            0.5f + (simulationRunner != null && simulationRunner.Network != null
                ? (float)simulationRunner.Network.Buffer.BufferSeconds
                : 0f);

        /// <summary>
        /// If the model still has the pool its view is kept for the grace period, otherwise the
        /// view is removed straight away.
        /// </summary>
        internal void OnStateRemoval(int id)
        {
            if (_model.TryGetPool(id, out _))
            {
                _stateRemoved.Add(id);
            }
            else
            {
                RemovePool(id);
            }
        }

        /// <summary>
        /// Linear scan over the model's vents by owner key.
        /// </summary>
        private bool VentLive(int ownerKey)
        {
            foreach (var v in _model.Vents)
            {
                if (v.OwnerKey == ownerKey)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called once per drained batch; clearing _batchCues here means each cue plays at most
        /// once per batch even when several events ask for it.
        /// </summary>
        internal void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            _batchCues.Clear();
            foreach (var ev in events)
            {
                // Erasure is applied before the event's own handling, so a spawn in the same event
                // sees the cleared cells.
                var erasing = GroundEffectClipping.ErasingCellsFor(ev);
                if (erasing != null)
                {
                    _model.Erase(erasing);
                }
                switch (ev)
                {
                    case GroundEffectSpawnedEvent sp:
                        // Zero elapsed time: a live spawn starts its fill from the beginning,
                        // unlike HandleLateArrival.
                        var pool = _model.OnSpawned(sp, 0f);
                        if (pool != null)
                        {
                            BuildPool(pool);
                            Play(WaterFireCue.PoolFill, 1f, CellPos(sp.CenterCell), sp.OwnerId);
                        }
                        break;
                    case GroundEffectExpiredEvent ex:
                        // Only stillwater expiries affect pools here; other skills' ground effects
                        // are ignored.
                        if (ex.SkillId == "stillwater")
                        {
                            RemovePool(ex.GroundEffectId);
                        }
                        break;
                    case StillwaterEruptEvent er:
                        // The pool is looked up before OnErupt and RemovePool so the eruption can
                        // still read which cells are dry.
                        _model.TryGetPool(er.GroundEffectId, out var erPool);
                        if (_model.OnErupt(er.GroundEffectId))
                        {
                            RemovePool(er.GroundEffectId);
                            SpawnEruption(er, erPool);
                            SpawnSlowPuffs(events);
                            Play(WaterFireCue.Erupt, 1f, CellPos(er.CenterCell), er.OwnerId);
                            // Freeze and slow cues follow only on a successful erupt and use the
                            // eruption's cell rather than each target's.
                            foreach (var e in events)
                            {
                                if (e is StatusAppliedEvent sa)
                                {
                                    if (sa.StatusId == "freeze")
                                    {
                                        Play(WaterFireCue.Freeze, 1f, CellPos(er.CenterCell), er.OwnerId);
                                    }
                                    else if (sa.StatusId == "stillwaterSlow")
                                    {
                                        Play(WaterFireCue.Slow, 1f, CellPos(er.CenterCell), er.OwnerId);
                                    }
                                }
                            }
                        }
                        break;
                    case SteamVentCommittedEvent vc:
                        _model.OnCommitted(vc);
                        Play(WaterFireCue.VentCommit, 1f, CellPos(vc.VentCell), vc.OwnerId);
                        break;
                    case SteamVentTelegraphEvent tg:
                        var tv = _model.OnTelegraph(tg, NowTick());
                        if (tv != null)
                        {
                            Play(WaterFireCue.VentWarning, 1f, CellPos(tg.VentCell), tg.OwnerId);
                        }
                        break;
                    case SteamVentImpactEvent im:
                        // The tracked vent counts only when its VentId matches the impact or is
                        // still 0; otherwise targetId comes from the batch.
                        var vent = _model.TryGetVent(im.OwnerId.Value, out var iv) && (iv.VentId == im.VentId || iv.VentId == 0)
                            ? iv : null;
                        // The vent's tracked target wins; otherwise a same-batch hit at the vent cell.
                        var targetId = vent != null && vent.TargetId > 0 ? vent.TargetId : TargetHitAt(events, im.VentCell);
                        // When the model rejects the impact, no steam and no cue are produced.
                        if (!_model.OnImpact(im))
                        {
                            break;
                        }
                        // Shatter needs both a landed impact and a freeze on the same target
                        // broken by a hit in this batch; a targetId of -1 from TargetHitAt never
                        // matches.
                        var shatter = im.Landed && IceBrokenFor(events, targetId);
                        SpawnSteam(im, shatter);
                        // A miss plays the puff; a landed hit plays shatter or burst.
                        Play(!im.Landed ? WaterFireCue.VentPuff : shatter ? WaterFireCue.VentShatter : WaterFireCue.VentBurst,
                            1f, CellPos(im.VentCell), im.OwnerId);
                        break;
                    case CastCompletedEvent done:
                        // A fizzled vent cast fades out like an interrupted one.
                        if (done.Fizzled && done.SkillId == "steamVent")
                        {
                            // FadeVent reads the vent's warning phase from the model, so it runs
                            // before the model handles the cast event.
                            FadeVent(done.CasterId.Value);
                        }
                        _model.OnCastCompleted(done);
                        break;
                    case CastInterruptedEvent stop:
                        if (stop.SkillId == "steamVent")
                        {
                            FadeVent(stop.CasterId.Value);
                        }
                        _model.OnCastInterrupted(stop);
                        break;
                    case WorldResetEvent _:
                        ClearAll();
                        break;
                }
            }
        }

        /// <summary>
        /// Used for spawns that reach the client late; the model starts the pool part-way through
        /// at elapsedSeconds, and no fill cue is played.
        /// </summary>
        internal void HandleLateArrival(GroundEffectSpawnedEvent sp, float elapsedSeconds)
        {
            var pool = _model.OnSpawned(sp, elapsedSeconds);
            if (pool != null)
            {
                BuildPool(pool);
            }
        }

        internal void HandleLateErasure(int groundEffectId, IReadOnlyList<Cell> cells) => _model.Erase(groundEffectId, cells);

        /// <summary>
        /// Removes the pool from the model and destroys any view; an id with no view only affects
        /// the model.
        /// </summary>
        private void RemovePool(int id)
        {
            _model.RemovePool(id);
            if (_poolViews.TryGetValue(id, out var view))
            {
                Discard(view.Root);
                _poolViews.Remove(id);
            }
        }

        /// <summary>
        /// Clears model state and destroys every pool, vent and effect root. _stateRemoved and the
        /// audio cache are left as they are.
        /// </summary>
        private void ClearAll()
        {
            _model.ClearAll();
            foreach (var v in _poolViews.Values)
            {
                Discard(v.Root);
            }
            foreach (var v in _ventViews.Values)
            {
                Discard(v.Root);
            }
            foreach (var b in _bursts)
            {
                Discard(b.Root);
            }
            _poolViews.Clear();
            _ventViews.Clear();
            _bursts.Clear();
        }

        /// <summary>
        /// Unity's overloaded null check also skips objects already destroyed; DestroyImmediate is
        /// used outside play mode, where Destroy cannot be used.
        /// </summary>
        private static void Discard(UnityEngine.Object o)
        {
            if (o == null)
            {
                return;
            }
            if (Application.isPlaying)
            {
                Destroy(o);
            }
            else
            {
                DestroyImmediate(o);
            }
        }

        // ------------------------------------------------------------------ geometry

        private float Height(Cell cell) =>
            (ResolveSource()?.SampleSurfaceTop(cell) ?? 0f) + 0.04f;

        /// <summary>
        /// Places a point at the cell centre, 0.04 above the sampled surface top plus the optional
        /// lift; with no source the surface is taken as 0.
        /// </summary>
        private Vector3 CellPos(Cell cell, float lift = 0f) =>
            GridWorldMapping.CellCenterToWorld(cell, Height(cell) + lift);

        /// <summary>
        /// Offsets the cell's X and Y by one unit each onto the world X and Z axes, at the same
        /// surface height as CellPos.
        /// </summary>
        private Vector3 PoolCentre(Cell origin) =>
            new Vector3(origin.X + 1f, Height(origin), origin.Y + 1f);

        /// <summary>
        /// With no viewer context the opposing-team palette entry is used; alpha is always forced
        /// to 1.
        /// </summary>
        private Color RoleColor(Team ownerTeam)
        {
            var ctx = ResolveSource()?.ViewerContext;
            var c = ctx == null
                ? VfxTeamColorPalette.Theirs
                : VfxTeamColorPalette.ForRole(VfxViewerColorResolver.Resolve(ownerTeam, ctx));
            return new Color(c.r, c.g, c.b, 1f);
        }

        /// <summary>
        /// Clamps alpha to 0..1 and keeps the RGB.
        /// </summary>
        private static Color WithA(Color c, float a) => new Color(c.r, c.g, c.b, Mathf.Clamp01(a));

        /// <summary>
        /// Example: an additive renderer with base (1, 0.663, 0.302) at a = 0.5 gets (0.5, 0.3315,
        /// 0.151, 0.5); non-additive renderers only change alpha.
        /// </summary>
        private static void SetA(SpriteRenderer r, float a)
        {
            if (r == null)
            {
                return;
            }
            if (!AdditiveBase.TryGetValue(r, out var baked))
            {
                r.color = WithA(r.color, a);
                return;
            }
            var b = (Color)baked;
            a = Mathf.Clamp01(a);
            // Additive blend ignores the source alpha, so the fade is baked into the colour.
            r.color = new Color(b.r * a, b.g * a, b.b * a, a);
        }

        /// <summary>
        /// Overlay material variant for renderers that must draw over units, additive or
        /// alpha-blended.
        /// </summary>
        internal static Material OverUnitsMaterial(bool additive) =>
            VfxStatusArt.GetOverlayMaterial(additive ? VfxStatusArt.ArtBlendKind.Additive : VfxStatusArt.ArtBlendKind.Alpha);

        /// <summary>
        /// Ground-lying sprite; when the file is missing it uses the shared soft disc in the
        /// fallback colour, and the tint applies only when the sprite was found.
        /// </summary>
        private static SpriteRenderer MakeFlat(string name, Transform parent, string file, Color fallback, bool additive,
            int sorting, Color? tint = null, bool hideIfMissing = false, bool overUnits = false)
        {
            var sprite = WaterFireSprites.Get(file);
            var mat = overUnits ? OverUnitsMaterial(additive)
                : (additive ? GroundFootprintMarker.GetSharedAdditiveMaterial() : GroundFootprintMarker.GetSharedDefaultMaterial());
            var r = GroundFootprintMarker.CreateWithSprite(name, parent, sprite ?? SoftDiscSprite.GetShared(),
                sprite != null ? (tint ?? Color.white) : fallback, mat);
            // Flats sort 12 below the value passed, for example 9 becomes -3, so a flat stays
            // under an upright built with the same sorting number.
            r.sortingOrder = sorting - 12;
            if (additive)
            {
                // Records the colour the renderer was created with, so later fades through SetA
                // scale from it.
                AdditiveBase.Add(r, sprite != null ? (tint ?? Color.white) : fallback);
            }
            // Some flats, such as the vent rims and rings, are hidden entirely rather than drawn
            // as a disc when their art is missing.
            if (sprite == null && hideIfMissing)
            {
                r.enabled = false;
            }
            return r;
        }

        private static Sprite _bottomDisc;

        /// <summary>
        /// Upright sprites always use the over-units material; a bottom pivot lets Stand place the
        /// sprite's base on the foot point.
        /// </summary>
        private static SpriteRenderer MakeUpright(string name, Transform parent, string file, Color fallback, bool additive, int sorting, bool bottomPivot)
        {
            var pivot = bottomPivot ? new Vector2?(new Vector2(0.5f, 0f)) : null;
            var sprite = WaterFireSprites.Get(file, pivot);
            var mat = OverUnitsMaterial(additive);
            var r = GroundFootprintMarker.CreateUnrotatedWithSprite(name, parent, sprite ?? (bottomPivot ? BottomDisc() : SoftDiscSprite.GetShared()),
                sprite != null ? Color.white : fallback, mat);
            r.sortingOrder = sorting;
            if (additive)
            {
                AdditiveBase.Add(r, sprite != null ? Color.white : fallback);
            }
            return r;
        }

        /// <summary>
        /// Scales against the sprite's bounds so any art fills w by h world units; for example
        /// bounds 0.5 wide with w 2 give scale 4. The 1e-4 floor avoids dividing by zero.
        /// </summary>
        private static void SizeTo(SpriteRenderer r, float w, float h)
        {
            var size = r.sprite != null ? r.sprite.bounds.size : Vector3.one;
            r.transform.localScale = new Vector3(w / Mathf.Max(1e-4f, size.x), h / Mathf.Max(1e-4f, size.y), 1f);
        }

        private static void PlaceFlat(SpriteRenderer r, Vector3 pos, float side)
        {
            r.transform.position = pos;
            SizeTo(r, side, side);
        }

        /// <summary>
        /// Billboards the sprite with the main camera's rotation (identity without a camera), with
        /// an optional roll in degrees about the facing axis.
        /// </summary>
        private static void Stand(SpriteRenderer r, Vector3 foot, float w, float h, float lift = 0f, float roll = 0f)
        {
            var cam = Camera.main;
            var face = cam != null ? cam.transform.rotation : Quaternion.identity;
            r.transform.position = foot + new Vector3(0f, lift, 0f);
            r.transform.rotation = roll == 0f ? face : face * Quaternion.Euler(0f, 0f, roll);
            SizeTo(r, w, h);
        }

        /// <summary>
        /// Builds the soft disc once with a bottom-centre pivot and pixelsPerUnit equal to the
        /// texture height, so the disc is one world unit tall before SizeTo; the sprite is cached
        /// in a static field.
        /// </summary>
        private static Sprite BottomDisc()
        {
            if (_bottomDisc != null)
            {
                return _bottomDisc;
            }
            var t = SoftDiscSprite.GetShared().texture;
            return _bottomDisc = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0f), t.height);
        }

        // ------------------------------------------------------------------ builders

        private void BuildPool(StillwaterVisualModel.Pool pool)
        {
            // A repeated spawn for the same id keeps the existing view.
            if (_poolViews.ContainsKey(pool.Id))
            {
                return;
            }
            var view = new PoolView { Root = new GameObject($"StillwaterPool_{pool.Id}") };
            view.Root.transform.SetParent(transform, false);
            // The Height delegate is handed over so the decal can sample surface height per cell.
            view.Decal = StillwaterPoolDecal.Build(view.Root.transform, pool.Origin, Height, RoleColor(pool.OwnerTeam), 2);
            _poolViews[pool.Id] = view;
            // Posed right away so the pool does not show one unposed frame before the next
            // Advance.
            AnimatePool(view, pool);
        }

        private void AnimatePool(PoolView view, StillwaterVisualModel.Pool pool)
        {
            // A view whose model pool is gone keeps its last pose until it is removed.
            if (pool == null)
            {
                return;
            }
            // Fill progress is mapped to alpha, scale and deep-edge alpha, and dry cells are
            // passed along for the decal to use.
            var frame = WaterFireVfxPhases.PoolFill(pool.Progress);
            view.Decal.Apply(frame.Alpha, frame.Scale, frame.DeepEdgeAlpha, pool.IsDry);
        }

        // ------------------------------------------------------------------ eruption

        private void SpawnEruption(StillwaterEruptEvent er, StillwaterVisualModel.Pool pool)
        {
            // Parts are built once and then posed by the Tick closure; counts are stored on the
            // Effect for the read-only accessors above.
            var root = new GameObject("StillwaterEruption");
            root.transform.SetParent(transform, false);
            var view = new Effect { Root = root, Kind = "eruption" };
            var t = root.transform;
            var center = PoolCentre(er.CenterCell);
            // With no pool captured, no cell counts as dry and the full eruption is drawn.
            Predicate<Cell> dry = c => pool != null && pool.IsDry(c);
            bool geyser = false;
            // The geyser appears only when at least one deep cell is still wet.
            foreach (var cell in StillwaterFootprint.Cells(er.CenterCell, 2))
            {
                if (StillwaterFootprint.IsDeep(cell, er.CenterCell) && !dry(cell))
                {
                    geyser = true;
                }
            }
            SpriteRenderer col0 = null, col1 = null, glow = null, frost = null;
            if (geyser)
            {
                col0 = MakeUpright("GeyserBurst", t, "geyser_column_0.png", WithA(FrostGlow, 1f), false, 8, bottomPivot: true);
                col1 = MakeUpright("GeyserPeak", t, "geyser_column_1.png", WithA(FrostGlow, 1f), false, 8, bottomPivot: true);
                glow = MakeFlat("GeyserGlow", t, "vfx_status_geyser_glow.png", FrostGlow, true, 9, overUnits: true);
                frost = MakeFlat("FrostRing", t, "frost_ring.png", FrostGlow, false, 6, overUnits: true);
                view.Geyser = true;
            }
            var ringSprites = WaterFireSprites.Cells("splash_ring.png");
            var rings = new List<(SpriteRenderer Rect, Vector3 Foot)>();
            foreach (var cell in StillwaterFootprint.Cells(er.CenterCell, 2))
            {
                // Splash rings go only on wet cells outside the deep area.
                if (StillwaterFootprint.IsDeep(cell, er.CenterCell) || dry(cell))
                {
                    continue;
                }
                // Offsets from (CenterCell.X - 1, CenterCell.Y - 1) index a four-wide grid of ring
                // sprites; for centre (10, 10) the cell (11, 10) gives cx 2, cy 1 and index 6.
                int cx = cell.X - (er.CenterCell.X - 1);
                int cy = cell.Y - (er.CenterCell.Y - 1);
                var rect = ringSprites != null
                    ? GroundFootprintMarker.CreateWithSprite("Splash", t, ringSprites[cx + 4 * cy],
                        Color.white, GroundFootprintMarker.GetSharedDefaultMaterial())
                    : GroundFootprintMarker.Create("Splash", t, new Color(0.95f, 0.98f, 1f, 0f),
                        GroundFootprintMarker.GetSharedDefaultMaterial());
                rect.sortingOrder = -5;
                rings.Add((rect, CellPos(cell)));
            }
            view.SplashRects = rings.Count;
            var crowns = new List<SpriteRenderer>();
            var crownFeet = new List<Vector3>();
            // Four crown positions come from the phase helper; any that fall on dry cells are
            // skipped.
            for (int i = 0; i < 4; i++)
            {
                var cell = WaterFireVfxPhases.CrownCell(er.CenterCell, i);
                if (dry(cell))
                {
                    continue;
                }
                crowns.Add(MakeUpright("Crown", t, "splash_crown.png", new Color(0.95f, 0.98f, 1f, 1f), false, 9, bottomPivot: true));
                crownFeet.Add(CellPos(cell));
            }
            view.Crowns = crowns.Count;
            var dropCells = new List<Cell>();
            foreach (var cell in StillwaterFootprint.Cells(er.CenterCell, 2))
            {
                if (!dry(cell))
                {
                    dropCells.Add(cell);
                }
            }
            var drops = new List<SpriteRenderer>();
            // Six droplets when any cell is wet, none otherwise, so the modulo by dropCells.Count
            // in Tick never divides by zero.
            for (int i = 0; i < (dropCells.Count == 0 ? 0 : 6); i++)
            {
                drops.Add(MakeUpright("Droplet", t, "water_droplets.png", new Color(0.56f, 0.79f, 1f, 1f), false, 9, bottomPivot: false));
            }
            view.Drops = drops.Count;

            view.Tick = age =>
            {
                var g = WaterFireVfxPhases.Geyser(age);
                if (col0 != null)
                {
                    const float baseH = 3f;
                    float h = baseH * g.HeightScale;
                    // Only the column for the current frame is visible; the other is set to zero
                    // alpha, so the two alternate.
                    SetA(col0, g.Frame == 0 ? g.ColumnAlpha : 0f);
                    SetA(col1, g.Frame == 1 ? g.ColumnAlpha : 0f);
                    Stand(col0, center, 2f, h);
                    Stand(col1, center, 2f, h);
                    SetA(glow, g.GlowAlpha);
                    PlaceFlat(glow, center, 0.8f);
                    SetA(frost, g.FrostAlpha);
                    PlaceFlat(frost, center, 2f);
                }
                var sp = WaterFireVfxPhases.Splash(age);
                foreach (var (rect, foot) in rings)
                {
                    // Each ring moves from its own cell towards the centre as RingScale shrinks,
                    // and moves out as it grows.
                    rect.transform.position = new Vector3(center.x + (foot.x - center.x) * sp.RingScale, foot.y,
                        center.z + (foot.z - center.z) * sp.RingScale);
                    rect.transform.localScale = new Vector3(sp.RingScale, sp.RingScale, 1f);
                    SetA(rect, sp.RingAlpha);
                }
                for (int i = 0; i < crowns.Count; i++)
                {
                    SetA(crowns[i], sp.CrownAlpha);
                    Stand(crowns[i], crownFeet[i], 0.9f, 0.9f * sp.CrownRise);
                }
                for (int i = 0; i < drops.Count; i++)
                {
                    var d = WaterFireVfxPhases.DropletOffset(i, age);
                    SetA(drops[i], d.Alpha);
                    // Droplets cycle through the wet cells, each pushed out by its angle and
                    // spread and lifted 0.12 above the phase lift.
                    Stand(drops[i], CellPos(dropCells[i % dropCells.Count]) +
                        new Vector3(Mathf.Cos(d.Angle) * d.Spread, 0f, Mathf.Sin(d.Angle) * d.Spread),
                        0.25f, 0.25f, lift: d.Lift + 0.12f);
                }
                // The eruption always ends at two seconds of age, whatever the phase values are.
                return age >= 2f;
            };
            _bursts.Add(view);
            view.Tick(0f);
        }

        /// <summary>
        /// A puff appears only on targets that were both slowed and damaged in the erupting batch.
        /// </summary>
        private void SpawnSlowPuffs(IReadOnlyList<ISimEvent> batch)
        {
            var targets = new HashSet<int>();
            foreach (var ev in batch)
            {
                if (ev is StatusAppliedEvent sa && sa.StatusId == "stillwaterSlow")
                {
                    targets.Add(sa.TargetId.Value);
                }
            }
            if (targets.Count == 0)
            {
                return;
            }
            int spawned = 0;
            foreach (var ev in batch)
            {
                // Removing the target from the set gives one puff per target; the counter is only
                // reached after both earlier checks pass, so at most five puffs appear (the sixth
                // sees 5 >= 5).
                if (!(ev is DamageDealtEvent d) || !targets.Remove(d.TargetId.Value) || spawned++ >= 5)
                {
                    continue;
                }
                var root = new GameObject("SlowPuff");
                root.transform.SetParent(transform, false);
                var view = new Effect { Root = root, Kind = "puff" };
                var ps = MakeUpright("SlowPuff", root.transform, "water_droplets.png", new Color(0.56f, 0.79f, 1f, 1f), false, 9, bottomPivot: false);
                var foot = CellPos(d.TargetCell);
                view.Tick = age =>
                {
                    var p = WaterFireVfxPhases.SlowPuff(age);
                    SetA(ps, p.Alpha);
                    Stand(ps, foot, 0.6f * p.Size, 0.6f * p.Size, lift: 0.3f);
                    return p.Done;
                };
                _bursts.Add(view);
                view.Tick(0f);
            }
        }

        // ------------------------------------------------------------------ vent

        private VentView BuildVent(StillwaterVisualModel.Vent v)
        {
            // Ground and Cell are captured once; Advance rebuilds the view instead of moving it
            // when the vent's cell changes.
            var view = new VentView { Root = new GameObject($"SteamVent_{v.OwnerKey}"), Ground = CellPos(v.Cell), Cell = v.Cell };
            var t = view.Root.transform;
            t.SetParent(transform, false);
            // The rim is tinted with the owner's team colour for the viewer, and hidden if its art
            // is missing.
            view.Rim = MakeFlat("VentRim", t, "vent_ring.png", RoleColor(v.OwnerTeam), false, 4, RoleColor(v.OwnerTeam),
                hideIfMissing: true, overUnits: true);
            view.Crack = MakeFlat("VentCrack", t, "vent_crack.png", new Color(0.35f, 0.10f, 0.04f, 1f), false, 9, overUnits: true);
            view.CrackSprite = view.Crack.sprite;
            // Both crack sprites are kept so AnimateVent can swap them; with no hot art both
            // references point to the same sprite.
            view.HotSprite = WaterFireSprites.Get("vent_crack_hot.png") ?? view.CrackSprite;
            view.Ring = MakeFlat("VentWarningRing", t, "vent_ring.png", VentCream, false, 6, VentCream, hideIfMissing: true, overUnits: true);
            view.Glow = MakeFlat("VentGlow", t, "vfx_status_vent_glow.png", Fire, true, 7, overUnits: true);
            for (int i = 0; i < view.Wisps.Length; i++)
            {
                view.Wisps[i] = MakeUpright("VentWisp", t, "steam_wisp.png", Steam, false, 9, bottomPivot: false);
            }
            PlaceFlat(view.Rim, view.Ground, 1.8f);
            PlaceFlat(view.Crack, view.Ground, 1.3f);
            PlaceFlat(view.Ring, view.Ground, 2f);
            return view;
        }

        private void AnimateVent(VentView view, StillwaterVisualModel.Vent v)
        {
            bool warning = v.Phase == StillwaterVisualModel.VentPhase.Warning;
            // Normalised warning progress; for example Age 0.6 with WarningSeconds 1.2 gives 0.5,
            // and the 0.05 floor avoids division by zero.
            float t = Mathf.Clamp01(v.Age / Mathf.Max(0.05f, v.WarningSeconds));
            float crackA, glowA, glowSide, ringA, rimA;
            if (warning)
            {
                var f = WaterFireVfxPhases.VentWarning(t);
                crackA = 0.7f;
                glowA = f.GlowAlpha;
                glowSide = f.GlowSide;
                ringA = f.RingAlpha;
                rimA = f.RimAlpha;
                // The sprite is assigned only when it actually changes between cool and hot.
                if (view.Crack.sprite != (f.Hot ? view.HotSprite : view.CrackSprite))
                {
                    view.Crack.sprite = f.Hot ? view.HotSprite : view.CrackSprite;
                }
            }
            else
            {
                // Once committed, the warning ring is hidden and the glow keeps a fixed 0.8 size.
                var ph = WaterFireVfxPhases.VentCommitted(v.Age);
                crackA = ph.CrackAlpha;
                glowA = ph.GlowAlpha;
                glowSide = 0.8f;
                ringA = 0f;
                rimA = ph.RimAlpha;
            }
            SetA(view.Crack, crackA);
            SetA(view.Glow, glowA);
            SetA(view.Ring, ringA);
            SetA(view.Rim, rimA);
            PlaceFlat(view.Glow, view.Ground, glowSide);

            for (int i = 0; i < view.Wisps.Length; i++)
            {
                // Outside the warning phase each wisp gets zero alpha and zero extra lift.
                var w = warning ? WaterFireVfxPhases.Wisp(i, t) : (0f, 0f);
                SetA(view.Wisps[i], w.Item2);
                Stand(view.Wisps[i], view.Ground, 0.5f, 0.5f, lift: 0.2f + w.Item1);
            }
        }

        /// <summary>
        /// Only a vent still in its warning phase with a live view fades; otherwise nothing
        /// happens.
        /// </summary>
        private void FadeVent(int ownerKey)
        {
            if (!_model.TryGetVent(ownerKey, out var v) || v.Phase != StillwaterVisualModel.VentPhase.Warning)
            {
                return;
            }
            if (!_ventViews.TryGetValue(ownerKey, out var view))
            {
                return;
            }
            // The view leaves _ventViews and its root is handed to the fade effect, which destroys
            // it when finished.
            _ventViews.Remove(ownerKey);
            var fade = new Effect { Root = view.Root, Kind = "fade" };
            var cloud = MakeUpright("FizzleCloud", view.Root.transform, "steam_cloud.png", Steam, false, 9, bottomPivot: false);
            // The flats fade from the alpha they had when the cast stopped.
            var parts = new List<(SpriteRenderer Renderer, float Alpha)>();
            foreach (var r in new[] { view.Rim, view.Crack, view.Ring, view.Glow })
            {
                // Each flat's current alpha is captured, and the fade scales from that value.
                parts.Add((r, r.color.a));
            }
            foreach (var w in view.Wisps)
            {
                SetA(w, 0f);
            }
            fade.Tick = age =>
            {
                var p = WaterFireVfxPhases.Fizzle(age);
                foreach (var (r, a) in parts)
                {
                    SetA(r, a * p.jetAlpha);
                }
                SetA(cloud, p.burstAlpha);
                Stand(cloud, view.Ground, 0.6f, 0.6f, lift: 0.3f);
                return p.done;
            };
            _bursts.Add(fade);
            fade.Tick(0f);
            // The fade plays the puff cue at half gain.
            Play(WaterFireCue.VentPuff, 0.5f, view.Ground, new EntityId(ownerKey));
        }

        /// <summary>
        /// Returns the first damaged target at the cell in batch order, or -1 when there is none.
        /// </summary>
        private static int TargetHitAt(IReadOnlyList<ISimEvent> batch, Cell cell)
        {
            foreach (var ev in batch)
            {
                if (ev is DamageDealtEvent d && d.TargetCell == cell)
                {
                    return d.TargetId.Value;
                }
            }
            return -1;
        }

        /// <summary>
        /// Ids of zero or below, including -1 from TargetHitAt, never match.
        /// </summary>
        private static bool IceBrokenFor(IReadOnlyList<ISimEvent> batch, int targetId)
        {
            if (targetId <= 0)
            {
                return false;
            }
            foreach (var ev in batch)
            {
                if (ev is StatusExpiredEvent se && se.StatusId == "freeze"
                    && se.Reason == StatusExpireReason.BrokenByHit && se.TargetId.Value == targetId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Kind records shatter, landed jet or miss; a shatter also adds a burst, a cloud and six
        /// ice shards.
        /// </summary>
        private void SpawnSteam(SteamVentImpactEvent im, bool shatter)
        {
            bool landed = im.Landed;
            var root = new GameObject(shatter ? "VentShatter" : "SteamBurst");
            var t = root.transform;
            t.SetParent(transform, false);
            var view = new Effect { Root = root, Kind = shatter ? "shatter" : landed ? "jet" : "miss" };
            var ground = CellPos(im.VentCell);
            var jets = new[] { "steam_jet_0.png", "steam_jet_1.png", "steam_jet_2.png" }
                .Select(n => MakeUpright("Jet", t, n, Steam, false, 9, bottomPivot: true)).ToArray();
            var glow = MakeFlat("JetGlow", t, "vfx_status_vent_glow.png", Fire, true, 10, overUnits: true);
            var crack = MakeFlat("VentCrack", t, "vent_crack_hot.png",
                new Color(0.35f, 0.10f, 0.04f, 1f), false, 5, overUnits: true);
            var ring = MakeFlat("VentRing", t, "vent_ring.png", VentCream, false, 6, VentCream, hideIfMissing: true, overUnits: true);
            PlaceFlat(crack, ground, 1.3f);
            PlaceFlat(ring, ground, 2f);
            SpriteRenderer burst = null, cloud = null;
            var shards = new List<SpriteRenderer>();
            if (shatter)
            {
                burst = MakeUpright("IceBurst", t, "ice_shatter_burst.png", new Color(0.87f, 0.96f, 1f, 1f), false, 11, bottomPivot: false);
                cloud = MakeUpright("SteamCloud", t, "steam_cloud.png", Steam, false, 10, bottomPivot: false);
                for (int i = 0; i < 6; i++)
                {
                    shards.Add(MakeUpright("IceShard", t, "ice_shards.png", new Color(0.87f, 0.96f, 1f, 1f), false, 11, bottomPivot: false));
                }
            }

            view.Tick = age =>
            {
                WaterFireVfxPhases.JetFrame f;
                bool done;
                if (shatter)
                {
                    var s = WaterFireVfxPhases.Shatter(age);
                    f = s.Jet;
                    done = s.Done;
                    DrawShatter(s, ground, burst, cloud, shards);
                }
                else
                {
                    f = WaterFireVfxPhases.Jet(age, landed);
                    done = f.Done;
                }
                // Three jet frames share a foot, and only the frame the phase selects is visible.
                for (int i = 0; i < jets.Length; i++)
                {
                    SetA(jets[i], f.Frame == i ? f.Alpha : 0f);
                    Stand(jets[i], ground, 1.3f * f.Scale, 2.6f * f.Scale);
                }
                SetA(glow, f.GlowAlpha);
                PlaceFlat(glow, ground, 0.6f);
                // The crack and ring scale their fixed peaks of 0.7 and 0.65 by the phase's mark
                // alpha.
                SetA(crack, 0.7f * f.MarkAlpha);
                SetA(ring, 0.65f * f.MarkAlpha);
                return done;
            };
            _bursts.Add(view);
            view.Tick(0f);
        }

        private static void DrawShatter(WaterFireVfxPhases.ShatterFrame f, Vector3 ground,
            SpriteRenderer burst, SpriteRenderer cloud, List<SpriteRenderer> shards)
        {
            SetA(burst, f.BurstAlpha);
            // The burst rises as it grows; BurstSide 1 gives a lift of 0.6.
            Stand(burst, ground, f.BurstSide, f.BurstSide, lift: 0.6f + f.BurstSide * 0.5f - 0.5f);
            SetA(cloud, f.CloudAlpha);
            Stand(cloud, ground, f.CloudSide, f.CloudSide, lift: 0.4f + f.CloudSide * 0.25f);
            for (int i = 0; i < shards.Count; i++)
            {
                // Each shard sits at its own phase angle, and rolls in 60-degree steps, so six
                // shards cover a full turn.
                float a = WaterFireVfxPhases.ShardAngle(i);
                SetA(shards[i], f.ShardAlpha);
                Stand(shards[i], ground + new Vector3(Mathf.Cos(a) * f.ShardSpread, 0f,
                    Mathf.Sin(a) * f.ShardSpread), 0.3f, 0.3f, lift: 0.5f, roll: i * 60f);
            }
        }

        /// <summary>
        /// Only these five cues have a shared id; any other cue maps to null and always plays
        /// locally.
        /// </summary>
        private static string SharedCueId(WaterFireCue cue) => cue switch
        {
            WaterFireCue.Erupt => "wl.stillwater.erupt",
            WaterFireCue.VentWarning => "wl.steamvent.warning",
            WaterFireCue.VentBurst => "wl.steamvent.burst",
            WaterFireCue.VentPuff => "wl.steamvent.puff",
            WaterFireCue.VentShatter => "wl.steamvent.shatter",
            _ => null
        };

        private void Play(WaterFireCue cue, float gainScale, Vector3 world, EntityId owner)
        {
            // A cue already played in this batch is dropped before it is logged or heard.
            if (!_batchCues.Add(cue))
            {
                return;
            }
            float gain = WaterFireCueSynth.Gain(cue) * gainScale;
            CueLog.Add(cue);
            GainLog.Add((cue, gain));
            // Shared cues go through the spatial skill sound player when one is present;
            // otherwise a local clip plays.
            var sfx = SkillSoundPlayer.Current;
            // IsOwn is checked once, and the result is used both for the shared play and the local
            // gain.
            bool ownCaster = sfx != null && sfx.IsOwn(owner);
            if (sfx != null)
            {
                var shared = SharedCueId(cue);
                // Cues without a shared id fall through to a local clip, as do shared cues the
                // player does not play.
                if (shared != null && sfx.Play(shared, world, ownCaster))
                {
                    return;
                }
            }
            // The local AudioSource is created on first use, with a spatial blend of 0, so it
            // plays in 2D.
            if (_audio == null)
            {
                _audio = gameObject.AddComponent<AudioSource>();
                _audio.playOnAwake = false;
                _audio.spatialBlend = 0f;
            }
            // Clips are cached per cue, so the missing-clip warning and the synthesis happen at
            // most once per cue for this component.
            if (!_clips.TryGetValue(cue, out var clip))
            {
                clip = cueClips != null && (int)cue < cueClips.Length ? cueClips[(int)cue] : null;
                if (clip == null)
                {
                    Debug.LogWarning("[Stillwater] no clip for cue " + cue + ", using the procedural fallback");
                    var s = WaterFireCueSynth.Generate(cue);
                    // The synthesized fallback is a mono clip at 22050 Hz, as long as the
                    // generated sample array.
                    clip = AudioClip.Create("waterfire_" + cue, s.Length, 1, 22050, false);
                    clip.SetData(s, 0);
                }
                _clips[cue] = clip;
            }
            // With a shared player present, distance gain comes from it; a gain of zero or below
            // skips the local play.
            float spatial = sfx != null ? sfx.GainAt(world, ownCaster) : 1f;
            if (spatial > 0f)
            {
                _audio.PlayOneShot(clip, gain * spatial * UiSound.GainFor(AudioBus.Sfx));
            }
        }

        private sealed class PoolView
        {
            public GameObject Root;
            public StillwaterPoolDecal Decal;
        }

        private sealed class VentView
        {
            public GameObject Root;
            public Vector3 Ground;
            public Cell Cell;
            public SpriteRenderer Rim;
            public SpriteRenderer Crack;
            public SpriteRenderer Ring;
            public SpriteRenderer Glow;
            public Sprite CrackSprite;
            public Sprite HotSprite;
            /// <summary>
            /// Two wisps, each posed by index through the phase helper.
            /// </summary>
            public SpriteRenderer[] Wisps = new SpriteRenderer[2];
        }

        /// <summary>
        /// Age is advanced by Advance; Tick poses the parts for that age and returns true when the
        /// effect can be destroyed.
        /// </summary>
        private sealed class Effect
        {
            public GameObject Root;
            public float Age;
            public Func<float, bool> Tick;
            public int SplashRects;
            public int Crowns;
            public int Drops;
            public bool Geyser;
            public string Kind;
        }
    }
}
