// Stand-in for the Unity engine (it can't be had here): Debug logging to the console, holding only what the client calls.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }

    public interface ILogger { void Log(LogType logType, object message); bool logEnabled { get; set; } LogType filterLogType { get; set; } }

    sealed class ConsoleLogger : ILogger
    {
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
        public void Log(LogType logType, object message) => Debug.Write(logType, message?.ToString() ?? "Null", null);
    }

    public static class Debug
    {
        static readonly object s_lock = new object();
        public static bool isDebugBuild => true;
        public static ILogger unityLogger { get; } = new ConsoleLogger();
        public static bool developerConsoleVisible { get; set; }

        internal static void Write(LogType type, string text, Object context)
        {
            if (!unityLogger.logEnabled) return;
            string prefix = type switch { LogType.Warning => "[Warning] ", LogType.Error => "[Error] ", LogType.Exception => "[Exception] ", LogType.Assert => "[Assert] ", _ => "" };
            lock (s_lock)
            {
                var w = type == LogType.Log || StandInPlayer.LogToStdout ? Console.Out : Console.Error;
                if (StandInPlayer.LogEnabled) w.WriteLine(prefix + text);
            }
            Application.RaiseLog(text, type == LogType.Exception ? Environment.StackTrace : "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", null);
        public static void Log(object message, Object context) => Write(LogType.Log, message?.ToString() ?? "Null", context);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message?.ToString() ?? "Null", context);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message?.ToString() ?? "Null", context);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString() ?? "Null", null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception?.ToString() ?? "Null", context);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message?.ToString() ?? "Assertion failed", null); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
    }
}
