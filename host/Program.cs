// The Unity player's part for the game client (Unity itself can't be had here), and no more: the
// player's paths and command line, the scenes handed to the client's SceneBuilder, the first scene
// and the player loop until Quit, with typed input between frames.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Zalrotro.Presentation.Runtime;

namespace Zalrotro.Host
{
    /// <summary>
    /// <c>dotnet run --project host -- [host flags] [the game's flags]</c>. Host flags:
    /// <c>-dataPath &lt;dir&gt;</c> (persistent data; default ~/.config/unity3d/Zalrotro/Zalrotro),
    /// <c>-hostScript &lt;file&gt;</c> (typed input from a file instead of standard input),
    /// <c>-hostScene &lt;scene path&gt;</c> (start in another scene, as opening it in the editor; by default the
    /// frontend, or the tool scene of <c>-skillPreviewExport</c> / <c>-animFramesBase</c>),
    /// <c>-logFile &lt;file&gt;</c> (the player log, as Unity's flag; default the console).
    /// The game sees the whole command line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            TextWriter console = Console.Out;
            string logFile = Arg(args, "-logFile");
            if (logFile != null && logFile != "-")
            {
                var log = new StreamWriter(logFile, append: false) { AutoFlush = true };
                Console.SetOut(log);
                Console.SetError(log);
            }

            string client = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .First(a => a.Key == "ClientFolder").Value;
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            StandInPlayer.CommandLineArgs = args;
            StandInPlayer.PersistentDataPath = Arg(args, "-dataPath")
                ?? Path.Combine(home, ".config", "unity3d", StandInPlayer.CompanyName, StandInPlayer.ProductName);
            StandInPlayer.StreamingAssetsPath = Path.Combine(client, "StreamingAssets");
            StandInPlayer.ResourcesRoot = Path.Combine(client, "Resources");
            StandInPlayer.BatchMode = args.Contains("-batchmode");
            Directory.CreateDirectory(StandInPlayer.PersistentDataPath);

            StandInPlayer.SceneBuilder = SceneBuilder.Build;
            StandInPlayer.BuildScenes.AddRange(SceneBuilder.ScenePaths);

            string script = Arg(args, "-hostScript");
            TypedInput input = script != null ? TypedInput.FromFile(script, console) : TypedInput.FromStandardInput(console);

            // A tool build's first scene: the skill preview export runs in the Skill Lab, the
            // frame clip test (-animFramesBase) in its own scene.
            string firstScene = Arg(args, "-hostScene")
                ?? (args.Contains(Presentation.Runtime.SkillLab.SkillPreviewExporter.FlagExport) ? ArenaSelection.SkillLabScenePath
                    : args.Contains("-animFramesBase") ? SceneBuilder.FrameClipTestScenePath : null);
            StandInPlayer.Boot(firstScene);
            while (!StandInPlayer.QuitRequested)
            {
                StandInPlayer.RunFrames(1);
                input.AfterFrame();
            }
            return StandInPlayer.ExitCode;
        }

        /// <summary>The value after a flag, or null.</summary>
        private static string Arg(string[] args, string flag)
        {
            int i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
    }
}
