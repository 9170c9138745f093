// Stand-in for the game's lobby/match server, which is not in the repository: rooms, seats,
// parties, the queue and match offers, answered from what the clients send. Not the game's own server.
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Match;

namespace Zalrotro.GameServer
{
    /// <summary>A room seat's occupant; <see cref="Session"/> is null for a bot.</summary>
    public sealed class Member
    {
        public Session Session;
        public string ClassId = "";
        public CharacterSex Sex;
        public int PartyId;
        public int BotId;

        public int PlayerId => Session?.PlayerId ?? BotId;
        public bool IsBot => Session == null;

        public RoomMember ToWire() => new RoomMember(PlayerId, Session?.Nickname ?? "Bot " + (-BotId), ClassId, PartyId, Sex,
            IsBot, Session?.PublicId ?? "", Session?.Skins);
    }

    public sealed class Room
    {
        public string Code = "";
        public string Name = "";
        public Session Owner;
        public RoomMap Map;
        public bool IsPublic = true;
        public int PrepSeconds = 45;
        public RoomMode Mode;
        public bool BotFill;
        public RoomStatusKind Status;
        public readonly Member[] TeamA = new Member[RoomStateData.SlotsPerTeam];
        public readonly Member[] TeamB = new Member[RoomStateData.SlotsPerTeam];
        public readonly Member[] Flat = new Member[RoomStateData.FfaSlots];
        public readonly List<Member> Spectators = new List<Member>();
        public RoomResultData LastResult;
        public Match Match;
        /// <summary>Made from a match offer: the picker countdown runs until <see cref="PickEndsAtTick"/>.</summary>
        public bool Matched;
        public long PickEndsAtTick;

        /// <summary>The slot arrays of the room's layout: two mirrored teams, or one flat list.</summary>
        public Member[][] Teams => Mode == RoomMode.Standard ? new[] { TeamA, TeamB } : new[] { Flat };

        public IEnumerable<Member> Players => Teams.SelectMany(t => t).Where(m => m != null);

        public IEnumerable<Member> Everyone => Players.Concat(Spectators);

        public Member Find(int playerId) => Everyone.FirstOrDefault(m => m.PlayerId == playerId);
    }

    public sealed class Party
    {
        public string Code = "";
        public Session Leader;
        public readonly List<Session> Members = new List<Session>();
    }

    /// <summary>A match offer: the groups it joins, who has accepted, and bot opponents.</summary>
    public sealed class Candidate
    {
        public int Id;
        public List<Session> Leaders = new List<Session>();
        public List<Session> Humans = new List<Session>();
        public HashSet<Session> Accepted = new HashSet<Session>();
        public int Bots;
        public long EndsAtTick;
    }

    public sealed class Lobby
    {
        const int OfferSeconds = 10;
        const int PickSeconds = 10;
        const int MaxTeam = RoomStateData.SlotsPerTeam;

        readonly ServerLoop _loop;
        readonly List<Room> _rooms = new List<Room>();
        readonly List<Party> _parties = new List<Party>();
        /// <summary>Searching groups in arrival order, each named by its leader.</summary>
        readonly List<Session> _queue = new List<Session>();
        readonly List<Candidate> _candidates = new List<Candidate>();
        int _nextCandidate = 1;
        int _nextBot = -1;

        public Lobby(ServerLoop loop) => _loop = loop;

        public IReadOnlyList<Room> Rooms => _rooms;

        long SecondsToTicks(int seconds) => (long)Math.Ceiling(seconds * _loop.TickRateHz);

        public void Handle(Session s, LobbyRequest r)
        {
            LobbyError error = Apply(s, r);
            if (error != LobbyError.None) s.Send(LobbyCodec.EncodeRoomError(r.Kind, error));
        }

