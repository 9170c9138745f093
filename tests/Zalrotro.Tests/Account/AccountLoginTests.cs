// Tests of the sign-in path against the stand-in for the account service (stubs/AccountService),
// run in this process on 127.0.0.1. The calls are made the way the client's AccountApi makes them
// (same paths and bodies); the game token is checked by 003's GameTokenVerifier, as the game
// server checks it.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Builder;
using Zalrotro.AccountService;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Tests.Account
{
    /// <summary>The account stand-in on a free loopback port for one test; disposing stops it.</summary>
    internal sealed class AccountStandIn : IAsyncDisposable
    {
        private readonly WebApplication _app;

        private AccountStandIn(WebApplication app, ServiceState state)
        {
            _app = app;
            State = state;
            BaseUrl = AccountServiceApp.BaseUrl(app);
        }

        public ServiceState State { get; }
        public string BaseUrl { get; }

        /// <summary>"tester", the provider's default user, is a closed-beta tester.</summary>
        public static async Task<AccountStandIn> StartAsync(long startGems = 0)
        {
            var options = new ServiceOptions { Port = 0, StartGems = startGems };
            options.BetaTesters.Add("tester");
            var state = new ServiceState(options);
            WebApplication app = AccountServiceApp.Build(state, 0, quiet: true);
            await app.StartAsync();
            return new AccountStandIn(app, state);
        }

        /// <summary>
        /// A browser for which the provider's host resolves to the stand-in: the authorize page
        /// answers with the redirect to the client's loopback address, which is returned.
        /// </summary>
        public async Task<Uri> AuthorizeAsync(string authorizeUrl)
        {
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using HttpResponseMessage page = await browser.GetAsync(BaseUrl + new Uri(authorizeUrl).PathAndQuery);
            Assert.Equal(System.Net.HttpStatusCode.Redirect, page.StatusCode);
            return page.Headers.Location;
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }

    public class AccountLoginTests
    {
        private static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static async Task<JsonNode> PostAsync(HttpClient http, string path, JsonObject body)
        {
            using HttpResponseMessage r = await http.PostAsync(path,
                new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
            string text = await r.Content.ReadAsStringAsync();
            Assert.True(r.IsSuccessStatusCode, path + ": " + (int)r.StatusCode + " " + text);
            return JsonNode.Parse(text);
        }

        [Fact]
        public async Task PkceLogin_NewTesterSignsUp_AndTheGameTokenPassesTheGameServersVerifier()
        {
            await using AccountStandIn service = await AccountStandIn.StartAsync();
            using var http = new HttpClient { BaseAddress = new Uri(service.BaseUrl) };
            // The client's secrets: the verifier stays here; the browser URL carries the challenge.
            string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            const string redirect = "http://127.0.0.1:53811/callback";
            Uri back = await service.AuthorizeAsync("https://discord.com/oauth2/authorize?client_id=dev&response_type=code"
                + "&redirect_uri=" + Uri.EscapeDataString(redirect) + "&scope=identify&state=st-1&code_challenge=" + challenge
                + "&code_challenge_method=S256");
            Assert.StartsWith(redirect + "?", back.ToString());
            var query = HttpUtility.ParseQueryString(back.Query);
            Assert.Equal("st-1", query["state"]);

            byte[] clientKey = RandomNumberGenerator.GetBytes(32);
            JsonNode login = await PostAsync(http, "/v1/auth/login", new JsonObject
            {
                ["provider"] = "discord", ["code"] = query["code"], ["codeVerifier"] = verifier, ["redirectUri"] = redirect,
                ["clientKey"] = Convert.ToBase64String(clientKey), ["rememberMe"] = true, ["confirmPublicId"] = null,
            });
            // A provider identity with no account yet comes back with a signup ticket.
            JsonNode signup = await PostAsync(http, "/v1/auth/signup", new JsonObject
            {
                ["signupTicket"] = (string)login["signupTicket"], ["birthYear"] = 2000, ["thirteenDeclared"] = false,
                ["guardianConfirmed"] = false, ["tosVersion"] = 3, ["nickname"] = "Tester",
                ["clientKey"] = Convert.ToBase64String(clientKey), ["rememberMe"] = true,
            });
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)signup["sessionToken"]);
            JsonNode minted = await PostAsync(http, "/v1/game-token", new JsonObject { ["buildVersion"] = "dev", ["platform"] = "other" });

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using var key = ECDsa.Create();
            key.ImportFromPem(service.State.TokenPublicKeyPem);
            var tokens = new GameTokenVerifier(now - 60);
            tokens.SetKeys(new[] { new TokenKey(service.State.Options.TokenKid, key.ExportSubjectPublicKeyInfo(), TokenKey.NoExpiry) });
            TokenVerdict verdict = tokens.Verify(Convert.FromBase64String((string)minted["gameToken"]), clientKey, now);
            Assert.True(verdict.Ok, verdict.Check.ToString());
            Assert.Equal("Tester", verdict.Payload.Nickname);
            Assert.Equal((string)signup["account"]["publicId"], verdict.Payload.PublicId);
        }
    }
}
