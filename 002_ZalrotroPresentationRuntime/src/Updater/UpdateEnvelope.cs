/*
 * Checks a JSON envelope holding a base64 payload and a list of signatures against a set of RSA
 * keys. `Verify` rejects empty or unreadable JSON, any envelope version other than 1, a missing
 * payload or signatures, and bad base64, each with its own error text. It then tries the
 * signatures in order and returns the first one that verifies, with the decoded payload bytes and
 * that key's id wrapped in `EnvelopeResult`. The payload itself is not parsed here.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Updater
{
    /// <summary>判定の結果（Ok が真なら署名済み記録）</summary>
    public readonly struct EnvelopeResult
    {
        public readonly bool Ok;
        public readonly string Error;
        public readonly byte[] Payload;   // 署名済み記録の生のバイト
        public readonly int KeyId;
        public EnvelopeResult(bool ok, string error, byte[] payload, int keyId)
        { Ok = ok; Error = error; Payload = payload; KeyId = keyId; }
        /// <summary>
        /// A failure carries no payload and key id 0, so callers must check `Ok` before using
        /// either.
        /// </summary>
        public static EnvelopeResult Fail(string error) => new EnvelopeResult(false, error, null, 0);
    }

    /// <summary>
    /// 署名済み記録（envelope）の検証。
    /// </summary>
    public static class UpdateEnvelope
    {
        /// <summary>
        /// Field names match the JSON keys, because `JsonUtility` maps fields by name.
        /// </summary>
        [Serializable]
        private sealed class EnvelopeJson
        {
            public int envelope;
            public string payload;
            public SigJson[] sigs;
        }

        [Serializable]
        private sealed class SigJson
        {
            public int keyId;
            public string alg;
            public string sig;
        }

        /// <summary>
        /// JSON の署名済み記録を鍵束で検証し、どれか一つの RSA 署名が合えばペイロードと鍵の番号を返す。
        /// </summary>
        public static EnvelopeResult Verify(string envelopeJson, IReadOnlyList<UpdateKey> keys)
        {
            EnvelopeJson envelope;
            try
            {
                // Blank input skips parsing and ends up as the "envelope is empty" failure;
                // `JsonUtility` throws `ArgumentException` on malformed JSON, which is caught
                // below.
                envelope = string.IsNullOrWhiteSpace(envelopeJson) ? null : JsonUtility.FromJson<EnvelopeJson>(envelopeJson);
            }
            catch (ArgumentException)
            {
                return EnvelopeResult.Fail("envelope is not valid JSON");
            }
            if (envelope == null)
            {
                return EnvelopeResult.Fail("envelope is empty");
            }
            // A missing `envelope` field reads as 0, so it is refused the same way as an unknown
            // version.
            if (envelope.envelope != 1)
            {
                return EnvelopeResult.Fail("unsupported envelope version " + envelope.envelope.ToString());
            }
            if (string.IsNullOrEmpty(envelope.payload)) { return EnvelopeResult.Fail("envelope has no payload"); }
            if (envelope.sigs == null || envelope.sigs.Length == 0) { return EnvelopeResult.Fail("envelope has no signatures"); }
            byte[] payload;
            try
            {
                payload = Convert.FromBase64String(envelope.payload);
            }
            catch (FormatException)
            {
                return EnvelopeResult.Fail("payload is not base64");
            }
            foreach (var sig in envelope.sigs)
            {
                // Signatures with any other algorithm name, and null entries, are skipped without
                // causing failure.
                if (sig == null || sig.alg != UpdateKey.RsaAlg) { continue; }
                UpdateKey key = null;
                // If several keys share an id, only the first key in the list with the RSA
                // algorithm is tried.
                foreach (var candidate in keys)
                {
                    if (candidate.KeyId == sig.keyId && candidate.Alg == UpdateKey.RsaAlg) { key = candidate; break; }
                }
                if (key == null) { continue; }  // 未知の鍵は読み飛ばす
                bool verified;
                try
                {
                    // PKCS#1 v1.5 over SHA-256 of the raw decoded payload bytes, not over the
                    // base64 text.
                    using (var rsa = System.Security.Cryptography.RSA.Create())
                    {
                        rsa.ImportParameters(new System.Security.Cryptography.RSAParameters { Modulus = key.Modulus, Exponent = key.Exponent });
                        verified = rsa.VerifyData(payload, Convert.FromBase64String(sig.sig ?? ""), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                    }
                }
                catch (Exception) { continue; }  // 壊れた署名は読み飛ばす
                if (verified) { return new EnvelopeResult(true, null, payload, key.KeyId); }
            }
            // Also reached when the key list is empty or no signature names a known key id.
            return EnvelopeResult.Fail("no signature verified");
        }
    }
}
