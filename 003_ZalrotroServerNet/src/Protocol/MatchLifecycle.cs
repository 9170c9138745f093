using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Match;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>One roster line: who is in the match, which team, who has dropped off.</summary>
    public readonly struct MatchRosterEntry
    {
        public readonly int PlayerId;
        public readonly EntityId EntityId;
        public readonly string Nickname;
        public readonly Team Team;
        public readonly string ClassId;
        public readonly bool Alive;
        public readonly bool Connected;
        /// <summary>The character's sex.</summary>
        public readonly CharacterSex Sex;

        /// <summary>True for an AI-captain-controlled slot; false for a human.</summary>
        public readonly bool IsBot;

        /// <summary>Client-reported settings identity, or an empty wire string when it has not been reported.</summary>
        public readonly string PublicId;

        /// <summary>The equipped skin ids; empty when none.</summary>
        public readonly ushort[] Skins;

        /// <summary>
        /// Defaults let callers built before sex, bot, public id and skins existed keep compiling.
        /// A null publicId or skins argument becomes an empty value, so readers never see null in
        /// those fields.
        /// </summary>
        public MatchRosterEntry(int playerId, EntityId entityId, string nickname, Team team, string classId, bool alive, bool connected, CharacterSex sex = CharacterSex.Male, bool isBot = false, string publicId = "", ushort[]? skins = null)
        {
            Skins = skins ?? System.Array.Empty<ushort>();
            PublicId = publicId ?? "";
            Sex = sex;
            IsBot = isBot;
            PlayerId = playerId;
            EntityId = entityId;
            Nickname = nickname;
            Team = team;
            ClassId = classId;
            Alive = alive;
            Connected = connected;
        }
    }

    /// <summary>
    /// The match's entrant list, with a nickname behind every entity id. <c>IsBot</c> marks a seat driven by an
    /// AI captain rather than a remote player.
    /// </summary>
    public static class MatchRosterCodec
    {
        /// <summary>Upper bound on roster entries per message.</summary>
        public const int MaxEntries = 64;

        /// <summary>Team values at or above this are rejected on decode.</summary>
        public const int MaxTeamId = 20;

        /// <summary>
        /// Wire layout per entry: player id, entity id, nickname, team, class id, alive, connected,
        /// sex, bot flag, public id, skin count, then the skins. Decode reads in exactly this
        /// order, so a field added here must be added there at the same position.
        /// </summary>
        public static byte[] Encode(IReadOnlyList<MatchRosterEntry> entries, IdCatalogue catalogue)
        {
            // The count goes out as a single byte, so the limit has to be checked before writing.
            // Otherwise 300 entries would be sent with a count byte of 44.
            if (entries.Count > MaxEntries)
            {
                throw new System.ArgumentException(
                    $"MatchRoster: {entries.Count} entries, over the {MaxEntries} limit.", nameof(entries));
            }
            using WireWriter writer = WireWriter.Rent(catalogue ?? throw new System.ArgumentNullException(nameof(catalogue)));
            writer.WriteByte((byte)DownMessageType.MatchRoster);
            writer.WriteByte((byte)entries.Count);
            foreach (MatchRosterEntry entry in entries)
            {
                writer.WriteInt32(entry.PlayerId);
                writer.WriteEntityId(entry.EntityId);
                // A null nickname, class id or public id goes out as an empty string, so after a
                // round trip null comes back as "".
                writer.WriteShortString(entry.Nickname ?? "");
                writer.WriteTeam(entry.Team);
                writer.WriteShortString(entry.ClassId ?? "");
                writer.WriteBool(entry.Alive);
                writer.WriteBool(entry.Connected);
                writer.WriteByte((byte)entry.Sex);
                writer.WriteBool(entry.IsBot);
                writer.WriteShortString(entry.PublicId ?? "");
                ushort[] skins = entry.Skins ?? System.Array.Empty<ushort>();
                // The skin count is one byte, and decode rejects more than 10. A longer skins
                // array therefore produces a roster the receiver throws on.
                writer.WriteByte((byte)skins.Length);
                foreach (ushort id in skins)
                {
                    writer.WriteUInt16(id);
                }
            }
            return writer.ToArray();
        }

        /// <summary>
        /// The packet type byte has already been consumed by the caller; this starts at the entry
        /// count.
        /// </summary>
        public static List<MatchRosterEntry> Decode(WireReader reader)
        {
            byte count = reader.ReadByte();
            // The count is checked before the list is sized, so a hostile count byte cannot force
            // a large allocation or a long read loop.
            WireReader.RequireWithinBudget(count, MaxEntries, "MatchRoster entry count");
            List<MatchRosterEntry> entries = new(count);
            for (int i = 0; i < count; i++)
            {
                int playerId = reader.ReadInt32();
                EntityId entityId = reader.ReadEntityId();
                string nickname = reader.ReadShortString();
                Team team = reader.ReadTeam();
                // Only the team byte range is checked here, not whether the value is a named Team
                // member. Values 0 to 19 pass.
                if ((byte)team >= MaxTeamId)
                {
                    throw new MalformedPacketException($"MatchRoster: unknown team {(byte)team}.");
                }
                string classId = reader.ReadShortString();
                bool alive = reader.ReadBool();
                bool connected = reader.ReadBool();
                byte rawSex = reader.ReadByte();
                // The raw byte is boxed as a byte, so IsDefined compares it against the enum's
                // underlying values. This works only while CharacterSex has a byte-compatible
                // underlying type.
                if (!System.Enum.IsDefined(typeof(CharacterSex), rawSex))
                {
                    throw new MalformedPacketException($"MatchRoster: unknown sex {rawSex}.");
                }
                bool isBot = reader.ReadBool();
                string publicId = reader.ReadShortString();
                byte rawSkinCount = reader.ReadByte();
                WireReader.RequireWithinBudget(rawSkinCount, GamePayload.MaxSkins, "MatchRoster skins");
                ushort[] skins = new ushort[rawSkinCount];
                for (int s = 0; s < skins.Length; s++)
                {
                    skins[s] = reader.ReadUInt16();
                }
                entries.Add(new MatchRosterEntry(playerId, entityId, nickname, team, classId, alive, connected, (CharacterSex)rawSex, isBot, publicId, skins));
            }
            // Leftover bytes mean the sender used a different layout, so the packet is rejected
            // instead of partly trusted.
            if (reader.HasMore)
            {
                throw new MalformedPacketException("MatchRoster: trailing bytes.");
            }
            return entries;
        }
    }

    /// <summary>
    /// One kill-feed line: the victim, who got them if anyone, and how many assisted.
    /// </summary>
    public readonly struct KillFeedEntry
    {
        /// <summary>
        /// Sentinel label for melee kills. It must not collide with any real catalogue skill id.
        /// </summary>
        public const string AttackSkillId = "attack";

        public readonly int VictimPlayerId;
        public readonly int? KillerPlayerId;

        /// <summary>
        /// A skill id the catalogue carries, or <see cref="AttackSkillId"/> for a melee hit — melee has no
        /// catalogue id of its own; we label it rather than pretend it came from a skill.
        /// </summary>
        public readonly string? SkillId;

        public readonly int AssistCount;

        public KillFeedEntry(int victimPlayerId, int? killerPlayerId, string? skillId, int assistCount = 0)
        {
            AssistCount = assistCount;
            VictimPlayerId = victimPlayerId;
            KillerPlayerId = killerPlayerId;
            SkillId = skillId;
        }
    }

    /// <summary>One kill-feed message, one line.</summary>
    public static class KillFeedCodec
    {
        /// <summary>
        /// Layout: victim, a killer presence flag with the killer id when present, a nullable skill
        /// id, and a one-byte assist count.
        /// </summary>
        public static byte[] Encode(in KillFeedEntry entry, IdCatalogue catalogue)
        {
            using WireWriter writer = WireWriter.Rent(catalogue ?? throw new System.ArgumentNullException(nameof(catalogue)));
            writer.WriteByte((byte)DownMessageType.KillFeed);
            writer.WriteInt32(entry.VictimPlayerId);
            writer.WriteBool(entry.KillerPlayerId != null);
            if (entry.KillerPlayerId != null)
            {
                writer.WriteInt32(entry.KillerPlayerId.Value);
            }
            writer.WriteNullableShortString(entry.SkillId);
            // The assist count is clamped to one byte, so 300 assists arrive as 255. A negative
            // count is not clamped and wraps when cast to a byte.
            writer.WriteByte((byte)System.Math.Min(entry.AssistCount, 255));
            return writer.ToArray();
        }

        public static KillFeedEntry Decode(WireReader reader)
        {
            int victim = reader.ReadInt32();
            // Only a true flag is followed by a killer id, mirroring the conditional write in
            // Encode.
            int? killer = reader.ReadBool() ? reader.ReadInt32() : null;
            string? skillId = reader.ReadNullableShortString();
            byte assists = reader.ReadByte();
            if (reader.HasMore)
            {
                throw new MalformedPacketException("KillFeed: trailing bytes.");
            }
            return new KillFeedEntry(victim, killer, skillId, assists);
        }
    }

    /// <summary>One player's tally as it travels.</summary>
    public readonly struct MatchScoreEntry
    {
        public readonly int PlayerId;
        public readonly int Kills;
        public readonly int Assists;
        public readonly int Deaths;

        /// <summary>
        /// The tick this seat's respawn resolves, so a late joiner sees the respawn countdown already computed.
        /// </summary>
        public readonly long RespawnAtTick;

        /// <summary>The tick this seat's post-respawn protection grant expires, <c>0</c> when none is live.</summary>
        public readonly long ProtectedUntilTick;

        /// <summary>
        /// A zero default for both ticks means no respawn or protection is pending. Callers that
        /// only track the tally can leave them out.
        /// </summary>
        public MatchScoreEntry(int playerId, int kills, int assists, int deaths, long respawnAtTick = 0, long protectedUntilTick = 0)
        {
            PlayerId = playerId;
            Kills = kills;
            Assists = assists;
            Deaths = deaths;
            RespawnAtTick = respawnAtTick;
            ProtectedUntilTick = protectedUntilTick;
        }
    }

    /// <summary>The decoded scoreboard.</summary>
    public sealed class MatchScoreMessage
    {
        public MatchMode Mode;
        public IReadOnlyList<MatchScoreEntry> Entries = System.Array.Empty<MatchScoreEntry>();
    }

    /// <summary>
    /// The scoreboard: the match mode and one tally per player.
    /// </summary>
    public static class MatchScoreCodec
    {
        /// <summary>One entry per player in the match, at the bound the roster uses.</summary>
        public const int MaxEntries = 64;

        /// <summary>
        /// Layout: mode byte, count byte, then six integers per entry. The two ticks are 64-bit and
        /// go out as zigzag varints when the writer has a catalogue.
        /// </summary>
        public static byte[] Encode(MatchMode mode, IReadOnlyList<MatchScoreEntry> entries, IdCatalogue catalogue)
        {
            if (entries.Count > MaxEntries)
            {
                throw new System.ArgumentException(
                    $"MatchScore: {entries.Count} entries, over the {MaxEntries} limit.", nameof(entries));
            }
            using WireWriter writer = WireWriter.Rent(catalogue ?? throw new System.ArgumentNullException(nameof(catalogue)));
            writer.WriteByte((byte)DownMessageType.MatchScore);
            writer.WriteByte((byte)mode);
            writer.WriteByte((byte)entries.Count);
            foreach (MatchScoreEntry entry in entries)
            {
                writer.WriteInt32(entry.PlayerId);
                writer.WriteInt32(entry.Kills);
                writer.WriteInt32(entry.Assists);
                writer.WriteInt32(entry.Deaths);
                writer.WriteInt64(entry.RespawnAtTick);
                writer.WriteInt64(entry.ProtectedUntilTick);
            }
            return writer.ToArray();
        }

        public static MatchScoreMessage Decode(WireReader reader)
        {
            MatchMode mode = ReadMode(reader, "MatchScore");
            byte count = reader.ReadByte();
            WireReader.RequireWithinBudget(count, MaxEntries, "MatchScore entry count");
            List<MatchScoreEntry> entries = new(count);
            for (int i = 0; i < count; i++)
            {
                // Arguments are evaluated left to right, which matches the write order: id, kills,
                // assists, deaths, respawn tick, protection tick.
                entries.Add(new MatchScoreEntry(
                    reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
                    reader.ReadInt64(), reader.ReadInt64()));
            }
            if (reader.HasMore)
            {
                throw new MalformedPacketException("MatchScore: trailing bytes.");
            }
            return new MatchScoreMessage { Mode = mode, Entries = entries };
        }

        /// <summary>The one mode decoder MatchScore and MatchEnd share.</summary>
        internal static MatchMode ReadMode(WireReader reader, string where)
        {
            byte raw = reader.ReadByte();
            // Assumes MatchMode values run contiguously from 0 up to FreeForAll. FreeForAll must
            // stay the highest value, or any mode added after it is rejected.
            if (raw > (byte)MatchMode.FreeForAll)
            {
                throw new MalformedPacketException($"{where}: unknown mode {raw}.");
            }
            return (MatchMode)raw;
        }
    }

    /// <summary>
    /// The two personal records a match names — most kills, most assists.
    ///
    /// <para>Best is primary count, then secondary, then FEWEST deaths, then the SMALLEST player id. Every
    /// tiebreak is total and stable, so the same table always crowns the same player.</para>
    /// </summary>
    public readonly struct MatchAwards
    {
        public readonly int? TopKillerPlayerId;
        public readonly int? TopSupportPlayerId;

        public MatchAwards(int? topKillerPlayerId, int? topSupportPlayerId)
        {
            TopKillerPlayerId = topKillerPlayerId;
            TopSupportPlayerId = topSupportPlayerId;
        }

        /// <summary>
        /// A player needs at least one kill, or one assist, to win that award. With no qualifying
        /// entries, or an empty list, the award is null.
        /// </summary>
        public static MatchAwards Compute(IReadOnlyList<MatchScoreEntry> entries)
        {
            int? topKiller = null;
            int? topSupport = null;
            // The default entries are never compared, because the first qualifying entry is taken
            // while the matching id is still null.
            MatchScoreEntry bestKill = default;
            MatchScoreEntry bestAssist = default;
            foreach (MatchScoreEntry entry in entries)
            {
                // For kills the tiebreak order is kills, then assists, then fewer deaths, then
                // lower id. For example, 5/2/3 for id 7 beats 5/2/4 for id 2.
                if (entry.Kills > 0 && (topKiller == null || Better(entry.Kills, entry.Assists, entry.Deaths, entry.PlayerId, bestKill.Kills, bestKill.Assists, bestKill.Deaths, bestKill.PlayerId)))
                {
                    topKiller = entry.PlayerId;
                    bestKill = entry;
                }
                // The primary and secondary arguments are swapped here, so support ranks by
                // assists first and then by kills.
                if (entry.Assists > 0 && (topSupport == null || Better(entry.Assists, entry.Kills, entry.Deaths, entry.PlayerId, bestAssist.Assists, bestAssist.Kills, bestAssist.Deaths, bestAssist.PlayerId)))
                {
                    topSupport = entry.PlayerId;
                    bestAssist = entry;
                }
            }
            return new MatchAwards(topKiller, topSupport);
        }

        /// <summary>
        /// Returns true only when the candidate strictly outranks the current best. Equal ids
        /// return false, so a duplicate entry for the same player does not displace the first one.
        /// </summary>
        private static bool Better(int primary, int secondary, int deaths, int id,
            int bestPrimary, int bestSecondary, int bestDeaths, int bestId)
        {
            if (primary != bestPrimary)
            {
                return primary > bestPrimary;
            }
            if (secondary != bestSecondary)
            {
                return secondary > bestSecondary;
            }
            if (deaths != bestDeaths)
            {
                return deaths < bestDeaths;
            }
            return id < bestId;
        }
    }

    /// <summary>
    /// The decoded match finish.
    /// </summary>
    public sealed class MatchEndMessage
    {
        public MatchMode Mode;
        public MatchEndReason Reason;
        public Team WinnerTeam;
        public IReadOnlyList<int> WinnerPlayerIds = System.Array.Empty<int>();
        public int? TopKillerPlayerId;
        public int? TopSupportPlayerId;

        /// <summary>Bounded at 20 — MaxTeamId's own ceiling, not a new invention.</summary>
        public IReadOnlyList<Team> EliminationOrder = System.Array.Empty<Team>();

        /// <summary>The FINAL standings, not a growing log — see <see cref="MatchEndCodec.Encode"/>.</summary>
        public IReadOnlyList<MatchScoreEntry> Scores = System.Array.Empty<MatchScoreEntry>();
    }

    /// <summary>
    /// Match settlement: the mode, why it ended, which team won and its winning players, the kill and support
    /// awards, the elimination order and the final scoreboard.
    /// </summary>
    public static class MatchEndCodec
    {
        /// <summary>Matches the roster and score bounds.</summary>
        public const int MaxWinners = 64;

        /// <summary>
        /// Unlike MatchScore, the scores written here are only the four tallies. The respawn and
        /// protection ticks are dropped, and decoding sets them to 0.
        /// </summary>
        public static byte[] Encode(MatchEndMessage m, IdCatalogue catalogue)
        {
            // Every list count is written as one byte. Winners and scores are capped at 64 and
            // elimination entries at MaxTeamId, which matches the checks in Decode.
            if (m.WinnerPlayerIds.Count > MaxWinners || m.Scores.Count > MaxWinners || m.EliminationOrder.Count > MatchRosterCodec.MaxTeamId)
            {
                throw new System.ArgumentException("MatchEnd: a list is over its limit.", nameof(m));
            }
            using WireWriter writer = WireWriter.Rent(catalogue ?? throw new System.ArgumentNullException(nameof(catalogue)));
            writer.WriteByte((byte)DownMessageType.MatchEnd);
            writer.WriteByte((byte)m.Mode);
            writer.WriteByte((byte)m.Reason);
            writer.WriteTeam(m.WinnerTeam);
            writer.WriteByte((byte)m.WinnerPlayerIds.Count);
            foreach (int id in m.WinnerPlayerIds)
            {
                writer.WriteInt32(id);
            }
            // Each award is written as a presence flag followed by the id only when present, so
            // null round-trips as null.
            writer.WriteBool(m.TopKillerPlayerId != null);
            if (m.TopKillerPlayerId != null)
            {
                writer.WriteInt32(m.TopKillerPlayerId.Value);
            }
            writer.WriteBool(m.TopSupportPlayerId != null);
            if (m.TopSupportPlayerId != null)
            {
                writer.WriteInt32(m.TopSupportPlayerId.Value);
            }
            writer.WriteByte((byte)m.EliminationOrder.Count);
            foreach (Team team in m.EliminationOrder)
            {
                writer.WriteTeam(team);
            }
            writer.WriteByte((byte)m.Scores.Count);
            foreach (MatchScoreEntry entry in m.Scores)
            {
                writer.WriteInt32(entry.PlayerId);
                writer.WriteInt32(entry.Kills);
                writer.WriteInt32(entry.Assists);
                writer.WriteInt32(entry.Deaths);
            }
            return writer.ToArray();
        }

        /// <summary>
        /// Reads fields in the exact order Encode writes them, with each count checked against its
        /// limit before anything is allocated.
        /// </summary>
        public static MatchEndMessage Decode(WireReader reader)
        {
            MatchEndMessage m = new()
            {
                Mode = MatchScoreCodec.ReadMode(reader, "MatchEnd"),
            };
            byte rawReason = reader.ReadByte();
            // Assumes MatchEndReason runs from 0 to LastStanding with LastStanding as its highest value.
            if (rawReason > (byte)MatchEndReason.LastStanding)
            {
                throw new MalformedPacketException($"MatchEnd: unknown reason {rawReason}.");
            }
            m.Reason = (MatchEndReason)rawReason;
            m.WinnerTeam = reader.ReadTeam();
            if ((byte)m.WinnerTeam >= MatchRosterCodec.MaxTeamId)
            {
                throw new MalformedPacketException($"MatchEnd: unknown team {(byte)m.WinnerTeam}.");
            }
            byte count = reader.ReadByte();
            WireReader.RequireWithinBudget(count, MaxWinners, "MatchEnd winner count");
            List<int> winners = new(count);
            for (int i = 0; i < count; i++)
            {
                winners.Add(reader.ReadInt32());
            }
            m.WinnerPlayerIds = winners;
            m.TopKillerPlayerId = reader.ReadBool() ? reader.ReadInt32() : null;
            m.TopSupportPlayerId = reader.ReadBool() ? reader.ReadInt32() : null;
            byte eliminations = reader.ReadByte();
            WireReader.RequireWithinBudget(eliminations, MatchRosterCodec.MaxTeamId, "MatchEnd elimination count");
            List<Team> order = new(eliminations);
            for (int i = 0; i < eliminations; i++)
            {
                Team team = reader.ReadTeam();
                if ((byte)team >= MatchRosterCodec.MaxTeamId)
                {
                    throw new MalformedPacketException($"MatchEnd: unknown team {(byte)team}.");
                }
                order.Add(team);
            }
            m.EliminationOrder = order;
            byte scored = reader.ReadByte();
            WireReader.RequireWithinBudget(scored, MaxWinners, "MatchEnd score count");
            List<MatchScoreEntry> scores = new(scored);
            for (int i = 0; i < scored; i++)
            {
                // The respawn and protection ticks are not on the wire for MatchEnd, so they take
                // their default of 0.
                scores.Add(new MatchScoreEntry(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()));
            }
            m.Scores = scores;
            if (reader.HasMore)
            {
                throw new MalformedPacketException("MatchEnd: trailing bytes.");
            }
            return m;
        }
    }

    /// <summary>
    /// Nickname rules — validated ON THE SERVER, never trusted from a client.
    /// </summary>
    public static class NicknameRules
    {
        public const int MinLength = 2;
        public const int MaxLength = 16;

        /// <summary>
        /// Letters, digits, internal space, underscore, hyphen. Whitespace is trimmed first; length is 2 to 16
        /// UTF-16 code units after trimming.
        /// </summary>
        public static bool TryNormalize(string raw, out string nickname)
        {
            // On failure the out value is null, so callers must check the return value before
            // using it.
            nickname = null!;
            if (raw == null)
            {
                return false;
            }
            // Trim removes all Unicode whitespace, not just spaces. The length is measured after
            // trimming, so "  ab  " passes as "ab".
            string trimmed = raw.Trim();
            if (trimmed.Length < MinLength || trimmed.Length > MaxLength)
            {
                return false;
            }
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // Only ASCII space counts as the allowed space. Other space characters are
                // rejected by the category switch.
                if (c is ' ' or '_' or '-')
                {
                    continue;
                }
                switch (char.GetUnicodeCategory(c))
                {
                    case UnicodeCategory.UppercaseLetter:
                    case UnicodeCategory.LowercaseLetter:
                    case UnicodeCategory.TitlecaseLetter:
                    case UnicodeCategory.ModifierLetter:
                    case UnicodeCategory.OtherLetter:
                    case UnicodeCategory.DecimalDigitNumber:
                        break;
                    // A combining mark needs a base character. Rejecting it at the start or after
                    // a space stops marks from stacking on nothing.
                    case UnicodeCategory.NonSpacingMark:
                    case UnicodeCategory.SpacingCombiningMark:
                        // A combining mark may not start the name or follow a space.
                        if (i == 0 || trimmed[i - 1] == ' ')
                        {
                            return false;
                        }
                        break;
                    default:
                        // Control, format, surrogate halves, line/paragraph separators, symbols: none allowed.
                        return false;
                }
            }
            nickname = trimmed;
            return true;
        }

        /// <summary>Canonical uniqueness key — NFKC then invariant lowercase.</summary>
        public static string Key(string nickname)
        {
            // NFKC folds compatibility forms, for example full-width letters, into their plain
            // form before lowercasing, so names that look alike share one key.
            return nickname.Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant();
        }

        /// <summary>Deterministic fallback name for a player id — never the same for two players.</summary>
        public static string DefaultFor(int playerId)
        {
            // "P" followed by the invariant decimal form, for example 42 becomes "P42" and -3
            // becomes "P-3". Distinct ints give distinct strings.
            return "P" + playerId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
