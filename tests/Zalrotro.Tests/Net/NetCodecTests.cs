/*
 * Round-trip tests for the network protocol codecs: each test encodes values, decodes them back
 * and compares fields or whole values. Up messages are decoded against the connection's entity id.
 * Every down message starts with a DownMessageType byte, which the Reader helper checks and
 * consumes before the type-specific decoder runs. Most encoders and decoders take the shared
 * IdCatalogue. The snapshot test runs a full snapshot and then a field-masked delta, and merges
 * that delta onto the decoded full entity.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Match;

namespace Zalrotro.Tests.Net
{
    public class NetCodecTests
    {
        /// <summary>
        /// Internal so the session tests can reuse the same catalogue. The three id lists hold the
        /// skill, status and held-item ids that the commands and snapshots below refer to by name.
        /// </summary>
        internal static readonly IdCatalogue Catalogue = new IdCatalogue(
            new string('a', 64), new[] { "fireball", "frost_nova" }, new[] { "cover", "frozen" }, new[] { "staff", "sword" });

        /// <summary>
        /// Self is the entity passed to every up-message decode as the connection's own. Other is a
        /// distinct id, so a test can tell an actor from a target and can detect an id being
        /// rewritten.
        /// </summary>
        private static readonly EntityId Self = new EntityId(7);
        private static readonly EntityId Other = new EntityId(12);

        [Fact]
        public void UpMessages_EveryCommandAndControlMessage_RoundTrip()
        {
            // One entry per CommandTag, each built with non-default values, including a negative
            // cell coordinate and a negative health value, so signed fields are exercised.
            var commands = new (CommandTag Tag, ICommand Command)[]
            {
                (CommandTag.Move, new MoveCommand(Self, new Cell(3, -4))),
                (CommandTag.Attack, new AttackCommand(Self, Other)),
                (CommandTag.CastSkill, new CastSkillCommand(Self, "fireball", Other)),
                (CommandTag.CastSkillAtCell, new CastSkillAtCellCommand(Self, "frost_nova", new Cell(9, 2))),
                (CommandTag.SwitchHeldItem, new SwitchHeldItemCommand(Self, "sword")),
                (CommandTag.Stop, new StopCommand(Self)),
                (CommandTag.SetInfiniteSp, new SetInfiniteSpCommand(Other, true)),
                (CommandTag.SetFrozen, new SetFrozenCommand(Other, 2.5)),
                (CommandTag.SetTuningValue, new SetTuningValueCommand(TuningParameter.SkillDelayMs, 0.1, "fireball", "big", 3)),
                (CommandTag.Reset, default(ResetCommand)),
                (CommandTag.SetHealth, new SetHealthCommand(Other, -40)),
                (CommandTag.SubmitBuild, new SubmitBuildCommand(Self, new PlayerBuild(9, 9, 9, 9, 9))),
                (CommandTag.InterruptCast, new InterruptCastCommand(Other)),
                (CommandTag.StopAttack, new StopAttackCommand(Self)),
                (CommandTag.SubmitLoadout, new SubmitLoadoutCommand(Self, 3, 2)),
                (CommandTag.UsePotion, new UsePotionCommand(Self, PotionType.Sp)),
                (CommandTag.SetStatus, new SetStatusCommand(Other, "cover", 4.0)),
                (CommandTag.SetSuddenDeath, new SetSuddenDeathCommand(true)),
                (CommandTag.StartMatch, default(StartMatchCommand)),
                (CommandTag.CastSelfSkill, new CastSelfSkillCommand(Self, "frost_nova")),
                (CommandTag.SetHidden, new SetHiddenCommand(Other, true)),
                (CommandTag.EndPrep, default(EndPrepCommand)),
            };
            // The count check makes this test fail when a CommandTag value is added without a
            // matching entry above.
            Assert.Equal(Enum.GetValues<CommandTag>().Length, commands.Length);
            // The sequence number grows per command, so each decode also proves the client
            // sequence survives with a different value.
            uint seq = 1;
            foreach (var (tag, command) in commands)
            {
                var decoded = UpMessageCodec.Decode(UpMessageCodec.EncodeCommand(40, seq, tag, command, Catalogue), Self, Catalogue);
                // The post-increment compares the current seq, then advances it for the next
                // command. The acked tick is compared as a long.
                Assert.Equal((UpMessageType.Command, 40L, seq++, tag), (decoded.Type, decoded.AckedServerTick, decoded.ClientSeq, decoded.Command.Value.Tag));
                // Boxing both sides makes Assert.Equal use the concrete command's own equality,
                // because the tuple list mixes many command types behind ICommand.
                Assert.Equal((object)command, decoded.Command.Value.Command);
            }

            // A player's own command acts for the connection's entity, never for the id it names.
            var forged = UpMessageCodec.Decode(UpMessageCodec.EncodeCommand(1, 1, CommandTag.Move, new MoveCommand(Other, new Cell(1, 1)), Catalogue), Self, Catalogue);
            // The Move was encoded naming Other, but it decodes naming Self.
            Assert.Equal(Self, ((MoveCommand)forged.Command.Value.Command).EntityId);

            var follow = UpMessageCodec.Decode(UpMessageCodec.EncodeSetFollowTarget(41, Other, Catalogue), Self, Catalogue);
            // The follow target comes back as a nullable EntityId, so it is compared as
            // (EntityId?)Other.
            Assert.Equal((UpMessageType.SetFollowTarget, 41L, (EntityId?)Other), (follow.Type, follow.AckedServerTick, follow.FollowTarget));
            // Surrender votes and ready toggles carry no checked payload, so only the decoded
            // message type is asserted.
            Assert.Equal(UpMessageType.SurrenderVote, UpMessageCodec.Decode(UpMessageCodec.EncodeSurrenderVote(42, Catalogue), Self, Catalogue).Type);
            Assert.Equal(UpMessageType.ReadyToggle, UpMessageCodec.Decode(UpMessageCodec.EncodeReadyToggle(42, Catalogue), Self, Catalogue).Type);
            // A hand-built four-byte buffer must be rejected with MalformedPacketException instead
            // of returning a message.
            Assert.Throws<MalformedPacketException>(() => UpMessageCodec.Decode(new byte[] { 0, 2, 1, 99 }, Self, Catalogue));
        }

        [Fact]
        public void DownMessages_LifecycleMessages_RoundTrip()
        {
            // Reader has already consumed the MatchRoster type byte, so the roster decoder starts
            // at the first entry.
            var roster = MatchRosterCodec.Decode(Reader(MatchRosterCodec.Encode(new[]
            {
                new MatchRosterEntry(5, Self, "Ana", Team.B, "mage", true, false, CharacterSex.Female, false, "AbCdE12345", new ushort[] { 3 }),
            }, Catalogue), DownMessageType.MatchRoster));
            // The single skin is a ushort and is widened to int here so it compares against the
            // literal 3.
            Assert.Equal(("Ana", Team.B, "mage", CharacterSex.Female, "AbCdE12345", 3), (roster[0].Nickname, roster[0].Team, roster[0].ClassId, roster[0].Sex, roster[0].PublicId, (int)roster[0].Skins[0]));

            var kill = KillFeedCodec.Decode(Reader(KillFeedCodec.Encode(new KillFeedEntry(5, 6, "fireball", 2), Catalogue), DownMessageType.KillFeed));
            // The killer id decodes as a nullable int, so a present killer is compared as (int?)6.
            Assert.Equal((5, (int?)6, "fireball", 2), (kill.VictimPlayerId, kill.KillerPlayerId, kill.SkillId, kill.AssistCount));

            // The six-argument score entry also carries a respawn tick (900) and a protection end
            // tick (950), which come back as longs.
            var score = MatchScoreCodec.Decode(Reader(MatchScoreCodec.Encode(MatchMode.FreeForAll, new[] { new MatchScoreEntry(5, 3, 1, 2, 900, 950) }, Catalogue), DownMessageType.MatchScore));
            Assert.Equal((MatchMode.FreeForAll, 3, 900L, 950L), (score.Mode, score.Entries[0].Kills, score.Entries[0].RespawnAtTick, score.Entries[0].ProtectedUntilTick));

            // TopSupportPlayerId is never set, and the score entry uses the shorter four-argument
            // form.
            var end = MatchEndCodec.Decode(Reader(MatchEndCodec.Encode(new MatchEndMessage
            {
                Mode = MatchMode.Standard, Reason = MatchEndReason.LastStanding, WinnerTeam = Team.B,
                WinnerPlayerIds = new[] { 5 }, TopKillerPlayerId = 5, EliminationOrder = new[] { Team.A },
                Scores = new[] { new MatchScoreEntry(5, 3, 1, 2) },
            }, Catalogue), DownMessageType.MatchEnd));
            // The unset support player decodes as null, so the codec keeps an absent optional id
            // distinct from a number.
            Assert.Equal((MatchEndReason.LastStanding, Team.B, 5, (int?)5, (int?)null, Team.A, 3), (end.Reason, end.WinnerTeam, end.WinnerPlayerIds[0], end.TopKillerPlayerId, end.TopSupportPlayerId, end.EliminationOrder[0], end.Scores[0].Kills));

            // Server notices are encoded without the catalogue.
            var notice = ServerNoticeCodec.Decode(Reader(ServerNoticeCodec.Encode(ServerNoticeKind.Updating, "restart soon"), DownMessageType.ServerNotice));
            Assert.Equal((ServerNoticeKind.Updating, "restart soon"), (notice.Kind, notice.Message));
        }

        [Fact]
        public void Snapshots_FullThenDelta_RoundTripAndMerge()
        {
            var cooldowns = new Dictionary<string, double> { ["fireball"] = 1.5 };
            // Optional fields are set here (cast progress, cooldowns, held item, team, a generic
            // status) so the full snapshot has to write each of them.
            var hero = new EntitySnapshot(Self, new Cell(2, 3), new Cell(3, 3), 0.25f, default, EntityKind.Player, 80, 100, 30, 50,
                castingSkillId: "fireball", castProgress: 0.5f, cooldownsRemainingSeconds: cooldowns, currentHeldItemId: "staff", team: Team.B,
                genericStatuses: new[] { new GenericStatusSnapshot("cover", 2.0) });
            // The ground effect carries a per-entity hit count and a seed index, both of which are
            // checked after decoding.
            var wall = new GroundEffectSnapshot(4, Self, "frost_nova", new Cell(5, 5), 1, 3.0, Team.B,
                hitCounts: new[] { new GroundEffectHitCount(Other, 2) }, seedIndex: 1);
            var hit = new DamageDealtEvent(Self, Other, 25, 55, new Cell(6, 6), DamageSource.Skill);

            // A baseline of -1 makes this a full snapshot. 9 is the last processed client
            // sequence, and Other is the followed entity. The damage event is grouped under tick
            // 99.
            var full = Decode(DownMessageCodec.EncodeSnapshot(100, -1, 9, new[] { hero }, Array.Empty<EntityId>(), new[] { wall }, Array.Empty<int>(),
                new[] { new TickEvents(99, new ISimEvent[] { hit }) }, ViewerRole.Player, Other, Catalogue));
            Assert.True(full.IsFull);
            Assert.Equal((100L, 9u, (EntityId?)Other), (full.ServerTick, full.LastProcessedClientSeq, full.FollowedEntityId));
            var h = full.ChangedEntities[0];
            // The tuple mixes direct fields with a dictionary lookup and a list element, so one
            // assert covers nested collections too.
            Assert.Equal((Self, new Cell(2, 3), (Cell?)new Cell(3, 3), 80, 50, "fireball", "staff", Team.B, 1.5, "cover"),
                (h.Id, h.CurrentCell, h.NextCell, h.CurrentHp, h.MaxSp, h.CastingSkillId, h.CurrentHeldItemId, h.Team, h.CooldownsRemainingSeconds["fireball"], h.GenericStatuses[0].StatusId));
            var g = full.ChangedGroundEffects[0];
            Assert.Equal((4, "frost_nova", new Cell(5, 5), 2, (int?)1), (g.Id, g.SkillId, g.CenterCell, g.HitCounts[0].HitCount, g.SeedIndex));
            // The event comes back under its tick and equals the original by value.
            Assert.Equal((99L, (object)hit), (full.EventsByTick[0].Tick, (object)full.EventsByTick[0].Events[0]));

            // The delta carries only the changed HP and the moved cell, measured against tick 100.
            var moved = new EntitySnapshot(Self, new Cell(3, 3), null, 0f, default, EntityKind.Player, 60, 100, 30, 50,
                castingSkillId: "fireball", castProgress: 0.5f, cooldownsRemainingSeconds: cooldowns, currentHeldItemId: "staff", team: Team.B,
                genericStatuses: new[] { new GenericStatusSnapshot("cover", 2.0) });
            // The mask marks the fields that differ between hero and moved, for example the
            // current cell (2,3) to (3,3), NextCell to null, and HP 80 to 60. Fields that did not
            // change, such as MaxHp 100, stay out of it.
            uint mask = FieldDeltaCodec.EntityMask(hero, moved);
            // Select keeps only the masked fields of the full encoding. The body also removes
            // ground effect 4 and is written for tick 101.
            var body = DownMessageCodec.EncodeBody(new[] { FieldDeltaCodec.Encode(moved, Catalogue).Select(mask) }, Array.Empty<EntityId>(),
                Array.Empty<byte[]>(), new[] { 4 }, Array.Empty<TickEvents>(), 101, Catalogue);
            // Tick 101 is measured against baseline 100, with client sequence 10 and no followed
            // entity.
            var delta = Decode(DownMessageCodec.EncodeSnapshotHeader(101, 100, 10, body, ViewerRole.Player, null, Catalogue));
            // The decoded mask must equal the one computed above, or the merge would take the
            // wrong fields from the delta.
            Assert.Equal((false, 100L, mask, 4), (delta.IsFull, delta.BaselineTick, delta.EntityFieldMasks[0], delta.RemovedGroundEffectIds[0]));
            // Merge takes masked fields from the delta and all other fields from h, the entity
            // decoded from the full snapshot.
            var merged = FieldDeltaCodec.Merge(delta.ChangedEntities[0], h, mask);
            // The cell and HP (60) come from the delta, and MaxHp 100, the cast skill and the held
            // item come from the baseline. NextCell is null because its bit was masked in, so a
            // null in a delta really clears the field.
            Assert.Equal((new Cell(3, 3), (Cell?)null, 60, 100, "fireball", "staff"),
                (merged.CurrentCell, merged.NextCell, merged.CurrentHp, merged.MaxHp, merged.CastingSkillId, merged.CurrentHeldItemId));
        }

        [Fact]
        public void SimEvents_RoundTrip()
        {
            var events = new ISimEvent[]
            {
                new DamageDealtEvent(Self, Other, 25, 55, new Cell(6, 6), DamageSource.BasicAttack),
                new KnockbackCollisionEvent(Self, Other, new Cell(1, 2), KnockbackBlocker.Rooted),
                new CastInterruptedEvent(Self, "fireball"),
                new BuildAppliedEvent(Self, Team.A, new PlayerBuild(9, 9, 9, 9, 9)),
            };
            // Writing all events into one rented writer tests that each event's encoding can sit
            // next to the next one.
            using var writer = WireWriter.Rent(Catalogue);
            foreach (var e in events) SimEventCodec.Write(writer, e);
            var reader = new WireReader(writer.ToArray(), Catalogue);
            // Events are read back in write order. HasMore being false afterwards proves that each
            // Read consumed exactly its own bytes.
            foreach (var e in events) Assert.Equal((object)e, SimEventCodec.Read(reader));
            Assert.False(reader.HasMore);
        }

        [Fact]
        public void LobbyRequestsAndPushes_RoundTrip()
        {
            // Each request sets only the fields its kind uses.
            var requests = new[]
            {
                new LobbyRequest { Kind = LobbyRequestKind.CreateRoom, Name = "Friday", IsPublic = true },
                new LobbyRequest { Kind = LobbyRequestKind.JoinRoom, Code = "K7Q2", AsSpectator = true },
                new LobbyRequest { Kind = LobbyRequestKind.OwnerSettings, Map = RoomMap.RuinedTown, IsPublic = false, PrepSeconds = 30 },
                new LobbyRequest { Kind = LobbyRequestKind.MatchAccept, CandidateId = 77 },
                new LobbyRequest { Kind = LobbyRequestKind.Heartbeat },
            };
            foreach (var r in requests)
            {
                var back = LobbyCodec.DecodeRequest(LobbyCodec.EncodeRequest(r));
                // All eight fields are compared for every kind, so the fields a request leaves
                // unset must also decode to the same default values.
                Assert.Equal((r.Kind, r.Name, r.Code, r.IsPublic, r.AsSpectator, r.Map, r.PrepSeconds, r.CandidateId),
                    (back.Kind, back.Name, back.Code, back.IsPublic, back.AsSpectator, back.Map, back.PrepSeconds, back.CandidateId));
            }

            // Lobby messages are encoded without the catalogue.
            var welcome = Push(LobbyCodec.EncodeWelcome(31, "Ana"));
            Assert.Equal((LobbyPushKind.Welcome, 31, "Ana"), (welcome.Kind, welcome.PlayerId, welcome.Nickname));
            // TeamA has five slots, of which only the first is filled, and TeamB is never set.
            var state = Push(LobbyCodec.EncodeRoomState(new RoomStateData
            {
                Code = "K7Q2", Name = "Friday", OwnerPlayerId = 31, Map = RoomMap.CrownfallIsles,
                TeamA = new[] { new RoomMember(31, "Ana", "mage", sex: CharacterSex.Female), null, null, null, null },
                LastResult = null, PickSecondsLeft = 12,
            })).State;
            Assert.Equal(("K7Q2", 31, RoomMap.CrownfallIsles, "mage", CharacterSex.Female, 12), (state.Code, state.OwnerPlayerId, state.Map, state.TeamA[0].ClassId, state.TeamA[0].Sex, state.PickSecondsLeft));
            // TeamB was never assigned, yet the decoded state has a first slot in it, which is
            // null.
            Assert.Null(state.TeamB[0]);
            var found = Push(LobbyCodec.EncodeMatchFound(new MatchFoundData { CandidateId = 77, Humans = 4, Bots = 6, TimeoutSeconds = 15 })).Found;
            Assert.Equal((77, 4, 6, 15), (found.CandidateId, found.Humans, found.Bots, found.TimeoutSeconds));
            Assert.Equal("arena_ruins", Push(LobbyCodec.EncodeMatchStarting("arena_ruins")).ArenaId);
            var error = Push(LobbyCodec.EncodeRoomError(LobbyRequestKind.JoinRoom, LobbyError.RoomFull));
            Assert.Equal((LobbyRequestKind.JoinRoom, LobbyError.RoomFull), (error.ErrorFor, error.Error));
        }

        [Fact]
        public void ChatPingAndAllyVitals_RoundTrip()
        {
            // Chat lines and ping notices are down messages, so they go through Reader with their
            // own type bytes.
            var line = ChatPingCodec.DecodeChatLine(Reader(ChatPingCodec.EncodeChatLine(new ChatLineEntry(5, ChatChannel.Team, "go left"), Catalogue), DownMessageType.ChatLine));
            Assert.Equal((5, ChatChannel.Team, "go left"), (line.SenderPlayerId, line.Channel, line.Text));
            var shown = ChatPingCodec.DecodePingShown(Reader(ChatPingCodec.EncodePingShown(new PingShownEntry(5, PingKind.Attack, new Cell(4, 4), Other), Catalogue), DownMessageType.PingShown));
            Assert.Equal((PingKind.Attack, new Cell(4, 4), (EntityId?)Other), (shown.Kind, shown.Cell, shown.Entity));

            // Sending chat is an up message, so it is decoded by UpMessageCodec and read from its
            // Chat field.
            var chat = UpMessageCodec.Decode(ChatPingCodec.EncodeChatSend(8, ChatChannel.All, "gg", Catalogue), Self, Catalogue).Chat.Value;
            Assert.Equal((ChatChannel.All, "gg"), (chat.Channel, chat.Text));
            // A ping with no entity keeps the null entity through the round trip.
            var ping = UpMessageCodec.Decode(ChatPingCodec.EncodePingSend(8, PingKind.Help, new Cell(1, 9), null, Catalogue), Self, Catalogue).Ping.Value;
            Assert.Equal((PingKind.Help, new Cell(1, 9), (EntityId?)null), (ping.Kind, ping.Cell, ping.Entity));

            // The first ally has 0 HP and is flagged dead. The second entry checks that the list
            // keeps its order.
            var vitals = AllyVitalsCodec.Decode(Reader(AllyVitalsCodec.Encode(new[] { new AllyVitalsEntry(Other, 0, 120, true), new AllyVitalsEntry(Self, 70, 100, false) }, Catalogue), DownMessageType.AllyVitals));
            Assert.Equal((Other, 0, 120, true, 70), (vitals[0].EntityId, vitals[0].Hp, vitals[0].MaxHp, vitals[0].IsDead, vitals[1].Hp));
        }

        /// <summary>
        /// Checks that the leading byte is the expected message type and returns the reader
        /// positioned on the payload that follows.
        /// </summary>
        private static WireReader Reader(byte[] data, DownMessageType type)
        {
            var reader = new WireReader(data, Catalogue);
            Assert.Equal((byte)type, reader.ReadByte());
            return reader;
        }

        /// <summary>
        /// The type byte is consumed by Reader and then passed to TryDecodeSnapshot separately.
        /// </summary>
        private static DecodedSnapshot Decode(byte[] data) => DownMessageCodec.TryDecodeSnapshot(Reader(data, DownMessageType.Snapshot), DownMessageType.Snapshot);

        /// <summary>
        /// Lobby pushes are read without a catalogue and must start with the LobbyPush type byte.
        /// </summary>
        private static LobbyPush Push(byte[] data)
        {
            var reader = new WireReader(data);
            Assert.Equal((byte)DownMessageType.LobbyPush, reader.ReadByte());
            return LobbyCodec.DecodePush(reader);
        }
    }
}
