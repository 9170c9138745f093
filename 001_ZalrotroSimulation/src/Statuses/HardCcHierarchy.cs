/*
 * Resolves hard crowd-control statuses by rank. A new one is refused while any other active ranked
 * status has an equal or higher rank; otherwise it replaces every other active ranked status in
 * the container. TryApply checks and then replaces in two passes, while WouldBlock runs the same
 * check without changing anything. Statuses missing from the rank table are neither checked nor
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalrotro.Simulation.Statuses
{
    /// <summary>Hard CC resolution against the authored rank ladder.</summary>
    internal static class HardCcHierarchy
    {
        public static HardCcApplyResult TryApply(
            StatusContainer container,
            IReadOnlyDictionary<string, int> rankByStatusId,
            StatusInstance newStatus,
            double elapsedSeconds,
            out IReadOnlyList<string> supersededStatusIds)
        {
            // The incoming id must be in the rank table, or the indexer throws
            // KeyNotFoundException.
            var incomingRank = rankByStatusId[newStatus.StatusId];
            foreach (var active in container.All)
            {
                // The same id is skipped, so reapplying a status only refreshes it. Equal rank
                // blocks: while a rank-2 status is active, a different rank-2 status is refused.
                if (active.StatusId == newStatus.StatusId
                    || !active.IsActive(elapsedSeconds)
                    || !rankByStatusId.TryGetValue(active.StatusId, out var activeRank)
                    || activeRank < incomingRank)
                {
                    continue;
                }

                supersededStatusIds = Array.Empty<string>();
                return HardCcApplyResult.Blocked;
            }

            List<string> superseded = null;
            // ToList takes a snapshot because Remove changes the dictionary that All enumerates.
            // Every status removed here has a lower rank, since the first pass found none at or
            // above the incoming rank. Expired ones are left in place.
            foreach (var active in container.All.ToList())
            {
                if (active.StatusId == newStatus.StatusId
                    || !active.IsActive(elapsedSeconds)
                    || !rankByStatusId.ContainsKey(active.StatusId))
                {
                    continue;
                }

                container.Remove(active.StatusId);
                (superseded ?? (superseded = new List<string>())).Add(active.StatusId);
            }

            container.Apply(newStatus);
            // Example: root at rank 1 is active and stun at rank 2 is applied; root is removed and
            // reported here as ["root"].
            supersededStatusIds = superseded ?? (IReadOnlyList<string>)Array.Empty<string>();
            return HardCcApplyResult.Applied;
        }

        public static bool WouldBlock(
            StatusContainer container,
            IReadOnlyDictionary<string, int> rankByStatusId,
            string statusId,
            double elapsedSeconds)
        {
            var incomingRank = rankByStatusId[statusId];
            foreach (var active in container.All)
            {
                if (active.StatusId != statusId
                    && active.IsActive(elapsedSeconds)
                    && rankByStatusId.TryGetValue(active.StatusId, out var activeRank)
                    && activeRank >= incomingRank)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
