/*
 * Three coroutines stage Templar skill scenarios in the live simulation and save screenshots of
 * the results. Each one first checks for the scene pieces it needs and stops early without
 * capturing if any are missing. It then hides the capture covers and resets the camera, submits
 * commands through the simulation runner, and subscribes a small state object's OnEventsDrained
 * handler to the runner's EventsDrained event. Each frame the coroutine polls that object's
 * counters and flags against a timeout, so it goes on even if the expected event never arrives.
 * Every run resets the state before subscribing and unsubscribes before restoring the covers.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        // Puts the Templar beside the Dummy on the side facing its nearest wall and keeps casting
        // Sweeping Blow until a push ends in a collision, capturing the cast, a free push and the collision.
        private IEnumerator CaptureTemplarSweepingBlowCoverage(string outputDirectory)
        {
            var probe = new SweepingBlowState();
            probe.owner = this;
            // The Dummy's spawn cell is read by index 0 below, so an empty DummySpawnCells list
            // has to end the coroutine here.
            if (prepPanel == null
                || skillInput == null
                || simulationRunner == null
                || simulationRunner.Sim == null
                || simulationRunner.Arena == null
                || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarSweepingBlow requested but this is not a real game scene with a Dummy - skipping.");
                yield break;
            }

            HideCaptureCovers();
            cameraRig.ResetToDefault();
            // The loop calls DebugCycleClass at most 8 times. If Templar is never reached, the
            // capture still runs with whatever class is selected.
            for (int cycles = 0; prepPanel.CurrentClassId != "Templar" && cycles < 8; cycles++)
            {
                prepPanel.DebugCycleClass();
            }

            // The WaitForSecondsRealtime waits used here and below ignore Time.timeScale.
            yield return new WaitForSecondsRealtime(0.5f);

            if (prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(false);
            }

            probe.localId = simulationRunner.LocalEntityId;
            probe.dummyCell = simulationRunner.Arena.DummySpawnCells[0];
            // Takes the first entity that probe.IsDummy accepts, and uses its Id as the target of
            // every cast below.
            EntityId dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(probe.IsDummy).Id;
            // Infinite SP lets up to 40 back-to-back casts go ahead without waiting on the
            // resource.
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(probe.localId, true));
            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(probe.localId, "twoHandSword"));

            yield return new WaitForSecondsRealtime(0.6f);

            // The counters are cleared before the handler is subscribed, so only events from this
            // run are counted.
            probe.pushes = 0;
            probe.collisions = 0;
            probe.hitsThisCast = new List<int>();
            probe.castDone = false;
            simulationRunner.EventsDrained += probe.OnEventsDrained;

            ArenaLayout arena = simulationRunner.Arena;
            // nearestWall starts at int.MaxValue so the first direction that qualifies always
            // wins. If no direction qualifies, direction stays at (0, 1).
            int nearestWall = int.MaxValue;
            (int, int) direction = (0, 1);
            // The order matters for ties: the comparison below is strict, so an earlier direction
            // keeps its place against a later one at the same distance.
            var steps = new (int, int)[] { (0, 1), (1, 1), (1, 0), (1, -1), (0, -1), (-1, -1), (-1, 0), (-1, 1) };
            foreach (var step in steps)
            {
                // distance ends on the first non-walkable cell. For example, if cells 1 and 2
                // along a step are walkable and cell 3 is a wall, the loop stops with distance 3.
                int distance = 1;
                // The walk stops at 34 cells even if the floor is still open, so nearestWall
                // is capped there. A Dummy with no wall nearby still gets a direction.
                while (distance < 34
                       && arena.IsWalkable(new Cell(probe.dummyCell.X + step.Item1 * distance, probe.dummyCell.Y + step.Item2 * distance)))
                {
                    distance++;
                }

                // A direction only counts if the cell one step the other way from the Dummy is
                // walkable, because the Templar has to stand there.
                if (distance < nearestWall
                    && arena.IsWalkable(new Cell(probe.dummyCell.X - step.Item1, probe.dummyCell.Y - step.Item2)))
                {
                    nearestWall = distance;
                    direction = (step.Item1, step.Item2);
                }
            }

            Debug.Log($"VisualSmokeController: -visualSmokeTemplarSweepingBlow nearest wall {nearestWall} Cells from the Dummy at {probe.dummyCell} along ({direction.Item1},{direction.Item2}).");
            // The Templar stands opposite the chosen direction, so the Dummy lies between it and
            // the nearest wall.
            var castCell = new Cell(probe.dummyCell.X - direction.Item1, probe.dummyCell.Y - direction.Item2);
            simulationRunner.SubmitCommand(new MoveCommand(probe.localId, castCell));

            float waited = 0f;
            // Waits up to 40 real seconds for the Templar to arrive. On timeout it goes on anyway,
            // and the next log shows the wanted cell next to the actual one.
            while (waited < 40f && simulationRunner.Sim.State.GetEntity(probe.localId).CurrentCell != castCell)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            Debug.Log($"VisualSmokeController: -visualSmokeTemplarSweepingBlow Templar at {simulationRunner.Sim.State.GetEntity(probe.localId).CurrentCell}, wanted {castCell}, after {waited:0.0}s.");

            bool freePushCaptured = false;
            bool collisionCaptured = false;
            // The loop makes up to 40 casts and ends as soon as one cast adds a collision. The
            // free-push shot is taken at most once.
            for (int attempt = 0; attempt < 40 && !collisionCaptured; attempt++)
            {
                // The per-cast state is reset and the totals are saved, so the checks below
                // compare only what this cast added.
                probe.hitsThisCast.Clear();
                probe.castDone = false;
                int pushesBefore = probe.pushes;
                int collisionsBefore = probe.collisions;
                simulationRunner.SubmitCommand(new CastSkillCommand(probe.localId, "sweepingBlow", dummyId));
                // Only the first cast gets a screenshot, taken 0.1 s after the cast is submitted.
                if (attempt == 0)
                {
                    yield return new WaitForSecondsRealtime(0.1f);
                    yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar07_00_cast.png"));
                }

                float castWaited = 0f;
                // Waits up to 15 s for the handler to mark the cast done. On timeout the counters
                // are still checked.
                while (!probe.castDone && castWaited < 15f)
                {
                    yield return null;
                    castWaited += Time.unscaledDeltaTime;
                }

                yield return new WaitForSecondsRealtime(0.12f);

                // A free push is a cast that added at least one push and no collision.
                if (!freePushCaptured && probe.pushes > pushesBefore && probe.collisions == collisionsBefore)
                {
                    freePushCaptured = true;
                    yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar07_01_free_push.png"));
                }

                // A collision gets two shots 0.6 s apart, then the hits collected for this cast
                // are logged. Setting collisionCaptured ends the attempt loop.
                if (probe.collisions > collisionsBefore)
                {
                    collisionCaptured = true;
                    yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar07_02_collision_double_hit.png"));
                    yield return new WaitForSecondsRealtime(0.6f);
                    yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar07_03_collision_after.png"));
                    Debug.Log("VisualSmokeController: -visualSmokeTemplarSweepingBlow collision cast hits: " + string.Join(" + ", probe.hitsThisCast) + ".");
                }

                yield return new WaitForSecondsRealtime(0.5f);
            }

            // The handler is removed before the covers are restored, so later events stop updating
            // the probe.
            simulationRunner.EventsDrained -= probe.OnEventsDrained;
            Debug.Log($"VisualSmokeController: -visualSmokeTemplarSweepingBlow total pushes {probe.pushes}, collisions {probe.collisions}.");
            RestoreCaptureCovers();
        }

        // Casts Sweeping Blow from each offline roster spot (free, character, wall) and captures its phases,
        // then stages a blocked cast and writes the target and splash boxes.
        private IEnumerator CaptureTemplarSweepingBlowVfx(string outputDirectory)
        {
            var shots = new TemplarSweepingBlowCapture();
            shots.owner = this;
            shots.outputDirectory = outputDirectory;
            // A null roster means the scene has no offline Sweeping Blow setup, and the guard
            // below skips the whole capture.
            SimulationRunner.SweepingBlowSpot[] spots = SimulationRunner.SweepingBlowSpots;
            if (simulationRunner == null || simulationRunner.Sim == null || spots == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarSweepingBlowVfx requested but there is no offline Sweeping Blow roster - skipping.");
                yield break;
            }

            if (tuningPanel != null)
            {
                // Switches to the Redrawn art set only when a tuning panel is present. Otherwise
                // the current set is used.
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            HideCaptureCovers();
            cameraRig.ResetToDefault();
            shots.templar = simulationRunner.LocalEntityId;
            // The roster's player plays whatever class the scene started with; the capture casts as the Templar.
            simulationRunner.SubmitCommand(new SetClassCommand(shots.templar, "Templar"));
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(shots.templar, true));
            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(shots.templar, "twoHandSword"));

            yield return new WaitForSecondsRealtime(0.8f);

            // A negative castAt is read below as "cast not completed yet".
            shots.castAt = -1f;
            shots.pushes = 0;
            shots.collisions = 0;
            shots.splashHits = 0;
            shots.mainTarget = default(EntityId);
            simulationRunner.EventsDrained += shots.OnEventsDrained;
            shots.targetBoxes = new List<KeyValuePair<string, int[]>>();
            shots.splashBoxes = new List<KeyValuePair<string, int[]>>();
            shots.splashId = default(EntityId);

            // Target and splash ids are found by counting from 2 in roster order. For example, a
            // free spot with two splash cells gives target 2, splashes 3 and 4, and next 5. A
            // character spot after it then starts at target 5 with first splash 6.
            int nextEntityId = 2;
            // These labels line up with the spot indexes and name each group in file labels and
            // log lines.
            string[] groups = { "free", "character", "wall" };
            EntityId blockedTarget = default(EntityId);
            Cell blockedCell = default(Cell);
            EntityId blockedSplash = default(EntityId);
            for (int group = 0; group < spots.Length; group++)
            {
                SimulationRunner.SweepingBlowSpot spot = spots[group];
                if (spot.Splash == null)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarSweepingBlowVfx no open floor for the " + groups[group] + " group; its shots are missing.");
                    continue;
                }

                var target = new EntityId(nextEntityId);
                var firstSplash = new EntityId(nextEntityId + 1);
                // Skips past this spot's target and all of its splash ids, so the next spot starts
                // at the following id.
                nextEntityId += 1 + spot.Splash.Length;
                shots.mainTarget = target;
                // The character group watches its second splash id (for example, 7 in the trace
                // above). The other groups watch the first.
                shots.splashId = group == 1 ? new EntityId(firstSplash.Value + 1) : firstSplash;
                // Sets the target and every splash of this spot to 99999 health.
                for (int id = target.Value; id < nextEntityId; id++)
                {
                    simulationRunner.SubmitCommand(new SetHealthCommand(new EntityId(id), 99999));
                }

                simulationRunner.SubmitCommand(new MoveCommand(shots.templar, spot.Templar));

                float waited = 0f;
                // Waits up to 25 s for the Templar to reach its spot. This timer uses scaled
                // Time.deltaTime, unlike the real-time waits elsewhere. On timeout the capture
                // goes ahead.
                while (waited < 25f)
                {
                    yield return null;
                    EntitySnapshot templarSnapshot = default(EntitySnapshot);
                    if (simulationRunner.State.TryGetEntity(shots.templar, out templarSnapshot)
                        && templarSnapshot.CurrentCell.Equals(spot.Templar))
                    {
                        break;
                    }

                    waited += Time.deltaTime;
                }

                yield return new WaitForSecondsRealtime(0.8f);

                // The free group's pre-cast frame is labelled "clear-p". The others are labelled
                // with their group, for example "clear-p-collision-wall".
                string clearLabel = group == 0 ? "clear-p" : "clear-p-collision-" + groups[group];
                yield return shots.Capture(clearLabel, Time.time, 0.1f, target);

                // The counters are cleared again right before the cast, so the log line below
                // reports this cast alone.
                shots.castAt = -1f;
                shots.pushes = 0;
                shots.collisions = 0;
                shots.splashHits = 0;
                simulationRunner.SubmitCommand(new CastSkillCommand(shots.templar, "sweepingBlow", target));

                waited = 0f;
                while (shots.castAt < 0f && waited < 6f)
                {
                    yield return null;
                    waited += Time.deltaTime;
                }

                // A cast that hasn't completed within 6 s leaves its group without shots, and the
                // loop moves on to the next spot.
                if (shots.castAt < 0f)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarSweepingBlowVfx the " + groups[group] + " cast never completed; its shots are missing.");
                    continue;
                }

                // Only the free group records the ids and cell used for the staged blocked cast,
                // and only it gets four phase shots at rising offsets from castAt. The other
                // groups get one shot at 0.27.
                if (group == 0)
                {
                    blockedTarget = target;
                    blockedSplash = shots.splashId;
                    blockedCell = spot.Target;
                    yield return shots.Capture("slash", shots.castAt, 0.06f, target);
                    yield return shots.Capture("impact", shots.castAt, 0.15f, target);
                    yield return shots.Capture("push", shots.castAt, 0.28f, target);
                    yield return shots.Capture("after", shots.castAt, 0.7f, target);
                }
                else
                {
                    yield return shots.Capture("collision-" + groups[group], shots.castAt, 0.27f, target);
                }

                Debug.Log($"VisualSmokeController: -visualSmokeTemplarSweepingBlowVfx {groups[group]} cast: pushes {shots.pushes}, collisions {shots.collisions}, splash hits {shots.splashHits}.");
                yield return new WaitForSecondsRealtime(0.8f);
            }

            var hitVisuals = FindAnyObjectByType<HitVisualsController>();
            // The blocked ids are only non-zero when the free group reached a completed cast.
            // Otherwise the blocked shot is skipped.
            if (hitVisuals != null && blockedTarget.Value != 0 && blockedSplash.Value != 0)
            {
                shots.splashId = blockedSplash;
                shots.mainTarget = blockedTarget;
                // These events go straight to the hit visuals and never into the simulation: a
                // shield block on the target, a skill damage event on the free group's splash, and
                // a completed cast.
                var stagedEvents = new List<ISimEvent>
                {
                    new AttackBlockedEvent(shots.templar, blockedTarget, blockedTarget, "shieldBlock", blockedCell, blockedCell),
                    new DamageDealtEvent(shots.templar, blockedSplash, 300, 99000, blockedCell, DamageSource.Skill, true),
                    new CastCompletedEvent(shots.templar, "sweepingBlow", blockedTarget, null, false)
                };
                Debug.Log("VisualSmokeController: -visualSmokeTemplarSweepingBlowVfx blocked: injecting a staged blocked Sweeping Blow (not real events).");
                hitVisuals.DebugHandleEvents(simulationRunner, stagedEvents);
                yield return shots.Capture("blocked", Time.time, 0.1f, blockedTarget);
            }
            else
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarSweepingBlowVfx no HitVisualsController or no free group: blocked skipped.");
            }

            simulationRunner.EventsDrained -= shots.OnEventsDrained;
            // The target and splash boxes gathered by the capture helper are written into the same
            // output directory as the screenshots.
            WriteUnitBoxes(shots.outputDirectory, shots.targetBoxes, "unit-bbox.json");
            WriteTemplarCoverBoxes(shots.outputDirectory, "splash", shots.splashBoxes);
            yield return new WaitForSecondsRealtime(0.5f);
            RestoreCaptureCovers();
        }

        // Lets the Dummy start a Decoherence cast, interrupts it with Trash Talk and captures the
        // casting, interrupted, provoked and Iron Will states.
        private IEnumerator CaptureTemplarTrashTalkCoverage(string outputDirectory)
        {
            var trashTalk = new TrashTalkState();
            if (prepPanel == null
                || skillInput == null
                || simulationRunner == null
                || simulationRunner.Sim == null
                || simulationRunner.Arena == null
                || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarTrashTalk requested but this is not a real game scene with a Dummy - skipping.");
                yield break;
            }

            HideCaptureCovers();
            cameraRig.ResetToDefault();
            for (int cycles = 0; prepPanel.CurrentClassId != "Templar" && cycles < 8; cycles++)
            {
                prepPanel.DebugCycleClass();
            }

            yield return new WaitForSecondsRealtime(0.5f);

            if (prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(false);
            }

            EntityId templar = simulationRunner.LocalEntityId;
            trashTalk.targetCell = simulationRunner.Arena.DummySpawnCells[0];
            trashTalk.dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(trashTalk.IsDummy).Id;
            Transform previousTarget = cameraRig.target;
            // The focus object sits two cells south of the Dummy. The camera follows it until the
            // end, when the old target is restored and the object is destroyed.
            var focus = new GameObject($"VisualSmoke_Focus_TrashTalk_{trashTalk.targetCell.X}_{trashTalk.targetCell.Y}");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(trashTalk.targetCell.X, trashTalk.targetCell.Y - 2), 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            // Sends the Templar to the cell four rows below the Dummy.
            simulationRunner.SubmitCommand(new MoveCommand(templar, new Cell(trashTalk.targetCell.X, trashTalk.targetCell.Y - 4)));

            float waited = 0f;
            // The wait ends when the Templar is within Chebyshev distance 4 of the Dummy, after 15
            // real seconds, or as soon as no Templar snapshot can be found.
            while (waited < 15f
                   && simulationRunner.TryGetEntitySnapshot(templar, out EntitySnapshot templarSnapshot)
                   && templarSnapshot.CurrentCell.ChebyshevDistanceTo(trashTalk.targetCell) > 4)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            // The Dummy gets infinite SP so its Decoherence cast doesn't depend on its resource.
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(trashTalk.dummyId, true));
            trashTalk.dummyCastStarted = false;
            trashTalk.interrupted = false;
            // The handler is subscribed before the Dummy's cast is submitted, so the cast-start
            // event is observed.
            simulationRunner.EventsDrained += trashTalk.OnEventsDrained;
            simulationRunner.SubmitCommand(new CastSkillCommand(trashTalk.dummyId, "decoherence", templar));

            float castWaited = 0f;
            // Waits up to 5 s for the cast to start. The casting shot is taken either way.
            while (!trashTalk.dummyCastStarted && castWaited < 5f)
            {
                yield return null;
                castWaited += Time.unscaledDeltaTime;
            }

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar09_00_dummy_casting.png"));

            // Trash Talk targets the Dummy while it is still casting. The next wait lasts up to 6
            // s for the handler to report the interrupt.
            simulationRunner.SubmitCommand(new CastSkillCommand(templar, "trashTalk", trashTalk.dummyId));
            castWaited = 0f;
            while (!trashTalk.interrupted && castWaited < 6f)
            {
                yield return null;
                castWaited += Time.unscaledDeltaTime;
            }

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar09_01_interrupted.png"));
            yield return new WaitForSecondsRealtime(0.8f);
            // The provoked shot comes 0.8 s after the interrupted one.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar09_02_provoked.png"));

            if (simulationRunner.TryGetEntitySnapshot(trashTalk.dummyId, out EntitySnapshot dummySnapshot))
            {
                // Logs the Dummy's status ids and casting flag to show the result of the
                // interrupt.
                string statuses = string.Join(",", dummySnapshot.GenericStatuses.Select(status => status.StatusId));
                Debug.Log($"VisualSmokeController: -visualSmokeTemplarTrashTalk dummy statuses: {statuses}, casting={dummySnapshot.IsCasting}.");
            }

            // Iron Will goes through the skill input's key handling rather than a command, and is
            // skipped when no key is bound to it.
            if (skillInput.TryGetKeyCodeForSkill("ironWill", out KeyCode ironWillKey))
            {
                skillInput.HandleKeyDown(ironWillKey);
                yield return new WaitForSecondsRealtime(0.4f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar09_03_iron_will.png"));
            }

            simulationRunner.EventsDrained -= trashTalk.OnEventsDrained;
            Debug.Log($"VisualSmokeController: -visualSmokeTemplarTrashTalk interrupted={trashTalk.interrupted}.");
            // Puts the previous camera target back before the focus object is destroyed.
            cameraRig.target = previousTarget;
            Destroy(focus);
            RestoreCaptureCovers();
        }
    }
}
