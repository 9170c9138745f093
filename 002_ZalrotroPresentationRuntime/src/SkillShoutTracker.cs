/*
 * Keeps one short-lived shout per caster from simulation event batches and hands out fading views
 * of them. OnEvents records each non-fizzled completed cast whose skill the caller's predicate
 * accepts, stamped with the caller's clock, and clears everything on a world reset. Collect,
 * called later, reports each live shout with its alpha and drops expired ones. Both methods must
 * be given times on the same timeline, since a shout's age is the difference of the two.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Transient shout labels derived from the existing cast events. Presentation only:
    /// it reads completed instant casts and never participates in simulation or snapshots.</summary>
    public readonly struct SkillShoutView
    {
        public readonly EntityId CasterId;
        public readonly string SkillId;
        public readonly float Alpha;

        public SkillShoutView(EntityId casterId, string skillId, float alpha)
        {
            CasterId = casterId;
            SkillId = skillId;
            Alpha = alpha;
        }
    }

    public sealed class SkillShoutTracker
    {
        public const double DurationSeconds = 1.0;
        public const double FadeSeconds = 0.3;

        /// <summary>
        /// Keyed by caster, so a newer instant cast replaces that caster's earlier shout and
        /// restarts its timer.
        /// </summary>
        private readonly Dictionary<EntityId, (string SkillId, double At)> _shouts =
            new Dictionary<EntityId, (string SkillId, double At)>();
        private readonly List<EntityId> _expired = new List<EntityId>();

        public int Count => _shouts.Count;

        public void OnEvents(IReadOnlyList<ISimEvent> events, Func<string, bool> isInstantSkill,
            double now)
        {
            for (var i = 0; i < events.Count; i++)
            {
                if (events[i] is WorldResetEvent)
                {
                    _shouts.Clear();
                }
                else if (events[i] is CastCompletedEvent cast && !cast.Fizzled &&
                    isInstantSkill(cast.SkillId))
                {
                    _shouts[cast.CasterId] = (cast.SkillId, now);
                }
            }
        }

        public static float AlphaAt(double age)
        {
            if (age >= DurationSeconds)
            {
                return 0f;
            }

            // Full opacity until 0.7 s, then a linear fade: age 0.85 gives (1.0 − 0.85) / 0.3 =
            // 0.5, and from 1.0 on it is 0.
            return age <= DurationSeconds - FadeSeconds
                ? 1f
                : (float)((DurationSeconds - age) / FadeSeconds);
        }

        public void Collect(double now, List<SkillShoutView> into)
        {
            into.Clear();
            _expired.Clear();
            foreach (var pair in _shouts)
            {
                var alpha = AlphaAt(now - pair.Value.At);
                if (alpha <= 0f)
                {
                    _expired.Add(pair.Key);
                    continue;
                }

                into.Add(new SkillShoutView(pair.Key, pair.Value.SkillId, alpha));
            }

            // Removal waits until the enumeration ends, because changing the dictionary inside the
            // foreach would throw.
            for (var i = 0; i < _expired.Count; i++)
            {
                _shouts.Remove(_expired[i]);
            }
        }
    }
}
