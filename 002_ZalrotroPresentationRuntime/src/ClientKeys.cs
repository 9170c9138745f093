using System.Security.Cryptography;
using System.Text;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The per-install client key: 16 random bytes made once and kept in settings.json as hex.
    /// The lobby handshake and the account sign-in both send it, so closed-test reports and
    /// sessions tie back to one install.
    /// </summary>
    public static class ClientKeys
    {
        /// <summary>Makes a key when the settings hold none (or a damaged one); true when one was made.</summary>
        public static bool EnsureKey(SettingsFile settings)
        {
            if (ToBytes(settings.clientKey) != null) return false;
            var key = new byte[LobbyHandshakeCodec.ClientKeyLength];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(key);
            }
            var hex = new StringBuilder(key.Length * 2);
            foreach (byte b in key) hex.Append(b.ToString("x2"));
            settings.clientKey = hex.ToString();
            return true;
        }

        /// <summary>The key's bytes, or null when the text is not a 16-byte hex key.</summary>
        public static byte[] ToBytes(string clientKey)
        {
            if (clientKey == null || clientKey.Length != LobbyHandshakeCodec.ClientKeyLength * 2) return null;
            var key = new byte[LobbyHandshakeCodec.ClientKeyLength];
            for (int i = 0; i < key.Length; i++)
            {
                int hi = HexDigit(clientKey[2 * i]), lo = HexDigit(clientKey[2 * i + 1]);
                if (hi < 0 || lo < 0) return null;
                key[i] = (byte)(hi * 16 + lo);
            }
            return key;
        }

        private static int HexDigit(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }
}
