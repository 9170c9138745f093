using System;

namespace Zalrotro.Presentation.Runtime.Updater
{
    /// <summary>
    /// What the forced-update panel shows for a given update state. Pure Logic (no Unity types): the
    /// UI maps a model to text/visibility and is covered through it, so the wording rules — never say
    /// "patch" or "server restarting", always MB sizes, the mirror note shown for every network failure
    /// — are testable without a device. Server-agnostic: a refused connection reads like any other
    /// unreachable update server.
    /// </summary>
    public sealed class UpdatePanelModel
    {
        public string Title { get; private set; } = "";
        public string Body { get; private set; } = "";
        public UpdatePhase Phase { get; private set; } = UpdatePhase.None;

        public bool ShowUpdate { get; private set; }
        public bool ShowCancel { get; private set; }
        public bool ShowRetry { get; private set; }
        public bool ShowLink { get; private set; }

        /// <summary>Progress bar value 0..1.</summary>
        public float Progress { get; private set; }

        /// <summary>e.g. "22MB / 90MB", with ETA once speed is meaningful.</summary>
        public string ProgressText { get; private set; } = "";

        /// <summary>True while the run must not start.</summary>
        public bool LocksPlay { get; private set; }

        /// <summary>True while the panel must be on screen.</summary>
        public bool PanelShown => Phase != UpdatePhase.None && Phase != UpdatePhase.Checking;

        public static UpdatePanelModel None() => new UpdatePanelModel();

        /// <summary>The version being checked but no update known yet: play is locked (LocksPlay)
        /// but no panel shows.</summary>
        public static UpdatePanelModel Checking() => new UpdatePanelModel { Phase = UpdatePhase.Checking, LocksPlay = true };

        // ----------- states -----------

        private static string VersionText(UpdateManifest m) =>
            !string.IsNullOrEmpty(m.version) ? (m.version.StartsWith("v") ? m.version : "v" + m.version) : m.buildId;

        /// <summary>Always whole megabytes, never bytes.</summary>
        public static string SizeText(long bytes) =>
            Loc.T("update.mb", ("mb", Math.Max(1L, (bytes + (1L << 19)) / (1L << 20))));

        /// <summary>
        /// The title carries both version and size; VersionText prefers the manifest version with a
        /// single leading "v", and falls back to buildId when version is empty.
        /// </summary>
        public static UpdatePanelModel Required(UpdateManifest m) => new UpdatePanelModel
        {
            Phase = UpdatePhase.Required,
            LocksPlay = true,
            // The flow always starts by asking: the player reads the body and taps UPDATE — no
            // auto-download. SizeText's 1MB floor is display-only defense.
            ShowUpdate = true,
            ShowLink = true,
            Title = Loc.T("update.title.required", ("version", VersionText(m)), ("size", SizeText(m.package.size))),
            Body = Loc.T("update.body.required"),
        };

        /// <summary>Download finished, package not yet verified/launched: no panel action is
        /// possible.</summary>
        public static UpdatePanelModel Preparing() => new UpdatePanelModel
        {
            Phase = UpdatePhase.Preparing,
            LocksPlay = true,
            Title = Loc.T("update.title.preparing"),
            Body = Loc.T("update.body.preparing"),
        };

        public static UpdatePanelModel Downloading(long total) => new UpdatePanelModel
        {
            Phase = UpdatePhase.Downloading,
            LocksPlay = true,
            ShowCancel = true,
            Title = Loc.T("update.title.downloading"),
            Body = Loc.T("update.body.downloading"),
            ProgressText = Loc.T("update.progress.start", ("total", SizeText(total))),
        };

        public static UpdatePanelModel Installing() => new UpdatePanelModel
        {
            Phase = UpdatePhase.Installing,
            LocksPlay = true,
            // Install finishes by replacing our own files; the game state is local and intact, so
            // copy must say "data is safe" and never "restart".
            Title = Loc.T("update.title.installing"),
            Body = Loc.T("update.body.installing"),
            Progress = 1f,
        };

