/*
 * Builds every account page as UI Toolkit elements under one hidden root and offers one Show
 * method per page that copies a caller's state object into the controls and then makes that page
 * the only one displayed. The constructor creates the root, and each Build method adds a page
 * through NewPage, which registers it in the page dictionary. Open later walks that dictionary to
 * show one page and hide the rest. Clicks and field edits leave only as events; the caller reacts
 * and pushes new state back through a Show method, and values written with SetValueWithoutNotify
 * do not raise the edit events again, so that round trip does not loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>The account controller's own screens, one over the
    /// other like the character picker: terms, age, nickname, warnings, the wait for
    /// the site, the account panel and the delete flow. Everything is built in code so
    /// the screens work with nothing wired in the scene but the host.</summary>
    public sealed class AccountScreensView
    {
        /// <summary>
        /// Element name given to Root, so other code can look the overlay up by this name without
        /// holding a reference to the view.
        /// </summary>
        public const string RootName = "account-screens";

        /// <summary>
        /// Parent of every page: it starts with display None, Open sets it to Flex and brings it to
        /// the front, and Hide sets it back to None.
        /// </summary>
        public VisualElement Root { get; }
        /// <summary>
        /// The page Open last displayed, or None after Hide or before any Show call; ShowTerms
        /// reads it to decide whether it can skip a rebuild.
        /// </summary>
        public AccountPage Page { get; private set; } = AccountPage.None;

        // Terms
        public Button AcceptButton { get; private set; }
        /// <summary>
        /// Which of the cancel, logout and delete buttons can be seen is set by the updated flag
        /// passed to ShowTerms, not here.
        /// </summary>
        public Button TermsCancelButton { get; private set; }
        public Button TermsLogoutButton { get; private set; }
        public Button TermsDeleteButton { get; private set; }
        public Button TermsPrivacyButton { get; private set; }
        public Button LanguageButton { get; private set; }
        public Button DocButton { get; private set; }
        /// <summary>
        /// Labels are exposed through getters over private fields, because the Build methods assign
        /// the fields and the Show methods write their text.
        /// </summary>
        public Label TermsHeadline => _termsHeadline;
        public Label TermsChanged => _termsChanged;
        public ScrollView TermsScroll { get; private set; }
        /// <summary>
        /// Read-only views of the legal document and language now on screen; only ShowLegal and the
        /// two toggle buttons built in BuildTerms change them.
        /// </summary>
        public LegalDoc Doc => _doc;
        public LegalLanguage Language => _language;

        // Privacy
        public Button PanelPrivacyButton { get; private set; }
        /// <summary>
        /// The privacy page is opened through PrivacyOpenClicked, which both the terms page button
        /// and the account panel button raise.
        /// </summary>
        public TextField PrivacyTextField { get; private set; }
        public Button PrivacySendButton { get; private set; }
        public Button PrivacyCloseButton { get; private set; }
        public Label PrivacyMessage { get; private set; }

        // Age
        public TextField BirthYearField { get; private set; }
        /// <summary>
        /// The step buttons only raise YearStepped with -1 or +1; the view never changes the year
        /// text itself, so the caller must call ShowAge again to show a new value.
        /// </summary>
        public Button YearPrevButton { get; private set; }
        public Button YearNextButton { get; private set; }
        /// <summary>
        /// These toggles are shown or hidden by ShowAge from the age check on the SignupFlow.
        /// </summary>
        public Toggle ThirteenToggle { get; private set; }
        public Toggle GuardianToggle { get; private set; }
        public Button AgeBackButton { get; private set; }
        public Button AgeContinueButton { get; private set; }
        public Label AgeMessage => _ageMessage;

        // Nickname
        public TextField NicknameField { get; private set; }
        public Button NicknameBackButton { get; private set; }
        public Button NicknameSubmitButton { get; private set; }
        public Label NicknameStatus => _nickStatus;
        public Label NicknameNote => _nickNote;

        // Warnings
        public Button WarningsAckButton { get; private set; }
        /// <summary>
        /// Holds the error string passed to ShowWarnings, or empty when that string is null.
        /// </summary>
        public Label WarningsError => _warnError;

        // Waiting
        public Button WaitingCancelButton { get; private set; }
        /// <summary>
        /// Set by both ShowWaiting and SetWaitingText; only ShowWaiting also opens the page.
        /// </summary>
        public Label WaitingText => _waitText;

        // Account panel
        public Button PanelCloseButton { get; private set; }
        public Button PanelLogoutButton { get; private set; }
        public Button PanelLogoutAllButton { get; private set; }
        public Button PanelDeleteButton { get; private set; }
        public Label PanelNickname => _panelNick;
        public Label PanelPublicId => _panelId;
        public Label PanelBadge => _panelBadge;
        public Label PanelProviders => _panelProviders;
        public Label PanelLinkMessage => _linkMessage;
        /// <summary>
        /// Visibility of each link, unlink and confirm button comes from the matching set in the
        /// LinkPanelState passed to ShowPanel.
        /// </summary>
        public Button LinkDiscordButton { get; private set; }
        public Button LinkGoogleButton { get; private set; }
        public Button UnlinkDiscordButton { get; private set; }
        public Button UnlinkGoogleButton { get; private set; }
        public Button LinkConfirmDiscordButton { get; private set; }
        public Button LinkConfirmGoogleButton { get; private set; }
        /// <summary>
        /// Shown only while the LinkPanelState reports Working.
        /// </summary>
        public Button LinkCancelBrowserButton { get; private set; }

        // Blocks and report
        public Button PanelBlocksButton { get; private set; }
        public TextField ReportTextField { get; private set; }
        public Button ReportSendButton { get; private set; }
        public Button ReportCancelButton { get; private set; }
        public Label ReportTarget => _reportTarget;
        public Label ReportMessage => _reportMessage;

        /// <summary>
        /// One button per reason string from ReportReasons.All, filled once by BuildReport;
        /// ShowReport compares each key with the draft's reason to pick which button looks
        /// selected.
        /// </summary>
        public Dictionary<string, Button> ReportReasonButtons { get; } = new Dictionary<string, Button>();
        public Button BlocksCloseButton { get; private set; }
        /// <summary>
        /// Cleared and refilled on every ShowBlocks call, so a reference taken from this list
        /// before a later call no longer matches the buttons on screen.
        /// </summary>
        public IReadOnlyList<Button> UnblockButtons => _unblockButtons;
        public Label BlocksMessage => _blocksMessage;
        // Profile
        public Button PanelProfileButton { get; private set; }
        public Button ProfileCloseButton { get; private set; }
        public Label ProfileNickname => _profNick;
        public Label ProfileBadge => _profBadge;
        public Label ProfileRank => _profRank;
        public Label ProfileRecord => _profRecord;
        public Label ProfileMessage => _profMessage;
        /// <summary>
        /// Rebuilt on every ShowProfile call, like UnblockButtons; a null profile leaves it empty.
        /// </summary>
        public IReadOnlyList<Label> ProfileMatchLines => _profLines;

        // Delete
        public Button DeleteConfirmButton { get; private set; }
        public Button DeleteBackButton { get; private set; }
        public Button DeleteDiscordButton { get; private set; }
        public Button DeleteGoogleButton { get; private set; }
        public Button DeleteCancelBrowserButton { get; private set; }
        public Label DeleteText => _deleteText;
        public Label DeleteMessage => _deleteMessage;

        /// <summary>
        /// One button per kind string from PrivacyKinds.All, filled once by BuildPrivacy and used
        /// by ShowPrivacy to mark the draft's kind.
        /// </summary>
        public Dictionary<string, Button> PrivacyKindButtons { get; } = new Dictionary<string, Button>();

        /// <summary>
        /// Each event is raised from a button click or field change wired up in the Build methods;
        /// with no subscribers the null-conditional invoke simply does nothing.
        /// </summary>
        public event Action AcceptClicked;
        public event Action TermsCancelClicked;
        public event Action LogoutClicked;
        public event Action DeleteClicked;
        public event Action PrivacyOpenClicked;
        public event Action PrivacySendClicked;
        public event Action PrivacyCloseClicked;
        /// <summary>
        /// Carries the kind string the clicked button was built for.
        /// </summary>
        public event Action<string> PrivacyKindPicked;
        /// <summary>
        /// Raised on every edit of the privacy text, since the field is not delayed.
        /// </summary>
        public event Action<string> PrivacyTextEdited;
        public event Action<string> BirthYearEdited;
        public event Action<string> NicknameEdited;
        /// <summary>
        /// Carries -1 from the minus button and +1 from the plus button.
        /// </summary>
        public event Action<int> YearStepped;
        public event Action<bool> ThirteenToggled;
        public event Action<bool> GuardianToggled;
        public event Action AgeBackClicked;
        public event Action AgeContinueClicked;
        public event Action NicknameBackClicked;
        public event Action NicknameSubmitClicked;
        public event Action WarningsAckClicked;
        public event Action WaitingCancelClicked;
        public event Action PanelCloseClicked;
        public event Action PanelLogoutClicked;
        public event Action PanelLogoutAllClicked;
        public event Action PanelDeleteClicked;
        public event Action DeleteConfirmClicked;
        public event Action DeleteBackClicked;
        public event Action DeleteBrowserCancelClicked;
        public event Action PanelBlocksClicked;
        public event Action ReportSendClicked;
        public event Action ReportCancelClicked;
        public event Action BlocksCloseClicked;
        public event Action PanelProfileClicked;
        public event Action ProfileCloseClicked;
        /// <summary>
        /// Carries the reason string the clicked reason button was built for.
        /// </summary>
        public event Action<string> ReportReasonPicked;
        public event Action<string> ReportTextEdited;
        /// <summary>
        /// Carries the public id of the player in the row whose unblock button was clicked.
        /// </summary>
        public event Action<string> UnblockClicked;
        /// <summary>
        /// Carries the provider of the reauth button that was clicked on the delete page.
        /// </summary>
        public event Action<LoginProvider> DeleteReauthClicked;
        public event Action<LoginProvider> LinkClicked;
        public event Action<LoginProvider> UnlinkClicked;
        public event Action<LoginProvider> LinkConfirmClicked;
        public event Action LinkBrowserCancelClicked;

        /// <summary>
        /// One entry per page, added by NewPage; Open uses it to show exactly one page. A second
        /// NewPage call for the same page would replace the entry while the old element stayed
        /// under Root.
        /// </summary>
        readonly Dictionary<AccountPage, VisualElement> _pages = new Dictionary<AccountPage, VisualElement>();
        readonly List<Label> _profLines = new List<Label>();
        readonly List<Button> _unblockButtons = new List<Button>();

        // Terms page content. The language and document kind are kept across
        // reopenings.
        Label _termsHeadline;
        /// <summary>
        /// Notice under the terms title; ShowTerms and SetTermsOutdated both write its text and
        /// visibility.
        /// </summary>
        Label _termsChanged;
        Label _termsVersion;
        LegalDoc _doc;
        LegalLanguage _language;
        /// <summary>
        /// Remembers which variant ShowTerms last built; the early return in ShowTerms and the
        /// notice visibility in SetTermsOutdated both read it.
        /// </summary>
        bool _termsUpdated;

        /// <summary>
        /// Caps the nickname field at 16 characters through maxLength in BuildNickname.
        /// </summary>
        const int NicknameRulesMax = 16;
        Label _ageMessage;

        // Nickname page content
        Label _nickTitle;
        Label _nickStatus;
        Label _nickNote;
        /// <summary>
        /// Container whose children ShowWarnings removes and rebuilds on each call.
        /// </summary>
        VisualElement _warnList;
        Label _warnError;

        // Waiting page content
        Label _waitText;

        // Panel content
        Label _panelNick;
        Label _panelId;
        Label _panelBadge;
        Label _panelProviders;
        Label _linkMessage;
        /// <summary>
        /// The three rows are only added to the page; ShowPanel hides or shows the buttons inside
        /// them one by one.
        /// </summary>
        VisualElement _linkRow;
        VisualElement _unlinkRow;
        VisualElement _linkConfirmRow;

        // Delete content
        Label _deleteText;
        Label _deleteMessage;
        /// <summary>
        /// Row holding both reauth buttons; ShowDelete displays it only in the Reauth stage.
        /// </summary>
        VisualElement _reauthRow;

        // Blocks
        Label _reportTarget;
        Label _reportMessage;
        VisualElement _blocksList;
        Label _blocksMessage;
        // Profile
        Label _profNick;
        Label _profBadge;
        Label _profRank;
        Label _profRecord;
        Label _profMessage;
        /// <summary>
        /// Scroll view for profile match lines; ShowProfile clears its content container before
        /// adding new lines.
        /// </summary>
        ScrollView _profList;

        /// <summary>
        /// Creates Root first because NewPage adds each page to it, then runs the Build methods;
        /// their order is the order in which pages sit under Root.
        /// </summary>
        public AccountScreensView()
        {
            Root = new VisualElement
            {
                name = RootName,
                pickingMode = PickingMode.Position,
            };
            Root.AddToClassList("fe-picker");
            // Nothing is visible until a Show method calls Open.
            Root.style.display = DisplayStyle.None;

            BuildTerms();
            BuildAge();
            BuildNickname();
            BuildWarnings();
            BuildWaiting();
            BuildPanel();
            BuildDelete();
            BuildReport();
            BuildPrivacy();
            BuildBlocks();
            BuildProfile();
        }

        /// <summary>
        /// Hides only Root; the pages keep their display values, and Open resets every page before
        /// Root is shown again.
        /// </summary>
        public void Hide()
        {
            Page = AccountPage.None;
            Root.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Shows one page and hides all others. Example: with Terms showing, Open(Age) sets Terms
        /// to None, Age to Flex and every other page to None, then shows Root.
        /// </summary>
        void Open(AccountPage page)
        {
            Page = page;
            foreach (var pair in _pages)
            {
                pair.Value.style.display = pair.Key == page ? DisplayStyle.Flex : DisplayStyle.None;
            }
            Root.style.display = DisplayStyle.Flex;
            // Moves Root to the last place among its parent's children, so it is drawn over the
            // host's other content.
            Root.BringToFront();
        }

        /// <summary>
        /// Fills the terms page in its first-time variant (updated false) or its updated variant
        /// (updated true), renders the legal text and opens the page.
        /// </summary>
        public void ShowTerms(bool updated)
        {
            // Returns early when Terms is already open in the same variant, because RenderLegal
            // would reset the scroll to the top. Example: a second ShowTerms(false) while Terms is
            // open does nothing, while ShowTerms(true) rebuilds.
            if (Page == AccountPage.Terms && _termsUpdated == updated)
            {
                return;
            }
            _termsUpdated = updated;
            _termsHeadline.text = Loc.T(updated ? "account.terms.updatedTitle" : "account.terms.title");
            // The version value passed in here is the literal 3, the same value used in
            // SetTermsOutdated and RenderLegal.
            _termsChanged.text = Loc.T("account.terms.changed",
                ("version", 3.ToString()));
            // Updated variant shows the notice, logout and delete and hides cancel; the first-time
            // variant does the reverse.
            _termsChanged.style.display = updated ? DisplayStyle.Flex : DisplayStyle.None;
            TermsCancelButton.style.display = updated ? DisplayStyle.None : DisplayStyle.Flex;
            TermsLogoutButton.style.display = updated ? DisplayStyle.Flex : DisplayStyle.None;
            TermsDeleteButton.style.display = updated ? DisplayStyle.Flex : DisplayStyle.None;
            // Rendering happens before Open so the page is filled by the time it is shown.
            RenderLegal();
            Open(AccountPage.Terms);
        }

        /// <summary>
        /// Disables accept while outdated and swaps the notice to the tosChanged text; the notice
        /// stays visible when outdated or in the updated variant. SetTermsBusy writes the same
        /// enabled flag, so whichever of the two is called last decides. Example:
        /// SetTermsOutdated(true) then SetTermsBusy(false) leaves accept enabled.
        /// </summary>
        public void SetTermsOutdated(bool outdated)
        {
            AcceptButton.SetEnabled(!outdated);
            _termsChanged.text = outdated
                ? Loc.T("account.error.tosChanged")
                : Loc.T("account.terms.changed", ("version", 3.ToString()));
            _termsChanged.style.display = outdated || _termsUpdated ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Only toggles accept; the notice and the other buttons stay as they are.
        /// </summary>
        public void SetTermsBusy(bool busy)
        {
            AcceptButton.SetEnabled(!busy);
        }

        /// <summary>
        /// Copies the SignupFlow into the age controls with SetValueWithoutNotify, so
        /// BirthYearEdited and the toggle events are not raised by this call.
        /// </summary>
        public void ShowAge(SignupFlow f)
        {
            BirthYearField.SetValueWithoutNotify(f.BirthYearText);
            var age = f.Age;
            ThirteenToggle.style.display = age.NeedsThirteenTick ? DisplayStyle.Flex : DisplayStyle.None;
            GuardianToggle.style.display = age.NeedsGuardian ? DisplayStyle.Flex : DisplayStyle.None;
            ThirteenToggle.SetValueWithoutNotify(f.ThirteenTick);
            GuardianToggle.SetValueWithoutNotify(f.GuardianTick);
            // TooYoung always gets its message; Invalid gets one only once some text is entered,
            // so an empty field shows no error; all other statuses clear the label. Example: ""
            // with Invalid gives empty text, "19" with Invalid gives the invalid message.
            _ageMessage.text = age.Status switch
            {
                AgeStatus.TooYoung => Loc.T("account.age.tooYoung"),
                AgeStatus.Invalid when f.BirthYearText.Length > 0 => Loc.T("account.age.invalid"),
                _ => "",
            };
            // Only the TooYoung message gets the error class; the invalid message shows without
            // it.
            _ageMessage.EnableInClassList("acct-error", age.Status == AgeStatus.TooYoung);
            // Continue follows AgeComplete from the flow, not the status chosen above.
            AgeContinueButton.SetEnabled(f.AgeComplete);
            Open(AccountPage.Age);
        }

        /// <summary>
        /// Title and note are picked by signup first, then card, else the rename texts, so signup
        /// wins when both flags are true. While submitting, the field and back button are disabled
        /// and submit stays off whatever the check allows.
        /// </summary>
        public void ShowNickname(NicknameCheck c, bool signup, bool submitting, AccountFailure failure, bool card = false)
        {
            _nickTitle.text = Loc.T(signup ? "account.nick.titleSignup" : card ? "account.nick.titleChange" : "account.nick.titleRename");
            _nickNote.text = Loc.T(signup ? "account.nick.noteBeta" : card ? "account.nick.noteCard" : "account.nick.noteRename");
            NicknameField.SetValueWithoutNotify(c.Text);
            NicknameField.SetEnabled(!submitting);
            // Back is offered for signup and card, and hidden for the plain rename.
            NicknameBackButton.style.display = signup || card ? DisplayStyle.Flex : DisplayStyle.None;
            NicknameBackButton.SetEnabled(!submitting);
            NicknameSubmitButton.text = Loc.T(signup ? "account.nick.create" : "account.nick.save");
            NicknameSubmitButton.SetEnabled(c.CanSubmit && !submitting);
            // Status text precedence: submitting shows the working text; otherwise a failure
            // outside the four nickname failures shows its AccountMessages text; otherwise the
            // text for the check state. Example: a NicknameTaken failure falls through to the
            // state text.
            var text = submitting
                ? Loc.T("account.working")
                : failure != AccountFailure.None && !IsNameProblem(failure)
                    ? AccountMessages.Text(failure)
                    : NicknameText(c.State);
            _nickStatus.text = text;
            // Error style is on for the five problem states or for a failure outside the nickname
            // group; Available, Waiting, Checking and any other state without such a failure show
            // plain.
            _nickStatus.EnableInClassList("acct-error",
                c.State == NicknameState.Invalid
                || c.State == NicknameState.Taken
                || c.State == NicknameState.Locked
                || c.State == NicknameState.Banned
                || c.State == NicknameState.Unreachable
                || (failure != AccountFailure.None && !IsNameProblem(failure)));
            Open(AccountPage.Nickname);
        }

        /// <summary>
        /// True only for the four nickname failures; ShowNickname uses it to keep these from
        /// replacing the state text.
        /// </summary>
        static bool IsNameProblem(AccountFailure f)
        {
            return f == AccountFailure.NicknameInvalid
                || f == AccountFailure.NicknameBanned
                || f == AccountFailure.NicknameTaken
                || f == AccountFailure.NicknameLocked;
        }

        /// <summary>
        /// Waiting and Checking share the checking key; any state not listed, including a default
        /// one, falls to the hint key.
        /// </summary>
        public static string NicknameText(NicknameState state)
        {
            return state switch
            {
                NicknameState.Invalid => Loc.T("account.nick.invalid"),
                NicknameState.Waiting or NicknameState.Checking => Loc.T("account.nick.checking"),
                NicknameState.Available => Loc.T("account.nick.available"),
                NicknameState.Taken => Loc.T("account.nick.taken"),
                NicknameState.Locked => Loc.T("account.nick.locked"),
                NicknameState.Banned => Loc.T("account.nick.banned"),
                NicknameState.Unreachable => Loc.T("account.nick.unreachable"),
                _ => Loc.T("account.nick.hint"),
            };
        }

        /// <summary>
        /// Rebuilds the warning list on each call; warnings is enumerated directly, so it must not
        /// be null. Rich text is off so each warning's text shows literally.
        /// </summary>
        public void ShowWarnings(IReadOnlyList<AccountWarning> warnings, string error)
        {
            _warnList.Clear();
            foreach (var w in warnings)
            {
                var label = new Label(w.Text) { enableRichText = false };
                label.AddToClassList("acct-warning");
                label.AddToClassList("font-body");
                _warnList.Add(label);
            }
            // A null error gives an empty label.
            _warnError.text = error ?? "";
            Open(AccountPage.Warnings);
        }

        /// <summary>
        /// Sets the text and opens the page; use SetWaitingText to change the text without calling
        /// Open or changing Page.
        /// </summary>
        public void ShowWaiting(string text)
        {
            _waitText.text = text;
            Open(AccountPage.Waiting);
        }

        public void SetWaitingText(string text)
        {
            _waitText.text = text;
        }

        /// <summary>
        /// A null link state is replaced by a new LinkPanelState. A null Account gives an empty
        /// nickname and id and no badge. Each link button's visibility comes from whether its
        /// provider is in the matching set.
        /// </summary>
        public void ShowPanel(AccountModel m, AccountClientConfig config, LinkPanelState link = null)
        {
            link ??= new LinkPanelState();
            _panelNick.text = Loc.T("account.panel.nickname",
                ("nickname", m.Account?.Nickname ?? ""));
            _panelId.text = Loc.T("account.panel.publicId",
                ("id", m.Account?.PublicId ?? ""));
            _panelBadge.text = m.Account != null && m.Account.BetaTester ? Loc.T("account.panel.badge") : "";
            // The badge line is hidden whenever its text is empty, so non-testers see no blank
            // gap.
            _panelBadge.style.display = string.IsNullOrEmpty(_panelBadge.text) ? DisplayStyle.None : DisplayStyle.Flex;
            _panelProviders.text = Loc.T("account.panel.linked", ("providers", ProviderNames(m.Providers)));
            Show(LinkDiscordButton, link.CanLink.Contains(LoginProvider.Discord));
            Show(LinkGoogleButton, link.CanLink.Contains(LoginProvider.Google));
            Show(UnlinkDiscordButton, link.CanUnlink.Contains(LoginProvider.Discord));
            Show(UnlinkGoogleButton, link.CanUnlink.Contains(LoginProvider.Google));
            Show(LinkConfirmDiscordButton, link.Confirm.Contains(LoginProvider.Discord));
            Show(LinkConfirmGoogleButton, link.Confirm.Contains(LoginProvider.Google));
            // The cancel-browser button shows only while link.Working is true.
            Show(LinkCancelBrowserButton, link.Working);
            _linkMessage.text = link.Message ?? "";
            Open(AccountPage.Panel);
        }

        /// <summary>
        /// Sets Flex or None; used for single elements whose visibility is a plain flag.
        /// </summary>
        static void Show(VisualElement e, bool on)
        {
            e.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Maps the exact strings "discord" and "google" to display names, passes any other string
        /// unchanged and joins with ", ". Example: ["google", "other"] gives "Google, other"; an
        /// empty list gives "-". The match is case-sensitive, so "Google" is passed through as
        /// typed.
        /// </summary>
        static string ProviderNames(IReadOnlyList<string> providers)
        {
            var names = new List<string>();
            foreach (var p in providers)
            {
                names.Add(p == "discord" ? "Discord" : p == "google" ? "Google" : p);
            }
            return names.Count > 0 ? string.Join(", ", names) : "-";
        }

        /// <summary>
        /// Marks the draft's reason by giving its button the gold class and every other button the
        /// ghost class; send follows CanSend and cancel is disabled while Sending.
        /// </summary>
        public void ShowReport(ReportDraft draft, string message)
        {
            _reportTarget.text = Loc.T("report.target", ("nickname", draft.TargetNickname));
            foreach (var pair in ReportReasonButtons)
            {
                var on = pair.Key == draft.Reason;
                pair.Value.EnableInClassList("fe-button-gold", on);
                pair.Value.EnableInClassList("fe-button-ghost", !on);
            }
            // Writes the draft text only when it differs, so a value the user just typed and the
            // caller echoed back is left untouched.
            if (ReportTextField.value != draft.Text)
            {
                ReportTextField.SetValueWithoutNotify(draft.Text);
            }
            ReportSendButton.SetEnabled(draft.CanSend);
            ReportCancelButton.SetEnabled(!draft.Sending);
            _reportMessage.text = message ?? "";
            Open(AccountPage.Report);
        }

        /// <summary>
        /// Clears both the row container and the unblock button list, then adds a hint line when
        /// blocks is empty, followed by one row per blocked player.
        /// </summary>
        public void ShowBlocks(IReadOnlyList<BlockedPlayer> blocks, string message)
        {
            _blocksList.Clear();
            _unblockButtons.Clear();
            if (blocks.Count == 0)
            {
                var empty = new Label(Loc.T("blocks.none")) { enableRichText = false };
                empty.AddToClassList("acct-hint");
                _blocksList.Add(empty);
            }
            foreach (var b in blocks)
            {
                // The id is copied into a local for each row so every button's click raises
                // UnblockClicked with its own player's id.
                var id = b.PublicId;
                var name = new Label(b.Nickname) { enableRichText = false };
                name.AddToClassList("acct-line");
                name.AddToClassList("font-body");
                // Button names include the public id, so each row's button has a distinct name.
                var unblock = NewButton("account-unblock-" + id, Loc.T("room.unblock"), false,
                    () => UnblockClicked?.Invoke(id));
                _unblockButtons.Add(unblock);
                var row = Row(name, unblock);
                // Lets the name label take the spare width of the row beside its button.
                name.style.flexGrow = 1f;
                _blocksList.Add(row);
            }
            _blocksMessage.text = message ?? "";
            Open(AccountPage.Blocks);
        }

        /// <summary>
        /// A null profile shows only the message: nickname empty, badge, rank and record hidden,
        /// list empty. Otherwise it fills rank and record and adds a "none" label or one line per
        /// match.
        /// </summary>
        public void ShowProfile(PlayerProfile profile, string message)
        {
            _profLines.Clear();
            // Clears the scroll view's content container, which is where Add on a ScrollView puts
            // its children.
            _profList.contentContainer.Clear();
            _profNick.text = profile?.Nickname ?? "";
            _profBadge.text = profile != null && profile.BetaTester ? Loc.T("account.panel.badge") : "";
            // The badge is shown only when it has text, that is for beta testers.
            Show(_profBadge, _profBadge.text.Length > 0);
            Show(_profRank, profile != null);
            Show(_profRecord, profile != null);
            if (profile != null)
            {
                _profRank.text = Loc.T("profile.rank", ("rank", ProfileText.RankName(profile.Rank)));
                _profRecord.text = ProfileText.Record(profile);
                if (profile.Matches.Count == 0)
                {
                    var empty = new Label(Loc.T("profile.noMatches")) { name = "account-profile-none", enableRichText = false };
                    empty.AddToClassList("acct-hint");
                    _profList.Add(empty);
                }
                foreach (var m in profile.Matches)
                {
                    var line = new Label(ProfileText.Line(m)) { enableRichText = false };
                    line.AddToClassList("acct-line");
                    line.AddToClassList("font-body");
                    _profLines.Add(line);
                    _profList.Add(line);
                }
            }
            _profMessage.text = message ?? "";
            Open(AccountPage.Profile);
        }

        /// <summary>
        /// Stage picks the body text: Reauth and Confirm have their own keys and any other stage
        /// uses the working key. Confirm shows only in Confirm, back hides only in Working, the
        /// reauth row shows only in Reauth and the browser cancel only in Working.
        /// </summary>
        public void ShowDelete(DeleteStage stage, ICollection<LoginProvider> reauthProviders, string message)
        {
            _deleteText.text = Loc.T(stage switch
            {
                DeleteStage.Reauth => "account.delete.reauth",
                DeleteStage.Confirm => "account.delete.body",
                _ => "account.delete.working",
            });
            DeleteConfirmButton.style.display = stage == DeleteStage.Confirm ? DisplayStyle.Flex : DisplayStyle.None;
            DeleteBackButton.style.display = stage == DeleteStage.Working ? DisplayStyle.None : DisplayStyle.Flex;
            _reauthRow.style.display = stage == DeleteStage.Reauth ? DisplayStyle.Flex : DisplayStyle.None;
            // Provider buttons follow reauthProviders whatever the stage, but they sit in the
            // reauth row, which is hidden outside Reauth; a null collection hides both. Example:
            // Reauth with {Google} shows only the Google button.
            DeleteDiscordButton.style.display = reauthProviders != null && reauthProviders.Contains(LoginProvider.Discord) ? DisplayStyle.Flex : DisplayStyle.None;
            DeleteGoogleButton.style.display = reauthProviders != null && reauthProviders.Contains(LoginProvider.Google) ? DisplayStyle.Flex : DisplayStyle.None;
            DeleteCancelBrowserButton.style.display = stage == DeleteStage.Working ? DisplayStyle.Flex : DisplayStyle.None;
            _deleteMessage.text = message ?? "";
            Open(AccountPage.Delete);
        }

        /// <summary>
        /// Reloads the legal text for the stored document and language and rebuilds the scroll
        /// content from its blocks, one label each with a class per block kind. It then resets the
        /// scroll and refreshes the button captions and version line.
        /// </summary>
        void RenderLegal()
        {
            TermsScroll.Clear();
            var text = LegalTexts.Load(_doc, _language);
            // An empty load falls back to the missing-text message, so the scroll is never left
            // blank.
            if (text.Length == 0)
            {
                text = Loc.T("account.terms.missing");
            }
            foreach (var block in LegalTexts.Blocks(text))
            {
                // Bullet blocks get a "• " prefix; other kinds keep their text as is.
                var label = new Label(block.Kind == LegalBlockKind.Bullet ? "• " + block.Text : block.Text)
                {
                    enableRichText = false,
                };
                label.AddToClassList("font-body");
                switch (block.Kind)
                {
                    case LegalBlockKind.Heading:
                        label.AddToClassList("acct-h1");
                        label.AddToClassList("font-title");
                        break;
                    case LegalBlockKind.SubHeading:
                        label.AddToClassList("acct-h2");
                        label.AddToClassList("font-title");
                        break;
                    case LegalBlockKind.Bullet:
                        label.AddToClassList("acct-bullet");
                        break;
                    case LegalBlockKind.Quote:
                        label.AddToClassList("acct-quote");
                        break;
                    // A rule block keeps no text and is drawn only through its class.
                    case LegalBlockKind.Rule:
                        label.text = "";
                        label.AddToClassList("acct-rule");
                        break;
                    default:
                        label.AddToClassList("acct-p");
                        break;
                }
                TermsScroll.Add(label);
            }
            // Scrolls back to the top so a new document or language starts at its beginning.
            TermsScroll.scrollOffset = UnityEngine.Vector2.zero;
            // The language button names the current language and the document button offers the
            // other document.
            LanguageButton.text = Loc.T(_language == LegalLanguage.English ? "account.terms.langEn" : "account.terms.langTh");
            DocButton.text = Loc.T(_doc == LegalDoc.Terms ? "account.terms.showPrivacy" : "account.terms.showTerms");
            _termsVersion.text = Loc.T("account.terms.version", ("version", 3.ToString()));
        }

        /// <summary>
        /// Stores the choice and re-renders, but does not call Open; the choice persists for the
        /// next ShowTerms.
        /// </summary>
        public void ShowLegal(LegalDoc doc, LegalLanguage language)
        {
            _doc = doc;
            _language = language;
            RenderLegal();
        }

        // ---- builders ---------------------------------------------------------

        VisualElement NewPage(AccountPage page, string name, string titleText, out Label title)
        {
            // Creates a hidden panel with its title label, registers it under page and adds it to
            // Root. The title is returned through out so pages whose title changes later can keep
            // it.
            var el = new VisualElement
            {
                name = name,
                pickingMode = PickingMode.Position,
            };
            el.AddToClassList("fe-picker-panel");
            el.AddToClassList("acct-panel");
            // The title ignores pointer events, so clicks reach whatever is below it.
            title = new Label(titleText) { pickingMode = PickingMode.Ignore, enableRichText = false };
            title.AddToClassList("fe-picker-title");
            title.AddToClassList("font-title");
            el.Add(title);
            // Pages start hidden; only Open shows them.
            el.style.display = DisplayStyle.None;
            _pages[page] = el;
            Root.Add(el);
            return el;
        }

        /// <summary>
        /// Splits classes on single spaces and adds each, then always adds font-body. Example:
        /// "acct-line acct-error" gives acct-line, acct-error and font-body.
        /// </summary>
        static Label Text(string name, string classes = "acct-line")
        {
            var label = new Label { name = name, pickingMode = PickingMode.Ignore, enableRichText = false };
            foreach (var c in classes.Split(' '))
            {
                label.AddToClassList(c);
            }
            label.AddToClassList("font-body");
            return label;
        }

        /// <summary>
        /// The click action is given to the Button constructor; gold picks the gold class with the
        /// title font, otherwise the ghost class with the body font.
        /// </summary>
        static Button NewButton(string name, string text, bool gold, Action click)
        {
            var button = new Button(click) { name = name };
            button.text = text;
            button.enableRichText = false;
            button.AddToClassList("fe-button");
            button.AddToClassList(gold ? "fe-button-gold" : "fe-button-ghost");
            button.AddToClassList(gold ? "font-title" : "font-body");
            button.AddToClassList("acct-button");
            return button;
        }

        /// <summary>
        /// The row itself ignores picking, but its children still receive clicks.
        /// </summary>
        static VisualElement Row(params VisualElement[] items)
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("acct-row");
            foreach (var item in items)
            {
                row.Add(item);
            }
            return row;
        }

        /// <summary>
        /// The language and document buttons start with empty captions; RenderLegal fills them when
        /// ShowTerms or ShowLegal runs.
        /// </summary>
        void BuildTerms()
        {
            var page = NewPage(AccountPage.Terms, "account-terms", Loc.T("account.terms.title"), out _termsHeadline);
            _termsVersion = Text("account-terms-version", "acct-hint");
            page.Add(_termsVersion);
            _termsChanged = Text("account-terms-changed", "acct-line acct-error");
            page.Add(_termsChanged);
            LanguageButton = NewButton("account-terms-lang", "", false,
                () => ShowLegal(_doc, _language == LegalLanguage.English ? LegalLanguage.Thai : LegalLanguage.English));
            DocButton = NewButton("account-terms-doc", "", false,
                () => ShowLegal(_doc == LegalDoc.Privacy ? LegalDoc.Terms : LegalDoc.Privacy, _language));
            page.Add(Row(LanguageButton, DocButton));
            TermsScroll = new ScrollView(ScrollViewMode.Vertical) { name = "account-terms-scroll" };
            TermsScroll.AddToClassList("acct-scroll");
            page.Add(TermsScroll);
            AcceptButton = NewButton("account-terms-accept", Loc.T("account.terms.accept"), true, () => AcceptClicked?.Invoke());
            TermsCancelButton = NewButton("account-terms-cancel", Loc.T("account.cancel"), false, () => TermsCancelClicked?.Invoke());
            TermsLogoutButton = NewButton("account-terms-logout", Loc.T("account.logout"), false, () => LogoutClicked?.Invoke());
            TermsDeleteButton = NewButton("account-terms-delete", Loc.T("account.panel.delete"), false, () => DeleteClicked?.Invoke());
            TermsPrivacyButton = NewButton("account-terms-privacy", Loc.T("privacy.open"), false, () => PrivacyOpenClicked?.Invoke());
            page.Add(Row(TermsPrivacyButton));
            // All four action buttons share one row; ShowTerms decides which are visible.
            page.Add(Row(TermsCancelButton, TermsLogoutButton, TermsDeleteButton, AcceptButton));
        }

        /// <summary>
        /// The birth-year field raises BirthYearEdited on every keystroke because isDelayed is
        /// false.
        /// </summary>
        void BuildAge()
        {
            var page = NewPage(AccountPage.Age, "account-age", Loc.T("account.age.title"), out _);
            var hint = Text("account-age-hint", "acct-hint");
            hint.text = Loc.T("account.age.hint");
            page.Add(hint);
            BirthYearField = new TextField { name = "account-birth-year" };
            // Limits input to four characters, the width of a year.
            BirthYearField.maxLength = 4;
            BirthYearField.isDelayed = false;
            BirthYearField.AddToClassList("fe-field");
            BirthYearField.AddToClassList("font-body");
            BirthYearField.RegisterValueChangedCallback(ev => BirthYearEdited?.Invoke(ev.newValue));
            YearPrevButton = NewButton("account-year-prev", "-", false, () => YearStepped?.Invoke(-1));
            YearNextButton = NewButton("account-year-next", "+", false, () => YearStepped?.Invoke(1));
            YearPrevButton.AddToClassList("acct-step");
            YearNextButton.AddToClassList("acct-step");
            var caption = Text("account-year-caption");
            caption.text = Loc.T("account.age.year");
            page.Add(caption);
            var row = Row(YearPrevButton, BirthYearField, YearNextButton);
            // The field stretches between the minus and plus buttons.
            BirthYearField.style.flexGrow = 1f;
            page.Add(row);
            // Both toggles start visible; ShowAge hides the ones the age check does not need.
            ThirteenToggle = new Toggle(Loc.T("account.age.thirteen")) { name = "account-thirteen" };
            ThirteenToggle.AddToClassList("acct-toggle");
            ThirteenToggle.RegisterValueChangedCallback(ev => ThirteenToggled?.Invoke(ev.newValue));
            GuardianToggle = new Toggle(Loc.T("account.age.guardian")) { name = "account-guardian" };
            GuardianToggle.AddToClassList("acct-toggle");
            GuardianToggle.RegisterValueChangedCallback(ev => GuardianToggled?.Invoke(ev.newValue));
            page.Add(ThirteenToggle);
            page.Add(GuardianToggle);
            _ageMessage = Text("account-age-message");
            page.Add(_ageMessage);
            AgeBackButton = NewButton("account-age-back", Loc.T("menu.back"), false, () => AgeBackClicked?.Invoke());
            AgeContinueButton = NewButton("account-age-continue", Loc.T("account.continue"), true, () => AgeContinueClicked?.Invoke());
            page.Add(Row(AgeBackButton, AgeContinueButton));
        }

        /// <summary>
        /// The title starts with the signup text; ShowNickname overwrites it through _nickTitle on
        /// each call.
        /// </summary>
        void BuildNickname()
        {
            var page = NewPage(AccountPage.Nickname, "account-nickname", Loc.T("account.nick.titleSignup"), out _nickTitle);
            NicknameField = new TextField { name = "account-nickname-field" };
            // Input is capped by NicknameRulesMax, 16 characters.
            NicknameField.maxLength = NicknameRulesMax;
            NicknameField.isDelayed = false;
            NicknameField.AddToClassList("fe-field");
            NicknameField.AddToClassList("font-body");
            NicknameField.RegisterValueChangedCallback(ev => NicknameEdited?.Invoke(ev.newValue));
            page.Add(NicknameField);
            _nickStatus = Text("account-nickname-status", "acct-hint");
            page.Add(_nickStatus);
            _nickNote = Text("account-nickname-note", "acct-hint");
            page.Add(_nickNote);
            NicknameBackButton = NewButton("account-nickname-back", Loc.T("menu.back"), false, () => NicknameBackClicked?.Invoke());
            NicknameSubmitButton = NewButton("account-nickname-submit", Loc.T("account.nick.create"), true, () => NicknameSubmitClicked?.Invoke());
            page.Add(Row(NicknameBackButton, NicknameSubmitButton));
        }

        /// <summary>
        /// The list starts empty; ShowWarnings fills it and sets the error line.
        /// </summary>
        void BuildWarnings()
        {
            var page = NewPage(AccountPage.Warnings, "account-warnings", Loc.T("account.warnings.title"), out _);
            _warnList = new VisualElement { name = "account-warning-list", pickingMode = PickingMode.Ignore };
            page.Add(_warnList);
            _warnError = Text("account-warning-error", "acct-line acct-error");
            page.Add(_warnError);
            WarningsAckButton = NewButton("account-warning-ack", Loc.T("account.warnings.ack"), true, () => WarningsAckClicked?.Invoke());
            page.Add(Row(WarningsAckButton));
        }

        /// <summary>
        /// Holds the wait text and a cancel button; ShowWaiting and SetWaitingText set the text.
        /// </summary>
        void BuildWaiting()
        {
            var page = NewPage(AccountPage.Waiting, "account-waiting", Loc.T("account.waiting.title"), out _);
            _waitText = Text("account-waiting-text");
            page.Add(_waitText);
            WaitingCancelButton = NewButton("account-waiting-cancel", Loc.T("account.cancel"), false, () => WaitingCancelClicked?.Invoke());
            page.Add(Row(WaitingCancelButton));
        }

        /// <summary>
        /// Lays out identity lines, link rows, then profile and blocks, logout, privacy, and delete
        /// and close rows, in that order. Each link button's caption has its provider name
        /// inserted.
        /// </summary>
        void BuildPanel()
        {
            var page = NewPage(AccountPage.Panel, "account-panel", Loc.T("account.panel.title"), out _);
            _panelNick = Text("account-panel-nickname");
            _panelId = Text("account-panel-id", "acct-hint");
            _panelBadge = Text("account-panel-badge");
            _panelProviders = Text("account-panel-providers", "acct-hint");
            page.Add(_panelNick);
            page.Add(_panelId);
            page.Add(_panelBadge);
            page.Add(_panelProviders);
            _linkMessage = Text("account-panel-link-message", "acct-line acct-error");
            page.Add(_linkMessage);
            LinkDiscordButton = NewButton("account-link-discord", Loc.T("account.link.link", ("provider", "Discord")), false,
                () => LinkClicked?.Invoke(LoginProvider.Discord));
            LinkGoogleButton = NewButton("account-link-google", Loc.T("account.link.link", ("provider", "Google")), false,
                () => LinkClicked?.Invoke(LoginProvider.Google));
            UnlinkDiscordButton = NewButton("account-unlink-discord", Loc.T("account.link.unlink", ("provider", "Discord")), false,
                () => UnlinkClicked?.Invoke(LoginProvider.Discord));
            UnlinkGoogleButton = NewButton("account-unlink-google", Loc.T("account.link.unlink", ("provider", "Google")), false,
                () => UnlinkClicked?.Invoke(LoginProvider.Google));
            LinkConfirmDiscordButton = NewButton("account-link-confirm-discord", Loc.T("account.signIn.discord"), true,
                () => LinkConfirmClicked?.Invoke(LoginProvider.Discord));
            LinkConfirmGoogleButton = NewButton("account-link-confirm-google", Loc.T("account.signIn.google"), true,
                () => LinkConfirmClicked?.Invoke(LoginProvider.Google));
            LinkCancelBrowserButton = NewButton("account-link-cancel-browser", Loc.T("account.cancel"), false,
                () => LinkBrowserCancelClicked?.Invoke());
            // Each provider has its own link, unlink and confirm button; ShowPanel displays them
            // individually.
            _linkRow = Row(LinkDiscordButton, LinkGoogleButton);
            _unlinkRow = Row(UnlinkDiscordButton, UnlinkGoogleButton);
            _linkConfirmRow = Row(LinkConfirmDiscordButton, LinkConfirmGoogleButton, LinkCancelBrowserButton);
            page.Add(_linkRow);
            page.Add(_unlinkRow);
            page.Add(_linkConfirmRow);
            PanelLogoutButton = NewButton("account-panel-logout", Loc.T("account.logout"), false, () => PanelLogoutClicked?.Invoke());
            PanelLogoutAllButton = NewButton("account-panel-logout-all", Loc.T("account.panel.logoutAll"), false, () => PanelLogoutAllClicked?.Invoke());
            PanelDeleteButton = NewButton("account-panel-delete", Loc.T("account.panel.delete"), false, () => PanelDeleteClicked?.Invoke());
            PanelCloseButton = NewButton("account-panel-close", Loc.T("account.panel.close"), true, () => PanelCloseClicked?.Invoke());
            PanelBlocksButton = NewButton("account-panel-blocks", Loc.T("blocks.open"), false, () => PanelBlocksClicked?.Invoke());
            PanelProfileButton = NewButton("account-panel-profile", Loc.T("profile.open"), false, () => PanelProfileClicked?.Invoke());
            page.Add(Row(PanelProfileButton, PanelBlocksButton));
            page.Add(Row(PanelLogoutButton, PanelLogoutAllButton));
            // Raises the same PrivacyOpenClicked event as the terms page's privacy button.
            PanelPrivacyButton = NewButton("account-panel-privacy", Loc.T("privacy.open"), false, () => PrivacyOpenClicked?.Invoke());
            page.Add(Row(PanelPrivacyButton));
            page.Add(Row(PanelDeleteButton, PanelCloseButton));
        }

        /// <summary>
        /// Adds one full-width button per reason from ReportReasons.All, keyed by the reason
        /// string, then the text field, hint, message and actions.
        /// </summary>
        void BuildReport()
        {
            var page = NewPage(AccountPage.Report, "account-report", Loc.T("report.title"), out _);
            _reportTarget = Text("account-report-target");
            page.Add(_reportTarget);
            foreach (var reason in ReportReasons.All)
            {
                // Copies the loop value into a local so each lambda keeps its own reason.
                var r = reason;
                var button = NewButton("account-report-reason-" + r, Loc.TDyn(ReportReasons.LocKey(r)), false,
                    () => ReportReasonPicked?.Invoke(r));
                ReportReasonButtons[r] = button;
                page.Add(Row(button));
            }
            ReportTextField = new TextField { name = "account-report-text" };
            // Report text is multiline, capped at 500 characters and reported on every edit.
            ReportTextField.maxLength = 500;
            ReportTextField.multiline = true;
            ReportTextField.isDelayed = false;
            ReportTextField.AddToClassList("fe-field");
            ReportTextField.AddToClassList("font-body");
            ReportTextField.RegisterValueChangedCallback(ev => ReportTextEdited?.Invoke(ev.newValue));
            page.Add(ReportTextField);
            var hint = Text("account-report-hint", "acct-hint");
            hint.text = Loc.T("report.hint");
            page.Add(hint);
            _reportMessage = Text("account-report-message", "acct-line acct-error");
            page.Add(_reportMessage);
            ReportCancelButton = NewButton("account-report-cancel", Loc.T("account.cancel"), false, () => ReportCancelClicked?.Invoke());
            ReportSendButton = NewButton("account-report-send", Loc.T("report.send"), true, () => ReportSendClicked?.Invoke());
            page.Add(Row(ReportCancelButton, ReportSendButton));
        }

        /// <summary>
        /// Mirrors BuildReport: one button per kind from PrivacyKinds.All, then a 500-character
        /// multiline field, hint, message and actions.
        /// </summary>
        void BuildPrivacy()
        {
            var page = NewPage(AccountPage.Privacy, "account-privacy", Loc.T("privacy.title"), out _);
            foreach (var kind in PrivacyKinds.All)
            {
                // Local copy so each button's lambda raises its own kind.
                var k = kind;
                var button = NewButton("account-privacy-kind-" + k, Loc.TDyn(PrivacyKinds.LocKey(k)), false,
                    () => PrivacyKindPicked?.Invoke(k));
                PrivacyKindButtons[k] = button;
                page.Add(Row(button));
            }
            PrivacyTextField = new TextField { name = "account-privacy-text" };
            PrivacyTextField.maxLength = 500;
            PrivacyTextField.multiline = true;
            PrivacyTextField.isDelayed = false;
            PrivacyTextField.AddToClassList("fe-field");
            PrivacyTextField.AddToClassList("font-body");
            PrivacyTextField.RegisterValueChangedCallback(ev => PrivacyTextEdited?.Invoke(ev.newValue));
            page.Add(PrivacyTextField);
            var hint = Text("account-privacy-hint", "acct-hint");
            hint.text = Loc.T("privacy.hint");
            page.Add(hint);
            PrivacyMessage = Text("account-privacy-message", "acct-line acct-error");
            page.Add(PrivacyMessage);
            PrivacyCloseButton = NewButton("account-privacy-close", Loc.T("account.panel.close"), false, () => PrivacyCloseClicked?.Invoke());
            PrivacySendButton = NewButton("account-privacy-send", Loc.T("privacy.send"), true, () => PrivacySendClicked?.Invoke());
            page.Add(Row(PrivacyCloseButton, PrivacySendButton));
        }

        /// <summary>
        /// Marks the draft's kind the same way ShowReport marks a reason; send follows CanSend and
        /// close is disabled while Sending.
        /// </summary>
        public void ShowPrivacy(PrivacyDraft draft, string message)
        {
            foreach (var pair in PrivacyKindButtons)
            {
                var on = pair.Key == draft.Kind;
                pair.Value.EnableInClassList("fe-button-gold", on);
                pair.Value.EnableInClassList("fe-button-ghost", !on);
            }
            if (PrivacyTextField.value != draft.Text)
            {
                PrivacyTextField.SetValueWithoutNotify(draft.Text);
            }
            PrivacySendButton.SetEnabled(draft.CanSend);
            PrivacyCloseButton.SetEnabled(!draft.Sending);
            // The message gets the error class unless the draft is Sent, so a sent confirmation
            // shows without error styling.
            PrivacyMessage.EnableInClassList("acct-error", !draft.Sent);
            PrivacyMessage.text = message ?? "";
            Open(AccountPage.Privacy);
        }

        /// <summary>
        /// The list container accepts picking, unlike the warnings list, so its rows' unblock
        /// buttons sit in a pickable parent; ShowBlocks fills it.
        /// </summary>
        void BuildBlocks()
        {
            var page = NewPage(AccountPage.Blocks, "account-blocks", Loc.T("blocks.title"), out _);
            _blocksList = new VisualElement { name = "account-blocks-list", pickingMode = PickingMode.Position };
            page.Add(_blocksList);
            _blocksMessage = Text("account-blocks-message", "acct-line acct-error");
            page.Add(_blocksMessage);
            BlocksCloseButton = NewButton("account-blocks-close", Loc.T("account.panel.close"), true, () => BlocksCloseClicked?.Invoke());
            page.Add(Row(BlocksCloseButton));
        }

        /// <summary>
        /// Stacks nickname, badge, rank and record lines above a scroll list of matches, with the
        /// message and close button last.
        /// </summary>
        void BuildProfile()
        {
            var page = NewPage(AccountPage.Profile, "account-profile", Loc.T("profile.title"), out _);
            _profNick = Text("account-profile-nickname");
            _profBadge = Text("account-profile-badge");
            _profRank = Text("account-profile-rank");
            _profRecord = Text("account-profile-record", "acct-hint");
            page.Add(_profNick);
            page.Add(_profBadge);
            page.Add(_profRank);
            page.Add(_profRecord);
            // The match list carries the shared scroll class plus its own profile scroll class.
            _profList = new ScrollView(ScrollViewMode.Vertical) { name = "account-profile-list" };
            _profList.AddToClassList("acct-scroll");
            _profList.AddToClassList("acct-profile-scroll");
            page.Add(_profList);
            _profMessage = Text("account-profile-message", "acct-line acct-error");
            page.Add(_profMessage);
            ProfileCloseButton = NewButton("account-profile-close", Loc.T("account.panel.close"), true, () => ProfileCloseClicked?.Invoke());
            page.Add(Row(ProfileCloseButton));
        }

        /// <summary>
        /// Puts both reauth buttons in one row and back, confirm and browser-cancel in another;
        /// ShowDelete decides which are shown for each stage.
        /// </summary>
        void BuildDelete()
        {
            var page = NewPage(AccountPage.Delete, "account-delete", Loc.T("account.delete.title"), out _);
            _deleteText = Text("account-delete-text");
            page.Add(_deleteText);
            _deleteMessage = Text("account-delete-message", "acct-line acct-error");
            page.Add(_deleteMessage);
            DeleteDiscordButton = NewButton("account-delete-discord", Loc.T("account.signIn.discord"), true,
                () => DeleteReauthClicked?.Invoke(LoginProvider.Discord));
            DeleteGoogleButton = NewButton("account-delete-google", Loc.T("account.signIn.google"), true,
                () => DeleteReauthClicked?.Invoke(LoginProvider.Google));
            _reauthRow = Row(DeleteDiscordButton, DeleteGoogleButton);
            page.Add(_reauthRow);
            DeleteConfirmButton = NewButton("account-delete-confirm", Loc.T("account.delete.confirm"), true, () => DeleteConfirmClicked?.Invoke());
            DeleteBackButton = NewButton("account-delete-back", Loc.T("menu.back"), false, () => DeleteBackClicked?.Invoke());
            DeleteCancelBrowserButton = NewButton("account-delete-cancel-browser", Loc.T("account.cancel"), false,
                () => DeleteBrowserCancelClicked?.Invoke());
            page.Add(Row(DeleteBackButton, DeleteConfirmButton, DeleteCancelBrowserButton));
        }

    }
}
