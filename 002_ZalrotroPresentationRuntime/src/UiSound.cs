using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The shared little focus component: a detached GameObject with a small
    /// pool of AudioSources, owned by whichever world is active. There is no
    /// general-purpose audio manager.
    /// </summary>
    public static class UiSound
    {
        /// <summary>
        /// Either field may be set independently. The backend can be rebuilt while the service
        /// still holds the earlier one.
        /// </summary>
        private static UiSoundService s_service;
        private static UnityBackend s_backend;

        /// <summary>The lazily created default; tests replace it (CR-UX9).</summary>
        public static UiSoundService Service => s_service ?? (s_service = CreateDefault());

        public static void SetServiceForTests(UiSoundService service) => s_service = service;

        /// <summary>
        /// This clears only the service. The backend and its registered clips stay.
        /// </summary>
        public static void ResetForTests() => s_service = null;

        /// <summary>Surfaces forward their shared UI intents here (§EG-IG12).</summary>
        public static bool Play(UiSoundEvent e) => Service.Play(e);

        /// <summary>Surfaces' mixed-output gain: sfx times master (timer rule).</summary>
        public static float GainFor(AudioBus bus) => Service.GainFor(bus);

        /// <summary>
        /// Makes per-clip sound levels (loudnessDb, CR-P11) audible on a gameplay
        /// surface's voices (replay, daylog). The surface's SkillSoundRouter decides
        /// which clip each skill plays; these find the entries when they ring.
        /// </summary>
        public static void RegisterClips(System.Collections.Generic.IEnumerable<AudioClip> clips)
        {
            if (clips == null)
            {
                return;
            }
            EnsureBackend();
            foreach (var clip in clips)
            {
                if (clip != null)
                {
                    // Clips are keyed by clip.name, so a later clip with the same name replaces
                    // the earlier one.
                    s_backend.Clips[clip.name] = clip;
                }
            }
        }

        /// <summary>Live voice count (diagnostics + tests).</summary>
        public static int ActiveVoices =>
            s_backend == null || !s_backend.IsAlive ? 0 : s_backend.PlayingCount;

        /// <summary>Clips wired so far (diagnostics + tests).</summary>
        public static int RegisteredClipCount =>
            s_backend == null ? 0 : s_backend.Clips.Count;

        /// <summary>
        /// Global AudioListener volume = Mute in Background (CR-P13): 0 while
        /// muting and unfocused. Mutes every source at once — LevelAudio and
        /// voices don't route through the mixer.
        /// </summary>
        public static void ApplyListener()
        {
            // Volume drops to 0 only when the window is unfocused, settings exist, and
            // mute-in-background is on. Missing settings keep audio on.
            var settings = LocalProfile.Settings;
            AudioListener.volume = Service.WindowFocused
                || settings == null || !settings.muteInBackground ? 1f : 0f;
        }

        private static UiSoundService CreateDefault()
        {
            EnsureBackend();
            return new UiSoundService(s_backend,
                () =>
                {
                    // The loader runs on each settings read, so the profile is loaded before first
                    // use rather than at construction.
                    LocalProfile.EnsureLoaded();
                    return LocalProfile.Settings;
                },
                () => Random.value)
            {
                // Seeds focus from the current window state. FocusRelay keeps it current
                // afterwards.
                WindowFocused = Application.isFocused
            };
        }

        private static void EnsureBackend()
        {
            // Unity's overloaded null makes IsAlive false once the GameObject is destroyed. A
            // rebuild then reuses the old clip dictionary, so registrations survive.
            if (s_backend != null && s_backend.IsAlive)
            {
                return;
            }
            var clips = s_backend != null ? s_backend.Clips : new System.Collections.Generic.Dictionary<string, AudioClip>();
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            var go = new GameObject("UiSound") { hideFlags = HideFlags.HideAndDontSave };
            // DontDestroyOnLoad is valid only in play mode, so edit-mode use skips it.
            if (Application.isPlaying)
            {
                Object.DontDestroyOnLoad(go);
            }
            s_backend = new UnityBackend(go, clips);
            // focus relay: the scene convention for a behaviour-bearing
            // component without scene machinery (EquipmentManager pattern)
            go.AddComponent<FocusRelay>();
        }

        private sealed class UnityBackend : IUiSoundBackend
        {
            /// <summary>
            /// At most six UI sounds are tracked by the pool.
            /// </summary>
            private const int Voices = 6;
            private readonly GameObject _go;
            private readonly AudioSource[] _sources = new AudioSource[Voices];
            private int _next;

            public readonly System.Collections.Generic.Dictionary<string, AudioClip> Clips;

            public UnityBackend(GameObject go, System.Collections.Generic.Dictionary<string, AudioClip> clips)
            {
                _go = go;
                Clips = clips;
                for (var i = 0; i < Voices; i++)
                {
                    var src = go.AddComponent<AudioSource>();
                    src.playOnAwake = false;
                    src.spatialBlend = 0f; // UI sounds are flat 2D (audio-ui.md §Voice model)
                    _sources[i] = src;
                }
            }

            public bool IsAlive => _go != null;

            public int PlayingCount
            {
                get
                {
                    var n = 0;
                    foreach (var s in _sources)
                    {
                        if (s != null && s.isPlaying)
                        {
                            n++;
                        }
                    }
                    return n;
                }
            }

            public bool HasClip(string clipId) => Clips.ContainsKey(clipId);

            public void Play(string clipId, float volume, float pitch)
            {
                // An unregistered clip id plays nothing and does not advance the voice cursor.
                if (!Clips.TryGetValue(clipId, out var clip))
                {
                    return; // wired or authored later
                }
                var src = _sources[_next];
                // Voices are taken round-robin, so the seventh play reuses the first source.
                _next = (_next + 1) % Voices; // oldest-wins steal
                src.pitch = pitch;
                src.PlayOneShot(clip, volume);
            }
        }

        private sealed class FocusRelay : MonoBehaviour
        {
            private void OnApplicationFocus(bool focused)
            {
                // Focus is stored only once a service exists. ApplyListener still runs and creates
                // the service on demand.
                if (s_service != null)
                {
                    s_service.WindowFocused = focused;
                }
                ApplyListener();
            }
        }
    }
}
