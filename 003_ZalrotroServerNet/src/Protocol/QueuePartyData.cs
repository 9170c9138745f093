using System;
using System.Collections.Generic;

namespace Zalrotro.Server.Net.Protocol
{
    // One pre-queue party. LeaderPlayerId marks the leader; members carry their last picked class and sex.
    public sealed class QueuePartyMember
    {
        public int PlayerId { get; init; }
        public string Nickname { get; init; } = "";
        public string LastClassId { get; init; } = "";
        public CharacterSex LastSex { get; init; }
    }

    public sealed class QueuePartyData
    {
        // Largest party size.
        public const int MaxMembers = 5;

        public int LeaderPlayerId { get; init; }
        public string Code { get; init; } = "";
        public bool Locked { get; init; }
        /// <summary>
        /// Defaults to empty; whether the leader appears in this list is not enforced here.
        /// </summary>
        public IReadOnlyList<QueuePartyMember> Members { get; init; } = Array.Empty<QueuePartyMember>();
    }
}
