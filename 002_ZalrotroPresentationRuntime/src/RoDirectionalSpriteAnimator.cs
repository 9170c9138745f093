using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Picks the RO sprite frame (one entry of the imported action/direction frame set,
    /// RoCharacterSpriteImporter.ImportAndSlice's output) off an 8-direction bank and the
    /// local body's own current state every frame.<br />
    /// <br />
    /// Selection rules:<br />
    /// - Direction: the last world bearing (movement, or a swing/cast aim) relative to the
    ///   camera's yaw, snapped to the nearest of <see cref="DirectionToBearingDegrees"/>.<br />
    /// - Frozen: holds the last action and frame, re-resolved only for camera yaw.<br />
    /// - Dead: the first "dead" frame.<br />
    /// - Casting: the cast hold frame; after a CastCompletedEvent the cast frames play for
    ///   RoAnimationTiming.CastReleaseDurationSeconds.<br />
    /// - Attack: "attack1" for the attack interval after the local player's basic hit.<br />
    /// - Hurt: "hurt" for its 3 frames after a DamageDealtEvent that plays a hurt.<br />
    /// - Walk: the 8-frame walk cycle at the configured move speed; otherwise "stand".
    /// </summary>
    public class RoDirectionalSpriteAnimator : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public CameraRigController cameraRig;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public SpriteRenderer spriteRenderer;

        [Tooltip("Assigned by the editor scene-builder script (RoCharacterSpriteImporter.ImportAndSlice's output). Flattened at Awake into _framesByActionDirection.")]
        public RoActionFrames[] actionFrames;

        /// <summary>
        /// The two arrays are parallel, and their index is the direction key in
        /// _framesByActionDirection; reordering one without the other mismaps sprites.
        /// </summary>
        public static readonly string[] DirectionNames = { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };
        public static readonly float[] DirectionToBearingDegrees = { 180f, 225f, 270f, 315f, 0f, 45f, 90f, 135f };

        private Dictionary<(string action, int direction), Sprite[]> _framesByActionDirection;
        private float _lastWorldBearingDegrees;
        private int _lastFrameIndex;
        private string _lastCastCompletedSkillId;
        private float _lastSwingAtTime = float.NegativeInfinity;
        private float _lastHurtAtTime = float.NegativeInfinity;
        private string _lastAction = "stand";
        private float _lastCastCompletedAtTime = float.NegativeInfinity;

        /// <summary>The entity whose body this animator draws: the local player.</summary>
        protected virtual EntityId WatchedId => simulationRunner.LocalEntityId;

        protected void Awake()
        {
            _framesByActionDirection = new Dictionary<(string, int), Sprite[]>();
            if (actionFrames == null)
            {
                return;
            }

            foreach (var entry in actionFrames)
            {
                // Later duplicate (action, direction) entries overwrite earlier ones.
                _framesByActionDirection[(entry.action, entry.direction)] = entry.frames;
            }
        }

        protected virtual void Start()
        {
            if (simulationRunner != null)
            {
                // Subscribed in Start, not Awake, so inspector wiring is in place; the OnDestroy
                // unsubscribe keeps the runner from holding a destroyed animator.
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

        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            foreach (var evt in events)
            {
                if (evt is DamageDealtEvent damage)
                {
                    // Only the local player's own basic hits start the swing window and face the
                    // target; skill damage does not.
                    if (damage.Source == DamageSource.BasicAttack && damage.AttackerId == WatchedId)
                    {
                        _lastSwingAtTime = Time.time;
                        FaceTowardCell(damage.TargetCell);
                    }

                    if (damage.TargetId == WatchedId && DamageNumbersController.ShouldPlayHurt(damage))
                    {
                        _lastHurtAtTime = Time.time;
                    }
                }
                else if (evt is CastStartedEvent castStarted && castStarted.CasterId == WatchedId)
                {
                    // The local simulationRunner null check comes after simulationRunner was
                    // already dereferenced in this branch's condition, so it never guards that
                    // use.
                    if (castStarted.TargetId.HasValue
                        && simulationRunner != null
                        && simulationRunner.TryGetEntitySnapshot(castStarted.TargetId.Value, out var target))
                    {
                        FaceTowardCell(target.CurrentCell);
                    }
                }
                else if (evt is GroundCastTargetCellEvent groundCast && groundCast.CasterId == WatchedId)
                {
                    FaceTowardCell(groundCast.TargetCell);
                }
                else if (evt is CastCompletedEvent castCompleted && castCompleted.CasterId == WatchedId)
                {
                    _lastCastCompletedAtTime = Time.time;
                    _lastCastCompletedSkillId = castCompleted.SkillId;
                }
            }
        }

        /// <summary>
        /// Faces the local body toward a specific grid cell, overriding whichever
        /// bearing was last set (movement, or a previous swing's own aim).
        /// No-op without a readable local snapshot, or when <paramref
        /// name="targetCell"/> is the body's own cell (nowhere meaningful to face).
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

            // Atan2(dx, dy) measures from +Y toward +X, so north is 0 and east is 90, matching
            // DirectionToBearingDegrees.
            _lastWorldBearingDegrees = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;
        }

        protected virtual void LateUpdate()
        {
            if (simulationRunner == null || cameraRig == null || spriteRenderer == null || _framesByActionDirection == null)
            {
                return;
            }

            // Sprites are camera-relative: skip until the camera rig is ready.
            if (!cameraRig.IsReady)
            {
                return;
            }

            if (!simulationRunner.TryGetEntitySnapshot(WatchedId, out var snapshot))
            {
                return;
            }

            if (snapshot.IsFrozen)
            {
                // Frozen: hold the last action and frame, re-resolved only for camera yaw.
                float frozenBearing = _lastWorldBearingDegrees - cameraRig.YawDegrees;
                ApplyFrame(_lastAction, RoDirectionFromBearing(frozenBearing), _lastFrameIndex);
                return;
            }

            bool isMoving = snapshot.IsMoving;
            bool isCasting = snapshot.IsCasting;
            if (isMoving)
            {
                // IsMoving is taken to mean NextCell has a value; a zero step keeps the previous
                // bearing instead of snapping to north.
                int dx = snapshot.NextCell.Value.X - snapshot.CurrentCell.X;
                int dy = snapshot.NextCell.Value.Y - snapshot.CurrentCell.Y;
                if (dx != 0 || dy != 0)
                {
                    _lastWorldBearingDegrees = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;
                }
            }

            int directionIndex = RoDirectionFromBearing(_lastWorldBearingDegrees - cameraRig.YawDegrees);

            string action;
            int frameIndex;
            bool isDead = snapshot.IsDead;
            // Precedence is dead, casting, cast release, attack, hurt, walk, stand; each flag
            // excludes the ones above it so only one window wins.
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
                float swingElapsed = Time.time - _lastSwingAtTime;
                action = "attack1";
                frameIndex = RoAnimationTiming.AttackFrameIndex(swingElapsed, AttackHoldSeconds());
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
                // Walk frames are driven by absolute Time.time, so the cycle does not restart when
                // walking begins.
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

        protected void ApplyFrame(string action, int direction, int frameIndex)
        {
            // Missing or empty frame sets leave the current sprite unchanged instead of blanking
            // the renderer.
            if (!_framesByActionDirection.TryGetValue((action, direction), out var frames) || frames == null || frames.Length == 0)
            {
                return;
            }

            frameIndex = Mathf.Clamp(frameIndex, 0, frames.Length - 1);
            spriteRenderer.sprite = frames[frameIndex];
        }

        private float AttackHoldSeconds()
        {
            if (simulationRunner.Sim == null)
            {
                // 0.5 s matches AttackFrameIndex's fallback interval so the window and the frame
                // spread agree.
                return 0.5f;
            }

            return (float)simulationRunner.Sim.PlayerAttackIntervalSeconds;
        }

        /// <summary>Skills whose action type is "attack" play the attack frames;
        /// every other skill plays the casting frames.</summary>
        private string CastActionName(string skillId)
        {
            if (simulationRunner != null && simulationRunner.Sim != null
                && simulationRunner.Sim.TryGetSkillActionType(skillId, out var actionType) && actionType == "attack")
            {
                return "attack1";
            }

            return "casting";
        }

        /// <summary>Index into <see cref="DirectionNames"/> of the direction whose
        /// bearing is nearest to <paramref name="bearingDegrees"/>.</summary>
        public static int RoDirectionFromBearing(float bearingDegrees)
        {
            // Normalizes to [0, 360); e.g. -45 becomes 315, nearest NW (index 3). Ties keep the
            // lower index because only a strictly smaller delta replaces it.
            float bearing = bearingDegrees % 360f;
            if (bearing < 0f)
            {
                bearing += 360f;
            }

            int best = 0;
            float bestDelta = float.MaxValue;
            for (int i = 0; i < DirectionToBearingDegrees.Length; i++)
            {
                float delta = Mathf.Abs(Mathf.DeltaAngle(bearing, DirectionToBearingDegrees[i]));
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    best = i;
                }
            }

            return best;
        }
    }
}
