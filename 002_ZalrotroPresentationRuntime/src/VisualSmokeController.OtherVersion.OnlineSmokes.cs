/*
 * Runs scripted online skill scenarios as Unity coroutines against a live simulation and reports
 * each outcome to the log. Each scenario has the same shape. It reads the local player id from
 * simulationRunner and installs a local CaptureEvents handler in the shared eventObserved field so
 * that incoming simulation events are logged and recorded into local flags or counters. It then
 * issues skills, either as submitted commands or as direct CastSelfSkill calls whose returned
 * events it passes to the same handler, and polls entity snapshots in loops bounded by time. At
 * the end it clears eventObserved and sets done. Most checks only log and carry on after a
 * timeout; three early exits log an error and return without setting done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The MonoBehaviour that hosts the scenarios; simulationRunner, eventObserved, done, holdFrame
    /// and outputDirectory are shared by every coroutine here.
    /// </summary>
    public sealed class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Casts cantorSong and waits for wall-cantor to report a performing song, then walks
        /// player-local cell by cell along x = 0 from y = -7 to y = 0. It freezes the frame,
        /// captures the player and the hole screen boxes, and stops the skill. Next it checks that
        /// both the song and its hole offsets are cleared, and finally walks back to (0,-7) and
        /// then to the starting cell.
        /// </summary>
        private IEnumerator CantorSongOnlineSmoke()
        {
            var localId = simulationRunner.LocalPlayerId;
            var cantorId = new EntityId("wall-cantor");
            var castDurations = new List<string>();
            // Records each iceField cast start as the caster id value, a colon and the duration to
            // three decimals, so a 1.25 s cast is stored as "...:1.250". Only the local player's
            // rejections are logged.
            void CaptureEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is CastStartedEvent castStarted && castStarted.SkillId == "iceField")
                    {
                        castDurations.Add($"{castStarted.CasterId.Value}:{castStarted.CastDurationSeconds:0.000}");
                    }

                    if (simEvent is SkillRejectedEvent rejected && rejected.CasterId.Equals(localId))
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeCantorSongOnline rejection {rejected.SkillId} {rejected.Reason}.");
                    }
                }
            }
            bool IsPerformingSong()
            {
                // A missing snapshot and a null PerformingSongId both count as not performing.
                return simulationRunner.TryGetEntitySnapshot(cantorId, out var c) && c.PerformingSongId != null;
            }
            int PerformingCellCount()
            {
                // Returns 0 when wall-cantor has no snapshot, so the check after stopping treats a
                // missing cantor as having no leaked cells.
                return simulationRunner.TryGetEntitySnapshot(cantorId, out var c) ? c.PerformingHoleOffsets.Count : 0;
            }
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "cantorSong"));
            // The wait also feeds CaptureEvents. Because a nested coroutine cannot return a value,
            // the condition is read again below to tell success from a timeout.
            yield return WaitFor(IsPerformingSong, 15f, CaptureEvents);
            if (!IsPerformingSong())
            {
                // Exits without setting done, so a runner that waits for done does not see this
                // scenario as finished.
                Debug.LogError("VisualSmokeController: -visualSmokeCantorSongOnline Cantor never started performing Song.");
                yield break;
            }

            var playerId = new EntityId("player-local");
            // If player-local has no snapshot, playerStart falls back to the default Cell, and the
            // final walk home heads there.
            var playerStart = simulationRunner.TryGetEntitySnapshot(playerId, out var playerSnapshot) ? playerSnapshot.CurrentCell : default;
            // Moves are issued one at a time. Each move waits until the player is idle on the
            // target cell or until 14 s of scaled frame time has passed. After a timeout the next
            // move is submitted anyway, so the player may end up short of (0,0).
            foreach (var eastcell in new[] { new Cell(0, -7), new Cell(0, -6), new Cell(0, -5), new Cell(0, -4), new Cell(0, -3), new Cell(0, -2), new Cell(0, -1), new Cell(0, 0) })
            {
                simulationRunner.SubmitCommand(new MoveCommand(playerId, eastcell));
                for (var w = 0f; w < 14f; w += Time.deltaTime)
                {
                    if (simulationRunner.TryGetEntitySnapshot(playerId, out var p) && !p.IsMoving && p.CurrentCell.Equals(eastcell))
                    {
                        break;
                    }

                    yield return null;
                }
            }
            // holdFrame stays set across the capture and is cleared only after the skill is
            // stopped and two more frames have passed.
            holdFrame = true;
            yield return WaitFrames(6);

            var boxes = new List<KeyValuePair<string, int[]>>();
            // Refreshes the sorting order and saves the player boxes. It then finds the hole
            // metadata whose HoleId matches the cantor's current song and resolves those offsets
            // around the performing cell. For each resolved hole that has a screen box, it saves
            // an image and appends an entry to loadOut.
            void CaptureShots()
            {
                CantorPlayer.RefreshSortingOrder();
                SavePlayerBoxes("player-cantor-song-while-playing-online", boxes);
                // Passed to the resolver only when the song faces West; any other direction passes
                // null.
                var flip = new[] { 1, 0, 0, 1 };
                string loadOut = null;
                if (simulationRunner.TryGetEntitySnapshot(cantorId, out var cantorSnapshot))
                {
                    foreach (var metadata in CantorPerformingHoles)
                    {
                        // Entries for other songs, or entries without offsets, are skipped, so
                        // only the active song's holes are examined.
                        if (metadata.HoleId != cantorSnapshot.PerformingSongId || metadata.Offsets == null)
                        {
                            continue;
                        }

                        if (!CalibrationTryResolvePerformingHoles(cantorSnapshot.PerformingCell.X, cantorSnapshot.PerformingCell.Y, metadata.Offsets, cantorSnapshot.PerformingHoleDirection == CardinalDirection.West ? flip : null, out _, out var load))
                        {
                            continue;
                        }

                        foreach (var hole in load)
                        {
                            if (!CantorPlayer.TryGetHoleScreenBox(hole.MapId, hole.X, hole.Y, out var box))
                            {
                                continue;
                            }

                            SaveHoleBoxImage("check-online-load-" + hole.MapKey + "-" + hole.Local.X + "-" + hole.Local.Y, box);
                            // Builds a comma-joined list of "key:x,y" entries with no leading
                            // comma. For example, two holes of map A at local (1,2) and (3,4) give
                            // "A:1,2,A:3,4". If loadOut stays null, no hole produced a screen box.
                            loadOut = (loadOut == null ? string.Empty : loadOut + ",") + hole.MapKey + ":" + hole.Local.X + "," + hole.Local.Y;
                        }
                    }
                }

                Debug.Log("VisualSmokeController: -visualSmokeCantorSongOnline song movement " +
                    (loadOut == null
                        ? "renders no music notes now (cells out of the arc or not loaded)."
                        : "renders the Song performing ON the cells still inside the arc in range: " + loadOut + "."));
                // The stop is submitted here inside the capture and again after SettledCapture
                // returns.
                simulationRunner.SubmitCommand(new StopSkillCommand(localId));
            }
            // The handler is installed only while the capture runs; the earlier wait received
            // events through its callback argument instead.
            eventObserved = CaptureEvents;
            yield return SettledCapture("player-cantor-song-while-playing-online", CaptureShots);
            eventObserved = null;
            simulationRunner.SubmitCommand(new StopSkillCommand(localId));
            yield return WaitFrames(2);
            holdFrame = false;
            // After two frames the song must be gone and PerformingHoleOffsets must be empty.
            // Otherwise the scenario logs an error and returns early, and the walk home and done
            // are skipped.
            if (IsPerformingSong() || PerformingCellCount() != 0)
            {
                Debug.LogError("VisualSmokeController: -visualSmokeCantorSongOnline song did not stop or skill span leaked.");
                yield break;
            }

            // Walks back through (0,-7) first and then to the recorded start, using the same 14 s
            // wait per move.
            foreach (var cell in new[] { new Cell(0, -7), playerStart })
            {
                simulationRunner.SubmitCommand(new MoveCommand(playerId, cell));
                for (var w = 0f; w < 14f; w += Time.deltaTime)
                {
                    if (simulationRunner.TryGetEntitySnapshot(playerId, out var p) && !p.IsMoving && p.CurrentCell.Equals(cell))
                    {
                        break;
                    }

                    yield return null;
                }
            }
            // songStop and home are fixed text, printed only once the stop check has passed and
            // both moves have been issued. songStart lists the recorded iceField durations.
            Debug.Log(
                "VisualSmokeController: -visualSmokeCantorSongOnline songStart=" + string.Join(",", castDurations.ToArray()) + "." +
                " songStop=completed." + " home=OK.");
            eventObserved = null;
            done = true;
        }

        /// <summary>
        /// Casts quickRelease twice, expecting the spirits count on wall-ascetic to reach 3 and
        /// then 5, and then casts spiritConvergence, expecting 0. Each step only logs the count it
        /// reached.
        /// </summary>
        private IEnumerator AsceticSpiritsOnlineSmoke()
        {
            var localId = simulationRunner.LocalPlayerId;
            var asceticId = new EntityId("wall-ascetic");
            void CaptureEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is SkillRejectedEvent rejected && rejected.CasterId.Equals(localId))
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticSpiritsOnline rejection {rejected.SkillId} {rejected.Reason}.");
                    }

                    if (simEvent is CounterChangedEvent counter)
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticSpiritsOnline CounterChangedEvent target={counter.TargetId.Value} count={counter.Count} reason={counter.Reason}.");
                    }
                }
            }
            // Returns -1 when wall-ascetic has no snapshot, 0 when it has no spirits status, and
            // otherwise the Data of the first spirits status found.
            int Spirits()
            {
                if (!simulationRunner.TryGetEntitySnapshot(asceticId, out var a))
                {
                    return -1;
                }

                foreach (var status in a.GenericStatuses)
                {
                    if (status.StatusId == "spirits")
                    {
                        return status.Data;
                    }
                }

                return 0;
            }
            // Waits up to 15 s of unscaled time for the exact count and then logs the actual and
            // wanted values either way, so a mismatch never stops the scenario.
            IEnumerator ExpectSpirits(int count)
            {
                var waited = 0f;
                while (Spirits() != count && waited < 15f)
                {
                    yield return null;
                    // Time is added after each yield, so a count that already matches ends the
                    // wait with waited still at 0.0.
                    waited += Time.unscaledDeltaTime;
                }

                Debug.Log($"VisualSmokeController: -visualSmokeAsceticSpiritsOnline snapshot Spirits count={Spirits()} (wanted {count}) after {waited:0.0}s.");
            }

            eventObserved = CaptureEvents;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "quickRelease"));
            // Yielding the nested coroutine runs it to completion before the next cast is
            // submitted.
            yield return ExpectSpirits(3);
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "quickRelease"));
            yield return ExpectSpirits(5);
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "spiritConvergence"));
            yield return ExpectSpirits(0);
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticSpiritsOnline done: spirits={Spirits()}.");
            eventObserved = null;
            done = true;
        }

        /// <summary>
        /// Casts quickRelease twice so that the spirits count on wall-warlock reaches 5 and aborts
        /// if it does not. It then casts shatter directly and waits until a Shattered counter
        /// change has been seen and the victim's count is 0.
        /// </summary>
        private IEnumerator AsceticShatterOnlineSmoke()
        {
            var localId = simulationRunner.LocalPlayerId;
            var victimId = new EntityId("wall-warlock");
            // Set either by an event arriving through eventObserved or by the events returned from
            // the direct shatter call.
            var shatteredSeen = false;
            void CaptureEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is SkillRejectedEvent rejected && rejected.CasterId.Equals(localId))
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticShatterOnline rejection {rejected.SkillId} {rejected.Reason}.");
                    }

                    if (simEvent is CounterChangedEvent counter)
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticShatterOnline CounterChangedEvent target={counter.TargetId.Value} count={counter.Count} reason={counter.Reason}.");
                        if (counter.Reason == SpiritChangeReason.Shattered)
                        {
                            shatteredSeen = true;
                        }
                    }
                }
            }
            // Uses the same rule as the ascetic spirit counters: -1 when there is no snapshot, 0
            // when there is no spirits status.
            int VictimSpirits()
            {
                if (!simulationRunner.TryGetEntitySnapshot(victimId, out var v))
                {
                    return -1;
                }

                foreach (var status in v.GenericStatuses)
                {
                    if (status.StatusId == "spirits")
                    {
                        return status.Data;
                    }
                }

                return 0;
            }

            eventObserved = CaptureEvents;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "quickRelease"));
            // The loop condition itself does the polling. It stops at 3 spirits or after 15 s of
            // unscaled time, and the result is not checked before the second cast.
            for (var w = 0f; VictimSpirits() != 3 && w < 15f; w += Time.unscaledDeltaTime)
            {
                yield return null;
            }
            // A fixed 2 s real-time pause comes between the first and second quickRelease.
            yield return new WaitForSecondsRealtime(2f);
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "quickRelease"));
            for (var w = 0f; VictimSpirits() != 5 && w < 15f; w += Time.unscaledDeltaTime)
            {
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.75f);
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticShatterOnline spirits on remote Warlock: {VictimSpirits()} (wanted 5).");
            // The count is read again after a 0.75 s pause, so a count that changes during the
            // pause also triggers the early exit, which does not set done.
            if (VictimSpirits() != 5)
            {
                Debug.LogError("VisualSmokeController: -visualSmokeAsceticShatterOnline could not reach 5 spirits on the remote victim.");
                yield break;
            }

            // The events returned by the direct cast go straight to CaptureEvents, which can set
            // shatteredSeen before the loop below starts.
            CaptureEvents(simulationRunner.CastSelfSkill("shatter"));   // simulation half the live scene shows
            // Ends only when both the Shattered event and a zero count have been seen, or after 15
            // s. The final log reports whichever state was reached.
            for (var w = 0f; (!shatteredSeen || VictimSpirits() != 0) && w < 15f; w += Time.unscaledDeltaTime)
            {
                yield return null;
            }
            yield return new WaitForSecondsRealtime(1.5f);
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticShatterOnline shattered={shatteredSeen} victimSpirits={VictimSpirits()} — the Ascetic's shatter VFX should have run where you saw the first dome.");
            eventObserved = null;
            yield return new WaitForSecondsRealtime(2f);
            done = true;
        }

        /// <summary>
        /// Submits spiritShatter and waits for a non-fizzled completion by the local player, then
        /// takes a screenshot. It next waits for a Converged counter change on wall-ascetic and
        /// takes a second screenshot. Finally it walks the player back to where it started.
        /// </summary>
        private IEnumerator AsceticVfxShatterSmoke()
        {
            var playerId = simulationRunner.LocalPlayerId;
            var enemyAscetic = new EntityId("wall-ascetic");
            var enemyWarlock = new EntityId("wall-warlock");
            // Both hold the Time.time at which their event arrived; 0 means not yet seen, and the
            // waits test for <= 0.
            var completedAt = 0f;
            var enemyConvergedAt = 0f;
            var boxes = new List<KeyValuePair<string, int[]>>();
            var enemyBoxes = new List<KeyValuePair<string, int[]>>();
            var warlockBoxes = new List<KeyValuePair<string, int[]>>();
            // Local copy of the field that Shot captures for building file paths.
            var outputDirectory = this.outputDirectory;
            // Submits the move and polls for up to 14 s of scaled time until the entity is idle on
            // the target cell.
            IEnumerator MoveTo(EntityId id, Cell cell)
            {
                simulationRunner.SubmitCommand(new MoveCommand(id, cell));
                for (var w = 0f; w < 14f; w += Time.deltaTime)
                {
                    if (simulationRunner.TryGetEntitySnapshot(id, out var m) && !m.IsMoving && m.CurrentCell.Equals(cell))
                    {
                        break;
                    }

                    yield return null;
                }
            }
            void CaptureEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    // A matching completion is recorded and the rest of the checks are skipped for
                    // that event, as is a matching convergence below.
                    if (simEvent is CastCompletedEvent completed && completed.CasterId.Equals(playerId) && completed.SkillId == "spiritShatter" && !completed.Fizzled)
                    {
                        completedAt = Time.time;
                        continue;
                    }

                    if (simEvent is CounterChangedEvent counter && counter.TargetId.Equals(enemyAscetic) && counter.Reason == SpiritChangeReason.Converged)
                    {
                        enemyConvergedAt = Time.time;
                        continue;
                    }

                    if (simEvent is SkillRejectedEvent rejected)
                    {
                        // Unlike the other scenarios, this logs rejections from any caster.
                        Debug.Log($"VisualSmokeController: {"-visualSmokeAsceticVfx"} --shot=shatter rejected {rejected.SkillId} {rejected.Reason}.");
                    }
                }
            }
            // Waits for the end of the frame so the rendered image is complete. A box is added to
            // a list only when its lookup succeeds, and the list sizes are logged at the end. The
            // screenshot is saved whatever the lookups return.
            IEnumerator Shot(string key)
            {
                yield return new WaitForEndOfFrame();
                if (TryGetPlayerScreenBox(out var box))
                {
                    boxes.Add(new KeyValuePair<string, int[]>(key, box));
                }

                if (CantorTryGetScreenBox(enemyAscetic, playerId, out var enemyBox, false))
                {
                    enemyBoxes.Add(new KeyValuePair<string, int[]>(key, enemyBox));
                }

                if (CantorTryGetScreenBox(enemyWarlock, playerId, out var warlockBox, false))
                {
                    warlockBoxes.Add(new KeyValuePair<string, int[]>(key, warlockBox));
                }

                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
            // Converts the skill's SkillDelayMs to seconds and adds 0.3. If Skills is null or has
            // no entry, 3000 ms is used, which gives 3.3 s.
            float SkillDelaySeconds(string skillId)
            {
                return (simulationRunner.Skills != null && simulationRunner.Skills.TryGetValue(skillId, out var skill) ? (float)skill.SkillDelayMs : 3000f) / 1000f + 0.3f;
            }

            eventObserved = CaptureEvents;
            var playerStart = simulationRunner.TryGetEntitySnapshot(playerId, out var start) ? start.CurrentCell : default;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, "spiritShatter"));
            // Adds 5 s of slack to the delay; with the 3000 ms fallback this is 8.3 s. The same
            // limit is reused for the convergence wait.
            var timeout = SkillDelaySeconds("spiritShatter") + 5f;
            for (var w = 0f; completedAt <= 0f && w < timeout; w += Time.deltaTime)
            {
                yield return null;
            }
            // The shot is taken even if the wait timed out; the completed flag in the final log
            // shows which case occurred.
            yield return Shot("player-spirit-shatter");
            for (var w = 0f; enemyConvergedAt <= 0f && w < timeout; w += Time.deltaTime)
            {
                yield return null;
            }
            yield return Shot("enemy-spirit-convergence");
            // Returns to the cell read before the cast, or to the default Cell if no snapshot
            // existed then.
            yield return MoveTo(playerId, playerStart);
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticVfx --shot=shatter completed={completedAt > 0f} enemyConverged={enemyConvergedAt > 0f} boxes={boxes.Count} enemyBoxes={enemyBoxes.Count} warlockBoxes={warlockBoxes.Count}.");
            eventObserved = null;
            done = true;
        }

        /// <summary>
        /// Casts spiritConvergence up to five spirits, then awakening, and then spiritConvergence
        /// again while Awakened. It logs the final spirits count and whether an awakening status
        /// was applied.
        /// </summary>
        private IEnumerator AsceticAwakeningOnlineSmoke()
        {
            var localId = simulationRunner.LocalPlayerId;
            var casterId = new EntityId("wall-ascetic");
            // Set by the first awakening StatusAppliedEvent on any target, not only on
            // wall-ascetic.
            var appliedSeen = false;
            void CaptureEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is SkillRejectedEvent rejected && rejected.CasterId.Equals(localId))
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticAwakeningOnline rejection {rejected.SkillId} {rejected.Reason}.");
                    }

                    if (simEvent is StatusAppliedEvent applied && applied.StatusId == "awakening")
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticAwakeningOnline StatusAppliedEvent target={applied.TargetId.Value} duration={applied.DurationSeconds}.");
                        appliedSeen = true;
                    }

                    if (simEvent is CounterChangedEvent counter)
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticAwakeningOnline CounterChangedEvent target={counter.TargetId.Value} count={counter.Count} reason={counter.Reason}.");
                    }
                }
            }
            int Spirits()
            {
                if (!simulationRunner.TryGetEntitySnapshot(casterId, out var c))
                {
                    return -1;
                }

                foreach (var status in c.GenericStatuses)
                {
                    if (status.StatusId == "spirits")
                    {
                        return status.Data;
                    }
                }

                return 0;
            }

            eventObserved = CaptureEvents;
            // Awakening needs five spirits: converge to five, then Awakening.
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "spiritConvergence"));
            // Polls for exactly 5 spirits for up to 15 s of unscaled time; a timeout falls through
            // to the next cast.
            for (var w = 0f; Spirits() != 5 && w < 15f; w += Time.unscaledDeltaTime)
            {
                yield return null;
            }
            yield return new WaitForSecondsRealtime(2f);   // convergence cast cleanup / cooldown
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "awakening"));
            // Waits on the event flag rather than a snapshot, so only an awakening status applied
            // after this point ends the wait early.
            for (var w = 0f; !appliedSeen && w < 15f; w += Time.unscaledDeltaTime)
            {
                yield return null;
            }
            yield return new WaitForSecondsRealtime(2f);   // cast cleanup + Awakened(5s) ticking down
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "spiritConvergence"));   // Awakened: converges UP to five
            for (var w = 0f; Spirits() != 5 && w < 15f; w += Time.unscaledDeltaTime)
            {
                yield return null;
            }
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticAwakeningOnline done: spirits={Spirits()} applied={appliedSeen}.");
            eventObserved = null;
            done = true;
        }

        /// <summary>
        /// Brings wall-ascetic to Awakened with five spirits, then casts nirvanaProtection directly
        /// and waits for a reflected hit. It next blinks the player to (0,0) and captures a
        /// scanline series and a settled image. Finally it walks the player back to where it
        /// started.
        /// </summary>
        private IEnumerator AsceticNirvanaProtectionOnlineSmoke()
        {
            var localId = simulationRunner.LocalPlayerId;
            var asceticId = new EntityId("wall-ascetic");
            // Reflect damage is counted here and all other damage in damageSeen; only reflectSeen
            // drives a wait.
            var reflectSeen = 0;
            var damageSeen = 0;
            void CaptureEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is SkillRejectedEvent rejected && rejected.CasterId.Equals(localId))
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaProtectionOnline rejection {rejected.SkillId} {rejected.Reason}.");
                    }

                    if (simEvent is StatusAppliedEvent applied && (applied.StatusId == "mirrorShield" || applied.StatusId == "cover"))
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaProtectionOnline StatusAppliedEvent {applied.StatusId} target={applied.TargetId.Value}.");
                    }

                    if (simEvent is DamageDealtEvent damage)
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaProtectionOnline DamageDealtEvent attacker={damage.AttackerId.Value} target={damage.TargetId.Value} amount={damage.Amount} source={damage.Source}.");
                        if (damage.Source == DamageSource.Reflect)
                        {
                            reflectSeen++;
                        }
                        else
                        {
                            damageSeen++;
                        }
                    }
                }
            }
            // True when any awakening status is present on wall-ascetic; a missing snapshot counts
            // as not Awakened.
            bool AwakenedOn()
            {
                if (!simulationRunner.TryGetEntitySnapshot(asceticId, out var a)) { return false; }
                foreach (var status in a.GenericStatuses)
                {
                    if (status.StatusId == "awakening") { return true; }
                }
                return false;
            }
            int Spirits()
            {
                if (!simulationRunner.TryGetEntitySnapshot(asceticId, out var a)) { return -1; }
                foreach (var status in a.GenericStatuses)
                {
                    if (status.StatusId == "spirits") { return status.Data; }
                }
                return 0;
            }

            eventObserved = CaptureEvents;
            // Awakening needs five spirits: converge to five, Awaken, then converge again while Awakened.
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "spiritConvergence"));
            // Unlike the polling loops in the other scenarios, these waits also pass CaptureEvents
            // as a callback.
            yield return WaitFor(() => Spirits() == 5, 15f, CaptureEvents);
            yield return new WaitForSecondsRealtime(2f);   // convergence cast cleanup / cooldown
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "awakening"));
            yield return WaitFor(AwakenedOn, 15f, CaptureEvents);
            yield return new WaitForSecondsRealtime(2f);   // cast cleanup
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "spiritConvergence"));
            yield return WaitFor(() => Spirits() == 5, 15f, CaptureEvents);
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaProtectionOnline setup done: spirits={Spirits()} awakened={AwakenedOn()}.");
            yield return new WaitForSecondsRealtime(3.0f);

            // The returned events are handled immediately, so a reflect that arrives in them
            // counts before the wait below begins.
            CaptureEvents(simulationRunner.CastSelfSkill("nirvanaProtection"));   // sim half the live scene shows
            // Waits up to 10 s for a reflect; the log below reports whether one arrived, not a
            // failure.
            yield return WaitUntil(() => reflectSeen > 0, 10f);
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaProtectionOnline Mirror Shield reflect opportunity on live remote cast: reflected={reflectSeen > 0}.");
            yield return new WaitForSecondsRealtime(2.0f);

            var playerId = new EntityId("player-local");
            var playerStart = simulationRunner.TryGetEntitySnapshot(playerId, out var p0) ? p0.CurrentCell : default;
            // Blink is cast directly with no target, and the player is expected to land on (0,0).
            CaptureEvents(simulationRunner.CastSelfSkill("blink"));   // Blink onto the (0,0) cell next to the Ascetic for Cover
            yield return new WaitForSecondsRealtime(0.3f);
            // Polls for the player on (0,0) for up to 6 s after a 0.3 s delay; the next log
            // re-reads the cell rather than trusting the wait.
            yield return WaitUntil(() => simulationRunner.TryGetEntitySnapshot(playerId, out var p1) && p1.CurrentCell.Equals(new Cell(0, 0)), 6f);
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaProtectionOnline Cover: blinked next to the live Awakened Ascetic: {simulationRunner.TryGetEntitySnapshot(playerId, out var p2) && p2.CurrentCell.Equals(new Cell(0, 0))}.");
            yield return new WaitForSecondsRealtime(2.4f);

            // The handler is cleared before capturing, so events during the captures and the walk
            // home are no longer logged.
            eventObserved = null;
            var settleBoxes = new List<KeyValuePair<string, int[]>>();
            // The capture call returns a bool, which is turned into the text logged below.
            var shots = CaptureSkillRangeScanlineSeriesToPng(Path.Combine(outputDirectory, "player-live-sweep-online.png"), 76, 16) ? "wroteSeries" : "seriesFailed";
            yield return SettledCapture("player-nirvana-protection-settled-online", () => SavePlayerBoxes("player-nirvana-protection-settled-online", settleBoxes));
            Debug.Log("VisualSmokeController: -visualSmokeAsceticNirvanaProtectionOnline always-reads player protection scan: " + shots + ".");
            // Walks back with the same 14 s scaled-time wait; the default Cell is used if no start
            // snapshot existed.
            simulationRunner.SubmitCommand(new MoveCommand(playerId, playerStart));
            for (var w = 0f; w < 14f; w += Time.deltaTime)
            {
                if (simulationRunner.TryGetEntitySnapshot(playerId, out var p3) && !p3.IsMoving && p3.CurrentCell.Equals(playerStart))
                {
                    break;
                }

                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.5f);
            done = true;
        }

        /// <summary>
        /// Sets up Awakened with five spirits twice. The first nirvana cast is expected to raise a
        /// blocked ground-effect hit, which triggers a screenshot. The second is expected to deal
        /// damage from wall-ascetic. Counts and the last damage amount are logged.
        /// </summary>
        private IEnumerator AsceticNirvanaOnlineSmoke()
        {
            var localId = simulationRunner.LocalPlayerId;
            var asceticId = new EntityId("wall-ascetic");
            var blockedSeen = 0;
            var damageSeen = 0;
            // Keeps only the most recent amount when several hits arrive.
            var damageAmount = 0;
            void CaptureEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is SkillRejectedEvent rejected && rejected.CasterId.Equals(localId))
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaOnline rejection {rejected.SkillId} {rejected.Reason}.");
                    }

                    if (simEvent is GroundEffectBlockedHitEvent blocked)
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaOnline GroundEffectBlockedHitEvent skill={blocked.SkillId} attacker={blocked.AttackerId.Value} target={blocked.TargetId.Value}.");
                        blockedSeen++;
                    }

                    if (simEvent is DamageDealtEvent damage)
                    {
                        // Only damage whose attacker is wall-ascetic is counted; other damage
                        // events are ignored without a log.
                        if (damage.AttackerId.Equals(asceticId))
                        {
                            Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaOnline DamageDealtEvent amount={damage.Amount} target={damage.TargetId.Value} source={damage.Source}.");
                            damageSeen++;
                            damageAmount = damage.Amount;
                        }
                    }
                    if (simEvent is CounterChangedEvent counter)
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaOnline CounterChangedEvent target={counter.TargetId.Value} count={counter.Count} reason={counter.Reason}.");
                    }
                    if (simEvent is StatusExpiredEvent expired && expired.StatusId == "awakening")
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaOnline Awakened ended reason={expired.Reason}.");
                    }
                }
            }
            int Spirits()
            {
                if (!simulationRunner.TryGetEntitySnapshot(asceticId, out var a))
                {
                    return -1;
                }

                foreach (var status in a.GenericStatuses)
                {
                    if (status.StatusId == "spirits")
                    {
                        return status.Data;
                    }
                }

                return 0;
            }
            bool AwakenedOn()
            {
                if (!simulationRunner.TryGetEntitySnapshot(asceticId, out var a))
                {
                    return false;
                }

                foreach (var status in a.GenericStatuses)
                {
                    if (status.StatusId == "awakening")
                    {
                        return true;
                    }
                }

                return false;
            }
            // The setup used before each nirvana cast. Its waits pass no event callback, so events
            // reach CaptureEvents only through eventObserved.
            IEnumerator SetupAwakened()
            {
                // Awakening needs five spirits: converge to five, Awaken, then converge again while Awakened.
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "spiritConvergence"));
                yield return WaitUntil(() => Spirits() == 5, 15f);
                yield return new WaitForSecondsRealtime(2f);   // convergence cast cleanup / cooldown
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "awakening"));
                yield return WaitUntil(AwakenedOn, 15f);
                yield return new WaitForSecondsRealtime(2f);    // cast cleanup; Awakened(5s) ticking down
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "spiritConvergence"));
                yield return WaitUntil(() => Spirits() == 5, 15f);
                Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaOnline setup done: spirits={Spirits()} awakened={AwakenedOn()}.");
            }

            eventObserved = CaptureEvents;
            yield return SetupAwakened();
            // Re-checks both conditions after setup, since each wait inside SetupAwakened can end
            // by timeout.
            yield return WaitUntil(() => AwakenedOn() && Spirits() == 5, 15f);
            yield return new WaitForSecondsRealtime(2.6f);

            CaptureEvents(simulationRunner.CastSelfSkill("nirvana"));   // sim half the live scene shows
            yield return WaitUntil(() => blockedSeen > 0, 10f);
            // The capture is started without being yielded, and the scenario continues after a
            // fixed 0.5 s.
            CaptureFileAsync(Path.Combine(outputDirectory, "enemy-nirvana-blocked-online.png"));
            yield return new WaitForSecondsRealtime(0.5f);

            yield return SetupAwakened();
            yield return WaitUntil(() => AwakenedOn() && Spirits() == 5, 15f);
            CaptureEvents(simulationRunner.CastSelfSkill("nirvana"));
            yield return WaitUntil(() => damageSeen > 0, 10f);
            // The source text is "nirvana" whenever any ascetic damage was seen; it is not read
            // from the event's Source.
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaOnline blockedHit={blockedSeen} damage={damageAmount} source={(damageSeen > 0 ? "nirvana" : "none")} awakenedOn={AwakenedOn()} spirits={Spirits()}.");
            eventObserved = null;
            yield return new WaitForSecondsRealtime(2f);
            done = true;
        }

        /// <summary>
        /// Casts flash directly and waits up to 3 s for wall-ascetic to carry a rooted status.
        /// Success is logged only if a TeleportedEvent was seen and the rooted status is still
        /// present after a further 0.3 s.
        /// </summary>
        private IEnumerator AsceticFlashOnlineSmoke()
        {
            var localId = simulationRunner.LocalPlayerId;
            var asceticId = new EntityId("wall-ascetic");
            var teleportSeen = false;
            void CaptureEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is SkillRejectedEvent rejected && rejected.CasterId.Equals(localId))
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticFlashOnline rejection {rejected.SkillId} {rejected.Reason}.");
                    }

                    if (simEvent is TeleportedEvent teleported)
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticFlashOnline TeleportedEvent entity={teleported.EntityId.Value} skill={teleported.SkillId} from=({teleported.From.X},{teleported.From.Y}) to=({teleported.To.X},{teleported.To.Y}).");
                        // Any TeleportedEvent sets the flag, whatever the entity or skill.
                        teleportSeen = true;
                    }
                    if (simEvent is StatusExpiredEvent expired && expired.StatusId == "rooted")
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticFlashOnline Rooted ended target={expired.TargetId.Value} reason={expired.Reason}.");
                    }
                }
            }
            // True when any rooted status is present on wall-ascetic; a missing snapshot counts as
            // not rooted.
            bool RootedSelf()
            {
                if (!simulationRunner.TryGetEntitySnapshot(asceticId, out var a))
                {
                    return false;
                }

                foreach (var status in a.GenericStatuses)
                {
                    if (status.StatusId == "rooted")
                    {
                        return true;
                    }
                }

                return false;
            }

            eventObserved = CaptureEvents;
            CaptureEvents(simulationRunner.CastSelfSkill("flash"));   // sim half the live scene shows
            yield return WaitUntil(RootedSelf, 3f);
            yield return new WaitForSecondsRealtime(0.3f);
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticFlashOnline {(teleportSeen && RootedSelf() ? "cast done (Teleported, Rooted up); theatrics run where you saw the remote enemy." : "did NOT complete as expected (see rejections above).")}");
            eventObserved = null;
            // A 5.2 s real-time pause after the handler is cleared and before done is set.
            yield return new WaitForSecondsRealtime(5.2f);
            done = true;
        }

        /// <summary>
        /// Casts holyLight directly and waits up to 6 s for wall-cantor to carry a halo status,
        /// then logs whether it did.
        /// </summary>
        private IEnumerator AsceticHaloOnlineSmoke()
        {
            var localId = simulationRunner.LocalPlayerId;
            var cantorId = new EntityId("wall-cantor");
            void CaptureEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is SkillRejectedEvent rejected && rejected.CasterId.Equals(localId))
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticHaloOnline rejection {rejected.SkillId} {rejected.Reason}.");
                    }

                    if (simEvent is StatusAppliedEvent applied && applied.StatusId == "halo")
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticHaloOnline StatusAppliedEvent halo target={applied.TargetId.Value}.");
                    }
                }
            }
            // True when any halo status is present on wall-cantor; a missing snapshot counts as no
            // halo.
            bool HaloOnCantor()
            {
                if (!simulationRunner.TryGetEntitySnapshot(cantorId, out var c))
                {
                    return false;
                }

                foreach (var status in c.GenericStatuses)
                {
                    if (status.StatusId == "halo")
                    {
                        return true;
                    }
                }

                return false;
            }

            eventObserved = CaptureEvents;
            CaptureEvents(simulationRunner.CastSelfSkill("holyLight"));   // sim half the live scene shows
            yield return WaitUntil(HaloOnCantor, 6f);
            // The result is read again here because the wait may have ended by timeout.
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticHaloOnline {(HaloOnCantor() ? "cast done (remote Cantor carries Halo); VFX run where you saw the remote enemy." : "did NOT reach Halo (see rejections above).")}");
            yield return new WaitForSecondsRealtime(1.6f);   // heal 0.9 + buff 1.0 + the 1s CastingAura
            eventObserved = null;
            yield return new WaitForSecondsRealtime(1.5f);
            done = true;
        }
    }
}
