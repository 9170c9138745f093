using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalrotro.Presentation.Runtime.Updater
{
    // From-scratch zip acceptance: every entry is checked before anything is
    // written, and the final path of each extracted entry is confirmed inside
    // the stage folder.

    public static class UpdateExtractor
    {
        /// <summary>The entry-count ceiling: fail fast on structural abuse
        /// before any content is read.</summary>
        public const int MaxEntries = 50000;

        /// <summary>A Mono PInvoke, because .NET exposes no chmod.</summary>
        [DllImport("libc", EntryPoint = "chmod")]
        private static extern int chmod_(string path, uint mode);

        /// <summary>Open, enforce, extract — validation and extraction to the
        /// STAGE folder happen in one place. Returns null on success, else the
        /// reason.</summary>
        public static string ValidateAndExtract(string zipPath, string stageDir, UpdateManifest m)
        {
            // Every failure path inside returns a reason string; only the listed exception kinds
            // are caught.
            try
            {
                // A leftover from an earlier run could mix with this package, and
                // FileMode.CreateNew below would then fail on it.
                if (Directory.Exists(stageDir) && Directory.GetFileSystemEntries(stageDir).Length > 0)
                    return "the stage folder is not empty";

                // Validation runs over the whole archive before Extract writes anything, so a
                // rejected zip leaves no stage folder behind.
                using (FileStream fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (ZipArchive za = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: false,
                                                      entryNameEncoding: new UTF8Encoding(false, true)))
                {
                    string fail = Validate(za, m);
                    if (fail != null) return fail;

                    fail = Extract(za, stageDir, m);
                    // A partial extraction is removed so the stage is never left half-filled; a
                    // Validate failure returns before anything was created.
                    if (fail != null) DeleteStage(stageDir);
                    return fail;
                }
            }
            // ZipArchive opens the central directory eagerly — truncation,
            // corruption and a non-zip all surface here, and none may throw past
            // this method.
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException ||
                                       ex is UnauthorizedAccessException ||
                                       ex is System.Text.DecoderFallbackException ||
                                       ex is NotSupportedException)
            {
                // Also runs when the failure came before the stage was created; DeleteStage
                // tolerates a missing folder.
                DeleteStage(stageDir);
                return "exception " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Only IO and access errors are swallowed; others still propagate.
        /// </summary>
        private static void DeleteStage(string stageDir)
        {
            // Best effort, and never a reason to mask the original failure.
            try { if (Directory.Exists(stageDir)) Directory.Delete(stageDir, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // ── shape ──

        /// <summary>Windows reserved device names, matched case-insensitively
        /// against each PATH SEGMENT (a hostile zip can name those regardless of
        /// the host OS, and Directory.CreateDirectory would resolve the segment
        /// as the device). Stated and enforced on the Mac too.</summary>
        private static readonly Regex WinReserved = new Regex(
            @"^(con|prn|aux|nul|com[1-9]|lpt[1-9])(\..*)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches a drive prefix such as "C:" at the start of a relative name.
        /// </summary>
        private static readonly Regex DriveLetter = new Regex(@"^[A-Za-z]:", RegexOptions.Compiled);

        /// <summary>
        /// Compared case-insensitively against the first segment, so "ZALROTRO-repair.cmd" in
        /// Preconditions also matches.
        /// </summary>
        private static readonly string[] ReservedTop = { ".update", "zalrotro-repair.cmd" };

        /// <summary>
        /// The high 16 bits of ExternalAttributes hold the Unix st_mode; 0xF000 keeps the file-type
        /// bits (0x8000 file, 0x4000 dir, 0xA000 symlink). Zips from hosts without Unix modes give
        /// 0, accepted below.
        /// </summary>
        private static uint UnixType(ZipArchiveEntry e) => ((uint)e.ExternalAttributes >> 16) & 0xF000;

        /// <summary>Checks every entry of the opened archive against the
        /// manifest before anything is written.</summary>
        /// <returns>null, or the reason for the first violation found.</returns>
        public static string Validate(ZipArchive za, UpdateManifest m)
        {
            // Checked before iterating, so a huge central directory is refused without per-entry
            // work.
            if (za.Entries.Count > MaxEntries) return "too many entries";

            // Parse already turns a null root into "", but this method may be called with an
            // unchecked manifest.
            string root = m.root ?? "";
            // Key is the lowercased relative path, value the first entry name seen, used for the
            // error text.
            var folded = new Dictionary<string, string>();   // fold -> first original
            var tops = new HashSet<string>(StringComparer.Ordinal);  // exact, case-sensitive
            // Sum of declared uncompressed lengths; Extract enforces the real bytes separately.
            long declaredTotal = 0;

            foreach (ZipArchiveEntry e in za.Entries)
            {
                string name = e.FullName;

                // Ordinal prefix match, so root "Build/" does not accept "build/x".
                if (root.Length > 0 && !name.StartsWith(root, StringComparison.Ordinal))
                    return name + ": outside the root folder " + root;

                string rel = name.Substring(root.Length);
                // Skipped before the size sum and the top-level set, so the root's own directory
                // entry adds no name.
                if (rel.Length == 0) continue;               // the root folder entry itself

                // Directory entries declare length 0, so they add nothing.
                declaredTotal += e.Length;

                // ── entry types: regular files and directories, nothing else ──
                uint t = UnixType(e);
                // Checked before the general type test only to give a distinct reason.
                if (t == 0xA000) return name + ": symlink";
                if (t != 0x0000 && t != 0x8000 && t != 0x4000) return name + ": special file";

                // ── path shape ──
                // Absolute, drive, ADS colon, and backslash — but NOT trailing
                // slashes: those are directory entries' whole signature.
                if (rel.StartsWith("/") || rel.IndexOf('\\') >= 0
                    || DriveLetter.IsMatch(rel) || rel.IndexOf(':') >= 0)
                    return name + ": absolute, drive-letter, backslash or ':' (ADS) path";
                // Rejects NUL, newline and other C0 control characters in any segment.
                foreach (char ch in rel) if (ch < 0x20) return name + ": control character";

                // Only trailing slashes are trimmed, so "a//b" still yields an empty segment and
                // is rejected.
                string[] segs = rel.TrimEnd('/').Split('/');
                foreach (string seg in segs)
                {
                    // An empty segment also catches a doubled slash inside the name.
                    if (seg.Length == 0 || seg == "." || seg == "..")
                        return name + ": empty, '.' or '..' segment";
                    // Windows strips a trailing dot or space, so "a." and "a" would land on the
                    // same file.
                    if (seg.EndsWith(".") || seg.EndsWith(" "))
                        return name + ": segment ends with a dot or space";
                    if (seg.StartsWith("._") || seg == "__MACOSX")
                        return name + ": AppleDouble carrier";
                    // "nul.txt" matches too: the optional group covers any extension.
                    if (WinReserved.IsMatch(seg)) return name + ": Windows reserved name " + seg;
                }

                // ── intent ──
                // First segment only: a nested .update/ belongs to the package.
                foreach (string bad in ReservedTop)
                    if (string.Equals(segs[0], bad, StringComparison.OrdinalIgnoreCase))
                        return name + ": under a name the updater reserves";

                // Case-insensitive uniqueness, BEFORE anything is written, so no
                // entry can silently overwrite another.
                string norm = rel.TrimEnd('/').ToLowerInvariant();
                // A directory "A/" and a file "a" share the key "a" after trimming, and collide.
                string first;
                if (folded.TryGetValue(norm, out first))
                    return name + ": duplicates " + first + " (case-insensitive)";
                // Records the folded relative path, not the full name, so root is ignored in
                // comparisons.
                folded[norm] = name;
                // Ordinal set: "App" and "app" at top level would both be kept, but the fold check
                // above already rejects the second.
                tops.Add(segs[0]);
            }

            // Compared after all entries, so an archive over the total is refused before any byte
            // is written.
            if (declaredTotal > m.package.unpackedSize)
                return string.Format("declared unpacked total {0} exceeds unpackedSize {1}",
                                     declaredTotal, m.package.unpackedSize);

            // The zip's top level must BE the manifest's entries list: a build
            // that loses a file or gains an unexplained top-level file is
            // caught here, not installed.
            if (!tops.SetEquals(m.entries))
                return "the zip's top-level names do not equal the manifest entries";

            // Success: every entry passed and the top level equals m.entries exactly.
            return null;
        }

        // ── extraction ──

        private static string Extract(ZipArchive za, string stageDir, UpdateManifest m)
        {
            // Must match the root used in Validate, or the Substring below misaligns names.
            string root = m.root ?? "";
            // Creates the folder even for an archive whose only entry is the root.
            Directory.CreateDirectory(stageDir);

            // Containment check: after the shape rules pass this should never
            // matter, but the final resolved path is confirmed inside the stage
            // folder regardless (defense in depth).
            string stagePrefix = Path.GetFullPath(stageDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // One 64 KiB buffer reused for every entry.
            byte[] buf = new byte[1 << 16];
            // The CUMULATIVE cap: declared lengths alone never bound the
            // decompressed output — a zip whose central directory under-declares
            // would stream far past them.
            long written = 0;
            // Iterates the same entries Validate accepted, in the same order.
            foreach (ZipArchiveEntry e in za.Entries)
            {
                // Safe only because Validate confirmed every name starts with root.
                string rel = e.FullName.Substring(root.Length);
                // The root's own directory entry, skipped exactly as in Validate.
                if (rel.Length == 0) continue;

                // GetFullPath resolves any "." or ".." left, so the prefix test checks the real
                // destination.
                string target = Path.GetFullPath(Path.Combine(stageDir,
                    rel.Replace('/', Path.DirectorySeparatorChar)));
                // The prefix ends in a separator, so a sibling such as "stage2" does not pass as
                // inside "stage".
                if (!target.StartsWith(stagePrefix, StringComparison.Ordinal))
                    return e.FullName + ": resolves outside the stage folder";

                // Zip directory entries are marked only by a trailing slash.
                if (rel.EndsWith("/"))
                {
                    Directory.CreateDirectory(target);       // no metadata copied, ever
                    continue;
                }

                // Parent folders are created here because a zip need not list directory entries
                // before their files.
                Directory.CreateDirectory(Path.GetDirectoryName(target));

                // The one OVER-long is refused even if it fits under the declared
                // total — another entry would otherwise donate the headroom.
                long n = 0;
                // CreateNew fails if a file already exists, so no entry overwrites another.
                using (Stream src = e.Open())
                using (FileStream dst = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    int r;
                    while ((r = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        n += r; written += r;
                        // Both caps checked before writing the chunk, so at most one buffer past
                        // the limit is read and none of it written. Example: e.Length 100, 120
                        // bytes read, refused with 0 of the last chunk written.
                        if (n > e.Length || written > m.package.unpackedSize)
                            return e.FullName + ": more bytes than declared (cap " + m.package.unpackedSize + ")";
                        dst.Write(buf, 0, r);
                    }
                }

                // chmod by the UNIX mode carried in the entry when it carries any
                // execute bit. Windows does not enforce POSIX exec bits, so this
                // is skipped there.
                uint mode = ((uint)e.ExternalAttributes >> 16) & 0x1FF;
                // 0x49 is octal 0111, any execute bit; the separator test stands for "not
                // Windows".
                if (Path.DirectorySeparatorChar == '/' && (mode & 0x49) != 0)
                    if (chmod_(target, mode) != 0) return e.FullName + ": chmod failed";
            }
            return null;
        }
    }
}
