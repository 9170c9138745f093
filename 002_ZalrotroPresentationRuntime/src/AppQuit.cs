using System;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    // Every user-reachable "leave this screen" exit goes through here.
    public static class AppQuit
    {
        // Tests inject this; runtime uses Application.Quit.
        public static Action Hook;

        public static void Now()
        {
            // A set hook replaces the quit entirely, so tests never close the process.
            if (Hook != null) { Hook(); return; }
            Application.Quit();
        }
    }
}
