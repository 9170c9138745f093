/*
 * Records per-frame performance samples during a scripted play session and writes them as
 * tab-separated files, one per named stage. Boot creates a persistent host only when -perfDump is
 * followed by a directory and the build is a debug build or the editor. Start then opens the
 * profiler recorders and runs either the offline scenario or the hosted-match scenario as a
 * coroutine, and finally flushes and quits. While a stage is open, Update appends one Frame per
 * frame to a shared buffer, and Tag attaches event labels to the index of the next frame to be
 * recorded. BeginStage flushes the previous stage before opening the next, so each file holds only
 * its own frames and tags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Zalrotro.Server.Net.Match;
using Zalrotro.Simulation.Events;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// <b>Only runs when asked for</b> with <c>-perfDump &lt;dir&gt;</c>, and only in a
    /// Development build or the editor.
    ///
    /// It samples every frame into a buffer while the game plays, tags the frames where
    /// something is cast/spawned/killed, writes one TSV per <b>stage</b> (title, practice,
    /// practice-load, room-joins, match), and quits.
    /// </summary>
    public sealed class PerfDump : MonoBehaviour
    {
        /// <summary>
        /// Set once Boot accepts the command-line flags, and never reset here.
        /// </summary>
        public static bool Active { get; private set; }

        /// <summary>
        /// Output directory taken from the -perfDump argument, assigned by Boot before Start runs.
        /// </summary>
        string _out;
        /// <summary>
        /// Null between stages, and while null both sampling in Update and Tag do nothing.
        /// </summary>
        string _stage;
        /// <summary>
        /// Keyed by index into _frames; several tags on the same frame are joined with commas.
        /// </summary>
        readonly Dictionary<int, string> _tags = new Dictionary<int, string>();
        /// <summary>
        /// Entries are prefixed "c:" or "g:", so a cast and a ground effect with the same skill id
        /// are tracked separately.
        /// </summary>
        readonly HashSet<string> _seenSkills = new HashSet<string>();

        /// <summary>
        /// Times are in milliseconds; -1 means the value was not captured for that frame.
        /// </summary>
        struct Frame
        {
            public float T, Dt;
            public float Main, Render, Gpu;
            public long GcBytes, Batches, SetPass, Draws, Tris;
            public int GcCount, Particles, ParticleSystems, Entities, Sprites;
        }

        /// <summary>
        /// Preallocated so the list does not grow while sampling; 200000 frames is about 33 minutes
        /// at 100 fps.
        /// </summary>
        readonly List<Frame> _frames = new List<Frame>(200000);
        /// <summary>
        /// One-element buffer reused on every GetLatestTimings call.
        /// </summary>
        readonly FrameTiming[] _ft = new FrameTiming[1];
        ProfilerRecorder _gc, _batches, _setPass, _draws, _tris;
        /// <summary>
        /// Gen-0 collection count at the previous sample, used to report the per-frame delta.
        /// </summary>
        int _gcCollections;
        /// <summary>
        /// Realtime at which the next scene-wide object scan in Update may run.
        /// </summary>
        float _nextProbe;
        SimulationRunner _runner;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string on = Arg("-perfDump");
            // Arg returns null when the flag is absent or is the last argument, so both cases
            // leave the tool off.
            if (string.IsNullOrEmpty(on) || (!Debug.isDebugBuild && !Application.isEditor)) return;
            Active = true;
            // Logs every shader variant compiled at runtime.
            if (Has("-perfDumpShaderLog")) UnityEngine.Rendering.GraphicsSettings.logWhenShaderIsCompiled = true;
            var host = new GameObject("PerfDump");
            DontDestroyOnLoad(host);
            // Start runs on a later frame, so it already sees _out.
            host.AddComponent<PerfDump>()._out = on;
        }

        static string Arg(string name)
        {
            string[] a = Environment.GetCommandLineArgs();
            // Stopping at Length - 1 means a flag in the last position has no value and yields
            // null; the first match wins.
            for (int i = 0; i < a.Length - 1; i++) if (a[i] == name) return a[i + 1];
            return null;
        }

        static bool Has(string name) => Array.IndexOf(Environment.GetCommandLineArgs(), name) >= 0;

        /// <summary>
        /// Invariant culture makes "2.5" parse the same in every locale, and a missing or
        /// unparsable value gives def.
        /// </summary>
        static float Seconds(string name, float def) =>
            float.TryParse(Arg(name), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : def;

        // Measure work, not a frame-rate cap: vsync off, and no target unless one is given.
        static void Uncap()
        {
            QualitySettings.vSyncCount = 0;
            // Without -perfDumpFps, -1 leaves the frame rate to the platform default.
            Application.targetFrameRate = int.TryParse(Arg("-perfDumpFps"), out int fps) ? fps : -1;
        }

        IEnumerator Start()
        {
            Directory.CreateDirectory(_out);
            Uncap();
            // Re-assert the uncapped frame rate on every scene change.
            SceneManager.sceneLoaded += (s, _) => { Uncap(); Tag($"scene:{s.name}"); };

            // A capacity of 1 keeps just the latest value, which Update reads through LastValue.
            _gc = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 1, ProfilerRecorderOptions.Default);
            _batches = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Batches Count", 1, ProfilerRecorderOptions.Default);
            _setPass = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count", 1, ProfilerRecorderOptions.Default);
            _draws = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.Default);
            _tris = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count", 1, ProfilerRecorderOptions.Default);
            // Baseline for the first sampled frame's GcCount.
            _gcCollections = GC.CollectionCount(0);

            Debug.Log($"PerfDump: active, dev={Debug.isDebugBuild}, screen={Screen.width}x{Screen.height}, " +
                      $"gfx={SystemInfo.graphicsDeviceName}, out={_out}");

            // -perfDumpMatch: drive the real frontend into a hosted room and match.
            yield return Has("-perfDumpMatch") ? RunMatch() : RunOffline();

            // Writes whichever stage the scenario left open, which is its last one.
            Flush();
            Debug.Log("PerfDump: done");
            Application.Quit();
        }

        void Update()
        {
            if (_stage == null) return;   // between stages
            // Timings must be captured before they are read; GetLatestTimings returns 0 when none
            // are available, and the three timing columns then hold -1.
            FrameTimingManager.CaptureFrameTimings();
            bool hasFt = FrameTimingManager.GetLatestTimings(1, _ft) != 0;

            int gc = GC.CollectionCount(0);
            var f = new Frame
            {
                T = Time.realtimeSinceStartup,
                Dt = Time.unscaledDeltaTime * 1000f,
                Main = hasFt ? (float)_ft[0].cpuMainThreadFrameTime : -1,
                Render = hasFt ? (float)_ft[0].cpuRenderThreadFrameTime : -1,
                Gpu = hasFt ? (float)_ft[0].gpuFrameTime : -1,
                GcBytes = _gc.LastValue,
                Batches = _batches.LastValue,
                SetPass = _setPass.LastValue,
                Draws = _draws.LastValue,
                Tris = _tris.LastValue,
                GcCount = gc - _gcCollections,
                Particles = -1,
                ParticleSystems = -1,
                Entities = -1,
                Sprites = -1,
            };
            _gcCollections = gc;

            // The scans below walk the whole scene, so they run at most once per realtime second,
            // and other frames keep -1 in these columns.
            if (Time.realtimeSinceStartup >= _nextProbe)
            {
                // Starts from 0 rather than -1 because it is incremented per visible sprite below.
                f.Sprites = 0;
                _nextProbe = Time.realtimeSinceStartup + 1f;
                var systems = UnityEngine.Object.FindObjectsByType<ParticleSystem>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                int count = 0, particles = 0;
                foreach (var s in systems) if (s.isPlaying) { count++; particles += s.particleCount; }
                f.ParticleSystems = count;
                f.Particles = particles;
                foreach (var r in UnityEngine.Object.FindObjectsByType<SpriteRenderer>(
                             FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    if (r.enabled && r.isVisible) f.Sprites++;
                // Retried on each probe so a runner created by a later scene load still gets
                // subscribed.
                if (_runner == null) Hook();
                // Stays -1 while no runner exists.
                if (_runner != null) f.Entities = _runner.AllEntities.Count();
            }

            _frames.Add(f);
        }

        void Hook()
        {
            var runner = UnityEngine.Object.FindFirstObjectByType<SimulationRunner>();
            // Skipping the current runner stops EventsDrained from being subscribed twice.
            if (runner == null || runner == _runner) return;
            _runner = runner;
            _runner.EventsDrained += OnEvents;
        }

        void OnEvents(IReadOnlyList<ISimEvent> events)
        {
            foreach (var ev in events)
            {
                switch (ev)
                {
                    // HashSet.Add is true only the first time in a stage, so the first cast of
                    // skill X is tagged "FIRSTcast:X" and later ones "cast:X".
                    case CastStartedEvent c: Tag((_seenSkills.Add("c:" + c.SkillId) ? "FIRSTcast:" : "cast:") + c.SkillId); break;
                    case GroundEffectSpawnedEvent g: Tag((_seenSkills.Add("g:" + g.SkillId) ? "FIRSTground:" : "ground:") + g.SkillId); break;
                    case PlayerKilledEvent: Tag("kill"); break;
                    case MatchPhaseChangedEvent m: Tag($"phase:{m.Phase}#{m.RoundNumber}"); break;
                }
            }
        }

        void Tag(string t)
        {
            if (_stage == null) return;
            // The index equals the current count, which is the slot of the frame Update will
            // append next, so the tag lands on the upcoming sample.
            int i = _frames.Count;
            // For example, "kill" followed by "phase:..." on the same frame becomes
            // "kill,phase:...".
            _tags[i] = _tags.TryGetValue(i, out string have) ? have + "," + t : t;
        }

        void BeginStage(string stage)
        {
            // Flushing first writes the previous stage under its own name and clears the buffers
            // so frame indices restart at 0.
            Flush();
            _stage = stage;
            // Each stage tags its own first casts again.
            _seenSkills.Clear();
            Debug.Log($"PerfDump: stage {stage} screen={Screen.width}x{Screen.height}");
        }

        void Flush()
        {
            // With no stage open there is nothing to write, so a second Flush in a row does
            // nothing.
            if (_stage == null) return;
            // Header columns follow the same order as the fields appended per row.
            var sb = new System.Text.StringBuilder(
                "t\tdt_ms\tmain_ms\trender_ms\tgpu_ms\tgc_bytes\tgc_count\tbatches\tsetpass\tdraws\ttris\tps_playing\tparticles\tentities\tsprites_visible\ttags\n");
            var inv = CultureInfo.InvariantCulture;
            for (int i = 0; i < _frames.Count; i++)
            {
                var f = _frames[i];
                sb.Append(f.T.ToString("F3", inv)).Append('\t').Append(f.Dt.ToString("F3", inv)).Append('\t')
                  .Append(f.Main.ToString("F3", inv)).Append('\t').Append(f.Render.ToString("F3", inv)).Append('\t')
                  .Append(f.Gpu.ToString("F3", inv)).Append('\t').Append(f.GcBytes).Append('\t').Append(f.GcCount).Append('\t')
                  .Append(f.Batches).Append('\t').Append(f.SetPass).Append('\t').Append(f.Draws).Append('\t').Append(f.Tris).Append('\t')
                  .Append(f.ParticleSystems).Append('\t').Append(f.Particles).Append('\t').Append(f.Entities).Append('\t').Append(f.Sprites).Append('\t')
                  .Append(_tags.TryGetValue(i, out string t) ? t : "").Append('\n');
            }
            // The file name comes from the stage, so reusing a stage name overwrites the earlier
            // file.
            File.WriteAllText(Path.Combine(_out, $"frames-{_stage}.tsv"), sb.ToString());
            Debug.Log($"PerfDump: wrote {_stage} ({_frames.Count} frames)");
            // Clearing frames and tags together keeps the tag indices aligned with the next
            // stage's frames.
            _frames.Clear();
            _tags.Clear();
            _stage = null;
        }

        static bool OnFrontend =>
            SceneManager.GetActiveScene().path == "Assets/Scenes/Frontend.unity";

        IEnumerator RunOffline()
        {
            float secs = Seconds("-perfDumpSeconds", 30);
            // A short settle delay before the scene is inspected; on the frontend the title stage
            // starts 8 seconds after launch.
            yield return new WaitForSecondsRealtime(3);
            if (OnFrontend)
            {
                yield return new WaitForSecondsRealtime(5);
                BeginStage("title");
                yield return new WaitForSecondsRealtime(secs);
                yield break;
            }

            // This stage covers loading until the runner is ready; if Until times out after 120 s,
            // the practice stage still begins.
            BeginStage("practice-load-" + ArenaSelection.Current);
            yield return Until(() =>
            {
                var r = UnityEngine.Object.FindFirstObjectByType<SimulationRunner>();
                return r != null && r.IsReady;
            }, 120);
            BeginStage("practice-" + ArenaSelection.Current);
            yield return new WaitForSecondsRealtime(secs);
        }

        IEnumerator RunMatch()
        {
            // Waits up to 30 s for the frontend controller and its title view.
            yield return Until(() =>
            {
                var found = UnityEngine.Object.FindFirstObjectByType<FrontendController>();
                return found != null && found.Title != null;
            }, 30);
            yield return new WaitForSecondsRealtime(5);
            BeginStage("title");
            yield return new WaitForSecondsRealtime(15);

            FrontendController fe = UnityEngine.Object.FindFirstObjectByType<FrontendController>();
            fe.Title.NicknameField.value = "Perf";
            string joinCode = Arg("-perfDumpCode");
            // Without -perfDumpCode the title's code field is left as it is.
            if (joinCode != null) fe.Title.TestCodeField.value = joinCode;
            BeginStage("connect");
            fe.PressConnect();
            yield return Until(() => fe.CurrentScreen == FrontendScreen.Lobby, 30);

            LobbyClient client = FrontendSession.Client;
            fe.PressCreate("perf room", true);
            // Waits for both the room screen and the client's room state before the owner commands
            // are sent.
            yield return Until(() => fe.CurrentScreen == FrontendScreen.Room && client.Room != null, 15);
            client.OwnerSetMode(Zalrotro.Server.Net.Protocol.RoomMode.Standard);
            // Defaults to "Warlock" when -perfDumpClass is not given.
            fe.Room.PressClass(Arg("-perfDumpClass") ?? "Warlock");
            yield return new WaitForSecondsRealtime(2);

            BeginStage("room");
            yield return new WaitForSecondsRealtime(15);

            // Written out so other clients can join this room.
            File.WriteAllText(Path.Combine(_out, "room-code.txt"), client.Room.Code);

            // Wait for the room to fill and everyone to pick a class, and time that burst.
            BeginStage("room-joins");
            // Needs at least 10 players and a non-empty ClassId in every occupied slot; null slots
            // are treated as empty and pass.
            yield return Until(() => client.Room != null
                && RoomScreenModel.PlayerCount(client.Room) >= 10
                && client.Room.TeamA.Concat(client.Room.TeamB).All(m => m == null || m.ClassId.Length > 0), 240);
            yield return new WaitForSecondsRealtime(2);

            // Any other or missing -perfDumpMap value selects WardensCross.
            var map = Arg("-perfDumpMap") == "crownfall-isles"
                ? Zalrotro.Server.Net.Protocol.RoomMap.CrownfallIsles
                : Zalrotro.Server.Net.Protocol.RoomMap.WardensCross;
            client.OwnerSettings(map, true, 20);
            yield return new WaitForSecondsRealtime(1);

            BeginStage("match");
            client.OwnerStart();
            // Ready only once the session reports a hosted match and a ready runner exists,
            // waiting up to 120 s.
            yield return Until(() =>
            {
                if (!FrontendSession.InHostedMatch) return false;
                var r = UnityEngine.Object.FindFirstObjectByType<SimulationRunner>();
                return r != null && r.IsReady;
            }, 120);
            // Hooking now tags events from the start of the match instead of waiting for the next
            // once-per-second probe.
            Hook();
            yield return new WaitForSecondsRealtime(3);

            // The null-conditional skips the toggle if no runner is found.
            UnityEngine.Object.FindFirstObjectByType<SimulationRunner>()?.SubmitReadyToggle();
            float total = Seconds("-perfDumpMatchSeconds", 150);

            string prof = Arg("-perfDumpProfile");
            // Without a profile path, the scenario simply waits out the whole match duration.
            if (prof == null) { yield return new WaitForSecondsRealtime(total); yield break; }

            // Record a bounded profiler window mid-match into a binary log.
            float at = Seconds("-perfDumpProfileAt", 45);
            float len = Seconds("-perfDumpProfileSeconds", 3);
            yield return new WaitForSecondsRealtime(at);

            // Marks the frames where profiler overhead affects the numbers.
            Tag("profiler-on");
            Profiler.logFile = prof;
            Profiler.enableBinaryLog = true;
            Profiler.enabled = true;
            yield return new WaitForSecondsRealtime(len);
            // Profiling stops before the binary log and its file are released.
            Profiler.enabled = false;
            Profiler.enableBinaryLog = false;
            Profiler.logFile = null;
            Tag("profiler-off");

            // Waits out the rest of the match; with the defaults this is 150 - 45 - 3 = 102 s, and
            // Max clamps it to 0 when at + len exceeds total.
            yield return new WaitForSecondsRealtime(Mathf.Max(0, total - at - len));
        }

        /// <summary>
        /// Polls cond once per frame; on timeout it logs and ends normally, so the caller carries
        /// on as if the condition had been met.
        /// </summary>
        static IEnumerator Until(Func<bool> cond, float timeout)
        {
            float t = Time.realtimeSinceStartup;
            while (!cond())
            {
                if (Time.realtimeSinceStartup - t > timeout) { Debug.Log("PerfDump: timed out waiting"); yield break; }
                yield return null;
            }
        }

        void OnDestroy()
        {
            // Unsubscribes so the runner no longer calls back into this destroyed component.
            if (_runner != null) _runner.EventsDrained -= OnEvents;
            _gc.Dispose(); _batches.Dispose(); _setPass.Dispose(); _draws.Dispose(); _tris.Dispose();
        }
    }
}
