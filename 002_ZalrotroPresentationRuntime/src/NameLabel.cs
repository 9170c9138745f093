using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The ONE place a roster entry becomes a name (PRD §3.3). A bot is marked "[BOT]" — differences between bots and human players are visible.
    /// The nickname was already filtered on the server (Nickname); the client only displays it, never re-filters.
    /// </summary>
    public static class NameLabel
    {
        /// <summary>A plain nickname/bot display (kept for the end-of-match scoreboard, which has no per-viewer block context).</summary>
        public static string Display(string nickname, bool isBot)
        {
            return isBot ? "[" + Loc.T("label.bot") + "] " + nickname : nickname;
        }

        /// <summary>A roster entry's display against this client's block list (PRD §5.3) — the live, in-round name source. A viewer's
        /// OWN block list names just the accounts they wheel-block; a spectator never does (no wheel), so they see every name (PRD §5.4).</summary>
        public static string Display(MatchRosterEntry entry)
        {
            // With no account client the block list is null, so the name comes back unchanged, as
            // for a spectator.
            return Display(entry, AccountRuntime.Client?.Blocks);
        }

        /// <summary>A roster entry's display against an explicit block list (null/empty = a spectator, name unchanged). Shared by the
        /// in-round name lookup and the Hall preview, so the two never disagree on who is blocked.</summary>
        public static string Display(MatchRosterEntry entry, BlockList blocks)
        {
            string name = Display(entry.Nickname, entry.IsBot);
            // Bots never get the blocked mark, even if their id is on the list; the check needs a
            // non-null list and a human entry.
            return blocks != null && !entry.IsBot && blocks.IsBlocked(entry.PublicId)
                ? name + " " + Loc.T("score.blockedMark")
                : name;
        }

        /// <summary>
        /// A room member has no block context here, so only the bot prefix applies.
        /// </summary>
        public static string Display(RoomMember member)
        {
            return Display(member.Nickname, member.IsBot);
        }
    }
}
