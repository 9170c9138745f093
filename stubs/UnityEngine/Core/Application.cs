// Stand-in for the Unity engine (it can't be had here): Application, Screen, Cursor, holding only what the client calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == MainThreadContext.MainThreadId || MainThreadContext.MainThreadId == 0) logMessageReceived?.Invoke(condition, stackTrace, type);
            else MainThreadContext.Instance.Post(_ => logMessageReceived?.Invoke(condition, stackTrace, type), null);
        }

        /// <summary>
        /// Fixed true; in Unity it is false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => StandInPlayer.BatchMode;
        public static bool isFocused => StandInPlayer.Focused;
        /// <summary>
        /// Only the Windows, macOS or Linux player, picked by the host OS; Unity reports the real
        /// platform.
        /// </summary>
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath => StandInPlayer.PersistentDataPath;
        public static string streamingAssetsPath => StandInPlayer.StreamingAssetsPath;
        public static string dataPath => StandInPlayer.DataPath;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        static readonly Dictionary<LogType, StackTraceLogType> s_stackTrace = new Dictionary<LogType, StackTraceLogType>();
        /// <summary>
        /// Only records the setting, which nothing here reads; Unity changes the stack traces that
        /// logs carry.
        /// </summary>
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => s_stackTrace[logType] = stackTraceType;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (StandInPlayer.QuitRequested) return;
            if (wantsToQuit != null) foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return;
            StandInPlayer.RequestQuit(exitCode);
        }
        internal static void RaiseQuitting() { try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }

        /// <summary>
        /// Opens nothing, only records and prints the URL; Unity hands it to the system, such as a
        /// browser.
        /// </summary>
        public static void OpenURL(string url)
        {
            StandInPlayer.OpenedUrls.Add(url);
            Console.WriteLine("[OpenURL] " + url);
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct RefreshRate { public uint numerator; public uint denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public static class Screen
    {
        public static int width => StandInPlayer.ScreenWidth;
        public static int height => StandInPlayer.ScreenHeight;
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        /// <summary>
        /// A fixed list of three 60 Hz modes; Unity lists the display's supported modes.
        /// </summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
            new Resolution { width = 1600, height = 900, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
            new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
        };
        public static void SetResolution(int w, int h, FullScreenMode mode) { StandInPlayer.ScreenWidth = w; StandInPlayer.ScreenHeight = h; fullScreenMode = mode; }
    }

    public enum CursorMode { Auto, ForceSoftware }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        internal static Texture2D s_texture;
        internal static Vector2 s_hotspot;
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { s_texture = texture; s_hotspot = hotspot; }
    }
}
