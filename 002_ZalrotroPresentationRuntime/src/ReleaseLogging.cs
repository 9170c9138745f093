using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Player-build log policy for this prototype.
    ///
    /// Keeps <c>Debug.Log</c>/<c>Debug.LogWarning</c> available as the
    /// machine-parseable observability convention (smoke scripts grep them
    /// out of a real run's stdout — never stripped here), but turns off the
    /// stack trace Unity attaches by default to every <c>LogType.Log</c> and
    /// <c>LogType.Warning</c> entry in non-development player builds, since
    /// capturing it is expensive.
    ///
    /// This gates stack traces only, never content, so editor runs and
    /// development builds still see every line unchanged.
    /// </summary>
    public static class ReleaseLogging
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Init()
        {
            // Unity's own Debug.isDebugBuild is the definition of "release"
            // here: true for Development-build players and any Editor run,
            // where stack-trace policy is left untouched.
            Apply(Debug.isDebugBuild);
        }

        /// <summary>
        /// Public so a test can drive both branches without depending on the build type.
        /// </summary>
        public static void Apply(bool developmentBuild)
        {
            if (developmentBuild)
            {
                return;
            }

            // Error, assert and exception entries keep their stack traces; only Log and Warning
            // lose them.
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
        }
    }
}
