/*
 * Immutable value holding one decoded lobby hello. The private constructor leaves WithTestCode and
 * WithGameToken as the only ways to build one, and each fills the other kind's fields with empty
 * values.
 */
using System;
using Zalrotro.Simulation;

namespace Zalrotro.Server.Net.Protocol
{
    public readonly struct LobbyHello
    {
        public readonly string ClientBuildId;
        public readonly AuthKind Kind;
        public readonly string Nickname;
        public readonly string TestCode;
        /// <summary>
        /// Arrays are stored by reference, so readonly guards only the field; the bytes stay
        /// mutable for anyone holding the same array.
        /// </summary>
        public readonly byte[] GameToken;
        public readonly byte[] ClientKey;
        public readonly string DesignHash;

        private LobbyHello(AuthKind kind, string nickname, string testCode, byte[] gameToken, byte[] clientKey, string designHash, string clientBuildId)
        {
            ClientBuildId = clientBuildId;
            Kind = kind;
            Nickname = nickname;
            TestCode = testCode;
            GameToken = gameToken;
            ClientKey = clientKey;
            DesignHash = designHash;
        }

        /// <summary>
        /// For test-code hellos, GameToken is an empty array rather than null.
        /// </summary>
        public static LobbyHello WithTestCode(string nickname, string testCode, byte[] clientKey, string designHash, string clientBuildId = "")
            => new LobbyHello(AuthKind.TestCode, nickname, testCode, Array.Empty<byte>(), clientKey, designHash, clientBuildId);

        public static LobbyHello WithGameToken(byte[] gameToken, byte[] clientKey, string designHash, string clientBuildId = "")
            => new LobbyHello(AuthKind.Account, "", "", gameToken, clientKey, designHash, clientBuildId);
    }
}
