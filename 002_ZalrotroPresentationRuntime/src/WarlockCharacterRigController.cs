/*
 * Presents one simulated entity as per-direction sprite rigs. Simulation events reach HandleEvents
 * between frames and only write shared fields: the world bearing, cast timestamps and skill id,
 * the hurt flag and the flash state. LateUpdate reads those fields with the entity's snapshot. It
 * picks a keypose skin or a legacy prefab set, rebuilding rig instances when the set key changes.
 * It turns the stored bearing minus the camera yaw into a drawn direction, and runs the
 * combat-action and casting state machines to get a visual state. It pushes that state into every
 * rider and mount animator, then shows, places, mirrors and tints only the rig for that direction.
 */
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Drives the per-direction sprite rigs for one watched entity (the local player, by
    /// default): resolves the drawn direction from the movement bearing and the camera yaw,
    /// maps the simulation state onto the rig animators, and places the active rig every
    /// LateUpdate.
    /// Mirror-symmetric directions render the drawn direction's own sprite with a flipped X
    /// scale — a RENDER choice only; _lastWorldBearingDegrees stays the real, unmirrored bearing.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class WarlockCharacterRigController : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate does nothing while this is null, and Start subscribes to its EventsDrained
        /// only if it is assigned by then.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script (local player) or RemotePlayerVisualsController (remote body).")]
        public SimulationRunner simulationRunner;
        /// <summary>
        /// Its yaw turns the world bearing into a view-relative direction, and its pitch and yaw
        /// rotate the placed rig; LateUpdate waits until IsReady.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script / RemotePlayerVisualsController.")]
        public CameraRigController cameraRig;
        // Null (the default) watches the local player (simulationRunner.LocalEntityId);
        // RemotePlayerVisualsController sets it to a remote body's own EntityId.
        [Tooltip("Which entity's own snapshot this rig reads. Null (the default) means the connection's own local player (simulationRunner.LocalEntityId) — same 'a configurable watchedEntityId, defaulting to LocalEntityId' convention StarMageDirectionalSpriteAnimator/HeldItemMarkerController already use. RemotePlayerVisualsController sets this explicitly to a remote body's own EntityId.")]
        public EntityId? watchedEntityId;
        /// <summary>
        /// Any set id other than "one_hand_shield" or "two_hand" resolves to this array, and a
        /// non-empty array alone makes HasLegacyRig true.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. One entry per WarlockRigConstants.DrawnDirectionCodes (S,SW,W,NW,N) — index == that direction's own RoDirectionalSpriteAnimator.DirectionNames index (0..4). The unarmed set's own built prefabs (WarlockRigBuilder/GeneralizedWarlockRigBuilder's output).")]
        public GameObject[] unarmedPrefabs;
        [Tooltip("Assigned by the editor scene-builder script, same index convention as unarmedPrefabs — the one_hand_shield armed set's own built prefabs (WarlockArmedRigBuilder's output).")]
        public GameObject[] oneHandShieldPrefabs;
        [Tooltip("Assigned by the editor scene-builder script, same index convention — the two_hand armed set's own built prefabs.")]
        public GameObject[] twoHandPrefabs;
        /// <summary>
        /// Used when there is no keypose skin or the skin's own walk clip length is not positive; a
        /// non-positive value here makes the walk speed 1.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script, from any one built Walk_<D> clip's own real AnimationClip.length (seconds) — every direction/set shares the same length (verified directly, WarlockRigDebugController's own doc comment).")]
        public float walkClipLengthSeconds;

        // Keypose skin swap: when classSkins are assigned, the active rig's skin follows the
        // watched entity's roster class, sex and held item and loads from Resources at swap
        // time; otherwise the legacy sprite prefab sets are used.
        public KeyposeClassSkin[] classSkins;
        /// <summary>
        /// Honoured only in debug builds. LegacyPrefabsForSet loads it at most once and then clears
        /// it whether or not the load succeeded.
        /// </summary>
        public string legacyRigResource;
        /// <summary>
        /// The skin currently driving the rig, or null in legacy mode or when no usable skin was
        /// found. Speeds, cast groups, mount handles and the state remap all branch on it.
        /// </summary>
        private KeyposeClassSkin _aiSkin;
        /// <summary>
        /// Written by both CastStartedEvent and CastCompletedEvent. It picks the cast group when
        /// the snapshot has no casting skill, gates the flash, and supplies the action type for the
        /// remap.
        /// </summary>
        private string _lastCastSkillId;

        /// <summary>Flash depart phase duration (seconds): the rig stays drawn at the source
        /// ghost point for <see cref="FlashDepartSeconds"/>, then draws at the destination.</summary>
        public const float FlashDepartSeconds = 0.15f;

        /// <summary>True while a flash is in progress; the draw position is derived from sim
        /// state every frame, never accumulated.</summary>
        private bool _flashActive;
        /// <summary>
        /// Time.time at BeginFlash; StepFlash measures the depart phase from it.
        /// </summary>
        private float _flashStart;
        private Vector3 _flashPin; // Source ghost world position, planted once at teleport time.
        /// <summary>
        /// The phase applied on the previous frame. Comparing against it lets DriveFlash restart a
        /// clip only when the phase changes.
        /// </summary>
        private FlashPhase _flashShownPhase;

        /// <summary>+25%: the default mounted animation speed multiplier.</summary>
        public const float DefaultMountSpeedFactor = 1.25f;

        /// <summary>
        /// One mount instance per drawn direction, indexed like the rider handles; null when the
        /// skin has no mount prefabs or none of them instantiated.
        /// </summary>
        private WarlockRigHandle[] _mountHandles;
        /// <summary>
        /// Parent of every rig instance and of the placeholder. EnsureInitialized treats a non-null
        /// value as already initialized.
        /// </summary>
        private Transform _rigParent;
        private MaterialPropertyBlock _propertyBlock;
        /// <summary>
        /// Either "ai:" plus class, sex and held-item parts, or a legacy set id; EnsureSetBuilt
        /// skips rebuilding while it matches.
        /// </summary>
        private string _currentSetId;
        /// <summary>
        /// One handle array per cast set, or a single group for legacy sets. _activeGroup indexes
        /// it and _currentHandles is the selected group.
        /// </summary>
        private WarlockRigHandle[][] _groups;
        private int _activeGroup;
        private WarlockRigHandle[] _currentHandles;
        /// <summary>
        /// Cleared on every rebuild so EnsureCurrentSetActivated activates the new instances once.
        /// </summary>
        private bool _everActivatedThisSet;
        private float _lastWorldBearingDegrees;
        /// <summary>
        /// The previous frame's casting flag, fed back into WarlockCastingStateMachine.Resolve.
        /// </summary>
        private bool _wasCasting;
        /// <summary>
        /// Carried over from the state machine's InterruptHeld output; a CastCompletedEvent clears
        /// it.
        /// </summary>
        private bool _castInterruptHeld;
        /// <summary>
        /// Set by damage to the watched entity and consumed by the next LateUpdate, so a batch with
        /// several hits still gives one restart.
        /// </summary>
        private bool _hurtRestartPending;
        private GameObject _placeholder;

        /// <summary>Class whose male skin stands in for a class with no complete skin.</summary>
        private const string FallbackSkinClassId = "Warlock";

        /// <summary>The reference body's own visible height (cells).</summary>
        public const float ReferenceBodyHeightCells = 2.85f;

        /// <summary>
        /// Zero means not yet computed. VisualHeightScale caches into it and EnsureSetBuilt resets
        /// it.
        /// </summary>
        private float _visualHeightScale;

        /// <summary>
        /// Skins are used only when at least one is assigned and the global legacy-rig switch is
        /// off.
        /// </summary>
        public bool UseAiSkins => classSkins != null && classSkins.Length > 0
                                  && !CharacterRigMode.UseLegacyRig;

        public string ActiveSkinId => _aiSkin?.skinId;
        public string ActiveClassId => _aiSkin?.classId;
        public WarlockCastingVisualState LastAppliedAiState { get; private set; }

        /// <summary>The source ghost world position the rig is drawn at during the depart phase.</summary>
        internal Vector3 FlashPin { get => _flashPin; }

        /// <summary>
        /// The pin is computed once here from the source cell's centre at its surface height, the
        /// rig's current position and the ground height under it. Resetting the shown phase to None
        /// makes the first Depart count as a phase change.
        /// </summary>
        internal void BeginFlash(float now, Cell from, Vector3 rigPosition, float rigGroundY,
            float fromSurfaceTop)
        {
            _flashActive = true;
            _flashStart = now;
            _flashShownPhase = FlashPhase.None;
            _flashPin = FlashAfterImageVisual.GhostWorldPoint(
                GridWorldMapping.CellCenterToWorld(from, fromSurfaceTop), rigPosition, rigGroundY);
        }

        /// <summary>
        /// Example: a flash begun at t=10.00 returns Depart at 10.10, since 0.10 &lt; 0.15, and
        /// Arrive at 10.20. Arrive continues for as long as the state stays CastRelease under a
        /// flash skill.
        /// </summary>
        internal FlashPhase StepFlash(float now, WarlockCastingVisualState state)
        {
            if (!_flashActive)
            {
                return FlashPhase.None;
            }
            // The cast resolving cancels the flash — whatever the animators were showing goes with it.
            if (state != WarlockCastingVisualState.CastRelease || !VfxHitVisibility.IsFlash(_lastCastSkillId))
            {
                _flashActive = false;
                return FlashPhase.None;
            }
            return (now - _flashStart) < FlashDepartSeconds ? FlashPhase.Depart : FlashPhase.Arrive;
        }

        /// <summary>Drives the depart/arrive override states on an animator that has them; false
        /// when the active prefab set predates the flash clips (the caller then keeps whatever
        /// state it was driving).</summary>
        private bool DriveFlash(Animator a, FlashPhase phase, bool phaseChanged)
        {
            // Every animator is checked on its own, so the same frame can mix animators that have
            // flash clips with ones that fall back to the pose driver.
            if (!a.HasState(0, FlashDepartStateHash))
            {
                return false;
            }
            // Writes CastRelease into _lastAppliedCastState, the same dictionary
            // WarlockRigPoseAnimatorDriver.Apply receives, keeping its record in line with what
            // this method plays.
            _lastAppliedCastState[a] = WarlockCastingVisualState.CastRelease;
            if (phaseChanged)
            {
                // Only a phase change plays a clip from normalized time 0. Depart plays
                // FlashDepart and Arrive plays CastRelease, so the other frames let the current
                // clip run on.
                a.Play(phase == FlashPhase.Depart ? FlashDepartStateHash : CastReleaseStateHash, 0, 0f);
            }
            return true;
        }

        /// <summary>
        /// Group 0 never reads a cast set and gets the 0.25 s default. Example: group 2 of three
        /// sets with releaseHoldSeconds 0.4 returns 0.4. A value of 0 or NaN fails the "&gt; 0"
        /// test and falls back to 0.25.
        /// </summary>
        private float ReleaseHoldSeconds()
        {
            var castSets = _aiSkin?.castSets;
            if (castSets == null || _activeGroup <= 0 || _activeGroup >= castSets.Length
                || !(castSets[_activeGroup].releaseHoldSeconds > 0f))
            {
                return 0.25f;
            }
            return castSets[_activeGroup].releaseHoldSeconds;
        }

        /// <summary>
        /// Both properties expose the live arrays, which are replaced on each rebuild or cast-group
        /// switch.
        /// </summary>
        public WarlockRigHandle[] MountHandles => _mountHandles;
        public WarlockRigHandle[] RiderHandles => _currentHandles;
        public WarlockCastingVisualState LastMountState { get; private set; }
        public int VisibleDirectionIndex => _visibleDirectionIndex;

        /// <summary>
        /// Re-evaluated on every access, so a null watchedEntityId follows the runner's current
        /// LocalEntityId; in that case the runner must be assigned.
        /// </summary>
        private Zalrotro.Simulation.EntityId WatchedEntityId =>
            watchedEntityId ?? simulationRunner.LocalEntityId;

        // --- Per-frame state (read-only by tests/other presentation classes) ---
        public WarlockCastingVisualState LastVisualState { get; private set; }
        public EntityId DebugWatchedEntityId => WatchedEntityId;
        public float LastWorldBearingDegrees => _lastWorldBearingDegrees;
        public int ActiveCastGroup => _activeGroup;
        public WarlockRigCombatActions CombatActions => _combatActions;
        public WarlockRigCombatActions.Frame LastCombatFrame { get; private set; }

        /// <summary>
        /// Creates the rig parent before any frame, so SetPlaceholder and EnsureSetBuilt find it.
        /// </summary>
        private void Awake()
        {
            EnsureInitialized();
        }

        /// <summary>
        /// OnDestroy removes the same handler from the same runner.
        /// </summary>
        private void Start()
        {
            if (simulationRunner != null)
            {
                simulationRunner.EventsDrained += HandleEvents;
            }
        }

        private void OnDestroy()
        {
            if (simulationRunner != null)
            {
                simulationRunner.EventsDrained -= HandleEvents;
            }
        }

        /// <summary>
        /// Events are handled in order and each one takes at most one branch, because every
        /// matching branch ends in continue. The combat window tracker sees the whole batch first
        /// and may move _lastCombatActionAtTime through the ref.
        /// </summary>
        private void HandleEvents(System.Collections.Generic.IReadOnlyList<ISimEvent> events)
        {
            WarlockCombatWindowTracker.Observe(events, WatchedEntityId, Time.time, ref _lastCombatActionAtTime);

            foreach (var e in events)
            {
                // A melee swing the combat actions recognise turns toward its target cell, and no
                // other check runs for that event.
                if (_combatActions.ObserveSwing(e, WatchedEntityId, Time.time, out var meleeSwingTargetCell))
                {
                    FaceTowardCellInstantly(meleeSwingTargetCell);
                    continue;
                }

                // Only the watched entity's flash skill starts a flash. The surface height is
                // sampled at the rig's current cell for the ground and at the source cell for the
                // ghost point.
                if (e is TeleportedEvent tele && tele.EntityId == WatchedEntityId && VfxHitVisibility.IsFlash(tele.SkillId)
                    && simulationRunner != null)
                {
                    var rigPosition = transform.position;
                    BeginFlash(Time.time, tele.From, rigPosition,
                        simulationRunner.SampleSurfaceTop(GridWorldMapping.WorldToCell(rigPosition)),
                        simulationRunner.SampleSurfaceTop(tele.From));
                    continue;
                }

                if (e is CastCompletedEvent cast && cast.CasterId == WatchedEntityId)
                {
                    // Unconditional — the release pose shows once PER cast.
                    _lastCastCompletedAtTime = Time.time;
                    // Both cast events write the skill id, so the release phase keeps the
                    // completed skill for group selection and the remap.
                    _lastCastSkillId = cast.SkillId;
                    // LateUpdate treats the cast as completed on this frame only while
                    // Time.frameCount still equals this value.
                    _lastCastCompletedEventFrame = Time.frameCount;
                    _castInterruptHeld = false;
                    continue;
                }

                // Both checks below can apply to the same event.
                if (e is DamageDealtEvent dmg)
                {
                    // The watched entity's own melee attack turns it toward its target.
                    if (dmg.Source == DamageSource.BasicAttack && dmg.AttackerId == WatchedEntityId)
                    {
                        FaceTowardCellInstantly(dmg.TargetCell);
                    }

                    // Damage taken by the watched entity restarts its hurt animation next frame.
                    if (dmg.TargetId == WatchedEntityId)
                    {
                        _hurtRestartPending = true;
                    }
                    continue;
                }

                if (e is CastStartedEvent cs && cs.CasterId == WatchedEntityId)
                {
                    // Casts snap toward the target entity's current cell, or toward the
                    // ground-cast direction when there is no target.
                    _lastCastSkillId = cs.SkillId;
                    // A target with no snapshot falls through to the ground direction, and with
                    // neither the facing is left as it is.
                    if (cs.TargetId.HasValue && simulationRunner != null
                        && simulationRunner.TryGetEntitySnapshot(cs.TargetId.Value, out var castTargetSnapshot))
                    {
                        FaceTowardCellInstantly(castTargetSnapshot.CurrentCell);
                    }
                    else if (cs.GroundCastDirection.HasValue)
                    {
                        FaceDirectionInstantly(cs.GroundCastDirection.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Idempotent, because the rig parent doubles as the initialization flag.
        /// </summary>
        private void EnsureInitialized()
        {
            if (_rigParent != null) return;
            _propertyBlock = new MaterialPropertyBlock();
            _rigParent = new GameObject("WarlockRig").transform;
            _rigParent.SetParent(transform, false);
        }

        /// <summary>Shows or hides the marker drawn for a class whose skin has not rendered.</summary>
        public void SetPlaceholder(bool on)
        {
            if (!on)
            {
                if (_placeholder != null)
                {
                    _placeholder.SetActive(false);
                }
                return;
            }
            EnsureInitialized();
            if (_placeholder == null)
            {
                _placeholder = new GameObject("MissingSkinPlaceholder");
                _placeholder.transform.SetParent(_rigParent, false);
                _placeholder.transform.localScale = new Vector3(0.8f, 1.6f, 1f);
                var placeholderRenderer = _placeholder.AddComponent<SpriteRenderer>();
                // A bottom-centre pivot stands the marker on the rig origin, and 1 pixel per unit
                // makes the 1x1 sprite one unit, so the scale above gives 0.8 by 1.6 units.
                placeholderRenderer.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 1f, 1f),
                    new Vector2(0.5f, 0f), 1f);
                placeholderRenderer.color = Color.magenta;
            }
            _placeholder.SetActive(true);
            var mainCamera = Camera.main;
            if (mainCamera != null)
            {
                _placeholder.transform.rotation = mainCamera.transform.rotation;
            }
        }

        public bool PlaceholderVisible => _placeholder != null && _placeholder.activeSelf;

        /// <summary>
        /// The class's execution order of 1000 puts this after scripts with a lower order. With no
        /// runner, no ready camera or no snapshot the rig keeps last frame's pose.
        /// </summary>
        private void LateUpdate()
        {
            if (simulationRunner == null || cameraRig == null || !cameraRig.IsReady)
            {
                return;
            }

            if (!simulationRunner.TryGetEntitySnapshot(WatchedEntityId, out var snapshot))
            {
                return;
            }

            // --- Skin selection (before the rig build below). When skins are assigned and
            // a complete skin exists for the watched entity's roster class, sex and held item,
            // that skin's prefab set replaces the shared sprite set; otherwise fall back to
            // the fallback class's skin, or to the shared set.
            bool showPlaceholder = false;
            // Each frame rebuilds only if the derived set key differs from _currentSetId.
            if (UseAiSkins)
            {
                var resolvedClassId = KeyposeClassResolver.Resolve(
                    WatchedEntityId, watchedEntityId == null,
                    simulationRunner.Roster, simulationRunner.OfflineClassId,
                    simulationRunner.Classes, snapshot.CurrentHeldItemId);
                HitVisualsController.NoteClassPresent(resolvedClassId);
                var resolvedSex = KeyposeClassResolver.ResolveSex(
                    WatchedEntityId, simulationRunner.Roster,
                    watchedEntityId == null, simulationRunner.OfflineSex);
                var aiSkin = FindAiSkin(resolvedClassId,
                    resolvedSex == CharacterSex.Female,
                    snapshot.CurrentHeldItemId);
                if (aiSkin != null)
                {
                    _aiSkin = aiSkin;
                    // The key uses the resolved class id, not the matched skin's, plus optional
                    // sex and item parts. For example, a female skin with held item "bow" gives
                    // "ai:<class>:female:bow", so a change in any part rebuilds every instance.
                    EnsureSetBuilt("ai:" + resolvedClassId
                        + (aiSkin.female ? ":female" : "")
                        + (aiSkin.heldItemId != null ? ":" + aiSkin.heldItemId : ""));
                }
                else
                {
                    // Unskinned class fallback: with no legacy rig, a class without a complete
                    // skin falls back to the fallback class's male skin.
                    var fallback = !HasLegacyRig
                        ? FindAiSkin(FallbackSkinClassId, female: false, heldItemId: null)
                        : null;
                    if (fallback != null)
                    {
                        _aiSkin = fallback;
                        EnsureSetBuilt("ai:" + FallbackSkinClassId);
                    }
                    else
                    {
                        _aiSkin = null;
                        // With neither a skin nor a legacy rig, the placeholder is shown in place
                        // of the body.
                        EnsureSetBuilt(WarlockRigConstants.SetForHeldItemId(snapshot.CurrentHeldItemId));
                        showPlaceholder = !HasLegacyRig;
                    }
                }
            }
            else
            {
                // Legacy mode never loads skins.
                HitVisualsController.NoteClassPresent(FallbackSkinClassId);
                _aiSkin = null;
                EnsureSetBuilt(WarlockRigConstants.SetForHeldItemId(snapshot.CurrentHeldItemId));
            }
            // Called on every frame, so any path that leaves showPlaceholder false hides a marker
            // shown earlier.
            SetPlaceholder(showPlaceholder);
            // No prefabs means no handles. The frame then stops before the state machines are
            // stepped and before anything is placed.
            if (_currentHandles == null)
            {
                return;
            }

            // The skill being cast wins, and otherwise the last cast skill is used, so the release
            // pose after completion stays in that skill's cast set.
            SelectCastGroup(snapshot.CastingSkillId ?? _lastCastSkillId);

            // --- State derivation (OVERLAY composition, not priority chain) ---
            var isDead = snapshot.IsDead;
            // Death suppresses flinch, and movement shows only when the entity is not dead,
            // frozen, stoned or flinched.
            var isFlinched = !isDead && snapshot.IsFlinched;
            var isMoveOverlay = !isDead && !snapshot.IsFrozen && !snapshot.IsStoned && !isFlinched && snapshot.IsMoving;

            // Bearing from cell delta (PURE movement direction, unmirrored).
            if (isMoveOverlay)
            {
                // Atan2(dx, dy) measures degrees from +Y turning toward +X. For example, dx=1,
                // dy=1 gives 45 and dx=0, dy=-1 gives 180; a zero delta keeps the previous
                // bearing.
                int dx = snapshot.NextCell!.Value.X - snapshot.CurrentCell.X;
                int dy = snapshot.NextCell.Value.Y - snapshot.CurrentCell.Y;
                if (dx != 0 || dy != 0)
                {
                    _lastWorldBearingDegrees = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;
                }
            }

            // Subtracting the camera yaw makes the direction view-relative. For example, a bearing
            // of 90 seen with a yaw of 90 resolves from 0.
            int direction = RoDirectionalSpriteAnimator.RoDirectionFromBearing(_lastWorldBearingDegrees - cameraRig.YawDegrees);
            // The drawn direction folds mirrored directions onto one of the drawn sprites. The
            // unfolded direction is kept for the mirror test and LastResolvedDirection.
            int drawnDirection = WarlockRigConstants.CanonicalDrawnDirection(direction);
            LastResolvedDirection = direction;

            // A direction past the handle array, or one whose prefab was missing, leaves the rig
            // unavailable; that frame hides every renderer.
            var handles = drawnDirection < _currentHandles.Length ? _currentHandles[drawnDirection] : null;
            bool rigAvailable = handles?.root != null;

            // EnsureCurrentSetActivated checks its own activation guard first, so this call
            // costs one bool check on every subsequent frame.
            if (rigAvailable) EnsureCurrentSetActivated();

            // Idle means dead or not moving, so a stationary cast still sets the animators' Idle
            // flag.
            var isIdle = isDead || !isMoveOverlay;
            var animatorSpeed = ComputeWalkAnimatorSpeed();

            if (isMoveOverlay)
            {
                // Movement pushes the last combat action into the past, so the
                // seconds-since-combat input becomes infinite.
                _lastCombatActionAtTime = float.NegativeInfinity;
            }
            var isCasting = !isDead && snapshot.IsCasting;
            var castCompletedThisFrame = Time.frameCount == _lastCastCompletedEventFrame;
            // The combat step also learns whether the last attack target has died.
            var combatFrame = _combatActions.Step(Time.time, Time.deltaTime, in snapshot,
                isMoveOverlay, IsEntityDead(_combatActions.Attack.LastTargetId));
            LastCombatFrame = combatFrame;
            var castingInput = new WarlockCastingStateMachine.Input(isCasting, isMoveOverlay, castCompletedThisFrame);
            // The inputs are the previous casting flag, the current input, the interrupt hold,
            // seconds since the last cast completed, the skin's release hold, seconds since the
            // last combat action, the flinch and death flags, and the attack phase.
            var castingStep = WarlockCastingStateMachine.Resolve(
                _wasCasting,
                in castingInput,
                _castInterruptHeld,
                Time.time - _lastCastCompletedAtTime,
                ReleaseHoldSeconds(),
                Time.time - _lastCombatActionAtTime,
                double.PositiveInfinity,
                isFlinched,
                isDead,
                combatFrame.AttackPhase);
            // Death drops any held interrupt.
            _castInterruptHeld = !isDead && castingStep.InterruptHeld;
            _wasCasting = isCasting;

            var visualState = castingStep.State;
            LastVisualState = visualState;

            // Only keypose skins remap. The drawn direction's animator decides whether attack
            // states are available, and the remapped state is what the animators and mounts
            // receive.
            if (_aiSkin != null)
            {
                // Per-class remap of the drawn state, using the last cast skill's action type.
                string castActionType = null;
                if (!string.IsNullOrEmpty(_lastCastSkillId) && simulationRunner.Skills != null
                    && simulationRunner.Skills.TryGetValue(_lastCastSkillId, out var castSkill) && castSkill != null)
                {
                    castActionType = castSkill.ActionType;
                }
                visualState = KeyposeActionMap.Remap(_aiSkin.actionKind, visualState, castActionType,
                    WarlockRigPoseAnimatorDriver.HasAttackStates(handles?.animator));
                LastAppliedAiState = visualState;
            }

            // Only None (idle) uses the walk-scaled speed; every other state plays at 1.
            float baseAnimatorSpeed = visualState == WarlockCastingVisualState.None ? animatorSpeed : 1f;
            // Read and cleared in one step, so the restart reaches every animator this frame and
            // none on the next.
            bool hurtRestart = _hurtRestartPending;
            _hurtRestartPending = false;
            var attackTransition = _combatActions.Attack.Transition;
            // Flash phases are stepped only under a keypose skin, and legacy rigs always see None.
            var flashState = _aiSkin != null ? StepFlash(Time.time, visualState) : FlashPhase.None;
            var flashChanged = (flashState != _flashShownPhase);
            // Every group and direction gets the same state, not just the visible one, so a
            // direction or cast-group switch shows an animator already in the current state.
            foreach (WarlockRigHandle[] group in _groups)
            {
                foreach (WarlockRigHandle handle in group)
                {
                    var animator = handle?.animator;
                    if (animator == null) continue;
                    // A held pose freezes the animator at speed 0 and skips every state write for
                    // this frame.
                    if (combatFrame.HoldPose)
                    {
                        animator.speed = 0f;
                        continue;
                    }
                    animator.SetBool("Idle", isIdle);
                    animator.speed = baseAnimatorSpeed;
                    // DriveFlash runs only during a flash phase. If it returns false, because the
                    // prefab has no flash clips, the normal pose driver runs instead.
                    if (flashState == FlashPhase.None || !DriveFlash(animator, flashState, flashChanged))
                    {
                        WarlockRigPoseAnimatorDriver.Apply(animator, visualState, isIdle, _lastAppliedCastState,
                            hurtRestart, attackTransition);
                    }
                }
            }
            // Stored after the loop so every animator saw the same phaseChanged value.
            _flashShownPhase = flashState;

            // Mount animators step at the mounted speed; a class without a mount set has
            // _mountHandles == null and skips this.
            if (_mountHandles != null)
            {
                float mountAnimatorSpeed = ComputeMountAnimatorSpeed();
                LastMountState = visualState;
                for (int m = 0; m < _mountHandles.Length; m++)
                {
                    var mountAnimator = _mountHandles[m]?.animator;
                    if (mountAnimator == null) continue;
                    if (combatFrame.HoldPose)
                    {
                        mountAnimator.speed = 0f;
                        continue;
                    }
                    mountAnimator.SetBool("Idle", isIdle);
                    mountAnimator.speed = visualState == WarlockCastingVisualState.None
                        ? mountAnimatorSpeed : 1f;
                    WarlockRigPoseAnimatorDriver.Apply(mountAnimator, visualState, isIdle, _lastAppliedCastState,
                        hurtRestart, attackTransition);
                }
            }

            // Passing -1 hides every rider and mount renderer when the drawn direction has no rig.
            SetVisibleDirection(rigAvailable ? drawnDirection : -1);

            if (!rigAvailable)
            {
                return;
            }

            // --- Placement every LateUpdate ---
            var rigRotation = Quaternion.Euler(cameraRig.PitchDegrees, cameraRig.YawDegrees, 0f);
            // The mirror test uses the unfolded direction, so a folded direction is drawn with its
            // X scale negated.
            var drawScale = WarlockRigConstants.IsMirroredDirection(direction) ? new Vector3(-1f, 1f, 1f) : Vector3.one;
            var mountHandles = _mountHandles != null && drawnDirection < _mountHandles.Length
                ? _mountHandles[drawnDirection] : null;
            // When the mount accepts the rider, KeyposeMountRig.Place positions both and receives
            // the property block and stone amount. This path returns early, without the flash pin
            // or the local anchor overrides below.
            if (mountHandles?.root != null && KeyposeMountRig.AttachRider(mountHandles, handles, drawnDirection))
            {
                KeyposeMountRig.Place(mountHandles, handles, transform.position, rigRotation, drawScale, _propertyBlock, combatFrame.StoneAmount);
                ApplyDeadTint(handles.renderers, isDead && !WarlockRigPoseAnimatorDriver.HasDeadState(handles.animator), _buffTint);
                ApplyDeadTint(mountHandles.renderers, isDead && !WarlockRigPoseAnimatorDriver.HasDeadState(mountHandles.animator), _buffTint);
                return;
            }
            // During Depart the rig stays at the source ghost point; Arrive and None draw it at
            // this object's position.
            handles.root.position = (flashState == FlashPhase.Depart) ? _flashPin : transform.position;
            handles.root.rotation = rigRotation;
            handles.root.localScale = drawScale;
            // Run after the root is placed so the anchor matrices match this frame's transform.
            ApplyAnchorOverrides(handles.root, handles.renderers, _propertyBlock, combatFrame.StoneAmount);
            // A rig with its own dead state plays it instead of being tinted.
            var isDeadTintFrame = isDead && !WarlockRigPoseAnimatorDriver.HasDeadState(handles.animator);
            ApplyDeadTint(handles.renderers, isDeadTintFrame, _buffTint);
        }

        /// <summary>
        /// Turns this rig toward a target cell immediately by writing the settled bearing
        /// directly. No-op while the watched entity is dead or locked in an action, or when
        /// the target is its own cell.
        /// </summary>
        public void FaceTowardCellInstantly(Cell targetCell)
        {
            // Uses the same Atan2 convention as movement. For example, a target at (5,3) seen from
            // (3,3) gives dx=2, dy=0 and a bearing of 90. LateUpdate picks it up on its next pass.
            if (simulationRunner == null || !simulationRunner.TryGetEntitySnapshot(WatchedEntityId, out var snapshot))
            {
                return;
            }
            if (snapshot.IsDead)
            {
                return;
            }
            if (WarlockRigCombatActions.IsLocked(in snapshot))
            {
                // An acting entity keeps its already-recorded facing direction.
                return;
            }
            int dx = targetCell.X - snapshot.CurrentCell.X;
            int dy = targetCell.Y - snapshot.CurrentCell.Y;
            if (dx == 0 && dy == 0)
            {
                return; // No bearing to resolve.
            }
            _lastWorldBearingDegrees = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Turns toward a direction value's own 45-degree-step world bearing, instead of a
        /// target cell (<see cref="FaceTowardCellInstantly(Cell)"/>'s own source). Same
        /// lock/dead guards as the target-cell overload above.
        /// </summary>
        public void FaceDirectionInstantly(GroundCastDirection8 direction)
        {
            // Values outside the bearing table are ignored.
            if ((int)direction is < 0
                || (int)direction >= RoDirectionalSpriteAnimator.DirectionToBearingDegrees.Length)
            {
                return;
            }

            // Unlike the cell overload, a missing runner or snapshot does not block the write
            // here; only a dead or locked snapshot does.
            if (simulationRunner != null && simulationRunner.TryGetEntitySnapshot(WatchedEntityId, out var snapshot))
            {
                if (snapshot.IsDead || WarlockRigCombatActions.IsLocked(in snapshot))
                {
                    return;
                }
            }
            _lastWorldBearingDegrees = RoDirectionalSpriteAnimator.DirectionToBearingDegrees[(int)direction];
        }

        /// <summary>Walk animator speed: the skin's (or the shared) walk clip length over the
        /// sim's own cell-step cadence, times <see cref="MountSpeedFactor"/>.</summary>
        public float ComputeWalkAnimatorSpeed()
        {
            // Example: a clip length of 1.2 s with a walk cycle of 0.8 s gives 1.5, times a mount
            // factor of 1 gives 1.5. LateUpdate uses this only for the None state.
            var clipLength = _aiSkin != null && _aiSkin.walkClipLengthSeconds > 0f
                ? _aiSkin.walkClipLengthSeconds : walkClipLengthSeconds;
            if (clipLength <= 0f)
            {
                return 1f;
            }
            // Missing config passes 0 cells per second, and WalkSpeedFor returns 1 whenever the
            // cycle time comes back non-positive.
            var cellsPerSecond = (simulationRunner != null && simulationRunner.Config != null)
                ? simulationRunner.Config.MoveSpeedCellsPerSecond : 0d;
            return WalkSpeedFor(clipLength, cellsPerSecond) * MountSpeedFactor();
        }

        /// <summary>Mounted animation speed multiplier: 1 + the class's MountMoveSpeedPercent / 100,
        /// or <see cref="DefaultMountSpeedFactor"/> when unset; 1 for a class that never rides.</summary>
        public float MountSpeedFactor()
        {
            // A skin with no mount handles that is not flagged as mounted counts as unmounted.
            if (_aiSkin == null || (_mountHandles == null && !_aiSkin.mounted))
            {
                return 1f;
            }
            if (simulationRunner != null && simulationRunner.Classes != null
                && simulationRunner.Classes.TryGetValue(_aiSkin.classId, out var classDefinition)
                && classDefinition != null && classDefinition.MountMoveSpeedPercent > 0d)
            {
                // Example: MountMoveSpeedPercent 40 gives 1 + 0.4 = 1.4.
                return 1f + (float)classDefinition.MountMoveSpeedPercent / 100f;
            }
            return DefaultMountSpeedFactor;
        }

        /// <summary>Mount animator speed: the skin's mount walk clip length (falling back to its
        /// walk clip length) over the sim's own cell-step cadence, times <see cref="MountSpeedFactor"/>.</summary>
        public float ComputeMountAnimatorSpeed()
        {
            if (_aiSkin == null)
            {
                return 1f;
            }
            // If both clip lengths are non-positive, WalkSpeedFor returns 1 and the result is just
            // the mount factor, for example 1.25.
            var clipLength = _aiSkin.mountWalkClipLengthSeconds > 0f
                ? _aiSkin.mountWalkClipLengthSeconds : _aiSkin.walkClipLengthSeconds;
            var cellsPerSecond = (simulationRunner != null && simulationRunner.Config != null)
                ? simulationRunner.Config.MoveSpeedCellsPerSecond : 0d;
            return WalkSpeedFor(clipLength, cellsPerSecond) * MountSpeedFactor();
        }

        /// <summary>Pure, headless-testable: AnimationClip.length / seconds it takes the sim to
        /// step one cell.</summary>
        public static float WalkSpeedFor(float clipLengthSeconds, double cellsPerSecond)
        {
            // A non-positive clip length or cycle time yields 1, so the speed never becomes zero
            // or infinite here.
            if (clipLengthSeconds <= 0f)
            {
                return 1f;
            }
            double moveSpeedSeconds = RoAnimationTiming.WalkCycleSeconds(cellsPerSecond);
            return moveSpeedSeconds > 0d ? (float)(clipLengthSeconds / moveSpeedSeconds) : 1f;
        }

        /// <summary>
        /// FindSkin loads the best match first. The match is rejected afterwards if it ends up with
        /// no prefabs, and a rejected match does not fall through to a lesser one.
        /// </summary>
        private KeyposeClassSkin FindAiSkin(string classId, bool female, string heldItemId)
        {
            var s = FindSkin(classSkins, classId, female, heldItemId);
            return s is { prefabs: { Length: > 0 } } ? s : null;
        }

        /// <summary>
        /// Forgiving skin match: exact class/sex/held item when authored, else the most
        /// specific authored key for the class. The resolved skin's lazy resource load
        /// happens at this boundary.
        /// </summary>
        internal static KeyposeClassSkin FindSkin(KeyposeClassSkin[] skins,
            string classId, bool female, string heldItemId = null)
        {
            // Example: asking for a female skin holding "bow" scores a male entry with no item 0
            // and a female "bow" entry 3. Ties keep the earliest entry, because only a strictly
            // higher score replaces it, and no entry for the class returns null.
            int best = -1;
            int bestScore = -1;
            for (int i = 0; i < skins.Length; i++)
            {
                var s = skins[i];
                if (s == null || s.classId != classId)
                {
                    continue;
                }
                // Exact sex outranks a held-item match.
                int score = s.female == female ? 2 : 0;
                score += s.heldItemId != null && s.heldItemId == heldItemId ? 1 : 0;
                if (score > bestScore)
                {
                    best = i;
                    bestScore = score;
                }
            }
            return best >= 0 ? LoadLazy(skins, best) : null;
        }

        /// <summary>Replaces a lazy resource entry with its loaded skin; a failed load clears
        /// the resource name so it is not retried.</summary>
        private static KeyposeClassSkin LoadLazy(KeyposeClassSkin[] skins, int i)
        {
            // Loading replaces the array slot in place, so later searches see the loaded skin. A
            // failed load clears the name and returns the unloaded entry as it is.
            if (!string.IsNullOrEmpty(skins[i].resourceName))
            {
                var loaded = KeyposeSkinResource.Load(skins[i].resourceName);
                if (loaded != null)
                {
                    skins[i] = loaded;
                }
                else
                {
                    skins[i].resourceName = null;
                }
            }
            return skins[i];
        }

        /// <summary>Loads every roster member's skin (and its held-item variants) up front.
        /// Never reached in legacy mode.</summary>
        public static void PreloadRoster(KeyposeClassSkin[] skins,
            IReadOnlyList<MatchRosterEntry> roster)
        {
            // For each roster member with a class, this loads the sex match and then every
            // held-item variant of that class; entries already loaded are not loaded again.
            if (skins == null || roster == null || CharacterRigMode.UseLegacyRig)
            {
                return;
            }
            for (int i = 0; i < roster.Count; i++)
            {
                if (!string.IsNullOrEmpty(roster[i].ClassId))
                {
                    var female = roster[i].Sex == CharacterSex.Female;
                    FindSkin(skins, roster[i].ClassId, female);
                    for (int h = 0; h < skins.Length; h++)
                    {
                        if (skins[h] != null && skins[h].classId == roster[i].ClassId
                            && skins[h].heldItemId != null)
                        {
                            FindSkin(skins, roster[i].ClassId, female,
                                skins[h].heldItemId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An "ai:" key with no current skin falls back to the legacy arrays.
        /// </summary>
        private GameObject[] PrefabsForSet(string setId)
        {
            if (setId != null && setId.StartsWith("ai:") && _aiSkin != null)
            {
                return _aiSkin.prefabs;
            }
            return LegacyPrefabsForSet(setId);
        }

        /// <summary>
        /// When a skin has cast sets, each set becomes one group and group 0 comes from
        /// castSets[0], so the skin's own prefabs array is not instantiated.
        /// </summary>
        private GameObject[][] PrefabGroupsForSet(string setId)
        {
            if (setId != null && setId.StartsWith("ai:") && _aiSkin != null && _aiSkin.castSets is { Length: > 0 })
            {
                var castSetGroups = new GameObject[_aiSkin.castSets.Length][];
                for (int c = 0; c < castSetGroups.Length; c++)
                {
                    castSetGroups[c] = _aiSkin.castSets[c].prefabs;
                }
                return castSetGroups;
            }
            var prefabs = PrefabsForSet(setId);
            return prefabs == null ? null : new[] { prefabs };
        }

        /// <summary>
        /// A group index out of range, or any legacy set, selects group 0. Setting the visible
        /// index to -2 forces the next SetVisibleDirection to refresh renderers, even when the
        /// direction itself is unchanged.
        /// </summary>
        private void SelectCastGroup(string skillId)
        {
            int group = _groups != null && _aiSkin != null
                ? KeyposeCastSets.GroupIndex(_aiSkin.castSets, skillId) : 0;
            // With no groups the bound is 1, so only index 0 survives.
            if (group >= (_groups?.Length ?? 1))
            {
                group = 0;
            }
            if (group == _activeGroup && _groups != null && _currentHandles == _groups[group])
            {
                return;
            }
            _activeGroup = group;
            if (_groups != null)
            {
                _currentHandles = _groups[group];
            }
            _visibleDirectionIndex = -2;
        }

        /// <summary>The shared sprite rig fallback: a legacy rig resource (debug builds only)
        /// or assigned unarmed prefabs.</summary>
        private bool HasLegacyRig =>
            (UnityEngine.Debug.isDebugBuild && !string.IsNullOrEmpty(legacyRigResource))
            || (unarmedPrefabs != null && unarmedPrefabs.Length > 0);

        /// <summary>
        /// Release builds drop the resource name, so only the assigned prefab arrays are ever used.
        /// A successful load overwrites all three arrays.
        /// </summary>
        private GameObject[] LegacyPrefabsForSet(string setId)
        {
            if (!UnityEngine.Debug.isDebugBuild)
            {
                legacyRigResource = null;
            }
            if (!string.IsNullOrEmpty(legacyRigResource))
            {
                var prefabSet = WarlockRigResource.Load(legacyRigResource);
                legacyRigResource = null;
                if (prefabSet != null)
                {
                    unarmedPrefabs = prefabSet.UnarmedPrefabs;
                    oneHandShieldPrefabs = prefabSet.OneHandShieldPrefabs;
                    twoHandPrefabs = prefabSet.TwoHandPrefabs;
                }
            }
            return LegacyPrefabsFor(setId);
        }

        private GameObject[] LegacyPrefabsFor(string setId)
        {
            switch (setId)
            {
                case "one_hand_shield":
                    return oneHandShieldPrefabs;
                case "two_hand":
                    return twoHandPrefabs;
                default:
                    return unarmedPrefabs;
            }
        }

        /// <summary>
        /// Rebuilds when the key changes or when the last build produced no handles, so a key with
        /// no prefabs is rebuilt on each call.
        /// </summary>
        private void EnsureSetBuilt(string setId)
        {
            EnsureInitialized();
            if (_currentSetId == setId && _currentHandles != null)
            {
                return;
            }

            // Runs backwards because children are removed while iterating.
            for (int i = _rigParent.childCount - 1; i >= 0; i--)
            {
                var child = _rigParent.GetChild(i).gameObject;
                // The missing-skin marker is kept across rebuilds; SetPlaceholder shows or hides it.
                if (child == _placeholder)
                {
                    continue;
                }
                // Deactivating first hides the child at once, since Destroy in play mode takes
                // effect only at the end of the frame.
                child.SetActive(false);
                DestroyImmediateOrRuntime(child);
            }
            // Everything tied to the destroyed instances is reset: visibility, activation, the
            // per-animator state record, mounts and the height cache.
            _visibleDirectionIndex = -1;
            _everActivatedThisSet = false;
            _lastAppliedCastState.Clear();
            _mountHandles = null;
            _visualHeightScale = 0f;

            var prefabGroups = PrefabGroupsForSet(setId);
            _groups = null;
            _activeGroup = 0;
            if (prefabGroups == null)
            {
                _currentSetId = setId;
                _currentHandles = null;
                return;
            }

            var material = CharacterVisualRigFactory.GetSharedCharacterMaterial();
            var groups = new WarlockRigHandle[prefabGroups.Length][];
            for (int g = 0; g < groups.Length; g++)
            {
                var prefabs = prefabGroups[g];
                // Each group always has one slot per drawn direction code. Extra prefabs are
                // ignored and missing ones leave null slots that later code skips.
                var groupHandles = new WarlockRigHandle[WarlockRigConstants.DrawnDirectionCodes.Length];
                groups[g] = groupHandles;
                for (int d = 0; prefabs != null && d < groupHandles.Length && d < prefabs.Length; d++)
                {
                    var prefab = prefabs[d];
                    if (prefab == null)
                    {
                        continue;
                    }
                    // Instances start inactive, and EnsureCurrentSetActivated turns them on once a
                    // direction is available.
                    var instance = Instantiate(prefab, _rigParent);
                    instance.name = prefab.name;
                    instance.SetActive(false);
                    var renderers = instance.GetComponentsInChildren<SpriteRenderer>(true);
                    foreach (var renderer in renderers)
                    {
                        // The shared character material is set on every sprite renderer, including
                        // inactive children.
                        renderer.sharedMaterial = material;
                    }
                    groupHandles[d] = new WarlockRigHandle
                    {
                        root = instance.transform,
                        animator = instance.GetComponent<Animator>(),
                        renderers = renderers
                    };
                }
            }
            _currentSetId = setId;
            _groups = groups;
            // Group 0 is shown until SelectCastGroup picks another one on the same frame.
            _currentHandles = groups[0];
            _mountHandles = BuildMountHandles(setId, material);
        }

        /// <summary>
        /// Mounts exist only for keypose sets whose skin has mount prefabs. An array with no
        /// instantiated entry becomes null, so callers can test a single field.
        /// </summary>
        private WarlockRigHandle[] BuildMountHandles(string setId, Material material)
        {
            if (setId == null || !setId.StartsWith("ai:") || _aiSkin == null
                || _aiSkin.mountPrefabs == null || _aiSkin.mountPrefabs.Length == 0)
            {
                return null;
            }
            var mountHandles = new WarlockRigHandle[WarlockRigConstants.DrawnDirectionCodes.Length];
            bool any = false;
            for (int d = 0; d < mountHandles.Length && d < _aiSkin.mountPrefabs.Length; d++)
            {
                var prefab = _aiSkin.mountPrefabs[d];
                if (prefab == null)
                {
                    continue;
                }
                var instance = Instantiate(prefab, _rigParent);
                instance.name = prefab.name;
                instance.SetActive(false);
                var renderers = instance.GetComponentsInChildren<SpriteRenderer>(true);
                foreach (var renderer in renderers)
                {
                    renderer.sharedMaterial = material;
                }
                mountHandles[d] = new WarlockRigHandle
                {
                    root = instance.transform,
                    animator = instance.GetComponent<Animator>(),
                    renderers = renderers
                };
                any = true;
            }
            return any ? mountHandles : null;
        }

        /// <summary>
        /// All groups and directions are activated together, and Update(0) evaluates each animator
        /// so its first visible frame shows a pose. From then on visibility is switched through
        /// renderer.enabled, not SetActive.
        /// </summary>
        private void EnsureCurrentSetActivated()
        {
            if (_everActivatedThisSet)
            {
                return;
            }
            _everActivatedThisSet = true;
            foreach (WarlockRigHandle[] group in _groups)
            {
                foreach (WarlockRigHandle handle in group)
                {
                    if (handle?.root == null)
                    {
                        continue;
                    }
                    handle.root.gameObject.SetActive(true);
                    handle.animator?.Update(0f);
                }
            }
            if (_mountHandles == null)
            {
                return;
            }
            foreach (WarlockRigHandle mountHandle in _mountHandles)
            {
                if (mountHandle?.root == null)
                {
                    continue;
                }
                mountHandle.root.gameObject.SetActive(true);
                mountHandle.animator?.Update(0f);
            }
        }

        /// <summary>
        /// -2 never equals a real index, so it forces a pass. Rider renderers need both the active
        /// group and the direction, while mount renderers check only the direction.
        /// </summary>
        private void SetVisibleDirection(int directionIndex)
        {
            if (_visibleDirectionIndex == directionIndex)
            {
                return;
            }
            for (int g = 0; g < _groups.Length; g++)
            {
                for (int d = 0; d < _groups[g].Length; d++)
                {
                    var renderers = _groups[g][d]?.renderers;
                    if (renderers == null)
                    {
                        continue;
                    }
                    bool visible = g == _activeGroup && d == directionIndex;
                    foreach (var renderer in renderers)
                    {
                        if (renderer != null)
                        {
                            renderer.enabled = visible;
                        }
                    }
                }
            }
            if (_mountHandles != null)
            {
                for (int d = 0; d < _mountHandles.Length; d++)
                {
                    var renderers = _mountHandles[d]?.renderers;
                    if (renderers == null)
                    {
                        continue;
                    }
                    foreach (var renderer in renderers)
                    {
                        if (renderer != null)
                        {
                            renderer.enabled = d == directionIndex;
                        }
                    }
                }
            }
            _visibleDirectionIndex = directionIndex;
        }

        /// <summary>
        /// The tint replaces RGB but keeps each renderer's own alpha. With isDead false the buff
        /// tint is still composed with the alive tint.
        /// </summary>
        private static void ApplyDeadTint(SpriteRenderer[] renderers, bool isDead, Color buffTint)
        {
            var tint = RigTintMath.Compose(isDead ? DeadTint : AliveTint, buffTint);
            foreach (var renderer in renderers)
            {
                if (renderer != null)
                {
                    renderer.color = new Color(tint.r, tint.g, tint.b, renderer.color.a);
                }
            }
        }

        public Color BuffTint => _buffTint;
        public void SetBuffTint(Color tint)
        {
            // Alpha is forced to 1, so a buff tint never changes transparency.
            _buffTint = new Color(tint.r, tint.g, tint.b, 1f);
        }

        /// <summary>The currently visible rig's root and renderers; a mounted rig reports the
        /// mount root and the rider's plus the mount's renderers.</summary>
        public bool TryGetVisibleRig(out Transform root, out SpriteRenderer[] renderers)
        {
            // A rider parented under the mount root counts as mounted. It reports the mount root
            // and a new array with the rider's renderers followed by the mount's.
            root = null;
            renderers = null;
            if (_currentHandles == null || _visibleDirectionIndex < 0 || _visibleDirectionIndex >= _currentHandles.Length)
            {
                return false;
            }
            var rider = _currentHandles[_visibleDirectionIndex];
            if (rider?.root == null || rider.renderers == null)
            {
                return false;
            }
            var mount = _mountHandles != null && _visibleDirectionIndex < _mountHandles.Length
                ? _mountHandles[_visibleDirectionIndex] : null;
            if (mount?.root != null && mount.renderers != null && rider.root.IsChildOf(mount.root))
            {
                root = mount.root;
                var combined = new SpriteRenderer[rider.renderers.Length + mount.renderers.Length];
                rider.renderers.CopyTo(combined, 0);
                mount.renderers.CopyTo(combined, rider.renderers.Length);
                renderers = combined;
                return true;
            }
            root = rider.root;
            renderers = rider.renderers;
            return true;
        }

        /// <summary>
        /// False when there is no id, no runner or no snapshot.
        /// </summary>
        private bool IsEntityDead(EntityId? id)
        {
            return id.HasValue && simulationRunner != null
                && simulationRunner.TryGetEntitySnapshot(id.Value, out var snapshot) && snapshot.IsDead;
        }

        /// <summary>
        /// Writes the anchor-override shader properties (anchor position, object-to-anchor
        /// matrix, stone amount) to every rig renderer; no-op when the root, renderers or
        /// property block are null.
        /// </summary>
        public static void ApplyAnchorOverrides(UnityEngine.Transform rigRoot, SpriteRenderer[] rigRenderers,
            MaterialPropertyBlock propertyBlock, float stoneAmount = 0f)
        {
            // Each renderer gets its own object-to-anchor matrix relative to the rig root. Reading
            // the renderer's block first keeps its other properties when the shared block is
            // reused across renderers.
            if (rigRenderers == null || rigRoot == null || propertyBlock == null)
            {
                return;
            }

            var worldToLocal = rigRoot.worldToLocalMatrix;
            // Setting w to 1 marks the anchor as a point, not a direction.
            var anchorWs = (Vector4)rigRoot.position;
            anchorWs.w = 1f;
            for (int i = 0; i < rigRenderers.Length; i++)
            {
                var renderer = rigRenderers[i];
                if (renderer == null)
                {
                    continue;
                }

                var objectToAnchor = worldToLocal * renderer.transform.localToWorldMatrix;
                renderer.GetPropertyBlock(propertyBlock);
                propertyBlock.SetFloat(UseAnchorOverrideId, 1f);
                propertyBlock.SetVector(AnchorOverrideWSId, anchorWs);
                propertyBlock.SetMatrix(ObjectToAnchorMatrixId, objectToAnchor);
                propertyBlock.SetFloat(StoneAmountId, stoneAmount);
                renderer.SetPropertyBlock(propertyBlock);
            }
        }

        /// <summary>
        /// The body's own visible size in cells: sprite bounds corners mapped into the
        /// reference rig's (or its mount's) local space, across the rider's and the mount's
        /// renderers, times the riding multiplier when mounted.
        /// </summary>
        public bool TryComputeVisualBoundsCells(out float widthCells, out float heightCells)
        {
            // Measures direction slot 0, or the first slot with a rig. Renderers with no sprite or
            // with alpha at or below 0.001 are skipped, and only X and Y of the four sprite-bounds
            // corners count.
            widthCells = 0f;
            heightCells = 0f;
            if (_currentHandles == null)
            {
                return false;
            }
            var reference = _currentHandles.Length > 0 ? _currentHandles[0] : null;
            if (reference?.root == null || reference.renderers == null)
            {
                for (int i = 0; i < _currentHandles.Length; i++)
                {
                    var candidate = _currentHandles[i];
                    if (candidate?.root != null && candidate.renderers != null)
                    {
                        reference = candidate;
                        break;
                    }
                }
            }
            if (reference?.root == null || reference.renderers == null)
            {
                return false;
            }
            var referenceRoot = reference.root;
            var renderedGroups = new[] { reference.renderers, null };
            float riding = 1f;
            if (_mountHandles != null)
            {
                // The mount is looked up at the same direction index as the reference rider.
                int mountIndex = System.Array.IndexOf(_currentHandles, reference);
                var mountHandle = mountIndex >= 0 && mountIndex < _mountHandles.Length
                    ? _mountHandles[mountIndex] : null;
                if (mountHandle?.root != null && mountHandle.renderers != null
                    && KeyposeMountRig.AttachRider(mountHandle, reference, mountIndex))
                {
                    referenceRoot = mountHandle.root;
                    renderedGroups[1] = mountHandle.renderers;
                    // When mounted, both extents are multiplied by 2.1; for example, a local
                    // height of 1.5 reports 3.15.
                    riding = 2.1f;
                }
            }
            var worldToLocal = referenceRoot.worldToLocalMatrix;
            bool any = false;
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            foreach (var renderedGroup in renderedGroups)
            {
                if (renderedGroup == null)
                {
                    continue;
                }
                foreach (var renderer in renderedGroup)
                {
                    if (renderer == null || renderer.sprite == null || renderer.color.a <= 0.001f)
                    {
                        continue;
                    }
                    var bounds = renderer.sprite.bounds;
                    var rendererToReference = worldToLocal * renderer.transform.localToWorldMatrix;
                    for (int xi = -1; xi <= 1; xi += 2)
                    for (int yi = -1; yi <= 1; yi += 2)
                    {
                        var corner = new Vector3(bounds.center.x + xi * bounds.extents.x,
                            bounds.center.y + yi * bounds.extents.y, bounds.center.z);
                        var p = rendererToReference.MultiplyPoint3x4(corner);
                        if (p.x < min.x) min.x = p.x;
                        if (p.y < min.y) min.y = p.y;
                        if (p.x > max.x) max.x = p.x;
                        if (p.y > max.y) max.y = p.y;
                        any = true;
                    }
                }
            }
            if (!any)
            {
                return false;
            }
            widthCells = (max.x - min.x) * riding;
            heightCells = (max.y - min.y) * riding;
            // A zero-width or zero-height box reports false, even though corners were found.
            return widthCells > 0f && heightCells > 0f;
        }

        /// <summary>
        /// Scale fitting a mounted (or mountable) body to <see cref="ReferenceBodyHeightCells"/>,
        /// never below 1. Frozen after the first compute; a rig rebuild resets it.
        /// </summary>
        public float VisualHeightScale
        {
            // Example: a height of 3.42 gives 3.42 / 2.85 = 1.2, while a height of 2.0 gives
            // max(1, 0.70) = 1. A failed measurement returns 1 without caching, so it is tried
            // again on the next read.
            get
            {
                if ((_mountHandles == null && (_aiSkin?.mounted != true)) || _currentHandles == null)
                {
                    return 1f;
                }
                if (_visualHeightScale > 0f)
                {
                    return _visualHeightScale;
                }
                if (!TryComputeVisualBoundsCells(out _, out var heightCells))
                {
                    return 1f;
                }
                _visualHeightScale = Mathf.Max(1f, heightCells / ReferenceBodyHeightCells);
                return _visualHeightScale;
            }
        }

        /// <summary>
        /// Edit mode has no deferred destroy, so DestroyImmediate is used there.
        /// </summary>
        private static void DestroyImmediateOrRuntime(UnityEngine.Object obj)
        {
            if (obj == null) return;
            if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(obj);
            else UnityEngine.Object.DestroyImmediate(obj);
        }

        /// <summary>
        /// The unfolded, view-relative direction from the last LateUpdate that got past the early
        /// returns, before mirror folding.
        /// </summary>
        public int LastResolvedDirection { get; private set; } = -1;

        private int _visibleDirectionIndex = -1; // -1 = none; -2 forces the next SetVisibleDirection pass.
        /// <summary>
        /// Negative infinity makes the elapsed time infinite until the first cast completes.
        /// </summary>
        private float _lastCastCompletedAtTime = float.NegativeInfinity;
        private int _lastCastCompletedEventFrame = -1;
        private float _lastCombatActionAtTime = float.NegativeInfinity;
        /// <summary>
        /// Keyed by animator instance and cleared on every rebuild, because the old animators are
        /// destroyed.
        /// </summary>
        private readonly Dictionary<Animator, WarlockCastingVisualState> _lastAppliedCastState =
            new Dictionary<Animator, WarlockCastingVisualState>();
        private readonly WarlockRigCombatActions _combatActions = new WarlockRigCombatActions();

        /// <summary>Buff tint, composed with the dead tint on every rig renderer.</summary>
        private Color _buffTint = Color.white;

        /// <summary>
        /// Hashes for the flash override states; an animator without FlashDepart keeps the normal
        /// pose driver.
        /// </summary>
        private static readonly int FlashDepartStateHash = Animator.StringToHash("FlashDepart");
        private static readonly int CastReleaseStateHash = Animator.StringToHash("CastRelease");
        /// <summary>
        /// The shader property ids are public, so the same ids can be written elsewhere, such as by
        /// the mount placement.
        /// </summary>
        public static readonly int UseAnchorOverrideId = Shader.PropertyToID("_UseAnchorOverride");
        public static readonly int AnchorOverrideWSId = Shader.PropertyToID("_AnchorOverrideWS");
        public static readonly int ObjectToAnchorMatrixId = Shader.PropertyToID("_ObjectToAnchorMatrix");
        /// <summary>
        /// A grey with a slight blue cast, used only for rigs that have no dead state of their own.
        /// </summary>
        private static readonly Color DeadTint = new Color(0.4f, 0.4f, 0.45f, 1f);
        private static readonly Color AliveTint = Color.white;
        public static readonly int StoneAmountId = Shader.PropertyToID("_StoneAmount");

        /// <summary>
        /// None means no flash override, Depart draws at the source pin, and Arrive draws at the
        /// destination.
        /// </summary>
        internal enum FlashPhase
        {
            None = 0,
            Depart = 1,
            Arrive = 2,
        }
    }
}
