/*
 * Turns lobby-side protocol outcomes into localized text through Loc.T. Error maps every request
 * failure the lobby can report to its own string key, while Closed maps the reason a room closed
 * to a notice or to null. HostedMatchReturn.NoticeFor hands its ReturnToLobby case straight to
 * Closed, so a null here means the lobby shows no notice after a match ends that way. Neither
 * method keeps state, and each can be called at any time for any enum value.
 */
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    public static class LobbyMessages
    {
        // No LobbyError maps to the literal "unknown error".
        public static string Error(LobbyError error)
        {
            // Every listed failure has a key under lobby.error, with a few exceptions:
            // NeedClassForEveryone and NeedPlayersOnBothTeams use shortened key names.
            // ServerUpdating reads its wording from the notice namespace instead. Renaming an enum
            // member does not rename its key, so the key strings must be kept in step with the
            // localization tables by hand.
            switch (error)
            {
                case LobbyError.NotInRoom: return Loc.T("lobby.error.notInRoom");
                case LobbyError.AlreadyInRoom: return Loc.T("lobby.error.alreadyInRoom");
                case LobbyError.RoomNotFound: return Loc.T("lobby.error.roomNotFound");
                case LobbyError.RoomFull: return Loc.T("lobby.error.roomFull");
                case LobbyError.SpectatorsFull: return Loc.T("lobby.error.spectatorsFull");
                case LobbyError.NotOwner: return Loc.T("lobby.error.notOwner");
                case LobbyError.NotWaiting: return Loc.T("lobby.error.notWaiting");
                case LobbyError.InvalidSlot: return Loc.T("lobby.error.invalidSlot");
                case LobbyError.SlotTaken: return Loc.T("lobby.error.slotTaken");
                case LobbyError.UnknownClass: return Loc.T("lobby.error.unknownClass");
                case LobbyError.ClassTaken: return Loc.T("lobby.error.classTaken");
                case LobbyError.NoSuchPlayer: return Loc.T("lobby.error.noSuchPlayer");
                case LobbyError.InvalidName: return Loc.T("lobby.error.invalidName");
                case LobbyError.InvalidSettings: return Loc.T("lobby.error.invalidSettings");
                case LobbyError.NeedClassForEveryone: return Loc.T("lobby.error.needClass");
                case LobbyError.NeedPlayersOnBothTeams: return Loc.T("lobby.error.needBothTeams");
                case LobbyError.ChatRejected: return Loc.T("lobby.error.chatRejected");
                case LobbyError.RateLimited: return Loc.T("lobby.error.rateLimited");
                case LobbyError.CannotKickSelf: return Loc.T("lobby.error.cannotKickSelf");
                case LobbyError.IsSpectator: return Loc.T("lobby.error.isSpectator");
                case LobbyError.NotSpectator: return Loc.T("lobby.error.notSpectator");
                case LobbyError.ServerUpdating: return Loc.T("notice.serverUpdating");
                case LobbyError.WrongMode: return Loc.T("lobby.error.wrongMode");
                case LobbyError.InvalidParty: return Loc.T("lobby.error.invalidParty");
                case LobbyError.PartyFull: return Loc.T("lobby.error.partyFull");
                case LobbyError.NeedTwoOpponents: return Loc.T("lobby.error.needTwoOpponents");
                case LobbyError.ServerBusy: return Loc.T("lobby.error.serverBusy");
                case LobbyError.SexUnavailable: return Loc.T("lobby.error.sexUnavailable");
                case LobbyError.Muted: return Loc.T("lobby.error.muted");
                case LobbyError.PartyNotFound: return Loc.T("lobby.error.partyNotFound");
                case LobbyError.AlreadyInParty: return Loc.T("lobby.error.alreadyInParty");
                case LobbyError.NotInParty: return Loc.T("lobby.error.notInParty");
                case LobbyError.NotPartyLeader: return Loc.T("lobby.error.notPartyLeader");
                case LobbyError.PartyLocked: return Loc.T("lobby.error.partyLocked");
                case LobbyError.AlreadyQueued: return Loc.T("lobby.error.alreadyQueued");
                case LobbyError.NotQueued: return Loc.T("lobby.error.notQueued");
                case LobbyError.BusyElsewhere: return Loc.T("lobby.error.busyElsewhere");
                // Any value not listed above lands here, including a member added to LobbyError
                // later or an integer cast to the enum. That way the player still sees a readable
                // generic line instead of nothing.
                default: return Loc.T("lobby.error.generic");
            }
        }

        // Null for the other reasons, such as the player's own back button:
        // a notice floating over the title would be noise, not news.
        public static string Closed(RoomCloseReason reason)
        {
            // Only four reasons produce text; the null for every other reason is what NoticeFor
            // returns unchanged for ReturnToLobby.
            switch (reason)
            {
                case RoomCloseReason.OwnerLeft: return Loc.T("lobby.closed.ownerLeft");
                case RoomCloseReason.Kicked: return Loc.T("lobby.closed.kicked");
                case RoomCloseReason.ServerShutdown: return Loc.T("lobby.closed.serverShutdown");
                // A joint queue exit is news.
                case RoomCloseReason.MatchCancelled: return Loc.T("mm.closed.cancelled");
                default: return null;
            }
        }
    }
}
