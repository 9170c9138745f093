using System;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>
    /// The decoded form of a client -> server match-connection data packet. A
    /// match connection carries the match-ID handshake (connect) and then
    /// everything else: player commands, acknowledgements, the spectate follow
    /// target, a surrender vote, a ready toggle, the report-upload conversation,
    /// and chat sends and ping requests.
    /// </summary>
    public readonly struct DecodedUpMessage
    {
        public readonly UpMessageType Type;
        public readonly long AckedServerTick;
        public readonly uint ClientSeq;
        public readonly DecodedCommand? Command;
        public readonly EntityId? FollowTarget;
        public readonly DecodedReportMessage Report;
        public readonly DecodedChatSend? Chat;
        public readonly DecodedPingSend? Ping;

        /// <summary>
        /// Every field but the type and tick is optional; the decoder fills at most one of Command,
        /// FollowTarget, Report, Chat or Ping, matching the type.
        /// </summary>
        public DecodedUpMessage(
            UpMessageType type,
            long ackedServerTick,
            uint clientSeq,
            DecodedCommand? command,
            EntityId? followTarget = null,
            DecodedReportMessage report = null,
            DecodedChatSend? chat = null,
            DecodedPingSend? ping = null)
        {
            Type = type;
            AckedServerTick = ackedServerTick;
            ClientSeq = clientSeq;
            Command = command;
            FollowTarget = followTarget;
            Report = report;
            Chat = chat;
            Ping = ping;
        }
    }

    /// <summary>
    /// Encodes and decodes a client -> server data packet: acknowledgement of
    /// server state every packet, player commands, votes, the spectate follow
    /// target, chat and pings, and the report-upload conversation.
    /// </summary>
    public static class UpMessageCodec
    {
        /// <summary>
        /// The up wire's report catalogue, built once and shared across calls.
        /// Dictionary ids never travel on this wire, so its id lists are empty.
        /// </summary>
        public static readonly IdCatalogue ReportWireCatalogue = new IdCatalogue(
            designHash: new string('0', 64),
            skills: Array.Empty<string>(),
            statuses: Array.Empty<string>(),
            heldItems: Array.Empty<string>());

        /// <summary>
        /// Writes type, tick, then clientSeq and the command body, the same order Decode reads them
        /// back in; both sides must change together.
        /// </summary>
        public static byte[] EncodeCommand(
            long ackedServerTick,
            uint clientSeq,
            CommandTag tag,
            ICommand command,
            IdCatalogue catalogue)
        {
            // Checked before renting so that no writer is taken when the call is going to fail.
            if (catalogue == null) throw new ArgumentNullException(nameof(catalogue));
            using (var writer = WireWriter.Rent(catalogue))
            {
                writer.WriteByte((byte)UpMessageType.Command);
                writer.WriteInt64(ackedServerTick);
                writer.WriteUInt32(clientSeq);
                CommandCodec.Write(writer, tag, command);
                // The bytes are copied out while the writer is still rented, before the using
                // block disposes it.
                return writer.ToArray();
            }
        }

        /// <summary>
        /// Type byte and tick only: nine bytes, the shape Decode expects for AckOnly, SurrenderVote
        /// and ReadyToggle.
        /// </summary>
        public static byte[] EncodeAckOnly(long ackedServerTick, IdCatalogue catalogue)
        {
            if (catalogue == null) throw new ArgumentNullException(nameof(catalogue));
            using (var writer = WireWriter.Rent(catalogue))
            {
                writer.WriteByte((byte)UpMessageType.AckOnly);
                writer.WriteInt64(ackedServerTick);
                return writer.ToArray();
            }
        }

        public static byte[] EncodeSurrenderVote(long ackedServerTick, IdCatalogue catalogue)
        {
            if (catalogue == null) throw new ArgumentNullException(nameof(catalogue));
            using (var writer = WireWriter.Rent(catalogue))
            {
                writer.WriteByte((byte)UpMessageType.SurrenderVote);
                writer.WriteInt64(ackedServerTick);
                return writer.ToArray();
            }
        }

        public static byte[] EncodeReadyToggle(long ackedServerTick, IdCatalogue catalogue)
        {
            if (catalogue == null) throw new ArgumentNullException(nameof(catalogue));
            using (var writer = WireWriter.Rent(catalogue))
            {
                writer.WriteByte((byte)UpMessageType.ReadyToggle);
                writer.WriteInt64(ackedServerTick);
                return writer.ToArray();
            }
        }

        /// <summary>
        /// The target id follows the tick, matching the SetFollowTarget branch of Decode.
        /// </summary>
        public static byte[] EncodeSetFollowTarget(long ackedServerTick, EntityId target, IdCatalogue catalogue)
        {
            if (catalogue == null) throw new ArgumentNullException(nameof(catalogue));
            using (var writer = WireWriter.Rent(catalogue))
            {
                writer.WriteByte((byte)UpMessageType.SetFollowTarget);
                writer.WriteInt64(ackedServerTick);
                writer.WriteEntityId(target);
                return writer.ToArray();
            }
        }

        /// <summary>
        /// True when <paramref name="data" />'s first byte names a report-upload
        /// message (types 0x04-0x06).
        /// </summary>
        public static bool IsReportMessage(byte[] data)
        {
            // Null or empty input answers false instead of throwing, so callers can probe any
            // received buffer with this.
            if (data == null || data.Length == 0)
            {
                return false;
            }
            byte type = data[0];
            return type == (byte)UpMessageType.ReportBegin
                || type == (byte)UpMessageType.ReportChunk
                || type == (byte)UpMessageType.ReportEnd;
        }

        /// <summary>
        /// Decodes a report-upload message body. <paramref name="catalogue" />
        /// supplies the dictionary body slots; dictionary ids never travel on this
        /// wire, so <see cref="ReportWireCatalogue" /> serves.
        /// </summary>
        public static DecodedReportMessage DecodeReportMessage(byte[] data, IdCatalogue catalogue)
        {
            // The type check runs before the catalogue null check, so a non-report packet throws
            // MalformedPacketException even when the catalogue is also null.
            if (!IsReportMessage(data))
            {
                throw new MalformedPacketException("DecodeReportMessage: not a report message.");
            }
            if (catalogue == null) throw new ArgumentNullException(nameof(catalogue));
            var reader = new WireReader(data, catalogue);
            var type = (UpMessageType)reader.ReadByte();
            // The acknowledged tick is skipped, not kept, because this entry point returns only
            // the report body; the reader must still move past its eight bytes.
            reader.ReadInt64();
            return ReportUploadCodec.DecodeUpBody(type, reader);
        }

        /// <summary>
        /// Decodes a match-connection client -> server message. A command is read
        /// for <paramref name="actingEntityId" />.
        /// <paramref name="catalogue" /> supplies the dictionary body slots when the
        /// type is a report-upload message (types 0x04-0x06).
        /// </summary>
        public static DecodedUpMessage Decode(
            byte[] data,
            EntityId actingEntityId,
            IdCatalogue catalogue)
        {
            // Unlike DecodeReportMessage, data and catalogue are passed straight to the reader, so
            // the null handling for them depends on WireReader.
            var reader = new WireReader(data, catalogue);
            byte typeByte = reader.ReadByte();
            // The byte is checked against the defined enum values before casting, so a stray byte
            // fails here as a malformed packet rather than falling through to the command branch
            // below.
            if (!Enum.IsDefined(typeof(UpMessageType), typeByte))
            {
                throw new MalformedPacketException($"UpMessageCodec.Decode: unknown message type {typeByte}.");
            }
            var type = (UpMessageType)typeByte;
            // A lobby request is a defined type but has no meaning on a match connection, so it is
            // refused before any body is read.
            if (type == UpMessageType.LobbyRequest)
            {
                throw new MalformedPacketException("UpMessageCodec.Decode: a lobby request on a match connection.");
            }
            // Every message type carries the acknowledged server tick right after the type byte,
            // so it is read before branching on type.
            long ackedServerTick = reader.ReadInt64();

            if (type == UpMessageType.AckOnly || type == UpMessageType.SurrenderVote || type == UpMessageType.ReadyToggle)
            {
                // These three carry nothing past the tick; clientSeq is reported as 0 because only
                // commands carry a sequence number on the wire.
                return new DecodedUpMessage(type, ackedServerTick, clientSeq: 0, command: null);
            }
            if (type == UpMessageType.SetFollowTarget)
            {
                EntityId target = reader.ReadEntityId();
                return new DecodedUpMessage(type, ackedServerTick, clientSeq: 0, command: null, target);
            }
            if (type == UpMessageType.ChatSend)
            {
                DecodedChatSend chat = ChatPingCodec.DecodeChatSendBody(reader);
                return new DecodedUpMessage(type, ackedServerTick, clientSeq: 0, command: null, chat: chat);
            }
            if (type == UpMessageType.PingSend)
            {
                DecodedPingSend ping = ChatPingCodec.DecodePingSendBody(reader);
                return new DecodedUpMessage(type, ackedServerTick, clientSeq: 0, command: null, ping: ping);
            }
            if (type == UpMessageType.ReportBegin || type == UpMessageType.ReportChunk || type == UpMessageType.ReportEnd)
            {
                DecodedReportMessage report = ReportUploadCodec.DecodeUpBody(type, reader);
                return new DecodedUpMessage(type, ackedServerTick, clientSeq: 0, command: null, report: report);
            }

            // Only Command reaches here: every other defined type returned above and LobbyRequest
            // was rejected, so a sequence number and command body follow the tick.
            uint clientSeq = reader.ReadUInt32();
            DecodedCommand command = CommandCodec.Read(reader, actingEntityId);
            return new DecodedUpMessage(type, ackedServerTick, clientSeq, command);
        }
    }
}
