/*
 * Holds one tick's entity snapshots keyed by id and its ground effects, and offers lookups by id
 * plus read-only views of both.
 */
using System;
using System.Collections.Generic;

namespace Zalrotro.Simulation
{
    /// <summary>Immutable snapshot of the deterministic simulation at one tick.</summary>
    public sealed class WorldState
    {
        public readonly long Tick;
        private readonly Dictionary<EntityId, EntitySnapshot> _entities;
        private readonly IReadOnlyList<GroundEffectSnapshot> _groundEffects;

        public IReadOnlyCollection<EntitySnapshot> Entities => _entities.Values;
        public IReadOnlyList<GroundEffectSnapshot> GroundEffects => _groundEffects;

        public WorldState(long tick, Dictionary<EntityId, EntitySnapshot> entities,
                          IReadOnlyList<GroundEffectSnapshot> groundEffects = null)
        {
            Tick = tick;
            _entities = entities;
            // A null list becomes an empty array, so GroundEffects is never null and callers can
            // enumerate it without a check.
            _groundEffects = groundEffects ?? Array.Empty<GroundEffectSnapshot>();
        }

        public bool TryGetEntity(EntityId id, out EntitySnapshot snapshot) => _entities.TryGetValue(id, out snapshot);

        /// <summary>
        /// Unlike TryGetEntity, an unknown id makes the Dictionary indexer throw
        /// KeyNotFoundException.
        /// </summary>
        public EntitySnapshot GetEntity(EntityId id) => _entities[id];
    }
}
