using System;
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The skill sound design's runtime host: under the SimulationRunner it
    /// loads <c>design/sfx.json</c> + <c>design/skills.json</c> (+ statuses +
    /// vfx for the effect names), builds the router and the mixer, and routes
    /// drained simulation events read-only — the simulation never holds a
    /// listener pointer. Its clock is <c>UnityEngine.Time.unscaledTimeAsDouble</c>;
    /// it never writes gameplay state.
    /// </summary>
    public sealed class SkillSoundPlayer : MonoBehaviour
    {
        /// <summary>Audio sources built above the sheet's <c>maxVoices</c>.</summary>
        private const int PoolHeadroom = 4;

        public SimulationRunner simulationRunner;
        public IVfxEventSource eventSourceOverride;
        [Tooltip("Assigned by SceneBuilder: every .wav under Assets/Audio/Skills/ (looked up by file stem).")]
        public AudioClip[] clips;
        [Tooltip("Print every played / dropped / stolen sound as one '[SkillSound]' line (the capture log). Development builds and the Editor only: a release Player.log never gets these lines.")]
        public bool logPlays = true;

        private SfxSheet _sheet;
        private SfxLookups _lookups;
        private SkillSoundRouter _router;
        private SkillSoundMixer _mixer;
        private ISkillSoundBackend _backend;
        private IVfxEventSource _subscribed;
        private readonly HashSet<string> _warned = new HashSet<string>();
        private Camera _camera;
        private int _logged;

        /// <summary>Scene-wide instance so presentation code without a serialized
        /// reference can find it.</summary>
        public static SkillSoundPlayer Current { get; private set; }

        /// <summary>The mixer's record of what was played, dropped, stolen or stopped.</summary>
        public IReadOnlyList<SkillSoundLogEntry> Log
        {
            // Returns an empty list before Init, so readers never see null.
            get { return _mixer == null ? (IReadOnlyList<SkillSoundLogEntry>)Array.Empty<SkillSoundLogEntry>() : _mixer.Log; }
        }

        /// <summary>True once the design data is loaded and the router exists.</summary>
        public bool IsReady { get { return _router != null; } }

        /// <summary>The mixer, for in-process tests that need the allotment counts.</summary>
        internal SkillSoundMixer Mixer { get { return _mixer; } }

        private IVfxEventSource Source { get { return eventSourceOverride ?? (IVfxEventSource)simulationRunner; } }

        // ---- lifecycle ---------------------------------------------------

        private void OnEnable() { Current = this; }

        /// <summary>Edit-mode tests only: make this instance the scene-wide one without a runner.</summary>
        internal void MakeCurrentForTests() { Current = this; }

        /// <summary>Edit-mode tests only: set the camera used for pan and distance.</summary>
        internal void SetCameraForTests(Camera c) { _camera = c; }
        internal static void ClearCurrentForTests() { Current = null; }

        private void OnDisable()
        {
            // Only clears Current if this instance still holds it, so a later enabled player is
            // not unset.
            if (ReferenceEquals(Current, this)) Current = null;
            Unsubscribe();
        }

        private void Start()
        {
            // Tests can call Init directly, and this skips loading when the router already exists.
            if (_router == null) StartCoroutine(LoadAndInit());
        }

        /// <summary>Loads the four sheets through DesignDataService and builds router + mixer.</summary>
        internal System.Collections.IEnumerator LoadAndInit()
        {
            Dictionary<string, string> texts = new Dictionary<string, string>();
            foreach (string f in new[] { "sfx", "skills", "statuses", "vfx" })
            {
                string text = null, error = null;
                yield return DesignDataService.LoadText("design/" + f + ".json", t => text = t, e => error = e);
                if (error != null)
                {
                    // Logged, and the router stays null.
                    Debug.LogError("[SkillSound] " + error);
                    // Load stops at the first failed sheet; later sheets are not requested.
                    yield break;
                }
                texts[f] = text;
            }
            // The pool is sized before the full parse, so a broken sfx sheet still gets a pool of
            // 24 + 4.
            UnityBackend backend = new UnityBackend(gameObject, clips, SfxDefaultsMaxVoices(texts["sfx"]) + PoolHeadroom);
            try
            {
                Init(SfxSheet.Parse(texts["sfx"], "design/sfx.json"),
                     SfxLookups.Parse(texts["skills"], texts["statuses"], texts["vfx"]),
                     backend, () => UnityEngine.Random.value);
            }
            catch (Zalrotro.Simulation.DesignData.DesignDataException e)
            {
                Debug.LogError("[SkillSound] design data failed to load: " + e.Message);
            }
        }

        private static int SfxDefaultsMaxVoices(string json)
        {
            try { return SfxSheet.Parse(json, "design/sfx.json").Defaults.MaxVoices; }
            catch (Zalrotro.Simulation.DesignData.DesignDataException) { return 24; }
        }

        /// <summary>Wire the player by hand (edit-mode tests): the router, the mixer, the warnings.</summary>
        internal void Init(SfxSheet sheet, SfxLookups lookups, ISkillSoundBackend backend, Func<float> random01)
        {
            _sheet = sheet;
            _lookups = lookups;
            _backend = backend;
            // Each distinct warning is printed once per player, however many times Init runs.
            foreach (string w in sheet.Validate(lookups, backend.HasClip))
                if (_warned.Add(w)) Debug.LogWarning("[SkillSound] " + w);
            _router = new SkillSoundRouter(sheet, lookups,
                id => Source != null && Source.TryGetEntitySnapshot(id, out EntitySnapshot _),
                id => Source != null && Source.TryGetEntitySnapshot(id, out EntitySnapshot s) ? s.CurrentHeldItemId : null);
            _mixer = new SkillSoundMixer(sheet, backend, random01);
            Subscribe();
        }

        // ---- event intake ------------------------------------------------

        private void Subscribe()
        {
            IVfxEventSource source = Source;
            // Re-subscribing to the same source would add the handler twice and double every
            // sound.
            if (ReferenceEquals(source, _subscribed)) return;
            Unsubscribe();
            _subscribed = source;
            if (_subscribed != null) _subscribed.EventsDrained += HandleEvents;
        }

        private void Unsubscribe()
        {
            if (_subscribed != null) _subscribed.EventsDrained -= HandleEvents;
            _subscribed = null;
        }

        private void Update()
        {
            if (_mixer == null) return;
            // The subscription is retried each frame while no source is available yet.
            if (_subscribed == null) Subscribe();   // the runner's run loop starts after our first frame
            // The bus gain is read before Tick, so gain refreshes and due pending sounds use this
            // frame's level.
            _mixer.BusGain = UiSound.GainFor(AudioBus.Sfx);   // the same bus + global the key clicks read
            _mixer.Tick(Now);
            FlushLog();
        }

        private static double Now { get { return UnityEngine.Time.unscaledTimeAsDouble; } }

        /// <summary>IVfxEventSource.EventsDrained handler: route the drained events and hand the resulting sounds to the mixer.</summary>
        public void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            if (_router == null) return;
            double now = Now;
            foreach (SoundRequest request in _router.Feed(events, now))
                _mixer.Submit(request, ContextFor(request), now);
            FlushLog();
        }

        /// <summary>
        /// Play one cue directly (semantic cues only): a pooled one-shot,
        /// merged and capped like any other call, the world position of the
        /// source for panning and distance falloff. Returns false for an unknown cue id.
        /// </summary>
        public bool Play(string cueId, Vector3? world = null, bool own = false)
        {
            // Before Init, _sheet is null, but the _mixer check short-circuits first. No warning
            // is printed then.
            if (_mixer == null || _sheet.Cue(cueId) == null)
            {
                if (_sheet != null && _warned.Add("cue:" + cueId)) Debug.LogWarning("[SkillSound] unknown cue " + cueId);
                return false;
            }
            double now = Now;
            _mixer.Submit(new SoundRequest { Kind = SoundKind.Play, CueId = cueId, StartAt = now, Count = 1 },
                          ContextAt(world, own), now);
            FlushLog();
            return true;
        }

        /// <summary>Your own character: the runner's local entity, unless spectating or fed by an override source.</summary>
        public bool IsOwn(Zalrotro.Simulation.EntityId id)
        {
            return simulationRunner != null && eventSourceOverride == null && !simulationRunner.IsSpectatorViewer
                && id == simulationRunner.LocalEntityId;
        }

        /// <summary>Distance falloff for a world position relative to the camera (the movement step cue's gain).</summary>
        public float GainAt(Vector3? world, bool own)
        {
            if (_sheet == null || own || world == null) return 1f;
            return SkillSoundMixer.DistanceGain(_sheet.Defaults, ContextAt(world, false).DistanceCells);
        }

        /// <summary>One '[SkillSound]' Debug.Log line per new mixer-log entry (played / dropped / stolen) — the capture log. Development builds and the Editor only (so a release Player.log gets no capture lines); print each line once.</summary>
        private void FlushLog()
        {
            if (_mixer == null) return;
            IReadOnlyList<SkillSoundLogEntry> log = _mixer.Log;
            // After a trim, the index is pulled back to the last entry. Some unprinted lines can
            // be skipped and one line may repeat.
            if (_logged > log.Count) _logged = Math.Max(0, log.Count - 1);   // the mixer trimmed its log
            if (logPlays && Debug.isDebugBuild)
                for (int i = _logged; i < log.Count; i++)
                    Debug.Log("[SkillSound] " + log[i].ToString());
            // The index advances even when printing is off, so turning logPlays on later does not
            // replay old lines.
            _logged = log.Count;
        }

        private SoundContext ContextFor(SoundRequest r)
        {
            Vector3? world = null;
            // An explicit cell wins over the subject's render position.
            if (r.Cell != null) world = GridWorldMapping.CellCenterToWorld(r.Cell.Value);
            else if (r.Subject != null && Source != null && Source.TryGetRenderPosition(r.Subject.Value, out Zalrotro.Simulation.Grid.Vec2 cell))
                world = GridWorldMapping.CellPositionToWorld(cell);
            bool own = false;
            // This mirrors IsOwn: spectating or an override source never counts as own play.
            if (r.Subject != null && simulationRunner != null && eventSourceOverride == null && !simulationRunner.IsSpectatorViewer)
                own = r.Subject.Value == simulationRunner.LocalEntityId;
            return ContextAt(world, own);
        }

        private SoundContext ContextAt(Vector3? world, bool own)
        {
            SoundContext c = new SoundContext { Own = own };
            // With no position or no camera, the context stays at centre pan and distance 0, which
            // means full gain.
            if (world == null) return c;
            if (_camera == null) _camera = Camera.main;
            if (_camera == null) return c;
            c.ScreenDx = (_camera.WorldToViewportPoint(world.Value).x - 0.5f) * 2f;
            Ray ray = _camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            // The focus is where the view centre meets the ground plane y = 0. If the ray misses
            // that plane, the camera position is used.
            Vector3 focus = new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float hit)
                ? ray.GetPoint(hit) : _camera.transform.position;
            Vector3 d = world.Value - focus;
            // Height is ignored, so distance is measured on the ground plane only.
            c.DistanceCells = new Vector2(d.x, d.z).magnitude;   // one world unit per cell
            return c;
        }

        // ---- the Unity backend: a pool of AudioSources -------------------

        private sealed class UnityBackend : ISkillSoundBackend
        {
            private readonly AudioSource[] _sources;
            private readonly Dictionary<string, AudioClip> _clips;
            private readonly bool[] _held;

            public UnityBackend(GameObject host, AudioClip[] clips, int voices)
            {
                _clips = new Dictionary<string, AudioClip>();
                if (clips != null)
                    foreach (AudioClip c in clips)
                        if (c != null) _clips[c.name] = c;

                GameObject root = new GameObject("SkillSoundVoices");
                root.transform.SetParent(host.transform, false);
                _sources = new AudioSource[voices];
                _held = new bool[voices];
                for (int i = 0; i < voices; i++)
                {
                    AudioSource s = root.AddComponent<AudioSource>();
                    s.playOnAwake = false;
                    s.spatialBlend = 0;          // distance falloff is ours, not the device's
                    _sources[i] = s;
                }
            }

            public bool HasClip(string stem) { return _clips.ContainsKey(stem); }

            public float ClipSeconds(string stem)
            {
                return _clips.TryGetValue(stem, out AudioClip c) ? c.length : 0f;
            }

            public int Start(string stem, float gain, float pan, float pitch, bool loop)
            {
                // The first source that is not playing and not a held loop;
                // with none free the sound is not started (-1).
                int slot = -1;
                for (int i = 0; i < _sources.Length && slot < 0; i++)
                    if (!_sources[i].isPlaying && (!_held[i] || !_sources[i].loop)) slot = i;
                if (slot < 0) return -1;
                AudioSource s = _sources[slot];
                // The caller must ensure the stem exists, because a missing key throws here. Admit
                // checks HasClip first.
                s.clip = _clips[stem];
                s.loop = loop;
                s.volume = gain;
                s.panStereo = pan;
                s.pitch = pitch;
                s.Play();
                _held[slot] = true;
                return slot;
            }

            public void SetGain(int handle, float gain)
            {
                // -1 handles from a failed start are ignored.
                if (handle >= 0) _sources[handle].volume = gain;
            }

            public void Stop(int handle)
            {
                if (handle < 0) return;
                _sources[handle].Stop();
                // Clearing loop here lets Start treat the slot as free again.
                _sources[handle].loop = false;
                _held[handle] = false;
            }
        }
    }
}
