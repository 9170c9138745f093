// Stand-in for the game's lobby/match server, which is not in the repository: one authoritative
// World per match, stepped at the design tick rate, with per-viewer snapshots and the match
// messages the client reads. Not the game's own server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Server.Net.Transport;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Match;

namespace Zalrotro.GameServer
{
    public sealed class Match
    {
        /// <summary>One roster player: a lobby member, a direct-connect player id, or a bot.</summary>
        public sealed class Seat
        {
            public int PlayerId;
            public string Nickname = "";
            public string PublicId = "";
            public ushort[] Skins = Array.Empty<ushort>();
            public string ClassId = "";
            public CharacterSex Sex;
            public bool IsBot;
            public Team Team;
            public EntityId Entity;
            /// <summary>The lobby session this seat was made for; null for bots and direct seats.</summary>
            public Session Owner;
            public Viewer Viewer;
            public bool Ready;
            public bool Surrender;
            public string HeldItemId;
            public PlayerBuild Build;
            public int HpPotions;
            public int SpPotions;
            public string LastSkillId;
        }

        /// <summary>One connection watching the match, with what it acked and what it was sent.</summary>
        public sealed class Viewer
        {
            public Session Session;
            public Seat Seat;
            public long AckedTick = -1;
            public long JoinTick;
            public uint LastSeq;
            public EntityId? Follow;
            public readonly Dictionary<long, View> Sent = new Dictionary<long, View>();
            public readonly Dictionary<DownMessageType, byte[]> LastSent = new Dictionary<DownMessageType, byte[]>();
            public Upload Report;
        }

        public sealed class View
        {
            public readonly Dictionary<EntityId, EntitySnapshot> Entities = new Dictionary<EntityId, EntitySnapshot>();
            public readonly Dictionary<int, GroundEffectSnapshot> GroundEffects = new Dictionary<int, GroundEffectSnapshot>();
        }

        public sealed class Upload
        {
            public byte[] Id;
            public uint Total;
            public uint NextIndex;
            public readonly MemoryStream Data = new MemoryStream();
        }

        const int HistoryTicks = 64;
        const double EndLingerSeconds = 5;

        readonly ServerLoop _loop;
        readonly IdCatalogue _cat;
        readonly List<Seat> _seats;
        readonly List<Viewer> _viewers = new List<Viewer>();
        readonly List<(long Tick, List<ISimEvent> Events)> _eventLog = new List<(long, List<ISimEvent>)>();
        readonly Action<RoomResultData> _onFinished;
        readonly bool _direct;
        readonly int _prepSeconds;
        long _prepStartedTick;
        long _closeAtTick;
        Team? _surrendered;
        RoomResultData _result;
        /// <summary>The phase in force, which a viewer joining later gets with its first snapshot.</summary>
        (long Tick, ISimEvent Event) _lastPhase;

        public World World { get; }
        public string ArenaId { get; }
        public MatchMode Mode { get; }
        public bool Finished { get; private set; }
        public bool Closed { get; private set; }
        public MatchEndMessage End { get; private set; }

        public Match(ServerLoop loop, string arenaId, MatchMode mode, List<Seat> seats, int prepSeconds,
            Action<RoomResultData> onFinished, bool direct = false)
        {
            _loop = loop;
            _cat = loop.Design.Catalogue;
            _seats = seats;
            _prepSeconds = prepSeconds;
            _onFinished = onFinished;
            _direct = direct;
            ArenaId = arenaId;
            Mode = mode;
            World = loop.Design.CreateWorld(arenaId, mode, seats.Select(s => (s.Team, s.ClassId)).ToList(), loop.Rng.Next());
            for (int i = 0; i < seats.Count; i++)
            {
                // Roster players get entity ids from 1 in roster order.
                Seat seat = seats[i];
                seat.Entity = new EntityId(i + 1);
                var cls = loop.Design.Classes[seat.ClassId];
                seat.HeldItemId = cls.DefaultHeldItemId;
                seat.Build = cls.PresetBuilds[0].Build;
            }
            if (!direct) World.Submit(default(StartMatchCommand));
        }

