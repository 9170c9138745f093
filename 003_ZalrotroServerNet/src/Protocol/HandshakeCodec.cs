/*
 * Builds and parses the handshake: a version byte, the player id, a token and the catalogue's
 * design hash, in that order. Decode rejects a different version before reading anything else,
 * then a design hash unlike the local catalogue's, then any leftover bytes, each by throwing
 * MalformedPacketException.
 */
using Zalrotro.Simulation;

namespace Zalrotro.Server.Net.Protocol
{
    public static class HandshakeCodec
    {
        public const byte ProtocolVersion = 54;

        // protocolVersionOverride is a test-only seam: simulates a client speaking a different wire version.
        public static byte[] Encode(int playerId, string token, IdCatalogue catalogue, byte? protocolVersionOverride = null)
        {
            using WireWriter writer = WireWriter.Rent(null);
            writer.WriteByte(protocolVersionOverride ?? ProtocolVersion);
            writer.WriteInt32(playerId);
            writer.WriteShortString(token);
            // Only the catalogue's DesignHash is sent, so each side can tell whether both loaded
            // the same design data.
            writer.WriteShortString(catalogue.DesignHash);
            return writer.ToArray();
        }

        public static (int playerId, string token) Decode(byte[] data, IdCatalogue catalogue)
        {
            WireReader reader = new WireReader(data, null);
            byte protocolVersion = reader.ReadByte();
            if (protocolVersion != ProtocolVersion)
            {
                throw new MalformedPacketException($"Handshake: unsupported protocol version {protocolVersion} (expected {ProtocolVersion}).");
            }
            int playerId = reader.ReadInt32();
            string token = reader.ReadShortString();
            string designHash = reader.ReadShortString();
            // The string equality operator compares ordinally and is case-sensitive.
            if (designHash != catalogue.DesignHash)
            {
                throw new MalformedPacketException("Handshake: design-data hash mismatch.");
            }
            if (reader.HasMore)
            {
                throw new MalformedPacketException("Handshake: trailing bytes.");
            }
            return (playerId, token);
        }
    }
}
