/*
 * Runs the lobby and match clients against a scripted server over real transports, pumping both
 * sides until a condition holds. TestServer subscribes to server-transport events: it welcomes
 * lobby handshakes, answers room listings, and accepts one game connection. On that game
 * connection it sends a HelloAck and full snapshots, records the decoded up messages, and
 * reassembles report uploads. The same handshake flow runs over LiteNetLib loopback. The report
 * upload runs over the in-process SimulatedNetwork. A separate test checks token signing and
 * verification with no network at all.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Zalrotro.Server.Net.Match;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Server.Net.Transport;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Tests.Net
{
    public class NetSessionTests
    {
        private static readonly IdCatalogue Catalogue = NetCodecTests.Catalogue;
        /// <summary>
        /// The entity the test server assigns to the match client and names in every snapshot.
        /// </summary>
        private static readonly EntityId Hero = new EntityId(7);

        /// <summary>
        /// Plays the lobby and match server with 003's server transport, decoders and encoders:
        /// Welcome on a lobby handshake, a RoomList per ListRooms, and HelloAck plus a full snapshot
        /// on a game handshake; report uploads are reassembled and acked.
        /// </summary>
        private sealed class TestServer
        {
            /// <summary>
            /// Decoded up messages from the game connection, in arrival order.
            /// </summary>
            public readonly List<DecodedUpMessage> GameMessages = new List<DecodedUpMessage>();
            /// <summary>
            /// The single accepted game connection. OnData treats any other connection as a lobby
            /// one.
            /// </summary>
            public IServerConnection Game;
            public string LobbyNickname;
            public int GamePlayerId;
            /// <summary>
            /// Set only when a ReportEnd arrives, and holds every chunk payload received up to
            /// then.
            /// </summary>
            public byte[] ReportStream;
            /// <summary>
            /// Chunk payloads are appended in arrival order and never cleared, so this server
            /// reassembles one upload.
            /// </summary>
            private readonly List<byte> _report = new List<byte>();

            public TestServer(IServerTransport transport)
            {
                // Both handlers are attached before Start, so no request or data event can arrive
                // unhandled.
                transport.ConnectionRequested += OnRequest;
                transport.DataReceived += OnData;
                transport.Start();
            }

            private void OnRequest(IServerConnectionRequest request)
            {
                // A lobby preamble picks the lobby path. Any other request is decoded as a game
                // handshake.
                if (LobbyHandshakeCodec.TryReadPreamble(request.Data, out _))
                {
                    LobbyNickname = LobbyHandshakeCodec.DecodeBody(request.Data).Nickname;
                    // The lobby connection is not stored. It is only answered with a Welcome
                    // carrying player id 31 and the nickname from the handshake.
                    request.Accept().Send(LobbyCodec.EncodeWelcome(31, LobbyNickname), DeliveryLane.ReliableOrdered);
                    return;
                }
                (GamePlayerId, _) = HandshakeCodec.Decode(request.Data, Catalogue);
                Game = request.Accept();
                // The 20 passed here is the tick rate the match client later reports as 20.0. The
                // snapshot at tick 100 is what lets the client's LastAppliedTick reach 100.
                Game.Send(HelloAckCodec.EncodeAccept(ViewerRole.Player, Team.B, Hero, 20, 100, Catalogue, "mage"), DeliveryLane.ReliableOrdered);
                SendSnapshot(100);
            }

            /// <summary>
            /// Sends a full snapshot (baseline -1) at the given tick, with Hero at 90 of 100 HP.
            /// The report test calls it every pump to keep ticks advancing.
            /// </summary>
            public void SendSnapshot(long tick) => Game.Send(DownMessageCodec.EncodeSnapshot(tick, -1, 0,
                new[] { new EntitySnapshot(Hero, new Cell(2, 2), null, 0f, default, EntityKind.Player, 90, 100, team: Team.B) },
                Array.Empty<EntityId>(), Array.Empty<GroundEffectSnapshot>(), Array.Empty<int>(), Array.Empty<TickEvents>(),
                catalogue: Catalogue), DeliveryLane.ReliableOrdered);

            private void OnData(IServerConnection connection, byte[] data)
            {
                if (connection != Game)
                {
                    // Of the lobby requests, only ListRooms gets a reply, and it is a one-room
                    // list owned by the welcomed nickname.
                    if (LobbyCodec.DecodeRequest(data).Kind == LobbyRequestKind.ListRooms)
                        connection.Send(LobbyCodec.EncodeRoomList(new[] { new RoomListEntry { Code = "K7Q2", Name = "Friday", OwnerNickname = LobbyNickname } }), DeliveryLane.ReliableOrdered);
                    return;
                }
                // Game messages are decoded as coming from Hero.
                var message = UpMessageCodec.Decode(data, Hero, Catalogue);
                GameMessages.Add(message);
                if (message.Type == UpMessageType.ReportChunk) _report.AddRange(message.Report.Payload);
                if (message.Type != UpMessageType.ReportEnd) return;
                ReportStream = _report.ToArray();
                // The SHA-256 of the reassembled bytes must match the hash sent with ReportEnd.
                // The ack reports Accepted or BadHash accordingly.
                bool hashOk = SHA256.HashData(ReportStream).AsSpan().SequenceEqual(message.Report.Sha256);
                Game.Send(ReportUploadCodec.EncodeAck(message.Report.ReportId, hashOk ? ReportAckStatus.Accepted : ReportAckStatus.BadHash), DeliveryLane.ReliableOrdered);
            }
        }

        private static void PumpUntil(Func<bool> done, Action pump)
        {
            // Gives up after 500 pumps. The final assert then fails the test if the condition
            // never held.
            for (int i = 0; i < 500 && !done(); i++) pump();
            Assert.True(done());
        }

        /// <summary>
        /// newClient is called twice, first for the lobby client and then for the match client, and
        /// the LiteNetLib test relies on that order. wait runs after each round of polling.
        /// </summary>
        private static void RunLobbyAndMatchHandshakes(IServerTransport serverTransport, Func<IClientTransport> newClient, Action wait)
        {
            var server = new TestServer(serverTransport);
            var lobby = new LobbyClient(newClient(), "Ana", "TEST-CODE", new byte[16], Catalogue.DesignHash);
            var match = new HeadlessClient(newClient(), 5, "token", Catalogue);
            lobby.Connect();
            match.Connect();
            Action pump = () => { serverTransport.PollEvents(); lobby.PollEvents(); match.PollEvents(); wait(); };

            // Waits for both the lobby Welcome and the first snapshot, tick 100, to be applied.
            PumpUntil(() => lobby.IsWelcomed && match.LastAppliedTick == 100, pump);
            Assert.Equal((31, "Ana"), (lobby.PlayerId, lobby.Nickname));
            Assert.Equal((true, 5, Team.B, (EntityId?)Hero, "mage", 20.0), (match.IsConnected, server.GamePlayerId, match.Team, match.AssignedEntityId, match.AssignedClassId, match.ServerTickRateHz));
            Assert.Equal(90, match.Entities[Hero].CurrentHp);

            lobby.ListRooms();
            match.SubmitGeneric(new MoveCommand(Hero, new Cell(4, 5)));
            // A count of exactly one requires the Move to be the first up message the game
            // connection delivers.
            PumpUntil(() => lobby.RoomListCount == 1 && server.GameMessages.Count == 1, pump);
            Assert.Equal("K7Q2", lobby.Rooms[0].Code);
            Assert.Equal((object)new MoveCommand(Hero, new Cell(4, 5)), server.GameMessages[0].Command.Value.Command);
        }

        [Fact]
        public void LobbyAndHeadlessClients_HandshakeAndReceive_OverLiteNetLibLoopback()
        {
            int port;
            // Binding a UDP socket to port 0 obtains a free loopback port. The socket is closed
            // before the server binds that port.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            var clients = new List<IClientTransport>();
            using var server = new LiteNetLibServerTransport(port, bindAddress: System.Net.IPAddress.Loopback);
            try
            {
                RunLobbyAndMatchHandshakes(server, () =>
                {
                    // The match client runs through the latency simulator, as a same-machine test client does.
                    IClientTransport inner = new LiteNetLibClientTransport("127.0.0.1", port);
                    clients.Add(inner);
                    // Every raw transport is recorded for disposal. Only the second one, the match
                    // client, is wrapped in 20 ms simulated latency with a fixed seed.
                    return clients.Count == 1 ? inner : new LatencySimulatingClientTransport(inner, new LinkConditions(latencyMs: 20), rngSeed: 1);
                }, () => Thread.Sleep(10));
            }
            finally
            {
                // Disposes the raw transports, including the one inside the latency wrapper.
                foreach (var client in clients) client.Dispose();
            }
        }

        [Fact]
        public void ReportUpload_IsChunkedReassembledAndAcked()
        {
            var network = new SimulatedNetwork();
            var serverTransport = network.CreateServerTransport();
            var server = new TestServer(serverTransport);
            // On a perfect simulated link, one poll on each side is enough to connect, which the
            // next assert checks.
            var client = new HeadlessClient(network.CreateClientTransport(LinkConditions.Perfect), 5, "token", Catalogue);
            client.Connect();
            serverTransport.PollEvents();
            client.PollEvents();
            Assert.True(client.IsConnected);

            // The text is over 1500 characters, which must make the upload span more than one
            // chunk, as asserted below.
            string text = new string('x', 1500) + " the wall ate my fireball";
            client.Reports.Start(new ReportRequest { Kind = ReportKind.Feedback, Text = text });
            long tick = 100;
            // Each pump acks, lets the server take in chunks, sends a snapshot for the next tick,
            // and lets the client process replies, until the upload finishes.
            PumpUntil(() => client.Reports.State == ReportUploadState.Finished, () =>
            {
                client.SendAck();
                serverTransport.PollEvents();
                server.SendSnapshot(++tick);
                client.PollEvents();
            });

            Assert.Equal(ReportAckStatus.Accepted, client.Reports.Result);
            Assert.True(client.Reports.ChunksTotal > 1);
            var sections = ReportContainer.TryParse(server.ReportStream, out _);
            Assert.Equal(text, Encoding.UTF8.GetString(sections[ReportSectionTag.Text]));
            // The request only set the text, so the MetaJson section must have been added by the
            // client's report container.
            Assert.True(sections.ContainsKey(ReportSectionTag.MetaJson));
        }

        [Fact]
        public void SignedGameToken_VerifiesOnce_RefusesTamperedAndReused()
        {
            // A fixed clock value keeps the token's validity window deterministic.
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            long now = 1_700_000_000;
            byte[] clientKey = new byte[16];
            clientKey[0] = 9;
            // The payload binds a hash of the client key, and Verify is handed the same raw key.
            var payload = new GamePayload(44, Guid.NewGuid(), GamePayload.HashClientKey(clientKey), 0, GameFlags.BetaTester, "AbCdE12345", "Ana", new ushort[] { 2 });
            // Signed with key id 1 and valid from five seconds before now to 55 seconds after.
            byte[] token = SignedToken.Sign(key, 1, 42, now - 5, now + 55, payload);

            var verifier = new GameTokenVerifier(now - 60);
            // Registers the public half under key id 1 with no expiry, so only the token's own
            // window limits its validity.
            verifier.SetKeys(new[] { new TokenKey(1, key.ExportSubjectPublicKeyInfo(), TokenKey.NoExpiry) });

            byte[] tampered = (byte[])token.Clone();
            // One bit is flipped just past the header, so the signature check fails.
            tampered[SignedToken.HeaderSize + 1] ^= 1;
            Assert.Equal(TokenCheck.BadSignature, verifier.Verify(tampered, clientKey, now).Check);

            // The rejected tampered copy did not use up the token: the genuine one still verifies
            // Ok.
            var verdict = verifier.Verify(token, clientKey, now);
            Assert.Equal((TokenCheck.Ok, 44L, "Ana", GameFlags.BetaTester), (verdict.Check, verdict.Payload.AccountId, verdict.Payload.Nickname, verdict.Payload.Flags));
            // A second check of the same token, one second later, is refused as Replayed.
            Assert.Equal(TokenCheck.Replayed, verifier.Verify(token, clientKey, now + 1).Check);
        }
    }
}