        /// <summary>The direct-connect match on the default arena: one seat per class of
        /// <see cref="ServerLoop.DirectClasses"/> (by default one a side), the first half team A
        /// (a free-for-all: a team each), the last <see cref="ServerLoop.DirectBots"/> seats bots
        /// with player ids by seat; its clock started once every other seat is taken.</summary>
        public static Match Direct(ServerLoop loop)
        {
            IReadOnlyList<string> classes = loop.DirectClasses ?? new[] { loop.Design.ClassIds[0], loop.Design.ClassIds[1 % loop.Design.ClassIds.Count] };
            var seats = new List<Seat>();
            for (int i = 0; i < classes.Count; i++)
            {
                bool bot = i >= classes.Count - loop.DirectBots;
                seats.Add(new Seat
                {
                    Team = loop.DirectMode == MatchMode.FreeForAll ? (Team)i : i < (classes.Count + 1) / 2 ? Team.A : Team.B,
                    ClassId = classes[i], Sex = ClassSexRules.DefaultOf(classes[i]), IsBot = bot,
                    PlayerId = bot ? i + 1 : 0, Nickname = bot ? "Bot " + (i + 1) : "",
                });
            }
            return new Match(loop, Simulation.DesignData.ArenaCatalog.DefaultArenaId, loop.DirectMode, seats,
                (int)loop.Design.Config.PrepPhaseSeconds, null, direct: true);
        }

        /// <summary>A direct player takes back its own seat, else a free one, else watches.</summary>
        public void JoinDirect(Session s)
        {
            Seat seat = _seats.FirstOrDefault(x => x.PlayerId == s.PlayerId && x.Viewer == null && !x.IsBot)
                ?? _seats.FirstOrDefault(x => x.PlayerId == 0);
            if (seat != null)
            {
                seat.PlayerId = s.PlayerId;
                seat.Nickname = s.Nickname;
            }
            AddViewer(s, seat);
            if (!World.MatchClockStarted && _seats.All(x => x.IsBot || x.Viewer != null)) World.Submit(default(StartMatchCommand));
        }

        /// <summary>A human seat whose player's connection is gone, by nickname.</summary>
        public Seat Vacated(string nickname) =>
            _seats.FirstOrDefault(x => !x.IsBot && x.Viewer == null && NicknameRules.Key(x.Nickname) == NicknameRules.Key(nickname));

        public void AddViewer(Session s, Seat seat)
        {
            var v = new Viewer { Session = s, Seat = seat, JoinTick = World.State.Tick };
            _viewers.Add(v);
            s.Match = this;
            if (seat != null) seat.Viewer = v;
            s.Send(HelloAckCodec.EncodeAccept(seat != null ? ViewerRole.Player : ViewerRole.Spectator, seat?.Team ?? Team.A,
                seat?.Entity, World.Config.TickRateHz, World.State.Tick, _cat, seat?.ClassId ?? ""));
            if (End != null) s.Send(MatchEndCodec.Encode(End, _cat));
        }

        public void RemoveViewer(Session s)
        {
            Viewer v = _viewers.FirstOrDefault(x => x.Session == s);
            if (v == null) return;
            _viewers.Remove(v);
            if (v.Seat != null) v.Seat.Viewer = null;
            s.Match = null;
            if (_viewers.Count == 0 && !Closed)
            {
                Finished = true;
                Close();
            }
        }

        // ---- the tick ------------------------------------------------------------------------

