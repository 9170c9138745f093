// -perfDump and -memDump from the arena scene, side by side on the same real-time clock (both wait
// in real seconds): the perf dump writes its practice stages and quits, the mem dump writes its
// practice stage once the runner is ready and settled.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Tests.Client;

namespace Zalrotro.Tests.Tools
{
    [Collection(ClientCollection.Name)]
    public sealed class DumpTests
    {
        private readonly ClientPlayer _player;

        public DumpTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        [Fact]
        public void PerfDumpAndMemDump_WriteTheirPracticeStages()
        {
            string root = Path.Combine(Path.GetTempPath(), "zalrotro-dumps-" + Guid.NewGuid().ToString("N"));
            string perf = Path.Combine(root, "perf"), mem = Path.Combine(root, "mem");
            string arena = ArenaSelection.Current.ToString();
            try
            {
                using var tool = new ToolLaunch("-perfDump", perf, "-perfDumpSeconds", "0.5", "-memDump", mem);
                _player.Load(ArenaSelection.ScenePath(ArenaSelection.Current));
                ToolLaunch.RunLoadMethods(typeof(PerfDump), RuntimeInitializeLoadType.AfterSceneLoad);
                ToolLaunch.RunLoadMethods(typeof(MemDump), RuntimeInitializeLoadType.AfterSceneLoad);

                // The perf dump quits after its practice stage (3 s, the load, 0.5 s).
                Assert.True(tool.RunUntilQuit(100000));
                string[] frames = File.ReadAllLines(Path.Combine(perf, "frames-practice-" + arena + ".tsv"));
                Assert.StartsWith("t\tdt_ms", frames[0]);
                Assert.True(frames.Length > 1);
                Assert.True(File.Exists(Path.Combine(perf, "frames-practice-load-" + arena + ".tsv")));

                // The mem dump's first stage: 3 s, the load, 12 s settle.
                string totals = Path.Combine(mem, "totals.tsv");
                Assert.True(StandInPlayer.RunUntil(() => File.Exists(totals), 100000));
                Assert.StartsWith("stage=practice-" + arena, File.ReadAllText(totals));
                Assert.True(File.ReadLines(Path.Combine(mem, "practice-" + arena + ".types.tsv")).Skip(1).Any());
                Assert.Empty(_player.Errors);
            }
            finally
            {
                // The mem dump heads back to the title right after its dump.
                LaunchRouting.ReturnedToFrontend = false;
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }
    }
}
