/*
 * Holds the per-run state objects that visual smoke scenarios hand to simulation event callbacks
 * and coroutines. Event handlers such as OnEventsDrained or OnEventsCommitted scan each batch of
 * simulation events for casts, statuses, ground effects, links or rejections tied to watched
 * entity ids. Each match records a flag or the Time.time at which it was seen. Predicate methods
 * turn those recorded times into yes/no checks. The capture coroutines wait until a chosen offset
 * from a start time, let the frame finish rendering, gather screen boxes and save a PNG named
 * after the capture key. Some scopes hold references to others, such as a dummy scope reading its
 * caster id from an id scope, so one id assigned later is seen by every handler that holds the
 * reference.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Watches the player for a barrier or nullGround cast start and takes timed screenshots
        /// while they walk and cast. owner, casterBoxes and outputDirectory must be set before the
        /// coroutine runs; circle may be null.
        /// </summary>
        private sealed class WalkingCastCaptureScope
        {
            public EntityId playerId;
            public bool castStarted;
            public VisualSmokeController owner;
            public List<KeyValuePair<string, int[]>> casterBoxes;
            public CastCircleController circle;
            public string outputDirectory;

            /// <summary>
            /// Only CastStarted events whose caster is playerId and whose skill is barrier or
            /// nullGround set castStarted. Other skills and other casters are ignored, and nothing
            /// here clears the flag, so once set it stays set.
            /// </summary>
            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is CastStartedEvent started && started.CasterId.Equals(playerId))
                    {
                        if (started.SkillId == "barrier" || started.SkillId == "nullGround")
                            castStarted = true;
                    }
                }
            }

            /// <summary>
            /// Yields one frame at a time until at seconds have passed since startTime. For
            /// example, startTime 10.0 and at 1.5 resume on the first frame where Time.time reaches
            /// 11.5. It then waits for end of frame so the screen box and the saved image both
            /// reflect that rendered frame.
            /// </summary>
            internal IEnumerator CaptureUnitBounds(string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                    yield return null;
                yield return new WaitForEndOfFrame();

                // The box is recorded only when the owner can compute it. A failed lookup leaves
                // casterBoxes without an entry for this key, so box entries and saved shots need
                // not match one to one.
                if (owner.TryGetPlayerScreenBox(out int[] box))
                    casterBoxes.Add(new KeyValuePair<string, int[]>(key, box));

                // Snapshot and render position are read separately so the log shows the simulated
                // position beside the render position. Either missing value is logged as -1, as is
                // the alive count when there is no circle.
                bool found = owner.simulationRunner.TryGetEntitySnapshot(playerId, out EntitySnapshot snapshot);
                bool hasRender = owner.simulationRunner.TryGetRenderPosition(playerId, out Vec2 render);
                Debug.Log(string.Format(
                    "VisualSmokeController: WalkingCast stamps {0} = {1} at +{2:0.000}s; IsCasting={3} IsMoving={4} pos=({5:0.00},{6:0.00}) render=({7:0.00},{8:0.00}).",
                    key,
                    circle != null ? circle.WalkingCastVisuals.AliveCount(playerId) : -1,
                    Time.time - startTime,
                    found && snapshot.IsCasting,
                    found && snapshot.IsMoving,
                    found ? snapshot.Position.X : -1f,
                    found ? snapshot.Position.Y : -1f,
                    hasRender ? render.X : -1f,
                    hasRender ? render.Y : -1f));
                // The file name is the capture key plus .png inside outputDirectory, so reusing a
                // key in one directory writes to the same path.
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }

            /// <summary>
            /// Both this and IsWalkingCastStarted report the castStarted flag set by
            /// OnEventsDrained.
            /// </summary>
            internal bool IsCastStarted()
            {
                return castStarted;
            }

            internal bool IsWalkingCastStarted()
            {
                return castStarted;
            }
        }

        /// <summary>
        /// Holds the caster id in a shared object so a dummy scope can read an id assigned after
        /// the two were linked.
        /// </summary>
        private sealed class CastWatchIdScope
        {
            public EntityId id;
        }

        private sealed class CastWatchDummyScope
        {
            public EntityId dummyId;
            public Cell dummyCell;
            public bool started;
            public CastWatchIdScope idScope;

            /// <summary>
            /// Stores the spawned dummy's id and cell; the transform argument is not kept.
            /// </summary>
            internal void OnDummySpawned(EntityId did, Cell cell, Transform tr)
            {
                dummyId = did;
                dummyCell = cell;
            }

            /// <summary>
            /// Reads idScope.id on every call rather than keeping a copy, so the watched caster is
            /// whatever id the shared scope holds when events commit. Any CastStarted from that
            /// caster sets started, whatever the skill.
            /// </summary>
            internal void OnEventsCommitted(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is CastStartedEvent started && started.CasterId == idScope.id)
                        this.started = true;
                }
            }
        }

        /// <summary>
        /// Keeps one start time, written through SetStartTime and read from t0.
        /// </summary>
        private sealed class StartTimeScope
        {
            public float t0;

            internal void SetStartTime(float v)
            {
                t0 = v;
            }
        }

        private sealed class TimedCastIdScope
        {
            public EntityId id;
        }

        /// <summary>
        /// Plays the same role as CastWatchDummyScope and also stores a start time, so one object
        /// tracks the dummy, the cast start and when timing began.
        /// </summary>
        private sealed class TimedCastDummyScope
        {
            public EntityId dummyId;
            public Cell dummyCell;
            public bool started;
            public float t0;
            public TimedCastIdScope idScope;

            internal void OnDummySpawned(EntityId did, Cell cell, Transform tr)
            {
                dummyId = did;
                dummyCell = cell;
            }

            internal void OnEventsCommitted(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is CastStartedEvent castStarted && castStarted.CasterId == idScope.id)
                        started = true;
                }
            }

            internal void SetStartTime(float v)
            {
                t0 = v;
            }
        }

        /// <summary>
        /// Records, as Time.time values, when each step of the Arcanist combo was seen: root
        /// applied to and expired from the dummy in state, the nullGround cast start, ground
        /// effects landed by the player, and decoherence or truesight completions. Each check below
        /// treats a value of zero or more as seen, so the time fields must start negative for the
        /// checks to start false.
        /// </summary>
        private sealed class ArcanistComboScope
        {
            public ArcanistManaCaptureState state;
            public float rootedAt;
            public float rootedEndAt;
            public EntityId playerId;
            public bool nullGroundStarted;
            public float nullGroundAt;
            public float barrierAt;
            public float unearthAt;
            public float decoherenceAt;
            public float truesightAt;
            public VisualSmokeController owner;
            public List<KeyValuePair<string, int[]>> targetBoxes;
            public List<KeyValuePair<string, int[]>> casterBoxes;
            public string combo;
            public string outputDirectory;

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    // Root events are matched on state.DummyId, not playerId, so state must be
                    // assigned before events drain. A repeated root or expiry overwrites the
                    // earlier time with the later one.
                    if (e is StatusAppliedEvent applied && applied.TargetId.Equals(state.DummyId) && applied.StatusId == "rooted")
                        rootedAt = Time.time;

                    if (e is StatusExpiredEvent expired && expired.TargetId.Equals(state.DummyId) && expired.StatusId == "rooted")
                        rootedEndAt = Time.time;

                    // nullGround is tracked twice: this flag marks the cast starting, while
                    // nullGroundAt below marks its ground effect spawning.
                    if (e is CastStartedEvent started && started.CasterId.Equals(playerId) && started.SkillId == "nullGround")
                        nullGroundStarted = true;

                    if (e is GroundEffectSpawnedEvent spawned && spawned.OwnerId.Equals(playerId))
                    {
                        if (spawned.SkillId == "nullGround")
                            nullGroundAt = Time.time;
                        if (spawned.SkillId == "barrier")
                            barrierAt = Time.time;
                        if (spawned.SkillId == "unearth")
                            unearthAt = Time.time;
                    }

                    // Decoherence and truesight are timed from cast completion rather than from a
                    // ground effect.
                    if (e is CastCompletedEvent completed && completed.CasterId.Equals(playerId))
                    {
                        if (completed.SkillId == "decoherence")
                            decoherenceAt = Time.time;
                        if (completed.SkillId == "truesight")
                            truesightAt = Time.time;
                    }
                }
            }

            /// <summary>
            /// Waits the same way as CaptureUnitBounds. Target and caster boxes are added
            /// independently, so one frame can add to either list, both or neither. The target box
            /// is skipped when the dummy transform is gone.
            /// </summary>
            internal IEnumerator Shot(string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                    yield return null;
                yield return new WaitForEndOfFrame();

                if (state.DummyTransform != null && owner.TryGetTransformScreenBox(state.DummyTransform, out int[] targetBox))
                    targetBoxes.Add(new KeyValuePair<string, int[]>(key, targetBox));
                if (owner.TryGetPlayerScreenBox(out int[] casterBox))
                    casterBoxes.Add(new KeyValuePair<string, int[]>(key, casterBox));

                Debug.Log(string.Format("VisualSmokeController: Arcanist combo {0} capture {1} at +{2:0.000}s.", combo, key, Time.time - startTime));
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }

            /// <summary>
            /// Stays true after the root expires; HasRootedEnded reports the expiry separately.
            /// </summary>
            internal bool IsDummyRooted()
            {
                return rootedAt >= 0f;
            }

            internal bool HasNullGroundLanded()
            {
                return nullGroundAt >= 0f;
            }

            internal bool HasRootedEnded()
            {
                return rootedEndAt >= 0f;
            }

            internal bool HasDecoherenceCompleted()
            {
                return decoherenceAt >= 0f;
            }

            internal bool HasBarrierLanded()
            {
                return barrierAt >= 0f;
            }

            internal bool HasTruesightLanded()
            {
                return truesightAt >= 0f;
            }

            internal bool HasUnearthLanded()
            {
                return unearthAt >= 0f;
            }
        }

        private sealed class KeyposePlayerScope
        {
            public EntityId playerId;
        }

        /// <summary>
        /// Logs every status applied to or expired from the player, with its duration or reason.
        /// freezeSeen latches once a freeze status is applied. playerScope must be set before
        /// events arrive.
        /// </summary>
        private sealed class KeyposeStatusScope
        {
            public string cls;
            public EntityId dummyId;
            public Cell dummyCell;
            public bool freezeSeen;
            public KeyposePlayerScope playerScope;

            internal void OnDummySpawned(EntityId id, Cell cell, Transform tr)
            {
                dummyId = id;
                dummyCell = cell;
            }

            internal void OnEventsCommitted(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is StatusAppliedEvent applied && applied.TargetId == playerScope.playerId)
                    {
                        if (applied.StatusId == "freeze")
                            freezeSeen = true;
                        Debug.Log(string.Format("VisualSmokeController: {0} {1} StatusApplied {2} {3}.", "-visualSmokeKeyposeInGame", cls, applied.StatusId, applied.DurationSeconds));
                    }

                    if (e is StatusExpiredEvent expired && expired.TargetId == playerScope.playerId)
                        Debug.Log(string.Format("VisualSmokeController: {0} {1} StatusExpired {2} {3}.", "-visualSmokeKeyposeInGame", cls, expired.StatusId, expired.Reason));
                }
            }
        }

        /// <summary>
        /// Reaches the player id through statusScope.playerScope, so the cast, status and player
        /// scopes all share one player id.
        /// </summary>
        private sealed class KeyposeCastScope
        {
            public bool started;
            public bool completed;
            public KeyposeStatusScope statusScope;

            internal void OnEventsCommitted(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is CastStartedEvent castStarted && castStarted.CasterId == statusScope.playerScope.playerId)
                        started = true;
                    if (e is CastCompletedEvent castCompleted && castCompleted.CasterId == statusScope.playerScope.playerId)
                        completed = true;
                    if (e is SkillRejectedEvent rejected)
                        Debug.Log(string.Format("VisualSmokeController: {0} rejected {1} {2}.", "-visualSmokeKeyposeInGame", rejected.SkillId, rejected.Reason));
                }
            }
        }

        /// <summary>
        /// Keeps only the spawned dummy's id; the cell and transform arguments are dropped.
        /// </summary>
        private sealed class DummySpawnScope
        {
            public EntityId dummyId;

            internal void OnDummySpawned(EntityId id, Cell cell, Transform tr)
            {
                dummyId = id;
            }
        }

        /// <summary>
        /// Times the Lane A Templar combo: interrupts of the enemy or the second ally, the enemy's
        /// decoherence completion and ground effects, and statuses and cover links on the templar.
        /// The At fields follow the same rule that negative means unseen. enemy, ally2 and templar
        /// must hold the right ids before events commit.
        /// </summary>
        private sealed class TemplarComboScope
        {
            public EntityId enemy;
            public float interruptEnemyAt;
            public EntityId ally2;
            public float interruptAllyAt;
            public float decoherenceAt;
            public EntityId templar;
            public float rootedAt;
            public float shieldWallAt;
            public float mirrorAt;
            public float berserkAt;
            public float coverAt;
            public float nullGroundAt;
            public float anchorAt;
            public string combo;
            public TemplarComboBoxes boxes;
            public VisualSmokeController owner;
            public string outputDirectory;

            internal void OnEventsCommitted(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    // Interrupts are matched on caster only, so any interrupted cast by these
                    // units counts, whatever the skill.
                    if (e is CastInterruptedEvent interrupted)
                    {
                        if (interrupted.CasterId.Equals(enemy))
                            interruptEnemyAt = Time.time;
                        if (interrupted.CasterId.Equals(ally2))
                            interruptAllyAt = Time.time;
                    }

                    if (e is CastCompletedEvent completed && completed.CasterId.Equals(enemy) && completed.SkillId == "decoherence")
                        decoherenceAt = Time.time;

                    if (e is StatusAppliedEvent applied)
                    {
                        if (applied.TargetId.Equals(templar) && applied.StatusId == "rooted")
                            rootedAt = Time.time;
                        if (applied.TargetId.Equals(templar) && applied.StatusId == "shieldWall")
                            shieldWallAt = Time.time;
                        if (applied.TargetId.Equals(templar) && applied.StatusId == "mirrorShield")
                            mirrorAt = Time.time;
                        if (applied.TargetId.Equals(templar) && applied.StatusId == "berserk")
                            berserkAt = Time.time;
                    }

                    // Any link owned by the templar sets coverAt; the link kind and target are not
                    // checked.
                    if (e is LinkAppliedEvent link && link.OwnerId.Equals(templar))
                        coverAt = Time.time;

                    if (e is GroundEffectSpawnedEvent spawned && spawned.OwnerId.Equals(enemy))
                    {
                        if (spawned.SkillId == "nullGround")
                            nullGroundAt = Time.time;
                        if (spawned.SkillId == "gravityAnchor")
                            anchorAt = Time.time;
                    }

                    // In combo b, every status expiring on the templar is logged with its id and
                    // time; other combos skip this.
                    if (combo == "b" && e is StatusExpiredEvent expired && expired.TargetId.Equals(templar))
                        Debug.Log(string.Format("VisualSmokeController: Lane A combo b: status gone on the Templar: {0} at {1:0.00}.", expired.StatusId, Time.time));

                    // Rejections are logged for every entity, not only the units watched above.
                    if (e is SkillRejectedEvent rejected)
                        Debug.Log(string.Format("VisualSmokeController: {0} rejected {1} {2}.", "-visualSmokeLaneAVfxCombo", rejected.SkillId, rejected.Reason));
                }
            }

            /// <summary>
            /// Waits like the other capture coroutines. Then, for each unit in boxes.Units, it
            /// appends a box under this key to that unit's own list, skipping units whose screen
            /// box cannot be found.
            /// </summary>
            internal IEnumerator CaptureAt(string key, float t0, float at)
            {
                while (Time.time - t0 < at)
                    yield return null;
                yield return new WaitForEndOfFrame();

                foreach (var (_, unitId, unitBoxes) in boxes.Units)
                {
                    if (owner.TryGetTemplarEntityScreenBox(unitId, out int[] box))
                        unitBoxes.Add(new KeyValuePair<string, int[]>(key, box));
                }

                Debug.Log(string.Format("VisualSmokeController: Lane A combo {0} capture {1} at +{2:0.000}s.", combo, key, Time.time - t0));
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }

            /// <summary>
            /// Reads the cell from the runner's state. An entity that is not found returns
            /// default(Cell), which callers receive as an ordinary cell value.
            /// </summary>
            internal Cell CellOf(EntityId id)
            {
                if (!owner.simulationRunner.State.TryGetEntity(id, out EntitySnapshot snapshot))
                    return default(Cell);
                return snapshot.CurrentCell;
            }

            /// <summary>
            /// Like every check below, this reports true once its recorded time is zero or more.
            /// </summary>
            internal bool EnemyInterrupted()
            {
                return interruptEnemyAt >= 0f;
            }

            internal bool AllyInterrupted()
            {
                return interruptAllyAt >= 0f;
            }

            internal bool ShieldWallApplied()
            {
                return shieldWallAt >= 0f;
            }

            internal bool MirrorApplied()
            {
                return mirrorAt >= 0f;
            }

            internal bool DecoherenceCompleted()
            {
                return decoherenceAt >= 0f;
            }

            internal bool CoverLinked()
            {
                return coverAt >= 0f;
            }

            internal bool NullGroundSpawned()
            {
                return nullGroundAt >= 0f;
            }

            internal bool BerserkApplied()
            {
                return berserkAt >= 0f;
            }

            internal bool AnchorSpawned()
            {
                return anchorAt >= 0f;
            }

            internal bool RootedApplied()
            {
                return rootedAt >= 0f;
            }
        }

        private sealed partial class LaneBComboScope
        {
            /// <summary>
            /// IsPlayer and IsPlayerSnapshot compare snapshot ids against playerId. The
            /// dictionaries below map skill names, integer keys or status names to recorded times.
            /// </summary>
            public EntityId playerId;
            public VisualSmokeController owner;
            public Dictionary<string, float> completedAt;
            public Dictionary<int, float> convergedAt;
            public Dictionary<int, float> spentAt;
            public Dictionary<string, float> statusAt;
            public string combo;
            public int windwallEffectId;
            public EntityId enemyAsceticId;
            public float teleAt;
            public EntityId measuredId;
            public List<KeyValuePair<string, int[]>> measuredBoxes;
            public EntityId otherId;
            public List<KeyValuePair<string, int[]>> otherBoxes;
            public string outputDirectory;

            internal bool IsPlayer(EntitySnapshot e)
            {
                return e.Id == playerId;
            }

            internal bool IsPlayerSnapshot(EntitySnapshot e)
            {
                return e.Id == playerId;
            }

            /// <summary>
            /// Submits a move, then checks each frame, for up to 14 seconds of summed deltaTime,
            /// whether the unit stands still on the target cell. It stops early on arrival;
            /// otherwise it ends once the time budget is spent, without failing the caller.
            /// </summary>
            internal IEnumerator PlaceAt(EntityId id, Cell cell)
            {
                owner.simulationRunner.SubmitCommand(new MoveCommand(id, cell));
                for (float waited = 0f; waited < 14f; waited += Time.deltaTime)
                {
                    if (owner.simulationRunner.TryGetEntitySnapshot(id, out EntitySnapshot snapshot) && !snapshot.IsMoving && snapshot.CurrentCell.Equals(cell))
                        break;
                    yield return null;
                    // This check runs after the yield with the new frame's deltaTime, the same
                    // amount the loop is about to add, so the warning fires on the final pass. For
                    // example, waited 13.98 and deltaTime 0.033 give 14.013, so the warning logs
                    // and the loop then exits.
                    if (waited + Time.deltaTime >= 14f)
                        Debug.LogWarning(string.Format("VisualSmokeController: {0} Place - unit {1} did not reach {2} within 14 s (shot framing may be off).", "-visualSmokeLaneBVfxCombo", id.Value, cell));
                }
            }
        }
    }
}
