using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Reads the design files the client ships under StreamingAssets (design/*.json). A coroutine
    /// so callers can yield on it; exactly one of the two callbacks runs.
    /// </summary>
    public static class DesignDataService
    {
        /// <summary>
        /// Optional rewrite of every loaded text, given the relative path and the text (the skill
        /// preview export installs one before the scene loads). Null passes text through.
        /// </summary>
        public static Func<string, string, string> TextTransform;

        /// <summary>
        /// Loads <c>Application.streamingAssetsPath/relativePath</c>, e.g. "design/skills.json".
        /// </summary>
        public static IEnumerator LoadText(string relativePath, Action<string> onSuccess, Action<string> onError)
        {
            string path = Path.Combine(Application.streamingAssetsPath, relativePath);
            string text = null, error = null;
            try
            {
                text = File.ReadAllText(path);
            }
            catch (Exception e)
            {
                error = "DesignDataService: could not read " + relativePath + " (" + path + "): " + e.Message;
            }
            if (error != null)
            {
                onError?.Invoke(error);
                yield break;
            }
            if (TextTransform != null) text = TextTransform(relativePath, text);
            onSuccess?.Invoke(text);
        }
    }
}