        LobbyError Apply(Session s, LobbyRequest r)
        {
            Room room = s.Room;
            Member me = room?.Find(s.PlayerId);
            switch (r.Kind)
            {
                case LobbyRequestKind.ListRooms:
                    s.Send(LobbyCodec.EncodeRoomList(_rooms.Where(x => x.IsPublic).Select(ListEntry).ToList()));
                    return LobbyError.None;
                case LobbyRequestKind.Heartbeat:
                    return LobbyError.None;
                case LobbyRequestKind.CreateRoom:
                    return CreateRoom(s, r.Name, r.IsPublic);
                case LobbyRequestKind.JoinRoom:
                    return JoinRoom(s, r.Code, r.AsSpectator);
                case LobbyRequestKind.QueueEnter:
                    return QueueEnter(s);
                case LobbyRequestKind.QueueLeave:
                    return QueueLeave(s);
                case LobbyRequestKind.QueuePlayWithBots:
                    return PlayWithBots(s);
                case LobbyRequestKind.PartyCreate:
                    return PartyCreate(s);
                case LobbyRequestKind.PartyJoin:
                    return PartyJoin(s, r.Code);
                case LobbyRequestKind.PartyLeave:
                    return s.Party == null ? LobbyError.NotInParty : LeaveParty(s, s.Party);
                case LobbyRequestKind.PartyKick:
                    return PartyKick(s, r.PlayerId);
                case LobbyRequestKind.MatchAccept:
                case LobbyRequestKind.MatchDecline:
                    return Answer(s, r.CandidateId, r.Kind == LobbyRequestKind.MatchAccept);
            }

            // Everything below is about the room the player is in.
            if (room == null) return LobbyError.NotInRoom;
            bool owner = room.Owner == s;
            switch (r.Kind)
            {
                case LobbyRequestKind.LeaveRoom:
                    LeaveRoom(s, RoomCloseReason.Left);
                    return LobbyError.None;
                case LobbyRequestKind.RoomChat:
                    if (s.IsMuted) return LobbyError.Muted;
                    if (!ChatRules.TryNormalize(r.Text, out string text)) return LobbyError.ChatRejected;
                    Broadcast(room, LobbyCodec.EncodeRoomChatLine(s.PlayerId, text));
                    return LobbyError.None;
            }
            if (room.Status != RoomStatusKind.Waiting) return LobbyError.NotWaiting;
            bool spectator = room.Spectators.Contains(me);
            switch (r.Kind)
            {
                case LobbyRequestKind.TakeSlot:
                    if (spectator) return LobbyError.IsSpectator;
                    LobbyError taken = MoveTo(room, me, r.Team, r.Index);
                    if (taken != LobbyError.None) return taken;
                    break;
                case LobbyRequestKind.PickClass:
                    if (spectator) return LobbyError.IsSpectator;
                    if (!_loop.Design.Classes.ContainsKey(r.ClassId)) return LobbyError.UnknownClass;
                    if (_loop.Design.RulesFor((MatchMode)room.Mode)?.AllowDuplicateClassInTeam == false
                        && Teammates(room, me).Any(m => m.ClassId == r.ClassId)) return LobbyError.ClassTaken;
                    me.ClassId = r.ClassId;
                    if (!ClassSexRules.Has(me.ClassId, me.Sex)) me.Sex = ClassSexRules.DefaultOf(me.ClassId);
                    s.LastClass = me.ClassId;
                    s.LastSex = me.Sex;
                    break;
                case LobbyRequestKind.PickSex:
                    if (spectator) return LobbyError.IsSpectator;
                    if (!ClassSexRules.Has(me.ClassId, r.Sex)) return LobbyError.SexUnavailable;
                    me.Sex = r.Sex;
                    s.LastSex = r.Sex;
                    break;
                case LobbyRequestKind.MoveToSpectators:
                    if (spectator) return LobbyError.IsSpectator;
                    if (room.Spectators.Count >= RoomStateData.MaxSpectators) return LobbyError.SpectatorsFull;
                    Unseat(room, me);
                    room.Spectators.Add(me);
                    break;
                case LobbyRequestKind.MoveToPlayers:
                    if (!spectator) return LobbyError.NotSpectator;
                    if (!Seat(room, me)) return LobbyError.RoomFull;
                    room.Spectators.Remove(me);
                    break;
                case LobbyRequestKind.SetParty:
                    if (room.Mode == RoomMode.Standard) return LobbyError.WrongMode;
                    if (spectator) return LobbyError.IsSpectator;
                    if (r.PartyId < 0 || r.PartyId > RoomStateData.MaxPartyId) return LobbyError.InvalidParty;
                    if (r.PartyId != 0 && room.Players.Count(m => m.PartyId == r.PartyId) >= RoomStateData.MaxPartySize)
                        return LobbyError.PartyFull;
                    me.PartyId = r.PartyId;
                    break;
                default:
                    if (!owner) return LobbyError.NotOwner;
                    LobbyError ownerError = ApplyOwner(room, s, r);
                    if (ownerError != LobbyError.None || r.Kind == LobbyRequestKind.OwnerStart || r.Kind == LobbyRequestKind.OwnerKick)
                        return ownerError;
                    break;
            }
            PushRoom(room);
            return LobbyError.None;
        }

