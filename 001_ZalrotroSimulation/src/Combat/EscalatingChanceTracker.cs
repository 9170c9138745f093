/*
 * Tracks, for each skill, caster and target, how many consecutive misses an escalating-chance
 * skill has had and when it was last tried, so each roll reads the matching step of the chance
 * ladder. RollAndAdvance reads the current streak through AttemptsFor, rolls against
 * EscalatingChanceLadder, then writes back a reset or incremented count with the new time. A
 * streak lapses once the decay gap passes between attempts. AppendLatentState writes the stored
 * entries out as sorted text.
 */
namespace Zalrotro.Simulation.Combat
{
    using System;
    using System.Collections.Generic;

    internal sealed class EscalatingChanceTracker
    {
        private readonly Dictionary<Key, Entry> _entriesByKey = new();

        public int AttemptsFor(string skillId, EntityId casterId, EntityId targetId, double elapsedSeconds, double decayGapSeconds)
        {
            var key = new Key(skillId, casterId, targetId);
            if (!_entriesByKey.TryGetValue(key, out Entry entry))
            {
                // A pair that has never rolled starts at the first ladder step.
                return 0;
            }

            // A decayGapSeconds of zero or less disables lapsing. A lapsed entry stays stored and
            // only the count read here drops to 0; the next RollAndAdvance overwrites it.
            if (decayGapSeconds > 0.0 && elapsedSeconds - entry.LastAttemptElapsedSeconds >= decayGapSeconds)
            {
                return 0;
            }

            return entry.Attempts;
        }

        public bool RollAndAdvance(
            string skillId,
            EntityId casterId,
            EntityId targetId,
            IReadOnlyList<double> ladderPercent,
            double decayGapSeconds,
            double elapsedSeconds,
            double roll01,
            int? resistanceStat = null,
            int? maxStat = null)
        {
            int attempts = AttemptsFor(skillId, casterId, targetId, elapsedSeconds, decayGapSeconds);
            double chancePercent = EscalatingChanceLadder.ChancePercent(ladderPercent, attempts, resistanceStat, maxStat);
            // roll01 is compared as a percentage: a roll of 0.42 hits against a 50% chance but
            // misses against 40%, and a 0% chance never hits.
            bool hit = roll01 * 100.0 < chancePercent;

            var key = new Key(skillId, casterId, targetId);
            // A hit clears the streak to 0 and a miss adds one. Both stamp the time, so the decay
            // gap is measured from the latest attempt.
            _entriesByKey[key] = new Entry(hit ? 0 : attempts + 1, elapsedSeconds);
            return hit;
        }

        public void Reset(string skillId, EntityId casterId, EntityId targetId)
        {
            _entriesByKey.Remove(new Key(skillId, casterId, targetId));
        }

        public void Clear()
        {
            _entriesByKey.Clear();
        }

        /// <summary>
        /// One line per tracked skill/caster/target, sorted so the dump does not depend on
        /// dictionary order.
        /// </summary>
        public void AppendLatentState(List<string> lines)
        {
            var entries = new List<string>(_entriesByKey.Count);
            foreach (KeyValuePair<Key, Entry> pair in _entriesByKey)
            {
                // The "R" format with the invariant culture makes the time round-trip exactly and
                // read the same under any locale.
                entries.Add("escalating " + pair.Key.Describe() + " attempts=" + pair.Value.Attempts
                    + " last=" + pair.Value.LastAttemptElapsedSeconds.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }

            entries.Sort(StringComparer.Ordinal);
            lines.AddRange(entries);
        }

        private readonly struct Key : IEquatable<Key>
        {
            private readonly string _skillId;
            private readonly EntityId _casterId;
            private readonly EntityId _targetId;

            public Key(string skillId, EntityId casterId, EntityId targetId)
            {
                _skillId = skillId;
                _casterId = casterId;
                _targetId = targetId;
            }

            public string Describe()
            {
                return _skillId + ' ' + _casterId.Value + ' ' + _targetId.Value;
            }

            public bool Equals(Key other)
            {
                // Skill ids compare by ordinal string equality, and a null skill id matches only
                // another null.
                return _skillId == other._skillId && _casterId.Equals(other._casterId) && _targetId.Equals(other._targetId);
            }

            public override bool Equals(object obj)
            {
                return obj is Key other && Equals(other);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;
                    hash = (hash * 31) + (_skillId?.GetHashCode() ?? 0);
                    hash = (hash * 31) + _casterId.GetHashCode();
                    hash = (hash * 31) + _targetId.GetHashCode();
                    return hash;
                }
            }
        }

        private readonly struct Entry
        {
            public readonly int Attempts;
            public readonly double LastAttemptElapsedSeconds;

            public Entry(int attempts, double lastAttemptElapsedSeconds)
            {
                Attempts = attempts;
                LastAttemptElapsedSeconds = lastAttemptElapsedSeconds;
            }
        }
    }
}
