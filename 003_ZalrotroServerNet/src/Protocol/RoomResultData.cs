/*
 * Two data holders for a finished room: the result with winners and scores, and a read-only member
 * record with identity, class, sex, bot flag and skins. WinnerPlayerIds starts as an empty array
 * rather than null.
 */
using System;
using Zalrotro.Simulation;

namespace Zalrotro.Server.Net.Protocol
{
    public sealed class RoomResultData
    {
        public int WinnerTeam { get; init; }
        public System.Collections.Generic.IReadOnlyList<int> WinnerPlayerIds { get; init; } = Array.Empty<int>();
        public int ScoreA { get; init; }
        public int ScoreB { get; init; }
        public bool Surrendered { get; init; }
        // The completed room's mode.
        public RoomMode Mode { get; init; }
    }

    public sealed class RoomMember
    {
        public int PlayerId { get; }
        public string Nickname { get; }
        public string ClassId { get; }
        // Which party this member came from; 0 when the caller doesn't track parties.
        public int PartyId { get; }
        public CharacterSex Sex { get; }
        public bool IsBot { get; }
        public string PublicId { get; }
        public System.Collections.Generic.IReadOnlyList<ushort> Skins { get; }
        /// <summary>
        /// Null skins become an empty array, and a null publicId or classId becomes an empty
        /// string; nickname is stored as given, so it may be null.
        /// </summary>
        public RoomMember(int playerId, string nickname, string classId, int partyId = 0, CharacterSex sex = CharacterSex.Male, bool isBot = false, string publicId = "", System.Collections.Generic.IReadOnlyList<ushort> skins = null)
        { System.Collections.Generic.IReadOnlyList<ushort> cs = skins; if (skins == null) { cs = System.Array.Empty<ushort>(); } Skins = cs; PublicId = publicId ?? ""; IsBot = isBot; Sex = sex; PlayerId = playerId; Nickname = nickname; ClassId = classId ?? ""; PartyId = partyId; }
    }
}
