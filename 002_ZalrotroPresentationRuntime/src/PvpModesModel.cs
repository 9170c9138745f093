/*
 * Turns the server's score messages into immutable, pre-localized state structs for the top bar,
 * the respawn overlay and the scoreboard, so views only bind and never compute. The controller
 * calls these static models once per frame, and each returns a sentinel (Hidden or None) with
 * visible flags off and empty strings when there is nothing to show. The respawn model works in
 * ticks and converts remaining ticks to whole seconds using the server tick rate. The
 * protected-entity query maps score entries to roster entities for the shimmer rings.
 */
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation.Match;

namespace Zalrotro.Presentation.Runtime
{
    public readonly struct FfaTopBarState
    {
        /// <summary>
        /// The sentinel keeps every text field non-null, so views can bind it without null checks.
        /// </summary>
        public static readonly FfaTopBarState Hidden =
            new FfaTopBarState(false, false, 0, 0, 0, 0, 0, 0, 0, "", "", "");

        public readonly bool Visible;
        public readonly bool HasSelf;
        public readonly int Kills;
        public readonly int Assists;
        public readonly int Deaths;
        public readonly int Rank;
        public readonly int Players;
        public readonly int LeaderKills;
        public readonly int KillTarget;
        public readonly string KdaText;
        public readonly string RankText;
        public readonly string LeaderText;

        public FfaTopBarState(bool visible, bool hasSelf, int kills, int assists, int deaths, int rank,
            int players, int leaderKills, int killTarget, string kdaText, string rankText, string leaderText)
        {
            Visible = visible;
            HasSelf = hasSelf;
            Kills = kills;
            Assists = assists;
            Deaths = deaths;
            Rank = rank;
            Players = players;
            LeaderKills = leaderKills;
            KillTarget = killTarget;
            KdaText = kdaText;
            RankText = rankText;
            LeaderText = leaderText;
        }
    }

    public static class FfaTopBarModel
    {
        public static FfaTopBarState Compute(MatchScoreMessage score, int selfPlayerId, int killTarget)
        {
            // Only free-for-all shows the bar; every other mode gets the hidden state.
            if (score == null || score.Mode != MatchMode.FreeForAll)
            {
                return FfaTopBarState.Hidden;
            }
            // Starting at 0 means an empty entry list, or one where no one has any kills, reports
            // a leader with 0 kills.
            int leader = 0;
            MatchScoreEntry? self = null;
            foreach (MatchScoreEntry entry in score.Entries)
            {
                if (entry.Kills > leader)
                {
                    leader = entry.Kills;
                }
                if (entry.PlayerId == selfPlayerId)
                {
                    self = entry;
                }
            }
            // Counts every entry, including the viewer's own.
            int players = score.Entries.Count;
            string leaderText = Loc.T("hud.ffa.leader", ("kills", leader), ("target", killTarget));
            // When the viewer has no entry, the bar stays visible with the leader text, but
            // HasSelf is false and the personal stats and texts are empty.
            if (self == null)
            {
                return new FfaTopBarState(true, false, 0, 0, 0, 0, players, leader, killTarget,
                    "", "", leaderText);
            }
            MatchScoreEntry mine = self.Value;
            // Uses PvpRank so that tied players show the same rank here as on the scoreboard.
            int rank = PvpRank.RankOf(score.Entries, selfPlayerId);
            return new FfaTopBarState(true, true, mine.Kills, mine.Assists, mine.Deaths, rank, players,
                leader, killTarget,
                Loc.T("hud.ffa.kda", ("k", mine.Kills), ("a", mine.Assists), ("d", mine.Deaths)),
                Loc.T("hud.ffa.rank", ("rank", rank), ("players", players)),
                leaderText);
        }
    }

    public readonly struct RespawnState
    {
        /// <summary>
        /// The sentinel: neither waiting nor protected, and all text empty.
        /// </summary>
        public static readonly RespawnState None = new RespawnState(false, 0, "", false, 0, "");

        public readonly bool Waiting;
        public readonly int Seconds;
        public readonly string Text;
        public readonly bool Protected;
        public readonly int ProtectedSeconds;
        public readonly string ProtectedText;

        public RespawnState(bool waiting, int seconds, string text, bool isProtected, int protectedSeconds,
            string protectedText)
        {
            Waiting = waiting;
            Seconds = seconds;
            Text = text;
            Protected = isProtected;
            ProtectedSeconds = protectedSeconds;
            ProtectedText = protectedText;
        }
    }

