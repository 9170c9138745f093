/*
 * Stores at most one status instance per id for a target, keyed by status id with ordinal string
 * comparison.
 */
using System.Collections.Generic;

namespace Zalrotro.Simulation.Statuses
{
    /// <summary>One instance per such status per target (§4).</summary>
    internal sealed class StatusContainer
    {
        private readonly Dictionary<string, StatusInstance> _byId = new Dictionary<string, StatusInstance>();

        public bool TryGet(string statusId, out StatusInstance instance)
        {
            return _byId.TryGetValue(statusId, out instance);
        }

        public bool IsActive(string statusId, double elapsedSeconds)
        {
            return _byId.TryGetValue(statusId, out var instance) && instance.IsActive(elapsedSeconds);
        }

        public void Apply(StatusInstance instance)
        {
            // Applying an id that is already present replaces the old instance, so the last apply
            // wins.
            _byId[instance.StatusId] = instance;
        }

        public void Remove(string statusId)
        {
            _byId.Remove(statusId);
        }

        /// <summary>
        /// This is a live view: expired instances stay until removed, and the container must not
        /// change while it is being enumerated.
        /// </summary>
        public IReadOnlyCollection<StatusInstance> All => _byId.Values;
    }
}
