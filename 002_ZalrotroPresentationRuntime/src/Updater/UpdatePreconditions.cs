using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Zalrotro.Presentation.Runtime.Updater
{
    /// <summary>
    /// Failure None means success; BytesNeeded is set only for DiskSpace.
    /// </summary>
    public readonly struct PreconditionResult
    {
        public readonly PreconditionFailure Failure;
        public readonly string Detail;
        public readonly long BytesNeeded;
        public PreconditionResult(PreconditionFailure f, string detail, long bytesNeeded = 0)
        { Failure = f; Detail = detail; BytesNeeded = bytesNeeded; }
        /// <summary>
        /// Only None counts as success.
        /// </summary>
        public bool Ok { get { return Failure == PreconditionFailure.None; } }
    }

    // The gates above the lock. ASCII only.
    public static class UpdatePreconditions
    {
        /// <summary>The package's size + its unpackedSize + this. Generous on
        /// purpose: the point is refusing tight, not computing it.</summary>
        public const long HeadroomBytes = 200L * 1024 * 1024;

        public const string UpdateDirName    = ".update";
        public const string RepairFileName   = "ZALROTRO-repair.cmd";

        /// <summary>
        /// Matched case-insensitively, so ".UPDATE" counts as reserved too.
        /// </summary>
        private static readonly string[] Reserved = { ".update", RepairFileName };

        // Platform litter that must not fail "someone else's folder".
        private static readonly string[] Litter = { "desktop.ini", "Thumbs.db", ".DS_Store" };

        /// <summary>True when <paramref name="name"/> is one of the updater's
        /// own reserved names or known platform litter, compared
        /// case-insensitively.</summary>
        public static bool IsReservedOrLitter(string name)
        {
            // Ordinal case-insensitive, the same comparison Strangers uses.
            foreach (string r in Reserved)
                if (string.Equals(r, name, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string l in Litter)
                if (string.Equals(l, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>A folder is dedicated when its contents are exactly what the
        /// manifest names, our reserved files and platform litter — nothing else.
        /// Returns every name that is none of those.</summary>
        public static List<string> Strangers(string installDir, IEnumerable<string> entries)
        {
            // Case-insensitive, so an installed "Game.app" matches a manifest entry "game.app".
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string e in entries) allowed.Add(e);
            foreach (string r in Reserved) allowed.Add(r);
            foreach (string l in Litter) allowed.Add(l);

            var strays = new List<string>();
            // Top level only; nothing below the first level is inspected.
            foreach (string p in Directory.GetFileSystemEntries(installDir))
            {
                string name = Path.GetFileName(p);
                if (!allowed.Contains(name)) strays.Add(name);
            }
            return strays;
        }

        /// <summary>
        /// windows is passed in rather than detected so the path rules can be exercised for either
        /// platform.
        /// </summary>
        public static PreconditionResult Check(string installDir, UpdateManifest m,
                                               bool windows,
                                               Func<string, long?> freeBytes = null)
        {
            // Reported as NotWritable; a missing folder has no separate failure kind.
            if (!Directory.Exists(installDir))
                return new PreconditionResult(PreconditionFailure.NotWritable, "install folder missing");

            // Resolved once so the OneDrive and translocation tests see the absolute path.
            string full = Path.GetFullPath(installDir);

            // OneDrive redirection: an install under a OneDrive root is refused.
            if (windows && full.IndexOf("OneDrive", StringComparison.OrdinalIgnoreCase) >= 0)
                return new PreconditionResult(PreconditionFailure.OneDrive, full);

            // Gatekeeper App Translocation runs the package from a randomized
            // read-only location: there is no folder to update, so say so BEFORE
            // the strangers / writability classifications mis-describe it.
            if (!windows && full.Contains("/AppTranslocation/"))
                return new PreconditionResult(PreconditionFailure.Translocated, full);

            // An empty folder has no strangers and passes.
            List<string> strays = Strangers(full, m.entries);
            if (strays.Count > 0)
                return new PreconditionResult(PreconditionFailure.NotDedicatedFolder,
                                              string.Join(", ", strays));

            // Writability by actually writing, and the probe is cleaned up at once.
            try
            {
                // A random name cannot clash with an existing file; the leading dot is not in the
                // allowed list, so a probe left behind shows up as a stranger next run.
                string probe = Path.Combine(full, ".write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new PreconditionResult(PreconditionFailure.NotWritable, full);
            }

            // Download plus unpacked tree plus 200 MiB. Example: size 300 MiB, unpacked 700 MiB,
            // need 1200 MiB.
            long needed = m.package.size + m.package.unpackedSize + HeadroomBytes;
            // A null answer skips the space check entirely.
            long? free = (freeBytes ?? DriveFree)(full);
            // BytesNeeded reports the shortfall, not the total.
            if (free.HasValue && free.Value < needed)
                return new PreconditionResult(PreconditionFailure.DiskSpace, full, needed - free.Value);

            // Only success carries an empty detail.
            return new PreconditionResult(PreconditionFailure.None, "");
        }

        // ── free space ──
        // An unavailable answer means the check is skipped, never a false refusal.

        public static long? DriveFree(string path)
        {
            // Any listed failure returns null, which callers treat as "unknown".
            try
            {
                // Walk up to the nearest existing ancestor.
                while (!Directory.Exists(path))
                {
                    // Returns null at the filesystem root, ending the walk.
                    string parent = Path.GetDirectoryName(path);
                    if (string.IsNullOrEmpty(parent)) break;
                    path = parent;
                }
                // DriveInfo takes the volume of the path given; the walk ensures it exists.
                return new DriveInfo(path).AvailableFreeSpace;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException ||
                                       ex is UnauthorizedAccessException)
            { return null; }
        }

        /// <summary>Remove .update/ leftovers. Refused while the journal does
        /// not read as finished: the helper may still own that folder.</summary>
        public static bool Cleanup(UpdateLock holder, string updateDir)
        {
            // The lock object is demanded as proof of ownership; it is not otherwise used here.
            if (holder == null) throw new ArgumentNullException(nameof(holder),
                "only the lock holder may delete under .update");
            // Nothing to clean counts as success.
            if (!Directory.Exists(updateDir)) return true;
            // An unfinished journal means a hand-off may still be running.
            if (!UpdateJournal.IsFinished(updateDir)) return false;

            // Only these two folders are removed; the lock file is untouched.
            foreach (string d in new[] { "stage", "old" })
            {
                string p = Path.Combine(updateDir, d);
                if (Directory.Exists(p)) Directory.Delete(p, true);
            }
            // Partial and complete downloads in the update folder itself, not subfolders.
            foreach (string pat in new[] { "*.part", "*.zip" })
                foreach (string f in Directory.GetFiles(updateDir, pat))
                    File.Delete(f);
            // journal.json is left in place.
            return true;
        }
    }
}
