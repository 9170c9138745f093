/*
 * Nested helper classes for a Unity smoke-test controller record simulation events and drive
 * scenario steps. Most of them take batches of IReadOnlyList<ISimEvent> through a
 * CollectEvents-style method. They keep flags, counts, cells and Time.time stamps that the caller
 * reads afterwards. Flags are only ever set to true here, so reusing an instance for a later
 * attempt needs an outside reset. Small predicates select entity snapshots by id or by an
 * EnemyDummy at a cell. AsceticFlashVfxState, ShotState and SpiritSmokeState also submit commands,
 * poll snapshots or save screenshots through the owning controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private sealed partial class ReflectSmokeState
        {
            /// <summary>
            /// Completion needs both conditions: the state must be settled and its phase counter
            /// must equal exactly 5. Being settled in an earlier phase returns false.
            /// </summary>
            internal bool IsFinished()
            {
                return IsSettled() && CurrentPhase() == 5;
            }

            /// <summary>
            /// Uses the same settled-and-phase-5 test as IsFinished, so callers may use either one.
            /// Editing only one of them makes the two predicates disagree.
            /// </summary>
            internal bool IsFinishedAgain()
            {
                return IsSettled() && CurrentPhase() == 5;
            }

            /// <summary>
            /// damageSeen is a count, and any value above zero means at least one damage occurrence
            /// was recorded.
            /// </summary>
            internal bool HasDamage()
            {
                return damageSeen > 0;
            }

            internal bool HasReflect()
            {
                return reflectSeen > 0;
            }
        }

        /// <summary>
        /// Each flag starts false and latches to true for the life of the instance. The flags are
        /// independent, so a rejection and a landed hit can both be recorded.
        /// </summary>
        private sealed class HitSmokeState
        {
            public Cell targetCell;
            public bool rejected;
            public bool castCompleted;
            public bool anyHitLanded;

            /// <summary>
            /// Both the kind and the exact cell must match. A dummy that has moved off targetCell,
            /// or a non-dummy standing on it, is not a match.
            /// </summary>
            internal bool IsEnemyAtTarget(EntitySnapshot e)
            {
                return e.Kind == EntityKind.EnemyDummy && e.CurrentCell == targetCell;
            }

            /// <summary>
            /// The three tests are separate ifs, not else-ifs, so every event is checked against
            /// all of them.
            /// </summary>
            internal void CollectEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    if (sim is HeldItemSwitchRejectedEvent)
                    {
                        rejected = true;
                    }
                    // Only casts by World.PlayerEntityId count. Casts finished by enemies leave
                    // castCompleted false.
                    if (sim is CastCompletedEvent completed && completed.CasterId == World.PlayerEntityId)
                    {
                        castCompleted = true;
                    }
                    // Any DamageDealtEvent sets the flag, whoever dealt it and whoever received
                    // it.
                    if (sim is DamageDealtEvent)
                    {
                        anyHitLanded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Tracks one fact: whether any DamageDealtEvent has been seen since the instance was
        /// created.
        /// </summary>
        private sealed class LandedSmokeState
        {
            public Cell targetCell;
            public bool landed;

            internal bool IsEnemyAtTarget(EntitySnapshot e)
            {
                return e.Kind == EntityKind.EnemyDummy && e.CurrentCell == targetCell;
            }

            internal void CollectEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    if (sim is DamageDealtEvent)
                    {
                        landed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the flash scenario. It moves and casts through owner.simulationRunner, stamps
        /// Time.time when matching events arrive, and captures screenshots with player and warlock
        /// screen boxes.
        /// </summary>
        private sealed class AsceticFlashVfxState
        {
            public EntityId playerId;
            public VisualSmokeController owner;
            public GameObject focusGo;
            /// <summary>
            /// Reference cell for the scenario. PlaceFocus and FlashAlong offset from it along X
            /// only, keeping centre.Y.
            /// </summary>
            public Cell centre;
            /// <summary>
            /// Time.time of the latest matching flash teleport. FlashAlong sets it to NaN before
            /// each cast so the wait only sees a new stamp.
            /// </summary>
            public float teleAt;
            public float convergedAt;
            /// <summary>
            /// Incremented once per SpentByFlash counter event for the player. Two flashes in one
            /// batch add 2.
            /// </summary>
            public int spentByFlash;
            public float awakenedAt;
            /// <summary>
            /// Pairs of shot key and player screen box, in capture order. This list and
            /// warlockBoxes must be non-null before CaptureShot runs, because Add is called on them
            /// directly.
            /// </summary>
            public List<KeyValuePair<string, int[]>> boxes;
            public EntityId enemyWarlock;
            public List<KeyValuePair<string, int[]>> warlockBoxes;
            public string outputDirectory;

            internal bool IsPlayer(EntitySnapshot e)
            {
                return e.Id == playerId;
            }

            internal bool IsPlayerAgain(EntitySnapshot e)
            {
                return e.Id == playerId;
            }

            /// <summary>
            /// Submits the move, then polls once per frame for up to 14 seconds. It ends early once
            /// the snapshot has stopped and sits on the target cell. On timeout it just ends, so
            /// the caller cannot tell arrival from giving up.
            /// </summary>
            internal IEnumerator MoveAndWait(EntityId id, Cell cell)
            {
                owner.simulationRunner.SubmitCommand(new MoveCommand(id, cell));
                // The budget adds up Time.deltaTime, so it is scaled game time. At 60 fps, 14
                // seconds is about 840 frames.
                for (float waited = 0f; waited < 14f; waited += Time.deltaTime)
                {
                    // The entity must both be at the cell and not moving. Passing through the cell
                    // mid-route does not end the wait.
                    if (owner.simulationRunner.TryGetEntitySnapshot(id, out var snapshot) && !snapshot.IsMoving && snapshot.CurrentCell.Equals(cell))
                    {
                        break;
                    }
                    yield return null;
                }
            }

            /// <summary>
            /// cellsAlong is rounded to whole cells with Mathf.RoundToInt. For example, 2.4 gives
            /// centre.X+2, 2.6 gives +3, and 2.5 gives +2 because halves round to even.
            /// </summary>
            internal void PlaceFocus(float cellsAlong)
            {
                focusGo.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(centre.X + Mathf.RoundToInt(cellsAlong * 1f), centre.Y), 0f);
            }

            /// <summary>
            /// The branches are else-ifs, so each event updates at most one piece of state.
            /// </summary>
            internal void CollectEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    // Only the player's teleports from the "flash" skill count. Teleports from
                    // other skills or entities leave teleAt unchanged.
                    if (sim is TeleportedEvent teleported && teleported.EntityId.Equals(playerId) && teleported.SkillId == "flash")
                    {
                        // Each matching teleport overwrites the stamp, so after several flashes it
                        // holds the last one.
                        teleAt = Time.time;
                        Debug.Log(string.Format("VisualSmokeController: {0} --shot=flash Teleported ({1},{2}) -> ({3},{4}).",
                            "-visualSmokeAsceticVfx", teleported.From.X, teleported.From.Y, teleported.To.X, teleported.To.Y));
                    }
                    else if (sim is CounterChangedEvent counter && counter.TargetId.Equals(playerId))
                    {
                        // Only counter changes for the player are considered, and reasons other
                        // than these three are ignored.
                        if (counter.Reason == SpiritChangeReason.Converged)
                        {
                            // Overwritten on every Converged event, so it holds the most recent
                            // convergence time.
                            convergedAt = Time.time;
                        }
                        else if (counter.Reason == SpiritChangeReason.SpentByFlash)
                        {
                            spentByFlash++;
                        }
                        else if (counter.Reason == SpiritChangeReason.SpentByAwakening)
                        {
                            awakenedAt = Time.time;
                        }
                    }
                    else if (sim is SkillRejectedEvent skillRejected)
                    {
                        // Rejections from any caster and for any skill are only logged; no field
                        // changes.
                        Debug.Log(string.Format("VisualSmokeController: {0} --shot=flash rejected {1} {2}.",
                            "-visualSmokeAsceticVfx", skillRejected.SkillId, skillRejected.Reason));
                    }
                }
            }

            /// <summary>
            /// Waits for the end of the frame so the rendered image is complete before screen boxes
            /// are read and the PNG is written. A box is added only when its lookup succeeds, so
            /// boxes and warlockBoxes can hold fewer entries than shots saved.
            /// </summary>
            internal IEnumerator CaptureShot(string key)
            {
                yield return new WaitForEndOfFrame();
                if (owner.TryGetPlayerScreenBox(out var playerBox))
                {
                    boxes.Add(new KeyValuePair<string, int[]>(key, playerBox));
                }
                if (owner.CantorTryGetScreenBox(enemyWarlock, playerId, out var warlockBox, false))
                {
                    warlockBoxes.Add(new KeyValuePair<string, int[]>(key, warlockBox));
                }
                // The file name is the key plus ".png" inside outputDirectory. The same key twice
                // targets the same path.
                SaveShot(System.IO.Path.Combine(outputDirectory, key + ".png"));
            }

            internal float SkillWaitSeconds(string skillId)
            {
                // The delay comes from the skill definition in milliseconds, or 3000 when Skills
                // is null or lacks the id. It is turned into seconds and 0.3 s of margin is added.
                // For example, 1200 ms gives 1.5, and a missing skill gives 3.3.
                return (owner.simulationRunner.Skills != null && owner.simulationRunner.Skills.TryGetValue(skillId, out var definition)
                    ? (float)definition.SkillDelayMs
                    : 3000f) / 1000f + 0.3f;
            }

            /// <summary>
            /// Casts flash at the cell `along` steps from centre on X, then waits on the teleAt
            /// stamp through WaitForStamp, labelled "flash to +along", with 4f as its last
            /// argument.
            /// </summary>
            internal IEnumerator FlashAlong(int along)
            {
                // This reset has to come before SubmitCommand. Otherwise the stamp from an earlier
                // flash would satisfy the wait at once.
                teleAt = float.NaN;
                owner.simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, "flash", new Cell(centre.X + along, centre.Y)));
                yield return WaitForStamp(() => teleAt, string.Format("flash to +{0}", along), 4f);
            }

            /// <summary>
            /// Returns the stored stamp as it is. Until a Converged event arrives it is whatever
            /// the field was set to, 0 by default.
            /// </summary>
            internal float ConvergedTime()
            {
                return convergedAt;
            }

            internal float ConvergedTimeAgain()
            {
                return convergedAt;
            }

            internal float AwakenedTime()
            {
                return awakenedAt;
            }
        }

        /// <summary>
        /// Per-attempt record of the player's cast completion and a freeze on the dummy. dummyId
        /// must be set before events are fed, or no freeze can match.
        /// </summary>
        private sealed class FreezeSmokeState
        {
            public Cell targetCell;
            public bool castCompletedThisAttempt;
            public EntityId dummyId;
            public bool frozeThisAttempt;
            /// <summary>
            /// Taken from the matching StatusAppliedEvent. A later freeze on the same dummy
            /// overwrites it.
            /// </summary>
            public double frozeDurationSeconds;

            internal bool IsTargetDummy(EntitySnapshot e)
            {
                return e.Kind == EntityKind.EnemyDummy && e.CurrentCell == targetCell;
            }

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    if (sim is CastCompletedEvent completed && completed.CasterId == World.PlayerEntityId)
                    {
                        castCompletedThisAttempt = true;
                    }
                    // The status must be "freeze" and must target dummyId. Freezes on other
                    // entities, or other statuses on the dummy, are ignored.
                    if (sim is StatusAppliedEvent status && status.StatusId == "freeze" && status.TargetId == dummyId)
                    {
                        frozeThisAttempt = true;
                        frozeDurationSeconds = status.DurationSeconds;
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as FreezeSmokeState, for the "stun" status on dummyId.
        /// </summary>
        private sealed class StunSmokeState
        {
            public Cell targetCell;
            public bool castCompletedThisAttempt;
            public EntityId dummyId;
            public bool stunLanded;
            public double stunDurationSeconds;

            internal bool IsEnemyAtTarget(EntitySnapshot e)
            {
                return e.Kind == EntityKind.EnemyDummy && e.CurrentCell == targetCell;
            }

            internal void CollectEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    if (sim is CastCompletedEvent completed && completed.CasterId == World.PlayerEntityId)
                    {
                        castCompletedThisAttempt = true;
                    }
                    // stunDurationSeconds keeps the duration of the last matching stun seen.
                    if (sim is StatusAppliedEvent status && status.StatusId == "stun" && status.TargetId == dummyId)
                    {
                        stunLanded = true;
                        stunDurationSeconds = status.DurationSeconds;
                    }
                }
            }
        }

        /// <summary>
        /// Records whether any MeteorShadowEvent appeared, from any source and at any cell.
        /// </summary>
        private sealed class ShadowSmokeState
        {
            public bool shadowSeenThisAttempt;

            internal void CollectEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    if (sim is MeteorShadowEvent)
                    {
                        shadowSeenThisAttempt = true;
                    }
                }
            }
        }

        /// <summary>
        /// Fixes on the first meteor shadow, moves focusGo there, then records the first impact at
        /// that same cell. focusGo must be assigned before the first shadow arrives.
        /// </summary>
        private sealed class StarfallImpactState
        {
            public Cell? firstShadowCell;
            public GameObject focusGo;
            public bool impactSeen;
            public float impactTime;
            public Cell targetCell;

            internal void CollectEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    // Only the first shadow is used. Once firstShadowCell has a value, later
                    // shadows fall through to the impact test and fail its type check.
                    if (sim is MeteorShadowEvent shadow && !firstShadowCell.HasValue)
                    {
                        firstShadowCell = shadow.Cell;
                        focusGo.transform.position = GridWorldMapping.CellCenterToWorld(shadow.Cell, 0f);
                    }
                    else if (sim is MeteorImpactEvent impact && !impactSeen && firstShadowCell.HasValue && impact.Cell.Equals(firstShadowCell.Value))
                    {
                        // Impacts at other cells, or before any shadow, are ignored. impactSeen
                        // keeps the time of the first matching impact.
                        impactSeen = true;
                        impactTime = Time.time;
                        // Logs the impact cell next to the dummy's target cell so the two can be
                        // compared.
                        Debug.Log(string.Format("VisualSmokeController: -visualSmokeStarfallImpact first real impact at Cell ({0},{1}); Dummy target Cell ({2},{3}).",
                            impact.Cell.X, impact.Cell.Y, targetCell.X, targetCell.Y));
                    }
                }
            }
        }

        /// <summary>
        /// Like StarfallImpactState, but also stamps the shadow time. It uses impactTime &lt; 0 as
        /// the not-yet-seen marker, so the caller must start impactTime below zero; with the
        /// default 0 no impact is recorded.
        /// </summary>
        private sealed class StarfallFallState
        {
            public Cell? firstShadowCell;
            public float shadowTime;
            public GameObject focusGo;
            public Cell targetCell;
            public float impactTime;

            internal void CollectEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    if (sim is MeteorShadowEvent shadow && !firstShadowCell.HasValue)
                    {
                        firstShadowCell = shadow.Cell;
                        // Stamped together with the first shadow, so impactTime minus shadowTime
                        // gives the fall time as observed in frames.
                        shadowTime = Time.time;
                        focusGo.transform.position = GridWorldMapping.CellCenterToWorld(shadow.Cell, 0f);
                        Debug.Log(string.Format("VisualSmokeController: -visualSmokeStarfallFall first real shadow at Cell ({0},{1}); Dummy target Cell ({2},{3}).",
                            shadow.Cell.X, shadow.Cell.Y, targetCell.X, targetCell.Y));
                    }
                    else if (sim is MeteorImpactEvent impact && impactTime < 0f && firstShadowCell.HasValue && impact.Cell.Equals(firstShadowCell.Value))
                    {
                        impactTime = Time.time;
                    }
                }
            }
        }

        /// <summary>
        /// Start and completion are each stamped once. The start comes from the first
        /// GroundCastTargetCellEvent of any skill; completion needs a "starfall" cast that did not
        /// fizzle.
        /// </summary>
        private sealed class StarfallCastState
        {
            public bool castStarted;
            public float startedAt;
            public bool completed;
            public float completedAt;

            internal void CollectEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    if (sim is GroundCastTargetCellEvent && !castStarted)
                    {
                        castStarted = true;
                        startedAt = Time.time;
                    }
                    else if (sim is CastCompletedEvent complete && complete.SkillId == "starfall" && !complete.Fizzled && !completed)
                    {
                        // Fizzled completions are skipped, and the first successful one fixes
                        // completedAt.
                        completed = true;
                        completedAt = Time.time;
                    }
                }
            }
        }

        /// <summary>
        /// Snapshot predicate that matches only the entity whose id equals player.
        /// </summary>
        private sealed class PlayerFilter
        {
            public EntityId player;

            internal bool IsPlayer(EntitySnapshot e)
            {
                return e.Id == player;
            }
        }

        /// <summary>
        /// Stamps three "iceField" milestones, once each: the first ground-cast target event of any
        /// skill, the spawn, and the expiry.
        /// </summary>
        private sealed class IceFieldState
        {
            public bool castStarted;
            public float startedAt;
            public bool spawned;
            public float spawnedAt;
            public float duration;
            public bool expired;
            public float expiredAt;

            internal void CollectEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    if (sim is GroundCastTargetCellEvent && !castStarted)
                    {
                        castStarted = true;
                        startedAt = Time.time;
                    }
                    else if (sim is GroundEffectSpawnedEvent spawnedEvent && spawnedEvent.SkillId == "iceField" && !spawned)
                    {
                        spawned = true;
                        spawnedAt = Time.time;
                        // The duration comes from the spawn event and is narrowed from double to
                        // float.
                        duration = (float)spawnedEvent.DurationSeconds;
                    }
                    else if (sim is GroundEffectExpiredEvent expiredEvent && expiredEvent.SkillId == "iceField" && !expired)
                    {
                        expired = true;
                        expiredAt = Time.time;
                    }
                }
            }
        }

        /// <summary>
        /// Fed by two separate handlers, one for ground-effect and status events and one for
        /// cast-start events. Each sets its own per-attempt flags.
        /// </summary>
        private sealed class MudsnareState
        {
            public bool spawnedThisAttempt;
            public bool slowAppliedThisAttempt;
            public bool castStartedThisAttempt;

            internal void OnGroundEffectEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    if (sim is GroundEffectSpawnedEvent spawned && spawned.SkillId == "mudsnare")
                    {
                        spawnedThisAttempt = true;
                    }
                    // The slow only counts when "slowMove" is applied to the player.
                    if (sim is StatusAppliedEvent status && status.StatusId == "slowMove" && status.TargetId == World.PlayerEntityId)
                    {
                        slowAppliedThisAttempt = true;
                    }
                }
            }

            internal void OnCastStartEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    // Because of short-circuit evaluation, LogMudsnareCast runs only for mudsnare
                    // CastStartedEvents. Its result decides whether that event sets the flag.
                    if (sim is CastStartedEvent started && started.SkillId == "mudsnare" && LogMudsnareCast(started))
                    {
                        castStartedThisAttempt = true;
                    }
                    else if (sim is GroundCastTargetCellEvent target && target.SkillId == "mudsnare")
                    {
                        castStartedThisAttempt = true;
                    }
                }
            }
        }

        /// <summary>
        /// Per-attempt flags. blizzardSpawnedThisAttempt is set by an "iceField" spawn, and
        /// erasedThisAttempt by an area erase whose source skill is "unweave".
        /// </summary>
        private sealed class UnweaveState
        {
            public bool blizzardSpawnedThisAttempt;
            public bool erasedThisAttempt;

            internal void CollectEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    if (sim is GroundEffectSpawnedEvent spawned && spawned.SkillId == "iceField")
                    {
                        blizzardSpawnedThisAttempt = true;
                    }
                    if (sim is GroundAreaErasedEvent erased && erased.SourceSkillId == "unweave")
                    {
                        erasedThisAttempt = true;
                    }
                }
            }
        }

        /// <summary>
        /// Records whether an "unearth" ground effect spawned during the attempt.
        /// </summary>
        private sealed class UnearthState
        {
            public bool spawnedThisAttempt;

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    if (sim is GroundEffectSpawnedEvent spawned && spawned.SkillId == "unearth")
                    {
                        spawnedThisAttempt = true;
                    }
                }
            }
        }

        /// <summary>
        /// Has two collectors: hit events (barrier spawn, blocked hit, damage on the dummy) and
        /// skill rejections. Blocked and landed can both become true in one attempt.
        /// </summary>
        private sealed class BarrierState
        {
            public Cell dummyCell;
            public bool spawnedThisAttempt;
            public EntityId dummyId;
            public bool blockedThisAttempt;
            public bool landedThisAttempt;
            public bool overlapRejected;

            internal bool IsEnemyAtDummyCell(EntitySnapshot e)
            {
                return e.Kind == EntityKind.EnemyDummy && e.CurrentCell == dummyCell;
            }

            internal void CollectHitEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    if (sim is GroundEffectSpawnedEvent spawned && spawned.SkillId == "barrier")
                    {
                        spawnedThisAttempt = true;
                    }
                    // Blocked hits and damage count only when they target dummyId, so dummyId must
                    // be set first.
                    if (sim is GroundEffectBlockedHitEvent blocked && blocked.TargetId == dummyId)
                    {
                        blockedThisAttempt = true;
                    }
                    if (sim is DamageDealtEvent damage && damage.TargetId == dummyId)
                    {
                        landedThisAttempt = true;
                    }
                }
            }

            internal void CollectRejectEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    // Only the player's rejections with reason OverlapsBarrier count.
                    if (sim is SkillRejectedEvent rejected && rejected.CasterId == World.PlayerEntityId && rejected.Reason == SkillRejectReason.OverlapsBarrier)
                    {
                        overlapRejected = true;
                    }
                }
            }
        }

        /// <summary>
        /// Holds the player id and output folder for plain screenshot captures, with no screen
        /// boxes.
        /// </summary>
        private sealed class ShotState
        {
            public EntityId playerId;
            public string outputDirectory;

            internal bool IsPlayer(EntitySnapshot e)
            {
                return e.Id == playerId;
            }

            internal bool IsPlayerAgain(EntitySnapshot e)
            {
                return e.Id == playerId;
            }

            /// <summary>
            /// Waits for end of frame so the saved image shows the completed render, then writes
            /// outputDirectory/key.png.
            /// </summary>
            internal IEnumerator CaptureShot(string key)
            {
                yield return new WaitForEndOfFrame();
                SaveShot(System.IO.Path.Combine(outputDirectory, key + ".png"));
            }
        }

        /// <summary>
        /// Keeps the first GroundEffectSpawnedEvent of any skill. Once it is set, later batches
        /// return immediately and are not scanned.
        /// </summary>
        private sealed class GroundEffectCapture
        {
            public GroundEffectSpawnedEvent? spawned;

            internal void CollectEvents(IReadOnlyList<ISimEvent> events)
            {
                if (spawned.HasValue)
                {
                    return;
                }
                foreach (var sim in events)
                {
                    if (sim is GroundEffectSpawnedEvent spawnedEvent)
                    {
                        spawned = spawnedEvent;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Same first-spawn capture as GroundEffectCapture, as a separate instance so a second
        /// spawn can be held on its own.
        /// </summary>
        private sealed class GroundEffectCaptureSecond
        {
            public GroundEffectSpawnedEvent? spawned;

            internal void CollectEvents(IReadOnlyList<ISimEvent> events)
            {
                if (spawned.HasValue)
                {
                    return;
                }
                foreach (var sim in events)
                {
                    if (sim is GroundEffectSpawnedEvent spawnedEvent)
                    {
                        spawned = spawnedEvent;
                        return;
                    }
                }
            }
        }

        private sealed partial class SpiritSmokeState
        {
            public EntityId playerId;
            public VisualSmokeController owner;
            /// <summary>
            /// Time.time stamps for the scenario steps, filled in by whatever handles this state's
            /// events.
            /// </summary>
            public float convergedAt;
            public float spentAt;
            public float appliedAt;
            /// <summary>
            /// Pairs of shot key and screen box, in capture order.
            /// </summary>
            public List<KeyValuePair<string, int[]>> boxes;
            public string outputDirectory;

            internal bool IsPlayer(EntitySnapshot e)
            {
                return e.Id == playerId;
            }

            internal bool IsPlayerAgain(EntitySnapshot e)
            {
                return e.Id == playerId;
            }

            /// <summary>
            /// Same routine as AsceticFlashVfxState.MoveAndWait: submit the move, poll each frame
            /// for up to 14 scaled seconds, and stop early once the entity is at rest on the cell.
            /// </summary>
            internal IEnumerator MoveAndWait(EntityId id, Cell cell)
            {
                owner.simulationRunner.SubmitCommand(new MoveCommand(id, cell));
                for (float waited = 0f; waited < 14f; waited += Time.deltaTime)
                {
                    if (owner.simulationRunner.TryGetEntitySnapshot(id, out var snapshot) && !snapshot.IsMoving && snapshot.CurrentCell.Equals(cell))
                    {
                        break;
                    }
                    yield return null;
                }
            }
        }
    }
}
