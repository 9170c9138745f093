/*
 * Turns match score data into scoreboard states and shows them in a UI Toolkit panel. Live builds
 * an in-match board from a score message. Final builds an end-of-match board from an end message,
 * adding winners, award holders, a banner title and an end reason. Both pass through BuildRows,
 * which orders entries with PvpRank, joins each one to the roster by player id and keeps at most
 * twenty rows. ScoreboardView holds a fixed header row and grows player rows as a bound state
 * needs them. Each row's report and block buttons raise events with the player that row last
 * showed, so ReportEnabled must be set before Bind for the buttons to appear.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Match;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    public static class ScoreboardModel
    {
        /// <summary>
        /// Entries past the twentieth in sorted order get no row at all.
        /// </summary>
        public const int MaxRows = 20;

        public static string KeyLabel(string keyName)
        {
            // A null or empty key name falls back to "Tab"; any other name, such as "F1", is used
            // as given.
            return string.IsNullOrEmpty(keyName) || keyName == "Tab" ? "Tab" : keyName;
        }

        /// <summary>
        /// A null score yields the hidden state. Winners are passed as null and the awards come
        /// from a parameterless MatchAwards, so no row is flagged a winner, and the awards text is
        /// empty. The hint text carries the label of the key that opens the board.
        /// </summary>
        public static ScoreboardState Live(MatchScoreMessage score, IReadOnlyList<MatchRosterEntry> roster, int selfPlayerId, Team? viewerTeam, System.Func<string, string> abbreviationOf, string keyName = null, BlockList blocks = null)
        {
            if (score == null)
                return ScoreboardState.Hidden;

            List<ScoreRow> rows = BuildRows(score.Entries, roster, selfPlayerId, viewerTeam, abbreviationOf, null, new MatchAwards(), blocks);
            return new ScoreboardState(true, false, Loc.T("score.title"), Loc.T("score.hint", ("key", KeyLabel(keyName))), "", rows);
        }

        /// <summary>
        /// A null end message yields the hidden state. The winner ids go into a set so that
        /// BuildRows and BannerTitle can test membership, and the same award ids drive both the row
        /// badges and the awards text.
        /// </summary>
        public static ScoreboardState Final(MatchEndMessage end, IReadOnlyList<MatchRosterEntry> roster, int selfPlayerId, Team? viewerTeam, System.Func<string, string> abbreviationOf, BlockList blocks = null)
        {
            if (end == null)
                return ScoreboardState.Hidden;

            var awards = new MatchAwards(end.TopKillerPlayerId, end.TopSupportPlayerId);
            var winners = new HashSet<int>(end.WinnerPlayerIds);
            List<ScoreRow> rows = BuildRows(end.Scores, roster, selfPlayerId, viewerTeam, abbreviationOf, winners, awards, blocks);

            string title = BannerTitle(end, roster, selfPlayerId, winners);

            string reason;
            // Only KillTarget and LastStanding have their own text; every other reason value,
            // unlisted ones included, gets the timer text.
            switch (end.Reason)
            {
                case MatchEndReason.KillTarget: reason = Loc.T("score.reason.killTarget"); break;
                case MatchEndReason.LastStanding: reason = Loc.T("score.reason.lastStanding"); break;
                default: reason = Loc.T("score.reason.timer"); break;
            }

            // With both awards the two texts are joined by three spaces; with neither the string
            // stays empty, and Bind then hides the awards label.
            string awardText = "";
            if (end.TopKillerPlayerId.HasValue)
                awardText = Loc.T("score.mostKills", ("name", NameOf(roster, end.TopKillerPlayerId.Value)));
            if (end.TopSupportPlayerId.HasValue)
                awardText = awardText + (awardText.Length > 0 ? "   " : "") + Loc.T("score.mostSupport", ("name", NameOf(roster, end.TopSupportPlayerId.Value)));

            return new ScoreboardState(true, true, title, reason, awardText, rows);
        }

        /// <summary>
        /// The checks run in this order: with no winners the result is a draw; if the viewer is
        /// among the winners it is a sole or a shared victory; a single other winner is named; and
        /// several other winners are listed together.
        /// </summary>
        private static string BannerTitle(MatchEndMessage end, IReadOnlyList<MatchRosterEntry> roster, int selfPlayerId, HashSet<int> winners)
        {
            if (winners.Count == 0) return Loc.T("score.draw");
            if (winners.Contains(selfPlayerId))
                return winners.Count == 1 ? Loc.T("banner.victory") : Loc.T("score.sharedVictory");
            if (winners.Count == 1)
            {
                // A set has no indexer, so the loop returns its one element on the first pass.
                foreach (int w in winners)
                    return Loc.T("score.playerWins", ("name", NameOf(roster, w)));
            }

            var names = new List<string>();
            // The names are taken from the message's winner list rather than the set, so they
            // appear in the message's order.
            foreach (int id in end.WinnerPlayerIds) names.Add(NameOf(roster, id));
            return Loc.T("score.playersWin", ("names", string.Join(", ", names)));
        }

        private static List<ScoreRow> BuildRows(IReadOnlyList<MatchScoreEntry> entries, IReadOnlyList<MatchRosterEntry> roster, int selfPlayerId, Team? viewerTeam, System.Func<string, string> abbreviationOf, HashSet<int> winners, MatchAwards awards, BlockList blocks)
        {
            // With no block list given, the client account's list is used when one exists;
            // otherwise blocks stays null and no row is marked blocked.
            blocks ??= AccountRuntime.Client?.Blocks;

            var ordered = new List<MatchScoreEntry>();
            // PvpRank.Sort fills the ordered list used for row order. The rank shown for each row
            // is looked up again with RankOf against the unsorted entries.
            PvpRank.Sort(entries, ordered);

            var rows = new List<ScoreRow>(ordered.Count);
            for (int i = 0; i < ordered.Count; i++)
            {
                if (rows.Count >= MaxRows) break;
                MatchScoreEntry entry = ordered[i];
                MatchRosterEntry? info = null;
                // A linear scan finds the first roster entry with the same player id. An entry
                // missing from the roster still gets a row.
                for (int j = 0; j < roster.Count; j++)
                    if (roster[j].PlayerId == entry.PlayerId) { info = roster[j]; break; }

                // With no roster match the row takes the default nickname for the id, an empty
                // class and abbreviation, the Enemy relation, Male sex, no public id, and is never
                // shown as dead.
                string name = info.HasValue ? NameLabel.Display(info.Value, blocks) : NicknameRules.DefaultFor(entry.PlayerId);
                // Bots and players missing from the roster get an empty public id, and Bind hides
                // the report and block buttons for such rows.
                string publicId = info.HasValue && !info.Value.IsBot ? info.Value.PublicId ?? "" : "";
                string abbr = info.HasValue ? abbreviationOf(info.Value.ClassId) : "";
                SideRelation relation = info.HasValue ? SideRelations.Of(info.Value.Team, viewerTeam) : SideRelation.Enemy;

                rows.Add(new ScoreRow(
                    PvpRank.RankOf(entries, entry.PlayerId),
                    entry.PlayerId,
                    name,
                    abbr,
                    entry.Kills,
                    entry.Assists,
                    entry.Deaths,
                    entry.PlayerId == selfPlayerId,
                    winners != null && winners.Contains(entry.PlayerId),
                    awards.TopKillerPlayerId == entry.PlayerId,
                    awards.TopSupportPlayerId == entry.PlayerId,
                    relation,
                    info.HasValue && !info.Value.Alive,
                    info.HasValue ? info.Value.ClassId : "",
                    info.HasValue ? info.Value.Sex : Zalrotro.Server.Net.Protocol.CharacterSex.Male,
                    publicId,
                    blocks != null && blocks.IsBlocked(publicId),
                    info.HasValue ? info.Value.Nickname : null));
            }

            return rows;
        }

        /// <summary>
        /// Returns the display name of the first roster entry with the id, or the default nickname
        /// when none matches. Unlike BuildRows, no block list is passed here.
        /// </summary>
        private static string NameOf(IReadOnlyList<MatchRosterEntry> roster, int playerId)
        {
            for (int i = 0; i < roster.Count; i++)
                if (roster[i].PlayerId == playerId) return NameLabel.Display(roster[i]);
            return NicknameRules.DefaultFor(playerId);
        }
    }

    public sealed class ScoreboardView
    {
        public const string RootName = "scoreboard";

        public VisualElement Root { get; }
        public Label Title { get; }
        public Label Subtitle { get; }
        public Label Awards { get; }
        /// <summary>
        /// Raised with the row's public id and plain name when its report button is clicked.
        /// </summary>
        public event System.Action<string, string> ReportClicked;
        /// <summary>
        /// The third argument is the requested new state: true asks to block a player the row
        /// currently shows as unblocked.
        /// </summary>
        public event System.Action<string, string, bool> BlockClicked;
        /// <summary>
        /// Read on every Bind, so a change takes effect only at the next Bind.
        /// </summary>
        public bool ReportEnabled { get; set; }
        public int RowCount { get { return _rows.Count; } }
        /// <summary>
        /// Indices count player rows only; the header is not in _rows, so index 0 is the first
        /// player. Hidden rows are included, and an index at or past RowCount throws.
        /// </summary>
        public UnityEngine.UIElements.Button ReportButtonAt(int index) { return _rows[index].Report; }
        public UnityEngine.UIElements.Button BlockButtonAt(int index) { return _rows[index].Block; }
        public VisualElement RowAt(int index) { return _rows[index].Root; }
        public string NameAt(int index) { return _rows[index].Name.text; }

        /// <summary>
        /// Holds the header row as its first child, followed by the player rows in the order they
        /// were created.
        /// </summary>
        private readonly VisualElement _table;
        private readonly List<Row> _rows = new List<Row>();

        public ScoreboardView()
        {
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Ignore };
            Root.AddToClassList(RootName);
            var panel = new VisualElement { name = "scoreboard-panel", pickingMode = PickingMode.Ignore };
            panel.AddToClassList("hud-panel");
            panel.AddToClassList("scoreboard-panel");
            Title = Make("sb-title", "font-title");
            Subtitle = Make("sb-subtitle", "font-body");
            _table = new VisualElement { name = "sb-table", pickingMode = PickingMode.Ignore };
            _table.AddToClassList("sb-table");
            // The header's Row object is discarded, so the header is never listed in _rows or
            // touched by Bind.
            _table.Add(MakeRow(true, out _)); // header row
            Awards = Make("sb-awards", "font-body");
            panel.Add(UiPanelDecor.Header(Title));
            panel.Add(Subtitle);
            panel.Add(_table);
            panel.Add(Awards);
            Root.Add(panel);
            Root.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Shows the board for a visible state, hides it otherwise. Player rows are added on demand
        /// and never removed; rows past the state's count are hidden.
        /// </summary>
        public void Bind(ScoreboardState state)
        {
            // When the state is hidden the method returns here, and the rows keep their previous
            // content for the next time the board is shown.
            Root.style.display = state.Visible ? DisplayStyle.Flex : DisplayStyle.None;
            if (!state.Visible) return;
            Root.EnableInClassList("sb-final", state.Final);
            Set(Title, state.Title ?? "");
            Set(Subtitle, state.Subtitle ?? "");
            Set(Awards, state.AwardsText ?? "");
            Awards.style.display = string.IsNullOrEmpty(state.AwardsText) ? DisplayStyle.None : DisplayStyle.Flex;

            while (_rows.Count < state.Rows.Count)
            {
                _table.Add(MakeRow(false, out Row row));
                // The buttons read the row's last bound public id, name and blocked state, so one
                // pair of buttons serves every player the row shows.
                row.Report = ActionButton(row.Root, "sb-report", Loc.T("room.report"), Loc.T("room.reportTip"),
                    () => ReportClicked?.Invoke(row.PublicId, row.PlainName));
                row.Block = ActionButton(row.Root, "sb-block", Loc.T("room.block"), Loc.T("room.blockTip"),
                    () => BlockClicked?.Invoke(row.PublicId, row.PlainName, !row.IsBlocked));
                _rows.Add(row);
            }

            // A row past the state's count is only hidden; it keeps its last public id and texts
            // until a later state uses it again.
            for (int i = 0; i < _rows.Count; i++)
            {
                Row r = _rows[i];
                bool used = i < state.Rows.Count;
                r.Root.style.display = used ? DisplayStyle.Flex : DisplayStyle.None;
                if (!used) continue;
                ScoreRow data = state.Rows[i];
                // These values are stored on the row so its buttons' click handlers read the
                // player shown at click time.
                r.PublicId = data.PublicId;
                r.PlainName = data.PlainName;
                r.IsBlocked = data.IsBlocked;
                // Invariant culture keeps the digits the same whatever the current locale.
                Set(r.Rank, data.Rank.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Set(r.Name, data.Nickname ?? "");
                Set(r.Class, data.ClassAbbreviation ?? "");
                Set(r.Kills, data.Kills.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Set(r.Assists, data.Assists.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Set(r.Deaths, data.Deaths.ToString(System.Globalization.CultureInfo.InvariantCulture));
                ClassPortraits.Apply(r.Portrait, data.ClassId, data.Sex);
                r.Root.EnableInClassList("sb-self", data.IsSelf);
                r.Root.EnableInClassList("sb-dead", data.Dead);
                r.Root.EnableInClassList("sb-winner", data.IsWinner);
                // TeamA counts as ally and TeamB as enemy. Any other relation value clears both
                // classes.
                r.Root.EnableInClassList("rel-ally", data.Relation == SideRelation.Ally || data.Relation == SideRelation.TeamA);
                r.Root.EnableInClassList("rel-enemy", data.Relation == SideRelation.Enemy || data.Relation == SideRelation.TeamB);
                r.Badge.EnableInClassList("sb-top-killer", data.TopKiller);
                r.Badge.EnableInClassList("sb-top-support", data.TopSupport);

                // Report and block are offered for other signed-in players only: never on the
                // viewer's own row, and not for bots (no public id).
                bool actions = ReportEnabled && !data.IsSelf && data.PublicId.Length > 0;
                r.Report.style.display = actions ? DisplayStyle.Flex : DisplayStyle.None;
                r.Block.style.display = actions ? DisplayStyle.Flex : DisplayStyle.None;
                // The block button's text and tooltip switch to unblock for blocked players,
                // matching the negated flag that BlockClicked sends.
                Set(r.Block, data.IsBlocked ? Loc.T("room.unblock") : Loc.T("room.block"));
                r.Block.tooltip = data.IsBlocked ? Loc.T("room.unblockTip") : Loc.T("room.blockTip");
            }
        }

        /// <summary>
        /// Both kinds of row have the same cell sequence, so the columns line up. The header gets
        /// column titles from Loc.T and player rows start with empty text. Portrait stays null on
        /// the header row, because its spacer is not stored on the Row.
        /// </summary>
        private static VisualElement MakeRow(bool header, out Row row)
        {
            row = new Row { Root = new VisualElement { name = header ? "sb-head" : "sb-row", pickingMode = PickingMode.Ignore } };
            row.Root.AddToClassList("sb-row");
            if (header) row.Root.AddToClassList("sb-head");
            row.Rank = Cell(row.Root, "sb-rank", header ? "#" : "");
            row.Name = Cell(row.Root, "sb-name", header ? Loc.T("score.col.player") : "");
            // Player rows carry a small portrait slot between Name and Class. The header
            // row reserves the same gap so the header still lines up with players.
            if (!header)
            {
                row.Portrait = new VisualElement { pickingMode = PickingMode.Ignore };
                row.Portrait.AddToClassList("sb-portrait");
                row.Root.Add(row.Portrait);
            }
            else
            {
                var spacer = new VisualElement { pickingMode = PickingMode.Ignore };
                spacer.AddToClassList("sb-portrait");
                row.Root.Add(spacer);
            }
            row.Class = Cell(row.Root, "sb-class", header ? Loc.T("score.col.class") : "");
            row.Kills = Cell(row.Root, "sb-k", header ? Loc.T("score.col.k") : "");
            row.Assists = Cell(row.Root, "sb-a", header ? Loc.T("score.col.a") : "");
            row.Deaths = Cell(row.Root, "sb-d", header ? Loc.T("score.col.d") : "");
            // The badge cell has no text; Bind marks it only through the top-killer and
            // top-support classes.
            row.Badge = Cell(row.Root, "sb-badge", "");
            return row.Root;
        }

        private static Label Cell(VisualElement parent, string cls, string text)
        {
            var l = new Label(text) { pickingMode = PickingMode.Ignore };
            l.enableRichText = false;
            l.AddToClassList("sb-cell");
            l.AddToClassList(cls);
            l.AddToClassList("font-body");
            parent.Add(l);
            return l;
        }

        /// <summary>
        /// Both overloads assign text only when it differs from the current text.
        /// </summary>
        private static void Set(Label l, string text) { if (l.text != text) l.text = text; }
        private static void Set(UnityEngine.UIElements.Button b, string text) { if (b.text != text) b.text = text; }

        /// <summary>
        /// Buttons start hidden; Bind decides per row whether to show them.
        /// </summary>
        private static UnityEngine.UIElements.Button ActionButton(VisualElement parent, string name, string text, string tooltip, Action onClick)
        {
            var b = new UnityEngine.UIElements.Button(onClick) { name = name, text = text, tooltip = tooltip };
            b.enableRichText = false;
            b.AddToClassList(name);
            b.AddToClassList("font-body");
            b.style.display = DisplayStyle.None;
            parent.Add(b);
            return b;
        }

        private static Label Make(string name, string font)
        {
            var l = new Label { name = name, pickingMode = PickingMode.Ignore };
            l.enableRichText = false;
            l.AddToClassList(name);
            l.AddToClassList(font);
            return l;
        }

        /// <summary>
        /// Mutable per-row data: the cell references used by Bind and the player identity that the
        /// row's button handlers read when clicked.
        /// </summary>
        private sealed class Row
        {
            public VisualElement Root;
            public Label Rank, Name, Class, Kills, Assists, Deaths, Badge;
            public VisualElement Portrait;
            public UnityEngine.UIElements.Button Report;
            public UnityEngine.UIElements.Button Block;
            public bool IsBlocked;
            public string PublicId = "";
            public string PlainName = "";
        }
    }
}
