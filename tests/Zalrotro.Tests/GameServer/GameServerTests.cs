// Tests of the stand-in for the game's lobby/match server (stubs/GameServer), driven in-process over
// 003's simulated transport with 003's own LobbyClient and HeadlessClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Zalrotro.GameServer;
using Zalrotro.Server.Net.Match;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Server.Net.Transport;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Match;

namespace Zalrotro.Tests.GameServer
{
    /// <summary>
    /// xUnit creates an instance per test, so each test gets its own SimulatedNetwork, ServerLoop
    /// and client list. Only the design set is shared.
    /// </summary>
    public class GameServerTests
    {
        private const string TestCode = "closed-test";
        /// <summary>
        /// The shipped design folder is parsed once, on first use, for all tests in this class.
        /// </summary>
        private static readonly Lazy<DesignSet> Design = new Lazy<DesignSet>(() => DesignSet.Load(ShippedDesignDir()));

        private readonly SimulatedNetwork _net = new SimulatedNetwork();
        private readonly ServerLoop _loop;
        /// <summary>
        /// Each entry here runs once per pumped tick, after the server has stepped, and reads that
        /// client's incoming messages.
        /// </summary>
        private readonly List<Action> _clients = new List<Action>();
        /// <summary>
        /// The lobby connection is kept per client, so that a match client can be built on the same
        /// transport when MatchStarting fires.
        /// </summary>
        private readonly Dictionary<LobbyClient, IClientTransport> _lobbyTransports = new Dictionary<LobbyClient, IClientTransport>();

        public GameServerTests()
        {
            // Every client must send "closed-test" to be welcomed. The gate test sends "guess" to
            // be refused.
            _loop = new ServerLoop(_net.CreateServerTransport(), Design.Value, TestCode);
            _loop.Start();
        }

