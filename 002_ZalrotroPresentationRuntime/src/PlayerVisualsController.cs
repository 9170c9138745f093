using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The local player's own body: keeps the GameObject it sits on (the Warlock character host,
    /// or the Star Mage rig) on the local entity's render position, the way
    /// <see cref="RemotePlayerVisualsController"/> places every remote body. The rig drawn under
    /// it reads this transform in its own LateUpdate, so this runs first.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class PlayerVisualsController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        private void LateUpdate()
        {
            if (simulationRunner == null || !simulationRunner.IsReady)
            {
                return;
            }

            // No render position (a spectator, or before the first snapshot): the body keeps its
            // last placement.
            if (!simulationRunner.TryGetRenderPosition(simulationRunner.LocalEntityId, out Vec2 cell))
            {
                return;
            }

            // Lifted 0.1 above the terrain, as a remote body is.
            transform.position = GridWorldMapping.CellPositionToWorld(cell, simulationRunner.SampleTerrainHeight(cell) + 0.1f);
        }
    }
}
