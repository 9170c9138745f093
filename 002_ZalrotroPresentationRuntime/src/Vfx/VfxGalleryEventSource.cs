/*
 * Stands in for a live simulation in the VFX gallery. Callers place entity snapshots, body
 * renderers and a selection by hand, and Raise passes scripted events through the viewer
 * visibility filter before handing them to EventsDrained subscribers. The viewer is the fixed id
 * -1 on ViewerTeam, or a spectator when IsSpectator is set. Terrain queries go through an optional
 * provider and read as 0 when no provider or height field is available.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Event source for VFX Gallery (§7.7). Entities not bound to live sim.
    /// Drains events directly into subscribers.
    /// </summary>
    public sealed class VfxGalleryEventSource : IVfxEventSource, IVfxViewerContext
    {
        /// <summary>
        /// Passed to FilterForViewer as the viewing entity, so events are filtered as seen by this
        /// id on ViewerTeam.
        /// </summary>
        public static readonly EntityId ViewerEntityId = new EntityId(-1);

        private readonly Dictionary<EntityId, EntitySnapshot> _entities = new Dictionary<EntityId, EntitySnapshot>();

        public bool IsReady => true;

        public event Action<IReadOnlyList<ISimEvent>> EventsDrained;

        public IVfxViewerContext ViewerContext => this;
        public bool IsSpectator { get; set; }
        public Team ViewerTeam { get; set; }

        public bool TryGetEntitySnapshot(EntityId id, out EntitySnapshot snapshot) =>
            _entities.TryGetValue(id, out snapshot);

        public bool TryGetRenderPosition(EntityId id, out Vec2 position)
        {
            if (_entities.TryGetValue(id, out var snapshot))
            {
                position = snapshot.Position;
                return true;
            }

            position = default;
            return false;
        }

        public IEnumerable<EntitySnapshot> AllEntities => _entities.Values;

        /// <summary>
        /// Keyed by snapshot.Id, so setting the same id again replaces the earlier snapshot.
        /// TryGetRenderPosition reads its position straight from the stored snapshot.
        /// </summary>
        public void SetEntity(EntitySnapshot snapshot) => _entities[snapshot.Id] = snapshot;
        public void RemoveEntity(EntityId id) => _entities.Remove(id);
        public void ClearEntities() => _entities.Clear();

        public Func<TerrainHeightField> TerrainProvider { get; set; }

        /// <summary>
        /// Invokes the provider on every call; a null provider or a null height field yields 0f.
        /// </summary>
        public float SampleTerrainHeight(Vec2 position) =>
            TerrainProvider?.Invoke()?.SampleHeight(position) ?? 0f;

        public float SampleTerrainHeight(Cell cell) =>
            TerrainProvider?.Invoke()?.SampleHeight(cell) ?? 0f;

        public float SampleSurfaceTop(Cell cell) =>
            TerrainProvider?.Invoke()?.SampleSurfaceTop(cell) ?? 0f;

        private readonly Dictionary<EntityId, UnityEngine.Renderer> _bodyRenderers =
            new Dictionary<EntityId, UnityEngine.Renderer>();

        public void SetBodyRenderer(EntityId id, UnityEngine.Renderer renderer) =>
            _bodyRenderers[id] = renderer;

        /// <summary>
        /// Returns false when the stored renderer is null or destroyed, because Unity's overloaded
        /// != treats destroyed objects as null.
        /// </summary>
        public bool TryGetBodyRenderer(EntityId id, out UnityEngine.Renderer renderer) =>
            _bodyRenderers.TryGetValue(id, out renderer) && renderer != null;

        private EntityId? _selectedEntityId;

        /// <summary>
        /// The id is not checked against _entities, so it stays selected after RemoveEntity or
        /// ClearEntities.
        /// </summary>
        public void Select(EntityId id) => _selectedEntityId = id;
        public void Deselect() => _selectedEntityId = null;

        public bool TryGetSelectedEntity(out EntityId id)
        {
            if (_selectedEntityId.HasValue)
            {
                id = _selectedEntityId.Value;
                return true;
            }

            id = default;
            return false;
        }

        /// <summary>Filters and drains (no tick). For scripted gallery scenarios.</summary>
        public IReadOnlyList<ISimEvent> Raise(IReadOnlyList<ISimEvent> events)
        {
            // The spectator path is not given ViewerEntityId or ViewerTeam. The same filtered list
            // goes to subscribers and is returned, and with no subscribers it is only returned.
            var filtered = IsSpectator
                ? EventVisibilityFilter.FilterForSpectator(events)
                : EventVisibilityFilter.FilterForViewer(events, ViewerEntityId, ViewerTeam);

            EventsDrained?.Invoke(filtered);
            return filtered;
        }
    }
}
