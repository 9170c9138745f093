using System;
using System.Collections;
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.SkillLab
{
    /// <summary>
    /// The skill lab: a dev bench that fires the selected skill at a dummy through the lab
    /// session. Owns the scene side — runner and camera discovery, the wait for the VFX preloader,
    /// camera focus on the caster/dummy pair, the repeat loop and the cast readout.
    ///
    /// Built by the SkillLab build tool (SceneBuilder), NOT by auto-spawn. The VFX preloader is a
    /// hard prerequisite: no session exists before it reports ready (<see cref="Ready"/>).
    /// </summary>
    public sealed class SkillLabController : MonoBehaviour
    {
        [Tooltip("Assigned by SceneBuilder (the scene's SimulationRunner, skillLabMode on). Found at runtime when empty.")]
        public SimulationRunner runner;

        [Tooltip("Assigned by SceneBuilder: the game camera rig; only its follow target is re-pointed.")]
        public CameraRigController cameraRig;

        public SkillLabSession Session { get; private set; }
        public bool IsLabReady { get; private set; }

        /// <summary>Panel/overlay bridge: fires for every cast result the session reports.</summary>
        public event Action<SkillLabCastResult> CastFinished;

        /// <summary>True once a lab instance has its session up; static so panels/hotkeys can ask
        /// without referencing the instance. Resets with each loaded instance.</summary>
        public static bool Ready { get; private set; }

        /// <summary>Repeat loop: press → reset → settle → cast → wait for delay/cooldown plus the
        /// gap → reset. Driven by Update below (real time); pure core is
        /// <see cref="SkillLabLoop"/>.</summary>
        public SkillLabLoop Loop { get; private set; }

        /// <summary>Live spirit cast-delay remaining on the caster, ms.</summary>
        public double LiveCasterDelayMs { get; private set; }

        private void Awake()
        {
            // Set before any session exists so the lab always renders the redrawn art set the
            // preloader below waits for.
            VfxArtSetService.SelectedArtSet = VfxArtSet.Redrawn;
            // Static flag left over from an earlier instance is cleared until this one's session
            // is up.
            Ready = false;
            // The lambdas read Session at call time; before Start builds it, reset does nothing
            // and cast reports failure, which stops the loop.
            Loop = new SkillLabLoop(
                reset: () => Session?.ResetLab(),
                cast: () => Session != null && Session.Cast(null));
        }

        private IEnumerator Start()
        {
            // SceneBuilder wires the references directly; discovery is a fallback for partial scenes.
            if (runner == null) runner = FindFirstObjectByType<SimulationRunner>();
            if (cameraRig == null) cameraRig = FindFirstObjectByType<CameraRigController>();
            // Waits even when runner is still null, so a scene without a runner stays in this
            // loop.
            while (runner == null || !runner.IsReady)
                yield return null;

            // Hard gate: no cast until the Art-set-2 preloader reports ready.
            while (!VfxRedrawnPreloader.IsReady) yield return null;
            if (!runner.skillLabMode)
                Debug.LogWarning("SkillLabController: the runner is not in skillLabMode (rebuild the scene with Zalrotro/Build/Skill Lab Scene); the lab roster is missing.");

            // Created only after both gates, so Session is null, and Update is skipped, until the
            // runner and preloader are ready.
            Session = new SkillLabSession(runner,
                nameOf: id => Loc.TDyn($"skill.{id}.short"));
            // Subscribed before Initialize so results reported during initialization are not
            // missed.
            Session.CastFinished += OnCastFinished;
            Session.Initialize();
            runner.RawEventsDrained += OnEvents;
            FocusCamera();
            // Set last; Update and Readout dereference runner and Session once this is true.
            IsLabReady = true;
            Ready = true;
            Debug.Log($"SkillLab ready (class {Session.SelectedClassId}, skill {Session.SelectedSkillId}).");
        }

        private void Update()
        {
            if (!IsLabReady) return;
            double delayMs = 0;
            double cooldownMs = 0;
            // Computed once, shared by the loop gate and the view readout. Cooldown gates only on
            // the last cast's skill (absent entry → 0 → ready).
            if (runner.State.TryGetEntity(SkillLabSession.CasterId, out var caster))
            {
                // The simulation keeps seconds; the loop and readout work in ms.
                delayMs = caster.SkillDelayRemainingSeconds * 1000d;
                if (Session.LastResult?.SkillId is { } lastId &&
                    caster.CooldownsRemainingSeconds.TryGetValue(lastId, out var cd))
                    cooldownMs = cd * 1000d;
            }
            LiveCasterDelayMs = delayMs;
            // Unscaled time keeps settle and gap waits in real seconds even when the game's time
            // scale changes.
            Loop.Tick(Time.unscaledTimeAsDouble, delayMs, cooldownMs);
        }

        private void OnDestroy()
        {
            // Clearing the static flag lets panels see the lab go away with the scene.
            Ready = false;
            if (runner != null) runner.RawEventsDrained -= OnEvents;
            // The anchor is a separate root object, so it outlives this component unless destroyed
            // here.
            if (_anchor != null) Destroy(_anchor.gameObject);
        }

        private void OnEvents(System.Collections.Generic.IReadOnlyList<ISimEvent> events)
        {
            Session?.OnEvents(events);
        }

        private void OnCastFinished(SkillLabCastResult r)
        {
            Debug.Log($"SkillLabController: cast {r.ClassId}/{r.SkillId} started={r.Started} castMs={r.CastMs:0.#} delayMs={r.SkillDelayMs:0.#} cooldownMs={r.CooldownMs:0.#} " +
                      $"completed={r.Completed} fizzled={r.Fizzled} interrupted={r.Interrupted} rejected={(r.Rejected.HasValue ? r.Rejected.Value.ToString() : "-")}" +
                      (r.LabMessage != null ? $" lab={r.LabMessage}" : string.Empty));
            // Only a completed cast can keep the loop going; fizzled, interrupted or rejected
            // results stop it.
            Loop.OnCastFinished(Time.unscaledTimeAsDouble, r.Completed);
            CastFinished?.Invoke(r);
        }

        /// <summary>Derived readout for panels/tests (never stored): live timers + breakdown + flags.</summary>
        public SkillLabReadout Readout => SkillLabReadout.From(IsLabReady ? Session.LastResult : null);

        /// <summary>Lab caster/dummy midpoint in world space, terrain-sampled per cell (the caster
        /// and the dummies sit on different terrain tiles, so a single sample point would aim the
        /// camera into empty air). Pure — no Unity scene state.</summary>
        public static Vector3 FocusWorldPosition(Cell caster, Cell dummy, Func<Cell, float> sampleTerrainHeight)
        {
            // A null sampler places both points at height 0.
            float H(Cell c) => sampleTerrainHeight == null ? 0f : sampleTerrainHeight(c);
            return (GridWorldMapping.CellCenterToWorld(caster, H(caster)) +
                    GridWorldMapping.CellCenterToWorld(dummy, H(dummy))) * 0.5f;
        }

        /// <summary>Frame the caster..dummy pair instead of following an entity: only this
        /// camera's follow target is re-pointed. The midpoint anchor transform is a stable follow
        /// target; ResetToDefault snaps to it.</summary>
        private Transform _anchor;

        private void FocusCamera()
        {
            // Leaves the camera unchanged when the caster or the dummy is not in the state.
            if (cameraRig == null || Session == null) return;
            var state = runner.State;
            var dummyId = Session.DummyId;
            if (!state.TryGetEntity(SkillLabSession.CasterId, out var caster)
                || !dummyId.HasValue || !state.TryGetEntity(dummyId.Value, out var dummy))
                return;
            // Reused across calls so the rig's target stays the same transform.
            if (_anchor == null) _anchor = new GameObject("SkillLabFocusAnchor").transform;
            _anchor.position = FocusWorldPosition(caster.CurrentCell, dummy.CurrentCell, runner.SampleTerrainHeight);
            cameraRig.target = _anchor;
            // Snaps only when the rig is ready; otherwise just the target is set.
            if (cameraRig.IsReady) cameraRig.ResetToDefault();
        }
    }

    /// <summary>Fixed roster layout, derived from the arena (no new serialized cells): the
    /// dummies keep their designed cells and the caster stands a fixed distance in front of the
    /// first one.</summary>
    public static class SkillLabLayout
    {
        /// <summary>Caster → dummy distance in cells.</summary>
        public const int CasterToDummyCells = 5;
        /// <summary>How far behind the caster the spirits gather, in cells.</summary>
        public const int SupportCellsBehind = 2;
        /// <summary>Lateral spread between the ally nodes, in cells.</summary>
        public const int AllyCellsToSide = 3;

        /// <summary>The caster cell: <see cref="CasterToDummyCells"/> columns west of the first
        /// dummy's designed cell. Falls back to the arena's player cell when the arena has no dummy
        /// cells — the one path where the caster-to-dummy distance is NOT pinned.</summary>
        public static Cell CasterCell(Zalrotro.Simulation.DesignData.ArenaLayout arena) =>
            arena.DummySpawnCells.Count > 0
                ? new Cell(arena.DummySpawnCells[0].X - CasterToDummyCells, arena.DummySpawnCells[0].Y)
                : arena.PlayerSpawnCell;
    }
}
