using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using UnityEngine;
namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Debug-only status toggles: press <see cref="FrozenKey"/>
    /// (default J) to toggle frozen on the local player via SetFrozenCommand and
    /// <see cref="StoneKey"/> (default L) to toggle stone via the GENERIC
    /// SetStatusCommand. Presentation code stays read-only apart from these
    /// debug commands.
    /// A clean no-op when not ready / networked — same guards as
    /// <see cref="DebugHitInputController"/>.
    /// </summary>
    public sealed class DebugStatusInputController : MonoBehaviour
    {
        /// <summary>Assigned by the editor scene-builder script.</summary>
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>Local-dev key that toggles frozen on the local player's own entity.</summary>
        public const KeyCode FrozenKey = KeyCode.J;

        /// <summary>Local-dev key that toggles stone on the local player's own entity.</summary>
        public const KeyCode StoneKey = KeyCode.L;

        /// <summary>
        /// Seconds a toggled-on status is applied for; toggling off sends zero.
        /// </summary>
        public const double HoldSeconds = 8.0;

        /// <summary>
        /// The GENERIC "SetStatus" op's skill-independent id for the stone
        /// effect. This id is wire-visible.
        /// </summary>
        public const string StoneStatusId = "stone";

        private void Update()
        {
            // Offline-only like the other debug keys; networked sessions ignore J and L.
            if (simulationRunner == null || !simulationRunner.IsReady || simulationRunner.IsNetworked)
            {
                return;
            }

            if (DebugUiKit.IsTypingInField())
            {
                return;
            }

            // The current IsFrozen/IsStoned flags decide on or off, so each press toggles against
            // this frame's state.
            if (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out EntitySnapshot local))
            {
                return;
            }

            // The two keys are checked independently; pressing J and L in the same frame sends
            // both commands.
            if (Input.GetKeyDown(FrozenKey))
            {
                // Toggling on sends HoldSeconds (8 s), after which the status runs out by itself;
                // toggling off sends 0 duration.
                simulationRunner.SubmitCommand(new SetFrozenCommand(
                    simulationRunner.LocalEntityId,
                    local.IsFrozen ? 0d : HoldSeconds));
            }

            if (Input.GetKeyDown(StoneKey))
            {
                // Stone goes through the generic status command keyed by StoneStatusId, so that id
                // must match what the simulation expects.
                simulationRunner.SubmitCommand(new SetStatusCommand(
                    simulationRunner.LocalEntityId,
                    StoneStatusId,
                    local.IsStoned ? 0d : HoldSeconds));
            }
        }
    }
}
