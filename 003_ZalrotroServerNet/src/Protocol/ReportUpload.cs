namespace Zalrotro.Server.Net.Protocol
{
    using System;

    // One decoded report message, plain data and no wire dependency. The
    // codec decodes, it does not enforce room policy, which is the channel
    // layer's job.
    public sealed class DecodedReportMessage
    {
        public UpMessageType Type{ get; init; }
        public byte[] ReportId{ get; init; }=Array.Empty<byte>();

        // The raw byte rather than a ReportKind, because an unknown kind is
        // NOT a decode failure: the codec cannot know what kinds exist
        // after this build. KindIsDefined is the check to make.
        public byte KindRaw{ get; init; }
        public bool KindIsDefined=>Enum.IsDefined(typeof(ReportKind),KindRaw);
        public ReportKind Kind=>(ReportKind)KindRaw;

        public uint TotalBytes{ get; init; }
        public uint Index{ get; init; }
        public byte[] Payload{ get; init; }=Array.Empty<byte>();
        public byte[] Sha256{ get; init; }=Array.Empty<byte>();
    }

    public static class ReportUploadCodec
    {
        public static byte[] EncodeBegin(long ackedServerTick,byte[] reportId,ReportKind kind,uint totalBytes,IdCatalogue catalogue)
        {
            RequireId(reportId);
            using var w=WireWriter.Rent(catalogue??throw new ArgumentNullException(nameof(catalogue)));
            // Every client->hub message leads with the acked server tick.
            w.WriteByte((byte)UpMessageType.ReportBegin);
            w.WriteInt64(ackedServerTick);
            w.WriteBytes(reportId,0,reportId.Length);
            w.WriteByte((byte)kind);
            w.WriteUInt32(totalBytes);
            return w.ToArray();
        }

        public static byte[] EncodeChunk(long ackedServerTick,byte[] reportId,uint index,byte[] data,int offset,int count,IdCatalogue catalogue)
        {
            RequireId(reportId);
            // 400 is the chunk ceiling, and the decoder checks the same number. Change both
            // together.
            if(count<0||count>ReportLimits.MaxChunkPayloadBytes)
                throw new ArgumentOutOfRangeException(nameof(count),$"a chunk carries at most {ReportLimits.MaxChunkPayloadBytes} bytes.");
            using var w=WireWriter.Rent(catalogue??throw new ArgumentNullException(nameof(catalogue)));
            w.WriteByte((byte)UpMessageType.ReportChunk);
            w.WriteInt64(ackedServerTick);
            w.WriteBytes(reportId,0,reportId.Length);
            w.WriteUInt32(index);
            // The exact byte count rides in the message: the hub must not
            // infer where a chunk ends, and must not accept trailing junk.
            w.WriteUInt32((uint)count);
            // WriteBytes receives offset and count unchecked here. The caller must keep them
            // inside data.
            w.WriteBytes(data,offset,count);
            return w.ToArray();
        }

        public static byte[] EncodeEnd(long ackedServerTick,byte[] reportId,byte[] sha256,IdCatalogue catalogue)
        {
            RequireId(reportId);
            // 32 bytes is the SHA-256 digest length.
            if(sha256==null||sha256.Length!=ReportLimits.Sha256Bytes)
                throw new ArgumentException("sha256 must be 32 bytes.",nameof(sha256));
            using var w=WireWriter.Rent(catalogue??throw new ArgumentNullException(nameof(catalogue)));
            w.WriteByte((byte)UpMessageType.ReportEnd);
            w.WriteInt64(ackedServerTick);
            w.WriteBytes(reportId,0,reportId.Length);
            w.WriteBytes(sha256,0,sha256.Length);
            return w.ToArray();
        }

        // The client->hub type is known above, so the matching protocol
        // type is decoded here. The caller strips the message prefix first,
        // same as PrepShareCodec/ReadyStateCodec are used with.
        public static DecodedReportMessage DecodeUpBody(UpMessageType type,WireReader reader)
        {
            // Every report message starts with the 16-byte report id, whichever type it is.
            var reportId=reader.ReadBytes(ReportLimits.ReportIdBytes);
            switch(type)
            {
                case UpMessageType.ReportBegin:
                    var kindRaw=reader.ReadByte();
                    var total=reader.ReadUInt32();
                    if(reader.HasMore)
                        throw new MalformedPacketException("ReportBegin: trailing bytes.");
                    return new DecodedReportMessage{Type=type,KindRaw=kindRaw,TotalBytes=total,ReportId=reportId};

                case UpMessageType.ReportChunk:
                    var index=reader.ReadUInt32();
                    var count=reader.ReadUInt32();
                    // The declared byte count is checked against the same
                    // 400-byte ceiling the sender enforced, THEN reads
                    // exactly that many bytes, THEN refuses trailing bytes
                    // too, so a peer cannot smuggle extra data past either
                    // declaration.
                    if(count>ReportLimits.MaxChunkPayloadBytes)
                        throw new MalformedPacketException($"ReportChunk: payload {count} over {ReportLimits.MaxChunkPayloadBytes}.");
                    // The cast to int is safe because count was already limited to 400 or less.
                    var chunk=reader.ReadBytes((int)count);
                    if(reader.HasMore)
                        throw new MalformedPacketException("ReportChunk: trailing bytes.");
                    return new DecodedReportMessage{Type=type,Index=index,Payload=chunk,ReportId=reportId};

                case UpMessageType.ReportEnd:
                    var sha=reader.ReadBytes(ReportLimits.Sha256Bytes);
                    if(reader.HasMore)
                        throw new MalformedPacketException("ReportEnd: trailing bytes.");
                    return new DecodedReportMessage{Type=type,Sha256=sha,ReportId=reportId};

                default:
                    // A non-report type reaching this method is rejected as malformed rather than
                    // returned half-decoded.
                    throw new MalformedPacketException($"ReportUploadCodec: {type} is not a report message.");
            }
        }

        public static byte[] EncodeAck(byte[] reportId,ReportAckStatus status)
        {
            RequireId(reportId);
            // There is no catalogue here, so any integers would be written fixed-width. This
            // message carries only raw bytes and bytes.
            using var w=WireWriter.Rent(null);
            w.WriteByte((byte)DownMessageType.ReportAck);
            w.WriteBytes(reportId,0,reportId.Length);
            w.WriteByte((byte)status);
            return w.ToArray();
        }

        public static (byte[] ReportId,ReportAckStatus Status) DecodeAck(WireReader reader)
        {
            var id=reader.ReadBytes(ReportLimits.ReportIdBytes);
            var raw=reader.ReadByte();
            // Unlike a report kind, an unknown ack status fails the decode.
            if(!Enum.IsDefined(typeof(ReportAckStatus),raw))
                throw new MalformedPacketException($"ReportAck: unknown status {raw}.");
            if(reader.HasMore) throw new MalformedPacketException("ReportAck: trailing bytes.");
            return(id,(ReportAckStatus)raw);
        }

        static void RequireId(byte[] reportId)
        {
            if(reportId==null||reportId.Length!=ReportLimits.ReportIdBytes)
                throw new ArgumentException("reportId must be 16 bytes.",nameof(reportId));
        }
    }
}
