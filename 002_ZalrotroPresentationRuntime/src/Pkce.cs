using System;
using System.Security.Cryptography;
using System.Text;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One sign-in attempt's secrets, made fresh per attempt and never stored (login SPEC
    /// §2.1): the verifier stays on this computer toward the one exchange the transcript
    /// permits, the challenge and state are what the correct browser URL carries.
    /// </summary>
    public static class Pkce
    {
        /// <summary>High-entropy URL-safe verifier (RFC 7636 allows 43–128 characters).</summary>
        public static string NewVerifier() => Base64Url(RandomBytes(32));

        /// <summary>
        /// 32 random bytes encode to 43 unpadded Base64url characters, the lower bound the verifier
        /// comment gives.
        /// </summary>
        public static string NewState() => Base64Url(RandomBytes(32));

        /// <summary>The S256 challenge for a verifier — the only form there is.</summary>
        public static string Challenge(string verifier)
        {
            using (var sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        public static string Base64Url(byte[] bytes)
            => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static byte[] RandomBytes(int n)
        {
            var buffer = new byte[n];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(buffer);
            return buffer;
        }
    }

    /// <summary>
    /// What one login callback means — and nothing about where it came from, because
    /// the loopback's receipt is DERIVED from the original authorization request and
    /// what it contains decides nothing (login SPEC §4.1).
    /// </summary>
    public readonly struct LoopbackResult
    {
        public readonly LoopbackOutcome Outcome;
        /// <summary>The one-use code — only for <see cref="LoopbackOutcome.Code"/>.</summary>
        public readonly string Code;

        public LoopbackResult(LoopbackOutcome outcome, string code = "")
        {
            Outcome = outcome;
            // A null code becomes empty, so readers never need a null check.
            Code = code ?? "";
        }
    }
}
