using System;
using System.Collections.Generic;
using System.IO;
using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public static class VfxArtSetService
    {
        public static string RoRootPathOverride;

        public static string RedrawnRootPathOverride;

        public static Func<string, bool> RedrawnExistsProbe = File.Exists;

        public static VfxArtSet SelectedArtSet = VfxArtSet.RoOriginal;

        /// <summary>
        /// Resolved from the user's home folder on every read.
        /// </summary>
        public static string DefaultRoRootPath
            => ExpandHome("~/orca/projects/ZALROTRO/local/ro-assets/effects");

        public static string RoRootPath => RoRootPathOverride ?? DefaultRoRootPath;

        /// <summary>
        /// Reading streamingAssetsPath requires Unity to be running, so this getter is not
        /// Unity-free.
        /// </summary>
        public static string DefaultRedrawnRoot
            => Path.Combine(UnityEngine.Application.streamingAssetsPath, "VfxArt", "Redrawn");

        public static void ResetToDefaults()
        {
            RoRootPathOverride = null;
            RedrawnRootPathOverride = null;
            // Restores the real file check in place of any probe a test may have installed.
            RedrawnExistsProbe = File.Exists;
            SelectedArtSet = VfxArtSet.RoOriginal;
            ClearPreloadedRedrawn();
        }

        /// <summary>
        /// Cache of redrawn files bytes-preloaded through an async StreamingAssets
        /// read (Android: the file lives inside the APK's jar, unreachable by direct file-system
        /// I/O), keyed by the same full path the card resolver produces. TryReadBytes consults
        /// it before the direct read, so an unpopulated cache (desktop, EditMode tests) changes
        /// nothing and an absent key (a file the source tree lacks) still falls through to the
        /// normal NoArtMarker verdict.
        /// </summary>
        private static readonly Dictionary<string, byte[]> PreloadedRedrawn =
            new Dictionary<string, byte[]>(StringComparer.Ordinal);

        /// <summary>How many bytes-preloaded redrawn files the cache holds; white-box test surface.</summary>
        public static int PreloadedRedrawnCount => PreloadedRedrawn.Count;

        /// <summary>
        /// The full redrawn path for a manifest entry of the form
        /// '&lt;effectFolder&gt;/&lt;relativeFilePath&gt;' — the same path Resolve produces for it.
        /// Throws ArgumentException on any other shape.
        /// </summary>
        public static string RedrawnPathForManifestEntry(string manifestEntry)
        {
            if (string.IsNullOrEmpty(manifestEntry))
            {
                throw new ArgumentException("manifestEntry must not be empty", nameof(manifestEntry));
            }
            int separator = manifestEntry.IndexOf('/');
            // The first '/' splits the entry, so the folder name can never contain '/' while the
            // relative path may; a leading or trailing '/' is rejected.
            if (separator <= 0 || separator == manifestEntry.Length - 1)
            {
                throw new ArgumentException(
                    "manifestEntry must be '<effectFolder>/<relativeFilePath>', got '" + manifestEntry + "'",
                    nameof(manifestEntry));
            }
            return Path.Combine(
                RedrawnRootPath,
                manifestEntry.Substring(0, separator),
                manifestEntry.Substring(separator + 1));
        }

        /// <summary>
        /// Adds one preloaded file under the path Resolve would produce for
        /// '&lt;effectFolder&gt;/&lt;relativeFilePath&gt;'. Throws ArgumentException on a malformed
        /// entry, ArgumentNullException on null bytes.
        /// </summary>
        public static void RegisterPreloadedRedrawnFile(string manifestEntry, byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }
            // A later registration for the same path replaces the earlier bytes.
            PreloadedRedrawn[RedrawnPathForManifestEntry(manifestEntry)] = bytes;
        }

        /// <summary>Empties the preloaded cache; direct file reads apply again immediately.</summary>
        public static void ClearPreloadedRedrawn()
        {
            PreloadedRedrawn.Clear();
        }

        /// <summary>
        /// Reads a resolved file's bytes: checks the preloaded cache first under the
        /// exact resolved path, then falls back to a direct file read.
        /// </summary>
        public static bool TryReadBytes(Result result, out byte[] bytes)
        {
            if (!result.Found)
            {
                bytes = null;
                return false;
            }
            // The cache only serves the Redrawn set; original-set paths always go to disk.
            if (result.EffectiveSet == VfxArtSet.Redrawn
                && PreloadedRedrawn.TryGetValue(result.ResolvedPath, out bytes))
            {
                return true;
            }
            try
            {
                bytes = File.ReadAllBytes(result.ResolvedPath);
                return true;
            }
            catch (Exception)
            {
                bytes = null;
                return false;
            }
        }

        public static bool IsRoRootAvailable()
        {
            return Directory.Exists(RoRootPath);
        }

        public static VfxArtSet ResolveEffectiveArtSet(VfxArtSet requested)
        {
            // RoOriginal quietly falls back to Redrawn when its root folder is absent; a Redrawn
            // request is never redirected.
            return requested == VfxArtSet.RoOriginal && !IsRoRootAvailable()
                ? VfxArtSet.Redrawn
                : requested;
        }

        public static Result Resolve(string effectFolder, string relativeFilePath, VfxArtSet requested)
        {
            if (string.IsNullOrEmpty(effectFolder))
            {
                throw new ArgumentException("effectFolder must not be empty", nameof(effectFolder));
            }
            if (string.IsNullOrEmpty(relativeFilePath))
            {
                throw new ArgumentException("relativeFilePath must not be empty", nameof(relativeFilePath));
            }

            VfxArtSet effectiveSet = ResolveEffectiveArtSet(requested);
            if (effectiveSet == VfxArtSet.RoOriginal)
            {
                string originalPath = Path.Combine(RoRootPath, effectFolder, relativeFilePath);
                // The original set always checks the real file system; only the redrawn set goes
                // through the replaceable probe.
                return new Result(effectiveSet, originalPath, File.Exists(originalPath));
            }

            string redrawnPath = Path.Combine(RedrawnRootPath, effectFolder, relativeFilePath);
            return new Result(effectiveSet, redrawnPath, RedrawnExistsProbe(redrawnPath));
        }

        private static string RedrawnRootPath => RedrawnRootPathOverride ?? DefaultRedrawnRoot;

        private static string ExpandHome(string path)
        {
            if (!path.StartsWith("~"))
            {
                return path;
            }
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(home))
            {
                home = Environment.GetEnvironmentVariable("HOME");
            }
            // Substring(1) keeps the '/' after '~', so "~/x" becomes home + "/x".
            return home + path.Substring(1);
        }

        public readonly struct Result
        {
            public readonly VfxArtSet EffectiveSet;
            public readonly string ResolvedPath;
            public readonly bool Found;

            /// <summary>
            /// Inverse of Found, for reading at the call site that branches on "no art file" (renders a
            /// marker model) versus falling back (uses the other set): 'result.IsNoArtMarker' means the
            /// resolved file is absent. A named member only - no second resolution or existence check.
            /// </summary>
            public bool IsNoArtMarker => !Found;

            public Result(VfxArtSet effectiveSet, string resolvedPath, bool found)
            {
                EffectiveSet = effectiveSet;
                ResolvedPath = resolvedPath;
                Found = found;
            }
        }
    }
}
