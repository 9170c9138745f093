using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The player's local profile: this install's settings and the key bindings, builds and
    /// class bodies, kept as JSON documents in the profile folder. While an account is bound
    /// (SettingsSync), the bindings, builds and class bodies come from that account's folder
    /// instead, and every save of them raises <see cref="SyncedChanged"/> so the cloud copy
    /// follows. Loaded on first use, and again when the profile folder changes.
    /// </summary>
    public static class LocalProfile
    {
        /// <summary>The folder the loaded profile came from.</summary>
        private static string s_loadedFrom;

        private static KeybindingModel s_model;

        /// <summary>The install's own documents (settings.json lives only here).</summary>
        public static LocalProfileStore Store { get; private set; }

        /// <summary>The bound account's documents, or null while no account is bound.</summary>
        public static LocalProfileStore AccountStore { get; private set; }

        /// <summary>Where bindings and builds are read and written now.</summary>
        public static LocalProfileStore ProfileStore => AccountStore ?? Store;

        /// <summary>Null until <see cref="EnsureLoaded"/> ran.</summary>
        public static SettingsFile Settings { get; private set; }

        /// <summary>The class bodies settings.json holds, whichever account is bound.</summary>
        public static List<ClassSexPick> InstallClassSex { get; private set; }

        /// <summary>False on a fresh profile, whose settings are only the defaults.</summary>
        public static bool HadStoredSettings { get; private set; }

        /// <summary>The class the local player plays (or the key screen shows); null before any.</summary>
        public static string CurrentClassId { get; set; }

        /// <summary>True while the key screen waits for a key, so gameplay input stays quiet.</summary>
        public static bool InputCaptureActive { get; private set; }

        public static float ZoomSensitivity => Settings != null ? Settings.zoomSensitivity : 1f;

        /// <summary>A synced document (bindings, builds, class bodies) of the bound account was saved.</summary>
        public static event Action SyncedChanged;

        /// <summary>The one binding model; its defaults outlive a reload, its overrides follow the store.</summary>
        public static KeybindingModel Model
        {
            get
            {
                EnsureLoaded();
                return s_model;
            }
        }

        public static string ProfileDirectory() => Path.Combine(Application.persistentDataPath, "profile");

        public static void EnsureLoaded()
        {
            string directory = ProfileDirectory();
            if (Store != null && s_loadedFrom == directory) return;
            if (s_model == null) s_model = new KeybindingModel(null, IsKnownKey);
            Store = new LocalProfileStore(directory);
            AccountStore = null;
            SettingsFile stored = Store.LoadSettings();
            HadStoredSettings = stored != null;
            Settings = stored ?? new SettingsFile();
            InstallClassSex = Settings.classSex;
            s_model.LoadOverrides(Store.LoadKeybindings());
            VfxTeamColorPalette.EffectRimsOn = Settings.teamColourRims;
            s_loadedFrom = directory;
        }

        public static void SaveSettings()
        {
            EnsureLoaded();
            if (AccountStore == null)
            {
                Store.SaveSettings(Settings);
                return;
            }
            // The account's class bodies go to its own folder; settings.json keeps the install's.
            AccountStore.SaveClassSex(Settings.classSex);
            List<ClassSexPick> accountPicks = Settings.classSex;
            Settings.classSex = InstallClassSex;
            try { Store.SaveSettings(Settings); }
            finally { Settings.classSex = accountPicks; }
            SyncedChanged?.Invoke();
        }

        public static void SaveKeybindings()
        {
            EnsureLoaded();
            ProfileStore.SaveKeybindings(s_model.ToFile());
            if (AccountStore != null) SyncedChanged?.Invoke();
        }

        public static void SaveBuilds(BuildsFile builds)
        {
            EnsureLoaded();
            ProfileStore.SaveBuilds(builds);
            if (AccountStore != null) SyncedChanged?.Invoke();
        }

        /// <summary>
        /// Switches bindings, builds and class bodies to the account's folder. False for an id
        /// that cannot name a folder.
        /// </summary>
        public static bool BindAccount(string publicId)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(publicId) || publicId == "." || publicId == ".."
                || publicId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            AccountStore = new LocalProfileStore(Path.Combine(Store.Directory, "accounts", publicId));
            ReloadAccountFiles();
            return true;
        }

        /// <summary>Back to the install's own bindings and class bodies.</summary>
        public static void UnbindAccount()
        {
            if (AccountStore == null) return;
            AccountStore = null;
            s_model.LoadOverrides(Store.LoadKeybindings());
            Settings.classSex = InstallClassSex;
        }

        /// <summary>Re-reads the bound account's documents after they were written behind the profile's back.</summary>
        public static void ReloadAccountFiles()
        {
            if (AccountStore == null) return;
            s_model.LoadOverrides(AccountStore.LoadKeybindings());
            Settings.classSex = AccountStore.LoadClassSex();
        }

        public static void AddDefaults(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            Model.AddDefaults(pairs);
        }

        /// <summary>Feeds the class kits to the model; a binding migrated on the way is saved at once.</summary>
        public static void ApplyDesign(IReadOnlyDictionary<string, ClassDefinition> classes,
            IReadOnlyDictionary<string, SkillDefinition> skills)
        {
            if (Model.ApplyDesign(classes, skills)) SaveKeybindings();
        }

        /// <summary>The key bound to an action for a class, or <paramref name="fallback"/> when none parses.</summary>
        public static KeyCode KeyFor(string classId, string actionId, KeyCode fallback)
        {
            string name = Model.Effective(classId, actionId);
            return name != null && Enum.TryParse(name, false, out KeyCode key) ? key : fallback;
        }

        /// <summary>The local player's class: the roster's, the offline pick, or the held item's class.</summary>
        public static string ClassIdOf(SimulationRunner runner)
        {
            if (runner == null || !runner.IsReady) return CurrentClassId;
            EntityId local = runner.LocalEntityId;
            string heldItemId = runner.TryGetEntitySnapshot(local, out EntitySnapshot snapshot) ? snapshot.CurrentHeldItemId : null;
            return KeyposeClassResolver.Resolve(local, true, runner.Roster, runner.OfflineClassId, runner.Classes, heldItemId);
        }

        public static void SetInputCapture(bool on)
        {
            InputCaptureActive = on;
        }

        /// <summary>Keys a binding may use: the keyboard, not mouse buttons or joysticks.</summary>
        public static bool IsKeyboardKey(KeyCode key) => key > KeyCode.None && key < KeyCode.Mouse0;

        private static bool IsKnownKey(string name)
        {
            return !string.IsNullOrEmpty(name) && Enum.TryParse(name, false, out KeyCode key)
                && key.ToString() == name && IsKeyboardKey(key);
        }

        /// <summary>Applies the stored window mode and size; a zero size keeps the current one.</summary>
        public static void ApplyDisplay()
        {
            EnsureLoaded();
            if (Settings.width > 0 && Settings.height > 0)
            {
                Screen.SetResolution(Settings.width, Settings.height,
                    Settings.fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
            }
            else
            {
                Screen.fullScreen = Settings.fullscreen;
            }
        }
    }
}
