using System;
using System.Collections.Generic;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>
    /// The authoritative HP, MaxHp and Death values for every Ally the viewer owns.
    /// Allies sit in another player's Vision group and are normally hidden, but
    /// the icon shows whether hurting one is safe - so those fields cross
    /// here instead. This channel holds no other Ally field: position and facing
    /// stay behind the Vision gate.
    /// </summary>
    public static class AllyVitalsCodec
    {
        /// <summary>
        /// Caps the entry list so the count fits the single count byte and a decoder can bound its
        /// allocation; Encode and Decode both enforce it.
        /// </summary>
        public const int MaxEntries = 64;

        public static byte[] Encode(IReadOnlyList<AllyVitalsEntry> entries, IdCatalogue catalogue)
        {
            // Rejects before renting a writer, so an oversized list never yields a partial frame.
            if (entries.Count > MaxEntries)
                throw new ArgumentException(
                    $"AllyVitals: {entries.Count} entries, over the {MaxEntries} limit.", nameof(entries));
            using var writer = WireWriter.Rent(catalogue ?? throw new ArgumentNullException(nameof(catalogue)));
            writer.WriteByte((byte)DownMessageType.AllyVitals);
            // One byte for the count; the MaxEntries check above keeps the cast from wrapping.
            writer.WriteByte((byte)entries.Count);
            foreach (var entry in entries)
            {
                writer.WriteEntityId(entry.EntityId);
                writer.WriteInt32(entry.Hp);
                writer.WriteInt32(entry.MaxHp);
                writer.WriteBool(entry.IsDead);
            }
            return writer.ToArray();
        }

        public static IReadOnlyList<AllyVitalsEntry> Decode(WireReader reader)
        {
            // Read the count as an unsigned byte and check it against the budget before sizing the
            // list, so a forged count cannot force a large allocation.
            byte count = reader.ReadByte();
            WireReader.RequireWithinBudget(count, MaxEntries, "AllyVitals entry count");
            var entries = new List<AllyVitalsEntry>(count);
            for (int i = 0; i < count; i++)
                entries.Add(new AllyVitalsEntry(reader.ReadEntityId(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadBool()));
            // A well-formed frame ends exactly after the last entry; any leftover byte marks the
            // packet as malformed.
            if (reader.HasMore)
                throw new MalformedPacketException("AllyVitals: trailing bytes.");
            return entries;
        }
    }
}