        public void Tick()
        {
            if (Closed) return;
            if (Finished)
            {
                if (_loop.Ticks >= _closeAtTick) Close();
                return;
            }
            if (!_direct && World.Phase == MatchPhase.Prep && World.MatchClockStarted
                && World.State.Tick - _prepStartedTick >= _prepSeconds * World.Config.TickRateHz)
            {
                // The room's own prep window, when shorter than the design's.
                World.Submit(default(EndPrepCommand));
            }

            World.Step();
            long tick = World.State.Tick;
            List<ISimEvent> events = World.DrainEvents();
            foreach (ISimEvent e in events) Note(e, tick, events);
            _eventLog.Add((tick, events.Where(CanSend).ToList()));
            _eventLog.RemoveAll(x => x.Tick <= tick - HistoryTicks);

            var entityFields = new Dictionary<EntityId, EncodedFields>();
            var effectFields = new Dictionary<int, EncodedFields>();
            foreach (Viewer v in _viewers.ToArray()) SendSnapshot(v, tick, entityFields, effectFields);
            SendState();

            if (World.MatchWinner.HasValue || _surrendered.HasValue) Finish();
        }

        /// <summary>What the match itself reads off the tick's events: phase starts, prep
        /// choices for the team share, the last skill cast, and kills for the feed.</summary>
        void Note(ISimEvent e, long tick, List<ISimEvent> all)
        {
            if (e is MatchPhaseChangedEvent) _lastPhase = (tick, e);
            switch (e)
            {
                case MatchPhaseChangedEvent phase when phase.Phase == MatchPhase.Prep:
                    _prepStartedTick = tick;
                    foreach (Seat s in _seats) s.Ready = false;
                    break;
                case BuildAppliedEvent b when SeatOf(b.EntityId) is Seat built:
                    built.Build = b.Build;
                    break;
                case LoadoutAppliedEvent l when SeatOf(l.EntityId) is Seat loaded:
                    loaded.HpPotions = l.HpPotionCount;
                    loaded.SpPotions = l.SpPotionCount;
                    break;
                case HeldItemChangedEvent h when SeatOf(h.EntityId) is Seat holder:
                    holder.HeldItemId = h.HeldItemId;
                    break;
                case CastCompletedEvent c when SeatOf(c.CasterId) is Seat caster:
                    caster.LastSkillId = c.SkillId;
                    break;
                case PlayerKilledEvent k:
                    Seat victim = SeatOf(k.VictimId);
                    if (victim == null) break;
                    Seat killer = k.KillerId.HasValue ? SeatOf(k.KillerId.Value) : null;
                    bool melee = all.OfType<DamageDealtEvent>().Any(d => d.TargetId == k.VictimId && k.KillerId == d.AttackerId
                        && d.Source == DamageSource.BasicAttack);
                    var entry = new KillFeedEntry(victim.PlayerId, killer?.PlayerId,
                        killer == null ? null : melee ? KillFeedEntry.AttackSkillId : killer.LastSkillId, k.AssistIds.Length);
                    Broadcast(KillFeedCodec.Encode(entry, _cat));
                    break;
            }
        }

        Seat SeatOf(EntityId id) => _seats.FirstOrDefault(s => s.Entity == id);

        /// <summary>Events the wire carries; the rest (kills go out as the kill feed) stay on the server.</summary>
        bool CanSend(ISimEvent e)
        {
            using var writer = WireWriter.Rent(_cat);
            try
            {
                SimEventCodec.Write(writer, e);
                return true;
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is MalformedPacketException)
            {
                return false;
            }
        }

