/*
 * Builds the localized texts and the complete view state of the matchmaking and party page from
 * queue, match-found and party status data. MatchmakingText turns that data into strings and pip
 * arrays. MatchmakingState.Compute calls those helpers and fills a new state object with flags,
 * texts and exactly five or more seat cells, each built by Seat. Nothing is shared between calls,
 * because each Compute returns a fresh instance.
 */
using System;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Anzeigetexte des Matchmaking-Menüs. Locale-Keys mm.*.</summary>
    public static class MatchmakingText
    {
        public const int MatchSeats = 10;

        /// <summary>
        /// The match is labelled rated only when no bots fill seats, so 8 humans and 2 bots read as
        /// unrated.
        /// </summary>
        public static string Composition(int humans, int bots) =>
            Loc.T("mm.composition", ("humans", humans), ("bots", bots), ("rated", Loc.T(bots == 0 ? "mm.rated" : "mm.unrated")));

        public static string Counts(QueueStatusData q) =>
            q == null ? "" : Loc.T("mm.counts", ("online", q.Online), ("searching", q.Searching));

        public static string Status(QueueStatusData q)
        {
            // A missing queue status shows no status text.
            if (q == null) return "";
            switch (q.State)
            {
                case QueueState.Searching: return Loc.T("mm.status.searching", ("found", q.HumansFound));
                case QueueState.FillingWithBots: return Loc.T("mm.status.filling");
                case QueueState.ServerFull: return Loc.T("mm.status.full");
                // Idle and any other unlisted state also yield an empty string.
                default: return "";
            }
        }

        /// <summary>
        /// Minutes are not padded and seconds are padded to two digits, so 125 seconds gives
        /// "2:05".
        /// </summary>
        public static string Timer(int seconds) => (seconds / 60) + ":" + (seconds % 60).ToString("00");

        public static bool[] SearchPips(QueueStatusData q)
        {
            // With HumansFound 3, the first three of the ten pips are true. A null queue leaves
            // all pips false, and counts above ten simply fill every pip.
            var pips = new bool[MatchSeats];
            for (var i = 0; i < MatchSeats; i++)
                pips[i] = q != null && i < q.HumansFound;
            return pips;
        }

        /// <summary>0 = angenommen, 1 = offen, 2 = Bot-Seite.</summary>
        public static int[] FoundPips(MatchFoundData f)
        {
            // The array holds one entry per seat, humans first. With Humans 4, Bots 6 and Accepted
            // 2, the result is 0,0,1,1 followed by six 2s. f must not be null.
            var pips = new int[f.Humans + f.Bots];
            for (var i = 0; i < pips.Length; i++)
                pips[i] = i >= f.Humans ? 2 : (i < f.Accepted ? 0 : 1);
            return pips;
        }

        public static string AcceptLine(MatchFoundData f) =>
            Loc.T("mm.popup.accepted", ("a", f.Accepted), ("h", f.Humans), ("b", f.Bots));

        public static string AcceptRule(MatchFoundData f) =>
            Loc.T("mm.popup.rule", ("h", f.Humans));
    }

    /// <summary>Eine Party-Sitzzelle der Play-Seite (5 Seiten).</summary>
    public sealed class PlaySeat
    {
        public bool Empty;
        public int PlayerId;
        public string Name = "";
        public bool IsSelf, IsLeader;
        public string ClassId = "";
        public CharacterSex Sex;
        public string LastPlayedText = "";
        public string Initials = "";
        public bool CanKick;
    }

    /// <summary>Reiner Zustand der Matchmaking-/Play-Seite (Party-Verwaltung + Matchmaking).
    /// Kein MonoBehaviour, keine Assets, kein Netzwerk.</summary>
    public sealed class MatchmakingState
    {
        public const int SeatCount = 5;

        public bool Connected, Searching, HasParty, IsLeader;
        public string StatusText = "", CountsText = "", PartyCode = "", FindText = "";
        public string Subtitle = "", PartyHint = "", JoinHint = "";
        public bool FindEnabled, PlayNowVisible, JoinPartyEnabled, LeavePartyVisible;
        public int PartySize = 1;
        public bool[] Pips = new bool[MatchmakingText.MatchSeats];
        public System.Collections.Generic.List<PlaySeat> Seats = new System.Collections.Generic.List<PlaySeat>();

        /// <summary>Berechnet den Zustand aus QueueStatus/PartyStatus + Serverzustand.
        /// Ohne Party zeigt die Seite nur den eigenen Spieler als einzige belegte Sitzzelle,
        /// die übrigen Zellen bleiben leer.</summary>
        public static MatchmakingState Compute(
            QueueStatusData queue, QueuePartyData party, int selfPlayerId, bool connected = true,
            string selfNickname = "", string selfClassId = "", CharacterSex selfSex = CharacterSex.Male)
        {
            var s = new MatchmakingState();
            s.Connected = connected;
            // Every non-Idle state counts as searching, including FillingWithBots and ServerFull.
            s.Searching = queue != null && queue.State != QueueState.Idle;
            // A party whose code is empty is treated as no party, and Code is read without a null
            // check.
            s.HasParty = party != null && party.Code.Length > 0;
            // Without a party, the player counts as their own leader, so leader-only controls stay
            // available.
            s.IsLeader = !s.HasParty || party.LeaderPlayerId == selfPlayerId;
            s.StatusText = MatchmakingText.Status(queue);
            s.CountsText = MatchmakingText.Counts(queue);
            s.Pips = MatchmakingText.SearchPips(queue);
            s.FindEnabled = connected && s.IsLeader && !s.Searching;
            // Play Now is hidden once the queue is filling with bots or the server is full.
            s.PlayNowVisible = connected && s.IsLeader && (queue == null || queue.State == QueueState.Idle || queue.State == QueueState.Searching);
            s.JoinPartyEnabled = connected && !s.HasParty && !s.Searching;
            s.LeavePartyVisible = s.HasParty;
            s.JoinHint = s.HasParty ? Loc.T("mm.party.joinBlocked") : "";
            s.PartySize = s.HasParty ? party.Members.Count : 1;

            var leaderName = "";
            if (s.HasParty)
            {
                s.PartyCode = party.Code;
                foreach (var m in party.Members)
                {
                    // If the leader id matches no member, leaderName stays empty in the wait text.
                    if (m.PlayerId == party.LeaderPlayerId) leaderName = m.Nickname;
                    // Kicking is offered only to the viewing leader while the party is unlocked
                    // and not searching, and never on the player's own seat.
                    s.Seats.Add(Seat(m.PlayerId, m.Nickname, m.LastClassId, m.LastSex,
                        m.PlayerId == selfPlayerId, m.PlayerId == party.LeaderPlayerId,
                        s.IsLeader && !party.Locked && !s.Searching && m.PlayerId != selfPlayerId));
                }
            }
            else
                s.Seats.Add(Seat(selfPlayerId, selfNickname, selfClassId, selfSex, true, true, false));
            while (s.Seats.Count < SeatCount) s.Seats.Add(new PlaySeat { Empty = true });

            s.PartyHint = s.IsLeader ? "" : Loc.T("mm.party.waitLeader");
            s.FindText = s.IsLeader ? Loc.T("mm.play.find") : Loc.T("mm.play.waitFor", ("leader", leaderName.ToUpperInvariant()));
            // A party of one still counts as solo.
            s.Subtitle = s.PartySize <= 1
                ? Loc.T("mm.play.subSolo")
                : Loc.T("mm.play.subParty", ("n", s.PartySize), ("max", SeatCount));
            return s;
        }

        private static PlaySeat Seat(int id, string name, string classId, CharacterSex sex, bool self, bool leader, bool canKick) => new PlaySeat
        {
            PlayerId = id, Name = name, IsSelf = self, IsLeader = leader,
            ClassId = classId, Sex = sex, CanKick = canKick,
            LastPlayedText = string.IsNullOrEmpty(classId) ? "" : Loc.T("mm.play.lastPlayed", ("class", Loc.TDyn("class." + classId))),
            Initials = Initials(name),
        };

        public static string Initials(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "?";
            var t = name.Trim();
            // The trimmed name is cut to at most two characters, so "  anna " gives "AN" and "x"
            // gives "X".
            return t.Substring(0, Math.Min(2, t.Length)).ToUpperInvariant();
        }
    }
}
