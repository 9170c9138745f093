// The wire contract. Every packet is: [u8 message type][body].

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>
    /// Values are the leading byte of every client packet, so existing numbers must never be
    /// renumbered or reused.
    /// </summary>
    public enum UpMessageType : byte
    {
        Command = 0,
        AckOnly = 1,
        SurrenderVote = 2,
        SetFollowTarget = 3,
        ReportBegin = 4,
        ReportChunk = 5,
        ReportEnd = 6,
        ChatSend = 7,
        PingSend = 8,
        ReadyToggle = 9,
        LobbyRequest = 10,
    }

    public enum PingKind : byte
    {
        Go = 0,
        Careful = 1,
        Help = 2,
        Attack = 3,
    }

    public enum ViewerRole : byte
    {
        Player = 0,
        DeadFollower = 1,
        Observer = 2,
        Replay = 3,
        Spectator = 4,
    }

    /// <summary>
    /// Packets or handshakes larger than these byte counts exceed the ceilings and count as
    /// oversized.
    /// </summary>
    public static class ProtocolLimits
    {
        // Hard ceiling on a client datagram.
        public const int MaxUpPacketBytes = 512;

        // Ceiling on the handshake payload.
        public const int MaxHandshakePacketBytes = 512;
    }
}