        /// <summary>A delta against the viewer's newest acked view still kept, else a full snapshot,
        /// with the unacked ticks' events as this viewer may see them.</summary>
        void SendSnapshot(Viewer v, long tick, Dictionary<EntityId, EncodedFields> entityFields, Dictionary<int, EncodedFields> effectFields)
        {
            View view = ViewFor(v);
            long baseline = v.AckedTick >= 0 && v.Sent.ContainsKey(v.AckedTick) ? v.AckedTick : -1;
            View old = baseline >= 0 ? v.Sent[baseline] : null;

            var entities = new List<byte[]>();
            foreach (EntitySnapshot e in view.Entities.Values)
            {
                uint mask = old != null && old.Entities.TryGetValue(e.Id, out EntitySnapshot was)
                    ? FieldDeltaCodec.EntityMask(was, e)
                    : FieldDeltaCodec.EntityFullMask;
                if (mask == 0) continue;
                if (!entityFields.TryGetValue(e.Id, out EncodedFields fields)) entityFields[e.Id] = fields = FieldDeltaCodec.Encode(e, _cat);
                entities.Add(fields.Select(mask));
            }
            var effects = new List<byte[]>();
            foreach (GroundEffectSnapshot g in view.GroundEffects.Values)
            {
                uint mask = old != null && old.GroundEffects.TryGetValue(g.Id, out GroundEffectSnapshot was)
                    ? FieldDeltaCodec.GroundEffectMask(was, g)
                    : FieldDeltaCodec.GroundEffectFullMask;
                if (mask == 0) continue;
                if (!effectFields.TryGetValue(g.Id, out EncodedFields fields)) effectFields[g.Id] = fields = FieldDeltaCodec.Encode(g, _cat);
                effects.Add(fields.Select(mask));
            }
            var removed = old == null ? new List<EntityId>() : old.Entities.Keys.Where(id => !view.Entities.ContainsKey(id)).ToList();
            var removedEffects = old == null ? new List<int>() : old.GroundEffects.Keys.Where(id => !view.GroundEffects.ContainsKey(id)).ToList();

            var groups = new List<TickEvents>();
            // The client's HUD reads the phase from the last phase event: a viewer that joined after
            // it left the history gets it with the events of its join tick.
            bool latePhase = _lastPhase.Event != null && _lastPhase.Tick < _eventLog[0].Tick && v.AckedTick < v.JoinTick;
            foreach ((long t, List<ISimEvent> events) in _eventLog)
            {
                if (t <= v.AckedTick) continue;
                List<ISimEvent> seen = v.Seat != null
                    ? EventVisibilityFilter.FilterForViewer(events, v.Seat.Entity, v.Seat.Team)
                    : EventVisibilityFilter.FilterForSpectator(events);
                if (latePhase && t == v.JoinTick) seen.Insert(0, _lastPhase.Event);
                if (seen.Count > 0) groups.Add(new TickEvents(t, seen));
            }

            byte[] body = DownMessageCodec.EncodeBody(entities, removed, effects, removedEffects, groups, tick, _cat);
            // A player whose character is down until the next round watches a living teammate, its pick or the first one.
            bool dead = v.Seat != null && Mode == MatchMode.Standard && World.State.GetEntity(v.Seat.Entity).IsDead;
            EntityId? followed = v.Seat == null ? v.Follow ?? _seats.FirstOrDefault()?.Entity
                : dead ? v.Follow ?? _seats.FirstOrDefault(s => s.Team == v.Seat.Team && !World.State.GetEntity(s.Entity).IsDead)?.Entity
                : v.Follow;
            v.Session.Send(DownMessageCodec.EncodeSnapshotHeader(tick, baseline, v.LastSeq, body,
                v.Seat == null ? ViewerRole.Spectator : dead ? ViewerRole.DeadFollower : ViewerRole.Player, followed, _cat), DeliveryLane.Unreliable);

            v.Sent[tick] = view;
            foreach (long t in v.Sent.Keys.Where(t => t < v.AckedTick || t <= tick - HistoryTicks).ToList()) v.Sent.Remove(t);
        }

        /// <summary>Everything but hidden enemies; ground effects as their visibility allows.</summary>
        View ViewFor(Viewer v)
        {
            var view = new View();
            WorldState state = World.State;
            foreach (EntitySnapshot e in state.Entities)
            {
                if (v.Seat != null && e.IsHidden && !e.IsRevealed && e.Team != v.Seat.Team) continue;
                view.Entities[e.Id] = e;
            }
            foreach (GroundEffectSnapshot g in state.GroundEffects)
            {
                bool visible = v.Seat != null
                    ? EventVisibilityFilter.IsVisibleToViewer(g.Visibility, g.OwnerId, g.OwnerTeam, v.Seat.Entity, v.Seat.Team)
                    : EventVisibilityFilter.IsVisibleToSpectator(g.Visibility);
                if (visible) view.GroundEffects[g.Id] = g;
            }
            return view;
        }

