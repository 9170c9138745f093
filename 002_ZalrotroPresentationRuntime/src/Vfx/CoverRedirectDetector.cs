using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>A landed redirect: the owner took the hit that <see cref="Attacker"/> aimed at the
    /// warded <see cref="Ally"/>.</summary>
    public readonly struct CoverRedirect
    {
        public readonly EntityId Owner, Ally, Attacker;

        public CoverRedirect(EntityId owner, EntityId ally, EntityId attacker)
        {
            Owner = owner;
            Ally = ally;
            Attacker = attacker;
        }
    }

    /// <summary>
    /// Finds the redirects in a batch. A redirect is a hit on a link owner, except projectile and true
    /// damage, whose attacker's swing or completed cast in the same batch targeted one of that owner's
    /// warded allies.
    /// </summary>
    public static class CoverRedirectDetector
    {
        public static void Find(IReadOnlyList<ISimEvent> batch, CoverLinkMap links, List<CoverRedirect> into)
        {
            // Nothing is added when there are no links; into is appended to, never cleared.
            if (batch == null || links == null || links.Count == 0) return;
            var allies = new List<EntityId>();
            for (int i = 0; i < batch.Count; i++)
            {
                if (!(batch[i] is DamageDealtEvent d)) continue;
                // Reflected (projectile) and debug (true) damage are never treated as redirected.
                if (d.Source == DamageSource.Reflect || d.Source == DamageSource.Debug) continue;
                allies.Clear();
                links.AlliesOf(d.TargetId, allies);
                if (allies.Count == 0) continue;
                // Only the first matching swing or cast in the batch is used, so each damage event
                // yields at most one redirect.
                if (TryFindAlly(batch, d.AttackerId, allies, out var ally))
                    into.Add(new CoverRedirect(d.TargetId, ally, d.AttackerId));
            }
        }

        private static bool TryFindAlly(IReadOnlyList<ISimEvent> batch, EntityId attacker,
                                        List<EntityId> allies, out EntityId ally)
        {
            for (int i = 0; i < batch.Count; i++)
            {
                EntityId struck;
                if (batch[i] is BasicAttackSwingEvent s && s.AttackerId.Equals(attacker))
                    struck = s.TargetId;
                else if (batch[i] is CastCompletedEvent c && !c.Fizzled && c.CasterId.Equals(attacker) && c.TargetId.HasValue)
                    struck = c.TargetId.Value;
                else
                    continue;
                for (int j = 0; j < allies.Count; j++)
                    if (allies[j].Equals(struck)) { ally = struck; return true; }
            }
            ally = default;
            return false;
        }
    }
}
