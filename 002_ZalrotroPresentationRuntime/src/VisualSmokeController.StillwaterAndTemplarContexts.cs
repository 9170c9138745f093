/*
 * These helpers drive visual smoke-test captures by listening to simulation event batches,
 * submitting commands to the owner's simulation runner, and saving screenshots at timed offsets.
 * Events are recorded either as Time.time stamps in dictionaries or as boolean flags.
 * LaneBComboScope's cast coroutines remove a completion key, submit a command, then poll once per
 * frame until OnEvents stores that key again or a timeout passes. Capture coroutines wait until a
 * given number of game seconds after a start time, then wait for end of frame before reading
 * screen boxes and writing a PNG. The Stillwater and Templar contexts apply the same
 * record-then-poll pattern to their own events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private sealed partial class LaneBComboScope
        {
            /// <summary>
            /// Each recognised event overwrites any earlier stamp under the same key, so the maps
            /// always hold the latest time. Completions are keyed as caster id, colon, skill id
            /// (caster 7 casting windwall gives "7:windwall"); the cast coroutines wait on
            /// SkillKey, so they end early only when that key matches this string.
            /// </summary>
            internal void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    // Fizzled casts are not stored, so a wait on a fizzled cast runs until its
                    // timeout.
                    if (simEvent is CastCompletedEvent completed && !completed.Fizzled)
                    {
                        completedAt[completed.CasterId.Value + ":" + completed.SkillId] = Time.time;
                    }
                    else if (simEvent is CounterChangedEvent counter)
                    {
                        // Only Converged and SpentByAwakening counter changes are kept, keyed by
                        // target id alone; counter changes with any other reason are ignored.
                        if (counter.Reason == SpiritChangeReason.Converged)
                        {
                            convergedAt[counter.TargetId.Value] = Time.time;
                        }
                        else if (counter.Reason == SpiritChangeReason.SpentByAwakening)
                        {
                            spentAt[counter.TargetId.Value] = Time.time;
                        }
                    }
                    else if (simEvent is StatusAppliedEvent status)
                    {
                        // The key is target id, colon, status id, so the same status on two
                        // targets gets separate stamps.
                        statusAt[status.TargetId.Value + ":" + status.StatusId] = Time.time;
                        Debug.Log(string.Format("VisualSmokeController: {0} combo {1} status {2} on {3}.",
                            "-visualSmokeLaneBVfxCombo", combo, status.StatusId, status.TargetId.Value));
                    }
                    else if (simEvent is GroundEffectSpawnedEvent spawned && spawned.SkillId == "windwall")
                    {
                        // Only the most recent windwall ground effect id is kept.
                        windwallEffectId = spawned.GroundEffectId;
                    }
                    else if (simEvent is TeleportedEvent teleported && teleported.EntityId.Equals(enemyAsceticId))
                    {
                        // Teleports by any entity other than enemyAsceticId are ignored.
                        teleAt = Time.time;
                    }
                    else if (simEvent is SkillRejectedEvent rejected)
                    {
                        // Rejections and damage are only logged, not stored, so no wait can depend
                        // on them.
                        Debug.Log(string.Format("VisualSmokeController: {0} combo {1} rejected {2} {3}.",
                            "-visualSmokeLaneBVfxCombo", combo, rejected.SkillId, rejected.Reason));
                    }
                    else if (simEvent is DamageDealtEvent damage)
                    {
                        Debug.Log(string.Format("VisualSmokeController: {0} combo {1} damage {2} {3}->{4} ({5}).",
                            "-visualSmokeLaneBVfxCombo", combo, damage.Amount, damage.AttackerId.Value, damage.TargetId.Value, damage.Source));
                    }
                }
            }

            /// <summary>
            /// Polls once per frame until at seconds of game time have passed since startTime; with
            /// startTime 10 and at 0.5, it continues on the first frame where Time.time is at least
            /// 10.5.
            /// </summary>
            internal IEnumerator CaptureAt(string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                {
                    yield return null;
                }

                // Waiting for end of frame lets the frame finish rendering before the boxes are
                // read and the shot is saved.
                yield return new WaitForEndOfFrame();
                // A box is added only when it is found, so measuredBoxes and otherBoxes can end up
                // with different keys and lengths.
                if (owner.CantorTryGetScreenBox(measuredId, playerId, out int[] measuredBox, true))
                {
                    measuredBoxes.Add(new KeyValuePair<string, int[]>(key, measuredBox));
                }

                if (owner.CantorTryGetScreenBox(otherId, playerId, out int[] otherBox, true))
                {
                    otherBoxes.Add(new KeyValuePair<string, int[]>(key, otherBox));
                }

                Debug.Log(string.Format("VisualSmokeController: {0} combo {1} capture {2} at +{3:0.000}s.",
                    "-visualSmokeLaneBVfxCombo", combo, key, Time.time - startTime));
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }

            internal float CompletedAtOrNow(string key)
            {
                // Falls back to the current time when no completion was recorded, so a missing
                // event still gives callers a usable start time.
                return completedAt.TryGetValue(key, out float at) ? at : Time.time;
            }

            /// <summary>
            /// Time.deltaTime is added after each frame, so the timeout counts scaled game time.
            /// The loop stops as soon as the key appears or waited reaches timeout.
            /// </summary>
            internal IEnumerator WaitFor<T>(Dictionary<T, float> map, T key, float timeout)
            {
                for (float waited = 0f; !map.ContainsKey(key) && waited < timeout; waited += Time.deltaTime)
                {
                    yield return null;
                }

                // A timeout only logs a warning; the coroutine still ends normally, so the calling
                // sequence carries on.
                if (!map.ContainsKey(key))
                {
                    Debug.LogWarning(string.Format("VisualSmokeController: {0} combo {1}: '{2}' never happened within {3} s.",
                        "-visualSmokeLaneBVfxCombo", combo, key, timeout));
                }
            }

            internal float SkillDelaySeconds(string skillId)
            {
                // A SkillDelayMs of 1200 gives 1.2 + 0.3 = 1.5 s. When Skills is null or the skill
                // is unknown, 3000 ms is used, giving 3.3 s.
                float delayMs = owner.simulationRunner.Skills != null &&
                                owner.simulationRunner.Skills.TryGetValue(skillId, out SkillDefinition skill)
                    ? (float)skill.SkillDelayMs
                    : 3000f;
                return delayMs / 1000f + 0.3f;
            }

            internal IEnumerator CastAtEntity(EntityId caster, string skillId, EntityId target)
            {
                // Clearing the old stamp first stops an earlier cast of the same skill from ending
                // the wait at once.
                completedAt.Remove(SkillKey(caster, skillId));
                // If the target has no snapshot, nothing is submitted and the coroutine ends
                // without logging.
                if (!owner.simulationRunner.TryGetEntitySnapshot(target, out EntitySnapshot targetSnapshot))
                {
                    yield break;
                }

                // The cast aims at the cell the target occupies when the command is resolved;
                // later movement is not followed.
                ICommand command = ClickCommandResolver.ResolveSkillCast(
                    owner.simulationRunner.State, caster, skillId, targetSnapshot.CurrentCell, owner.simulationRunner.Skills, null);
                if (command == null)
                {
                    Debug.LogWarning(string.Format("VisualSmokeController: {0} combo {1}: could not resolve {2} on entity {3}.",
                        "-visualSmokeLaneBVfxCombo", combo, skillId, target.Value));
                    yield break;
                }

                // The wait covers only the cast's completion event, up to 10 s of game time.
                owner.simulationRunner.SubmitCommand(command);
                yield return WaitFor(completedAt, SkillKey(caster, skillId), 10f);
            }

            internal IEnumerator CastSelf(EntityId id, string skillId)
            {
                completedAt.Remove(SkillKey(id, skillId));
                owner.simulationRunner.SubmitCommand(new CastSelfSkillCommand(id, skillId));
                yield return WaitFor(completedAt, SkillKey(id, skillId), 10f);
            }

            internal IEnumerator CastAtCell(EntityId caster, string skillId, Cell at)
            {
                // The command is built directly, with no resolver step and no null check, unlike
                // CastAtEntity.
                completedAt.Remove(SkillKey(caster, skillId));
                owner.simulationRunner.SubmitCommand(new CastSkillAtCellCommand(caster, skillId, at));
                yield return WaitFor(completedAt, SkillKey(caster, skillId), 10f);
            }

            internal IEnumerator Sing(EntityId singer, string songId)
            {
                // The one-second real-time pause comes between the switch to the mic and the song
                // cast.
                owner.simulationRunner.SubmitCommand(new SwitchHeldItemCommand(singer, "mic"));
                yield return new WaitForSecondsRealtime(1f);
                yield return CastSelf(singer, songId);
            }

            /// <summary>
            /// The caller passes the map to wait on, keyed by entity id, such as convergedAt or
            /// spentAt. After the event arrives, a further real-time pause of the skill's delay
            /// plus 0.3 s follows.
            /// </summary>
            internal IEnumerator CastSelfAndWait(EntityId id, string skillId, Dictionary<int, float> map)
            {
                map.Remove(id.Value);
                owner.simulationRunner.SubmitCommand(new CastSelfSkillCommand(id, skillId));
                yield return WaitFor(map, id.Value, 10f);
                yield return new WaitForSecondsRealtime(SkillDelaySeconds(skillId));
            }
        }

        private sealed class ArcanistComboContext
        {
            public string outputDirectory;

            /// <summary>
            /// Uses the same timing as CaptureAt but reads no screen boxes and logs under a fixed
            /// Arcanist label.
            /// </summary>
            internal IEnumerator Shot(string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                {
                    yield return null;
                }

                yield return new WaitForEndOfFrame();
                Debug.Log(string.Format("VisualSmokeController: Arcanist combo b capture {0} at +{1:0.000}s.", key, Time.time - startTime));
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }

        private sealed class HomeCellContext
        {
            public Cell home;

            internal void OnDummySpawned(EntityId id, Cell cell, Transform transform)
            {
                // Home is four cells lower in X on the dummy's row; a dummy at (10, 5) gives (6,
                // 5).
                home = new Cell(cell.X - 4, cell.Y);
            }
        }

        private sealed class StillwaterContext
        {
            public EntityId dummyId;
            public Cell dummyCell;
            public string outputDirectory;
            public bool marker;
            public bool pool;
            public bool erupt;
            public bool committed;
            public bool telegraph;
            public bool impact;
            public string gifDir;
            public int frame;
            public VisualSmokeController owner;
            public string lastPool;

            /// <summary>
            /// Stores the id and cell of the most recently spawned dummy.
            /// </summary>
            internal void OnDummySpawned(EntityId id, Cell cell, Transform transform)
            {
                dummyId = id;
                dummyCell = cell;
            }

            internal string ShotPath(string name)
            {
                // A name of "pool" gives stillwater_pool.png inside outputDirectory.
                return Path.Combine(outputDirectory, "stillwater_" + name + ".png");
            }

            /// <summary>
            /// Flags are only ever set here, never cleared, so once an event is seen its flag stays
            /// true for the life of the context. Marker and pool count only stillwater events,
            /// while erupt and the steam vent flags accept those event types from any source.
            /// </summary>
            internal void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is GroundCastTargetCellEvent targetCell && targetCell.SkillId == "stillwater")
                    {
                        marker = true;
                    }
                    else if (simEvent is GroundEffectSpawnedEvent spawned && spawned.SkillId == "stillwater")
                    {
                        pool = true;
                    }
                    else if (simEvent is StillwaterEruptEvent)
                    {
                        erupt = true;
                    }
                    else if (simEvent is SteamVentCommittedEvent)
                    {
                        committed = true;
                    }
                    else if (simEvent is SteamVentTelegraphEvent)
                    {
                        telegraph = true;
                    }
                    else if (simEvent is SteamVentImpactEvent)
                    {
                        impact = true;
                    }
                }
            }

            internal bool MarkerSeen()
            {
                return marker;
            }

            internal bool PoolSeen()
            {
                return pool;
            }

            internal IEnumerator GifFrame(Action<string> got = null)
            {
                // frame is read before it is incremented, so the first call writes f_000.png, the
                // next f_001.png, and so on.
                string path = Path.Combine(gifDir, "f_" + (frame++).ToString("000") + ".png");
                yield return owner.CinderShot(path);
                // The callback receives the path only after the shot and a further 0.25 s of real
                // time.
                yield return new WaitForSecondsRealtime(0.25f);
                got?.Invoke(path);
            }

            internal void RememberPool(string path)
            {
                // Holds the last path passed in, such as a frame path handed back by GifFrame's
                // callback.
                lastPool = path;
            }

            internal bool EruptSeen()
            {
                return erupt;
            }

            internal bool TelegraphSeen()
            {
                return telegraph;
            }

            internal bool ImpactSeen()
            {
                return impact;
            }
        }

        private sealed class ShotContext
        {
            public string shot;

            internal void RememberShot(string path)
            {
                // Holds the last path passed in, such as a frame path handed back by GifFrame's
                // callback.
                shot = path;
            }
        }

        private sealed class TemplarActivationContext
        {
            public Cell dummyCell;
            public EntityId playerId;
            public Dictionary<string, float> appliedAt;
            public VisualSmokeController owner;
            public string outputDirectory;
            public List<KeyValuePair<string, int[]>> boxes;

            internal void OnDummySpawned(EntityId id, Cell cell, Transform transform)
            {
                dummyCell = cell;
            }

            internal void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    // Only statuses applied to playerId are stamped, keyed by status id; the
                    // rejection check below is a separate if, so it runs for every event.
                    if (simEvent is StatusAppliedEvent status && status.TargetId.Equals(playerId))
                    {
                        appliedAt[status.StatusId] = Time.time;
                    }

                    if (simEvent is SkillRejectedEvent rejected)
                    {
                        Debug.Log(string.Format("VisualSmokeController: {0} rejected {1} {2}.",
                            "-visualSmokeTemplarActivationVfx", rejected.SkillId, rejected.Reason));
                    }
                }
            }

            /// <summary>
            /// The status is cast on the player and polled for up to 3 s of game time. Screenshots
            /// are then taken at the beat's peak, optionally copied under visKey, and taken again
            /// 0.2 s later. Finally the status is set to zero, with real-time pauses on both sides.
            /// </summary>
            internal IEnumerator CaptureBeat(TemplarBeat beat, string key, string visKey, bool afterShot)
            {
                string statusId = TemplarActivationPhases.StatusIdFor(beat);
                float peakSeconds = TemplarActivationPhases.PeakSeconds(beat);
                // Removing the old stamp keeps a previous application of this status from
                // satisfying the wait.
                appliedAt.Remove(statusId);
                owner.simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, statusId));
                for (float waited = 0f; !appliedAt.ContainsKey(statusId) && waited < 3f; waited += Time.deltaTime)
                {
                    yield return null;
                }

                if (!appliedAt.TryGetValue(statusId, out float applied))
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarActivationVfx " + statusId +
                                     " never applied its status (see the rejected line above).");
                    // Leaving here also skips the SetStatusCommand at the end, so no status
                    // removal is sent for this beat.
                    yield break;
                }

                yield return owner.VfxShot(outputDirectory, key, applied, peakSeconds, boxes, true, false, null, null);
                string shotPath = Path.Combine(outputDirectory, key + ".png");
                if (visKey != null && File.Exists(shotPath))
                {
                    // The copy is made only when a key shot file exists, and it overwrites any
                    // existing visKey file.
                    File.Copy(shotPath, Path.Combine(outputDirectory, visKey + ".png"), true);
                }

                if (beat == TemplarBeat.ShieldWall)
                {
                    // The shield wall beat gets one extra shot, 0.45 s after the status was
                    // applied.
                    yield return owner.VfxShot(outputDirectory, "shieldwall-crown", applied, 0.45f, boxes, true, false, null, null);
                }

                yield return owner.VfxShot(outputDirectory, key + "-0.2", applied, peakSeconds + 0.2f, boxes, true, false, null, null);
                if (afterShot)
                {
                    yield return owner.VfxShot(outputDirectory, "after-2.3", applied, 2.3f, boxes, true, false, null, null);
                    // When no BuffAuraVisualsController is found, -1 is logged in place of the
                    // beat count.
                    BuffAuraVisualsController buffs = FindAnyObjectByType<BuffAuraVisualsController>();
                    Debug.Log(string.Format("VisualSmokeController: {0} beats still alive 2.3 s after {1}: {2} (want 0).",
                        "-visualSmokeTemplarActivationVfx", statusId, buffs != null ? buffs.DebugTemplarBeatCount : -1));
                }

                yield return new WaitForSecondsRealtime(1.2f);
                // Setting the status value to zero takes the status off before the next beat is
                // captured.
                owner.simulationRunner.SubmitCommand(new SetStatusCommand(playerId, statusId, 0d));
                yield return new WaitForSecondsRealtime(1f);
            }
        }

        private sealed partial class TemplarLinkContext
        {
            public EntityId templar;
            public Dictionary<string, float> appliedAt;
            public Dictionary<string, float> expiredAt;
            public EntityId ally;
            public bool linkSeen;
            public VisualSmokeController owner;
            public string outputDirectory;
            /// <summary>
            /// Templar and ally screen boxes go to separate lists, so each entity's captures can be
            /// checked apart.
            /// </summary>
            public List<KeyValuePair<string, int[]>> templarBoxes;
            public List<KeyValuePair<string, int[]>> allyBoxes;
            public BuffAuraVisualsController buffs;
        }
    }
}
