// Stand-in for the Unity engine (it can't be had here): the host-facing player entry (paths, command line, frames, input feed).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>What the host sets and calls to play the part of the Unity player.</summary>
    public static class StandInPlayer
    {
        /// <summary>Builds a scene's objects when SceneManager loads its path (old scene already destroyed). Returns false for an unknown scene.</summary>
        public static Func<string, bool> SceneBuilder;
        /// <summary>Called once per frame after Update and coroutines, with Time.unscaledDeltaTime.</summary>
        public static Action<float> FrameHooks;
        /// <summary>Scene paths in build order (SceneManager.LoadScene(int) and Scene.buildIndex).</summary>
        public static List<string> BuildScenes = new List<string>();

        public static string PersistentDataPath = Path.Combine(Path.GetTempPath(), "zalrotro-standin", "persistent");
        public static string StreamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string DataPath = AppContext.BaseDirectory;
        /// <summary>Folder Resources.Load reads from (a path "a/b" loads "a/b.*" under it).</summary>
        public static string ResourcesRoot = Path.Combine(AppContext.BaseDirectory, "Resources");
        /// <summary>Command line as the game sees it (without the executable).</summary>
        public static string[] CommandLineArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
        public static string ProductName = "Zalrotro";
        public static string CompanyName = "Zalrotro";

        public static int ScreenWidth = 1920;
        public static int ScreenHeight = 1080;
        public static bool BatchMode;
        public static bool Focused = true;
        /// <summary>Seconds per frame when &gt; 0; else real elapsed time (as Unity).</summary>
        public static float FixedFrameDelta;
        /// <summary>Sleep to hold Application.targetFrameRate (or DefaultFrameRate when it is unset).</summary>
        public static bool Paced = true;
        public static int DefaultFrameRate = 60;
        public static bool LogEnabled = true;
        public static bool LogToStdout;

        public static readonly List<string> OpenedUrls = new List<string>();
        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }
        public static bool Booted { get; private set; }
        public static int FramesRun { get; private set; }

        static bool s_shutDown;
        // Quit takes effect once the running frame has finished (as Unity's does).
        internal static void RequestQuit(int code)
        {
            QuitRequested = true;
            ExitCode = code;
            if (!s_inFrame) FinishQuit();
        }
        static void FinishQuit()
        {
            if (!QuitRequested || s_shutDown) return;
            s_shutDown = true;
            PlayerLoopCore.Shutdown();
        }
        static bool s_inFrame;

        internal static void InvokeFrameHooks()
        {
            try { UnityEngine.UIElements.UiStandInScheduler.Tick((long)(Time.realtimeSinceStartupAsDouble * 1000.0)); }
            catch (Exception e) { Debug.LogException(e); }
            var hooks = FrameHooks;
            if (hooks == null) return;
            foreach (Action<float> h in hooks.GetInvocationList())
            {
                try { h(Time.unscaledDeltaTime); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Starts the player: runtime-init methods, the first scene, then the after-scene-load methods. Runs once.</summary>
        public static void Boot(string firstScenePath = null)
        {
            if (Booted) return;
            Booted = true;
            s_inFrame = true;
            try { BootCore(firstScenePath); }
            finally { s_inFrame = false; }
            if (QuitRequested) FinishQuit();
        }

        static void BootCore(string firstScenePath)
        {
            MainThreadContext.Install();
            Input.Enqueue(new Input.Event(Input.Kind.MouseMove, KeyCode.None, new Vector2(ScreenWidth / 2f, ScreenHeight / 2f), null));
            var inits = FindInitMethods();
            RunInits(inits, RuntimeInitializeLoadType.SubsystemRegistration);
            RunInits(inits, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInits(inits, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInits(inits, RuntimeInitializeLoadType.BeforeSceneLoad);
            if (firstScenePath == null && BuildScenes.Count > 0) firstScenePath = BuildScenes[0];
            if (firstScenePath != null) SceneManagement.SceneManager.LoadNow(firstScenePath, SceneManagement.LoadSceneMode.Single);
            RunInits(inits, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static List<(RuntimeInitializeLoadType type, MethodInfo method)> FindInitMethods()
        {
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            var entry = Assembly.GetEntryAssembly();
            if (entry != null) queue.Enqueue(entry);
            var found = new List<Assembly>();
            while (queue.Count > 0)
            {
                var a = queue.Dequeue();
                if (a.IsDynamic || !seen.Add(a.FullName)) continue;
                var name = a.GetName().Name ?? "";
                if (name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft", StringComparison.Ordinal) || name == "mscorlib" || name == "netstandard") continue;
                found.Add(a);
                foreach (var r in a.GetReferencedAssemblies())
                {
                    if (seen.Contains(r.FullName) || r.Name.StartsWith("System", StringComparison.Ordinal) || r.Name.StartsWith("Microsoft", StringComparison.Ordinal)) continue;
                    try { queue.Enqueue(Assembly.Load(r)); } catch { }
                }
            }
            var result = new List<(RuntimeInitializeLoadType, MethodInfo)>();
            foreach (var a in found.OrderBy(x => x.GetName().Name, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types.OrderBy(t => t.FullName, StringComparer.Ordinal))
                {
                    if (t.IsGenericTypeDefinition) continue;
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && m.GetParameters().Length == 0) result.Add((attr.loadType, m));
                    }
                }
            }
            return result;
        }

        static void RunInits(List<(RuntimeInitializeLoadType type, MethodInfo method)> inits, RuntimeInitializeLoadType when)
        {
            foreach (var (type, m) in inits)
            {
                if (type != when) continue;
                try { m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Runs n frames (booting first if needed); stops early once Quit was called.</summary>
        public static void RunFrames(int n)
        {
            Boot();
            for (int i = 0; i < n && !QuitRequested; i++) RunOneFrame();
        }

        /// <summary>Runs frames until the condition holds, Quit, or maxFrames; returns whether it held.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames)
        {
            Boot();
            for (int i = 0; i < maxFrames && !QuitRequested; i++) { if (condition()) return true; RunOneFrame(); }
            return condition();
        }

        static readonly Stopwatch s_pace = new Stopwatch();
        static void RunOneFrame()
        {
            if (SynchronizationContext.Current != MainThreadContext.Instance) SynchronizationContext.SetSynchronizationContext(MainThreadContext.Instance);
            MainThreadContext.MainThreadId = Thread.CurrentThread.ManagedThreadId;
            s_pace.Restart();
            s_inFrame = true;
            try { PlayerLoopCore.Frame(); }
            finally { s_inFrame = false; }
            FramesRun++;
            if (QuitRequested) { FinishQuit(); return; }
            if (Paced && FixedFrameDelta <= 0f && Time.captureFramerate <= 0)
            {
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : DefaultFrameRate;
                if (fps > 0)
                {
                    double left = 1000.0 / fps - s_pace.Elapsed.TotalMilliseconds;
                    if (left > 0.5) Thread.Sleep(TimeSpan.FromMilliseconds(left));
                }
            }
        }

        // ---- input feeding (applied at the start of the next frame, in order) ----
        public static void KeyDown(KeyCode key) => Input.Enqueue(new Input.Event(Input.Kind.KeyDown, key, default, null));
        public static void KeyUp(KeyCode key) => Input.Enqueue(new Input.Event(Input.Kind.KeyUp, key, default, null));
        public static void KeyPress(KeyCode key) { KeyDown(key); KeyUp(key); }
        public static void MouseMove(Vector2 screenPosition) => Input.Enqueue(new Input.Event(Input.Kind.MouseMove, KeyCode.None, screenPosition, null));
        public static void MouseDown(int button) => KeyDown(KeyCode.Mouse0 + button);
        public static void MouseUp(int button) => KeyUp(KeyCode.Mouse0 + button);
        public static void MouseClick(Vector2 screenPosition, int button = 0) { MouseMove(screenPosition); MouseDown(button); MouseUp(button); }
        public static void Scroll(float delta) => Input.Enqueue(new Input.Event(Input.Kind.Scroll, KeyCode.None, new Vector2(0f, delta), null));
        public static void Text(string text) => Input.Enqueue(new Input.Event(Input.Kind.Text, KeyCode.None, default, text));
        public static bool TryParseKey(string name, out KeyCode key) => Input.TryParseKey(name, out key);
    }
}
