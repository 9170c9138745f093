using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Inputs to <see cref="RemoteBodyRigging.RigAll"/>, bundled so the
    /// call site stays readable (named fields, no positional
    /// argument-order mistakes between several same-typed/nullable args).
    /// </summary>
    public sealed class RemoteBodyRigConfig
    {
        /// <summary>
        /// May be null; RigAll's handling of missing fields is defined elsewhere.
        /// </summary>
        public SimulationRunner SimulationRunner;
        public CameraRigController CameraRig;
        public WarlockRigPrefabSet WarlockRigPrefabs;
        public Sprite HeldItemStaffAndShieldSprite;
        public Sprite HeldItemTwoHandStaffSprite;
    }
    /// <summary>
    /// Everything RemoteBodyController needs per authority entity: its own
    /// display Transform, team ring SpriteRenderer, team, and the Warlock
    /// rig controller driving its visuals.
    /// </summary>
    internal sealed class RemoteBody
    {
        /// <summary>
        /// One RemoteBody per authority entity; Root is the Transform moved for that body.
        /// </summary>
        public Transform Root;
        public SpriteRenderer TeamRing;

        /// <summary>
        /// The entity's Team, kept as a distinct named field so it doesn't
        /// have to be read back out of the ring SpriteRenderer.
        /// </summary>
        public Team Team;

        public WarlockCharacterRigController RigController;
    }
}
