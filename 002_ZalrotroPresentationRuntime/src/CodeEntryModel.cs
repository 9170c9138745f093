using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    // Entry state of the boxed room-code field.
    public static class CodeEntryModel
    {
        // The same rule runs again at the server; exposed here so widget
        // tests pin the client's half against the shared rule.
        public static string Normalize(string raw) => RoomCodeRules.Normalize(raw);

        public static string BoxText(string normalized, int index)
        {
            // Null, negative or past-the-end indexes give "", so unfilled boxes render blank.
            return normalized == null || index < 0 || index >= normalized.Length
                ? "" : normalized[index].ToString();
        }

        public static bool CanSubmit(string normalized) => RoomCodeRules.IsComplete(normalized);
    }
}
