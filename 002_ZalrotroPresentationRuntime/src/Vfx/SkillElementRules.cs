/*
 * Converts a skill-to-element map to and from a [Serializable] list of entries, so it can be
 * stored as a list and rebuilt as a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    [Serializable]
    public struct SkillElementEntry
    {
        public string SkillId;
        public string Element;

        public SkillElementEntry(string skillId, string element)
        {
            SkillId = skillId;
            Element = element;
        }
    }

    public static class VfxSkillElementPairs
    {
        /// <summary>
        /// A null map gives an empty list. Entries are sorted by SkillId with ordinal comparison,
        /// so output order does not depend on dictionary order.
        /// </summary>
        public static List<SkillElementEntry> FromDictionary(Dictionary<string, string> dict)
        {
            if (dict == null)
            {
                return new List<SkillElementEntry>();
            }
            return dict
                .Select(kv => new SkillElementEntry(kv.Key, kv.Value))
                .OrderBy(e => e.SkillId, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// A null list gives an empty map. A repeated SkillId keeps the last entry's element.
        /// </summary>
        public static Dictionary<string, string> ToDictionary(List<SkillElementEntry> entries)
        {
            var dict = new Dictionary<string, string>();
            if (entries == null)
            {
                return dict;
            }
            foreach (var entry in entries)
            {
                dict[entry.SkillId] = entry.Element;
            }
            return dict;
        }
    }
}
