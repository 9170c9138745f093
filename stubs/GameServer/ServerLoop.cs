// Stand-in for the game's lobby/match server, which is not in the repository: the connection
// loop over any 003 server transport (LiteNetLib UDP or the simulated one). Not the game's own server.
using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Server.Net.Transport;

namespace Zalrotro.GameServer
{
    /// <summary>One client connection: a lobby member or a direct-connect match player.</summary>
    public sealed class Session
    {
        public readonly IServerConnection Connection;
        public int PlayerId;
        public string Nickname = "";
        public string PublicId = "";
        public ushort[] Skins = Array.Empty<ushort>();
        public long AccountId;
        public long MutedUntil;
        /// <summary>Came in through the lobby handshake; false for a direct game handshake.</summary>
        public bool IsLobby;
        public bool Closed;
        public Room Room;
        public Party Party;
        public bool Queued;
        public Candidate Candidate;
        public Match Match;
        public string LastClass = "";
        public CharacterSex LastSex;

        public Session(IServerConnection connection) => Connection = connection;

        public void Send(byte[] data, DeliveryLane lane = DeliveryLane.ReliableOrdered)
        {
            if (!Closed) Connection.Send(data, lane);
        }

        public bool IsMuted => MutedUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>
    /// Handshakes, routing and the tick: <see cref="Poll"/> raises the transport's events,
    /// <see cref="Tick"/> advances the lobby's clocks and steps every match once.
    /// </summary>
    public sealed class ServerLoop : IDisposable
    {
        readonly IServerTransport _transport;
        readonly Dictionary<IServerConnection, Session> _sessions = new Dictionary<IServerConnection, Session>();
        readonly List<Match> _matches = new List<Match>();
        readonly Queue<(IServerConnection Connection, long At)> _refused = new Queue<(IServerConnection, long)>();
        readonly string _testCode;
        readonly GameTokenVerifier _tokens;
        int _nextPlayerId = 1;
        Match _direct;

        public DesignSet Design { get; }
        public Lobby Lobby { get; }
        public Action<string> Log { get; }
        public Random Rng { get; } = new Random();
        public long Ticks { get; private set; }
        public double TickRateHz => Design.Config.TickRateHz;
        public IReadOnlyList<Match> Matches => _matches;
        /// <summary>Closed-test servers take the debug commands (health, statuses, SP...) from clients too.</summary>
        public bool TakeDebugCommands { get; set; }
        /// <summary>The direct match's seats, one per class listed; null: the first two classes, one a side.</summary>
        public IReadOnlyList<string> DirectClasses { get; set; }
        /// <summary>How many of the direct match's last seats are bots.</summary>
        public int DirectBots { get; set; }
        public Zalrotro.Simulation.Match.MatchMode DirectMode { get; set; }

        public ServerLoop(IServerTransport transport, DesignSet design, string testCode,
            GameTokenVerifier tokens = null, Action<string> log = null)
        {
            _transport = transport;
            Design = design;
            _testCode = testCode;
            _tokens = tokens;
            Log = log ?? (_ => { });
            Lobby = new Lobby(this);
            _transport.ConnectionRequested += OnRequest;
            _transport.DataReceived += OnData;
            _transport.Disconnected += OnDisconnected;
        }

        public void Start() => _transport.Start();

        public void Poll() => _transport.PollEvents();

        public void Tick()
        {
            Ticks++;
            Lobby.Tick();
            foreach (Match match in _matches.ToArray())
            {
                match.Tick();
                if (match.Closed) _matches.Remove(match);
            }
            if (_direct != null && _direct.Finished) _direct = null;
            while (_refused.Count > 0 && _refused.Peek().At <= Ticks) _refused.Dequeue().Connection.Disconnect("rejected");
        }

        public IEnumerable<Session> Sessions => _sessions.Values;

        internal void AddMatch(Match match) => _matches.Add(match);

        public void Dispose() => _transport.Dispose();

        void OnRequest(IServerConnectionRequest request)
        {
            byte[] data = request.Data ?? Array.Empty<byte>();
            var session = new Session(request.Accept());
            if (LobbyHandshakeCodec.TryReadPreamble(data, out byte version)) LobbyHello(session, data, version);
            else GameHello(session, data);
        }

