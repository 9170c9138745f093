using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// What the player’s own chip says and how it is tinted — split out of the
    /// Unity body so it can be tested without a scene.
    /// </summary>
    public static class CastChipText
    {
        /// <summary>
        /// <paramref name="castingSkillId"/> wins over <paramref name="armedSkillId"/>.
        /// <para/>
        /// The two are DISTINCT KEYS, not one key with the word folded in, so
        /// a translation is allowed to order the words however the language
        /// needs.
        /// </summary>
        public static (bool, string, string) For(string armedSkillId, string castingSkillId)
        {
            // A cast in progress is reported before an armed skill, so the chip never says "armed"
            // while something is going off.
            if (!string.IsNullOrEmpty(castingSkillId))
                return (true, Loc.T("hud.cast.casting",
                        ("skill", CastOverheadLabel.TextFor(castingSkillId))),
                    CastOverheadLabel.KindClassFor(castingSkillId));
            if (!string.IsNullOrEmpty(armedSkillId))
                return (true, Loc.T("hud.cast.armed", ("skill", CastOverheadLabel.TextFor(armedSkillId))),
                    CastOverheadLabel.KindClassFor(armedSkillId));
            // Nothing armed or casting gives (false, "", ""), and the chip is hidden.
            return (false, "", "");
        }
    }
}
