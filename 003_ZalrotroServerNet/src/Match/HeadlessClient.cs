using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Server.Net.Transport;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Server.Net.Match
{
    /// <summary>
    /// Reference client short-list: login / disconnect (handshake), sending intent, receiving the
    /// scope-filtered state + event window, and decoding it — the identity, match-status, and
    /// devtools commands over the CommandTag registry, the raw datagram inject / drop hooks, plus
    /// plumbing accessors that expose internal state the headless harness reads. Not a player UI.
    /// </summary>
    public sealed class HeadlessClient
    {
        private readonly IClientTransport _transport;
        private readonly int _playerId;
        private readonly string _token;
        private readonly IdCatalogue _catalogue;

        /// <summary>
        /// How many recent applied-snapshot mirrors to retain.
        /// </summary>
        private const int MirrorHistoryTicks = 128;

        /// <summary>
        /// The per-tick game-event window is pruned to this many recent ticks, so
        /// EventsAtTick(t) can answer for any tick still inside it.
        /// </summary>
        private const int EventHistoryTicks = 128;

        private readonly Dictionary<EntityId, EntitySnapshot> _entities = new Dictionary<EntityId, EntitySnapshot>();
        private readonly Dictionary<int, GroundEffectSnapshot> _groundEffects = new Dictionary<int, GroundEffectSnapshot>();

        private readonly Dictionary<long, IReadOnlyList<ISimEvent>> _eventsByTick = new Dictionary<long, IReadOnlyList<ISimEvent>>();
        private uint _nextClientSeq = 1;

        /// <summary>
        /// The applied state, keyed by the server tick each snapshot was sent at — the baseline the
        /// next delta is measured against (each delta carries its BaselineTick for exactly this
        /// lookup). A delta whose baseline is no longer retained is simply rejected by
        /// <see cref="ApplySnapshot"/> (the next full-state snapshot recovers a consistent view).
        /// </summary>
        private readonly Dictionary<long, MirrorHistoryEntry> _mirrorHistory = new Dictionary<long, MirrorHistoryEntry>();
        private readonly Queue<long> _mirrorHistoryOrder = new Queue<long>();

        /// <summary>
        /// Every server notice received over the <see cref="DownMessageType.ServerNotice"/>
        /// control channel in order, each a (kind, text) pair. Not reset by a re-login.
        /// </summary>
        private readonly List<(ServerNoticeKind Kind, string Text)> _serverNotices = new List<(ServerNoticeKind Kind, string Text)>();

        /// <summary>
        /// Fired on every received <see cref="DownMessageType.ServerNotice"/> — the client-layer hook
        /// for notice UI without polling <see cref="ServerNotices"/>.
        /// </summary>
        public event Action<ServerNoticeKind, string> ServerNoticeReceived;

        /// <summary>The decoded control-channel notices this client has received, in order (not reset on a re-login).</summary>
        public IReadOnlyList<(ServerNoticeKind Kind, string Text)> ServerNotices => _serverNotices;

        /// <summary>The last <see cref="DownMessageType.MatchRoster"/> received — every connected client's identity + the next phase boundary (Arq §10.5).</summary>
        public IReadOnlyList<MatchRosterEntry> Roster => _roster;
        private IReadOnlyList<MatchRosterEntry> _roster = Array.Empty<MatchRosterEntry>();

        /// <summary>How many roster refreshes this client has received.</summary>
        public int RosterMessageCount { get; private set; }

        /// <summary>Fires on every received roster refresh.</summary>
        public event Action<IReadOnlyList<MatchRosterEntry>> RosterReceived;

        /// <summary>The most recent <see cref="DownMessageType.MatchScore"/> (PvP match only; null in
        /// PvE and before the first message) — the Arq §10.6.1 HUD score bars / End Prep label.</summary>
        public MatchScoreMessage Score { get; private set; }

        /// <summary>How many <see cref="DownMessageType.MatchScore"/> messages this client has received.</summary>
        public int ScoreMessageCount { get; private set; }

        /// <summary>Fires on every received <see cref="DownMessageType.MatchScore"/> (PvP-only content).</summary>
        public event Action<MatchScoreMessage> ScoreReceived;

        /// <summary>The terminal result the server sent at MatchEnd (Arq §10.7 + §10.7.1) — every
        /// connected client receives the same winner / outcome / score / conclusion per team.
        /// Null before the first MatchEnd message.</summary>
        public MatchEndMessage MatchEnd { get; private set; }

        /// <summary>Fires on every received MatchEnd message.</summary>
        public event Action<MatchEndMessage> MatchEndReceived;

        /// <summary>The last <see cref="DownMessageType.AllyVitals"/> received — each of this
        /// player's controlled allies' exact current/max HP and SP, keyed by entity id (Arq §7.4.1).
        /// Empty before the first message.</summary>
        public IReadOnlyDictionary<EntityId, AllyVitalsEntry> AllyVitals => _allyVitals;
        private Dictionary<EntityId, AllyVitalsEntry> _allyVitals = new Dictionary<EntityId, AllyVitalsEntry>();

        /// <summary>Every <see cref="DownMessageType.KillFeed"/> received, in order (Arq §16.7).</summary>
        private readonly List<KillFeedEntry> _killFeed = new List<KillFeedEntry>();

        /// <summary>The kill-feed entries received so far, in order.</summary>
        public IReadOnlyList<KillFeedEntry> KillFeed => _killFeed;

        /// <summary>Every <see cref="DownMessageType.ChatLine"/> received, in order (Arq §16.8).</summary>
        private readonly List<ChatLineEntry> _chatLines = new List<ChatLineEntry>();

        /// <summary>The chat lines received so far, in order.</summary>
        public IReadOnlyList<ChatLineEntry> ChatLines => _chatLines;

        /// <summary>Every <see cref="DownMessageType.PingShown"/> received, in order (Arq §16.8).</summary>
        private readonly List<PingShownEntry> _pings = new List<PingShownEntry>();

        /// <summary>The map pings received so far, in order.</summary>
        public IReadOnlyList<PingShownEntry> Pings => _pings;

        /// <summary>Fires on every received <see cref="DownMessageType.KillFeed"/> entry.</summary>
        public event Action<KillFeedEntry> KillFeedReceived;

        /// <summary>Fires on every received <see cref="DownMessageType.ChatLine"/>.</summary>
        public event Action<ChatLineEntry> ChatLineReceived;

        /// <summary>Fires on every received <see cref="DownMessageType.PingShown"/>.</summary>
        public event Action<PingShownEntry> PingShownReceived;

        /// <summary>The download link sent with a version-mismatch rejection (HelloReject.DownloadUrl,
        /// Arq §18.1 / §18.7), empty on every other outcome.</summary>
        public string RejectDownloadUrl { get; private set; } = "";

        /// <summary>The character class id the server assigned in this session's
        /// <see cref="DownMessageType.HelloAck"/>; empty before the first handshake.</summary>
        public string AssignedClassId { get; private set; } = "";

        /// <summary>The latest <see cref="DownMessageType.PrepShare"/> entry per player id.</summary>
        public IReadOnlyDictionary<int, PrepShareEntry> PrepShares => _prepShares;
        private readonly Dictionary<int, PrepShareEntry> _prepShares = new Dictionary<int, PrepShareEntry>();
        public int PrepShareMessageCount { get; private set; }
        public event Action<IReadOnlyList<PrepShareEntry>> PrepShareReceived;

        /// <summary>The last <see cref="DownMessageType.ReadyState"/> received (SP_MATCH.md §11) — which
        /// members are ready and the converged delayed-prep phase, null before the first message.</summary>
        public ReadyStateMessage ReadyState { get; private set; }

        /// <summary>How many <see cref="DownMessageType.ReadyState"/> messages this client has received.</summary>
        public int ReadyStateMessageCount { get; private set; }

        /// <summary>Fires on every received <see cref="DownMessageType.ReadyState"/>.</summary>
        public event Action<ReadyStateMessage> ReadyStateReceived;

        public int EventHistoryTickCount => _eventsByTick.Count;

        /// <summary>
        /// Optional diagnostic sink. Unset by default (a production HeadlessClient logs nothing);
        /// a notification-side test can point this at its own log to confirm a
        /// <see cref="DownMessageType.ServerNotice"/> was really received.
        /// </summary>
        public Action<string> Log { get; set; }

        public bool IsConnected { get; private set; }
        public bool WasRejected { get; private set; }
        public HelloRejectReason? RejectReason { get; private set; }
        /// <summary>The server's own build version, decoded from a
        /// <see cref="HelloRejectReason.VersionMismatch"/> reject — surfaced (Arq §18.6) so the test/UI can
        /// tell the user which side to upgrade. Null on every other reject reason, or when the
        /// server didn't send one.</summary>
        public byte? RejectServerVersion { get; private set; }
        public ViewerRole Role { get; private set; }
        public Team Team { get; private set; }
        public EntityId? AssignedEntityId { get; private set; }
        public double ServerTickRateHz { get; private set; }

        /// <summary>The entity the last applied snapshot reports this client's view as following.</summary>
        public EntityId? FollowedEntityId { get; private set; }

        /// <summary>The last client command sequence the server reported as processed in the last applied snapshot.</summary>
        public uint LastProcessedClientSeq { get; private set; }

        /// <summary>
        /// The most recently applied <see cref="DownMessageType.Snapshot"/>'s tick. It advances even on an empty
        /// delta (Arq §22.7), so a client that has never seen any server movement still learns the
        /// current time.
        /// </summary>
        public long LastAppliedTick { get; private set; } = -1;

        /// <summary>
        /// Fires after a <see cref="DownMessageType.Snapshot"/> has actually been applied. The parameter
        /// is the just-applied snapshot's server tick, so subscribers can re-sync exactly once per
        /// snapshot rather than polling.
        /// </summary>
        public event Action<long> SnapshotApplied;

        /// <summary>The last full-entity view this client holds — the whole-state mirror's current contents.</summary>
        public IReadOnlyDictionary<EntityId, EntitySnapshot> Entities => _entities;

        /// <summary>The last full persistent-effect view this client holds (Arq §8.2.1).</summary>
        public IReadOnlyDictionary<int, GroundEffectSnapshot> GroundEffects => _groundEffects;

        /// <summary>
        /// The game events recorded for <paramref name="tick"/> in the retained per-tick event window
        /// (Arq §29.4); empty for a tick this client holds no events for.
        /// </summary>
        public IReadOnlyList<ISimEvent> EventsAtTick(long tick)
        {
            // An unknown or already pruned tick returns the shared empty array, never null.
            if (!_eventsByTick.TryGetValue(tick, out var events))
                return Array.Empty<ISimEvent>();
            return events;
        }

        /// <summary>
        /// Ground-effect ids the last applied snapshot added to this client's mirror vs. the
        /// previous one — computed inside <see cref="ApplySnapshot"/> from the mirror before and
        /// after it is rebuilt (Arq §8.2.1).
        /// </summary>
        public IReadOnlyList<int> GroundEffectsNewlyAppearedThisSnapshot { get; private set; } = Array.Empty<int>();
        public IReadOnlyList<int> GroundEffectsRemovedThisSnapshot { get; private set; } = Array.Empty<int>();

        public long TotalBytesReceived { get; private set; }
        /// <summary>Bytes sent: the handshake plus every up-message (never reset).</summary>
        public long TotalBytesSent { get; private set; }
        public int SnapshotsReceived { get; private set; }
        public int FullSnapshotsReceived { get; private set; }
        /// <summary>Up-message datagrams this client has sent (never reset).</summary>
        public int UpMessagesSent { get; private set; }

        /// <summary>Every <see cref="DownMessageType.ReportAck"/> received — the raw ack bytes and
        /// their decoded status (Arq §15.7.1). Bookkeeping only; the test inspects it, production code
        /// doesn't need to — the <see cref="Reports"/> uploader already handled the resend/give-up.</summary>
        private readonly List<(byte[] RawAck, ReportAckStatus Status)> _reportAcks = new List<(byte[], ReportAckStatus)>();

        /// <summary>The reliable uploader for a report (Arq §15.7.1). It is pumped at most once per
        /// applied tick from <see cref="SendAck"/> and every command send; see
        /// <see cref="PumpReportsOncePerTick"/>.</summary>
        public ReportUploader Reports { get; }

        public IReadOnlyList<(byte[] RawAck, ReportAckStatus Status)> ReportAcks => _reportAcks;

        /// <summary>The applied tick the report uploader was last pumped at, so its ack-deadline/resend
        /// bookkeeping advances at most once per applied simulation tick however many sends that
        /// tick makes.</summary>
        private long _lastReportPumpTick = long.MinValue;

        private void PumpReportsOncePerTick()
        {
            // Pumping is skipped while disconnected or when no report is in flight, so the tick
            // marker only moves when a pump actually happens.
            if (!IsConnected || !Reports.IsBusy) return;
            // Several sends in the same applied tick share one pump. Because LastAppliedTick
            // starts at -1 and the marker at long.MinValue, the first call always pumps.
            if (LastAppliedTick == _lastReportPumpTick) return;
            _lastReportPumpTick = LastAppliedTick;
            Reports.Pump();
        }

        private void SendReportPacket(byte[] bytes)
        {
            // Packets sent by the uploader while disconnected are dropped and are not counted in
            // the byte or message totals.
            if (!IsConnected) return;
            TotalBytesSent += bytes.Length;
            UpMessagesSent++;
            _transport.Send(bytes, DeliveryLane.ReliableOrdered);
        }

        public HeadlessClient(IClientTransport transport, int playerId, string token, IdCatalogue catalogue)
        {
            // The catalogue is checked before the uploader captures it. The transport and token
            // are stored unchecked.
            _catalogue = catalogue ?? throw new ArgumentNullException(nameof(catalogue));
            Reports = new ReportUploader(
                catalogue,
                ackedTick: () => LastAppliedTick,
                sendReliable: SendReportPacket);
            _transport = transport;
            _playerId = playerId;
            _token = token;
            // Handlers are wired here rather than in Connect, so a HelloAck or HelloReject
            // arriving during Connect is already handled.
            _transport.DataReceived += OnDataReceived;
        }

        /// <summary>
        /// Send the handshake with an explicit protocol version instead of this client library's
        /// own build version — only used by version-mismatch tests (§18.6).
        /// Null (normal play) keeps the default.
        /// </summary>
        public byte? ProtocolVersionOverride { get; set; }

        public void Connect()
        {
            var handshake = HandshakeCodec.Encode(_playerId, _token, _catalogue, ProtocolVersionOverride);
            // The handshake counts toward TotalBytesSent but not toward UpMessagesSent.
            TotalBytesSent += handshake.Length;
            _transport.Connect(handshake);
        }

        /// <summary>Lets the transport handle incoming data without blocking — the reference
        /// client's stand-in for a real client's per-frame receive loop.</summary>
        public void PollEvents() => _transport.PollEvents();

        public void Disconnect()
        {
            // The flag is cleared before the transport call, so a message handled during teardown
            // cannot be sent through the client's guarded send paths.
            IsConnected = false;
            _transport.Disconnect();
        }

        /// <summary>
        /// Acks the last-applied server tick (client half of the reliability protocol — the server
        /// tracks every client's ack and only resends what has not yet been heard). Also pumps the
        /// report uploader once per tick.
        /// </summary>
        public void SendAck()
        {
            if (!IsConnected) return;
            PumpReportsOncePerTick();
            // Before the first snapshot this acks tick -1.
            var ack = UpMessageCodec.EncodeAckOnly(LastAppliedTick, _catalogue);
            TotalBytesSent += ack.Length;
            UpMessagesSent++;
            _transport.Send(ack, DeliveryLane.Unreliable);
        }

        /// <summary>
        /// Cast this client's surrender vote (Arq §12.2.4/§17.3.2), stamped with the last applied
        /// tick and sent unreliably.
        /// </summary>
        public void SubmitSurrenderVote()
        {
            if (!IsConnected) return;
            var msg = UpMessageCodec.EncodeSurrenderVote(LastAppliedTick, _catalogue);
            TotalBytesSent += msg.Length;
            UpMessagesSent++;
            _transport.Send(msg, DeliveryLane.Unreliable);
        }

        /// <summary>
        /// The delivery lane for a command of this tag (Arq §27.7.1): Attack / StopAttack travel
        /// reliable-ordered. Every other tag stays unreliable: a lost/stale command is simply
        /// superseded by the next one and needs no transport retention.
        /// </summary>
        public static DeliveryLane LaneFor(CommandTag tag) => tag switch
        {
            CommandTag.Attack or CommandTag.StopAttack => DeliveryLane.ReliableOrdered,
            _ => DeliveryLane.Unreliable,
        };

        /// <summary>
        /// Send a chat line on <paramref name="channel"/> (Arq §16.8.1), applying the client's
        /// whole-message trailing-whitespace trim / all-whitespace reject first — a rejected
        /// line is simply never sent. Returns whether a line was actually sent.
        /// </summary>
        public bool SubmitChat(ChatChannel channel, string text)
        {
            if (!IsConnected)
                return false;
            // A line that normalizes to nothing is neither sent nor counted, and the method
            // returns false.
            if (!ChatRules.TryNormalize(text, out var normalized))
                return false;
            var message = ChatPingCodec.EncodeChatSend(LastAppliedTick, channel, normalized, _catalogue);
            TotalBytesSent += message.Length;
            UpMessagesSent++;
            _transport.Send(message, DeliveryLane.ReliableOrdered);
            return true;
        }

        /// <summary>Toggle this client's own explicit ready choice (all-ready-start / delayed prep,
        /// SP_MATCH.md §11.1). The server publishes the resulting <see cref="ReadyStateMessage"/>.</summary>
        public void SubmitReadyToggle()
        {
            if (!IsConnected) return;
            var msg = UpMessageCodec.EncodeReadyToggle(LastAppliedTick, _catalogue);
            TotalBytesSent += msg.Length;
            UpMessagesSent++;
            _transport.Send(msg, DeliveryLane.ReliableOrdered);
        }

        /// <summary>Send a map ping (Arq §16.8.3): a cell, plus optionally the pinged entity's id
        /// (for an <see cref="PingKind.Enemy"/> ping); the caller passes the cell explicitly.</summary>
        public void SubmitPing(PingKind kind, Cell cell, EntityId? entity = null)
        {
            if (!IsConnected) return;
            var message = ChatPingCodec.EncodePingSend(LastAppliedTick, kind, cell, entity, _catalogue);
            TotalBytesSent += message.Length;
            UpMessagesSent++;
            _transport.Send(message, DeliveryLane.ReliableOrdered);
        }

        /// <summary>Send this client's follow-target choice, stamped with the last applied tick.</summary>
        public void SubmitSetFollowTarget(EntityId target)
        {
            if (!IsConnected) return;
            var message = UpMessageCodec.EncodeSetFollowTarget(LastAppliedTick, target, _catalogue);
            TotalBytesSent += message.Length;
            UpMessagesSent++;
            _transport.Send(message, DeliveryLane.Unreliable);
        }

        /// <summary>
        /// Build a <see cref="UpMessageType.Command"/> with this client's next monotonic
        /// client sequence number and send it — the shared path every
        /// identity/match-status/admin command follows.
        /// </summary>
        private void SendCommand(CommandTag tag, ICommand command)
        {
            // Unlike the other send methods, which silently return while disconnected, the command
            // path throws.
            if (!IsConnected) throw new InvalidOperationException("HeadlessClient: not connected.");
            PumpReportsOncePerTick();
            // The sequence is post-incremented, so the first command carries 1. It advances even
            // if encoding or sending later fails, leaving a gap in the numbering.
            var message = UpMessageCodec.EncodeCommand(LastAppliedTick, _nextClientSeq++, tag, command, _catalogue);
            TotalBytesSent += message.Length;
            UpMessagesSent++;
            // Attack and StopAttack go reliable-ordered. Every other tag goes unreliable.
            _transport.Send(message, LaneFor(tag));
        }

        /// <summary>
        /// This client's own assigned entity id (the default id when none was assigned) — the
        /// entity its player commands act on.
        /// </summary>
        private EntityId Self => AssignedEntityId.GetValueOrDefault();

        /// <summary>
        /// Every remaining player command, one call each (Arq §27.7) — each call builds its
        /// <see cref="ICommand"/> and sends it via <see cref="SendCommand"/>.
        /// </summary>
        public void SubmitMove(Cell targetCell)
            => SendCommand(CommandTag.Move, new MoveCommand(Self, targetCell));

        public void SubmitCastSkill(string skillId, EntityId targetId)
            => SendCommand(CommandTag.CastSkill, new CastSkillCommand(Self, skillId, targetId));

        public void SubmitCastSkillAtCell(string skillId, Cell targetCell)
            => SendCommand(CommandTag.CastSkillAtCell, new CastSkillAtCellCommand(Self, skillId, targetCell));

        public void SubmitBuild(PlayerBuild build)
            => SendCommand(CommandTag.SubmitBuild, new SubmitBuildCommand(Self, build));

        public void SubmitSetInfiniteSp(EntityId target, bool enabled)
            => SendCommand(CommandTag.SetInfiniteSp, new SetInfiniteSpCommand(target, enabled));

        public void SubmitSetFrozen(EntityId target, double durationSeconds)
            => SendCommand(CommandTag.SetFrozen, new SetFrozenCommand(target, durationSeconds));

        public void SubmitSetHealth(EntityId target, int hp)
            => SendCommand(CommandTag.SetHealth, new SetHealthCommand(target, hp));

        public void SubmitReset()
            => SendCommand(CommandTag.Reset, default(ResetCommand));

        public void SubmitInterruptCast(EntityId target)
            => SendCommand(CommandTag.InterruptCast, new InterruptCastCommand(target));

        /// <summary>A session's planned potion loadout for its next match, before prep ends
        /// (SP_MATCH.md; Arq §24.2). Amounts only.</summary>
        public void SubmitLoadout(int hpPotionCount, int spPotionCount)
            => SendCommand(CommandTag.SubmitLoadout, new SubmitLoadoutCommand(Self, hpPotionCount, spPotionCount));

        public void SubmitSetStatus(EntityId target, string statusId, double durationSeconds)
            => SendCommand(CommandTag.SetStatus, new SetStatusCommand(target, statusId, durationSeconds));

        public void SubmitSetHidden(EntityId target, bool enabled)
            => SendCommand(CommandTag.SetHidden, new SetHiddenCommand(target, enabled));

        /// <summary>Send an out-of-model datagram exactly as given — the per-player drop/reorder demo path.</summary>
        public void SendRaw(byte[] data)
        {
            // Raw sends bypass the connection check and are counted even when not connected.
            TotalBytesSent += data.Length;
            UpMessagesSent++;
            _transport.Send(data, DeliveryLane.Unreliable);
        }

        private void OnDataReceived(byte[] data)
        {
            TotalBytesReceived += data.Length;
            var reader = new WireReader(data, _catalogue);
            var typeByte = reader.ReadByte();
            // An unknown type byte is dropped silently, after its bytes have already been counted
            // as received.
            if (!Enum.IsDefined(typeof(DownMessageType), typeByte)) return;
            var type = (DownMessageType)typeByte;

            switch (type)
            {
                case DownMessageType.HelloAck:
                    Role = (ViewerRole)reader.ReadByte();
                    Team = reader.ReadTeam();
                    // These reads must stay in wire order. The server tick read below is
                    // discarded, but it must still be consumed before the class id.
                    AssignedEntityId = reader.ReadNullableEntityId();
                    ServerTickRateHz = reader.ReadFloat();
                    reader.ReadInt64(); // server's current tick (authoritative time source).
                    AssignedClassId = reader.ReadShortString();
                    // Connected is set only after every field is read, so a decode failure leaves
                    // the client disconnected.
                    IsConnected = true;
                    break;

                case DownMessageType.HelloReject:
                    RejectReason = (HelloRejectReason)reader.ReadByte();
                    WasRejected = true;
                    // An older server may send the reason alone; the version and download link are
                    // read only when more bytes follow.
                    if (RejectReason == HelloRejectReason.VersionMismatch && reader.HasMore)
                    {
                        // Arq §18.6: the server's own build version and download link — lets the
                        // caller tell the user which side to upgrade.
                        (byte reportedVersion, string downloadUrl) = HelloAckCodec.DecodeVersionMismatchTail(reader);
                        RejectServerVersion = reportedVersion;
                        RejectDownloadUrl = downloadUrl;
                    }
                    break;

                case DownMessageType.Snapshot:
                    // The null-forgiving operator assumes decoding of a Snapshot type never yields
                    // null; a null here would throw inside ApplySnapshot.
                    var snapshot = DownMessageCodec.TryDecodeSnapshot(reader, type)!;
                    ApplySnapshot(snapshot);
                    break;

                case DownMessageType.ReportAck:
                    (byte[] rawAck, ReportAckStatus ackStatus) = ReportUploadCodec.DecodeAck(reader);
                    _reportAcks.Add((rawAck, ackStatus));
                    // The ack is recorded before the uploader sees it, so ReportAcks includes acks
                    // the uploader ignores.
                    Reports.OnAck(rawAck, ackStatus);
                    Log?.Invoke($"ReportAck: {ackStatus}");
                    break;

                case DownMessageType.MatchRoster:
                    _roster = MatchRosterCodec.Decode(reader);
                    RosterMessageCount++;
                    RosterReceived?.Invoke(_roster);
                    break;

                case DownMessageType.MatchScore:
                    Score = MatchScoreCodec.Decode(reader);
                    ScoreMessageCount++;
                    ScoreReceived?.Invoke(Score);
                    break;

                case DownMessageType.AllyVitals:
                    var entries = AllyVitalsCodec.Decode(reader);
                    // A fresh map replaces the old one wholesale, so allies missing from this
                    // message disappear. A duplicate id keeps the last entry.
                    var map = new Dictionary<EntityId, AllyVitalsEntry>();
                    foreach (var entry in entries)
                        map[entry.EntityId] = entry;
                    _allyVitals = map;
                    break;

                case DownMessageType.MatchEnd:
                    MatchEnd = MatchEndCodec.Decode(reader);
                    MatchEndReceived?.Invoke(MatchEnd);
                    break;

                case DownMessageType.KillFeed:
                    var killFeedEntry = KillFeedCodec.Decode(reader);
                    _killFeed.Add(killFeedEntry);
                    KillFeedReceived?.Invoke(killFeedEntry);
                    break;

                case DownMessageType.ChatLine:
                    var chatEntry = ChatPingCodec.DecodeChatLine(reader);
                    _chatLines.Add(chatEntry);
                    ChatLineReceived?.Invoke(chatEntry);
                    break;

                case DownMessageType.PingShown:
                    var pingEntry = ChatPingCodec.DecodePingShown(reader);
                    _pings.Add(pingEntry);
                    PingShownReceived?.Invoke(pingEntry);
                    break;

                case DownMessageType.PrepShare:
                    var shares = PrepShareCodec.Decode(reader);
                    // Prep shares merge by player id, so a player absent from this message keeps
                    // its earlier entry.
                    foreach (var s in shares) _prepShares[s.PlayerId] = s;
                    PrepShareMessageCount++;
                    PrepShareReceived?.Invoke(shares);
                    break;

                case DownMessageType.ReadyState:
                    ReadyState = ReadyStateCodec.Decode(reader);
                    ReadyStateMessageCount++;
                    ReadyStateReceived?.Invoke(ReadyState);
                    break;

                case DownMessageType.ServerNotice:
                    var (noticeKind, noticeText) = ServerNoticeCodec.Decode(reader);
                    _serverNotices.Add((noticeKind, noticeText));
                    Log?.Invoke($"ServerNotice({noticeKind}): {noticeText}");
                    ServerNoticeReceived?.Invoke(noticeKind, noticeText);
                    break;

                // Lobby pushes are ignored by this client.
                case DownMessageType.LobbyPush:
                    break;
            }
        }

        /// <summary>
        /// Applies one snapshot — full baseline rebuild or delta on a retained baseline tick, selected
        /// in the payload.
        /// </summary>
        private void ApplySnapshot(DecodedSnapshot snapshot)
        {
            // Stale snapshots are ignored by tick; datagrams may arrive late (Arq §22.7).
            if (snapshot.ServerTick <= LastAppliedTick) return;

            // A delta built on a baseline newer than anything this client has applied can't be applied.
            if (!snapshot.IsFull && snapshot.BaselineTick > LastAppliedTick) return;

            Dictionary<EntityId, EntitySnapshot> baselineEntities = null;
            Dictionary<int, GroundEffectSnapshot> baselineGroundEffects = null;
            if (!snapshot.IsFull)
            {
                // A delta whose BaselineTick is no longer in the mirror history has nothing to be
                // measured against. Reject it; the next full snapshot recovers a consistent view.
                if (!_mirrorHistory.TryGetValue(snapshot.BaselineTick, out var baselineEntry)) return;
                baselineEntities = baselineEntry.Entities;
                baselineGroundEffects = baselineEntry.GroundEffects;
            }

            // Validation runs to completion before the mirror is touched, so a rejected snapshot
            // leaves entities, ground effects, counters and LastAppliedTick exactly as they were.
            for (int i = 0; i < snapshot.ChangedEntities.Count; i++)
            {
                // An entry whose mask marks it as a complete entity needs no baseline. Any partial
                // entry must name an entity the baseline holds, or the whole snapshot is dropped
                // before any state changes.
                if (FieldDeltaCodec.IsEntityEntry(snapshot.EntityFieldMasks[i])) continue;
                if (baselineEntities is null || !baselineEntities.ContainsKey(snapshot.ChangedEntities[i].Id)) return;
            }
            // A ground effect missing from the baseline must arrive as a complete entry
            // (mask 2047u: every ground-effect field present).
            for (int i = 0; i < snapshot.ChangedGroundEffects.Count; i++)
            {
                // Ground effects use a plain mask test rather than FieldDeltaCodec.IsEntityEntry;
                // a mask of 2047u is the only value treated as a complete entry.
                if (snapshot.GroundEffectFieldMasks[i] == 2047u) continue;
                if (baselineGroundEffects is null || !baselineGroundEffects.ContainsKey(snapshot.ChangedGroundEffects[i].Id)) return;
            }

            SnapshotsReceived++;
            Role = snapshot.Role;
            FollowedEntityId = snapshot.FollowedEntityId;

            // Captured before the mirror is cleared, so the added and removed lists below compare
            // against the view the caller last saw, not against the delta's baseline.
            HashSet<int> previousGroundEffectIds = new HashSet<int>(_groundEffects.Keys);

            // The mirror is rebuilt from scratch each time: a full snapshot starts empty, a delta
            // starts from a copy of its baseline, never from the current mirror.
            _entities.Clear();
            _groundEffects.Clear();

            if (snapshot.IsFull)
            {
                FullSnapshotsReceived++;
            }
            else
            {
                // Seed from the measured baseline: entities this audience didn't receive in between
                // (and didn't see removed) carry forward unchanged.
                foreach (var pair in baselineEntities!) _entities[pair.Key] = pair.Value;
                foreach (var pair in baselineGroundEffects!) _groundEffects[pair.Key] = pair.Value;
            }

            for (int i = 0; i < snapshot.ChangedEntities.Count; i++)
            {
                var changed = snapshot.ChangedEntities[i];
                uint mask = snapshot.EntityFieldMasks[i];
                // A partial entry is merged onto the baseline copy of the same entity; the
                // validation loop above guarantees that key exists, so the indexer cannot throw
                // here.
                _entities[changed.Id] = FieldDeltaCodec.IsEntityEntry(mask)
                    ? changed
                    : FieldDeltaCodec.Merge(changed, baselineEntities![changed.Id], mask);
            }

            // Removals run after changes, so an id that appears in both lists ends up absent from
            // the mirror.
            foreach (var removedId in snapshot.RemovedEntityIds)
                _entities.Remove(removedId);

            for (int i = 0; i < snapshot.ChangedGroundEffects.Count; i++)
            {
                var changed = snapshot.ChangedGroundEffects[i];
                uint mask = snapshot.GroundEffectFieldMasks[i];
                _groundEffects[changed.Id] = mask == 2047u
                    ? changed
                    : FieldDeltaCodec.Merge(changed, baselineGroundEffects![changed.Id], mask);
            }

            // Same order as entities: an id both changed and removed in one snapshot is removed.
            foreach (var removedId in snapshot.RemovedGroundEffectIds)
                _groundEffects.Remove(removedId);

            // Ground-effect ids added and removed relative to the previous mirror.
            List<int> newlyAppeared = null;
            // For example, with a previous mirror of {1, 2} and a new one of {2, 3}, the added
            // list is [3] and the removed list is [1]. Lists are only allocated when something
            // differs, so most snapshots publish the shared empty array.
            foreach (var id in _groundEffects.Keys)
            {
                if (!previousGroundEffectIds.Contains(id))
                    (newlyAppeared ??= new List<int>()).Add(id);
            }
            GroundEffectsNewlyAppearedThisSnapshot = newlyAppeared ?? (IReadOnlyList<int>)Array.Empty<int>();
            List<int> removedGroundEffectIds = null;
            foreach (var id in previousGroundEffectIds)
            {
                if (!_groundEffects.ContainsKey(id))
                    (removedGroundEffectIds ??= new List<int>()).Add(id);
            }
            GroundEffectsRemovedThisSnapshot = removedGroundEffectIds ?? (IReadOnlyList<int>)Array.Empty<int>();

            // The per-tick event window: each tick bucket the snapshot carried overwrites that
            // tick's entry — see EventsAtTick.
            var eventsSeenThisSnapshot = new List<long>(snapshot.EventsByTick.Count);
            foreach (var bucket in snapshot.EventsByTick)
            {
                // A bucket replaces that tick's events instead of appending, so a tick resent in
                // several snapshots is never duplicated.
                _eventsByTick[bucket.Tick] = bucket.Events;
                eventsSeenThisSnapshot.Add(bucket.Tick);
            }
            EventTicksInLastSnapshot = eventsSeenThisSnapshot;

            // The tick advances only after the mirror is rebuilt, so the stale check at the top of
            // the next call sees the new value.
            LastAppliedTick = snapshot.ServerTick;
            LastProcessedClientSeq = snapshot.LastProcessedClientSeq;
            // The history stores copies of the dictionaries, so later rebuilds of _entities and
            // _groundEffects cannot alter a stored baseline.
            RecordMirrorHistory(snapshot.ServerTick);
            PruneEventHistory(snapshot.ServerTick);

            // Fired last, so subscribers see the tick, the sequence, the history and the pruned
            // event window already updated.
            SnapshotApplied?.Invoke(snapshot.ServerTick);
        }

        /// <summary>The event-window ticks the last applied snapshot carried (Arq §29.4).</summary>
        public IReadOnlyList<long> EventTicksInLastSnapshot { get; private set; } = Array.Empty<long>();

        private void PruneEventHistory(long tick)
        {
            if (_eventsByTick.Count == 0) return;
            // For example, at tick 300 the cutoff is 172, so ticks 172 and earlier go and 173 to
            // 300 remain. Before tick 128 the cutoff is negative and nothing is pruned.
            long cutoff = tick - EventHistoryTicks;
            if (cutoff < 0) return;
            List<long> stale = null;
            // Stale keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating its keys throws.
            foreach (var t in _eventsByTick.Keys)
            {
                if (t <= cutoff) (stale ??= new List<long>()).Add(t);
            }
            if (stale is null) return;
            foreach (var t in stale) _eventsByTick.Remove(t);
        }

        private void RecordMirrorHistory(long tick)
        {
            // Re-recording a tick overwrites its entry but still enqueues it again, so the order
            // queue can hold that tick twice.
            _mirrorHistory[tick] = new MirrorHistoryEntry(
                new Dictionary<EntityId, EntitySnapshot>(_entities),
                new Dictionary<int, GroundEffectSnapshot>(_groundEffects));
            _mirrorHistoryOrder.Enqueue(tick);
            // Eviction follows insertion order, oldest first. With 128 entries retained, a delta
            // whose baseline is more than about 128 applied snapshots old finds no entry and is
            // rejected.
            while (_mirrorHistoryOrder.Count > MirrorHistoryTicks)
            {
                _mirrorHistory.Remove(_mirrorHistoryOrder.Dequeue());
            }
        }

        /// <summary>
        /// Holds one tick's frozen copy of the mirror, used only as a delta baseline.
        /// </summary>
        private sealed class MirrorHistoryEntry
        {
            public readonly Dictionary<EntityId, EntitySnapshot> Entities;
            public readonly Dictionary<int, GroundEffectSnapshot> GroundEffects;

            public MirrorHistoryEntry(Dictionary<EntityId, EntitySnapshot> entities, Dictionary<int, GroundEffectSnapshot> groundEffects)
            {
                Entities = entities;
                GroundEffects = groundEffects;
            }
        }

        /// <summary>
        /// Sends any supported command under its matching <see cref="CommandTag"/> via
        /// <see cref="SendCommand"/>; an unhandled command type throws.
        /// </summary>
        public void SubmitGeneric(ICommand command)
        {
            switch (command)
            {
                case MoveCommand move:
                    SendCommand(CommandTag.Move, move);
                    break;
                case AttackCommand attack:
                    SendCommand(CommandTag.Attack, attack);
                    break;
                case CastSkillCommand castSkill:
                    SendCommand(CommandTag.CastSkill, castSkill);
                    break;
                case CastSkillAtCellCommand castSkillAt:
                    SendCommand(CommandTag.CastSkillAtCell, castSkillAt);
                    break;
                case CastSelfSkillCommand castSelf:
                    SendCommand(CommandTag.CastSelfSkill, castSelf);
                    break;
                case SwitchHeldItemCommand switchItem:
                    SendCommand(CommandTag.SwitchHeldItem, switchItem);
                    break;
                case SetInfiniteSpCommand setSp:
                    SendCommand(CommandTag.SetInfiniteSp, setSp);
                    break;
                case SetFrozenCommand setFrozen:
                    SendCommand(CommandTag.SetFrozen, setFrozen);
                    break;
                case SetHealthCommand setHealth:
                    SendCommand(CommandTag.SetHealth, setHealth);
                    break;
                case SetTuningValueCommand setTuning:
                    SendCommand(CommandTag.SetTuningValue, setTuning);
                    break;
                case ResetCommand reset:
                    SendCommand(CommandTag.Reset, reset);
                    break;
                case StopCommand stop:
                    SendCommand(CommandTag.Stop, stop);
                    break;
                case SubmitBuildCommand buildCmd:
                    SendCommand(CommandTag.SubmitBuild, buildCmd);
                    break;
                case InterruptCastCommand interrupt:
                    SendCommand(CommandTag.InterruptCast, interrupt);
                    break;
                case StopAttackCommand stopAttack:
                    SendCommand(CommandTag.StopAttack, stopAttack);
                    break;
                case SubmitLoadoutCommand loadoutCmd:
                    SendCommand(CommandTag.SubmitLoadout, loadoutCmd);
                    break;
                case UsePotionCommand usePotion:
                    SendCommand(CommandTag.UsePotion, usePotion);
                    break;
                case SetStatusCommand setStatus:
                    SendCommand(CommandTag.SetStatus, setStatus);
                    break;
                case SetSuddenDeathCommand setSuddenDeath:
                    SendCommand(CommandTag.SetSuddenDeath, setSuddenDeath);
                    break;
                case EndPrepCommand endPrep:
                    SendCommand(CommandTag.EndPrep, endPrep);
                    break;
                case StartMatchCommand startMatch:
                    SendCommand(CommandTag.StartMatch, startMatch);
                    break;
                case SetHiddenCommand setHidden:
                    SendCommand(CommandTag.SetHidden, setHidden);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(command), command.GetType(),
                        "HeadlessClient.SubmitGeneric: unhandled ICommand type.");
            }
        }
    }
}
