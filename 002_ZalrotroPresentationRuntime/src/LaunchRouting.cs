using System;
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime
{
    // Where a scene load should actually go. Pure decision, no Unity, so it
    // is unit-testable.
    public readonly struct LaunchRoute
    {
        public readonly bool IsLegacy;
        public readonly string ScenePath;

        public LaunchRoute(bool isLegacy, string scenePath)
        {
            IsLegacy = isLegacy;
            ScenePath = scenePath;
        }
    }

    public static class LaunchRouting
    {
        public const string FrontendScenePath = "Assets/Scenes/Frontend.unity";
        public const string FrontendCapturePrefix = "frontend";

        // Once set, a launch is no longer routed to an arena scene.
        public static bool ReturnedToFrontend { get; set; }

        public static LaunchRoute Decide(IEnumerable<string> args)
        {
            // After a return to the frontend, every later launch stays on the frontend whatever
            // flags it carries.
            if (ReturnedToFrontend) return new LaunchRoute(false, null);
            if (args == null) return new LaunchRoute(false, null);
            // Copied into a list so the arguments are read only once and the flag after -uiCapture
            // can be read by index.
            var list = new List<string>(args);

            // A connect, arena, smoke or perf flag asks for the arena scene
            // directly.
            bool directFlag = false;
            for (int i = 0; i < list.Count; i++)
            {
                // A null argument is read as "" so it matches no flag.
                string a = list[i] ?? "";
                if (a.StartsWith("--connect=", StringComparison.Ordinal)
                    || a.StartsWith("--arena=", StringComparison.Ordinal)
                    || a.StartsWith("-visualSmoke", StringComparison.Ordinal)
                    || a.StartsWith("-perfHarness", StringComparison.Ordinal))
                {
                    directFlag = true;
                }
                else if (a == "-uiCapture")
                {
                    // uiCapture goes to the arena too, unless it captures the
                    // frontend prefix.
                    string next = i + 1 < list.Count ? list[i + 1] ?? "" : "";
                    // A -uiCapture with no following argument reads "" and goes to the arena;
                    // "frontend" and anything else starting with it keeps the frontend.
                    if (!next.StartsWith(FrontendCapturePrefix, StringComparison.Ordinal)) directFlag = true;
                }
            }
            if (!directFlag) return new LaunchRoute(false, null);

            // The arena is resolved from the same argument list; its success flag does not change
            // the route.
            ArenaSelection.TryResolveFromArgs(list, out var arena);
            return new LaunchRoute(true, ArenaSelection.ScenePath(arena));
        }
    }
}