        LobbyError ApplyOwner(Room room, Session s, LobbyRequest r)
        {
            switch (r.Kind)
            {
                case LobbyRequestKind.OwnerMove:
                {
                    Member subject = room.Find(r.PlayerId);
                    if (subject == null) return LobbyError.NoSuchPlayer;
                    if (room.Spectators.Contains(subject))
                    {
                        LobbyError moved = MoveTo(room, subject, r.Team, r.Index);
                        if (moved == LobbyError.None) room.Spectators.Remove(subject);
                        return moved;
                    }
                    return MoveTo(room, subject, r.Team, r.Index);
                }
                case LobbyRequestKind.OwnerKick:
                {
                    if (r.PlayerId == s.PlayerId) return LobbyError.CannotKickSelf;
                    Member subject = room.Find(r.PlayerId);
                    if (subject?.Session == null) return LobbyError.NoSuchPlayer;
                    LeaveRoom(subject.Session, RoomCloseReason.Kicked);
                    return LobbyError.None;
                }
                case LobbyRequestKind.OwnerShuffle:
                {
                    List<Member> players = room.Players.OrderBy(_ => _loop.Rng.Next()).ToList();
                    foreach (Member m in players) Unseat(room, m);
                    foreach (Member m in players) Seat(room, m);
                    return LobbyError.None;
                }
                case LobbyRequestKind.OwnerRename:
                    if (string.IsNullOrWhiteSpace(r.Name)) return LobbyError.InvalidName;
                    room.Name = r.Name.Trim();
                    return LobbyError.None;
                case LobbyRequestKind.OwnerSettings:
                    if (!RoomMapRules.IsAllowed(room.Mode, r.Map)) return LobbyError.InvalidSettings;
                    room.Map = r.Map;
                    room.IsPublic = r.IsPublic;
                    room.PrepSeconds = r.PrepSeconds;
                    return LobbyError.None;
                case LobbyRequestKind.OwnerSetMode:
                    return SetMode(room, r.Mode);
                case LobbyRequestKind.OwnerSetBotFill:
                    room.BotFill = r.BotFill;
                    return LobbyError.None;
                case LobbyRequestKind.OwnerStart:
                    return OwnerStart(room);
                default:
                    return LobbyError.None;
            }
        }

        // ---- rooms ---------------------------------------------------------------------------

        LobbyError CreateRoom(Session s, string name, bool isPublic)
        {
            if (s.Room != null) return LobbyError.AlreadyInRoom;
            if (s.Queued) return LobbyError.AlreadyQueued;
            if (string.IsNullOrWhiteSpace(name)) return LobbyError.InvalidName;
            var room = new Room { Code = NewCode(c => _rooms.Any(x => x.Code == c)), Name = name.Trim(), Owner = s, IsPublic = isPublic };
            Seat(room, NewMember(s));
            _rooms.Add(room);
            s.Room = room;
            _loop.Log($"lobby: {s.Nickname} opened room {room.Code}");
            PushRoom(room);
            return LobbyError.None;
        }

        LobbyError JoinRoom(Session s, string rawCode, bool asSpectator)
        {
            if (s.Room != null) return LobbyError.AlreadyInRoom;
            if (s.Queued) return LobbyError.AlreadyQueued;
            string code = RoomCodeRules.Normalize(rawCode);
            Room room = _rooms.FirstOrDefault(x => x.Code == code);
            if (room == null) return LobbyError.RoomNotFound;
            Member m = NewMember(s);
            if (asSpectator)
            {
                if (room.Spectators.Count >= RoomStateData.MaxSpectators) return LobbyError.SpectatorsFull;
                room.Spectators.Add(m);
            }
            else
            {
                if (room.Status != RoomStatusKind.Waiting) return LobbyError.NotWaiting;
                if (!Seat(room, m)) return LobbyError.RoomFull;
            }
            s.Room = room;
            PushRoom(room);
            // A spectator joining a running match watches it at once.
            if (room.Match != null && !room.Match.Finished)
            {
                s.Send(LobbyCodec.EncodeMatchStarting(room.Match.ArenaId));
                room.Match.AddViewer(s, null);
            }
            return LobbyError.None;
        }

        Member NewMember(Session s) => new Member
        {
            Session = s,
            ClassId = s.LastClass,
            Sex = s.LastClass.Length > 0 && ClassSexRules.Has(s.LastClass, s.LastSex) ? s.LastSex : ClassSexRules.DefaultOf(s.LastClass),
        };

