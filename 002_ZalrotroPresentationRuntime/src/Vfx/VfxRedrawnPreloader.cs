using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Bytes-preloads the redrawn art set where StreamingAssets cannot be read with plain file
    /// I/O (Android keeps it inside the APK): the manifest beside the redrawn root lists
    /// '&lt;effectFolder&gt;/&lt;relativeFilePath&gt;' entries, each read through a web request
    /// and registered with <see cref="VfxArtSetService.RegisterPreloadedRedrawnFile"/>. Elsewhere
    /// direct reads already work and the preloader is ready at once. <see cref="IsReady"/> is the
    /// single gate the gallery and the skill lab wait on.
    /// </summary>
    public static class VfxRedrawnPreloader
    {
        public const string ManifestFileName = "manifest.txt";

        private static bool _started;

        /// <summary>The preload has finished (or was not needed on this platform).</summary>
        public static bool IsReady { get; private set; }

        /// <summary>Manifest entries that could not be read.</summary>
        public static int FailedCount { get; private set; }

        /// <summary>Yields until <see cref="IsReady"/>; usable inside any coroutine.</summary>
        public static IEnumerator WaitUntilReady()
        {
            Begin();
            while (!IsReady)
            {
                yield return null;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            if (_started)
            {
                return;
            }

            _started = true;
            if (Application.platform != RuntimePlatform.Android)
            {
                IsReady = true;
                return;
            }

            var host = new GameObject("VfxRedrawnPreloader");
            Object.DontDestroyOnLoad(host);
            host.AddComponent<Runner>().StartCoroutine(Preload(host));
        }

        private static IEnumerator Preload(GameObject host)
        {
            string root = VfxArtSetService.DefaultRedrawnRoot;
            string manifest = null;
            using (UnityWebRequest request = UnityWebRequest.Get(Path.Combine(root, ManifestFileName)))
            {
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success)
                {
                    manifest = request.downloadHandler.text;
                }
            }

            if (manifest != null)
            {
                foreach (string line in manifest.Split('\n'))
                {
                    string entry = line.Trim();
                    if (entry.Length == 0)
                    {
                        continue;
                    }

                    using (UnityWebRequest request = UnityWebRequest.Get(VfxArtSetService.RedrawnPathForManifestEntry(entry)))
                    {
                        yield return request.SendWebRequest();
                        if (request.result == UnityWebRequest.Result.Success)
                        {
                            VfxArtSetService.RegisterPreloadedRedrawnFile(entry, request.downloadHandler.data);
                        }
                        else
                        {
                            FailedCount++;
                        }
                    }
                }
            }

            IsReady = true;
            Object.Destroy(host);
        }

        /// <summary>Hosts the preload coroutine.</summary>
        private sealed class Runner : MonoBehaviour
        {
        }
    }
}
