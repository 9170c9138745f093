/*
 * Encodes the signup body as three fields: a provider byte, a length-prefixed UTF-8 subject and a
 * one-byte flag. TryRead reads the same fields back. It refuses an undefined provider value, a
 * flag other than 0 or 1, leftover bytes and invalid UTF-8.
 */
using System;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>
    /// The signup ticket for a verified identity: the provider, its subject and whether the
    /// beta role was seen.
    /// </summary>
    public sealed record SignupPayload(
        IdentityProvider Provider,
        string Subject,
        bool BetaRoleSeen) : TokenPayload
    {
        public const int SubjectMaxBytes = 255;

        public override TokenAudience Audience => TokenAudience.Signup;

        internal override void Write(Wire.Writer w)
        {
            // Enum.IsDefined catches a value cast from an out-of-range integer, which would
            // otherwise be written as an unknown provider byte.
            if (!Enum.IsDefined(typeof(IdentityProvider), Provider))
                throw new ArgumentException("unknown provider");
            byte[] subject = System.Text.Encoding.UTF8.GetBytes(Subject ?? "");
            // 255 is the largest length the one-byte ShortBytes prefix can state.
            if (subject.Length == 0 || subject.Length > SubjectMaxBytes)
                throw new ArgumentException("Subject must be 1 to 255 UTF-8 bytes");
            w.Byte((byte)Provider);
            w.ShortBytes(subject);
            w.Byte(BetaRoleSeen ? (byte)1 : (byte)0);
        }

        internal static bool TryRead(Wire.Reader r, out SignupPayload? p)
        {
            p = null;
            byte provider = r.Byte();
            byte[] subject = r.ShortBytes(1, SubjectMaxBytes);
            byte beta = r.Byte();
            if (!r.Done || !Enum.IsDefined(typeof(IdentityProvider), provider) || beta > 1)
                return false;
            string subjectString;
            // StrictUtf8 makes invalid sequences throw, and the throw becomes a refusal instead of
            // a subject with replacement characters.
            try { subjectString = StrictUtf8.GetString(subject); }
            catch (ArgumentException) { return false; }
            p = new SignupPayload((IdentityProvider)provider, subjectString, beta == 1);
            return true;
        }

        private static readonly System.Text.UTF8Encoding StrictUtf8 =
            new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    }
}
