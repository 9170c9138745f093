/*
 * Encodes and decodes the body of a game token. Write checks the fields, then appends them to a
 * Wire.Writer in a fixed order. TryRead parses the same order back from a Wire.Reader and refuses
 * anything out of range, any leftover bytes and invalid UTF-8. HashClientKey produces the
 * truncated hash that ClientKeyHash must hold. Both directions share the length constants and
 * IsPublicId, so changing a constant changes the wire format on both sides.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>
    /// What a client carries to the game server: its account, session and profile.
    /// </summary>
    /// <param name="ClientKeyHash">First 16 bytes of SHA-256 over the client's public key.</param>
    /// <param name="Nickname">1 to NicknameMaxBytes UTF-8 bytes.</param>
    /// <param name="Skins">0 to MaxSkins entries.</param>
    public sealed record GamePayload(
        long AccountId,
        System.Guid SessionId,
        byte[] ClientKeyHash,
        long MutedUntil,
        GameFlags Flags,
        string PublicId,
        string Nickname,
        ushort[] Skins) : TokenPayload
    {
        /// <summary>SHA-256 of the client's public key, truncated to this length.</summary>
        public const int ClientKeyHashLength = 16;

        public const int PublicIdLength = 10;

        public const int NicknameMaxBytes = 48;

        public const int MaxSkins = 10;

        /// <summary>MutedUntil value that never ends.</summary>
        public const long MutedForever = long.MaxValue;

        /// <summary>
        /// Throws on invalid bytes instead of substituting replacement characters, and TryRead
        /// turns that throw into a refusal.
        /// </summary>
        private static readonly System.Text.UTF8Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, true);

        public static byte[] HashClientKey(byte[] clientKey)
        {
            using var sha = SHA256.Create();
            // Only the first 16 of the 32 digest bytes are kept, which gives exactly the length
            // Write demands for ClientKeyHash.
            byte[] full = sha.ComputeHash(clientKey);
            var hash = new byte[ClientKeyHashLength];
            Array.Copy(full, hash, ClientKeyHashLength);
            return hash;
        }

        public override TokenAudience Audience => TokenAudience.Game;

        internal override void Write(Wire.Writer w)
        {
            if (ClientKeyHash == null || ClientKeyHash.Length != ClientKeyHashLength)
                throw new ArgumentException("ClientKeyHash must be 16 bytes");
            // A null Skins array is refused here as well as an oversized one, because its Length
            // is used below.
            if (Skins == null || Skins.Length > MaxSkins)
                throw new ArgumentException("at most 10 skins");

            // The field order must match TryRead exactly. For a 5-byte nickname and 2 skins, the
            // body is 8+16+16+8+1+(1+10)+(1+5)+1+2*2 = 71 bytes.
            w.Int64(AccountId);
            w.Bytes(SessionId.ToByteArray());
            w.Bytes(ClientKeyHash);
            w.Int64(MutedUntil);
            w.Byte((byte)Flags);
            // ASCII.GetBytes turns a non-ASCII character into a substitute byte, so the
            // letter-or-digit check is what keeps the encoded bytes equal to the string.
            if (PublicId == null || PublicId.Length != PublicIdLength || !IsPublicId(PublicId))
                throw new ArgumentException("PublicId must be 10 ASCII letters or digits");
            w.ShortBytes(System.Text.Encoding.ASCII.GetBytes(PublicId));
            // Length is counted in UTF-8 bytes, not characters: 16 three-byte characters make
            // exactly 48 bytes and still fit. Null is treated as empty and refused.
            byte[] nickname = System.Text.Encoding.UTF8.GetBytes(Nickname ?? "");
            if (nickname.Length == 0 || nickname.Length > NicknameMaxBytes)
                throw new ArgumentException("Nickname must be 1 to 48 UTF-8 bytes");
            w.ShortBytes(nickname);
            w.Byte((byte)Skins.Length);
            foreach (ushort code in Skins)
                w.UInt16(code);
        }

        /// <summary>
        /// Unknown flag bits are refused like any other malformed token.
        /// </summary>
        internal static bool TryRead(Wire.Reader r, out GamePayload? p)
        {
            p = null;
            long accountId = r.Int64();
            byte[] sessionId = r.Bytes(ClientKeyHashLength);
            byte[] keyHash = r.Bytes(ClientKeyHashLength);
            long mutedUntil = r.Int64();
            byte flags = r.Byte();
            byte[] publicId = r.ShortBytes(PublicIdLength, PublicIdLength);
            byte[] nickname = r.ShortBytes(1, NicknameMaxBytes);
            byte skinCount = r.Byte();
            // None of the reads above throws on a short buffer; they only clear Ok, so this one
            // check covers them all. skinCount is bounded before it sizes the array.
            if (!r.Ok || skinCount > MaxSkins)
                return false;
            var skins = new ushort[skinCount];
            for (int i = 0; i < skinCount; i++)
                skins[i] = r.UInt16();
            // Done also refuses trailing bytes, and only the low three flag bits may be set.
            if (!r.Done || (flags & ~0x07) != 0)
                return false;
            string publicIdString = System.Text.Encoding.ASCII.GetString(publicId);
            string nicknameString;
            try { nicknameString = StrictUtf8.GetString(nickname); }
            catch (ArgumentException) { return false; }
            // ASCII.GetString does not fail on bytes above 127, so this character check is what
            // limits PublicId to letters and digits.
            if (!IsPublicId(publicIdString))
                return false;

            p = new GamePayload(accountId, new System.Guid(sessionId), keyHash, mutedUntil,
                                (GameFlags)flags, publicIdString, nicknameString, skins);
            return true;
        }

        private static bool IsPublicId(string s)
        {
            foreach (char c in s)
                if (!(c >= '0' && c <= '9' ||
                      c >= 'A' && c <= 'Z' ||
                      c >= 'a' && c <= 'z'))
                    return false;
            return true;
        }
    }
}
