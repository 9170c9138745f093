/*
 * Provides the key list used to check update signatures. The built-in list has a single RSA key
 * with id 1. `WithRehearsal` returns that same list, whatever version and rehearsal key it is
 * given.
 */
using System;

namespace Zalrotro.Presentation.Runtime.Updater
{
    /// <summary>
    /// 更新の署名を確かめる公開鍵の束。
    /// </summary>
    public static class UpdateKeys
    {
        /// <summary>
        /// Decoded once, when the class is first used; a malformed base64 string here would make
        /// the type fail to initialise.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<UpdateKey> Baked = new UpdateKey[]
        {
            UpdateKey.FromBase64(1, UpdateKey.RsaAlg, "m0dFkSe1qTEI+fZCiBUldITdJhbLpUTdvSNjBW7u7qYoPaKgyXtcZKnlO7x2y+k9C3RsPAbUEkkLXw+WgQFx0HiXFH1D5uMLw/baKmjJP6puPnGFdr9zUKJKP7+JWyYB5a7tmccs13zY3LC1UeLVtwNV2pgXmDbjcgoo4GHkzxhZtIhGBxnEg65ggy6BYCx84qFGwPGq9R9n7+AuPyrb6l1o0LYIsh/r25Ak+wCO/xUPJ6jdgPQixcSENSmY1K9TH3ECwYIhdVzCezQ1tzidVmlbtx3GsQv9kA5CFmAmg5j8GpLhejBBj99JXXutWM74IS2sYwosMjpcvzpqft8IlDSyC4DkR47BF8Q4pFl3NixpHX9mQ7hBSVIB838p5qq0IRg9HwP3jTpEL4ZwvpHSJVGAQQ3MEpx5YInixFEgsAeCuUr8CoJveYJGWuLW3JiCWu4D+A/orZFGX8P0AJW+AVE0QPpHSSaJF9wi8jNVuHBfYYO9iyE/ZAUvhz+sxugT", "AQAB"),
        };

        /// <summary>リハーサル用の鍵を加えた束。今は焼き込みの鍵だけを返す。</summary>
        public static System.Collections.Generic.IReadOnlyList<UpdateKey> WithRehearsal(string version, RehearsalKeyStamp key)
        {
            // Both arguments are ignored here.
            return Baked;
        }

        /// <summary>
        /// Serializable so `JsonUtility` can fill `keyId`, `n` and `e` from JSON fields with the
        /// same names.
        /// </summary>
        [Serializable]
        public sealed class RehearsalKeyStamp
        {
            public int keyId;
            public string n;
            public string e;
        }
    }
}
