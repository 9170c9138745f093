using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Always-visible one-key potions, no panel involvement: by default
    /// F1 = HP-type Potion, F2 = SP-type Potion. Each press submits a
    /// <see cref="UsePotionCommand"/> for the local entity; the sim decides
    /// whether the use succeeds.
    /// </summary>
    public sealed class PotionInputController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// Remappable per class via the local profile (HP-type Potion).
        /// </summary>
        public static KeyCode HpPotionKey => LocalProfile.KeyFor(
            LocalProfile.CurrentClassId,
            "potion.hp",
            KeyCode.F1);

        /// <summary>
        /// Remappable per class via the local profile (SP-type Potion).
        /// </summary>
        public static KeyCode SpPotionKey => LocalProfile.KeyFor(
            LocalProfile.CurrentClassId,
            "potion.sp",
            KeyCode.F2);

        public void UsePotion(PotionType type)
        {
            if (simulationRunner == null || !simulationRunner.IsReady)
            {
                return;
            }

            simulationRunner.SubmitCommand(new UsePotionCommand(
                simulationRunner.LocalEntityId,
                type));
        }

        private void Update()
        {
            // CanIssueCommands is checked here but not in UsePotion, so callers of UsePotion
            // bypass that gate.
            if (simulationRunner == null || !simulationRunner.IsReady || !simulationRunner.CanIssueCommands)
            {
                return;
            }

            // Keeps F-key presses while typing in a text field from using potions.
            if (DebugUiKit.IsTypingInField())
            {
                return;
            }

            // Both keys are checked independently, so pressing both in one frame submits two
            // commands.
            if (Input.GetKeyDown(HpPotionKey))
            {
                UsePotion(PotionType.Hp);
            }

            if (Input.GetKeyDown(SpPotionKey))
            {
                UsePotion(PotionType.Sp);
            }
        }
    }
}
