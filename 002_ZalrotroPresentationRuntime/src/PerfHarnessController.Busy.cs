using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class PerfHarnessController
    {
        /// <summary>
        /// The busy scenario: every <see cref="ActionIntervalSeconds"/> the local player casts
        /// Frostlock at the next dummy in id order, walking into range as a player would. It waits
        /// while an Ice Field cast is outstanding, which a new cast would drop without a rejection.
        /// </summary>
        private void DriveBusyScenario()
        {
            _actionTimer += Time.unscaledDeltaTime;
            if (_actionTimer < ActionIntervalSeconds || _iceFieldInFlight)
            {
                return;
            }

            _actionTimer = 0.0f;
            var dummies = CollectDummyIds();
            if (dummies.Count == 0)
            {
                return;
            }

            var target = dummies[_dummyCycleIndex % dummies.Count];
            _dummyCycleIndex++;
            simulationRunner.SubmitCommand(new CastSkillCommand(World.PlayerEntityId, FrostBoltSkillId, target));
        }
    }
}
