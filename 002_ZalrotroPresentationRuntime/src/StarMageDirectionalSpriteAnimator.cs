using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The Star Mage look: picks the sprite frame of one body off an 8-direction action bank each
    /// frame, by the same rules as <see cref="RoDirectionalSpriteAnimator"/> (dead, casting, cast
    /// release, attack, hurt, walk, stand; frozen holds the last frame), for the watched entity —
    /// the local player, or a remote player's body on a rig built by
    /// <see cref="CharacterVisualRigFactory"/>. A debug-forced action holds one frame until cleared.
    /// </summary>
    public sealed class StarMageDirectionalSpriteAnimator : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public CameraRigController cameraRig;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public SpriteRenderer spriteRenderer;

        [Tooltip("Assigned by the editor scene-builder script. The Star Mage action/direction frame set.")]
        public RoActionFrames[] actionFrames;

        [Tooltip("The entity this body draws. Null (the default) means the local player (simulationRunner.LocalEntityId).")]
        public EntityId? watchedEntityId;

        private Dictionary<(string action, int direction), Sprite[]> _framesByActionDirection;
        private float _lastWorldBearingDegrees;
        private int _lastFrameIndex;
        private string _lastAction = "stand";
        private string _lastCastCompletedSkillId;
        private float _lastSwingAtTime = float.NegativeInfinity;
        private float _lastHurtAtTime = float.NegativeInfinity;
        private float _lastCastCompletedAtTime = float.NegativeInfinity;
        private (string Action, int Direction, int Frame)? _forced;

        private EntityId WatchedId => watchedEntityId ?? simulationRunner.LocalEntityId;

        private void Awake() => IndexFrames();

        private void IndexFrames()
        {
            _framesByActionDirection = new Dictionary<(string, int), Sprite[]>();
            if (actionFrames == null)
            {
                return;
            }

            foreach (var entry in actionFrames)
            {
                _framesByActionDirection[(entry.action, entry.direction)] = entry.frames;
            }
        }

        private void Start()
        {
            // A rig built at run time gets its frames after Awake; they are read again here.
            if (_framesByActionDirection.Count == 0 && actionFrames != null)
            {
                IndexFrames();
            }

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

        /// <summary>Shows one frame of <paramref name="action"/> and holds it until <see cref="ClearDebugForce"/>.</summary>
        public void DebugForceAction(string action, int direction, int frame)
        {
            _forced = (action, direction, frame);
            ApplyFrame(action, direction, frame);
        }

        public void ClearDebugForce() => _forced = null;

        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            EntityId watched = WatchedId;
            foreach (var evt in events)
            {
                if (evt is DamageDealtEvent damage)
                {
                    if (damage.Source == DamageSource.BasicAttack && damage.AttackerId == watched)
                    {
                        _lastSwingAtTime = Time.time;
                        FaceTowardCell(damage.TargetCell);
                    }

                    if (damage.TargetId == watched && DamageNumbersController.ShouldPlayHurt(damage))
                    {
                        _lastHurtAtTime = Time.time;
                    }
                }
                else if (evt is CastStartedEvent castStarted && castStarted.CasterId == watched)
                {
                    if (castStarted.TargetId.HasValue
                        && simulationRunner.TryGetEntitySnapshot(castStarted.TargetId.Value, out var target))
                    {
                        FaceTowardCell(target.CurrentCell);
                    }
                }
                else if (evt is GroundCastTargetCellEvent groundCast && groundCast.CasterId == watched)
                {
                    FaceTowardCell(groundCast.TargetCell);
                }
                else if (evt is CastCompletedEvent castCompleted && castCompleted.CasterId == watched)
                {
                    _lastCastCompletedAtTime = Time.time;
                    _lastCastCompletedSkillId = castCompleted.SkillId;
                }
            }
        }

        /// <summary>
        /// Faces the body toward a grid cell. No-op without a readable snapshot, or when the cell
        /// is the body's own.
        /// </summary>
        public void FaceTowardCell(Cell targetCell)
        {
            if (simulationRunner == null || !simulationRunner.TryGetEntitySnapshot(WatchedId, out var self))
            {
                return;
            }

            int dx = targetCell.X - self.CurrentCell.X;
            int dy = targetCell.Y - self.CurrentCell.Y;
            if (dx == 0 && dy == 0)
            {
                return;
            }

            _lastWorldBearingDegrees = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;
        }

        private void LateUpdate()
        {
            if (_forced.HasValue || simulationRunner == null || cameraRig == null || spriteRenderer == null
                || _framesByActionDirection == null || !cameraRig.IsReady)
            {
                return;
            }

            if (!simulationRunner.TryGetEntitySnapshot(WatchedId, out var snapshot))
            {
                return;
            }

            if (snapshot.IsFrozen)
            {
                ApplyFrame(_lastAction, RoDirectionalSpriteAnimator.RoDirectionFromBearing(_lastWorldBearingDegrees - cameraRig.YawDegrees), _lastFrameIndex);
                return;
            }

            bool isMoving = snapshot.IsMoving;
            bool isCasting = snapshot.IsCasting;
            if (isMoving)
            {
                int dx = snapshot.NextCell.Value.X - snapshot.CurrentCell.X;
                int dy = snapshot.NextCell.Value.Y - snapshot.CurrentCell.Y;
                if (dx != 0 || dy != 0)
                {
                    _lastWorldBearingDegrees = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;
                }
            }

            int directionIndex = RoDirectionalSpriteAnimator.RoDirectionFromBearing(_lastWorldBearingDegrees - cameraRig.YawDegrees);

            string action;
            int frameIndex;
            bool isDead = snapshot.IsDead;
            bool isReleasingCast = !isDead && !isCasting
                && Time.time - _lastCastCompletedAtTime < RoAnimationTiming.CastReleaseDurationSeconds;
            bool isInAttack = !isDead && !isReleasingCast
                && Time.time - _lastSwingAtTime < AttackHoldSeconds();
            bool isHurt = !isDead && !isCasting && !isReleasingCast && !isInAttack
                && Time.time - _lastHurtAtTime < RoAnimationTiming.HurtFrameCount * RoAnimationTiming.HurtFrameDelaySeconds;

            if (isDead)
            {
                action = "dead";
                frameIndex = 0;
            }
            else if (isCasting)
            {
                action = CastActionName(snapshot.CastingSkillId);
                frameIndex = RoAnimationTiming.CastHoldFrameIndex();
            }
            else if (isReleasingCast)
            {
                action = CastActionName(_lastCastCompletedSkillId);
                frameIndex = RoAnimationTiming.CastReleaseFrameIndex(Time.time - _lastCastCompletedAtTime);
            }
            else if (isInAttack)
            {
                action = "attack1";
                frameIndex = RoAnimationTiming.AttackFrameIndex(Time.time - _lastSwingAtTime, AttackHoldSeconds());
            }
            else if (isHurt)
            {
                action = "hurt";
                frameIndex = RoAnimationTiming.HurtFrameIndex(Time.time - _lastHurtAtTime);
            }
            else if (isMoving)
            {
                action = "walk";
                double cellsPerSecond = simulationRunner.Config != null ? simulationRunner.Config.MoveSpeedCellsPerSecond : 0d;
                frameIndex = RoAnimationTiming.WalkFrameIndex(Time.time, cellsPerSecond);
            }
            else
            {
                action = "stand";
                frameIndex = 0;
            }

            _lastAction = action;
            _lastFrameIndex = frameIndex;
            ApplyFrame(action, directionIndex, frameIndex);
        }

        private void ApplyFrame(string action, int direction, int frameIndex)
        {
            if (spriteRenderer == null || _framesByActionDirection == null
                || !_framesByActionDirection.TryGetValue((action, direction), out var frames) || frames == null || frames.Length == 0)
            {
                return;
            }

            spriteRenderer.sprite = frames[Mathf.Clamp(frameIndex, 0, frames.Length - 1)];
        }

        private float AttackHoldSeconds()
        {
            // 0.5 s matches AttackFrameIndex's fallback interval when there is no local world.
            return simulationRunner.Sim == null ? 0.5f : (float)simulationRunner.Sim.PlayerAttackIntervalSeconds;
        }

        /// <summary>Skills whose action type is "attack" play the attack frames; every other skill
        /// plays the casting frames.</summary>
        private string CastActionName(string skillId)
        {
            return simulationRunner.Sim != null
                && simulationRunner.Sim.TryGetSkillActionType(skillId, out var actionType) && actionType == "attack"
                ? "attack1"
                : "casting";
        }
    }
}
