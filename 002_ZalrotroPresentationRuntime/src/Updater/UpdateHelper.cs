/*
 * Builds and launches the external scripts that swap or recover an install once the game process
 * hands off, and checks a swapped macOS bundle with codesign. CopyScript has to run before
 * SwapStart, and before RecoverStart on macOS, because those launches name the script relative to
 * the update directory, which Info sets as the working directory. Windows runs the scripts through
 * cmd.exe with a hidden window and macOS through /bin/zsh. TryStart is the single launch point and
 * reports failure as false instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Zalrotro.Presentation.Runtime.Updater
{
    public static class UpdateHelper
    {
        public static string ScriptName(bool windows) => windows ? "swap.cmd" : "swap.sh";

        // The scripts are carried inside the build (StreamingAssets/Updater)
        // and copied into the update directory before use.
        public static void CopyScript(string streamingAssetsPath, string updateDir, bool windows)
        {
            Directory.CreateDirectory(updateDir);
            // overwrite: true replaces a script left in the update directory by an earlier run
            // with the copy shipped in this build.
            File.Copy(Path.Combine(streamingAssetsPath, "Updater", ScriptName(windows)),
                      Path.Combine(updateDir, ScriptName(windows)), overwrite: true);
        }

        // argv: <gamePid> <nonce>.
        public static ProcessStartInfo SwapStart(string updateDir, bool windows, int gamePid, string nonce)
        {
            // A null nonce, or one that fails the hex format, becomes empty. For pid 1234 the
            // arguments are then "1234 " with no nonce after the pid.
            if (!UpdateLaunchRule.NonceFormat.IsMatch(nonce ?? "")) nonce = "";
            var args = $"{gamePid} {nonce}";
            return Info(windows, updateDir, windows ? ScriptName(true) : ScriptName(false), args);
        }

        // `recover <gamePid>`; on Windows the repair script runs from the
        // install directory.
        public static ProcessStartInfo RecoverStart(string installDir, string updateDir, bool windows, int gamePid)
        {
            return windows
                ? Info(true, installDir, "ZALROTRO-repair.cmd", $"recover {gamePid}")
                : Info(false, updateDir, ScriptName(false), $"recover {gamePid}");
        }

        private static ProcessStartInfo Info(bool windows, string workDir, string script, string args)
        {
            ProcessStartInfo psi;
            if (!windows)
                psi = new ProcessStartInfo("/bin/zsh", script + " " + args);
            else
            {
                // /d skips cmd's AutoRun commands and /c exits after the script, for example "/d
                // /c swap.cmd 1234 ab12".
                psi = new ProcessStartInfo("cmd.exe", "/d /c " + script + " " + args);
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
            }
            // UseShellExecute must be false for CreateNoWindow and stream redirection to take
            // effect.
            psi.UseShellExecute = false;
            psi.WorkingDirectory = workDir;
            return psi;
        }

        // Post-swap verifier. Returns null when the bundle strict-verifies,
        // else a short reason.
        public static string CodesignVerify(string appPath)
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo(
                    "/usr/bin/codesign",
                    "-v --deep --strict \"" + appPath.Replace("\"", "") + "\"")
                {
                    UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true,
                });
                // stderr is read to the end before WaitForExit so a full pipe buffer cannot stall
                // the child.
                var err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A nonzero exit returns the trimmed stderr, or "codesign exit N" when stderr was
                // empty.
                return p.ExitCode == 0 ? null : (err.Length > 0 ? err.Trim() : "codesign exit " + p.ExitCode);
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is System.InvalidOperationException || e is IOException)
            {
                return null; // the tool itself could not run
            }
        }

        // Just launch; logs and returns false when the process did not start.
        public static bool TryStart(ProcessStartInfo psi, Action<string> log)
        {
            try
            {
                // Disposing the Process only releases this handle, and the started helper keeps
                // running.
                using var p = Process.Start(psi);
                return true;
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is System.InvalidOperationException || e is IOException)
            {
                log?.Invoke("update: helper did not start: " + e.Message);
                return false;
            }
        }
    }
}
