using System;
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime
{
    // Launch order: the --server flag, then the remembered settings address,
    // then the config default. Pure, so it runs in plain tests.
    public static class ServerAddressResolver
    {
        public const string ServerFlagPrefix = "--server=";

        public static ServerAddress Resolve(IEnumerable<string> args, string settingsAddress, string configDefault)
        {
            if (args != null)
            {
                // The first --server flag that parses wins; an unparsable one is skipped, not
                // fatal.
                foreach (var a in args)
                {
                    if (a != null && a.StartsWith(ServerFlagPrefix, StringComparison.Ordinal) &&
                        ServerAddress.TryParse(a.Substring(ServerFlagPrefix.Length), out var fromFlag))
                        return fromFlag;
                }
            }

            if (ServerAddress.TryParse(settingsAddress, out var fromSettings)) return fromSettings;
            if (ServerAddress.TryParse(configDefault, out var fromConfig)) return fromConfig;
            // When nothing parses, the loopback address on the default port is used.
            return new ServerAddress("127.0.0.1", ServerAddress.DefaultPort);
        }
    }
}
