using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Zalrotro.Presentation.Runtime.Updater
{
    /// <summary>The PLAYER's download → validate → extract → journal → hand-off
    /// coroutine. Its collaborators come in through <see cref="Env"/>, so the
    /// tests can supply their own.</summary>
    public sealed class UpdateInstaller
    {
        /// <summary>
        /// Every field has a default so a test sets only what it needs.
        /// </summary>
        public sealed class Env
        {
            public Func<double>      Now = () => 0;
            public Func<DateTime>    UtcNow = () => DateTime.UtcNow;
            public int               GamePid;                 // the handoff's gamePid
            public bool              Windows;
            public string            StreamingAssetsPath = "";
            /// <summary>
            /// Returns null when the staged app verifies, otherwise a failure text.
            /// </summary>
            public Func<string, string> VerifyStaged = _ => null;  // staged .app → failure text
            public Func<System.Diagnostics.ProcessStartInfo, bool> StartHelper =
                                       _ => false;
            public Action            Quit = () => { };
            public Func<string>      NewNonce = UpdateLaunchRule.NewNonce;
            public Func<string, long?> FreeBytes;
            /// <summary>
            /// Left null in the player env, where UpdatePreconditions.Cleanup is used.
            /// </summary>
            public Func<UpdateLock, string, bool> Cleanup;   // null → UpdatePreconditions.Cleanup
        }

        private readonly UpdateService _svc;
        private readonly UpdateManifest _m;
        private readonly Env _env;
        private bool _cancel;
        private PackageDownload _download;
        public UpdatePanelModel Panel { get; private set; }
        public event Action<UpdatePanelModel> PanelChanged;
        public bool HandedOff { get; private set; }

        /// <summary>The env the Player USES; the tests construct their own.</summary>
        public static Env ForThisPlayer(UpdateService svc, Action quit, Action<string> log) => new Env
        {
            Now = () => UnityEngine.Time.realtimeSinceStartupAsDouble,
            GamePid = System.Diagnostics.Process.GetCurrentProcess().Id,
            StreamingAssetsPath = UnityEngine.Application.streamingAssetsPath,
            Windows = svc.Windows,
            VerifyStaged = UpdateHelper.CodesignVerify,
            StartHelper = psi => (UpdateService.Rehearsal && Environment.GetEnvironmentVariable("ZALROTRO_REHEARSAL_NOHELPER") == "1") || UpdateHelper.TryStart(psi, log),
            Quit = quit,
        };

        public UpdateInstaller(UpdateService svc, UpdateManifest m, Env env)
        { _svc = svc; _m = m; _env = env; }

        public void Cancel() => _cancel = true;

        /// <summary>
        /// Panel is set before listeners run, so they read the new model.
        /// </summary>
        private void Show(UpdatePanelModel p) { Panel = p; PanelChanged?.Invoke(p); }

        /// <summary>Every non-happy path ends HERE. A CAPABILITY failure (cannot
        /// get the lock, folder not ready) is not recorded — only a failure of
        /// the download or the install is.</summary>
        private void Fail(string reason, UpdateLock holder, bool record)
        {
            // Null-tolerant: some callers have no lock or have already released it.
            holder?.Dispose();
            if (record) _svc.RecordFailure(_m, _env.UtcNow());
            Show(UpdatePanelModel.Failed(reason));
        }

        /// <summary>Preparing → Downloading(bytes, throughput) → Installing →
        /// the helper hand-off or Failed(reason). Main thread only.</summary>
        public IEnumerator Run()
        {
            Show(UpdatePanelModel.Preparing());

            // Lock + own-stale-file sweep BEFORE any byte is moved, so a second
            // instance stops here rather than racing the download.
            UpdateLock holder = UpdateLock.TryAcquire(_svc.UpdateDir);
            // Nothing was acquired, so nothing to release.
            if (holder == null) { Fail(Loc.T("update.err.inProgress"), null, record: false); yield break; }

            // Cleanup requires that the caller still holds the lock, and it
            // refuses to delete while the journal is not finished.
            PreconditionResult pre;
            try
            {
                // A false return also reads as "in progress", since an unfinished journal means a
                // helper may be working.
                if (!(_env.Cleanup ?? UpdatePreconditions.Cleanup)(holder, _svc.UpdateDir))
                { Fail(Loc.T("update.err.inProgress"), holder, record: false); yield break; }

                // Runs under the lock, so no other installer changes the folder meanwhile.
                pre = _svc.CheckPreconditions(_m, _env.FreeBytes);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { Fail(Loc.T("update.err.prepare"), holder, record: false); yield break; }
            // Preconditions are capability failures, not recorded.
            if (!pre.Ok)
                { Fail(UpdatePanelModel.PreconditionText(pre), holder, record: false); yield break; }

            // ── Downloading ──
            Show(UpdatePanelModel.Downloading(_m.package.size));
            // Now is passed so the download's own timing matches the panel's throughput.
            _download = _svc.BeginDownload(_m, _env.Now);
            double startedAt = _env.Now();
            while (true)
            {
                // Cancel is checked each frame before Tick, so a cancelled download makes no
                // further progress.
                if (_cancel)
                {
                    _download.Cancel();
                    // Released here directly, since this path does not go through Fail.
                    holder.Dispose();
                    Show(UpdatePanelModel.Required(_m));     // back to the panel, not the game
                    yield break;
                }
                // Any state other than Running ends the loop; only Failed is an error below.
                DownloadState s = _download.Tick();
                if (s != DownloadState.Running) break;
                // Elapsed seconds since the download began, for the throughput figure.
                Panel.SetProgress(_download.BytesDownloaded, _m.package.size, _env.Now() - startedAt);
                PanelChanged?.Invoke(Panel);
                yield return null;
            }
            // Reads State again rather than s; a non-failed end continues to installing.
            if (_download.State == DownloadState.Failed)
            { Fail(UpdatePanelModel.DownloadText(_download.Failure, _download.FailureDetail), holder, record: true); yield break; }

            // ── Installing ──
            Show(UpdatePanelModel.Installing());
            // Staging runs synchronously on the main thread, so one frame is yielded first.
            yield return null;                               // let the label paint

            // Null on success, else the reason.
            string fail = _svc.Stage(_m, _download.ZipPath);
            if (fail != null) { Fail(UpdatePanelModel.StageText(fail), holder, record: true); yield break; }

            // The staged app must verify before anything is handed off.
            if (!_env.Windows && _env.VerifyStaged(Path.Combine(_svc.StageDir, "ZALROTRO.app")) != null)
            { Fail(UpdatePanelModel.SignText(), holder, record: true); yield break; }

            // The journal records what the helper is about to swap.
            string nonce = _env.NewNonce();

            bool journalOk = true;
            try
            {
                // helperPid stays 0 here; only nonce, builds and entries are set before the
                // hand-off.
                var state = new JournalState
                {
                    nonce = nonce, buildFrom = _svc.RunningBuildId, buildTo = _m.buildId, helperPid = 0,
                    entries = UpdateJournal.UnionEntries(InstalledEntries(), _m.entries),
                };
                // The lock is passed so only its holder writes the journal.
                UpdateJournal.WriteHandoff(holder, _svc.UpdateDir, state, _env.UtcNow());
                UpdateHelper.CopyScript(_env.StreamingAssetsPath, _svc.UpdateDir, _env.Windows);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { journalOk = false; }
            // A half-written journal would look like a pending hand-off, so it is removed before
            // failing.
            if (!journalOk) { DropJournal(); Fail(UpdatePanelModel.HelperText(), holder, record: true); yield break; }

            // Released before starting the helper so it can take the lock itself.
            holder.Dispose();                                // around the helper's runtime
            if (!_env.StartHelper(UpdateHelper.SwapStart(_svc.UpdateDir, _env.Windows,
                                                         _env.GamePid, nonce)))
            {
                // The helper is not coming: drop the journal (ONLY if nobody
                // holds the lock — the helper may have taken it) and say so.
                using (UpdateLock check = UpdateLock.TryAcquire(_svc.UpdateDir))
                    if (check != null) DropJournal();
                // null holder: the lock was already released above.
                Fail(UpdatePanelModel.HelperText(), null, record: true);
                yield break;
            }

            // Set only once the helper has started; Quit follows immediately.
            HandedOff = true;
            _env.Quit();
        }

        /// <summary>
        /// Failure to delete is ignored; the caller is already reporting a failure.
        /// </summary>
        private void DropJournal()
        {
            try { File.Delete(UpdateJournal.PathIn(_svc.UpdateDir)); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        /// <summary>The ACTUAL top-level entries of the install folder, minus
        /// our own reserved names and platform litter.</summary>
        public List<string> InstalledEntries()
        {
            // Same filter as Strangers' allowed list, minus the manifest entries, so old files
            // absent from the new build are kept.
            var names = new List<string>();
            foreach (string p in Directory.GetFileSystemEntries(_svc.InstallDir))
            {
                string name = Path.GetFileName(p);
                if (!UpdatePreconditions.IsReservedOrLitter(name)) names.Add(name);
            }
            return names;
        }
    }
}
