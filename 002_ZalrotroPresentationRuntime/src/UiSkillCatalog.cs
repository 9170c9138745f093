/*
 * Maps skill and status ids to the categories the UI uses for styling: a skill kind with its style
 * class suffix, buff versus debuff polarity, hard crowd control, and neutral statuses. All lookups
 * go through static, read-only tables. A null id is treated as an empty string, so it matches no
 * entry.
 */
using System;
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime
{
    public static class UiSkillCatalog
    {
        /// <summary>
        /// Keys match with ordinal, case-sensitive comparison, so "IceField" does not match
        /// "iceField".
        /// </summary>
        private static readonly Dictionary<string, SkillKind> s_skillKinds = new Dictionary<string, SkillKind>(StringComparer.Ordinal)
        {
            ["iceField"] = SkillKind.Control,
            ["frostlock"] = SkillKind.Control,
            ["overcharge"] = SkillKind.Support,
            ["starfall"] = SkillKind.Attack,
            ["mudsnare"] = SkillKind.Control,
            ["barrier"] = SkillKind.Support,
            ["unweave"] = SkillKind.Support,
            ["truesight"] = SkillKind.Support,
            ["unearth"] = SkillKind.Attack,
            ["stillwater"] = SkillKind.Attack,
            ["steamVent"] = SkillKind.Attack,
            ["cinderLoomPlant"] = SkillKind.Attack,
            ["cinderLoomIgnite"] = SkillKind.Attack,
            ["nullGround"] = SkillKind.Support,
            ["gravityAnchor"] = SkillKind.Control,
            ["decoherence"] = SkillKind.Support,
            ["silencingWord"] = SkillKind.Control,
            ["fossilize"] = SkillKind.Control,
            ["manaSwap"] = SkillKind.Support,
            ["manaBurn"] = SkillKind.Attack,
            ["heal"] = SkillKind.Support,
            ["deliverance"] = SkillKind.Support,
            ["sanctifiedShield"] = SkillKind.Support,
            ["halo"] = SkillKind.Support,
            ["divineHaste"] = SkillKind.Support,
            ["blessedArms"] = SkillKind.Support,
            ["quickeningRite"] = SkillKind.Support,
            ["doublePenance"] = SkillKind.Control,
            ["weightOfSin"] = SkillKind.Control,
            ["canticle"] = SkillKind.Support,
            ["requiem"] = SkillKind.Control,
            ["windwall"] = SkillKind.Support,
            ["cover"] = SkillKind.Support,
            ["shieldWall"] = SkillKind.Support,
            ["mirrorShield"] = SkillKind.Support,
            ["shieldBlock"] = SkillKind.Support,
            ["berserk"] = SkillKind.Support,
            ["sweepingBlow"] = SkillKind.Attack,
            ["parry"] = SkillKind.Support,
            ["sharpen"] = SkillKind.Support,
            ["flurry"] = SkillKind.Support,
            ["trashTalk"] = SkillKind.Control,
            ["ironWill"] = SkillKind.Support,
            ["gatherSpirit"] = SkillKind.Support,
            ["spiritConvergence"] = SkillKind.Support,
            ["spiritShatter"] = SkillKind.Control,
            ["awakening"] = SkillKind.Support,
            ["flash"] = SkillKind.Support,
            ["nirvanasJudgment"] = SkillKind.Attack,
        };

        /// <summary>
        /// Any status id not listed here counts as a debuff in PolarityOf.
        /// </summary>
        private static readonly HashSet<string> s_buffStatuses = new HashSet<string>(StringComparer.Ordinal)
        {
            "overcharge", "speedBuffTestOnly", "berserk", "halo", "blessedArms",
            "sanctifiedShield", "quickeningRite", "divineHaste", "canticle", "cover",
            "shieldBlock", "shieldWall", "parry", "mirrorShield", "sharpen",
            "flurry", "ironWill", "spirits", "awakening"
        };

        /// <summary>
        /// Both sets use the default string comparer, which compares ordinally and
        /// case-sensitively.
        /// </summary>
        private static readonly HashSet<string> s_hardCc = new HashSet<string> { "stun", "freeze", "stone", "stonePetrifying", "rooted" };
        private static readonly HashSet<string> s_neutral = new HashSet<string> { "revealed", "performing" };

        /// <summary>
        /// An unknown or null id falls back to Support. Use HasKind to tell a listed Support skill
        /// from an unlisted one.
        /// </summary>
        public static SkillKind KindOf(string skillId) => s_skillKinds.TryGetValue(skillId ?? "", out var k) ? k : SkillKind.Support;

        public static bool HasKind(string skillId) => s_skillKinds.ContainsKey(skillId ?? "");

        /// <summary>
        /// Support and any other value map to "sup".
        /// </summary>
        public static string KindClass(SkillKind kind) => kind switch
        {
            SkillKind.Control => "cc",
            SkillKind.Attack => "atk",
            _ => "sup"
        };

        /// <summary>
        /// This does not consult the neutral set, so "revealed" reports Debuff here.
        /// IsNeutralStatus answers that separately.
        /// </summary>
        public static StatusPolarity PolarityOf(string statusId) => s_buffStatuses.Contains(statusId ?? "") ? StatusPolarity.Buff : StatusPolarity.Debuff;

        public static bool IsHardCc(string statusId) => s_hardCc.Contains(statusId ?? "");

        public static bool IsNeutralStatus(string statusId) => s_neutral.Contains(statusId ?? "");

        /// <summary>
        /// These ids match entries in the hard-crowd-control set and the buff set above.
        /// </summary>
        public static string FrozenStatusId => "freeze";
        public static string StoneStatusId => "stone";
        public static string SpiritsStatusId => "spirits";

        /// <summary>
        /// Yields every id in the kind table; the order is not guaranteed.
        /// </summary>
        public static IEnumerable<string> KnownSkillIds => s_skillKinds.Keys;
    }
}
