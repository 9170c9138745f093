using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Drives the Account surface: the three gate screens, the My Account
    /// panel, account deletion, provider links, and going offline.
    ///
    /// The controller holds no business rule of its own. The flow classes,
    /// the nickname check, and <see cref="AccountClient"/> decide; this
    /// class sequences them and talks to the view. A transport failure is
    /// carried back as a value and shown, never thrown into the caller.
    ///
    /// Step state lives here, not in the model, because the age and
    /// nickname steps exist only while the player is still deciding.
    /// </summary>
    public sealed class AccountScreensController
    {
        /// <summary>
        /// How long the waiting screen waits before it starts a fresh
        /// sign-in attempt.
        /// </summary>
        public const double WaitingRetrySeconds = 15;

        private readonly AccountClient _client;
        private readonly AccountScreensView _view;
        private readonly Func<double> _now;
        private readonly Func<DateTimeOffset> _utcNow;
        private readonly ShopController _shopCtl;

        /// <summary>
        /// The shop's controller. The world shell owns one per player, opens it
        /// through <see cref="OpenShopAsync"/>, and forwards Escape and the
        /// account-lost signal through it.
        /// </summary>
        public ShopController ShopCtl { get { return _shopCtl; } }

        /// <summary>The flow the shop window is on, or <c>null</c> when it has never opened.</summary>
        public ShopFlow Shop { get { return _shopCtl.Flow; } }

        /// <summary>True while the shop window is the surface the player is on.</summary>
        public bool ShopOpen { get { return _shopCtl.IsOpen; } }

        /// <summary>Opens the shop over the world, getting the inventory and prefetching the catalogue.</summary>
        public Task OpenShopAsync(ShopEntry entry = ShopEntry.Summon)
        {
            return _shopCtl.OpenAsync(entry);
        }

        /// <summary>Closes the shop, leaving the world interactive.</summary>
        public void CloseShop()
        {
            _shopCtl.Close();
        }

        /// <summary>The top bar's current state. False when the player is not signed in.</summary>
        public ShopTopBarState BarState(bool contextAllows)
        {
            return _shopCtl.BarState(contextAllows);
        }

        /// <summary>Opens the nickname screen for a rename card, when the player holds one.</summary>
        public void OpenCardRename()
        {
            var inventory = Shop?.Inventory;
            // Needs a loaded inventory with at least one card and a rename card listed in the
            // shop. Any missing piece makes this a no-op.
            if (inventory == null || inventory.RenameCards <= 0 || Shop.Shop?.RenameCard == null) return;
            _rename.Edit("", 0);
            _renameFailure = AccountFailure.None;
            _cardRename = true;
            Refresh();
        }

        private void CloseCardRename()
        {
            _cardRename = false;
            _renameFailure = AccountFailure.None;
            _rename.Edit("", 0);
            Refresh();
        }

        private readonly NicknameCheck _rename = new NicknameCheck();
        private SignupFlow _flow;
        private bool _renaming;
        private bool _cardRename;
        private AccountFailure _renameFailure = AccountFailure.None;
        private bool _waitingForAuthState;
        private bool _panelOpen;
        private DeleteStage? _delete;
        private string _warnError = "";
        private string _deleteMessage = "";
        private (LoginProvider target, bool unlink)? _link;
        private bool _linkWorking;
        private bool _linkReauth;
        private string _linkMessage = "";
        private ReportDraft _report;
        private PrivacyDraft _privacy;
        private bool _blocksOpen;
        private string _privacyMessage = "";
        private string _reportMessage = "";
        private string _profileId;
        private PlayerProfile _profile;
        private string _profileMessage = "";
        private string _blocksMessage = "";
        private bool _waiting;

        /// <summary>Fires once a report is accepted.</summary>
        public event Action ReportReceived;

        /// <summary>Fires when the player chooses to leave, everywhere or just here.</summary>
        public event Action<bool> LogoutRequested;

        public SignupFlow Flow { get { return _flow; } }
        public NicknameCheck RenameCheck { get { return _rename; } }
        public bool WaitingShown { get { return _waiting; } }
        public AccountScreensView View { get { return _view; } }

        public AccountScreensController(
            AccountClient client,
            AccountScreensView view,
            Func<double> now,
            Func<DateTimeOffset> utcNow)
        {
            _client = client;
            _view = view;
            _now = now;
            _utcNow = utcNow;
            _shopCtl = new ShopController(client, new ShopView(), now);
            // Using a rename card opens the nickname screen from inside the shop. The account root
            // is raised so it draws above the shop window.
            _shopCtl.UseRenameCard += () => { OpenCardRename(); _view.Root.BringToFront(); };
            Wire();
        }

        private void Wire()
        {
            _view.AcceptClicked += () => Fire(AcceptTermsAsync());
            _view.TermsCancelClicked += CancelSignup;
            _view.LogoutClicked += () => LogoutRequested?.Invoke(false);
            _view.DeleteClicked += OpenDelete;

            _view.BirthYearEdited += SetBirthYear;
            _view.YearStepped += d => { _flow?.StepBirthYear(d); Refresh(); };
            _view.ThirteenToggled += on => { _flow?.SetThirteenTick(on); Refresh(); };
            _view.GuardianToggled += on => { _flow?.SetGuardianTick(on); Refresh(); };
            _view.AgeBackClicked += () => { _flow?.Back(); Refresh(); };
            _view.AgeContinueClicked += () => { _flow?.ContinueFromAge(); Refresh(); };

            _view.NicknameEdited += EditNickname;
            _view.NicknameBackClicked += () =>
            {
                if (_cardRename) { CloseCardRename(); return; }
                _flow?.Back();
                Refresh();
            };
            _view.NicknameSubmitClicked += () => Fire(SubmitNicknameAsync());
            _view.WarningsAckClicked += () => Fire(AckWarningsAsync());

            _view.WaitingCancelClicked += EndWaiting;

            _view.PanelCloseClicked += ClosePanel;
            _view.PanelLogoutClicked += () => { ClosePanel(); LogoutRequested?.Invoke(false); };
            _view.PanelLogoutAllClicked += () => { ClosePanel(); LogoutRequested?.Invoke(true); };
            _view.PanelDeleteClicked += OpenDelete;

            _view.DeleteConfirmClicked += () => Fire(DeleteAsync(null));
            _view.DeleteReauthClicked += p => Fire(DeleteAsync(p));
            _view.DeleteBackClicked += () => { _delete = null; _deleteMessage = ""; Refresh(); };
            _view.DeleteBrowserCancelClicked += _client.CancelLogin;

            _view.LinkClicked += p => Fire(ChangeLinkAsync(p, false, null));
            _view.UnlinkClicked += p => Fire(ChangeLinkAsync(p, true, null));
            _view.LinkConfirmClicked += p =>
            {
                // Confirming reuses the pending target and direction saved by the first attempt.
                // With nothing pending the click does nothing.
                if (_link.HasValue) { var (t, u) = _link.Value; Fire(ChangeLinkAsync(t, u, p)); }
            };
            _view.LinkBrowserCancelClicked += _client.CancelLogin;

            _view.ReportReasonPicked += r => { _report?.Pick(r); Refresh(); };
            _view.ReportTextEdited += t => _report?.EditText(t);
            _view.ReportSendClicked += () => Fire(SendReportAsync());
            _view.ReportCancelClicked += CloseReport;

            _view.PrivacyOpenClicked += OpenPrivacy;
            _view.PrivacyKindPicked += k => { _privacy?.Pick(k); Refresh(); };
            _view.PrivacyTextEdited += t => _privacy?.EditText(t);
            _view.PrivacySendClicked += () => Fire(SendPrivacyAsync());
            _view.PrivacyCloseClicked += ClosePrivacy;

            _view.PanelBlocksClicked += () => { _blocksOpen = true; _blocksMessage = ""; Refresh(); };
            _view.UnblockClicked += id => Fire(UnblockAsync(id));
            _view.BlocksCloseClicked += () => { _blocksOpen = false; Refresh(); };
            _view.PanelProfileClicked += () => Fire(OpenProfileAsync(_client.Model.Account?.PublicId));
            _view.ProfileCloseClicked += CloseProfile;
        }

        /// <summary>Runs a task without awaiting it, logging a fault with any token masked.</summary>
        private static void Fire(Task task)
        {
            // Only faults are logged. A cancelled or successful task passes silently. The message
            // is masked because exception text from auth calls may carry a token.
            task.ContinueWith(
                t => Debug.LogError("Account: " + TokenRedactor.Mask(t.Exception?.GetBaseException().Message)),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        // ----- per-frame state -----

        /// <summary>
        /// Reads the model and shows whatever screen it now demands. Called
        /// after every sign-in/out transition and every API outcome.
        /// </summary>
        public void Refresh()
        {
            var m = _client.Model;
            // Signed out or offline, the rename entry, panel, deletion and link are cleared before
            // the gate is read, so nothing from the last player is drawn again.
            if (m.Phase is AccountPhase.SignedOut or AccountPhase.Unknown)
                ResetPlayerSteps();
            var gate = m.Gate;

            // The signup flow lives only while the gate demands it. Leaving the gate throws away
            // the age and nickname answers, so a later signup starts fresh.
            if (gate != AccountGate.Signup) _flow = null;
            // A card rename keeps its busy state and failure even though the gate is not Rename.
            // It has its own lifetime, ended by CloseCardRename or sign-out.
            if (gate != AccountGate.Rename && !_cardRename)
            {
                _renaming = false;
                _renameFailure = AccountFailure.None;
            }
            if (gate != AccountGate.Warnings) _warnError = "";
            // NeedsTos is excluded so a player still on the terms gate keeps the privacy page
            // open. OpenPrivacy allows that phase too. Every other signed-out state drops all
            // player surfaces and the shop's state.
            if (!m.IsSignedIn && m.Phase != AccountPhase.NeedsTos)
            {
                _cardRename = false;
                _panelOpen = false;
                _delete = null;
                _report = null;
                _privacy = null;
                _blocksOpen = false;
                _profileId = null;
                _profile = null;
                _shopCtl.Reset();
            }

            if (gate == AccountGate.Signup)
            {
                // The flow is built lazily with the current year taken from the UTC clock, so the
                // age rule judges against the year when signup began, not when the app started.
                if (_flow == null) _flow = new SignupFlow(AgeRule.CurrentYear(_utcNow()));
                DrawSignup();
                return;
            }

            // The order below sets precedence. Signup beats everything, then privacy, then a
            // deletion in progress, then the gate screens, and only then the optional overlays.
            if (_privacy != null) { _view.ShowPrivacy(_privacy, _privacyMessage); return; }

            if (_delete != null) { DrawDelete(); return; }

            switch (gate)
            {
                case AccountGate.Terms:
                    _view.ShowTerms(true);
                    return;
                case AccountGate.Warnings:
                    _view.ShowWarnings(m.Warnings, _warnError);
                    return;
                case AccountGate.Rename:
                    _view.ShowNickname(_rename, false, _renaming, _renameFailure);
                    return;
                default:
                    // The card rename screen is shown only while the shop is open. With the shop
                    // closed, _cardRename stays set but is not drawn, and ActiveNickname ignores
                    // it.
                    if (_cardRename && ShopOpen)
                    {
                        _view.ShowNickname(_rename, false, _renaming, _renameFailure, true);
                        return;
                    }
                    if (_profileId != null) { _view.ShowProfile(_profile, _profileMessage); return; }
                    if (_report != null) { _view.ShowReport(_report, _reportMessage); return; }
                    if (_blocksOpen) { _view.ShowBlocks(_client.Blocks.Entries, _blocksMessage); return; }
                    if (_panelOpen) { _view.ShowPanel(m, _client.Config, LinkState(m)); return; }
                    // While waiting, Refresh leaves the waiting screen in place rather than hiding
                    // the view. EndWaiting clears _waiting before its own Refresh.
                    if (_waiting) return;     // the waiting screen stands until the wait ends
                    _view.Hide();
                    return;
            }
        }

        /// <summary>
        /// Clears what belonged to the player who was signed in: the rename
        /// entry, the panel, a deletion and any link in progress.
        /// </summary>
        private void ResetPlayerSteps()
        {
            // The rename entry is cleared with time zero, which resets its typing pause as well as
            // the text.
            _rename.Edit("", 0);
            _panelOpen = false;
            _delete = null;
            _deleteMessage = "";
            ClearLink();
        }

        private void DrawSignup()
        {
            switch (_flow.Step)
            {
                case SignupStep.Terms:
                    _view.ShowTerms(false);
                    break;
                case SignupStep.Age:
                    _view.ShowAge(_flow);
                    break;
                default:
                    _view.ShowNickname(_flow.Nickname, true, _flow.Submitting, _flow.Failure);
                    break;
            }
        }

        // ----- My Account panel -----

        public void OpenPanel()
        {
            _panelOpen = true;
            Refresh();
        }

        public void OpenReport(string publicId, string nickname)
        {
            if (!_client.Model.IsSignedIn || string.IsNullOrEmpty(publicId)) return;
            _report = new ReportDraft(publicId, nickname);
            _reportMessage = "";
            Refresh();
        }

        public ReportDraft Report { get { return _report; } }
        public PrivacyDraft Privacy { get { return _privacy; } }

        /// <summary>
        /// Opens the privacy page over the rest of the account surface.
        /// Closing returns to where the player was.
        /// </summary>
        public void OpenPrivacy()
        {
            if (!_client.Model.IsSignedIn && _client.Model.Phase != AccountPhase.NeedsTos) return;
            _privacy = new PrivacyDraft();
            _privacyMessage = "";
            Refresh();
        }

        public void ClosePrivacy()
        {
            if (_privacy == null || _privacy.Sending) return;
            _privacy = null;
            _privacyMessage = "";
            Refresh();
        }

        public async Task SendPrivacyAsync()
        {
            // The draft is captured first, so the reply is applied to the draft that was sent.
            // This holds even if _privacy changes during the await.
            var draft = _privacy;
            if (draft == null || !draft.CanSend) return;
            // Sending blocks ClosePrivacy, so the page cannot be closed while the request is in
            // flight.
            draft.Sending = true;
            _privacyMessage = "";
            Refresh();
            var reply = await _client.PrivacyRequestAsync(draft.Kind, draft.Text);
            draft.Sending = false;
            if (reply.Ok) { draft.Sent = true; _privacyMessage = Loc.T("privacy.received"); }
            else _privacyMessage = AccountMessages.Text(reply.Failure, 0, "");
            Refresh();
        }

        /// <summary>Who a player is, read from the public profile route. Nothing private is on the wire.</summary>
        public async Task OpenProfileAsync(string publicId)
        {
            if (!_client.Model.IsSignedIn || string.IsNullOrEmpty(publicId)) return;
            _profileId = publicId;
            _profile = null;
            _profileMessage = Loc.T("profile.loading");
            Refresh();
            var reply = await _client.ProfileAsync(publicId);
            // Another profile may have been opened, or this one closed, while the request ran. A
            // reply for an id that is no longer current is dropped, so it can never overwrite the
            // page now showing.
            if (_profileId != publicId) return;
            _profile = reply.Ok ? reply.Profile : null;
            _profileMessage = reply.Ok ? ""
                : reply.HttpStatus == 404 ? Loc.T("profile.notFound")
                : Loc.T("profile.failed");
            Refresh();
        }

        public PlayerProfile Profile { get { return _profile; } }

        public void CloseProfile()
        {
            _profileId = null;
            _profile = null;
            _profileMessage = "";
            Refresh();
        }

        public void CloseReport()
        {
            if (_report == null || _report.Sending) return;
            _report = null;
            _reportMessage = "";
            Refresh();
        }

        public async Task SendReportAsync()
        {
            // The draft is captured for the same reason as in SendPrivacyAsync, and CloseReport
            // refuses while Sending is set.
            ReportDraft draft = _report;
            if (draft == null || !draft.CanSend) return;
            draft.Sending = true;
            _reportMessage = "";
            Refresh();
            AccountReply reply = await _client.ReportAsync(draft.TargetPublicId, draft.Reason, draft.Text);
            draft.Sending = false;
            if (reply.Ok)
            {
                // An accepted report closes the page before listeners hear of it. A failure keeps
                // the draft so the player can retry without retyping.
                _report = null;
                ReportReceived?.Invoke();
            }
            else
            {
                _reportMessage = ReportFailureText(reply.Failure);
            }
            Refresh();
        }

        public async Task UnblockAsync(string publicId)
        {
            AccountReply reply = await _client.UnblockAsync(publicId);
            _blocksMessage = reply.Ok ? "" : Loc.T("room.block.failed");
            Refresh();
        }

        private static string ReportFailureText(AccountFailure failure)
        {
            return failure == AccountFailure.RateLimited
                ? Loc.T("report.limit")
                : Loc.T("report.failed");
        }

        public void ClosePanel()
        {
            _panelOpen = false;
            _delete = null;
            ClearLink();
            Refresh();
        }

        // ----- signup and gate screens -----

        public async Task AcceptTermsAsync()
        {
            // During signup, accepting terms is only a local step. The server accepts them as part
            // of SignupAsync.
            if (_client.Model.Gate == AccountGate.Signup)
            {
                _flow?.AcceptTerms();
                Refresh();
                return;
            }
            _view.SetTermsBusy(true);
            var reply = await _client.AcceptTosAsync();
            _view.SetTermsBusy(false);
            // A changed terms version is flagged on the terms screen instead of as an error text,
            // so the player re-reads before accepting again.
            if (reply.Failure == AccountFailure.TosChanged)
                _view.SetTermsOutdated(true);
            else if (!reply.Ok) _view.TermsChanged.text = AccountMessages.Text(reply.Failure);
            Refresh();
        }

        public void CancelSignup()
        {
            _flow = null;
            _client.Model.SignedOut(AccountFailure.None, AccountNotice.None);
        }

        private void SetBirthYear(string text)
        {
            _flow?.SetBirthYear(text);
            Refresh();
        }

        private void EditNickname(string text)
        {
            NicknameCheck check = ActiveNickname();
            if (check == null) return;
            check.Edit(text, _now());
            // Any new typing clears the last server refusal, so an old error is not shown against
            // a different name.
            _renameFailure = AccountFailure.None;
            Refresh();
        }

        private NicknameCheck ActiveNickname()
        {
            // Signup's own nickname check wins over the rename check. Only one check is active at
            // a time, and null means no nickname screen is editable.
            if (_flow is { Step: SignupStep.Nickname }) return _flow.Nickname;
            if (_client.Model.Gate == AccountGate.Rename || (_cardRename && ShopOpen)) return _rename;
            return null;
        }

        public async Task SubmitNicknameAsync()
        {
            if (_flow != null)
            {
                // The request is started before drawing, so DrawSignup already sees the flow's
                // submitting state.
                Task<AccountReply> signup = _client.SignupAsync(_flow);
                DrawSignup();                       // busy state, then the result
                await signup;
                Refresh();
                return;
            }
            // _renaming blocks a second submit while one is in flight. The idempotency key lets
            // the server treat a resend of the same entry as one rename.
            if (!_rename.CanSubmit || _renaming) return;
            _renaming = true;
            _view.ShowNickname(_rename, false, true, AccountFailure.None, _cardRename);
            AccountReply reply = await _client.RenameAsync(_rename.Name, _rename.IdempotencyKey);
            _renaming = false;
            _renameFailure = reply.Ok ? AccountFailure.None : reply.Failure;
            if (!reply.Ok)
            {
                // the server's answer is fresh, so a refusal confirms the entry
                // rather than reopening the spinner
                _rename.Refused(NicknameCheck.FromFailure(reply.Failure));
            }
            // A successful card rename closes the screen and clears the entry, so the next card
            // starts empty.
            if (reply.Ok && _cardRename)
            {
                _cardRename = false;
                _rename.Edit("", 0);
                if (Shop != null)
                {
                    // the renamed card came back with the money, so the cache is
                    // rewritten before anything redraws from it
                    await Shop.RenamedAsync(reply.Nickname);
                    _shopCtl.Redraw();
                }
            }
            Refresh();
        }

        /// <summary>
        /// Fires the nickname server check once the typing pause expires, and
        /// drives the waiting screen's countdown and retry.
        /// </summary>
        public void Tick()
        {
            double now = _now();
            _shopCtl.Tick();

            NicknameCheck check = ActiveNickname();
            if (check != null && check.TryStartCheck(now, out string name))
                Fire(CheckNicknameAsync(check, name));

            if (_waiting && now >= _retryAt)
            {
                // This parks the deadline so later ticks neither fire the retry again nor redraw
                // the countdown. Only a new BeginWaiting arms it again, so a slow attempt is never
                // stacked with a second one.
                _retryAt = double.MaxValue;       // wait for the failure, do not spin
                _view.SetWaitingText(Loc.T("account.waiting.retrying"));
                _retry?.Invoke();
            }
            else if (_waiting && _retryAt < double.MaxValue)
            {
                // The countdown rounds up and never shows less than one. For example, 14.2 seconds
                // left shows "15", and 0.3 left shows "1" rather than "0" just before the retry
                // fires.
                _view.SetWaitingText(WaitingBody(Math.Max(1, (int)Math.Ceiling(_retryAt - now)).ToString()));
            }
        }

        private async Task CheckNicknameAsync(NicknameCheck check, string name)
        {
            AccountReply reply = await _client.CheckNicknameAsync(name);
            check.Result(name, NicknameCheck.FromFailure(reply.Failure));
            Refresh();
        }

        public async Task AckWarningsAsync()
        {
            bool ok = await _client.AckWarningsAsync();
            _warnError = ok ? "" : Loc.T("account.warnings.failed");
            Refresh();
        }

        // ----- deletion -----

        private void OpenDelete()
        {
            _delete = DeleteStage.Confirm;
            _deleteMessage = "";
            Refresh();
        }

        public async Task DeleteAsync(LoginProvider? confirmWith)
        {
            // the busy state is on screen before the request starts
            _delete = DeleteStage.Working;
            _deleteMessage = "";
            DrawDelete();
            AccountReply reply = await _client.DeleteAccountAsync(confirmWith);
            if (reply.Ok)
            {
                _delete = null;
                Refresh();
                return;
            }
            // A reauth demand is a step, not an error, so no message is shown with it.
            if (reply.Failure == AccountFailure.ReauthRequired)
            {
                _delete = DeleteStage.Reauth;
                _deleteMessage = "";
            }
            else
            {
                // A failure after confirming with a provider stays on the reauth stage so the
                // player can pick a provider again. A plain failure returns to confirm.
                _delete = confirmWith == null ? DeleteStage.Confirm : DeleteStage.Reauth;
                _deleteMessage = AccountMessages.Text(reply.Failure);
            }
            Refresh();
        }

        private void DrawDelete()
        {
            // prefer the account's current providers, then anything offered here
            var offered = new List<LoginProvider>();
            foreach (string key in _client.Model.Providers)
            {
                // Any key other than "google" maps to Discord. Providers not offered by this
                // build's config are skipped, and duplicates are skipped too.
                var p = key == "google" ? LoginProvider.Google : LoginProvider.Discord;
                if (_client.Config.Offers(p) && !offered.Contains(p)) offered.Add(p);
            }
            // If none of the account's providers is offered here, every offered provider is listed
            // so the player still has a way to confirm.
            if (offered.Count == 0)
                foreach (var p in new[] { LoginProvider.Discord, LoginProvider.Google })
                    if (_client.Config.Offers(p)) offered.Add(p);
            _view.ShowDelete(_delete ?? DeleteStage.Confirm, offered, _deleteMessage);
        }

        // ----- provider links and going offline -----

        private void ClearLink()
        {
            _link = null;
            _linkWorking = false;
            _linkReauth = false;
            _linkMessage = "";
        }

        private LinkPanelState LinkState(AccountModel m)
        {
            var current = new List<LoginProvider>();
            foreach (string key in m.Providers)
                current.Add(key == "google" ? LoginProvider.Google : LoginProvider.Discord);

            var state = new LinkPanelState { Working = _linkWorking, Message = _linkMessage };
            // While a change runs, the busy text replaces any earlier message and no buttons are
            // offered.
            if (_linkWorking) { state.Message = Loc.T("account.link.working"); return state; }
            if (_linkReauth)
            {
                // confirm with a linked provider offered here; failing that,
                // with any linked provider
                var reusable = current.FindAll(p => _client.Config.Offers(p));
                // If no linked provider is offered here, the full linked list is offered so the
                // confirm step never comes up empty.
                state.Confirm = reusable.Count > 0 ? reusable : current;
                if (state.Message.Length == 0) state.Message = Loc.T("account.link.reauth");
                return state;
            }
            var linkable = new List<LoginProvider>();
            foreach (var p in new[] { LoginProvider.Discord, LoginProvider.Google })
                if (!current.Contains(p) && _client.Config.Offers(p)) linkable.Add(p);
            state.CanLink = linkable;
            // Unlink is offered only with two or more providers, so the last sign-in method cannot
            // be removed here.
            if (current.Count > 1) state.CanUnlink = current;
            return state;
        }

        public async Task ChangeLinkAsync(LoginProvider target, bool unlink, LoginProvider? confirmWith)
        {
            _link = (target, unlink);
            _linkWorking = true;
            _linkReauth = false;
            _linkMessage = "";
            Refresh();
            AccountReply reply = unlink
                ? await _client.UnlinkAsync(target, confirmWith)
                : await _client.LinkAsync(target, confirmWith);
            _linkWorking = false;
            // OtherAccount also routes to the confirm step, but unlike ReauthRequired it keeps its
            // message so the player sees why.
            _linkReauth = reply.Failure == AccountFailure.ReauthRequired
                || reply.Failure == AccountFailure.OtherAccount;
            _linkMessage = reply.Ok || reply.Failure == AccountFailure.ReauthRequired
                ? "" : AccountMessages.Text(reply.Failure);
            // The pending target is kept only while confirmation is pending, because
            // LinkConfirmClicked reads it back.
            if (!_linkReauth) _link = null;
            Refresh();
        }

        // ----- the waiting screen -----

        /// <summary>
        /// Shows the waiting screen over the login gate. The wait has no
        /// timeout of its own, only a point at which a fresh sign-in
        /// attempt is started.
        /// </summary>
        public void BeginWaiting(Action retry, bool authStateStale = false)
        {
            _waiting = true;
            _waitingForAuthState = authStateStale;
            _retry = retry;
            _retryAt = _now() + WaitingRetrySeconds;
            // The first frame shows the full WaitingRetrySeconds (15) before any Tick has run, so
            // the number matches what the countdown starts from.
            _view.ShowWaiting(WaitingBody(((int)WaitingRetrySeconds).ToString()));
        }

        private string WaitingBody(string seconds)
        {
            // same countdown for both concerns; only what the player is being
            // asked to wait for differs
            return _waitingForAuthState
                ? Loc.T("account.waiting.authState", ("seconds", seconds))
                : Loc.T("account.waiting.body", ("seconds", seconds));
        }

        public void EndWaiting()
        {
            // Ending is idempotent. Dropping _retry means a retry already underway cannot restart
            // the countdown through this instance.
            if (!_waiting) return;
            _waiting = false;
            _retry = null;
            Refresh();
        }

        private double _retryAt;
        private Action _retry;
    }

    /// <summary>What the link section should show, decided by the controller.</summary>
    public sealed class LinkPanelState
    {
        public bool Working;
        public string Message = "";
        public ICollection<LoginProvider> CanLink = Array.Empty<LoginProvider>();
        public ICollection<LoginProvider> CanUnlink = Array.Empty<LoginProvider>();
        public ICollection<LoginProvider> Confirm = Array.Empty<LoginProvider>();
    }
}