        /// <summary>The lobby handshake: magic, protocol version, design hash, build id, then the test code or a game token.</summary>
        void LobbyHello(Session s, byte[] data, byte version)
        {
            if (version != HandshakeCodec.ProtocolVersion)
            {
                Refuse(s, HelloAckCodec.EncodeVersionMismatch(HandshakeCodec.ProtocolVersion, Design.DownloadUrl), "protocol " + version);
                return;
            }
            LobbyHello hello;
            try { hello = LobbyHandshakeCodec.DecodeBody(data); }
            catch (MalformedPacketException e) { Refuse(s, HelloRejectReason.MalformedHandshake, e.Message); return; }
            if (hello.DesignHash != Design.DesignHash) { Refuse(s, HelloRejectReason.DesignHashMismatch, "design hash"); return; }
            if (hello.ClientBuildId != Design.BuildId)
            {
                Refuse(s, HelloAckCodec.EncodeVersionMismatch(HandshakeCodec.ProtocolVersion, Design.DownloadUrl), "build " + hello.ClientBuildId);
                return;
            }

            string nickname;
            if (hello.Kind == AuthKind.TestCode)
            {
                if (hello.TestCode != _testCode) { Refuse(s, HelloRejectReason.BadTestCode, "test code"); return; }
                if (!NicknameRules.TryNormalize(hello.Nickname, out nickname)) { Refuse(s, HelloRejectReason.NicknameInvalid, "nickname"); return; }
            }
            else
            {
                if (_tokens == null) { Refuse(s, HelloRejectReason.WrongAuthKind, "no game-token key"); return; }
                TokenVerdict verdict = _tokens.Verify(hello.GameToken, hello.ClientKey, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                if (!verdict.Ok)
                {
                    bool expired = verdict.Check == TokenCheck.Expired || verdict.Check == TokenCheck.BeforeProcessStart
                        || verdict.Check == TokenCheck.NotYetValid;
                    Refuse(s, expired ? HelloRejectReason.TokenExpired : HelloRejectReason.TokenInvalid, verdict.Check.ToString());
                    return;
                }
                GamePayload payload = verdict.Payload;
                foreach (Session other in _sessions.Values)
                {
                    if (other.AccountId == payload.AccountId) { Refuse(s, HelloRejectReason.AlreadyConnected, "account"); return; }
                }
                nickname = payload.Nickname;
                s.AccountId = payload.AccountId;
                s.PublicId = payload.PublicId;
                s.Skins = payload.Skins;
                s.MutedUntil = payload.MutedUntil;
            }
            foreach (Session other in _sessions.Values)
            {
                if (other.IsLobby && NicknameRules.Key(other.Nickname) == NicknameRules.Key(nickname))
                {
                    Refuse(s, HelloRejectReason.NicknameInUse, "nickname in use");
                    return;
                }
            }

            s.IsLobby = true;
            s.Nickname = nickname;
            s.PlayerId = _nextPlayerId++;
            _sessions[s.Connection] = s;
            s.Send(LobbyCodec.EncodeWelcome(s.PlayerId, s.Nickname));
            Log($"lobby: {s.Nickname} is player {s.PlayerId}");
            Lobby.Resume(s);
        }

        /// <summary>The direct game handshake (--connect=): version, player id, the test code as token, design hash.</summary>
        void GameHello(Session s, byte[] data)
        {
            int playerId;
            string token;
            try
            {
                (playerId, token) = HandshakeCodec.Decode(data, Design.Catalogue);
            }
            catch (MalformedPacketException e)
            {
                if (data.Length > 0 && data[0] != HandshakeCodec.ProtocolVersion)
                    Refuse(s, HelloAckCodec.EncodeVersionMismatch(HandshakeCodec.ProtocolVersion, Design.DownloadUrl), e.Message);
                else
                    Refuse(s, HashOf(data) != Design.DesignHash ? HelloRejectReason.DesignHashMismatch : HelloRejectReason.MalformedHandshake, e.Message);
                return;
            }
            if (token != _testCode) { Refuse(s, HelloRejectReason.UnknownPlayerOrBadToken, "token"); return; }
            foreach (Session other in _sessions.Values)
            {
                if (other.PlayerId == playerId) { Refuse(s, HelloRejectReason.AlreadyConnected, "player " + playerId); return; }
            }

            s.PlayerId = playerId;
            s.Nickname = NicknameRules.DefaultFor(playerId);
            _sessions[s.Connection] = s;
            if (_direct == null)
            {
                _direct = Match.Direct(this);
                AddMatch(_direct);
            }
            _direct.JoinDirect(s);
            Log($"direct: player {playerId} joined");
        }

        /// <summary>The design hash a game handshake carries, read field by field as HandshakeCodec writes it.</summary>
        static string HashOf(byte[] data)
        {
            try
            {
                var reader = new WireReader(data);
                reader.ReadByte();
                reader.ReadInt32();
                reader.ReadShortString();
                return reader.ReadShortString();
            }
            catch (MalformedPacketException)
            {
                return "";
            }
        }

        void Refuse(Session s, HelloRejectReason reason, string why) => Refuse(s, HelloAckCodec.EncodeReject(reason), reason + " (" + why + ")");

        /// <summary>An accepted connection that hears its HelloReject and is closed five seconds later
        /// (if the client has not left): a transport reject would reach the client only as a connect
        /// failure, and a disconnect drops a reliable send not yet acknowledged.</summary>
        void Refuse(Session s, byte[] reject, string why)
        {
            Log("refused: " + why);
            s.Send(reject);
            s.Closed = true;
            _refused.Enqueue((s.Connection, Ticks + 5 * (long)TickRateHz));
        }

        void OnData(IServerConnection connection, byte[] data)
        {
            if (!_sessions.TryGetValue(connection, out Session s) || data.Length == 0) return;
            try
            {
                if (data[0] == (byte)UpMessageType.LobbyRequest)
                {
                    if (s.IsLobby) Lobby.Handle(s, LobbyCodec.DecodeRequest(data));
                }
                else
                {
                    s.Match?.HandleUp(s, data);
                }
            }
            catch (MalformedPacketException e)
            {
                Log($"player {s.PlayerId}: dropped a malformed packet ({e.Message})");
            }
        }

        void OnDisconnected(IServerConnection connection, string reason)
        {
            if (!_sessions.Remove(connection, out Session s)) return;
            s.Closed = true;
            Log($"player {s.PlayerId} left ({reason})");
            if (s.IsLobby) Lobby.Drop(s);
            s.Match?.RemoveViewer(s);
        }
    }
}
