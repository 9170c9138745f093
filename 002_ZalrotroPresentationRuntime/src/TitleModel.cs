using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    // The title's state. There is no scene transition in this model at all.
    public sealed class TitleModel
    {
        public TitlePhase Phase { get; private set; }
        public string Nickname = "";
        public string TestCode = "";
        public bool AccountMode;
        public string Message { get; private set; }
        public string DownloadUrl { get; private set; } = "";
        public bool TriedConnect { get; private set; }

        // Button availability. After a rejection the Connect button stays on:
        // pressing it is how one tries again. The two-field test rule applies
        // to test login only.
        public bool CanPressConnect => Phase != TitlePhase.Connecting
                                    && Phase != TitlePhase.Connected
                                    && Phase != TitlePhase.UpdateNeeded
                                    && (AccountMode || TitleFieldRules.CanConnect(Nickname, TestCode));

        public static bool IsFirstRun(string savedNickname, string savedTestCode)
            => string.IsNullOrWhiteSpace(savedNickname) || string.IsNullOrWhiteSpace(savedTestCode);

        public bool BeginConnect()
        {
            // Set even when refused, so the view can show field errors after the first press.
            TriedConnect = true;
            // Refused while connecting, connected or awaiting an update, so one press starts one
            // handshake.
            if (!CanPressConnect) return false;
            Phase = TitlePhase.Connecting;
            Message = Loc.T("title.connecting");
            return true;
        }

        public void OnRejected(HelloRejectReason reason, string downloadUrl)
        {
            if (RejectMessages.NeedsUpdate(reason))
            {
                Phase = TitlePhase.UpdateNeeded;
                // A null link is stored as "" so the view never reads null.
                DownloadUrl = downloadUrl ?? "";
            }
            else
            {
                Phase = TitlePhase.Rejected;
            }
            Message = RejectMessages.Text(reason);
        }

        public void OnUnreachable()
        {
            Phase = TitlePhase.Rejected;
            Message = RejectMessages.Unreachable();
        }

        public void OnDisconnected(string message)
        {
            Phase = TitlePhase.Rejected;
            // A null message falls back to the generic disconnected text.
            Message = message ?? RejectMessages.Disconnected();
        }

        // The operator backed out while the handshake was still in flight:
        // nothing went wrong, so this is not a rejection — the title goes back
        // to waiting.
        public void OnConnectAbandoned()
        {
            Phase = TitlePhase.Idle;
            Message = null;
        }

        public void OnWelcomed()
        {
            Phase = TitlePhase.Connected;
            Message = null;
        }

        public void OnEdited()
        {
            // Only failure phases return to Idle; an edit while connecting or connected changes
            // nothing.
            if (Phase == TitlePhase.Rejected || Phase == TitlePhase.UpdateNeeded)
            {
                Phase = TitlePhase.Idle;
                Message = null;
            }
        }
    }
}
