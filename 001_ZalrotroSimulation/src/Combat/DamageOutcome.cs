namespace Zalrotro.Simulation.Combat
{
    /// <summary>Outcome of a damage resolution: blocked (miss, 0 damage) vs. hit (applied amount, possibly redirected).</summary>
    internal readonly struct DamageOutcome
    {
        public readonly bool Blocked;
        public readonly Entity ActualTarget;   // differs from the original target if a redirect resolved.
        /// <summary>
        /// For a hit this is the amount subtracted before clamping, which can exceed the HP
        /// actually lost.
        /// </summary>
        public readonly int AppliedDamage;     // the damage subtracted after mark and shield.
        public readonly bool WentThroughRedirect;

        private DamageOutcome(bool blocked, Entity actualTarget, int appliedDamage, bool wentThroughRedirect)
        {
            Blocked = blocked;
            ActualTarget = actualTarget;
            AppliedDamage = appliedDamage;
            WentThroughRedirect = wentThroughRedirect;
        }

        /// <summary>
        /// A miss reports the original target, 0 damage and no redirect.
        /// </summary>
        public static DamageOutcome Miss(Entity originalTarget) => new DamageOutcome(true, originalTarget, 0, false);
        public static DamageOutcome Hit(Entity actualTarget, int appliedDamage, bool wentThroughRedirect)
            => new DamageOutcome(false, actualTarget, appliedDamage, wentThroughRedirect);
    }
}
