// -visualSmoke from the arena scene: the controller SceneBuilder puts in the harness waits for the
// runner and the camera rig, takes the default pass (default view, 8 max-zoom and 4 min-zoom yaws),
// runs the offline Frostlock scenario against the first dummy, logs its shot count and quits; the
// Ascetic combo e shot switches the player's class and rig, then casts halo and haste on the ally.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Tests.Client;
using Zalrotro.Tests.Tools;

namespace Zalrotro.Tests.Smoke
{
    [Collection(ClientCollection.Name)]
    public sealed class VisualSmokeTests
    {
        private readonly ClientPlayer _player;

        public VisualSmokeTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        [Fact]
        public void DefaultPassAndFrostlock_WriteTheirShots_LogTheCount_AndQuit()
        {
            string dir = Path.Combine(Application.persistentDataPath, "smoke");
            List<string> log = RunSmoke(dir, "-visualSmokeFrostlock");

            string[] shots = Directory.GetFiles(dir).Select(Path.GetFileName).ToArray();
            Assert.Equal(14, shots.Length);
            Assert.Contains("smoke_maxzoom_yaw315.png", shots);
            Assert.Contains("smoke_frostlock_00_real_freeze_landed.png", shots);
            Assert.Contains(log, l => l.StartsWith("VisualSmokeController: Frostlock landed Freeze"));
            Assert.Contains($"VisualSmokeController: wrote 14 screenshot(s) to '{dir}' — quitting.", log);
            Assert.Empty(_player.Errors);
        }

        [Fact]
        public void AsceticComboE_PlaysTheAscetic_AndItsHaloLandsOnTheAlly()
        {
            string dir = Path.Combine(Application.persistentDataPath, "smoke-e");
            List<string> log = RunSmoke(dir, "-visualSmokeSkipDefault", "-visualSmokeAsceticVfx", "--shot=combo-e");

            Assert.True(File.Exists(Path.Combine(dir, "haste-1.2.png")));
            Assert.DoesNotContain(log, l => l.Contains("never") || l.Contains("rejected"));
            Assert.Empty(_player.Errors);
        }

        /// <summary>Runs -visualSmoke into <paramref name="dir"/> with the flags from the arena scene until it quits; returns the log.</summary>
        private List<string> RunSmoke(string dir, params string[] flags)
        {
            var log = new List<string>();
            void OnLog(string text, string stack, LogType type) => log.Add(text);
            Application.logMessageReceived += OnLog;
            try
            {
                using var tool = new ToolLaunch(new[] { "-visualSmoke", "-visualSmokeOutput", dir }.Concat(flags).ToArray());
                _player.Load(ArenaSelection.WardensCrossScenePath);
                // The captures wait in real time; the frames themselves are unpaced.
                Assert.True(tool.RunUntilQuit(5_000_000));
            }
            finally { Application.logMessageReceived -= OnLog; }
            return log;
        }
    }
}
