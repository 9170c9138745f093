using System;
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The player's account as the login screen and the HUD see it — nothing here
    /// talks to anything. The client moves it through the account states the account SPEC
    /// names; the screens spin, read errors aloud and lay out from it, and
    /// <see cref="AccountClient"/> is the only thing that writes it.
    /// </summary>
    public sealed class AccountModel
    {
        public AccountPhase Phase { get; private set; }
        public AccountFailure Failure { get; private set; }
        public LoginProvider Provider { get; private set; }
        public AccountInfo Account { get; private set; }

        /// <summary>Ban timestamp and reason, kept for the error line they belong to.</summary>
        public long BanUntil { get; private set; }
        public string BanReason { get; private set; } = "";
        /// <summary>The web form a beta tester goes to, kept for that error.</summary>
        public string FormUrl { get; private set; } = "";

        /// <summary>The first-login ticket the account service handed back, held only here.</summary>
        public string SignupTicket { get; private set; } = "";

        /// <summary>Status the stored data cannot show — a cancelled deletion comes back as one.</summary>
        public AccountNotice Notice { get; private set; }

        /// <summary>
        /// Bumps on every change — the login screen, the HUD and the settings panel,
        /// each on its own schedule — poll this and rebuild when it moves.
        /// </summary>
        public int Version { get; private set; }

        /// <summary>True while the player may pick a new name without a rename card.</summary>
        public bool FreeRename { get; private set; }

        // --- derived -------------------------------------------------------
        public bool IsSignedIn => Phase == AccountPhase.SignedIn;
        /// <summary>
        /// Play needs both the signed-in phase and every gate passed; NeedsTos and SignupRequired
        /// are separate phases, so they fail the first test.
        /// </summary>
        public bool CanPlay => Phase == AccountPhase.SignedIn && Gate == AccountGate.None;
        public bool IsBusy => Phase == AccountPhase.Checking
                           || Phase == AccountPhase.WaitingBrowser
                           || Phase == AccountPhase.Exchanging;
        /// <summary>
        /// default(AccountPhase) counts as a fresh model that has never run a check, so login may
        /// start from it as well.
        /// </summary>
        public bool CanStartLogin => Phase == AccountPhase.SignedOut
                                  || Phase == default(AccountPhase)
                                  || Phase == AccountPhase.SignupRequired;
        public bool CanRetryStartup => Phase == AccountPhase.SignedOut
                                    && Failure == AccountFailure.ServiceDown;

        // --- driven by AccountClient ---
        public void BeginChecking()
        {
            // The previous notice is dropped so a cancelled-deletion line from an earlier attempt
            // does not linger on the spinner.
            Notice = AccountNotice.None;
            Set(AccountPhase.Checking, AccountFailure.None);
        }

        public void BeginLogin(LoginProvider provider)
        {
            Provider = provider;
            Notice = AccountNotice.None;
            Set(AccountPhase.WaitingBrowser, AccountFailure.None);
        }

        /// <summary>The browser came back; the one-use code is being exchanged.</summary>
        public void BrowserReturned() => Set(AccountPhase.Exchanging, AccountFailure.None);

        public void SignedOut(AccountFailure why = AccountFailure.None,
                              AccountNotice notice = AccountNotice.None)
        {
            Notice = notice;
            Set(AccountPhase.SignedOut, why);
        }

        public void Apply(AccountReply reply)
        {
            if (!reply.Ok)
            {
                FormUrl = reply.FormUrl ?? "";
                BanUntil = reply.BanUntil;
                BanReason = reply.BanReason ?? "";
                // A failed reply clears the account through Set, since the phase becomes
                // SignedOut; Set also wipes the ban fields and FormUrl unless the failure is
                // Banned or NotBetaTester, so these values survive only for the failure they
                // belong to.
                Set(AccountPhase.SignedOut, reply.Failure);
                return;
            }
            if (!string.IsNullOrEmpty(reply.SignupTicket))
            {
                // A provider with no account behind it: the sign-up screen comes
                // next, and NOTHING is signed in until it succeeds.
                SignupTicket = reply.SignupTicket;
                Set(AccountPhase.SignupRequired, AccountFailure.None);
                return;
            }
            // A successful reply with no account still yields a non-null AccountInfo, so readers
            // of a signed-in model never see Account as null.
            Account = reply.Account ?? new AccountInfo();
            FreeRename = reply.FreeRename;
            Warnings = reply.Warnings ?? Array.Empty<AccountWarning>();
            // A reply without a provider list keeps the previous list instead of emptying it.
            if (reply.Providers != null) Providers = reply.Providers;
            // Notice is only set here, never cleared; BeginChecking, BeginLogin and SignedOut are
            // the places that reset it.
            if (reply.DeletionCancelled) Notice = AccountNotice.DeletionCancelled;
            // Terms the server still wants agreed come first; otherwise the
            // player is signed in at once.
            Set(reply.NeedsTos ? AccountPhase.NeedsTos : AccountPhase.SignedIn,
                AccountFailure.None);
        }

        /// <summary>The player agreed in THIS session — only then may the game open.</summary>
        public void TosAccepted()
        {
            // Only moves forward from NeedsTos; a stray call while signed out or checking changes
            // nothing and does not bump Version.
            if (Phase == AccountPhase.NeedsTos)
                Set(AccountPhase.SignedIn, AccountFailure.None);
        }

        /// <summary>A name change that worked — also closes the rename form.</summary>
        public void NicknameChanged(string nickname)
        {
            // Account can be null after a sign-out; the rename flag and Version still change so
            // the form closes either way.
            if (Account != null) Account.Nickname = nickname;
            FreeRename = false;
            Version++;
        }

        public void ProvidersChanged(IReadOnlyList<string> providers)
        {
            Providers = providers ?? Array.Empty<string>();
            Version++;
        }

        public void WarningsAcknowledged(ICollection<long> ids)
        {
            var left = new List<AccountWarning>();
            // Ids not present are ignored; ids is searched once per warning, so a HashSet keeps
            // this linear.
            foreach (var w in Warnings) if (!ids.Contains(w.Id)) left.Add(w);
            Warnings = left;
            Version++;
        }

        /// <summary>The server refused to start a battle without the agreed terms.</summary>
        public void RequireTos()
        {
            // Only a signed-in player is sent back to the terms gate; any other phase is left
            // alone.
            if (Phase == AccountPhase.SignedIn)
                Set(AccountPhase.NeedsTos, AccountFailure.None);
        }

        /// <summary>The server refused to start a battle because the name is unset (SPEC-account §5).</summary>
        public void RequireRename()
        {
            // Sets the flag without touching Phase, so Gate reports Rename only once the warnings
            // are cleared.
            FreeRename = true;
            Version++;
        }

        /// <summary>The order of things a signed-in player passes through — and the derivation.</summary>
        public AccountGate Gate
        {
            get
            {
                // Gate order for a signed-in player: unacknowledged warnings come before rename,
                // so both are never shown at once.
                switch (Phase)
                {
                    case AccountPhase.SignupRequired: return AccountGate.Signup;
                    case AccountPhase.NeedsTos: return AccountGate.Terms;
                    case AccountPhase.SignedIn:
                        if (Warnings.Count > 0) return AccountGate.Warnings;
                        return FreeRename ? AccountGate.Rename : AccountGate.None;
                    default: return AccountGate.None;
                }
            }
        }

        /// <summary>The sign-in providers linked to this account, as the service sent them.</summary>
        public IReadOnlyList<string> Providers { get; private set; } = Array.Empty<string>();

        /// <summary>The account service's warnings the player has not acknowledged yet.</summary>
        public IReadOnlyList<AccountWarning> Warnings { get; private set; } = Array.Empty<AccountWarning>();

        void Set(AccountPhase phase, AccountFailure failure)
        {
            Phase = phase;
            Failure = failure;
            // Ban details and the form address are wiped on every transition that is not their own
            // failure, so a stale ban line cannot show under a later error.
            if (failure != AccountFailure.Banned) { BanUntil = 0; BanReason = ""; }
            if (failure != AccountFailure.NotBetaTester) FormUrl = "";
            // Every sign-out drops the account, whatever the failure was.
            if (phase == AccountPhase.SignedOut) Account = null;
            Version++;
        }
    }

    /// <summary>
    /// What the login screen shows, in words — in both languages. The error codes
    /// are one stable set across the game, the admin site and this client; EVERY
    /// word here is the client's own (i18n SPEC — the service sends no prose).
    /// </summary>
    public static class AccountMessages
    {
        public static string Text(AccountModel m) => Text(m.Failure, m.BanUntil, m.BanReason);

        /// <summary>The error line, in the current language — also for a cancelled deletion shown at startup.</summary>
        public static string Text(AccountFailure failure, long banUntilUnix = 0L, string banReason = "")
        {
            switch (failure)
            {
                case AccountFailure.None: return "";
                case AccountFailure.Unauthorized: return Loc.T("account.error.sessionExpired");
                case AccountFailure.NotBetaTester: return Loc.T("account.error.notBetaTester");
                case AccountFailure.Banned:
                    // A positive timestamp means a timed ban; zero or below is treated as
                    // permanent.
                    return banUntilUnix > 0
                        ? Loc.T("account.error.banned",
                            ("until", FormatUntil(banUntilUnix)),
                            ("reason", banReason ?? ""))
                        : Loc.T("account.error.bannedPermanent", ("reason", banReason ?? ""));
                case AccountFailure.ProviderBusy: return Loc.T("account.error.providerBusy");
                case AccountFailure.ServiceDown: return Loc.T("account.error.serviceDown");
                case AccountFailure.BetaRequiresDiscord: return Loc.T("account.error.betaRequiresDiscord");
                case AccountFailure.NeedsTos: return Loc.T("account.error.needsTos");
                case AccountFailure.PendingDelete: return Loc.T("account.error.pendingDelete");
                case AccountFailure.RenameRequired: return Loc.T("account.nick.noteRename");
                case AccountFailure.Cancelled: return Loc.T("account.error.cancelled");
                case AccountFailure.TimedOut: return Loc.T("account.error.timedOut");
                case AccountFailure.Denied: return Loc.T("account.error.denied");
                case AccountFailure.PortsBusy: return Loc.T("account.error.portsBusy");
                case AccountFailure.NotConfigured: return Loc.T("account.error.notConfigured");
                case AccountFailure.ReauthRequired: return Loc.T("account.error.reauth");
                case AccountFailure.UnderAge: return Loc.T("account.error.underAge");
                case AccountFailure.BadBirthYear: return Loc.T("account.age.invalid");
                case AccountFailure.ThirteenRequired: return Loc.T("account.age.thirteen");
                case AccountFailure.GuardianRequired: return Loc.T("account.age.guardian");
                case AccountFailure.SignupExpired: return Loc.T("account.error.signupExpired");
                case AccountFailure.TosChanged: return Loc.T("account.error.tosChanged");
                case AccountFailure.NicknameInvalid: return Loc.T("account.nick.invalid");
                case AccountFailure.NicknameBanned: return Loc.T("account.nick.banned");
                case AccountFailure.NicknameTaken: return Loc.T("account.nick.taken");
                case AccountFailure.NicknameLocked: return Loc.T("account.nick.locked");
                case AccountFailure.RenamesDisabled: return Loc.T("account.error.renamesDisabled");
                case AccountFailure.NoRenameCard: return Loc.T("account.error.noRenameCard");
                case AccountFailure.Refused: return Loc.T("account.error.refused");
                case AccountFailure.SessionChanged: return Loc.T("account.error.sessionChanged");
                case AccountFailure.OtherAccount: return Loc.T("account.error.otherAccount");
                case AccountFailure.IdentityInUse: return Loc.T("account.error.identityInUse");
                case AccountFailure.AlreadyLinked: return Loc.T("account.error.alreadyLinked");
                case AccountFailure.LastLink: return Loc.T("account.error.lastLink");
                case AccountFailure.DiscordRequired: return Loc.T("account.error.discordRequired");
                case AccountFailure.NotLinked: return Loc.T("account.error.notLinked");
                case AccountFailure.VersionConflict: return Loc.T("account.error.settingsConflict");
                case AccountFailure.TooLarge: return Loc.T("account.error.settingsTooLarge");
                // Shop failures share this enum but take their words from ShopText, keeping one
                // message source per area.
                case AccountFailure.OfferChanged:
                case AccountFailure.InsufficientGems:
                case AccountFailure.WalletBlocked:
                case AccountFailure.IdempotencyConflict:
                case AccountFailure.NotOwned:
                case AccountFailure.AlreadyOwned:
                case AccountFailure.InsufficientShards:
                case AccountFailure.PaymentsUnavailable:
                case AccountFailure.UnknownOffer:
                case AccountFailure.NotAllowed:
                case AccountFailure.SlotConflict:
                case AccountFailure.UnknownOrder:
                    return ShopText.Failure(failure);
                // Any failure not listed, including values added later, falls back to the generic
                // login-failed line.
                default: return Loc.T("account.error.loginFailed");
            }
        }

        /// <summary>Local time for an official UTC unix timestamp.</summary>
        public static string FormatUntil(long unixSeconds)
        {
            // The invariant culture fixes digits and separators, for example 1700000000 becomes
            // 2023-11-14 22:13 UTC shown in local time, whatever the player's locale.
            return System.DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
