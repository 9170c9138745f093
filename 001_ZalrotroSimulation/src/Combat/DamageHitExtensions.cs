namespace Zalrotro.Simulation.Combat
{
    internal static class DamageHitExtensions
    {
        /// <summary>The distance a hit counts as: 1 when it is treated as melee, otherwise the Chebyshev distance between attacker and target cells.</summary>
        public static int EffectiveDistance(this in DamageHit hit)
        {
            // Otherwise this is the Chebyshev distance, so diagonal neighbours are at distance 1.
            if (hit.TreatAsMelee) return 1;
            return hit.Attacker.CurrentCell.ChebyshevDistanceTo(hit.Target.CurrentCell);
        }
    }
}
