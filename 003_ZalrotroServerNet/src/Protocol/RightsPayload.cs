/*
 * Encodes the rights body as one eight-byte account id. TryRead refuses a body of any other
 * length, because Int64 clears Ok when fewer than eight bytes remain and Done requires every byte
 * to be consumed.
 */
using System;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>
    /// A grant of extra rights to one account.
    /// </summary>
    public sealed record RightsPayload(long AccountId) : TokenPayload
    {
        public override TokenAudience Audience => TokenAudience.Rights;

        internal override void Write(Wire.Writer w) { w.Int64(AccountId); }

        internal static bool TryRead(Wire.Reader r, out RightsPayload? p)
        {
            p = null;
            long accountId = r.Int64();
            if (!r.Done)
                return false;
            p = new RightsPayload(accountId);
            return true;
        }
    }
}
