/*
 * Maps the reasons a Hello handshake can be refused to the title screen's lines.
 * TitleModel.OnRejected calls NeedsUpdate to choose between the UpdateNeeded and Rejected phases,
 * then takes its message from Text. Unreachable backs OnUnreachable, and Disconnected is used by
 * OnDisconnected only when no message was passed in.
 */
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    public static class RejectMessages
    {
        // Switches on the real enum — a new reason with no text is a compile
        // break here, not a blank screen at runtime.
        public static string Text(HelloRejectReason reason)
        {
            switch (reason)
            {
                case HelloRejectReason.VersionMismatch: return Loc.T("reject.versionMismatch");
                case HelloRejectReason.DesignHashMismatch: return Loc.T("reject.designMismatch");
                case HelloRejectReason.BadTestCode: return Loc.T("reject.badTestCode");
                case HelloRejectReason.NicknameInvalid: return Loc.T("reject.nicknameInvalid");
                case HelloRejectReason.NicknameInUse: return Loc.T("reject.nicknameInUse");
                case HelloRejectReason.AlreadyConnected: return Loc.T("reject.alreadyConnected");
                case HelloRejectReason.ServerUpdating: return Loc.T("reject.serverUpdating");
                case HelloRejectReason.ReconnectWindowExpired: return Loc.T("reject.reconnectExpired");
                case HelloRejectReason.UnknownPlayerOrBadToken: return Loc.T("reject.unknownPlayer");
                case HelloRejectReason.TokenInvalid: return Loc.T("reject.tokenInvalid");
                case HelloRejectReason.TokenExpired: return Loc.T("reject.tokenExpired");
                case HelloRejectReason.AccountBanned: return Loc.T("reject.accountBanned");
                case HelloRejectReason.AccountInMatchElsewhere: return Loc.T("reject.accountInMatchElsewhere");
                case HelloRejectReason.WrongAuthKind: return Loc.T("reject.wrongAuthKind");
                case HelloRejectReason.AuthStateStale: return Loc.T("reject.authStateStale");
                case HelloRejectReason.RateLimited: return Loc.T("reject.rateLimited");
                // Any reason not listed, such as a newly added member or an out-of-range value, is
                // shown as a malformed reply rather than a blank line.
                default: return Loc.T("reject.malformed");
            }
        }

        /// <summary>
        /// Only these two reasons count. TitleModel then stores the download URL, and
        /// CanPressConnect stays false in UpdateNeeded until a field edit returns the title to
        /// Idle.
        /// </summary>
        public static bool NeedsUpdate(HelloRejectReason reason) =>
            reason == HelloRejectReason.VersionMismatch || reason == HelloRejectReason.DesignHashMismatch;

        // An unreachable server is its own line, not a rejection.
        public static string Unreachable() => Loc.T("reject.unreachable");

        public static string Disconnected() => Loc.T("reject.disconnected");
    }
}
