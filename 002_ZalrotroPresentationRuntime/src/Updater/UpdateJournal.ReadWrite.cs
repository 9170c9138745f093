using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Updater
{
    // The record of where an install swap stands, shared with the helper
    // script. `step` is the phase every decision reads.
    //
    // Strings are tokens, ASCII, no spaces, so JsonUtility round-trips them
    // without quoting modes.
    public static class UpdateJournal
    {
        /// <summary>
        /// The step tokens; Decide compares against "done" and "rolledback" literally as well, so
        /// renaming a constant here changes those checks too.
        /// </summary>
        public const string Handoff = "handoff";
        public const string Helper = "helper";
        public const string Swapping = "swapping";
        public const string Launched = "launched";
        public const string Stuck = "stuck";
        public const string Done = "done";
        public const string RolledBack = "rolledback";
        public const string Failed = "failed";

        // Handoff is valid 90 s from writing — bounds how long a lost launcher
        // can look like a running helper.
        public const int HandoffExpirySeconds = 90;

        /// <summary>
        /// The journal sits at &lt;updateDir&gt;/state.json, and every reader and writer goes
        /// through this path.
        /// </summary>
        public static string PathIn(string updateDir) { return Path.Combine(updateDir, "state.json"); }
        /// <summary>
        /// Per-nonce marker file; for nonce "ab12" it is &lt;updateDir&gt;/started-ab12.
        /// </summary>
        public static string MarkerIn(string updateDir, string nonce) { return Path.Combine(updateDir, "started-" + nonce); }

        /// <summary>
        /// Done, RolledBack and Failed are terminal. IsFinished and MarkStarted treat any of them
        /// as nothing left to do.
        /// </summary>
        public static bool IsFinalStep(string step) => step == Done || step == RolledBack || step == Failed;

        // Only the lock holder writes state.json, and only via these methods —
        // so a journal write needs the lock object, not a bare string.
        public static void WriteHandoff(UpdateLock holder, string updateDir, JournalState s, DateTime nowUtc)
        {
            if (holder == null) throw new ArgumentNullException(nameof(holder), "only the lock holder may write the journal");
            // The step and handoff time are written into the caller's object before rendering, so
            // the caller sees them afterwards.
            s.step = Handoff;
            // Seconds since the Unix epoch, taken from the UTC time passed in. Decide compares
            // this against its nowUnix.
            s.handoffAt = new DateTimeOffset(nowUtc).ToUnixTimeSeconds();
            AtomicFile.Write(PathIn(updateDir), Render(s));
        }

        // Convenience: a first handoff carrying only the nonce.
        public static void WriteHandoff(UpdateLock holder, string updateDir, string nonce, DateTime nowUtc)
            => WriteHandoff(holder, updateDir, new JournalState { nonce = nonce }, nowUtc);

        /// <summary>
        /// Rewrites only the step and keeps every other line as written. It needs an existing
        /// state.json, and File.ReadAllText throws when there is none.
        /// </summary>
        public static void WriteStep(UpdateLock holder, string updateDir, string step)
        {
            if (holder == null) throw new ArgumentNullException(nameof(holder), "only the lock holder may write the journal");
            var text = File.ReadAllText(PathIn(updateDir));
            // Flat document: drop the old step line and closing brace, then
            // append the new ones.
            var lines = new List<string>();
            foreach (var raw in text.Split('\n'))
            {
                var l = raw.TrimEnd('\r');
                // Blank lines and any lone "}" line are dropped along with the old step, so
                // repeated rewrites never pile up closers or empty lines.
                if (l.StartsWith("\"step\": ", StringComparison.Ordinal) || l == "}" || l.Length == 0) continue;
                lines.Add(l);
            }
            AtomicFile.Write(PathIn(updateDir),
                string.Join("\n", lines) + "\n\"step\": " + Q(step) + "\n}\n");
        }

        // Hand-rendered so the on-disk form is deterministic.
        public static string Render(JournalState s)
        {
            var b = new StringBuilder();
            b.Append("{\n");
            b.Append("\"journal\": ").Append(s.journal).Append(",\n");
            b.Append("\"nonce\": ").Append(Q(s.nonce)).Append(",\n");
            b.Append("\"buildFrom\": ").Append(Q(s.buildFrom)).Append(",\n");
            b.Append("\"buildTo\": ").Append(Q(s.buildTo)).Append(",\n");
            b.Append("\"handoffAt\": ").Append(s.handoffAt).Append(",\n");
            b.Append("\"helperPid\": ").Append(s.helperPid).Append(",\n");
            b.Append("\"entries\": [\n");
            for (var i = 0; i < s.entries.Length; i++)
            {
                var e = s.entries[i];
                b.Append("{\"inOld\": ").Append(e.inOld ? "true" : "false")
                  .Append(", \"inNew\": ").Append(e.inNew ? "true" : "false")
                  .Append(", \"at\": ").Append(Q(e.at))
                  .Append(", \"name\": ").Append(Q(e.name))
                  .Append('}')
                  .Append(i + 1 < s.entries.Length ? ",\n" : "\n");
            }
            // The step goes last on its own line. WriteStep depends on this layout when it finds
            // and replaces the step.
            b.Append("],\n\"step\": ").Append(Q(s.step)).Append("\n}\n");
            return b.ToString();
        }

        private static string Q(string v)
        {
            var b = new StringBuilder("\"");
            // A null string is written as "" rather than null, so the file never holds a JSON null
            // for a string field.
            foreach (var c in v ?? "")
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    case '\b': b.Append("\\b"); break;
                    case '\f': b.Append("\\f"); break;
                    default:
                        if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                        else b.Append(c);
                        break;
                }
            }
            return b.Append('"').ToString();
        }

        // Returns null when there is no journal to consult. A journal that is
        // present but cannot be parsed or read comes back with step
        // "unreadable"; the caller decides what that means.
        public static JournalState Read(string updateDir)
        {
            var path = PathIn(updateDir);
            if (!File.Exists(path)) return null;
            try
            {
                var text = File.ReadAllText(path);
                // One retry with stray lone-brace lines removed. If both parses fail, the result
                // is the "unreadable" state, not an exception.
                var s = Parse(text) ?? Parse(DropStrayBraces(text));
                if (s == null) return new JournalState { step = "unreadable" };
                // Missing fields are normalized to empty values so callers can compare step and
                // nonce without null checks.
                s.entries = s.entries ?? Array.Empty<JournalEntry>();
                s.step = s.step ?? "";
                s.nonce = s.nonce ?? "";
                return s;
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is System.UnauthorizedAccessException)
            {
                return new JournalState { step = "unreadable" };
            }
        }

        // Returns null on a parse failure instead of throwing, so Read can
        // retry once after dropping stray close-brace lines.
        private static JournalState Parse(string text)
        {
            try { return JsonUtility.FromJson<JournalState>(text); }
            catch (ArgumentException) { return null; }
        }

        // Keeps only the last lone close-brace line, so a stray one earlier in
        // the flat document no longer ends the object early.
        private static string DropStrayBraces(string text)
        {
            var lines = text.Split('\n');
            // Index of the last lone "}" line, or -1 when there is none. With -1, every lone brace
            // line is dropped.
            var last = Array.FindLastIndex(lines, (string l) => l.TrimEnd('\r') == "}");
            var kept = new System.Collections.Generic.List<string>();
            for (var i = 0; i < lines.Length; i++)
            {
                if (i == last || lines[i].TrimEnd('\r') != "}") kept.Add(lines[i]);
            }
            return string.Join("\n", kept);
        }

        // Union by exact path name, sorted ordinally; inOld/inNew from the two
        // name sets.
        public static JournalEntry[] UnionEntries(IEnumerable<string> installed, IEnumerable<string> incoming)
        {
            var inOld = new HashSet<string>(installed ?? Array.Empty<string>(), StringComparer.Ordinal);
            var inNew = new HashSet<string>(incoming ?? Array.Empty<string>(), StringComparer.Ordinal);
            // Names are taken from the installed set first, then incoming names that are new are
            // appended. The HashSets remove duplicates within each input.
            var names = new List<string>(inOld);
            foreach (var n in inNew) if (!inOld.Contains(n)) names.Add(n);
            names.Sort(StringComparer.Ordinal);
            var outEntries = new JournalEntry[names.Count];
            for (var i = 0; i < outEntries.Length; i++)
            {
                outEntries[i] = new JournalEntry
                {
                    name = names[i],
                    at = inNew.Contains(names[i]) ? "stage" : "place",
                    inOld = inOld.Contains(names[i]),
                    inNew = inNew.Contains(names[i]),
                };
            }
            return outEntries;
        }

        // Strict check for a journal that can be acted on: step, nonce and
        // entries present, and no entry names a separator, a parent, the
        // update directory or the repair script.
        public static bool Usable(JournalState j)
        {
            // A missing step or nonce, or an empty entry list, makes the journal unusable, even
            // when the step is final.
            if (j == null || string.IsNullOrEmpty(j.step) || string.IsNullOrEmpty(j.nonce)
                || j.entries == null || j.entries.Length == 0) return false;
            foreach (var e in j.entries)
            {
                var n = e?.name ?? "";
                // An entry name must be a single path element: a separator or a quote anywhere
                // makes the whole journal unusable.
                if (n.Length == 0 || n.IndexOfAny(new[] { '\\', '"', '/' }) >= 0) return false;
                var l = n.ToLowerInvariant();
                // The comparison is case-insensitive, so ".UPDATE" and "ZALROTRO-repair.cmd" are
                // rejected as well.
                if (l == "." || l == ".." || l == ".update" || l == "zalrotro-repair.cmd") return false;
            }
            return true;
        }

        public static bool IsFinished(string updateDir)
        {
            var j = Read(updateDir);
            // A missing journal counts as finished, and so does a final step. An "unreadable"
            // journal does not.
            return j == null || IsFinalStep(j.step);
        }
    }

    // What the launcher does with a pending journal.
    public readonly struct LaunchDecision
    {
        public readonly LaunchAction Action;

        // A localization KEY for the message shown while waiting. Null for the
        // non-blocking actions.
        public readonly string MessageKey;

        public LaunchDecision(LaunchAction a, string key = null) { Action = a; MessageKey = key; }
    }

    public enum LaunchAction
    {
        // No pending journal, or a finished one.
        Proceed,
        // The update rolled back or failed.
        RecordFailure,
        // Explicit blocking screen.
        Block,
        // Held behind a message; another process still owns the update.
        Wait,
        // Our own journal reached `launched`.
        WriteMarker,
        // A stale journal nobody holds.
        StartRecovery,
        // Our own journal is `stuck`.
        FinishStuck,
    }

    public static class UpdateLaunchRule
    {
        public static readonly System.Text.RegularExpressions.Regex NonceFormat = new System.Text.RegularExpressions.Regex("^[0-9a-f]{1,64}$", System.Text.RegularExpressions.RegexOptions.Compiled);

        public static LaunchDecision Decide(JournalState j, string nonceArg, bool lockHeldByOther, long nowUnix)
        {
            // Checked before the usability test, so a done or failed journal decides the action
            // even when its entries are empty or invalid.
            if (j == null || j.step == "done") return new LaunchDecision(LaunchAction.Proceed);

            if (j.step == "rolledback" || j.step == UpdateJournal.Failed)
                return new LaunchDecision(LaunchAction.RecordFailure);

            // Strict usability first: unusable and held by another → Wait;
            // unusable and not held → Block.
            if (!UpdateJournal.Usable(j))
                return lockHeldByOther
                    ? new LaunchDecision(LaunchAction.Wait, "update.title.finishing")
                    : new LaunchDecision(LaunchAction.Block);

            // An empty nonce argument never claims a journal, even one whose nonce is also empty.
            var ours = !string.IsNullOrEmpty(nonceArg) && nonceArg == j.nonce;

            if (ours && j.step == UpdateJournal.Launched)
                return new LaunchDecision(LaunchAction.WriteMarker);

            if (ours && j.step == UpdateJournal.Stuck)
                return new LaunchDecision(LaunchAction.FinishStuck);

            var age = nowUnix - j.handoffAt;
            // A handoff counts as fresh only while its age is between 0 and 89 seconds. A
            // timestamp in the future gives a negative age and is not fresh.
            var fresh = j.step == UpdateJournal.Handoff && age >= 0 && age < UpdateJournal.HandoffExpirySeconds;
            if (fresh)
                return new LaunchDecision(LaunchAction.Wait, "update.title.starting");

            if (lockHeldByOther)
                return new LaunchDecision(LaunchAction.Wait, "update.title.finishing");

            return new LaunchDecision(LaunchAction.StartRecovery);
        }

        public static string NonceFromArgs(string[] args)
        {
            // The flag must be followed by a value; a trailing "-zalrotroUpdate" with nothing
            // after it is ignored.
            for (var i = 0; args != null && i + 1 < args.Length; i++)
            {
                if (args[i] == "-zalrotroUpdate")
                    return NonceFormat.IsMatch(args[i + 1]) ? args[i + 1] : "";
            }
            return "";
        }

        public static string NewNonce()
        {
            var bytes = new byte[8];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // 8 random bytes become 16 lowercase hex characters, which always matches NonceFormat.
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        // Best-effort ownership marker.
        public static void WriteStartedMarker(string updateDir, string nonce)
        {
            // Exact gate, no defaults: a nonce that does not match the format
            // writes nothing.
            if (!NonceFormat.IsMatch(nonce ?? "")) return;
            try
            {
                Directory.CreateDirectory(updateDir);
                // CreateNew fails if the marker already exists, and the catch below swallows that
                // IOException, so repeat calls leave the existing marker in place.
                using var _ = new FileStream(UpdateJournal.MarkerIn(updateDir, nonce),
                    FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite);
            }
            catch (IOException) { /* best-effort */ }
        }

        public static bool MarkStarted(string updateDir, string nonce)
        {
            WriteStartedMarker(updateDir, nonce);
            var j = UpdateJournal.Read(updateDir);
            // Returns true when there is nothing left to finish: no journal, a journal with
            // another nonce, or a final step.
            if (j == null || j.nonce != nonce || UpdateJournal.IsFinalStep(j.step)) return true;

            // A journal of this nonce left at `stuck` is finished through
            // FinishStuck rather than read as pending.
            return j.step == UpdateJournal.Stuck && FinishStuck(updateDir, nonce);
        }

        // The one Stuck→done transition, under the lock, re-checked after the
        // lock is acquired.
        public static bool FinishStuck(string updateDir, string nonce)
        {
            using (var l = UpdateLock.TryAcquire(updateDir))
            {
                // A null lock means another process holds the update directory.
                if (l == null) return false; // another owner
                var j = UpdateJournal.Read(updateDir);
                // Re-read under the lock, because the journal may have changed between the
                // caller's read and acquiring the lock.
                if (j == null || j.step != UpdateJournal.Stuck || j.nonce != nonce) return false;
                WriteStartedMarker(updateDir, nonce);
                // The marker is written before the step becomes done, and residue is deleted only
                // after.
                UpdateJournal.WriteStep(l, updateDir, UpdateJournal.Done);
                DeleteResidue(updateDir);
                return true;
            }
        }

        // Removes the stage directory and downloaded zips.
        public static void DeleteResidue(string updateDir)
        {
            try
            {
                var stage = Path.Combine(updateDir, "stage");
                if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
                // Deletes only .zip files at the top level of the update directory.
                foreach (var z in Directory.GetFiles(updateDir, "*.zip")) File.Delete(z);
            }
            catch (Exception e) when (e is IOException || e is System.UnauthorizedAccessException) { }
        }

        // Consume a finished install's failed record into the receipt. Returns
        // true only if the journal was consumed — false on a held owner.
        public static bool ConsumeFinishedJournal(string updateDir, ReceiptStore receipt, DateTime nowUtc)
        {
            var j = UpdateJournal.Read(updateDir);
            // Only rolledback or failed journals are consumed. For any other step, or no journal,
            // this returns false without touching the lock.
            if (j == null || (j.step != UpdateJournal.RolledBack && j.step != UpdateJournal.Failed)) return false;
            using (var holder = UpdateLock.TryAcquire(updateDir))
            {
                if (holder == null) return false;
                var cur = receipt.Load();
                // The accepted sequence number is reused only when the failed build is the
                // accepted one; otherwise 0 is recorded.
                var seq = cur.acceptedBuildId == j.buildTo ? cur.acceptedSeq : 0L;
                UpdateDecision.RecordFailure(receipt, j.buildTo, seq, nowUtc);
                // The journal is deleted after the failure is recorded, so a crash in between
                // leaves the journal in place to be consumed again.
                try { File.Delete(UpdateJournal.PathIn(updateDir)); }
                catch (Exception e) when (e is IOException || e is System.UnauthorizedAccessException) { }
            }
            return true;
        }
    }
}