    public static class RespawnOverlayModel
    {
        public static RespawnState Compute(MatchScoreMessage score, int selfPlayerId, long currentTick,
            double tickRateHz)
        {
            // Rejecting a non-positive rate keeps the seconds conversion from dividing by zero.
            if (score == null || score.Mode == MatchMode.Standard || tickRateHz <= 0)
            {
                return RespawnState.None;
            }
            foreach (MatchScoreEntry entry in score.Entries)
            {
                if (entry.PlayerId != selfPlayerId)
                {
                    continue;
                }
                // A RespawnAtTick of 0 means no respawn is pending; otherwise the player waits
                // until the current tick reaches it.
                bool waiting = entry.RespawnAtTick > 0 && currentTick < entry.RespawnAtTick;
                // The conversion rounds up and never goes below 1: at 20 Hz, 30 ticks become 2 s,
                // 1 tick becomes 1 s, and 40 ticks stay 2 s because the tiny epsilon absorbs
                // floating-point error.
                int seconds = waiting ? CeilSeconds(entry.RespawnAtTick - currentTick, tickRateHz) : 0;
                // Protection is reported only when not waiting, so the overlay shows either the
                // countdown or the protection text, never both.
                bool isProtected = !waiting && IsProtected(entry, currentTick);
                int protectedSeconds = isProtected
                    ? CeilSeconds(entry.ProtectedUntilTick - currentTick, tickRateHz)
                    : 0;
                return new RespawnState(
                    waiting,
                    seconds,
                    waiting ? Loc.T("hud.respawn", ("n", seconds)) : "",
                    isProtected,
                    protectedSeconds,
                    isProtected ? Loc.T("hud.protected", ("n", protectedSeconds)) : "");
            }
            // The viewer has no entry in the score, so there is nothing to show.
            return RespawnState.None;
        }

        /// <summary>Spawn protection is live until the entry's ProtectedUntilTick.</summary>
        public static bool IsProtected(in MatchScoreEntry e, long currentTick)
            => e.ProtectedUntilTick > 0 && currentTick < e.ProtectedUntilTick;

        /// <summary>Ceiling-rounds ticks to whole seconds, never below 1.</summary>
        static int CeilSeconds(long ticks, double rate)
            => System.Math.Max(1, (int)System.Math.Ceiling(ticks / rate - 1e-9));

        /// <summary>Fills `output` with the roster entities currently inside
        /// the spawn-protection window; the controller draws shimmer rings on
        /// them.</summary>
        public static void ProtectedEntities(MatchScoreMessage score,
            IReadOnlyList<MatchRosterEntry> roster, long currentTick, List<Zalrotro.Simulation.EntityId> output)
        {
            // The caller's list is cleared first, so it can be reused every frame.
            output.Clear();
            if (score == null)
            {
                return;
            }
            foreach (MatchScoreEntry entry in score.Entries)
            {
                if (!IsProtected(entry, currentTick))
                {
                    continue;
                }
                // An entry can already carry a protection window while its respawn is still
                // pending, and such players get no ring yet.
                if (entry.RespawnAtTick > 0 && currentTick < entry.RespawnAtTick)
                {
                    continue; // still dead: nothing to shimmer yet
                }
                // A linear roster scan; players with no roster entry get no ring, and only the
                // first matching entry is used.
                for (int i = 0; i < roster.Count; i++)
                {
                    if (roster[i].PlayerId == entry.PlayerId)
                    {
                        output.Add(roster[i].EntityId);
                        break;
                    }
                }
            }
        }
    }

    public readonly struct ScoreRow
    {
        public readonly int Rank;
        public readonly int PlayerId;
        public readonly string Nickname;
        public readonly string ClassAbbreviation;
        public readonly int Kills;
        public readonly int Assists;
        public readonly int Deaths;
        public readonly bool IsSelf;
        public readonly bool IsWinner;
        public readonly bool TopKiller;
        public readonly bool TopSupport;
        public readonly SideRelation Relation;
        public readonly bool Dead;
        public readonly string ClassId;
        public readonly CharacterSex Sex;
        public readonly string PublicId;
        public readonly bool IsBlocked;
        public readonly string PlainName;

        public ScoreRow(
            int rank,
            int playerId,
            string nickname,
            string classAbbreviation,
            int kills,
            int assists,
            int deaths,
            bool isSelf,
            bool isWinner,
            bool topKiller,
            bool topSupport,
            SideRelation relation,
            bool dead,
            string classId = "",
            CharacterSex sex = CharacterSex.Male,
            string publicId = "",
            bool isBlocked = false,
            string plainName = null)
        {
            // Optional arguments passed as null become empty strings; PlainName falls back to the
            // nickname and then to an empty string.
            ClassId = classId ?? "";
            Sex = sex;
            PublicId = publicId ?? "";
            IsBlocked = isBlocked;
            PlainName = plainName ?? nickname ?? "";
            Rank = rank;
            PlayerId = playerId;
            Nickname = nickname;
            ClassAbbreviation = classAbbreviation;
            Kills = kills;
            Assists = assists;
            Deaths = deaths;
            IsSelf = isSelf;
            IsWinner = isWinner;
            TopKiller = topKiller;
            TopSupport = topSupport;
            Relation = relation;
            Dead = dead;
        }
    }

    public readonly struct ScoreboardState
    {
        /// <summary>
        /// The empty array means Rows is never null on the hidden sentinel.
        /// </summary>
        public static readonly ScoreboardState Hidden =
            new ScoreboardState(false, false, "", "", "", System.Array.Empty<ScoreRow>());

        public readonly bool Visible;
        public readonly bool Final;
        public readonly string Title;
        public readonly string Subtitle;
        public readonly string AwardsText;
        public readonly IReadOnlyList<ScoreRow> Rows;

        public ScoreboardState(bool visible, bool isFinal, string title, string subtitle, string awardsText,
            IReadOnlyList<ScoreRow> rows)
        {
            Visible = visible;
            Final = isFinal;
            Title = title;
            Subtitle = subtitle;
            AwardsText = awardsText;
            Rows = rows;
        }
    }
}
