using Zalrotro.Simulation.Events;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The pure lifecycle half of the casing presentation. One per frozen unit,
    /// driven by the caller's own <see cref="StatusAppliedEvent"/>/<see cref="StatusExpiredEvent"/>
    /// subscription. No Unity object model instantiated — the caller owns instantiating the actual
    /// shard-spray/fade/flash GameObjects and reporting finished.
    /// </summary>
    public sealed class FrozenCasingLifecycle
    {
        public enum CasingState
        {
            /// <summary>Freeze applied; no expiry (of either kind) since — the solid casing is up.</summary>
            Frozen,
            /// <summary>A clean timer expiry — the crumble-and-rain-away presentation is in flight.
            /// A new Freeze arriving in this state returns to <see cref="CasingState.Frozen"/> and
            /// counts as an orphan.</summary>
            FadingOut,
            /// <summary>A hit-break expiry — the shard-spray shatter-out presentation is in flight.
            /// A new Freeze arriving in this state returns to <see cref="CasingState.Frozen"/> and
            /// counts as an orphan.</summary>
            Shattering,
        }

        /// <summary>
        /// A new instance starts Frozen, so the first OnStatusApplied on it is never counted as an
        /// orphan.
        /// </summary>
        public CasingState State { get; private set; } = CasingState.Frozen;

        /// <summary>
        /// Orphan accounting only. Increments on every <see cref="OnStatusApplied"/> call that
        /// arrives while the state is not <see cref="CasingState.Frozen"/>; decrements (never below
        /// zero) when an orphan shatter-in presentation reports finished via
        /// <see cref="OnOrphanShatterFinished"/>.
        /// </summary>
        public int OrphanShatterCount { get; private set; }

        /// <summary>Freeze just applied. Always settles to <see cref="CasingState.Frozen"/>.
        /// Returns <c>true</c> (and bumps <see cref="OrphanShatterCount"/>) if the previous state
        /// was <see cref="CasingState.FadingOut"/> or <see cref="CasingState.Shattering"/>.</summary>
        public bool OnStatusApplied()
        {
            // Every state that is not plain Frozen is an orphan.
            bool wasOrphan = State != CasingState.Frozen;
            // A Freeze landing while a fade or shatter is still playing leaves that presentation
            // running, and the count tracks how many are still pending.
            if (wasOrphan)
            {
                OrphanShatterCount++;
            }
            State = CasingState.Frozen;
            return wasOrphan;
        }

        /// <summary>Status expired. <paramref name="brokenByHit"/> distinguishes a hit break
        /// (<see cref="CasingState.Shattering"/>, shard-spray out) from a plain timer expiry
        /// (fade + rain away, <see cref="CasingState.FadingOut"/>).</summary>
        public void OnStatusExpired(bool brokenByHit)
        {
            // Always overwrites the state, whatever it was before. A second expiry replaces the
            // first, so a hit break that follows a timer expiry ends up Shattering.
            State = brokenByHit ? CasingState.Shattering : CasingState.FadingOut;
        }

        /// <summary>An orphan shatter-in presentation (see <see cref="OrphanShatterCount"/>) reported
        /// itself finished — safe to destroy. Called once per <see cref="OnStatusApplied"/>
        /// call that returned <c>true</c>.</summary>
        public void OnOrphanShatterFinished()
        {
            // Extra finished reports are ignored, so the count never goes negative even if a
            // caller reports more often than OnStatusApplied returned true.
            if (OrphanShatterCount > 0)
            {
                OrphanShatterCount--;
            }
        }
    }
}
