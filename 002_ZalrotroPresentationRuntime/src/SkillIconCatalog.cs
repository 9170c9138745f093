/*
 * Builds the Resources path for a skill's icon sprite.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Loads a skill's icon sprite from Resources.</summary>
    public static class SkillIconCatalog
    {
        /// <summary>
        /// A null or empty class or skill id yields null without touching Resources.
        /// </summary>
        public static Sprite Load(string classId, string skillId) =>
            string.IsNullOrEmpty(classId) || string.IsNullOrEmpty(skillId)
                ? null
                : Resources.Load<Sprite>("SkillIcons/" + classId + "/" + skillId);
    }
}
