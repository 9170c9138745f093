using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    // The presenter's window onto an active battle: EntityId-keyed lookups for live entities,
    // drained simulation events, and the battle's viewer context.
    public interface IVfxEventSource
    {
        /// <summary>
        /// Lookups are only meaningful once this is true.
        /// </summary>
        bool IsReady { get; }
        /// <summary>
        /// Raised with each batch of drained events; the list covers one drain.
        /// </summary>
        event Action<IReadOnlyList<ISimEvent>> EventsDrained;
        bool TryGetEntitySnapshot(EntityId id, out EntitySnapshot snapshot);
        /// <summary>
        /// Returns false for an id with no live entity; position is then not usable.
        /// </summary>
        bool TryGetRenderPosition(EntityId id, out Vec2 position);
        IEnumerable<EntitySnapshot> AllEntities { get; }
        IVfxViewerContext ViewerContext { get; }
        /// <summary>
        /// The body renderer lets an effect attach to or tint the entity's mesh.
        /// </summary>
        bool TryGetBodyRenderer(EntityId id, out Renderer renderer);
        bool TryGetSelectedEntity(out EntityId id);
        // The terrain height at the given position.
        float SampleTerrainHeight(Vec2 position);
        /// <summary>
        /// Cell overload of the position sampler above.
        /// </summary>
        float SampleTerrainHeight(Cell cell);
        // The height of the surface on top of a cell.
        float SampleSurfaceTop(Cell cell);
    }
}
