namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>
    /// What is read from a token's header before its signature is checked: enough to pick the
    /// key and to reject on size, not yet enough to believe any of it.
    /// </summary>
    /// <remarks>Everything in it is still attacker-chosen until the signature verifies.</remarks>
    public sealed class TokenEnvelope
    {
        /// <summary>Kept, because the signature covers these bytes.</summary>
        internal byte[]? Raw;

        /// <summary>What the header says the payload length is.</summary>
        internal int PayloadLength;

        public Protocol.TokenAudience Audience { get; internal set; }

        public ushort Kid { get; internal set; }

        public ulong Jti { get; internal set; }

        public long Iat { get; internal set; }

        public long Exp { get; internal set; }

        /// <summary>Header plus payload: everything but the trailing signature.</summary>
        internal int SignedLength { get { return SignedToken.HeaderSize + PayloadLength; } }
    }
}