        /// <summary>Roster, score, ready counts, the team's prep share and ally vitals, each sent
        /// to a viewer when it differs from what that viewer last got.</summary>
        void SendState()
        {
            WorldState state = World.State;
            byte[] roster = MatchRosterCodec.Encode(_seats.Select(s => new MatchRosterEntry(s.PlayerId, s.Entity, s.Nickname, s.Team,
                s.ClassId, !state.GetEntity(s.Entity).IsDead, s.IsBot || s.Viewer != null, s.Sex, s.IsBot, s.PublicId, s.Skins)).ToList(), _cat);
            byte[] score = MatchScoreCodec.Encode(Mode, Scores(), _cat);
            foreach (Viewer v in _viewers)
            {
                SendIfChanged(v, DownMessageType.MatchRoster, roster);
                SendIfChanged(v, DownMessageType.MatchScore, score);
                SendIfChanged(v, DownMessageType.ReadyState, ReadyStateCodec.Encode(ReadyFor(v), _cat));
                if (v.Seat == null) continue;
                List<Seat> team = _seats.Where(s => s.Team == v.Seat.Team).ToList();
                SendIfChanged(v, DownMessageType.PrepShare, PrepShareCodec.Encode(team.Select(s =>
                    new PrepShareEntry(s.PlayerId, s.HeldItemId, s.Build, s.HpPotions, s.SpPotions)).ToList(), _cat));
                SendIfChanged(v, DownMessageType.AllyVitals, AllyVitalsCodec.Encode(team.Where(s => s != v.Seat).Select(s =>
                {
                    EntitySnapshot e = state.GetEntity(s.Entity);
                    return new AllyVitalsEntry(s.Entity, e.CurrentHp, e.MaxHp, e.IsDead);
                }).ToList(), _cat));
            }
        }

        static void SendIfChanged(Viewer v, DownMessageType type, byte[] data)
        {
            if (v.LastSent.TryGetValue(type, out byte[] last) && last.AsSpan().SequenceEqual(data)) return;
            v.LastSent[type] = data;
            v.Session.Send(data);
        }

        List<MatchScoreEntry> Scores()
        {
            long tick = World.State.Tick;
            double rate = World.Config.TickRateHz;
            long At(double seconds) => seconds > 0 ? tick + (long)Math.Ceiling(seconds * rate - 1e-6) : 0;
            return _seats.Select(s =>
            {
                PlayerScore score = World.GetScore(s.Entity);
                return new MatchScoreEntry(s.PlayerId, score.Kills, score.Assists, score.Deaths,
                    At(World.GetRespawnRemainingSeconds(s.Entity)), At(World.GetSpawnProtectionRemainingSeconds(s.Entity)));
            }).ToList();
        }

        ReadyStateMessage ReadyFor(Viewer v)
        {
            List<Seat> humans = _seats.Where(s => !s.IsBot).ToList();
            int Ready(Team t) => humans.Count(s => s.Team == t && s.Viewer != null && s.Ready);
            int Connected(Team t) => humans.Count(s => s.Team == t && s.Viewer != null);
            return new ReadyStateMessage
            {
                ReadyA = Ready(Team.A), ConnectedA = Connected(Team.A), ReadyB = Ready(Team.B), ConnectedB = Connected(Team.B),
                OwnTeamFlags = v.Seat == null ? new List<ReadyFlag>()
                    : humans.Where(s => s.Team == v.Seat.Team).Select(s => new ReadyFlag(s.PlayerId, s.Ready)).ToList(),
                ExtraTeams = _seats.Select(s => s.Team).Where(t => t > Team.B).Distinct()
                    .Select(t => new ReadyTeamCount(t, Ready(t), Connected(t))).ToList(),
            };
        }

