
namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The cast bar’s LABEL for a skill: the visible text is
    /// <see cref="TextFor"/>, and the colour class is classification and was
    /// never words.
    /// <para/>
    /// Every function here is PURE — no MonoBehaviour, no scene, no clock.
    /// </summary>
    public static class CastOverheadLabel
    {
        /// <summary>
        /// Visible text for a skill — a PURE mapping to the skill’s short
        /// catalog name, falling back to the skill id when the catalog has
        /// no entry.
        /// <para/>
        /// The key names the SKILL, not the phrase “casting”: the same text
        /// serves the bar on someone who is channelling and on someone who
        /// only holds an armed skill.
        /// </summary>
        public static string TextFor(string skillId)
        {
            // Null or empty ids yield empty text rather than a "skill..short" lookup.
            if (string.IsNullOrEmpty(skillId)) return "";
            // CHECKED LOOKUP, never a throwing read.
            var key = "skill." + skillId + ".short";
            // A missing catalog entry shows the raw skill id instead of throwing.
            return Loc.Contains(key) ? SkillBarView.UnwrapName(Loc.TDyn(key)) : skillId;
        }

        /// <summary>
        /// Which colour a caster’s bar wears: derived from the skill’s kind,
        /// never a label, so a wrong or missing label cannot change which
        /// role a cast reads as.
        /// </summary>
        public static string KindClassFor(string skillId)
        {
            // Colour comes from the skill's kind only, independent of the text lookup above.
            return UiSkillCatalog.KindClass(UiSkillCatalog.KindOf(skillId));
        }
    }
}
