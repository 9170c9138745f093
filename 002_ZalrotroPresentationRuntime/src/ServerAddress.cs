using System;
using System.Globalization;

namespace Zalrotro.Presentation.Runtime
{
    public readonly struct ServerAddress : IEquatable<ServerAddress>
    {
        public const int DefaultPort = 7777;
        public readonly string Host;
        public readonly int Port;

        public ServerAddress(string host, int port)
        {
            Host = host;
            Port = port;
        }

        // Pure: no Unity, no networking. Accepts host and host:port. Anything
        // that carries spaces or slashes, or names a port outside 1..65535,
        // is refused — a typed address that cannot be dialled must never be
        // written down as the remembered server.
        public static bool TryParse(string raw, out ServerAddress address)
        {
            address = default;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            string text = raw.Trim();

            if (text.IndexOfAny(new[] { ' ', '\t', '/' }) >= 0) return false;

            // The last colon splits host from port: "example:8080" gives host "example", port
            // 8080; "a:1:2" gives host "a:1", port 2.
            int colon = text.LastIndexOf(':');
            if (colon < 0)
            {
                // With no colon the whole text is the host and the port is 7777.
                address = new ServerAddress(text, DefaultPort);
                return true;
            }
            // ":80" (no host) and "host:" (no port) are refused, not defaulted.
            if (colon == 0 || colon == text.Length - 1) return false;

            string host = text.Substring(0, colon);
            string portText = text.Substring(colon + 1);
            // NumberStyles.None refuses signs, spaces and separators, so "+80" and "8,080" fail.
            if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out int port)
                || port < 1 || port > 65535)
            {
                return false;
            }
            address = new ServerAddress(host, port);
            return true;
        }

        // The server settings box. Blank or unchanged means "nothing was
        // typed" and Save changes nothing; a changed string that cannot be
        // dialled is Invalid, never a silent save.
        public static TypedAddress Decide(string typed, ServerAddress current)
        {
            // Surrounding whitespace is ignored for the unchanged check, so " host:7777 " counts
            // as the current value.
            if (string.IsNullOrWhiteSpace(typed) || typed.Trim() == current.ToString())
                return TypedAddress.Keep;
            return TryParse(typed, out _) ? TypedAddress.Save : TypedAddress.Invalid;
        }

        public bool Equals(ServerAddress other) => Host == other.Host && Port == other.Port;
        public override bool Equals(object obj) => obj is ServerAddress other && Equals(other);
        /// <summary>
        /// A null host hashes like "", consistent with Equals treating two null hosts as equal.
        /// </summary>
        public override int GetHashCode() => (Host ?? "").GetHashCode() * 31 + Port;
        /// <summary>"host:port", the form TryParse reads back and the settings file keeps.</summary>
        public override string ToString() => Host + ":" + Port.ToString(CultureInfo.InvariantCulture);
    }
}
