using System;
using System.Collections.Generic;
using System.Globalization;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Dev-only, opt-in harness: when the game is launched with the
    /// <c>-perfHarness</c> command-line flag, this drives the client through
    /// a fixed warm-up + measurement window on whatever
    /// <see cref="SimulationRunner.ArenaId"/> it was launched with, logs
    /// avg/min/max FPS and a 1% low FPS, then quits.
    ///
    /// What the script drives, so the numbers mean something:
    /// 1. Cast Ice Field at a fixed cell — retried until a
    ///    <see cref="GroundEffectSpawnedEvent"/> for the local caster's
    ///    <c>iceField</c> comes back. The warm-up window begins when the cast
    ///    lands (or when the setup safety cap runs out), not on a fixed wall
    ///    clock from startup.
    /// 2. After warm-up: the busy scenario runs every frame alongside sampling.
    /// 3. A deliberately minimal FPS counter (a plain running delta sum fed
    ///    from <see cref="Update"/>). It also counts the events that prove the
    ///    field was real — see <see cref="HandleEvents"/> — and logs a
    ///    PERFHARNESS_RESULT line carrying avgFps/minFps/maxFps/p1LowFps plus
    ///    those spawn/freeze-application counts.
    /// </summary>
    public sealed partial class PerfHarnessController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// The same built Warlock rig prefab set the local player/remote
        /// bodies use — assigned by the editor scene-builder script in the
        /// real game scenes (null elsewhere). Only read when
        /// -perfHarnessRigCrowd is passed (see <see cref="SpawnRigCrowd"/>).
        /// </summary>
        [Tooltip("Fable review (ticket 'Use the Warlock rig in the real game'): the SAME built Warlock rig prefab set the local player/remote bodies use — assigned by the editor scene-builder script in the real game scenes (null elsewhere). Only read when -perfHarnessRigCrowd <n> is passed (see SpawnRigCrowd).")]
        public WarlockRigPrefabSet warlockRigPrefabs;

        /// <summary>
        /// The scene's CameraRigController, for the crowd rigs' own
        /// billboarding — assigned by the editor scene-builder script.
        /// </summary>
        [Tooltip("Fable review: the scene's CameraRigController, for the crowd rigs' own billboarding — assigned by the editor scene-builder script.")]
        public CameraRigController cameraRig;

        /// <summary>
        /// The local player's own Transform — when set together with the
        /// <c>-perfHarnessRigCrowd</c> flag, the harness spawns that many
        /// extra Warlock-rigged character hosts a few world units around it
        /// for the whole run, so there is an actual crowd of animating rigs
        /// on screen to measure against.
        /// </summary>
        [Tooltip("Fable review: the local player's own Transform — the crowd rigs are parented under it (fixed local offsets) so they stay in frame wherever the busy scenario walks the player.")]
        public Transform playerTransform;

        /// <summary>
        /// Command-line flag, parsed as an optional integer count:
        /// e.g. <c>-perfHarness -perfHarnessRigCrowd 3</c> spawns 3 extra
        /// Warlock-rigged character hosts. Omitting the flag (or passing
        /// 0/an unparseable value) spawns no crowd at all.
        /// </summary>
        public const string RigCrowdFlag = "-perfHarnessRigCrowd";

        /// <summary>
        /// Radius, in world units, of the crowd-rigs ring around the local
        /// player's own presentation transform.
        /// </summary>
        private const float RigCrowdRadiusCells = 2.2f;

        /// <summary>
        /// Holds the number actually spawned, not the number asked for, so the result line reports
        /// 0 when the rig prefabs or player transform were not wired.
        /// </summary>
        private int _rigCrowdCount;

        /// <summary>
        /// Decided once in Start from the command line; when false, Update never touches the
        /// runner, so normal launches pay nothing.
        /// </summary>
        private bool _active;
        private bool _started;
        private float _elapsedSeconds;
        private float _actionTimer;
        private int _dummyCycleIndex;
        /// <summary>
        /// True from each cast submit until a matching spawn or rejection arrives; while set, the
        /// retry timer does not advance, so only one cast is ever outstanding.
        /// </summary>
        private bool _iceFieldInFlight;
        private bool _iceFieldEffectActive;
        private float _iceFieldRetryTimer;
        /// <summary>
        /// Set by the first matching spawn or by the setup cap; once true it stays true, and only
        /// then does the warm-up clock run.
        /// </summary>
        private bool _iceFieldLanded;
        private float _setupElapsedSeconds;

        private int _groundEffectSpawnCountInWindow;
        private int _freezeAppliedCountInWindow;
        private float _iceFieldActiveSecondsInWindow;
        private int _damageDealtCountInWindow;
        /// <summary>
        /// Flips on at the first sampled frame, so spawn, freeze and damage counts only include
        /// events from the measurement window, not warm-up or setup.
        /// </summary>
        private bool _sampling;
        /// <summary>
        /// -1 means no field is tracked; an expiry event is matched only against this id, so other
        /// players' fields expiring are ignored.
        /// </summary>
        private int _ownedGroundEffectId = -1;

        private int _frameCount;
        private double _sumDeltaSeconds;
        private float _minDeltaSeconds = float.MaxValue;
        private float _maxDeltaSeconds;
        /// <summary>
        /// Every sampled delta is kept for the 1% low; at 60 FPS over 20 s that is about 1200
        /// entries, within the initial capacity.
        /// </summary>
        private readonly List<float> _deltaSamples = new List<float>(2048);
        private bool _finished;

        // Measured from the moment the Ice Field cast lands, not from
        // scene load.
        private const float WarmupSeconds = 3.0f;
        private const float MeasureSeconds = 20.0f;
        /// <summary>
        /// Spacing of busy-scenario actions, used by the partial part of this class that holds
        /// DriveBusyScenario.
        /// </summary>
        private const float ActionIntervalSeconds = 2.2f;

        /// <summary>
        /// How often to re-submit the Ice Field cast while waiting for the
        /// server to accept one — cheap enough to not flood the command
        /// queue, short enough that it feels like the same repeated-attempt
        /// model a real player has if they keep holding the key.
        /// </summary>
        private const float IceFieldRetryIntervalSeconds = 0.5f;

        /// <summary>
        /// Safety cap on how long the landing retry setup can run before the
        /// measurement window gives up waiting for a cast to actually land
        /// and records whatever it can anyway (PERFHARNESS_RESULT's own
        /// groundEffectSpawns/iceFieldActiveSeconds counts will show how much
        /// of the window the field was actually up).
        /// </summary>
        private const float MaxSetupSeconds = 30.0f;

        /// <summary>
        /// Kept alongside the Ice Field id for the busy scenario in the partial part of this class.
        /// </summary>
        private const string FrostBoltSkillId = "frostlock";
        private const string IceFieldSkillId = "iceField";

        /// <summary>
        /// Fixed target cell of the Ice Field cast.
        /// </summary>
        private static readonly Cell IceFieldClusterCell = new Cell(30, 30);

        private void Start()
        {
            _active = IsRequested();
            if (_active)
            {
                Debug.Log($"PerfHarness: active — cast Ice Field first and wait for it to land, then warmup={WarmupSeconds}s, measure={MeasureSeconds}s, then quit.");
                // The crowd is spawned only in harness runs; the flag alone, without -perfHarness,
                // does nothing.
                int crowdCount = ParseRigCrowdCount(Environment.GetCommandLineArgs());
                if (crowdCount > 0)
                {
                    SpawnRigCrowd(crowdCount);
                }
            }
        }

        /// <summary>
        /// Pure, testable half of the <c>-perfHarnessRigCrowd</c> flag parse:
        /// finds <see cref="RigCrowdFlag"/> in <paramref name="args"/> and
        /// returns the integer that immediately follows it, or 0 if the flag
        /// is absent, has no value after it, or the value doesn't parse as a
        /// positive integer — treated identically to "not given", never a
        /// fatal error.
        /// </summary>
        /// <remarks>
        /// Takes the raw args array rather than calling
        /// <see cref="Environment.GetCommandLineArgs"/> itself, so a test can
        /// drive every branch with a literal array.
        /// </remarks>
        public static int ParseRigCrowdCount(string[] args)
        {
            if (args == null)
            {
                return 0;
            }

            // Stops one short of the end so args[i + 1] always exists; a flag given as the last
            // argument falls through to 0.
            for (var i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] != RigCrowdFlag)
                {
                    continue;
                }

                // Only the first occurrence of the flag counts. Invariant culture keeps "3"
                // parsing the same on every locale; zero and negatives return 0.
                return int.TryParse(
                    args[i + 1],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var parsed) && parsed > 0 ? parsed : 0;
            }

            return 0;
        }

        /// <summary>
        /// Spawns <paramref name="count"/> additional Warlock character hosts
        /// (<see cref="CharacterVisualRigFactory.CreateWarlockCharacterHost"/>)
        /// evenly ringed around <see cref="playerTransform"/>, all animating
        /// off the local player's own snapshot. Each crowd rig is parented
        /// under <paramref name="playerTransform"/> at its own fixed local
        /// offset, so it follows wherever the busy scenario walks the player.
        /// Returns the number actually spawned (0 when <paramref name="count"/>
        /// isn't positive, or <see cref="warlockRigPrefabs"/>/
        /// <see cref="playerTransform"/> weren't wired up).
        /// </summary>
        public int SpawnRigCrowd(int count)
        {
            if (count <= 0 || warlockRigPrefabs == null || playerTransform == null)
            {
                return 0;
            }

            var spawned = 0;
            for (var i = 0; i < count; i++)
            {
                // Even spacing around the circle: with count 4 the angles are 0, 90, 180 and 270
                // degrees, each 2.2 units out from the player.
                var angle = (float)i / count * Mathf.PI * 2.0f;
                var offset = new Vector3(
                    Mathf.Cos(angle),
                    0.0f,
                    Mathf.Sin(angle)) * RigCrowdRadiusCells;

                var host = CharacterVisualRigFactory.CreateWarlockCharacterHost(
                    $"PerfRigCrowd_{i}",
                    Vector3.zero,
                    warlockRigPrefabs,
                    simulationRunner,
                    cameraRig,
                    World.PlayerEntityId);

                // Parent with worldPositionStays false so the offset below is local to the player
                // and the ring moves with it.
                host.transform.SetParent(playerTransform, worldPositionStays: false);
                host.transform.localPosition = offset;

                spawned++;
            }

            _rigCrowdCount = spawned;
            Debug.Log($"PerfHarness: spawned a crowd of {spawned} extra Warlock-rigged character(s) around the player (each animating off the local player's own snapshot).");
            return spawned;
        }

        private void OnDestroy()
        {
            if (simulationRunner != null)
            {
                // Unsubscribe so the runner does not call back into a destroyed harness; a no-op
                // if Update never subscribed.
                simulationRunner.EventsDrained -= HandleEvents;
            }
        }

        private static bool IsRequested()
        {
            var args = Environment.GetCommandLineArgs();
            foreach (var arg in args)
            {
                if (arg == "-perfHarness")
                {
                    return true;
                }
            }

            return false;
        }

        private void Update()
        {
            if (!_active || _finished)
            {
                return;
            }

            // Nothing, not even the setup clock, advances until the runner is ready, so slow
            // loading doesn't eat into the 30 s setup cap.
            if (simulationRunner == null || !simulationRunner.IsReady)
            {
                return;
            }

            // Unscaled time, so a changed Time.timeScale does not distort setup, warm-up or FPS
            // numbers.
            var delta = Time.unscaledDeltaTime;

            if (!_started)
            {
                // One-time setup on the first ready frame: subscribe before the first cast so its
                // spawn or rejection event can't be missed.
                _started = true;
                simulationRunner.EventsDrained += HandleEvents;
                // Infinite SP so repeated casts are never rejected for lack of SP.
                simulationRunner.SubmitCommand(new SetInfiniteSpCommand(World.PlayerEntityId, true));
                SubmitIceFieldCast();
            }

            DriveIceField(delta);

            if (!_iceFieldLanded)
            {
                // Still waiting for the Ice Field cast to actually land — the
                // warm-up/measurement window does NOT start on a fixed wall
                // clock from launch, only once that first covered effect is
                // actually up (see MaxSetupSeconds for the safety valve if it
                // never lands).
                _setupElapsedSeconds += delta;
                // Safety valve: after 30 s with no landing, the window starts anyway so the
                // process still quits and reports.
                if (_setupElapsedSeconds >= MaxSetupSeconds)
                {
                    Debug.LogWarning($"PerfHarness: Ice Field still hasn't landed after {MaxSetupSeconds:0}s of setup — proceeding with the warm-up/measurement window anyway rather than hanging forever. PERFHARNESS_RESULT's groundEffectSpawns/iceFieldActiveSeconds will show how much coverage (if any) was actually achieved.");
                    _iceFieldLanded = true;
                }
                else
                {
                    return;
                }
            }

            _elapsedSeconds += delta;

            // During the 3 s warm-up nothing is sampled and the busy scenario does not run; both
            // start together.
            if (_elapsedSeconds >= WarmupSeconds)
            {
                SampleFrame();
                if (_iceFieldEffectActive)
                {
                    _iceFieldActiveSecondsInWindow += delta;
                }

                DriveBusyScenario();
            }

            // Checked every frame after warm-up; _finished then blocks any further Update work
            // until the quit takes effect.
            if (_elapsedSeconds >= WarmupSeconds + MeasureSeconds)
            {
                FinishAndReport();
            }
        }

        private void SubmitIceFieldCast()
        {
            _iceFieldInFlight = true;
            _iceFieldRetryTimer = 0.0f;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, IceFieldSkillId, IceFieldClusterCell));
        }

        private void DriveIceField(float dt)
        {
            if (_iceFieldEffectActive || _iceFieldInFlight)
            {
                return;
            }

            // Only reached when no field is up and no cast is pending, i.e. after a rejection or
            // expiry.
            _iceFieldRetryTimer += dt;
            if (_iceFieldRetryTimer < IceFieldRetryIntervalSeconds)
            {
                return;
            }

            SubmitIceFieldCast();
        }

        private void SampleFrame()
        {
            var delta = Time.unscaledDeltaTime;
            // Zero-length frames are skipped so they cannot make the max FPS infinite.
            if (delta <= 0.0f)
            {
                return;
            }

            _sampling = true;
            _frameCount++;
            _sumDeltaSeconds += delta;
            if (delta < _minDeltaSeconds)
            {
                _minDeltaSeconds = delta;
            }

            if (delta > _maxDeltaSeconds)
            {
                _maxDeltaSeconds = delta;
            }

            _deltaSamples.Add(delta);
        }

        private List<EntityId> CollectDummyIds()
        {
            var ids = new List<EntityId>();
            foreach (var entity in simulationRunner.State.Entities)
            {
                if (entity.Kind == EntityKind.EnemyDummy)
                {
                    ids.Add(entity.Id);
                }
            }

            // Sorted by id value so the dummy order, and any cycling through it, is the same every
            // run.
            ids.Sort((a, b) => a.Value.CompareTo(b.Value));
            return ids;
        }

        /// <summary>
        /// Counts exactly the events this harness's measurement window exists
        /// to detect: an <c>iceField</c> <see cref="GroundEffectSpawnedEvent"/>
        /// from the local player confirms the cast actually landed; a
        /// rejected cast is retried; an expired field triggers a reset and a
        /// quick re-cast; a <c>freeze</c>-status <see cref="StatusAppliedEvent"/>
        /// arriving while sampling proves the field is genuinely hitting
        /// things; and a <see cref="DamageDealtEvent"/> from the local player
        /// is the same kind of proof applied to a direct hit.
        /// </summary>
        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            foreach (var sim in events)
            {
                if (sim is GroundEffectSpawnedEvent spawned)
                {
                    if (spawned.OwnerId != World.PlayerEntityId ||
                        spawned.SkillId != IceFieldSkillId)
                    {
                        continue;
                    }

                    // A spawn also ends any pending cast, even one re-cast after expiry.
                    _iceFieldInFlight = false;
                    _iceFieldEffectActive = true;
                    _ownedGroundEffectId = spawned.GroundEffectId;
                    if (!_iceFieldLanded)
                    {
                        _iceFieldLanded = true;
                        Debug.Log($"PerfHarness: Ice Field landed after {_setupElapsedSeconds:0.00}s of setup (walk-into-range + Cast Time) — starting the {WarmupSeconds:0}s warm-up then {MeasureSeconds:0}s measurement window now.");
                    }

                    if (_sampling)
                    {
                        _groundEffectSpawnCountInWindow++;
                    }
                    continue;
                }

                if (sim is GroundEffectExpiredEvent expired)
                {
                    if (expired.GroundEffectId != _ownedGroundEffectId)
                    {
                        continue;
                    }

                    _iceFieldEffectActive = false;
                    _ownedGroundEffectId = -1;
                    // Each expiry of our field submits a reset before the next cast.
                    simulationRunner.SubmitCommand(new ResetCommand());
                    // Let the retry loop immediately attempt another cast
                    // instead of waiting out a full retry interval mid-window.
                    _iceFieldRetryTimer = IceFieldRetryIntervalSeconds;
                    continue;
                }

                if (sim is SkillRejectedEvent rejected)
                {
                    // Rejections are only acted on while our own cast is pending; otherwise a
                    // stray rejection would reset the retry timer for nothing.
                    if (!_iceFieldInFlight ||
                        rejected.CasterId != World.PlayerEntityId ||
                        rejected.SkillId != IceFieldSkillId)
                    {
                        continue;
                    }

                    _iceFieldInFlight = false;
                    _iceFieldRetryTimer = 0.0f;
                    continue;
                }

                if (sim is StatusAppliedEvent statusApplied)
                {
                    // Freeze applications are counted from any source, not just our field.
                    if (statusApplied.StatusId != "freeze" || !_sampling)
                    {
                        continue;
                    }

                    _freezeAppliedCountInWindow++;
                    continue;
                }

                if (sim is DamageDealtEvent damageDealt)
                {
                    if (damageDealt.AttackerId != World.PlayerEntityId || !_sampling)
                    {
                        continue;
                    }

                    _damageDealtCountInWindow++;
                }
            }
        }

        private void FinishAndReport()
        {
            _finished = true;
            // Zero frames can only happen if every sampled delta was zero; the averages below
            // would then divide by zero.
            if (_frameCount == 0)
            {
                Debug.LogWarning("PerfHarness: measurement window elapsed with zero sampled frames — nothing to report.");
            }
            else
            {
                var avgDelta = _sumDeltaSeconds / _frameCount;
                var avgFps = 1.0 / avgDelta;
                // The slowest frame gives min FPS and the fastest gives max FPS, e.g. a 50 ms
                // worst frame reports minFps 20.
                var minFps = 1.0 / _maxDeltaSeconds;
                var maxFps = 1.0 / _minDeltaSeconds;
                var onePercentLowFps = ComputeOnePercentLowFps();

                // Machine-parsed key=value line on stdout, with a
                // human-readable summary line alongside it.
                var arenaDisplayName = ArenaSelection.DisplayName(simulationRunner.ArenaId);
                Debug.Log(
                    $"PERFHARNESS_RESULT " +
                    $"arena={arenaDisplayName} " +
                    $"frames={_frameCount} durationSeconds={_frameCount * avgDelta:0.00} " +
                    $"avgFps={avgFps:0.00} minFps={minFps:0.00} maxFps={maxFps:0.00} p1LowFps={onePercentLowFps:0.00} " +
                    $"groundEffectSpawns={_groundEffectSpawnCountInWindow} freezeApplied={_freezeAppliedCountInWindow} " +
                    $"iceFieldActiveSeconds={_iceFieldActiveSecondsInWindow:0.00} damageDealt={_damageDealtCountInWindow} " +
                    $"rigCrowd={_rigCrowdCount}");
                Debug.Log(
                    $"PerfHarness: measured {_frameCount} frames over ~{MeasureSeconds:0}s on arena={arenaDisplayName} — " +
                    $"avg {avgFps:0.0} FPS, 1% low {onePercentLowFps:0.0} FPS, min {minFps:0.0} FPS, max {maxFps:0.0} FPS. " +
                    $"Ice Field Ground Effect active for {_iceFieldActiveSecondsInWindow:0.0}s of the {MeasureSeconds:0}s window " +
                    $"across {_groundEffectSpawnCountInWindow} spawn(s), {_freezeAppliedCountInWindow} Freeze application(s), " +
                    $"{_damageDealtCountInWindow} damage-dealing hit(s) landed (review finding F6: proof something was actually standing in the field/in range, not just that it was nominally up).");
            }

            Debug.Log("PerfHarness: quitting.");
            // Has no effect in the editor; only player builds actually exit here.
            Application.Quit();
        }

        private double ComputeOnePercentLowFps()
        {
            var sorted = new List<float>(_deltaSamples);
            sorted.Sort();
            // Averages the slowest 1% of frames, at least one: 1200 samples use the 12 longest
            // deltas, 50 samples just the single longest.
            var pickCount = Math.Max(1, sorted.Count / 100);
            double total = 0;
            for (var i = sorted.Count - pickCount; i < sorted.Count; i++)
            {
                total += sorted[i];
            }

            // Average the deltas first, then invert; averaging the per-frame FPS values would give
            // a different, higher number.
            var worstMeanDelta = total / pickCount;
            return 1.0 / worstMeanDelta;
        }
    }
}
