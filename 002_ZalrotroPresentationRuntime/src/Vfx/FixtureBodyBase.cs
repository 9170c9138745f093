using System.Collections.Generic;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// A class fixture's own body drawn over (or instead of) the generic footprint decal. The
    /// dispatcher keeps the body's <see cref="Root"/> through ground rebuilds, drives it with one
    /// shared clock per fixture, hands it blocked hits and, after expiry, fades it for
    /// <see cref="ExpireFadeSeconds"/> before calling <see cref="Destroy"/>.
    /// </summary>
    public abstract class FixtureBodyBase
    {
        /// <summary>The body's own root under the fixture container; set by the subclass.</summary>
        public GameObject Root { get; protected set; }

        /// <summary>Whether the dispatcher still builds the RO fill under the body.</summary>
        public virtual bool BuildRoFill => true;

        /// <summary>Whether the dispatcher still builds the team edge around the footprint.</summary>
        public virtual bool BuildTeamEdge => true;

        /// <summary>Team edge thickness used when the edge is built; the dispatcher's default.</summary>
        public virtual float TeamEdgeThicknessCells => 0.14f;

        /// <summary>How long the body fades after the ground effect expires.</summary>
        public virtual float ExpireFadeSeconds => 0.5f;

        /// <summary>Called on every ground rebuild with the cells still rendered.</summary>
        public abstract void Rebuild(IReadOnlyCollection<Cell> liveCells);

        /// <summary>One frame of the shared clock: <paramref name="elapsed"/> is the fixture's age.</summary>
        public abstract void Advance(float dt, float elapsed);

        /// <summary>The body's spawn frame for a fixture that arrived late (already running).</summary>
        public virtual void StartLate(float elapsed)
        {
        }

        /// <summary>One frame of the expire fade, <paramref name="expiredFor"/> seconds after expiry.</summary>
        public abstract void ApplyExpire(float expiredFor);

        /// <summary>A hit this ground effect blocked; the attacker's world position when known.</summary>
        public virtual void OnBlockedHit(GroundEffectBlockedHitEvent evt, Vector3? attackerWorld)
        {
        }

        public virtual void Destroy()
        {
            if (Root == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                Object.Destroy(Root);
            }
            else
            {
                Object.DestroyImmediate(Root);
            }

            Root = null;
        }
    }
}
