namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The Warlock visual states resolved per frame: the cast ladder (hold / ready /
    /// progress / interrupt / release), the combat ready carry, the attack phases
    /// (windup / strike), and the hurt and dead reactions.
    /// </summary>
    public enum WarlockCastingVisualState
    {
        None,
        Ready,
        CastHold,
        CastReady,
        CastProgress,
        InterruptHold,
        CastRelease,
        AttackWindup,
        AttackStrike,
        Hurt,
        Dead,
    }

    /// <summary>One tick's attack phase: the windup, the strike, or none.</summary>
    public enum WarlockAttackPhase { None, Windup, Strike }

    /// <summary>
    /// Pure evaluation of the Warlock visual state ladder, fully unit-testable in
    /// EditMode without any MonoBehaviour, Animator, or atlas. The caller owns the
    /// previous-frame memory (whether a cast was held last frame, and whether the
    /// interrupt hold is currently latched).
    ///
    /// Ladder, evaluated per frame:
    ///
    ///   1. Casting now: CastHold while not moving, None while moving.
    ///   2. Completed event this frame: CastRelease inside the release hold window,
    ///      otherwise None; None while moving.
    ///   3. A cast was held last frame (or the interrupt hold is latched) without a
    ///      completion: InterruptHold, latched until the warlock moves, which clears it.
    ///   4. Moving: None.
    ///   5. Inside the release hold window: CastRelease.
    ///   6. Otherwise idle: Ready only when there is recent combat memory, None fully idle.
    /// </summary>
    public static class WarlockCastingStateMachine
    {
        /// <summary>Inputs for one evaluation pass.</summary>
        public readonly struct Input
        {
            public readonly bool IsCasting;
            public readonly bool IsMoving;
            public readonly bool CompletedEventArrivedThisFrame;

            public Input(bool isCasting, bool isMoving, bool completedEventArrivedThisFrame)
            {
                IsCasting = isCasting;
                IsMoving = isMoving;
                CompletedEventArrivedThisFrame = completedEventArrivedThisFrame;
            }
        }

        /// <summary>
        /// The resolved state plus this frame's interrupt-hold latch value, which the
        /// caller reads back next frame as its own previous-frame memory.
        /// </summary>
        public readonly struct Result
        {
            /// <summary>The resolved visual state, the single source of truth.</summary>
            public readonly WarlockCastingVisualState State;

            /// <summary>This frame's interrupt-hold latch.</summary>
            public readonly bool InterruptHeld;

            public Result(WarlockCastingVisualState state, bool interruptHeld)
            {
                State = state;
                InterruptHeld = interruptHeld;
            }
        }

        /// <summary>
        /// Evaluates one frame's state.
        /// </summary>
        /// <param name="wasCasting">True if the warlock was casting LAST frame (previous memory).</param>
        /// <param name="input">This frame's authoritative simulation facts.</param>
        /// <param name="previousInterruptHeld">True if the interrupt hold was latched LAST frame.</param>
        /// <param name="releaseElapsedSeconds">How long ago the completed event arrived; -1 if there is no cast memory.</param>
        /// <param name="releaseHoldSeconds">The release hold window.</param>
        /// <param name="combatElapsedSeconds">Seconds since last Warlock combat memory; +infinity if there was none.</param>
        /// <param name="combatWindowSeconds">Bounded recent-combat ready window.</param>
        /// <param name="isFlinched">True while a flinch reaction plays; shows Hurt unless casting.</param>
        /// <param name="isDead">True once the Warlock is dead; Dead outranks every other state.</param>
        /// <param name="attackPhase">This frame's attack phase; shown only while neither casting nor moving.</param>
        public static Result Resolve(
            bool wasCasting,
            in Input input,
            bool previousInterruptHeld,
            double releaseElapsedSeconds,
            double releaseHoldSeconds,
            double combatElapsedSeconds = double.PositiveInfinity,
            double combatWindowSeconds = 0d,
            bool isFlinched = false,
            bool isDead = false,
            WarlockAttackPhase attackPhase = WarlockAttackPhase.None)
        {
            // Dead also clears the interrupt latch, so nothing is carried over if the caller keeps
            // evaluating.
            if (isDead)
            {
                return new Result(WarlockCastingVisualState.Dead, false);
            }

            var ladder = ResolveLadder(
                wasCasting, in input, previousInterruptHeld,
                releaseElapsedSeconds, releaseHoldSeconds,
                combatElapsedSeconds, combatWindowSeconds);

            // A swing has its own frames and overrides the ladder while the warlock is
            // neither casting nor moving.
            if (attackPhase != WarlockAttackPhase.None && !input.IsCasting && !input.IsMoving)
            {
                // The swing override drops the interrupt latch, so a latched interrupt does not
                // resume after the swing.
                ladder = new Result(attackPhase == WarlockAttackPhase.Windup
                    ? WarlockCastingVisualState.AttackWindup
                    : WarlockCastingVisualState.AttackStrike,
                    false);
            }
            // A flinch shows Hurt over everything but a cast.
            if (isFlinched && !input.IsCasting)
            {
                // Hurt keeps the ladder's latch, so the interrupt hold returns once the flinch
                // ends.
                return new Result(WarlockCastingVisualState.Hurt, ladder.InterruptHeld);
            }

            return ladder;
        }

        private static Result ResolveLadder(
            bool wasCasting,
            in Input input,
            bool previousInterruptHeld,
            double releaseElapsedSeconds,
            double releaseHoldSeconds,
            double combatElapsedSeconds,
            double combatWindowSeconds)
        {
            if (input.IsCasting)
            {
                // MOVING IS NOT CASTING: while casting and moving, the frame is None and
                // the locomotion pose owns the sprite.
                if (input.IsMoving)
                {
                    return new Result(WarlockCastingVisualState.None, false);
                }

                return new Result(WarlockCastingVisualState.CastHold, false);
            }

            if (input.CompletedEventArrivedThisFrame)
            {
                // A cast completing while the warlock moves shows no release; the move
                // owns the frame.
                if (input.IsMoving)
                {
                    return new Result(WarlockCastingVisualState.None, false);
                }

                // A negative elapsed value means no cast memory, so a completion without a
                // timestamp shows None.
                if (releaseElapsedSeconds >= 0d && releaseElapsedSeconds < releaseHoldSeconds)
                {
                    return new Result(WarlockCastingVisualState.CastRelease, false);
                }

                return new Result(WarlockCastingVisualState.None, false);
            }

            // The latch persists frame to frame and is cleared only by moving, or by a cast or a
            // completion taking the frame.
            bool interruptHeld = previousInterruptHeld;

            // A cast held last frame that ended without a completion event this frame
            // was interrupted.
            if (wasCasting)
            {
                interruptHeld = true;
            }

            if (interruptHeld)
            {
                if (input.IsMoving)
                {
                    // Moving clears the interrupt hold.
                    return new Result(WarlockCastingVisualState.None, false);
                }

                return new Result(WarlockCastingVisualState.InterruptHold, true);
            }

            if (input.IsMoving)
            {
                return new Result(WarlockCastingVisualState.None, false);
            }

            // A completion that arrived on an earlier frame still releases inside its
            // hold window.
            if (releaseElapsedSeconds >= 0d && releaseElapsedSeconds < releaseHoldSeconds)
            {
                return new Result(WarlockCastingVisualState.CastRelease, false);
            }

            // The default window of 0 never matches, so Ready appears only when the caller passes
            // a positive window.
            if (combatElapsedSeconds >= 0d && combatElapsedSeconds < combatWindowSeconds && !input.IsMoving)
            {
                return new Result(WarlockCastingVisualState.Ready, false);
            }

            return new Result(WarlockCastingVisualState.None, false);
        }
    }
}
