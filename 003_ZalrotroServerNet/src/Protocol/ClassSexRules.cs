/*
 * Maps a class id to the character sexes that class supports, with the one switch in SexesOf
 * feeding both the membership test and the default. Ids outside the switch, and null, get an empty
 * list, so Has returns false and DefaultOf falls back to Male.
 */
using System.Collections.Generic;

namespace Zalrotro.Server.Net.Protocol
{
    // Character sexes modelled per class.
    public static class ClassSexRules
    {
        public static IReadOnlyList<CharacterSex> SexesOf(string classId)
        {
            // Null maps to the empty string, which reaches the default branch.
            switch (classId ?? "")
            {
                case "Warlock":
                case "Arcanist":
                case "Templar":
                    return new[] { CharacterSex.Male };
                case "Ascetic":
                    return new[] { CharacterSex.Male, CharacterSex.Female };
                case "Cantor":
                    return new[] { CharacterSex.Female };
                default:
                    return System.Array.Empty<CharacterSex>();
            }
        }

        public static bool Has(string classId, CharacterSex sex)
        {
            foreach (CharacterSex candidate in SexesOf(classId ?? ""))
            {
                if (candidate == sex)
                {
                    return true;
                }
            }
            return false;
        }

        // First modelled sex for a class; Male for classes with no model.
        public static CharacterSex DefaultOf(string classId)
        {
            IReadOnlyList<CharacterSex> sexes = SexesOf(classId ?? "");
            // Ascetic yields Male, its first entry; Cantor yields Female.
            return sexes.Count > 0 ? sexes[0] : CharacterSex.Male;
        }
    }
}