        /// <summary>Leaves the room; the owner of a waiting room closes it for everyone else.</summary>
        void LeaveRoom(Session s, RoomCloseReason reason)
        {
            Room room = s.Room;
            Member me = room.Find(s.PlayerId);
            Unseat(room, me);
            room.Spectators.Remove(me);
            s.Room = null;
            if (s.Match != null && s.Match == room.Match) room.Match.RemoveViewer(s);
            s.Send(LobbyCodec.EncodeRoomClosed(reason));

            List<Session> left = room.Everyone.Where(m => m.Session != null).Select(m => m.Session).ToList();
            if (left.Count == 0)
            {
                _rooms.Remove(room);
                return;
            }
            if (room.Owner == s)
            {
                if (room.Status == RoomStatusKind.Waiting)
                {
                    foreach (Session other in left)
                    {
                        other.Room = null;
                        other.Send(LobbyCodec.EncodeRoomClosed(RoomCloseReason.OwnerLeft));
                    }
                    _rooms.Remove(room);
                    return;
                }
                room.Owner = left[0];
            }
            PushRoom(room);
        }

        /// <summary>The member's own team, or in a flat room its party.</summary>
        static IEnumerable<Member> Teammates(Room room, Member me) => room.Mode == RoomMode.Standard
            ? room.Teams.First(t => t.Contains(me)).Where(m => m != null && m != me)
            : room.Players.Where(m => m != me && me.PartyId != 0 && m.PartyId == me.PartyId);

        /// <summary>The first class no one on the slots holds yet.</summary>
        string FreeClass(Member[] team) =>
            _loop.Design.ClassIds.FirstOrDefault(id => !team.Any(m => m?.ClassId == id)) ?? _loop.Design.ClassIds[0];

        LobbyError MoveTo(Room room, Member m, int team, int index)
        {
            Member[][] teams = room.Teams;
            if (team < 0 || team >= teams.Length || index < 0 || index >= teams[team].Length) return LobbyError.InvalidSlot;
            if (teams[team][index] == m) return LobbyError.None;
            if (teams[team][index] != null) return LobbyError.SlotTaken;
            Unseat(room, m);
            teams[team][index] = m;
            return LobbyError.None;
        }

        /// <summary>First free slot: the smaller mirrored team, or the flat list.</summary>
        static bool Seat(Room room, Member m)
        {
            foreach (Member[] team in room.Teams.OrderBy(t => t.Count(x => x != null)))
            {
                int free = Array.IndexOf(team, null);
                if (free >= 0)
                {
                    team[free] = m;
                    return true;
                }
            }
            return false;
        }

        static void Unseat(Room room, Member m)
        {
            foreach (Member[] team in new[] { room.TeamA, room.TeamB, room.Flat })
            {
                int at = Array.IndexOf(team, m);
                if (at >= 0) team[at] = null;
            }
        }

        LobbyError SetMode(Room room, RoomMode mode)
        {
            if (!_loop.Design.HasMode((MatchMode)mode)) return LobbyError.WrongMode;
            List<Member> players = room.Players.ToList();
            int capacity = mode == RoomMode.Standard ? 2 * MaxTeam : RoomStateData.FfaSlots;
            if (players.Count > capacity + RoomStateData.MaxSpectators - room.Spectators.Count) return LobbyError.RoomFull;
            foreach (Member m in players) Unseat(room, m);
            room.Mode = mode;
            foreach (Member m in players)
            {
                if (!Seat(room, m)) room.Spectators.Add(m);
            }
            if (!RoomMapRules.IsAllowed(mode, room.Map)) room.Map = RoomMap.WardensCross;
            return LobbyError.None;
        }

        LobbyError OwnerStart(Room room)
        {
            List<Member> players = room.Players.ToList();
            if (players.Any(m => m.ClassId.Length == 0)) return LobbyError.NeedClassForEveryone;
            if (room.BotFill) FillWithBots(room);
            if (room.Mode == RoomMode.Standard)
            {
                if (!room.TeamA.Any(m => m != null) || !room.TeamB.Any(m => m != null)) return LobbyError.NeedPlayersOnBothTeams;
            }
            else if (room.Players.Count() < 2)
            {
                return LobbyError.NeedTwoOpponents;
            }
            return StartMatch(room) ? LobbyError.None : LobbyError.ServerBusy;
        }

        /// <summary>Bots take the empty seats of the mirrored teams, or bring a free-for-all to two.</summary>
        void FillWithBots(Room room)
        {
            if (room.Mode == RoomMode.Standard)
            {
                foreach (Member[] team in room.Teams)
                {
                    while (team.Contains(null)) team[Array.IndexOf(team, null)] = NewBot(team);
                }
            }
            else
            {
                while (room.Players.Count() < 2) Seat(room, NewBot(room.Flat));
            }
        }

