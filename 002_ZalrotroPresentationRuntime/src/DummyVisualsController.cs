using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The Dummies' bodies: one capsule per dummy (SceneBuilder.CreateDummyVisuals), each kept on
    /// its dummy's render position. Capsule i is the dummy spawned on the arena's i-th dummy spawn
    /// cell; the world spawns them in that order, so the i-th lowest dummy entity id.
    /// </summary>
    public sealed class DummyVisualsController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        [Tooltip("Assigned by the editor scene-builder script. One capsule per dummy, in dummy spawn cell order.")]
        public List<Transform> dummyTransforms = new List<Transform>();

        /// <summary>The dummy entity of each capsule, fixed the first time any dummy is seen, so a
        /// dummy hidden from this viewer later does not shift the others.</summary>
        private readonly List<EntityId> _ids = new List<EntityId>();

        private void LateUpdate()
        {
            if (simulationRunner == null || !simulationRunner.IsReady)
            {
                return;
            }

            if (_ids.Count == 0)
            {
                foreach (EntitySnapshot snapshot in simulationRunner.AllEntities)
                {
                    if (snapshot.Kind == EntityKind.EnemyDummy)
                    {
                        _ids.Add(snapshot.Id);
                    }
                }
                _ids.Sort((a, b) => a.Value.CompareTo(b.Value));
            }

            for (int i = 0; i < _ids.Count && i < dummyTransforms.Count; i++)
            {
                Transform capsule = dummyTransforms[i];
                // No render position this frame: the capsule keeps its last placement.
                if (capsule == null || !simulationRunner.TryGetRenderPosition(_ids[i], out Vec2 cell))
                {
                    continue;
                }

                // The capsule is one Cell tall and stands on the ground.
                capsule.position = GridWorldMapping.CellPositionToWorld(cell, simulationRunner.SampleTerrainHeight(cell) + 0.5f);
            }
        }
    }
}
