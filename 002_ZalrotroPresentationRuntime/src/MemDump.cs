/*
 * Measures memory when the process is started with a dump directory flag, and otherwise does
 * nothing. A load hook creates one persistent object that carries the output path. Its coroutine
 * drives the game through fixed stages: either the title or practice arena loads, or a scripted
 * hosted match. At each stage, Dump writes per-object and per-type tables and appends one totals
 * line that mixes Unity profiler numbers with process figures from external tools. The profiler
 * recorders are started before the first stage, read on every dump and disposed when the object is
 * destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Server.Net.Match;
using Zalrotro.Server.Net.Protocol;
using Debug = UnityEngine.Debug;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Memory instrumentation driven by command-line flags:
    ///   -memDump &lt;dir&gt;           dump object/GPU/process numbers at each stage
    ///   -memDumpMatch              drive a full single-player hosted match
    ///   -memDumpArtSet redrawn     select the redrawn VFX art set at boot
    /// Nothing runs without the flag.
    /// </summary>
    public sealed class MemDump : MonoBehaviour
    {
        /// <summary>
        /// Unity memory counter names in the Memory profiler category; Dump writes only those whose
        /// recorder reports Valid, so a counter that is absent in this build is skipped.
        /// </summary>
        static readonly string[] Counters =
        {
            "Total Used Memory", "Total Reserved Memory", "System Used Memory",
            "GC Used Memory", "GC Reserved Memory", "Gfx Used Memory", "Gfx Reserved Memory",
            "Texture Count", "Texture Memory", "Mesh Count", "Mesh Memory",
            "Material Count", "Material Memory", "AnimationClip Count", "AnimationClip Memory",
            "Audio Used Memory", "Asset Count", "GameObject Count", "Object Count"
        };
        /// <summary>
        /// Pairs each counter name with its recorder. Start fills it, Dump reads the current values
        /// and OnDestroy disposes them.
        /// </summary>
        readonly List<(string Name, ProfilerRecorder Rec)> _recorders = new();

        /// <summary>
        /// Runs once after the first scene loads. DontDestroyOnLoad keeps the object alive through
        /// the scene loads the stages trigger. _out is assigned right after AddComponent, and that
        /// is early enough because Unity calls Start on a later frame.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string dir = Arg("-memDump");
            if (string.IsNullOrEmpty(dir)) return;
            if (Arg("-memDumpArtSet") == "redrawn")
                VfxArtSetService.SelectedArtSet = VfxArtSet.Redrawn;
            var go = new GameObject("MemDump");
            DontDestroyOnLoad(go);
            go.AddComponent<MemDump>()._out = dir;
        }
        /// <summary>
        /// Output directory taken from the -memDump value; every file the class writes goes here.
        /// </summary>
        string _out;

        /// <summary>
        /// Returns the token after the first exact match of the flag. The loop stops one short of
        /// the end, so a flag given as the last argument yields null, the same as an absent flag.
        /// </summary>
        static string Arg(string name)
        {
            var a = Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length - 1; i++) if (a[i] == name) return a[i + 1];
            return null;
        }

        /// <summary>
        /// True if the flag appears anywhere as an exact token; it needs no value.
        /// </summary>
        static bool Has(string name) => Array.IndexOf(Environment.GetCommandLineArgs(), name) >= 0;

        /// <summary>
        /// Each nested IEnumerator yielded here runs to completion before the next line, so "done"
        /// and Quit come only after every stage has finished or timed out.
        /// </summary>
        System.Collections.IEnumerator Start()
        {
            Directory.CreateDirectory(_out);
            foreach (var c in Counters) _recorders.Add((c, ProfilerRecorder.StartNew(ProfilerCategory.Memory, c)));
            Debug.Log($"MemDump: active, dev build={Debug.isDebugBuild}, out={_out}");
            yield return Has("-memDumpMatch") ? RunMatch() : RunOffline();
            Debug.Log("MemDump: done");
            Application.Quit();
        }

        /// <summary>
        /// Compared by full asset path. RunOffline uses it to tell a title boot from a boot
        /// straight into an arena.
        /// </summary>
        static bool OnFrontend => SceneManager.GetActiveScene().path == "Assets/Scenes/Frontend.unity";

        System.Collections.IEnumerator RunOffline()
        {
            // After the initial pause, a title boot takes a single "title" dump and stops. Any
            // other boot is treated as a practice arena, and the code waits for its
            // SimulationRunner to report ready.
            yield return new WaitForSecondsRealtime(3f);
            if (OnFrontend)
            {
                yield return new WaitForSecondsRealtime(5f);
                Dump("title");
                yield break;
            }
            yield return Until(() => { var r = FindFirstObjectByType<SimulationRunner>(); return r != null && r.IsReady; }, 120f);
            yield return new WaitForSecondsRealtime(12f);
            Dump($"practice-{ArenaSelection.Current}");
            // Optional second (and further alternating) practice loads: -memDumpLoops N
            // measures the marginal cost of a repeat load into already-resident content.
            int loops = int.TryParse(Arg("-memDumpLoops"), out var n) ? Math.Max(1, n) : 1;
            var first = ArenaSelection.Current;
            // Any starting arena other than CrownfallIsles alternates with CrownfallIsles. Example
            // with loops=3 starting in WardensCross: dump practice-WardensCross, then
            // title-after-1; load CrownfallIsles and dump practice-CrownfallIsles-2, then
            // title-after-2; load WardensCross and dump practice-WardensCross-3, then
            // title-after-3 plus the retainer report.
            var other = first == ArenaId.CrownfallIsles ? ArenaId.WardensCross : ArenaId.CrownfallIsles;
            for (int i = 1; i <= loops; i++)
            {
                string sfx = loops > 1 ? "-" + i : "";
                if (i > 1)
                {
                    var arena = (i % 2 == 1) ? first : other;
                    ArenaSelection.Current = arena;
                    // Set before LoadScene so the arena scene starts practice on its own, as on
                    // the first load.
                    SimulationRunner.StartPractice = true;
                    SceneManager.LoadScene(ArenaSelection.ScenePath(arena));
                    // LoadScene takes effect on a later frame, and this pause keeps the readiness
                    // poll from finding the previous scene's runner.
                    yield return new WaitForSecondsRealtime(1f);
                    yield return Until(() => { var r = FindFirstObjectByType<SimulationRunner>(); return r != null && r.IsReady; }, 120f);
                    yield return new WaitForSecondsRealtime(12f);
                    Dump($"practice-{arena}{sfx}");
                }
                yield return BackToTitle(sfx, last: i == loops);
            }
        }

        /// <summary>
        /// The title-after and title-after-gc dumps get the loop suffix. Only the final call (last
        /// true) goes on to the retainer report.
        /// </summary>
        System.Collections.IEnumerator BackToTitle(string sfx = "", bool last = true)
        {
            // Same teardown as the title button: end any session, note a left
            // hosted match, then load the title scene.
            if (FrontendSession.InHostedMatch)
            {
                FrontendSession.End();
                FrontendSession.ReturnNotice = Loc.T("title.leftMatch");
                FrontendSession.ReturnNoticeIsError = false;
            }
            else if (FrontendSession.IsActive)
            {
                FrontendSession.End();
            }
            // The title scene reads this flag to know it is being returned to, not booted fresh.
            LaunchRouting.ReturnedToFrontend = true;
            SceneManager.LoadScene("Assets/Scenes/Frontend.unity");
            yield return new WaitForSecondsRealtime(8f);
            Dump($"title-after{sfx}");
            // The managed collection runs first so objects it frees no longer hold assets.
            // UnloadUnusedAssets can then release them before the second measurement.
            GC.Collect();
            // Unloads unreferenced unused assets, then re-measure after a beat.
            yield return Resources.UnloadUnusedAssets();
            yield return new WaitForSecondsRealtime(2f);
            Dump($"title-after-gc{sfx}");
            if (!last) yield break;
            // Which objects does the title state keep alive? Report referrer
            // chains from every loaded MonoBehaviour and ScriptableObject.
            var roots = new List<UnityEngine.Object>(Resources.FindObjectsOfTypeAll<MonoBehaviour>());
            roots.AddRange(Resources.FindObjectsOfTypeAll<ScriptableObject>());
            // Built from every loaded MonoBehaviour and ScriptableObject, including inactive and
            // asset instances. The file name carries no suffix, and only the first line of the
            // report is logged.
            var sb = MemDumpRetainers.Report(roots);
            File.WriteAllText(Path.Combine(_out, $"title-after.retainers.txt"), sb);
            Debug.Log("MemDump: retainers " + sb.Split('\n')[0]);
        }

        System.Collections.IEnumerator RunMatch()
        {
            // Waits until the frontend controller exists and its Title view is bound, because
            // MatchCycle writes into the title fields straight away.
            yield return Until(() => { var fc = FindFirstObjectByType<FrontendController>(); return fc != null && fc.Title != null; }, 30f);
            yield return new WaitForSecondsRealtime(5f);
            Dump("title");
            yield return MatchCycle();
        }

        /// <summary>
        /// Scripted host flow: connect with a fixed nickname, create a room, pick a class, then
        /// wait up to three minutes for other clients to fill the room. It then applies the map and
        /// starts the match, dumping at each milestone. None of the waits fail the run: each one
        /// only logs on timeout, and the script carries on.
        /// </summary>
        IEnumerator MatchCycle()
        {
            var fe = FindFirstObjectByType<FrontendController>();
            fe.Title.NicknameField.value = "Mem";
            string testCode = Arg("-memDumpCode");
            if (testCode != null) fe.Title.TestCodeField.value = testCode;
            fe.PressConnect();
            yield return Until(() => fe.CurrentScreen == FrontendScreen.Lobby, 30f);
            // Captured once after reaching the lobby; every later room action goes through this
            // client.
            var c = FrontendSession.Client;
            fe.PressCreate("mem room", true);
            yield return Until(() => { return fe.CurrentScreen == FrontendScreen.Room && c.Room != null; }, 15f);
            c.OwnerSetMode(RoomMode.Standard);
            // The -memDumpClass value is used unchanged, with Warlock when the flag is missing.
            fe.Room.PressClass(Arg("-memDumpClass") ?? "Warlock");
            if (Arg("-memDumpSex") == "Female")
            {
                yield return new WaitForSecondsRealtime(1.5f);
                c.PickSex(CharacterSex.Female);
            }
            yield return new WaitForSecondsRealtime(3f);
            Dump("room-solo");
            // The room code is written out so that other clients can join this room.
            File.WriteAllText(Path.Combine(_out, "room-code.txt"), c.Room.Code);
            // Wait until the room holds ten players and every slot has a class.
            yield return Until(() =>
            {
                // Ten players is the full-room threshold. Empty slots count as filled for the
                // class check, so any occupied slot without a class keeps the wait going.
                if (c.Room == null || RoomScreenModel.PlayerCount(c.Room) < 10) return false;
                return c.Room.TeamA.Concat(c.Room.TeamB).All(m => m == null || m.ClassId.Length > 0);
            }, 180f);
            yield return new WaitForSecondsRealtime(3f);
            Dump("room-full");
            // Any value other than "crownfall-isles", including none, picks WardensCross.
            var map = Arg("-memDumpMap") == "crownfall-isles" ? RoomMap.CrownfallIsles : RoomMap.WardensCross;
            c.OwnerSettings(map, true, 30);
            yield return new WaitForSecondsRealtime(1f);
            // The map is checked one second after being requested. A mismatch only logs a warning
            // and the match still starts.
            if (c.Room == null || c.Room.Map != map) Debug.Log($"MemDump: WARNING map not applied, got {c.Room?.Map}");
            c.OwnerStart();
            yield return Until(() =>
            {
                if (!FrontendSession.InHostedMatch) return false;
                var r = FindFirstObjectByType<SimulationRunner>();
                return r != null && r.IsReady;
            }, 120f);
            // Pre-mark ready so round 1 starts without waiting out the prep timer.
            yield return new WaitForSecondsRealtime(3f);
            // Null-conditional, so a runner that vanished in the pause skips the ready toggle
            // instead of throwing.
            FindFirstObjectByType<SimulationRunner>()?.SubmitReadyToggle();
            yield return new WaitForSecondsRealtime(12f);
            Dump("match-prep");
            yield return Shots("match-prep");
            yield return new WaitForSecondsRealtime(25f);
            Dump("match-round");
            yield return new WaitForSecondsRealtime(40f);
            Dump("match-peak");
            yield return BackToTitle();
        }

        // Screenshots at the default view, minimum zoom and maximum zoom.
        System.Collections.IEnumerator Shots(string stage)
        {
            // Without a camera rig no screenshots are taken and the match stages continue.
            var rig = FindFirstObjectByType<CameraRigController>();
            if (rig == null) yield break;
            // The zoom values are passed to ApplyZoom unchanged, after a reset, and are labelled
            // by the tags given here.
            var cases = new (string Tag, float Zoom)[] { ("default", 0f), ("minzoom", 1000f), ("maxzoom", -1000f) };
            foreach (var (tag, zoom) in cases)
            {
                rig.ResetToDefault();
                rig.ApplyZoom(zoom);
                yield return new WaitForSecondsRealtime(0.5f);
                // The capture is written at the end of the frame. The waits below keep the view
                // unchanged until then.
                ScreenCapture.CaptureScreenshot(Path.Combine(_out, stage + "-" + tag + ".png"));
                // Let the capture finish before the next zoom is applied.
                yield return new WaitForEndOfFrame();
                yield return null;
            }
            // Restores the default view so the following match dumps see the normal camera.
            rig.ResetToDefault();
        }

        /// <summary>
        /// Polls once per frame against realtime, so time scale cannot stretch it. On timeout it
        /// logs and ends normally, so callers cannot tell a timeout from success.
        /// </summary>
        static System.Collections.IEnumerator Until(Func<bool> cond, float timeout)
        {
            float t = Time.realtimeSinceStartup;
            while (!cond())
            {
                if (Time.realtimeSinceStartup - t > timeout) { Debug.Log("MemDump: timed out waiting"); yield break; }
                yield return null;
            }
        }

        void Dump(string stage)
        {
            // Includes assets and hidden objects as well as scene objects, so the count can far
            // exceed what the hierarchy shows.
            var all = Resources.FindObjectsOfTypeAll<UnityEngine.Object>();
            var byType = new Dictionary<string, (int count, long bytes)>();
            // One row per texture and per object of at least 16 KB, with
            // type-specific details.
            var sb = new StringBuilder("type\tname\tbytes\tdims\tformat\tmips\treadable\textra\n");
            foreach (var o in all)
            {
                // Destroyed objects still in the array compare equal to null and are skipped.
                if (o == null) continue;
                long b = Profiler.GetRuntimeMemorySizeLong(o);
                string t = o.GetType().Name;
                // A type seen for the first time starts from the default (0, 0) tuple.
                var cur = byType.TryGetValue(t, out var v) ? v : default;
                byType[t] = (cur.count + 1, cur.bytes + b);
                // Every object counts toward the type totals. A detail row is written only for a
                // texture, or for any other object of at least 16384 bytes.
                if (b < 16 * 1024 && o is not Texture) continue;
                string dims = "", fmt = "", mips = "", read = "", extra = "";
                // The first matching case wins, so Texture2D and RenderTexture come before the
                // general Texture case. Types not listed get empty detail columns.
                switch (o)
                {
                    case Texture2D t2:
                        dims = $"{t2.width}x{t2.height}"; fmt = t2.graphicsFormat.ToString();
                        mips = t2.mipmapCount.ToString(); read = t2.isReadable.ToString();
                        break;
                    case RenderTexture rt:
                        dims = $"{rt.width}x{rt.height}"; fmt = $"{rt.graphicsFormat}/d{rt.depthStencilFormat}";
                        mips = rt.mipmapCount.ToString(); extra = $"aa{rt.antiAliasing}";
                        break;
                    case Texture tx:
                        dims = $"{tx.width}x{tx.height}"; fmt = tx.graphicsFormat.ToString();
                        mips = tx.mipmapCount.ToString(); read = tx.isReadable.ToString(); extra = tx.dimension.ToString();
                        break;
                    case Mesh m:
                        dims = $"{m.vertexCount}v"; read = m.isReadable.ToString(); extra = $"{m.subMeshCount}sub";
                        break;
                    case AudioClip a:
                        dims = $"{a.length:F1}s"; fmt = a.loadType.ToString(); extra = $"{a.channels}ch {a.frequency}Hz";
                        break;
                    case AnimationClip ac:
                        dims = $"{ac.length:F2}s";
                        break;
                }
                // Tabs in object names become spaces so the row keeps exactly eight columns.
                sb.Append(t).Append('\t').Append(o.name.Replace('\t', ' ')).Append('\t').Append(b).Append('\t')
                  .Append(dims).Append('\t').Append(fmt).Append('\t').Append(mips).Append('\t')
                  .Append(read).Append('\t').Append(extra).Append('\n');
            }
            File.WriteAllText(Path.Combine(_out, $"{stage}.tsv"), sb.ToString());

            var typesTsv = new StringBuilder("type\tcount\tbytes\n");
            // Ordered by total bytes, largest first.
            foreach (var kv in byType.OrderByDescending(k => k.Value.bytes))
                typesTsv.Append(kv.Key).Append('\t').Append(kv.Value.count).Append('\t').Append(kv.Value.bytes).Append('\n');
            File.WriteAllText(Path.Combine(_out, $"{stage}.types.tsv"), typesTsv.ToString());

            var totals = new StringBuilder();
            void Add(string k, long v) => totals.Append(k).Append('=').Append(v).Append('\t');
            Add("rss", Rss());
            // On failure Run returns "error ..." text, which is still written to the file, and
            // FootprintBytes then records -1.
            var fp = Run("/usr/bin/footprint", $"-p {Process.GetCurrentProcess().Id}");
            File.WriteAllText(Path.Combine(_out, $"{stage}.footprint.txt"), fp);
            Add("footprint", FootprintBytes(fp));
            Add("allocated", Profiler.GetTotalAllocatedMemoryLong());
            Add("reserved", Profiler.GetTotalReservedMemoryLong());
            Add("monoUsed", Profiler.GetMonoUsedSizeLong());
            Add("monoHeap", Profiler.GetMonoHeapSizeLong());
            Add("gfxDriver", Profiler.GetAllocatedMemoryForGraphicsDriver());
            Add("texCurrent", (long)Texture.currentTextureMemory);
            Add("texTotal", (long)Texture.totalTextureMemory);
            // Spaces are removed so each key is one token, e.g. "GC Used Memory" becomes
            // GCUsedMemory.
            foreach (var (name, rec) in _recorders)
                if (rec.Valid) Add(name.Replace(" ", ""), rec.CurrentValue);
            // Loaded scene names and the DontDestroyOnLoad root objects.
            var scenes = string.Join(",", Enumerable.Range(0, SceneManager.sceneCount)
                .Select(i => SceneManager.GetSceneAt(i).name));
            // This object lives in the DontDestroyOnLoad scene, so its scene's roots are exactly
            // the persistent root objects.
            var ddol = string.Join(",", gameObject.scene.GetRootGameObjects().Select(g => g.name));
            var line = $"stage={stage}\tscene={SceneManager.GetActiveScene().name}\tscenes={scenes}\tddol={ddol}\tobjects={all.Length}\t{totals}";
            // Appended, not overwritten, so totals.tsv collects one line per stage across the run
            // and any earlier runs into the same directory.
            File.AppendAllText(Path.Combine(_out, "totals.tsv"), line + "\n");
            Debug.Log("MemDump: " + line);
        }

        static long Rss()
        {
            // "rss=" with an empty header makes ps print only the number, in kilobytes.
            var txt = Run("/bin/ps", $"-o rss= -p {Process.GetCurrentProcess().Id}");
            // For example, output "204800" gives 209715200 bytes. Error text or empty output fails
            // the parse and gives -1.
            return long.TryParse(txt.Trim(), out var kb) ? kb * 1024 : -1;
        }

        static long FootprintBytes(string fp)
        {
            // Reads the first "Footprint: <number> <unit>" line. For example, "Footprint: 1.5 GB"
            // gives 1.5 × 1073741824 = 1610612736 bytes. Text with no match gives -1.
            var m = Regex.Match(fp, @"Footprint: ([0-9.]+) (B|KB|MB|GB)");
            if (!m.Success) return -1;
            // The invariant culture makes the decimal point parse the same under any system
            // locale.
            double v = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            long mul = m.Groups[2].Value == "GB" ? 1 << 30 : m.Groups[2].Value == "MB" ? 1 << 20
                     : m.Groups[2].Value == "KB" ? 1 << 10 : 1;
            return (long)(v * mul);
        }

        static string Run(string file, string args)
        {
            try
            {
                // Redirecting standard output requires UseShellExecute to be false.
                var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, UseShellExecute = false });
                // Output is read to the end before waiting, so a child that fills the pipe cannot
                // block WaitForExit.
                var s = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return s;
            }
            catch (Exception e) { return "error " + e.Message; }
        }

        void OnDestroy()
        {
            // Releases every recorder started in Start.
            foreach (var (_, rec) in _recorders) rec.Dispose();
        }
    }
}