        Member NewBot(Member[] team)
        {
            string classId = FreeClass(team);
            return new Member { BotId = _nextBot--, ClassId = classId, Sex = ClassSexRules.DefaultOf(classId) };
        }

        static void RemoveBots(Room room)
        {
            foreach (Member[] team in room.Teams)
            {
                for (int i = 0; i < team.Length; i++)
                {
                    if (team[i] != null && team[i].IsBot) team[i] = null;
                }
            }
        }

        /// <summary>The room's arena: its map, or for Random one of the real maps its mode allows that ship.</summary>
        string ArenaFor(Room room)
        {
            RoomMap map = room.Map;
            if (map == RoomMap.Random)
            {
                RoomMap[] real = RoomMapRules.Allowed(room.Mode).Where(m => m != RoomMap.Random && _loop.Design.HasArena(ArenaId(m))).ToArray();
                if (real.Length == 0) return null;
                map = real[_loop.Rng.Next(real.Length)];
            }
            string arenaId = ArenaId(map);
            return _loop.Design.HasArena(arenaId) ? arenaId : null;
        }

        static string ArenaId(RoomMap map) => map switch
        {
            RoomMap.CrownfallIsles => "crownfall-isles",
            RoomMap.RuinedTown => "ruined-town",
            _ => "wardens-cross",
        };

        /// <summary>Seats become a match: every member hears MatchStarting, then the match's HelloAck.</summary>
        bool StartMatch(Room room)
        {
            string arenaId = ArenaFor(room);
            if (arenaId == null)
            {
                RemoveBots(room);
                return false;
            }
            var seats = new List<Match.Seat>();
            var flatTeams = new Dictionary<int, Team>();
            for (int t = 0; t < room.Teams.Length; t++)
            {
                foreach (Member m in room.Teams[t].Where(x => x != null))
                {
                    Team team = (Team)t;
                    int key = m.PartyId > 0 ? m.PartyId : 1000 + seats.Count;
                    if (room.Mode == RoomMode.FreeForAll && !flatTeams.TryGetValue(key, out team))
                    {
                        // Free-for-all: one team per party, one for each solo player.
                        flatTeams[key] = team = (Team)flatTeams.Count;
                    }
                    else if (room.Mode == RoomMode.PartyPlay && !flatTeams.TryGetValue(key, out team))
                    {
                        // Party play keeps parties together on the two sides the round rules score.
                        team = seats.Count(x => x.Team == Team.A) <= seats.Count(x => x.Team == Team.B) ? Team.A : Team.B;
                        flatTeams[key] = team;
                    }
                    seats.Add(new Match.Seat
                    {
                        PlayerId = m.PlayerId, Nickname = m.ToWire().Nickname, PublicId = m.Session?.PublicId ?? "",
                        Skins = m.Session?.Skins ?? Array.Empty<ushort>(), ClassId = m.ClassId, Sex = m.Sex, IsBot = m.IsBot, Team = team,
                        Owner = m.Session,
                    });
                }
            }
            var match = new Match(_loop, arenaId, (MatchMode)room.Mode, seats, room.PrepSeconds, result => MatchFinished(room, result));
            _loop.AddMatch(match);
            room.Status = RoomStatusKind.InMatch;
            room.Matched = false;
            room.Match = match;
            PushRoom(room);
            foreach (Member m in room.Everyone.Where(x => x.Session != null))
            {
                m.Session.Send(LobbyCodec.EncodeMatchStarting(arenaId));
                match.AddViewer(m.Session, seats.FirstOrDefault(x => x.Owner == m.Session));
            }
            _loop.Log($"lobby: room {room.Code} started a match on {arenaId}");
            return true;
        }

        void MatchFinished(Room room, RoomResultData result)
        {
            room.Match = null;
            room.Status = RoomStatusKind.Waiting;
            if (result != null) room.LastResult = result;
            RemoveBots(room);
            if (_rooms.Contains(room)) PushRoom(room);
        }

        RoomListEntry ListEntry(Room room) => new RoomListEntry
        {
            Code = room.Code, Name = room.Name, OwnerNickname = room.Owner.Nickname, OwnerPublicId = room.Owner.PublicId,
            Players = room.Players.Count(), Spectators = room.Spectators.Count, Map = room.Map, Status = room.Status,
            Round = room.Match?.World.RoundNumber ?? 0, ScoreA = room.Match?.World.RoundWinsTeamA ?? 0,
            ScoreB = room.Match?.World.RoundWinsTeamB ?? 0, Mode = room.Mode,
        };

