/*
 * Downloads one update package and decides whether it can be kept. `PackageDownload` is polled:
 * `Start` clears old `.part` files and opens the first fetch through the injected factory, then
 * each `Tick` watches progress and reacts when the fetch ends. A stall, going past the declared
 * size, or a transfer error deletes the `.part` file and starts again from byte 0, up to
 * `MaxNetworkRestarts` times. A finished file that fails the size or SHA-256 check gets
 * `MaxHashRestarts` more tries. A full disk ends the download at once. `UnityPackageFetch` is the
 * `UnityWebRequest`-backed fetch that the factory normally returns.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;

namespace Zalrotro.Presentation.Runtime.Updater
{
    /// <summary>失敗の形</summary>
    public enum DownloadFailure { None, Network, HashMismatch, DiskFull }

    /// <summary>
    /// 転送の実体を抜いた形（実体は `UnityPackageFetch`）
    /// </summary>
    public interface IPackageFetch
    {
        /// <summary>
        /// Becomes true when the transfer ends, whether it succeeded or failed; `Tick` reads
        /// `Error` and `DiskFull` only after this is true.
        /// </summary>
        bool IsDone { get; }
        /// <summary>
        /// Must grow while bytes arrive, because `Tick` treats any increase as progress when it
        /// looks for stalls.
        /// </summary>
        long BytesDownloaded { get; }

        /// <summary>失敗時の記録。null なら成功か未完了。</summary>
        string Error { get; }
        /// <summary>記録が「保存先の場が足りない」の形だった。</summary>
        bool DiskFull { get; }
        /// <summary>
        /// Stops the transfer; `Tick` calls it before every stall or oversize restart.
        /// </summary>
        void Abort();
        void Dispose();
    }

    /// <summary>
    /// 更新包の転送。`.part` へ落とし、止まったら・宣言より大きければ・失敗したら 0 バイトから
    /// やり直す。完了後にサイズと SHA-256 を確かめてから `.zip` へ移す。
    /// </summary>
    public sealed class PackageDownload
    {
        public const double StallSeconds = 30d;
        public const int MaxNetworkRestarts = 3;
        public const int MaxHashRestarts = 1;

        /// <summary>
        /// Factory called with (url, part path) once per attempt; each call must start a new
        /// transfer into that path.
        /// </summary>
        private readonly Func<string, string, IPackageFetch> _begin;
        private readonly string _url;
        private readonly UpdatePackage _package;
        private readonly string _updateDir;
        /// <summary>
        /// Clock in seconds, since the stall test compares its differences against `StallSeconds`
        /// (30).
        /// </summary>
        private readonly Func<double> _now;
        private readonly Action<string> _log;
        private IPackageFetch _fetch;
        /// <summary>
        /// Highest byte count seen on the current attempt; `Begin` resets it to 0.
        /// </summary>
        private long _lastBytes;
        /// <summary>
        /// Clock reading at the last byte increase; a gap of more than 30 s from this counts as a
        /// stall.
        /// </summary>
        private double _lastProgressAt;
        /// <summary>
        /// Shared by stall, oversize and transfer-error restarts, and never reset, so the limit
        /// covers the whole download.
        /// </summary>
        private int _networkRestarts;
        /// <summary>
        /// Counts re-downloads after a size or hash refusal; these do not add to the network
        /// counter.
        /// </summary>
        private int _hashRestarts;

        public PackageDownload(Func<string, string, IPackageFetch> begin, string url, UpdatePackage package, string updateDir, Func<double> now, Action<string> log = null)
        {
            _begin = begin;
            _url = url;
            _package = package;
            _updateDir = updateDir;
            _now = now;
            _log = log ?? (_ => { });
        }

        public DownloadState State { get; private set; }
        public DownloadFailure Failure { get; private set; }
        public string FailureDetail { get; private set; }
        /// <summary>
        /// Reads 0 once `Restart` has cleared the fetch after a final network failure.
        /// </summary>
        public long BytesDownloaded => _fetch?.BytesDownloaded ?? 0L;
        /// <summary>
        /// The file name comes from the expected hash, so each package version gets its own part
        /// and zip name in `_updateDir`.
        /// </summary>
        public string PartPath => Path.Combine(_updateDir, _package.sha256 + ".zip.part");
        public string ZipPath => Path.Combine(_updateDir, _package.sha256 + ".zip");

        /// <summary>
        /// Must be called before `Tick`: it sets `Running` and creates the first fetch that `Tick`
        /// reads from.
        /// </summary>
        public void Start()
        {
            Directory.CreateDirectory(_updateDir);
            // Removes every `.part` file in the directory, not only this package's, so no partial
            // files from earlier runs are left behind.
            foreach (var stale in Directory.GetFiles(_updateDir, "*.part"))
            {
                File.Delete(stale);
            }
            State = DownloadState.Running;
            Begin();
        }

        private void Begin()
        {
            // Disposing a fetch that `Tick` already disposed is harmless, because
            // `UnityPackageFetch.Dispose` returns early on a second call.
            _fetch?.Dispose();
            _fetch = _begin(_url, PartPath);
            _lastBytes = 0L;
            _lastProgressAt = _now();
        }

        /// <summary>
        /// Has no effect unless the download is running, so a finished or failed download keeps its
        /// state and files.
        /// </summary>
        public void Cancel()
        {
            if (State != DownloadState.Running)
            {
                return;
            }
            _fetch?.Abort();
            _fetch?.Dispose();
            DeletePart();
            State = DownloadState.Cancelled;
        }

        /// <summary>
        /// Call repeatedly while `Running`; each call either keeps waiting, restarts, fails, or
        /// finishes, and then returns the resulting state.
        /// </summary>
        public DownloadState Tick()
        {
            if (State != DownloadState.Running)
            {
                return State;
            }
            var now = _now();
            // Only an increase counts as progress, so a count that stays the same lets the stall
            // timer run on.
            if (_fetch.BytesDownloaded > _lastBytes)
            {
                _lastBytes = _fetch.BytesDownloaded;
                _lastProgressAt = now;
            }
            if (!_fetch.IsDone)
            {
                // A server sending more than the manifest's `size` is cut off early instead of
                // downloading to the end and failing the size check.
                if (_fetch.BytesDownloaded > _package.size)
                {
                    _fetch.Abort();
                    Restart(string.Format("more than the declared {0} bytes", _package.size));
                    return State;
                }
                if (now - _lastProgressAt > StallSeconds)
                {
                    _fetch.Abort();
                    Restart("no bytes for 30 s");
                }
                return State;
            }
            // Both values are read before `Dispose`, because a disposed `UnityPackageFetch` counts
            // as aborted and then reports no error and no full disk.
            var diskFull = _fetch.DiskFull;
            var error = _fetch.Error;
            _fetch.Dispose();
            // A full disk is not retried, since writing the same bytes again would fail the same
            // way.
            if (diskFull)
            {
                DeletePart();
                // 必要な空き容量（包＋展開後＋余裕 200 MiB）
                Fail(DownloadFailure.DiskFull, (_package.size + _package.unpackedSize + 200L * 1024L * 1024L).ToString());
            }
            else if (error != null)
            {
                // Any other transfer error is treated like a stall and uses up one network
                // restart.
                Restart(error);
            }
            else
            {
                CheckAndFinish();
            }
            return State;
        }

        /// <summary>
        /// Deletes the partial file and starts again from byte 0.
        /// </summary>
        private void Restart(string why)
        {
            _fetch?.Dispose();
            _fetch = null;
            DeletePart();
            // With a limit of 3, restarts happen while the counter is 0, 1 or 2; the fourth
            // problem fails the download, so there are four network attempts at most.
            if (_networkRestarts >= MaxNetworkRestarts)
            {
                Fail(DownloadFailure.Network, why);
                return;
            }
            _networkRestarts++;
            _log(string.Format("update: download restarted from byte 0 ({0}), restart {1}/{2}", why, _networkRestarts, MaxNetworkRestarts));
            Begin();
        }

        /// <summary>
        /// Runs only after a transfer that reported no error; missing file, wrong length and wrong
        /// hash are checked in that order, and the cheap checks come before the hash.
        /// </summary>
        private void CheckAndFinish()
        {
            string problem = null;
            if (!File.Exists(PartPath))
            {
                problem = "part file missing";
            }
            else if (new FileInfo(PartPath).Length != _package.size)
            {
                problem = string.Format("size {0} != {1}", new FileInfo(PartPath).Length, _package.size);
            }
            else if (!Sha256Matches(PartPath))
            {
                problem = "sha256 mismatch";
            }
            if (problem != null)
            {
                DeletePart();
                _log("update: package refused (" + problem + "); possibly a host problem");
                // With `MaxHashRestarts` = 1, the first refusal downloads again and the second
                // fails with `HashMismatch`, giving the refusal reason as the detail.
                if (_hashRestarts >= MaxHashRestarts)
                {
                    Fail(DownloadFailure.HashMismatch, problem);
                    return;
                }
                _hashRestarts++;
                Begin();
                return;
            }
            // An existing zip for the same hash is removed first, because `File.Move` will not
            // overwrite an existing target.
            if (File.Exists(ZipPath))
            {
                File.Delete(ZipPath);
            }
            File.Move(PartPath, ZipPath);
            State = DownloadState.Succeeded;
        }

        private bool Sha256Matches(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                // The digest is turned into lowercase hex with no dashes and compared exactly, so
                // the manifest's `sha256` must be lowercase hex too.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() == _package.sha256;
            }
        }

        private void Fail(DownloadFailure kind, string detail)
        {
            Failure = kind;
            FailureDetail = detail;
            State = DownloadState.Failed;
        }

        /// <summary>
        /// IO and access errors are ignored, so a locked or vanished part file cannot block a
        /// restart, cancel or failure.
        /// </summary>
        private void DeletePart()
        {
            try
            {
                if (File.Exists(PartPath))
                {
                    File.Delete(PartPath);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// UnityWebRequest で更新包をファイルへ落とす転送の実体。
    /// </summary>
    public sealed class UnityPackageFetch : IPackageFetch, IDisposable
    {
        /// <summary>
        /// One request per attempt; a restart builds a new `UnityPackageFetch` through the factory.
        /// </summary>
        private readonly UnityWebRequest _request;
        private readonly UnityWebRequestAsyncOperation _op;
        private bool _aborted;
        private bool _disposed;

        /// <summary>
        /// The request is sent at once, so the transfer starts as soon as the object exists.
        /// </summary>
        public UnityPackageFetch(string url, string partPath)
        {
            _request = UnityWebRequest.Get(url);
            _request.downloadHandler = new DownloadHandlerFile(partPath) { removeFileOnAbort = true };
            _request.timeout = 0;  // 時間切れなし（止まりは呼び出し側が見張る）
            _op = _request.SendWebRequest();
        }

        /// <summary>
        /// After `Abort` or `Dispose` this is true at once, without waiting for Unity to finish the
        /// request.
        /// </summary>
        public bool IsDone => _aborted || _op.isDone;
        /// <summary>
        /// Reads 0 once aborted, so the disposed request is never touched.
        /// </summary>
        public long BytesDownloaded => _aborted ? 0 : (long)_request.downloadedBytes;
        public string Error
        {
            get
            {
                // Returns null for an aborted, running or successful request; otherwise it gives
                // Unity's error text, or the result name when that text is null.
                if (_aborted || !_op.isDone || _request.result == UnityWebRequest.Result.Success)
                {
                    return null;
                }
                return _request.error ?? _request.result.ToString();
            }
        }
        // 失敗の記録に "space" か "disk" が含まれていれば容量不足とみなす
        public bool DiskFull => !_aborted && Error != null && (Error.IndexOf("space", StringComparison.OrdinalIgnoreCase) >= 0 || Error.IndexOf("disk", StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// Can be called more than once; only the first call aborts the request.
        /// </summary>
        public void Abort()
        {
            if (_aborted)
            {
                return;
            }
            _aborted = true;
            _request.Abort();  // removeFileOnAbort で書きかけのファイルも消える
        }

        /// <summary>
        /// Also marks the fetch as aborted, so the properties stop reading the disposed request.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _aborted = true;
            _request.Dispose();
        }
    }
}
