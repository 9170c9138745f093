/*
 * Draws a floor visual under each entity performing a handled song, keeps it positioned and styled
 * each frame, and lets it play an end animation before it is destroyed. Each LateUpdate tick picks
 * the event source, preferring the gallery source over the runner, and moves the HandleEvents
 * subscription whenever that source changes. With only a runner, auras are started and ended from
 * each entity's snapshot, and events only handle world resets. Otherwise status applied and
 * expired events drive them. Every active aura's floor is then synced to its cell, hole offsets,
 * erased cells, rim colour and art set. Ended floors move to the ending list, which keeps
 * advancing them until they finish.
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
    public sealed class SongAuraVisualsController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// Ids not in this list are ignored by both the event path and the snapshot path, so an
        /// empty list means no aura ever starts.
        /// </summary>
        [Tooltip("The data-driven set of status ids this follows — see VfxGroundEffectVisibility.SongAuraSkillIds. Empty by default; every real caller assigns it.")]
        public List<string> handledStatusIds = new List<string>();

        [Tooltip("Legacy (unused since B08): the song radius now comes from GroundEffectFootprint.RadiusCellsFor(songId), i.e. skills.json.")]
        public int radiusCells = 3;

        /// <summary>
        /// When set, this wins over simulationRunner and turns off snapshot mode, so auras then
        /// follow status events only.
        /// </summary>
        public IVfxEventSource galleryEventSource;

        /// <summary>
        /// Floors that have begun their end animation; they are owned here until Finished and then
        /// destroyed.
        /// </summary>
        private readonly List<SongFloorVisual> _ending = new List<SongFloorVisual>();
        /// <summary>
        /// Holds at most one aura per entity; starting another for the same entity destroys the old
        /// floor at once, with no end animation.
        /// </summary>
        private readonly Dictionary<EntityId, AuraVisual> _active = new Dictionary<EntityId, AuraVisual>();
        /// <summary>
        /// Reused buffer: stale ids are collected first and ended after the loop, because EndAura
        /// removes from _active, which cannot change while it is being enumerated.
        /// </summary>
        private readonly List<EntityId> _scratchStale = new List<EntityId>();
        /// <summary>
        /// The source HandleEvents is attached to; SurfaceTopOf also samples heights through it.
        /// </summary>
        private IVfxEventSource _subscribedSource;

        internal int ActiveCount => _active.Count;
        internal int EndingCount => _ending.Count;
        internal SongFloorVisual FloorOf(EntityId id) => _active.TryGetValue(id, out AuraVisual a) ? a.Floor : null;
        internal IReadOnlyList<SongFloorVisual> EndingFloors => _ending;
        internal void TickForTests(float dt) => Tick(dt);

        internal static int RadiusFor(string songId) => GroundEffectFootprint.RadiusCellsFor(songId);

        /// <summary>
        /// Handed to each floor as its height sampler; gives 0 while no source is subscribed.
        /// </summary>
        private float SurfaceTopOf(Cell cell) => _subscribedSource?.SampleSurfaceTop(cell) ?? 0f;

        private sealed class AuraVisual
        {
            public SongFloorVisual Floor;
            public string StatusId;
            /// <summary>
            /// Bumped on every erase event; Tick folds it into the floor's erased key, so changes
            /// are detected without comparing the cell set.
            /// </summary>
            public int ErasedVersion;
            /// <summary>
            /// Only auras with this flag are ended by the snapshot staleness pass.
            /// </summary>
            public bool FromSnapshot;
            public IReadOnlyList<Cell> HoleOffsets;
            /// <summary>
            /// Hash of HoleOffsets computed in SyncFromSnapshots; stays 0 for event-started auras.
            /// </summary>
            public int HoleKey;
            public readonly HashSet<Cell> ErasedCells = new HashSet<Cell>();

            // Last identity the floor was built for; a change forces a rebuild.
            public CastVisualIdentity Identity;
        }

        /// <summary>
        /// Returns null when neither source is assigned.
        /// </summary>
        private IVfxEventSource ResolveSource()
        {
            if (galleryEventSource != null) return galleryEventSource;
            return simulationRunner == null ? null : (IVfxEventSource)simulationRunner;
        }

        /// <summary>
        /// Detaches the handler so the source stops calling into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (_subscribedSource != null) _subscribedSource.EventsDrained -= HandleEvents;
        }

        private void LateUpdate() => Tick(Time.deltaTime);

        private void Tick(float dt)
        {
            IVfxEventSource source = ResolveSource();
            // On the first tick this subscribes; later it moves the handler if the gallery source
            // or runner is reassigned.
            if (!ReferenceEquals(source, _subscribedSource))
            {
                if (_subscribedSource != null) _subscribedSource.EventsDrained -= HandleEvents;
                _subscribedSource = source;
                if (_subscribedSource != null) _subscribedSource.EventsDrained += HandleEvents;
            }
            // With no source, active and ending floors are not advanced at all.
            if (source == null) return;

            if (UsesSnapshots) SyncFromSnapshots(source);

            // Billboard basis, read once per tick.
            Quaternion billboardRot = BillboardRotation(out Vector3 camPos);

            // Iterate the id-keyed dict's entries directly. Add/Remove
            // are only done on the *other* list (_ending), never on _active
            // itself, during this loop.
            foreach (KeyValuePair<EntityId, AuraVisual> kv in _active)
            {
                EntityId id = kv.Key;
                AuraVisual aura = kv.Value;
                Vec2 pos;
                // Render position is preferred, then the snapshot position; an entity with neither
                // keeps its floor untouched this tick.
                if (source.TryGetRenderPosition(id, out Vec2 renderPos)) pos = renderPos;
                else if (source.TryGetEntitySnapshot(id, out EntitySnapshot entity)) pos = entity.Position;
                else continue;
                // Flooring maps a position to its cell, e.g. (3.7, -0.2) gives cell (3, -1).
                Cell cell = new Cell(Mathf.FloorToInt(pos.X), Mathf.FloorToInt(pos.Y));
                // Snapshot song anchor tracks the actual perform cell.
                if (aura.FromSnapshot && source.TryGetEntitySnapshot(id, out EntitySnapshot cur))
                    cell = cur.CurrentCell;

                // Resolve this cast entity's own identity — the song body is
                // asked for art from its own cast-set category.
                VfxViewerColorRole role = VfxViewerColorResolver.Resolve(
                    source.TryGetEntitySnapshot(id, out EntitySnapshot casterSnapshot) ? casterSnapshot.Team : default(Team),
                    source.ViewerContext);
                // A missing caster snapshot falls back to default(Team) for the colour role.
                CastVisualIdentity identity = new CastVisualIdentity(
                    aura.StatusId, role, VfxArtSetService.SelectedArtSet);
                // Compares against the identity stored on the previous tick and then stores the
                // new one, so each change asks for a rebuild once.
                bool needsRebuild = CastVisualIdentity.NeedsRebuild(aura.Identity, identity);
                aura.Identity = identity;
                // Body rim color comes from the identity's rim role.
                Color rimRgb = VfxTeamColorPalette.ForRole(identity.RimRole);

                // Unchecked so the mix wraps on overflow; for example, HoleKey 5 and ErasedVersion
                // 2 give 5*31+2 = 157.
                int erasedKey = unchecked(aura.HoleKey * 31 + aura.ErasedVersion);
                aura.Floor.Sync(cell, aura.HoleOffsets, erasedKey, aura.ErasedCells, rimRgb, identity.ArtSet.ToString(), needsRebuild);
                aura.Floor.Advance(dt, billboardRot, camPos);
            }

            // Ending floors keep animating after the aura ends; destroyed
            // once finished.
            for (int i = _ending.Count - 1; i >= 0; i--)
            {
                // Walking backwards lets RemoveAt drop a finished floor without skipping the next
                // one.
                _ending[i].Advance(dt, billboardRot, camPos);
                if (_ending[i].Finished)
                {
                    _ending[i].Destroy();
                    _ending.RemoveAt(i);
                }
            }
        }

        /// <summary>Main camera's own world rotation and position; stable
        /// fallback when no camera exists yet.</summary>
        private Quaternion BillboardRotation(out Vector3 camPosition)
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                // Fixed pose used until a main camera exists, so floors still get a basis to
                // advance with.
                camPosition = new Vector3(0f, 10f, -10f);
                return Quaternion.Euler(45f, 0f, 0f);
            }
            camPosition = cam.transform.position;
            return cam.transform.rotation;
        }

        /// <summary>
        /// True only with a runner and no gallery source; then snapshots own the aura lifecycle.
        /// </summary>
        private bool UsesSnapshots => galleryEventSource == null && simulationRunner != null;

        /// <summary>Starts, updates and ends auras from the per-viewer
        /// snapshots' performing song ids.</summary>
        private void SyncFromSnapshots(IVfxEventSource source)
        {
            foreach (EntitySnapshot e in source.AllEntities)
            {
                string want = e.PerformingSongId;
                // A dead entity or an unhandled song counts as not performing.
                bool active = want != null && !e.IsDead && handledStatusIds.Contains(want);
                if (active)
                {
                    // Starts when there is no aura or the song changed; StartAura resets
                    // FromSnapshot, so the flag is set again right after.
                    if (!_active.TryGetValue(e.Id, out AuraVisual cur) || cur.StatusId != want)
                    {
                        StartAura(e.Id, want);
                        cur = _active[e.Id];
                        cur.FromSnapshot = true;
                    }

                    // Hole key from the entity's own perform footprint.
                    IReadOnlyList<Cell> performingHole = e.PerformingHoleOffsets;
                    // Order-sensitive hash: start at 17 and, per offset, multiply by 31 and add
                    // X*7+Y+3; one offset (1,2) gives 17*31+7+2+3 = 539.
                    int performKey = 17;
                    for (int q = 0; q < performingHole.Count; q++)
                        performKey = unchecked(performKey * 31 + performingHole[q].X * 7 + performingHole[q].Y + 3);
                    // The null check makes a fresh aura take its offsets even when the hash
                    // happens to match the default key.
                    if (performKey != cur.HoleKey || cur.HoleOffsets == null)
                    {
                        cur.HoleOffsets = performingHole;
                        cur.HoleKey = performKey;
                    }
                }
            }

            // FromSnapshot aura whose snapshot no longer reports it: ended without an event (cast rejected / joiner solo).
            _scratchStale.Clear();
            foreach (KeyValuePair<EntityId, AuraVisual> kv in _active)
            {
                if (!kv.Value.FromSnapshot) continue;
                // An aura is stale when its entity is gone, dead, or now performing a different
                // song.
                if (!source.TryGetEntitySnapshot(kv.Key, out EntitySnapshot s) || s.IsDead || s.PerformingSongId != kv.Value.StatusId)
                    _scratchStale.Add(kv.Key);
            }
            foreach (EntityId id in _scratchStale) EndAura(id);
        }

        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            // In snapshot mode only WorldResetEvent is acted on; status and erase events are
            // ignored.
            if (UsesSnapshots)
                { foreach (ISimEvent ev in events) { if (ev is WorldResetEvent) ClearAll(); } return; }
            foreach (ISimEvent ev in events)
            {
                switch (ev)
                {
                    case StatusAppliedEvent applied:
                        if (!handledStatusIds.Contains(applied.StatusId)) break;
                        StartAura(applied.TargetId, applied.StatusId);
                        break;

                    case StatusExpiredEvent expired:
                        // Expiry of a different status on the same entity leaves the current aura
                        // running.
                        if (!_active.TryGetValue(expired.TargetId, out AuraVisual cur)) break;
                        if (cur.StatusId != expired.StatusId) break;
                        EndAura(expired.TargetId);
                        break;

                    case GroundAreaErasedEvent erased:
                        // The erased square is added to every active aura whatever its position;
                        // ending floors get none, and the set only empties when an aura is
                        // replaced.
                        HashSet<Cell> footprint = CellBoundaryBuilder.SquareFootprint(erased.CenterCell, erased.RadiusCells);
                        foreach (AuraVisual aura in _active.Values)
                        {
                            aura.ErasedCells.UnionWith(footprint);
                            aura.ErasedVersion += 1;
                        }
                        break;

                    case WorldResetEvent _:
                        ClearAll();
                        break;
                }
            }
        }

        /// <summary>
        /// Replaces any existing aura for the entity with a fresh record, so its erased cells, hole
        /// data and identity start empty.
        /// </summary>
        private void StartAura(EntityId targetId, string statusId)
        {
            if (_active.TryGetValue(targetId, out AuraVisual existing))
            {
                existing.Floor.Destroy();
                _active.Remove(targetId);
            }

            // The visual radius comes from the song's ground-effect footprint.
            int radius = RadiusFor(statusId);
            // The floor is parented under this component's transform, and its radius comes from
            // the song's footprint.
            SongFloorVisual floor = new SongFloorVisual(transform, statusId, radius, SurfaceTopOf);
            _active[targetId] = new AuraVisual { Floor = floor, StatusId = statusId };
        }

        private void EndAura(EntityId id)
        {
            // Does nothing if the entity has no active aura.
            if (!_active.TryGetValue(id, out AuraVisual aura)) return;
            _active.Remove(id);
            // The floor is no longer synced from here on — it only plays
            // its end animation until finished, then gets destroyed.
            aura.Floor.BeginEnd();
            _ending.Add(aura.Floor);
        }

        /// <summary>
        /// Destroys every floor at once, including those mid end animation, without playing further
        /// animation.
        /// </summary>
        private void ClearAll()
        {
            foreach (AuraVisual aura in _active.Values) aura.Floor.Destroy();
            _active.Clear();
            foreach (SongFloorVisual floor in _ending) floor.Destroy();
            _ending.Clear();
        }
    }
}