        RoomStateData State(Room room)
        {
            static RoomMember[] Wire(Member[] slots) => slots.Select(m => m?.ToWire()).ToArray();
            bool standard = room.Mode == RoomMode.Standard;
            return new RoomStateData
            {
                OwnerPlayerId = room.Owner.PlayerId, Code = room.Code, Name = room.Name, Map = room.Map, IsPublic = room.IsPublic,
                PrepSeconds = room.PrepSeconds, Status = room.Status, Round = room.Match?.World.RoundNumber ?? 0,
                ScoreA = room.Match?.World.RoundWinsTeamA ?? 0, ScoreB = room.Match?.World.RoundWinsTeamB ?? 0,
                TeamA = standard ? Wire(room.TeamA) : new RoomMember[MaxTeam],
                TeamB = standard ? Wire(room.TeamB) : new RoomMember[MaxTeam],
                Spectators = room.Spectators.Select(m => m.ToWire()).ToList(), LastResult = room.LastResult, Mode = room.Mode,
                FfaPlayers = standard ? Array.Empty<RoomMember>() : Wire(room.Flat), BotFill = room.BotFill, Matched = room.Matched,
                PickSecondsLeft = room.Matched ? (int)Math.Ceiling(Math.Max(0, room.PickEndsAtTick - _loop.Ticks) / _loop.TickRateHz) : 0,
            };
        }

        void PushRoom(Room room) => Broadcast(room, LobbyCodec.EncodeRoomState(State(room)));

        static void Broadcast(Room room, byte[] data)
        {
            foreach (Member m in room.Everyone) m.Session?.Send(data);
        }

        string NewCode(Func<string, bool> taken)
        {
            string code;
            do
            {
                var chars = new char[RoomCodeRules.Length];
                for (int i = 0; i < chars.Length; i++) chars[i] = RoomCodeRules.Alphabet[_loop.Rng.Next(RoomCodeRules.Alphabet.Length)];
                code = new string(chars);
            }
            while (taken(code));
            return code;
        }

        // ---- parties -------------------------------------------------------------------------

        LobbyError PartyCreate(Session s)
        {
            if (s.Party != null) return LobbyError.AlreadyInParty;
            if (s.Queued) return LobbyError.AlreadyQueued;
            var party = new Party { Code = NewCode(c => _parties.Any(x => x.Code == c)), Leader = s };
            party.Members.Add(s);
            _parties.Add(party);
            s.Party = party;
            PushParty(party);
            return LobbyError.None;
        }

        LobbyError PartyJoin(Session s, string rawCode)
        {
            if (s.Party != null) return LobbyError.AlreadyInParty;
            if (s.Queued) return LobbyError.AlreadyQueued;
            Party party = _parties.FirstOrDefault(x => x.Code == RoomCodeRules.Normalize(rawCode));
            if (party == null) return LobbyError.PartyNotFound;
            if (party.Leader.Queued) return LobbyError.PartyLocked;
            if (party.Members.Count >= QueuePartyData.MaxMembers) return LobbyError.PartyFull;
            party.Members.Add(s);
            s.Party = party;
            PushParty(party);
            return LobbyError.None;
        }

        LobbyError PartyKick(Session s, int playerId)
        {
            Party party = s.Party;
            if (party == null) return LobbyError.NotInParty;
            if (party.Leader != s) return LobbyError.NotPartyLeader;
            if (playerId == s.PlayerId) return LobbyError.CannotKickSelf;
            Session subject = party.Members.FirstOrDefault(m => m.PlayerId == playerId);
            if (subject == null) return LobbyError.NoSuchPlayer;
            return LeaveParty(subject, party);
        }

        /// <summary>A member leaves (a queued party leaves the queue first); the next member leads.</summary>
        LobbyError LeaveParty(Session s, Party party)
        {
            if (party.Leader.Queued) LeaveQueue(party.Leader);
            party.Members.Remove(s);
            s.Party = null;
            s.Send(LobbyCodec.EncodePartyState(new QueuePartyData()));
            if (party.Members.Count == 0)
            {
                _parties.Remove(party);
                return LobbyError.None;
            }
            if (party.Leader == s) party.Leader = party.Members[0];
            PushParty(party);
            return LobbyError.None;
        }

        void PushParty(Party party)
        {
            byte[] data = LobbyCodec.EncodePartyState(new QueuePartyData
            {
                Code = party.Code, LeaderPlayerId = party.Leader.PlayerId, Locked = party.Leader.Queued,
                Members = party.Members.Select(m => new QueuePartyMember
                {
                    PlayerId = m.PlayerId, Nickname = m.Nickname, LastClassId = m.LastClass, LastSex = m.LastSex,
                }).ToList(),
            });
            foreach (Session m in party.Members) m.Send(data);
        }

