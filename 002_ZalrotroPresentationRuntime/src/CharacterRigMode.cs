using System;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Composite Warlock rig rollout. One switchable path at a time:
    /// <list type="bullet">
    /// <item>Default: composite parts + keypose/walk runtime.</item>
    /// <item>Rollback: `-legacyRig` → CharacterVisualRigFactory legacy directional sheets.</item>
    /// <item>Quarantined diagnostics: Editor scene/tools only (`useWarlockRigDebug`) — not reachable from SimulationRunner default.</item>
    /// </list>
    /// </summary>
    public static class CharacterRigMode
    {
        public const string LegacyRigFlag = "-legacyRig";

        /// <summary>
        /// Null means not yet resolved; the first read caches the result for the rest of the
        /// process.
        /// </summary>
        private static bool? _useLegacyRig;

        /// <summary>
        /// Editor play / Editor tests / playable builds: composite is the default rig.
        /// Rule: <c>isDebugBuild &amp;&amp; ParseFlag(GetCommandLineArgs())</c> — release builds ignore the flag.
        /// </summary>
        public static bool UseLegacyRig
        {
            // Release builds always resolve false even when the flag is on the command line; the
            // setter overrides either way.
            get => _useLegacyRig ?? (_useLegacyRig = UnityEngine.Debug.isDebugBuild && ParseFlag(Environment.GetCommandLineArgs())).Value;
            set => _useLegacyRig = value;
        }

        /// <summary>Pure flag parser for tests.</summary>
        public static bool ParseFlag(string[] args)
        {
            if (args == null)
            {
                return false;
            }

            for (var i = 0; i < args.Length; i++)
            {
                // Exact, case-sensitive match of a whole argument.
                if (args[i] == LegacyRigFlag)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clears the cache so the next read re-parses the command line.
        /// </summary>
        public static void ResetForTests() => _useLegacyRig = null;
    }
}
