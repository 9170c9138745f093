using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Zalrotro.Presentation.Runtime.Updater;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Drives the updater UI on the Title screen: the launch rule's outcome (waiting, recovery, rollback
    /// recording), the version check, and the update install. Thin glue — every decision is in the updater classes.</summary>
    public sealed class TitleUpdateCoordinator
    {
        public const float QuitAfterMessageSeconds = 5f;
        public const int ConsumeTries = 20;
        public const float ConsumeRetrySeconds = 0.5f;

        private readonly MonoBehaviour _host;
        private readonly TitleView _title;
        private readonly UpdateService _svc;
        private readonly Action<string> _log;
        private readonly Action _quit;
        private UpdateCheck _check;
        private UpdateInstaller _installer;

        /// <summary>
        /// Static, so it persists across Title screen reloads and the launch rule runs once per
        /// process.
        /// </summary>
        public static bool StartupDone;
        public UpdatePanelModel Model { get; private set; } = UpdatePanelModel.None();
        public bool LocksPlay => Model.LocksPlay;

        public TitleUpdateCoordinator(MonoBehaviour host, TitleView title, UpdateService svc,
            string downloadUrl, Action quit, Action<string> log)
        {
            _host = host;
            _title = title;
            _svc = svc;
            _quit = quit;
            // A null log is replaced by a no-op, so every _log call can skip a null check.
            _log = log ?? (_ => { });
            _title.SetDownloadUrl(downloadUrl);
            _title.UpdateClicked += OnUpdateClicked;
            // Cancel is a no-op until an install has been started.
            _title.UpdateCancelClicked += () => _installer?.Cancel();
            // Retry after a dead check retries the check; after a failed recovery start it runs the
            // launch rule again.
            _title.UpdateRetryClicked += OnRetry;
        }

        private void SetModel(UpdatePanelModel m)
        {
            Model = m;
            _log("update: panel " + m.Phase);
            _title.SetUpdateModel(m);
        }

        private bool _afterRollback;
        private bool _recoverFailed;
        private string[] _args;

        /// <summary>Called once the Title screen is showing.</summary>
        public void Begin(string[] args)
        {
            if (StartupDone)
            {
                return;
            }

            StartupDone = true;
            _args = args;
            _recoverFailed = false;
            var nonce = UpdateLaunchRule.NonceFromArgs(args);
            var dir = _svc.UpdateDir;
            var journal = UpdateJournal.Read(dir);
            // Only check the lock when there IS a journal: polling it at every launch would treat a
            // lock-dir or filesystem error as a dead updater and start a SECOND update over a healthy one.
            var busy = false;
            // A journal at its final step needs no lock probe; busy stays false.
            if (journal != null && !UpdateJournal.IsFinalStep(journal.step))
            {
                using (var held = UpdateLock.TryAcquire(dir))
                {
                    // A null handle means another process holds the lock. The handle is disposed
                    // right away, so this process never keeps it.
                    busy = held == null;
                }
            }

            var decision = UpdateLaunchRule.Decide(journal, nonce, busy, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            _log("update: launch rule " + decision.Action + (journal != null ? " (journal " + journal.step + ")" : ""));
            switch (decision.Action)
            {
                case LaunchAction.Wait:
                    // Only the "starting" key picks the Starting panel; any other Wait key shows
                    // Finishing.
                    SetModel(decision.MessageKey == "update.title.starting"
                        ? UpdatePanelModel.Starting()
                        : UpdatePanelModel.Finishing());
                    _host.StartCoroutine(QuitSoon());
                    break;
                case LaunchAction.Block:
                    // This assumes Block only comes with a non-null journal; a null journal here
                    // would throw.
                    _log("update: " + UpdateJournal.PathIn(dir) + " is unreadable or unusable (step '" +
                         journal.step + "', " + journal.entries.Length + " entries): not starting; repair or download the full game");
                    _recoverFailed = true;
                    SetModel(UpdatePanelModel.Failed(UpdatePanelModel.RecoverFailedText()));
                    break;
                case LaunchAction.StartRecovery:
                    if (StartRecovery())
                    {
                        SetModel(UpdatePanelModel.Repairing());
                        _host.StartCoroutine(QuitSoon());
                    }
                    else
                    {
                        _recoverFailed = true;
                        SetModel(UpdatePanelModel.Failed(UpdatePanelModel.RecoverFailedText()));
                    }
                    break;
                case LaunchAction.WriteMarker:
                    // The marker file is disk I/O: the frame renders first, and the version check
                    // never waits on the disk.
                    _host.StartCoroutine(MarkerAtFirstFrame(nonce));
                    RunCheck();
                    break;
                case LaunchAction.FinishStuck:
                    _host.StartCoroutine(MarkerAtFirstFrame(nonce));
                    RunCheck();
                    break;
                case LaunchAction.RecordFailure:
                    // The rollback is only KNOWN to have happened once the record is on disk. The panel
                    // says "checking" meanwhile, so the player never reads a version that is about to change.
                    SetModel(UpdatePanelModel.Checking());
                    _host.StartCoroutine(ConsumeThenCheck(dir));
                    break;
            }
        }

        private IEnumerator MarkerAtFirstFrame(string nonce)
        {
            yield return null; // the frame first; the record's disk I/O behind it
            // The marker may not be writable yet on the first frame: retry a bounded number of times.
            for (var i = 0; i < ConsumeTries; i++)
            {
                if (UpdateLaunchRule.MarkStarted(_svc.UpdateDir, nonce))
                {
                    break;
                }

                yield return new WaitForSecondsRealtime(ConsumeRetrySeconds);
            }
        }

        private IEnumerator ConsumeThenCheck(string dir)
        {
            for (var i = 0; i < ConsumeTries; i++)
            {
                // The assignment is intentional: _afterRollback records whether the consume
                // succeeded, and OnChecked reads it.
                if (_afterRollback = UpdateLaunchRule.ConsumeFinishedJournal(dir, _svc.Receipt, DateTime.UtcNow))
                {
                    break;
                }

                // If the journal is gone or no longer records a failure, there is nothing to record:
                // check now, with no rolled-back notice.
                var seen = UpdateJournal.Read(dir);
                if (seen == null || (seen.step != "rolledback" && seen.step != "failed"))
                {
                    break;
                }

                yield return new WaitForSecondsRealtime(ConsumeRetrySeconds);
            }

            // Reached when every retry failed or the journal no longer recorded a failure; either
            // way the check still runs.
            if (!_afterRollback)
            {
                _log("update: could not record the failed update: the lock stayed busy");
            }

            RunCheck();
        }

        /// <summary>Quits once the message has been shown, so the updater can take over.</summary>
        private IEnumerator QuitSoon()
        {
            yield return new WaitForSecondsRealtime(QuitAfterMessageSeconds);
            _quit();
        }

        private bool StartRecovery()
        {
            try
            {
                // Any IOException or access error below counts as a failed recovery start, which
                // the player can retry.
                if (_svc.Windows)
                {
                    // On Windows the release ships its own repair script.
                    if (!File.Exists(Path.Combine(_svc.InstallDir, "ZALROTRO-repair.cmd")))
                    {
                        return false;
                    }
                }
                else
                {
                    UpdateHelper.CopyScript(Application.streamingAssetsPath, _svc.UpdateDir, false);
                }

                var start = UpdateHelper.RecoverStart(_svc.InstallDir, _svc.UpdateDir, _svc.Windows,
                    Process.GetCurrentProcess().Id);
                return UpdateHelper.TryStart(start, _log);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                _log("update: recovery helper not started: " + e.Message);
                return false;
            }
        }

        private void RunCheck()
        {
            SetModel(UpdatePanelModel.Checking());
            _host.StartCoroutine(_svc.Check(OnChecked));
        }

        private void OnChecked(UpdateCheck c)
        {
            _check = c;
            // The rollback notice is shown on the first check after recording it, and only when that
            // check failed or is offline.
            var rolledBack = _afterRollback && (c.State == UpdateState.UpdateFailed ||
                                                c.State == UpdateState.BlockedOffline);
            // The flag is cleared after one use, so later checks never repeat the rollback notice.
            _afterRollback = false;
            SetModel(rolledBack ? UpdatePanelModel.Failed(UpdatePanelModel.RolledBackText())
                : UpdatePanelModel.ForCheck(c));
            if (UpdateService.Rehearsal
                && Environment.GetEnvironmentVariable("ZALROTRO_REHEARSAL_AUTOUPDATE") == "1"
                && Model.Phase == UpdatePhase.Required)
            {
                OnUpdateClicked();
            }
        }

        public void OnRetry()
        {
            if (_recoverFailed)
            {
                // The static guard is reset so that Begin re-runs the launch rule instead of
                // returning at once.
                StartupDone = false; // Begin is one shot per launch
                Begin(_args);
                return;
            }

            _svc.Retry();
            RunCheck();
        }

        private void OnUpdateClicked()
        {
            // Reached only after a check has stored _check. Clicks during an install that is
            // already running are ignored.
            var m = _check.Manifest;
            if (m == null || m.package == null || Model.Phase == UpdatePhase.Preparing
                || Model.Phase == UpdatePhase.Downloading || Model.Phase == UpdatePhase.Installing)
            {
                return;
            }

            _installer = new UpdateInstaller(_svc, m, UpdateInstaller.ForThisPlayer(_svc, _quit, _log));
            _installer.PanelChanged += SetModel;
            _host.StartCoroutine(_installer.Run());
        }

        /// <summary>Server reported a version mismatch (a stale client).</summary>
        public void OnServerMismatch()
        {
            // The update button stays hidden until a fresh check confirms an update is actually
            // available.
            _title.SetMismatchCanUpdate(false); // never offer an update that is not actually there yet
            _host.StartCoroutine(_svc.Check(c =>
            {
                _check = c;
                if (UpdatePanelModel.MismatchOffersUpdate(c))
                {
                    _title.SetMismatchCanUpdate(true);
                }
                else if (c.State == UpdateState.UpdateAvailable)
                {
                    SetModel(UpdatePanelModel.ServerUpdating());
                }
                else
                {
                    SetModel(UpdatePanelModel.ForCheck(c));
                }
            }));
        }

        /// <summary>Server recovered from the mismatch window — drop the server-updating note.</summary>
        public void ClearTransient()
        {
            // Only the server-updating note is cleared; any other panel state is left as it is.
            if (Model.Phase == UpdatePhase.ServerUpdating)
            {
                SetModel(UpdatePanelModel.None());
            }
        }
    }
}