        void Broadcast(byte[] data)
        {
            foreach (Viewer v in _viewers) v.Session.Send(data);
        }

        // ---- what the viewers send -----------------------------------------------------------

        public void HandleUp(Session s, byte[] data)
        {
            Viewer v = _viewers.FirstOrDefault(x => x.Session == s);
            if (v == null) return;
            DecodedUpMessage msg = UpMessageCodec.Decode(data, v.Seat?.Entity ?? default, _cat);
            if (msg.AckedServerTick > v.AckedTick && msg.AckedServerTick <= World.State.Tick) v.AckedTick = msg.AckedServerTick;
            if (Finished) return;
            switch (msg.Type)
            {
                case UpMessageType.Command:
                    DecodedCommand cmd = msg.Command.Value;
                    // Match-flow commands are the server's own; debug ones are taken only with --debug-commands.
                    if (v.Seat == null || (CommandCodec.IsDebugCommand(cmd.Tag) && !_loop.TakeDebugCommands) || CommandCodec.IsServerOnlyCommand(cmd.Tag)) return;
                    World.Submit(cmd.Command);
                    if (msg.ClientSeq > v.LastSeq) v.LastSeq = msg.ClientSeq;
                    break;
                case UpMessageType.ReadyToggle:
                    if (v.Seat == null || World.Phase != MatchPhase.Prep) return;
                    v.Seat.Ready = !v.Seat.Ready;
                    if (_seats.All(x => x.IsBot || (x.Viewer != null && x.Ready))) World.Submit(default(EndPrepCommand));
                    break;
                case UpMessageType.SurrenderVote:
                    if (v.Seat == null || Mode == MatchMode.FreeForAll || Mode == MatchMode.PartyPlay) return;
                    v.Seat.Surrender = true;
                    Team team = v.Seat.Team;
                    if (_seats.Where(x => x.Team == team && !x.IsBot && x.Viewer != null).All(x => x.Surrender)) _surrendered = team;
                    break;
                case UpMessageType.SetFollowTarget:
                    if (World.State.TryGetEntity(msg.FollowTarget.Value, out _)) v.Follow = msg.FollowTarget;
                    break;
                case UpMessageType.ChatSend:
                    if (s.IsMuted || msg.Chat.Value.Channel == ChatChannel.Muted) return;
                    if (!ChatRules.TryNormalize(msg.Chat.Value.Text, out string text)) return;
                    byte[] line = ChatPingCodec.EncodeChatLine(new ChatLineEntry(s.PlayerId, msg.Chat.Value.Channel, text), _cat);
                    foreach (Viewer to in _viewers.Where(x => msg.Chat.Value.Channel == ChatChannel.All || SameSide(v, x))) to.Session.Send(line);
                    break;
                case UpMessageType.PingSend:
                    DecodedPingSend ping = msg.Ping.Value;
                    byte[] shown = ChatPingCodec.EncodePingShown(new PingShownEntry(s.PlayerId, ping.Kind, ping.Cell, ping.Entity), _cat);
                    foreach (Viewer to in _viewers.Where(x => SameSide(v, x))) to.Session.Send(shown);
                    break;
                case UpMessageType.ReportBegin:
                case UpMessageType.ReportChunk:
                case UpMessageType.ReportEnd:
                    Report(v, msg.Report);
                    break;
            }
        }

        /// <summary>Teammates, or spectators among themselves.</summary>
        static bool SameSide(Viewer a, Viewer b) => a.Seat == null ? b.Seat == null : b.Seat != null && a.Seat.Team == b.Seat.Team;