        // ---- queue and match offers ----------------------------------------------------------

        static List<Session> GroupOf(Session leader) => leader.Party?.Members.ToList() ?? new List<Session> { leader };

        LobbyError QueueEnter(Session s)
        {
            if (s.Queued) return LobbyError.AlreadyQueued;
            if (s.Party != null && s.Party.Leader != s) return LobbyError.NotPartyLeader;
            if (GroupOf(s).Any(m => m.Room != null)) return LobbyError.BusyElsewhere;
            foreach (Session m in GroupOf(s)) m.Queued = true;
            _queue.Add(s);
            if (s.Party != null) PushParty(s.Party);
            TryMatch();
            PushQueue();
            return LobbyError.None;
        }

        LobbyError QueueLeave(Session s)
        {
            if (!s.Queued) return LobbyError.NotQueued;
            Session leader = s.Party?.Leader ?? s;
            if (leader.Candidate != null) return Answer(s, leader.Candidate.Id, false);
            LeaveQueue(leader);
            return LobbyError.None;
        }

        void LeaveQueue(Session leader)
        {
            if (leader.Candidate != null)
            {
                Dissolve(leader.Candidate, GroupOf(leader));
                return;
            }
            _queue.Remove(leader);
            SetIdle(GroupOf(leader));
            PushQueue();
        }

        void SetIdle(List<Session> group)
        {
            foreach (Session m in group)
            {
                m.Queued = false;
                m.Candidate = null;
                m.Send(LobbyCodec.EncodeQueueStatus(Status(m, QueueState.Idle)));
            }
            if (group[0].Party != null) PushParty(group[0].Party);
        }

        /// <summary>Asks for a match now, with bots in the empty seats.</summary>
        LobbyError PlayWithBots(Session s)
        {
            Session leader = s.Party?.Leader ?? s;
            if (!s.Queued || !_queue.Contains(leader)) return LobbyError.NotQueued;
            if (leader != s) return LobbyError.NotPartyLeader;
            _queue.Remove(leader);
            List<Session> group = GroupOf(leader);
            foreach (Session m in group) m.Send(LobbyCodec.EncodeQueueStatus(Status(m, QueueState.FillingWithBots)));
            Offer(new List<Session> { leader }, group.Count);
            PushQueue();
            return LobbyError.None;
        }

        /// <summary>The first two searching groups that fit two teams become an offer.</summary>
        void TryMatch()
        {
            while (_queue.Count >= 2)
            {
                Session first = _queue[0];
                Session second = _queue.Skip(1).FirstOrDefault(l => GroupOf(l).Count + GroupOf(first).Count <= 2 * MaxTeam);
                if (second == null) return;
                _queue.Remove(first);
                _queue.Remove(second);
                Offer(new List<Session> { first, second }, 0);
            }
        }

        void Offer(List<Session> leaders, int bots)
        {
            var c = new Candidate
            {
                Id = _nextCandidate++, Leaders = leaders, Humans = leaders.SelectMany(GroupOf).ToList(), Bots = bots,
                EndsAtTick = _loop.Ticks + SecondsToTicks(OfferSeconds),
            };
            foreach (Session h in c.Humans) h.Candidate = c;
            _candidates.Add(c);
            PushOffer(c);
        }

        void PushOffer(Candidate c)
        {
            byte[] data = LobbyCodec.EncodeMatchFound(new MatchFoundData
            {
                CandidateId = c.Id, Humans = c.Humans.Count, Bots = 2 * MaxTeam - c.Humans.Count, Rated = false,
                TimeoutSeconds = (int)Math.Ceiling(Math.Max(0, c.EndsAtTick - _loop.Ticks) / _loop.TickRateHz),
                Accepted = c.Accepted.Count,
            });
            foreach (Session h in c.Humans) h.Send(data);
        }

        LobbyError Answer(Session s, int candidateId, bool accept)
        {
            Candidate c = s.Candidate;
            if (c == null || c.Id != candidateId) return LobbyError.NotQueued;
            if (!accept)
            {
                Dissolve(c, GroupOf(s.Party?.Leader ?? s));
                return LobbyError.None;
            }
            c.Accepted.Add(s);
            if (c.Accepted.Count < c.Humans.Count)
            {
                PushOffer(c);
                return LobbyError.None;
            }
            _candidates.Remove(c);
            OpenMatchedRoom(c);
            return LobbyError.None;
        }

