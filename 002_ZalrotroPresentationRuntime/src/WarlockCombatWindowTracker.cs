using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Pure event observer for the skin rigs' combat-activity timer.
    ///
    /// ISimEvents are consumed when a server frame arrives and do not live for a second
    /// render frame, so this must run in the same Update iteration that consumes them,
    /// before SimulationApplier.Apply replaces _meleeClaims. It cannot live in Apply.
    ///
    /// Stateless on purpose: the caller owns the event cursor, the watched entity id,
    /// the combat clock, and the last-activity timer.
    /// </summary>
    public static class WarlockCombatWindowTracker
    {
        /// <summary>
        /// Stamps every matching event with the same caller-supplied time, so the result depends
        /// only on whether any event matched, not on order or count. An empty list leaves the timer
        /// untouched.
        /// </summary>
        public static void Observe(
            IReadOnlyList<ISimEvent> events,
            EntityId watchedEntityId,
            float now,
            ref float lastCombatActionAtTime)
        {
            foreach (var evt in events)
            {
                switch (evt)
                {
                    // Damage counts both ways, dealt or taken by the watched entity; casts and
                    // swings count only when the watched entity is the actor. Any other event type
                    // falls through without effect.
                    case DamageDealtEvent dmg when dmg.AttackerId == watchedEntityId || dmg.TargetId == watchedEntityId:
                    case CastStartedEvent start when start.CasterId == watchedEntityId:
                    case CastCompletedEvent complete when complete.CasterId == watchedEntityId:
                    case BasicAttackSwingEvent swing when swing.AttackerId == watchedEntityId:
                        lastCombatActionAtTime = now;
                        break;
                }
            }
        }
    }
}
