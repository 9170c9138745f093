/*
 * Drives scripted Arcanist skill captures for visual smoke runs: Fossilize on the arena dummy,
 * Stone on a second player, and Gravity Anchor on the dummy. The coroutines submit simulation
 * commands, then use local handlers on simulationRunner.EventsDrained to turn StatusApplied,
 * StatusExpired and CastCompleted events into flags or timestamps. Waits poll those values every
 * frame against timeouts, and a missed timeout logs a warning rather than aborting. Most routines
 * hide the tuning and prep panels and aim the camera at a temporary focus object over the target
 * cell, then restore the camera target and destroy that object once the PNGs are saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Commands;
using Zalrotro.Presentation.Runtime.Vfx;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Captures two stills of Fossilize on the dummy: one once Petrifying lands and one once
        /// Stone follows. Missing wiring or an arena with no dummy spawn cells ends the coroutine
        /// before anything on screen changes.
        /// </summary>
        IEnumerator CaptureArcanistFossilizeCoverage(string outputDirectory)
        {
            const int maxCycles = 8;
            const float moveTimeout = 25f;
            const int maxAttempts = 4;
            const float stoneTimeout = 10f;

            if (prepPanel == null || simulationRunner == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistFossilize requested but prepPanel/simulationRunner wasn't wired — skipping.");
                yield break;
            }

            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistFossilize requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }

            if (tuningPanel != null)
            {
                if (tuningPanel.PanelRoot != null)
                {
                    tuningPanel.PanelRoot.SetActive(false);
                }

                if (tuningPanel.gridOverlay != null)
                {
                    tuningPanel.gridOverlay.SetActive(false);
                }
            }

            if (prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(false);
            }

            cameraRig.ResetToDefault();

            // Cycles the prep panel's class until it reads Arcanist, at most 8 times. If Arcanist
            // is already selected, DebugCycleClass is never called.
            for (var i = 0; prepPanel.CurrentClassId != "Arcanist" && i < maxCycles; i++)
            {
                prepPanel.DebugCycleClass();
            }

            if (prepPanel.CurrentClassId != "Arcanist")
            {
                Debug.LogWarning(string.Format("VisualSmokeController: -visualSmokeArcanistFossilize never reached Arcanist within {0} cycles (ended on {1}) — capturing whatever is on screen anyway.", maxCycles, prepPanel.CurrentClassId));
            }

            // Real-time wait, so it still elapses when timeScale is zero; it gives the class
            // switch time to take effect before any entity lookup.
            yield return new WaitForSecondsRealtime(0.3f);

            var playerId = World.PlayerEntityId;
            var targetCell = simulationRunner.Arena.DummySpawnCells[0];
            // The dummy is taken to be the first entity standing on the first dummy spawn cell.
            var dummyId = simulationRunner.Sim.State.Entities
                .FirstOrDefault(entity => entity.CurrentCell.Equals(targetCell)).Id;

            var previousTarget = cameraRig.target;
            // Temporary anchor for the camera rig; its name carries the target cell coordinates so
            // it can be identified in the scene.
            var focus = new GameObject(string.Format("VisualSmoke_Focus_Fossilize_{0}_{1}", targetCell.X, targetCell.Y));
            focus.transform.position = GridWorldMapping.CellCenterToWorld(targetCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();

            // The player is sent to stand one column along +X from the dummy; for a dummy at (4,
            // 7), that is (5, 7).
            var standCell = new Cell(targetCell.X + 1, targetCell.Y);
            simulationRunner.SubmitCommand(new MoveCommand(playerId, standCell));

            var moveElapsed = 0f;
            // Leaves the wait on timeout, when the player snapshot can't be read, or when the
            // player reaches standCell. A failed snapshot ends the wait early without the timeout
            // warning below.
            while (moveElapsed < moveTimeout
                && simulationRunner.TryGetEntitySnapshot(playerId, out var playerSnapshot)
                && !playerSnapshot.CurrentCell.Equals(standCell))
            {
                yield return null;
                moveElapsed += Time.unscaledDeltaTime;
            }

            // Warns only when the full 25 s ran out; the capture continues either way.
            if (moveElapsed >= moveTimeout)
            {
                Debug.LogWarning(string.Format("VisualSmokeController: -visualSmokeArcanistFossilize: the player never actually reached {0} within {1}s — capturing whatever is on screen anyway.", standCell, moveTimeout));
            }

            // Both flags are captured by the local handlers below and written from EventsDrained
            // callbacks, so the polling loops see each change on their next frame.
            var petrifyingLandedThisAttempt = false;
            var stoneLanded = false;

            // Sets the Petrifying flag only for a "stonePetrifying" StatusApplied event whose
            // target is the dummy; events for other entities or statuses are ignored.
            void OnPetrifyingEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is StatusAppliedEvent applied
                        && applied.TargetId.Equals(dummyId)
                        && applied.StatusId == "stonePetrifying")
                    {
                        petrifyingLandedThisAttempt = true;
                    }
                }
            }

            // Same filter as the Petrifying handler, but for the "stone" status on the dummy.
            void OnStoneEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is StatusAppliedEvent applied
                        && applied.TargetId.Equals(dummyId)
                        && applied.StatusId == "stone")
                    {
                        stoneLanded = true;
                    }
                }
            }

            // The subscription stays only for the recast loop and is removed straight after it.
            // Later StatusApplied events for "stonePetrifying" then no longer touch the flag.
            simulationRunner.EventsDrained += OnPetrifyingEvents;

            var attempts = 0;
            // Recasts Fossilize up to maxAttempts (4) times. Each cast waits up to 6 s of real
            // time for Petrifying, and a miss pauses 1.5 s of scaled time before the next cast.
            while (!petrifyingLandedThisAttempt && attempts < maxAttempts)
            {
                attempts++;
                simulationRunner.SubmitCommand(new CastSkillCommand(playerId, "fossilize", dummyId));

                var waited = 0f;
                while (!petrifyingLandedThisAttempt && waited < 6f)
                {
                    yield return null;
                    waited += Time.unscaledDeltaTime;
                }

                if (!petrifyingLandedThisAttempt)
                {
                    Debug.Log(string.Format("VisualSmokeController: -visualSmokeArcanistFossilize attempt {0} missed its escalating-chance roll — recasting once Skill Delay clears.", attempts));
                    yield return new WaitForSeconds(1.5f);
                }
            }

            simulationRunner.EventsDrained -= OnPetrifyingEvents;

            if (!petrifyingLandedThisAttempt)
            {
                Debug.LogWarning(string.Format("VisualSmokeController: -visualSmokeArcanistFossilize requested but Petrifying never landed in {0} attempts (the ladder guarantees 100% by the 3rd) — capturing whatever is on screen anyway.", maxAttempts));
            }
            else
            {
                Debug.Log(string.Format("VisualSmokeController: Fossilize landed Petrifying on attempt {0}/{1} — capturing phase one.", attempts, maxAttempts));
            }

            // Phase-one still, taken whether Petrifying landed or every attempt missed.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_arcanist_fossilize_00_petrifying.png"));

            // Cleared before subscribing so the stone wait below starts from false. The Stone
            // handler is attached only after the Petrifying shot, so a Stone event drained before
            // this point is not seen.
            stoneLanded = false;
            simulationRunner.EventsDrained += OnStoneEvents;

            var stoneWaited = 0f;
            // Waits up to stoneTimeout (10 s real time) for the Stone status itself; this routine
            // submits no further command to cause it.
            while (!stoneLanded && stoneWaited < stoneTimeout)
            {
                yield return null;
                stoneWaited += Time.unscaledDeltaTime;
            }

            simulationRunner.EventsDrained -= OnStoneEvents;

            if (!stoneLanded)
            {
                Debug.LogWarning(string.Format("VisualSmokeController: -visualSmokeArcanistFossilize never observed a real StatusAppliedEvent(\"stone\") within {0}s — capturing whatever is on screen anyway.", stoneTimeout));
            }
            else
            {
                Debug.Log("VisualSmokeController: Fossilize's own Petrifying-to-Stone transition landed for real — capturing phase two.");
            }

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_arcanist_fossilize_01_stone.png"));

            // Undoes the setup in reverse: camera target first, then the temporary focus object,
            // then the panels hidden at the start.
            cameraRig.target = previousTarget;
            Destroy(focus);

            if (tuningPanel != null)
            {
                if (tuningPanel.PanelRoot != null)
                {
                    tuningPanel.PanelRoot.SetActive(true);
                }

                if (tuningPanel.gridOverlay != null)
                {
                    tuningPanel.gridOverlay.SetActive(true);
                }
            }

            if (prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(true);
            }
        }

        /// <summary>
        /// Forces Stone on another player entity with a debug status command and captures it held,
        /// then captures again after a zero-duration Stone status is submitted.
        /// </summary>
        IEnumerator CaptureArcanistFossilizePlayerVfx(string outputDirectory)
        {
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFossilizeVfxPlayer requested but simulationRunner is missing — skipping.");
                yield break;
            }

            // Hides the capture covers and, when a tuning panel exists, switches it to the Redrawn
            // VFX art set before the UI is hidden.
            HideCaptureCovers();

            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);

                if (tuningPanel.PanelRoot != null)
                {
                    tuningPanel.PanelRoot.SetActive(false);
                }

                if (tuningPanel.gridOverlay != null)
                {
                    tuningPanel.gridOverlay.SetActive(false);
                }
            }

            if (prepPanel != null && prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(false);
            }

            var playerId = simulationRunner.LocalEntityId;
            // The target is any Player-kind entity other than the local one; with several, the
            // first in state order is used.
            var otherPlayers = simulationRunner.Sim.State.Entities
                .Where(entity => !entity.Id.Equals(playerId) && entity.Kind == EntityKind.Player)
                .ToList();

            // Leaves before the camera is moved, so there is no focus object or camera target to
            // undo.
            if (otherPlayers.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFossilizeVfxPlayer found no second player in the roster (the offline roster seam did not run) — skipping.");
                yield break;
            }

            var enemy = otherPlayers[0];
            var enemyId = enemy.Id;

            var previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_FossilizePlayer");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(enemy.CurrentCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();

            // One second of real time lets the camera settle on the new focus before the status is
            // forced.
            yield return new WaitForSecondsRealtime(1f);

            // -1 marks that no Stone application has been seen yet; the handler replaces it with
            // the game time of the event.
            var stoneAt = -1f;

            void OnStoneEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is StatusAppliedEvent applied
                        && applied.TargetId.Equals(enemyId)
                        && applied.StatusId == "stone")
                    {
                        stoneAt = Time.time;
                    }
                }
            }

            simulationRunner.EventsDrained += OnStoneEvents;
            // Requests Stone on the enemy for 20 seconds.
            simulationRunner.SubmitCommand(new SetStatusCommand(enemyId, "stone", 20d));

            var waited = 0f;
            // Waits up to 4 s, counted in scaled delta time, for the Stone application to be
            // drained.
            while (stoneAt < 0f && waited < 4f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            if (stoneAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFossilizeVfxPlayer Stone never applied.");
            }

            // Holds until one second of scaled time after Stone applied. If stoneAt is still -1,
            // Time.time + 1 is never below 1, so this falls straight through.
            while (Time.time - stoneAt < 1f)
            {
                yield return null;
            }

            // Waiting for end of frame means the saved image contains the fully rendered frame.
            yield return new WaitForEndOfFrame();
            SaveShot(Path.Combine(outputDirectory, "stone-player.png"));

            // Submits Stone with a duration of 0, then allows two real seconds before the "clear"
            // still.
            simulationRunner.SubmitCommand(new SetStatusCommand(enemyId, "stone", 0d));
            yield return new WaitForSecondsRealtime(2f);

            yield return new WaitForEndOfFrame();
            SaveShot(Path.Combine(outputDirectory, "stone-player-clear-p.png"));

            // The handler stays attached through both shots and is detached only here, together
            // with the camera restore.
            simulationRunner.EventsDrained -= OnStoneEvents;
            cameraRig.target = previousTarget;
            Destroy(focus);

            yield return new WaitForSecondsRealtime(0.3f);
        }

        /// <summary>
        /// Captures a timed series of Fossilize VFX stills on the dummy. For both a landed and a
        /// failed roll it saves a PNG and records each frame's 96-pixel screen box around the dummy
        /// and around the caster, then writes those boxes out.
        /// </summary>
        IEnumerator CaptureArcanistFossilizeVfx(string outputDirectory)
        {
            const string flag = "-visualSmokeFossilizeVfx";
            const int maxAttempts = 6;

            // ArcanistManaCapturePrepare fills this shared state, including DummyId and Ready. The
            // same state object is handed to ArcanistManaCaptureFinish at the end.
            var state = new ArcanistManaCaptureState();
            yield return ArcanistManaCapturePrepare(flag, state, 2);

            // When preparation did not reach Ready, the routine exits before subscribing, so no
            // handler or capture is left behind.
            if (!state.Ready)
            {
                yield break;
            }

            var playerId = World.PlayerEntityId;
            // Each entry pairs a shot label with {x, y, width, height}. An empty array means no
            // main camera or no snapshot for that entity.
            var targetBoxes = new List<KeyValuePair<string, int[]>>();
            var casterBoxes = new List<KeyValuePair<string, int[]>>();
            var completedAt = -1f;
            var petrifyingAt = -1f;
            // Default Petrifying length. The landed branch runs only after the handler has set
            // petrifyingAt, which overwrites this with the event's DurationSeconds in the same
            // step.
            var petrifyingSeconds = 5f;
            var stoneAt = -1f;
            var brokenAt = -1f;

            // Records game-time timestamps: the caster's Fossilize completion, Petrifying and
            // Stone applied to the dummy, and Stone expiring on the dummy (treated as the break).
            void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is CastCompletedEvent completed
                        && completed.CasterId.Equals(playerId)
                        && completed.SkillId == "fossilize")
                    {
                        completedAt = Time.time;
                    }
                    else if (simEvent is StatusAppliedEvent applied && applied.TargetId.Equals(state.DummyId))
                    {
                        if (applied.StatusId == "stonePetrifying")
                        {
                            petrifyingAt = Time.time;
                            petrifyingSeconds = (float)applied.DurationSeconds;
                        }
                        else if (applied.StatusId == "stone")
                        {
                            stoneAt = Time.time;
                        }
                    }
                    else if (simEvent is StatusExpiredEvent removed
                        && removed.TargetId.Equals(state.DummyId)
                        && removed.StatusId == "stone")
                    {
                        brokenAt = Time.time;
                    }
                }
            }

            // Projects the entity's cell centre to screen space and builds a 96×96 box around it.
            // Y is flipped because screen points count up from the bottom; for example, screen y
            // 300 on a 1080-pixel screen gives y 780 and the box {x-48, 732, 96, 96}.
            int[] ScreenBox(EntityId entityId)
            {
                var camera = Camera.main;
                if (camera == null || !simulationRunner.TryGetEntitySnapshot(entityId, out var snapshot))
                {
                    return new int[0];
                }

                var screen = camera.WorldToScreenPoint(GridWorldMapping.CellCenterToWorld(snapshot.CurrentCell, 0f));
                var x = Mathf.RoundToInt(screen.x);
                var y = Screen.height - Mathf.RoundToInt(screen.y);
                return new[] { x - 48, y - 48, 96, 96 };
            }

            // Waits until delay seconds of scaled time have passed since the given timestamp. For
            // castAt 10.0 and delay 0.25, the shot comes at the first frame where Time.time is at
            // least 10.25, and a timestamp already far enough back shoots at once.
            IEnumerator Shoot(string label, float since, float delay)
            {
                while (Time.time - since < delay)
                {
                    yield return null;
                }

                yield return new WaitForEndOfFrame();
                SaveShot(Path.Combine(outputDirectory, "fossilize-" + label + ".png"));
                // Boxes are measured after the save, at the same frame, so they line up with the
                // image just written.
                targetBoxes.Add(new KeyValuePair<string, int[]>(label, ScreenBox(state.DummyId)));
                casterBoxes.Add(new KeyValuePair<string, int[]>(label, ScreenBox(playerId)));
            }

            simulationRunner.EventsDrained += OnEvents;

            var landedShot = false;
            var failedShot = false;

            // The non-short-circuit & still stops the loop only once both a landed and a failed
            // roll are captured, or after 6 attempts.
            for (var attempt = 1; attempt <= maxAttempts && !(landedShot & failedShot); attempt++)
            {
                // Only these two timestamps are reset per attempt. stoneAt and brokenAt are used
                // by the single landed branch and are never cleared.
                completedAt = -1f;
                petrifyingAt = -1f;
                simulationRunner.SubmitCommand(new CastSkillCommand(playerId, "fossilize", state.DummyId));

                var waited = 0f;
                while (completedAt < 0f && waited < 8f)
                {
                    yield return null;
                    waited += Time.deltaTime;
                }

                // A cast that never completes within 8 s ends all attempts, not just this one.
                if (completedAt < 0f)
                {
                    Debug.LogWarning(string.Format("VisualSmokeController: {0} attempt {1}: Fossilize never completed.", flag, attempt));
                    break;
                }

                var castAt = completedAt;
                // One extra frame lets a Petrifying application drained after the CastCompleted
                // event set petrifyingAt before landed is read.
                yield return null;

                var landed = petrifyingAt >= 0f;
                Debug.Log(string.Format("VisualSmokeController: {0} attempt {1}: landed={2}.", flag, attempt, landed));

                // Only the first landed attempt is shot; later landed rolls are ignored.
                if (landed && !landedShot)
                {
                    landedShot = true;
                    // Shard and impact shots are timed from cast completion, while the crust shots
                    // below are timed from when Petrifying applied.
                    yield return Shoot("shard", castAt, 0.07f);
                    yield return Shoot("impact", castAt, 0.25f);

                    var crustFrom = petrifyingAt;
                    yield return Shoot("crust-20", crustFrom, ArcanistFossilizeSecondsForFill(0.2f, petrifyingSeconds));
                    yield return Shoot("crust-60", crustFrom, ArcanistFossilizeSecondsForFill(0.6f, petrifyingSeconds));
                    // 0.99 is used for the last fill, presumably to capture just before the crust
                    // completes.
                    yield return Shoot("crust-100", crustFrom, ArcanistFossilizeSecondsForFill(0.99f, petrifyingSeconds));

                    var stoneWaited = 0f;
                    while (stoneAt < 0f && stoneWaited < 4f)
                    {
                        yield return null;
                        stoneWaited += Time.deltaTime;
                    }

                    if (stoneAt < 0f)
                    {
                        Debug.LogWarning("VisualSmokeController: -visualSmokeFossilizeVfx Stone never began.");
                    }
                    else
                    {
                        yield return Shoot("stone-dummy", stoneAt, 1f);
                        // A debug hit of 1 on the petrified dummy; the Stone expiry it should
                        // trigger is what brokenAt waits for.
                        simulationRunner.SubmitCommand(new DebugHitCommand(state.DummyId, 1));

                        stoneWaited = 0f;
                        while (brokenAt < 0f && stoneWaited < 4f)
                        {
                            yield return null;
                            stoneWaited += Time.deltaTime;
                        }

                        if (brokenAt < 0f)
                        {
                            Debug.LogWarning("VisualSmokeController: -visualSmokeFossilizeVfx the hit never broke the Stone.");
                        }
                        else
                        {
                            yield return Shoot("break", brokenAt, 0.15f);
                        }
                    }
                }
                else if (!landed && !failedShot)
                {
                    failedShot = true;
                    yield return Shoot("failed", castAt, 0.25f);
                }

                // One real second between attempts before the next cast is submitted.
                yield return new WaitForSecondsRealtime(1f);
            }

            if (!landedShot)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFossilizeVfx no landed roll in 6 attempts.");
            }

            if (!failedShot)
            {
                Debug.Log("VisualSmokeController: -visualSmokeFossilizeVfx no failed roll seen (the 40 % first roll landed): rerun to get 'failed'.");
            }

            yield return new WaitForSecondsRealtime(1.5f);

            // Two stills after the effects have had 1.5 s to fade, taken 0.1 s and 0.5 s after
            // this moment, so any residual VFX is recorded.
            var clearAt = Time.time;
            yield return Shoot("clear-p-a", clearAt, 0.1f);
            yield return Shoot("clear-p-b", clearAt, 0.5f);

            // The handler is detached before the boxes are written, so no event can change the
            // captured state during the write.
            simulationRunner.EventsDrained -= OnEvents;
            ArcanistWriteBoxes(outputDirectory, targetBoxes, casterBoxes);

            yield return new WaitForSecondsRealtime(0.5f);

            ArcanistManaCaptureFinish(state);
        }

        /// <summary>
        /// Casts Gravity Anchor on the first dummy spawn cell and takes one still once the dummy is
        /// Rooted or the wait times out.
        /// </summary>
        IEnumerator CaptureArcanistGravityAnchorOfflineCoverage(string outputDirectory)
        {
            const int maxCycles = 8;

            if (prepPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistGravityAnchorOffline requested but prepPanel wasn't wired — skipping.");
                yield break;
            }

            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistGravityAnchorOffline requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }

            if (tuningPanel != null)
            {
                if (tuningPanel.PanelRoot != null)
                {
                    tuningPanel.PanelRoot.SetActive(false);
                }

                if (tuningPanel.gridOverlay != null)
                {
                    tuningPanel.gridOverlay.SetActive(false);
                }
            }

            // Same Arcanist selection pass as the Fossilize coverage, capped at 8 cycles and
            // continuing even if Arcanist isn't reached.
            for (var i = 0; prepPanel.CurrentClassId != "Arcanist" && i < maxCycles; i++)
            {
                prepPanel.DebugCycleClass();
            }

            if (prepPanel.CurrentClassId != "Arcanist")
            {
                Debug.LogWarning(string.Format("VisualSmokeController: -visualSmokeArcanistGravityAnchorOffline never reached Arcanist within {0} cycles (ended on {1}) — capturing whatever is on screen anyway.", maxCycles, prepPanel.CurrentClassId));
            }

            yield return new WaitForSecondsRealtime(0.3f);

            var dummyCell = simulationRunner.Arena.DummySpawnCells[0];
            // As in the Fossilize coverage, the dummy is the first entity found on the first dummy
            // spawn cell.
            var dummyId = simulationRunner.Sim.State.Entities
                .FirstOrDefault(entity => entity.CurrentCell.Equals(dummyCell)).Id;

            cameraRig.ResetToDefault();
            var previousTarget = cameraRig.target;
            var focus = new GameObject(string.Format("VisualSmoke_Focus_GravityAnchor_{0}_{1}", dummyCell.X, dummyCell.Y));
            focus.transform.position = GridWorldMapping.CellCenterToWorld(dummyCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();

            // Set only by the handler below, for a "rooted" application whose target is the dummy.
            var rootedAppliedThisAttempt = false;

            void OnRootedEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is StatusAppliedEvent applied
                        && applied.TargetId.Equals(dummyId)
                        && applied.StatusId == "rooted")
                    {
                        rootedAppliedThisAttempt = true;
                    }
                }
            }

            simulationRunner.EventsDrained += OnRootedEvents;
            // The skill is aimed at the dummy's cell rather than at its entity id.
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "gravityAnchor", dummyCell));

            var waited = 0f;
            // Waits up to 6 s of scaled time, then detaches the handler whether or not Rooted was
            // seen.
            while (!rootedAppliedThisAttempt && waited < 6f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            simulationRunner.EventsDrained -= OnRootedEvents;

            if (!rootedAppliedThisAttempt)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistGravityAnchorOffline requested but the Dummy was never Rooted within the timeout — capturing whatever is on screen anyway.");
            }

            // Taken even after a timeout, so the run still yields an image for inspection.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_arcanist_gravityanchor_00_rooted.png"));

            // Restores the camera target and removes the focus object; only the tuning panel's UI
            // is re-enabled afterwards.
            cameraRig.target = previousTarget;
            Destroy(focus);

            if (tuningPanel != null)
            {
                if (tuningPanel.PanelRoot != null)
                {
                    tuningPanel.PanelRoot.SetActive(true);
                }

                if (tuningPanel.gridOverlay != null)
                {
                    tuningPanel.gridOverlay.SetActive(true);
                }
            }
        }
    }
}
