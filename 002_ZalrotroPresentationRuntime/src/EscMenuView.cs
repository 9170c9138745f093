/*
 * Builds a UI Toolkit Esc menu as one detached tree, exposed through Root for a caller to attach.
 * The tree holds a main panel and a scrim-backed dialog layer with settings, keybinding and
 * confirm pages. Each control is a label or container with a left-button PointerDownEvent handler
 * that only raises one of the public events; apart from the volume slider updating its own
 * percentage, none of them changes what is shown. The caller reacts to those events and pushes
 * state back through ShowScreen and the Bind and Set methods, which redraw text, toggle selection
 * classes and rebuild the keybinding rows. The read-only properties report what was last rendered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    // 戰鬥中按 Esc 的遊戲內選單：主選單、設定頁、快捷鍵頁與離開／關閉確認層。
    // 外觀為復古 HUD（.modal-scrim + .hud-panel + 標題飾線 + 選項列），文案經 Loc 多語化。
    //
    //   - UI Toolkit 層；各按鈕都在此顯式掛 EventCallback<PointerDownEvent>
    //   - **只發出 (event) 與固定選單顯示狀態**（screen 是選單自己的顯示狀態，不是遊戲狀態）
    //   - 不碰遊戲狀態；由 MainSceneController 把事件轉成動作，結果再由這裡顯示
    public sealed class EscMenuView
    {
        /// <summary>
        /// Root is hidden with display None while Screen is Closed; it ignores picking itself, so
        /// only its pickable descendants receive pointer presses.
        /// </summary>
        public VisualElement Root { get; }
        public VisualElement MainPanel { get; }
        /// <summary>
        /// DialogPanel holds all three sub-pages plus one shared back button; ShowScreen shows at
        /// most one page at a time.
        /// </summary>
        public VisualElement DialogPanel { get; }

        // ----- 事件（全部直接發在最近的 VisualElement 上，不用 delegation） -----

        public event Action ResumeClicked;
        public event Action SettingsClicked;
        public event Action KeybindingsClicked;
        public event Action LeaveClicked;

        /// <summary>離開對局確認層的「確認」按鈕 ── 實際離場。</summary>
        public event Action LeaveConfirmed;

        public event Action QuitClicked;
        /// <summary>
        /// BackClicked is raised by the back button, by the confirm page's stay button and by a
        /// left press on the scrim outside the panel.
        /// </summary>
        public event Action BackClicked;

        /// <summary>
        /// Settings events only report the requested value; the selected look changes when the
        /// matching Bind method is called again.
        /// </summary>
        public event Action<bool> FullscreenChosen;
        /// <summary>
        /// Steppers pass -1 or +1; the handler decides what a step means and then calls
        /// BindSettings with the result.
        /// </summary>
        public event Action<int> ResolutionStepped;
        public event Action<int> ZoomStepped;
        /// <summary>
        /// Volume is reported as 0–1, which is the slider's 0–100 value divided by 100, so 75 on
        /// the slider arrives as 0.75.
        /// </summary>
        public event Action<AudioBus, float> VolumeChanged;
        public event Action<bool> MuteInBackgroundChosen;
        public event Action<bool> TeamRimsChosen;
        /// <summary>
        /// Keybinding events pass the class id for a class tab, the index into model.Tabs for an
        /// item tab, and the action id for a key row.
        /// </summary>
        public event Action<string> ClassTabClicked;
        public event Action<int> ItemTabClicked;
        public event Action<string> KeyRowClicked;
        public event Action SwapConfirmed;
        public event Action SwapCancelled;
        public event Action ResetClicked;

        // ----- 元素 -----

        private readonly VisualElement _dialogHost;
        private readonly VisualElement _mainWrap;
        private readonly VisualElement _dialogWrap;
        private readonly VisualElement _settingsPage;
        private readonly VisualElement _keysPage;
        private readonly VisualElement _confirmPage;
        private readonly Label _fullscreenBtn;
        private readonly Label _windowedBtn;
        private readonly Label _resolutionValue;
        private readonly Label _zoomValue;
        /// <summary>
        /// _volumeValues and _volumeSliders are indexed by casting AudioBus to int, so each bus
        /// used must map to one of their three slots.
        /// </summary>
        private readonly Label[] _volumeValues = new Label[3];
        private readonly Label _muteOnBtn;
        private readonly Label _muteOffBtn;
        private readonly Label _rimsOnBtn;
        private readonly Label _rimsOffBtn;
        /// <summary>
        /// _tabs, _itemTabs and _rows are cleared and rebuilt on every BindKeys call.
        /// </summary>
        private readonly VisualElement _tabs;
        private readonly VisualElement _itemTabs;
        private readonly VisualElement _rows;
        /// <summary>
        /// The warning bar and _message share the feedback area; BindKeys shows one and hides the
        /// other depending on whether a swap is pending.
        /// </summary>
        private readonly VisualElement _warnBar;
        private readonly Label _message;
        private readonly Label _warnText;
        private readonly Label _hint;
        private Label _settingsKeysEntry;

        /// <summary>設定頁底部「快捷鍵設定 >」入口按鈕是否顯示（MainSceneController 管可見性）。</summary>
        public bool SettingsKeysEntryShown => _settingsKeysEntry.style.display == DisplayStyle.Flex;

        public EscMenuView()
        {
            // Because the root ignores picking, a press that misses every pickable child is not
            // captured by the menu root itself.
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Ignore };
            Root.AddToClassList("esc-root");

            // 主選單長條（同 AuthView 登入框掛 UiPanelDecor.Wrap，整套 HUD 視覺語言一致）。
            MainPanel = new VisualElement { name = MainName, pickingMode = PickingMode.Position };
            MainPanel.AddToClassList("hud-panel");
            MainPanel.AddToClassList("esc-panel");
            MainPanel.Add(UiPanelDecor.Header(Text("esc-title", Loc.T("menu.title"), "font-title", "esc-h3")));
            // 「遊玩中」狀態列：圓點 + 文字。
            var running = new VisualElement { pickingMode = PickingMode.Ignore };
            running.AddToClassList("esc-run");
            var runningDot = new VisualElement { pickingMode = PickingMode.Ignore };
            runningDot.AddToClassList("esc-run-dot");
            running.Add(runningDot);
            running.Add(Text("esc-running", Loc.T("menu.running"), "font-body", "esc-run-text"));
            MainPanel.Add(running);

            // 文字 pick 設 Ignore（純視覺層），由項目容器處理點擊並 StopPropagation。
            MainPanel.Add(Item("esc-resume", Loc.T("menu.resume"), Loc.T("menu.resumeSub"), false, () => ResumeClicked?.Invoke()));
            MainPanel.Add(Item("esc-settings", Loc.T("menu.settings"), Loc.T("menu.settingsSub"), false, () => SettingsClicked?.Invoke()));
            MainPanel.Add(Item("esc-keys", Loc.T("menu.keys"), Loc.T("menu.keysSub"), false, () => KeybindingsClicked?.Invoke()));
            // 離開對局／關閉遊戲：只發出事件，由控制端決定是否先進確認層。
            MainPanel.Add(Item("esc-leave", Loc.T("menu.leave"), "", true, () => LeaveClicked?.Invoke()));
            MainPanel.Add(Item("esc-quit", Loc.T("menu.quit"), "", true, () => QuitClicked?.Invoke()));
            MainPanel.Add(Text("esc-close-hint", Loc.T("menu.close"), "font-body", "esc-ft"));

            // ShowScreen hides the wrap rather than MainPanel, so the decoration disappears
            // together with the panel.
            _mainWrap = UiPanelDecor.Wrap(MainPanel, 5f, 0.55f);
            _mainWrap.AddToClassList("esc-main-wrap");
            Root.Add(_mainWrap);

            // 子層（設定／按鍵／確認）疊在戰場上，自己帶一層半透明遮罩（.modal-scrim）；
            // 遮罩本身可點，點擊不會穿透到後方的戰場。
            _dialogHost = new VisualElement { name = "esc-dialog-host", pickingMode = PickingMode.Position };
            _dialogHost.AddToClassList("esc-dialog-host");
            _dialogHost.AddToClassList("modal-scrim");
            // 只攔截命中遮罩本身的點擊（面板外）＝返回；面板內點擊照常處理。
            _dialogHost.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Right and middle presses are ignored here, and StopPropagation keeps a handled
                // scrim press from bubbling further.
                if (evt.button == 0 && evt.target == _dialogHost)
                {
                    BackClicked?.Invoke();
                    evt.StopPropagation();
                }
            });

            DialogPanel = new VisualElement { name = DialogName, pickingMode = PickingMode.Position };
            DialogPanel.AddToClassList("hud-panel");
            // DialogName is also the panel's USS class, alongside the esc-dialog-keys modifier
            // that ShowScreen toggles.
            DialogPanel.AddToClassList(DialogName);

            // Pages ignore picking, so a press on a page's blank area targets DialogPanel rather
            // than the host, and the scrim handler does not treat it as back.
            _settingsPage = new VisualElement { name = "esc-settings-page", pickingMode = PickingMode.Ignore };
            _keysPage = new VisualElement { name = "esc-keys-page", pickingMode = PickingMode.Ignore };
            _confirmPage = new VisualElement { name = "esc-confirm-page", pickingMode = PickingMode.Ignore };

            _settingsPage.Add(UiPanelDecor.Header(Text("settings-title", Loc.T("settings.title"), "font-title", "esc-h3")));

            // Row hands back its control container through the out parameter; the choice buttons
            // go into that container, and the returned row goes onto the page.
            var windowRow = Row("settings-window-row", Loc.T("settings.window"), out var windowCtl);
            // Both choices raise the same event with opposite values; which one looks selected is
            // set later by BindSettings through esc-choice-on.
            _fullscreenBtn = Choice("settings-fullscreen", Loc.T("settings.fullscreen"), () => FullscreenChosen?.Invoke(true));
            _windowedBtn = Choice("settings-windowed", Loc.T("settings.windowed"), () => FullscreenChosen?.Invoke(false));
            windowCtl.Add(_fullscreenBtn);
            windowCtl.Add(_windowedBtn);
            _settingsPage.Add(windowRow);

            var resRow = Row("settings-resolution-row", Loc.T("settings.resolution"), out var resCtl);
            resCtl.Add(Stepper("settings-res-prev", "<", () => ResolutionStepped?.Invoke(-1)));
            // The resolution and zoom value labels start empty and are filled in by BindSettings.
            _resolutionValue = Text("settings-resolution", "", "font-body", "esc-value");
            resCtl.Add(_resolutionValue);
            resCtl.Add(Stepper("settings-res-next", ">", () => ResolutionStepped?.Invoke(1)));
            _settingsPage.Add(resRow);

            var zoomRow = Row("settings-zoom-row", Loc.T("settings.zoom"), out var zoomCtl);
            zoomCtl.Add(Stepper("settings-zoom-prev", "-", () => ZoomStepped?.Invoke(-1)));
            _zoomValue = Text("settings-zoom", "", "font-body", "esc-value");
            zoomCtl.Add(_zoomValue);
            zoomCtl.Add(Stepper("settings-zoom-next", "+", () => ZoomStepped?.Invoke(1)));
            _settingsPage.Add(zoomRow);

            // AddVolumeRow appends its row to _settingsPage itself, so the order of these three
            // calls is the order of the rows after zoom.
            AddVolumeRow("settings-volume-master", Loc.T("settings.volume.master"), AudioBus.Master);
            AddVolumeRow("settings-volume-sfx", Loc.T("settings.volume.sfx"), AudioBus.Sfx);
            AddVolumeRow("settings-volume-ui", Loc.T("settings.volume.ui"), AudioBus.Ui);

            var muteRow = Row("settings-mute-row", Loc.T("settings.muteBackground"), out var muteCtl);
            _muteOnBtn = Choice("settings-mute-on", Loc.T("settings.on"), () => MuteInBackgroundChosen?.Invoke(true));
            _muteOffBtn = Choice("settings-mute-off", Loc.T("settings.off"), () => MuteInBackgroundChosen?.Invoke(false));
            muteCtl.Add(_muteOnBtn);
            muteCtl.Add(_muteOffBtn);
            _settingsPage.Add(muteRow);

            var rimsRow = Row("settings-rims-row", Loc.T("settings.teamRims"), out var rimsCtl);
            _rimsOnBtn = Choice("settings-rims-on", Loc.T("settings.on"), () => TeamRimsChosen?.Invoke(true));
            _rimsOffBtn = Choice("settings-rims-off", Loc.T("settings.off"), () => TeamRimsChosen?.Invoke(false));
            rimsCtl.Add(_rimsOnBtn);
            rimsCtl.Add(_rimsOffBtn);
            _settingsPage.Add(rimsRow);

            // 設定頁內進快捷鍵設定的入口；與主選單的「快捷鍵設定」同樣發出 KeybindingsClicked。
            _settingsKeysEntry = SmallButton("settings-keys-open", Loc.T("settings.keybindings") + "  >", RaiseKeybindingsClicked, null);
            _settingsKeysEntry.AddToClassList("esc-keys-entry");
            _settingsPage.Add(_settingsKeysEntry);

            _settingsPage.Add(Text("settings-note", Loc.T("settings.note"), "font-body", "esc-ft"));

            _keysPage.Add(UiPanelDecor.Header(Text("keys-title", Loc.T("keys.title"), "font-title", "esc-h3")));
            _tabs = new VisualElement { name = "keys-tabs", pickingMode = PickingMode.Ignore };
            _tabs.AddToClassList("keys-tabs");
            _keysPage.Add(_tabs);
            _itemTabs = new VisualElement { name = "keys-item-tabs", pickingMode = PickingMode.Ignore };
            _itemTabs.AddToClassList("keys-tabs");
            _itemTabs.AddToClassList("keys-item-tabs");
            _keysPage.Add(_itemTabs);
            _hint = Text("keys-hint", Loc.T("keys.hint"), "font-body", "esc-ft");
            _keysPage.Add(_hint);

            _rows = new VisualElement { name = "keys-rows", pickingMode = PickingMode.Ignore };
            _rows.AddToClassList("keys-rows");
            _keysPage.Add(_rows);

            var feedback = new VisualElement { name = "keys-feedback", pickingMode = PickingMode.Ignore };
            feedback.AddToClassList("keys-feedback");

            _warnBar = new VisualElement { name = "keys-warning", pickingMode = PickingMode.Position };
            _warnBar.AddToClassList("keys-warn");
            _warnText = Text("keys-warning-text", "", "font-body", "keys-warn-text");
            _warnBar.Add(_warnText);
            // Swap and cancel only raise events; the bar's visibility changes only on the next
            // BindKeys call.
            _warnBar.Add(SmallButton("keys-swap", Loc.T("keys.swap"), () => SwapConfirmed?.Invoke(), "esc-btn-ok"));
            _warnBar.Add(SmallButton("keys-swap-cancel", Loc.T("keys.cancel"), () => SwapCancelled?.Invoke(), null));
            // The bar starts hidden; BindKeys sets it to Flex only while the model has a pending
            // swap.
            _warnBar.style.display = DisplayStyle.None;
            feedback.Add(_warnBar);

            _message = Text("keys-message", "", "font-body", "keys-message");
            feedback.Add(_message);

            var reset = SmallButton("keys-reset", Loc.T("keys.reset"), () => ResetClicked?.Invoke(), null);
            reset.AddToClassList("keys-reset");
            feedback.Add(reset);

            _keysPage.Add(feedback);

            // 確認離開對局：兩個按鈕（留下／離開），把「正要離開了」講清楚。
            _confirmPage.Add(UiPanelDecor.Header(Text("confirm-title", Loc.T("menu.leave.title"), "font-title", "esc-h3")));
            _confirmPage.Add(Text("confirm-body", Loc.T("menu.leave.body"), "font-body", "esc-confirm-body"));
            var confirmRow = new VisualElement { pickingMode = PickingMode.Ignore };
            confirmRow.AddToClassList("esc-btn-row");
            // Stay raises BackClicked, the same event as the scrim and the back button, so the
            // handler sees it as leaving the confirm page.
            confirmRow.Add(SmallButton("confirm-stay", Loc.T("menu.leave.stay"), () => BackClicked?.Invoke(), "esc-btn-ok"));
            // The button keeps the name confirm-leave in quit mode too; SetConfirmQuit finds it by
            // that name and replaces its text.
            confirmRow.Add(SmallButton("confirm-leave", Loc.T("menu.leave.confirm"), () => LeaveConfirmed?.Invoke(), "esc-btn-danger"));
            _confirmPage.Add(confirmRow);

            DialogPanel.Add(_settingsPage);
            DialogPanel.Add(_keysPage);
            DialogPanel.Add(_confirmPage);

            // The single back button serves every page; ShowScreen finds it by name and hides it
            // on the confirm page, which has its own stay button.
            var back = SmallButton("esc-back", Loc.T("menu.back"), () => BackClicked?.Invoke(), null);
            back.AddToClassList("esc-back");
            DialogPanel.Add(back);

            _dialogWrap = UiPanelDecor.Wrap(DialogPanel, 5f, 0.55f);
            _dialogHost.Add(_dialogWrap);
            Root.Add(_dialogHost);

            // Starting in Closed sets Screen and hides Root, so a new view stays invisible until
            // ShowScreen opens it.
            ShowScreen(EscScreen.Closed);
        }

        /// <summary>設定頁「快捷鍵設定 >」→ 觸發 KeybindingsClicked。</summary>
        internal void RaiseKeybindingsClicked() => KeybindingsClicked?.Invoke();

        /// <summary>設定頁「快捷鍵設定 >」入口可見與否。</summary>
        public void SetSettingsKeysEntryVisible(bool visible) => Show(_settingsKeysEntry, visible);

        /// <summary>
        /// Screen is set only by ShowScreen and is Closed once the constructor finishes.
        /// </summary>
        public EscScreen Screen { get; private set; }

        /// <summary>
        /// BackShown applies the same rule ShowScreen uses for the back button instead of reading
        /// that button's style.
        /// </summary>
        public bool BackShown => Screen == EscScreen.Settings || Screen == EscScreen.Keybindings;
        public string MessageText => _message.text;
        public string WarningText => _warnText.text;
        /// <summary>
        /// WarningShown compares the inline style, so it reports what the last BindKeys call set.
        /// </summary>
        public bool WarningShown => _warnBar.style.display == DisplayStyle.Flex;
        public string ResolutionText => _resolutionValue.text;
        public string ZoomText => _zoomValue.text;
        /// <summary>
        /// Only elements with the key-row class are counted, so section headers and columns are
        /// excluded; the 12-entry example in BindKeys gives 9.
        /// </summary>
        public int RowCount => _rows.Query(null, "key-row").ToList().Count;

        /// <summary>訓練場版本：主選單的「回到戰鬥」改為「回到訓練」，
        /// 「離開對局」改為「離開訓練」。</summary>
        public void SetTrainingMode(bool training)
        {
            // Q finds the title labels through the name plus -label scheme that Item uses; the
            // sub-lines under them keep their text.
            MainPanel.Q<Label>("esc-resume-label").text = Loc.T(training ? "menu.backToTraining" : "menu.resume");
            MainPanel.Q<Label>("esc-leave-label").text = Loc.T(training ? "menu.leaveTraining" : "menu.leave");
        }

        /// <summary>確認層的標題、內文與確認鈕對應哪個動作（menu.leave.* ／ menu.quit.*）；每次
        /// 進確認頁前呼叫。</summary>
        public void SetConfirmQuit(bool quit)
        {
            // Only text changes here; LeaveConfirmed carries no flag, so telling quit from leave
            // is up to the handler.
            _confirmPage.Q<Label>("confirm-title").text = Loc.T(quit ? "menu.quit.title" : "menu.leave.title");
            _confirmPage.Q<Label>("confirm-body").text = Loc.T(quit ? "menu.quit.body" : "menu.leave.body");
            _confirmPage.Q<Label>("confirm-leave").text = Loc.T(quit ? "menu.quit.confirm" : "menu.leave.confirm");
        }

        /// <summary>切換畫面＝純顯示切換。</summary>
        public void ShowScreen(EscScreen screen)
        {
            // Every element's visibility is set on each call, so no earlier screen's state carries
            // over and repeating a call gives the same result.
            Screen = screen;
            Root.style.display = screen == EscScreen.Closed ? DisplayStyle.None : DisplayStyle.Flex;
            Show(_mainWrap, screen == EscScreen.Main);
            // The keybinding-only classes go on both the host and the panel, so stylesheet rules
            // can lay out that page separately.
            _dialogHost.EnableInClassList("esc-dialog-host-keys", screen == EscScreen.Keybindings);
            DialogPanel.EnableInClassList("esc-dialog-keys", screen == EscScreen.Keybindings);
            // Main and Closed hide the dialog host, so the scrim covers the view only while a
            // sub-page is open.
            Show(_dialogHost, screen is EscScreen.Settings or EscScreen.Keybindings or EscScreen.LeaveConfirm);
            Show(_settingsPage, screen == EscScreen.Settings);
            Show(_keysPage, screen == EscScreen.Keybindings);
            Show(_confirmPage, screen == EscScreen.LeaveConfirm);
            var back = DialogPanel.Q("esc-back");
            if (back != null)
                Show(back, screen is EscScreen.Settings or EscScreen.Keybindings);
        }

        /// <summary>屬於使用者的視覺偏好（主選單「設定」的內容）。</summary>
        public void BindSettings(bool fullscreen, int width, int height, bool hasResolutions, float zoom)
        {
            // Exactly one of each pair carries esc-choice-on, so the selected look never shows on
            // both.
            _fullscreenBtn.EnableInClassList("esc-choice-on", fullscreen);
            _windowedBtn.EnableInClassList("esc-choice-on", !fullscreen);
            // With hasResolutions true, 1920 and 1080 fill the w and h placeholders; with false,
            // width and height are ignored and the auto text is shown.
            _resolutionValue.text = hasResolutions
                ? Loc.T("settings.resolutionValue", ("w", width), ("h", height))
                : Loc.T("settings.resolutionAuto");
            // Zoom uses two decimals in the invariant culture, so 1.5 shows as 1.50 with a dot
            // even under locales that write a comma.
            _zoomValue.text = Loc.T("settings.zoomValue", ("v", zoom.ToString("0.00", CultureInfo.InvariantCulture)));
        }

        public void BindAudio(float master, float sfx, float ui, bool muteInBackground)
        {
            // SetValueWithoutNotify moves the slider without firing its value-changed callback, so
            // binding does not raise VolumeChanged back to the caller; 0–1 inputs are scaled to
            // the 0–100 track.
            _volumeSliders[(int)AudioBus.Master].SetValueWithoutNotify(master * 100f);
            _volumeSliders[(int)AudioBus.Sfx].SetValueWithoutNotify(sfx * 100f);
            _volumeSliders[(int)AudioBus.Ui].SetValueWithoutNotify(ui * 100f);
            // The percentage labels are written here because the skipped callback is what normally
            // updates them; for example, 0.4 becomes 40%.
            _volumeValues[(int)AudioBus.Master].text = Mathf.RoundToInt(master * 100f) + "%";
            _volumeValues[(int)AudioBus.Sfx].text = Mathf.RoundToInt(sfx * 100f) + "%";
            _volumeValues[(int)AudioBus.Ui].text = Mathf.RoundToInt(ui * 100f) + "%";
            _muteOnBtn.EnableInClassList("esc-choice-on", muteInBackground);
            _muteOffBtn.EnableInClassList("esc-choice-on", !muteInBackground);
        }

        /// <summary>
        /// Setting a value on the returned slider with notification runs its callback, which
        /// updates the label and raises VolumeChanged.
        /// </summary>
        public Slider VolumeSlider(AudioBus bus) => _volumeSliders[(int)bus];

        public void BindTeamRims(bool on)
        {
            _rimsOnBtn.EnableInClassList("esc-choice-on", on);
            _rimsOffBtn.EnableInClassList("esc-choice-on", !on);
        }

        /// <summary>
        /// Reads back the class BindTeamRims set, so it reflects the last bind, not the last click.
        /// </summary>
        public bool TeamRimsShown => _rimsOnBtn.ClassListContains("esc-choice-on");

        public bool MuteInBackgroundShown => _muteOnBtn.ClassListContains("esc-choice-on");

        /// <summary>
        /// Builds one bus's labelled 0–100 slider row and appends it to the settings page; the
        /// callback captures that row's label and bus, so each slider updates only its own
        /// percentage and reports its own bus.
        /// </summary>
        private void AddVolumeRow(string name, string title, AudioBus bus)
        {
            var row = Row($"{name}-row", title, out var ctl);
            // With showInputField off, only the track is shown; the separate value label carries
            // the percentage.
            var slider = new Slider(0f, 100f) { name = name, pickingMode = PickingMode.Position, showInputField = false };
            slider.AddToClassList("esc-slider");
            var value = Text($"{name}-value", "0%", "font-body", "esc-slider-value");
            slider.RegisterValueChangedCallback(evt =>
            {
                // A drag to 62.4 shows 62% but reports 0.624, so the reported value is not
                // rounded.
                value.text = Mathf.RoundToInt(evt.newValue) + "%";
                VolumeChanged?.Invoke(bus, evt.newValue / 100f);
            });
            ctl.Add(slider);
            ctl.Add(value);
            _volumeValues[(int)bus] = value;
            _volumeSliders[(int)bus] = slider;
            _settingsPage.Add(row);
        }

        /// <summary>
        /// Field initializers run before the constructor body whatever their position, so
        /// AddVolumeRow can fill this array during construction.
        /// </summary>
        private readonly Slider[] _volumeSliders = new Slider[3];


        /// <summary>
        /// Rebuilds the whole keybinding page from the model: class tabs, item tabs, up to two
        /// columns of rows, and the warning or message line. actionLabel supplies a name for every
        /// id; the optional actionSkill may add an icon and a skill name that takes priority.
        /// </summary>
        public void BindKeys(KeybindingScreenModel model, IReadOnlyList<string> classIds,
            Func<string, string> actionLabel, Func<string, (Sprite icon, string skillName)> actionSkill = null)
        {
            _tabs.Clear();
            foreach (var id in classIds)
            {
                var classId = id;
                var tab = new Label(Loc.TDyn("class." + classId)) { name = "keys-tab-" + classId, pickingMode = PickingMode.Position };
                tab.enableRichText = false;
                tab.AddToClassList("keys-tab");
                tab.AddToClassList("font-body");
                // Only the tab whose id equals model.ClassId gets keys-tab-on; when none match,
                // all tabs render unselected.
                tab.EnableInClassList("keys-tab-on", classId == model.ClassId);
                tab.RegisterCallback<PointerDownEvent>(evt =>
                {
                    if (evt.button != 0) return;
                    ClassTabClicked?.Invoke(classId);
                    evt.StopPropagation();
                });
                _tabs.Add(tab);
            }

            _itemTabs.Clear();
            // With zero or one item tab, the strip stays empty and hidden, and #general is the
            // only section marker inserted.
            var multipleItems = model.Tabs.Count > 1;
            for (int i = 0; multipleItems && i < model.Tabs.Count; i++)
            {
                // slot copies i because a for-loop variable is shared across iterations; without
                // the copy, every tab's handler would see the final value of i.
                var slot = i;
                var itemTab = new Label(model.Tabs[i].DisplayName)
                { name = "keys-item-tab-" + model.Tabs[i].HeldItemId, pickingMode = PickingMode.Position };
                itemTab.enableRichText = false;
                itemTab.AddToClassList("keys-tab");
                itemTab.AddToClassList("font-body");
                itemTab.EnableInClassList("keys-tab-on", i == model.TabIndex);
                itemTab.RegisterCallback<PointerDownEvent>(evt =>
                {
                    if (evt.button != 0) return;
                    ItemTabClicked?.Invoke(slot);
                    evt.StopPropagation();
                });
                _itemTabs.Add(itemTab);
            }
            Show(_itemTabs, multipleItems);

            _rows.Clear();
            // Name prefers a non-empty skill name from actionSkill and otherwise uses actionLabel;
            // both the rows and the swap warning use it.
            string Name(string id) => (actionSkill?.Invoke(id).skillName is string sn && !string.IsNullOrEmpty(sn))
                ? sn
                : actionLabel(id);

            // 分區依序：共用 → 本道具專屬 → 一般；多道具時各分區前加標頭。
            // 標頭也算一項，兩欄平均分。
            var ordered = new List<string>();
            // Entries starting with # are section markers, not action ids; #general is always
            // added, so ordered is never empty and the perColumn index below stays in range.
            if (multipleItems && model.SharedActions.Count > 0) ordered.Add("#shared");
            ordered.AddRange(model.SharedActions);
            if (multipleItems && model.ItemActions.Count > 0) ordered.Add("#itemOnly");
            ordered.AddRange(model.ItemActions);
            ordered.Add("#general");
            ordered.AddRange(model.GeneralActions);
            // With several items plus 2 shared, 3 item-only and 4 general actions, ordered holds
            // 12 entries (3 markers and 9 actions); perColumn is 13 / 2 = 6, so the first column
            // takes indices 0–5.
            var perColumn = (ordered.Count + 1) / 2;
            // 若前欄最後一項是標頭，往後延一項，避免標頭孤零零掛在欄底。
            if (ordered[perColumn - 1].StartsWith("#"))
                perColumn++;

            // With one item plus 2 shared, 1 item-only and 3 general actions, there are 7 entries
            // and perColumn starts at 4; index 3 is #general, so perColumn becomes 5 and that
            // header stays with its first action in column one.
            VisualElement col = null;
            string section = null;
            for (int i = 0; i < ordered.Count; i++)
            {
                // Columns start only at index 0 and at perColumn, so at most two are built.
                bool start = i == 0 || i == perColumn;
                if (start)
                {
                    col = new VisualElement { pickingMode = PickingMode.Ignore };
                    col.AddToClassList("keys-col");
                    _rows.Add(col);
                }
                // section keeps the most recent marker so that a column break can repeat it.
                if (ordered[i].StartsWith("#"))
                    section = ordered[i];
                // 新欄開頭若落在某分區中間，重出一次該分區標頭（-cont）。
                if (ordered[i].StartsWith("#") || (start && i > 0 && section != null))
                {
                    // In the 12-entry example, column two starts at index 6 inside #itemOnly, so a
                    // keys-section-itemOnly-cont header comes first; with one item and no marker
                    // seen yet, section is still null and nothing is repeated.
                    string s = section;
                    string title = s == "#shared" ? Loc.T("keys.section.shared")
                        : s == "#itemOnly" ? Loc.T("keys.section.itemOnly")
                        : Loc.T("keys.section.general");
                    col.Add(Text("keys-section-" + s.Substring(1) + (ordered[i].StartsWith("#") ? "" : "-cont"), title, "font-body", "keys-section"));
                    if (ordered[i].StartsWith("#")) continue;
                }
                var actionId = ordered[i];
                var row = new VisualElement { name = "key-row-" + actionId, pickingMode = PickingMode.Position };
                row.AddToClassList("key-row");
                // A row can carry several state classes at once: capturing while it waits for a
                // key, changed when the model reports an override, and conflict on both actions of
                // a pending swap.
                var capturing = model.CapturingAction == actionId;
                row.EnableInClassList("key-row-capturing", capturing);
                row.EnableInClassList("key-row-changed", model.IsOverridden(actionId));
                row.EnableInClassList("key-row-conflict", model.HasPendingSwap
                    && (model.PendingAction == actionId || model.PendingOtherAction == actionId));
                // Without actionSkill the tuple is (null, null), so no icon is added and Name
                // falls back to actionLabel.
                var skill = actionSkill != null ? actionSkill(actionId) : (null, null);
                if (skill.icon != null)
                {
                    var icon = new VisualElement { name = "key-icon-" + actionId, pickingMode = PickingMode.Ignore };
                    icon.AddToClassList("key-icon");
                    icon.style.backgroundImage = new StyleBackground(skill.icon);
                    row.Add(icon);
                }
                row.Add(Text("key-name-" + actionId, Name(actionId), "font-body", "key-name"));
                var key = model.KeyOf(actionId);
                // While capturing, the key cap shows the press-a-key prompt instead of the current
                // key's label.
                var cap = Text("key-cap-" + actionId, capturing ? Loc.T("keys.pressKey") : SkillBarModel.HotkeyLabel(key), "font-title", "key-cap");
                cap.EnableInClassList("key-cap-capturing", capturing);
                row.Add(cap);
                row.RegisterCallback<PointerDownEvent>(evt =>
                {
                    if (evt.button != 0) return;
                    KeyRowClicked?.Invoke(actionId);
                    evt.StopPropagation();
                });
                col.Add(row);
            }

            // 有待確認的交換時顯示警示列（交換／取消），否則顯示一般訊息。
            bool pending = model.HasPendingSwap;
            // A pending swap shows the bar and hides the message line; the message text is still
            // recomputed below, even while hidden.
            _warnBar.style.display = pending ? DisplayStyle.Flex : DisplayStyle.None;
            // The warning names the key and the action that holds it, adds a holder note when
            // there are several items, then appends any other actions the swap would move.
            _warnText.text = pending
                ? Loc.T("keys.msg.duplicate",
                    ("key", SkillBarModel.HotkeyLabel(model.PendingKey)),
                    ("other", Name(model.PendingOtherAction) + HolderSuffix(model, multipleItems, null)))
                  + AlsoMoves(model, multipleItems, Name)
                : "";
            _message.style.display = pending ? DisplayStyle.None : DisplayStyle.Flex;
            _message.text = MessageFor(model);
        }

        /// <summary>交換時將一併搬動的其他動作，含持有者標示；為空時 ""。</summary>
        private static string AlsoMoves(KeybindingScreenModel model, bool named, Func<string, string> NameOf)
        {
            // 排除交換的兩個主要動作本身
            var also = new List<string>();
            // If the scope is A, B and C and the pending pair is A and B, only C is listed, giving
            // a space plus the alsoMoves text; an empty remainder returns an empty string.
            foreach (var m in model.PendingScope)
                if (m != model.PendingAction && m != model.PendingOtherAction)
                    also.Add(NameOf(m) + HolderSuffix(model, named, m));
            return also.Count == 0 ? "" : " " + Loc.T("keys.msg.alsoMoves", ("list", string.Join(", ", also)));
        }

        /// <summary>
        /// Returns a bracketed holder note only when several items are shown. It checks the current
        /// tab's shared list first, then each tab's item-only list, and takes the first tab that
        /// contains the action; an action found in neither gets no note.
        /// </summary>
        private static string HolderSuffix(KeybindingScreenModel model, bool named, string other = null)
        {
            if (!named)
                return "";
            // A null argument means the pending swap's other action, which is how the warning line
            // calls it.
            other = other ?? model.PendingOtherAction;
            if (model.Tab.Shared.Contains(other))
                return " (" + Loc.T("keys.holder.both") + ")";
            foreach (var t in model.Tabs)
                if (t.ItemOnly.Contains(other))
                    return " (" + t.DisplayName + ")";
            return "";
        }

        private static string MessageFor(KeybindingScreenModel model)
        {
            // Only the default case looks at another field: it shows the capturing prompt while an
            // action waits for a key, and nothing otherwise.
            switch (model.Message)
            {
                case KeyScreenMessage.Reserved:
                    // Reserved formats the refused key through the hotkey label, while UnknownKey
                    // shows the raw refused string, or an empty one when it is null.
                    return Loc.T("keys.msg.reserved", ("key", SkillBarModel.HotkeyLabel(model.RefusedKey)));
                case KeyScreenMessage.UnknownKey:
                    return Loc.T("keys.msg.unknown", ("key", model.RefusedKey ?? ""));
                case KeyScreenMessage.Applied:
                    return Loc.T("keys.msg.applied");
                case KeyScreenMessage.Swapped:
                    return Loc.T("keys.msg.swapped");
                case KeyScreenMessage.ResetDone:
                    return Loc.T("keys.msg.reset");
                default:
                    return model.CapturingAction != null ? Loc.T("keys.msg.capturing") : "";
            }
        }

        /// <summary>
        /// Only the inline display style is toggled, and the Shown properties read that same style.
        /// </summary>
        private static void Show(VisualElement element, bool on)
        {
            element.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Every label built here has rich text off, so localized strings, names and the &lt; and
        /// &gt; glyphs render literally; it ignores picking until a caller sets Position.
        /// </summary>
        private static Label Text(string name, string text, string font, string cls)
        {
            var label = new Label(text) { name = name, pickingMode = PickingMode.Ignore };
            label.enableRichText = false;
            label.AddToClassList(font);
            label.AddToClassList(cls);
            return label;
        }

        /// <summary>
        /// The container handles the press; the title label is named name plus -label so
        /// SetTrainingMode can find it, and leave adds the esc-it-leave class.
        /// </summary>
        private static VisualElement Item(string name, string title, string sub, bool leave, Action clicked)
        {
            var item = new VisualElement { name = name, pickingMode = PickingMode.Position };
            item.AddToClassList("esc-it");
            if (leave) item.AddToClassList("esc-it-leave");
            item.Add(Text(name + "-label", title, "font-body", "esc-it-title"));
            item.Add(Text(name + "-sub", sub, "font-body", "esc-it-sub"));
            item.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Non-left presses return without stopping propagation, so they continue to
                // ancestors.
                if (evt.button != 0) return;
                clicked();
                evt.StopPropagation();
            });
            return item;
        }

        /// <summary>
        /// The row and its label ignore picking, so only the controls placed in ctl receive
        /// presses.
        /// </summary>
        private static VisualElement Row(string name, string title, out VisualElement ctl)
        {
            var row = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            row.AddToClassList("esc-row");
            row.Add(Text(name + "-label", title, "font-body", "esc-row-label"));
            ctl = new VisualElement { pickingMode = PickingMode.Ignore };
            ctl.AddToClassList("esc-ctl");
            row.Add(ctl);
            return row;
        }

        private static Label Choice(string name, string text, Action clicked)
        {
            var label = Text(name, text, "font-body", "esc-choice");
            // Text 建出的 Label 是 PickingMode.Ignore，按鈕要改回 Position 才收得到點擊
            label.pickingMode = PickingMode.Position;
            label.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0) return;
                clicked();
                evt.StopPropagation();
            });
            return label;
        }

        /// <summary>
        /// Works like Choice but uses the title font; it serves the &lt;, &gt;, - and + glyphs.
        /// </summary>
        private static Label Stepper(string name, string glyph, Action clicked)
        {
            var label = Text(name, glyph, "font-title", "esc-step");
            label.pickingMode = PickingMode.Position;
            label.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0) return;
                clicked();
                evt.StopPropagation();
            });
            return label;
        }

        /// <summary>
        /// extraClass is optional; null leaves only the base esc-btn class.
        /// </summary>
        private static Label SmallButton(string name, string text, Action clicked, string extraClass)
        {
            var label = Text(name, text, "font-body", "esc-btn");
            if (extraClass != null) label.AddToClassList(extraClass);
            label.pickingMode = PickingMode.Position;
            label.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0) return;
                clicked();
                evt.StopPropagation();
            });
            return label;
        }

        /// <summary>
        /// RootName names the root element, and DialogName is also used as the dialog panel's
        /// class.
        /// </summary>
        public const string RootName = "esc-menu";
        public const string MainName = "esc-main";
        public const string DialogName = "esc-dialog";
    }
}
