using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Drives the editor rig builder's Animator clip map (see
    /// <c>WarlockRigBuilder</c>'s own file header) from this presentation seam's authoritative
    /// <see cref="WarlockCastingVisualState"/>. Pure mapping -- no component, no Unity
    /// lifecycle -- so it is runnable in editmode tests.
    /// </summary>
    public static class WarlockRigPoseAnimatorDriver
    {
        // An explicit 0.01s entry blend into AttackStrike.
        public const float StrikeEntryCrossfadeSeconds = 0.01f;

        /// <summary>
        /// Layer 0 state names; each must match a state in the rig builder's controller, or
        /// HasState reports false and the matching case falls back.
        /// </summary>
        private static readonly int ReadyStateHash = Animator.StringToHash("Ready");
        private static readonly int HurtStateHash = Animator.StringToHash("Hurt");
        private static readonly int DeadStateHash = Animator.StringToHash("Dead");
        private static readonly int AttackWindupStateHash = Animator.StringToHash("AttackWindup");
        private static readonly int AttackStrikeStateHash = Animator.StringToHash("AttackStrike");
        // Per-instance Animator parameter, so each visual drives its own strike length from
        // its own AttackTransition.
        private static readonly int AttackStrikeSpeedHash = Animator.StringToHash("AttackStrikeSpeed");
        private static readonly int CastHoldStateHash = Animator.StringToHash("CastHold");

        public static bool HasAttackStates(Animator animator)
            => animator != null
                && animator.HasState(0, AttackWindupStateHash)
                && animator.HasState(0, AttackStrikeStateHash);

        public static bool HasDeadState(Animator animator)
            => animator != null && animator.HasState(0, DeadStateHash);

        /// <summary>
        /// lastApplied is keyed per Animator and is both read and written here, so one dictionary
        /// can serve many visuals; callers must pass the same dictionary every frame or the edge
        /// detection restarts clips.
        /// </summary>
        public static void Apply(
            Animator animator,
            WarlockCastingVisualState state,
            bool idle,
            System.Collections.Generic.Dictionary<Animator, WarlockCastingVisualState> lastApplied,
            bool restartHurt = false,
            WarlockAttackTransition? attack = null)
        {
            // Checked before the dictionary lookup, so the recorded state is Ready, and a later
            // real Ready request is then a no-op instead of a second crossfade.
            if (state == WarlockCastingVisualState.AttackWindup
                || state == WarlockCastingVisualState.AttackStrike)
            {
                // An authored controller without the attack states (hand rebuilt before the
                // attack art was wired, or built from a preview DB with none built) now falls
                // back to the plain locomotion clip instead of freezing on Ready for the whole
                // strike window.
                if (!HasAttackStates(animator))
                {
                    state = WarlockCastingVisualState.Ready;
                }
            }

            // A null attack uses the nominal timings for windup, strike and recover.
            var transition = attack ?? WarlockAttackTransition.Nominal;
            var hadPrevious = lastApplied.TryGetValue(animator, out var last);

            // Hurt is deliberately NOT a transition-edge state: a second
            // separated hit before the first flash clears would otherwise
            // resolve to identical state and keep the clip on its first play.
            // restartHurt (true only for the new full flash) plays the clip
            // from 0 again.
            if (restartHurt
                && hadPrevious
                && last == WarlockCastingVisualState.Hurt
                && state == WarlockCastingVisualState.Hurt)
            {
                // Returns even without a Hurt state, so the recorded state stays Hurt and nothing
                // else is driven this call.
                if (animator.HasState(0, HurtStateHash))
                {
                    animator.Play(HurtStateHash, 0, 0f);
                }

                return;
            }

            // Re-applying the same resolved state every frame would restart a
            // still-playing clip and freeze it on frame 0 (Hurt). Only act when the
            // resolved state actually changes -- the first frame (nothing recorded yet)
            // always passes, because it has to settle into the state before any later
            // frame can rely on nothing changing it.
            if (hadPrevious && last == state)
            {
                return;
            }

            // Normalized time 1 lands on the clip's last frame, so a fresh corpse never plays the
            // fall.
            if (!hadPrevious && state == WarlockCastingVisualState.Dead)
            {
                // The salvage / corpse path builds a FRESH instance directly in Dead. Leaving
                // the entry state unset froze it on the animator's default (a stale Ready
                // pose); this drives straight to the controller's authored terminal prone pose.
                lastApplied[animator] = state;
                if (animator.HasState(0, DeadStateHash))
                {
                    animator.Play(DeadStateHash, 0, 1f);
                }

                return;
            }

            if (!hadPrevious && state == WarlockCastingVisualState.None)
            {
                // A rebuilt-in-None entry gets nothing driven: the animator boots in the
                // controller's entry state.
                lastApplied[animator] = state;
                return;
            }

            // Recorded before the switch, so a state whose clip is missing still counts as applied
            // and is not retried every frame.
            lastApplied[animator] = state;

            switch (state)
            {
                case WarlockCastingVisualState.CastHold:
                    if (!animator.HasState(0, CastHoldStateHash))
                    {
                        LeaveExplicitState(animator, idle, hadPrevious, last);
                        break;
                    }

                    animator.CrossFadeInFixedTime("CastHold", 0.12f);
                    break;

                case WarlockCastingVisualState.CastRelease:
                    if (!animator.HasState(0, CastHoldStateHash))
                    {
                        LeaveExplicitState(animator, idle, hadPrevious, last);
                        break;
                    }

                    // A separate clip so a later richer art pass can give the
                    // release its own animation.
                    animator.CrossFadeInFixedTime("CastRelease", 0.08f);
                    break;

                // Following CastHold or CastRelease nothing is driven, which leaves the held clip
                // as it is; the state is still recorded.
                case WarlockCastingVisualState.InterruptHold:
                    // Only meaningful right after a held cast -- falls back to
                    // plain CastHold otherwise (no prior hold to "cut").
                    if (!hadPrevious
                        || (last != WarlockCastingVisualState.CastHold
                            && last != WarlockCastingVisualState.CastRelease))
                    {
                        if (!animator.HasState(0, CastHoldStateHash))
                        {
                            LeaveExplicitState(animator, idle, hadPrevious, last);
                            break;
                        }

                        animator.CrossFadeInFixedTime("CastHold", 0.12f);
                    }

                    break;

                case WarlockCastingVisualState.Ready:
                    if (!animator.HasState(0, ReadyStateHash))
                    {
                        LeaveExplicitState(animator, idle, hadPrevious, last);
                        break;
                    }

                    // Coming off an attack, blend back over the transition's
                    // recover time instead of the default 0.12s.
                    var fromAttack = hadPrevious
                        && (last == WarlockCastingVisualState.AttackStrike
                            || last == WarlockCastingVisualState.AttackWindup);
                    // Recover time applies only when the previous recorded state was an attack
                    // state; any other source uses 0.12s.
                    animator.CrossFadeInFixedTime("Ready", fromAttack ? transition.RecoverSeconds : 0.12f);
                    break;

                case WarlockCastingVisualState.AttackWindup:
                    animator.CrossFadeInFixedTime("AttackWindup", transition.WindupSeconds);
                    break;

                case WarlockCastingVisualState.AttackStrike:
                    // The clip opens at the strike's start fraction and plays at a
                    // rate that reaches its end after StrikeSeconds.
                    var startFraction = transition.StrikeStartFraction;
                    // Worked numbers: start fraction 0.4 and StrikeSeconds 0.3 give rate 0.6 / 0.3
                    // = 2 per second, and the 0.2s offset puts the clip at fraction 0.4. The
                    // 0.005s floor keeps a zero or negative StrikeSeconds from dividing by zero.
                    var strikeRate = (1f - startFraction) / Mathf.Max(transition.StrikeSeconds, 0.005f);
                    animator.SetFloat(AttackStrikeSpeedHash, strikeRate);
                    // The last argument is a fixed-time offset in seconds, so start fraction
                    // divided by rate converts the fraction into time at the new speed.
                    animator.CrossFadeInFixedTime(
                        "AttackStrike",
                        StrikeEntryCrossfadeSeconds,
                        0,
                        startFraction / strikeRate);
                    break;

                case WarlockCastingVisualState.Hurt:
                    if (!animator.HasState(0, HurtStateHash))
                    {
                        break;
                    }

                    // Crossfades into this clip's own hit recoil. A controller built before the
                    // Hurt state existed (never rebuilt in the editor) just stays put.
                    animator.CrossFadeInFixedTime("Hurt", 0.05f);
                    break;

                case WarlockCastingVisualState.Dead:
                    if (!animator.HasState(0, DeadStateHash))
                    {
                        break;
                    }

                    // Play from normalized time 0 on entry so a body that dies mid-locomotion
                    // never inherits a half-reached pose.
                    animator.Play(DeadStateHash, 0, 0f);
                    break;

                case WarlockCastingVisualState.None:
                    // A controller with none of the driven states is left alone rather than told
                    // to play Idle or Walk.
                    if (!animator.HasState(0, CastHoldStateHash)
                        && !animator.HasState(0, ReadyStateHash)
                        && !animator.HasState(0, HurtStateHash)
                        && !animator.HasState(0, DeadStateHash)
                        && !HasAttackStates(animator))
                    {
                        break;
                    }

                    // Leaving Dead snaps without a blend, so the locomotion clip is never
                    // layered over the prone pose.
                    animator.CrossFadeInFixedTime(
                        idle ? "Idle" : "Walk", hadPrevious && last == WarlockCastingVisualState.Dead ? 0f : 0.12f);
                    break;
            }
        }

        /// <summary>
        /// Called when the requested state has no clip in this controller: returns to
        /// locomotion, but only if the previously applied state actually had a clip playing.
        /// </summary>
        private static void LeaveExplicitState(
            Animator animator,
            bool idle,
            bool hadPrevious,
            WarlockCastingVisualState last)
        {
            // Nothing was applied before, so there is no explicit clip to leave.
            if (!hadPrevious)
            {
                return;
            }

            // Exits only if the last state really had a clip; otherwise the animator is already on
            // locomotion or the entry state and a crossfade would restart it.
            bool canExit;
            switch (last)
            {
                case WarlockCastingVisualState.Hurt:
                    canExit = animator.HasState(0, HurtStateHash);
                    break;
                case WarlockCastingVisualState.Ready:
                    canExit = animator.HasState(0, ReadyStateHash);
                    break;
                case WarlockCastingVisualState.CastHold:
                case WarlockCastingVisualState.CastRelease:
                case WarlockCastingVisualState.InterruptHold:
                    canExit = animator.HasState(0, CastHoldStateHash);
                    break;
                case WarlockCastingVisualState.Dead:
                    canExit = animator.HasState(0, DeadStateHash);
                    break;
                case WarlockCastingVisualState.AttackWindup:
                case WarlockCastingVisualState.AttackStrike:
                    canExit = HasAttackStates(animator);
                    break;
                default:
                    canExit = false;
                    break;
            }

            if (!canExit)
            {
                return;
            }

            // Off a corpse: a crossfade in would layer a locomotion pose over the
            // terminal Dead clip, breaking the lie pose.
            animator.CrossFadeInFixedTime(idle ? "Idle" : "Walk", last == WarlockCastingVisualState.Dead ? 0f : 0.12f);
        }
    }
}
