using System;
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Pure resolver of the per-class default keymap and the per-held-item
    /// skill-key tabs. Everything here is a function of class, held-item and
    /// skill data.
    ///
    /// Model: LogicalKit(class) is the ordered list of logical skills
    /// (see <see cref="SkillStages.LogicalKit"/>). For each held item i (default
    /// first, then class order): Row_i = skills allowed by every item,
    /// then the skills allowed by item i in LogicalKit order. The default layout
    /// binds each row's skills to SlotDefaultKeys by position, first-seen skill
    /// wins. The per-item tab shows Shared then the item-exclusive tail.
    /// </summary>
    public static class SkillKeyLayout
    {
        /// <summary>Ordered number-row keys for the default layout.</summary>
        public static IReadOnlyList<string> SlotKeys { get { return SlotDefaultKeys; } }
        private static readonly string[] SlotDefaultKeys =
            { "Alpha1", "Alpha2", "Alpha3", "Alpha4", "Alpha5", "Alpha6", "Alpha7", "Alpha8", "Alpha9", "Alpha0", "Minus", "Equals", "Backspace" };
        /// <summary>
        /// Must equal SlotDefaultKeys.Length; Defaults indexes that array up to this bound.
        /// </summary>
        public const int MaxDefaultKeys = 13;

        /// <summary>General actions appended to every per-item set.</summary>
        public static readonly string[] GeneralActions =
            { "potion.hp", "potion.sp",
              "heldItemSwitch", "ping", "scoreboard" };

        public static bool IsGeneral(string actionId)
        {
            return Array.IndexOf(GeneralActions, actionId) >= 0;
        }

        public static List<string> Shared(ClassDefinition def, IReadOnlyDictionary<string, SkillDefinition> skills)
        {
            var result = new List<string>();
            if (def == null)
            {
                return result;
            }

            foreach (string skillId in SkillStages.LogicalKit(def.SkillIds, skills))
            {
                bool anyItem = true;
                foreach (HeldItemDefinition item in def.HeldItems)
                {
                    // Despite the name, this is an all-items test: one item refusing the skill
                    // drops it from Shared. A class with no held items leaves the flag true, so
                    // every kit skill counts as shared.
                    anyItem &= SkillBarController.ItemAllowsSkill(skills, skillId, item.Id);
                }

                if (anyItem)
                {
                    result.Add(skillId);
                }
            }

            return result;
        }

        public static List<string> Row(ClassDefinition def, string heldItemId, IReadOnlyDictionary<string, SkillDefinition> skills)
        {
            List<string> result = Shared(def, skills);
            if (def == null)
            {
                return result;
            }

            foreach (string skillId in SkillStages.LogicalKit(def.SkillIds, skills))
            {
                // Skips skills already placed by Shared, so Row never lists a skill twice and
                // shared skills stay first.
                if (result.Contains(skillId))
                {
                    continue;
                }

                if (SkillBarController.ItemAllowsSkill(skills, skillId, heldItemId))
                {
                    result.Add(skillId);
                }
            }

            return result;
        }

        /// <summary>Ordered default skill -> key pairs across all item rows (default item first, first-seen skill wins).</summary>
        public static List<KeyValuePair<string, string>> Defaults(ClassDefinition def, IReadOnlyDictionary<string, SkillDefinition> skills)
        {
            var result = new List<KeyValuePair<string, string>>();
            if (def == null)
            {
                return result;
            }

            var seenKeys = new HashSet<string>();
            foreach (string itemId in ItemsDefaultFirst(def))
            {
                List<string> row = Row(def, itemId, skills);
                // Skills past position 13 in a row get no default key. Position i always maps to
                // SlotDefaultKeys[i], so a skill first seen in a later item's row takes that row's
                // slot, which may already be used by another item's skill.
                for (int i = 0; i < row.Count && i < MaxDefaultKeys; i++)
                {
                    // First-seen wins: a skill keeps the key from the earliest row it appears in,
                    // with the default item's row first. Example: shared [A,B], default item adds
                    // C, second item adds D; C gets Alpha3, and D also gets Alpha3 from the second
                    // row.
                    if (seenKeys.Add(row[i]))
                    {
                        result.Add(new KeyValuePair<string, string>(row[i], SlotDefaultKeys[i]));
                    }
                }
            }

            return result;
        }

        /// <summary>One per item: that item's skill row with the general
        /// actions appended after Row(item).</summary>
        public static List<IReadOnlyList<string>> Sets(ClassDefinition def, IReadOnlyDictionary<string, SkillDefinition> skills)
        {
            var result = new List<IReadOnlyList<string>>();
            if (def == null)
            {
                return result;
            }

            // Unlike Tabs, this follows HeldItems order without putting the default first and
            // never collapses, so Sets[i] pairs with HeldItems[i], not Tabs[i].
            foreach (HeldItemDefinition item in def.HeldItems)
            {
                List<string> set = Row(def, item.Id, skills);
                // General actions go after the skills, so skill positions match Row and the
                // general actions follow every item's skills.
                set.AddRange(GeneralActions);
                result.Add(set);
            }

            return result;
        }

        public static List<KeyTabLayout> Tabs(ClassDefinition def, IReadOnlyDictionary<string, SkillDefinition> skills)
        {
            var result = new List<KeyTabLayout>();
            if (def == null)
            {
                return result;
            }

            List<string> shared = Shared(def, skills);
            foreach (string itemId in ItemsDefaultFirst(def))
            {
                var tab = new KeyTabLayout { HeldItemId = itemId, DisplayName = ItemName(def, itemId) };
                tab.Shared.AddRange(shared);
                foreach (string skillId in Row(def, itemId, skills))
                {
                    // Shared is computed once and reused, so the item-only tail is exactly Row
                    // minus its shared prefix.
                    if (!shared.Contains(skillId))
                    {
                        tab.ItemOnly.Add(skillId);
                    }
                }

                result.Add(tab);
            }

            // Collapse: one tab per held item is only worth showing when some item
            // actually differs from every other one. If no tab has an item-only
            // tail, every item produces the identical Row, so a multi-item class
            // shows the same skills regardless of which item is on — multiple tabs
            // here would never switch anything. Keep tab 0 only (default item
            // first, so the default layout is preserved) and drop the name.
            bool anyItemOnly = false;
            foreach (KeyTabLayout tab in result)
            {
                anyItemOnly |= tab.ItemOnly.Count > 0;
            }

            // With zero items the loop never sets the flag, and with a single tab there is nothing
            // to merge, so collapse only applies to two or more tabs with no item-only skills.
            if (!anyItemOnly && result.Count > 1)
            {
                // Tab 0 is the default item when one is set, so the kept tab matches the default
                // layout.
                result.RemoveRange(1, result.Count - 1);
                result[0].DisplayName = null;
            }

            return result;
        }

        public static ClassKeyScreenLayout ForClass(ClassDefinition def, IReadOnlyDictionary<string, SkillDefinition> skills)
        {
            return new ClassKeyScreenLayout { Tabs = Tabs(def, skills), Sets = Sets(def, skills) };
        }

        public static int MaxRowLength(ClassDefinition def, IReadOnlyDictionary<string, SkillDefinition> skills)
        {
            int max = 0;
            if (def != null)
            {
                foreach (HeldItemDefinition item in def.HeldItems)
                {
                    max = Math.Max(max, Row(def, item.Id, skills).Count);
                }
            }

            return max;
        }

        /// <summary>
        /// Item-allowed skills in kit order with no shared prefix, so positions can differ from Row
        /// when shared skills are interleaved.
        /// </summary>
        public static List<string> LegacyRow(ClassDefinition def, string heldItemId, IReadOnlyDictionary<string, SkillDefinition> skills)
        {
            var result = new List<string>();
            if (def == null)
            {
                return result;
            }

            foreach (string skillId in SkillStages.LogicalKit(def.SkillIds, skills))
            {
                if (SkillBarController.ItemAllowsSkill(skills, skillId, heldItemId))
                {
                    result.Add(skillId);
                }
            }

            return result;
        }

        public static List<string> ItemsDefaultFirst(ClassDefinition def)
        {
            var result = new List<string>();
            // Reads def without a null check; callers guard null first. A default id missing from
            // HeldItems still gets a row here.
            if (!string.IsNullOrEmpty(def.DefaultHeldItemId))
            {
                result.Add(def.DefaultHeldItemId);
            }

            foreach (HeldItemDefinition item in def.HeldItems)
            {
                // Skips the default item here so it is listed once.
                if (!result.Contains(item.Id))
                {
                    result.Add(item.Id);
                }
            }

            return result;
        }

        private static string ItemName(ClassDefinition def, string itemId)
        {
            foreach (HeldItemDefinition item in def.HeldItems)
            {
                if (item.Id == itemId)
                {
                    return item.DisplayName;
                }
            }

            // Falls back to the raw id when no item matches, such as a default id absent from
            // HeldItems.
            return itemId;
        }
    }
}
