/*
 * Declares the byte-backed codes for the lobby side of the protocol. They cover the kind of each
 * client request, the error a request can fail with and the kind of each server push. They also
 * cover the room, match and queue values those messages carry. Each member has an explicit number,
 * so the value on the wire is fixed by that number, not by member order; renumbering a member
 * breaks agreement with peers built against the old value.
 */
using System;

// Lobbies and rooms: typed requests up, push messages down.

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>
    /// Owner actions are not one numeric block: OwnerStart ends at 13, but OwnerSetMode (15) and
    /// OwnerSetBotFill (18) come after RoomChat (14) and SetParty (16), so a range such as 8 to 13
    /// misses some owner requests.
    /// </summary>
    public enum LobbyRequestKind : byte
    {
        ListRooms = 0,
        CreateRoom = 1,
        JoinRoom = 2,
        LeaveRoom = 3,
        TakeSlot = 4,
        PickClass = 5,
        MoveToSpectators = 6,
        MoveToPlayers = 7,
        OwnerMove = 8,
        OwnerKick = 9,
        OwnerShuffle = 10,
        OwnerRename = 11,
        OwnerSettings = 12,
        OwnerStart = 13,
        RoomChat = 14,
        OwnerSetMode = 15,
        SetParty = 16,
        PickSex = 17,
        OwnerSetBotFill = 18,
        QueueEnter = 19,
        QueueLeave = 20,
        QueuePlayWithBots = 21,
        PartyCreate = 22,
        PartyJoin = 23,
        PartyLeave = 24,
        PartyKick = 25,
        MatchAccept = 26,
        MatchDecline = 27,
        Heartbeat = 28,
    }

    // New codes append.
    public enum LobbyError : byte
    {
        /// <summary>
        /// None is zero, the enum's default value, so a LobbyError that was never assigned reads as
        /// no error.
        /// </summary>
        None = 0,
        NotInRoom = 1,
        AlreadyInRoom = 2,
        RoomNotFound = 3,
        RoomFull = 4,
        SpectatorsFull = 5,
        NotOwner = 6,
        NotWaiting = 7,
        InvalidSlot = 8,
        SlotTaken = 9,
        UnknownClass = 10,
        ClassTaken = 11,
        NoSuchPlayer = 12,
        InvalidName = 13,
        InvalidSettings = 14,
        NeedClassForEveryone = 15,
        NeedPlayersOnBothTeams = 16,
        ChatRejected = 17,
        RateLimited = 18,
        CannotKickSelf = 19,
        IsSpectator = 20,
        NotSpectator = 21,
        ServerUpdating = 22,
        WrongMode = 23,
        InvalidParty = 24,
        PartyFull = 25,
        NeedTwoOpponents = 26,
        ServerBusy = 27,
        SexUnavailable = 28,
        Muted = 29,
        PartyNotFound = 30,
        AlreadyInParty = 31,
        NotInParty = 32,
        NotPartyLeader = 33,
        PartyLocked = 34,
        AlreadyQueued = 35,
        NotQueued = 36,
        BusyElsewhere = 37,
    }

    public enum LobbyPushKind : byte
    {
        Welcome = 0,
        RoomList = 1,
        RoomState = 2,
        RoomClosed = 3,
        RoomError = 4,
        RoomChatLine = 5,
        MatchStarting = 6,
        QueueStatus = 7,
        MatchFound = 8,
        PartyState = 9,
    }

    public enum RoomMap : byte
    {
        WardensCross = 0,
        CrownfallIsles = 1,
        /// <summary>
        /// Random sits at 2 between concrete maps, and RuinedTown follows at 3, so Random is
        /// neither the highest value nor a map of its own.
        /// </summary>
        Random = 2,
        RuinedTown = 3,
    }

    public enum RoomMode : byte
    {
        Standard = 0,
        PartyPlay = 1,
        FreeForAll = 2,
    }

    public enum RoomStatusKind : byte
    {
        Waiting = 0,
        InMatch = 1,
    }

    public enum RoomCloseReason : byte
    {
        OwnerLeft = 0,
        Kicked = 1,

        ServerShutdown = 2,

        Left = 3,

        MatchFinished = 4,

        MatchCancelled = 5,
    }

    public enum MatchEndReason : byte
    {
        Timer = 0,
        KillTarget = 1,
        LastStanding = 2,
    }

    public enum QueueState : byte
    {
        Idle = 0,
        Searching = 1,
        FillingWithBots = 2,
        ServerFull = 3,
    }
}
