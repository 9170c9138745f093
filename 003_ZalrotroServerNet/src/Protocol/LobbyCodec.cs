/*
 * Converts lobby traffic between typed records and bytes: requests the client sends up, and pushes
 * the server sends down. Each body opens with a message-type byte and a kind byte, followed by
 * that kind's fields in a fixed order. Nothing on the wire names a field, so each encoder and its
 * matching decode branch must keep exactly the same sequence. Pushes begin through StartPush and
 * share the member, slot, map, mode and status helpers, so changing WriteMember or WriteSlots
 * changes every push that embeds a member. Decoding is strict: unknown enum bytes, over-budget
 * counts and leftover bytes end in MalformedPacketException.
 */
using System;
using Zalrotro.Server.Net;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>Binary body codec for the lobby request/push family
    /// (<see cref="LobbyRequest"/>/<see cref="LobbyPush"/>), the pre-game room/team-select dataflow.
    /// Room codes travel as bounded strings of at most <see cref="MaxCodeBytes"/> bytes.
    /// Slot order is intrinsic to the body's fixed loops — team slots are
    /// <see cref="RoomStateData.SlotsPerTeam"/> A entries then B entries (null = empty slot).</summary>
    public static class LobbyCodec
    {
        /// <summary>Sanity cap on a room list's row count: a malformed packet must not drive
        /// arbitrary allocation.</summary>
        public const int MaxRoomsInList = 100;
        /// <summary>
        /// Byte cap for room names, used by CreateRoom and OwnerRename on both the write and the
        /// read side, so both sides apply one limit.
        /// </summary>
        public const int MaxNameBytes = 72;
        /// <summary>
        /// Byte cap for PickClass class ids, applied by EncodeRequest and by DecodeRequest alike.
        /// </summary>
        public const int MaxClassIdBytes = 64;
        /// <summary>
        /// Byte cap for room and party codes, shared by JoinRoom, PartyJoin and the PartyState push
        /// in both directions.
        /// </summary>
        public const int MaxCodeBytes = 16;

        /// <summary>
        /// Writes the LobbyRequest type byte, then the kind byte, then only the fields that kind
        /// uses; each payload's order must match the corresponding DecodeRequest branch.
        /// </summary>
        public static byte[] EncodeRequest(LobbyRequest r)
        {
            // The writer is disposed when this method's scope ends, so ToArray at the bottom runs
            // while it is still live.
            using var writer = WireWriter.Rent();
            writer.WriteByte((byte)UpMessageType.LobbyRequest);
            // The kind byte precedes the payload, and DecodeRequest checks it against
            // LobbyRequestKind before reading anything else.
            writer.WriteByte((byte)r.Kind);
            switch (r.Kind)
            {
                case LobbyRequestKind.CreateRoom:
                    // A null name becomes an empty string, so the bounded string is always present
                    // and the decoder always finds one.
                    writer.WriteBoundedString(r.Name ?? "", MaxNameBytes);
                    writer.WriteBool(r.IsPublic);
                    break;
                case LobbyRequestKind.JoinRoom:
                    writer.WriteBoundedString(r.Code ?? "", MaxCodeBytes);
                    writer.WriteBool(r.AsSpectator);
                    break;
                case LobbyRequestKind.TakeSlot:
                    // Team and Index are each narrowed to one byte, so callers must keep them
                    // within 0..255 for them to round-trip; Team 1, Index 3 goes out as the bytes
                    // 1 then 3.
                    writer.WriteByte((byte)r.Team);
                    writer.WriteByte((byte)r.Index);
                    break;
                case LobbyRequestKind.PickClass:
                    writer.WriteBoundedString(r.ClassId ?? "", MaxClassIdBytes);
                    break;
                case LobbyRequestKind.PickSex:
                    writer.WriteByte((byte)r.Sex);
                    break;
                case LobbyRequestKind.ListRooms:
                case LobbyRequestKind.LeaveRoom:
                case LobbyRequestKind.MoveToSpectators:
                case LobbyRequestKind.MoveToPlayers:
                case LobbyRequestKind.OwnerShuffle:
                case LobbyRequestKind.OwnerStart:
                    break;   // no payload
                case LobbyRequestKind.OwnerMove:
                    // The four-byte player id comes before team and index, which is the same order
                    // the OwnerMove decode branch reads.
                    writer.WriteInt32(r.PlayerId);
                    writer.WriteByte((byte)r.Team);
                    writer.WriteByte((byte)r.Index);
                    break;
                case LobbyRequestKind.OwnerKick:
                    writer.WriteInt32(r.PlayerId);
                    break;
                case LobbyRequestKind.OwnerRename:
                    writer.WriteBoundedString(r.Name ?? "", MaxNameBytes);
                    break;
                case LobbyRequestKind.OwnerSettings:
                    // Map, Public flag, then the prep window as one byte; the default prep of 45
                    // seconds fits, but values must stay within 0..255.
                    writer.WriteByte((byte)r.Map);
                    writer.WriteBool(r.IsPublic);
                    writer.WriteByte((byte)r.PrepSeconds);
                    break;
                case LobbyRequestKind.RoomChat:
                    // ChatRules.MaxWireBytes (360) is the chat byte cap, shared with RoomChatLine's
                    // encode and decode and the request decode.
                    writer.WriteBoundedString(r.Text ?? "", ChatRules.MaxWireBytes);
                    break;
                case LobbyRequestKind.OwnerSetMode:
                    writer.WriteByte((byte)r.Mode);
                    break;
                case LobbyRequestKind.SetParty:
                    // The party slot goes out as a single byte, with 0 meaning solo.
                    writer.WriteByte((byte)r.PartyId);
                    break;
                case LobbyRequestKind.OwnerSetBotFill:
                    writer.WriteBool(r.BotFill);
                    break;
                case LobbyRequestKind.QueueEnter:
                case LobbyRequestKind.QueueLeave:
                case LobbyRequestKind.QueuePlayWithBots:
                    break;   // no payload
                case LobbyRequestKind.PartyCreate:
                case LobbyRequestKind.PartyLeave:
                case LobbyRequestKind.Heartbeat:
                    break;   // no payload
                case LobbyRequestKind.PartyJoin:
                    // PartyJoin reuses the room-code cap for its party code.
                    writer.WriteBoundedString(r.Code ?? "", MaxCodeBytes);
                    break;
                case LobbyRequestKind.PartyKick:
                    writer.WriteInt32(r.PlayerId); // server-owned account id, like every other
                                                   // owner-driven request's subject id
                    break;
                case LobbyRequestKind.MatchAccept:
                case LobbyRequestKind.MatchDecline:
                    // Accept and decline carry an identical payload, so only the kind byte tells
                    // them apart.
                    writer.WriteInt32(r.CandidateId);
                    break;
                default:
                    // Reached by any kind without a case here, so a new request kind needs a
                    // branch in this switch and in DecodeRequest before it can be sent.
                    throw new ArgumentOutOfRangeException(nameof(r));
            }
            // Returns only the bytes written: type, kind and payload.
            return writer.ToArray();
        }

        /// <summary>Strict sub-decode: malformed content throws <see cref="MalformedPacketException"/>
        /// (unknown kind, trailing bytes, and class ids longer than <see cref="MaxClassIdBytes"/> are
        /// rejected here). Semantic validation — a real id, seats exist, the user may act — is the
        /// service's job.</summary>
        public static LobbyRequest DecodeRequest(byte[] data)
        {
            // Takes the whole packet, including the type byte, unlike DecodePush, which receives a
            // reader already past it.
            var reader = new WireReader(data);
            // A body of any other message type is rejected before its kind is read.
            if ((UpMessageType)reader.ReadByte() != UpMessageType.LobbyRequest)
                throw new MalformedPacketException("LobbyRequest: wrong message type.");
            byte kindByte = reader.ReadByte();
            // Enum.IsDefined is given a byte here, which it accepts only when the enum's
            // underlying type is byte; the same holds for every IsDefined check in this file.
            if (!Enum.IsDefined(typeof(LobbyRequestKind), kindByte))
                throw new MalformedPacketException($"LobbyRequest: unknown kind {kindByte}.");
            // Safe to cast only after the check above, so the switch never sees an undefined kind.
            var kind = (LobbyRequestKind)kindByte;

            LobbyRequest request;
            switch (kind)
            {
                case LobbyRequestKind.CreateRoom:
                    request = new LobbyRequest
                    {
                        Kind = kind,
                        Name = reader.ReadBoundedString(MaxNameBytes),
                        IsPublic = reader.ReadBool()
                    };
                    break;
                case LobbyRequestKind.JoinRoom:
                    request = new LobbyRequest
                    {
                        Kind = kind,
                        Code = reader.ReadBoundedString(MaxCodeBytes),
                        AsSpectator = reader.ReadBool()
                    };
                    break;
                case LobbyRequestKind.TakeSlot:
                    // Team and index are taken as raw bytes; whether that seat exists is checked
                    // by the service, not here.
                    request = new LobbyRequest { Kind = kind, Team = reader.ReadByte(), Index = reader.ReadByte() };
                    break;
                case LobbyRequestKind.PickClass:
                    request = new LobbyRequest { Kind = kind, ClassId = reader.ReadBoundedString(MaxClassIdBytes) };
                    break;
                case LobbyRequestKind.PickSex:
                    byte pickSexByte = reader.ReadByte();
                    // The sex byte is checked against CharacterSex before the request is built, so
                    // an undefined value never reaches the service.
                    if (!Enum.IsDefined(typeof(CharacterSex), pickSexByte))
                        throw new MalformedPacketException($"PickSex: unknown sex {pickSexByte}.");
                    request = new LobbyRequest { Kind = kind, Sex = (CharacterSex)pickSexByte };
                    break;
                case LobbyRequestKind.OwnerMove:
                    request = new LobbyRequest
                    {
                        Kind = kind,
                        PlayerId = reader.ReadInt32(),
                        Team = reader.ReadByte(),
                        Index = reader.ReadByte()
                    };
                    break;
                case LobbyRequestKind.OwnerKick:
                    request = new LobbyRequest { Kind = kind, PlayerId = reader.ReadInt32() };
                    break;
                case LobbyRequestKind.OwnerRename:
                    request = new LobbyRequest { Kind = kind, Name = reader.ReadBoundedString(MaxNameBytes) };
                    break;
                case LobbyRequestKind.OwnerSettings:
                    byte mapByte = reader.ReadByte();
                    // The map is validated before the Public flag and prep byte are read, so a bad
                    // map stops decoding at once.
                    if (!Enum.IsDefined(typeof(RoomMap), mapByte))
                        throw new MalformedPacketException($"OwnerSettings: unknown map {mapByte}.");
                    request = new LobbyRequest
                    {
                        Kind = kind,
                        Map = (RoomMap)mapByte,
                        IsPublic = reader.ReadBool(),
                        PrepSeconds = reader.ReadByte()
                    };
                    break;
                case LobbyRequestKind.RoomChat:
                    // Read with the same cap the encoder writes with.
                    request = new LobbyRequest { Kind = kind, Text = reader.ReadBoundedString(ChatRules.MaxWireBytes) };
                    break;
                case LobbyRequestKind.OwnerSetMode:
                    byte modeByte = reader.ReadByte();
                    if (!Enum.IsDefined(typeof(RoomMode), modeByte))
                        throw new MalformedPacketException($"OwnerSetMode: unknown mode {modeByte}.");
                    request = new LobbyRequest { Kind = kind, Mode = (RoomMode)modeByte };
                    break;
                case LobbyRequestKind.SetParty:
                    request = new LobbyRequest { Kind = kind, PartyId = reader.ReadByte() };
                    break;
                case LobbyRequestKind.OwnerSetBotFill:
                    request = new LobbyRequest { Kind = kind, BotFill = reader.ReadBool() };
                    break;
                case LobbyRequestKind.QueueEnter:
                case LobbyRequestKind.QueueLeave:
                case LobbyRequestKind.QueuePlayWithBots:
                    // These kinds carry nothing after the kind byte.
                    request = new LobbyRequest { Kind = kind }; // no payload
                    break;
                case LobbyRequestKind.PartyCreate:
                case LobbyRequestKind.PartyLeave:
                    request = new LobbyRequest { Kind = kind }; // no payload
                    break;
                case LobbyRequestKind.PartyJoin:
                    request = new LobbyRequest { Kind = kind, Code = reader.ReadBoundedString(MaxCodeBytes) };
                    break;
                case LobbyRequestKind.PartyKick:
                    request = new LobbyRequest { Kind = kind, PlayerId = reader.ReadInt32() };
                    break;
                case LobbyRequestKind.MatchAccept:
                case LobbyRequestKind.MatchDecline:
                    request = new LobbyRequest { Kind = kind, CandidateId = reader.ReadInt32() };
                    break;
                default:
                    // Kinds with no branch here land in this default: ListRooms, LeaveRoom,
                    // MoveToSpectators, MoveToPlayers, OwnerShuffle, OwnerStart and Heartbeat.
                    // They decode to Kind only, with every other field at its initializer default,
                    // so IsPublic is true and strings are empty.
                    request = new LobbyRequest { Kind = kind };
                    break;
            }

            // Every byte must be consumed: a TakeSlot packet is exactly 4 bytes (type, kind, team,
            // index), so a 5-byte one is rejected; a payload sent for a no-payload kind fails the
            // same way.
            if (reader.HasMore)
                throw new MalformedPacketException("LobbyRequest: trailing bytes.");
            return request;
        }

        /// <summary>
        /// The Welcome body is the player id as four bytes, then the nickname as a short string.
        /// </summary>
        public static byte[] EncodeWelcome(int playerId, string nickname)
        {
            using var writer = StartPush(LobbyPushKind.Welcome);
            writer.WriteInt32(playerId);
            writer.WriteShortString(nickname);
            return writer.ToArray();
        }

        /// <summary>
        /// Writes at most MaxRoomsInList rows; with 130 rooms the count byte is 100 and only the
        /// first 100 rows in list order are sent.
        /// </summary>
        public static byte[] EncodeRoomList(System.Collections.Generic.IReadOnlyList<RoomListEntry> rooms)
        {
            using var writer = StartPush(LobbyPushKind.RoomList);
            // The row cap is a wire LIMIT, not gameplay.
            int count = Math.Min(rooms.Count, MaxRoomsInList);
            // The count fits a byte because it is at most 100, and the decoder checks it against
            // the same constant.
            writer.WriteByte((byte)count);
            for (int i = 0; i < count; i++)
            {
                var row = rooms[i];
                // Row fields go out in the order the DecodePush initializer lists them; C# object
                // initializers run top to bottom, so the two orders must stay aligned.
                writer.WriteShortString(row.Code);
                writer.WriteShortString(row.Name);
                writer.WriteShortString(row.OwnerNickname);
                // Counts, round and scores are single bytes, so each must stay within 0..255.
                writer.WriteByte((byte)row.Players);
                writer.WriteByte((byte)row.Spectators);
                writer.WriteByte((byte)row.Map);
                writer.WriteByte((byte)row.Status);
                writer.WriteByte((byte)row.Round);
                writer.WriteByte((byte)row.ScoreA);
                writer.WriteByte((byte)row.ScoreB);
                writer.WriteByte((byte)row.Mode);
                // The owner's public id, after every other field of the row.
                writer.WriteShortString(row.OwnerPublicId ?? "");
            }
            return writer.ToArray();
        }

        /// <summary>
        /// The RoomState order is: header fields, team A slots and team B slots, spectators, the
        /// optional last result, the mode, the FFA block for non-default modes, then bot fill,
        /// matched and the countdown. DecodePush reads in exactly this sequence.
        /// </summary>
        public static byte[] EncodeRoomState(RoomStateData s)
        {
            using var writer = StartPush(LobbyPushKind.RoomState);
            writer.WriteShortString(s.Code);
            writer.WriteShortString(s.Name);
            writer.WriteInt32(s.OwnerPlayerId);
            writer.WriteByte((byte)s.Map);
            writer.WriteBool(s.IsPublic);
            writer.WriteByte((byte)s.PrepSeconds);
            writer.WriteByte((byte)s.Status);
            writer.WriteByte((byte)s.Round);
            writer.WriteByte((byte)s.ScoreA);
            writer.WriteByte((byte)s.ScoreB);
            // Each team is always written as SlotsPerTeam entries: a shorter list is padded with
            // empty flags, and a longer one is cut to its first 5.
            WriteSlots(writer, s.TeamA);
            WriteSlots(writer, s.TeamB);
            // The room's own spectator pool (empty list when there are none).
            writer.WriteByte((byte)s.Spectators.Count);
            foreach (var spectator in s.Spectators)
                WriteMember(writer, spectator);
            // A presence flag, so the decoder knows whether the result block follows.
            writer.WriteBool(s.LastResult != null);
            if (s.LastResult != null)
            {
                // The decoder accepts only 0 or 1 here and rejects any other winner team.
                writer.WriteByte((byte)s.LastResult.WinnerTeam);
                writer.WriteByte((byte)s.LastResult.ScoreA);
                writer.WriteByte((byte)s.LastResult.ScoreB);
                writer.WriteBool(s.LastResult.Surrendered);
                writer.WriteByte((byte)s.LastResult.Mode);
                // The free-for-all winners (a mirrored result's list is simply empty).
                writer.WriteByte((byte)s.LastResult.WinnerPlayerIds.Count);
                foreach (int winnerId in s.LastResult.WinnerPlayerIds)
                    writer.WriteInt32(winnerId);
            }
            // The room mode is written after the result block; the decoder reads it as the flag
            // that decides whether the FFA block follows.
            writer.WriteByte((byte)s.Mode);
            // The default mode sends no FFA block. Any other mode sends exactly FfaSlots entries,
            // so a room with 3 FFA players writes 3 present entries and 17 empty flags.
            if (s.Mode != default(RoomMode))
            {
                // Each present entry carries its FFA party right after the member.
                for (int i = 0; i < RoomStateData.FfaSlots; i++)
                {
                    // Positions past the end of the list are sent as empty entries.
                    var member = i < s.FfaPlayers.Count ? s.FfaPlayers[i] : null;
                    writer.WriteBool(member != null);
                    if (member != null)
                    {
                        WriteMember(writer, member);
                        // The party byte follows the member rather than living inside WriteMember,
                        // because mirrored slots and spectators carry no party.
                        writer.WriteByte((byte)member.PartyId);
                    }
                }
            }
            writer.WriteBool(s.BotFill);
            // Bot fill, matched and the countdown always close the body, whatever the mode; for
            // example, 300 seconds left goes out as 255 and -1 as 0.
            writer.WriteBool(s.Matched);
            // The picker countdown's remaining seconds, saturated at the byte's max.
            writer.WriteByte((byte)Math.Clamp(s.PickSecondsLeft, 0, 255));
            return writer.ToArray();
        }

        public static byte[] EncodeMatchStarting(string arenaId)
        {
            using var writer = StartPush(LobbyPushKind.MatchStarting);
            // The arena id is the only field of this push.
            writer.WriteShortString(arenaId);
            return writer.ToArray();
        }

        public static byte[] EncodeRoomClosed(RoomCloseReason reason)
        {
            using var writer = StartPush(LobbyPushKind.RoomClosed);
            // The decoder rejects a reason byte that is not a defined RoomCloseReason.
            writer.WriteByte((byte)reason);
            return writer.ToArray();
        }

        /// <summary>
        /// Pairs the failed request's kind with the error code; DecodePush rejects the push if
        /// either byte is undefined.
        /// </summary>
        public static byte[] EncodeRoomError(LobbyRequestKind forRequest, LobbyError error)
        {
            using var writer = StartPush(LobbyPushKind.RoomError);
            writer.WriteByte((byte)forRequest);
            writer.WriteByte((byte)error);
            return writer.ToArray();
        }

        public static byte[] EncodeRoomChatLine(int senderPlayerId, string text)
        {
            using var writer = StartPush(LobbyPushKind.RoomChatLine);
            writer.WriteInt32(senderPlayerId);
            // The sender id goes first, then the bounded text.
            writer.WriteBoundedString(text, ChatRules.MaxWireBytes); // the same codec cap as the request side
            return writer.ToArray();
        }

        /// <summary>
        /// Counts are saturated rather than wrapped: HumansFound 300 becomes 255, Online 70000
        /// becomes 65535, and Searching -4 becomes 0.
        /// </summary>
        public static byte[] EncodeQueueStatus(QueueStatusData q)
        {
            using var writer = StartPush(LobbyPushKind.QueueStatus);
            writer.WriteByte((byte)q.State);
            writer.WriteByte((byte)Math.Clamp(q.HumansFound, 0, 255));
            writer.WriteUInt16((ushort)Math.Clamp(q.Online, 0, ushort.MaxValue));
            writer.WriteUInt16((ushort)Math.Clamp(q.Searching, 0, ushort.MaxValue));
            return writer.ToArray();
        }

        /// <summary>The shared strict sex read: a wire byte that isn't a
        /// <see cref="CharacterSex"/> is corruption, not data to saturate.</summary>
        private static CharacterSex ReadSex(WireReader reader)
        {
            byte raw = reader.ReadByte();
            if (!Enum.IsDefined(typeof(CharacterSex), raw))
                throw new MalformedPacketException($"Unknown sex {raw}.");
            return (CharacterSex)raw;
        }

        /// <summary>
        /// Each small field is clamped to a byte, so a 600-second timeout is sent as 255 and a
        /// negative accepted count as 0.
        /// </summary>
        public static byte[] EncodeMatchFound(MatchFoundData f)
        {
            using var writer = StartPush(LobbyPushKind.MatchFound);
            writer.WriteInt32(f.CandidateId);
            writer.WriteByte((byte)Math.Clamp(f.Humans, 0, 255));
            writer.WriteByte((byte)Math.Clamp(f.Bots, 0, 255));
            writer.WriteBool(f.Rated);
            writer.WriteByte((byte)Math.Clamp(f.TimeoutSeconds, 0, 255));
            writer.WriteByte((byte)Math.Clamp(f.Accepted, 0, 255));
            return writer.ToArray();
        }

        /// <summary>
        /// The PartyState body is the bounded code, the leader id, the lock flag and a counted
        /// member list; the decoder checks each member's sex byte through ReadSex.
        /// </summary>
        public static byte[] EncodePartyState(QueuePartyData p)
        {
            using var writer = StartPush(LobbyPushKind.PartyState);
            writer.WriteBoundedString(p.Code ?? "", MaxCodeBytes);
            writer.WriteInt32(p.LeaderPlayerId);
            writer.WriteBool(p.Locked);
            // The decoder rejects member counts above MaxPartySize (5).
            writer.WriteByte((byte)p.Members.Count);
            foreach (var member in p.Members)
            {
                writer.WriteInt32(member.PlayerId);
                writer.WriteShortString(member.Nickname);
                // A null last class becomes an empty string, so every member writes the same four
                // fields.
                writer.WriteShortString(member.LastClassId ?? "");
                writer.WriteByte((byte)member.LastSex);
            }
            return writer.ToArray();
        }

        /// <summary>Strict sub-decode of a push (malformed content throws
        /// <see cref="MalformedPacketException"/>, outer wire-safety policy).</summary>
        public static LobbyPush DecodePush(WireReader reader)
        {
            // The reader must already be past the DownMessageType byte that StartPush writes,
            // because the first byte read here is the push kind.
            byte kindByte = reader.ReadByte();
            if (!Enum.IsDefined(typeof(LobbyPushKind), kindByte))
                throw new MalformedPacketException($"LobbyPush: unknown kind {kindByte}.");
            var kind = (LobbyPushKind)kindByte;

            LobbyPush push;
            switch (kind)
            {
                case LobbyPushKind.Welcome:
                    push = new LobbyPush
                    {
                        Kind = kind,
                        PlayerId = reader.ReadInt32(),
                        Nickname = reader.ReadShortString()
                    };
                    break;
                case LobbyPushKind.RoomList:
                    // The count is checked against MaxRoomsInList before the list is allocated
                    // with that capacity.
                    byte count = reader.ReadByte();
                    WireReader.RequireWithinBudget(count, MaxRoomsInList, "RoomList rooms");
                    var rooms = new System.Collections.Generic.List<RoomListEntry>(count);
                    for (int i = 0; i < count; i++)
                    {
                        // The initializer reads fields in textual order, which must match
                        // EncodeRoomList's write order.
                        rooms.Add(new RoomListEntry
                        {
                            Code = reader.ReadShortString(),
                            Name = reader.ReadShortString(),
                            OwnerNickname = reader.ReadShortString(),
                            Players = reader.ReadByte(),
                            Spectators = reader.ReadByte(),
                            Map = ReadMap(reader),
                            Status = ReadStatus(reader),
                            Round = reader.ReadByte(),
                            ScoreA = reader.ReadByte(),
                            ScoreB = reader.ReadByte(),
                            Mode = ReadMode(reader),
                            OwnerPublicId = reader.ReadShortString()
                        });
                    }
                    push = new LobbyPush { Kind = kind, Rooms = rooms };
                    break;
                case LobbyPushKind.RoomState:
                {
                    // Fields are read into locals first so that the read order is explicit and
                    // mirrors EncodeRoomState one for one.
                    string roomCode = reader.ReadShortString();
                    string roomName = reader.ReadShortString();
                    int ownerPlayerId = reader.ReadInt32();
                    RoomMap map = ReadMap(reader);
                    bool isPublic = reader.ReadBool();
                    byte prepSeconds = reader.ReadByte();
                    RoomStatusKind status = ReadStatus(reader);
                    byte round = reader.ReadByte();
                    byte scoreA = reader.ReadByte();
                    byte scoreB = reader.ReadByte();
                    // Each team always yields exactly SlotsPerTeam entries, with null for empty
                    // seats.
                    var teamA = ReadSlots(reader);
                    var teamB = ReadSlots(reader);
                    // The room's own spectator pool.
                    byte spectatorCount = reader.ReadByte();
                    // The spectator count is checked against MaxSpectators before allocation.
                    WireReader.RequireWithinBudget(spectatorCount, RoomStateData.MaxSpectators,
                        "RoomState spectators");
                    var spectators = new System.Collections.Generic.List<RoomMember>(spectatorCount);
                    for (int i = 0; i < spectatorCount; i++)
                        spectators.Add(ReadMember(reader));
                    RoomResultData lastResult = null;
                    if (reader.ReadBool())
                    {
                        byte winnerTeam = reader.ReadByte();
                        // Only team 0 or team 1 is accepted.
                        if (winnerTeam > 1)
                            throw new MalformedPacketException($"RoomState: unknown winner team {winnerTeam}.");
                        byte resultScoreA = reader.ReadByte();
                        byte resultScoreB = reader.ReadByte();
                        bool surrendered = reader.ReadBool();
                        RoomMode resultMode = ReadMode(reader);
                        byte winnerCount = reader.ReadByte();
                        // The winner list is checked against FfaSlots before the array is sized.
                        WireReader.RequireWithinBudget(winnerCount, RoomStateData.FfaSlots, "RoomState winners");
                        var winnerIds = new int[winnerCount];
                        for (int i = 0; i < winnerIds.Length; i++)
                            winnerIds[i] = reader.ReadInt32();
                        lastResult = new RoomResultData
                        {
                            WinnerTeam = winnerTeam,
                            ScoreA = resultScoreA,
                            ScoreB = resultScoreB,
                            Surrendered = surrendered,
                            Mode = resultMode,
                            WinnerPlayerIds = winnerIds
                        };
                    }
                    // A default mode means no FFA block follows on the wire.
                    RoomMode tailMode = ReadMode(reader);
                    // Mirrored rooms decode with an empty FFA list; FFA rooms get exactly 20
                    // entries, with null for empty slots.
                    System.Collections.Generic.IReadOnlyList<RoomMember> ffaPlayers = Array.Empty<RoomMember>();
                    if (tailMode != default(RoomMode))
                    {
                        var flat = new RoomMember[RoomStateData.FfaSlots];
                        for (int i = 0; i < flat.Length; i++)
                        {
                            if (reader.ReadBool())
                            {
                                // C# evaluates arguments left to right, so ReadByte runs after
                                // ReadMember has consumed the member and picks up the party byte;
                                // the member is rebuilt because ReadMember sets its party to 0.
                                var m = ReadMember(reader); // the entry's FFA party follows the member
                                flat[i] = new RoomMember(m.PlayerId, m.Nickname, m.ClassId,
                                    reader.ReadByte(), m.Sex, m.IsBot, m.PublicId, m.Skins);
                            }
                        }
                        ffaPlayers = flat;
                    }
                    // The read order here is the wire order.
                    bool botFill = reader.ReadBool();
                    bool matched = reader.ReadBool();
                    // The countdown arrives already saturated to 0..255 by the encoder.
                    byte pickSecondsLeft = reader.ReadByte();
                    push = new LobbyPush
                    {
                        Kind = kind,
                        State = new RoomStateData
                        {
                            Code = roomCode,
                            Name = roomName,
                            OwnerPlayerId = ownerPlayerId,
                            Map = map,
                            IsPublic = isPublic,
                            PrepSeconds = prepSeconds,
                            Status = status,
                            Round = round,
                            ScoreA = scoreA,
                            ScoreB = scoreB,
                            TeamA = teamA,
                            TeamB = teamB,
                            Spectators = spectators,
                            LastResult = lastResult,
                            Mode = tailMode,
                            FfaPlayers = ffaPlayers,
                            BotFill = botFill,
                            Matched = matched,
                            PickSecondsLeft = pickSecondsLeft
                        }
                    };
                    break;
                }
                case LobbyPushKind.RoomClosed:
                    // An undefined close reason is rejected rather than cast.
                    byte reasonByte = reader.ReadByte();
                    if (!Enum.IsDefined(typeof(RoomCloseReason), reasonByte))
                        throw new MalformedPacketException($"RoomClosed: unknown reason {reasonByte}.");
                    push = new LobbyPush { Kind = kind, CloseReason = (RoomCloseReason)reasonByte };
                    break;
                case LobbyPushKind.RoomError:
                    // Both bytes are read before either is validated, so the check covers the
                    // pair.
                    byte forByte = reader.ReadByte();
                    byte errorByte = reader.ReadByte();
                    if (!Enum.IsDefined(typeof(LobbyRequestKind), forByte)
                        || !Enum.IsDefined(typeof(LobbyError), errorByte))
                        throw new MalformedPacketException("RoomError: unknown request kind or error.");
                    push = new LobbyPush
                    {
                        Kind = kind,
                        ErrorFor = (LobbyRequestKind)forByte,
                        Error = (LobbyError)errorByte
                    };
                    break;
                case LobbyPushKind.MatchStarting:
                    push = new LobbyPush { Kind = kind, ArenaId = reader.ReadShortString() };
                    break;
                case LobbyPushKind.QueueStatus:
                    // The state is validated first; the three counts after it are taken as sent.
                    byte stateByte = reader.ReadByte();
                    if (!Enum.IsDefined(typeof(QueueState), stateByte))
                        throw new MalformedPacketException($"QueueStatus: unknown state {stateByte}.");
                    push = new LobbyPush
                    {
                        Kind = kind,
                        Queue = new QueueStatusData
                        {
                            State = (QueueState)stateByte,
                            HumansFound = reader.ReadByte(),
                            Online = reader.ReadUInt16(),
                            Searching = reader.ReadUInt16(),
                        }
                    };
                    break;
                case LobbyPushKind.MatchFound:
                    push = new LobbyPush
                    {
                        Kind = kind,
                        Found = new MatchFoundData
                        {
                            CandidateId = reader.ReadInt32(),
                            Humans = reader.ReadByte(),
                            Bots = reader.ReadByte(),
                            Rated = reader.ReadBool(),
                            TimeoutSeconds = reader.ReadByte(),
                            Accepted = reader.ReadByte(),
                        }
                    };
                    break;
                case LobbyPushKind.PartyState:
                    // Read with the same code cap that EncodePartyState writes with.
                    string code = reader.ReadBoundedString(MaxCodeBytes);
                    int leader = reader.ReadInt32();
                    bool locked = reader.ReadBool();
                    byte memberCount = reader.ReadByte();
                    // The member count is checked against MaxPartySize before the list is
                    // allocated.
                    WireReader.RequireWithinBudget(memberCount, RoomStateData.MaxPartySize, "PartyState members");
                    var members = new System.Collections.Generic.List<QueuePartyMember>(memberCount);
                    for (int i = 0; i < memberCount; i++)
                    {
                        members.Add(new QueuePartyMember
                        {
                            PlayerId = reader.ReadInt32(),
                            Nickname = reader.ReadShortString(),
                            LastClassId = reader.ReadShortString(),
                            LastSex = ReadSex(reader),
                        });
                    }
                    push = new LobbyPush
                    {
                        Kind = kind,
                        Party = new QueuePartyData
                        {
                            Code = code,
                            LeaderPlayerId = leader,
                            Locked = locked,
                            Members = members,
                        }
                    };
                    break;
                case LobbyPushKind.RoomChatLine:
                    push = new LobbyPush
                    {
                        Kind = kind,
                        ChatSenderPlayerId = reader.ReadInt32(),
                        ChatText = reader.ReadBoundedString(ChatRules.MaxWireBytes)
                    };
                    break;
                default:
                    // Any defined LobbyPushKind without a branch here is rejected instead of being
                    // returned half-filled.
                    throw new MalformedPacketException("LobbyPush: unhandled kind.");
            }

            // Every push must end exactly where its last field ends; extra bytes reject it.
            if (reader.HasMore)
                throw new MalformedPacketException("LobbyPush: trailing bytes.");
            return push;
        }

        /// <summary>
        /// Writes the two header bytes every push shares and hands the live writer to the caller,
        /// which disposes it through its own using.
        /// </summary>
        private static WireWriter StartPush(LobbyPushKind kind)
        {
            var writer = WireWriter.Rent();
            writer.WriteByte((byte)DownMessageType.LobbyPush);
            writer.WriteByte((byte)kind);
            return writer;
        }

        /// <summary>Writes a full <see cref="RoomStateData.SlotsPerTeam"/>-entry slot list, flagging
        /// each present member (1) or empty slot (0).</summary>
        private static void WriteSlots(WireWriter w, System.Collections.Generic.IReadOnlyList<RoomMember> slots)
        {
            // The loop always runs SlotsPerTeam times, so the wire size depends on which seats are
            // filled, not on the list length.
            for (int i = 0; i < RoomStateData.SlotsPerTeam; i++)
            {
                // An index beyond the list counts as an empty seat.
                var member = i < slots.Count ? slots[i] : null;
                w.WriteBool(member != null);
                if (member != null)
                    WriteMember(w, member);
            }
        }

        /// <summary>Inverse of <see cref="WriteSlots"/> — always exactly <see cref="RoomStateData.SlotsPerTeam"/>
        /// entries, so a decoded state slot collection is never a "partial" list.</summary>
        private static System.Collections.Generic.IReadOnlyList<RoomMember> ReadSlots(WireReader reader)
        {
            // Sized by the constant, not by the wire, so a decoded team always has exactly 5
            // entries.
            var slots = new RoomMember[RoomStateData.SlotsPerTeam];
            for (int i = 0; i < slots.Length; i++)
                slots[i] = reader.ReadBool() ? ReadMember(reader) : null;
            return slots;
        }

        /// <summary>
        /// The member layout shared by team slots, spectators and FFA entries; any change here must
        /// be mirrored in ReadMember and affects all three.
        /// </summary>
        private static void WriteMember(WireWriter w, RoomMember m)
        {
            w.WriteInt32(m.PlayerId);
            w.WriteShortString(m.Nickname);
            w.WriteShortString(m.ClassId);
            w.WriteByte((byte)m.Sex);
            w.WriteBool(m.IsBot);
            // Never skipped, so the decoder can read it unconditionally.
            w.WriteShortString(m.PublicId ?? ""); // always written (empty = unknown)
            // Null skins are sent as a zero count with no entries.
            var skins = m.Skins ?? Array.Empty<ushort>();
            // The count byte is followed by one two-byte value per skin; the decoder rejects
            // counts above GamePayload.MaxSkins.
            w.WriteByte((byte)skins.Count);
            foreach (ushort skin in skins)
                w.WriteUInt16(skin);
        }

        private static RoomMember ReadMember(WireReader reader)
        {
            // Reads the fields in WriteMember's order and leaves the party id to the caller.
            int playerId = reader.ReadInt32();
            string nickname = reader.ReadShortString();
            string classId = reader.ReadShortString();
            byte sexByte = reader.ReadByte();
            // The sex byte is checked here directly rather than through ReadSex, and it rejects
            // the same undefined values.
            if (!Enum.IsDefined(typeof(CharacterSex), sexByte))
                throw new MalformedPacketException($"Unknown sex {sexByte}.");
            bool isBot = reader.ReadBool();
            string publicId = reader.ReadShortString(); // always present (maybe empty)
            byte skinCount = reader.ReadByte();
            // The skin count is checked before the array is sized.
            WireReader.RequireWithinBudget(skinCount, GamePayload.MaxSkins, "RoomState member skins");
            var skins = new ushort[skinCount];
            for (int k = 0; k < skins.Length; k++)
                skins[k] = reader.ReadUInt16();
            // The party id is carried only by the free-for-all tail.
            return new RoomMember(playerId, nickname, classId, 0, (CharacterSex)sexByte, isBot, publicId, skins);
        }

        /// <summary>
        /// Shared by RoomList rows and RoomState, so both reject an undefined map the same way.
        /// </summary>
        private static RoomMap ReadMap(WireReader reader)
        {
            byte raw = reader.ReadByte();
            if (!Enum.IsDefined(typeof(RoomMap), raw))
                throw new MalformedPacketException($"Unknown map {raw}.");
            return (RoomMap)raw;
        }

        /// <summary>
        /// Used for list rows, for the last result's mode and for RoomState's mode byte.
        /// </summary>
        private static RoomMode ReadMode(WireReader reader)
        {
            byte raw = reader.ReadByte();
            if (!Enum.IsDefined(typeof(RoomMode), raw))
                throw new MalformedPacketException($"Unknown room mode {raw}.");
            return (RoomMode)raw;
        }

        /// <summary>
        /// Used by RoomList rows and RoomState to reject undefined statuses.
        /// </summary>
        private static RoomStatusKind ReadStatus(WireReader reader)
        {
            byte raw = reader.ReadByte();
            if (!Enum.IsDefined(typeof(RoomStatusKind), raw))
                throw new MalformedPacketException($"Unknown room status {raw}.");
            return (RoomStatusKind)raw;
        }
    }
}
