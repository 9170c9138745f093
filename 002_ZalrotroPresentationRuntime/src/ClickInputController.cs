/*
 * Turns left mouse clicks on the game view into simulation commands for the local player, reading
 * state from and submitting to the SimulationRunner on the same object. Update gates a press on
 * command permission, the ping key, UI under the pointer and a terrain hit. It then hands the
 * ground point and a sprite-pick snapshot to HandleClickAtWorldPoint, which resolves an armed
 * skill cast, an attack or a move and shows marker and facing feedback. Releasing the button after
 * a click that produced an attack sends a stop-attack, tracked by _attackHeld. Unit-frame clicks
 * enter through HandleFrameClick, and Awake adds hover and cursor components wired to this
 * controller.
 */
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Awake fetches the runner with GetComponent, which this attribute guarantees will find one.
    /// </summary>
    [RequireComponent(typeof(SimulationRunner))]
    public sealed class ClickInputController : MonoBehaviour
    {
        /// <summary>
        /// Falls back to Camera.main in Awake. Clicks and pick input do nothing while it stays
        /// null.
        /// </summary>
        public Camera? targetCamera;

        [Tooltip("Assigned by the editor scene-builder script. Optional — a scene without it (none of tickets 01-04's) simply never has an armed skill.")]
        public SkillInputController? skillInput;

        [Tooltip("Assigned by the editor scene-builder script. Optional — used to show a reason when a click with an armed skill hits no valid target (spec stories 27/29: clear feedback, not silence).")]
        public SkillFeedbackController? skillFeedback;

        [Tooltip("Ticket 04 (spec: 'a character turning to face the target when I click'). Assigned by the editor scene-builder script. Optional — a scene without one simply skips the instant facing turn. Null in the real game scenes (Star Mage removed — see warlockRig below); still wired for the VFX Gallery/local-RO/Warlock-Rig-Debug scenes, which keep the Star Mage look.")]
        public CharacterLookController? characterLook;

        [Tooltip("Ticket 'Use the Warlock rig in the real game': the same instant-face-on-click cosmetic feedback as characterLook above, for the real game scenes' own WarlockCharacterRigController (which has no CharacterLookController — only one look exists there). Assigned by the editor scene-builder script; null everywhere characterLook is wired instead.")]
        public WarlockCharacterRigController? warlockRig;

        [Tooltip("keypose-ingame 05: finds each body's rig so the pick column grows with the mounted Templar. Optional (null = every pick column 2.6 Cells).")]
        public UnitRigLookup? rigLookup;

        [Tooltip("Ticket 04 (spec: 'an instant click marker'). Assigned by the editor scene-builder script. Optional — a scene without one simply skips the marker.")]
        public ClickMarkerController? clickMarker;

        private SimulationRunner _runner = null!;
        /// <summary>
        /// True after a click submitted an AttackCommand and until the button is released. It is
        /// also cleared by an unarmed click that yields nothing, by a blocked song click and
        /// whenever commands are disallowed.
        /// </summary>
        private bool _attackHeld;

        private void Awake()
        {
            _runner = GetComponent<SimulationRunner>();
            if (targetCamera == null)
            {
                targetCamera = Camera.main;
            }

            // Hover and cursor components are created at runtime and handed references to this
            // controller, the runner and skillInput. skillInput is copied as it stands at Awake,
            // so reassigning the field later does not reach them.
            UnitHoverController hoverController = gameObject.AddComponent<UnitHoverController>();
            hoverController.click = this;
            hoverController.runner = _runner;
            hoverController.skillInput = skillInput;

            GameCursorController cursorController = gameObject.AddComponent<GameCursorController>();
            cursorController.click = this;
            cursorController.runner = _runner;
            cursorController.skillInput = skillInput;
            cursorController.hover = hoverController;
        }

        private void Update()
        {
            // Clearing the flag here means no stop-attack is sent for a release that happens after
            // commands are re-enabled.
            if (!_runner.CanIssueCommands)
            {
                _attackHeld = false;
                return;
            }

            // Release is handled before the press check, so a button-up frame still stops a held
            // attack even though no new click follows.
            if (Input.GetMouseButtonUp(0))
            {
                // No stop-attack is submitted before the runner is ready, but the flag is cleared
                // either way.
                if (_attackHeld && _runner.IsReady)
                {
                    _runner.SubmitCommand(new StopAttackCommand(_runner.LocalEntityId));
                }
                _attackHeld = false;
            }

            if (!Input.GetMouseButtonDown(0))
            {
                return;
            }

            if (targetCamera == null)
            {
                return;
            }

            // A held ping key in a networked session swallows the click.
            if (_runner.IsNetworked && PingController.IsPingKeyHeld)
            {
                return;
            }

            // Clicks over uGUI here, or over UI Toolkit elements below, are left to the UI and
            // issue no command.
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
            {
                return;
            }

            if (UiToolkitFocus.IsPointerOverPickableElement(Input.mousePosition))
            {
                return;
            }

            // A ray that misses the terrain produces no command.
            if (!TerrainPicker.TryPickGroundPoint(targetCamera.ScreenPointToRay(Input.mousePosition), _runner.Terrain, out Vector3 groundPoint))
            {
                return;
            }

            HandleClickAtWorldPoint(groundPoint, BuildPickInput(Input.mousePosition));
        }

        /// <summary>
        /// Snapshots what sprite picking needs for one screen point: candidates for all entities at
        /// their drawn feet, the terrain Cell under the cursor and an optional aim ring. Each
        /// candidate's pick column is scaled per rig when rigLookup is set. Returns null without a
        /// camera or before the runner is ready. In that case ClickCommandResolver falls back to
        /// the clicked Cell alone.
        /// </summary>
        public UnitPickInput? BuildPickInput(Vector2 screenPoint)
        {
            if (targetCamera == null || !_runner.IsReady)
            {
                return null;
            }

            var pick = new UnitPickInput
            {
                ScreenPoint = screenPoint,
                Candidates = UnitPicker.BuildCandidates(targetCamera, _runner.AllEntities, FootWorld, rigLookup == null ? null : (EntitySnapshot e) => rigLookup.HeightScaleOf(e.Id)),
            };
            bool picked = TerrainPicker.TryPickGroundPoint(targetCamera.ScreenPointToRay(screenPoint), _runner.Terrain, out Vector3 groundPoint);
            // CursorCell stays null when the ray misses the terrain.
            if (picked)
            {
                pick.CursorCell = GridWorldMapping.WorldToCell(groundPoint);
            }
            // The aim ring is built only while a single-target skill is armed.
            if (picked && skillInput != null && skillInput.ArmedSkillId is not null && !skillInput.ArmedSkillIsGroundTargeted
                && UnitPicker.TryBuildAimRing(targetCamera, groundPoint, out AimRing ring))
            {
                pick.Ring = ring;
            }
            return pick;
        }

        /// <summary>A candidate's drawn foot position in the world (see <see cref="DrawnFootWorld"/>).</summary>
        public Vector3 FootWorld(EntitySnapshot e)
        {
            return DrawnFootWorld(_runner, e);
        }

        /// <summary>The render-interpolated position when available, otherwise the snapshot Position,
        /// placed on the sampled terrain height.</summary>
        public static Vector3 DrawnFootWorld(IRemotePlayerVisualsSource source, EntitySnapshot e)
        {
            // Picking against the render position keeps hit testing aligned with where a moving
            // unit is drawn, rather than where the snapshot places it.
            Vec2 footCell = source.TryGetRenderPosition(e.Id, out Vec2 rendered) ? rendered : e.Position;
            return GridWorldMapping.CellPositionToWorld(footCell, source.SampleTerrainHeight(footCell));
        }

        /// <summary>
        /// Can also be called directly with a ground point. Without a pick, targeting uses only the
        /// clicked Cell.
        /// </summary>
        public void HandleClickAtWorldPoint(Vector3 worldPoint, UnitPickInput? pick = null)
        {
            if (!_runner.IsReady)
            {
                return;
            }

            Cell cell = GridWorldMapping.WorldToCell(worldPoint);
            // An unarmed click while the local player is performing a song is dropped with feedback.
            if ((skillInput == null || skillInput.ArmedSkillId == null) && _runner.TryGetEntitySnapshot(_runner.LocalEntityId, out EntitySnapshot acting) && acting.PerformingSongId != null)
            {
                _attackHeld = false;
                skillFeedback?.ShowPerforming(_runner.LocalEntityId);
                return;
            }
            // An armed skill skips ordinary click resolution; its cast is resolved further down.
            bool armed = skillInput != null && skillInput.ArmedSkillId != null;
            ICommand? command = armed ? null : ClickCommandResolver.Resolve(_runner.State, _runner.LocalEntityId, cell, pick);
            // An unarmed click that resolves to nothing shows no marker and does not turn the
            // character.
            if (!armed && command is null)
            {
                _attackHeld = false;
                return;
            }
            // A move is marked at its own TargetCell using the larger walk marker. Every other
            // outcome, including an armed click that later finds no target, is marked at the exact
            // ground point.
            if (command is MoveCommand walkCommand) clickMarker?.ShowAtCell(walkCommand.TargetCell);
            else clickMarker?.ShowAt(worldPoint);
            // Facing turns toward the clicked Cell for every outcome that reaches here, even
            // before an armed cast knows whether it has a target.
            characterLook?.FaceTowardCellInstantly(cell);
            warlockRig?.FaceTowardCellInstantly(cell);
            if (armed && skillInput!.ArmedSkillIsGroundTargeted)
            {
                // The ground target follows the skill's footprint rule when the skill is known.
                Cell gestureTarget = _runner.Skills is not null && _runner.Skills.TryGetValue(skillInput.ArmedSkillId, out SkillDefinition gd) ? StillwaterFootprint.TargetFor(gd, worldPoint) : cell;
                var cast = new CastSkillAtCellCommand(_runner.LocalEntityId, skillInput.ArmedSkillId, gestureTarget);
                // Arming is cleared before the command is submitted, so each arming yields at most
                // one cast.
                skillInput.ClearArmedSkill();
                _runner.SubmitCommand(cast);
                return;
            }
            if (armed)
            {
                // The armed skill's target rule decides whether a click on the caster casts on self.
                ICommand? cast = ClickCommandResolver.ResolveSkillCast(_runner.State, _runner.LocalEntityId, skillInput!.ArmedSkillId!, cell, _runner.Skills!, pick);
                // Arming is cleared whether or not a target was found. A miss shows the no-target
                // reason instead of casting.
                skillInput.ClearArmedSkill();
                if (cast is not null) _runner.SubmitCommand(cast);
                else skillFeedback?.ShowNoTarget(_runner.LocalEntityId);
                return;
            }
            // Only an attack sets up the stop-on-release in Update; a move clears it.
            _attackHeld = command is AttackCommand;
            // Non-null here: the armed paths have already returned, and a null unarmed result
            // returned earlier.
            _runner.SubmitCommand(command!);
        }

        /// <summary>Clicking a unit frame casts the armed skill on that frame's unit (on its Cell for a
        /// ground-targeted skill), then clears the arming whatever the outcome. No-op unless ready, the
        /// player may issue commands and a skill is armed.</summary>
        public void HandleFrameClick(EntityId ally)
        {
            if (!_runner.IsReady || !_runner.CanIssueCommands) return;
            if (skillInput == null || skillInput.ArmedSkillId == null) return;
            string skillId = skillInput.ArmedSkillId;
            EntityId local = _runner.LocalEntityId;
            // The snapshot is passed only when the lookup succeeds, so a missing ally resolves to
            // null just like a dead one.
            ICommand? command = ClickCommandResolver.ResolveFrameCast(local, skillId, skillInput.ArmedSkillIsGroundTargeted, ally, _runner.TryGetEntitySnapshot(ally, out EntitySnapshot snapshot) ? snapshot : (EntitySnapshot?)null);
            if (command is null) { skillInput.ClearArmedSkill(); skillFeedback?.ShowNoTarget(local); return; }
            // snapshot is valid here, because a non-null command means the lookup succeeded and
            // the ally is alive.
            Cell cell = snapshot.CurrentCell;
            // Unlike a ground click, the marker sits at the ally's drawn foot position.
            clickMarker?.ShowAt(FootWorld(snapshot));
            characterLook?.FaceTowardCellInstantly(cell);
            warlockRig?.FaceTowardCellInstantly(cell);
            skillInput.ClearArmedSkill();
            _runner.SubmitCommand(command);
        }
    }
}
