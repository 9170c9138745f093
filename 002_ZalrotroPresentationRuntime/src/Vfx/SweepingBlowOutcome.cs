using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The outcome of one sweeping-blow cast, read straight off the sim's own
    /// broadcast events. Presentation only consumes it, never re-derives it.
    /// </summary>
    public readonly struct SweepingBlowOutcome
    {
        /// <summary>The bladed knockback was zeroed (knockback-immunity): primary target stays put.</summary>
        public readonly bool Blocked;
        /// <summary>The primary target actually moved this cast.</summary>
        public readonly bool Pushed;
        /// <summary>The primary target's cell before the push (valid when Pushed or Collided).</summary>
        public readonly Cell PushFrom;
        /// <summary>The primary target's cell after the push (valid when Pushed).</summary>
        public readonly Cell PushTo;
        /// <summary>The primary target collided during its push.</summary>
        public readonly bool Collided;
        /// <summary>Prop blocker the primary target hit, or None.</summary>
        public readonly KnockbackBlocker Blocker;
        /// <summary>
        /// Whether <see cref="TargetCell"/> holds the resolved target's own
        /// cell, which is recorded even where PushFrom/PushTo are not valid.
        /// </summary>
        public readonly bool HasTargetCell;
        /// <summary>
        /// TargetCell is meaningful only when HasTargetCell is true; otherwise it is default(Cell).
        /// </summary>
        public readonly Cell TargetCell;
        /// <summary>Splash victims.</summary>
        public readonly IReadOnlyList<EntityId> SplashVictims;
        /// <summary>
        /// The splash victims that actually collided; never null, empty when
        /// none did.
        /// </summary>
        public readonly IReadOnlyList<EntityId> SplashCollided;

        public SweepingBlowOutcome(bool blocked, bool pushed, Cell from, Cell to,
                                   bool collided, KnockbackBlocker blocker,
                                   IReadOnlyList<EntityId> splash,
                                   bool hasTargetCell = false, Cell targetCell = default,
                                   IReadOnlyList<EntityId> splashCollided = null)
        {
            Blocked = blocked;
            Pushed = pushed;
            PushFrom = from;
            PushTo = to;
            Collided = collided;
            Blocker = blocker;
            // SplashVictims is stored as given and may be null, unlike SplashCollided.
            SplashVictims = splash;
            HasTargetCell = hasTargetCell;
            TargetCell = targetCell;
            // A null collided list becomes a shared empty array, so readers can enumerate it
            // without a null check.
            SplashCollided = splashCollided ?? Array.Empty<EntityId>();
        }
    }
}