        /// <summary>The offer ends: the groups named go idle, the others search again.</summary>
        void Dissolve(Candidate c, List<Session> goingIdle)
        {
            _candidates.Remove(c);
            foreach (Session leader in c.Leaders)
            {
                List<Session> group = GroupOf(leader);
                if (group.Any(goingIdle.Contains) || c.Bots > 0) SetIdle(group);
                else
                {
                    foreach (Session m in group) m.Candidate = null;
                    _queue.Insert(0, leader);
                }
            }
            TryMatch();
            PushQueue();
        }

        /// <summary>Everyone accepted: a private room with the groups on opposite teams, classes
        /// picked before, and the picker countdown running.</summary>
        void OpenMatchedRoom(Candidate c)
        {
            Session owner = c.Leaders[0];
            var room = new Room
            {
                Code = NewCode(x => _rooms.Any(r => r.Code == x)), Name = "Match " + c.Id, Owner = owner, IsPublic = false,
                Map = RoomMap.Random, Matched = true, PickEndsAtTick = _loop.Ticks + SecondsToTicks(PickSeconds),
            };
            for (int g = 0; g < c.Leaders.Count; g++)
            {
                Member[] team = g == 0 ? room.TeamA : room.TeamB;
                List<Session> group = GroupOf(c.Leaders[g]);
                for (int i = 0; i < group.Count; i++)
                {
                    Member m = NewMember(group[i]);
                    if (m.ClassId.Length == 0 || team.Any(x => x?.ClassId == m.ClassId))
                    {
                        m.ClassId = FreeClass(team);
                        m.Sex = ClassSexRules.DefaultOf(m.ClassId);
                    }
                    team[i] = m;
                    group[i].Room = room;
                }
            }
            FillWithBots(room);
            _rooms.Add(room);
            SetIdle(c.Leaders.SelectMany(GroupOf).ToList());
            PushQueue();
            PushRoom(room);
        }

        QueueStatusData Status(Session s, QueueState state) => new QueueStatusData
        {
            State = state, HumansFound = state == QueueState.Idle ? 0 : GroupOf(s.Party?.Leader ?? s).Count,
            Online = _loop.Sessions.Count(x => x.IsLobby), Searching = _queue.Sum(l => GroupOf(l).Count),
        };

        void PushQueue()
        {
            foreach (Session leader in _queue)
            {
                foreach (Session m in GroupOf(leader)) m.Send(LobbyCodec.EncodeQueueStatus(Status(m, QueueState.Searching)));
            }
        }

        // ---- clocks and departures -----------------------------------------------------------

        public void Tick()
        {
            foreach (Candidate c in _candidates.ToArray())
            {
                if (_loop.Ticks >= c.EndsAtTick)
                {
                    Dissolve(c, c.Humans.Where(h => !c.Accepted.Contains(h)).ToList());
                }
            }
            foreach (Room room in _rooms.Where(r => r.Matched && r.Status == RoomStatusKind.Waiting).ToArray())
            {
                long left = room.PickEndsAtTick - _loop.Ticks;
                if (left <= 0)
                {
                    room.Matched = false;
                    StartMatch(room);
                }
                else if (left % (long)Math.Round(_loop.TickRateHz) == 0) PushRoom(room);
            }
        }

        /// <summary>A player whose connection dropped during a match takes its seat again: back in
        /// the room, then MatchStarting and the match's HelloAck, as at the start.</summary>
        public void Resume(Session s)
        {
            foreach (Room room in _rooms.Where(r => r.Match != null && !r.Match.Finished))
            {
                Match.Seat seat = room.Match.Vacated(s.Nickname);
                if (seat == null || !Seat(room, new Member { Session = s, ClassId = seat.ClassId, Sex = seat.Sex })) continue;
                s.Room = room;
                seat.PlayerId = s.PlayerId;
                seat.Owner = s;
                PushRoom(room);
                s.Send(LobbyCodec.EncodeMatchStarting(room.Match.ArenaId));
                room.Match.AddViewer(s, seat);
                _loop.Log($"lobby: {s.Nickname} resumed into the match of room {room.Code}");
                return;
            }
        }

        /// <summary>A lobby connection is gone: out of the queue, its party and its room.</summary>
        public void Drop(Session s)
        {
            if (s.Queued) LeaveQueue(s.Party?.Leader ?? s);
            if (s.Party != null) LeaveParty(s, s.Party);
            if (s.Room != null) LeaveRoom(s, RoomCloseReason.Left);
        }
    }
}
