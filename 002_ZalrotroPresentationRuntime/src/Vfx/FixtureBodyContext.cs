using System;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The wiring a class fixture body reads: the ground effect it draws, where it sits, the
    /// surface under it and the shared scene pieces. Built once per fixture by
    /// GenericGroundEffectVisualsController; the source, camera rig and edge colour are refreshed
    /// on every ground rebuild, so a body always reads them from here rather than caching them.
    /// </summary>
    public sealed class FixtureBodyContext
    {
        public IVfxEventSource EventSource;

        /// <summary>Optional; bodies fall back to Camera.main.</summary>
        public CameraRigController CameraRig;

        public int GroundEffectId;
        public EntityId OwnerId;
        public Team OwnerTeam;
        public string SkillId;
        public Cell CenterCell;
        public int FootprintRadiusCells;
        public double DurationSeconds;
        public GroundEffectShape Shape;

        /// <summary>The fixture's container; a body parents its own root under it.</summary>
        public Transform Parent;

        /// <summary>Terrain surface top of a cell; may be null, which bodies read as 0.</summary>
        public Func<Cell, float> SurfaceTop;

        /// <summary>The viewer-relative team colour the decal edge uses.</summary>
        public Color EdgeColor;
    }
}
