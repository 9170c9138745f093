// The front end scene as the client builds it (SceneBuilder), run by the engine stand-in's player
// loop: ClosedTestUiRoot wakes, FrontendController and EscMenuController start and build their
// views, the settings menu's design-data coroutine runs, a click on the title's gear reaches the
// settings menu and Escape, read in its Update, closes it again.
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Zalrotro.Presentation.Runtime;
using Object = UnityEngine.Object;

namespace Zalrotro.Tests.Client
{
    [Collection(ClientCollection.Name)]
    public sealed class FrontendSceneTests
    {
        private readonly ClientPlayer _player;

        public FrontendSceneTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        [Fact]
        public void FrontendScene_WakesStartsAndUpdates_AndTheGearOpensSettings()
        {
            // The scene's roots wake as the scene is built; Start comes with the frame.
            bool awokeBeforeStart = false;
            void OnLoaded(Scene scene, LoadSceneMode mode) =>
                awokeBeforeStart = ClosedTestUiRoot.Instance != null && ClosedTestUiRoot.Instance.MenuRoot != null
                    && Object.FindAnyObjectByType<FrontendController>().Title == null;
            SceneManager.sceneLoaded += OnLoaded;
            try { _player.Load(LaunchRouting.FrontendScenePath); }
            finally { SceneManager.sceneLoaded -= OnLoaded; }

            Assert.True(awokeBeforeStart);
            Assert.NotNull(Object.FindAnyObjectByType<FrontendController>().Title);
            EscMenuController settings = Object.FindAnyObjectByType<EscMenuController>();
            StandInPlayer.RunFrames(2);

            Assert.True(UiStandInInput.ClickByNameOrText("title-gear"));
            Assert.Equal(EscScreen.Settings, settings.View.Screen);
            // The keys page lists the classes the coroutine read from design/classes.json.
            Assert.True(UiStandInInput.ClickByNameOrText("settings-keys-open"));
            StandInPlayer.RunFrames(1);
            Assert.NotNull(UiStandInInput.FindByNameOrText("keys-tab-Warlock"));

            StandInPlayer.KeyPress(KeyCode.Escape);
            StandInPlayer.RunFrames(2);
            Assert.Equal(EscScreen.Settings, settings.View.Screen);
            StandInPlayer.KeyPress(KeyCode.Escape);
            StandInPlayer.RunFrames(2);
            Assert.False(settings.IsOpen);
            Assert.Empty(_player.Errors);
        }
    }
}