        /// <summary>
        /// The reason becomes the body verbatim, so callers pass player copy from PreconditionText,
        /// DownloadText or the top-level texts, never raw exception text.
        /// </summary>
        public static UpdatePanelModel Failed(string reason) => new UpdatePanelModel
        {
            Phase = UpdatePhase.Failed,
            LocksPlay = true,
            ShowRetry = true,
            ShowLink = true,
            Title = Loc.T("update.title.failed"),
            Body = reason,
        };

        public static UpdatePanelModel Blocked() => new UpdatePanelModel
        {
            Phase = UpdatePhase.Blocked,
            LocksPlay = true,
            ShowRetry = true,
            ShowLink = true,
            Title = Loc.T("update.title.blocked"),
            Body = Loc.T("update.body.blocked"),
        };

        public static UpdatePanelModel CannotSelfUpdate() => new UpdatePanelModel
        {
            Phase = UpdatePhase.CannotSelfUpdate,
            LocksPlay = true,
            ShowLink = true, // the download page is the remedy, not a retry
            Title = Loc.T("update.title.cannot"),
            Body = Loc.T("update.body.cannot"),
        };

        /// <summary>
        /// Play is not locked here and there are no buttons, so the panel informs without blocking
        /// the run.
        /// </summary>
        public static UpdatePanelModel ServerUpdating() => new UpdatePanelModel
        {
            Phase = UpdatePhase.ServerUpdating,
            Title = Loc.T("update.title.serverUpdating"),
            Body = Loc.T("update.body.serverUpdating"),
        };

        public static UpdatePanelModel Finishing() => new UpdatePanelModel
        {
            Phase = UpdatePhase.Finishing,
            LocksPlay = true,
            Title = Loc.T("update.title.finishing"),
            Body = Loc.T("update.body.finishing"),
        };

        /// <summary>
        /// Shares the Finishing phase, so anything switching on Phase treats repair like finishing;
        /// only the title, body and link differ.
        /// </summary>
        public static UpdatePanelModel Repairing() => new UpdatePanelModel
        {
            Phase = UpdatePhase.Finishing,
            LocksPlay = true,
            ShowLink = true,
            Title = Loc.T("update.title.repairing"),
            Body = Loc.T("update.body.repairing"),
        };

        public static UpdatePanelModel Starting() => new UpdatePanelModel
        {
            Phase = UpdatePhase.Starting,
            LocksPlay = true,
            Title = Loc.T("update.title.starting"),
            Body = Loc.T("update.body.starting"),
        };

        // ----------- progress -----------

        /// <summary>Smoothed only by the caller's sampling cadence (a few Hz is plenty); the ETA hides
        /// during the first second so a fresh connection doesn't flash a wild estimate.</summary>
        public static double EtaSeconds(long bytes, long total, double elapsedSeconds)
        {
            // -1 means "no ETA": nothing downloaded yet, under one second elapsed, or nothing left
            // (total at or below bytes).
            if (bytes <= 0 || elapsedSeconds < 1.0 || total <= bytes) return -1;
            // Average speed over the whole download, e.g. 30 MB in 10 s gives 3 MB/s, so 60 MB
            // left reads as 20 s.
            double speed = bytes / elapsedSeconds; // bytes/s
            return (total - bytes) / speed;
        }

