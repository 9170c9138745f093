using System.Collections.Generic;
using Zalrotro.Server;
using Zalrotro.Server.Net.Match;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    // The hosted-match handover: the counts at start tell a server return
    // apart from an ordinary start.
    public sealed class HostedMatchHandover
    {
        public GatedClientTransport Gate;
        public int PlayerId;
        public string ArenaId = "";
        /// <summary>
        /// Counts seen when the match started; only increases past them count as a return.
        /// </summary>
        public int RoomStateCountAtStart;
        public int RoomClosedCountAtStart;
    }

    public static class HostedMatchReturn
    {
        // The lobby room state means the member flag was cleared. A close is
        // different: the authoritative room itself is gone and the lobby list
        // is the truthful place to land. MatchRejected is deliberately not a
        // close.
        public static HostedMatchOutcome Decide(
            bool transportDisconnected, bool matchRejected,
            RoomStateData room, int roomStateCount, int roomClosedCount,
            int roomStateCountAtStart, int roomClosedCountAtStart)
        {
            // A lost transport wins over every other signal.
            if (transportDisconnected) return HostedMatchOutcome.Disconnected;
            // Before the close branch on purpose: a close count that happened
            // to already be there must not win over a rejection.
            if (matchRejected) return HostedMatchOutcome.Rejected;
            // No room and a new close since the start: e.g. 2 closes at start and 3 now returns to
            // the lobby.
            if (room == null && roomClosedCount > roomClosedCountAtStart)
                return HostedMatchOutcome.ReturnToLobby;
            // The room must have a newer state than at start and be waiting again; an older count
            // or a running room stays.
            if (room != null && roomStateCount > roomStateCountAtStart
                && room.Status == RoomStatusKind.Waiting)
                return HostedMatchOutcome.ReturnToRoom;
            return HostedMatchOutcome.Stay;
        }

        public static RoomMatchResult ToRoomResult(RoomResultData data)
        {
            if (data == null) return null;
            return new RoomMatchResult
            {
                ScoreA = data.ScoreA,
                ScoreB = data.ScoreB,
                WinnerTeam = data.WinnerTeam,
                WinnerPlayerIds = new List<int>(data.WinnerPlayerIds).ToArray(),
                Surrendered = data.Surrendered,
                Mode = data.Mode,
            };
        }

        // The place a match's end becomes lobby wording.
        public static string NoticeFor(HostedMatchOutcome outcome, RoomCloseReason? closed)
        {
            switch (outcome)
            {
                case HostedMatchOutcome.ReturnToLobby:
                    // With no known close reason the return is silent.
                    if (!closed.HasValue) return null;
                    return LobbyMessages.Closed(closed.Value);
                case HostedMatchOutcome.Disconnected:
                    return Loc.T("match.connectionLost");
                case HostedMatchOutcome.Rejected:
                    return Loc.T("match.rejected");
                default:
                    return null;
            }
        }
    }
}
