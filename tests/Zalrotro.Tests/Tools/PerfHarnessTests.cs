// -perfHarness from the arena scene: the Ice Field lands and is cast again through the window while
// the busy scenario runs, PERFHARNESS_RESULT is printed and the harness quits.
using System.Collections.Generic;
using UnityEngine;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Tests.Client;

namespace Zalrotro.Tests.Tools
{
    [Collection(ClientCollection.Name)]
    public sealed class PerfHarnessTests
    {
        private readonly ClientPlayer _player;

        public PerfHarnessTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        [Fact]
        public void PerfHarness_MeasuresTheWindow_PrintsTheResult_AndQuits()
        {
            var log = new List<string>();
            void OnLog(string text, string stack, LogType type) => log.Add(text);
            Application.logMessageReceived += OnLog;
            try
            {
                using var tool = new ToolLaunch("-perfHarness", PerfHarnessController.RigCrowdFlag, "2");
                StandInPlayer.FixedFrameDelta = 0.1f;
                _player.Load(ArenaSelection.ScenePath(ArenaSelection.Current));
                Assert.True(tool.RunUntilQuit(600));
            }
            finally
            {
                Application.logMessageReceived -= OnLog;
            }

            string result = log.Find(l => l.StartsWith("PERFHARNESS_RESULT"));
            Assert.NotNull(result);
            Assert.Contains("rigCrowd=2", result);
            // The field is cast again after each expiry, so its ticks land in the window.
            Assert.DoesNotContain("groundEffectSpawns=0", result);
            Assert.DoesNotContain("damageDealt=0", result);
            Assert.Empty(_player.Errors);
        }
    }
}
