/*
 * Keeps one account session for the client and routes account, signup, link, deletion and shop
 * requests through it. A session token comes from the vault at startup or from a browser round
 * trip through a loopback listener with PKCE. Keep stores the token and Forget drops it, and both
 * bump Generation so that replies spanning a change can be discarded. Most authed calls pass their
 * reply through SessionCheck, which signs the client out on Unauthorized. Startup, login, signup,
 * deletion and link changes share the _busy flag, so only one of them runs at a time and a second
 * caller returns at once.
 */
using System;
using UnityEngine;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime
{
    // The one place the client talks to the account/session endpoints.
    // Owns session storage, in-flight cancel, session generation, and the
    // session-expiry path.
    public sealed class AccountClient
    {
        public AccountClientConfig Config { get; }
        public AccountModel Model { get; } = new AccountModel();
        public BlockList Blocks { get; } = new BlockList();
        /// <summary>
        /// Bumped by both Keep and Forget; Signed compares a snapshot against it to tell whether
        /// the session changed while a request was awaited.
        /// </summary>
        public int Generation { get; private set; }
        public bool HasSession => !string.IsNullOrEmpty(_sessionToken);

        readonly AccountApi _api;
        readonly ITokenVault _vault;
        readonly LoginEnvironment _env;
        readonly Func<byte[]> _clientKey;
        readonly SettingsSync _settings;
        /// <summary>
        /// In-memory copy of the session key; null or empty means signed out, which HasSession and
        /// the early Unauthorized returns rely on.
        /// </summary>
        string _sessionToken;
        /// <summary>
        /// 0 or 1, set with Interlocked.Exchange at the start of each exclusive flow and reset to 0
        /// in that flow's finally.
        /// </summary>
        int _busy;
        /// <summary>
        /// Exists only while BrowserStepAsync waits on the loopback listener; CancelLogin does
        /// nothing at any other time.
        /// </summary>
        CancellationTokenSource _loginCancel;
        /// <summary>
        /// Last remember choice given to a browser step; Keep reads it to either save the token to
        /// the vault or delete the stored one, and signup sends it on.
        /// </summary>
        bool _remember = true;

        public AccountClient(
            AccountClientConfig config, AccountApi api, ITokenVault vault, Func<byte[]> clientKey,
            LoginEnvironment env = null, SettingsSync settings = null)
        {
            _settings = settings;
            // The settings sync gets a getter rather than the token value, so it always sees the
            // current session, including after Keep or Forget.
            _settings?.Attach(() => _sessionToken);
            Config = config;
            _api = api;
            _vault = vault;
            _clientKey = clientKey;
            _env = env ?? new LoginEnvironment();
        }

        // Launch-time resume. Success applies the account;
        // invalid session clears the shelf. Never auto-opens a browser.
        public async Task StartupAsync()
        {
            // A second call while any exclusive flow runs returns without doing anything.
            if (Interlocked.Exchange(ref _busy, 1) != 0)
            {
                return;
            }

            try
            {
                // The vault is read only when nothing is in memory, so a session kept earlier in
                // this run is reused.
                if (_sessionToken == null)
                {
                    _sessionToken = _vault.TryLoad();
                }

                if (string.IsNullOrEmpty(_sessionToken))
                {
                    Model.SignedOut(AccountFailure.None, AccountNotice.None);
                    return;
                }

                Model.BeginChecking();
                AccountReply me = await _api.MeAsync(_sessionToken);
                // Unauthorized means the stored key is dead, so Forget deletes it from the vault
                // as well as from memory.
                if (me.Failure == AccountFailure.Unauthorized)
                {
                    Forget();
                    Model.SignedOut(AccountFailure.Unauthorized, AccountNotice.None);
                    return;
                }
                if (me.Failure == AccountFailure.ServiceDown ||
                    me.Failure == AccountFailure.NotConfigured)
                {
                    // Resumed offline: go to the menu, keep the shelved key.
                    Model.SignedOut(me.Failure, AccountNotice.None);
                    return;
                }
                Model.Apply(me);
                await AfterMeAsync(me);
            }
            catch (Exception)
            {
                // Any throw during resume, including from MeAsync or AfterMeAsync, drops the
                // session and shows a login failure.
                Forget();
                Model.SignedOut(AccountFailure.LoginFailed, AccountNotice.None);
            }
            finally
            {
                // Releases the gate for the next exclusive flow whether the body returned, bailed
                // out or threw.
                Volatile.Write(ref _busy, 0);
            }
        }

        // ---- signed-in extras: settings join, block list, report UI ----

        async Task AfterMeAsync(AccountReply me)
        {
            // Without a public id there is nothing to sync settings or blocks against, so the
            // extras are skipped.
            if (me == null || me.Account == null || string.IsNullOrEmpty(me.Account.PublicId)) return;
            // Each extra is isolated: a failing settings sync is logged and the block list still
            // loads, while cancellation propagates to the caller.
            try { if (_settings != null) await _settings.SyncAsync(me.Account.PublicId); }
            catch (Exception e) when (!(e is OperationCanceledException))
            { Debug.LogWarning("settings sync failed: " + e.GetType().Name); }
            try { await LoadBlocksAsync(); }
            catch (Exception e) when (!(e is OperationCanceledException))
            { Debug.LogWarning("block list failed: " + e.GetType().Name); }
        }

        public async Task<AccountReply> LoadBlocksAsync()
        {
            // Each authed request fails locally with Unauthorized when there is no session,
            // without calling the service.
            if (!HasSession) return AccountReply.Fail(AccountFailure.Unauthorized);
            AccountReply r = SessionCheck(await _api.BlocksAsync(_sessionToken));
            // The local block list changes only after the service accepted; a failed or rejected
            // reply leaves it as it was.
            if (r.Ok) Blocks.Replace(r.Blocks);
            return r;
        }

        public async Task<AccountReply> ProfileAsync(string publicId)
        {
            if (!HasSession) return AccountReply.Fail(AccountFailure.Unauthorized);
            return SessionCheck(await _api.ProfileAsync(_sessionToken, publicId));
        }

        public async Task<AccountReply> ReportAsync(string targetPublicId, string reason, string text)
        {
            if (!HasSession) return AccountReply.Fail(AccountFailure.Unauthorized);
            return SessionCheck(await _api.ReportAsync(_sessionToken, targetPublicId, reason, text));
        }

        public async Task<AccountReply> PrivacyRequestAsync(string kind, string text)
        {
            if (!HasSession) return AccountReply.Fail(AccountFailure.Unauthorized);
            return SessionCheck(await _api.PrivacyRequestAsync(_sessionToken, kind, text));
        }

        public async Task<AccountReply> BlockAsync(string publicId, string nickname)
        {
            if (!HasSession) return AccountReply.Fail(AccountFailure.Unauthorized);
            AccountReply r = SessionCheck(await _api.BlockAsync(_sessionToken, publicId));
            if (r.Ok) Blocks.Add(publicId, nickname);
            return r;
        }

        public async Task<AccountReply> UnblockAsync(string publicId)
        {
            if (!HasSession) return AccountReply.Fail(AccountFailure.Unauthorized);
            AccountReply r = SessionCheck(await _api.UnblockAsync(_sessionToken, publicId));
            if (r.Ok) Blocks.Remove(publicId);
            return r;
        }

        public void CancelLogin()
        {
            _loginCancel?.Cancel();
        }

        // One provider code exchange + shelve + verify. Timeout or Cancel
        // give the user the menu back; nothing reaches the service.
        public async Task LoginAsync(LoginProvider provider, bool remember)
        {
            if (Interlocked.Exchange(ref _busy, 1) != 0)
            {
                return;
            }

            try
            {
                // touchModel is true so the model shows login progress; the exchange lambda reads
                // the client key only once the browser has returned a code.
                AccountReply reply = await BrowserStepAsync(provider, remember, true,
                    (code, verifier, redirect) => _api.LoginAsync(provider, code, verifier, redirect,
                        _clientKey(), remember));

                // A reply can be Ok without a session token, for instance when it carries a signup
                // ticket; only an actual token is kept.
                if (reply.Ok && !string.IsNullOrEmpty(reply.SessionToken))
                {
                    Keep(reply.SessionToken);
                }

                // EstablishAsync decides what the model shows for every reply, including failures
                // from the browser step.
                await EstablishAsync(reply);
            }
            catch (Exception)
            {
                // If anything throws, a token that was just kept is removed again from memory and
                // from the vault.
                Forget();
                Model.SignedOut(AccountFailure.LoginFailed, AccountNotice.None);
            }
            finally
            {
                Volatile.Write(ref _busy, 0);
            }
        }

        // Browser → loopback → code → exchange, for any reason that needs a
        // fresh, signed-in session (login, delete confirmation). `touchModel`
        // is false for confirmations: they must never disturb Pending.
        async Task<AccountReply> BrowserStepAsync(LoginProvider provider, bool remember,
            bool touchModel, Func<string, string, string, Task<AccountReply>> exchange)
        {
            // Stored even when the step returns early, so later Keep calls follow this choice.
            _remember = remember;
            // Nothing is bound or opened unless the provider has a client id and the service URL
            // passes the base-URL check.
            if (!Config.Offers(provider) || !AccountApi.IsSafeBaseUrl(Config.ServiceUrl))
            {
                return AccountReply.Fail(AccountFailure.NotConfigured);
            }
            // Binds one of the provider's candidate ports; null means none of them could be bound.
            LoopbackListener listener = LoopbackListener.TryBind(_env.PortsFor(provider));
            if (listener == null)
            {
                return AccountReply.Fail(AccountFailure.PortsBusy);
            }

            try
            {
                // A fresh state and verifier are made for each attempt: the listener matches the
                // state on the redirect, and the verifier goes to the code exchange.
                string state = Pkce.NewState();
                string verifier = Pkce.NewVerifier();
                // A new token source is made for each attempt, so CancelLogin only ends the wait
                // that is in flight.
                _loginCancel = new CancellationTokenSource();
                if (touchModel) Model.BeginLogin(provider);
                _env.OpenBrowser(LoopbackListener.AuthorizeUrl(provider, Config.ClientIdOf(provider),
                    listener.RedirectUri, state, verifier));

                LoopbackResult back = await listener.WaitAsync(state, _env.BrowserTimeout, _loginCancel.Token);
                // The game window is raised on every outcome, so the user comes back from the
                // browser even after a denial or a timeout.
                _env.RaiseWindow();
                // Denied and TimedOut map to their own failures; any other outcome that is not a
                // code is reported as Cancelled.
                if (back.Outcome != LoopbackOutcome.Code)
                {
                    return AccountReply.Fail(back.Outcome == LoopbackOutcome.Denied
                        ? AccountFailure.Denied
                        : back.Outcome == LoopbackOutcome.TimedOut
                            ? AccountFailure.TimedOut
                            : AccountFailure.Cancelled);
                }
                if (touchModel) Model.BrowserReturned();

                // The listener's own redirect URI is passed on, because the code exchange must
                // present the same redirect URI that the authorize URL used.
                return await exchange(back.Code, verifier, listener.RedirectUri);
            }
            finally
            {
                // Runs on every path after binding, so the port is released and CancelLogin no
                // longer finds a source.
                listener.Dispose();
                _loginCancel?.Dispose();
                _loginCancel = null;
            }
        }

        void Keep(string sessionToken)
        {
            _sessionToken = sessionToken;
            // Any Signed request started under the previous token will see the change and be
            // discarded.
            Generation++;
            if (_remember)
            {
                _vault.TrySave(_sessionToken);
            }
            else
            {
                _vault.Delete();
            }
        }

        async Task EstablishAsync(AccountReply reply)
        {
            // Failures, replies with a signup ticket and replies that left no session are shown as
            // they are, without verifying through MeAsync.
            if (!reply.Ok || !string.IsNullOrEmpty(reply.SignupTicket) || !HasSession)
            {
                Model.Apply(reply);
                return;
            }
            // A kept session is verified through MeAsync before the account is applied.
            AccountReply me = await _api.MeAsync(_sessionToken);
            if (!me.Ok)
            {
                if (me.Failure == AccountFailure.ServiceDown ||
                    me.Failure == AccountFailure.NotConfigured)
                {
                    // With the service unreachable, the login reply itself is applied and the new
                    // session stays kept.
                    Model.Apply(reply);
                }
                else if (me.Failure == AccountFailure.Unauthorized)
                {
                    // A rejected new session goes through SessionCheck, which forgets it and shows
                    // the login screen.
                    SessionCheck(me);
                }
                else
                {
                    Model.SignedOut(me.Failure, AccountNotice.None);
                }
                return;
            }
            // The login reply's deletion-cancelled flag overwrites the one on the MeAsync reply
            // before that reply is applied.
            me.DeletionCancelled = reply.DeletionCancelled;
            Model.Apply(me);
            await AfterMeAsync(me);
        }

        // A Rejected answer to the authed request means the session is gone:
        // drop the shelf and the in-memory copy in one motion and show login.
        AccountReply SessionCheck(AccountReply reply)
        {
            // Returns the reply unchanged so callers can wrap the awaited call inline.
            if (reply.Failure == AccountFailure.Unauthorized)
            {
                Forget();
                Model.SignedOut(AccountFailure.Unauthorized, AccountNotice.None);
            }
            return reply;
        }

        // ---- signup ----

        public async Task<AccountReply> SignupAsync(SignupFlow flow)
        {
            // Refused when there is no signup ticket, the form cannot submit, or another exclusive
            // flow holds the gate.
            if (string.IsNullOrEmpty(Model.SignupTicket) || !flow.CanSubmit ||
                Interlocked.Exchange(ref _busy, 1) != 0)
            {
                return AccountReply.Fail(AccountFailure.Refused);
            }
            try
            {
                flow.BeginSubmit();
                // Each tick is sent as true only when it is ticked and the entered age requires
                // it; for example, a ticked guardian box for an age that needs no guardian is sent
                // as false.
                AccountReply reply = await _api.SignupAsync(Model.SignupTicket, flow.BirthYear,
                    flow.ThirteenTick && flow.Age.NeedsThirteenTick,
                    flow.GuardianTick && flow.Age.NeedsGuardian,
                    3, flow.Nickname.Name, _clientKey(), _remember);
                // As with login, a returned token is kept and then verified through
                // EstablishAsync.
                if (reply.Ok && !string.IsNullOrEmpty(reply.SessionToken))
                {
                    Keep(reply.SessionToken);
                    await EstablishAsync(reply);
                }
                else if (reply.Failure == AccountFailure.SignupExpired ||
                    reply.Failure == AccountFailure.NotBetaTester)
                {
                    Model.Apply(reply);
                }
                flow.EndSubmit(reply.Ok ? AccountFailure.None : reply.Failure);
                return reply;
            }
            finally
            {
                Volatile.Write(ref _busy, 0);
            }
        }

        public Task<AccountReply> CheckNicknameAsync(string name)
        {
            // During signup the nickname check authenticates with the signup ticket, otherwise
            // with the session key; with neither, it fails locally.
            bool signup = Model.Phase == AccountPhase.SignupRequired;
            string credential = signup ? Model.SignupTicket : _sessionToken;
            if (!string.IsNullOrEmpty(credential))
            {
                return CheckAsync(credential, signup, name);
            }
            return Task.FromResult(AccountReply.Fail(AccountFailure.Unauthorized));
        }

        async Task<AccountReply> CheckAsync(string credential, bool signup, string name)
        {
            AccountReply r = await _api.NicknameAvailableAsync(credential, signup, name);
            // The signup ticket is single-use: an expired one is answered
            // with unauthorized, which the generic session check would
            // mistake for a session that no longer exists.
            if (signup && r.Failure == AccountFailure.Unauthorized)
            {
                return AccountReply.Fail(AccountFailure.SignupExpired);
            }
            return SessionCheck(r);
        }

        public async Task<AccountReply> RenameAsync(string name, string idempotencyKey)
        {
            if (!HasSession) return AccountReply.Fail(AccountFailure.Unauthorized);
            AccountReply r = SessionCheck(await _api.RenameAsync(_sessionToken, name, idempotencyKey));
            // The model takes the nickname from the reply, not the requested name.
            if (r.Ok) Model.NicknameChanged(r.Nickname);
            return r;
        }

        public async Task<AccountReply> AcceptTosAsync()
        {
            if (!HasSession) return AccountReply.Fail(AccountFailure.Unauthorized);
            AccountReply r = SessionCheck(await _api.AcceptTosAsync(_sessionToken, 3));
            if (r.Ok) Model.TosAccepted();
            return r;
        }

        // ---- account warnings ----

        // Stops once the session is rejected; any other failure leaves that
        // warning standing and moves on to the next one.
        public async Task<bool> AckWarningsAsync()
        {
            if (!HasSession) return false;
            List<long> done = new List<long>();
            // Iterates a copy, so the model's warnings list may change during the awaits, for
            // instance when SessionCheck signs the client out.
            foreach (AccountWarning w in new List<AccountWarning>(Model.Warnings))
            {
                AccountReply r = SessionCheck(await _api.AckWarningAsync(_sessionToken, w.Id));
                // On Unauthorized the method returns before WarningsAcknowledged, so even warnings
                // already accepted in this loop stay in the model.
                if (r.Ok) done.Add(w.Id);
                else if (r.Failure == AccountFailure.Unauthorized) return false;
            }
            Model.WarningsAcknowledged(done);
            // True only when nothing is left; for example, with warnings 1, 2 and 3 and a failure
            // on 2, ids 1 and 3 are passed on, 2 stays, and the result is false.
            return Model.Warnings.Count == 0;
        }

        // ---- account deletion + provider links ----

        // `confirmWith`, when given, first proves the SAME account through a
        // browser trip before the deletion is requested.
        public async Task<AccountReply> DeleteAccountAsync(LoginProvider? confirmWith = null)
        {
            // A missing session fails before the gate is taken, so it never blocks other flows.
            if (!HasSession) return AccountReply.Fail(AccountFailure.Unauthorized);
            if (Interlocked.Exchange(ref _busy, 1) != 0)
            {
                return AccountReply.Fail(AccountFailure.Refused);
            }
            try
            {
                if (confirmWith.HasValue)
                {
                    LoginProvider provider = confirmWith.Value;
                    // A failed or mismatching confirmation returns its failure, and no deletion
                    // request is sent.
                    AccountReply confirmed = await ConfirmSameAccountAsync(provider);
                    if (!confirmed.Ok) return confirmed;
                }
                // Reads the token after confirmation, which Keep may just have replaced.
                AccountReply reply = SessionCheck(await _api.DeleteAccountAsync(_sessionToken));
                if (reply.Ok)
                {
                    // After the service accepts, the session is dropped locally and the menu shows
                    // the deletion notice.
                    Forget();
                    Model.SignedOut(AccountFailure.None, AccountNotice.DeletionRequested);
                }
                return reply;
            }
            finally
            {
                Volatile.Write(ref _busy, 0);
            }
        }

        // Runs the provider exactly like login does (loopback + PKCE) but
        // asks the service "is this the account I am signed in as?" instead
        // of "sign this account in". A matching answer replaces the shelved
        // session key.
        async Task<AccountReply> ConfirmSameAccountAsync(LoginProvider provider)
        {
            // touchModel is false so the model's current phase is left alone, and the current
            // remember choice is passed back unchanged.
            AccountReply confirmed = await BrowserStepAsync(provider, _remember, false,
                (code, verifier, redirect) => _api.LoginAsync(provider, code, verifier, redirect,
                    _clientKey(), _remember, confirmPublicId: Model.Account?.PublicId));
            if (!confirmed.Ok) return confirmed;
            // A reply with a signup ticket, no account or no token cannot confirm anything, so it
            // counts as LoginFailed.
            if (!string.IsNullOrEmpty(confirmed.SignupTicket) ||
                confirmed.Account == null || string.IsNullOrEmpty(confirmed.SessionToken))
            {
                return AccountReply.Fail(AccountFailure.LoginFailed);
            }
            if (confirmed.Account.PublicId != Model.Account?.PublicId)
            {
                // A different account's session: do not shelve it and do
                // not sign this client in as someone else.
                await _api.LogoutAsync(confirmed.SessionToken, everywhere: false);
                return AccountReply.Fail(AccountFailure.OtherAccount);
            }
            // On a match, the fresh session replaces the current one and Generation is bumped.
            Keep(confirmed.SessionToken);
            return confirmed;
        }

        public Task<AccountReply> LinkAsync(LoginProvider provider, LoginProvider? confirmWith = null)
        {
            // The lambda reads _sessionToken only when invoked, so after a confirmation it sends
            // the replaced token.
            return ChangeLinkAsync(confirmWith, () => BrowserStepAsync(provider, _remember, false,
                (code, verifier, redirect) => _api.LinkAsync(_sessionToken, provider, code, verifier, redirect)));
        }

        public Task<AccountReply> UnlinkAsync(LoginProvider provider, LoginProvider? confirmWith = null)
        {
            return ChangeLinkAsync(confirmWith, () => _api.UnlinkAsync(_sessionToken, provider));
        }

        async Task<AccountReply> ChangeLinkAsync(LoginProvider? confirmWith, Func<Task<AccountReply>> change)
        {
            if (!HasSession) return AccountReply.Fail(AccountFailure.Unauthorized);
            if (Interlocked.Exchange(ref _busy, 1) != 0)
            {
                return AccountReply.Fail(AccountFailure.Refused);
            }
            try
            {
                if (confirmWith.HasValue)
                {
                    LoginProvider provider = confirmWith.Value;
                    AccountReply confirmed = await ConfirmSameAccountAsync(provider);
                    if (!confirmed.Ok) return confirmed;
                }
                AccountReply reply = SessionCheck(await change());
                // On failure the model is left untouched; SessionCheck has already handled
                // Unauthorized.
                if (!reply.Ok) return reply;
                // After a change the full account is fetched again; if that fails, only the
                // provider list from the change reply is applied.
                AccountReply me = await _api.MeAsync(_sessionToken);
                if (me.Ok) Model.Apply(me);
                else Model.ProvidersChanged(reply.Providers);
                return reply;
            }
            finally
            {
                Volatile.Write(ref _busy, 0);
            }
        }

        // ---- shop ----

        public Task<AccountReply> ShopAsync()
        {
            return Signed(token => _api.ShopAsync(token));
        }

        public Task<AccountReply> WalletAsync()
        {
            return Signed(token => _api.WalletAsync(token));
        }

        public Task<AccountReply> InventoryAsync()
        {
            return Signed(token => _api.InventoryAsync(token));
        }

        public Task<AccountReply> PullAsync(string bannerId, string pullId, int bannerVersion, int count, int expectedCost)
        {
            return Signed(token => _api.PullAsync(token, bannerId, pullId, bannerVersion, count, expectedCost));
        }

        public Task<AccountReply> ExchangeAsync(string itemId, string exchangeId, int expectedCost)
        {
            return Signed(token => _api.ExchangeAsync(token, itemId, exchangeId, expectedCost));
        }

        public Task<AccountReply> BuyProductAsync(string sku, string purchaseId, int expectedCost)
        {
            return Signed(token => _api.BuyProductAsync(token, sku, purchaseId, expectedCost));
        }

        public Task<AccountReply> SetLoadoutAsync(IList<string> itemIds)
        {
            return Signed(token => _api.LoadoutAsync(token, itemIds));
        }

        public Task<AccountReply> OrderAsync(string orderId)
        {
            return Signed(token => _api.OrderAsync(token, orderId));
        }

        public Task<AccountReply> HistoryAsync(string cursor, int limit)
        {
            return Signed(token => _api.HistoryAsync(token, cursor, limit));
        }

        public Task<AccountReply> CheckoutAsync(string sku, int shopVersion)
        {
            return Signed(token => _api.CheckoutAsync(token, sku, shopVersion));
        }

        public void OpenCheckoutPage(string url)
        {
            // Opens whatever URL the caller passes, through the same browser seam that login uses.
            _env.OpenBrowser(url);
        }

        // A reply that arrives after the session changed belongs to the old
        // session and is not applied.
        async Task<AccountReply> Signed(Func<string, Task<AccountReply>> call)
        {
            if (!HasSession) return AccountReply.Fail(AccountFailure.Unauthorized);
            // Snapshot taken before the await. For example, a call starts at generation 4 and a
            // logout during it bumps Generation to 5; the reply then comes back as SessionChanged
            // instead of going through SessionCheck, so an Unauthorized for the old token cannot
            // forget a newer session.
            int generation = Generation;
            AccountReply reply = await call(_sessionToken);
            return generation != Generation ? AccountReply.Fail(AccountFailure.SessionChanged) : SessionCheck(reply);
        }

        // ---- game token + logout ----

        // Token mint at character entry. A rejected session signs the
        // client out; the other failures update the model as needed.
        public async Task<AccountReply> GameTokenAsync()
        {
            if (!HasSession) return AccountReply.Fail(AccountFailure.Unauthorized);
            // Not routed through SessionCheck, because the switch below handles Unauthorized
            // itself alongside the other game-entry failures.
            AccountReply reply = await _api.GameTokenAsync(_sessionToken);
            // Success and any failure not listed here leave the model as it is.
            switch (reply.Failure)
            {
                case AccountFailure.Unauthorized:
                    Forget();
                    Model.SignedOut(AccountFailure.Unauthorized, AccountNotice.None);
                    break;
                case AccountFailure.PendingDelete:
                    // Nobody may enter until a fresh login: drop the session
                    // before anything else can read the model.
                    Forget();
                    Model.SignedOut(AccountFailure.PendingDelete, AccountNotice.None);
                    break;
                case AccountFailure.Banned:
                    // Drop the session, then show the ban details.
                    Forget();
                    Model.Apply(reply);
                    break;
                case AccountFailure.NotBetaTester:
                    Model.Apply(reply);
                    break;
                case AccountFailure.NeedsTos:
                    Model.RequireTos();
                    break;
                case AccountFailure.RenameRequired:
                    Model.RequireRename();
                    break;
                case AccountFailure.ProviderBusy:
                case AccountFailure.ServiceDown:
                case AccountFailure.BetaRequiresDiscord:
                    // The session stays; nothing to drop.
                    break;
            }
            return reply;
        }

        public async Task LogoutAsync(bool everywhere = false)
        {
            // The token is captured first so the service can still be told after Forget has
            // cleared it.
            string token = _sessionToken;
            Forget();
            Model.SignedOut(AccountFailure.None, AccountNotice.None);
            if (!string.IsNullOrEmpty(token))
            {
                // The service may be down; the local end is done either way.
                await _api.LogoutAsync(token, everywhere);
            }
        }

        /// <summary>
        /// Undoes all session state: settings binding, block list, in-memory token and vault entry;
        /// the Generation bump makes in-flight Signed calls return SessionChanged.
        /// </summary>
        void Forget()
        {
            _settings?.Unbind();
            Blocks.Clear();
            _sessionToken = null;
            Generation++;
            _vault.Delete();
        }
    }
}
