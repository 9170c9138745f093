/*
 * Decides whether the running build must be replaced, using a signed pointer fetched over HTTP and
 * a receipt kept in persistent data. Check fetches the pointer under a byte cap and Evaluate turns
 * an oversized one into offline. UpdateDecision.Evaluate then verifies and parses the manifest,
 * refuses replays below the receipt's floor, and records acceptance before choosing a state. The
 * receipt file is the state shared across runs: RecordFailure and ClearFailure change only its
 * failed record, and AtomicFile writes every version of it. After a check, a caller uses the same
 * service for preconditions, download, staging and failure bookkeeping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Zalrotro.Presentation.Runtime.Updater
{
    // Offline receipt, written atomically (write + rename). `failed` keeps the
    // same shape as `accepted`; a different accepted build clears it.
    // `highestSeenSeq` is the replay floor.
    [Serializable]
    public sealed class FailedInstall
    {
        /// <summary>
        /// Sequence number passed to RecordFailure along with the failed build.
        /// </summary>
        public long seq;
        /// <summary>
        /// An empty buildId means no failure is on record, and Accept and Evaluate test this with
        /// Length.
        /// </summary>
        public string buildId = "";
        public string at = "";
    }

    [Serializable]
    public sealed class UpdateReceipt
    {
        /// <summary>
        /// Replay floor: a manifest with a lower seq is refused, while an equal one is accepted
        /// again.
        /// </summary>
        public long highestSeenSeq;
        public long acceptedSeq;
        /// <summary>
        /// When this is non-empty and differs from the running build, an offline check returns
        /// BlockedOffline.
        /// </summary>
        public string acceptedBuildId = "";
        public FailedInstall failed = new FailedInstall();
    }

    public static class AtomicFile
    {
        public static void Write(string path, string text)
        {
            // Creates the target's directory first, so the first receipt write also creates
            // persistentDataPath/update.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temp file sits beside the target, so the later Replace or Move stays inside one
            // directory.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            // File.Replace requires an existing destination, so a first write falls back to Move.
            // A null backup path keeps no backup copy.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }

    public sealed class ReceiptStore
    {
        public readonly string FilePath;
        public ReceiptStore(string persistentDataPath)
            => FilePath = Path.Combine(persistentDataPath, "update", "receipt.json");

        public UpdateReceipt Load()
        {
            try
            {
                // A missing file yields defaults: both seq fields 0, empty ids and an empty failed
                // record.
                if (!File.Exists(FilePath)) return new UpdateReceipt();
                var r = JsonUtility.FromJson<UpdateReceipt>(File.ReadAllText(FilePath));
                if (r == null) return new UpdateReceipt();
                // Strings are forced non-null because UpdateDecision calls Length on
                // acceptedBuildId and failed.buildId.
                r.acceptedBuildId = r.acceptedBuildId ?? "";
                r.failed = r.failed ?? new FailedInstall();
                r.failed.buildId = r.failed.buildId ?? "";
                return r;
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is System.UnauthorizedAccessException)
            {
                // Corrupt or unreadable receipt: treat it as empty.
                return new UpdateReceipt();
            }
        }

        /// <summary>
        /// Saved through AtomicFile, so a reader sees either the old receipt or the new one.
        /// </summary>
        public void Save(UpdateReceipt r) => AtomicFile.Write(FilePath, JsonUtility.ToJson(r, prettyPrint: true));
    }

    public readonly struct UpdateCheck
    {
        public readonly UpdateState State;
        public readonly UpdateManifest Manifest; // non-null when an update is involved
        public readonly string Note;
        public UpdateCheck(UpdateState state, UpdateManifest manifest, string note)
        { State = state; Manifest = manifest; Note = note; }
    }

    public static class UpdateDecision
    {
        // envelopeText null ⇒ offline.
        public static UpdateCheck Evaluate(ReceiptStore store, string runningBuildId, string platform,
                                           string envelopeText, IReadOnlyList<UpdateKey> keys, Action<string> log = null)
        {
            // The receipt is loaded before any verification because the offline rule and the
            // replay check both need it.
            var receipt = store.Load();
            log = log ?? (_ => { });
            // A null envelope skips straight to the offline rule below.
            if (envelopeText != null)
            {
                var verified = UpdateEnvelope.Verify(envelopeText, keys);
                // A refused signature logs and falls through, so it behaves exactly like having no
                // network.
                if (!verified.Ok)
                    log("update: pointer refused: " + verified.Error);
                else
                {
                    var parsed = UpdateManifestParser.Parse(verified.Payload, platform);
                    // SchemaGate returns at once and leaves the receipt untouched.
                    if (parsed.Kind == ManifestKind.SchemaGate)
                        return new UpdateCheck(UpdateState.CannotSelfUpdate, parsed.Manifest, parsed.Reason);
                    if (parsed.Kind == ManifestKind.Bad) log("update: payload refused: " + parsed.Reason);
                    else if (parsed.Manifest.seq < receipt.highestSeenSeq)
                        log($"update: replayed manifest refused (seq {parsed.Manifest.seq} < {receipt.highestSeenSeq})");
                    else return Accept(store, receipt, parsed.Manifest, runningBuildId);
                }
            }
            // Offline: an accepted build other than the running one still
            // holds the update requirement.
            if (receipt.acceptedBuildId.Length > 0 && receipt.acceptedBuildId != runningBuildId)
                return new UpdateCheck(UpdateState.BlockedOffline, null, "update required: " + receipt.acceptedBuildId);
            // Reached online too, when the manifest was refused and no other build has been
            // accepted.
            return new UpdateCheck(UpdateState.Normal, null, null);
        }

        private static UpdateCheck Accept(ReceiptStore store, UpdateReceipt r, UpdateManifest m, string runningBuildId)
        {
            // Both seq fields take the manifest's seq. This never lowers the floor because the
            // replay check has already passed.
            r.highestSeenSeq = r.acceptedSeq = m.seq;
            r.acceptedBuildId = m.buildId;
            // Clear failed ONLY when the new build is DIFFERENT.
            if (r.failed.buildId.Length > 0 && r.failed.buildId != m.buildId) r.failed = new FailedInstall();
            // Saved before the state is chosen, so acceptance is recorded even when the running
            // build already matches.
            store.Save(r);
            // A matching running build wins over any recorded failure for the same build.
            if (m.buildId == runningBuildId) return new UpdateCheck(UpdateState.Normal, m, null);
            if (r.failed.buildId == m.buildId)
                return new UpdateCheck(UpdateState.UpdateFailed, m, "failed before: " + r.failed.at);
            return new UpdateCheck(UpdateState.UpdateRequired, m, null);
        }

        public static void RecordFailure(ReceiptStore store, string buildId, long seq, DateTime atUtc)
        {
            var r = store.Load();
            // Overwrites any earlier record, so only one failed build is ever kept.
            r.failed = new FailedInstall { buildId = buildId, seq = seq, at = atUtc.ToString("yyyy-MM-ddTHH:mm:ssZ") };
            store.Save(r);
        }

        // Clearing `failed` lets the same build be offered again.
        public static void ClearFailure(ReceiptStore store)
        {
            // Leaves the accepted build and seq fields unchanged, so the next check can return
            // UpdateRequired again.
            var r = store.Load();
            r.failed = new FailedInstall();
            store.Save(r);
        }
    }

    // Orchestrates one check, download and staging. The seams (transport,
    // keys) are injectable so the core is testable without scene content.
    public sealed class UpdateService
    {
        /// <summary>
        /// Cast to int seconds for UnityWebRequest.timeout.
        /// </summary>
        public const double PointerTimeoutSeconds = 5d;
        /// <summary>
        /// Cap of 64 KiB, applied both while downloading and again in Evaluate.
        /// </summary>
        public const int PointerMaxBytes = 65536;

        private readonly string _updateUrl;
        private readonly string _platform;
        private readonly string _runningBuildId;
        // Injected seam; defaults to the baked keys.
        private readonly IReadOnlyList<UpdateKey> _keys;
        private readonly Action<string> _log;
        /// <summary>
        /// Static cache, filled on the first Rehearsal read and shared by every instance for the
        /// rest of the process.
        /// </summary>
        private static bool? _rehearsal;

        public UpdateService(string updateUrl, string platform, string runningBuildId,
                             string persistentDataPath, string installDir,
                             IReadOnlyList<UpdateKey> keys = null, Action<string> log = null)
        {
            // The trailing slash is trimmed so PointerUrl and PackageUrl insert exactly one. An
            // empty value makes Check skip the fetch.
            _updateUrl = (updateUrl ?? "").TrimEnd('/');
            _platform = platform;
            _runningBuildId = runningBuildId ?? "";
            // Injected keys replace the baked set entirely; they are not added to it.
            _keys = keys ?? UpdateKeys.Baked;
            _log = log ?? (_ => { });
            Receipt = new ReceiptStore(persistentDataPath);
            InstallDir = installDir;
        }

        // True when the release stamp adds a rehearsal key to the baked ones.
        public static bool Rehearsal
        {
            get
            {
                // Computed once per process, so later changes to release.json are not seen.
                if (!_rehearsal.HasValue)
                {
                    try
                    {
                        var path = Path.Combine(Application.streamingAssetsPath, "release.json");
                        var stamp = File.Exists(path) ? JsonUtility.FromJson<Stamp>(File.ReadAllText(path)) : null;
                        // True only when WithRehearsal returns more keys than the baked set alone.
                        _rehearsal = UpdateKeys.WithRehearsal(stamp?.version, stamp?.rehearsalKey).Count > UpdateKeys.Baked.Count;
                    }
                    catch (Exception e) when (e is IOException || e is ArgumentException || e is System.UnauthorizedAccessException)
                    {
                        // An unreadable stamp counts as no rehearsal and is cached as such.
                        _rehearsal = false;
                    }
                }
                return _rehearsal.Value;
            }
        }

        public ReceiptStore Receipt { get; }
        public string RunningBuildId => _runningBuildId; // what THIS process runs — never Application.version
        public bool Windows => _platform == "windows";
        public string InstallDir { get; }
        /// <summary>
        /// The update directory sits inside the install. UpdateJournal.Usable refuses journal
        /// entries named ".update" for this reason.
        /// </summary>
        public string UpdateDir => Path.Combine(InstallDir, ".update");
        public string StageDir => Path.Combine(UpdateDir, "stage");

        /// <summary>
        /// Example: platform "windows" at 1700000000 gives
        /// "&lt;base&gt;/windows/latest.json?t=1700000000", a distinct URL for each second.
        /// </summary>
        public string PointerUrl(long unixNow) => $"{_updateUrl}/{_platform}/latest.json?t={unixNow}";

        /// <summary>
        /// package.url is appended after a single slash, so it is taken as relative to the update
        /// base.
        /// </summary>
        public string PackageUrl(UpdateManifest m) => _updateUrl + "/" + m.package.url;

        public static UpdateService ForThisBuild(Action<string> log = null)
        {
            var mac = Application.platform == RuntimePlatform.OSXPlayer;
            var win = Application.platform == RuntimePlatform.WindowsPlayer;
            // The editor and every other platform get no service.
            if (!mac && !win) return null; // never outside player builds
            var dir = InstallDirFor(Application.dataPath, win);
            // The update URL and keys come from the release stamp shipped in
            // StreamingAssets.
            string url = null;
            IReadOnlyList<UpdateKey> keys = null;
            try
            {
                var path = Path.Combine(Application.streamingAssetsPath, "release.json");
                if (File.Exists(path))
                {
                    var stamp = JsonUtility.FromJson<Stamp>(File.ReadAllText(path));
                    url = stamp?.updateUrl;
                    keys = UpdateKeys.WithRehearsal(stamp?.version, stamp?.rehearsalKey);
                }
            }
            catch (Exception e) when (e is IOException || e is ArgumentException) { }
            // Null when the stamp is missing, has no update URL, or the install directory has no
            // parent.
            return !string.IsNullOrEmpty(url) && dir != null
                ? new UpdateService(url, win ? "windows" : "macos",
                    ClosedTestConfig.RunningBuildId(), Application.persistentDataPath, dir, keys, log)
                : null;
        }

        // The installed build: windows the directory holding the data
        // directory, mac the directory holding the `.app`. Null when there is
        // no such parent.
        public static string InstallDirFor(string dataPath, bool windows)
        {
            // Windows: ".../Z/Z_Data" gives ".../Z". macOS: ".../Apps/Z.app/Contents" goes up
            // twice to ".../Apps".
            var info = Directory.GetParent(dataPath);
            if (!windows) info = info == null ? null : Directory.GetParent(info.FullName);
            return info?.FullName;
        }

        // True when the persistent data directory does not lie inside the
        // install directory.
        public static bool StoreIsOutsideInstall(string installDir, string persistentDataPath)
        {
            // A trailing separator is appended so "/games/z" does not count as containing
            // "/games/zz/...". The comparison ignores case.
            var root = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar.ToString();
            var store = Path.GetFullPath(persistentDataPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar.ToString();
            return !store.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        // An envelope over the byte cap is treated as offline.
        public UpdateCheck Evaluate(string envelopeText)
            => UpdateDecision.Evaluate(Receipt, _runningBuildId, _platform,
                                       envelopeText != null && Encoding.UTF8.GetByteCount(envelopeText) > PointerMaxBytes ? null : envelopeText,
                                       _keys, _log);

        // One pointer fetch, bounded in bytes: the request is aborted as soon
        // as more than PointerMaxBytes have arrived.
        public IEnumerator Check(Action<UpdateCheck> done)
        {
            string envelope = null;
            // With no update URL the check goes straight to Evaluate(null), which applies the
            // offline rule.
            if (_updateUrl.Length > 0)
            {
                using (var rq = UnityWebRequest.Get(PointerUrl(System.DateTimeOffset.UtcNow.ToUnixTimeSeconds())))
                {
                    // 5 seconds.
                    rq.timeout = (int)PointerTimeoutSeconds;
                    var op = rq.SendWebRequest();
                    while (!op.isDone)
                    {
                        // Polled once per frame, so the abort happens on the first frame on which
                        // more than 64 KiB has arrived.
                        if (rq.downloadedBytes > PointerMaxBytes) { rq.Abort(); break; }
                        yield return null;
                    }
                    // Checked again after the loop, because the final bytes can land on the frame
                    // in which the request completes.
                    if (rq.downloadedBytes > PointerMaxBytes)
                        _log("update: pointer fetch refused: larger than 64 KB");
                    else if (rq.result == UnityWebRequest.Result.Success)
                        envelope = rq.downloadHandler.text;
                    else
                        _log("update: pointer fetch failed: " + rq.error);
                }
            }
            // Called on every path. A failed or oversized fetch passes a null envelope, which
            // counts as offline.
            done(Evaluate(envelope));
        }

        /// <summary>
        /// freeBytes is passed through unchanged to UpdatePreconditions.Check.
        /// </summary>
        public PreconditionResult CheckPreconditions(UpdateManifest m, Func<string, long?> freeBytes = null)
            => UpdatePreconditions.Check(InstallDir, m, Windows, freeBytes);

        // Injected seam for the package transport; defaults to UnityPackageFetch.
        public Func<string, string, IPackageFetch> FetchFactory { get; set; }

        public PackageDownload BeginDownload(UpdateManifest m, Func<double> now = null)
        {
            // The factory receives the package URL and a second string argument.
            var factory = FetchFactory ?? ((string url, string part) => new UnityPackageFetch(url, part));
            // Without a clock argument, timing uses Time.realtimeSinceStartupAsDouble.
            var download = new PackageDownload(factory, PackageUrl(m), m.package, UpdateDir,
                                               now ?? (() => Time.realtimeSinceStartupAsDouble), _log);
            // The download is already started when it is returned.
            download.Start();
            return download;
        }

        /// <summary>
        /// Extracts into StageDir, the "stage" directory that DeleteResidue removes later.
        /// </summary>
        public string Stage(UpdateManifest m, string zipPath)
            => UpdateExtractor.ValidateAndExtract(zipPath, StageDir, m);

        /// <summary>
        /// Records the manifest's build and seq, so the next accepted check of that build returns
        /// UpdateFailed.
        /// </summary>
        public void RecordFailure(UpdateManifest m, DateTime nowUtc)
            => UpdateDecision.RecordFailure(Receipt, m.buildId, m.seq, nowUtc);

        /// <summary>
        /// Clears only the failure record, so the same build can be offered again.
        /// </summary>
        public void Retry() => UpdateDecision.ClearFailure(Receipt);

        /// <summary>
        /// Fields read from release.json in StreamingAssets, both by ForThisBuild and by Rehearsal.
        /// </summary>
        [Serializable]
        private sealed class Stamp
        {
            public string updateUrl;
            public string version;
            public UpdateKeys.RehearsalKeyStamp rehearsalKey;
        }
    }
}
