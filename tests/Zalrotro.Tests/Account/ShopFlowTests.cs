// ShopFlow, the client's shop state machine, against the stand-in account service in this
// process. The account is signed in through the client's own AccountClient: its browser step
// (PKCE, loopback listener) with a browser that takes the provider's page from the stand-in,
// then sign-up. Its texts come from the client's static string table (Loc), which the client
// tests load, so it runs in their collection. Also the account screens' deletion, through the
// same signed-in client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine.UIElements;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Tests.Client;

namespace Zalrotro.Tests.Account
{
    [Collection(ClientCollection.Name)]
    public class ShopFlowTests : IDisposable
    {
        private readonly string _profileDir = Path.Combine(Path.GetTempPath(), "zalrotro-shopflow-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _opened = new List<string>();
        private double _now;

        public void Dispose()
        {
            if (Directory.Exists(_profileDir)) Directory.Delete(_profileDir, true);
        }

        private async Task<AccountClient> SignedInAsync(AccountStandIn service)
        {
            var env = new LoginEnvironment
            {
                // Like a browser: the provider's page redirects to the loopback, which is then asked.
                OpenBrowser = url =>
                {
                    _opened.Add(url);
                    if (!url.Contains("code_challenge=")) return;
                    _ = Task.Run(async () =>
                    {
                        Uri back = await service.AuthorizeAsync(url);
                        using var browser = new HttpClient();
                        await browser.GetAsync(back);
                    });
                },
                RaiseWindow = () => { },
                PortsFor = _ => new[] { 0 },
                BrowserTimeout = TimeSpan.FromSeconds(20),
            };
            var config = new AccountClientConfig { Enabled = true, ServiceUrl = service.BaseUrl, DiscordClientId = "dev" };
            var client = new AccountClient(config, new AccountApi(service.BaseUrl), new MemoryVault(), () => new byte[32], env);
            await client.LoginAsync(LoginProvider.Discord, false);
            Assert.Equal(AccountPhase.SignupRequired, client.Model.Phase);

            var signup = new SignupFlow(AgeRule.CurrentYear(DateTimeOffset.UtcNow));
            signup.AcceptTerms();
            signup.SetBirthYear(AgeRule.ToBuddhist(2000).ToString());
            signup.ContinueFromAge();
            signup.Nickname.Edit("Tester", 0);
            signup.Nickname.TryStartCheck(1, out string name);
            signup.Nickname.Result(name, NicknameState.Available);
            Assert.True((await client.SignupAsync(signup)).Ok);
            Assert.True(client.Model.CanPlay);
            return client;
        }

        private ShopFlow Flow(AccountClient client)
            => new ShopFlow(client, () => _now, null, new LocalProfileStore(_profileDir), client.Model.Account.PublicId);

        [Fact]
        public async Task SummonWithTooFewGems_IsRefused_AndLeavesNoPendingSummon()
        {
            await using AccountStandIn service = await AccountStandIn.StartAsync(startGems: 20);
            AccountClient client = await SignedInAsync(service);
            ShopFlow flow = Flow(client);
            await flow.LoadAsync();
            ShopBanner banner = flow.Shop.Banners[0];

            await flow.PullAsync(banner.Id, 1, banner.Version, banner.CostGems);

            Assert.False(flow.Busy);
            Assert.Null(flow.Pending);
            Assert.Null(flow.LastPull);
            Assert.Equal(ShopText.Failure(AccountFailure.InsufficientGems), flow.Message);
            Assert.Equal(ShopPendingKind.None, flow.PendingKind);
            Assert.Equal(20, flow.Shop.Me.Gems);
            // The refusal also cleared the summon's record, so the next session has nothing to resend.
            ShopFlow next = Flow(client);
            next.RestoreFromDisk();
            Assert.Null(next.Pending);
        }

        [Fact]
        public async Task AccountDeletion_ShowsTheWorkingStage_UntilTheServiceAnswers()
        {
            await using AccountStandIn service = await AccountStandIn.StartAsync();
            AccountClient client = await SignedInAsync(service);
            var view = new AccountScreensView();
            var screens = new AccountScreensController(client, view, () => _now, () => DateTimeOffset.UtcNow);

            Task deletion = screens.DeleteAsync(null);
            // While the request is out, the working stage hides the confirm button, so it cannot be clicked again.
            Assert.Equal(DisplayStyle.None, view.DeleteConfirmButton.style.display.value);
            await deletion;

            Assert.Equal(AccountNotice.DeletionRequested, client.Model.Notice);
        }

        [Fact]
        public async Task GemOrder_StaysOpenAndUnpaid_UntilPollingStops()
        {
            await using AccountStandIn service = await AccountStandIn.StartAsync();
            AccountClient client = await SignedInAsync(service);
            ShopFlow flow = Flow(client);
            bool paid = false;
            flow.OrderPaid += _ => paid = true;
            await flow.LoadAsync();
            ShopPack pack = flow.Shop.Packs[0];

            await flow.BuyPackAsync(pack.Sku, flow.Shop.ShopVersion, pack.Gems, pack.PriceSatang);

            PendingOrder order = Assert.Single(flow.Orders);
            Assert.Equal(order.CheckoutUrl, _opened[^1]);
            Assert.True(flow.WaitingForPayment);
            Assert.Equal(ShopPendingKind.Order, flow.PendingKind);

            _now += ShopFlow.PollEverySeconds;
            Assert.False(await flow.TickAsync());
            Assert.Equal(_now + ShopFlow.PollEverySeconds, order.NextPoll);
            Assert.Equal(OrderState.Open, order.State);
            Assert.False(paid);
            Assert.Equal(0, flow.Shop.Me.Gems);

            _now += ShopFlow.PollWindowSeconds;
            Assert.True(await flow.TickAsync());
            Assert.True(order.Stopped);
            Assert.False(flow.WaitingForPayment);
            Assert.Equal(OrderState.Open, order.State);
            Assert.False(paid);
            // The open order is on record for the next session.
            ShopFlow next = Flow(client);
            next.RestoreFromDisk();
            Assert.Equal(order.OrderId, Assert.Single(next.Orders).OrderId);
        }
    }
}
