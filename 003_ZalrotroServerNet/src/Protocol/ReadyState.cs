/*
 * Carries per-team ready and connected counts, plus the receiving team's per-player ready flags,
 * in one ReadyState message. ReadyStateMessage holds teams A and B in fixed fields and any other
 * team in ExtraTeams, and Ready and Connected hide that split. Encode writes the A/B counts, the
 * flag list and the extra-team records. Decode reads them back from just after the type byte,
 * bounds each count before allocating, and rejects trailing bytes.
 */
namespace Zalrotro.Server.Net.Protocol
{
    using System;
    using System.Collections.Generic;
    using Zalrotro.Simulation;
    public readonly struct ReadyFlag
    {
        public readonly int PlayerId;
        public readonly bool Ready;

        public ReadyFlag(int playerId,bool ready)
        {
            PlayerId=playerId;
            Ready=ready;
        }
    }

    public readonly struct ReadyTeamCount
    {
        public readonly Team Team;
        public readonly int Ready;
        public readonly int Connected;

        public ReadyTeamCount(Team team,int ready,int connected)
        {
            Team=team;
            Ready=ready;
            Connected=connected;
        }
    }

    public sealed class ReadyStateMessage
    {
        public int ReadyA;
        public int ConnectedA;
        public int ReadyB;
        public int ConnectedB;

        // Teams A and B keep their own fields; any further team is looked
        // up in ExtraTeams. Use these lookups rather than naming
        // .ReadyA/.ReadyB directly anywhere team-generic.
        public int Ready(Team team)=>team==Team.A?ReadyA:team==Team.B?ReadyB:ExtraCount(team,static t=>t.Ready);
        public int Connected(Team team)=>team==Team.A?ConnectedA:team==Team.B?ConnectedB:ExtraCount(team,static t=>t.Connected);

        /// <summary>
        /// Linear scan over ExtraTeams; if a team appears twice, the first entry wins.
        /// </summary>
        int ExtraCount(Team team,Func<ReadyTeamCount,int> pick)
        {
            foreach(var entry in ExtraTeams)
                if(entry.Team==team)
                    return pick(entry);
            return 0;
        }
        /// <summary>
        /// Both lists start empty instead of null, so the lookups and Encode can enumerate them on
        /// a freshly built message.
        /// </summary>
        public IReadOnlyList<ReadyFlag> OwnTeamFlags=Array.Empty<ReadyFlag>();
        public IReadOnlyList<ReadyTeamCount> ExtraTeams=Array.Empty<ReadyTeamCount>();
    }

    // Ready counts for every team in a single broadcast: teams A and B ride
    // fixed fields, then the own team's flags, then a count byte and one
    // record per further team.
    public static class ReadyStateCodec
    {
        public const int MaxFlags=16; // upper bound on participants per room, defensive
        /// <summary>
        /// 18 extra teams plus A and B gives 20; Decode also uses MaxExtraTeams+2 as the first
        /// extra-team byte it refuses.
        /// </summary>
        public const int MaxExtraTeams=18; // covers 20 teams total (A/B above) at the ceiling

        public static byte[] Encode(ReadyStateMessage m,IdCatalogue catalogue)
        {
            if(m.OwnTeamFlags.Count>MaxFlags) throw new ArgumentException("ReadyState: too many flags.",nameof(m));
            using var w=WireWriter.Rent(catalogue??throw new ArgumentNullException(nameof(catalogue)));
            w.WriteByte((byte)DownMessageType.ReadyState);
            w.WriteByte((byte)m.ReadyA);
            w.WriteByte((byte)m.ConnectedA);
            w.WriteByte((byte)m.ReadyB);
            w.WriteByte((byte)m.ConnectedB);
            w.WriteByte((byte)m.OwnTeamFlags.Count);
            foreach(var f in m.OwnTeamFlags)
            {
                w.WriteInt32(f.PlayerId);
                w.WriteBool(f.Ready);
            }
            if(m.ExtraTeams.Count>MaxExtraTeams) throw new ArgumentException("ReadyState: too many extra teams.",nameof(m));
            w.WriteByte((byte)m.ExtraTeams.Count);
            foreach(var extra in m.ExtraTeams)
            {
                w.WriteTeam(extra.Team);
                w.WriteByte((byte)extra.Ready);
                w.WriteByte((byte)extra.Connected);
            }
            return w.ToArray();
        }

        public static ReadyStateMessage Decode(WireReader reader)
        {
            // The four A/B counts are read first, in initializer order, matching the four bytes
            // Encode writes right after the type byte.
            var m=new ReadyStateMessage
            {
                ReadyA=reader.ReadByte(),
                ConnectedA=reader.ReadByte(),
                ReadyB=reader.ReadByte(),
                ConnectedB=reader.ReadByte()
            };
            // The flag count is bounded before it sizes the list, so a forged count costs at most
            // 16 records.
            var flagCount=reader.ReadByte();
            WireReader.RequireWithinBudget(flagCount,MaxFlags,"ReadyState flag count");
            var flags=new List<ReadyFlag>(flagCount);
            // Argument order reads PlayerId before Ready, matching the order Encode writes each
            // flag.
            for(var i=0;i<flagCount;i++) flags.Add(new ReadyFlag(reader.ReadInt32(),reader.ReadBool()));
            var extraCount=reader.ReadByte();
            WireReader.RequireWithinBudget(extraCount,MaxExtraTeams,"ReadyState extra team count");
            var extras=new List<ReadyTeamCount>(extraCount);
            for(var i=0;i<extraCount;i++)
            {
                var team=reader.ReadTeam();
                // Teams A and B travel in the fixed fields, so an extra record may only carry a
                // team byte above Team.B and below 20; anything else is refused as malformed.
                if((byte)team<=(byte)Team.B||(byte)team>=MaxExtraTeams+2)
                    throw new MalformedPacketException($"ReadyState: bad extra team {(byte)team}.");
                extras.Add(new ReadyTeamCount(team,reader.ReadByte(),reader.ReadByte()));
            }
            if(reader.HasMore) throw new MalformedPacketException("ReadyState: trailing bytes.");
            m.OwnTeamFlags=flags;
            m.ExtraTeams=extras;
            return m;
        }
    }
}
