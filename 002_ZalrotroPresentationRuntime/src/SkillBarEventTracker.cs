using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Translates drained <see cref="ISimEvent"/>s for the skill bar: a rejected press
    /// or a completed cast of the local player is passed to the model, announced
    /// potion stock is kept, and a world reset clears both.
    /// </summary>
    public sealed class SkillBarEventTracker
    {
        /// <summary>Most recent hp potion stock announced for the local player, -1 unknown.</summary>
        public int HpPotionCount { get; private set; } = -1;
        /// <summary>Most recent sp potion stock announced for the local player, -1 unknown.</summary>
        public int SpPotionCount { get; private set; } = -1;

        /// <summary>Consume one drain of events.</summary>
        public void Apply(IReadOnlyList<ISimEvent> events, EntityId local, double nowSeconds, SkillBarModel model)
        {
            // Events are handled in drain order, so a reset later in the same batch clears counts
            // set earlier in it.
            for (int i = 0; i < events.Count; i++)
            {
                switch (events[i])
                {
                    case SkillRejectedEvent rejected:
                        // Events about other casters are ignored. A null model only drops the
                        // notification.
                        if (rejected.CasterId.Equals(local) && model != null)
                            model.NotifyRejected(rejected.SkillId, nowSeconds);
                        break;
                    case CastCompletedEvent completed:
                        if (completed.CasterId.Equals(local) && model != null)
                            model.NotifyCastCompleted(completed.SkillId);
                        break;
                    case LoadoutAppliedEvent loadout:
                        if (loadout.EntityId.Equals(local))
                        {
                            HpPotionCount = loadout.HpPotionCount;
                            SpPotionCount = loadout.SpPotionCount;
                        }
                        break;
                    // A reset clears the potion stock back to -1 even when no model exists yet.
                    case WorldResetEvent _:
                        model?.Reset();
                        HpPotionCount = -1;
                        SpPotionCount = -1;
                        break;
                }
            }
        }
    }
}
