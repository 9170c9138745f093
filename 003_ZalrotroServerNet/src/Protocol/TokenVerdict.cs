/*
 * Pairs the outcome of one token check with the game payload it produced. Ok is true only for
 * TokenCheck.Ok. WorthRefetching is true only for the four failure kinds named in its getter.
 */
namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>The result of one token check.</summary>
    public readonly struct TokenVerdict
    {
        public readonly TokenCheck Check;

        public readonly GamePayload? Payload;

        public TokenVerdict(TokenCheck check, GamePayload? payload) { Check = check; Payload = payload; }

        public bool Ok { get { return Check == TokenCheck.Ok; } }

        /// <summary>True for the failures worth fetching again for.</summary>
        public bool WorthRefetching
        {
            get
            {
                return Check == TokenCheck.Expired || Check == TokenCheck.BeforeProcessStart ||
                       Check == TokenCheck.KeyExpired || Check == TokenCheck.UnknownKey;
            }
        }
    }
}
