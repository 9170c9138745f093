namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Retention policy for the stone casing, a pure state machine with no
    /// Unity types: the shell stays while its stone status is active, fades
    /// when that status expires normally, and shatters only when the status
    /// is broken by damage.
    /// </summary>
    public sealed class StoneCasingLifecycle
    {
        public CasingState State { get; private set; }

        /// <summary>
        /// A StatusAppliedEvent: stone just reached a target presentation, so
        /// there is a shell to show. Returns true when a shatter still playing
        /// was orphaned by this re-application.
        /// </summary>
        public bool OnStatusApplied()
        {
            // A shell still fading can go back to full presence; only one in
            // its Shattering state leaves an orphaned shatter behind.
            bool orphanedShatter = State == CasingState.Shattering;
            // Each orphan is counted, so several re-applications during shatters each wait for
            // their own OnOrphanShatterFinished.
            if (orphanedShatter) OrphanShatterCount++;
            State = CasingState.Active;
            return orphanedShatter;
        }

        /// <summary>
        /// A StatusExpiredEvent: the target's last stone status left.
        /// <paramref name="brokenByHit"/> is true only when the status was
        /// broken by damage.
        /// </summary>
        public void OnStatusExpired(bool brokenByHit)
            => State = brokenByHit ? CasingState.Shattering : CasingState.FadingOut;

        /// <summary>
        /// How many shatters were orphaned by a re-application (see
        /// <see cref="OnStatusApplied"/>) and have not yet finished.
        /// </summary>
        public int OrphanShatterCount { get; private set; }

        /// <summary>
        /// One orphaned shatter finished playing.
        /// </summary>
        public void OnOrphanShatterFinished()
        {
            // The counter never drops below zero, even if finish calls outnumber orphans.
            if (OrphanShatterCount > 0) OrphanShatterCount--;
        }

        public enum CasingState
        {
            Active,         // stone status running
            FadingOut,      // status expired normally (petrify end): everything dissolves downward
            Shattering,     // status broken by a hit: the bronze + glass splinter-shatter
        }
    }
}
