using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One row in the Skills tab's slot preview as pure data.
    /// </summary>
    public readonly struct PrepSkillRow
    {
        /// <summary>The row's inspect key.</summary>
        public readonly string Key;
        /// <summary>
        /// Display name shown on the row.
        /// </summary>
        public readonly string Name;
        /// <summary>The row's cost reading.</summary>
        public readonly string Sp;
        /// <summary>The row's description text.</summary>
        public readonly string Desc;
        /// <summary>The row's kind-color style class.</summary>
        public readonly string KindClass;

        /// <summary>
        /// Pure data holder: all strings arrive already formatted, and none are checked for null.
        /// </summary>
        public PrepSkillRow(string key, string name, string sp, string desc, string kindClass)
        {
            Key = key;
            Name = name;
            Sp = sp;
            Desc = desc;
            KindClass = kindClass;
        }
    }
}
