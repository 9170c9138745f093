// The title with accounts on, as the front end scene builds it, against the account stand-in in
// this process: the launch check runs, Discord is offered, and a click opens the provider's URL
// (Application.OpenURL) which a browser follows, as the host's "browser" command does, to the
// client's loopback listener; a new identity lands on sign-up. Also the updater's gate: the
// stand-in's update pointer is refused by the baked key.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Presentation.Runtime.Updater;
using Zalrotro.Tests.Client;
using Object = UnityEngine.Object;

namespace Zalrotro.Tests.Account
{
    [Collection(ClientCollection.Name)]
    public sealed class TitleSignInTests : IDisposable
    {
        private readonly ClientPlayer _player;

        public TitleSignInTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
            AccountRuntime.Reset();
        }

        public void Dispose() => AccountRuntime.Reset();

        /// <summary>Waits off this thread: the player's main-thread context, set here by the frames, runs posts only in a frame.</summary>
        private static T Wait<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

        private static void Stop(AccountStandIn service) => Task.Run(() => service.DisposeAsync().AsTask()).GetAwaiter().GetResult();

        /// <summary>Runs frames (the account calls' continuations are pumped in them) until the condition holds, at most 15 s.</summary>
        private static bool FramesUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(15)) return false;
                StandInPlayer.RunFrames(1);
            }
            return true;
        }

        [Fact]
        public void Title_ChecksTheAccountAtLaunch_AndTheBrowserSignInReachesSignup()
        {
            AccountStandIn service = Wait(() => AccountStandIn.StartAsync());
            ClosedTestConfig config = null;
            void AccountsOn(Scene scene, LoadSceneMode mode)
            {
                config = Object.FindAnyObjectByType<FrontendController>().config;
                config.accountLogin = true;
                config.accountServiceUrl = service.BaseUrl;
            }
            SceneManager.sceneLoaded += AccountsOn;
            try
            {
                _player.Load(LaunchRouting.FrontendScenePath);
                Assert.True(FramesUntil(() => AccountRuntime.Client?.Model.Phase == AccountPhase.SignedOut));
                StandInPlayer.RunFrames(1);
                int opened = StandInPlayer.OpenedUrls.Count;
                Assert.True(UiStandInInput.ClickByNameOrText("title-login-discord"));
                Assert.True(FramesUntil(() => StandInPlayer.OpenedUrls.Count > opened));

                string authorize = StandInPlayer.OpenedUrls[^1];
                Task browser = Task.Run(async () =>
                {
                    Uri back = await service.AuthorizeAsync(authorize);
                    using var http = new HttpClient();
                    (await http.GetAsync(back)).EnsureSuccessStatusCode();
                });
                Assert.True(FramesUntil(() => AccountRuntime.Client.Model.Phase == AccountPhase.SignupRequired));
                Assert.True(FramesUntil(() => UiStandInInput.Roots().Exists(r => r.Q("account-terms-scroll")?.Q<Label>()?.text == "ข้อกำหนดการให้บริการ")));
                browser.GetAwaiter().GetResult();
                Assert.Empty(_player.Errors);
            }
            finally
            {
                SceneManager.sceneLoaded -= AccountsOn;
                if (config != null) config.accountLogin = false;
                _player.Reset();
                Stop(service);
            }
        }

        [Fact]
        public void UpdatePointer_SignedWithAnyOtherKey_IsRefused_AndTheCheckStaysNormal()
        {
            AccountStandIn service = Wait(() => AccountStandIn.StartAsync());
            using var http = new HttpClient();
            string envelope = Wait(() => http.GetStringAsync(service.BaseUrl + "/update/windows/latest.json"));
            Stop(service);
            var log = new List<string>();

            UpdateCheck check = UpdateDecision.Evaluate(new ReceiptStore(Application.persistentDataPath), "dev", "windows",
                envelope, UpdateKeys.Baked, log.Add);

            Assert.Equal(UpdateState.Normal, check.State);
            Assert.Null(check.Manifest);
            Assert.Contains(log, l => l.StartsWith("update: pointer refused", StringComparison.Ordinal));
            Assert.False(File.Exists(new ReceiptStore(Application.persistentDataPath).FilePath));
        }
    }
}
