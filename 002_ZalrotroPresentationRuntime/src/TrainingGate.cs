/*
 * Decides whether practice mode can be opened and whether its modal should stay open, returning a
 * localized reason whenever the answer is no.
 */
namespace Zalrotro.Presentation.Runtime
{
    public static class TrainingGate
    {
        /// <summary>
        /// Checks run in a fixed priority, so only the first blocking reason is reported: being
        /// offline outranks being in a room, which outranks searching, which outranks being in a
        /// party. For example, inRoom and searching both true yields the room reason. When nothing
        /// blocks, the reason is an empty string.
        /// </summary>
        public static (bool available, string reason) Compute(bool canUseTitleActions, bool lobbyLive,
            bool inRoom, bool inParty, bool searching, bool matchFoundOrStarting)
        {
            if (!canUseTitleActions || !lobbyLive)
                return (false, Loc.T("training.gate.offline"));
            if (inRoom) return (false, Loc.T("training.gate.room"));
            if (searching || matchFoundOrStarting) return (false, Loc.T("training.gate.searching"));
            if (inParty) return (false, Loc.T("training.gate.party"));
            return (true, "");
        }

        /// <summary>
        /// Returns false whenever title actions are unusable, whatever the current screen.
        /// </summary>
        public static bool KeepModal(bool fromLobby, FrontendScreen screen, bool canUseTitleActions)
        {
            if (!canUseTitleActions) return false;
            // The modal stays open only on the screen that practice was opened from: the lobby,
            // otherwise the title.
            return screen == (fromLobby ? FrontendScreen.Lobby : FrontendScreen.Title);
        }
    }
}