        /// <summary>The shipped design folder, found from this source file (the test may run from any output folder).</summary>
        private static string ShippedDesignDir([CallerFilePath] string source = "")
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(source));
            while (!Directory.Exists(Path.Combine(dir.FullName, DesignSet.ShippedRelativeDir))) dir = dir.Parent;
            return Path.Combine(dir.FullName, DesignSet.ShippedRelativeDir);
        }

        /// <summary>One server tick of 50 ms: the server reads and steps, then the clients read and ack.</summary>
        private void Pump(int ticks = 1)
        {
            for (int i = 0; i < ticks; i++)
            {
                // Each pumped tick advances the simulated clock by 50 ms, for example Pump(220) is
                // 11 seconds. The server then reads before it steps, so clients see that tick's
                // output on the same pass.
                _net.Clock.Advance(50);
                _loop.Poll();
                _loop.Tick();
                // Iterate over a copy, because a MatchStarting handler run inside client() adds to
                // _clients.
                foreach (Action client in _clients.ToArray()) client();
            }
        }

        private LobbyClient Lobby(string nickname, string testCode = TestCode)
        {
            IClientTransport transport = _net.CreateClientTransport(LinkConditions.Perfect);
            // ClientBuildId is set to the design set's BuildId, so the server's build check lets
            // the lobby client in.
            var client = new LobbyClient(transport, nickname, testCode, new byte[16], Design.Value.DesignHash)
            {
                ClientBuildId = Design.Value.BuildId,
            };
            _lobbyTransports[client] = transport;
            _clients.Add(client.PollEvents);
            client.Connect();
            return client;
        }

        private HeadlessClient Direct(int playerId, IdCatalogue catalogue)
        {
            var client = new HeadlessClient(_net.CreateClientTransport(LinkConditions.Perfect), playerId, TestCode, catalogue);
            // Direct clients read, then acknowledge on every pumped tick.
            _clients.Add(() => { client.PollEvents(); client.SendAck(); });
            client.Connect();
            return client;
        }

        [Fact]
        public void LobbyRoundTrip_CreateJoinPickStart_HandsOverToTheMatch()
        {
            LobbyClient alice = Lobby("Alice");
            LobbyClient bob = Lobby("Bob");
            Pump(2);
            Assert.True(alice.IsWelcomed && bob.IsWelcomed);
            Assert.NotEqual(alice.PlayerId, bob.PlayerId);

            alice.CreateRoom("Evening game", isPublic: true);
            Pump();
            string code = alice.Room.Code;
            bob.ListRooms();
            Pump();
            Assert.Equal("Alice", bob.Rooms.Single(r => r.Code == code).OwnerNickname);

            // Joining with the lowercased code expects the server to match room codes regardless
            // of case.
            bob.JoinRoom(code.ToLowerInvariant());
            string classId = Design.Value.ClassIds[0];
            alice.PickClass(classId);
            // Bob's unknown class is refused, so the first OwnerStart fails with
            // NeedClassForEveryone. Alice's own pick still succeeds.
            bob.PickClass("NoSuchClass");
            Pump();
            alice.OwnerStart();
            Pump();
            Assert.Contains((LobbyRequestKind.PickClass, LobbyError.UnknownClass), bob.Errors);
            Assert.Contains((LobbyRequestKind.OwnerStart, LobbyError.NeedClassForEveryone), alice.Errors);
            // Bob, the second to join, lands in team B's first slot.
            Assert.Equal(bob.PlayerId, bob.Room.TeamB[0].PlayerId);

            // The match comes on the lobby connection right after MatchStarting, as the client's gate takes it.
            var matchClients = new Dictionary<LobbyClient, HeadlessClient>();
            foreach (LobbyClient lobby in new[] { alice, bob })
            {
                LobbyClient self = lobby;
                lobby.MatchStarting += _ =>
                {
                    // The match client reuses the lobby transport with an empty test code. Only
                    // its ack joins the pump, because the lobby client's PollEvents entry still
                    // runs.
                    var headless = new HeadlessClient(_lobbyTransports[self], self.PlayerId, "", Design.Value.Catalogue);
                    matchClients[self] = headless;
                    _clients.Add(headless.SendAck);
                };
            }
            bob.PickClass(classId);
            Pump();
            alice.OwnerStart();
            Pump(3);

            // With no arena chosen, the match starts on wardens-cross.
            Assert.Equal("wardens-cross", bob.MatchStartingArenaId);
            Assert.Equal(RoomStatusKind.InMatch, alice.Room.Status);
            HeadlessClient bobMatch = matchClients[bob];
            Assert.True(bobMatch.IsConnected);
            Assert.Equal(Team.B, bobMatch.Team);
            Assert.Equal(classId, bobMatch.AssignedClassId);
            Assert.Equal(new[] { alice.PlayerId, bob.PlayerId }, bobMatch.Roster.Select(r => r.PlayerId));
            Assert.Contains(bobMatch.AssignedEntityId.Value, bobMatch.Entities.Keys);
            Assert.True(bobMatch.LastAppliedTick > 0);
        }

        [Fact]
        public void DirectMatch_TwoHeadlessClients_PlayToASurrender()
        {
            IdCatalogue catalogue = Design.Value.Catalogue;
            HeadlessClient a = Direct(7, catalogue);
            HeadlessClient b = Direct(8, catalogue);
            var events = new List<ISimEvent>();
            // After each snapshot, collect the events of every tick it carried, so phase changes
            // can be checked below.
            a.SnapshotApplied += tick => { foreach (long t in a.EventTicksInLastSnapshot) events.AddRange(a.EventsAtTick(t)); };
            Pump(3);
            Assert.True(a.IsConnected && b.IsConnected);
            Assert.NotEqual(a.Team, b.Team);

            a.SubmitReadyToggle();
            b.SubmitReadyToggle();
            Pump(3);
            Assert.Contains(events, e => e is MatchPhaseChangedEvent p && p.Phase == MatchPhase.Round);

            EntityId self = a.AssignedEntityId.Value;
            World world = _loop.Matches.Single().World;
            Cell start = a.Entities[self].CurrentCell;
            // Pick the first walkable, unoccupied neighbour of the start cell: X+1, then Y+1, then
            // Y-1. First throws if all three are blocked.
            Cell target = new[] { new Cell(start.X + 1, start.Y), new Cell(start.X, start.Y + 1), new Cell(start.X, start.Y - 1) }
                .First(c => world.Arena.IsWalkable(c) && world.State.Entities.All(e => e.CurrentCell != c));
            a.SubmitGeneric(new MoveCommand(self, target));
            // The chat text has surrounding spaces. The other client is expected to receive it
            // trimmed to "good luck".
            a.SubmitChat(ChatChannel.All, "  good luck ");
            Pump(30);
            Assert.Equal(target, a.Entities[self].CurrentCell);
            Assert.Equal(target, b.Entities[self].CurrentCell);
            Assert.Equal(1u, a.LastProcessedClientSeq);
            Assert.Equal("good luck", b.ChatLines.Single().Text);

            // Bob's single surrender vote ends the match. Alice's team wins, and its only player
            // id is 7.
            b.SubmitSurrenderVote();
            Pump(2);
            Assert.Equal(a.Team, b.MatchEnd.WinnerTeam);
            Assert.Equal(new[] { 7 }, a.MatchEnd.WinnerPlayerIds);
        }

        [Fact]
        public void DirectMatch_WithBotSeats_StartsOnItsOneHuman()
        {
            // Classes are handed out by seat: the one human gets Cantor, and the two bots take
            // player ids 2 (team A) and 3 (team B).
            _loop.DirectClasses = new[] { "Cantor", "Arcanist", "Warlock" };
            _loop.DirectBots = 2;
            HeadlessClient a = Direct(1, Design.Value.Catalogue);
            Pump(3);
            Assert.Equal("Cantor", a.AssignedClassId);
            // The match clock starts with just the one human connected, since the bots fill the
            // other seats.
            Assert.True(_loop.Matches.Single().World.MatchClockStarted);
            Assert.Equal(new[] { (1, Team.A, false), (2, Team.A, true), (3, Team.B, true) }, a.Roster.Select(r => (r.PlayerId, r.Team, r.IsBot)));
        }

        [Fact]
        public void Queue_PlayWithBots_FillsTheSeats_AndADownedPlayerWatchesATeammate()
        {
            LobbyClient bob = Lobby("Bob");
            Pump(2);
            HeadlessClient match = null;
            bob.MatchStarting += _ =>
            {
                match = new HeadlessClient(_lobbyTransports[bob], bob.PlayerId, "", Design.Value.Catalogue);
                _clients.Add(match.SendAck);
            };
            bob.QueueEnter();
            bob.QueuePlayWithBots();
            Pump();
            // Bots fill every seat of both teams except Bob's own.
            Assert.Equal(2 * RoomStateData.SlotsPerTeam - 1, bob.Found.Bots);
            bob.AnswerMatch(accept: true);
            Pump(220); // the class-pick countdown
            Assert.Equal(2 * RoomStateData.SlotsPerTeam, match.Roster.Count);

            World world = _loop.Matches.Single().World;
            // Submitting directly to the server's world skips the preparation phase, so the hit
            // below lands in the round.
            world.Submit(default(EndPrepCommand));
            Pump();
            // A 100000-point debug hit downs Bob's entity. He then becomes a DeadFollower who
            // watches an entity on his own team.
            world.Submit(new DebugHitCommand(match.AssignedEntityId.Value, 100000));
            Pump(3);
            Assert.Equal(ViewerRole.DeadFollower, match.Role);
            Assert.Equal(match.Team, match.Roster.Single(r => r.EntityId == match.FollowedEntityId).Team);
        }

        [Fact]
        public void Gates_RefuseAWrongTestCodeAndOtherDesignData()
        {
            LobbyClient wrongCode = Lobby("Mallory", testCode: "guess");
            // This catalogue's hash and ids differ from the shipped design, so the server refuses
            // the hello with DesignHashMismatch.
            var otherDesign = new IdCatalogue(new string('0', 64), new[] { "x" }, new[] { "y" }, new[] { "z" });
            HeadlessClient otherData = Direct(9, otherDesign);
            Pump(2);

            Assert.False(wrongCode.IsWelcomed);
            Assert.Equal(HelloRejectReason.BadTestCode, wrongCode.RejectReason);
            Assert.False(otherData.IsConnected);
            Assert.Equal(HelloRejectReason.DesignHashMismatch, otherData.RejectReason);
            // Neither refused client may have caused a match to be created.
            Assert.Empty(_loop.Matches);
        }
    }
}
