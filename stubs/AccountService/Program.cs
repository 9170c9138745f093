// Stand-in for the game's sign-in/shop service (it is not in the repository): a console program
// serving the account API, the providers' authorize pages and the update pointer on 127.0.0.1.
using System;
using System.IO;
using Microsoft.Extensions.Hosting;

namespace Zalrotro.AccountService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = ServiceOptions.Parse(args);
            var state = new ServiceState(options);
            // The game server checks game tokens with this public key (its --token-key).
            File.WriteAllText(options.TokenKeyOut, state.TokenPublicKeyPem);
            var app = AccountServiceApp.Build(state, options.Port);
            app.Start();
            string url = AccountServiceApp.BaseUrl(app);
            Console.WriteLine($"AccountService: listening on {url}; game-token public key {options.TokenKeyOut} (kid {options.TokenKid}); "
                + $"beta testers: {(options.BetaTesters.Count == 0 ? "none" : string.Join(",", options.BetaTesters))}. Ctrl+C stops.");
            Console.WriteLine($"  client:      -accountLogin 1 -accountService {url}");
            Console.WriteLine($"  game server: --token-key={options.TokenKeyOut} --token-kid={options.TokenKid}");
            app.WaitForShutdown();
            return 0;
        }
    }
}
