// Stand-in for the account service's store and rules (the real service is not in the repository):
// accounts, provider identities, sessions, wallets, inventories, orders and history, held in memory
// for one run. Every call answers what the client's AccountApi parses: a JSON body on success, or
// {"error":"code"} with a status. The gates stay in force: beta tester, terms version, age, ban,
// pending deletion; checkout never collects money, so an order stays unpaid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.AccountService
{
    /// <summary>Status and body of one answer; a null body is an empty 2xx.</summary>
    public readonly record struct Reply(int Status, JsonNode Body);

    public sealed record LoginBody(string Provider, string Code, string CodeVerifier, string RedirectUri,
        string ClientKey, bool RememberMe, string ConfirmPublicId);

    public sealed record SignupBody(string SignupTicket, int BirthYear, bool ThirteenDeclared, bool GuardianConfirmed,
        int TosVersion, string Nickname, string ClientKey, bool RememberMe);

    public sealed record LinkBody(string Provider, string Code, string CodeVerifier, string RedirectUri);

    public sealed record NameBody(string Name, string IdempotencyKey);

    public sealed record VersionBody(int Version);

    public sealed record ReportBody(string TargetPublicId, string Reason, string Text);

    public sealed record PullBody(int Count, string PullId, int BannerVersion, int ExpectedCost);

    public sealed record ExchangeBody(string ItemId, string ExchangeId, int ExpectedCost);

    public sealed record BuyBody(string PurchaseId, int ExpectedCost);

    public sealed record CheckoutBody(string Sku, int ShopVersion);

    public sealed record LoadoutBody(string[] Items);

    public sealed class ServiceState
    {
        /// <summary>Game tokens live one minute (SignedToken allows at most 120 s).</summary>
        public const int GameTokenSeconds = 60;
        public const int SettingsMaxBytes = 65536;
        public const string FormUrl = "https://game.example/beta";

        sealed class Account
        {
            public long Id;
            public string PublicId = "";
            public string Nickname = "";
            public bool BetaTester;
            public int TosVersion;
            public bool FreeRename;
            public bool PendingDelete;
            public readonly Dictionary<string, string> Identities = new Dictionary<string, string>(StringComparer.Ordinal);
            public long Gems;
            public long Shards;
            public long RenameCards;
            public int PullsSinceTop;
            public readonly List<string> Owned = new List<string>();
            public List<string> Equipped = new List<string>();
            public readonly List<JsonObject> History = new List<JsonObject>();
            public readonly Dictionary<string, (string Key, JsonObject Reply)> Replays = new Dictionary<string, (string, JsonObject)>(StringComparer.Ordinal);
            public readonly Dictionary<string, string> Renames = new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly List<string> Blocks = new List<string>();
            public int SettingsVersion = 1;
            public string Keybindings = "{}";
            public string Builds = "{}";
            public string ClassSex = "[]";
        }

        sealed class Session
        {
            public string Token = "";
            public long AccountId;
            public byte[] ClientKey = Array.Empty<byte>();
            public Guid Id;
            public DateTimeOffset Expires;
        }

        sealed record AuthCode(string Provider, string User, string Challenge, string RedirectUri, DateTimeOffset Expires);

        sealed record Ticket(string Provider, string User, DateTimeOffset Expires);

        sealed class Order
        {
            public string Id = "";
            public string Ref = "";
            public long AccountId;
            public CataloguePack Pack;
            public string Status = "open";
            public DateTimeOffset Created;
            public DateTimeOffset Expires;
        }

        readonly object _gate = new object();
        readonly ServiceOptions _options;
        readonly ECDsa _tokenKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        readonly RSA _updateKey = RSA.Create(2048);
        readonly Random _rng = new Random();
        readonly Dictionary<long, Account> _accounts = new Dictionary<long, Account>();
        readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>(StringComparer.Ordinal);
        readonly Dictionary<string, AuthCode> _codes = new Dictionary<string, AuthCode>(StringComparer.Ordinal);
        readonly Dictionary<string, Ticket> _tickets = new Dictionary<string, Ticket>(StringComparer.Ordinal);
        readonly Dictionary<string, Order> _orders = new Dictionary<string, Order>(StringComparer.Ordinal);
        readonly List<JsonObject> _reports = new List<JsonObject>();
        long _nextAccountId = 1;

        public ServiceState(ServiceOptions options)
        {
            _options = options;
        }

        public ServiceOptions Options => _options;

        /// <summary>The game-token public key (SubjectPublicKeyInfo PEM) the game server is given.</summary>
        public string TokenPublicKeyPem => _tokenKey.ExportSubjectPublicKeyInfoPem();

        static DateTimeOffset Now => DateTimeOffset.UtcNow;

        static Reply Error(int status, string code, JsonObject extra = null)
        {
            var body = extra ?? new JsonObject();
            body["error"] = code;
            return new Reply(status, body);
        }

        static Reply Ok(JsonNode body) => new Reply(200, body);

        static readonly Reply Done = new Reply(204, null);
        static readonly Reply Unauthorized = Error(401, "unauthorized");
        static readonly Reply BadRequest = Error(400, "bad_request");

        static string RandomToken(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

        static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static string RandomCode(string alphabet, int length)
            => new string(Enumerable.Range(0, length).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());

        static string Ref(string prefix) => prefix + "-" + RandomCode("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);

        static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");

        static byte[] FromBase64(string s)
        {
            try { return string.IsNullOrEmpty(s) ? null : Convert.FromBase64String(s); }
            catch (FormatException) { return null; }
        }

        // ---- the provider (OAuth authorize with PKCE) ------------------------------------------

        /// <summary>
        /// The provider's authorize page, answered at once with no form: the redirect carries a
        /// one-use code bound to this challenge, redirect URI, provider and user. Null with an
        /// error text when the request is not one a provider would accept.
        /// </summary>
        public string Authorize(string provider, string responseType, string redirectUri, string state,
            string challenge, string method, string user, bool deny, out string error)
        {
            error = null;
            if (responseType != "code" || method != "S256" || string.IsNullOrEmpty(challenge)
                || string.IsNullOrEmpty(state) || !LoopbackRedirect(redirectUri))
            {
                error = "invalid authorize request";
                return null;
            }
            string sep = redirectUri.Contains('?') ? "&" : "?";
            if (deny) return redirectUri + sep + "error=access_denied&state=" + Uri.EscapeDataString(state);
            string code = RandomToken(24);
            // The user the code is issued for is whatever the caller passes, with "tester" when it
            // is empty, and the caller's deny flag chooses the refusal; a real OAuth provider
            // settles both through its own sign-in and consent steps.
            lock (_gate)
                _codes[code] = new AuthCode(provider, string.IsNullOrEmpty(user) ? "tester" : user, challenge,
                    redirectUri, Now.AddMinutes(1));
            return redirectUri + sep + "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(state);
        }

        static bool LoopbackRedirect(string uri)
            => Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttp
               && (u.Host == "127.0.0.1" || u.Host == "localhost");

        /// <summary>Takes the code once; it must match the provider, redirect URI and S256(verifier).</summary>
        AuthCode Redeem(string provider, string code, string verifier, string redirectUri)
        {
            if (code == null || !_codes.Remove(code, out var c)) return null;
            if (c.Expires < Now || c.Provider != provider || c.RedirectUri != redirectUri
                || string.IsNullOrEmpty(verifier) || verifier.Length < 43 || verifier.Length > 128)
                return null;
            string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(challenge),
                Encoding.ASCII.GetBytes(c.Challenge)) ? c : null;
        }

        // ---- sign-in, sign-up, links ------------------------------------------------------------

        public Reply Login(LoginBody b)
        {
            if (b == null) return BadRequest;
            lock (_gate)
            {
                var c = Redeem(b.Provider, b.Code, b.CodeVerifier, b.RedirectUri);
                if (c == null) return Error(400, "code_exchange_failed");
                byte[] clientKey = FromBase64(b.ClientKey);
                if (clientKey == null) return BadRequest;
                if (_options.Banned.Contains(c.User)) return BanReply();
                var a = _accounts.Values.FirstOrDefault(x => x.Identities.TryGetValue(c.Provider, out var u) && u == c.User);
                if (a == null)
                {
                    // Only a closed-beta tester may make an account, and the beta goes through Discord.
                    if (!_options.IsBetaTester(c.User))
                        return Error(403, "not_beta_tester", new JsonObject { ["formUrl"] = FormUrl });
                    if (c.Provider != "discord") return Error(403, "beta_requires_discord");
                    string ticket = RandomToken(32);
                    _tickets[ticket] = new Ticket(c.Provider, c.User, Now.AddMinutes(15));
                    return Ok(new JsonObject { ["signupTicket"] = ticket });
                }
                if (!string.IsNullOrEmpty(b.ConfirmPublicId) && b.ConfirmPublicId != a.PublicId)
                    return Error(409, "other_account");
                // Signing in again withdraws a requested deletion.
                bool cancelled = a.PendingDelete;
                a.PendingDelete = false;
                return SessionReply(a, clientKey, cancelled);
            }
        }

        Reply BanReply() => Error(403, "banned", new JsonObject { ["until"] = 0, ["reason"] = "Stand-in ban" });

        Reply SessionReply(Account a, byte[] clientKey, bool deletionCancelled)
        {
            var s = new Session
            {
                Token = RandomToken(32), AccountId = a.Id, ClientKey = clientKey, Id = Guid.NewGuid(),
                Expires = Now.AddDays(30),
            };
            _sessions[s.Token] = s;
            return Ok(new JsonObject
            {
                ["sessionToken"] = s.Token, ["expiresAt"] = s.Expires.ToUnixTimeSeconds(),
                ["account"] = AccountJson(a), ["deletionCancelled"] = deletionCancelled,
            });
        }

        static JsonObject AccountJson(Account a)
            => new JsonObject { ["publicId"] = a.PublicId, ["nickname"] = a.Nickname, ["betaTester"] = a.BetaTester };

        public Reply Signup(SignupBody b)
        {
            if (b == null) return BadRequest;
            lock (_gate)
            {
                if (b.SignupTicket == null || !_tickets.TryGetValue(b.SignupTicket, out var t) || t.Expires < Now)
                    return Error(400, "bad_ticket");
                if (b.TosVersion != _options.TosVersion)
                    return Error(409, "tos_changed", new JsonObject { ["tosVersion"] = _options.TosVersion });
                // The age rule counts years in Thai time, as the client's AgeRule does.
                int year = Now.ToOffset(TimeSpan.FromHours(7)).Year;
                if (b.BirthYear < 1900 || b.BirthYear > year) return Error(400, "bad_birth_year");
                int age = year - b.BirthYear;
                if (age < 13) return Error(403, "under_age");
                if (age == 13 && !b.ThirteenDeclared) return Error(400, "thirteen_required");
                if (age <= 20 && !b.GuardianConfirmed) return Error(400, "guardian_required");
                if (!NicknameRules.TryNormalize(b.Nickname, out string nickname)) return Error(400, "bad_nickname");
                if (Taken(nickname, 0)) return Error(409, "nickname_taken");
                byte[] clientKey = FromBase64(b.ClientKey);
                if (clientKey == null) return BadRequest;
                _tickets.Remove(b.SignupTicket);
                var a = new Account
                {
                    Id = _nextAccountId++,
                    PublicId = RandomCode("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", GamePayload.PublicIdLength),
                    Nickname = nickname, BetaTester = true, TosVersion = b.TosVersion, Gems = _options.StartGems,
                };
                a.Identities[t.Provider] = t.User;
                _accounts[a.Id] = a;
                return SessionReply(a, clientKey, false);
            }
        }

        bool Taken(string nickname, long exceptAccount)
        {
            string key = NicknameRules.Key(nickname);
            return _accounts.Values.Any(a => a.Id != exceptAccount && NicknameRules.Key(a.Nickname) == key);
        }

        /// <summary>GET /v1/nickname/available, under a session or (scheme "Signup") a signup ticket.</summary>
        public Reply NicknameAvailable(string authorization, string name)
        {
            lock (_gate)
            {
                long self = 0;
                if (authorization != null && authorization.StartsWith("Signup ", StringComparison.Ordinal))
                {
                    if (!_tickets.TryGetValue(authorization.Substring(7), out var t) || t.Expires < Now) return Unauthorized;
                }
                else if (Authed(authorization) is { } a) self = a.Id;
                else return Unauthorized;
                if (!NicknameRules.TryNormalize(name, out string nickname))
                    return Ok(new JsonObject { ["available"] = false, ["reason"] = "invalid" });
                return Taken(nickname, self)
                    ? Ok(new JsonObject { ["available"] = false, ["reason"] = "taken" })
                    : Ok(new JsonObject { ["available"] = true });
            }
        }

        public Reply Link(string authorization, LinkBody b)
        {
            if (b == null) return BadRequest;
            lock (_gate)
            {
                if (Authed(authorization) is not { } a) return Unauthorized;
                var c = Redeem(b.Provider, b.Code, b.CodeVerifier, b.RedirectUri);
                if (c == null) return Error(400, "code_exchange_failed");
                if (a.Identities.ContainsKey(c.Provider)) return Error(409, "already_linked");
                if (_accounts.Values.Any(x => x.Identities.TryGetValue(c.Provider, out var u) && u == c.User))
                    return Error(409, "identity_in_use");
                a.Identities[c.Provider] = c.User;
                return Ok(Providers(a));
            }
        }

        public Reply Unlink(string authorization, string provider)
        {
            lock (_gate)
            {
                if (Authed(authorization) is not { } a) return Unauthorized;
                if (!a.Identities.ContainsKey(provider)) return Error(409, "not_linked");
                if (a.Identities.Count == 1) return Error(409, "last_link");
                // The closed beta holds its testers through Discord.
                if (provider == "discord") return Error(409, "discord_required");
                a.Identities.Remove(provider);
                return Ok(Providers(a));
            }
        }

        static JsonObject Providers(Account a)
            => new JsonObject { ["providers"] = new JsonArray(a.Identities.Keys.Select(p => (JsonNode)p).ToArray()) };

        public Reply Logout(string authorization, bool everywhere)
        {
            lock (_gate)
            {
                if (!TryGetSession(authorization, out var s)) return Unauthorized;
                foreach (var token in _sessions.Values.Where(x => everywhere ? x.AccountId == s.AccountId : x == s)
                    .Select(x => x.Token).ToList())
                    _sessions.Remove(token);
                return Done;
            }
        }

        bool TryGetSession(string authorization, out Session s)
        {
            s = null;
            if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
            if (!_sessions.TryGetValue(authorization.Substring(7), out s)) return false;
            if (s.Expires >= Now && _accounts.ContainsKey(s.AccountId)) return true;
            s = null;
            return false;
        }

        Account Authed(string authorization) => TryGetSession(authorization, out var s) ? _accounts[s.AccountId] : null;

        // ---- the account ------------------------------------------------------------------------

        /// <summary>Runs <paramref name="f"/> on the signed-in account under the lock, or answers 401.</summary>
        Reply With(string authorization, Func<Account, Reply> f)
        {
            lock (_gate) return Authed(authorization) is { } a ? f(a) : Unauthorized;
        }

        /// <summary>An acknowledged request with nothing to keep (privacy requests, warning acks).</summary>
        public Reply Accept(string authorization) => With(authorization, _ => Done);

        public Reply Me(string authorization) => With(authorization, a => Ok(new JsonObject
        {
            ["account"] = AccountJson(a), ["needsTos"] = a.TosVersion < _options.TosVersion,
            ["freeRename"] = a.FreeRename,
            ["providers"] = Providers(a)["providers"]!.DeepClone(), ["warnings"] = new JsonArray(),
        }));

        public Reply AcceptTos(string authorization, VersionBody b) => With(authorization, a =>
        {
            if (b == null) return BadRequest;
            if (b.Version != _options.TosVersion)
                return Error(409, "tos_changed", new JsonObject { ["tosVersion"] = _options.TosVersion });
            a.TosVersion = b.Version;
            return Done;
        });

        public Reply Rename(string authorization, NameBody b) => With(authorization, a =>
        {
            if (b == null) return BadRequest;
            if (!string.IsNullOrEmpty(b.IdempotencyKey) && a.Renames.TryGetValue(b.IdempotencyKey, out string done))
                return Ok(new JsonObject { ["nickname"] = done });
            if (!NicknameRules.TryNormalize(b.Name, out string nickname)) return Error(400, "bad_nickname");
            if (Taken(nickname, a.Id)) return Error(409, "nickname_taken");
            // A rename costs a card unless the account is owed a free one.
            if (!a.FreeRename)
            {
                if (a.RenameCards <= 0) return Error(403, "no_rename_card");
                a.RenameCards--;
            }
            a.FreeRename = false;
            a.Nickname = nickname;
            if (!string.IsNullOrEmpty(b.IdempotencyKey)) a.Renames[b.IdempotencyKey] = nickname;
            return Ok(new JsonObject { ["nickname"] = nickname });
        });

        public Reply RequestDelete(string authorization) => With(authorization, a =>
        {
            a.PendingDelete = true;
            return new Reply(202, new JsonObject());
        });

        public Reply Report(string authorization, ReportBody b) => With(authorization, a =>
        {
            if (b == null || Find(b.TargetPublicId) == null) return Error(404, "unknown_player");
            _reports.Add(new JsonObject
            {
                ["from"] = a.PublicId, ["target"] = b.TargetPublicId, ["reason"] = b.Reason ?? "", ["text"] = b.Text ?? "",
            });
            return Done;
        });

        Account Find(string publicId) => _accounts.Values.FirstOrDefault(a => a.PublicId == publicId);

        public Reply Profile(string authorization, string publicId) => With(authorization, _ =>
        {
            var p = Find(publicId);
            if (p == null) return Error(404, "unknown_player");
            return Ok(new JsonObject
            {
                ["publicId"] = p.PublicId, ["nickname"] = p.Nickname, ["betaTester"] = p.BetaTester, ["rank"] = "",
                ["ratedGames"] = 0, ["ratedWins"] = 0, ["matches"] = new JsonArray(),
            });
        });

        public Reply Blocks(string authorization) => With(authorization, a => Ok(new JsonObject
        {
            ["blocks"] = new JsonArray(a.Blocks.Select(Find).Where(p => p != null)
                .Select(p => (JsonNode)new JsonObject { ["publicId"] = p.PublicId, ["nickname"] = p.Nickname }).ToArray()),
        }));

        public Reply Block(string authorization, string publicId, bool block) => With(authorization, a =>
        {
            if (block)
            {
                if (Find(publicId) == null || publicId == a.PublicId) return Error(404, "unknown_player");
                if (!a.Blocks.Contains(publicId)) a.Blocks.Add(publicId);
            }
            else a.Blocks.Remove(publicId);
            return Done;
        });

        public Reply Settings(string authorization) => With(authorization, a => Ok(JsonNode.Parse(
            "{\"version\":" + a.SettingsVersion + ",\"keybindings\":" + a.Keybindings + ",\"builds\":" + a.Builds
            + ",\"classSex\":" + a.ClassSex + "}")));

        /// <summary>PUT /v1/me/settings: replaces the three documents when If-Match names the stored version.</summary>
        public Reply PutSettings(string authorization, string ifMatch, string body) => With(authorization, a =>
        {
            if (Encoding.UTF8.GetByteCount(body ?? "") > SettingsMaxBytes) return Error(413, "too_large");
            if (!int.TryParse(ifMatch, out int version) || version != a.SettingsVersion)
                return Error(409, "version_conflict");
            JsonObject o;
            try { o = JsonNode.Parse(body ?? "") as JsonObject; }
            catch (System.Text.Json.JsonException) { o = null; }
            if (o == null || o["keybindings"] is not JsonObject kb || o["builds"] is not JsonObject builds
                || o["classSex"] is not JsonArray classSex)
                return BadRequest;
            a.Keybindings = kb.ToJsonString();
            a.Builds = builds.ToJsonString();
            a.ClassSex = classSex.ToJsonString();
            a.SettingsVersion++;
            return Ok(new JsonObject { ["version"] = a.SettingsVersion });
        });

        /// <summary>POST /v1/game-token: a SignedToken for the game server, behind every account gate.</summary>
        public Reply GameToken(string authorization)
        {
            lock (_gate)
            {
                if (!TryGetSession(authorization, out var s)) return Unauthorized;
                var a = _accounts[s.AccountId];
                if (a.Identities.Values.Any(_options.Banned.Contains)) return BanReply();
                if (a.PendingDelete) return Error(403, "pending_delete");
                if (!a.BetaTester) return Error(403, "not_beta_tester", new JsonObject { ["formUrl"] = FormUrl });
                if (a.TosVersion < _options.TosVersion) return Error(403, "needs_tos");
                long iat = Now.ToUnixTimeSeconds();
                long exp = iat + GameTokenSeconds;
                ushort[] skins = a.Equipped.Select(Catalogue.Item).Where(i => i != null)
                    .Select(i => (ushort)i.Skin).Take(GamePayload.MaxSkins).ToArray();
                var payload = new GamePayload(a.Id, s.Id, GamePayload.HashClientKey(s.ClientKey), 0,
                    GameFlags.BetaTester, a.PublicId, a.Nickname, skins);
                byte[] token = SignedToken.Sign(_tokenKey, _options.TokenKid,
                    BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8)), iat, exp, payload);
                return Ok(new JsonObject { ["gameToken"] = Convert.ToBase64String(token), ["expiresAt"] = exp });
            }
        }

        // ---- shop -------------------------------------------------------------------------------

        static JsonObject Wallet(Account a) => new JsonObject
        {
            ["gems"] = a.Gems, ["shards"] = a.Shards,
            ["pullsSinceTop"] = new JsonObject { [Catalogue.PityGroup] = a.PullsSinceTop },
            ["pityLeft"] = new JsonObject { [Catalogue.PityGroup] = Math.Max(1, Catalogue.PityThreshold - a.PullsSinceTop) },
            ["blocked"] = false, ["debtGems"] = 0,
        };

        public Reply Shop(string authorization) => With(authorization, a =>
        {
            var shop = Catalogue.ShopJson();
            shop["me"] = Wallet(a);
            return Ok(shop);
        });

        public Reply WalletOf(string authorization) => With(authorization, a => Ok(new JsonObject { ["gems"] = a.Gems }));

        public Reply Inventory(string authorization) => With(authorization, a => Ok(new JsonObject
        {
            ["items"] = new JsonArray(a.Owned.Select(Catalogue.Item).Select(i => (JsonNode)Catalogue.ItemJson(i, false)).ToArray()),
            ["shards"] = a.Shards, ["renameCards"] = a.RenameCards,
            ["equipped"] = new JsonArray(a.Equipped.Select(id => (JsonNode)id).ToArray()), ["maxEquipped"] = GamePayload.MaxSkins,
        }));

        public Reply Loadout(string authorization, LoadoutBody b) => With(authorization, a =>
        {
            if (b?.Items == null || b.Items.Length > GamePayload.MaxSkins) return BadRequest;
            var items = b.Items.Distinct().ToList();
            if (items.Any(id => !a.Owned.Contains(id))) return Error(409, "not_owned");
            var clash = items.GroupBy(id => Catalogue.Item(id).Class + "/" + Catalogue.Item(id).Slot)
                .FirstOrDefault(g => g.Count() > 1);
            if (clash != null)
                return Error(409, "slot_conflict", new JsonObject { ["items"] = new JsonArray(clash.Select(id => (JsonNode)id).ToArray()) });
            a.Equipped = items;
            return Ok(new JsonObject { ["equipped"] = new JsonArray(items.Select(id => (JsonNode)id).ToArray()) });
        });

        /// <summary>
        /// A request id seen before answers what it answered then; the same id with other terms is
        /// a conflict. Null when the id is new.
        /// </summary>
        static Reply? Replay(Account a, string id, string key)
        {
            if (!a.Replays.TryGetValue(id, out var seen)) return null;
            if (seen.Key != key) return Error(409, "idempotency_conflict");
            var reply = (JsonObject)seen.Reply.DeepClone();
            reply["me"] = Wallet(a);
            return Ok(reply);
        }

        public Reply Pull(string authorization, string bannerId, PullBody b) => With(authorization, a =>
        {
            if (b == null || string.IsNullOrEmpty(b.PullId) || (b.Count != 1 && b.Count != 10)) return BadRequest;
            if (bannerId != Catalogue.BannerId) return Error(404, "unknown_banner");
            int cost = Catalogue.BannerCost * b.Count;
            if (Replay(a, b.PullId, "pull:" + bannerId + ":" + b.BannerVersion + ":" + b.Count + ":" + b.ExpectedCost) is { } again)
                return again;
            if (b.BannerVersion != Catalogue.BannerVersion || b.ExpectedCost != cost) return Error(409, "offer_changed");
            if (a.Gems < cost) return Error(409, "insufficient_gems");
            a.Gems -= cost;
            var results = new JsonArray();
            for (int n = 1; n <= b.Count; n++)
            {
                // The draw that reaches the pity threshold is taken from the top rarity alone.
                bool pity = a.PullsSinceTop + 1 >= Catalogue.PityThreshold;
                var pool = pity ? Catalogue.Items.Where(i => i.Rarity == Catalogue.TopRarity).ToList() : Catalogue.Items.ToList();
                var item = Catalogue.Draw(pool, _rng);
                a.PullsSinceTop = item.Rarity == Catalogue.TopRarity ? 0 : a.PullsSinceTop + 1;
                bool duplicate = a.Owned.Contains(item.Id);
                int shards = duplicate ? Catalogue.ShardsPerDuplicate[item.Rarity] : 0;
                if (duplicate) a.Shards += shards;
                else a.Owned.Add(item.Id);
                results.Add(new JsonObject
                {
                    ["n"] = n, ["itemId"] = item.Id, ["rarity"] = item.Rarity, ["pity"] = pity,
                    ["duplicate"] = duplicate, ["shards"] = shards,
                });
            }
            var reply = new JsonObject
            {
                ["pullId"] = b.PullId, ["bannerId"] = bannerId, ["bannerVersion"] = b.BannerVersion,
                ["count"] = b.Count, ["cost"] = cost, ["results"] = results,
            };
            a.Replays[b.PullId] = ("pull:" + bannerId + ":" + b.BannerVersion + ":" + b.Count + ":" + b.ExpectedCost, reply);
            a.History.Insert(0, new JsonObject
            {
                ["kind"] = "summon", ["at"] = Iso(Now), ["ref"] = Ref("SM"), ["pullId"] = b.PullId,
                ["bannerId"] = bannerId, ["bannerVersion"] = b.BannerVersion, ["count"] = b.Count, ["cost"] = cost,
                ["results"] = results.DeepClone(),
            });
            var answer = (JsonObject)reply.DeepClone();
            answer["me"] = Wallet(a);
            return Ok(answer);
        });

        public Reply Exchange(string authorization, ExchangeBody b) => With(authorization, a =>
        {
            if (b == null || string.IsNullOrEmpty(b.ExchangeId)) return BadRequest;
            var item = Catalogue.Item(b.ItemId);
            if (item == null) return Error(404, "unknown_item");
            if (Replay(a, b.ExchangeId, "exchange:" + b.ItemId + ":" + b.ExpectedCost) is { } again) return again;
            if (a.Owned.Contains(item.Id)) return Error(409, "already_owned");
            if (b.ExpectedCost != item.ShardCost) return Error(409, "offer_changed");
            if (a.Shards < item.ShardCost) return Error(409, "insufficient_shards");
            a.Shards -= item.ShardCost;
            a.Owned.Add(item.Id);
            var reply = new JsonObject { ["itemId"] = item.Id };
            a.Replays[b.ExchangeId] = ("exchange:" + b.ItemId + ":" + b.ExpectedCost, reply);
            a.History.Insert(0, new JsonObject
            {
                ["kind"] = "exchange", ["at"] = Iso(Now), ["ref"] = Ref("EX"), ["exchangeId"] = b.ExchangeId,
                ["itemId"] = item.Id, ["cost"] = item.ShardCost,
            });
            var answer = (JsonObject)reply.DeepClone();
            answer["me"] = Wallet(a);
            return Ok(answer);
        });

        public Reply BuyProduct(string authorization, string sku, BuyBody b) => With(authorization, a =>
        {
            if (b == null || string.IsNullOrEmpty(b.PurchaseId)) return BadRequest;
            if (sku != Catalogue.RenameCardSku) return Error(404, "unknown_sku");
            if (Replay(a, b.PurchaseId, "buy:" + sku + ":" + b.ExpectedCost) is { } again)
            {
                again.Body["renameCards"] = a.RenameCards;
                return again;
            }
            if (b.ExpectedCost != Catalogue.RenameCardGems) return Error(409, "offer_changed");
            if (a.Gems < Catalogue.RenameCardGems) return Error(409, "insufficient_gems");
            a.Gems -= Catalogue.RenameCardGems;
            a.RenameCards++;
            var reply = new JsonObject { ["sku"] = sku };
            a.Replays[b.PurchaseId] = ("buy:" + sku + ":" + b.ExpectedCost, reply);
            a.History.Insert(0, new JsonObject
            {
                ["kind"] = "product", ["at"] = Iso(Now), ["ref"] = Ref("PR"), ["purchaseId"] = b.PurchaseId,
                ["sku"] = sku, ["cost"] = Catalogue.RenameCardGems,
            });
            var answer = (JsonObject)reply.DeepClone();
            answer["renameCards"] = a.RenameCards;
            answer["me"] = Wallet(a);
            return Ok(answer);
        });

        /// <summary>
        /// POST /v1/shop/checkout: an open order and its (sandbox) payment page. Nothing here
        /// collects money, so the order stays open until it expires.
        /// </summary>
        public Reply Checkout(string authorization, CheckoutBody b) => With(authorization, a =>
        {
            if (b == null) return BadRequest;
            var pack = Catalogue.Pack(b.Sku);
            if (pack == null) return Error(404, "unknown_sku");
            if (b.ShopVersion != Catalogue.ShopVersion) return Error(409, "offer_changed");
            var o = new Order
            {
                Id = Guid.NewGuid().ToString(), Ref = Ref("EJ"), AccountId = a.Id, Pack = pack,
                Created = Now, Expires = Now.AddHours(23),
            };
            _orders[o.Id] = o;
            return Ok(new JsonObject
            {
                ["orderId"] = o.Id, ["checkoutUrl"] = "https://checkout.example.test/c/pay/" + o.Id, ["ref"] = o.Ref,
            });
        });

        string StatusOf(Order o) => o.Status == "open" && Now >= o.Expires ? "expired" : o.Status;

        public Reply OrderStatus(string authorization, string orderId) => With(authorization, a =>
        {
            if (orderId == null || !_orders.TryGetValue(orderId, out var o) || o.AccountId != a.Id)
                return Error(404, "unknown_order");
            return Ok(new JsonObject
            {
                ["orderId"] = o.Id, ["ref"] = o.Ref, ["sku"] = o.Pack.Sku, ["gems"] = o.Pack.Gems,
                ["priceSatang"] = o.Pack.PriceSatang, ["currency"] = Catalogue.Currency, ["environment"] = Catalogue.PaymentsMode,
                ["status"] = StatusOf(o), ["refund"] = null, ["createdAt"] = Iso(o.Created), ["expiresAt"] = Iso(o.Expires),
                ["me"] = Wallet(a),
            });
        });

        /// <summary>GET /v1/me/history: newest first; the cursor is the offset of the next page.</summary>
        public Reply History(string authorization, string limitText, string cursor) => With(authorization, a =>
        {
            int limit = int.TryParse(limitText, out int l) ? Math.Clamp(l, 1, 100) : 20;
            int from = int.TryParse(cursor, out int c) && c > 0 ? c : 0;
            var page = a.History.Skip(from).Take(limit).Select(e => e.DeepClone()).ToArray();
            bool more = from + limit < a.History.Count;
            return Ok(new JsonObject
            {
                ["entries"] = new JsonArray(page), ["next"] = more ? (from + limit).ToString() : null,
            });
        });

        // ---- update server ----------------------------------------------------------------------

        /// <summary>
        /// GET {updateUrl}/{platform}/latest.json: a well-formed envelope around a manifest, signed
        /// with this run's own RSA key. The client checks signatures against its baked key, so it
        /// refuses this one: the stand-in cannot offer an update.
        /// </summary>
        public Reply UpdatePointer(string platform)
        {
            if (platform != "windows" && platform != "macos") return Error(404, "unknown_platform");
            var manifest = new JsonObject
            {
                ["schema"] = 1, ["game"] = "zalrotro", ["platform"] = platform, ["seq"] = 1, ["buildId"] = "standin",
                ["version"] = "0.0.0", ["protocolVersion"] = 1, ["published"] = Iso(Now),
                ["package"] = new JsonObject
                {
                    ["url"] = platform + "/standin.zip", ["size"] = 0, ["sha256"] = "", ["unpackedSize"] = 0,
                },
                ["root"] = "Zalrotro", ["entries"] = new JsonArray(), ["minUpdaterSchema"] = 1,
            };
            byte[] payload = Encoding.UTF8.GetBytes(manifest.ToJsonString());
            byte[] sig = _updateKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Ok(new JsonObject
            {
                ["envelope"] = 1, ["payload"] = Convert.ToBase64String(payload),
                ["sigs"] = new JsonArray(new JsonObject
                {
                    ["keyId"] = 1, ["alg"] = "rsa-pkcs1-sha256", ["sig"] = Convert.ToBase64String(sig),
                }),
            });
        }
    }
}
