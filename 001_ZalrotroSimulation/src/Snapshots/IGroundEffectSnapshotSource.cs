/*
 * Supplies the live ground effects and, for each integer effect id, their hit-count list and
 * blocked-hit count for snapshots.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Simulation.Snapshots
{
    internal interface IGroundEffectSnapshotSource
    {
        List<GroundEffect> Effects { get; }
        List<GroundEffectHitCount> BuildHitCounts(int groundEffectId);
        int BuildBlockedHitCount(int groundEffectId);
    }
}
