/*
 * Client for the account, shop, summon, social and settings HTTP endpoints. Each public async
 * method builds a path and an optional JSON body, then hands them to SendAsync together with a
 * static parser and returns that parser's AccountReply. SendAsync checks the base URL, attaches
 * the credential and an optional If-Match header, sends the request, and passes the numeric status
 * and body text to the parser. It then fills RetryAfterSeconds from the response header when the
 * parser left it at zero. Parsers take only (status, body), so they can be exercised without a
 * network. Most of them map any non-200 status through ParseError and turn a 200 body that fails
 * validation into ServiceDown. Shop replies are read field by field through the Obj view over
 * MiniJson, while account replies go through JsonUtility into the private DTO classes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>account/shop/summon transport. One place owns the wire vocabulary:
    /// <c>error</c> codes map to <see cref="AccountFailure"/>. Parsing is pure and static
    /// so every reply shape can be checked without a socket.</summary>
    public sealed class AccountApi
    {
        /// <summary>Transport budget when no timeout is given.</summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Shared client for every request this instance makes; it is built once in the
        /// constructor, and its timeout is fixed there.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Stored without a trailing slash. Every path starts with '/', so concatenation gives
        /// exactly one separator. It is validated on each send, not here.
        /// </summary>
        private readonly string _baseUrl;

        /// <summary>
        /// Request bodies are serialized with JsonUtility, so each public field name is the JSON
        /// key sent on the wire.
        /// </summary>
        [Serializable]
        private sealed class CheckoutRequest { public string sku; public int shopVersion; }
        [Serializable]
        private sealed class PullRequest
        { public int count; public string pullId; public int bannerVersion; public int expectedCost; }
        [Serializable]
        private sealed class ExchangeRequest
        { public string itemId; public string exchangeId; public int expectedCost; }
        [Serializable]
        private sealed class BuyRequest
        { public string purchaseId; public int expectedCost; }
        [Serializable]
        private sealed class LoadoutRequest { public string[] items; }

        /// <summary>
        /// A null baseUrl becomes empty, which IsSafeBaseUrl rejects, so every call on such an
        /// instance returns NotConfigured instead of throwing. When a handler is passed, the client
        /// is created with disposeHandler false, so disposing the client leaves the caller's
        /// handler alive. Without a handler, the client uses its own default one.
        /// </summary>
        public AccountApi(string baseUrl, HttpMessageHandler handler = null, TimeSpan? timeout = null)
        {
            _baseUrl = (baseUrl ?? "").TrimEnd('/');
            _http = handler != null ? new HttpClient(handler, false) : new HttpClient();
            // A null timeout falls back to DefaultTimeout. A request that runs past it ends in a
            // TaskCanceledException, which SendAsync turns into ServiceDown with status 0.
            _http.Timeout = timeout ?? DefaultTimeout;
        }

        /// <summary>Only absolute https URLs (or plain http to the local machine) without
        /// user info or query are accepted.</summary>
        public static bool IsSafeBaseUrl(string url)
        {
            // Rejects strings that are not absolute URIs, any user-info part, and any query
            // string, because request paths are appended directly after this base.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0
                || uri.Query.Length > 0)
                return false;
            if (uri.Scheme == Uri.UriSchemeHttps) return true;
            // Plain http passes only for the two loopback host names listed; http to any other
            // host, or any scheme other than http and https, returns false.
            return uri.Scheme == Uri.UriSchemeHttp && (uri.Host == "127.0.0.1" || uri.Host == "localhost");
        }

        /// <summary>Every online shop/pull path, authorized by the SESSION token.</summary>
        public Task<AccountReply> ShopAsync(string sessionToken, CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Get, "/v1/shop", sessionToken, null, ParseShop, ct);

        /// <summary>
        /// Sends the SKU with the shop version the client holds. ParseCheckout accepts the reply
        /// only with a non-empty order id and an absolute https checkout URL.
        /// </summary>
        public Task<AccountReply> CheckoutAsync(string sessionToken, string sku, int shopVersion,
            CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Post, "/v1/shop/checkout", sessionToken,
                JsonUtility.ToJson(new CheckoutRequest
                {
                    sku = sku,
                    shopVersion = shopVersion,
                }), ParseCheckout, ct);

        /// <summary>
        /// A null orderId becomes an empty path segment. The id is escaped, so characters such as
        /// '/' cannot add extra segments.
        /// </summary>
        public Task<AccountReply> OrderAsync(string sessionToken, string orderId,
            CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Get, "/v1/shop/orders/" + Uri.EscapeDataString(orderId ?? ""),
                sessionToken, null, ParseOrderStatus, ct);

        /// <summary>
        /// limit is always sent. The cursor parameter is added only when non-empty, so a null
        /// cursor and an empty one both request without it.
        /// </summary>
        public Task<AccountReply> HistoryAsync(string sessionToken, string cursor, int limit,
            CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Get,
                "/v1/me/history?limit=" + limit + (string.IsNullOrEmpty(cursor) ? ""
                    : "&cursor=" + Uri.EscapeDataString(cursor)),
                sessionToken, null, ParseHistory, ct);

        public Task<AccountReply> WalletAsync(string sessionToken, CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Get, "/v1/me/wallet", sessionToken, null, ParseWallet, ct);

        /// <summary>
        /// The banner id goes into the path, escaped, while count, pullId, bannerVersion and
        /// expectedCost travel in the body. Non-200 replies go through ParseShopError, and a 200 is
        /// accepted only with count 1 or 10 matching the number of results.
        /// </summary>
        public Task<AccountReply> PullAsync(string sessionToken, string bannerId, string pullId,
            int bannerVersion, int count, int expectedCost, CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Post,
                "/v1/gacha/" + Uri.EscapeDataString(bannerId ?? "") + "/pull", sessionToken,
                JsonUtility.ToJson(new PullRequest
                {
                    count = count,
                    pullId = pullId,
                    bannerVersion = bannerVersion,
                    expectedCost = expectedCost,
                }), ParsePull, ct);

        /// <summary>
        /// Posts itemId, exchangeId and expectedCost. A success reply needs only an echoed itemId
        /// and a wallet object, and only the wallet is returned.
        /// </summary>
        public Task<AccountReply> ExchangeAsync(string sessionToken, string itemId, string exchangeId,
            int expectedCost, CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Post, "/v1/gacha/shards/exchange", sessionToken,
                JsonUtility.ToJson(new ExchangeRequest
                {
                    itemId = itemId,
                    exchangeId = exchangeId,
                    expectedCost = expectedCost,
                }), ParseExchange, ct);

        /// <summary>
        /// The SKU is escaped into the path, and purchaseId with expectedCost go in the body.
        /// Success returns the wallet plus the renameCards count.
        /// </summary>
        public Task<AccountReply> BuyProductAsync(string sessionToken, string sku, string purchaseId,
            int expectedCost, CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Post,
                "/v1/shop/products/" + Uri.EscapeDataString(sku ?? "") + "/buy", sessionToken,
                JsonUtility.ToJson(new BuyRequest
                {
                    purchaseId = purchaseId,
                    expectedCost = expectedCost,
                }), ParseBuyProduct, ct);

        /// <summary>
        /// Returns owned items, shard and rename-card counts, the equipped list and the equip limit
        /// as read by ParseInventory.
        /// </summary>
        public Task<AccountReply> InventoryAsync(string sessionToken, CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Get, "/v1/me/inventory", sessionToken,
                null, ParseInventory, ct);

        /// <summary>
        /// itemIds must be non-null, since its Count is read at once. Its contents are copied into
        /// a new array at call time, so later changes to the caller's list do not touch the body.
        /// The whole equipped set is sent with PUT.
        /// </summary>
        public Task<AccountReply> LoadoutAsync(string sessionToken, IList<string> itemIds,
            CancellationToken ct = default)
        {
            var items = new string[itemIds.Count];
            itemIds.CopyTo(items, 0);
            return SendAsync(System.Net.Http.HttpMethod.Put, "/v1/me/loadout", sessionToken,
                JsonUtility.ToJson(new LoadoutRequest { items = items }), ParseLoadout, ct);
        }

        public static AccountReply ParseShop(int status, string body)
        {
            // Non-200 replies map through ParseError, with Refused as the fallback for
            // unrecognised codes and statuses.
            if (status != 200) return ParseError(status, body, AccountFailure.Refused);
            var o = Obj.Of(body);
            // The null-conditional reads keep a null root from throwing; the combined check after
            // them fails the reply when the root, 'gacha' or 'me' is missing or not an object.
            var gacha = Obj.Of(o?.Raw("gacha"));
            var me = ReadWallet(Obj.Of(o?.Raw("me")));
            if (o == null || gacha == null || me == null)
                return AccountReply.Fail(AccountFailure.ServiceDown, status);

            var rarities = new List<string>();
            // The rarities list defines the allowed rarity names. Items whose rarity is not in it
            // fail the reply, and ReadBanner keeps shard-per-duplicate values only for these
            // names, in this order. An element Text cannot read is stored as ''.
            foreach (var r in MiniJson.Elements(gacha.Raw("rarities")) ?? new List<string>())
                rarities.Add(MiniJson.Text(r) ?? "");
            // Absent numbers read as 0 and absent strings as '', because Obj.Long and Obj.Str
            // never return null. The scalar shop fields here are not range-checked.
            var shop = new ShopData
            {
                ShopVersion = (int)o.Long("shopVersion"),
                Currency = o.Str("currency"),
                PaymentsMode = o.Str("paymentsMode"),
                BetaWipe = o.Bool("betaWipe"),
                Rarities = rarities,
                Me = me,
                Classes = gacha.Strings("classes"),
                Slots = gacha.Strings("slots"),
            };
            var packs = new List<ShopPack>();
            // One invalid pack fails the whole reply rather than being skipped, so callers get
            // every pack or none. A pack needs a non-empty SKU, at least 1 gem and a price of at
            // least 1. For example, a pack with no priceSatang field reads 0 and fails. Elements
            // that are not objects are dropped silently by Objs.
            foreach (var p in o.Objs("packs"))
            {
                var pack = new ShopPack { Sku = p.Str("sku"), Gems = (int)p.Long("gems"),
                    PriceSatang = p.Long("priceSatang") };
                if (pack.Sku.Length == 0 || pack.Gems < 1 || pack.PriceSatang < 1)
                    return AccountReply.Fail(AccountFailure.ServiceDown, status);
                packs.Add(pack);
            }
            shop.Packs = packs;
            var products = new List<ShopProduct>();
            // Products follow the same all-or-nothing rule but carry no price. Name comes from the
            // 'en' text of the nested 'name' object.
            foreach (var p in o.Objs("products"))
            {
                var product = new ShopProduct { Sku = p.Str("sku"), Gems = (int)p.Long("gems"),
                    Name = Localised(p, "name") };
                if (product.Sku.Length == 0 || product.Gems < 1)
                    return AccountReply.Fail(AccountFailure.ServiceDown, status);
                products.Add(product);
            }
            shop.Products = products;
            var items = new List<ShopItem>();
            // An item needs a non-empty id, a skin of at least 1, and a rarity present in the
            // rarities list. shardCost, class and slot are not checked, so 0 or '' can pass.
            foreach (var it in gacha.Objs("items"))
            {
                var item = new ShopItem
                {
                    Id = it.Str("id"),
                    Skin = (int)it.Long("skin"),
                    Rarity = it.Str("rarity"),
                    ShardCost = (int)it.Long("shardCost"),
                    Name = Localised(it, "name"),
                    Class = it.Str("class"),
                    Slot = it.Str("slot"),
                };
                if (item.Id.Length == 0 || item.Skin < 1 || !rarities.Contains(item.Rarity))
                    return AccountReply.Fail(AccountFailure.ServiceDown, status);
                items.Add(item);
            }
            shop.Items = items;
            var banners = new List<ShopBanner>();
            foreach (var b in gacha.Objs("banners"))
            {
                // ReadBanner returns null for any invalid banner, and that fails the whole shop
                // reply.
                var banner = ReadBanner(b, rarities);
                if (banner == null) return AccountReply.Fail(AccountFailure.ServiceDown, status);
                banners.Add(banner);
            }
            shop.Banners = banners;
            return new AccountReply { HttpStatus = status, Shop = shop };
        }

        /// <summary>
        /// Builds one banner and returns null when the banner or any of its rates is invalid. The
        /// optional fields are filled only after the checks pass.
        /// </summary>
        private static ShopBanner ReadBanner(Obj b, List<string> rarities)
        {
            var banner = new ShopBanner
            {
                Id = b.Str("id"),
                Version = (int)b.Long("version"),
                CostGems = (int)b.Long("costGems"),
                PityGroup = b.Str("pityGroup"),
                PityThreshold = (int)b.Long("pityThreshold"),
                TopRarity = b.Str("topRarity"),
            };
            // endsAt is optional: an empty or unparsable value leaves EndsAt at its default. A
            // timestamp without an offset is read as UTC because of AssumeUniversal, then stored
            // as Unix seconds.
            if (b.Str("endsAt").Length > 0 && DateTimeOffset.TryParse(b.Str("endsAt"),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var t))
                banner.EndsAt = t.ToUnixTimeSeconds();
            var rates = new List<ShopRate>();
            int bp = 0;
            // Each rate needs an item id and a bp of at least 1, and the first bad rate returns
            // null at once. Valid bp values are summed for the total check below.
            foreach (var r in b.Objs("rates"))
            {
                var rate = new ShopRate { ItemId = r.Str("itemId"), Rarity = r.Str("rarity"),
                    Bp = (int)r.Long("bp") };
                if (rate.ItemId.Length == 0 || rate.Bp < 1) return null;
                bp += rate.Bp;
                rates.Add(rate);
            }
            // A banner is valid only with its id, version, cost and pity threshold all set, at
            // least one rate, and rate bp summing to exactly 10000. For example, rates of 9000,
            // 900 and 100 pass, while 9000 and 900 total 9900 and fail.
            if (banner.Id.Length == 0 || banner.Version < 1 || banner.CostGems < 1
                || banner.PityThreshold < 1 || rates.Count == 0 || bp != 10000) return null;
            banner.Rates = rates;
            // shardsPerDuplicate is optional. When present, values are taken in the order of the
            // rarities list, keys outside that list are ignored, and values TryLong cannot read
            // are dropped. A missing object leaves an empty list.
            var dupes = MiniJson.Members(b.Raw("shardsPerDuplicate"));
            var perDupe = new List<KeyValuePair<string, int>>();
            if (dupes != null)
                foreach (var rarity in rarities)
                    if (dupes.TryGetValue(rarity, out var raw) && MiniJson.TryLong(raw, out var n))
                        perDupe.Add(new KeyValuePair<string, int>(rarity, (int)n));
            banner.ShardsPerDuplicate = perDupe;
            banner.Title = Localised(b, "title");
            banner.ArtKey = b.Str("artKey");
            banner.Permanent = b.Bool("permanent");
            // rateSummary rows are copied without checks: unlike rates, they carry no item id and
            // need not reach any total.
            var summary = new List<ShopRate>();
            foreach (var s in b.Objs("rateSummary"))
                summary.Add(new ShopRate { Rarity = s.Str("rarity"), Bp = (int)s.Long("bp") });
            banner.RateSummary = summary;
            return banner;
        }

        /// <summary>
        /// Reads the 'en' entry of a nested object. A missing key, a value that is not an object,
        /// or a missing 'en' all give ''.
        /// </summary>
        private static string Localised(Obj o, string key)
        {
            var text = Obj.Of(o.Raw(key));
            return text?.Str("en") ?? "";
        }

        /// <summary>
        /// Returns null when 'me' is missing, and each caller treats that as ServiceDown. Counter
        /// values TryLong cannot read are skipped, and a missing counter object leaves its
        /// dictionary empty.
        /// </summary>
        private static ShopWallet ReadWallet(Obj me)
        {
            if (me == null) return null;
            var pulls = new Dictionary<string, int>();
            var pullsSinceTop = MiniJson.Members(me.Raw("pullsSinceTop"));
            if (pullsSinceTop != null)
                foreach (var kv in pullsSinceTop)
                    if (MiniJson.TryLong(kv.Value, out var p)) pulls[kv.Key] = (int)p;
            var pity = new Dictionary<string, int>();
            var pityLeft = MiniJson.Members(me.Raw("pityLeft"));
            if (pityLeft != null)
                foreach (var kv in pityLeft)
                    if (MiniJson.TryLong(kv.Value, out var p)) pity[kv.Key] = (int)p;
            // Gem, shard and debt totals read as 0 when absent. Blocked is true only for the
            // literal JSON true.
            return new ShopWallet
            {
                Gems = me.Long("gems"),
                Shards = me.Long("shards"),
                PullsSinceTop = pulls,
                PityLeft = pity,
                Blocked = me.Bool("blocked"),
                DebtGems = me.Long("debtGems"),
            };
        }

        public static AccountReply ParseCheckout(int status, string body)
        {
            if (status != 200) return ParseError(status, body, AccountFailure.Refused);
            var o = Obj.Of(body);
            var url = o?.Str("checkoutUrl") ?? "";
            if (o == null || o.Str("orderId").Length == 0
                || !url.StartsWith("https://", StringComparison.Ordinal)
                || !Uri.TryCreate(url, UriKind.Absolute, out _))
                return AccountReply.Fail(AccountFailure.ServiceDown, status);
            return new AccountReply { HttpStatus = status, OrderId = o.Str("orderId"),
                CheckoutUrl = url, Ref = o.Str("ref") };
        }

        public static AccountReply ParseOrderStatus(int status, string body)
        {
            if (status != 200) return ParseError(status, body, AccountFailure.Refused);
            var o = Obj.Of(body);
            var me = ReadWallet(Obj.Of(o?.Raw("me")));
            var st = o?.Str("status") ?? "";
            // status must be one of the four listed values. Any other value, including an empty
            // one, fails the reply instead of being passed on.
            if (o == null || me == null || o.Str("orderId").Length == 0
                || (st != "open" && st != "paid" && st != "quarantined" && st != "expired"))
                return AccountReply.Fail(AccountFailure.ServiceDown, status);
            var view = new OrderStatusView { OrderId = o.Str("orderId"), Ref = o.Str("ref"),
                Sku = o.Str("sku"), Gems = (int)o.Long("gems"), PriceSatang = o.Long("priceSatang"),
                Currency = o.Str("currency"), Environment = o.Str("environment"), Status = st,
                Refund = o.Str("refund"), CreatedAt = o.Str("createdAt"),
                ExpiresAt = o.Str("expiresAt"), Me = me };
            // The same wallet instance is set on both Order.Me and Wallet.
            return new AccountReply { HttpStatus = status, Order = view, Wallet = me };
        }

        public static AccountReply ParseHistory(int status, string body)
        {
            if (status != 200) return ParseError(status, body, AccountFailure.Refused);
            var o = Obj.Of(body);
            // The 'entries' key must exist, but an empty list is a valid page. Next reads '' when
            // the field is absent.
            if (o == null || o.Raw("entries") == null)
                return AccountReply.Fail(AccountFailure.ServiceDown, status);
            var entries = new List<HistoryEntry>();
            foreach (var e in o.Objs("entries"))
            {
                var kind = e.Str("kind");
                // Kind, time, ref and cost are read for every row. The switch then fills Id from
                // whichever field that kind uses as its own identifier.
                var entry = new HistoryEntry { Kind = kind, At = e.Str("at"), Ref = e.Str("ref"),
                    Cost = (int)e.Long("cost") };
                switch (kind)
                {
                    case "purchase":
                        entry.Id = e.Str("orderId");
                        entry.Sku = e.Str("sku");
                        entry.Gems = (int)e.Long("gems");
                        entry.PriceSatang = e.Long("priceSatang");
                        entry.Currency = e.Str("currency");
                        entry.Environment = e.Str("environment");
                        entry.Status = e.Str("status");
                        entry.Refund = e.Str("refund");
                        break;
                    case "summon":
                        entry.Id = e.Str("pullId");
                        entry.BannerId = e.Str("bannerId");
                        entry.BannerVersion = (int)e.Long("bannerVersion");
                        entry.Count = (int)e.Long("count");
                        entry.Results = ReadDraws(e);
                        break;
                    case "exchange":
                        entry.Id = e.Str("exchangeId");
                        entry.ItemId = e.Str("itemId");
                        break;
                    case "product":
                        entry.Id = e.Str("purchaseId");
                        entry.Sku = e.Str("sku");
                        break;
                    default:
                        continue; // unknown future rows are skipped, never guessed
                }
                entries.Add(entry);
            }
            return new AccountReply { HttpStatus = status,
                History = new HistoryPage { Entries = entries, Next = o.Str("next") } };
        }

        /// <summary>
        /// Unlike ParsePull, history draws are copied without checks, so a draw with n of 0 or an
        /// empty item id is kept.
        /// </summary>
        private static List<DrawView> ReadDraws(Obj o)
        {
            var draws = new List<DrawView>();
            foreach (var d in o.Objs("results"))
                draws.Add(new DrawView { N = (int)d.Long("n"), ItemId = d.Str("itemId"),
                    Rarity = d.Str("rarity"), Pity = d.Bool("pity"),
                    Duplicate = d.Bool("duplicate"), Shards = (int)d.Long("shards") });
            return draws;
        }

        public static AccountReply ParseWallet(int status, string body)
        {
            if (status != 200) return ParseError(status, body, AccountFailure.Refused);
            var o = Obj.Of(body);
            // Only 'gems' is required and read; no other ShopWallet member is set here.
            if (o == null || o.Raw("gems") == null)
                return AccountReply.Fail(AccountFailure.ServiceDown, status);
            return new AccountReply
            {
                HttpStatus = status,
                Wallet = new ShopWallet { Gems = o.Long("gems") },
            };
        }

        /// <summary>
        /// Shared non-200 path for pull, exchange and product purchase. The ParseError result is
        /// kept unless it is Refused and the body's error code equals ErrorDto.CodeConflict. In
        /// that case the method returns IdempotencyConflict carrying only the status.
        /// </summary>
        private static AccountReply ParseShopError(int status, string body)
        {
            var e = ParseError(status, body, AccountFailure.Refused);
            return e.Failure == AccountFailure.Refused
                    && SafeParse<ErrorDto>(body)?.error == ErrorDto.CodeConflict
                ? AccountReply.Fail(AccountFailure.IdempotencyConflict, status) : e;
        }

        public static AccountReply ParsePull(int status, string body)
        {
            if (status != 200) return ParseShopError(status, body);
            var o = Obj.Of(body);
            var me = ReadWallet(Obj.Of(o?.Raw("me")));
            // A 200 needs the root object, a parsable 'me' wallet and a non-empty pullId;
            // otherwise the reply is ServiceDown.
            if (o == null || me == null || o.Str("pullId").Length == 0)
                return AccountReply.Fail(AccountFailure.ServiceDown, status);
            var draws = new List<DrawView>();
            foreach (var d in o.Objs("results"))
            {
                // Every draw needs n of at least 1 and a non-empty item id, and one bad draw fails
                // the reply.
                var draw = new DrawView { N = (int)d.Long("n"), ItemId = d.Str("itemId"),
                    Rarity = d.Str("rarity"), Pity = d.Bool("pity"),
                    Duplicate = d.Bool("duplicate"), Shards = (int)d.Long("shards") };
                if (draw.N < 1 || draw.ItemId.Length == 0)
                    return AccountReply.Fail(AccountFailure.ServiceDown, status);
                draws.Add(draw);
            }
            // count must be 1 or 10 and must equal the number of parsed results. For example,
            // count 10 with 9 results fails, and so does count 5 with 5 results. Result elements
            // that are not objects are dropped by Objs, so they also make the counts differ.
            int count = (int)o.Long("count");
            if (draws.Count != count || (count != 1 && count != 10))
                return AccountReply.Fail(AccountFailure.ServiceDown, status);
            var pull = new PullView { PullId = o.Str("pullId"), BannerId = o.Str("bannerId"),
                BannerVersion = (int)o.Long("bannerVersion"), Count = count,
                Cost = (int)o.Long("cost"), Draws = draws };
            return new AccountReply { HttpStatus = status, Pull = pull, Wallet = me };
        }

        public static AccountReply ParseExchange(int status, string body)
        {
            if (status != 200) return ParseShopError(status, body);
            var o = Obj.Of(body);
            var me = ReadWallet(Obj.Of(o?.Raw("me")));
            // A 200 needs the wallet and a non-empty echoed itemId. Only the wallet is returned.
            return o != null && me != null && o.Str("itemId").Length > 0
                ? new AccountReply { HttpStatus = status, Wallet = me }
                : AccountReply.Fail(AccountFailure.ServiceDown, status);
        }

        public static AccountReply ParseBuyProduct(int status, string body)
        {
            if (status != 200) return ParseShopError(status, body);
            var o = Obj.Of(body);
            var me = ReadWallet(Obj.Of(o?.Raw("me")));
            // A 200 needs the wallet and a non-empty echoed sku. renameCards reads 0 when absent.
            return o != null && me != null && o.Str("sku").Length > 0
                ? new AccountReply { HttpStatus = status, Wallet = me,
                    RenameCards = o.Long("renameCards") }
                : AccountReply.Fail(AccountFailure.ServiceDown, status);
        }

        public static AccountReply ParseInventory(int status, string body)
        {
            if (status != 200) return ParseError(status, body, AccountFailure.Refused);
            var o = Obj.Of(body);
            // 'items' must exist but may be empty. Any row without an id fails the whole reply.
            if (o == null || o.Raw("items") == null)
                return AccountReply.Fail(AccountFailure.ServiceDown, status);
            var rows = new List<OwnedItem>();
            foreach (var r in o.Objs("items"))
            {
                var row = new OwnedItem { Id = r.Str("id"), Skin = (int)r.Long("skin"),
                    Rarity = r.Str("rarity"), Name = Localised(r, "name"),
                    Class = r.Str("class"), Slot = r.Str("slot") };
                if (row.Id.Length == 0) return AccountReply.Fail(AccountFailure.ServiceDown, status);
                rows.Add(row);
            }
            // A maxEquipped of 0 or below falls back to 10. An absent field reads 0 through Long,
            // so it also becomes 10.
            int max = (int)o.Long("maxEquipped");
            var inv = new InventoryData { Items = rows, Shards = o.Long("shards"),
                RenameCards = o.Long("renameCards"), Equipped = o.Strings("equipped"),
                MaxEquipped = max > 0 ? max : 10 };
            return new AccountReply { HttpStatus = status, Inventory = inv };
        }

        public static AccountReply ParseLoadout(int status, string body)
        {
            if (status != 200)
            {
                var e = ParseError(status, body, AccountFailure.Refused);
                // ConflictItems is read from the error body's 'items' list only for SlotConflict.
                // A missing list gives an empty array.
                if (e.Failure == AccountFailure.SlotConflict)
                    e.ConflictItems = (Obj.Of(body)?.Strings("items") ?? new List<string>()).ToArray();
                return e;
            }
            var o = Obj.Of(body);
            // Success requires the 'equipped' key, and its strings are returned as the resulting
            // equipped set.
            return o != null && o.Raw("equipped") != null
                ? new AccountReply { HttpStatus = status, Equipped = o.Strings("equipped").ToArray() }
                : AccountReply.Fail(AccountFailure.ServiceDown, status);
        }

        /// <summary>
        /// No Authorization header is sent, because bearer is null. clientKey must be non-null,
        /// since Convert.ToBase64String throws on null before any request is made. confirmPublicId
        /// is optional.
        /// </summary>
        public Task<AccountReply> LoginAsync(LoginProvider provider, string code, string codeVerifier,
            string redirectUri, byte[] clientKey, bool rememberMe, CancellationToken ct = default,
            string confirmPublicId = null)
        {
            var json = JsonUtility.ToJson(new LoginRequest
            {
                provider = WireName(provider),
                code = code,
                codeVerifier = codeVerifier,
                redirectUri = redirectUri,
                clientKey = Convert.ToBase64String(clientKey),
                rememberMe = rememberMe,
                confirmPublicId = confirmPublicId,
            });
            return SendAsync(System.Net.Http.HttpMethod.Post, "/v1/auth/login", null, json, ParseLogin, ct);
        }

        public Task<AccountReply> MeAsync(string sessionToken, CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Get, "/v1/me", sessionToken, null, ParseMe, ct);

        /// <summary>
        /// Sends the running build id and a platform tag: 'win' for the Windows player, 'mac' for
        /// the macOS player, and 'other' for every other platform, including the editor. Failures
        /// fall back to LoginFailed.
        /// </summary>
        public Task<AccountReply> GameTokenAsync(string sessionToken, CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Post, "/v1/game-token", sessionToken,
                JsonUtility.ToJson(new GameTokenRequest
                {
                    buildVersion = ClosedTestConfig.RunningBuildId(),
                    platform = Application.platform == RuntimePlatform.WindowsPlayer ? "win"
                        : Application.platform == RuntimePlatform.OSXPlayer ? "mac" : "other",
                }), ParseGameToken, ct);

        /// <summary>
        /// Authenticated only by the signup ticket in the body, not by a header. As with
        /// LoginAsync, clientKey must be non-null. A 200 reply is read by ParseLogin.
        /// </summary>
        public Task<AccountReply> SignupAsync(string signupTicket, int birthYear, bool thirteenDeclared,
            bool guardianConfirmed, int tosVersion, string nickname, byte[] clientKey, bool rememberMe,
            CancellationToken ct = default)
        {
            var json = JsonUtility.ToJson(new SignupRequest
            {
                signupTicket = signupTicket,
                birthYear = birthYear,
                thirteenDeclared = thirteenDeclared,
                guardianConfirmed = guardianConfirmed,
                tosVersion = tosVersion,
                nickname = nickname,
                clientKey = Convert.ToBase64String(clientKey),
                rememberMe = rememberMe,
            });
            return SendAsync(System.Net.Http.HttpMethod.Post, "/v1/auth/signup", null, json, ParseSignup, ct);
        }

        /// <summary>
        /// One credential slot carries either a signup ticket, sent with the 'Signup' scheme, or a
        /// session token, sent with 'Bearer'; isSignupTicket chooses which.
        /// </summary>
        public Task<AccountReply> NicknameAvailableAsync(string credential, bool isSignupTicket, string name,
            CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Get,
                "/v1/nickname/available?name=" + Uri.EscapeDataString(name ?? ""), credential, null,
                ParseAvailable, ct, isSignupTicket ? "Signup" : "Bearer");

        /// <summary>
        /// idempotencyKey travels in the body. A success reply must echo a non-empty nickname.
        /// </summary>
        public Task<AccountReply> RenameAsync(string sessionToken, string name, string idempotencyKey,
            CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Post, "/v1/me/nickname", sessionToken,
                JsonUtility.ToJson(new NameRequest
                {
                    name = name,
                    idempotencyKey = idempotencyKey,
                }), ParseRename, ct);

        /// <summary>
        /// Any 2xx counts as accepted; ParseDone does not read the body on success.
        /// </summary>
        public Task<AccountReply> AcceptTosAsync(string sessionToken, int version,
            CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Post, "/v1/me/tos", sessionToken,
                JsonUtility.ToJson(new TosRequest { version = version }), ParseDone, ct);

        /// <summary>
        /// Sends an empty JSON object as the body, and any 2xx status counts as done.
        /// </summary>
        public Task<AccountReply> DeleteAccountAsync(string sessionToken, CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Post, "/v1/me/delete", sessionToken, "{}", ParseDone, ct);

        /// <summary>
        /// Linking and unlinking both return the resulting provider list parsed by ParseLink.
        /// </summary>
        public Task<AccountReply> LinkAsync(string sessionToken, LoginProvider provider, string code,
            string codeVerifier, string redirectUri, CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Post, "/v1/auth/link", sessionToken,
                JsonUtility.ToJson(new LinkRequest
                {
                    provider = WireName(provider),
                    code = code,
                    codeVerifier = codeVerifier,
                    redirectUri = redirectUri,
                }), ParseLink, ct);

        public Task<AccountReply> UnlinkAsync(string sessionToken, LoginProvider provider,
            CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Delete, "/v1/auth/link/" + WireName(provider),
                sessionToken, null, ParseLink, ct);

        /// <summary>
        /// Discord maps to 'discord'; every other provider value maps to 'google'.
        /// </summary>
        private static string WireName(LoginProvider provider)
            => provider == LoginProvider.Discord ? "discord" : "google";

        public static AccountReply ParseLink(int status, string body)
        {
            // A 200 whose body does not parse still succeeds, with an empty provider array.
            if (status != 200) return ParseError(status, body, AccountFailure.Refused);
            return new AccountReply { HttpStatus = status,
                Providers = SafeParse<ProvidersDto>(body)?.providers ?? new string[0] };
        }

        /// <summary>
        /// A null text is sent as ''.
        /// </summary>
        public Task<AccountReply> PrivacyRequestAsync(string sessionToken, string kind, string text,
            CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Post, "/v1/me/privacy-request", sessionToken,
                JsonUtility.ToJson(new PrivacyBody { kind = kind, text = text ?? "" }), ParseDone, ct);

        /// <summary>
        /// A null text is sent as ''; targetPublicId and reason are passed through unchecked.
        /// </summary>
        public Task<AccountReply> ReportAsync(string sessionToken, string targetPublicId, string reason,
            string text, CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Post, "/v1/reports", sessionToken,
                JsonUtility.ToJson(new ReportRequest
                {
                    targetPublicId = targetPublicId,
                    reason = reason,
                    text = text ?? "",
                }), ParseDone, ct);

        public Task<AccountReply> ProfileAsync(string sessionToken, string publicId,
            CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Get, "/v1/players/" + Uri.EscapeDataString(publicId ?? ""),
                sessionToken, null, ParseProfile, ct);

        public static AccountReply ParseProfile(int status, string body)
        {
            if (status != 200) return ParseError(status, body, AccountFailure.Refused);
            // publicId is the only required field. Null strings in the profile or its matches
            // become '', and a missing matches array gives an empty list.
            var dto = SafeParse<ProfileDto>(body);
            if (dto == null || string.IsNullOrEmpty(dto.publicId))
                return AccountReply.Fail(AccountFailure.ServiceDown, status);
            var matches = new List<ProfileMatch>();
            if (dto.matches != null)
                foreach (var m in dto.matches)
                    matches.Add(new ProfileMatch { MatchId = m.matchId ?? "", Mode = m.mode ?? "",
                        Arena = m.arena ?? "", EndedAt = m.endedAt, ClassId = m.classId ?? "",
                        Outcome = m.outcome ?? "", Kills = m.kills, Deaths = m.deaths, Rated = m.rated });
            var profile = new PlayerProfile { PublicId = dto.publicId, Nickname = dto.nickname ?? "",
                BetaTester = dto.betaTester, Rank = dto.rank ?? "", RatedGames = dto.ratedGames,
                RatedWins = dto.ratedWins, Matches = matches };
            return new AccountReply { HttpStatus = status, Profile = profile };
        }

        public Task<AccountReply> BlocksAsync(string sessionToken, CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Get, "/v1/me/blocks", sessionToken, null, ParseBlocks, ct);

        /// <summary>
        /// PUT with an empty object body; DELETE to the same path unblocks.
        /// </summary>
        public Task<AccountReply> BlockAsync(string sessionToken, string publicId,
            CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Put, "/v1/me/blocks/" + Uri.EscapeDataString(publicId ?? ""),
                sessionToken, "{}", ParseDone, ct);

        public Task<AccountReply> UnblockAsync(string sessionToken, string publicId,
            CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Delete, "/v1/me/blocks/" + Uri.EscapeDataString(publicId ?? ""),
                sessionToken, null, ParseDone, ct);

        public static AccountReply ParseBlocks(int status, string body)
        {
            if (status != 200) return ParseError(status, body, AccountFailure.Refused);
            // A body that does not parse fails, but a parsed body without 'blocks' gives an empty
            // array.
            var dto = SafeParse<BlocksDto>(body);
            if (dto == null) return AccountReply.Fail(AccountFailure.ServiceDown, status);
            var blocks = new List<BlockedPlayer>();
            if (dto.blocks != null)
                foreach (var b in dto.blocks)
                    blocks.Add(new BlockedPlayer { PublicId = b.publicId ?? "", Nickname = b.nickname ?? "" });
            return new AccountReply { HttpStatus = status, Blocks = blocks.ToArray() };
        }

        /// <summary>
        /// The id is formatted with the invariant culture, so the path segment holds plain digits.
        /// </summary>
        public Task<AccountReply> AckWarningAsync(string sessionToken, long warningId,
            CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Post,
                "/v1/me/warnings/" + warningId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/ack",
                sessionToken, "{}", ParseDone, ct);

        public Task<AccountReply> GetSettingsAsync(string sessionToken, CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Get, "/v1/me/settings", sessionToken, null, ParseSettings, ct);

        /// <summary>
        /// The expected version goes into an If-Match header as plain digits, and jsonBody is sent
        /// as given, without checks. A 200 reply must carry the new version, which ParseSaved
        /// reads.
        /// </summary>
        public Task<AccountReply> PutSettingsAsync(string sessionToken, int version, string jsonBody,
            CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Put, "/v1/me/settings", sessionToken, jsonBody, ParseSaved,
                ct, "Bearer", version.ToString(System.Globalization.CultureInfo.InvariantCulture));

        public static AccountReply ParseSettings(int status, string body)
        {
            if (status != 200) return ParseError(status, body, AccountFailure.Refused);
            // Read through MiniJson.Members rather than JsonUtility, so keybindings, builds and
            // classSex stay as the raw value text Members returned. version must be digits only,
            // because NumberStyles.None rejects signs, spaces and decimal points, and it must be
            // at least 1. All four keys must be present.
            var m = MiniJson.Members(body);
            if (m == null || !m.TryGetValue("version", out var rawVersion)
                || !int.TryParse(rawVersion, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var version)
                || version < 1
                || !m.TryGetValue("keybindings", out var keybindings)
                || !m.TryGetValue("builds", out var builds)
                || !m.TryGetValue("classSex", out var classSex))
                return AccountReply.Fail(AccountFailure.ServiceDown, status);
            return new AccountReply { HttpStatus = status, SettingsVersion = version,
                SettingsKeybindings = keybindings, SettingsBuilds = builds, SettingsClassSex = classSex };
        }

        public static AccountReply ParseSaved(int status, string body)
        {
            if (status != 200) return ParseError(status, body, AccountFailure.Refused);
            var dto = SafeParse<VersionDto>(body);
            // A version of 0 and an unparsable body both fail, so a successful save always yields
            // a SettingsVersion of at least 1.
            return dto != null && dto.version >= 1
                ? new AccountReply { HttpStatus = status, SettingsVersion = dto.version }
                : AccountReply.Fail(AccountFailure.ServiceDown, status);
        }

        /// <summary>
        /// everywhere selects the logout-all path. The inline parser ignores the body: any 2xx
        /// gives an empty success reply, and a failure is mapped from the status alone. For
        /// example, 401 gives Unauthorized, 503 gives ServiceDown, and 400 gives LoginFailed.
        /// </summary>
        public Task<AccountReply> LogoutAsync(string sessionToken, bool everywhere = false,
            CancellationToken ct = default)
            => SendAsync(System.Net.Http.HttpMethod.Post, everywhere ? "/v1/auth/logout-all" : "/v1/auth/logout",
                sessionToken, "{}",
                (status, _) => status / 100 == 2 ? new AccountReply()
                    : ParseError(status, "", AccountFailure.LoginFailed), ct);

        /// <summary>
        /// Common path for every request. It returns NotConfigured with status 0 when the base URL
        /// fails IsSafeBaseUrl, so nothing is sent in that case. The parser sees every status,
        /// error ones included, and only the transport exceptions in the filter below are caught.
        /// </summary>
        private async Task<AccountReply> SendAsync(System.Net.Http.HttpMethod method, string path,
            string bearer, string jsonBody, Func<int, string, AccountReply> parse, CancellationToken ct,
            string scheme = "Bearer", string ifMatch = null)
        {
            if (!IsSafeBaseUrl(_baseUrl)) return AccountReply.Fail(AccountFailure.NotConfigured, 0);
            try
            {
                using (var request = new HttpRequestMessage(method, _baseUrl + path))
                {
                    // A null credential sends no Authorization header. The scheme is Bearer unless
                    // the caller passes another, such as Signup.
                    if (bearer != null)
                        request.Headers.Authorization = new AuthenticationHeaderValue(scheme, bearer);
                    // TryAddWithoutValidation skips header-format validation, so the plain version
                    // digits are sent as they are.
                    if (ifMatch != null)
                        request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
                    if (jsonBody != null)
                        request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                    using (var response = await _http.SendAsync(request, ct))
                    {
                        // The body is read for every status, so error replies reach ParseError
                        // with their error code intact.
                        var body = await response.Content.ReadAsStringAsync();
                        var reply = parse((int)response.StatusCode, body);
                        // A Retry-After value set by the parser wins. Otherwise a delta from the
                        // header is rounded up to whole seconds, so 1.2 s becomes 2. A Retry-After
                        // given as a date has no Delta and leaves the value at 0.
                        if (reply.RetryAfterSeconds == 0)
                        {
                            var wait = response.Headers.RetryAfter?.Delta;
                            if (wait.HasValue)
                                reply.RetryAfterSeconds = (int)Math.Ceiling(wait.Value.TotalSeconds);
                        }
                        return reply;
                    }
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException
                || e is OperationCanceledException || e is System.IO.IOException
                || e is InvalidOperationException)
            {
                // Network errors, timeouts and cancellation through ct all become ServiceDown with
                // status 0 instead of exceptions, so the reply alone does not tell them apart.
                // Exception types outside the filter still propagate.
                return AccountReply.Fail(AccountFailure.ServiceDown, 0);
            }
        }

        public static AccountReply ParseLogin(int status, string body)
        {
            if (status != 200) return ParseError(status, body, AccountFailure.LoginFailed);
            var dto = SafeParse<LoginDto>(body);
            if (dto == null) return AccountReply.Fail(AccountFailure.ServiceDown, status);
            // A non-empty signupTicket takes precedence: the reply carries only the ticket, and
            // any session fields in the body are ignored.
            if (!string.IsNullOrEmpty(dto.signupTicket))
                return new AccountReply { HttpStatus = status, SignupTicket = dto.signupTicket };
            // Without a ticket, a 200 needs both a session token and an account object.
            if (string.IsNullOrEmpty(dto.sessionToken) || dto.account == null)
                return AccountReply.Fail(AccountFailure.ServiceDown, status);
            return new AccountReply { HttpStatus = status, SessionToken = dto.sessionToken,
                Account = ToInfo(dto.account), DeletionCancelled = dto.deletionCancelled };
        }

        public static AccountReply ParseSignup(int status, string body)
        {
            // Non-200 replies use Refused as the fallback instead of LoginFailed; a 200 is read
            // exactly as a login reply.
            if (status != 200) return ParseError(status, body, AccountFailure.Refused);
            return ParseLogin(status, body);
        }

        public static AccountReply ParseAvailable(int status, string body)
        {
            if (status != 200) return ParseError(status, body, AccountFailure.Refused);
            var dto = SafeParse<AvailableDto>(body);
            if (dto == null) return AccountReply.Fail(AccountFailure.ServiceDown, status);
            // available true is an empty success. Otherwise reason picks the failure, and any
            // reason other than taken, locked or banned, including an empty one, becomes
            // NicknameInvalid.
            if (dto.available) return new AccountReply { HttpStatus = status };
            AccountFailure failure;
            switch (dto.reason)
            {
                case "taken": failure = AccountFailure.NicknameTaken; break;
                case "locked": failure = AccountFailure.NicknameLocked; break;
                case "banned": failure = AccountFailure.NicknameBanned; break;
                default: failure = AccountFailure.NicknameInvalid; break;
            }
            return AccountReply.Fail(failure, status);
        }

        public static AccountReply ParseRename(int status, string body)
        {
            if (status != 200) return ParseError(status, body, AccountFailure.Refused);
            var dto = SafeParse<NicknameDto>(body);
            // A success needs a non-empty nickname; a body that does not parse leaves dto null,
            // and the null-conditional sends it to ServiceDown.
            return !string.IsNullOrEmpty(dto?.nickname)
                ? new AccountReply { HttpStatus = status, Nickname = dto.nickname }
                : AccountReply.Fail(AccountFailure.ServiceDown, status);
        }

        public static AccountReply ParseDone(int status, string body)
        {
            // Accepts any 2xx, for example 204 with an empty body.
            if (status / 100 != 2) return ParseError(status, body, AccountFailure.Refused);
            return new AccountReply { HttpStatus = status };
        }

        public static AccountReply ParseMe(int status, string body)
        {
            if (status != 200) return ParseError(status, body, AccountFailure.LoginFailed);
            var dto = SafeParse<MeDto>(body);
            // An account with a non-empty public id is required. Missing providers or warnings
            // become empty arrays, and warning texts default to ''.
            if (dto?.account == null || string.IsNullOrEmpty(dto.account.publicId))
                return AccountReply.Fail(AccountFailure.ServiceDown, status);
            var warnings = new List<AccountWarning>();
            if (dto.warnings != null)
                foreach (var w in dto.warnings)
                    warnings.Add(new AccountWarning { Id = w.id, Text = w.text ?? "" });
            return new AccountReply { HttpStatus = status, Account = ToInfo(dto.account),
                NeedsTos = dto.needsTos, FreeRename = dto.freeRename,
                Providers = dto.providers ?? new string[0], Warnings = warnings.ToArray() };
        }

        public static AccountReply ParseGameToken(int status, string body)
        {
            if (status != 200) return ParseError(status, body, AccountFailure.LoginFailed);
            var dto = SafeParse<GameTokenDto>(body);
            // The token arrives as base64 and is decoded here. Invalid base64 is caught and, like
            // a missing or empty token or an unparsed body, ends in ServiceDown.
            byte[] token = null;
            try
            {
                token = string.IsNullOrEmpty(dto?.gameToken) ? null : Convert.FromBase64String(dto.gameToken);
            }
            catch (FormatException)
            {
            }
            if (token == null || token.Length == 0)
                return AccountReply.Fail(AccountFailure.ServiceDown, status);
            // dto is non-null here, because a null dto leaves token null and returns above.
            return new AccountReply { HttpStatus = status, GameToken = token, GameTokenExpiresAt = dto.expiresAt };
        }

        /// <summary>
        /// Maps the wire 'error' code to an AccountFailure for any failed reply. Known codes win
        /// over the status, and three codes map straight to the caller's fallback.
        /// </summary>
        public static AccountReply ParseError(int status, string body,
            AccountFailure fallback = AccountFailure.LoginFailed)
        {
            // A body that is empty or not JSON gives a default ErrorDto whose code is '', and that
            // lands in the default branch.
            var e = SafeParse<ErrorDto>(body) ?? new ErrorDto();
            AccountFailure failure;
            switch (e.error)
            {
                case "other_account": failure = AccountFailure.OtherAccount; break;
                case "unauthorized": failure = AccountFailure.Unauthorized; break;
                case "not_beta_tester": failure = AccountFailure.NotBetaTester; break;
                case "banned": failure = AccountFailure.Banned; break;
                case "provider_busy": failure = AccountFailure.ProviderBusy; break;
                case "beta_requires_discord": failure = AccountFailure.BetaRequiresDiscord; break;
                case "needs_tos": failure = AccountFailure.NeedsTos; break;
                case "pending_delete": failure = AccountFailure.PendingDelete; break;
                case "rename_required": failure = AccountFailure.RenameRequired; break;
                case "reauth_required": failure = AccountFailure.ReauthRequired; break;
                case "under_age": failure = AccountFailure.UnderAge; break;
                case "bad_birth_year": failure = AccountFailure.BadBirthYear; break;
                case "thirteen_required": failure = AccountFailure.ThirteenRequired; break;
                case "guardian_required": failure = AccountFailure.GuardianRequired; break;
                case "bad_ticket": failure = AccountFailure.SignupExpired; break;
                case "tos_changed": failure = AccountFailure.TosChanged; break;
                case "bad_nickname": failure = AccountFailure.NicknameInvalid; break;
                case "nickname_banned": failure = AccountFailure.NicknameBanned; break;
                case "nickname_taken": failure = AccountFailure.NicknameTaken; break;
                case "nickname_locked": failure = AccountFailure.NicknameLocked; break;
                case "renames_disabled": failure = AccountFailure.RenamesDisabled; break;
                case "no_rename_card": failure = AccountFailure.NoRenameCard; break;
                case "identity_in_use": failure = AccountFailure.IdentityInUse; break;
                case "already_linked": failure = AccountFailure.AlreadyLinked; break;
                case "last_link": failure = AccountFailure.LastLink; break;
                case "discord_required": failure = AccountFailure.DiscordRequired; break;
                case "not_linked": failure = AccountFailure.NotLinked; break;
                case "version_conflict": failure = AccountFailure.VersionConflict; break;
                case "limit":
                case "rate_limited": failure = AccountFailure.RateLimited; break;
                case "idempotency_conflict": failure = AccountFailure.IdempotencyConflict; break;
                case "offer_changed": failure = AccountFailure.OfferChanged; break;
                case "insufficient_gems": failure = AccountFailure.InsufficientGems; break;
                case "wallet_blocked": failure = AccountFailure.WalletBlocked; break;
                case "not_owned": failure = AccountFailure.NotOwned; break;
                case "already_owned": failure = AccountFailure.AlreadyOwned; break;
                case "insufficient_shards": failure = AccountFailure.InsufficientShards; break;
                case "payments_unavailable": failure = AccountFailure.PaymentsUnavailable; break;
                case "unknown_banner":
                case "unknown_item":
                case "unknown_sku": failure = AccountFailure.UnknownOffer; break;
                case "not_allowed": failure = AccountFailure.NotAllowed; break;
                case "slot_conflict": failure = AccountFailure.SlotConflict; break;
                case "unknown_order": failure = AccountFailure.UnknownOrder; break;
                case "too_large": failure = AccountFailure.TooLarge; break;
                // These codes take the fallback even on a 5xx or 429 status, bypassing the status
                // rules in the default branch.
                case "provider_unsupported":
                case "code_exchange_failed":
                case "bad_request": failure = fallback; break;
                default:
                    // Unknown codes go by status: 401 gives Unauthorized; 5xx, 429 and 0 give
                    // ServiceDown; anything else gives the fallback. For example, an empty 404
                    // with fallback Refused gives Refused, and an empty 502 gives ServiceDown.
                    failure = status == 401 ? AccountFailure.Unauthorized
                        : status >= 500 || status == 429 || status == 0 ? AccountFailure.ServiceDown
                        : fallback;
                    break;
            }
            // The ban, form and ToS fields are copied for every failure, and they read 0 or ''
            // when the body lacks them.
            return new AccountReply { Failure = failure, HttpStatus = status, FormUrl = e.formUrl ?? "",
                BanUntil = e.until, BanReason = e.reason ?? "", TosVersion = e.tosVersion };
        }

        /// <summary>
        /// d must be non-null, and each caller checks the account before calling. Null strings
        /// become ''.
        /// </summary>
        private static AccountInfo ToInfo(AccountDto d)
            => new AccountInfo { PublicId = d.publicId ?? "", Nickname = d.nickname ?? "",
                BetaTester = d.betaTester };

        /// <summary>
        /// Returns null for null, empty or whitespace bodies and for any exception JsonUtility
        /// throws, so callers handle missing and malformed bodies with one null check.
        /// </summary>
        private static T SafeParse<T>(string body) where T : class
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                return JsonUtility.FromJson<T>(body);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Raw-field view over the flat JSON subset the contract needs:
        /// scalar text as UNQUOTED text, nested objects/lists as raw JSON text.</summary>
        private sealed class Obj
        {
            /// <summary>
            /// Maps each member name to its raw value text, as returned by MiniJson.Members.
            /// </summary>
            private readonly Dictionary<string, string> _m;

            private Obj(Dictionary<string, string> m) => _m = m;

            /// <summary>
            /// Returns null whenever MiniJson.Members does, so callers can chain ?. through nested
            /// lookups.
            /// </summary>
            public static Obj Of(string raw)
            {
                var m = MiniJson.Members(raw);
                return m == null ? null : new Obj(m);
            }

            /// <summary>
            /// Returns null for an absent key, which Str, Long and Bool turn into '', 0 and false.
            /// </summary>
            public string Raw(string key) => _m.TryGetValue(key, out var v) ? v : null;

            public string Str(string key) => MiniJson.Text(Raw(key)) ?? "";

            /// <summary>
            /// Any value TryLong cannot read is treated the same as an absent one and gives 0.
            /// </summary>
            public long Long(string key) => MiniJson.TryLong(Raw(key), out var n) ? n : 0;

            /// <summary>
            /// Only the exact text true counts; an absent value, false or any other text gives
            /// false.
            /// </summary>
            public bool Bool(string key) => Raw(key) == "true";

            /// <summary>
            /// Elements that do not form an object are skipped silently, and a key for which
            /// Elements returns null gives an empty list.
            /// </summary>
            public List<Obj> Objs(string key)
            {
                var items = new List<Obj>();
                foreach (var e in MiniJson.Elements(Raw(key)) ?? new List<string>())
                {
                    var o = Of(e);
                    if (o != null) items.Add(o);
                }
                return items;
            }

            /// <summary>
            /// Elements whose Text is null are skipped, so the result holds only readable strings.
            /// </summary>
            public List<string> Strings(string key)
            {
                var items = new List<string>();
                foreach (var e in MiniJson.Elements(Raw(key)) ?? new List<string>())
                {
                    var s = MiniJson.Text(e);
                    if (s != null) items.Add(s);
                }
                return items;
            }
        }

        /// <summary>
        /// clientKey carries the base64 text of the key bytes; the other fields are sent as the
        /// caller gave them.
        /// </summary>
        [Serializable]
        private sealed class LoginRequest
        {
            public string provider;
            public string code;
            public string codeVerifier;
            public string redirectUri;
            public string clientKey;
            public bool rememberMe;
            public string confirmPublicId;
        }

        [Serializable]
        private sealed class GameTokenRequest
        {
            public string buildVersion;
            public string platform;
        }

        /// <summary>
        /// Signup body: clientKey is base64 text, as in LoginRequest.
        /// </summary>
        [Serializable]
        private sealed class SignupRequest
        {
            public string signupTicket;
            public int birthYear;
            public bool thirteenDeclared;
            public bool guardianConfirmed;
            public int tosVersion;
            public string nickname;
            public string clientKey;
            public bool rememberMe;
        }

        [Serializable]
        private sealed class NameRequest
        {
            public string name;
            public string idempotencyKey;
        }

        [Serializable]
        private sealed class TosRequest
        {
            public int version;
        }

        [Serializable]
        private sealed class LinkRequest
        {
            public string provider;
            public string code;
            public string codeVerifier;
            public string redirectUri;
        }

        [Serializable]
        private sealed class ProvidersDto
        {
            public string[] providers;
        }

        [Serializable]
        private sealed class PrivacyBody
        {
            public string kind;
            public string text;
        }

        [Serializable]
        private sealed class ReportRequest
        {
            public string targetPublicId;
            public string reason;
            public string text;
        }

        [Serializable]
        private sealed class BlockDto
        {
            public string publicId = "";
            public string nickname = "";
        }

        [Serializable]
        private sealed class ProfileMatchDto
        {
            public string matchId = "";
            public string mode = "";
            public string arena = "";
            public long endedAt;
            public string classId = "";
            public string outcome = "";
            public int kills;
            public int deaths;
            public bool rated;
        }

        [Serializable]
        private sealed class ProfileDto
        {
            public string publicId = "";
            public string nickname = "";
            public bool betaTester;
            public string rank = "";
            public int ratedGames;
            public int ratedWins;
            public ProfileMatchDto[] matches;
        }

        [Serializable]
        private sealed class BlocksDto
        {
            public BlockDto[] blocks;
        }

        [Serializable]
        private sealed class VersionDto { public int version; }

        [Serializable]
        private sealed class AccountDto
        {
            public string publicId = "";
            public string nickname = "";
            public bool betaTester;
        }

        [Serializable]
        private sealed class LoginDto
        {
            public string sessionToken = "";
            public long expiresAt;
            public AccountDto account;
            public bool deletionCancelled;
            public string signupTicket = "";
        }

        [Serializable]
        private sealed class WarningDto
        {
            public long id;
            public string text = "";
        }

        [Serializable]
        private sealed class MeDto
        {
            public AccountDto account;
            public bool needsTos;
            public bool freeRename;
            public string[] providers;
            public WarningDto[] warnings;
        }

        [Serializable]
        private sealed class AvailableDto
        {
            public bool available;
            public string reason = "";
        }

        [Serializable]
        private sealed class NicknameDto { public string nickname = ""; }

        [Serializable]
        private sealed class GameTokenDto
        {
            public string gameToken = "";
            public long expiresAt;
        }

        /// <summary>
        /// Fields read from every error body. until and reason fill the ban fields, while formUrl
        /// and tosVersion fill the matching reply fields.
        /// </summary>
        [Serializable]
        private sealed class ErrorDto
        {
            // Value of the wire's "error" field that marks a replayed request id.
            public const string CodeConflict = "idempotency_conflict";

            public long until;
            public int tosVersion;
            public string error = "";
            public string formUrl = "";
            public string reason = "";
        }
    }
}
