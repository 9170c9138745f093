/*
 * Encodes and decodes the lobby hello. It starts with a four-byte magic, a version byte and an
 * auth-kind byte, followed by a body chosen by the kind. A router first calls TryReadPreamble to
 * tell these datagrams from other traffic and to learn the version, then calls DecodeBody to parse
 * the rest into a LobbyHello. Both encoders check key and token sizes before writing, while the
 * decoder enforces the token and build-id limits and refuses trailing bytes.
 */
using System;
using Zalrotro.Simulation;

namespace Zalrotro.Server.Net.Protocol
{
    public static class LobbyHandshakeCodec
    {
        public const int PreambleLength = 5;  // magic (4) + version (1)
        public const int ClientKeyLength = 16;
        /// <summary>
        /// Both the encoder and the decoder enforce this bound, and it also keeps the ushort length
        /// prefix in EncodeAccount from overflowing.
        /// </summary>
        public const int MaxGameTokenBytes = 512;
        /// <summary>
        /// Counted in chars of the decoded string, not in bytes, and checked only when decoding.
        /// </summary>
        public const int MaxBuildIdChars = 64;
        public static readonly byte[] Magic = { 69, 72, 74, 82 };

        public static byte[] Encode(string nickname, string testCode, byte[] clientKey, string designHash, byte? protocolVersionOverride = null, string clientBuildId = "")
        {
            if (clientKey == null || clientKey.Length != ClientKeyLength)
            {
                throw new ArgumentException("clientKey must be 16 bytes.", nameof(clientKey));
            }
            using WireWriter writer = WireWriter.Rent(null);
            WritePreamble(writer, AuthKind.TestCode, protocolVersionOverride);
            // The test-code body is nickname, test code, 16 raw key bytes, design hash and build
            // id; null strings are sent as empty.
            writer.WriteShortString(nickname ?? "");
            writer.WriteShortString(testCode ?? "");
            writer.WriteBytes(clientKey, 0, clientKey.Length);
            writer.WriteShortString(designHash ?? "");
            writer.WriteShortString(clientBuildId ?? "");
            return writer.ToArray();
        }

        public static byte[] EncodeAccount(byte[] gameToken, byte[] clientKey, string designHash, byte? protocolVersionOverride = null, string clientBuildId = "")
        {
            if (clientKey == null || clientKey.Length != ClientKeyLength)
            {
                throw new ArgumentException("clientKey must be 16 bytes.", nameof(clientKey));
            }
            if (gameToken == null || gameToken.Length > MaxGameTokenBytes)
            {
                throw new ArgumentException("gameToken must be at most " + MaxGameTokenBytes + " bytes.", nameof(gameToken));
            }
            using WireWriter writer = WireWriter.Rent(null);
            WritePreamble(writer, AuthKind.Account, protocolVersionOverride);
            // The account body is a ushort token length, the token bytes, 16 key bytes, design
            // hash and build id.
            writer.WriteUInt16((ushort)gameToken.Length);
            writer.WriteBytes(gameToken, 0, gameToken.Length);
            writer.WriteBytes(clientKey, 0, clientKey.Length);
            writer.WriteShortString(designHash ?? "");
            writer.WriteShortString(clientBuildId ?? "");
            return writer.ToArray();
        }

        private static void WritePreamble(WireWriter writer, AuthKind kind, byte? protocolVersionOverride)
        {
            // The kind byte follows the version, so PreambleLength (5) covers only magic and
            // version, and DecodeBody reads the kind separately.
            writer.WriteBytes(Magic, 0, Magic.Length);
            writer.WriteByte(protocolVersionOverride ?? HandshakeCodec.ProtocolVersion);
            writer.WriteByte((byte)kind);
        }

        // Returns false when the datagram is not a lobby handshake at all, so the router can keep routing other traffic.
        public static bool TryReadPreamble(byte[] data, out byte version)
        {
            version = data?.Length > 0 ? data[0] : (byte)0;
            // Data shorter than magic plus version cannot be a lobby hello; this check also keeps
            // the loop and data[4] below in bounds.
            if (data == null || data.Length < PreambleLength)
            {
                return false;
            }
            for (int i = 0; i < Magic.Length; i++)
            {
                if (data[i] != Magic[i])
                {
                    return false;
                }
            }
            version = data[Magic.Length];
            return true;
        }

        private static string ReadBuildId(WireReader reader)
        {
            string value = reader.ReadShortString();
            if (value.Length > MaxBuildIdChars)
            {
                throw new MalformedPacketException("Lobby handshake: clientBuildId too long.");
            }
            return value;
        }

        // Caller has already validated the preamble via TryReadPreamble.
        public static LobbyHello DecodeBody(byte[] data)
        {
            WireReader reader = new WireReader(data, null);
            // Skips magic and version; neither is checked again here.
            reader.ReadBytes(PreambleLength);
            byte kind = reader.ReadByte();
            LobbyHello hello;
            if (kind == (byte)AuthKind.TestCode)
            {
                string nickname = reader.ReadShortString();
                string testCode = reader.ReadShortString();
                byte[] clientKey = reader.ReadBytes(ClientKeyLength);
                // The design hash is only carried into the LobbyHello; unlike
                // HandshakeCodec.Decode, this decoder does not compare it.
                string designHash = reader.ReadShortString();
                hello = LobbyHello.WithTestCode(nickname, testCode, clientKey, designHash, ReadBuildId(reader));
            }
            else if (kind == (byte)AuthKind.Account)
            {
                // Checked before ReadBytes, so an oversized claimed length is rejected without
                // reading that many bytes.
                int tokenLength = reader.ReadUInt16();
                if (tokenLength > MaxGameTokenBytes)
                {
                    throw new MalformedPacketException("Lobby handshake: game token too long.");
                }
                byte[] gameToken = reader.ReadBytes(tokenLength);
                byte[] clientKey = reader.ReadBytes(ClientKeyLength);
                string designHash = reader.ReadShortString();
                hello = LobbyHello.WithGameToken(gameToken, clientKey, designHash, ReadBuildId(reader));
            }
            else
            {
                throw new MalformedPacketException("Lobby handshake: unknown auth kind " + kind + ".");
            }
            // A datagram is accepted only if the build id was its last field.
            if (reader.HasMore)
            {
                throw new MalformedPacketException("Lobby handshake: trailing bytes.");
            }
            return hello;
        }
    }
}
