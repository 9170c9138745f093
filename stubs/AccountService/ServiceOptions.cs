// Stand-in for the account service's deployment settings (the real service is not in the
// repository): what its command line sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zalrotro.AccountService
{
    public sealed class ServiceOptions
    {
        /// <summary>TCP port on 127.0.0.1; 0 lets the system pick one.</summary>
        public int Port = 5080;

        /// <summary>Where the game-token public key is written, for the game server's --token-key.</summary>
        public string TokenKeyOut = Path.Combine(Path.GetTempPath(), "zalrotro-account-token-key.pem");

        /// <summary>The key id the game tokens carry (the game server's --token-kid).</summary>
        public ushort TokenKid = 1;

        /// <summary>Provider user names that are closed-beta testers; "*" makes every user one.</summary>
        public HashSet<string> BetaTesters = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Provider user names that are banned.</summary>
        public HashSet<string> Banned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Gems a new account starts with.</summary>
        public long StartGems;

        /// <summary>The terms version in force; the client agrees to version 3.</summary>
        public int TosVersion = 3;

        public bool IsBetaTester(string user) => BetaTesters.Contains("*") || BetaTesters.Contains(user);

        /// <summary>Both "--name=value" and "--name value".</summary>
        public static ServiceOptions Parse(string[] args)
        {
            var flags = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--", StringComparison.Ordinal)) continue;
                string name = args[i].Substring(2);
                int eq = name.IndexOf('=');
                if (eq >= 0) flags[name.Substring(0, eq)] = name.Substring(eq + 1);
                else flags[name] = i + 1 < args.Length ? args[++i] : "";
            }
            var o = new ServiceOptions();
            if (flags.TryGetValue("port", out string port)) o.Port = int.Parse(port);
            if (flags.TryGetValue("token-key-out", out string keyOut)) o.TokenKeyOut = keyOut;
            if (flags.TryGetValue("token-kid", out string kid)) o.TokenKid = ushort.Parse(kid);
            if (flags.TryGetValue("beta-testers", out string beta)) o.BetaTesters.UnionWith(List(beta));
            if (flags.TryGetValue("banned", out string banned)) o.Banned.UnionWith(List(banned));
            if (flags.TryGetValue("start-gems", out string gems)) o.StartGems = long.Parse(gems);
            if (flags.TryGetValue("tos-version", out string tos)) o.TosVersion = int.Parse(tos);
            return o;
        }

        static IEnumerable<string> List(string csv)
            => csv.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
    }
}
