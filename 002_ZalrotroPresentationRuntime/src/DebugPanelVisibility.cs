using System;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Process-local debug-overlay visibility. This is intentionally not an ECS world
    /// resource and not network or player-facing state; concurrently running worlds share
    /// the same UnityEngine.Object panels by design.
    ///
    /// Policy: debug info is enabled only in the editor, debug builds, or a debug boot launch.
    /// </summary>
    public static class DebugPanelVisibility
    {
        public const KeyCode ToggleKey = KeyCode.F10;

        private static bool s_visible;
        private static bool s_initialised;

        public static event Action<bool> Changed;

        public static bool Visible { get { EnsureInitialised(); return s_visible; } }

        public static void Set(bool visible)
        {
            EnsureInitialised();
            // Showing is refused when not Allowed; hiding is always accepted.
            if (visible && !Allowed) return;
            // Only real changes raise Changed, so listeners never see repeats.
            if (s_visible == visible) return;
            s_visible = visible;
            Changed?.Invoke(visible);
        }

        /// <summary>Editor, any debug build, or an explicit debug launch argument.</summary>
        public static bool Allowed
        {
            get
            {
                return AllowedFor(Application.isEditor, Debug.isDebugBuild, Environment.GetCommandLineArgs());
            }
        }

        public static bool AllowedFor(bool isEditor, bool isDebugBuild, string[] args)
        {
            // Either launch argument both permits showing and makes the panels start visible.
            return isEditor || isDebugBuild || InitialVisibleFor(args);
        }

        public static void Toggle() => Set(!Visible);

        /// <summary>
        /// Launch defaults supplied by the existing boot/UI smoke harness.
        /// </summary>
        public static bool InitialVisibleFor(string[] args)
        {
            if (args == null) return false;
            foreach (string a in args)
            {
                if (a == "-visualSmoke" || a == "-debugPanels") return true;
            }
            return false;
        }

        /// <summary>
        /// Clears state and all subscribers, so the next access re-reads the launch arguments.
        /// </summary>
        internal static void ResetForTests()
        {
            s_initialised = false;
            s_visible = false;
            Changed = null;
        }

        private static void EnsureInitialised()
        {
            if (s_initialised) return;
            s_initialised = true;
            // Starts hidden unless a debug launch argument is present, even in the editor.
            s_visible = InitialVisibleFor(Environment.GetCommandLineArgs()) && Allowed;
        }
    }
}
