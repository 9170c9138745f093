// A tool run inside the client tests: the game's own flags on the command line the client reads
// (Environment.GetCommandLineArgs), the tool's RuntimeInitializeOnLoadMethod starts run as the
// player runs them, and Application.Quit answered "not now" (Unity's wantsToQuit) so the shared
// player keeps going while the test sees where the tool quits.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Zalrotro.Tests.Tools
{
    internal sealed class ToolLaunch : IDisposable
    {
        private static readonly FieldInfo s_processArgs =
            typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic);

        private readonly object _savedArgs;
        private readonly float _savedFrameDelta = StandInPlayer.FixedFrameDelta;

        public ToolLaunch(params string[] flags)
        {
            _savedArgs = s_processArgs.GetValue(null);
            s_processArgs.SetValue(null, new[] { "Zalrotro" }.Concat(flags).ToArray());
            Application.wantsToQuit += OnWantsToQuit;
        }

        /// <summary>How many times the tool called Application.Quit.</summary>
        public int Quits { get; private set; }

        /// <summary>Runs the type's RuntimeInitializeOnLoadMethod methods of one load type, as the player's boot does.</summary>
        public static void RunLoadMethods(Type type, RuntimeInitializeLoadType when)
        {
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == when)
                {
                    m.Invoke(null, null);
                }
            }
        }

        /// <summary>Runs frames until the tool quits (true) or the frames run out.</summary>
        public bool RunUntilQuit(int maxFrames)
        {
            // Bounded in wall-clock time too, so a stalled tool fails its test instead of hanging the run.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            StandInPlayer.RunUntil(() => Quits > 0 || clock.Elapsed.TotalMinutes > 3, maxFrames);
            return Quits > 0;
        }

        private bool OnWantsToQuit()
        {
            Quits++;
            return false;
        }

        public void Dispose()
        {
            Application.wantsToQuit -= OnWantsToQuit;
            s_processArgs.SetValue(null, _savedArgs);
            StandInPlayer.FixedFrameDelta = _savedFrameDelta;
            Time.captureFramerate = 0;
            // The tools' own DontDestroyOnLoad objects end with the process in a player.
            foreach (string name in new[] { "SkillPreviewExporter", "PerfDump", "MemDump" })
            {
                GameObject go = GameObject.Find(name);
                if (go != null) Object.DestroyImmediate(go);
            }
        }
    }
}
