/*
 * Maps status ids to a polarity and, separately, to the id of a held item. Lookups return Neither
 * or null for ids the maps lack, and Empty gives a table with no entries.
 */
using System;
using System.Collections.Generic;

namespace Zalrotro.Simulation.DesignData
{
    public sealed class StatusRuleTable
    {
        private readonly IReadOnlyDictionary<string, StatusPolarity> _polarity;
        private readonly IReadOnlyDictionary<string, string> _endsWithoutHeldItem;

        public StatusRuleTable(
            IReadOnlyDictionary<string, StatusPolarity> polarity,
            IReadOnlyDictionary<string, string> endsWithoutHeldItem)
        {
            // Both maps must be non-null; a null map throws ArgumentNullException here rather than
            // on the first lookup.
            _polarity = polarity ?? throw new ArgumentNullException(nameof(polarity));
            _endsWithoutHeldItem = endsWithoutHeldItem ?? throw new ArgumentNullException(nameof(endsWithoutHeldItem));
        }

        /// <summary>
        /// Unknown ids give Neither, so IsBuff and IsDebuff are both false for them.
        /// </summary>
        public StatusPolarity PolarityOf(string statusId) =>
            _polarity.TryGetValue(statusId, out var p) ? p : StatusPolarity.Neither;

        public bool IsBuff(string statusId) => PolarityOf(statusId) == StatusPolarity.Buff;

        public bool IsDebuff(string statusId) => PolarityOf(statusId) == StatusPolarity.Debuff;

        public string HeldItemRequiredBy(string statusId) =>
            _endsWithoutHeldItem.TryGetValue(statusId, out var id) ? id : null;

        /// <summary>
        /// Builds a new list on every read from the polarity keys only, sorted ordinally, so ids
        /// present only in the held-item map are not listed.
        /// </summary>
        public IReadOnlyCollection<string> DeclaredIds
        {
            get
            {
                var ids = new List<string>(_polarity.Keys);
                ids.Sort(StringComparer.Ordinal);
                return ids;
            }
        }

        public static readonly StatusRuleTable Empty = new StatusRuleTable(
            new Dictionary<string, StatusPolarity>(StringComparer.Ordinal),
            new Dictionary<string, string>(StringComparer.Ordinal));
    }
}
