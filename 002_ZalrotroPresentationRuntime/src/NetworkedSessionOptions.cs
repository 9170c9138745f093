/*
 * Builds the connection settings for a networked session, either directly for a hosted match or by
 * scanning command-line style arguments. The parser walks every argument once, matching ordinal
 * prefixes, and fills a private instance whose setters are closed to callers. Numeric flags that
 * fail to parse or are negative keep their defaults. Only after the loop does it check the connect
 * address and the token, so success needs both a usable host:port and a non-empty token, while the
 * impairment and buffer flags never decide the outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zalrotro.Presentation.Runtime
{
    public sealed class NetworkedSessionOptions
    {
        /// <summary>
        /// Prefix matches are ordinal and case-sensitive, so an argument such as "--Connect="
        /// matches nothing and is ignored.
        /// </summary>
        private const string ConnectPrefix = "--connect=";
        private const string PlayerPrefix = "--player=";
        private const string TokenPrefix = "--token=";

        // Optional, dev/test-only impairment injection. These prefixes are
        // never required to establish a connection. Defaults are zero so a
        // build with these flags absent remains unimpaired.
        private const string SimLatencyPrefix = "--sim-latency-ms=";
        private const string SimJitterPrefix = "--sim-jitter-ms=";
        private const string SimLossPrefix = "--sim-loss-pct=";
        private const string BufferPrefix = "--net-buffer-ms=";

        /// <summary>
        /// Initial value of BufferMs, and the value that stays when --net-buffer-ms= is absent,
        /// unparseable or negative.
        /// </summary>
        public const double DefaultBufferMs = 100d;

        /// <summary>
        /// TryParse hands back its partly filled instance even when it returns false, so these
        /// defaults can appear next to flags it did read.
        /// </summary>
        public string Host { get; private set; } = "127.0.0.1";
        public int Port { get; private set; } = 7777;
        public string Token { get; private set; } = "";
        /// <summary>
        /// Stays 0 when --player= is missing or not an integer; negative numbers are accepted as
        /// given.
        /// </summary>
        public int PlayerId { get; private set; }

        public int SimLatencyMs { get; private set; }
        public int SimJitterMs { get; private set; }
        public double SimLossPercent { get; private set; }
        public double BufferMs { get; private set; } = DefaultBufferMs;

        /// <summary>
        /// Private, so instances come only from ForHostedMatch or TryParse.
        /// </summary>
        private NetworkedSessionOptions()
        {
        }

        // Constructs options for a hosted match rather than from launch args.
        // No impairment and the default buffer.
        public static NetworkedSessionOptions ForHostedMatch(string host, int port, int playerId)
        {
            // Token stays empty on this path, although TryParse rejects an empty token.
            return new NetworkedSessionOptions
            {
                Host = host,
                Port = port,
                PlayerId = playerId
            };
        }

        public static bool TryParseFromLaunchArgs(out NetworkedSessionOptions options)
        {
            // The first element of GetCommandLineArgs is normally the program path; it matches no
            // prefix and is skipped.
            return TryParse(Environment.GetCommandLineArgs(), out options);
        }

        public static bool TryParse(IEnumerable<string> args, out NetworkedSessionOptions options)
        {
            options = new NetworkedSessionOptions();
            string addressToken = null;
            bool sawConnect = false;

            foreach (string arg in args)
            {
                // When a flag repeats, the later argument overwrites the earlier one.
                if (arg.StartsWith(ConnectPrefix, StringComparison.Ordinal))
                {
                    addressToken = arg.Substring(ConnectPrefix.Length);
                    sawConnect = true;
                    continue;
                }
                if (arg.StartsWith(PlayerPrefix, StringComparison.Ordinal))
                {
                    if (int.TryParse(arg.Substring(PlayerPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int playerId))
                    {
                        options.PlayerId = playerId;
                    }
                    continue;
                }
                if (arg.StartsWith(TokenPrefix, StringComparison.Ordinal))
                {
                    options.Token = arg.Substring(TokenPrefix.Length);
                    continue;
                }
                if (arg.StartsWith(SimLatencyPrefix, StringComparison.Ordinal))
                {
                    if (int.TryParse(arg.Substring(SimLatencyPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int latency) && latency >= 0)
                    {
                        options.SimLatencyMs = latency;
                    }
                    continue;
                }
                if (arg.StartsWith(SimJitterPrefix, StringComparison.Ordinal))
                {
                    if (int.TryParse(arg.Substring(SimJitterPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int jitter) && jitter >= 0)
                    {
                        options.SimJitterMs = jitter;
                    }
                    continue;
                }
                if (arg.StartsWith(SimLossPrefix, StringComparison.Ordinal))
                {
                    // NumberStyles.Float accepts decimals and exponents, so "2.5" gives 2.5; no
                    // upper bound is checked here.
                    if (double.TryParse(arg.Substring(SimLossPrefix.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out double loss) && loss >= 0d)
                    {
                        options.SimLossPercent = loss;
                    }
                    continue;
                }
                if (arg.StartsWith(BufferPrefix, StringComparison.Ordinal))
                {
                    if (double.TryParse(arg.Substring(BufferPrefix.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out double buffer) && buffer >= 0d)
                    {
                        options.BufferMs = buffer;
                    }
                }
            }

            // A bare "--connect=" sets sawConnect but leaves an empty address, which fails here.
            if (!sawConnect || string.IsNullOrEmpty(addressToken))
            {
                return false;
            }

            // The trailing ':' separates host from port.
            int colonIndex = addressToken.LastIndexOf(':');
            if (colonIndex <= 0 || colonIndex == addressToken.Length - 1)
            {
                return false;
            }

            string host = addressToken.Substring(0, colonIndex);
            // Port must fall in 1 to 65535, so "0" or "70000" fail.
            if (!int.TryParse(addressToken.Substring(colonIndex + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) || port <= 0 || port > 65535)
            {
                return false;
            }

            if (string.IsNullOrEmpty(options.Token))
            {
                return false;
            }

            // Host and Port are written only once every check has passed.
            options.Host = host;
            options.Port = port;
            return true;
        }
    }
}
