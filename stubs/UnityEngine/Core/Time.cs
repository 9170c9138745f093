// Stand-in for the Unity engine (it can't be had here): Time, holding only what the client calls.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// The clock starts when this class is first used, so realtimeSinceStartup counts from that
        /// moment, unlike Unity, which counts from the start of the game.
        /// </summary>
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        static double s_lastReal;
        static double s_time, s_unscaledTime;
        static float s_delta, s_unscaledDelta;

        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        public static float deltaTime => s_delta;
        public static float unscaledTime => (float)s_unscaledTime;
        public static double unscaledTimeAsDouble => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDelta;
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int captureFramerate { get; set; }

        internal static void BeginFrame()
        {
            double now = s_clock.Elapsed.TotalSeconds;
            double real = now - s_lastReal;
            s_lastReal = now;
            double dt;
            if (captureFramerate > 0) dt = 1.0 / captureFramerate;
            else if (StandInPlayer.FixedFrameDelta > 0f) dt = StandInPlayer.FixedFrameDelta;
            else dt = frameCount == 0 ? 0.0 : Math.Min(real, maximumDeltaTime);
            frameCount++;
            s_unscaledDelta = (float)dt;
            s_unscaledTime += dt;
            s_delta = (float)(dt * timeScale);
            s_time += dt * timeScale;
        }
    }
}
