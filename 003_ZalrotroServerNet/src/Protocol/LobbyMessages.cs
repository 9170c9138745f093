/*
 * Byte-valued enums for the handshake and lobby side of the protocol: the down-message type tag,
 * handshake reject reasons, authentication kinds, character sex, game flag bits and identity
 * providers.
 */
using System;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>
    /// First byte of every server → client datagram.
    /// </summary>
    public enum DownMessageType : byte
    {
        /// <summary>
        /// LobbyClient handles only HelloReject, ServerNotice and LobbyPush; it ignores the other
        /// values.
        /// </summary>
        HelloAck = 0,
        HelloReject = 1,
        Snapshot = 2,
        ServerNotice = 3,
        ReportAck = 4,
        MatchRoster = 5,
        KillFeed = 6,
        ChatLine = 7,
        PingShown = 8,
        PrepShare = 9,
        ReadyState = 10,
        LobbyPush = 11,
        MatchScore = 12,
        MatchEnd = 13,
        AllyVitals = 14,
    }

    /// <summary>Why a handshake was refused.</summary>
    public enum HelloRejectReason : byte
    {
        UnknownPlayerOrBadToken = 0,
        AlreadyConnected = 1,
        MalformedHandshake = 2,
        ReconnectWindowExpired = 3,
        ServerUpdating = 4,
        /// <summary>
        /// The only reason after which LobbyClient reads extra bytes, the server version and a
        /// download address.
        /// </summary>
        VersionMismatch = 5,
        BadTestCode = 6,
        NicknameInvalid = 7,
        NicknameInUse = 8,
        DesignHashMismatch = 9,
        TokenInvalid = 10,
        TokenExpired = 11,
        AccountBanned = 12,
        AccountInMatchElsewhere = 13,
        WrongAuthKind = 14,
        AuthStateStale = 15,
        RateLimited = 16,
    }

    public enum AuthKind : byte
    {
        TestCode = 0,
        Account = 1,
    }

    public enum CharacterSex : byte
    {
        Male = 0,
        Female = 1,
    }

    /// <summary>
    /// Each member is a separate bit, so values combine; for example Gm | Owner is 6.
    /// </summary>
    [Flags]
    public enum GameFlags : byte
    {
        None = 0,
        BetaTester = 1,
        Gm = 2,
        Owner = 4,
    }

    public enum IdentityProvider : byte
    {
        /// <summary>
        /// No member is 0, so default(IdentityProvider) names no provider.
        /// </summary>
        Discord = 1,
        Google = 2,
    }
}
