using System;
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation.DesignData;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The in-match overlay: one ESC key, no pause, all client-local (spec section 18.13).
    /// Self-assembles into the existing fallback UIDocument like the other ClosedTest overlays.
    /// </summary>
    public sealed class EscMenuController : MonoBehaviour
    {
        static readonly KeyCode[] s_keyboardKeys = BuildKeyboardKeys();

        // EnumerateKeyboardKeys only exists in the simulation assembly; filtering the enum here is the
        // same set, without duplicating the keypad walk.
        static KeyCode[] BuildKeyboardKeys()
        {
            var keys = new List<KeyCode>();
            // This list is built once per type load. Its order is the order KeyCode values are
            // enumerated, which PollCapturedKey walks.
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode))) if (LocalProfile.IsKeyboardKey(k)) keys.Add(k);
            return keys.ToArray();
        }

        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;
        [Tooltip("Assigned by the editor scene-builder script.")]
        public ClosedTestUiRoot uiRoot;
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SkillInputController skillInput;
        [Tooltip("Assigned by the editor scene-builder script.")]
        public ChatController chat;
        [Tooltip("Assigned by the editor scene-builder script.")]
        public PingController pings;

        public EscMenuView View { get; private set; }
        public EscMenuModel Model { get; } = new EscMenuModel();
        public KeybindingScreenModel KeysModel { get; private set; }
        public EscAction LastEscAction { get; private set; }
        public bool LeaveConfirmedByPlayer { get; private set; }
        [Tooltip("Frontend scene (ticket 10): the gear opens Settings only, Esc and Back just close it, there is no pause menu.")]
        public bool settingsOnly;

        List<(int w, int h)> _resolutions = new List<(int, int)>();
        bool _dirty = true;
        bool _quitIntent;
        /// <summary>Train Alone leave path. TrainingSession.Leave on runtime, the test seam swaps it.</summary>
        internal Action LeaveTraining = TrainingSession.Leave;

        void Start()
        {
            if (uiRoot == null) uiRoot = ClosedTestUiRoot.Instance;
            if (uiRoot == null || uiRoot.MenuRoot == null)
            {
                Debug.LogWarning("EscMenuController: no ClosedTestUiRoot in the scene, the ESC menu stays off.");
                enabled = false;
                return;
            }
            LocalProfile.EnsureLoaded();
            // Stored display settings are applied on startup only in a player build, and only when
            // they exist. A fresh profile keeps the window Unity opened with.
            if (LocalProfile.HadStoredSettings && !Application.isEditor) LocalProfile.ApplyDisplay();
            Build(uiRoot.MenuRoot);
            // No runner class map means the main menu, where the shared kit setting
            // comes from out-of-match design data instead.
            if (settingsOnly && (simulationRunner == null || simulationRunner.Classes == null))
                StartCoroutine(LoadOutOfMatchDesignData());
        }

        public void Build(VisualElement parent)
        {
            View = new EscMenuView();
            parent.Add(View.Root);
            View.ResumeClicked += CloseMenu;
            View.SettingsClicked += () => Show(EscScreen.Settings);
            View.KeybindingsClicked += OpenKeybindings;
            View.SetSettingsKeysEntryVisible(settingsOnly);
            View.LeaveClicked += () =>
            {
                // A solo training room leaves at once, with no confirm screen. _quitIntent is only
                // reset on the confirm path.
                if (InTrainingRoom) { LeaveConfirmedByPlayer = true; LeaveTraining(); return; }
                // The flag is reset so that an earlier Quit intent cannot make this Leave
                // confirmation quit the application.
                _quitIntent = false;
                View.SetConfirmQuit(false);
                Show(EscScreen.LeaveConfirm);
            };
            View.QuitClicked += OpenQuitConfirm;
            View.LeaveConfirmed += LeaveMatch;
            View.BackClicked += () =>
            {
                CancelCapture();
                if (settingsOnly)
                {
                    // In settings-only mode Model.Back is not used. Its Main step would land on a
                    // pause menu that does not exist in the front end.
                    if (Model.Screen == EscScreen.Keybindings) Show(EscScreen.Settings, silent: true);
                    else CloseMenu();
                    return;
                }
                Model.Back();
                // The close sound plays here and CloseMenu plays it again while the model is open.
                // After Back closes the model, IsOpen is false, so CloseMenu adds no second sound.
                if (Model.Screen == EscScreen.Closed) { UiSound.Play(UiSoundEvent.WindowClose); CloseMenu(); }
                else { UiSound.Play(UiSoundEvent.WindowClose); Show(Model.Screen, silent: true); }
            };
            View.FullscreenChosen += fs => ApplyDisplayChoice(fs, LocalProfile.Settings.width, LocalProfile.Settings.height);
            View.ResolutionStepped += StepResolution;
            View.ZoomStepped += StepZoom;
            View.VolumeChanged += SetVolume;
            // UI sounds setting: immediate, no Confirm.
            View.MuteInBackgroundChosen += choice =>
            {
                LocalProfile.Settings.muteInBackground = choice;
                LocalProfile.SaveSettings();
                UiSound.ApplyListener();
                _dirty = true;
            };
            View.TeamRimsChosen += SetTeamRims;
            View.ClassTabClicked += SelectKeysClass;
            View.ItemTabClicked += SelectKeysTab;
            View.KeyRowClicked += BeginRowCapture;
            View.SwapConfirmed += () => { KeysModel?.ConfirmSwap(); _dirty = true; };
            View.SwapCancelled += () => { KeysModel?.CancelSwap(); _dirty = true; };
            View.ResetClicked += () => { KeysModel?.ResetClass(); LocalProfile.SetInputCapture(false); _dirty = true; };
            View.ShowScreen(EscScreen.Closed);
            // Training room detection tracks the practice world's lifetime (Start fires
            // once at scene load, but the match scene waits for its context, so a rematch into a
            // fresh room would otherwise miss it). Unsubscribed in OnDestroy.
            if (simulationRunner != null)
            {
                simulationRunner.PracticeWorldReady += BindTraining;
                // The ready event may have fired before this subscription, so the current state is
                // checked once here too.
                if (simulationRunner.IsReady && simulationRunner.IsPracticeWorld) BindTraining();
            }
            // simulationRunner null is the test seam: the view is built, the Esc dispatch dead.
        }

        public bool InTrainingRoom { get; private set; }

        void BindTraining()
        {
            // A hosted private room uses the same practice simulation, but leaving it is a
            // disconnect, not the solo training exit.
            SetTraining(simulationRunner != null && simulationRunner.IsPracticeWorld
                && !simulationRunner.IsNetworked);
        }

        internal void SetTraining(bool on)
        {
            InTrainingRoom = on;
            View?.SetTrainingMode(on);
        }

        /// <summary>True while the settings or keybinds dialog is open: the scroll-zoom gate and any
        /// shared input guard read this to see the mouse wheel is being handled by a dialog. The
        /// scoreboard is deliberately not a blocker: it is read-only and holdable in
        /// the strategy phase.</summary>
        public static bool BlockingDialogOpen { get; private set; }

        /// <summary>Test seam.</summary>
        public static void ResetBlockingForTests() => BlockingDialogOpen = false;

        void SyncBlocking()
        {
            // LeaveConfirm also counts as blocking, so the wheel is not routed to zoom while any
            // dialog in the stack is up. Main does not block.
            BlockingDialogOpen = Model.Screen == EscScreen.Settings
                || Model.Screen == EscScreen.Keybindings
                || Model.Screen == EscScreen.LeaveConfirm;
        }

        void OnDestroy()
        {
            if (simulationRunner != null) simulationRunner.PracticeWorldReady -= BindTraining;
            // Capture state lives in LocalProfile, not in this object, so it is cleared here or it
            // would outlive the menu.
            LocalProfile.SetInputCapture(false); // never leak while unfocused
            BlockingDialogOpen = false;          // a destroyed dialog must not keep the wheel routed away
        }

        public void OpenMenu() => OpenMenu(false);
        void OpenMenu(bool silent)
        {
            if (View == null) return;
            if (!silent) UiSound.Play(UiSoundEvent.WindowOpen);
            Model.Open();
            SyncBlocking();
            View.ShowScreen(EscScreen.Main);
        }

        public void CloseMenu()
        {
            // The close sound plays only when the menu was open, so CloseMenu can be called
            // repeatedly without making noise.
            if (Model.IsOpen) UiSound.Play(UiSoundEvent.WindowClose);
            CancelCapture();
            Model.Close();
            SyncBlocking();
            View?.ShowScreen(EscScreen.Closed);
        }

        /// <summary>Back forward-steps are the overlay's own motion, no sound;
        /// only open and close sound.</summary>
        void Show(EscScreen screen, bool silent = false)
        {
            // Main and Closed never sound through Show. Their sounds come from OpenMenu and
            // CloseMenu.
            if (!silent && screen != EscScreen.Closed && screen != EscScreen.Main)
                UiSound.Play(UiSoundEvent.WindowOpen);
            CancelCapture();
            Model.Show(screen);
            SyncBlocking();
            // The resolution list is read again each time Settings opens, so a monitor change
            // takes effect.
            if (screen == EscScreen.Settings) RefreshResolutions();
            View.ShowScreen(Model.Screen);
            _dirty = true;
        }

        /// <summary>Team-colour filter toggle, routed through the KitVisualDescriptor.FindRim seam's
        /// VfxTeamColorPalette consumer. Effect rims only, class-kit colours are never
        /// swapped.</summary>
        public void SetTeamRims(bool on)
        {
            LocalProfile.Settings.teamColourRims = on;
            VfxTeamColorPalette.EffectRimsOn = on;
            LocalProfile.SaveSettings();
            _dirty = true;
        }

        public void OpenSettings()
        {
            // The menu is opened silently first, because Show ignores requests while Closed (see
            // EscMenuModel.Show).
            if (!Model.IsOpen) OpenMenu(silent: true);
            Show(EscScreen.Settings);
        }

        /// <summary>Public so battlefield HUD clicks are routed through the one canonical openable.</summary>
        public bool IsOpen => Model.IsOpen;

        public void OpenKeybindings()
        {
            if (!Model.IsOpen) OpenMenu(silent: true);
            RebuildKeysModel();
            Show(EscScreen.Keybindings);
        }

        void RebuildKeysModel()
        {
            List<string> ids = ClassIds();
            string classId = LocalProfile.CurrentClassId;
            // A current class that is missing or unknown falls back to the first listed id, or to
            // null when there are none.
            if (classId == null || !ids.Contains(classId)) classId = ids.Count > 0 ? ids[0] : null;
            // The design data is pushed into the profile before the screen model is built, so the
            // model reads defaults that match this kit.
            LocalProfile.ApplyDesign(KitClasses, KitSkills);
            KeysModel = new KeybindingScreenModel(LocalProfile.Model, KitSkillsOf, classId,
                id => KitClasses != null && KitClasses.TryGetValue(id, out var c)
                    ? SkillKeyLayout.ForClass(c, KitSkills) : null);
            // Every change to a binding is saved right away, with no confirm step.
            KeysModel.BindingsChanged += LocalProfile.SaveKeybindings;
        }

        /// <summary>
        /// Out of match the shared kit skill keys come from design data, not a
        /// running match (the same defaults HostSession.ApplyConfig uses for keymap.json skillKeysById).
        /// </summary>
        System.Collections.IEnumerator LoadOutOfMatchDesignData()
        {
            string keymap = null, classes = null, skills = null;
            string err = null;
            yield return DesignDataService.LoadText("design/keymap.json", t => keymap = t, e => err = e);
            if (err == null) yield return DesignDataService.LoadText("design/classes.json", t => classes = t, e => err = e);
            if (err == null) yield return DesignDataService.LoadText("design/skills.json", t => skills = t, e => err = e);
            if (err != null) { Debug.LogWarning("EscMenuController: " + err); yield break; }
            try { LoadOutOfMatchDesignData(keymap, classes, skills); }
            catch (DesignDataException e)
            { Debug.LogWarning("EscMenuController: out-of-match design data failed: " + e.Message); }
        }

        /// <summary>Test seam: the out-of-match gather path without any Resources I/O.</summary>
        public void LoadOutOfMatchDesignData(string keymapJson, string classesJson, string skillsJson = null)
        {
            KeymapConfig keymap = DesignDataLoader.LoadKeymapConfig(keymapJson, "keymap.json");
            var keys = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, string> kv in keymap.SkillKeysById) keys.Add(kv);
            // heldItemSwitch is added next to the per-skill keys so that it gets a default the
            // same way the skills do.
            keys.Add(new KeyValuePair<string, string>("heldItemSwitch", keymap.HeldItemSwitchKey));
            LocalProfile.AddDefaults(keys);
            var kits = new Dictionary<string, IReadOnlyList<string>>();
            var classMap = DesignDataLoader.LoadClasses(classesJson, "classes.json");
            foreach (KeyValuePair<string, ClassDefinition> kv in classMap)
                kits[kv.Key] = kv.Value.SkillIds;
            _offlineKits = kits;
            _offlineClasses = classMap;
            // Skills are optional here. Without them KitSkills stays null for the layout and
            // ApplyDesign calls.
            if (skillsJson != null)
                _offlineSkills = DesignDataLoader.LoadSkills(skillsJson, "skills.json");
            // Data that arrives while the key screen is open rebuilds its model. Any capture is
            // cancelled first so that it does not outlive the model it belongs to.
            if (Model.IsOpen && Model.Screen == EscScreen.Keybindings) { CancelCapture(); RebuildKeysModel(); _dirty = true; }
        }
        Dictionary<string, IReadOnlyList<string>> _offlineKits;
        /// <summary>Class cards live here now, the title footer has no controller left.</summary>
        IReadOnlyDictionary<string, ClassDefinition> _offlineClasses;
        IReadOnlyDictionary<string, ClassDefinition> KitClasses => simulationRunner != null && simulationRunner.Classes != null
            ? simulationRunner.Classes : _offlineClasses;
        IReadOnlyDictionary<string, SkillDefinition> _offlineSkills;
        IReadOnlyDictionary<string, SkillDefinition> KitSkills => simulationRunner != null && simulationRunner.Skills != null
            ? simulationRunner.Skills : _offlineSkills;

        /// <summary>Battlefield slot face: icon + full name, null for the fixed row.</summary>
        public (Sprite Icon, string Name) SlotSkill(string actionId)
        {
            if (KeysModel == null || SkillKeyLayout.IsGeneral(actionId))
                return (null, null);
            // General rows return no icon or name; only skill rows get a battlefield face.
            return (SkillIconCatalog.Load(KeysModel.ClassId, actionId), Loc.TDyn("skill." + actionId + ".short"));
        }

        IReadOnlyList<string> KitSkillsOf(string classId)
        {
            if (simulationRunner != null && simulationRunner.Classes != null && simulationRunner.Classes.TryGetValue(classId, out ClassDefinition def))
                // Stage contract: stage-2 ids stay off the key screen.
                return SkillStages.LogicalKit(def.SkillIds, simulationRunner.Skills);
            return _offlineKits != null && _offlineKits.TryGetValue(classId, out var list) ? list : Array.Empty<string>();
        }

        List<string> ClassIds()
        {
            var ids = new List<string>();
            var runnerIds = simulationRunner != null ? simulationRunner.Classes : null;
            if (runnerIds != null)
            {
                // Known classes come first in canonical order, then any others in dictionary
                // order. The Contains check keeps each id to one entry.
                foreach (string canonical in CanonicalClassOrder) if (runnerIds.ContainsKey(canonical)) ids.Add(canonical);
                foreach (string id in runnerIds.Keys) if (!ids.Contains(id)) ids.Add(id);
            }
            if (runnerIds == null && _offlineKits != null)
            {
                foreach (string canonical in CanonicalClassOrder) if (_offlineKits.ContainsKey(canonical)) ids.Add(canonical);
                foreach (string id in _offlineKits.Keys) if (!ids.Contains(id)) ids.Add(id);
            }
            // With no class data at all, the profile's current class is the only tab, so the
            // screen always has a class when one is known.
            if (ids.Count == 0 && LocalProfile.CurrentClassId != null) ids.Add(LocalProfile.CurrentClassId);
            return ids;
        }

        // One canonical order (shared with KeybindingScreen).
        static readonly string[] CanonicalClassOrder = { "Warlock", "Arcanist", "Cantor", "Templar", "Ascetic" };

        /// <summary>Close and the HUD button never leak capture (mirrors KeyCaptureOverlay's unfocus hygiene).</summary>
        void CancelCapture()
        {
            // userCancel is false because this cancel comes from navigation, not from the player.
            if (KeysModel != null && KeysModel.CapturingAction != null) KeysModel.CancelCapture(reservedEsc: false);
            LocalProfile.SetInputCapture(false);
        }

        public void MarkDirty() => _dirty = true;

        public void OpenQuitConfirm()
        {
            _quitIntent = true;
            View.SetConfirmQuit(true);
            Show(EscScreen.LeaveConfirm);
        }

        private void LeaveMatch()
        {
            LeaveConfirmedByPlayer = true;
            // A hosted match leaves as a real disconnect, then the session is gone.
            if (FrontendSession.InHostedMatch)
            {
                FrontendSession.Transport?.LeaveMatch();
                // End runs before ReturnNotice is set, so the notice is written after the session
                // has ended and is there for the front end to show.
                FrontendSession.End();
                FrontendSession.ReturnNotice = simulationRunner != null && simulationRunner.IsSpectatorViewer
                    ? Loc.T("title.leftMatchSpectator") : Loc.T("title.leftMatch");
                FrontendSession.ReturnNoticeIsError = false;
            }
            // Quitting runs after the hosted disconnect above, so a hosted player still leaves the
            // match before the application exits.
            if (_quitIntent) { AppQuit.Now(); return; }
            // Scene split: leaving a match is not an exit, the player returns to the
            // Frontend.
            LaunchRouting.ReturnedToFrontend = true;
            UnityEngine.SceneManagement.SceneManager.LoadScene("Assets/Scenes/Frontend.unity");
        }

        void RefreshResolutions()
        {
            var list = new List<(int, int)>();
            foreach (Resolution r in Screen.resolutions) list.Add((r.width, r.height));
            _resolutions = DisplayOptions.DedupeResolutions(list);
        }

        /// <summary>
        /// The applied choice is what gets saved: the settings are written right after
        /// LocalProfile.ApplyDisplay has applied them.
        /// </summary>
        public void ApplyDisplayChoice(bool fullscreen, int width, int height)
        {
            SettingsFile s = LocalProfile.Settings;
            s.fullscreen = fullscreen;
            // A width or height of zero or less keeps the stored size, so a fullscreen toggle does
            // not change the resolution.
            if (width > 0 && height > 0) { s.width = width; s.height = height; }
            LocalProfile.ApplyDisplay();
            LocalProfile.SaveSettings();
            _dirty = true;
        }

        void StepResolution(int direction)
        {
            // The list is refreshed once on empty. If it is still empty there is nothing to step
            // through and the call does nothing.
            if (_resolutions.Count == 0) RefreshResolutions();
            if (_resolutions.Count == 0) return;
            SettingsFile s = LocalProfile.Settings;
            // A stored size of zero falls back to the live screen size when finding the current
            // index.
            int current = DisplayStepper.IndexOfResolution(_resolutions, s.width > 0 ? s.width : Screen.width, s.height > 0 ? s.height : Screen.height);
            int next = DisplayStepper.StepIndex(current, _resolutions.Count, direction);
            ApplyDisplayChoice(s.fullscreen, _resolutions[next].w, _resolutions[next].h);
        }

        public void SetVolume(AudioBus bus, float volume)
        {
            SettingsFile s = LocalProfile.Settings;
            volume = AudioMix.Clamp01(volume);
            switch (bus)
            {
                case AudioBus.Master: s.volumeMaster = volume; break;
                case AudioBus.Sfx: s.volumeSfx = volume; break;
                // Any bus that is not listed writes the UI volume.
                case AudioBus.Ui: default: s.volumeUi = volume; break;
            }
            LocalProfile.SaveSettings();
            // Audible feedback on Master and UI volume changes, throttled.
            if (bus != AudioBus.Sfx && Time.unscaledTime - _lastVolumeTick > 0.15f)
            {
                _lastVolumeTick = Time.unscaledTime;
                UiSound.Play(UiSoundEvent.Click);
            }
            _dirty = true;
        }

        void StepZoom(int direction)
        {
            SettingsFile s = LocalProfile.Settings;
            s.zoomSensitivity = DisplayStepper.StepZoom(s.zoomSensitivity, direction);
            LocalProfile.SaveSettings();
            _dirty = true;
        }

        void Update()
        {
            if (View == null) return;
            if (Input.GetKeyDown(KeyCode.Escape))
                HandleEsc();
            PollCapturedKey();
            if (_dirty) Redraw();
        }

        /// <summary>Test seam: Update's gate decisions for one Escape press.</summary>
        public void HandleEsc()
        {
            // The match report modal also uses Escape. The frame check also swallows the press
            // that closed it this frame, so that one press does not open the pause menu as well.
            if (MatchReportModal.IsOpen
                || MatchReportModal.ClosedFrame == Time.frameCount) return;
            if (settingsOnly)
            {
                if (Model.IsOpen)
                {
                    // The settings-only path handles capture the same way: Escape cancels the
                    // capture first and leaves the dialog open.
                    if (KeysModel != null && KeysModel.CapturingAction != null)
                    { KeysModel.CancelCapture(reservedEsc: true); LocalProfile.SetInputCapture(false); _dirty = true; return; }
                    // In the front end, Keybindings is reached from Settings, so Escape steps back
                    // there silently instead of closing.
                    if (Model.Screen == EscScreen.Keybindings) { Show(EscScreen.Settings, silent: true); return; }
                    CloseMenu();
                }
                return;
            }
            // The purchase modal owns ESC while open, the cancel card stays visible behind it:
            // neither opens the pause menu on top of it.
            if (PrepUiController.EscCaptured) { return; }
            // Each "this frame" flag catches an Escape that the other controller already used
            // earlier in the same frame. Without it, that press would fall through to OpenMenu.
            bool skillArmed = skillInput != null && (skillInput.ArmedSkillId != null || skillInput.EscCancelFrame == Time.frameCount);
            bool chatOpen = chat != null && (chat.IsTyping || chat.ClosedInputThisFrame);
            bool pinging = pings != null && (pings.GestureActive || pings.EscEndedGestureThisFrame);
            // Resolve gets IsOpen as its last input, so with nothing else claiming Escape the same
            // key opens a closed menu and closes an open one.
            LastEscAction = EscPriority.Resolve(skillArmed, chatOpen, pinging, Model.IsOpen);
            switch (LastEscAction)
            {
                case EscAction.OpenMenu:
                    OpenMenu();
                    break;
                case EscAction.CloseOverlay:
                    // Rebinding capture is not a blocking dialog to Esc: one cancel
                    // here, the shell stays open on its keybindings view.
                    if (KeysModel != null && KeysModel.CapturingAction != null)
                    { KeysModel.CancelCapture(reservedEsc: true); LocalProfile.SetInputCapture(false); _dirty = true; break; }
                    CloseMenu();
                    break;
                // CancelSkillArm already ran in Resolve, ChatController already closed its own
                // input; PingController runs after this controller in execution order,
                // so it decides for itself whether Escape still has a
                // gesture to end. Nothing further here.
                case EscAction.None:
                    break;
            }
        }

        public void SelectKeysClass(string classId)
        {
            KeysModel?.SelectClass(classId);
            LocalProfile.SetInputCapture(false);
            _dirty = true;
        }

        public void SelectKeysTab(int index)
        {
            KeysModel?.SelectTab(index);
            LocalProfile.SetInputCapture(false);
            _dirty = true;
        }

        public void BeginRowCapture(string actionId)
        {
            KeysModel?.BeginCapture(actionId);
            LocalProfile.SetInputCapture(KeysModel != null && KeysModel.CapturingAction != null);
            _dirty = true;
        }

        /// <summary>Test seam: the capture path mirrored off the Input class.</summary>
        public void ApplyCapturedKey(string keyName)
        {
            if (KeysModel == null) return;
            KeysModel.OnKeyPressed(keyName);
            LocalProfile.SetInputCapture(KeysModel.CapturingAction != null);
            _dirty = true;
        }

        void PollCapturedKey()
        {
            if (KeysModel == null || KeysModel.CapturingAction == null) return;
            // Only the keybinds dialog listens; Escape is left to HandleEsc.
            if (Model.Screen != EscScreen.Keybindings) return;
            foreach (KeyCode k in s_keyboardKeys)
                if (k != KeyCode.Escape && Input.GetKeyDown(k)) { ApplyCapturedKey(k.ToString()); return; }
        }

        void Redraw()
        {
            // The flag is cleared before binding, so a MarkDirty raised while binding causes
            // another redraw on the next frame.
            _dirty = false;
            SettingsFile s = LocalProfile.Settings;
            // A zero stored size again means "use the live screen", the same as when stepping.
            if (_resolutions.Count == 0) RefreshResolutions();
            int curW = s.width > 0 ? s.width : Screen.width;
            int curH = s.height > 0 ? s.height : Screen.height;
            View.BindSettings(s.fullscreen, curW, curH, _resolutions.Count > 0, s.zoomSensitivity);
            View.BindAudio(s.volumeMaster, s.volumeSfx, s.volumeUi, s.muteInBackground);
            View.BindTeamRims(s.teamColourRims);
            if (KeysModel != null) View.BindKeys(KeysModel, ClassIds(), ActionLabel, SlotSkill);
        }

        /// <summary>Stable semantic names. A battlefield cast shows the abilities'
        /// short in-world names.</summary>
        public static string ActionLabel(string actionId) => actionId switch
        {
            "potion.hp" => Loc.T("keys.action.potion.hp"),
            "potion.sp" => Loc.T("keys.action.potion.sp"),
            "heldItemSwitch" => Loc.T("keys.action.heldItemSwitch"),
            "ping" => Loc.T("keys.action.ping"),
            "scoreboard" => Loc.T("keys.action.scoreboard"),
            _ => Loc.TDyn("skill." + actionId + ".short"),
        };

        /// <summary>
        /// It starts at -1 so that the first volume change always gets its click.
        /// </summary>
        float _lastVolumeTick = -1f;
    }

    public sealed class EscMenuModel
    {
        public EscScreen Screen { get; private set; } = EscScreen.Closed;
        public bool IsOpen => Screen != EscScreen.Closed;

        public void Open() => Screen = EscScreen.Main;
        public void Close() => Screen = EscScreen.Closed;

        /// <summary>Used by the nested sub-screens. Closed only comes from Close, so the ESC menu
        /// stays uninteractable while a screen between the two is showing.</summary>
        public void Show(EscScreen screen) { if (Screen != EscScreen.Closed) Screen = screen; }

        /// <summary>
        /// Back from any sub-screen lands on Main, and Back from Main closes. Sub-screens never
        /// stack, so Keybindings to Back gives Main, not Settings.
        /// </summary>
        public void Back() { if (Screen != EscScreen.Closed) Screen = Screen == EscScreen.Main ? EscScreen.Closed : EscScreen.Main; }
    }
}
