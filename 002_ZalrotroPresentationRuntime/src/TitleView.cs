/*
 * Builds the title screen's UI Toolkit tree in code: a backdrop, gear, shop bar and quit button,
 * then a card holding the account sign-in block, the nickname and test-code form, a message line,
 * an update panel, the play actions and an advanced server-address panel, plus a footer and build
 * label. Controls only raise C# events; callers push state in through Bind, BindAccount,
 * SetAccountMode and the update setters. Bind, SetUpdateModel, SetMismatchCanUpdate and
 * SetDownloadUrl each store their input and call ApplyUpdatePanel, which recomputes the update
 * panel, message visibility and play locking from all stored inputs together. BindAccount does
 * nothing until SetAccountMode(true) has been called.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Updater;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The title screen's UI Toolkit tree, built entirely in code and styled through the shared sheet.
    /// </summary>
    public sealed class TitleView
    {
        /// <summary>
        /// Name given to the root element; public so other code can match the root by name.
        /// </summary>
        public const string RootName = "title-screen";

        public VisualElement Root { get; }
        public TextField NicknameField { get; }
        public TextField TestCodeField { get; }
        public Button ConnectButton { get; }
        public Button PracticeButton { get; }
        public Label AdvancedLink { get; }
        public TextField AddressField { get; }
        public Button AddressSaveButton { get; }
        public Button OpenDownloadButton { get; }
        public Button GearButton { get; }
        public ShopTopBar ShopBar { get; }

        /// <summary>
        /// Each click event is raised with a null check, so a click with no subscriber does
        /// nothing.
        /// </summary>
        public event Action ConnectClicked;
        public event Action PracticeClicked;

        /// <summary>The practice action is hidden under the account gate.</summary>
        public bool PracticeShown => PracticeButton.style.display != DisplayStyle.None;

        /// <summary>
        /// These are assigned in BuildAccountBlock rather than in the constructor body, which is
        /// why they use a private setter instead of being get-only.
        /// </summary>
        public Button DiscordButton { get; private set; }
        public Button GoogleButton { get; private set; }
        public Button CancelLoginButton { get; private set; }
        public Button RetryButton { get; private set; }
        public Button FormButton { get; private set; }
        public Toggle RememberToggle { get; private set; }
        public Label LogoutLink { get; private set; }
        public Label AccountLink { get; private set; }

        public event Action AccountClicked;
        public event Action<LoginProvider> LoginClicked;
        public event Action LoginCancelClicked;
        public event Action RetryClicked;
        public event Action FormLinkClicked;
        public event Action LogoutClicked;
        public event Action<bool> RememberChanged;

        /// <summary>Mirrors the screen's account mode switch.</summary>
        public bool AccountMode { get; private set; }

        /// <summary>
        /// Like the other read-only query properties, these report the text and inline display
        /// style the view last set on one element; they do not check whether a parent is hidden.
        /// </summary>
        public string AccountStatusText => _accountStatus.text;
        public bool AccountStatusShown => _accountStatus.style.display != DisplayStyle.None;
        public string SignedInText => _signedInLine.text;
        public bool LoginBlockShown => _accountBlock.style.display != DisplayStyle.None;
        public bool SignedInShown => _signedInLine.style.display != DisplayStyle.None;
        public bool ActionsShown => _actions.style.display != DisplayStyle.None;
        public event Action QuitClicked;
        public event Action<string> AddressSaved;
        public event Action<string> AddressEdited;
        public event Action OpenDownloadClicked;
        public event Action UpdateClicked;
        public event Action UpdateCancelClicked;
        public event Action UpdateRetryClicked;

        public Button UpdateButton { get; }
        public Button UpdateCancelButton { get; }
        public Button UpdateRetryButton { get; }
        public event Action GearClicked;

        /// <summary>Fires when the player edits the nickname or the test code.</summary>
        public event Action FieldsEdited;
        /// <summary>
        /// Each of these two labels shows either the neutral hint or the error text; Bind swaps the
        /// text and toggles the fe-hint-error class.
        /// </summary>
        private readonly Label _nicknameError;
        private readonly Label _testCodeError;
        private readonly Label _message;
        private readonly VisualElement _updatePanel;
        private readonly Label _updateUrl;
        private readonly Label _updateBody;
        private readonly Label _updateTitle;
        private readonly VisualElement _updateBar;
        private readonly VisualElement _updateBarFill;
        private readonly Label _updateBarText;
        private readonly VisualElement _updateButtons;

        /// <summary>
        /// _mismatch is set by Bind when the title phase is UpdateNeeded. It keeps the update panel
        /// visible even when the updater's own model has no panel. _mismatchCanUpdate decides
        /// whether the Update button appears in that case.
        /// </summary>
        private bool _mismatch;
        private bool _mismatchCanUpdate;
        /// <summary>
        /// The six nickname and test-code elements. SetAccountMode hides or shows them together,
        /// and ApplyUpdatePanel enables or disables them together.
        /// </summary>
        private readonly List<VisualElement> _legacyRows = new();
        /// <summary>
        /// Starts as None, and SetUpdateModel replaces null with None, so ApplyUpdatePanel never
        /// reads a null model.
        /// </summary>
        private UpdatePanelModel _updateModel = UpdatePanelModel.None();
        /// <summary>
        /// _downloadUrl comes from the title model on each Bind and is preferred over _fallbackUrl,
        /// which comes from SetDownloadUrl; both are kept non-null.
        /// </summary>
        private string _downloadUrl = "";
        private string _fallbackUrl = "";
        private readonly VisualElement _advancedPanel;
        private readonly Label _serverLine;
        private readonly Label _footer;

        public string MessageText => _message.text;
        /// <summary>
        /// Checks the text as well as the display because ApplyUpdatePanel sets the message to Flex
        /// whenever the update panel is hidden, even when the message text is empty.
        /// </summary>
        public bool MessageShown => _message.style.display != DisplayStyle.None && !string.IsNullOrEmpty(_message.text);
        public string NicknameErrorText => _nicknameError.text;
        public string TestCodeErrorText => _testCodeError.text;

        public bool UpdatePanelShown => _updatePanel.style.display != DisplayStyle.None;
        public string UpdateTitleText => _updateTitle.text;
        public string UpdateBodyText => _updateBody.text;
        public string UpdateProgressText => _updateBarText.text;
        public bool UpdateBarShown => _updateBar.style.display != DisplayStyle.None;
        public string UpdateUrlText => _updateUrl.text;

        public bool AdvancedShown => _advancedPanel.style.display != DisplayStyle.None;
        public bool ServerLineShown => _serverLine.style.display != DisplayStyle.None;
        public string ServerLineText => _serverLine.text;

        /// <summary>
        /// Caps how many characters can be typed into the nickname field.
        /// </summary>
        private const int NicknameRulesMax = 16;

        /// <summary>
        /// Later Root.Add calls render above earlier ones. The vignette and group ignore picking so
        /// clicks still reach the gear, shop bar, quit button and card beneath or inside them.
        /// </summary>
        public TitleView()
        {
            // Position picking lets the root itself take pointer events, unlike the decorative
            // layers below, which ignore them.
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Position };
            Root.AddToClassList("fe-screen");
            FrontendArt.Apply(Root);

            var backdrop = new VisualElement { name = "fe-backdrop", pickingMode = PickingMode.Ignore };
            backdrop.AddToClassList("fe-backdrop");
            backdrop.AddToClassList("fe-backdrop-title");
            Root.Add(backdrop);

            GearButton = new Button(() => GearClicked?.Invoke()) { name = "title-gear" };
            // Rich text is turned off on every label and button here, so markup characters in
            // localized or entered text are drawn literally.
            GearButton.enableRichText = false;
            GearButton.AddToClassList("fe-gear");
            PressFeedback.AddGearIcon(GearButton);
            Root.Add(GearButton);

            ShopBar = new ShopTopBar("title-");
            ShopBar.Root.AddToClassList("shop-topbar-abs");
            Root.Add(ShopBar.Root);

            var quit = new Button(() => QuitClicked?.Invoke()) { name = "title-quit" };
            quit.text = Loc.T("title.quit");
            quit.enableRichText = false;
            quit.AddToClassList("fe-quit");
            quit.AddToClassList("font-body");
            Root.Add(quit);

            var vignette = new VisualElement { name = "fe-vignette", pickingMode = PickingMode.Ignore };
            vignette.AddToClassList("fe-vignette");
            Root.Add(vignette);

            // The group ignores picking itself but its children, such as the card, still receive
            // clicks.
            var group = new VisualElement { name = "fe-group", pickingMode = PickingMode.Ignore };
            group.AddToClassList("fe-group");
            Root.Add(group);

            var wordmark = new Label(Loc.T("title.wordmark"))
            {
                name = "title-wordmark",
                pickingMode = PickingMode.Ignore,
            };
            wordmark.enableRichText = false;
            wordmark.AddToClassList("fe-wordmark");
            wordmark.AddToClassList("font-title");
            group.Add(wordmark);

            var tagline = new Label(Loc.T("title.tagline"))
            {
                name = "title-tagline",
                pickingMode = PickingMode.Ignore,
            };
            tagline.enableRichText = false;
            tagline.AddToClassList("fe-tagline");
            group.Add(tagline);

            var card = new VisualElement { name = "title-card" };
            card.AddToClassList("fe-card");
            card.AddToClassList("hud-panel");

            var welcome = new Label(Loc.T("title.welcome")) { pickingMode = PickingMode.Ignore };
            welcome.enableRichText = false;
            welcome.AddToClassList("fe-card-title");
            welcome.AddToClassList("font-title");
            card.Add(welcome);

            // Runs before the form rows are added, so the account block, signed-in line and
            // account links sit above the nickname form in the card. It also assigns the account
            // fields that SetAccountMode and ApplyUpdatePanel later use, so it must run before
            // either of them is called.
            BuildAccountBlock(card);

            var nicknameCaption = Caption(Loc.T("title.nickname"));
            card.Add(nicknameCaption);

            NicknameField = Field("title-nickname", NicknameRulesMax);
            card.Add(NicknameField);

            _nicknameError = Hint("title-nickname-error", Loc.T("title.nicknameHint"));
            card.Add(_nicknameError);

            var testCaption = Caption(Loc.T("title.testCode"));
            card.Add(testCaption);

            // The test code field is capped at 64 characters; the address field uses the same cap.
            TestCodeField = Field("title-testcode", 64);
            card.Add(TestCodeField);

            _testCodeError = Hint("title-testcode-error", Loc.T("title.testCodeHint"));
            card.Add(_testCodeError);

            // The legacy form, hidden in account mode.
            _legacyRows.AddRange(new VisualElement[]
            {
                nicknameCaption,
                NicknameField,
                _nicknameError,
                testCaption,
                TestCodeField,
                _testCodeError,
            });

            // Typing in either field raises FieldsEdited. SetFields seeds values without
            // notification, so seeding does not look like an edit.
            NicknameField.RegisterValueChangedCallback(_ => FieldsEdited?.Invoke());
            TestCodeField.RegisterValueChangedCallback(_ => FieldsEdited?.Invoke());

            _message = new Label
            {
                name = "title-message",
                pickingMode = PickingMode.Ignore,
            };
            _message.enableRichText = false;
            _message.AddToClassList("fe-message");
            card.Add(_message);

            _updatePanel = new VisualElement { name = "title-update" };
            _updatePanel.AddToClassList("fe-update");

            _updateTitle = new Label(Loc.T("title.update")) { name = "title-update-title", pickingMode = PickingMode.Ignore };
            _updateTitle.enableRichText = false;
            _updateTitle.AddToClassList("fe-update-title");
            _updateTitle.AddToClassList("font-title");

            _updateBody = new Label(Loc.T("title.updateBody")) { pickingMode = PickingMode.Ignore };
            _updateBody.enableRichText = false;
            _updateBody.AddToClassList("fe-update-body");

            _updateUrl = new Label { name = "title-update-url" };
            _updateUrl.enableRichText = false;
            // The URL label is made selectable so the player can copy the address when opening it
            // is not possible.
            _updateUrl.selection.isSelectable = true;
            _updateUrl.AddToClassList("fe-update-url");

            OpenDownloadButton = new Button(() => OpenDownloadClicked?.Invoke()) { name = "title-open-download" };
            OpenDownloadButton.text = Loc.T("title.open");
            OpenDownloadButton.enableRichText = false;
            OpenDownloadButton.AddToClassList("fe-button");
            OpenDownloadButton.AddToClassList("fe-button-gold");
            OpenDownloadButton.AddToClassList("font-title");

            _updateBar = new VisualElement { name = "title-update-bar", pickingMode = PickingMode.Ignore };
            _updateBar.AddToClassList("prep-weight-bar");
            _updateBarFill = new VisualElement { pickingMode = PickingMode.Ignore };
            _updateBarFill.AddToClassList("prep-weight-fill");
            _updateBarText = new Label { name = "title-update-progress", pickingMode = PickingMode.Ignore };
            _updateBarText.enableRichText = false;
            _updateBarText.AddToClassList("prep-weight-text");
            _updateBarText.AddToClassList("font-body");
            _updateBar.Add(_updateBarFill);
            _updateBar.Add(_updateBarText);
            // The progress bar stays hidden until the live updater model reports Downloading or
            // Installing.
            _updateBar.style.display = DisplayStyle.None;

            // All three update buttons start hidden, and ApplyUpdatePanel decides which ones
            // appear. Inside their container they are ordered cancel, retry, update.
            UpdateButton = UpdateAction("title-update-go", Loc.T("update.btn.update"), true, () => UpdateClicked?.Invoke());
            UpdateCancelButton = UpdateAction("title-update-cancel", Loc.T("update.btn.cancel"), false, () => UpdateCancelClicked?.Invoke());
            UpdateRetryButton = UpdateAction("title-update-retry", Loc.T("update.btn.retry"), true, () => UpdateRetryClicked?.Invoke());
            _updateButtons = new VisualElement { pickingMode = PickingMode.Ignore };
            _updateButtons.AddToClassList("fe-actions");
            _updateButtons.AddToClassList("fe-update-actions");
            _updateButtons.Add(UpdateCancelButton);
            _updateButtons.Add(UpdateRetryButton);
            _updateButtons.Add(UpdateButton);

            _updatePanel.Add(_updateTitle);
            _updatePanel.Add(_updateBody);
            _updatePanel.Add(_updateBar);
            _updatePanel.Add(_updateUrl);
            _updatePanel.Add(_updateButtons);
            _updatePanel.Add(OpenDownloadButton);
            // The panel starts hidden; ApplyUpdatePanel shows it when the updater has a live panel
            // or the server reported a version mismatch.
            _updatePanel.style.display = DisplayStyle.None;
            card.Add(_updatePanel);

            var actions = new VisualElement { pickingMode = PickingMode.Ignore };
            actions.AddToClassList("fe-actions");
            // The actions row is kept in a field so account mode and play locking can hide or
            // disable Practice and Connect together.
            _actions = actions;

            PracticeButton = new Button(() => PracticeClicked?.Invoke()) { name = "title-practice" };
            PracticeButton.text = Loc.T("title.practice");
            PracticeButton.enableRichText = false;
            PracticeButton.AddToClassList("fe-button");
            PracticeButton.AddToClassList("fe-button-ghost");
            PracticeButton.AddToClassList("font-body");

            ConnectButton = new Button(() => ConnectClicked?.Invoke()) { name = "title-connect" };
            ConnectButton.text = Loc.T("title.connect");
            ConnectButton.enableRichText = false;
            ConnectButton.AddToClassList("fe-button");
            ConnectButton.AddToClassList("fe-button-gold");
            ConnectButton.AddToClassList("font-title");

            actions.Add(PracticeButton);
            actions.Add(ConnectButton);
            card.Add(actions);

            var actionFoot = new VisualElement { pickingMode = PickingMode.Ignore };
            actionFoot.AddToClassList("fe-card-foot");

            _serverLine = new Label { name = "title-server-line", pickingMode = PickingMode.Ignore };
            _serverLine.enableRichText = false;
            _serverLine.AddToClassList("fe-server-line");
            // The server line is hidden by default and only appears alongside the advanced panel.
            _serverLine.style.display = DisplayStyle.None;

            AdvancedLink = new Label(Loc.T("title.advanced")) { name = "title-advanced" };
            AdvancedLink.enableRichText = false;
            AdvancedLink.AddToClassList("fe-link");
            // The link toggles by reading the panel's current display, so each click flips it:
            // hidden goes to shown, shown goes to hidden.
            AdvancedLink.RegisterCallback<ClickEvent>(_ => SetAdvancedShown(!AdvancedShown));

            actionFoot.Add(_serverLine);
            actionFoot.Add(AdvancedLink);
            card.Add(actionFoot);

            _advancedPanel = new VisualElement { name = "title-advanced-panel" };
            _advancedPanel.AddToClassList("fe-advanced");
            _advancedPanel.Add(Caption(Loc.T("title.serverAddress")));

            var addressRow = new VisualElement();
            addressRow.AddToClassList("fe-advanced-row");

            AddressField = Field("title-address", 64);
            AddressField.style.flexGrow = 1;
            // The field is not delayed, so AddressEdited fires on every keystroke. AddressSaved
            // fires only on the button and carries the field's value at that moment.
            AddressField.RegisterValueChangedCallback(evt => AddressEdited?.Invoke(evt.newValue));

            AddressSaveButton = new Button(() => AddressSaved?.Invoke(AddressField.value)) { name = "title-address-save" };
            AddressSaveButton.text = Loc.T("title.save");
            AddressSaveButton.enableRichText = false;
            AddressSaveButton.AddToClassList("fe-button");
            AddressSaveButton.AddToClassList("fe-button-ghost");
            AddressSaveButton.AddToClassList("font-body");

            addressRow.Add(AddressField);
            addressRow.Add(AddressSaveButton);
            _advancedPanel.Add(addressRow);
            _advancedPanel.style.display = DisplayStyle.None;
            card.Add(_advancedPanel);

            group.Add(card);

            _footer = new Label(Loc.T("title.footer")) { pickingMode = PickingMode.Ignore };
            _footer.enableRichText = false;
            _footer.AddToClassList("fe-footer");
            Root.Add(_footer);

            // The build label's text is fixed once at construction from the running build id.
            var buildLabel = new Label(ClosedTestConfig.BuildLabel(ClosedTestConfig.RunningBuildId()))
            {
                name = "title-build-label",
                pickingMode = PickingMode.Ignore,
            };
            buildLabel.enableRichText = false;
            buildLabel.AddToClassList("fe-build-label");
            Root.Add(buildLabel);
        }

        /// <summary>
        /// The block starts hidden and stays hidden until BindAccount shows it for a signed-out
        /// account in account mode.
        /// </summary>
        private void BuildAccountBlock(VisualElement card)
        {
            _accountBlock = new VisualElement { name = "title-account" };
            _accountBlock.style.display = DisplayStyle.None;

            DiscordButton = ProviderButton("title-login-discord", Loc.T("account.signIn.discord"), LoginProvider.Discord);
            GoogleButton = ProviderButton("title-login-google", Loc.T("account.signIn.google"), LoginProvider.Google);
            _accountBlock.Add(DiscordButton);
            _accountBlock.Add(GoogleButton);

            // The toggle defaults to on. Its value is set before the callback is registered, so
            // the default does not raise RememberChanged.
            RememberToggle = new Toggle(Loc.T("account.remember")) { name = "title-remember", value = true };
            RememberToggle.AddToClassList("fe-hint");
            RememberToggle.style.marginTop = 12;
            RememberToggle.RegisterValueChangedCallback(evt => RememberChanged?.Invoke(evt.newValue));
            _accountBlock.Add(RememberToggle);

            _accountStatus = new Label { name = "title-account-status", pickingMode = PickingMode.Ignore };
            _accountStatus.enableRichText = false;
            _accountStatus.AddToClassList("fe-message");
            _accountBlock.Add(_accountStatus);

            CancelLoginButton = SmallButton("title-login-cancel", Loc.T("account.cancel"), () => LoginCancelClicked?.Invoke());
            RetryButton = SmallButton("title-login-retry", Loc.T("account.retry"), () => RetryClicked?.Invoke());
            FormButton = SmallButton("title-login-form", Loc.T("account.openForm"), () => FormLinkClicked?.Invoke());
            _accountBlock.Add(CancelLoginButton);
            _accountBlock.Add(RetryButton);
            _accountBlock.Add(FormButton);

            card.Add(_accountBlock);

            // The signed-in line and the logout and account links are added to the card, not to
            // the account block, so they can stay visible after sign-in hides the block.
            _signedInLine = new Label { name = "title-signed-in", pickingMode = PickingMode.Ignore };
            _signedInLine.enableRichText = false;
            _signedInLine.AddToClassList("fe-hint");
            _signedInLine.style.display = DisplayStyle.None;
            card.Add(_signedInLine);

            LogoutLink = new Label(Loc.T("account.logout")) { name = "title-logout" };
            LogoutLink.enableRichText = false;
            LogoutLink.AddToClassList("fe-link");
            LogoutLink.RegisterCallback<ClickEvent>(_ => LogoutClicked?.Invoke());
            LogoutLink.style.display = DisplayStyle.None;
            card.Add(LogoutLink);

            AccountLink = new Label(Loc.T("account.panel.open")) { name = "title-account-open" };
            AccountLink.enableRichText = false;
            AccountLink.AddToClassList("fe-link");
            AccountLink.RegisterCallback<ClickEvent>(_ => AccountClicked?.Invoke());
            AccountLink.style.display = DisplayStyle.None;
            card.Add(AccountLink);
        }

        private Button ProviderButton(string name, string text, LoginProvider provider)
        {
            // The lambda captures the provider, so each provider button raises LoginClicked with
            // its own provider.
            var button = new Button(() => LoginClicked?.Invoke(provider)) { name = name };
            button.text = text;
            button.enableRichText = false;
            button.AddToClassList("fe-button");
            button.AddToClassList("fe-button-gold");
            button.AddToClassList("font-title");
            button.style.marginTop = 12;
            return button;
        }

        private static Button SmallButton(string name, string text, System.Action click)
        {
            var button = new Button(click) { name = name };
            button.text = text;
            button.enableRichText = false;
            button.AddToClassList("fe-button");
            button.AddToClassList("fe-button-ghost");
            button.AddToClassList("font-body");
            button.style.marginTop = 10;
            // Small buttons start hidden; BindAccount shows cancel, retry or form depending on the
            // account phase and failure.
            button.style.display = DisplayStyle.None;
            return button;
        }

        /// <summary>
        /// Turns account mode on or off. When on, the legacy nickname and test-code rows and the
        /// practice action are hidden.
        /// </summary>
        public void SetAccountMode(bool on)
        {
            // Turning the mode on only hides the legacy rows and Practice and switches the footer
            // text; the account block stays hidden until BindAccount runs. Turning it off also
            // hides every account element and restores the actions row.
            AccountMode = on;
            _footer.text = Loc.T(on ? "title.footerAccounts" : "title.footer");
            foreach (var row in _legacyRows)
            {
                row.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
            }

            PracticeButton.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
            if (!on)
            {
                _accountBlock.style.display = DisplayStyle.None;
                _signedInLine.style.display = DisplayStyle.None;
                LogoutLink.style.display = DisplayStyle.None;
                AccountLink.style.display = DisplayStyle.None;
                _actions.style.display = DisplayStyle.Flex;
            }
        }

        /// <summary>
        /// Presents the account card for the current account phase.
        /// </summary>
        public void BindAccount(AccountModel m, AccountClientConfig config)
        {
            // Ignored outside account mode, so an account model pushed too early leaves the legacy
            // form untouched.
            if (!AccountMode)
            {
                return;
            }

            bool signedIn = m.IsSignedIn;
            // Once signed in, the login block is hidden. Practice and Connect are shown only when
            // the model says the player can play.
            _accountBlock.style.display = signedIn ? DisplayStyle.None : DisplayStyle.Flex;
            _actions.style.display = m.CanPlay ? DisplayStyle.Flex : DisplayStyle.None;

            // The signed-in line needs a known account and either a signed-in state or the
            // NeedsTos phase; its text appends any notice after the nickname.
            _signedInLine.style.display = m.Account != null && (signedIn || m.Phase == AccountPhase.NeedsTos)
                ? DisplayStyle.Flex
                : DisplayStyle.None;
            _signedInLine.text = m.Account != null
                ? Loc.T("account.signedInAs", ("nickname", m.Account.Nickname)) + NoticeSuffix(m.Notice)
                : "";
            LogoutLink.style.display = signedIn || m.Phase == AccountPhase.NeedsTos ? DisplayStyle.Flex : DisplayStyle.None;
            AccountLink.style.display = m.CanPlay ? DisplayStyle.Flex : DisplayStyle.None;

            // After sign-in the login controls are not updated because their block is already
            // hidden.
            if (signedIn)
            {
                return;
            }

            // While a login is in progress, the offered provider buttons and the remember toggle
            // stay visible but are disabled.
            bool idle = m.CanStartLogin;
            DiscordButton.style.display = config.Offers(LoginProvider.Discord) ? DisplayStyle.Flex : DisplayStyle.None;
            GoogleButton.style.display = config.Offers(LoginProvider.Google) ? DisplayStyle.Flex : DisplayStyle.None;
            DiscordButton.SetEnabled(idle);
            GoogleButton.SetEnabled(idle);
            RememberToggle.SetEnabled(idle);

            CancelLoginButton.style.display = m.Phase == AccountPhase.WaitingBrowser ? DisplayStyle.Flex : DisplayStyle.None;
            RetryButton.style.display = m.CanRetryStartup ? DisplayStyle.Flex : DisplayStyle.None;
            // The form button appears only for the NotBetaTester failure and only when the model
            // carries a non-empty form URL.
            FormButton.style.display = m.Failure == AccountFailure.NotBetaTester && !string.IsNullOrEmpty(m.FormUrl)
                ? DisplayStyle.Flex
                : DisplayStyle.None;

            string text;
            switch (m.Phase)
            {
                case AccountPhase.Unknown:
                case AccountPhase.Checking:
                    text = Loc.T("account.checking");
                    break;
                case AccountPhase.WaitingBrowser:
                    text = Loc.T("account.waitingBrowser");
                    break;
                case AccountPhase.Exchanging:
                    text = Loc.T("account.exchanging");
                    break;
                case AccountPhase.SignupRequired:
                    text = Loc.T("account.error.signupRequired");
                    break;
                case AccountPhase.NeedsTos:
                    text = Loc.T("account.error.needsTos");
                    break;
                // Other phases show a notice only when there is no failure. For example, SignedOut
                // with no failure and DeletionRequested shows the deletion-requested text; with a
                // failure, AccountMessages supplies the text.
                default:
                    text = m.Failure == AccountFailure.None && m.Notice != AccountNotice.None
                        ? NoticeText(m.Notice)
                        : AccountMessages.Text(m);
                    break;
            }

            _accountStatus.text = text;
            // An empty status string hides the label rather than leaving a blank line.
            _accountStatus.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
            // The error style is used only for a signed-out state that carries a failure; progress
            // phases stay neutral.
            bool error = m.Phase == AccountPhase.SignedOut && m.Failure != AccountFailure.None;
            _accountStatus.EnableInClassList("fe-message-error", error);
        }

        /// <summary>
        /// Notices without a case here, including None, map to an empty string.
        /// </summary>
        private static string NoticeText(AccountNotice notice)
        {
            switch (notice)
            {
                case AccountNotice.DeletionCancelled: return Loc.T("account.notice.deletionCancelled");
                case AccountNotice.DeletionRequested: return Loc.T("account.notice.deletionRequested");
                default: return "";
            }
        }

        private static string NoticeSuffix(AccountNotice notice)
        {
            // Adds two spaces before the notice text; None adds nothing, so the line then reads
            // only as the signed-in text.
            return notice == AccountNotice.None ? "" : "  " + NoticeText(notice);
        }

        /// <summary>
        /// The advanced panel and the server line are always shown or hidden together.
        /// </summary>
        public void SetAdvancedShown(bool shown)
        {
            _advancedPanel.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            _serverLine.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private bool _suppressMessage;

        /// <summary>
        /// Turning suppression on clears the message at once. Turning it off does not restore any
        /// text; the next Bind does that.
        /// </summary>
        public void SuppressMessage(bool on)
        {
            _suppressMessage = on;
            if (on)
            {
                _message.text = "";
            }
        }

        public void SetServerLine(string text)
        {
            // Null is stored as an empty string.
            _serverLine.text = text ?? "";
        }

        /// <summary>Seeds the form fields without echoing back as an edit.</summary>
        public void SetFields(string nickname, string testCode, string address)
        {
            NicknameField.SetValueWithoutNotify(nickname ?? "");
            TestCodeField.SetValueWithoutNotify(testCode ?? "");
            AddressField.SetValueWithoutNotify(address ?? "");
        }

        /// <summary>Applies the model. <paramref name="showFieldErrors"/> gates the red messages.</summary>
        public void Bind(TitleModel model, bool showFieldErrors = false)
        {
            // While connecting, Practice and both form fields are disabled and Connect shows the
            // connecting caption; Connect's enabled state comes from the model.
            bool connecting = model.Phase == TitlePhase.Connecting;

            ConnectButton.SetEnabled(model.CanPressConnect);
            PracticeButton.SetEnabled(!connecting);
            NicknameField.SetEnabled(!connecting);
            TestCodeField.SetEnabled(!connecting);
            ConnectButton.text = connecting ? Loc.T("title.connecting") : Loc.T("title.connect");

            // NicknameError returns null when there is nothing to report, and the normal hint is
            // shown in neutral style in that case.
            string nicknameError = TitleFieldRules.NicknameError(model.Nickname, showFieldErrors);
            _nicknameError.text = nicknameError ?? Loc.T("title.nicknameHint");
            _nicknameError.EnableInClassList("fe-hint-error", nicknameError != null);

            // A missing or invalid test code only turns red when the caller asks for field errors,
            // so the form does not show errors before the player tries to connect.
            bool codeMissing = showFieldErrors && !TitleFieldRules.TestCodeValid(model.TestCode);
            _testCodeError.text = codeMissing ? Loc.T("title.testCodeRequired") : Loc.T("title.testCodeHint");
            _testCodeError.EnableInClassList("fe-hint-error", codeMissing);

            bool hasMessage = !string.IsNullOrEmpty(model.Message);
            // While suppression is on, the message label stays empty even if the model has a
            // message.
            _message.text = hasMessage && !_suppressMessage ? model.Message : "";
            _message.EnableInClassList(
                "fe-message-error",
                model.Phase == TitlePhase.Rejected || model.Phase == TitlePhase.UpdateNeeded);

            // Both values are stored before ApplyUpdatePanel runs, because that method reads them
            // from fields rather than from the model.
            _mismatch = model.Phase == TitlePhase.UpdateNeeded;
            _downloadUrl = model.DownloadUrl ?? "";
            ApplyUpdatePanel();
        }

        /// <summary>Feeds the updater's panel model.</summary>
        public void SetUpdateModel(UpdatePanelModel m)
        {
            _updateModel = m ?? UpdatePanelModel.None();
            ApplyUpdatePanel();
        }

        /// <summary>
        /// Whether the Update button may be offered when the server reported a version mismatch.
        /// </summary>
        public void SetMismatchCanUpdate(bool on)
        {
            _mismatchCanUpdate = on;
            ApplyUpdatePanel();
        }

        /// <summary>
        /// The download URL used when the server gave none.
        /// </summary>
        public void SetDownloadUrl(string url)
        {
            _fallbackUrl = url ?? "";
            ApplyUpdatePanel();
        }

        private static Button UpdateAction(string name, string text, bool gold, Action click)
        {
            var button = new Button(click) { name = name };
            button.text = text;
            button.enableRichText = false;
            button.AddToClassList("fe-button");
            button.AddToClassList(gold ? "fe-button-gold" : "fe-button-ghost");
            button.AddToClassList(gold ? "font-title" : "font-body");
            button.style.display = DisplayStyle.None;
            return button;
        }

        /// <summary>
        /// Combines the live updater model, the mismatch flag, the mismatch-update permission and
        /// both URLs, so any setter can call it and get a consistent panel. The message label and
        /// the update panel are never shown at the same time.
        /// </summary>
        private void ApplyUpdatePanel()
        {
            var model = _updateModel;
            bool live = model.PanelShown;
            bool shown = live || _mismatch;
            // The server's URL wins when non-empty. For example, a server URL of "" with a
            // fallback set from SetDownloadUrl uses the fallback.
            string url = !string.IsNullOrEmpty(_downloadUrl) ? _downloadUrl : _fallbackUrl;
            // A URL that starts with the fixed prefix checked here counts as having no URL, the
            // same as an empty one.
            bool hasUrl = !string.IsNullOrEmpty(url) && !url.StartsWith("https://example.com/zalrotro");

            _message.style.display = shown ? DisplayStyle.None : DisplayStyle.Flex;
            _updatePanel.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            _updateUrl.text = shown ? url : "";
            // In the live state the URL line also needs the model's ShowLink; in the mismatch-only
            // state a usable URL is enough.
            _updateUrl.style.display = shown && hasUrl && (!live || model.ShowLink) ? DisplayStyle.Flex : DisplayStyle.None;

            if (live)
            {
                _updateTitle.text = model.Title;
                _updateBody.text = model.Body;

                bool progressing = model.Phase == UpdatePhase.Downloading || model.Phase == UpdatePhase.Installing;
                _updateBar.style.display = progressing ? DisplayStyle.Flex : DisplayStyle.None;
                // Progress is clamped to 0 to 1 before it becomes a width: 0.35 gives 35%, 1.4
                // gives 100%, and -0.2 gives 0%.
                _updateBarFill.style.width = Length.Percent(Mathf.Clamp01(model.Progress) * 100f);
                _updateBarText.text = model.ProgressText;

                UpdateButton.style.display = model.ShowUpdate ? DisplayStyle.Flex : DisplayStyle.None;
                UpdateCancelButton.style.display = model.ShowCancel ? DisplayStyle.Flex : DisplayStyle.None;
                UpdateRetryButton.style.display = model.ShowRetry ? DisplayStyle.Flex : DisplayStyle.None;
                // The button row collapses when the model asks for none of the three buttons, so
                // it leaves no empty gap.
                _updateButtons.style.display = model.ShowUpdate || model.ShowCancel || model.ShowRetry ? DisplayStyle.Flex : DisplayStyle.None;

                OpenDownloadButton.style.display = model.ShowLink && hasUrl ? DisplayStyle.Flex : DisplayStyle.None;
            }
            else
            {
                _updateTitle.text = Loc.T("title.update");
                // The no-URL body is used only for a mismatch without a usable URL; otherwise the
                // normal update body is shown.
                _updateBody.text = Loc.T(hasUrl || !_mismatch ? "title.updateBody" : "title.updateBodyNoUrl");
                _updateBar.style.display = DisplayStyle.None;

                UpdateButton.style.display = _mismatch && _mismatchCanUpdate ? DisplayStyle.Flex : DisplayStyle.None;
                UpdateCancelButton.style.display = DisplayStyle.None;
                UpdateRetryButton.style.display = DisplayStyle.None;
                // With only the Update button possible here, the row simply mirrors that button's
                // display.
                _updateButtons.style.display = UpdateButton.style.display;

                // Outside the live state, Open is hidden only for a mismatch without a usable URL.
                // It is set to Flex otherwise, but stays invisible whenever the panel itself is
                // hidden.
                OpenDownloadButton.style.display = _mismatch && !hasUrl ? DisplayStyle.None : DisplayStyle.Flex;
            }

            // Enabled whenever the panel is shown and some URL string exists.
            OpenDownloadButton.SetEnabled(shown && !string.IsNullOrEmpty(url));

            // LocksPlay disables the play actions and the account block. The legacy rows are
            // changed only while locked or on the first call after a lock ends, which
            // _legacyLocked tracks; other calls leave the per-field enabling set by Bind
            // untouched.
            bool locked = model.LocksPlay;
            _actions.SetEnabled(!locked);
            _accountBlock.SetEnabled(!locked);
            if (locked || _legacyLocked)
            {
                foreach (var row in _legacyRows)
                {
                    row.SetEnabled(!locked);
                }
            }

            _legacyLocked = locked;
        }

        /// <summary>
        /// The lock state seen on the previous ApplyUpdatePanel call.
        /// </summary>
        private bool _legacyLocked;

        /// <summary>
        /// These fields are not readonly because BuildAccountBlock assigns them outside the
        /// constructor body.
        /// </summary>
        private VisualElement _accountBlock;
        private VisualElement _actions;
        private Label _accountStatus;
        private Label _signedInLine;

        private static Label Caption(string text)
        {
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.enableRichText = false;
            label.AddToClassList("fe-caption");
            return label;
        }

        private static Label Hint(string name, string text)
        {
            var label = new Label(text) { name = name, pickingMode = PickingMode.Ignore };
            label.enableRichText = false;
            label.AddToClassList("fe-hint");
            return label;
        }

        /// <summary>
        /// With isDelayed false, value-changed callbacks fire on each keystroke rather than only
        /// when editing ends; maxLength limits how much can be typed.
        /// </summary>
        private static TextField Field(string name, int maxLength)
        {
            var field = new TextField { name = name };
            field.maxLength = maxLength;
            field.isDelayed = false;
            field.AddToClassList("fe-field");
            field.AddToClassList("font-body");
            return field;
        }
    }
}