        /// <summary>Apply ground truth from the download (never an invented percent): 22 MB / 90 MB.</summary>
        public void SetProgress(long bytes, long total, double elapsedSeconds)
        {
            // Ignored outside Downloading so a late sample cannot overwrite a later state; a zero
            // or unknown total would divide by zero.
            if (Phase != UpdatePhase.Downloading || total <= 0) return;
            // Clamped because bytes can exceed a stale total.
            Progress = Math.Min(1f, (float)bytes / total);
            double eta = EtaSeconds(bytes, total, elapsedSeconds);
            // Done is floored and total rounded to the nearest MB with a 1 MB floor, matching
            // SizeText; e.g. 23,592,960 of 94,371,840 bytes reads "22 / 90".
            string sizes = Loc.T("update.progress", ("done", bytes / (1L << 20)), ("total", Math.Max(1L, (total + (1L << 19)) / (1L << 20))));
            ProgressText = eta < 0 ? sizes :
                sizes + "  -  " + Loc.T(eta >= 90 ? "update.left.min" : "update.left.sec", ("n", eta >= 90 ? (int)Math.Ceiling(eta / 60.0) : (int)Math.Ceiling(eta)));
        }

        // ----------- error text (plain language, never paths/HRESULT for players) -----------

        public static string PreconditionText(PreconditionResult r)
        {
            switch (r.Failure)
            {
                case PreconditionFailure.NotDedicatedFolder: return Loc.T("update.err.folder", ("detail", r.Detail));
                case PreconditionFailure.NotWritable: return Loc.T("update.err.notWritable", ("detail", r.Detail));
                case PreconditionFailure.OneDrive: return Loc.T("update.err.oneDrive", ("detail", r.Detail));
                case PreconditionFailure.Translocated: return Loc.T("update.err.translocated");
                // Needed space rounds up, unlike SizeText, so the player is never told less than
                // is required; e.g. 1 byte shows 1 MB.
                case PreconditionFailure.DiskSpace: return Loc.T("update.err.disk", ("mb", Math.Max(1L, (r.BytesNeeded + (1L << 20) - 1) / (1L << 20))));
                case PreconditionFailure.Busy: return Loc.T("update.err.inProgress");
                default: return Loc.T("update.err.helper");
            }
        }

        /// <summary>Network is always "try again or use the mirror" — server-agnostic copy.</summary>
        public static string DownloadText(DownloadFailure f, string detail)
        {
            switch (f)
            {
                // The detail is expected to be a byte count; if it fails to parse, need stays 0
                // and the text falls back to the 1 MB floor.
                case DownloadFailure.DiskFull: { long.TryParse(detail, out long need); return Loc.T("update.err.disk", ("mb", Math.Max(1L, (need + (1L << 20) - 1) / (1L << 20)))); }
                case DownloadFailure.HashMismatch: return Loc.T("update.err.hash");
                // Every other failure, including a refused connection, gets the same network copy.
                default: return Loc.T("update.err.network");
            }
        }

        // ----------- top-level error copy (one sentence each; internals stay in the log) -----------

        public static string StageText(string refusal) => Loc.T("update.err.stage", ("detail", refusal));

        public static string SignText() => Loc.T("update.err.sign");

        public static string HelperText() => Loc.T("update.err.helper");

        public static string RolledBackText() => Loc.T("update.err.rolledBack");

        public static string FailedBeforeText() => Loc.T("update.err.before");

        public static string RecoverFailedText() => Loc.T("update.err.recover");

        /// <summary>Pre-download state → startup panel (None when nothing is to be shown).</summary>
        public static UpdatePanelModel ForCheck(UpdateCheck c)
        {
            switch (c.State)
            {
                case UpdateState.UpdateRequired: return Required(c.Manifest);
                case UpdateState.UpdateFailed: return Failed(FailedBeforeText());
                case UpdateState.BlockedOffline: return Blocked();
                case UpdateState.CannotSelfUpdate: return CannotSelfUpdate();
                // Any other state shows no panel.
                default: return None();
            }
        }

        /// <summary>A deterministic wire-version mismatch reads as an update, not a network error:
        /// the player still needs the one sentence that says what to do. Genuine network errors keep
        /// the panel silent.</summary>
        public static bool MismatchOffersUpdate(UpdateCheck c) =>
            c.State == UpdateState.UpdateRequired || c.State == UpdateState.UpdateFailed;
    }
}
