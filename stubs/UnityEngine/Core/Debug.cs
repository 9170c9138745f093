// Stand-in for the Unity engine (it can't be had here): Debug logging to the console, holding only what the client calls.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }

    public interface ILogger { bool logEnabled { get; set; } }

    sealed class ConsoleLogger : ILogger
    {
        public bool logEnabled { get; set; } = true;
    }

    public static class Debug
    {
        static readonly object s_lock = new object();
        /// <summary>
        /// Always true here; Unity returns false in a non-development player.
        /// </summary>
        public static bool isDebugBuild => true;
        public static ILogger unityLogger { get; } = new ConsoleLogger();

        internal static void Write(LogType type, string text, Object context)
        {
            if (!unityLogger.logEnabled) return;
            string prefix = type switch { LogType.Warning => "[Warning] ", LogType.Error => "[Error] ", LogType.Exception => "[Exception] ", LogType.Assert => "[Assert] ", _ => "" };
            lock (s_lock)
            {
                var w = type == LogType.Log || StandInPlayer.LogToStdout ? Console.Out : Console.Error;
                if (StandInPlayer.LogEnabled) w.WriteLine(prefix + text);
            }
            // Handlers get an empty stack trace except for exceptions, which get this call's stack
            // rather than the exception's own.
            Application.RaiseLog(text, type == LogType.Exception ? Environment.StackTrace : "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", null);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", null);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString() ?? "Null", null);
    }
}
