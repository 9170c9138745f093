using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>
    /// Verifies signed game-entry tokens.
    /// The key set is parsed into ECDsa once and swapped as a whole. Token ids
    /// are remembered so a token cannot be presented twice. Only tokens for the
    /// game audience are accepted.
    /// </summary>
    public sealed class GameTokenVerifier
    {
        /// <summary>
        /// Clock tolerance applied to a token's <c>exp</c> and <c>iat</c>. Revocation
        /// entries are also kept this long past expiry. Together these bound the
        /// replay store: entries are purged once <c>exp + SkewSeconds</c> has passed,
        /// so anything a purge would let back in is already expired.
        /// </summary>
        public const int SkewSeconds = 30;
        const int PurgeEverySeconds = 10;

        readonly long _processStart;
        readonly object _gate = new object();
        Dictionary<ushort, Loaded> _keys = new Dictionary<ushort, Loaded>();
        // jti -> exp+skew. Shared state, guarded by _gate.
        readonly Dictionary<ulong, long> _seen = new Dictionary<ulong, long>();
        long _nextPurge;
        // Purges key off the largest `now` ever passed in, not the per-call
        // value: callers may pass slightly different clock reads, so a
        // stale-but-skewed `now` would otherwise throw away seen-set entries
        // whose jti is still in date.
        long _lastNow;

        /// <param name="processStartUnixSeconds">
        /// When the current process started. A token with an earlier <c>iat</c>
        /// was signed against a previous instance and is refused on principle;
        /// this is what stops a restart from dropping the seen-set and re-opening
        /// every jti inside its lifetime.
        /// </param>
        public GameTokenVerifier(long processStartUnixSeconds)
        {
            _processStart = processStartUnixSeconds;
        }

        /// <summary>
        /// Swap the key set. The incoming keys are parsed in full before anything
        /// is swapped -- a key that fails to parse keeps the current set.
        /// </summary>
        public void SetKeys(IEnumerable<TokenKey> keys)
        {
            var loaded = new Dictionary<ushort, Loaded>();
            try
            {
                foreach (var k in keys)
                {
                    // A duplicate kid fails the whole set rather than silently replacing the
                    // earlier key.
                    if (loaded.ContainsKey(k.Kid))
                        throw new ArgumentException("duplicate kid " + k.Kid);
                    var ec = ECDsa.Create();
                    try
                    {
                        ec.ImportSubjectPublicKeyInfo(k.PublicKeyDer, out _);
                        var p = ec.ExportParameters(false);
                        // This is the named-curve OID for P-256. Keys on any other curve are
                        // refused.
                        if (p.Curve.Oid.Value != "1.2.840.10045.3.1.7")
                            throw new ArgumentException("kid " + k.Kid + " is not a P-256 key");
                        loaded[k.Kid] = new Loaded { Key = ec, NotAfter = k.NotAfter };
                    }
                    catch (CryptographicException e)
                    {
                        ec.Dispose();
                        throw new ArgumentException("bad public key for kid " + k.Kid, e);
                    }
                    catch
                    {
                        ec.Dispose();
                        throw;
                    }
                }
            }
            catch
            {
                // Any failure disposes every key parsed so far and rethrows. The current set is
                // never touched, and an empty input installs an empty set.
                foreach (var l in loaded.Values) l.Key.Dispose();
                throw;
            }

            // The swap and the disposal happen under the lock Verify holds. No verification can
            // still be using an old key when it is disposed.
            lock (_gate)
            {
                var old = _keys;
                _keys = loaded;
                foreach (var l in old.Values) l.Key.Dispose();
            }
        }

        /// <summary>
        /// Verify a token and, on success, burn its jti so it cannot be presented
        /// again. Safe to call from several threads; everything runs under one lock.
        /// </summary>
        public TokenVerdict Verify(byte[] token, byte[] clientKey, long nowUnixSeconds)
        {
            lock (_gate)
            {
                // The clock only moves forward. After calls with 500, 520 and then 510, the third
                // call is checked against 520.
                if (nowUnixSeconds > _lastNow) _lastNow = nowUnixSeconds;
                return VerifyLocked(token, clientKey, _lastNow);
            }
        }

        TokenVerdict VerifyLocked(byte[] token, byte[] clientKey, long nowUnixSeconds)
        {
            if (!SignedToken.TryReadEnvelope(token, out var env))
                return Fail(TokenCheck.Malformed);

            if (env.Audience != TokenAudience.Game)
                return Fail(TokenCheck.WrongAudience);

            if (!_keys.TryGetValue(env.Kid, out var key))
                return Fail(TokenCheck.UnknownKey);
            // The key's NotAfter gets no skew allowance, unlike exp and iat.
            if (nowUnixSeconds >= key.NotAfter)
                return Fail(TokenCheck.KeyExpired);

            // The signature is checked before the payload is parsed, so only signed bytes reach
            // the payload reader.
            if (!SignedToken.SignatureValid(env, key.Key))
                return Fail(TokenCheck.BadSignature);

            if (!SignedToken.TryReadPayload(env, out var raw))
                return Fail(TokenCheck.Malformed);
            // Relies on the Game audience check above to make the payload a GamePayload.
            var p = (GamePayload) raw;

            // The signer is ours, but re-check the window: an exp millennia out
            // in a validly-signed token would sit in _seen forever.
            if (env.Exp <= env.Iat || env.Exp - env.Iat > 120)
                return Fail(TokenCheck.BadLifetime);
            if (env.Exp <= nowUnixSeconds - SkewSeconds)
                return Fail(TokenCheck.Expired);
            if (env.Iat >= nowUnixSeconds + SkewSeconds)
                return Fail(TokenCheck.NotYetValid);
            // A token issued before this process started is refused even when it is otherwise in
            // date.
            if (env.Iat < _processStart)
                return Fail(TokenCheck.BeforeProcessStart);

            // Constant-time so the check cannot be used to locate the expected
            // hash a byte at a time.
            if (clientKey == null
                || !CryptographicOperations.FixedTimeEquals(
                    GamePayload.HashClientKey(clientKey), p.ClientKeyHash))
                return Fail(TokenCheck.WrongClient);

            // The purge runs before the lookup, so it only drops jtis that the Expired check has
            // already ruled out.
            Purge(nowUnixSeconds);
            if (_seen.ContainsKey(env.Jti))
                return Fail(TokenCheck.Replayed);
            // Stored as exp + SkewSeconds, the same bound the Expired check uses. For exp = 1000
            // the entry holds 1030 and is purged once now reaches 1030; by then 1000 <= 1030 - 30,
            // so the token is already refused as Expired.
            _seen[env.Jti] = env.Exp + SkewSeconds;

            return new TokenVerdict(TokenCheck.Ok, p);
        }

        void Purge(long now)
        {
            // Scans at most once every PurgeEverySeconds of verifier time. Between scans, expired
            // entries stay in place but do no harm.
            if (now < _nextPurge) return;
            _nextPurge = now + PurgeEverySeconds;

            var dead = new List<ulong>();
            foreach (var kv in _seen)
                if (kv.Value <= now)
                    dead.Add(kv.Key);
            foreach (var d in dead) _seen.Remove(d);
        }

        static TokenVerdict Fail(TokenCheck check) => new TokenVerdict(check, null);

        sealed class Loaded { public ECDsa Key; public long NotAfter; }
    }
}
