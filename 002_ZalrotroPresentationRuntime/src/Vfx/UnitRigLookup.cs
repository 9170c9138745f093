using System;
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Resolves a simulation <see cref="EntityId"/> (the local player or a remote player)
    /// to the rig that draws it, or null for an un-riggable target (the dummy's proxy,
    /// or a rig not yet visible). TryGetRig is presentation-only and never called from
    /// simulation. The static overloads carry the resolution for any consumer that holds
    /// the runner and rig controllers itself.
    /// </summary>
    public sealed class UnitRigLookup : MonoBehaviour
    {
        public SimulationRunner simulationRunner;
        public WarlockCharacterRigController localWarlockRigController;
        public RemotePlayerVisualsController remotePlayerVisuals;

        public bool TryGetRig(EntityId id, out WarlockCharacterRigController rig)
            => TryGetRig(simulationRunner, localWarlockRigController, remotePlayerVisuals, id, out rig);

        /// <summary>
        /// The resolved rig's visual height scale; 1 for an un-riggable target.
        /// </summary>
        public float HeightScaleOf(EntityId id) => HeightScaleOf(this, id);

        public static float HeightScaleOf(UnitRigLookup lookup, EntityId id)
            => lookup != null && lookup.TryGetRig(id, out var rig) && rig != null ? rig.VisualHeightScale : 1f;

        /// <summary>Local player first, then the remote players' rigs.</summary>
        public static bool TryGetRig(
            SimulationRunner runner,
            WarlockCharacterRigController local,
            RemotePlayerVisualsController remote,
            EntityId id,
            out WarlockCharacterRigController rig)
        {
            // The local player is checked before the remote rigs, so the local rig always wins for
            // the local id.
            if (local != null && runner != null && id.Equals(runner.LocalEntityId))
            {
                rig = local;
                return true;
            }
            // A remote lookup that succeeds but yields null still counts as a failure.
            if (remote != null && remote.TryGetRigController(id, out var remoteRig) && remoteRig != null)
            {
                rig = remoteRig;
                return true;
            }
            rig = null;
            return false;
        }
    }
}
