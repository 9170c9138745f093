/*
 * Declares token audiences, token check outcomes and server notice kinds. TokenAudience has no
 * member for 2, so casting 2 gives an unnamed value, and TokenCheck is int-backed rather than
 * byte.
 */
namespace Zalrotro.Server.Net.Protocol
{
    public enum TokenAudience : byte
    {
        Game = 1,
        Signup = 3,
        Rights = 4,
    }

    public enum TokenCheck
    {
        Ok = 0,
        Malformed = 1,
        WrongAudience = 2,
        UnknownKey = 3,
        KeyExpired = 4,
        BadSignature = 5,
        BadLifetime = 6,
        Expired = 7,
        NotYetValid = 8,
        BeforeProcessStart = 9,
        WrongClient = 10,
        Replayed = 11,
    }

    public enum ServerNoticeKind : byte
    {
        Updating = 0,
        LoggedInElsewhere = 1,
        AccountBanned = 2,
        SessionEnded = 3,
    }
}
