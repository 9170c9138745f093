/*
 * Holds the state for the partial GroundEffectSystem: the live effect list, id counters,
 * per-target cooldown and hit-count maps, and the queues of delayed meteors, cinder strikes and
 * steam vents. World data is read through the shared WorldContext, and snapshots read the live
 * list and counts through IGroundEffectSnapshotSource.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Movement;
using Zalrotro.Simulation.Skills;
using Zalrotro.Simulation.Snapshots;
using Zalrotro.Simulation.Systems;

namespace Zalrotro.Simulation.GroundEffects
{
    internal sealed partial class GroundEffectSystem : IGroundEffectSnapshotSource
    {
        /// <summary>
        /// This is the slack added to elapsed time whenever it is compared with a due time in
        /// seconds.
        /// </summary>
        private const double Epsilon = 1e-9;
        /// <summary>
        /// These bounds are inclusive: melee blocking applies at effective distances 1, 2 and 3.
        /// </summary>
        private const int MeleeBlockMinDistanceCells = 1;
        private const int MeleeBlockMaxDistanceCells = 3;

        private readonly WorldContext _ctx;
        private readonly SkillModuleResolver _modules;
        private readonly MovementSystem _movement;

        /// <summary>
        /// These properties read the context on every access rather than caching its members.
        /// </summary>
        private ArenaLayout _arena => _ctx.Arena;
        private IReadOnlyDictionary<string, SkillDefinition> _skills => _ctx.Skills;
        private Dictionary<EntityId, Entity> _entities => _ctx.Entities;
        private List<ISimEvent> _pendingEvents => _ctx.PendingEvents;

        private readonly List<GroundEffect> _groundEffects = new List<GroundEffect>();
        private int _nextGroundEffectId = 1;
        /// <summary>
        /// The key is (target entity, skill id), and the value is the earliest elapsed time of that
        /// target's next hit.
        /// </summary>
        private readonly Dictionary<(EntityId, string), double> _groundEffectNextEligibleTickAtSeconds =
            new Dictionary<(EntityId, string), double>();
        private readonly Dictionary<int, Dictionary<EntityId, int>> _groundEffectHitCounts =
            new Dictionary<int, Dictionary<EntityId, int>>();
        /// <summary>
        /// This holds only effects whose skill sets a positive blocked-hit limit.
        /// </summary>
        private readonly Dictionary<int, int> _groundEffectBlockedHitCounts = new Dictionary<int, int>();
        private readonly List<PendingMeteor> _pendingMeteors = new List<PendingMeteor>();
        private readonly List<PendingCinderStrike> _pendingCinderStrikes = new List<PendingCinderStrike>();
        private int _nextCinderStrikeId = 1;
        private readonly List<PendingSteamVent> _pendingSteamVents = new List<PendingSteamVent>();
        private int _nextSteamVentId = 1;

        private static readonly List<GroundEffectHitCount> EmptyGroundEffectHitCounts = new List<GroundEffectHitCount>();

        internal GroundEffectSystem(WorldContext ctx, SkillModuleResolver modules, MovementSystem movement)
        {
            _ctx = ctx;
            _modules = modules;
            _movement = movement;
        }

        /// <summary>
        /// This returns the live list itself, not a copy.
        /// </summary>
        List<GroundEffect> IGroundEffectSnapshotSource.Effects => _groundEffects;

        List<GroundEffectHitCount> IGroundEffectSnapshotSource.BuildHitCounts(int groundEffectId)
            => BuildGroundEffectHitCounts(groundEffectId);

        int IGroundEffectSnapshotSource.BuildBlockedHitCount(int groundEffectId)
            => BuildGroundEffectBlockedHitCount(groundEffectId);
    }
}
