/*
 * Decides how each skill's cast is shown: as a timed cast circle or as an instant flash, and which
 * element colours the circle. An explicit CastKind wins; otherwise the "castCircle" template means
 * "timed". Flash ids are every sheet id not in the circle list, so together the two lists cover
 * the sheet without overlap.
 */
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public static class VfxCastVisibility
    {
        public static string EffectiveCastKind(VfxSheetEntry entry) =>
            entry.CastKind ?? (entry.Templates.Contains("castCircle") ? "timed" : "instant");

        /// <summary>
        /// Only "timed" counts, so any other explicit CastKind string lands in the flash list.
        /// </summary>
        public static List<string> CastCircleSkillIds(VfxSheet sheet)
        {
            return sheet.Skills.Values
                .Where(e => EffectiveCastKind(e) == "timed")
                .Select(e => e.Id)
                .OrderBy(id => id, System.StringComparer.Ordinal)
                .ToList();
        }

        public static List<string> CastFlashSkillIds(VfxSheet sheet)
        {
            var circleIds = new HashSet<string>(CastCircleSkillIds(sheet));

            return sheet.Skills.Values
                .Where(e => !circleIds.Contains(e.Id))
                .Select(e => e.Id)
                .OrderBy(id => id, System.StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Keyed on the template, not on EffectiveCastKind. A "castCircle" entry whose CastKind is
        /// "instant" still gets an element here, and a timed entry without the template gets none.
        /// Values are stored as they are, without defaulting.
        /// </summary>
        public static Dictionary<string, string> CastElementBySkillId(VfxSheet sheet)
        {
            var map = new Dictionary<string, string>();
            foreach (var entry in sheet.Skills.Values)
            {
                if (entry.Templates.Contains("castCircle"))
                    map[entry.Id] = entry.CastElement;
            }

            return map;
        }

        public static List<SkillElementEntry> CastElementPairs(VfxSheet sheet) =>
            VfxSkillElementPairs.FromDictionary(CastElementBySkillId(sheet));
    }
}
