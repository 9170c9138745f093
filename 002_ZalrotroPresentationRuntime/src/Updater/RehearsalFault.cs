/*
 * Adds rehearsal-only fault injection at two Unity startup points. `Wanted` needs three things
 * before any fault runs: the rehearsal flag is set, the `ZALROTRO_REHEARSAL_FAULT` environment
 * variable matches the requested kind, and the nonce read from the command line is not empty.
 * Before the scene loads, "crash" kills the process and "hang" blocks forever; after the scene
 * loads, "hangscene" blocks forever.
 */
using System;
using System.Threading;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Updater
{
    /// <summary>
    /// リハーサル限定の障害注入。`UpdateService.Rehearsal` が真で、環境変数の種類が一致し、
    /// 起動引数にナンスがあるときだけ有効で、プロセスの生死だけを与える。
    /// </summary>
    public static class RehearsalFault
    {
        /// <summary>
        /// Exact, case-sensitive comparison with the environment variable; an unset variable (null)
        /// matches no kind.
        /// </summary>
        private static bool Wanted(string kind)
        {
            if (!UpdateService.Rehearsal || Environment.GetEnvironmentVariable("ZALROTRO_REHEARSAL_FAULT") != kind) { return false; }
            return UpdateLaunchRule.NonceFromArgs(Environment.GetCommandLineArgs()).Length > 0;
        }

        /// <summary>シーン読み込み前: 強制終了（crash）か停止（hang）</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void BeforeScene()
        {
            // Kills the current process right away, with no shutdown or cleanup code running.
            if (Wanted("crash")) { System.Diagnostics.Process.GetCurrentProcess().Kill(); }
            if (Wanted("hang"))
            {
                // MonoBehaviour を一つも増やさず止める
                Block();
            }
        }

        /// <summary>シーン読み込み後: 停止（hangscene）</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AfterScene()
        {
            // Runs after the first scene has loaded, so the freeze happens with scene objects
            // already present.
            if (Wanted("hangscene")) { Block(); }
        }

        /// <summary>
        /// Never returns; sleeping in one-second steps keeps the blocked thread from using the CPU.
        /// </summary>
        private static void Block()
        {
            while (true) { Thread.Sleep(1000); }
        }
    }
}
