using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// A class's key-binding screen: the tabs shown (<see cref="KeyTabLayout"/>) and the action
    /// sets duplicates are checked within (one per held item: its skills plus the general
    /// actions). Built by <see cref="SkillKeyLayout.ForClass"/>.
    /// </summary>
    public sealed class ClassKeyScreenLayout
    {
        public List<KeyTabLayout> Tabs = new List<KeyTabLayout>();
        public List<IReadOnlyList<string>> Sets = new List<IReadOnlyList<string>>();
    }
}
