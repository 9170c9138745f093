using System.Security.Cryptography;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>
    /// One entry of the key set a verifier trusts: a public key plus the time after which it
    /// is no longer valid.
    /// </summary>
    public sealed record TokenKey(ushort Kid, byte[] PublicKeyDer, long NotAfter)
    {
        /// <summary>The key never expires.</summary>
        public const long NoExpiry = long.MaxValue;
    }
}
