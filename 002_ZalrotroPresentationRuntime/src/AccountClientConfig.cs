using System;
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime
{
    // Launch + enabled state for the account client. Until the service base
    // URL and a provider client id exist, login is not offered and nothing
    // is sent.
    public sealed class AccountClientConfig
    {
        public bool Enabled = false;

        // Service origin. No default origin is baked in.
        public string ServiceUrl = "";

        // Provider application ids, or empty before registration. No client
        // secret is used; desktop authentication is Authorization Code with
        // PKCE against a loopback listener.
        public string DiscordClientId = "";
        public string GoogleClientId = "";

        // Empty means the service's own support page.
        public string BakedSupportUrl = "";

        public string SupportUrl
        {
            get
            {
                if (string.IsNullOrWhiteSpace(BakedSupportUrl))
                {
                    return ServiceUrl.TrimEnd('/') + "/v1/support";
                }
                return BakedSupportUrl;
            }
        }

        public string ClientIdOf(LoginProvider provider)
        {
            // Any value other than Discord maps to Google.
            return provider == LoginProvider.Discord ? DiscordClientId : GoogleClientId;
        }

        public bool Offers(LoginProvider provider)
        {
            return !string.IsNullOrWhiteSpace(ClientIdOf(provider));
        }

        public static AccountClientConfig Resolve(IList<string> args, bool bakedEnabled,
            string bakedUrl, string discordId, string googleId, bool devFlagsAllowed)
        {
            var config = new AccountClientConfig
            {
                Enabled = bakedEnabled,
                ServiceUrl = bakedUrl ?? "",
                DiscordClientId = discordId ?? "",
                GoogleClientId = googleId ?? "",
            };
            if (args == null)
            {
                return config;
            }
            // Stops one short of the end because each flag reads its value from the next entry; a
            // flag given last is ignored.
            for (int i = 0; i < args.Count - 1; i++)
            {
                // Both flags are honoured only when dev flags are allowed; otherwise the baked
                // values stand.
                if (args[i] == "-accountLogin" && devFlagsAllowed)
                {
                    // Only the exact value "1" enables; any other value disables.
                    config.Enabled = args[i + 1] == "1";
                }
                else if (args[i] == "-accountService" && devFlagsAllowed)
                {
                    config.ServiceUrl = args[i + 1];
                }
            }
            return config;
        }
    }
}
