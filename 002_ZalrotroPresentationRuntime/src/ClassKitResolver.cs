/*
 * Answers questions about class loadouts by scanning the design data: which class owns a held-item
 * ID, that class's skills, rig ID and skill-key row length, and which held-item names a skill
 * needs. Each held-item lookup walks every class and its HeldItems in dictionary enumeration order
 * and stops at the first match. An ID listed under two classes therefore resolves to whichever
 * class enumerates first. Missing dictionaries and null, empty or unknown IDs give null, an empty
 * list, zero or "warlock".
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime
{
    public static class ClassKitResolver
    {
        /// <summary>
        /// Builds a " / "-joined caption of the held items a skill allows, narrowed to the caster's
        /// own class when a class owns the caster's held item. Example: the allowed IDs are a, b
        /// and c, the caster holds b, and b's class owns a and b, so the result is "A / B" in
        /// display names. With no caster item, all three are listed. Returns null for an unknown or
        /// ungated skill.
        /// </summary>
        public static string NeededHeldItemNames(IReadOnlyDictionary<string, SkillDefinition> skills, IReadOnlyDictionary<string, ClassDefinition> classes, string skillId, string? casterHeldItemId = null)
        {
            if (skills is null || skillId is null || !skills.TryGetValue(skillId, out SkillDefinition s) || s.AllowedHeldItemIds is null) return null;
            // Null means no narrowing: either the caster has no item, or no class owns that item.
            HashSet<string> own = OwnClassHeldItemIds(classes, casterHeldItemId);
            var names = new List<string>();
            // An ID that no class lists, or whose display name is null, is shown as the raw ID.
            foreach (string id in s.AllowedHeldItemIds)
                if (own is null || own.Contains(id)) names.Add(HeldItemDisplayName(classes, id) ?? id);
            // An empty result becomes null rather than an empty string.
            return names.Count == 0 ? null : string.Join(" / ", names);
        }

        /// <summary>
        /// Returns the whole held-item ID set of the first class whose loadout contains the ID. A
        /// fresh set is built for each class scanned.
        /// </summary>
        private static HashSet<string> OwnClassHeldItemIds(IReadOnlyDictionary<string, ClassDefinition> classes, string? heldItemId)
        {
            if (classes is null || string.IsNullOrEmpty(heldItemId)) return null;
            foreach (ClassDefinition def in classes.Values)
            {
                var ids = new HashSet<string>();
                foreach (HeldItemDefinition item in def.HeldItems) ids.Add(item.Id);
                if (ids.Contains(heldItemId)) return ids;
            }
            return null;
        }

        /// <summary>
        /// Returns the display name from the first class entry whose held item matches the ID. Null
        /// if no class lists the ID.
        /// </summary>
        public static string HeldItemDisplayName(IReadOnlyDictionary<string, ClassDefinition> classes, string? heldItemId)
        {
            if (classes is null || string.IsNullOrEmpty(heldItemId)) return null;
            foreach (ClassDefinition def in classes.Values)
                foreach (HeldItemDefinition item in def.HeldItems)
                    if (item.Id == heldItemId) return item.DisplayName;
            return null;
        }

        /// <summary>The caption naming the held item: its display name when any skill of the class
        /// that owns it is gated on <see cref="SkillDefinition.AllowedHeldItemIds"/>; null otherwise.</summary>
        public static string HeldItemLabelFor(IReadOnlyDictionary<string, ClassDefinition> classes, IReadOnlyDictionary<string, SkillDefinition> skills, string? heldItemId)
        {
            if (skills is null) return null;
            // Empty for a null, empty or unowned ID, which leaves gated false so the label is
            // null.
            IReadOnlyList<string> ownSkillIds = SkillIdsOfOwnClass(classes, heldItemId);
            bool gated = false;
            foreach (string skillId in ownSkillIds)
                if (skills.TryGetValue(skillId, out SkillDefinition s) && s.AllowedHeldItemIds is not null) { gated = true; break; }
            if (!gated) return null;
            return HeldItemDisplayName(classes, heldItemId);
        }

        /// <summary>The rig ID of the given class, or "warlock" for a missing or unknown class.</summary>
        public static string RigIdOf(IReadOnlyDictionary<string, ClassDefinition> classes, string classId)
        {
            return classes is not null && classId is not null && classes.TryGetValue(classId, out ClassDefinition def) ? def.RigId : "warlock";
        }

        /// <summary>The skill list of whichever class's own loadout contains this held-item ID.
        /// Empty for a null or unknown ID.</summary>
        public static IReadOnlyList<string> SkillIdsOfOwnClass(IReadOnlyDictionary<string, ClassDefinition> classes, string? currentHeldItemId)
        {
            if (classes is null || string.IsNullOrEmpty(currentHeldItemId)) return Array.Empty<string>();
            foreach (ClassDefinition def in classes.Values)
            {
                bool owns = false;
                // The |= keeps scanning the rest of the loadout after a match. The result is the
                // same as breaking early.
                foreach (HeldItemDefinition item in def.HeldItems) owns |= item.Id == currentHeldItemId;
                if (owns) return def.SkillIds;
            }
            return Array.Empty<string>();
        }

        public static ClassDefinition ClassOfHeldItem(IReadOnlyDictionary<string, ClassDefinition> classes, string? heldItemId)
        {
            if (classes is null || string.IsNullOrEmpty(heldItemId)) return null;
            foreach (ClassDefinition def in classes.Values)
                foreach (HeldItemDefinition item in def.HeldItems)
                    if (item.Id == heldItemId) return def;
            return null;
        }

        public static int MaxRowLength(IReadOnlyDictionary<string, ClassDefinition> classes, IReadOnlyDictionary<string, SkillDefinition> skills, string classId)
        {
            // Delegates to SkillKeyLayout with the resolved class definition.
            return classes is not null && classId is not null && classes.TryGetValue(classId, out ClassDefinition def) ? SkillKeyLayout.MaxRowLength(def, skills) : 0;
        }

        /// <summary>
        /// Uses the same scan as ClassOfHeldItem but returns the dictionary key under which the
        /// owning class is stored.
        /// </summary>
        public static string ClassIdOfOwn(IReadOnlyDictionary<string, ClassDefinition> classes, string currentHeldItemId)
        {
            if (classes is null || string.IsNullOrEmpty(currentHeldItemId)) return null;
            foreach (KeyValuePair<string, ClassDefinition> pair in classes)
                foreach (HeldItemDefinition item in pair.Value.HeldItems)
                    if (item.Id == currentHeldItemId) return pair.Key;
            return null;
        }
    }
}
