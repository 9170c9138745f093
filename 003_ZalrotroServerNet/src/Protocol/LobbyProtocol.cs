using System;
using System.Collections.Generic;
using Zalrotro.Server.Net;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>The room as its members see it: members with their class / sex / bot flag, team
    /// slots as a fixed-size view (null = empty), the spectator pool and the current match score.</summary>
    public sealed class RoomStateData
    {
        /// <summary>Slots per team in a mirrored room; the free-for-all uses <see cref="FfaSlots"/>
        /// flat ones instead.</summary>
        public const int SlotsPerTeam = 5;
        /// <summary>Cap on a decoded room's spectator pool.</summary>
        public const int MaxSpectators = 5;
        /// <summary>Wire count of the flat player list in a FREE-FOR-ALL room. Each occupied
        /// entry's own <see cref="RoomMember.PartyId"/> carries its FFA party (0 = solo).</summary>
        public const int FfaSlots = 20;
        /// <summary>
        /// Highest party slot a FREE-FOR-ALL entry may carry; 0 means solo. The decoder does not
        /// check the party byte against it.
        /// </summary>
        public const int MaxPartyId = 20;
        /// <summary>Largest queue party; caps a decoded party's member list.</summary>
        public const int MaxPartySize = 5;

        /// <summary>The room owner's account player id; drives the owner-only controls.</summary>
        public int OwnerPlayerId { get; init; }
        /// <summary>
        /// Room code; the encoder writes it as a short string, not capped to
        /// LobbyCodec.MaxCodeBytes.
        /// </summary>
        public string Code { get; init; } = "";
        /// <summary>The room's browser title, capped to <see cref="LobbyCodec.MaxNameBytes"/>.</summary>
        public string Name { get; init; } = "";
        /// <summary>
        /// Decoding rejects a byte that is not a defined RoomMap.
        /// </summary>
        public RoomMap Map { get; init; }
        /// <summary>Whether the room shows in the browser — the owner's Public toggle; private rooms
        /// are code-join only.</summary>
        public bool IsPublic { get; init; } = true;
        /// <summary>The team-chooser prep window in seconds.</summary>
        public int PrepSeconds { get; init; } = 45;
        /// <summary>
        /// Decoding rejects a byte that is not a defined RoomStatusKind.
        /// </summary>
        public RoomStatusKind Status { get; init; }
        /// <summary>1-based current round while <see cref="RoomStatusKind.InMatch"/>, else 0.</summary>
        public int Round { get; init; }
        /// <summary>
        /// Travels as one byte, so only 0..255 survive the round trip; a larger value keeps only
        /// its low 8 bits.
        /// </summary>
        public int ScoreA { get; init; }
        /// <summary>
        /// Same one-byte range as ScoreA.
        /// </summary>
        public int ScoreB { get; init; }
        /// <summary>The room's game mode; any non-default mode uses the flat free-for-all roster.</summary>
        public RoomMode Mode { get; init; }
        /// <summary>Expected players per room for the roster grid: <see cref="FfaSlots"/> for any
        /// non-default mode (flat roster), otherwise 10 (both mirrored teams).</summary>
        public int Capacity => Mode switch
        {
            var m when m != default(RoomMode) => FfaSlots,
            _ => 10
        };
        /// <summary>Team A slot views, <see cref="SlotsPerTeam"/> entries, null = empty slot.</summary>
        public IReadOnlyList<RoomMember> TeamA { get; init; } = new RoomMember[SlotsPerTeam];
        /// <summary>
        /// Team B slot views, SlotsPerTeam entries, null = empty slot. The encoder always writes
        /// exactly SlotsPerTeam flags, so a shorter list is padded with empty slots and extra
        /// entries are dropped.
        /// </summary>
        public IReadOnlyList<RoomMember> TeamB { get; init; } = new RoomMember[SlotsPerTeam];
        /// <summary>The room's spectator pool.</summary>
        public IReadOnlyList<RoomMember> Spectators { get; init; } = Array.Empty<RoomMember>();
        /// <summary>Free-for-all roster: <see cref="FfaSlots"/> flat slot views.</summary>
        public IReadOnlyList<RoomMember> FfaPlayers { get; init; } = Array.Empty<RoomMember>();
        /// <summary>Outcome of the previous battle; null otherwise.</summary>
        public RoomResultData LastResult { get; init; }
        /// <summary>The picker screen's "Play vs Bots" toggle.</summary>
        public bool BotFill { get; init; }
        /// <summary>True between a matchmaking find and its candidate's resolution.</summary>
        public bool Matched { get; init; }
        /// <summary>Whole seconds left on the picker countdown, 0 while no countdown runs.
        /// Presentation only — the actual release decision stays the server's own clock.</summary>
        public int PickSecondsLeft { get; init; }
    }

    /// <summary>One row of the lobby browser (a <c>RoomList</c> push).</summary>
    public sealed class RoomListEntry
    {
        /// <summary>
        /// Room code as shown in the browser row.
        /// </summary>
        public string Code { get; init; } = "";
        /// <summary>The room's browser title, capped to <see cref="LobbyCodec.MaxNameBytes"/>.</summary>
        public string Name { get; init; } = "";
        /// <summary>Its owner's display nickname.</summary>
        public string OwnerNickname { get; init; } = "";
        /// <summary>The owner's public id, sent after every other field of the row.</summary>
        public string OwnerPublicId { get; init; } = "";
        /// <summary>
        /// Occupied player seats; travels as one byte.
        /// </summary>
        public int Players { get; init; }
        /// <summary>The number of spectators in the room.</summary>
        public int Spectators { get; init; }
        /// <summary>
        /// Checked against RoomMap on decode; an undefined byte rejects the whole list.
        /// </summary>
        public RoomMap Map { get; init; }
        /// <summary>
        /// Checked against RoomStatusKind on decode.
        /// </summary>
        public RoomStatusKind Status { get; init; }
        /// <summary>1-based current round while <see cref="RoomStatusKind.InMatch"/>, else 0.</summary>
        public int Round { get; init; }
        /// <summary>
        /// One byte on the wire, 0..255.
        /// </summary>
        public int ScoreA { get; init; }
        /// <summary>
        /// One byte on the wire, 0..255.
        /// </summary>
        public int ScoreB { get; init; }
        /// <summary>
        /// Checked against RoomMode on decode; it also selects Capacity.
        /// </summary>
        public RoomMode Mode { get; init; }
        /// <summary>Expected players for the room's mode: 20 for any non-default mode (its flat
        /// roster), otherwise 10 (both mirrored teams).</summary>
        public int Capacity => Mode switch
        {
            var m when m != default(RoomMode) => RoomStateData.FfaSlots,
            _ => 10
        };
    }

    /// <summary>Client → server lobby request (one flat record). Kind-specific fields are simply
    /// unused by the others.</summary>
    public sealed class LobbyRequest
    {
        /// <summary>
        /// Written right after the message type byte; it decides which payload fields follow.
        /// </summary>
        public LobbyRequestKind Kind { get; init; }
        /// <summary>CreateRoom's and OwnerSettings' Public toggle (<see cref="RoomStateData.IsPublic"/>).
        /// Unused by every other kind.</summary>
        public bool IsPublic { get; init; } = true;
        /// <summary>CreateRoom's / OwnerRename's Name — the room's browser title, capped to
        /// <see cref="LobbyCodec.MaxNameBytes"/>. Unused by every other kind.</summary>
        public string Name { get; init; } = "";
        /// <summary>
        /// JoinRoom's and PartyJoin's code, capped to LobbyCodec.MaxCodeBytes. Unused by every
        /// other kind.
        /// </summary>
        public string Code { get; init; } = "";
        /// <summary>JoinRoom only: spectate instead of joining the player roster.</summary>
        public bool AsSpectator { get; init; }
        /// <summary>
        /// TakeSlot and OwnerMove only: target team. It travels as one byte, so only 0..255
        /// round-trip. Range checks are the service's job.
        /// </summary>
        public int Team { get; init; }
        /// <summary>
        /// TakeSlot and OwnerMove only: target slot index within the team, one byte on the wire.
        /// </summary>
        public int Index { get; init; }
        /// <summary>Requested character class id (a <c>CharacterClasses</c> id, e.g. "Viking");
        /// semantic validation is the server's <c>LobbyService</c> job, not the codec's.</summary>
        public string ClassId { get; init; } = "";
        /// <summary>The chosen character's sex (<see cref="CharacterSex"/>), sent by
        /// <see cref="LobbyRequestKind.PickSex"/>.</summary>
        public CharacterSex Sex { get; init; }
        /// <summary><see cref="LobbyRequestKind.RoomChat"/> only: the chat text.</summary>
        public string Text { get; init; } = "";
        // Kind-specific fields below — unused by every other kind.
        /// <summary>The subject of <see cref="LobbyRequestKind.OwnerMove"/>, <see cref="LobbyRequestKind.OwnerKick"/>
        /// and <see cref="LobbyRequestKind.PartyKick"/>.</summary>
        public int PlayerId { get; init; }
        /// <summary><see cref="LobbyRequestKind.OwnerSettings"/> only: the room's map.</summary>
        public RoomMap Map { get; init; }
        /// <summary><see cref="LobbyRequestKind.OwnerSettings"/> only: the prep window in seconds.</summary>
        public int PrepSeconds { get; init; }
        /// <summary><see cref="LobbyRequestKind.OwnerSetMode"/> only.</summary>
        public RoomMode Mode { get; init; }
        /// <summary><see cref="LobbyRequestKind.SetParty"/> only: the requester's party slot
        /// (0 = solo).</summary>
        public int PartyId { get; init; }
        /// <summary><see cref="LobbyRequestKind.OwnerSetBotFill"/> only.</summary>
        public bool BotFill { get; init; }
        /// <summary><see cref="LobbyRequestKind.MatchAccept"/>/<see cref="LobbyRequestKind.MatchDecline"/>
        /// only: the candidate being answered.</summary>
        public int CandidateId { get; init; }
    }

    /// <summary>Server → client lobby push (one flat record). <see cref="Kind"/> selects which
    /// of the other members are populated; the repo's flat-record style rather than inheritance —
    /// exactly one of <see cref="State"/> / <see cref="Rooms"/> / <see cref="ArenaId"/> /
    /// <see cref="CloseReason"/> / <see cref="Error"/> / <see cref="Nickname"/> / <see cref="Queue"/>
    /// is meaningful per push.</summary>
    public sealed class LobbyPush
    {
        /// <summary>
        /// Written right after the LobbyPush message type byte; it selects the body layout.
        /// </summary>
        public LobbyPushKind Kind { get; init; }
        /// <summary>Welcome only — the client's account player id, used for the owner-only button
        /// gate. Encoded before <see cref="Nickname"/>.</summary>
        public int PlayerId { get; init; }
        /// <summary>
        /// Welcome only: the client's display nickname.
        /// </summary>
        public string Nickname { get; init; } = "";
        /// <summary>
        /// RoomList only: at most LobbyCodec.MaxRoomsInList rows, because the encoder truncates
        /// longer lists.
        /// </summary>
        public IReadOnlyList<RoomListEntry> Rooms { get; init; } = Array.Empty<RoomListEntry>();
        /// <summary>
        /// RoomState only; null for every other kind.
        /// </summary>
        public RoomStateData State { get; init; }
        /// <summary>MatchStarting only: the arena id of the match.</summary>
        public string ArenaId { get; init; } = "";
        /// <summary>
        /// RoomClosed only; decoding rejects an undefined reason byte.
        /// </summary>
        public RoomCloseReason CloseReason { get; init; }
        /// <summary>
        /// RoomError only; decoding rejects an undefined error byte.
        /// </summary>
        public LobbyError Error { get; init; }
        /// <summary><b>Correlation only</b> — names the <see cref="LobbyRequestKind"/> that
        /// failed, so the client can route it to the right presentation context (a failed join
        /// stays in the browser instead of kicking the player to login).</summary>
        public LobbyRequestKind ErrorFor { get; init; }
        // Kind-specific fields below — unused by every other kind.
        /// <summary>RoomChatLine only: the sending player's account id (the client resolves the
        /// shown name from its waiting-room roster).</summary>
        public int ChatSenderPlayerId { get; init; }
        /// <summary>RoomChatLine only: the one-line chat text (≤ 360 UTF-8 bytes on the wire).</summary>
        public string ChatText { get; init; } = "";
        /// <summary>QueueStatus only: the queue progress snapshot — state, humans found, online
        /// and searching counts.</summary>
        public QueueStatusData Queue { get; init; }
        /// <summary>MatchFound only: the holder's match proposal.</summary>
        public MatchFoundData Found { get; init; }
        /// <summary>PartyState only: the holder's queue party.</summary>
        public QueuePartyData Party { get; init; }
    }
}
