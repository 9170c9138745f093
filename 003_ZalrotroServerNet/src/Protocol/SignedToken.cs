/*
 * Builds and checks signed tokens. Sign serializes a payload through Wire.Writer, puts the fixed
 * header in front of it and appends an ECDSA signature over both. On receipt, TryReadEnvelope
 * checks the framing and parses the header, and SignatureValid verifies the signature with a key
 * the caller chooses. Only after that does TryReadPayload decode the body with the reader that the
 * audience byte selects. All three readers work on the envelope's Raw array, and the payload
 * classes share the Wire codec defined here.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>
    /// ECDSA (P-256, SHA-256) over exactly the 30-byte header and payload, followed by a
    /// fixed 64-byte signature.
    /// </summary>
    public static class SignedToken
    {
        /// <summary>First byte of the signed region; anything else is a different format.</summary>
        public const byte Format = 1;

        /// <summary>format.1 + audience.1 + kid.2 + jti.8 + iat.8 + exp.8 + len.2.</summary>
        public const int HeaderSize = 30;

        public const int SignatureSize = 64;

        /// <summary>Longest lifetime of a game token.</summary>
        public const int GameLifetimeMaxSeconds = 120;

        /// <summary>Longest lifetime of a token of either other audience.</summary>
        public const int TicketLifetimeMaxSeconds = 900;

        /// <summary>The ceiling on the `exp - iat` span for one audience.</summary>
        public static int MaxLifetimeSeconds(TokenAudience audience)
        {
            // For example, with iat 1000 a game token may have exp up to 1120, and a signup or
            // rights token up to 1900.
            return audience == TokenAudience.Game
                ? GameLifetimeMaxSeconds
                : TicketLifetimeMaxSeconds;
        }

        public static byte[] Sign(ECDsa key, ushort kid, ulong jti, long iat, long exp,
                                  TokenPayload payload)
        {
            // A KeySize of 256 is taken to mean P-256, whose signatures are two 32-byte halves;
            // SignatureSize assumes this.
            if (key.KeySize != 256)
                throw new ArgumentException("signing key must be P-256");
            // exp must be strictly after iat, so a zero lifetime is refused as well as one above
            // the audience's ceiling.
            if (exp <= iat || exp - iat > MaxLifetimeSeconds(payload.Audience))
                throw new ArgumentOutOfRangeException(nameof(exp),
                                                      "lifetime outside 1.." + MaxLifetimeSeconds(payload.Audience) + " s");

            var w = new Wire.Writer();
            payload.Write(w);
            byte[] body = w.ToArray();

            // Header offsets: 0 format, 1 audience, 2 kid, 4 jti, 12 iat, 20 exp, 28 body length,
            // all little-endian. A rights token comes to 30+8+64 = 102 bytes.
            var token = new byte[HeaderSize + body.Length + SignatureSize];
            token[0] = Format;
            token[1] = (byte)payload.Audience;
            BinaryPrimitives.WriteUInt16LittleEndian(token.AsSpan(2, 2), kid);
            BinaryPrimitives.WriteUInt64LittleEndian(token.AsSpan(4, 8), jti);
            BinaryPrimitives.WriteInt64LittleEndian(token.AsSpan(12, 8), iat);
            BinaryPrimitives.WriteInt64LittleEndian(token.AsSpan(20, 8), exp);
            BinaryPrimitives.WriteUInt16LittleEndian(token.AsSpan(28, 2), (ushort)body.Length);
            Buffer.BlockCopy(body, 0, token, HeaderSize, body.Length);

            int signed = HeaderSize + body.Length;
            // The signed range stops before the signature slot, which is still zero at this point.
            // SignatureValid hashes the same HeaderSize+PayloadLength range.
            byte[] sig = key.SignData(token, 0, signed, HashAlgorithmName.SHA256);
            // By default .NET returns the fixed-size r-then-s form, so any other length would
            // break the fixed token layout.
            if (sig.Length != SignatureSize)
                throw new CryptographicException("unexpected signature size");
            Buffer.BlockCopy(sig, 0, token, signed, SignatureSize);
            return token;
        }

        /// <summary>Framing check: sizes, format and known audience.</summary>
        /// <param name="envelope">Null on failure.</param>
        public static bool TryReadEnvelope(byte[]? token, out TokenEnvelope? envelope)
        {
            envelope = null;
            // 64 is SignatureSize, so the shortest token accepted is 94 bytes: a header and a
            // signature around an empty body.
            if (token == null || token.Length < HeaderSize + 64 || token[0] != Format)
                return false;

            TokenAudience audience = (TokenAudience)token[1];
            if (audience != TokenAudience.Game && audience != TokenAudience.Signup && audience != TokenAudience.Rights)
                return false;

            int bodyLength = BinaryPrimitives.ReadUInt16LittleEndian(token.AsSpan(HeaderSize - 2, 2));
            // The declared length must account for every byte; for example, a 102-byte token
            // passes only if it declares an 8-byte body.
            if (token.Length != HeaderSize + bodyLength + SignatureSize)
                return false;

            // The header fields are copied out but not yet trusted. Raw keeps the whole array for
            // verification and for payload reading.
            envelope = new TokenEnvelope
            {
                Audience = audience,
                Kid = BinaryPrimitives.ReadUInt16LittleEndian(token.AsSpan(2, 2)),
                Jti = BinaryPrimitives.ReadUInt64LittleEndian(token.AsSpan(4, 8)),
                Iat = BinaryPrimitives.ReadInt64LittleEndian(token.AsSpan(12, 8)),
                Exp = BinaryPrimitives.ReadInt64LittleEndian(token.AsSpan(20, 8)),
                Raw = token,
                PayloadLength = bodyLength,
            };
            return true;
        }

        public static bool SignatureValid(TokenEnvelope envelope, ECDsa publicKey)
        {
            var signature = new byte[SignatureSize];
            // This assumes the envelope came from TryReadEnvelope, which tied the total length to
            // the declared body length, so the signature is the last 64 bytes.
            Buffer.BlockCopy(envelope.Raw, envelope.SignedLength, signature, 0, SignatureSize);
            try
            {
                return publicKey.VerifyData(envelope.Raw, 0, envelope.SignedLength, signature,
                                            HashAlgorithmName.SHA256);
            }
            catch (CryptographicException)
            {
                return false; // a malformed signature is a failure, not a crash
            }
        }

        /// <summary>Read the payload named by the header, after the signature has passed.</summary>
        public static bool TryReadPayload(TokenEnvelope envelope, out TokenPayload? payload)
        {
            payload = null;
            // The reader is bounded to the declared body, so a payload reader cannot run into the
            // signature, and unread bytes make Done fail.
            var reader = new Wire.Reader(envelope.Raw!, HeaderSize, envelope.PayloadLength);
            switch (envelope.Audience)
            {
                case TokenAudience.Game:
                    if (!GamePayload.TryRead(reader, out var game)) return false;
                    payload = game;
                    return true;
                case TokenAudience.Signup:
                    if (!SignupPayload.TryRead(reader, out var signup)) return false;
                    payload = signup;
                    return true;
                case TokenAudience.Rights:
                    if (!RightsPayload.TryRead(reader, out var rights)) return false;
                    payload = rights;
                    return true;
            }
            return false; // unknown audience
        }
    }

    /// <summary>Binary codec shared by the three payloads.</summary>
    internal static class Wire
    {
        internal sealed class Writer
        {
            private readonly List<byte> _bytes = new();

            public void Byte(byte b)    { _bytes.Add(b); }
            public void Bytes(byte[] b) { _bytes.AddRange(b); }
            public void UInt16(ushort v) { _bytes.Add((byte)v); _bytes.Add((byte)(v >> 8)); }
            /// <summary>
            /// Shifting by 8*i writes the low byte first, which matches the little-endian reads in
            /// Reader.
            /// </summary>
            public void Int64(long v)   { for (int i = 0; i < 8; i++) _bytes.Add((byte)(v >> 8 * i)); }

            public void ShortBytes(byte[] b)
            {
                // The one-byte prefix limits a field to 255 bytes, so callers check lengths before
                // this call.
                _bytes.Add((byte)b.Length);
                _bytes.AddRange(b);
            }

            public byte[] ToArray() { return _bytes.ToArray(); }
        }

        internal sealed class Reader
        {
            private readonly byte[] _b;
            private readonly int _end;
            private int _p;
            /// <summary>
            /// Once Ok is false it stays false. Every later Take fails and the reads return zeros,
            /// so callers can check Ok once after a series of reads.
            /// </summary>
            public bool Ok { get; private set; } = true;

            public Reader(byte[] b, int offset, int length)
            {
                _b = b;
                _p = offset;
                _end = offset + length;
            }

            /// <summary>
            /// True only if nothing failed and the position is exactly at the end, so trailing
            /// bytes count as a failure.
            /// </summary>
            public bool Done { get { return Ok && _p == _end; } }

            private bool Take(int n)
            {
                if (!Ok || _end - _p < n) { Ok = false; return false; }
                _p += n;
                return true;
            }

            public byte Byte() { return Take(1) ? _b[_p - 1] : (byte)0; }
            public ushort UInt16() { return Take(2) ? BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(_p - 2, 2)) : (ushort)0; }
            public long Int64() { return Take(8) ? BinaryPrimitives.ReadInt64LittleEndian(_b.AsSpan(_p - 8, 8)) : 0; }

            public byte[] Bytes(int n)
            {
                var b = new byte[n];
                // On failure the zero-filled array of the requested size is still returned, with
                // Ok cleared.
                if (Take(n)) Buffer.BlockCopy(_b, _p - n, b, 0, n);
                return b;
            }

            /// <returns>Empty and not Ok on failure.</returns>
            public byte[] ShortBytes(int min, int max)
            {
                int n = Byte();
                // A length outside min..max fails before any body byte is taken. For PublicId both
                // bounds are 10.
                if (n < min || n > max) { Ok = false; return new byte[0]; }
                return Bytes(n);
            }
        }
    }
}
