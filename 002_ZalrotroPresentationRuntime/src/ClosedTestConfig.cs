using System;
using System.IO;
using Zalrotro.Server.Net.Protocol;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The closed-test build's editable settings (CP14). An asset at a fixed path so a release edit
    /// is one commit and every build reads the same values.
    /// </summary>
    [CreateAssetMenu(fileName = "ClosedTestConfig", menuName = "Zalrotro/Closed Test Config")]
    public sealed class ClosedTestConfig : ScriptableObject
    {
        /// <summary>The fixed asset path the editor bootstrap creates and the title loads.</summary>
        public const string AssetPath = "Assets/Presentation/UI/ClosedTestConfig.asset";

        [Tooltip("host:port of the closed-test server. Edit before a release.")]
        public string serverAddress = "127.0.0.1:7777";

        [Tooltip("Where a player downloads the newest build. Edit before a release.")]
        public string downloadUrl = "https://game.example/";

        [Header("Player accounts (AC08). Off until beta day: the title keeps the nickname + test code login.")]
        [Tooltip("True switches the title to the Discord / Google login and the account game token (the server must run in token mode).")]
        public bool accountLogin;

        [Tooltip("Base URL of the account service (https; plain http only to localhost).")]
        public string accountServiceUrl = "https://account.game.example";

        [Tooltip("Support page the shop's help links open (https on game.example). Empty = accountServiceUrl + /v1/support.")]
        public string supportUrl = "";

        [Tooltip("Public OAuth client ids (not secrets). A provider with an empty id is not offered.")]
        public string discordClientId = "";

        public string googleClientId = "";

        /// <summary>The stamped release.json values when they carry a non-empty server address or
        /// download URL, else the inspector fields unchanged.</summary>
        public static (string serverAddress, string downloadUrl) ApplyStamp(
            string stampJson, string serverAddress, string downloadUrl)
        {
            // Any stamp field that is null or empty keeps its inspector value, so a partial stamp
            // overrides only what it carries.
            StampValues stamp = null;
            try
            {
                stamp = string.IsNullOrEmpty(stampJson) ? null : JsonUtility.FromJson<StampValues>(stampJson);
            }
            catch (ArgumentException)
            {
                // JsonUtility throws ArgumentException on malformed JSON; any other exception
                // still propagates.
                stamp = null; // a malformed stamp falls back to the inspector values
            }

            if (stamp == null)
                return (serverAddress, downloadUrl);
            // Each field falls back on its own: a stamp with only downloadUrl still uses the
            // inspector serverAddress.
            return (string.IsNullOrEmpty(stamp.serverAddress) ? serverAddress : stamp.serverAddress,
                string.IsNullOrEmpty(stamp.downloadUrl) ? downloadUrl : stamp.downloadUrl);
        }

        [Serializable]
        private sealed class StampValues
        {
            public string serverAddress;
            public string downloadUrl;
        }

        /// <summary>The build's release identity (from the release.json in streaming assets), read once and cached.</summary>
        private static string _runningBuildId;

        /// <summary>The fallback label for a build with no stamped identity — what a local/dev build shows
        /// instead of a version it does not know.</summary>
        public const string DevBuildId = "dev";

        /// <summary>The running build's identity from the release.json in streaming assets, or
        /// <see cref="DevBuildId"/> when it is missing or unreadable.</summary>
        public static string RunningBuildId()
        {
            // The cache holds for the process lifetime, so a release.json changed after the first
            // call is not seen.
            if (_runningBuildId != null)
                return _runningBuildId;
            string stampJson = null;
            try
            {
                var stampPath = Path.Combine(Application.streamingAssetsPath, "release.json");
                if (File.Exists(stampPath))
                    stampJson = File.ReadAllText(stampPath);
            }
            catch (Exception)
            {
                // Read failures of any kind, including IO and permission errors, end up as the
                // "dev" id.
                stampJson = null; // an unreadable file counts as an unstamped build
            }

            // The cached value is never null, since BuildIdOrDev returns "dev" for an empty id, so
            // the file is read at most once.
            return _runningBuildId = BuildIdOrDev(stampJson);
        }

        /// <summary>The stamped buildId, or <see cref="DevBuildId"/> for an unstamped/dev build.</summary>
        public static string BuildIdOrDev(string stampJson)
        {
            var id = BuildIdFromStamp(stampJson);
            return id.Length > 0 ? id : DevBuildId;
        }

        /// <summary>The title/HUD label for a build identity:
        /// "version (commit)" from a "version+commit" id (v0.3.4 (789fa17)); a dev build shows "dev build".</summary>
        public static string BuildLabel(string buildId)
        {
            if (string.IsNullOrEmpty(buildId) || buildId == DevBuildId)
                return "dev build";
            // A leading or trailing '+' gives an empty version or commit, so such ids are shown
            // unchanged.
            var plus = buildId.IndexOf('+');
            if (plus <= 0 || plus >= buildId.Length - 1)
                return buildId; // not a "version+commit" id — show it as-is rather than dropping it
            var commit = buildId.Substring(plus + 1);
            // Only text before the first '-' in the commit part is kept: "0.3.4+789fa17-dirty"
            // gives "v0.3.4 (789fa17)".
            var cut = commit.IndexOf('-');
            if (cut > 0)
                commit = commit.Substring(0, cut);
            return $"v{buildId.Substring(0, plus)} ({commit})";
        }

        /// <summary>The buildId line of a release.json, or empty on a missing/malformed stamp — the lenient-read rule.</summary>
        public static string BuildIdFromStamp(string stampJson)
        {
            try
            {
                // A stamp with no buildId field yields null from the parse and is mapped to empty.
                return !string.IsNullOrEmpty(stampJson)
                    ? JsonUtility.FromJson<BuildIdStamp>(stampJson)?.buildId ?? ""
                    : "";
            }
            catch (ArgumentException)
            {
                return "";
            }
        }

        [Serializable]
        private sealed class BuildIdStamp
        {
            public string buildId;
        }

        /// <summary>The effective values after the release.json stamp overlay (AC07 stamping).</summary>
        public (string serverAddress, string downloadUrl) Resolved()
        {
            // Unlike RunningBuildId, this rereads release.json on every call.
            string stampJson = null;
            try
            {
                var stampPath = Path.Combine(Application.streamingAssetsPath, "release.json");
                if (File.Exists(stampPath))
                    stampJson = File.ReadAllText(stampPath);
            }
            catch (Exception)
            {
                stampJson = null; // an unreadable file leaves the inspector values in place
            }

            return ApplyStamp(stampJson, serverAddress, downloadUrl);
        }
    }
}
