using System;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    // Opt-in "-noVsync" startup flag turns vSync off and lifts the frame
    // cap, so the same build can run at an uncapped frame rate without a
    // rebuild; without the flag nothing changes.
    internal static class FpsUncapped
    {
        /// <summary>
        /// BeforeSceneLoad lets the settings apply before the first scene renders.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Apply()
        {
            // An exact, case-sensitive match on the whole argument.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-noVsync") < 0) return;
            // vSync has to be off; otherwise it overrides targetFrameRate.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1; // Unity's unlimited sentinel
            Debug.Log("FpsUncapped: -noVsync, vSync off and no frame cap.");
        }
    }
}
