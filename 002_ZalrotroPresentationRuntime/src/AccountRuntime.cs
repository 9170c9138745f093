using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The shared wiring between <see cref="BootstrapFlow"/>, the login screen and the
    /// HUD — in that order, because whichever of them uses the account first has to
    /// find the SAME client. The config is the baked file above any command line; the
    /// client is built lazily and kept while the address does not change.
    /// </summary>
    public static class AccountRuntime
    {
        /// <summary>The account client for this run, or <c>null</c> before account login is set up.</summary>
        public static AccountClient Client { get; private set; }

        /// <summary>True only in the Editor or a debug build — the developer login flags are refused anywhere else.</summary>
        public static bool DevFlagsAllowed => Application.isEditor || Debug.isDebugBuild;

        public static AccountClientConfig ConfigFor(ClosedTestConfig baked, string[] args)
        {
            // The baked flags and URL are passed with DevFlagsAllowed so Resolve can decide how
            // far the command line may override them.
            var config = AccountClientConfig.Resolve(args,
                bakedEnabled: baked != null && baked.accountLogin,
                bakedUrl: baked?.accountServiceUrl,
                baked?.discordClientId,
                baked?.googleClientId,
                DevFlagsAllowed);
            // The DEVELOPER's supportUrl fills in a release service that sent none.
            config.BakedSupportUrl = baked?.supportUrl ?? "";
            // The support URL is copied even when empty, so a null from the bake never reaches the
            // config.
            return config;
        }

        /// <summary>
        /// What `launch.sh` may still do — opening /game with a staging ticket works
        /// ONLY while login stays switched off, which a release bake never is.
        /// </summary>
        public static bool LegacyLaunchAllowed(AccountClientConfig config,
                                               bool devFlagsAllowed)
            => !config.Enabled || devFlagsAllowed;

        /// <summary>The singleton client for this configuration — and <c>null</c> while login is off.</summary>
        public static AccountClient GetOrCreate(AccountClientConfig config)
        {
            if (!config.Enabled)
            {
                // Turning login off also drops any client built earlier, so a later GetOrCreate
                // starts fresh.
                Client = null;
                return null;
            }
            // The client is reused only while the service URL is the same; any other config change
            // keeps the old client.
            if (Client != null && Client.Config.ServiceUrl == config.ServiceUrl) return Client;
            var api = new AccountApi(config.ServiceUrl);
            // The key is read through a delegate at use time, so a profile switch after creation
            // is still seen.
            Client = new AccountClient(config, api, TokenVaults.CreateDefault(
                LocalProfile.ProfileDirectory()),
                // The key ON THIS PROFILE — the same one a closed test's reports are
                // derived from, so switching profiles changes both (SPEC-server §2.1).
                () => ClientKeys.ToBytes(LocalProfile.Settings.clientKey),
                settings: new SettingsSync(api));
            return Client;
        }

        /// <summary>Forget the client — only a test needs this, since the real one lives for the whole run.</summary>
        public static void Reset() => Client = null;
    }
}
