/*
 * Sorts ground effect skills into four display kinds: fixtures that stay on the ground, one-off
 * bursts, song auras and a storm fixture. Bursts and song auras are fixed id sets. Fixtures are
 * entries with the "groundEffect" template that are neither the blizzard id nor in those sets. The
 * storm list holds only the blizzard id, when the sheet has it. Lists are sorted ordinally.
 */
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Distinguishes persistent ground fixtures, tick bursts, and sound auras.
    /// </summary>
    public static class VfxGroundEffectVisibility
    {
        /// <summary>
        /// Kept out of the ground fixtures even when it has the "groundEffect" template; it is
        /// reported only through StormFixtureSkillIds.
        /// </summary>
        public const string BlizzardSkillId = "iceField";

        private static readonly HashSet<string> BurstSkillIdSet = new HashSet<string>
        {
            "unearth",
            "starfall",
            "unweave"
        };

        private static readonly HashSet<string> SongAuraSkillIdSet = new HashSet<string>
        {
            "canticle",
            "requiem"
        };

        /// <summary>
        /// Example: "starfall" with the "groundEffect" template counts as a burst, not a fixture,
        /// while an unlisted id with that template counts as a fixture.
        /// </summary>
        public static bool IsGroundFixtureSkill(VfxSheetEntry entry) =>
            entry.Templates.Contains("groundEffect") &&
            entry.Id != BlizzardSkillId &&
            !BurstSkillIdSet.Contains(entry.Id) &&
            !SongAuraSkillIdSet.Contains(entry.Id);

        /// <summary>
        /// Membership is by id alone and templates are ignored, so a listed id is a burst whatever
        /// its templates are.
        /// </summary>
        public static bool IsGroundBurstSkill(VfxSheetEntry entry) =>
            BurstSkillIdSet.Contains(entry.Id);

        public static bool IsSongAuraSkill(VfxSheetEntry entry) =>
            SongAuraSkillIdSet.Contains(entry.Id);

        public static List<string> GroundFixtureSkillIds(VfxSheet sheet) =>
            sheet.Skills.Values
                .Where(IsGroundFixtureSkill)
                .Select(e => e.Id)
                .OrderBy(id => id, System.StringComparer.Ordinal)
                .ToList();

        public static List<string> GroundBurstSkillIds(VfxSheet sheet) =>
            sheet.Skills.Values
                .Where(e => IsGroundBurstSkill(e))
                .Select(e => e.Id)
                .OrderBy(id => id, System.StringComparer.Ordinal)
                .ToList();

        public static List<string> SongAuraSkillIds(VfxSheet sheet) =>
            sheet.Skills.Values
                .Where(e => IsSongAuraSkill(e))
                .Select(e => e.Id)
                .OrderBy(id => id, System.StringComparer.Ordinal)
                .ToList();

        /// <summary>
        /// Checks only that the key is present, not the entry's templates. Each call returns a new
        /// list holding zero or one id.
        /// </summary>
        public static List<string> StormFixtureSkillIds(VfxSheet sheet)
        {
            if (!sheet.Skills.ContainsKey(BlizzardSkillId))
                return new List<string>();

            return new List<string> { BlizzardSkillId };
        }
    }
}
