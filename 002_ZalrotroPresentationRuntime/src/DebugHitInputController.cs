using Zalrotro.Simulation.Commands;
using UnityEngine;
namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Local-dev-only manual hit button: press
    /// <see cref="HitKey"/> (default H) to deal a minimal <see cref="DebugHitDamage"/>
    /// hit to the local player's own controlled entity via
    /// <see cref="DebugHitCommand"/> — no class kit/skill/cooldown needed.
    /// A clean no-op when not ready, or networked.
    /// </summary>
    public sealed class DebugHitInputController : MonoBehaviour
    {
        /// <summary>Assigned by the editor scene-builder script.</summary>
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>Local-dev key that fires the one-shot self-hit.</summary>
        public const KeyCode HitKey = KeyCode.H;

        /// <summary>Tiny fixed damage each manual press deals.</summary>
        public const int DebugHitDamage = 5;

        private void Update()
        {
            // Same offline-only guard as the other debug keys; nothing is sent when the runner
            // isn't ready.
            if (simulationRunner == null || !simulationRunner.IsReady || simulationRunner.IsNetworked)
            {
                return;
            }

            if (DebugUiKit.IsTypingInField())
            {
                return;
            }

            if (Input.GetKeyDown(HitKey))
            {
                // Each key press sends exactly one hit of DebugHitDamage; holding H does not
                // repeat.
                simulationRunner.SubmitCommand(new DebugHitCommand(
                    simulationRunner.LocalEntityId,
                    DebugHitDamage));
            }
        }
    }
}
