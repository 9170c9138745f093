using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    public static class TitleFieldRules
    {
        // The Hello wire budget for the test code.
        public const int MaxTestCodeLength = 64;

        public static bool NicknameValid(string raw) => NicknameRules.TryNormalize(raw, out _);
        public static bool TestCodeValid(string raw) =>
            !string.IsNullOrWhiteSpace(raw) && raw.Trim().Length <= MaxTestCodeLength;
        // Both fields are mandatory in test login.
        public static bool CanConnect(string nickname, string testCode) =>
            NicknameValid(nickname) && TestCodeValid(testCode);

        // The nickname's inline message: empty shows only after the field has
        // been touched; null means no message.
        public static string NicknameError(string raw, bool showEmpty)
        {
            // Blank input stays quiet until the field has been touched, then shows the same text
            // as an invalid name.
            if (string.IsNullOrWhiteSpace(raw))
                return showEmpty ? Loc.T("title.nicknameInvalid") : null;
            return NicknameValid(raw) ? null : Loc.T("title.nicknameInvalid");
        }
    }
}
