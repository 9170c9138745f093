using System;
using Zalrotro.Server.Net.Match;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Server.Net.Transport;

namespace Zalrotro.Presentation.Runtime
{
    // Process-lifetime session — survives the scene switch once a match is
    // welcomed.
    public static class FrontendSession
    {
        public static LobbyClient Client { get; private set; }
        public static LiteNetLibClientTransport Transport { get; private set; }
        public static ServerAddress Server { get; private set; }
        // Round-trip latency in ms, or 0 with no session.
        public static int PingMs => Transport == null ? 0 : Transport.RoundTripMs;
        // Class and sex of the local player. "" / default: never substituted
        // for a character name or a sex.
        public static string LastOwnClass { get; set; } = "";
        public static CharacterSex LastOwnSex { get; set; }
        public static bool IsActive => Client != null;

        // Lobby → hosted-match handover.
        public static HostedMatchHandover PendingMatch { get; set; }
        public static bool InHostedMatch { get; set; }

        // One message for the lobby to inline, set by whoever knows why a
        // match ended — null when nothing was said.
        public static string ReturnNotice { get; set; }
        public static bool ReturnNoticeIsError { get; set; }

        public static void Begin(LiteNetLibClientTransport transport, LobbyClient client, ServerAddress server)
        {
            // Ending first disconnects any earlier client and disposes its pending gate before the
            // new one is stored.
            End();
            Transport = transport;
            Client = client;
            Server = server;
        }

        public static void End()
        {
            // Errors from disconnecting are swallowed so the fields below are always cleared.
            try { Client?.Disconnect(); } catch (Exception) { }
            Client = null;
            Transport = null;
            // The gate of a handover that never started is disposed here; Server is kept.
            PendingMatch?.Gate?.Dispose();
            PendingMatch = null;
            InHostedMatch = false;
        }
    }
}
