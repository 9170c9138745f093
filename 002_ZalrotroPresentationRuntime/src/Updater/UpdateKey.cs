/*
 * Holds one RSA public key as raw modulus and exponent bytes, plus a numeric id and an algorithm
 * name that `UpdateEnvelope.Verify` matches against each signature's `keyId` and `alg`.
 */
using System;

namespace Zalrotro.Presentation.Runtime.Updater
{
    /// <summary>
    /// 更新の署名を確かめる RSA 公開鍵。
    /// </summary>
    public sealed class UpdateKey
    {
        /// <summary>
        /// The only algorithm name `Verify` accepts, both on a signature and on a key.
        /// </summary>
        public const string RsaAlg = "rsa-pkcs1-sha256";
        public readonly int KeyId;
        public readonly string Alg;
        /// <summary>
        /// Unsigned big-endian bytes, the layout `RSAParameters` expects.
        /// </summary>
        public readonly byte[] Modulus;
        public readonly byte[] Exponent;

        public UpdateKey(int keyId, string alg, byte[] modulus, byte[] exponent)
        {
            KeyId = keyId;
            Alg = alg;
            Modulus = modulus;
            Exponent = exponent;
        }

        /// <summary>
        /// Throws `FormatException` when either string is not valid base64.
        /// </summary>
        public static UpdateKey FromBase64(int keyId, string alg, string n, string e)
            => new UpdateKey(keyId, alg, Convert.FromBase64String(n), Convert.FromBase64String(e));
    }
}
