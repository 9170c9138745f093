using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    // Cloud ownership of the settings documents. While a credential is held
    // the cloud is authoritative: bring-up reads it, local edits push to it,
    // and sign-out retires the mirror.
    public sealed class SettingsSync
    {
        /// <summary>
        /// Quiet time after a local edit before a push, so a burst of edits sends one document.
        /// </summary>
        public static readonly TimeSpan Debounce = TimeSpan.FromSeconds(3);
        public static readonly TimeSpan RetryAfterOutage = TimeSpan.FromSeconds(30);
        public const string StateFileName = "sync.json";

        readonly AccountApi _api;
        readonly Func<TimeSpan, CancellationToken, Task> _delay;
        Func<string> _token = () => null;
        SyncedDocs _lastSynced;
        /// <summary>
        /// The cloud version local edits are based on; a put carrying a different one returns
        /// VersionConflict.
        /// </summary>
        int _baseVersion = 1;
        /// <summary>
        /// Bumped on every local edit; a push compares it before and after to tell whether edits
        /// landed mid-flight.
        /// </summary>
        int _stamp;
        /// <summary>
        /// At most one push loop runs at a time; later edits only bump the stamp and the running
        /// loop picks them up.
        /// </summary>
        bool _pushing;
        Task _push = Task.CompletedTask;
        CancellationTokenSource _stop = new CancellationTokenSource();

        public SettingsSync(AccountApi api,
            Func<TimeSpan, CancellationToken, Task> delay = null)
        {
            _api = api;
            _delay = delay ?? ((span, ct) => Task.Delay(span, ct));
        }

        public void Attach(Func<string> token) { _token = token; }

        // Near-term idle point for callers and tests.
        public Task Idle { get { return _push; } }
        public bool Bound { get { return LocalProfile.AccountStore != null; } }

        public async Task SyncAsync(string publicId)
        {
            var ct = _stop.Token;
            var install = LocalProfile.Store;
            // Captured with the Store, never re-read later: bring-up may
            // correct the install store file after this point.
            var installPicks = LocalProfile.InstallClassSex;
            // No install store or a failed bind leaves everything untouched.
            if (install == null || !LocalProfile.BindAccount(publicId)) return;

            // Removing first keeps repeated sign-ins from subscribing the handler twice.
            LocalProfile.SyncedChanged -= OnLocalChanged;
            LocalProfile.SyncedChanged += OnLocalChanged;

            var store = LocalProfile.AccountStore;
            // Read before the network, so the version belongs to the store
            // bound at this point.
            var state = ReadState(store);
            _baseVersion = state.version;
            _lastSynced = null;
            var cache = Cache();

            var token = _token();
            // Without a credential the local mirror stays as it is and nothing is pushed.
            if (string.IsNullOrEmpty(token)) return;

            var server = await _api.GetSettingsAsync(token, ct);
            if (ct.IsCancellationRequested) return;
            if (!server.Ok) return;      // offline bring-up keeps the mirror

            // A prior attempt's un-acknowledged edit is ours to retry only
            // when the persisted base matches the cloud's version.
            bool edited = state.dirty && state.version == server.SettingsVersion;

            // The file schema is a separate generation from the endpoint
            // version: the very first sign-in on an existing install pushes
            // the file it already has rather than discarding it.
            if (server.SettingsVersion == 1)
            {
                var local = SyncedDocs.Read(install, installPicks);
                if (!cache.HasContent && local.HasContent)
                {
                    // Only copied when the account cache is empty, so existing account files are
                    // never overwritten by the install files.
                    local.WriteTo(store);
                    LocalProfile.ReloadAccountFiles();
                    cache = Cache();
                }
                edited = cache.HasContent;
                if (!edited)
                {
                    Adopt(store, 1, false);
                    return;
                }
                _baseVersion = 1;
            }

            if (edited)
            {
                // Declared before the push: local inputs edited while it
                // flies are newer than what it carries, and must wait.
                var put = await _api.PutSettingsAsync(token, server.SettingsVersion, cache.ToBody(), ct);
                if (ct.IsCancellationRequested) return;
                if (put.Ok)
                {
                    Adopt(store, put.SettingsVersion, false);
                    return;
                }
                if (put.Failure != AccountFailure.VersionConflict)
                {
                    // The edit stays marked dirty on its old base, so the next bring-up can retry
                    // it when the cloud version still matches.
                    Save(store, server.SettingsVersion, true);
                    if (!IsFinal(put.Failure)) StartPush(RetryAfterOutage);
                    return;
                }
                // On a conflict the local edit loses: the fresh cloud copy below overwrites the
                // account files.
                server = await _api.GetSettingsAsync(token, ct);
                if (ct.IsCancellationRequested || !server.Ok) return;
            }

            SyncedDocs.Of(server).WriteTo(store);
            LocalProfile.ReloadAccountFiles();
            Adopt(store, server.SettingsVersion, false);
        }

        static SyncedDocs Cache()
        {
            return SyncedDocs.Read(LocalProfile.AccountStore, LocalProfile.Settings.classSex);
        }

        public void Unbind()
        {
            LocalProfile.SyncedChanged -= OnLocalChanged;
            // Cancels any push in flight and gives the next binding a fresh source; the old loop's
            // finally sees a different token and leaves _pushing alone.
            _stop.Cancel();
            _stop = new CancellationTokenSource();
            _pushing = false;
            LocalProfile.UnbindAccount();
        }

        void Adopt(LocalProfileStore store, int version, bool dirty)
        {
            _baseVersion = version;
            // The base must reflect what the files actually hold.
            _lastSynced = Cache();
            Save(store, version, dirty);
        }

        void OnLocalChanged()
        {
            // Not guarded: a save that lands while a push is in flight rides
            // the next round, so the document that flew is never recorded as
            // carrying it.
            _stamp++;
            var store = LocalProfile.AccountStore;
            if (store == null) return;
            // Persisted dirty at once, so an edit survives a restart before the debounce fires.
            Save(store, _baseVersion, true);
            StartPush(Debounce);
        }

        void StartPush(TimeSpan firstWait)
        {
            if (_pushing) return;
            _pushing = true;
            _push = PushAsync(firstWait);
        }

        async Task PushAsync(TimeSpan wait)
        {
            var ct = _stop.Token;
            // After a version conflict the push must not start from a base it
            // knows is stale, even when the cache didn't move.
            bool pull = false;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // The first wait is the debounce or the outage retry; a conflict sets it to
                    // zero so the pull happens at once.
                    await _delay(wait, ct);
                    if (ct.IsCancellationRequested) return;
                    var store = LocalProfile.AccountStore;
                    var token = _token();
                    if (store == null || string.IsNullOrEmpty(token)) return;

                    if (pull)
                    {
                        var server = await _api.GetSettingsAsync(token, ct);
                        if (ct.IsCancellationRequested) return;
                        if (server.Ok)
                        {
                            SyncedDocs.Of(server).WriteTo(store);
                            LocalProfile.ReloadAccountFiles();
                            Adopt(store, server.SettingsVersion, false);
                            // The pulled copy replaces local files, so edits that lost the
                            // conflict are dropped rather than re-pushed.
                            return;
                        }
                        if (IsFinal(server.Failure)) return;
                        wait = RetryAfterOutage;
                        continue;
                    }

                    // Inputs are captured before the request flies: whatever
                    // changes during the flight belongs to the next round.
                    int stamp = _stamp;
                    var docs = Cache();
                    // Skips the round trip when edits were reverted back to the last synced
                    // content.
                    if (docs.Equals(_lastSynced))
                    {
                        // The mirror already carries exactly what the local
                        // files hold: no round trip is needed.
                        Save(store, _baseVersion, false);
                        return;
                    }

                    var put = await _api.PutSettingsAsync(token, _baseVersion, docs.ToBody(), ct);
                    if (ct.IsCancellationRequested) return;
                    if (put.Ok)
                    {
                        _baseVersion = put.SettingsVersion;
                        _lastSynced = docs;
                        if (stamp == _stamp)
                        {
                            Save(store, _baseVersion, false);
                            return;
                        }
                        // Edits arrived during the flight, so the state stays dirty and another
                        // debounced round follows.
                        wait = Debounce;
                        continue;
                    }
                    if (put.Failure == AccountFailure.VersionConflict)
                    {
                        pull = true;
                        wait = TimeSpan.Zero;
                        continue;
                    }
                    // Final failures end the loop with the state file still dirty, for the next
                    // bring-up to resolve.
                    if (IsFinal(put.Failure)) return;
                    wait = RetryAfterOutage;
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Only the loop of the current binding may clear the flag; a cancelled older loop
                // must not release a newer one.
                if (ct == _stop.Token) _pushing = false;
            }
        }

        /// <summary>
        /// Failures that retrying cannot cure; any other failure waits RetryAfterOutage and tries
        /// again.
        /// </summary>
        static bool IsFinal(AccountFailure failure)
        {
            return failure == AccountFailure.Unauthorized
                || failure == AccountFailure.NeedsTos
                || failure == AccountFailure.TooLarge
                || failure == AccountFailure.PendingDelete;
        }

        [Serializable]
        sealed class StateDto { public int version = 1; public bool dirty; }

        static StateDto ReadState(LocalProfileStore store)
        {
            try
            {
                var path = store.PathOf(StateFileName);
                var parsed = System.IO.File.Exists(path)
                    ? JsonUtility.FromJson<StateDto>(System.IO.File.ReadAllText(path)) : null;
                // A missing, unreadable or below-1 version file falls back to version 1, not
                // dirty.
                if (parsed != null && parsed.version >= 1)
                    return parsed;
            }
            catch (Exception) { }
            return new StateDto();
        }

        static void Save(LocalProfileStore store, int version, bool dirty)
        {
            // Written atomically so a crash never leaves a half-written state file.
            store.WriteAtomic(StateFileName,
                JsonUtility.ToJson(new StateDto { version = version, dirty = dirty }));
        }
    }
}
