namespace Zalrotro.Server.Net.Protocol
{
    using System;

    // A server- or hub-emitted advisory line that has no typed protocol
    // message of its own. Wire: type byte, kind byte, then the line as a
    // length-prefixed UTF-8 short string.
    public static class ServerNoticeCodec
    {
        public static byte[] Encode(ServerNoticeKind kind,string message)
        {
            using var w=WireWriter.Rent(null);
            w.WriteByte((byte)DownMessageType.ServerNotice);
            w.WriteByte((byte)kind);
            // ReadShortString takes at most 255 bytes, so longer text is cut to fit.
            w.WriteShortString(Truncate(message??""));
            return w.ToArray();
        }

        public static (ServerNoticeKind Kind,string Message) Decode(WireReader reader)
        {
            var raw=reader.ReadByte();
            if(!Enum.IsDefined(typeof(ServerNoticeKind),raw))
                throw new MalformedPacketException($"ServerNotice: unknown kind {raw}.");
            var text=reader.ReadShortString();
            if(reader.HasMore) throw new MalformedPacketException("ServerNotice: trailing bytes.");
            return((ServerNoticeKind)raw,text);
        }

        static string Truncate(string message)
        {
            while(System.Text.Encoding.UTF8.GetByteCount(message)>byte.MaxValue) message=message.Substring(0,message.Length-1);
            return message;
        }
    }
}
