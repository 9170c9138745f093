using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zalrotro.Presentation.Runtime {
    /// <summary>The master peak limiter, attached to every AudioListener. Instant attack,
    /// release smoothed: a peak that would clip gets the gain pulled down THIS sample, so no
    /// gained sample exceeds <see cref="Ceiling"/> (0.891, -1 dBFS), and the gain then climbs
    /// back towards 1.</summary>
    public sealed class MasterLimiter : MonoBehaviour
    {
        public const float Ceiling = 0.891f; // -1 dBFS
        public const float ReleaseSeconds = 0.15f;

        float _gain = 1f;
        /// <summary>
        /// This value is a placeholder until Awake reads the real output rate.
        /// </summary>
        float _coef = ReleaseCoef(48000);

        /// <summary>The per-sample recurrence, pure so tests drive it directly: a peak that
        /// would clip pulls the gain down THIS sample (instant attack), otherwise the gain
        /// climbs back towards 1 by the release coefficient.</summary>
        public static float NextGain(float gain, float peak, float ceiling, float releaseCoef)
        {
            // Release is applied first, then capped. Example: gain 1 with peak 1.2 gives next =
            // 0.891 / 1.2 ≈ 0.7425.
            var next = gain + (1f - gain) * releaseCoef;
            // Peak 0 never triggers the cap, so there is no division by zero.
            if (peak * next > ceiling) next = ceiling / peak;
            return next;
        }

        /// <summary>Per-sample release coefficient for a 150 ms time constant.</summary>
        public static float ReleaseCoef(int sampleRate) => 1f - Mathf.Exp(-1f / (ReleaseSeconds * Mathf.Max(1, sampleRate)));

        void Awake() => _coef = ReleaseCoef(AudioSettings.outputSampleRate);

        void OnAudioFilterRead(float[] data, int channels)
        {
            var gain = _gain;
            // One gain value per frame, applied to every channel, keeps the stereo image intact. A
            // trailing partial frame is left unprocessed.
            for (var i = 0; i + channels <= data.Length; i += channels)
            {
                var peak = 0f;
                for (var c = 0; c < channels; c++)
                {
                    var v = data[i + c];
                    if (v < 0) v = -v;
                    if (v > peak) peak = v;
                }
                gain = NextGain(gain, peak, Ceiling, _coef);
                for (var c = 0; c < channels; c++) data[i + c] *= gain;
            }
            // Gain carries over between audio callbacks, so the release continues across buffers.
            _gain = gain;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            AttachAll();
            // AfterSceneLoad covers only the first scene. Scenes loaded later are covered here,
            // and AttachAll skips listeners that already have a limiter.
            SceneManager.sceneLoaded += (_, _) => AttachAll();
        }

        static void AttachAll()
        {
            // Inactive listeners are included so they are already limited when enabled.
            foreach (var listener in FindObjectsByType<AudioListener>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (listener.GetComponent<MasterLimiter>() == null) listener.gameObject.AddComponent<MasterLimiter>();
            }
        }
    }
}
