/*
 * Holds key bindings as strings: a map from skill id to key, plus single keys for character look
 * and held-item switching, all set once in the constructor.
 */
using System.Collections.Generic;

namespace Zalrotro.Simulation.DesignData
{
    public sealed class KeymapConfig
    {
        public readonly IReadOnlyDictionary<string, string> SkillKeysById;
        public readonly string CharacterLookKey;
        public readonly string HeldItemSwitchKey;

        public KeymapConfig(
            IReadOnlyDictionary<string, string> skillKeysById,
            string characterLookKey,
            string heldItemSwitchKey)
        {
            SkillKeysById = skillKeysById;
            CharacterLookKey = characterLookKey;
            HeldItemSwitchKey = heldItemSwitchKey;
        }
    }
}
