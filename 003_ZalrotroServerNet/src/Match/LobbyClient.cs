/*
 * Wraps a client transport as a lobby client. Connect sends a handshake, and the typed sender
 * methods encode LobbyRequest values onto the reliable ordered lane. Incoming datagrams reach
 * OnDataReceived through the transport's DataReceived event, which records rejects and notices and
 * hands lobby pushes to Apply. Apply folds each push into public properties that mirror the latest
 * room, queue, party and match-offer state, and bumps counters such as RoomStateCount and
 * QueueVersion so a caller polling the properties can spot a new push even when the value is
 * unchanged. Nothing here locks this state.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Server.Net.Transport;

namespace Zalrotro.Server.Net.Match
{
    public sealed class LobbyClient
    {
        private readonly IClientTransport _transport;
        private readonly string _nickname;
        private readonly string _testCode;
        private readonly byte[] _clientKey;
        private readonly string _designHash;
        /// <summary>
        /// Stopwatch timestamp of the last request that was neither a heartbeat nor a chat line; 0
        /// means none has gone out, which RequestSettling reads as not settling.
        /// </summary>
        private long _lastStateRequestTicks;

        /// <summary>
        /// Every push passed to Apply is appended here in arrival order, including kinds the switch
        /// has no case for.
        /// </summary>
        private readonly List<LobbyPush> _pushes = new List<LobbyPush>();
        /// <summary>
        /// Filled from RoomError pushes as pairs of the request kind answered and the error;
        /// nothing here removes entries, so Errors keeps the whole session's history.
        /// </summary>
        private readonly List<(LobbyRequestKind, LobbyError)> _errors = new List<(LobbyRequestKind, LobbyError)>();
        /// <summary>
        /// Sender player id and text from each RoomChatLine push, in arrival order.
        /// </summary>
        private readonly List<(int, string)> _chat = new List<(int, string)>();
        /// <summary>
        /// Decoded ServerNotice datagrams, appended in arrival order.
        /// </summary>
        private readonly List<(ServerNoticeKind, string)> _notices = new List<(ServerNoticeKind, string)>();

        /// <summary>
        /// Bundle fingerprint the client presents in the handshake.
        /// </summary>
        public string ClientBuildId { get; set; } = "";

        /// <summary>The nickname the server confirmed in its Welcome push.</summary>
        public string Nickname { get; private set; } = "";

        /// <summary>
        /// Handlers are attached here, so data the transport delivers at any point after
        /// construction goes through OnDataReceived.
        /// </summary>
        public LobbyClient(IClientTransport transport, string nickname, string testCode, byte[] clientKey, string designHash)
        {
            _transport = transport;
            _nickname = nickname;
            _testCode = testCode;
            _clientKey = clientKey;
            _designHash = designHash;
            _transport.DataReceived += OnDataReceived;
            // The disconnect reason is discarded; only the flag is kept, and nothing here resets
            // it.
            _transport.Disconnected += reason => TransportDisconnected = true;
        }

        /// <summary>
        /// Gets one line each time a malformed packet is dropped; when null, drops are silent.
        /// </summary>
        public Action<string>? Log { get; set; }

        /// <summary>Advertise this protocol version instead of the compiled-in one.</summary>
        public byte? ProtocolVersionOverride { get; set; }

        /// <summary>Override the handshake bytes entirely.</summary>
        public byte[]? RawHandshakeOverride { get; set; }

        /// <summary>
        /// When set, <see cref="Connect"/> presents an account game token instead
        /// of the nickname + test code.
        /// </summary>
        public byte[]? GameToken { get; set; }

        /// <summary>
        /// IsWelcomed and PlayerId are set by the Welcome push, so PlayerId reads 0 until it
        /// arrives.
        /// </summary>
        public bool IsWelcomed { get; private set; }
        public int PlayerId { get; private set; }
        public bool TransportDisconnected { get; private set; }
        /// <summary>
        /// Set by a HelloReject datagram; nothing here clears it.
        /// </summary>
        public bool WasRejected { get; private set; }
        public HelloRejectReason? RejectReason { get; private set; }

        /// <summary>
        /// What a VersionMismatch told us: the server's own protocol byte and
        /// where to fetch the update.
        /// </summary>
        public byte? RejectServerVersion { get; private set; }
        /// <summary>
        /// Stays empty unless a VersionMismatch reject carried the extra tail bytes.
        /// </summary>
        public string RejectDownloadUrl { get; private set; } = "";
        public IReadOnlyList<RoomListEntry>? Rooms { get; private set; }
        /// <summary>
        /// Incremented on every RoomList push, so a caller can tell that a refresh arrived even
        /// when the list is equal.
        /// </summary>
        public int RoomListCount { get; private set; }
        public RoomStateData? Room { get; private set; }
        public int RoomStateCount { get; private set; }
        public RoomCloseReason? LastClosed { get; private set; }
        public int RoomClosedCount { get; private set; }
        public QueueStatusData? Queue { get; private set; }
        /// <summary>The offer on the client's plate, when the server has found a match.</summary>
        public MatchFoundData? Found { get; private set; }
        /// <summary>
        /// True after this player pressed Accept on the current offer.
        /// </summary>
        public bool FoundAnswered { get; private set; }
        /// <summary>null when the player stands alone.</summary>
        public QueuePartyData? Party { get; private set; }
        /// <summary>
        /// Bumped whenever Queue, Found, FoundAnswered or Party may have changed, including the
        /// local change in AnswerMatch; a caller compares it with a saved value to decide when to
        /// redraw.
        /// </summary>
        public int QueueVersion { get; private set; }
        /// <summary>
        /// These expose the live lists themselves, so their contents keep growing as pushes arrive.
        /// </summary>
        public IReadOnlyList<(LobbyRequestKind, LobbyError)> Errors => _errors;
        public IReadOnlyList<(int, string)> ChatLines => _chat;
        public IReadOnlyList<(ServerNoticeKind, string)> ServerNotices => _notices;
        /// <summary>
        /// Added before parsing, so unknown and malformed datagrams count too.
        /// </summary>
        public long TotalBytesReceived { get; private set; }

        public string? MatchStartingArenaId { get; private set; }
        public int MatchStartingCount { get; private set; }
        /// <summary>Fires when the server sends MatchStarting with the simulation's arena id.</summary>
        public event Action<string>? MatchStarting;

        public void Connect()
        {
            // RawHandshakeOverride wins outright, otherwise a non-null GameToken selects the
            // account encoding, otherwise nickname and test code are used; all overrides must be
            // set before this call because they are read only here.
            var handshake = RawHandshakeOverride
                ?? (GameToken != null
                    ? LobbyHandshakeCodec.EncodeAccount(GameToken, _clientKey, _designHash,
                        ProtocolVersionOverride, ClientBuildId)
                    : LobbyHandshakeCodec.Encode(_nickname, _testCode, _clientKey, _designHash,
                        ProtocolVersionOverride, ClientBuildId));
            _transport.Connect(handshake);
        }

        public void PollEvents() => _transport.PollEvents();
        public void Disconnect() => _transport.Disconnect();

        // ---- senders -------------------------------------------------------------------

        public void ListRooms() => Send(new LobbyRequest { Kind = LobbyRequestKind.ListRooms });
        public void CreateRoom(string name, bool isPublic) => Send(new LobbyRequest
        {
            Kind = LobbyRequestKind.CreateRoom, Name = name, IsPublic = isPublic
        });
        public void JoinRoom(string code, bool asSpectator = false) => Send(new LobbyRequest
        {
            Kind = LobbyRequestKind.JoinRoom, Code = code, AsSpectator = asSpectator
        });
        public void LeaveRoom() => Send(new LobbyRequest { Kind = LobbyRequestKind.LeaveRoom });
        public void TakeSlot(int team, int index) => Send(new LobbyRequest
        {
            Kind = LobbyRequestKind.TakeSlot, Team = team, Index = index
        });
        public void PickSex(CharacterSex sex) => Send(new LobbyRequest
        {
            Kind = LobbyRequestKind.PickSex, Sex = sex
        });
        public void PickClass(string classId) => Send(new LobbyRequest
        {
            Kind = LobbyRequestKind.PickClass, ClassId = classId
        });
        public void MoveToSpectators() => Send(new LobbyRequest { Kind = LobbyRequestKind.MoveToSpectators });
        public void MoveToPlayers() => Send(new LobbyRequest { Kind = LobbyRequestKind.MoveToPlayers });
        public void OwnerMove(int playerId, int team, int index) => Send(new LobbyRequest
        {
            Kind = LobbyRequestKind.OwnerMove, PlayerId = playerId, Team = team, Index = index
        });
        public void OwnerKick(int playerId) => Send(new LobbyRequest
        {
            Kind = LobbyRequestKind.OwnerKick, PlayerId = playerId
        });
        public void OwnerShuffle() => Send(new LobbyRequest { Kind = LobbyRequestKind.OwnerShuffle });

        /// <summary>Owner only.</summary>
        public void OwnerRename(string name) => Send(new LobbyRequest
        {
            Kind = LobbyRequestKind.OwnerRename, Name = name
        });

        /// <summary>Owner only. The owner's complete room configuration.</summary>
        public void OwnerSettings(RoomMap map, bool isPublic, int prepSeconds) => Send(new LobbyRequest
        {
            Kind = LobbyRequestKind.OwnerSettings, Map = map, IsPublic = isPublic, PrepSeconds = prepSeconds
        });

        public void OwnerStart() => Send(new LobbyRequest { Kind = LobbyRequestKind.OwnerStart });

        public void OwnerSetMode(RoomMode mode) => Send(new LobbyRequest
        {
            Kind = LobbyRequestKind.OwnerSetMode, Mode = mode
        });

        public void OwnerSetBotFill(bool on) => Send(new LobbyRequest
        {
            Kind = LobbyRequestKind.OwnerSetBotFill, BotFill = on
        });

        public void SetParty(int partyId) => Send(new LobbyRequest
        {
            Kind = LobbyRequestKind.SetParty, PartyId = partyId
        });

        public void QueueEnter() => Send(new LobbyRequest { Kind = LobbyRequestKind.QueueEnter });
        public void QueueLeave() => Send(new LobbyRequest { Kind = LobbyRequestKind.QueueLeave });
        public void QueuePlayWithBots() => Send(new LobbyRequest { Kind = LobbyRequestKind.QueuePlayWithBots });

        public void PartyCreate() => Send(new LobbyRequest { Kind = LobbyRequestKind.PartyCreate });
        public void PartyJoin(string code) => Send(new LobbyRequest { Kind = LobbyRequestKind.PartyJoin, Code = code });
        public void PartyLeave() => Send(new LobbyRequest { Kind = LobbyRequestKind.PartyLeave });
        public void PartyKick(int playerId) => Send(new LobbyRequest { Kind = LobbyRequestKind.PartyKick, PlayerId = playerId });

        /// <summary>
        /// Press Accept or Decline on the offer. Accept marks the offer answered;
        /// Decline removes it from the plate locally.
        /// </summary>
        public void AnswerMatch(bool accept)
        {
            // With no offer on the plate nothing is sent and QueueVersion stays unchanged.
            if (Found == null) return;
            Send(new LobbyRequest
            {
                Kind = accept ? LobbyRequestKind.MatchAccept : LobbyRequestKind.MatchDecline,
                CandidateId = Found.CandidateId,
            });
            // Accept keeps the offer so that a late duplicate MatchFound with the same candidate
            // id keeps the answered bit in Apply; Decline clears it locally without waiting for
            // the server.
            if (accept) FoundAnswered = true;
            else Found = null;
            // Bumped so that a caller watching QueueVersion redraws straight away for the local
            // change.
            QueueVersion++;
        }
        /// <summary>
        /// Runs a push through the same Apply path as network data, but without touching
        /// TotalBytesReceived.
        /// </summary>
        public void InjectPush(LobbyPush push) => Apply(push);
        public void RoomChat(string text) => Send(new LobbyRequest { Kind = LobbyRequestKind.RoomChat, Text = text });

        /// <summary>
        /// True for three seconds after the last request other than a heartbeat
        /// or a chat line went out.
        /// </summary>
        public bool RequestSettling => _lastStateRequestTicks != 0
            && System.Diagnostics.Stopwatch.GetTimestamp() - _lastStateRequestTicks < 3L * System.Diagnostics.Stopwatch.Frequency;

        public void Send(LobbyRequest request)
        {
            // Heartbeats and chat are left out so RequestSettling tracks only state-changing
            // requests; with a Stopwatch frequency of 10,000,000 the window is 30,000,000 ticks.
            if (request.Kind != LobbyRequestKind.Heartbeat && request.Kind != LobbyRequestKind.RoomChat)
                _lastStateRequestTicks = System.Diagnostics.Stopwatch.GetTimestamp();
            _transport.Send(LobbyCodec.EncodeRequest(request), DeliveryLane.ReliableOrdered);
        }

        /// <summary>Raw bytes onto the reliable lane.</summary>
        public void SendRaw(byte[] data) =>
            _transport.Send(data, DeliveryLane.ReliableOrdered);

        private void OnDataReceived(byte[] data)
        {
            TotalBytesReceived += data.Length;
            // Only MalformedPacketException is caught; any other exception from decoding passes
            // back to whatever raised DataReceived.
            try
            {
                var r = new WireReader(data);
                byte type = r.ReadByte();
                // An unknown first byte is dropped silently; known types other than the three
                // cases below fall out of the switch and are ignored as well.
                if (!Enum.IsDefined(typeof(DownMessageType), type)) return;
                switch ((DownMessageType)type)
                {
                    case DownMessageType.HelloReject:
                        RejectReason = (HelloRejectReason)r.ReadByte();
                        WasRejected = true;
                        // The tail is read only when bytes remain, so a shorter VersionMismatch
                        // leaves RejectServerVersion null and RejectDownloadUrl empty.
                        if (RejectReason == HelloRejectReason.VersionMismatch && r.HasMore)
                        {
                            var (server, url) = HelloAckCodec.DecodeVersionMismatchTail(r);
                            RejectServerVersion = server;
                            RejectDownloadUrl = url;
                        }
                        break;
                    case DownMessageType.ServerNotice:
                        _notices.Add(ServerNoticeCodec.Decode(r));
                        break;
                    case DownMessageType.LobbyPush:
                        Apply(LobbyCodec.DecodePush(r));
                        break;
                }
            }
            catch (MalformedPacketException e)
            {
                Log?.Invoke($"LobbyClient: dropped a malformed Down packet ({e.Message}).");
            }
        }

        private void Apply(LobbyPush push)
        {
            // Recorded before the switch, so pushes of unhandled kinds are logged too.
            _pushes.Add(push);
            switch (push.Kind)
            {
                case LobbyPushKind.Welcome:
                    IsWelcomed = true;
                    PlayerId = push.PlayerId;
                    // The server-confirmed nickname replaces this property and can differ from the
                    // one given to the constructor.
                    Nickname = push.Nickname;
                    break;
                case LobbyPushKind.RoomList:
                    Rooms = push.Rooms;
                    RoomListCount++;
                    break;
                case LobbyPushKind.QueueStatus:
                    // Any queue status clears the current offer and its answered bit.
                    Queue = push.Queue;
                    Found = null;
                    FoundAnswered = false;
                    QueueVersion++;
                    break;
                case LobbyPushKind.MatchFound:
                    // A fresh candidate resets the answered bit — unless this is a late
                    // duplicate of the offer already answered.
                    FoundAnswered = FoundAnswered && Found is not null
                        && push.Found is not null && push.Found.CandidateId == Found.CandidateId;
                    // Replaced even when push.Found is null, which clears the offer.
                    Found = push.Found;
                    QueueVersion++;
                    break;
                case LobbyPushKind.PartyState:
                    // A party whose code is empty is treated as no party, so Party becomes null.
                    Party = push.Party != null && push.Party.Code.Length > 0 ? push.Party : null;
                    QueueVersion++;
                    break;
                case LobbyPushKind.RoomState:
                    Room = push.State;
                    // A room state discards any pending offer; QueueVersion is bumped only when
                    // there was one to discard.
                    if (Found != null)
                    {
                        Found = null;
                        FoundAnswered = false;
                        QueueVersion++;
                    }
                    RoomStateCount++;
                    break;
                case LobbyPushKind.RoomClosed:
                    Room = null;
                    // The room is cleared and the reason kept; RoomClosedCount lets a caller spot
                    // repeated closes with the same reason.
                    LastClosed = push.CloseReason;
                    RoomClosedCount++;
                    break;
                case LobbyPushKind.MatchStarting:
                    MatchStartingArenaId = push.ArenaId;
                    MatchStartingCount++;
                    // The properties are set before the event fires, so handlers can read them;
                    // handlers run synchronously inside Apply.
                    MatchStarting?.Invoke(push.ArenaId);
                    break;
                case LobbyPushKind.RoomError:
                    _errors.Add((push.ErrorFor, push.Error));
                    break;
                case LobbyPushKind.RoomChatLine:
                    _chat.Add((push.ChatSenderPlayerId, push.ChatText));
                    break;
            }
        }
    }
}
