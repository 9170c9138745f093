using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Events;
using Zalrotro.Presentation.Runtime.Vfx;
using System;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Glue between the warlock player's sim events and the AI skin rigs: swing detection, the
    /// Attack state machine, the frozen/stun hold with its settle delay, and the stoned ease.
    ///
    /// Extracted from BattleClient.Update so the live flow and the F8 StatusRig stand-in run
    /// exactly the same code rather than two copies that drift apart. Observe + Step are split
    /// because attack-swing state has to be fed while ISimEvents are still alive (they are
    /// consumed when a server frame arrives, not when Update runs); the lock/stone decision
    /// needs the snapshot and the render clock, which the caller owns per-frame.
    /// </summary>
    public sealed class WarlockRigCombatActions
    {
        /// <summary>
        /// One frame's rig decision, produced by Step and read by the caller; it holds no reference
        /// back to this instance.
        /// </summary>
        public readonly struct Frame
        {
            public readonly WarlockAttackPhase AttackPhase;
            public readonly bool HoldPose;
            public readonly float StoneAmount;
            public readonly bool IsLocked;

            public Frame(WarlockAttackPhase attackPhase, bool holdPose, float stoneAmount, bool isLocked)
            {
                AttackPhase = attackPhase;
                HoldPose = holdPose;
                StoneAmount = stoneAmount;
                IsLocked = isLocked;
            }
        }

        public readonly WarlockAttackSwingTracker Attack = new WarlockAttackSwingTracker();

        // NaN = no lock yet. Render-clock seconds the current lock began, captured the first
        // frame IsLocked flips to true. Gates HoldPose only — see LockSettleSeconds.
        double _lockedSince = double.NaN;

        float _stoneAmount;

        /// <summary>
        /// Delay between a lock starting and the rig taking the held pose. Posing on the very
        /// first locked frame can flash the wrong pose for a sub-frame; this short settle time
        /// avoids that while staying short enough that the held pose never reads as laggy.
        /// </summary>
        public const double LockSettleSeconds = 0.12;

        /// <summary>Seconds for the stone amount to ease fully between 0 and 1.</summary>
        public const float StoneFadeSeconds = 0.25f;

        /// <summary>
        /// Feed one event. A basic-attack swing by the watched entity starts the Attack state
        /// machine and reports the swing's target cell.
        /// </summary>
        public bool ObserveSwing(ISimEvent evt, EntityId watchedEntityId, double now, out Cell targetCell)
        {
            // Swings by other entities are ignored, and targetCell is then default, so callers
            // must check the return value before using it.
            if (evt is BasicAttackSwingEvent swing && swing.AttackerId == watchedEntityId)
            {
                Attack.OnSwing(now, swing.NextSwingInSeconds, swing.TargetId);
                targetCell = swing.TargetCell;
                return true;
            }
            targetCell = default;
            return false;
        }

        /// <summary>
        /// A stun (IsStoned) or soft freeze (IsFrozen) holds the pose like death does — both
        /// carry the outgoing state, and both block the Attack state machine exactly as death
        /// and the cast flag do: the sim also drops attacks while stunned or frozen.
        /// </summary>
        public static bool IsLocked(in EntitySnapshot snapshot)
        {
            // Death overrides freeze and stone, so a dead entity is never reported as locked and
            // keeps its death pose handling instead.
            return !snapshot.IsDead && (snapshot.IsFrozen || snapshot.IsStoned);
        }

        /// <summary>
        /// Call once per render frame with a monotonic clock; the settle timer and stone ease both
        /// assume now and deltaSeconds advance together.
        /// </summary>
        public Frame Step(double now, float deltaSeconds, in EntitySnapshot snapshot, bool isMoving, bool targetIsDead)
        {
            bool isDead = snapshot.IsDead;
            // Broken-CC reactions play briefly, so their hold follows WorldView's frame-based
            // grace instead of the 12.5 Hz entity field.
            bool breakHoldActive = !isDead && StatusBreakHold.IsBreakHeld(snapshot.Id);

            bool locked = IsLocked(in snapshot) || breakHoldActive;
            if (locked)
            {
                // Only the first locked frame records the start; later locked frames keep it, so
                // holdPose turns true once 0.12 s have passed since that frame.
                if (double.IsNaN(_lockedSince)) _lockedSince = now;
            }
            else
            {
                // Any unlocked frame clears the start, so a new lock waits the full settle delay
                // again.
                _lockedSince = double.NaN;
            }
            bool holdPose = locked && now - _lockedSince >= LockSettleSeconds;
            // Reset runs before Evaluate so a swing started before death cannot report an attack
            // phase on the dying frame.
            if (isDead) Attack.Reset();

            bool canAttack = !isDead
                && !locked
                && !snapshot.IsCasting
                && !isMoving
                && !targetIsDead;
            var attackPhase = Attack.Evaluate(now, canAttack);

            // Break-hold eases toward full stone even without IsStoned, matching its lock above;
            // death always eases back to zero.
            float target = (!isDead && snapshot.IsStoned) || breakHoldActive ? 1f : 0f;
            // With deltaSeconds 0.05 the step is 0.2, so a full 0→1 ease takes five such frames;
            // the clamps stop it at the target without overshoot, and a zero delta leaves the
            // amount unchanged.
            float step = deltaSeconds / StoneFadeSeconds;
            _stoneAmount = _stoneAmount < target ? Math.Min(target, _stoneAmount + step) : Math.Max(target, _stoneAmount - step);

            return new Frame(attackPhase, holdPose, _stoneAmount, locked);
        }
    }
}