        /// <summary>Reassembles an upload and acks it once its hash is checked.</summary>
        void Report(Viewer v, DecodedReportMessage r)
        {
            void Ack(ReportAckStatus status)
            {
                v.Session.Send(ReportUploadCodec.EncodeAck(r.ReportId, status));
                v.Report = null;
                _loop.Log($"report from player {v.Session.PlayerId}: {status}");
            }
            if (r.Type == UpMessageType.ReportBegin)
            {
                if (!r.KindIsDefined) Ack(ReportAckStatus.Malformed);
                else if (r.TotalBytes > ReportLimits.MaxReportBytes) Ack(ReportAckStatus.TooLarge);
                else v.Report = new Upload { Id = r.ReportId, Total = r.TotalBytes };
                return;
            }
            Upload up = v.Report;
            if (up == null || !up.Id.AsSpan().SequenceEqual(r.ReportId))
            {
                Ack(ReportAckStatus.Malformed);
                return;
            }
            if (r.Type == UpMessageType.ReportChunk)
            {
                if (r.Index != up.NextIndex || up.Data.Length + r.Payload.Length > up.Total) Ack(ReportAckStatus.Malformed);
                else
                {
                    up.Data.Write(r.Payload, 0, r.Payload.Length);
                    up.NextIndex++;
                }
                return;
            }
            byte[] body = up.Data.ToArray();
            if (body.Length != up.Total) Ack(ReportAckStatus.Malformed);
            else Ack(SHA256.HashData(body).AsSpan().SequenceEqual(r.Sha256) ? ReportAckStatus.Accepted : ReportAckStatus.BadHash);
        }

        // ---- the end -------------------------------------------------------------------------

        void Finish()
        {
            Finished = true;
            _closeAtTick = _loop.Ticks + (long)Math.Ceiling(EndLingerSeconds * _loop.TickRateHz);
            List<MatchScoreEntry> scores = Scores();
            Team winner;
            List<int> winners;
            MatchEndReason reason;
            if (_surrendered.HasValue)
            {
                winner = _surrendered == Team.A ? Team.B : Team.A;
                reason = MatchEndReason.LastStanding;
            }
            else
            {
                winner = World.MatchWinner.Value;
                reason = World.LastRoundEndReason switch
                {
                    RoundEndReason.FfaKillTarget => MatchEndReason.KillTarget,
                    RoundEndReason.FfaTimer or RoundEndReason.SuddenDeathHpPercent or RoundEndReason.Timer => MatchEndReason.Timer,
                    _ => MatchEndReason.LastStanding,
                };
            }
            winners = Mode == MatchMode.FreeForAll
                ? World.FfaWinnerIds.Select(id => SeatOf(id).PlayerId).ToList()
                : _seats.Where(s => s.Team == winner).Select(s => s.PlayerId).ToList();
            MatchAwards awards = MatchAwards.Compute(scores);
            End = new MatchEndMessage
            {
                Mode = Mode, Reason = reason, WinnerTeam = winner, WinnerPlayerIds = winners,
                TopKillerPlayerId = awards.TopKillerPlayerId, TopSupportPlayerId = awards.TopSupportPlayerId, Scores = scores,
            };
            Broadcast(MatchEndCodec.Encode(End, _cat));
            _result = new RoomResultData
            {
                WinnerTeam = Mode == MatchMode.Standard ? (int)winner : 0, WinnerPlayerIds = winners,
                ScoreA = World.RoundWinsTeamA, ScoreB = World.RoundWinsTeamB, Surrendered = _surrendered.HasValue,
                Mode = (RoomMode)Mode,
            };
            _loop.Log($"match on {ArenaId} ended: team {winner} won ({reason})");
        }

        /// <summary>Hands the viewers back: lobby members to their room, direct players are let go.</summary>
        void Close()
        {
            Closed = true;
            foreach (Viewer v in _viewers.ToArray())
            {
                v.Session.Match = null;
                if (_direct) v.Session.Connection.Disconnect("match over");
            }
            _viewers.Clear();
            _onFinished?.Invoke(_result);
        }
    }
}
