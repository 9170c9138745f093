using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using UnityEngine;
namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One-key DEBUG kill: press
    /// <see cref="DieKey"/> (default K) to zero the local player's HP via the EXISTING
    /// SetHealthCommand(0), so the death path is exercised end-to-end with no other
    /// player needed.
    /// Press again while dead to revive back to full HP. A clean no-op when
    /// not ready / networked — same guards as <see cref="DebugHitInputController"/>.
    /// </summary>
    public sealed class DebugDeathInputController : MonoBehaviour
    {
        /// <summary>Assigned by the editor scene-builder script.</summary>
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>Local-dev key that zeroes (or restores) the local player's own HP.</summary>
        public const KeyCode DieKey = KeyCode.K;

        private void Update()
        {
            // Only offline: in a networked session the local command would bypass the other peers.
            if (simulationRunner == null || !simulationRunner.IsReady || simulationRunner.IsNetworked)
            {
                return;
            }

            // Stops the K press from firing while the player types into a UI text field.
            if (DebugUiKit.IsTypingInField())
            {
                return;
            }

            // The snapshot is read before the key check because its IsDead flag decides kill vs
            // revive.
            if (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out EntitySnapshot local))
            {
                return;
            }

            if (Input.GetKeyDown(DieKey))
            {
                // Dead revives to MaxHp, alive sets HP to 0; the choice uses this frame's
                // snapshot, so a press before the death lands is still treated as alive.
                simulationRunner.SubmitCommand(new SetHealthCommand(
                    simulationRunner.LocalEntityId,
                    local.IsDead ? local.MaxHp : 0));
            }
        }
    }
}
