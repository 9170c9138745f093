/*
 * Sorts VFX sheet entries into buff display categories using their visibility level letters, their
 * template names and a fixed id set, and lists the matching skill ids for each category. Each
 * predicate takes one entry. Each list method filters every entry of a sheet by one predicate and
 * returns the ids sorted ordinally, so the output order does not depend on dictionary order. Sheen
 * overlay is whatever persistent entry remains after link, counter and body tint entries are
 * removed, so adding a template or a body tint id moves an entry out of the sheen list.
 */
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public static class VfxBuffVisibility
    {
        /// <summary>
        /// Ids are matched exactly with the default comparer, and visibility levels are not checked
        /// for these ids.
        /// </summary>
        private static readonly HashSet<string> BodyTintBuffSkillIdSet = new HashSet<string>
        {
            "awakening",
            "berserk"
        };

        public static bool IsPersistentToEveryone(VfxSheetEntry entry) =>
            entry.BuffVisibilityLevels.Contains("A");

        public static bool ShowsInBuffBarWhenSelected(VfxSheetEntry entry) =>
            entry.BuffVisibilityLevels.Contains("C");

        public static bool ShouldShowPersistentAura(VfxSheetEntry entry) =>
            IsPersistentToEveryone(entry);

        /// <summary>
        /// Both conditions must hold, so a "C" entry stays hidden until the viewer has this entity
        /// selected.
        /// </summary>
        public static bool ShouldShowInBuffBar(VfxSheetEntry entry, bool viewerHasThisEntitySelected) =>
            ShowsInBuffBarWhenSelected(entry) && viewerHasThisEntitySelected;

        public static bool IsCastFlashOnly(VfxSheetEntry entry) =>
            entry.BuffVisibilityLevels.Contains("B");

        /// <summary>
        /// Link and counter both require level "A", and an entry with both templates appears in
        /// both lists.
        /// </summary>
        public static bool IsLinkSkill(VfxSheetEntry entry) =>
            IsPersistentToEveryone(entry) && entry.Templates.Contains("linkTether");

        public static bool IsCounterSkill(VfxSheetEntry entry) =>
            IsPersistentToEveryone(entry) && entry.Templates.Contains("counter");

        public static bool IsBodyTintBuffSkill(VfxSheetEntry entry) =>
            BodyTintBuffSkillIdSet.Contains(entry.Id);

        /// <summary>
        /// Example: an "A" entry with the "counter" template is counted as counter, not sheen. An
        /// "A" entry with id "berserk" is counted as body tint, not sheen.
        /// </summary>
        public static bool IsSheenOverlayBuffSkill(VfxSheetEntry entry) =>
            IsPersistentToEveryone(entry) && !IsLinkSkill(entry) && !IsCounterSkill(entry) && !IsBodyTintBuffSkill(entry);

        public static List<string> PersistentBuffSkillIds(VfxSheet sheet)
        {
            // Ordinal sorting compares character codes, so uppercase ids sort before lowercase
            // ones, e.g. "Zeal" before "awakening".
            return sheet.Skills.Values
                .Where(IsPersistentToEveryone)
                .Select(e => e.Id)
                .OrderBy(id => id, System.StringComparer.Ordinal)
                .ToList();
        }

        public static List<string> BuffBarSkillIds(VfxSheet sheet) =>
            sheet.Skills.Values
                .Where(ShowsInBuffBarWhenSelected)
                .Select(e => e.Id)
                .OrderBy(id => id, System.StringComparer.Ordinal)
                .ToList();

        public static List<string> LinkSkillIds(VfxSheet sheet) =>
            sheet.Skills.Values
                .Where(IsLinkSkill)
                .Select(e => e.Id)
                .OrderBy(id => id, System.StringComparer.Ordinal)
                .ToList();

        public static List<string> CounterSkillIds(VfxSheet sheet) =>
            sheet.Skills.Values
                .Where(IsCounterSkill)
                .Select(e => e.Id)
                .OrderBy(id => id, System.StringComparer.Ordinal)
                .ToList();

        public static List<string> BodyTintBuffSkillIds(VfxSheet sheet) =>
            sheet.Skills.Values
                .Where(IsBodyTintBuffSkill)
                .Select(e => e.Id)
                .OrderBy(id => id, System.StringComparer.Ordinal)
                .ToList();

        public static List<string> SheenOverlayBuffSkillIds(VfxSheet sheet) =>
            sheet.Skills.Values
                .Where(IsSheenOverlayBuffSkill)
                .Select(e => e.Id)
                .OrderBy(id => id, System.StringComparer.Ordinal)
                .ToList();
    }
}
