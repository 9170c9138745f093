/*
 * Checks chat text and turns chat and ping messages into bytes, in both directions.
 * ChatRules.TryNormalize cleans raw text and only then checks its length. Each encoder writes a
 * message-type byte and then its fields. The matching decoder reads the same fields in the same
 * order, rejects unknown enum bytes and throws on trailing bytes. Server-bound ChatLine and
 * PingShown carry the sender's player id. Server-bound ChatSend and PingSend carry an acked server
 * tick instead, and the caller must read that tick and the type byte before calling the body
 * decoders. Chat text is capped at MaxWireBytes both when written and when read.
 */
using System;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>Chat/Ping rules shared by client-side pre-validation and server re-validation.</summary>
    public static class ChatRules
    {
        /// <summary>
        /// Lengths count UTF-16 code units after trimming, so a surrogate pair uses two of the 120.
        /// MaxWireBytes works out to 120 * 3 = 360.
        /// </summary>
        public const int MinChars = 1, MaxChars = 120;
        /// <summary>Bytes the encoded text may occupy on the wire (worst legal payload).</summary>
        public const int MaxWireBytes = MaxChars * 3;

        /// <summary>
        /// Drop bidi controls, controls, line and paragraph separators and
        /// malformed surrogates, trim outer whitespace, then the result must
        /// be 1-120 UTF-16 characters. Null is rejected before any other work.
        /// </summary>
        public static bool TryNormalize(string raw, out string text)
        {
            text = null;
            if (raw == null) return false;
            // The output is never longer than the input, so raw.Length is a safe capacity that
            // never forces a regrow.
            var sb = new System.Text.StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (IsStripped(c)) continue;
                if (char.IsHighSurrogate(c))
                {
                    if (i + 1 < raw.Length && char.IsLowSurrogate(raw[i + 1]))
                        sb.Append(c).Append(raw[++i]);
                    continue; // lone high surrogate - malformed
                }
                if (char.IsLowSurrogate(c)) continue; // lone low surrogate - malformed
                sb.Append(c);
            }
            string trimmed = sb.ToString().Trim();
            // Input that is empty after stripping and trimming, such as all spaces, fails here,
            // and text stays null.
            if (trimmed.Length < MinChars || trimmed.Length > MaxChars) return false;
            text = trimmed;
            return true;
        }

        /// <summary>
        /// The explicit bidi code points are tested first. Everything else falls through to the
        /// Unicode category test.
        /// </summary>
        private static bool IsStripped(char c)
        {
            // Bidi controls (LRM, RLM, the LRE..RLO / LRI..PDI block).
            if (c == 0x200E || c == 0x200F || (c >= 0x202A && c <= 0x202E) || (c >= 0x2066 && c <= 0x2069))
                return true;
            // The Control category includes tab, CR and LF, so multi-line input collapses onto a
            // single line rather than keeping its breaks.
            var cat = char.GetUnicodeCategory(c);
            return cat == System.Globalization.UnicodeCategory.LineSeparator
                || cat == System.Globalization.UnicodeCategory.ParagraphSeparator
                || cat == System.Globalization.UnicodeCategory.Control;
        }
    }

    public readonly struct ChatLineEntry
    {
        public readonly int SenderPlayerId; public readonly ChatChannel Channel; public readonly string Text;
        public ChatLineEntry(int senderPlayerId, ChatChannel channel, string text) { SenderPlayerId = senderPlayerId; Channel = channel; Text = text; }
    }

    public readonly struct PingShownEntry
    {
        public readonly int SenderPlayerId; public readonly PingKind Kind; public readonly Cell Cell;
        /// <summary>
        /// Null means the ping points only at Cell. It is written and read as a nullable entity id.
        /// </summary>
        public readonly EntityId? Entity;
        public PingShownEntry(int senderPlayerId, PingKind kind, Cell cell, EntityId? entity) { SenderPlayerId = senderPlayerId; Kind = kind; Cell = cell; Entity = entity; }
    }

    /// <summary>Decoded upstream ChatSend body (after the AckedServerTick).</summary>
    public readonly struct DecodedChatSend
    {
        public readonly ChatChannel Channel; public readonly string Text;
        public DecodedChatSend(ChatChannel channel, string text) { Channel = channel; Text = text; }
    }

    /// <summary>Decoded upstream PingSend body (after the AckedServerTick).</summary>
    public readonly struct DecodedPingSend
    {
        public readonly PingKind Kind; public readonly Cell Cell; public readonly EntityId? Entity;
        public DecodedPingSend(PingKind kind, Cell cell, EntityId? entity) { Kind = kind; Cell = cell; Entity = entity; }
    }

    public static class ChatPingCodec
    {
        public static byte[] EncodeChatLine(in ChatLineEntry entry, IdCatalogue catalogue)
        {
            using var writer = WireWriter.Rent(catalogue ?? throw new ArgumentNullException(nameof(catalogue)));
            writer.WriteByte((byte)DownMessageType.ChatLine);
            writer.WriteInt32(entry.SenderPlayerId);
            writer.WriteByte((byte)entry.Channel);
            // Null text goes out as an empty string. The decoder does not call TryNormalize, so an
            // empty string can come back from DecodeChatLine.
            writer.WriteBoundedString(entry.Text ?? "", ChatRules.MaxWireBytes);
            return writer.ToArray();
        }

        public static ChatLineEntry DecodeChatLine(WireReader reader)
        {
            int sender = reader.ReadInt32();
            var channel = ReadChannel(reader);
            // Only the byte bound is checked here. Character rules and length rules are not
            // applied on decode.
            string text = reader.ReadBoundedString(ChatRules.MaxWireBytes);
            if (reader.HasMore) throw new MalformedPacketException("ChatLine: trailing bytes.");
            return new ChatLineEntry(sender, channel, text);
        }

        public static byte[] EncodePingShown(in PingShownEntry entry, IdCatalogue catalogue)
        {
            using var writer = WireWriter.Rent(catalogue ?? throw new ArgumentNullException(nameof(catalogue)));
            writer.WriteByte((byte)DownMessageType.PingShown);
            writer.WriteInt32(entry.SenderPlayerId);
            writer.WriteByte((byte)entry.Kind);
            writer.WriteCell(entry.Cell);
            writer.WriteNullableEntityId(entry.Entity);
            return writer.ToArray();
        }

        public static PingShownEntry DecodePingShown(WireReader reader)
        {
            int sender = reader.ReadInt32();
            var kind = ReadKind(reader);
            var cell = reader.ReadCell();
            var entity = reader.ReadNullableEntityId();
            if (reader.HasMore) throw new MalformedPacketException("PingShown: trailing bytes.");
            return new PingShownEntry(sender, kind, cell, entity);
        }

        public static byte[] EncodeChatSend(long ackedServerTick, ChatChannel channel, string text, IdCatalogue catalogue)
        {
            using var writer = WireWriter.Rent(catalogue ?? throw new ArgumentNullException(nameof(catalogue)));
            writer.WriteByte((byte)UpMessageType.ChatSend);
            // The tick comes before the channel. DecodeChatSendBody expects the caller to have
            // consumed both the type byte and this tick.
            writer.WriteInt64(ackedServerTick);
            writer.WriteByte((byte)channel);
            writer.WriteBoundedString(text ?? "", ChatRules.MaxWireBytes);
            return writer.ToArray();
        }

        public static byte[] EncodePingSend(long ackedServerTick, PingKind kind, Cell cell, EntityId? entity, IdCatalogue catalogue)
        {
            using var writer = WireWriter.Rent(catalogue ?? throw new ArgumentNullException(nameof(catalogue)));
            writer.WriteByte((byte)UpMessageType.PingSend);
            writer.WriteInt64(ackedServerTick);
            writer.WriteByte((byte)kind);
            writer.WriteCell(cell);
            writer.WriteNullableEntityId(entity);
            return writer.ToArray();
        }

        /// <summary>Upstream payload after the type byte and AckedServerTick.</summary>
        internal static DecodedChatSend DecodeChatSendBody(WireReader reader)
        {
            var channel = ReadChannel(reader);
            string text = reader.ReadBoundedString(ChatRules.MaxWireBytes);
            // Any leftover byte means the frame does not match this layout, so the whole message
            // is rejected.
            if (reader.HasMore) throw new MalformedPacketException("ChatSend: trailing bytes.");
            return new DecodedChatSend(channel, text);
        }

        /// <summary>Upstream payload after the type byte and AckedServerTick.</summary>
        internal static DecodedPingSend DecodePingSendBody(WireReader reader)
        {
            var kind = ReadKind(reader);
            var cell = reader.ReadCell();
            var entity = reader.ReadNullableEntityId();
            if (reader.HasMore) throw new MalformedPacketException("PingSend: trailing bytes.");
            return new DecodedPingSend(kind, cell, entity);
        }

        private static ChatChannel ReadChannel(WireReader reader)
        {
            byte raw = reader.ReadByte();
            // Unknown values are rejected here, so the cast below only ever yields a defined
            // ChatChannel.
            if (!Enum.IsDefined(typeof(ChatChannel), raw))
                throw new MalformedPacketException($"Chat: unknown channel {raw}.");
            return (ChatChannel)raw;
        }

        private static PingKind ReadKind(WireReader reader)
        {
            byte raw = reader.ReadByte();
            // This uses the same check as ReadChannel, which keeps undefined PingKind bytes out of
            // decoded pings.
            if (!Enum.IsDefined(typeof(PingKind), raw))
                throw new MalformedPacketException($"Ping: unknown kind {raw}.");
            return (PingKind)raw;
        }
    }
}
