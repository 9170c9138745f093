using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One tab of the key-binding screen: a held item's skill row split into the skills every item
    /// shares and the ones only this item has. <see cref="DisplayName"/> is null when the class
    /// shows a single collapsed tab.
    /// </summary>
    public sealed class KeyTabLayout
    {
        public string HeldItemId;
        public string DisplayName;
        public readonly List<string> Shared = new List<string>();
        public readonly List<string> ItemOnly = new List<string>();
    }
}
