/*
 * Per-scenario state objects for the controller's visual smoke runs, each pairing a simulation
 * event handler with coroutines that drive and measure one scenario. Coroutines submit commands
 * through owner.simulationRunner and poll entity snapshots. The event handlers stamp Time.time
 * into fields or dictionaries when matching casts, statuses, ground effects or strikes arrive. The
 * capture coroutines wait for an offset from a start time, then for the end of the frame. They
 * then record screen boxes through owner.CantorTryGetScreenBox and save a PNG named after the shot
 * key into outputDirectory.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private sealed partial class SongVfxScope
        {
            /// <summary>
            /// Submits the move, then checks once per frame until the snapshot shows the entity
            /// stopped on the target cell. If no snapshot exists yet, that counts as not arrived.
            /// After 12 s of accumulated Time.deltaTime the loop just ends, so the caller resumes
            /// whether or not the entity got there.
            /// </summary>
            internal IEnumerator WalkTo(EntityId id, Cell cell)
            {
                owner.simulationRunner.SubmitCommand(new MoveCommand(id, cell));
                // The timeout sums scaled frame deltas, so a slower Time.timeScale stretches it in
                // real time; at 60 fps the cap is about 720 frames.
                for (float waited = 0f; waited < 12f; waited += Time.deltaTime)
                {
                    if (owner.simulationRunner.TryGetEntitySnapshot(id, out var snapshot)
                        && !snapshot.IsMoving && snapshot.CurrentCell.Equals(cell))
                        break;

                    yield return null;
                }
            }

            /// <summary>
            /// Only non-fizzled completions of this scope's song by the player stamp completedAt,
            /// and a later one overwrites an earlier one. erasedAt is stamped for any
            /// GroundAreaErasedEvent, whatever its source.
            /// </summary>
            internal void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var evt in events)
                {
                    if (evt is CastCompletedEvent completed && completed.SkillId == songId
                        && completed.CasterId.Equals(playerId) && !completed.Fizzled)
                    {
                        completedAt = Time.time;
                    }

                    if (evt is GroundAreaErasedEvent)
                        erasedAt = Time.time;

                    // Every rejection in the batch is logged, not only the player's or this
                    // song's.
                    if (evt is SkillRejectedEvent rejected)
                        UnityEngine.Debug.Log($"VisualSmokeController: {flag} rejected {rejected.SkillId} {rejected.Reason}.");
                }
            }

            /// <summary>
            /// Resumes on the first frame where Time.time has reached startTime + at; for startTime
            /// 10 and at 0.5 that is the first frame at or after 10.5 s. Each box list grows only
            /// when its lookup succeeds, so singer, front and side lists can end up with different
            /// lengths for the same keys.
            /// </summary>
            internal IEnumerator CaptureShot(string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                    yield return null;

                // Waiting for the end of the frame lets rendering finish before the boxes are read
                // and the screenshot is taken.
                yield return new WaitForEndOfFrame();
                int[] box;
                if (owner.CantorTryGetScreenBox(playerId, playerId, out box, false))
                    singerBoxes.Add(new KeyValuePair<string, int[]>(key, box));
                if (owner.CantorTryGetScreenBox(frontId, playerId, out box, false))
                    frontBoxes.Add(new KeyValuePair<string, int[]>(key, box));
                if (owner.CantorTryGetScreenBox(sideId, playerId, out box, false))
                    sideBoxes.Add(new KeyValuePair<string, int[]>(key, box));

                UnityEngine.Debug.Log(
                    $"VisualSmokeController: {flag} capture {key} at +{Time.time - startTime:0.000}s.");
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }

            /// <summary>
            /// Returns false both when the player has no snapshot and when a different song, or
            /// none, is being performed.
            /// </summary>
            internal bool IsPerforming()
            {
                return owner.simulationRunner.TryGetEntitySnapshot(playerId, out var snapshot)
                    && snapshot.PerformingSongId == songId;
            }

            /// <summary>
            /// Only builds the command; the caller decides when to submit it.
            /// </summary>
            internal ICommand CastSong()
            {
                return new CastSelfSkillCommand(playerId, songId);
            }
        }

        /// <summary>
        /// Same drive, measure and capture pattern as the song scope, fixed to the "requiem" skill,
        /// with screen boxes taken only for the enemy.
        /// </summary>
        private sealed class RequiemVfxScope
        {
            public EntityId playerId;
            public VisualSmokeController owner;
            /// <summary>
            /// Overwritten by each non-fizzled "requiem" completion cast by the player.
            /// </summary>
            public float completedAt;
            public EntityId enemyId;
            /// <summary>
            /// Stamped only while negative, so it must start below zero to be armed; after the
            /// first "requiemLinger" on the enemy it is frozen.
            /// </summary>
            public float appliedAt;
            public List<KeyValuePair<string, int[]>> enemyBoxes;
            public string outputDirectory;

            /// <summary>
            /// IsCastAnchor and IsWalkAnchor apply the same test, so either can serve as a filter for
            /// the player's snapshot.
            /// </summary>
            internal bool IsCastAnchor(EntitySnapshot e)
            {
                return e.Id == playerId;
            }

            internal bool IsWalkAnchor(EntitySnapshot e)
            {
                return e.Id == playerId;
            }

            /// <summary>
            /// Identical polling walk to the song scope's, but with a 14 s cap before it gives up
            /// silently.
            /// </summary>
            internal IEnumerator MoveEntityTo(EntityId id, Cell cell)
            {
                owner.simulationRunner.SubmitCommand(new MoveCommand(id, cell));
                for (float waited = 0f; waited < 14f; waited += Time.deltaTime)
                {
                    if (owner.simulationRunner.TryGetEntitySnapshot(id, out var snapshot)
                        && !snapshot.IsMoving && snapshot.CurrentCell.Equals(cell))
                        break;

                    yield return null;
                }
            }

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (var evt in events)
                {
                    if (evt is CastCompletedEvent completed && completed.SkillId == "requiem"
                        && completed.CasterId.Equals(playerId) && !completed.Fizzled)
                    {
                        completedAt = Time.time;
                    }

                    // The appliedAt < 0f test keeps the first application time, so reapplying the
                    // linger status later does not move the measurement.
                    if (evt is StatusAppliedEvent applied && applied.StatusId == "requiemLinger"
                        && applied.TargetId.Equals(enemyId) && appliedAt < 0f)
                    {
                        appliedAt = Time.time;
                    }

                    if (evt is SkillRejectedEvent rejected)
                    {
                        UnityEngine.Debug.Log(
                            $"VisualSmokeController: -visualSmokeRequiemVfx rejected {rejected.SkillId} {rejected.Reason}.");
                    }
                }
            }

            /// <summary>
            /// Waits like the song capture, but records only the enemy's box, measured relative to
            /// the player, before saving the frame.
            /// </summary>
            internal IEnumerator CaptureAt(
                string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                    yield return null;

                yield return new WaitForEndOfFrame();
                int[] box;
                if (owner.CantorTryGetScreenBox(enemyId, playerId, out box, false))
                    enemyBoxes.Add(new KeyValuePair<string, int[]>(key, box));

                UnityEngine.Debug.Log(
                    $"VisualSmokeController: -visualSmokeRequiemVfx capture {key} at +{Time.time - startTime:0.000}s.");
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }

            /// <summary>
            /// False when the player snapshot is missing.
            /// </summary>
            internal bool IsPerforming()
            {
                return owner.simulationRunner.TryGetEntitySnapshot(playerId, out var snapshot)
                    && snapshot.PerformingSongId == "requiem";
            }

            /// <summary>
            /// Casting the same self skill is the only command built here; submission is left to
            /// the caller.
            /// </summary>
            internal ICommand BuildRequiemToggleCommand()
            {
                return new CastSelfSkillCommand(playerId, "requiem");
            }
        }

        /// <summary>
        /// Holds only the output folder, for delayed screenshots that need no box measurement.
        /// </summary>
        private sealed class DelayedShotScope
        {
            public string outputDirectory;

            /// <summary>
            /// Timing is relative to startTime on scaled Time.time; the PNG is written after the
            /// frame finishes rendering.
            /// </summary>
            internal IEnumerator CaptureCfShotDelayed(string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                    yield return null;

                yield return new WaitForEndOfFrame();
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }

        /// <summary>
        /// Drives multi-step combos. Before each step it removes the relevant key from completedAt
        /// or spawnedAt, and then waits for the event handler to write that key back, so a stale
        /// entry from an earlier step cannot end the wait early.
        /// </summary>
        private sealed class CantorVfxComboScope
        {
            public EntityId playerId;
            public VisualSmokeController owner;
            /// <summary>
            /// Keyed by skill id; holds the time of the latest non-fizzled completion by any
            /// caster.
            /// </summary>
            public Dictionary<string, float> completedAt;
            /// <summary>
            /// Keyed by the spawning skill id of a ground effect.
            /// </summary>
            public Dictionary<string, float> spawnedAt;
            public EntityId measuredId;
            /// <summary>
            /// Keyed by status id, and filled only for statuses landing on measuredId.
            /// </summary>
            public Dictionary<string, float> statusAt;
            public string combo;
            public List<KeyValuePair<string, int[]>> measuredBoxes;
            public List<KeyValuePair<string, int[]>> casterBoxes;
            public string outputDirectory;

            internal bool IsPlayer(EntitySnapshot e)
            {
                return e.Id == playerId;
            }

            internal bool IsPlayerEntity(EntitySnapshot e)
            {
                return e.Id == playerId;
            }

            internal IEnumerator WalkTo(EntityId id, Cell cell)
            {
                owner.simulationRunner.SubmitCommand(new MoveCommand(id, cell));
                for (float waited = 0f; waited < 14f; waited += Time.deltaTime)
                {
                    if (owner.simulationRunner.TryGetEntitySnapshot(id, out var snapshot)
                        && !snapshot.IsMoving && snapshot.CurrentCell.Equals(cell))
                        break;

                    yield return null;
                }
            }

            /// <summary>
            /// A completed cast is handled by the first branch and skipped past with continue.
            /// Every other event goes through exactly one of the remaining branches, so at most one
            /// dictionary is written per event.
            /// </summary>
            internal void OnCantorVfxComboEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var evt in events)
                {
                    if (evt is CastCompletedEvent completed && !completed.Fizzled)
                    {
                        // Fizzled completions are left out, so a fizzle never satisfies a wait on
                        // that skill.
                        completedAt[completed.SkillId] = Time.time;
                        continue;
                    }

                    if (evt is GroundEffectSpawnedEvent spawned)
                    {
                        spawnedAt[spawned.SkillId] = Time.time;
                    }
                    else if (evt is StatusAppliedEvent applied && applied.TargetId.Equals(measuredId))
                    {
                        statusAt[applied.StatusId] = Time.time;
                    }
                    else if (evt is SkillRejectedEvent rejected)
                    {
                        UnityEngine.Debug.Log($"VisualSmokeController: -visualSmokeCantorVfxCombo combo {combo} rejected {rejected.SkillId} {rejected.Reason}.");
                    }
                }
            }

            /// <summary>
            /// Records the measured entity's box and the caster's own box, both relative to the
            /// player, then saves the shot.
            /// </summary>
            internal IEnumerator CaptureCantorVfxComboShot(string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                    yield return null;

                yield return new WaitForEndOfFrame();
                int[] box;
                if (owner.CantorTryGetScreenBox(measuredId, playerId, out box, false))
                    measuredBoxes.Add(new KeyValuePair<string, int[]>(key, box));
                if (owner.CantorTryGetScreenBox(playerId, playerId, out box, false))
                    casterBoxes.Add(new KeyValuePair<string, int[]>(key, box));

                UnityEngine.Debug.Log(
                    $"VisualSmokeController: -visualSmokeCantorVfxCombo combo {combo} capture {key} at +{Time.time - startTime:0.000}s.");
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }

            /// <summary>
            /// Polls every frame until the key appears or the scaled time spent reaches the
            /// timeout. A miss is only logged as a warning, so the combo carries on with its next
            /// step.
            /// </summary>
            internal IEnumerator WaitForCompletion(Dictionary<string, float> map, string key, float timeout)
            {
                for (float waited = 0f; !map.ContainsKey(key) && waited < timeout; waited += Time.deltaTime)
                    yield return null;

                if (!map.ContainsKey(key))
                {
                    UnityEngine.Debug.LogWarning(
                        $"VisualSmokeController: -visualSmokeCantorVfxCombo combo {combo}: '{key}' never happened within {timeout} s.");
                }
            }

            /// <summary>
            /// Clears any old completion first, then aims the skill at the target's current cell
            /// through the same resolver used for clicks. If the target has no snapshot, the step
            /// ends without a log; if resolution yields no command, it warns and ends.
            /// </summary>
            internal IEnumerator CantorVfxComboQuick(string skillId, EntityId target)
            {
                completedAt.Remove(skillId);
                if (!owner.simulationRunner.TryGetEntitySnapshot(target, out var snapshot))
                    yield break;

                var command = ClickCommandResolver.ResolveSkillCast(owner.simulationRunner.State, playerId,
                    skillId, snapshot.CurrentCell, owner.simulationRunner.Skills);
                if (command == null)
                {
                    UnityEngine.Debug.LogWarning(
                        $"VisualSmokeController: -visualSmokeCantorVfxCombo combo {combo}: could not resolve {skillId} on entity {target.Value}.");
                    yield break;
                }

                owner.simulationRunner.SubmitCommand(command);
                // Completion is only observed through the event handler, so the cap is 10 s of
                // scaled time.
                yield return WaitForCompletion(completedAt, skillId, 10f);
            }

            /// <summary>
            /// Success here means a ground effect from this skill spawned, not that the cast
            /// completed, so the wait is on spawnedAt.
            /// </summary>
            internal IEnumerator CantorVfxComboGround(EntityId caster, string skillId, Cell at)
            {
                spawnedAt.Remove(skillId);
                owner.simulationRunner.SubmitCommand(
                    new CastSkillAtCellCommand(caster, skillId, at));
                yield return WaitForCompletion(spawnedAt, skillId, 10f);
            }

            /// <summary>
            /// Waits out a skill's delay plus 0.3 s in real time. With no skill table or an unknown
            /// id it falls back to 3000 ms, giving 3.3 s; a SkillDelayMs of 1200 gives 1.5 s.
            /// </summary>
            internal IEnumerator CantorVfxComboLatch(string skillId)
            {
                float latchMs = 3000f;
                if (owner.simulationRunner.Skills != null && owner.simulationRunner.Skills.TryGetValue(skillId, out var def))
                    latchMs = (float)def.SkillDelayMs;
                // WaitForSecondsRealtime ignores Time.timeScale, unlike the scaled waits elsewhere
                // in this scope.
                yield return new WaitForSecondsRealtime(latchMs / 1000f + 0.3f);
            }

            /// <summary>
            /// Switches the held item to "mic" and allows one real-time second for the switch
            /// before casting the song. It then waits up to 8 s for the completion.
            /// </summary>
            internal IEnumerator CantorVfxComboSong(string songId)
            {
                owner.simulationRunner.SubmitCommand(new SwitchHeldItemCommand(playerId, "mic"));
                yield return new WaitForSecondsRealtime(1f);
                // The completion entry is cleared after the switch wait, so only a completion
                // arriving after this point counts.
                completedAt.Remove(songId);
                owner.simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, songId));
                yield return WaitForCompletion(completedAt, songId, 8f);
            }
        }

        /// <summary>
        /// Records whether each cinder stage was seen. plantSeen keeps the time of the first
        /// "cinderLoomPlant" ground effect and must start negative to be armed.
        /// </summary>
        private sealed class CinderObserverScope
        {
            public float plantSeen;
            public bool telegraphSeen;
            public bool impactSeen;
            public bool fizzleSeen;

            /// <summary>
            /// The branches are exclusive, and the boolean flags only ever go from false to true.
            /// </summary>
            internal void OnCfObserved(IReadOnlyList<ISimEvent> events)
            {
                foreach (var evt in events)
                {
                    if (evt is GroundEffectSpawnedEvent spawned
                        && spawned.SkillId == "cinderLoomPlant" && plantSeen < 0f)
                    {
                        plantSeen = Time.time;
                    }
                    else if (evt is CinderStrikeTelegraphEvent)
                    {
                        telegraphSeen = true;
                    }
                    else if (evt is CinderStrikeImpactEvent)
                    {
                        impactSeen = true;
                    }
                    else if (evt is CinderSeedFizzleEvent)
                    {
                        fizzleSeen = true;
                    }
                }
            }
        }

        /// <summary>
        /// Counts ground effect spawns and strike telegraphs across repeated casts, and casts
        /// relative to a fixed origin cell.
        /// </summary>
        private sealed class CinderRepeatScope
        {
            public EntityId dummyId;
            public Cell dummyCell;
            public int spawned;
            public int telegraphs;
            public VisualSmokeController owner;
            public Cell origin;

            /// <summary>
            /// Remembers the spawned dummy's id and cell for later casts and checks.
            /// </summary>
            internal void OnRfxSpawned(EntityId id, Cell cell, Transform tr)
            {
                dummyId = id;
                dummyCell = cell;
            }

            /// <summary>
            /// Counts every ground effect spawn and every telegraph in the batch, whichever skill
            /// or caster produced them.
            /// </summary>
            internal void OnRfxEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var evt in events)
                {
                    if (evt is GroundEffectSpawnedEvent)
                        spawned++;
                    else if (evt is CinderStrikeTelegraphEvent)
                        telegraphs++;
                }
            }

            /// <summary>
            /// Offsets are added to origin; an origin of (5, 5) with dx 2 and dy -1 targets cell
            /// (7, 4).
            /// </summary>
            internal void CastRfx(EntityId who, string skill, int dx, int dy)
            {
                owner.simulationRunner.SubmitCommand(new CastSkillAtCellCommand(
                    who, skill, new Cell(origin.X + dx, origin.Y + dy)));
            }
        }

        /// <summary>
        /// Latches whether the player's cast has started and completed, so wait-until predicates
        /// can poll the flags.
        /// </summary>
        private sealed class CastHoldScope
        {
            public EntityId playerId;
            public bool started;
            public bool completed;

            internal void ObserveRfxHold(IReadOnlyList<ISimEvent> events)
            {
                foreach (var evt in events)
                {
                    // Start and completion latch on any event for this caster regardless of skill,
                    // and a fizzled completion also sets completed.
                    if (evt is CastStartedEvent startedEvent && startedEvent.CasterId == playerId)
                        started = true;

                    if (evt is CastCompletedEvent completedEvent && completedEvent.CasterId == playerId)
                        completed = true;

                    if (evt is SkillRejectedEvent rejected)
                        UnityEngine.Debug.Log($"VisualSmokeController: CFSHOT rejected {rejected.SkillId} {rejected.Reason}.");
                }
            }

            /// <summary>
            /// These predicates only read the latches; nothing here resets them between runs.
            /// </summary>
            internal bool RfxHoldStartedPredicate() { return started; }
            internal bool RfxHoldCompletedPredicate() { return completed; }
        }

        private sealed class ClassSwitchScope
        {
            public string cls;
            public VisualSmokeController owner;

            /// <summary>
            /// True once the owner's warlock rig reports cls as its active class id.
            /// </summary>
            internal bool IsActiveClass()
            {
                return owner.warlockRig.ActiveClassId == cls;
            }
        }

        /// <summary>
        /// Remembers the spawned dummy and hands its transform to the owner through the linked
        /// class scope.
        /// </summary>
        private sealed class ClassFramesScope
        {
            public EntityId dummyId;
            public Cell dummyCell;
            public ClassSwitchScope classScope;

            internal void OnDummySpawned(EntityId id, Cell cell, Transform tr)
            {
                dummyId = id;
                dummyCell = cell;
                // The owner is reached through classScope, so classScope and its owner must be set
                // before the spawn callback fires.
                classScope.owner.classFramesHide = tr;
            }
        }

        private sealed partial class CantorComboMeasureScope
        {
            /// <summary>
            /// Measurement state for a combo run: timestamp maps keyed by skill or status id or by
            /// integer keys, the set of active statuses, and box lists filled for the measured and
            /// other entities.
            /// </summary>
            public EntityId playerId;
            public Dictionary<string, float> completedAt;
            public Dictionary<int, float> interruptedAt;
            public string combo;
            public Dictionary<int, float> convergedAt;
            public Dictionary<int, float> spentAt;
            public HashSet<string> activeStatus;
            public Dictionary<string, float> statusAt;
            public float teleAt;
            public Dictionary<string, float> hitAt;
            public VisualSmokeController owner;
            public EntityId measuredId;
            public List<KeyValuePair<string, int[]>> measuredBoxes;
            public EntityId otherId;
            public List<KeyValuePair<string, int[]>> otherBoxes;
            public string outputDirectory;

            /// <summary>
            /// Matches snapshots by id, for use as a filter that picks out the player's snapshot.
            /// </summary>
            internal bool IsPlayer(EntitySnapshot e)
            {
                return e.Id == playerId;
            }
        }
    }
}
