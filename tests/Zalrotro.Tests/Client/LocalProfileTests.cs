// The client's shared pieces: the local profile (settings and key bindings kept as JSON documents
// in Application.persistentDataPath) and the string table the views read (Localization/en.json).
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using Zalrotro.Presentation.Runtime;

namespace Zalrotro.Tests.Client
{
    /// <summary>
    /// Every test class in the client collection shares one ClientPlayer, and Reset points
    /// Application.persistentDataPath at a fresh folder, so each test starts with no stored
    /// settings or keybinding documents.
    /// </summary>
    [Collection(ClientCollection.Name)]
    public sealed class LocalProfileTests
    {
        private readonly ClientPlayer _player;

        public LocalProfileTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        [Fact]
        public void SavedSettingAndKeyBinding_AreReadBackAfterARestart()
        {
            LocalProfile.EnsureLoaded();
            LocalProfile.Settings.zoomSensitivity = 1.5f;
            LocalProfile.SaveSettings();
            string[] actions = { KeybindingModel.PotionHp, KeybindingModel.PotionSp };
            // F5 has to be applied directly for Warlock's HP potion. An outcome that refuses the
            // key or asks for a swap fails here.
            Assert.Equal(RebindOutcome.Applied, LocalProfile.Model.TryRebind("Warlock", KeybindingModel.PotionHp, "F5", actions).Outcome);
            LocalProfile.SaveKeybindings();
            // Remember the folder the documents were saved into, so the test can return to it
            // after visiting a fresh one.
            string saved = StandInPlayer.PersistentDataPath;

            // Another profile folder loads its own (default) documents; back on the first, the saved ones.
            _player.NewProfileFolder();
            LocalProfile.EnsureLoaded();
            // In the new folder EnsureLoaded gives defaults: zoom sensitivity 1 and the default
            // HP-potion key. This shows the saved values came from the first folder's files.
            Assert.Equal(1f, LocalProfile.ZoomSensitivity);
            Assert.Equal(KeybindingModel.DefaultPotionHpKey, LocalProfile.Model.Effective("Warlock", KeybindingModel.PotionHp));
            StandInPlayer.PersistentDataPath = saved;
            LocalProfile.EnsureLoaded();

            Assert.True(LocalProfile.HadStoredSettings);
            Assert.Equal(1.5f, LocalProfile.ZoomSensitivity);
            Assert.Equal("F5", LocalProfile.Model.Effective("Warlock", KeybindingModel.PotionHp));
        }

        [Fact]
        public void ConfirmedSwap_GivesAnUnboundActionTheTakenKey()
        {
            var bindings = new KeybindingModel(null);
            var screen = new KeybindingScreenModel(bindings, null, "Warlock");
            // Capture for HeldItemSwitch, press the key Scoreboard holds by default, then confirm.
            // The key moves to HeldItemSwitch and Scoreboard is left with no key (null).
            screen.BeginCapture(KeybindingModel.HeldItemSwitch);
            screen.OnKeyPressed(KeybindingModel.DefaultScoreboardKey);
            screen.ConfirmSwap();

            Assert.Equal(KeybindingModel.DefaultScoreboardKey, bindings.Effective("Warlock", KeybindingModel.HeldItemSwitch));
            Assert.Null(bindings.Effective("Warlock", KeybindingModel.Scoreboard));
        }

        [Fact]
        public void TitleView_ShowsEnJsonTextForItsKeys()
        {
            string json = Resources.Load<TextAsset>("Localization/en").text;
            Loc.LoadFromJson(json);
            Dictionary<string, string> en = JsonSerializer.Deserialize<Dictionary<string, string>>(json);

            var title = new TitleView();
            // DumpText writes each button as "[button name] text", which is the shape the Contains
            // checks below match.
            string shown = UiStandInInput.DumpText(title.Root);

            Assert.Contains("[button title-connect] " + en["title.connect"], shown);
            Assert.Contains("[button title-quit] " + en["title.quit"], shown);
            Assert.Contains(en["title.welcome"], shown);
            // A key missing from en.json would show as the key itself.
            Assert.DoesNotMatch(new Regex(@"\b[a-z]+(\.[A-Za-z]+)+\b"), shown);
        }
    }
}
