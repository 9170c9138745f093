/*
 * Runs each planned skill capture through the skill lab at a fixed capture frame rate and exports
 * per-layer preview frames plus timing metadata. Start builds the plan from the command line, then
 * for each capture and viewer RunCapture prepares the scene, frames the camera, records the empty
 * clear passes, renders idle frames, fires the skill and keeps rendering until the release
 * settles. LateUpdate runs the one queued render action and then advances the shared _frame
 * counter, which OnEvents uses to stamp event marks. Rendered frames sit in _recs, are pruned to
 * the ranges segmentation keeps, and are written by WriteFrames and WriteCaptureJson; signature
 * captures also get RunReference shots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.SkillLab
{
    /// <summary>
    /// Exports skill previews: runs every planned class skill (and hurt capture) through the
    /// skill lab and writes per-layer frames. Options come from the command-line flags below.
    ///
    /// For each (capture, viewer) it writes under the export directory CLASS/skill/viewer/ :
    ///     - segment/layer/NNNN-b.png and NNNN-w.png   each drawn layer over black and over white
    ///     - clear-b.png / clear-w.png                  passes with nothing drawn
    ///     - capture.json                               events, cast bar, loop, linger, segments,
    ///                                                  clear colours
    /// Signature captures also get reference shots under ref/ (CLASS-mid.png, CLASS-land.png,
    /// CLASS.json), and the run ends with export-summary.txt.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public sealed partial class SkillPreviewExporter : MonoBehaviour
    {
        /// <summary>
        /// Command-line switches read through Arg and HasSwitch. FlagExport carries the output
        /// directory as its value, and the exporter only switches on when that value is present.
        /// </summary>
        public const string FlagExport = "-skillPreviewExport";
        public const string FlagOnly = "-skillPreviewOnly";
        public const string FlagViewers = "-skillPreviewViewers";
        public const string FlagNoRef = "-skillPreviewNoRef";
        public const string FlagDump = "-skillPreviewDump";

        /// <summary>
        /// Camera passes render at full size into _rtBig, and the stage is exactly half that size
        /// in each direction. A stage coordinate therefore maps to render pixels by multiplying by
        /// 2, as SingleShot does.
        /// </summary>
        public const int RenderW = 1280;
        public const int RenderH = 720;
        public const int StageW = 640;
        public const int StageH = 360;
        /// <summary>
        /// With 10-pixel cells the 640x360 stage divides into SigW = 64 by SigH = 36 cells. A
        /// signature therefore holds 64 * 36 * 3 = 6912 floats.
        /// </summary>
        private const int CellPx = 10; // 64x36 signature grid
        private const int SigW = StageW / CellPx;
        private const int SigH = StageH / CellPx;
        /// <summary>
        /// Frame distance over which ComputeSettled compares a frame with an earlier one. No frame
        /// closer than this to the release can count as settled.
        /// </summary>
        private const int SettleStep = 9;

        /// <summary>
        /// Shared all-zero signature that stands in for a layer that drew nothing. Difference and
        /// energy checks then treat an empty layer as solid black.
        /// </summary>
        private static readonly float[] ZeroSignature = new float[SigW * SigH * 3];

        private SkillLabController _lab;
        private SimulationRunner _runner;
        private CameraRigController _rig;
        private Camera _cam;
        private CastBarController _bars;
        private string _dir;
        private bool _dump;
        /// <summary>
        /// Renderers and canvases under these roots always classify as Hidden. The list is filled
        /// by the scene preparation and only read here.
        /// </summary>
        private readonly List<Transform> _hiddenRoots = new List<Transform>();
        /// <summary>
        /// _rtBig receives every camera pass and _rtSmall receives its downsample. _readSmall and
        /// _readBig are the CPU read-back textures, and _readSmall doubles as the PNG encoder in
        /// EncodePng.
        /// </summary>
        private RenderTexture _rtBig, _rtSmall;
        private Texture2D _readSmall, _readBig;
        /// <summary>
        /// Frame indices of the first CastStarted and CastCompleted events that match the caster
        /// and the current skill, or -1 until seen. _ccFrame is the release frame from which
        /// settling, pruning and the tail wait all count.
        /// </summary>
        private int _csFrame = -1, _ccFrame = -1;
        /// <summary>
        /// _events holds the named markers written to capture.json. _eventNames is a raw log of sim
        /// event types, capped at 40 entries per capture.
        /// </summary>
        private readonly List<EventMark> _events = new List<EventMark>();
        private readonly List<string> _eventNames = new List<string>();
        /// <summary>
        /// Stage pixels of the current capture's clear passes, taken with every collected renderer
        /// and canvas off. DiffersFromClear compares each layer pass against these, and
        /// capture.json reports their centre pixel.
        /// </summary>
        private byte[] _clearBlack;
        private byte[] _clearWhite;
        /// <summary>
        /// Capture currently being exported. OnEvents ignores every event while this is null, and
        /// matches cast events against its SkillId.
        /// </summary>
        private PreviewCapture _cur;
        private string _viewer;
        private Transform _casterRoot;
        private Transform _targetRoot;
        /// <summary>
        /// Framing state set by FrameCamera. PlaceCamera reapplies it before every pass, so the
        /// camera cannot drift between frames.
        /// </summary>
        private float _yaw;
        private Vector3 _focus;
        private float _distance;

        /// <summary>
        /// Named marker stamped with the _frame value at the moment it was recorded.
        /// </summary>
        private struct EventMark
        {
            public string Name;
            public int Frame;
        }

        /// <summary>
        /// One collected renderer, with the layer it was classified into. WasOff keeps its
        /// forceRenderingOff value from before any pass changed it, so RestoreVisibility can put it
        /// back.
        /// </summary>
        private sealed class Entry
        {
            public Renderer Renderer;
            public PreviewLayer Layer;
            public bool WasOff;
        }

        /// <summary>
        /// One collected world-space canvas and its layer. Collect only takes enabled canvases, so
        /// WasOn is true for every entry and RestoreVisibility re-enables each one.
        /// </summary>
        private sealed class CanvasEntry
        {
            public Canvas Canvas;
            public PreviewLayer Layer;
            public bool WasOn;
        }

        /// <summary>
        /// All three are rebuilt by Collect before each set of passes. _layerCounts is indexed by
        /// (int)PreviewLayer across 5 slots, matching the five-slot arrays in FrameRec, and a zero
        /// count lets RenderLayered skip that layer.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();
        private readonly List<CanvasEntry> _canvases = new List<CanvasEntry>();
        private readonly int[] _layerCounts = new int[5];

        /// <summary>Per-frame record of a rendered pass: index + per-layer PNG bytes + signatures.</summary>
        private sealed class FrameRec
        {
            /// <summary>
            /// Black and White hold PNG bytes per layer and Sig holds that layer's signature. Each
            /// entry is null where the layer matched the clear passes. Prune nulls the PNG bytes
            /// and clears Rendered, but leaves Sig in place for the settle checks.
            /// </summary>
            public int Index;
            public bool Rendered;
            public readonly byte[][] Black = new byte[5][];
            public readonly byte[][] White = new byte[5][];
            public readonly float[][] Sig = new float[5][];
        }
        /// <summary>
        /// _recs is keyed by frame index. _settled keeps one flag per frame, so position i always
        /// belongs to frame i. _idleSigs holds the idle-frame signatures, and _drop is scratch
        /// space for Prune.
        /// </summary>
        private readonly Dictionary<int, FrameRec> _recs = new Dictionary<int, FrameRec>();
        private readonly List<bool> _settled = new List<bool>();
        private readonly List<float[][]> _idleSigs = new List<float[][]>();
        private readonly List<int> _drop = new List<int>();
        /// <summary>
        /// Frame counter advanced in LateUpdate while _counting is set. Render records, settle
        /// flags and event marks are all indexed by it.
        /// </summary>
        private int _frame;
        /// <summary>
        /// Set by OnCastFinished and polled each frame by the capture loops. Once set, the capture
        /// is written as skipped.
        /// </summary>
        private bool _rejected;
        private string _rejectedReason;
        private double _castDurationMs;
        /// <summary>
        /// Each flag makes its event kind mark only its first occurrence. Together they also decide
        /// when the post-release tail wait may stop early.
        /// </summary>
        private bool _seenDamage, _seenHeal, _seenStatus, _seenExpire;
        /// <summary>
        /// Set right after the skill fires. Damage, heal and status events arriving before then are
        /// ignored.
        /// </summary>
        private bool _pressed;
        private float _idleGroundEnergy;
        /// <summary>
        /// A single slot that LateUpdate runs and clears. A second assignment before LateUpdate
        /// replaces the first action.
        /// </summary>
        private Action _lateAction;
        private bool _counting;
        /// <summary>
        /// Amount passed to the debug hit that stands in for a cast on hurt captures.
        /// </summary>
        private const int HurtDamage = 60;
        /// <summary>
        /// The values from here on are in grid cells and feed FrameCamera's margins, spans and
        /// vertical fit. EventTailMs is the longest wait after the main loop for late events.
        /// </summary>
        private const float FramingMarginCells = 1.5f;
        private const double EventTailMs = 6000.0;
        private const float GroundRightCells = 6f;
        private const float GroundHeightCells = 10.5f;
        private const float UnitHeightCells = 5.4f;
        /// <summary>TightSelf self-casts (Canticle/Requiem) frame units and their own tint only.</summary>
        private const float TightSelfSpanCells = 7.9f;
        private const float TightSelfHeightCells = 4.4f;
        /// <summary>
        /// Extra stage room a skill's exported preview needs so nothing it draws is clipped
        /// by the fixed ground frame. Additive on top of the shared FramingMarginCells.
        /// </summary>
        private static void FramingExtras(string skillId, out float leftExtra, out float topExtra)
        {
            // For weightOfSin the left margin grows by 2.5 cells. For deliverance the vertical fit
            // grows by 3.5 cells and the focus rises by 1.75. Every other skill gets zeros.
            leftExtra = skillId == "weightOfSin" ? 2.5f : 0f;   // dust pillar rises from the target
            topExtra = skillId == "deliverance" ? 3.5f : 0f;    // shaft + ringing bells around the cast root
        }
        /// <summary>
        /// First frame after the idle phase. Prune never drops anything before it, so the idle
        /// frames keep their pixels.
        /// </summary>
        private int _pressFrame;
        /// <summary>
        /// Cast-bar rect in stage pixels and its source, recorded once per capture. capture.json
        /// writes zeros with source "none" when it was never set.
        /// </summary>
        private Rect? _barRectAtCast;
        private string _barSourceAtCast;
        /// <summary>
        /// Caster and target foot points in stage pixels, projected once by FrameCamera from the
        /// unit roots.
        /// </summary>
        private Vector2 _casterFootStage;
        private Vector2 _targetFootStage;

        // ---------- Bootstrap ----------

        public static bool HasFlag()
        {
            // True only when FlagExport is followed by a value, because Arg needs a following
            // argument. With the flag as the very last argument this returns false.
            return Arg(FlagExport) != null;
        }

        /// <summary>True when the switch appears on the command line.</summary>
        public static bool HasSwitch(string name)
        {
            // Exact, case-sensitive comparison against each argument, including the executable
            // path in position 0.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (arg == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Value following the name on the command line, or null.</summary>
        public static string Arg(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so a name in last position has no value and
            // yields null.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == name)
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InstallDesignOverride()
        {
            // Runs before the first scene loads, so every design-data text read goes through
            // SkillPreviewDesignOverride.Transform from the start of an export run.
            if (HasFlag())
            {
                DesignDataService.TextTransform = SkillPreviewDesignOverride.Transform;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // After the scene loads, this creates a host object that survives scene loads. Unity
            // then calls its Start coroutine, which drives the whole export.
            if (!HasFlag())
            {
                return;
            }
            var go = new GameObject("SkillPreviewExporter");
            DontDestroyOnLoad(go);
            go.AddComponent<SkillPreviewExporter>();
        }

        // ---------- Main ----------

        private IEnumerator Start()
        {
            // Keeps frames advancing when the player window loses focus, since the export is
            // driven entirely by per-frame coroutines.
            Application.runInBackground = true;
            _dir = Arg(FlagExport);
            _dump = HasSwitch(FlagDump);
            Directory.CreateDirectory(_dir);
            // Polls once per frame. Every lookup below depends on the lab having finished setting
            // up.
            while (!SkillLabController.Ready) { yield return null; }
            _lab = FindFirstObjectByType<SkillLabController>();
            _runner = _lab.runner;
            _rig = _lab.cameraRig;
            // Without a rig the main camera is used, and Pitch falls back to that camera's own
            // rotation.
            _cam = _rig != null ? _rig.rig : Camera.main;
            _bars = FindFirstObjectByType<CastBarController>();
            if (_cam == null) { Fail("no camera"); yield break; }
            // With captureFramerate set, Unity advances game time by 1 / RawFps per frame
            // regardless of wall time. Each rendered frame therefore stands for a fixed time slice
            // however long its layer passes take.
            Time.captureFramerate = SkillPreviewSegments.RawFps;
            // The big target carries a 24-bit depth buffer for the 3D passes. The small one only
            // receives blits and needs none. The RGB24 read-back textures drop alpha, so each
            // stage read is 640 * 360 * 3 = 691200 bytes.
            _rtBig = new RenderTexture(RenderW, RenderH, 24, RenderTextureFormat.ARGB32) { antiAliasing = 1 };
            _rtSmall = new RenderTexture(StageW, StageH, 0, RenderTextureFormat.ARGB32) { antiAliasing = 1 };
            _readSmall = new Texture2D(StageW, StageH, TextureFormat.RGB24, false);
            _readBig = new Texture2D(RenderW, RenderH, TextureFormat.RGB24, false);
            // OnEvents stamps sim events with _frame, and OnCastFinished raises the rejection
            // flags both capture loops poll.
            _runner.RawEventsDrained += OnEvents;
            _lab.Session.CastFinished += OnCastFinished;
            yield return Wait(30); // let the scene and loops settle

            ISkillLabWorld view = _runner;
            // Hurt captures are appended after the skill captures, so they run last under the same
            // filter.
            List<SkillPreviewPlan.PreviewFilterEntry> only = SkillPreviewPlan.ParseOnly(Arg(FlagOnly));
            List<PreviewCapture> plan = SkillPreviewPlan.Build(view.Classes, view.Skills, only);
            plan.AddRange(SkillPreviewPlan.BuildHurt(view.Classes, only));
            // Empty entries from stray commas are dropped. Each viewer is trimmed and lowercased
            // for the run itself, while the log and summary lines keep the raw spelling.
            string[] viewers = (Arg(FlagViewers) ?? "ours,theirs").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            bool refOn = !HasSwitch(FlagNoRef);
            Debug.Log($"SkillPreviewExporter: {plan.Count} captures x {viewers.Length} viewers -> {_dir}");

            var summary = new StringBuilder();
            int failed = 0;
            foreach (PreviewCapture capture in plan)
            {
                foreach (string v in viewers)
                {
                    string viewer = v.Trim().ToLowerInvariant();
                    float started = Time.realtimeSinceStartup;
                    string line = null;
                    // RunCapture reports a one-line result through the callback. That line decides
                    // the failure count.
                    yield return RunCapture(capture, viewer, s => line = s);
                    Debug.Log($"SkillPreviewExporter: {capture.Key} {v} {line} ({Time.realtimeSinceStartup - started:0.0}s)");
                    summary.AppendLine($"{capture.Key} {v} {line}");
                    // Only FAILED results count toward the exit code. SKIPPED captures leave it at
                    // 0.
                    if (line != null && line.StartsWith("FAILED"))
                    {
                        failed++;
                    }
                }
                // Reference shots only for the signature captures.
                if (refOn && IsSignature(capture))
                {
                    string line = null;
                    yield return RunReference(capture, s => line = s);
                    Debug.Log($"SkillPreviewExporter: {capture.Key} reference {line}");
                    summary.AppendLine($"{capture.Key} ref {line}");
                }
            }
            // Written once after every capture. It has one line per capture and viewer, plus one
            // per reference run.
            File.WriteAllText(Path.Combine(_dir, "export-summary.txt"), summary.ToString());
            Debug.Log($"SkillPreviewExporter: done, {plan.Count * viewers.Length} runs, {failed} failed.");
            // captureFramerate is reset before quitting. The process exits with 1 when any run
            // failed.
            Time.captureFramerate = 0;
            Exit(failed == 0 ? 0 : 1);
        }

        /// <summary>
        /// The class's high DefaultExecutionOrder puts this after lower-ordered LateUpdates. The
        /// queued action runs before _frame increments, so a render queued for frame idx records
        /// with _frame still equal to idx. The coroutine then resumes next frame seeing idx + 1.
        /// </summary>
        private void LateUpdate()
        {
            // Camera.Render() inside update ordering is unreliable; run queued per-frame
            // render work at LateUpdate, which is after every system and animator.
            if (_lateAction != null)
            {
                // The slot is cleared before invoking, so an action that queues another keeps it
                // for the next frame instead of wiping it.
                Action a = _lateAction;
                _lateAction = null;
                a();
            }
            if (_counting)
            {
                _frame++;
            }
        }

        private static bool IsSignature(PreviewCapture c)
        {
            // Only these exact class and skill pairs get reference shots, and the shots are named
            // by class alone.
            return (c.ClassId == "Warlock" && c.SkillId == "iceField")
                || (c.ClassId == "Arcanist" && c.SkillId == "nullGround")
                || (c.ClassId == "Cantor" && c.SkillId == "heal")
                || (c.ClassId == "Templar" && c.SkillId == "cover")
                || (c.ClassId == "Ascetic" && c.SkillId == "gatherSpirit");
        }

        private void Fail(string message)
        {
            // Quits with code 1. Start returns right after calling this.
            Debug.LogError($"SkillPreviewExporter: {message}");
            Exit(1);
        }

        private static void Exit(int code)
        {
            Application.Quit(code);
        }

        /// <summary>
        /// Yields one frame per count. Zero or a negative count returns at once.
        /// </summary>
        private IEnumerator Wait(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                yield return null;
            }
        }

        private void OnCastFinished(SkillLabCastResult r)
        {
            // A completed cast that carries a lab message leaves the flags untouched. Only
            // rejection, interruption, or a message on a cast that did not complete marks the
            // capture as skipped.
            if (r.Rejected.HasValue)
            {
                _rejected = true;
                _rejectedReason = r.Rejected.Value.ToString();
            }
            else if (r.Interrupted)
            {
                _rejected = true;
                _rejectedReason = "interrupted";
            }
            else if (r.LabMessage != null && !r.Completed)
            {
                _rejected = true;
                _rejectedReason = r.LabMessage;
            }
        }

        private void OnEvents(IReadOnlyList<ISimEvent> events)
        {
            if (_cur == null || events == null)
            {
                return;
            }
            // Events arrive in batches and each one is stamped with the current _frame. Everything
            // drained in one frame shares an index.
            EntityId caster = SkillLabSession.CasterId;
            foreach (ISimEvent e in events)
            {
                switch (e)
                {
                    case CastStartedEvent cs:
                        // The _csFrame < 0 guard keeps only the first matching start. The
                        // simulation's cast time in seconds becomes realCastMs, for example 1.2 s
                        // gives 1200.
                        if (cs.CasterId.Equals(caster) && cs.SkillId == _cur.SkillId && _csFrame < 0)
                        {
                            _csFrame = _frame;
                            _castDurationMs = cs.CastDurationSeconds * 1000.0;
                            Mark("CastStarted");
                        }
                        break;
                    case CastCompletedEvent cc:
                        if (cc.CasterId.Equals(caster) && cc.SkillId == _cur.SkillId && _ccFrame < 0)
                        {
                            _ccFrame = _frame;
                            Mark("CastCompleted");
                        }
                        break;
                    // The when guards restrict damage and heal to events from the caster after the
                    // press. An event whose guard fails matches no case but is still logged below.
                    case DamageDealtEvent dd when dd.AttackerId.Equals(caster) && !_seenDamage && _pressed:
                        _seenDamage = true;
                        Mark("Damage");
                        break;
                    case HealedEvent hl when hl.CasterId.Equals(caster) && !_seenHeal && _pressed:
                        _seenHeal = true;
                        Mark("Heal");
                        break;
                    // Status events on the support unit are ignored. Any other target, including
                    // the caster, counts.
                    case StatusAppliedEvent sa when !_seenStatus && _pressed && !sa.TargetId.Equals(SkillLabSession.SupportId):
                        _seenStatus = true;
                        Mark("StatusApplied:" + sa.StatusId);
                        break;
                    // An expiry is marked only after an application was marked, and only the first
                    // one.
                    case StatusExpiredEvent se when _seenStatus && !_seenExpire && !se.TargetId.Equals(SkillLabSession.SupportId):
                        _seenExpire = true;
                        Mark("StatusRemoved:" + se.StatusId);
                        break;
                }
                // The raw log keeps at most 40 entries per capture and ends up as capture.json's
                // simEvents.
                if (_eventNames.Count < 40)
                {
                    _eventNames.Add(_frame + ":" + e.GetType().Name);
                }
            }
        }

        private void Mark(string name)
        {
            _events.Add(new EventMark { Name = name, Frame = _frame });
        }

        /// <summary>
        /// Drives one capture through four phases: idle renders, the press, render-until-settled,
        /// and a render-free tail for late events. It then segments the run and writes it out.
        /// Every exit path reports exactly one result line.
        /// </summary>
        private IEnumerator RunCapture(PreviewCapture c, string viewer, Action<string> report)
        {
            SkillLabSession session = _lab.Session;
            string capDir = Path.Combine(_dir, c.ClassId, c.SkillId, viewer);
            // Wipes this capture and viewer's previous output so stale frames from an earlier run
            // cannot mix with the new segments.
            if (Directory.Exists(capDir))
            {
                Directory.Delete(capDir, true);
            }
            Directory.CreateDirectory(capDir);
            yield return PrepareScene(c, viewer);
            // Scene preparation must find both unit roots, because framing and layer
            // classification are measured against them.
            if (_casterRoot == null || _targetRoot == null)
            {
                report("FAILED no unit roots");
                yield break;
            }
            if (_dump)
            {
                Debug.Log("SkillPreviewExporter: scene prepared");
            }
            // Framing happens before the clear passes, so the clear baseline uses the same camera
            // as every later layer pass.
            FrameCamera(c);
            MeasureClear(capDir);
            if (_dump)
            {
                Debug.Log("SkillPreviewExporter: clear measured");
            }
            // Per-capture state is reset here. Anything left over would shift frame indices or
            // carry event flags into the next capture.
            _barRectAtCast = null;
            _barSourceAtCast = null;
            _recs.Clear();
            _settled.Clear();
            _idleSigs.Clear();
            _events.Clear();
            _eventNames.Clear();
            _frame = 0;
            _csFrame = _ccFrame = -1;
            _rejected = false;
            _rejectedReason = null;
            _seenDamage = _seenHeal = _seenStatus = _seenExpire = false;
            _pressed = false;
            _castDurationMs = 0;

            // Frame budgets from SkillPreviewSegments durations at RawFps. The loop length comes
            // from the cast circle's pulse and rotation speeds.
            int idleF = SkillPreviewSegments.Frames(SkillPreviewSegments.IdleMs, SkillPreviewSegments.RawFps);
            int introF = SkillPreviewSegments.Frames(SkillPreviewSegments.IntroMs, SkillPreviewSegments.RawFps);
            double loopMs = LoopMsOfCircle();
            int loopF = SkillPreviewSegments.Frames(loopMs, SkillPreviewSegments.RawFps);
            int releaseCapF = SkillPreviewSegments.Frames(SkillPreviewSegments.ReleaseCapMs, SkillPreviewSegments.RawFps);
            int lingerF = SkillPreviewSegments.Frames(SkillPreviewSegments.LingerWindowMs, SkillPreviewSegments.RawFps);
            int outroF = SkillPreviewSegments.Frames(SkillPreviewSegments.OutroMaxMs, SkillPreviewSegments.RawFps);
            // Upper bound on frames after release: the release and linger caps, the settle
            // stretch, and 30 more frames. Past it the main loop stops even if nothing settled.
            int captureAbortF = releaseCapF
                + SkillPreviewSegments.Frames(SkillPreviewSegments.LingerCapMs, SkillPreviewSegments.RawFps)
                + SkillPreviewSegments.Frames(SkillPreviewSegments.SettleMs, SkillPreviewSegments.RawFps) + 30;

            // Idle phase: render half a second before casting, which calibrates the
            // idle-ground energy.
            _frame = 0;
            _counting = true;
            FrameRec lateRec = null;
            for (int i = 0; i < idleF; i++)
            {
                // idx is read before yielding, and each iteration's lambda captures its own copy.
                // After the yield LateUpdate has rendered into lateRec and moved _frame on by one.
                int idx = _frame;
                _lateAction = () => lateRec = RenderLayered(idx);
                yield return null;
                _recs[idx] = lateRec;
                // Idle signatures feed the ground-energy baseline, and their settle flags are
                // always false.
                _idleSigs.Add(lateRec.Sig);
                _settled.Add(false);
                if (_dump)
                {
                    Debug.Log($"SkillPreviewExporter: idle frame {idx} rendered");
                }
            }
            // Mean ground-layer energy over the idle frames. It is the baseline that SettledFlag
            // compares post-release ground energy against. Max(1, ...) guards against a zero idle
            // length.
            _idleGroundEnergy = 0;
            foreach (float[][] s in _idleSigs)
            {
                _idleGroundEnergy += Energy(s[1]);
            }
            _idleGroundEnergy /= Math.Max(1, _idleSigs.Count);

            // Idle frames occupy 0 .. idleF - 1, so the press lands on frame idleF. For example,
            // 30 idle frames give press frame 30.
            int pressFrame = _frame;
            _pressFrame = pressFrame;
            // Fire the skill. Hurt captures apply a debug hit to the caster instead.
            if (c.Hurt)
            {
                ((ISkillLabWorld)_runner).Submit(new DebugHitCommand(SkillLabSession.CasterId, HurtDamage));
                // A hurt capture has no cast, so the release is taken as the press frame itself.
                // Settling and pruning then count from the hit.
                _ccFrame = _frame;
                Mark("Hurt");
            }
            else if (!SelectAndCast(session, c))
            {
                // Falls back from the rejection reason, to the lab's last message, to a generic
                // text.
                string why = _rejectedReason ?? session.LastResult?.LabMessage ?? "cast refused";
                _counting = false;
                report("SKIPPED " + why);
                WriteSkipped(capDir, c, viewer, why);
                yield break;
            }
            _pressed = true;

            // Caps the wait for a release at 30 seconds of capture time.
            int maxCastF = SkillPreviewSegments.Frames(30000.0, SkillPreviewSegments.RawFps);
            bool done = false;
            int castWait = 0;
            int settleNeedF = SkillPreviewSegments.Frames(SkillPreviewSegments.SettleMs, SkillPreviewSegments.RawFps);
            // Run frames until the release has settled or the capture budget is spent.
            while (!done)
            {
                int idx = _frame;
                // OnCastFinished can set this on any frame, including mid-cast.
                if (_rejected)
                {
                    _counting = false;
                    report("SKIPPED " + _rejectedReason);
                    WriteSkipped(capDir, c, viewer, _rejectedReason);
                    yield break;
                }
                // Casts that never complete fail once the cast budget is spent.
                if (_ccFrame < 0 && ++castWait > maxCastF)
                {
                    _counting = false;
                    report("FAILED cast never completed");
                    yield break;
                }
                // Render only while the frames can still be kept: every frame after the release,
                // every frame until the cast starts, and during the cast only its first introF +
                // loopF frames. Cast frames past that window are never rendered, so they cost
                // nothing while a long cast runs.
                bool needsRender = _ccFrame >= 0 || _csFrame < 0 || idx < _csFrame + introF + loopF;
                lateRec = null;
                if (needsRender)
                {
                    _lateAction = () => lateRec = RenderLayered(idx);
                }
                yield return null;
                // Pads so the flag added next lands at position idx, keeping _settled aligned with
                // frame indices.
                while (_settled.Count < idx)
                {
                    _settled.Add(false);
                }
                if (lateRec != null)
                {
                    _recs[idx] = lateRec;
                    _settled.Add(ComputeSettled(lateRec, idx));
                    // Cast-bar anchor from the first frame after the cast starts: measured
                    // from the drawn bar, else projected by formula once released.
                    if (!_barRectAtCast.HasValue && (_csFrame >= 0 || _ccFrame >= 0)
                        && BarRect(c.Instant, out Rect r, out string src)
                        && (src == "bar" || _ccFrame >= 0))
                    {
                        _barRectAtCast = r;
                        _barSourceAtCast = src;
                    }
                }
                else
                {
                    _settled.Add(false);
                }
                if (_ccFrame >= 0)
                {
                    // Frames since the release. Both end conditions below count from it.
                    int since = idx - _ccFrame;
                    if (since >= captureAbortF)
                    {
                        done = true; // capture-budget guard
                    }
                    // Done once a settled stretch follows the release.
                    else if (since >= settleNeedF + SettleStep && SkillPreviewSegments.FirstSettledStretch(_settled.ToArray(), idx + 1, _ccFrame, settleNeedF) >= 0)
                    {
                        done = true;
                    }
                }
                // Drop pixels of rendered frames outside the kept ranges around the cast
                // start and the release.
                Prune(introF + loopF, releaseCapF + lingerF, outroF + SettleStep + 2);
                if (_dump && idx % 15 == 0)
                {
                    Debug.Log($"SkillPreviewExporter: frame {idx} cs={_csFrame} cc={_ccFrame} rendered={lateRec != null}");
                }
            }
            // The frame count is taken before the tail. Tail frames still advance _frame but add
            // no settle flags or renders to the record.
            int frameCount = _frame;
            // Keep counting without rendering so late damage/heal/status events are recorded.
            if (!c.Hurt && _ccFrame >= 0)
            {
                int tailEnd = _frame + SkillPreviewSegments.Frames(EventTailMs, SkillPreviewSegments.RawFps);
                while (_frame < tailEnd && !_seenExpire && (!_seenStatus || !_seenDamage)
                    && (!_seenHeal || _seenStatus || _frame <= _ccFrame + SkillPreviewSegments.Frames(1500.0, SkillPreviewSegments.RawFps)))
                {
                    yield return null;
                }
            }
            _counting = false;

            var rec = new PreviewRunRecord
            {
                FrameCount = frameCount,
                PressFrame = pressFrame,
                CastStartFrame = _csFrame,
                ReleaseFrame = _ccFrame,
                LoopMs = loopMs,
                Settled = _settled.ToArray(),
            };
            // SkillPreviewSegments.Compute derives the segments, linger and settled frame from the
            // run record alone. WriteFrames then looks up pixels by the frame indices it names.
            PreviewSegmentation seg = SkillPreviewSegments.Compute(rec);

            Dictionary<string, int> counts = WriteFrames(capDir, seg);
            WriteCaptureJson(capDir, c, viewer, rec, seg, counts);
            var summary = new StringBuilder();
            foreach (KeyValuePair<string, int> kv in counts)
            {
                summary.Append(kv.Key).Append('=').Append(kv.Value).Append(' ');
            }
            // Because _frame includes the tail frames, frames= here can exceed the record's
            // FrameCount.
            report($"ok frames={_frame} {summary}linger={seg.LingerMs:0}ms");
        }

        private static bool SelectAndCast(SkillLabSession session, PreviewCapture c)
        {
            // Selects, then casts. The result is Cast's own answer, and a false result is reported
            // as skipped.
            session.SelectSkill(c.SkillId);
            return session.Cast(c.SkillId);
        }

        /// <summary>Drops the pixels of rendered frames outside the kept ranges.</summary>
        private void Prune(int introLoopF, int releaseLingerF, int rollingF)
        {
            // Frames before the press are never touched. A frame keeps its pixels if it is in the
            // rolling window, the cast window or the release window, or if neither cast event has
            // arrived yet. For example, with _csFrame = 40 and introLoopF = 60, frames 40..99
            // survive.
            _drop.Clear();
            foreach (KeyValuePair<int, FrameRec> kv in _recs)
            {
                int idx = kv.Key;
                if (idx < _pressFrame)
                {
                    continue; // idle frames before the press
                }
                // Rolling window: the most recent rollingF frames stay, so frames the segmentation
                // may still claim are not dropped while the run is open.
                bool keep = idx >= _frame - rollingF;
                if (_csFrame >= 0 && idx >= _csFrame && idx < _csFrame + introLoopF)
                {
                    keep = true;
                }
                if (_ccFrame >= 0 && idx >= _ccFrame && idx < _ccFrame + releaseLingerF)
                {
                    keep = true;
                }
                if (_csFrame < 0 && _ccFrame < 0)
                {
                    keep = true; // still awaiting the event the prune is protecting
                }
                if (!keep)
                {
                    _drop.Add(idx);
                }
            }
            // The FrameRec and its signatures stay. Only the PNG bytes are freed, and Rendered =
            // false makes WriteFrames count the frame as missing.
            foreach (int idx in _drop)
            {
                FrameRec rec = _recs[idx];
                for (int layer = 0; layer < 5; layer++)
                {
                    rec.Black[layer] = null;
                    rec.White[layer] = null;
                }
                rec.Rendered = false;
            }
        }

        /// <summary>
        /// Sum of every channel mean in the signature, with null counting as 0. One fully white
        /// cell contributes 255 * 3 = 765.
        /// </summary>
        private static float Energy(float[] sig)
        {
            if (sig == null)
            {
                return 0f;
            }
            float e = 0f;
            for (int i = 0; i < sig.Length; i++)
            {
                e += sig[i];
            }
            return e;
        }

        private bool ComputeSettled(FrameRec rec, int index)
        {
            // No frame before the release, or closer to it than SettleStep, can be settled.
            if (_ccFrame < 0 || index < _ccFrame + SettleStep)
            {
                return false;
            }
            FrameRec before;
            // Local helper that returns the current frame's signature for a layer, or zeros when
            // that layer drew nothing.
            float[] ZeroSig(PreviewLayer l)
            {
                float[] s = rec.Sig[(int)l];
                return s ?? ZeroSignature;
            }
            // Largest signature difference per layer between this frame and the one SettleStep
            // frames earlier. The local 'before' is assigned by TryGetValue below before this
            // runs.
            float change(PreviewLayer l)
            {
                float[] prev = before.Sig[(int)l] ?? ZeroSignature;
                return SkillPreviewSegments.MaxDifference(ZeroSig(l), prev);
            }
            // When the comparison frame was never rendered, this frame cannot be judged and counts
            // as not settled.
            if (!_recs.TryGetValue(index - SettleStep, out before))
            {
                return false;
            }
            // The Over layer is measured against zeros rather than the earlier frame. It checks
            // whether anything is still drawn there at all, not how much it moved.
            float overCh = SkillPreviewSegments.MaxDifference(rec.Sig[(int)PreviewLayer.Over] ?? ZeroSignature, ZeroSignature);
            // Debug output every 10 frames after the release, reusing CellPx's value as the
            // interval.
            if (_dump && (index - _ccFrame) % CellPx == 0)
            {
                Debug.Log($"SkillPreviewExporter: settle f={index} caster={change(PreviewLayer.Caster):0.0} target={change(PreviewLayer.Target):0.0} over={overCh:0.0} ground={change(PreviewLayer.Ground):0.0} energy={Energy(rec.Sig[(int)PreviewLayer.Ground]):0} idle={_idleGroundEnergy:0}");
            }
            return SkillPreviewSegments.SettledFlag(
                change(PreviewLayer.Caster), change(PreviewLayer.Target),
                overCh, change(PreviewLayer.Ground), Energy(rec.Sig[(int)PreviewLayer.Ground]), _idleGroundEnergy);
        }

        private double LoopMsOfCircle()
        {
            CastCircleController circle = FindFirstObjectByType<CastCircleController>();
            // Falls back to a 1000 ms loop when the scene has no cast circle.
            return circle == null ? 1000.0 : SkillPreviewSegments.LoopMs(circle.ringPulseSpeed, circle.bodyRotationDegreesPerSecond);
        }

        // ---------- Scene preparation ----------

        private static string[] Prerequisites(PreviewCapture c)
        {
            // Only Ascetic captures list skills here, in order; nirvanasJudgment lists
            // spiritConvergence twice. Every other class and skill gets an empty array.
            if (c.ClassId != "Ascetic")
            {
                return Array.Empty<string>();
            }
            switch (c.SkillId)
            {
                case "awakening":
                case "flash":
                    return new[] { "spiritConvergence" };
                case "nirvanasJudgment":
                    return new[] { "spiritConvergence", "awakening", "spiritConvergence" };
                default:
                    return Array.Empty<string>();
            }
        }

        private Transform DummyRoot()
        {
            // Picks the child of the Dummies object nearest, in the horizontal plane only, to the
            // dummy entity's cell centre. Returns null when there is no dummy id, no Dummies
            // object or no such entity.
            EntityId? dummy = _lab.Session.DummyId;
            GameObject dummies = GameObject.Find("Dummies");
            EntitySnapshot s = default;
            if (dummy == null || dummies == null || !_runner.State.TryGetEntity(dummy.Value, out s))
            {
                return null;
            }
            Vector3 at = GridWorldMapping.CellCenterToWorld(s.CurrentCell, 0f);
            Transform best = null;
            float bestD = float.MaxValue;
            foreach (Transform model in dummies.transform)
            {
                float d = new Vector2(model.position.x - at.x, model.position.z - at.z).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = model;
                }
            }
            return best;
        }

        // ---------- Camera, passes, measurement, writing ----------

        /// <summary>Canticle/Requiem self-casts without a target.</summary>
        private static bool IsSelfField(PreviewCapture c)
        {
            // Only untargeted canticle and requiem self-casts qualify. FrameCamera then ignores
            // the caster-to-target distance.
            return c.Targeting == SkillTargetingType.Self && c.TargetKind == PreviewTargetKind.None && !c.Hurt
                && (c.SkillId == "canticle" || c.SkillId == "requiem");
        }

        private void FrameCamera(PreviewCapture c)
        {
            // Frames the caster-to-target line across the stage with margins, then backs the
            // camera off until both the width and the needed height fit. For example, a target 8
            // cells away with 2-cell margins gives span 12 and centres 4 cells along the line from
            // the caster.
            Vector3 casterW = _casterRoot.position;
            Vector3 targetW = _targetRoot.position;
            var ctD = new Vector2(targetW.x - casterW.x, targetW.z - casterW.z);
            // Yaw so that the caster-to-target line runs across the stage.
            _yaw = ctD.sqrMagnitude < 0.0001f ? 0f : Mathf.Atan2(-ctD.y, ctD.x) * Mathf.Rad2Deg;
            // Half the vertical field of view, in radians. halfTan scales distance to visible
            // height.
            float fovRad = _cam.fieldOfView * Mathf.Deg2Rad * 0.5f;
            float halfTan = Mathf.Tan(fovRad);
            bool selfField = IsSelfField(c);
            // Party framing uses the wide ground margins and height. It applies to self fields and
            // to non-hurt self casts that are not tight.
            bool party = selfField
                      || (c.Targeting == SkillTargetingType.Self && !c.Hurt && !c.TightSelf);
            // Coincident units fall back to the +x direction, so the centre offset still has a
            // direction.
            Vector2 dir = ctD.sqrMagnitude < 0.0001f ? Vector2.right : ctD.normalized;
            FramingExtras(c.SkillId, out float leftExtraCells, out float topExtraCells);
            float leftMargin = 2f + c.ExtraLeftCells + leftExtraCells;
            float rightMargin = (party ? GroundRightCells : 2f) + c.ExtraRightCells;
            float span = ctD.magnitude + leftMargin + rightMargin;
            // Self fields use a fixed 6-cell left margin, and the span ignores the zero-length
            // caster-to-target line.
            if (selfField)
            {
                leftMargin = 6.0f;
                span = leftMargin + rightMargin;
            }
            // Offset along dir from the caster to the span's centre. With left margin 2 and span
            // 12 it is -2 + 6 = 4.
            float centerRight = -leftMargin + span * 0.5f;
            if (c.TightSelf)
            {
                // Tight self-casts use a fixed span centred on the caster.
                span = TightSelfSpanCells;
                centerRight = 0f;
            }
            Vector3 baseAnchor = casterW + new Vector3(dir.x, 0f, dir.y) * centerRight;
            // Tight self-casts lift the focus by half their extra height. Others get no lift from
            // it.
            float heightAbove = c.TightSelf ? c.ExtraHeightCells * 0.5f : 0f;
            float marginCells = (party ? FramingMarginCells : 1.2f) + (c.TightSelf ? heightAbove : 0f);
            _focus = baseAnchor + Vector3.up * (marginCells + topExtraCells * 0.5f);
            // Fit both the stage width and the height the skill needs.
            float distWidth = span / (2f * halfTan * (StageW / (float)StageH));
            float vert = (c.TightSelf ? TightSelfHeightCells + c.ExtraHeightCells
                        : (party ? GroundHeightCells : UnitHeightCells) + c.ExtraHeightCells) + topExtraCells;
            float distHeight = vert / (2f * halfTan);
            // The larger distance wins, so neither the width nor the height is clipped.
            _distance = Mathf.Max(distWidth, distHeight);
            PlaceCamera();
            _cam.targetTexture = _rtBig;
            if (_dump)
            {
                Debug.Log($"SkillPreviewExporter: camera yaw={_yaw} focus={_focus} dist={_distance} fov={_cam.fieldOfView} pitch={Pitch} caster={casterW} target={targetW}");
            }
            // Projected after PlaceCamera, so the feet match the framing used by every pass.
            _casterFootStage = StagePoint(casterW);
            _targetFootStage = StagePoint(targetW);
        }

        /// <summary>The rig's pitch, or the camera's own where the lab has no rig.</summary>
        private float Pitch => _rig != null ? _rig.PitchDegrees : _cam.transform.eulerAngles.x;

        /// <summary>Exact CameraRigController orbit transform for the current framing (one source of truth).</summary>
        private void PlaceCamera()
        {
            if (_rig != null)
            {
                // Keeps the rig's own yaw in step with the exporter's, then sets the camera
                // directly from the same orbit computation.
                _rig.SetYawDegrees(_yaw);
            }
            CameraRigController.ComputeTransform(_focus, Pitch, _yaw, _distance,
                out Vector3 pos, out Quaternion rot);
            _cam.transform.SetPositionAndRotation(pos, rot);
        }

        private bool UnderAny(Transform t, List<Transform> roots)
        {
            for (int i = 0; i < roots.Count; i++)
            {
                // Null roots are skipped. IsChildOf also counts a transform that is the root
                // itself.
                if (roots[i] != null && t.IsChildOf(roots[i]))
                {
                    return true;
                }
            }
            return false;
        }

        private void Collect()
        {
            // Rebuilt before each set of passes, since effects appear and vanish between frames.
            // The caster root's height stands in as terrain height for the classifier.
            _entries.Clear();
            _canvases.Clear();
            Array.Clear(_layerCounts, 0, _layerCounts.Length);
            float terrainY = _casterRoot.position.y;
            foreach (Renderer renderer in FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Disabled renderers are skipped entirely, so no pass or restore ever touches
                // them.
                if (!renderer.enabled)
                {
                    continue;
                }
                Transform t = renderer.transform;
                var facts = new PreviewRendererFacts
                {
                    IsHiddenSet = UnderAny(t, _hiddenRoots) || renderer.name == "BlobShadow",
                    UnderCaster = t.IsChildOf(_casterRoot),
                    UnderTarget = t.IsChildOf(_targetRoot),
                    IsFootRing = renderer.name.Contains("TeamRing"),
                    BoundsMaxY = renderer.bounds.max.y,
                    TerrainY = terrainY,
                };
                PreviewLayer layer = SkillPreviewLayers.Classify(facts);
                _entries.Add(new Entry { Renderer = renderer, Layer = layer, WasOff = renderer.forceRenderingOff });
                _layerCounts[(int)layer]++;
            }
            foreach (Canvas canvas in FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Overlay canvases are excluded. Nested canvases are collected only when they sort
                // on their own; otherwise they draw with their root.
                if (canvas.renderMode != RenderMode.ScreenSpaceOverlay && canvas.enabled
                    && (canvas.rootCanvas == canvas || canvas.overrideSorting))
                {
                    PreviewLayer layer = ClassifyCanvas(canvas);
                    _canvases.Add(new CanvasEntry { Canvas = canvas, Layer = layer, WasOn = canvas.enabled });
                    _layerCounts[(int)layer]++;
                }
            }
        }

        private static bool IsCastBar(Transform t)
        {
            // Walks up from the transform itself, so a canvas anywhere under a CastBar_ object
            // counts.
            for (; t != null; t = t.parent)
            {
                if (t.name.StartsWith("CastBar_"))
                {
                    return true;
                }
            }
            return false;
        }

        private PreviewLayer ClassifyCanvas(Canvas canvas)
        {
            Transform t = canvas.transform;
            // The checks run in order: hidden roots, cast bars, unit bars and labels, then
            // canvases on the units. Whatever remains goes to Over.
            if (UnderAny(t, _hiddenRoots))
            {
                return PreviewLayer.Hidden;
            }
            if (IsCastBar(t))
            {
                return PreviewLayer.Hidden; // cast bars are drawn only in single shots
            }
            string path = PathOf(t);
            if (path.Contains("HpBar") || path.Contains("SpBar") || path.Contains("HeldItemLabel"))
            {
                return PreviewLayer.Hidden; // unit bars and labels
            }
            if (t.IsChildOf(_casterRoot) || t.IsChildOf(_targetRoot))
            {
                return PreviewLayer.Hidden; // canvases on the units themselves
            }
            return PreviewLayer.Over; // remaining world-space labels
        }

        private void ShowOnly(PreviewLayer layer)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                // Every collected renderer outside the chosen layer is forced off, and canvases
                // are enabled only for that layer.
                _entries[i].Renderer.forceRenderingOff = _entries[i].Layer != layer;
            }
            for (int i = 0; i < _canvases.Count; i++)
            {
                _canvases[i].Canvas.enabled = _canvases[i].Layer == layer;
            }
        }

        private void ShowSinglePass(bool withBars)
        {
            // Draws every layer except Hidden at once. Cast-bar canvases, which classify as
            // Hidden, come back when withBars is set.
            for (int i = 0; i < _entries.Count; i++)
            {
                _entries[i].Renderer.forceRenderingOff = _entries[i].Layer == PreviewLayer.Hidden;
            }
            for (int i = 0; i < _canvases.Count; i++)
            {
                CanvasEntry entry = _canvases[i];
                bool bar = IsCastBar(entry.Canvas.transform);
                entry.Canvas.enabled = entry.Layer != PreviewLayer.Hidden || (withBars && bar);
            }
        }

        private void RestoreVisibility()
        {
            // The null checks skip renderers and canvases destroyed since Collect, for example
            // effects that ended mid-frame.
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].Renderer != null)
                {
                    _entries[i].Renderer.forceRenderingOff = _entries[i].WasOff;
                }
            }
            for (int i = 0; i < _canvases.Count; i++)
            {
                if (_canvases[i].Canvas != null)
                {
                    _canvases[i].Canvas.enabled = _canvases[i].WasOn;
                }
            }
        }

        private void RenderPass(Color bg)
        {
            // Each pass clears to a solid colour and renders straight into _rtBig, whatever the
            // camera was set to before.
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = bg;
            _cam.targetTexture = _rtBig;
            _cam.Render();
        }

        /// <summary>Downsamples the composited 1280x720 pass to the 640x360 stage grid via its own render texture.</summary>
        private byte[] ReadStage()
        {
            // The blit downsamples 1280x720 into 640x360. ReadPixels then reads the active render
            // texture into _readSmall, 640 * 360 * 3 = 691200 bytes starting from the bottom row.
            Graphics.Blit(_rtBig, _rtSmall);
            RenderTexture.active = _rtSmall;
            _readSmall.ReadPixels(new Rect(0, 0, StageW, StageH), 0, 0, false);
            RenderTexture.active = null;
            return _readSmall.GetRawTextureData();
        }

        /// <summary>
        /// Gives each pass its own array, because _readSmall is read again and overwritten by the
        /// next pass and by EncodePng.
        /// </summary>
        private byte[] CopyStage()
        {
            byte[] rgb = ReadStage();
            var copy = new byte[rgb.Length];
            Buffer.BlockCopy(rgb, 0, copy, 0, rgb.Length);
            return copy;
        }

        private void MeasureClear(string capDir)
        {
            PlaceCamera();
            Collect();
            // Everything collected is forced off. The clear passes hold only what the camera draws
            // with no collected renderer or canvas.
            for (int i = 0; i < _entries.Count; i++)
            {
                _entries[i].Renderer.forceRenderingOff = true; // units + blob shadow + FX: nothing
            }
            for (int i = 0; i < _canvases.Count; i++)
            {
                _canvases[i].Canvas.enabled = false;
            }
            RenderPass(Color.black);
            _clearBlack = CopyStage();
            RenderPass(Color.white);
            _clearWhite = CopyStage();
            RestoreVisibility();
            // The clear PNGs are written for every capture, including ones later written as
            // skipped.
            File.WriteAllBytes(Path.Combine(capDir, "clear-b.png"), EncodePng(_clearBlack));
            File.WriteAllBytes(Path.Combine(capDir, "clear-w.png"), EncodePng(_clearWhite));
        }

        /// <returns>The same bytes as a 640x360 PNG (Texture2D reused, its data replaced).</returns>
        private byte[] EncodePng(byte[] rgb)
        {
            // Replaces _readSmall's pixel data, so it must only run after any stage read it would
            // clobber has been copied out.
            _readSmall.SetPixelData(rgb, 0);
            return _readSmall.EncodeToPNG();
        }

        // ---------- Render passes + measurement ----------

        private bool DiffersFromClear(byte[] px, byte[] clear)
        {
            // Per-byte comparison with a tolerance of 2. For example, 100 against 103 counts as
            // different, while 100 against 102 does not. The first differing byte ends the scan.
            for (int i = 0; i < px.Length; i++)
            {
                int d = px[i] - clear[i];
                if (d > TolerancePixel || d < -TolerancePixel)
                {
                    return true;
                }
            }
            return false;
        }

        private const int TolerancePixel = 2;

        /// <summary>Mean colour per 10x10 cell: 64x36 cells of R,G,B floats.</summary>
        private float[] Signature(byte[] rgb)
        {
            // Each cell averages 100 pixels per channel. For cell (2, 1), pixel row 0 starts at
            // byte ((1 * 10 + 0) * 640 + 20) * 3 = 19260. Row order follows the read-back, so cell
            // row 0 is the bottom of the stage.
            var sig = new float[SigW * SigH * 3];
            float inv = 1f / (CellPx * CellPx);
            for (int cy = 0; cy < SigH; cy++)
            {
                for (int cx = 0; cx < SigW; cx++)
                {
                    float rSum = 0f, gSum = 0f, bSum = 0f;
                    for (int py = 0; py < CellPx; py++)
                    {
                        int basePx = ((cy * CellPx + py) * StageW + cx * CellPx) * 3;
                        for (int ppx = 0; ppx < CellPx; ppx++)
                        {
                            rSum += rgb[basePx];
                            gSum += rgb[basePx + 1];
                            bSum += rgb[basePx + 2];
                            basePx += 3;
                        }
                    }
                    int o = (cy * SigW + cx) * 3;
                    sig[o] = rSum * inv;
                    sig[o + 1] = gSum * inv;
                    sig[o + 2] = bSum * inv;
                }
            }
            return sig;
        }

        /// <summary>
        /// One LateUpdate-phase render: each layer with content is drawn alone over black and
        /// over white; layers that differ from the clear passes keep their PNGs and signature.
        /// </summary>
        private FrameRec RenderLayered(int index)
        {
            // Rendered starts true. Prune clears it later if the frame's pixels are dropped.
            var rec = new FrameRec { Index = index, Rendered = true };
            PlaceCamera();
            Collect();
            // A dump every 10th frame when dumping is on.
            if (_dump && index % CellPx == 0)
            {
                DumpScene(index);
            }
            foreach (PreviewLayer layer in SkillPreviewLayers.DrawOrder)
            {
                int k = (int)layer;
                // Layers with nothing collected are skipped, and their FrameRec entries stay null.
                if (_layerCounts[k] == 0)
                {
                    continue;
                }
                ShowOnly(layer);
                RenderPass(Color.black);
                byte[] b = CopyStage();
                RenderPass(Color.white);
                byte[] w = CopyStage();
                // Each layer is drawn alone over both black and white. Content that matches one
                // background, such as pure black over black, still differs on the other.
                if (DiffersFromClear(b, _clearBlack) || DiffersFromClear(w, _clearWhite))
                {
                    // The signature comes from the black pass only, so settle checks measure
                    // brightness over black.
                    rec.Sig[k] = Signature(b);
                    rec.Black[k] = EncodePng(b);
                    rec.White[k] = EncodePng(w);
                }
            }
            // Puts every collected renderer and canvas back before the frame's normal rendering.
            RestoreVisibility();
            return rec;
        }

        private void DumpScene(int index)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"SkillPreviewExporter dump frame {index} {_cur.Key} {_viewer}");
            var names = new Dictionary<string, int>();
            foreach (Entry e in _entries)
            {
                string path = PathOf(e.Renderer.transform);
                // Rows under Environment are skipped, and identical layer, type and trimmed-path
                // rows are counted rather than repeated.
                if (path.Split('/')[0] == "Environment")
                {
                    continue; // ground tiles: one name, too many rows
                }
                string key = $"{SkillPreviewLayers.NameOf(e.Layer)} {e.Renderer.GetType().Name} {TrimPath(path)}";
                names[key] = names.TryGetValue(key, out int n) ? n + 1 : 1;
            }
            foreach (KeyValuePair<string, int> kv in names)
            {
                sb.AppendLine($"  R {kv.Value}x {kv.Key}");
            }
            foreach (CanvasEntry ce in _canvases)
            {
                sb.AppendLine($"  C {SkillPreviewLayers.NameOf(ce.Layer)} {ce.Canvas.renderMode} {PathOf(ce.Canvas.transform)}");
            }
            Debug.Log(sb.ToString());
        }

        private static string TrimPath(string path)
        {
            string[] parts = path.Split('/');
            // Paths of 3 or fewer parts pass unchanged. "A/B/C/D/E" becomes "A/B/.../E".
            return parts.Length <= 3 ? path : $"{parts[0]}/{parts[1]}/.../{parts[parts.Length - 1]}";
        }

        private static string PathOf(Transform t)
        {
            // Builds the full hierarchy path by prepending each ancestor's name, with '/' between
            // names.
            string p = t.name;
            while (t.parent != null)
            {
                t = t.parent;
                p = t.name + "/" + p;
            }
            return p;
        }

        // ---------- Writing ----------

        private Dictionary<string, int> WriteFrames(string capDir, PreviewSegmentation seg)
        {
            // Each segment numbers its frames from 0000 in its own folder. A segment starting at
            // frame 120 with count 3 writes frames 120, 121 and 122 as 0000, 0001 and 0002. Layer
            // folders appear only for layers with content.
            var counts = new Dictionary<string, int>();
            int missingRender = 0;
            foreach (PreviewSegment s in seg.Segments)
            {
                counts[s.Name] = s.Count;
                for (int i = 0; i < s.Count; i++)
                {
                    // Frames missing from _recs or pruned are counted and skipped, which leaves
                    // gaps in that segment's numbering.
                    if (!_recs.TryGetValue(s.Start + i, out FrameRec rec) || !rec.Rendered)
                    {
                        missingRender++;
                        continue;
                    }
                    foreach (PreviewLayer layer in SkillPreviewLayers.DrawOrder)
                    {
                        int k = (int)layer;
                        if (rec.Black[k] == null)
                        {
                            continue;
                        }
                        string layerDir = Path.Combine(capDir, s.Name, SkillPreviewLayers.NameOf(layer));
                        Directory.CreateDirectory(layerDir);
                        string idx = i.ToString("0000", CultureInfo.InvariantCulture);
                        File.WriteAllBytes(Path.Combine(layerDir, idx + "-b.png"), rec.Black[k]);
                        File.WriteAllBytes(Path.Combine(layerDir, idx + "-w.png"), rec.White[k]);
                    }
                }
            }
            if (missingRender > 0)
            {
                Debug.LogWarning($"SkillPreviewExporter: {_cur.Key} {_viewer}: {missingRender} segment frames had no pixels (pruned too early).");
            }
            return counts;
        }

        private static string F(double v)
        {
            // Invariant culture, up to 3 decimals, trailing zeros dropped. 1.5 gives "1.5", 2.0
            // gives "2", and 0.12345 gives "0.123".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private Vector2 StagePoint(Vector3 world)
        {
            // Screen space has its origin bottom-left at 1280x720. Stage space has it top-left at
            // 640x360. A screen point (640, 360) maps to stage (320, 180).
            Vector3 screen = _cam.WorldToScreenPoint(world);
            return new Vector2(screen.x * StageW / (float)RenderW, StageH - screen.y * StageH / (float)RenderH);
        }

        /// <summary>
        /// Cast-bar stage rect and its source ("bar" = measured from the drawn bar, which
        /// shares this pass's camera, else "formula" = projected above the caster).
        /// </summary>
        private bool BarRect(bool instant, out Rect rect, out string source)
        {
            // Prefers the first active CastBar_ child of the cast-bar controller, measured from
            // its world corners. Otherwise it builds a fixed-size quad above the caster facing the
            // camera yaw. Returns false only when the caster entity is missing.
            rect = default;
            source = "formula";
            var corners = new Vector3[4];
            if (_bars != null)
            {
                foreach (Transform child in _bars.transform)
                {
                    if (child.name.StartsWith("CastBar_") && child.gameObject.activeInHierarchy)
                    {
                        ((RectTransform)child).GetWorldCorners(corners);
                        source = "bar";
                        rect = BoundsOf(corners);
                        return true;
                    }
                }
            }
            EntitySnapshot caster = default;
            if (!_runner.State.TryGetEntity(SkillLabSession.CasterId, out caster))
            {
                return false;
            }
            // Uses the interpolated render position when the runner has one, so the formula rect
            // follows the drawn unit rather than its logical cell.
            Vec2 cell = _runner.TryGetRenderPosition(SkillLabSession.CasterId, out Vec2 interpolated)
                ? interpolated : caster.Position;
            // The rig height scale is floored at 1, and the controller's lift replaces the
            // built-in default when a controller exists.
            float scale = _bars != null && _bars.rigLookup != null
                ? Mathf.Max(1f, _bars.rigLookup.HeightScaleOf(SkillLabSession.CasterId)) : 1f;
            float lift = _bars != null ? _bars.heightAboveGround : 3.15f;
            Vector3 at = GridWorldMapping.CellPositionToWorld(cell, _runner.SampleTerrainHeight(cell) + lift * scale);
            Vector3 right = Quaternion.Euler(0f, _yaw, 0f) * Vector3.right;
            Vector3 up = Vector3.up;
            float halfW = 0.65f * 2f, halfH = 0.117f;
            corners[0] = at - right * halfW - up * halfH;
            corners[1] = at - right * halfW + up * halfH;
            corners[2] = at + right * halfW + up * halfH;
            corners[3] = at + right * halfW - up * halfH;
            rect = BoundsOf(corners);
            return true;
        }

        private Rect BoundsOf(Vector3[] worldCorners)
        {
            // Projects every corner to the stage and takes the axis-aligned box around them.
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (Vector3 w in worldCorners)
            {
                Vector2 p = StagePoint(w);
                minX = Mathf.Min(minX, p.x);
                minY = Mathf.Min(minY, p.y);
                maxX = Mathf.Max(maxX, p.x);
                maxY = Mathf.Max(maxY, p.y);
            }
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        private void WriteSkipped(string capDir, PreviewCapture c, string viewer, string reason)
        {
            // Minimal record for a capture that produced no frames. Only the reason passes through
            // Esc.
            File.WriteAllText(Path.Combine(capDir, "capture.json"),
                "{\"classId\":\"" + c.ClassId + "\",\"skillId\":\"" + c.SkillId + "\",\"viewer\":\"" + viewer + "\",\"skipped\":\"" + Esc(reason) + "\"}\n");
        }

        private static string Esc(string s)
        {
            // Escapes backslashes, then quotes, and turns newlines into spaces. a"b followed by a
            // newline becomes a\"b and a space.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ");
        }

        private void WriteCaptureJson(string capDir, PreviewCapture c, string viewer, PreviewRunRecord run, PreviewSegmentation seg, Dictionary<string, int> counts)
        {
            // Event times are in ms from the cast start, or from the release when no cast start
            // was seen. At 60 fps, frame 130 with origin 100 reads as 500 ms.
            int fps = run.Fps;
            Rect bar = _barRectAtCast ?? default;
            string barSource = _barSourceAtCast ?? "none";
            int origin = run.CastStartFrame >= 0 ? run.CastStartFrame : run.ReleaseFrame; // release frame when there was no cast start
            double Ms(int frame) => (frame - origin) * 1000.0 / fps;

            var sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"classId\": \"" + c.ClassId + "\",\n  \"skillId\": \"" + c.SkillId + "\",\n  \"viewer\": \"" + viewer + "\",\n");
            sb.Append("  \"targetKind\": \"" + c.TargetKind.ToString().ToLowerInvariant() + "\",\n  \"targetingType\": \"" + c.Targeting.ToString().ToLowerInvariant() + "\",\n");
            sb.Append($"  \"fps\": {fps},\n  \"stage\": {{\"w\": {StageW}, \"h\": {StageH}}},\n  \"cameraYaw\": {F(_yaw)},\n");
            sb.Append("  \"casterFoot\": {\"x\": " + F(_casterFootStage.x) + ", \"y\": " + F(_casterFootStage.y) + "},\n");
            sb.Append("  \"targetFoot\": {\"x\": " + F(_targetFootStage.x) + ", \"y\": " + F(_targetFootStage.y) + "},\n");
            sb.Append("  \"castBar\": {\"x\": " + F(bar.x) + ", \"y\": " + F(bar.y) + ", \"w\": " + F(bar.width) + ", \"h\": " + F(bar.height) + ", \"source\": \"" + barSource + "\"},\n");
            sb.Append("  \"label\": {\"text\": \"" + Esc(CastOverheadLabel.TextFor(c.SkillId)) + "\", \"kindClass\": \"" + CastOverheadLabel.KindClassFor(c.SkillId) + "\"},\n");
            sb.Append("  \"events\": [");
            for (int i = 0; i < _events.Count; i++)
            {
                sb.Append(i > 0 ? ", " : "").Append("{\"name\": \"" + Esc(_events[i].Name) + "\", \"ms\": " + F(Ms(_events[i].Frame)) + "}");
            }
            sb.Append("],\n");
            sb.Append("  \"segments\": {");
            bool first = true;
            foreach (PreviewSegment s in seg.Segments)
            {
                sb.Append(first ? "" : ", ").Append($"\"{s.Name}\": {s.Count}");
                first = false;
            }
            sb.Append("},\n");
            sb.Append("  \"loopMs\": " + F(run.LoopMs) + ",\n  \"lingerMs\": " + F(seg.LingerMs) + ",\n  \"realCastMs\": " + F(_castDurationMs) + ",\n");
            sb.Append($"  \"instant\": {(c.Instant ? "true" : "false")},\n  \"settledFrame\": {seg.SettledFrame},\n  \"pressFrame\": {run.PressFrame},\n");
            sb.Append("  \"clearBlack\": " + ClearAt(_clearBlack) + ",\n  \"clearWhite\": " + ClearAt(_clearWhite) + ",\n");
            // Raw entries are quoted but not escaped. They hold only a frame number, a colon and a
            // type name.
            sb.Append("  \"simEvents\": [" + string.Join(", ", _eventNames.ConvertAll(n => "\"" + n + "\"").ToArray()) + "]\n");
            sb.Append("}\n");
            File.WriteAllText(Path.Combine(capDir, "capture.json"), sb.ToString());
        }

        private string ClearAt(byte[] clear)
        {
            // Centre pixel of the stage buffer: ((180 * 640) + 320) * 3 = 346560.
            int o = ((StageH / 2) * StageW + StageW / 2) * 3;
            return $"[{clear[o]}, {clear[o + 1]}, {clear[o + 2]}]";
        }

        // ---------- Reference shots ----------

        private IEnumerator RunReference(PreviewCapture c, Action<string> report)
        {
            // Always renders the "ours" viewer. It takes a mid-cast shot and a shot 400 ms after
            // release, drawn in one pass with cast bars, and writes them to ref/ with a small JSON
            // file.
            yield return PrepareScene(c, "ours");
            if (_casterRoot == null || _targetRoot == null)
            {
                report("FAILED no unit roots");
                yield break;
            }
            FrameCamera(c);
            string refDir = Path.Combine(_dir, "ref");
            Directory.CreateDirectory(refDir);
            _events.Clear();
            _csFrame = _ccFrame = -1;
            _frame = 0;
            _rejected = false;
            // Waits 15 frames with _counting off, so _frame stays at 0 until the cast.
            yield return Wait(15); // let the idle pose read

            _lab.Session.SelectSkill(c.SkillId);
            _lab.Session.Cast(c.SkillId);
            bool midDone = false;
            int land = int.MaxValue;
            float midProgress = 0;
            double midMsSinceCastStart = 0;
            var shots = new StringBuilder();
            int shotDeadline = SkillPreviewSegments.Frames(40000.0, SkillPreviewSegments.RawFps);
            _counting = true;
            string shotInfo = "";
            bool landDone = false;

            // Runs until the land shot is taken or the 40-second deadline passes. The land shot
            // ends the loop after its frame's yield, so LateUpdate has already taken it.
            for (int i = 0; i < shotDeadline && !landDone; i++)
            {
                int idx = _frame;
                if (_rejected)
                {
                    _counting = false;
                    report("SKIPPED " + _rejectedReason);
                    yield break;
                }
                EntitySnapshot es = default;
                bool casting = _runner.State.TryGetEntity(SkillLabSession.CasterId, out es) && es.IsCasting;
                float progress = casting ? es.CastProgress : 0f;
                // The land frame is fixed once, on the first loop after the release is seen.
                if (_ccFrame >= 0 && land == int.MaxValue)
                {
                    land = _ccFrame + SkillPreviewSegments.Frames(400.0, SkillPreviewSegments.RawFps);
                }
                string shotPath = null;
                // The mid shot fires on the first frame at or past half the cast progress. Instant
                // skills take it at the release instead, with progress 0.
                if (!midDone && ((casting && progress >= 0.5f) || (c.Instant && _ccFrame >= 0)))
                {
                    midDone = true;
                    midProgress = progress;
                    midMsSinceCastStart = _csFrame >= 0 ? (idx - _csFrame) * 1000.0 / SkillPreviewSegments.RawFps : 0;
                    shotPath = Path.Combine(refDir, c.ClassId + "-mid.png");
                }
                else if (idx >= land)
                {
                    shotPath = Path.Combine(refDir, c.ClassId + "-land.png");
                    landDone = true;
                }
                if (shotPath != null)
                {
                    // The shot runs in LateUpdate. The last non-empty bar measurement wins, and it
                    // is what goes into the JSON.
                    _lateAction = () =>
                    {
                        string info = SingleShot(shotPath, true);
                        if (info.Length > 0)
                        {
                            shotInfo = info;
                        }
                    };
                }
                yield return null;
            }
            _counting = false;
            shots.Append(shotInfo);
            // landMsAfterRelease is fixed at 400, matching the 400 ms offset used for the land
            // frame.
            File.WriteAllText(Path.Combine(refDir, c.ClassId + ".json"),
                "{\"classId\":\"" + c.ClassId + "\",\"skillId\":\"" + c.SkillId + "\",\"midProgress\":" + F(midProgress)
                + ",\"midMsSinceCastStart\":" + F(midMsSinceCastStart) + (shots.Length > 0 ? "," + shots : "") + ",\"landMsAfterRelease\":400}\n");
            report("ok " + shots);
        }

        private string SingleShot(string path, bool withBars)
        {
            // Draws everything but Hidden in one pass over black at full 1280x720 and writes it as
            // a PNG. When a drawn bar is present it also measures the bar fill against the rect.
            PlaceCamera();
            Collect();
            ShowSinglePass(withBars);
            RenderPass(Color.black);
            RenderTexture.active = _rtBig;
            _readBig.ReadPixels(new Rect(0, 0, RenderW, RenderH), 0, 0, false);
            RenderTexture.active = null;
            File.WriteAllBytes(path, _readBig.EncodeToPNG());
            string info = "";
            if (BarRect(_cur.Instant, out Rect r, out string src) && src == "bar")
            {
                // measure the bar fill at 1280x720
                byte[] big = _readBig.GetRawTextureData();
                const int s = 2;
                // The bar rect is in stage pixels, so doubling gives 1280x720 pixels.
                Rect r2 = new Rect(r.x * s, r.y * s, r.width * s, r.height * s);
                bool found = FindFill(big, r2, out float fx0, out float fy0, out float fy1);
                float pad = 0.01f * r2.width;
                // Each error is the distance between a fill edge and the rect edge inset by 1% of
                // the rect width. Each is -1 when no fill was found.
                float eLeft = found ? Mathf.Abs(fx0 - (r2.x + pad)) : -1;
                float eTop = found ? Mathf.Abs(fy0 - (r2.y + pad)) : -1;
                float eBottom = found ? Mathf.Abs(fy1 - (r2.yMax - pad)) : -1;
                info = "\"barRect1280\":{\"x\":" + F(r2.x) + ",\"y\":" + F(r2.y) + ",\"w\":" + F(r2.width) + ",\"h\":" + F(r2.height)
                     + "},\"barFillFound\":" + (found ? "true" : "false")
                     + ",\"barErrPx\":{\"left\":" + F(eLeft) + ",\"top\":" + F(eTop) + ",\"bottom\":" + F(eBottom) + "}";
            }
            RestoreVisibility();
            return info;
        }

        /// <summary>Find the opaque blue fill inside a pixel-space rect; false when the bar is not drawn.</summary>
        private static bool FindFill(byte[] rgb, Rect r, out float x0, out float y0, out float y1)
        {
            x0 = y0 = y1 = 0;
            int minX = int.MaxValue, minY = int.MaxValue, maxY = int.MinValue;
            // Scans the rect grown by 8 pixels on each side and clamped to the image. Pixels pass
            // when red is 91 to 189, green is above 150, and blue is above 170 and exceeds red by
            // more than 40.
            int xa = Mathf.Max(0, (int)r.x - 8), xb = Mathf.Min(RenderW - 1, (int)r.xMax + 8);
            int ya = Mathf.Max(0, (int)r.y - 8), yb = Mathf.Min(RenderH - 1, (int)r.yMax + 8);
            for (int py = ya; py <= yb; py++)
            {
                int row = (RenderH - 1 - py) * RenderW; // read-back rows are bottom-up
                for (int px = xa; px <= xb; px++)
                {
                    int o = (row + px) * 3;
                    int rr = rgb[o], gg = rgb[o + 1], bb = rgb[o + 2];
                    if (rr > 90 && rr < 190 && gg > 150 && bb > 170 && bb > rr + 40)
                    {
                        if (px < minX) minX = px;
                        if (py < minY) minY = py;
                        if (py > maxY) maxY = py;
                    }
                }
            }
            if (minX == int.MaxValue)
            {
                return false;
            }
            x0 = minX;
            y0 = minY;
            // y1 is exclusive: a fill covering rows 10 through 14 gives y0 = 10 and y1 = 15.
            y1 = maxY + 1;
            return true;
        }
    }
}
