using System.Text.RegularExpressions;

namespace Zalrotro.Presentation.Runtime {
    /// <summary>Masks a session token anywhere it could reach a log or a UI label: the value
    /// after an auth-header scheme word, and any token-shaped run of characters.</summary>
    public static class TokenRedactor {
        /// <summary>
        /// Any run of 32 or more base64/base64url characters, plus up to two padding '=' signs, is
        /// treated as a token. This means long hashes or ids in the text get masked too.
        /// </summary>
        static readonly Regex TokenShaped = new Regex(@"[A-Za-z0-9_\-+/]{32,}={0,2}", RegexOptions.Compiled);
        static readonly Regex AuthHeader = new Regex(@"(Bearer|Signup|Basic)\s+\S+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        public static string Mask(string text) {
            if (string.IsNullOrEmpty(text)) return text;
            // Runs before the shape mask so the scheme word stays readable, for example "Bearer
            // abc" becomes "Bearer [redacted]". Case-insensitive, and \S+ takes the value only up
            // to the next whitespace.
            string result = AuthHeader.Replace(text, "$1 [redacted]");
            return TokenShaped.Replace(result, "[redacted]");
        }
    }
}
