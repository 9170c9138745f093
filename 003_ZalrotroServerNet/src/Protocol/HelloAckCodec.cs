using System;
using System.Text;
using Zalrotro.Simulation;

namespace Zalrotro.Server.Net.Protocol
{
    public static class HelloAckCodec
    {
        public static byte[] EncodeAccept(ViewerRole role, Team team, EntityId? entityId, double tickRateHz, long serverTick, IdCatalogue catalogue, string classId = "")
        {
            using WireWriter writer = WireWriter.Rent(catalogue);
            // Status byte 0 means accept; reject replies start with 1.
            writer.WriteByte((byte)DownMessageType.HelloAck);
            writer.WriteByte((byte)role);
            writer.WriteTeam(team);
            writer.WriteNullableEntityId(entityId);
            // Tick rate is narrowed to float on the wire.
            writer.WriteFloat((float)tickRateHz);
            writer.WriteInt64(serverTick);
            // Null is sent as an empty class ID.
            writer.WriteShortString(classId ?? "");
            return writer.ToArray();
        }

        public static byte[] EncodeReject(HelloRejectReason reason)
        {
            using WireWriter writer = WireWriter.Rent(null);
            writer.WriteByte((byte)DownMessageType.HelloReject);
            writer.WriteByte((byte)reason);
            return writer.ToArray();
        }

        // Version-mismatch reject carries the server's wire version and an optional launcher download
        // URL after the standard status=1 / reason=5 header. Clients that predate this tail stop reading
        // after the reason byte, so the extension is invisible to them.
        public static byte[] EncodeVersionMismatch(byte serverVersion, string downloadUrl)
        {
            using WireWriter writer = WireWriter.Rent(null);
            writer.WriteByte((byte)DownMessageType.HelloReject);
            writer.WriteByte((byte)HelloRejectReason.VersionMismatch);
            writer.WriteByte(serverVersion);
            string capped = downloadUrl ?? "";
            // Trims until the UTF-8 form fits the 255-byte short-string limit. A long URL drops
            // one char per pass and recounts the whole string each time.
            while (System.Text.Encoding.UTF8.GetByteCount(capped) > byte.MaxValue)
            {
                int last = capped.Length - 1;
                // If the cut splits a surrogate pair, step one char further back so the tail never carries a
                // lone surrogate (which would re-encode as U+FFFD on the client).
                if (last > 0 && char.IsLowSurrogate(capped[last]) && char.IsHighSurrogate(capped[last - 1]))
                {
                    last--;
                }
                capped = capped.Substring(0, last);
            }
            writer.WriteShortString(capped);
            return writer.ToArray();
        }

        /// <summary>
        /// The reader must already have consumed the status and reason bytes.
        /// </summary>
        public static (byte serverVersion, string downloadUrl) DecodeVersionMismatchTail(WireReader reader)
        {
            byte serverVersion = reader.ReadByte();
            string downloadUrl = reader.ReadShortString();
            return (serverVersion, downloadUrl);
        }
    }
}
