// Stand-in for the account service's HTTP front, its OAuth providers' authorize pages and the update
// server (none is in the repository): the routes the client's AccountApi, LoopbackListener and
// UpdateService call, bound to 127.0.0.1 only.
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Zalrotro.AccountService
{
    public static class AccountServiceApp
    {
        static readonly JsonSerializerOptions Web = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        public static WebApplication Build(ServiceState state, int port, bool quiet = false)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            if (quiet) builder.Logging.ClearProviders();
            var app = builder.Build();
            Map(app, state);
            return app;
        }

        /// <summary>The address the started app listens on, e.g. http://127.0.0.1:5080.</summary>
        public static string BaseUrl(WebApplication app) => app.Urls.First();

        static async Task Send(HttpContext ctx, Reply r)
        {
            ctx.Response.StatusCode = r.Status;
            ctx.Response.Headers.CacheControl = "no-store";
            if (r.Body == null) return;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(r.Body.ToJsonString());
        }

        static async Task<T> Body<T>(HttpContext ctx) where T : class
        {
            try { return await JsonSerializer.DeserializeAsync<T>(ctx.Request.Body, Web); }
            catch (JsonException) { return null; }
        }

        static async Task<string> Text(HttpContext ctx)
        {
            using var reader = new System.IO.StreamReader(ctx.Request.Body);
            return await reader.ReadToEndAsync();
        }

        static string Auth(HttpContext ctx) => ctx.Request.Headers.Authorization.ToString() is { Length: > 0 } s ? s : null;

        static string Route(HttpContext ctx, string name) => ctx.Request.RouteValues[name]?.ToString();

        static string Query(HttpContext ctx, string name) => ctx.Request.Query[name].ToString();

        static void Map(WebApplication app, ServiceState s)
        {
            // The providers' authorize pages, at the providers' own paths: a browser whose
            // discord.com / accounts.google.com resolve here signs the stand-in's user in at once.
            app.MapGet("/oauth2/authorize", ctx => Authorize(ctx, s, "discord"));
            app.MapGet("/o/oauth2/v2/auth", ctx => Authorize(ctx, s, "google"));

            app.MapPost("/v1/auth/login", async ctx => await Send(ctx, s.Login(await Body<LoginBody>(ctx))));
            app.MapPost("/v1/auth/signup", async ctx => await Send(ctx, s.Signup(await Body<SignupBody>(ctx))));
            app.MapGet("/v1/nickname/available", ctx => Send(ctx, s.NicknameAvailable(Auth(ctx), Query(ctx, "name"))));
            app.MapPost("/v1/auth/link", async ctx => await Send(ctx, s.Link(Auth(ctx), await Body<LinkBody>(ctx))));
            app.MapDelete("/v1/auth/link/{provider}", ctx => Send(ctx, s.Unlink(Auth(ctx), Route(ctx, "provider"))));
            app.MapPost("/v1/auth/logout", ctx => Send(ctx, s.Logout(Auth(ctx), false)));
            app.MapPost("/v1/auth/logout-all", ctx => Send(ctx, s.Logout(Auth(ctx), true)));

            app.MapGet("/v1/me", ctx => Send(ctx, s.Me(Auth(ctx))));
            app.MapPost("/v1/me/tos", async ctx => await Send(ctx, s.AcceptTos(Auth(ctx), await Body<VersionBody>(ctx))));
            app.MapPost("/v1/me/nickname", async ctx => await Send(ctx, s.Rename(Auth(ctx), await Body<NameBody>(ctx))));
            app.MapPost("/v1/me/delete", ctx => Send(ctx, s.RequestDelete(Auth(ctx))));
            app.MapPost("/v1/me/privacy-request", ctx => Send(ctx, s.Accept(Auth(ctx))));
            app.MapPost("/v1/me/warnings/{id}/ack", ctx => Send(ctx, s.Accept(Auth(ctx))));
            app.MapPost("/v1/reports", async ctx => await Send(ctx, s.Report(Auth(ctx), await Body<ReportBody>(ctx))));
            app.MapGet("/v1/players/{publicId}", ctx => Send(ctx, s.Profile(Auth(ctx), Route(ctx, "publicId"))));
            app.MapGet("/v1/me/blocks", ctx => Send(ctx, s.Blocks(Auth(ctx))));
            app.MapPut("/v1/me/blocks/{publicId}", ctx => Send(ctx, s.Block(Auth(ctx), Route(ctx, "publicId"), true)));
            app.MapDelete("/v1/me/blocks/{publicId}", ctx => Send(ctx, s.Block(Auth(ctx), Route(ctx, "publicId"), false)));
            app.MapGet("/v1/me/settings", ctx => Send(ctx, s.Settings(Auth(ctx))));
            app.MapPut("/v1/me/settings", async ctx =>
                await Send(ctx, s.PutSettings(Auth(ctx), ctx.Request.Headers.IfMatch.ToString(), await Text(ctx))));
            app.MapPost("/v1/game-token", ctx => Send(ctx, s.GameToken(Auth(ctx))));

            app.MapGet("/v1/shop", ctx => Send(ctx, s.Shop(Auth(ctx))));
            app.MapGet("/v1/me/wallet", ctx => Send(ctx, s.WalletOf(Auth(ctx))));
            app.MapGet("/v1/me/inventory", ctx => Send(ctx, s.Inventory(Auth(ctx))));
            app.MapPut("/v1/me/loadout", async ctx => await Send(ctx, s.Loadout(Auth(ctx), await Body<LoadoutBody>(ctx))));
            app.MapGet("/v1/me/history", ctx => Send(ctx, s.History(Auth(ctx), Query(ctx, "limit"), Query(ctx, "cursor"))));
            app.MapPost("/v1/gacha/shards/exchange", async ctx =>
                await Send(ctx, s.Exchange(Auth(ctx), await Body<ExchangeBody>(ctx))));
            app.MapPost("/v1/gacha/{bannerId}/pull", async ctx =>
                await Send(ctx, s.Pull(Auth(ctx), Route(ctx, "bannerId"), await Body<PullBody>(ctx))));
            app.MapPost("/v1/shop/products/{sku}/buy", async ctx =>
                await Send(ctx, s.BuyProduct(Auth(ctx), Route(ctx, "sku"), await Body<BuyBody>(ctx))));
            app.MapPost("/v1/shop/checkout", async ctx => await Send(ctx, s.Checkout(Auth(ctx), await Body<CheckoutBody>(ctx))));
            app.MapGet("/v1/shop/orders/{orderId}", ctx => Send(ctx, s.OrderStatus(Auth(ctx), Route(ctx, "orderId"))));

            app.MapGet("/update/{platform}/latest.json", ctx => Send(ctx, s.UpdatePointer(Route(ctx, "platform"))));
        }

        static Task Authorize(HttpContext ctx, ServiceState s, string provider)
        {
            // Unlike the providers' real authorize pages, where the account is picked on their own
            // sign-in page, this stub reads the account from an extra "user" query parameter and
            // refuses when an extra "deny=1" is present. The standard OAuth parameters are only
            // handed to ServiceState.Authorize. When it gives no location, the stub answers 400
            // with the error text; otherwise it redirects to the location it returned.
            string location = s.Authorize(provider, Query(ctx, "response_type"), Query(ctx, "redirect_uri"),
                Query(ctx, "state"), Query(ctx, "code_challenge"), Query(ctx, "code_challenge_method"),
                Query(ctx, "user"), Query(ctx, "deny") == "1", out string error);
            if (location == null)
            {
                ctx.Response.StatusCode = 400;
                return ctx.Response.WriteAsync(error);
            }
            ctx.Response.Redirect(location);
            return Task.CompletedTask;
        }
    }
}
