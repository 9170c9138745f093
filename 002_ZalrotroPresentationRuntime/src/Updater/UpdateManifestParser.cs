using System;
using System.Text;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Updater
{
    // The update manifest's one validator. UnityEngine.JsonUtility IGNORES
    // unknown fields, so the resulting object carries no evidence that anything
    // beyond the known fields was looked at. Strictness therefore has to be
    // demanded explicitly, not assumed.

    public static class UpdateManifestParser
    {
        /// <summary>The manifest schema this build understands. A payload whose
        /// own schema — or whose <see cref="UpdateManifest.minUpdaterSchema"/>
        /// gate — exceeds this is HELD ("needs a newer updater"), and a payload
        /// lacking the schema field at all is BAD, not held.</summary>
        public const int KnownSchema = 1;

        /// <summary>The updater schema this build implements. Distinct from
        /// KnownSchema on purpose: the manifest schema gates how to READ the
        /// file, this one gates how to ACT on it.</summary>
        public const int UpdaterSchema = 1;

        /// <summary>The longest buildId accepted.</summary>
        public const int MaxBuildIdChars = 64;

        /// <summary>Parse, then enforce.
        /// `platform` is the platform of the tree being updated.</summary>
        public static ManifestResult Parse(byte[] payload, string platform)
        {
            // The payload is UTF-8 or rejected — never decoded leniently.
            UpdateManifest m;
            // JsonUtility and strict decoding both throw on bad input here; only these two
            // exception kinds are turned into Bad, anything else still propagates.
            try
            {
                // The second argument makes invalid byte sequences throw DecoderFallbackException
                // instead of becoming replacement characters.
                UTF8Encoding strict = new UTF8Encoding(false, true);
                m = JsonUtility.FromJson<UpdateManifest>(strict.GetString(payload));
            }
            catch (Exception ex) when (ex is ArgumentException ||
                                       ex is System.Text.DecoderFallbackException)
            { return new ManifestResult(ManifestKind.Bad, null, "payload is not valid UTF-8 JSON"); }

            // JsonUtility returns null for an empty or whitespace-only string rather than
            // throwing.
            if (m == null) return new ManifestResult(ManifestKind.Bad, null, "payload is empty");

            // The gate before the shape checks, and keyed off the vocabulary the
            // file declares about ITSELF — so a newer manifest is HELD whatever
            // else it contains.
            if (m.schema > KnownSchema || m.minUpdaterSchema > KnownSchema)
                return new ManifestResult(ManifestKind.SchemaGate, m, "needs a newer updater");

            // Check may write m.root (null to empty), so an Ok result carries the normalised root.
            string fail = Check(m, platform);
            if (fail != null) return new ManifestResult(ManifestKind.Bad, null, fail);
            return new ManifestResult(ManifestKind.Ok, m, null);
        }

        /// <summary>
        /// Returns null when every rule passes, else the first failing reason; order decides which
        /// reason is reported.
        /// </summary>
        private static string Check(UpdateManifest m, string platform)
        {
            // JsonUtility leaves a missing int at 0, so 0 here means the field was absent.
            if (m.schema < 1)                        return "schema missing";
            if (m.game != "zalrotro")               return "wrong game";
            // Exact ordinal comparison: a platform differing only in case is rejected.
            if (m.platform != platform)              return "wrong platform";
            if (m.seq < 1)                           return "seq missing";
            if (string.IsNullOrEmpty(m.buildId) || m.buildId.Length > MaxBuildIdChars)
                return "bad buildId";

            // The package url is a plain relative name — so it may carry no
            // leading slash, no scheme, no dot-dot and no backslash.
            UpdatePackage p = m.package;
            // The ".." test is a plain substring match, so a name such as "a..zip" is rejected
            // too.
            if (p == null || string.IsNullOrEmpty(p.url)
                || p.url.StartsWith("/") || p.url.Contains("://")
                || p.url.Contains("..") || p.url.Contains("\\"))
                return "bad package url";

            // Lowercase hex only; an uppercase digest fails the pattern.
            if (p.sha256 == null || !Sha256Hex.IsMatch(p.sha256)) return "bad package sha256";
            // Zero sizes would make the extractor's cumulative cap and the free-space sum
            // meaningless.
            if (p.size <= 0 || p.unpackedSize <= 0) return "bad package size";

            // root is OPTIONAL; when present it must end with a slash.
            if (m.root == null) m.root = "";          // Unity leaves a missing field null
            // With root "build/" an entry "build/x" yields relative name "x"; without the slash
            // "buildx" would also match the prefix.
            if (m.root.Length > 0 && !m.root.EndsWith("/")) return "root must end with /";

            // entries is the authoritative top-level list — never inference.
            if (m.entries == null || m.entries.Length == 0) return "no entries";
            // Duplicates are not rejected here; the extractor compares its top-level set with this
            // list, so duplicates collapse there.
            foreach (string e in m.entries)
            {
                // Exact names, no separator: a name carrying a path would let
                // the list describe a different file than the one installed.
                if (string.IsNullOrEmpty(e) || e.IndexOfAny(new char[] { '/', '\\', ':' }) >= 0
                    || e == "." || e == "..") return "bad entry name";
            }
            return null;
        }

        /// <summary>
        /// Anchored on both ends, so exactly 64 characters and nothing else.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Sha256Hex =
            new System.Text.RegularExpressions.Regex("^[0-9a-f]{64}$",
                System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
