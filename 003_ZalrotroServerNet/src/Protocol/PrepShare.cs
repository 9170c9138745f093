/*
 * Packs one team's prep state into a single PrepShare message and reads it back. Encode writes the
 * type byte, a count byte and one fixed-order record per PrepShareEntry. Decode starts at the
 * count byte, so the caller has already consumed the type byte. It rebuilds the records in the
 * same field order and refuses more than MaxEntries records or any leftover bytes.
 */
namespace Zalrotro.Server.Net.Protocol
{
    using System;
    using System.Collections.Generic;
    using Zalrotro.Simulation;
    public readonly struct PrepShareEntry
    {
        public readonly int PlayerId;
        public readonly string? HeldItemId;
        public readonly PlayerBuild Build;
        public readonly int HpPotions;
        public readonly int SpPotions;

        public PrepShareEntry(int playerId,string? heldItemId,PlayerBuild build,int hpPotions,int spPotions)
        {
            PlayerId=playerId;
            HeldItemId=heldItemId;
            Build=build;
            HpPotions=hpPotions;
            SpPotions=spPotions;
        }
    }

    // A broadcast of one team's prep state: a count byte, then one record
    // per entry, the whole batch in a single message.
    public static class PrepShareCodec
    {
        public const int MaxEntries=16; // upper bound on participants per room, defensive

        /// <summary>
        /// Saturates a stat into one byte: 300 becomes 255 and -5 becomes 0, so an out-of-range
        /// stat is capped instead of wrapping.
        /// </summary>
        static byte Clamp(int v)=>(byte)(v<0?0:v>255?255:v);

        public static byte[] Encode(IReadOnlyList<PrepShareEntry> entries,IdCatalogue catalogue)
        {
            // Keeps the count within one byte and within the bound Decode enforces; 17 entries
            // throw here instead of producing a message Decode would refuse.
            if(entries.Count>MaxEntries)
                throw new ArgumentException($"PrepShare: {entries.Count} entries, over the {MaxEntries} limit.",nameof(entries));
            using var w=WireWriter.Rent(catalogue??throw new ArgumentNullException(nameof(catalogue)));
            w.WriteByte((byte)DownMessageType.PrepShare);
            w.WriteByte((byte)entries.Count);
            foreach(var e in entries)
            {
                w.WriteInt32(e.PlayerId);
                w.WriteNullableShortString(e.HeldItemId);
                w.WriteByte(Clamp(e.Build.Str));
                w.WriteByte(Clamp(e.Build.Agi));
                w.WriteByte(Clamp(e.Build.Vit));
                w.WriteByte(Clamp(e.Build.IntStat));
                w.WriteByte(Clamp(e.Build.Dex));
                // Potion counts are not clamped; they travel as full Int32 values.
                w.WriteInt32(e.HpPotions);
                w.WriteInt32(e.SpPotions);
            }
            return w.ToArray();
        }

        public static List<PrepShareEntry> Decode(WireReader reader)
        {
            var count=reader.ReadByte();
            WireReader.RequireWithinBudget(count,MaxEntries,"PrepShare entry count");
            var result=new List<PrepShareEntry>(count);
            for(var i=0;i<count;i++)
            {
                var playerId=reader.ReadInt32();
                var held=reader.ReadNullableShortString();
                // Arguments are evaluated left to right, so the five stat bytes are read in the
                // Str, Agi, Vit, IntStat, Dex order Encode wrote them; reordering either side
                // swaps stats without any error.
                var build=new PlayerBuild(reader.ReadByte(),reader.ReadByte(),reader.ReadByte(),reader.ReadByte(),reader.ReadByte());
                var hp=reader.ReadInt32();
                var sp=reader.ReadInt32();
                result.Add(new PrepShareEntry(playerId,held,build,hp,sp));
            }
            if(reader.HasMore) throw new MalformedPacketException("PrepShare: trailing bytes.");
            return result;
        }
    }
}
