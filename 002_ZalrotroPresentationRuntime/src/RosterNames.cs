using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Resolves a sender's player id to its public id, looking first at the room's
    /// spectators and then at the match roster, for local block filtering.
    /// </summary>
    public static class BlockedSenders
    {
        /// <summary>
        /// The sender's public id in this match/room, or "" when it is not there.
        /// </summary>
        public static string PublicIdInMatch(IReadOnlyList<MatchRosterEntry> roster,
                                             int senderPlayerId, RoomStateData room = null)
        {
            // Spectators are searched before the roster, so an id in both resolves to its
            // spectator entry.
            if (room != null)
                foreach (RoomMember member in room.Spectators)
                    if (member != null && member.PlayerId == senderPlayerId)
                        return member.PublicId ?? "";
            if (roster != null)
                for (int i = 0; i < roster.Count; i++)
                    if (roster[i].PlayerId == senderPlayerId)
                        return roster[i].PublicId ?? "";
            return "";
        }

        /// <summary>
        /// True when the sender is found in this match/room and is blocked; a sender
        /// that cannot be found is never treated as blocked.
        /// </summary>
        public static bool InMatch(BlockList blocks, IReadOnlyList<MatchRosterEntry> roster,
                                   int senderPlayerId, RoomStateData room = null)
        {
            // An empty or missing block list short-circuits before any search.
            if (blocks == null || blocks.Count == 0) return false;
            if (room != null)
                foreach (RoomMember member in room.Spectators)
                    if (member != null && member.PlayerId == senderPlayerId)
                        return blocks.IsBlocked(member.PublicId);
            if (roster == null) return false;
            for (int i = 0; i < roster.Count; i++)
                if (roster[i].PlayerId == senderPlayerId)
                    return blocks.IsBlocked(roster[i].PublicId);
            return false;
        }
    }

    public static class RosterNames
    {
        public static string Of(IReadOnlyList<MatchRosterEntry> roster, int playerId)
        {
            if (roster != null)
                for (int i = 0; i < roster.Count; i++)
                    if (roster[i].PlayerId == playerId) return roster[i].Nickname;
            // Not a known seat: fall back to the player id ordinal.
            return "P" + playerId.ToString();
        }
    }
}
