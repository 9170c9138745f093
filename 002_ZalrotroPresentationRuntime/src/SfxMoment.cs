/*
 * Defines the string ids for sound-effect moments and groups them into two internal sets.
 * Membership in those sets tells a skill-layer lifecycle moment from a status-layer one. Heal sits
 * in neither set.
 */
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime {
    /// <summary>Sound-effect moment ids: the skill-layer lifecycle moments
    /// (<see cref="SkillMoments"/>), the status-layer moments (<see cref="StatusMoments"/>)
    /// and <see cref="Heal"/>.</summary>
    public static class SfxMoment {
        // Skill-layer lifecycle moments.
        public const string CastStart = "castStart";
        public const string CastLoop = "castLoop";
        public const string Release = "release";
        public const string Telegraph = "telegraph";
        public const string Impact = "impact";
        public const string EffectLoop = "effectLoop";
        public const string Expire = "expire";
        public const string Fizzle = "fizzle";
        public const string Interrupt = "interrupt";
        public const string Collision = "collision";

        // The set of skill-layer moments.
        internal static readonly HashSet<string> SkillMoments = new HashSet<string> {
            CastStart, CastLoop, Release, Telegraph, Impact, EffectLoop, Expire, Fizzle, Interrupt, Collision,
        };
        /// <summary>
        /// Status-layer ids. Expired ("expired") differs from the skill-layer Expire ("expire"), so
        /// the two sets share no id.
        /// </summary>
        public const string Applied = "applied";
        public const string Broken = "broken";
        public const string Consumed = "consumed";
        public const string Dispelled = "dispelled";
        public const string Expired = "expired";
        internal static readonly HashSet<string> StatusMoments = new HashSet<string> {
            Applied, Broken, Consumed, Dispelled, Expired,
        };
        /// <summary>
        /// Outside both sets, so membership checks against SkillMoments or StatusMoments both
        /// reject it.
        /// </summary>
        public const string Heal = "heal";
    }
}
