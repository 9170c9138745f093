// -uiCapture: the capture controller SceneBuilder puts in the Frontend and arena scenes runs a
// frontend mode and an offline HUD mode, writes each one's PNGs and asks the player to quit. The
// test process carries no -uiCapture, so Start leaves the controller idle and the mode is begun
// the way Start begins it: the output folder set, the scene's routine started with the mode.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Zalrotro.Presentation.Runtime;
using Object = UnityEngine.Object;

namespace Zalrotro.Tests.Client
{
    [Collection(ClientCollection.Name)]
    public sealed class ClosedTestUiCaptureTests
    {
        private readonly ClientPlayer _player;

        public ClosedTestUiCaptureTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        [Fact]
        public void FrontendAndOfflineHudModes_WriteTheirShots_ThenQuit()
        {
            Assert.Equal(new[] { "ui01_00_title_remembered.png" },
                Capture(LaunchRouting.FrontendScenePath, "RunFrontendScene", "frontend-second"));
            Assert.Equal(new[] { "ui01_00_offline_idle.png", "ui01_01_offline_after_cast.png", "ui01_02_offline_arcanist.png" },
                Capture(ArenaSelection.WardensCrossScenePath, "RunArena", "offline"));
            Assert.Empty(_player.Errors);
        }

        private string[] Capture(string scenePath, string routine, string mode)
        {
            _player.Load(scenePath);
            ClosedTestUiCaptureController capture = Object.FindAnyObjectByType<ClosedTestUiCaptureController>();
            string dir = Path.Combine(Application.persistentDataPath, mode);
            Directory.CreateDirectory(dir);
            typeof(ClosedTestUiCaptureController).GetField("_out", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(capture, dir);
            bool quit = false;
            Func<bool> hold = () => { quit = true; return false; };
            Application.wantsToQuit += hold;
            try
            {
                capture.StartCoroutine(routine, mode);
                // The run's waits are in real time; the frames themselves are unpaced.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                Assert.True(StandInPlayer.RunUntil(() => quit || clock.Elapsed.TotalMinutes > 3, 5_000_000) && quit);
            }
            finally
            {
                Application.wantsToQuit -= hold;
            }

            string[] shots = Directory.GetFiles(dir, "*.png").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            Assert.All(shots, n => Assert.Equal(0x89, File.ReadAllBytes(Path.Combine(dir, n))[0]));
            return shots;
        }
    }
}
