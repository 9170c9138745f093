/*
 * Drives three scripted visual smoke captures as coroutines: Templar Trash Talk, Truesight and
 * Unearth. Each run builds a fresh state object and hooks its OnEventsDrained handler to
 * simulationRunner.EventsDrained. It then submits simulation commands and polls each frame, with a
 * timeout, until that handler sets a flag or timestamp, and captures labelled frames at offsets
 * from that moment. Every run points the camera at a temporary focus GameObject and afterwards
 * unhooks the handler, puts the previous camera target back and destroys the focus object. The
 * first two runs also write their collected unit boxes to unit-bbox.json.
 */
#nullable disable
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Presentation.Runtime.Vfx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Runs Trash Talk twice, first at an idle dummy and then while the dummy casts
        /// decoherence. Every wait for a simulation event is bounded, so a missing event only logs
        /// a warning and the capture sequence goes on.
        /// </summary>
        private IEnumerator CaptureTemplarTrashTalkVfx(string outputDirectory)
        {
            var state = new TemplarTrashTalkCapture();
            state.owner = this;
            state.outputDirectory = outputDirectory;
            // Nothing is changed before this guard, so a skipped run leaves the scene untouched;
            // tuningPanel is optional and only used when present.
            if (prepPanel == null || simulationRunner == null || simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarTrashTalkVfx requested but prepPanel/simulationRunner/dummySpawnCells are missing - skipping.");
                yield break;
            }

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
            if (prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(false);
            }
            cameraRig.ResetToDefault();

            // Cycles at most 8 times, stopping as soon as Templar is current; if it is never
            // reached, only a warning is logged and the run continues with whatever class is
            // active.
            for (int i = 0; prepPanel.CurrentClassId != "Templar" && i < 8; i++)
            {
                prepPanel.DebugCycleClass();
            }
            if (prepPanel.CurrentClassId != "Templar")
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarTrashTalkVfx never reached Templar (ended on " + prepPanel.CurrentClassId + ").");
            }
            // Realtime waits like this one ignore Time.timeScale, unlike the polling loops below,
            // which add up scaled Time.deltaTime.
            yield return new WaitForSecondsRealtime(0.3f);

            state.playerId = World.PlayerEntityId;
            // Cleared before PlaceCasterWestOfDummy runs; it receives state.OnCasterPlaced as its
            // callback, and the dummy id and cell used from here on are read from state after it
            // returns.
            state.dummyId = default(EntityId);
            state.dummyCell = default(Cell);
            state.dummyTransform = null;
            yield return PlaceCasterWestOfDummy("-visualSmokeTemplarTrashTalkVfx", 4, state.OnCasterPlaced);

            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(state.playerId, true));
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(state.dummyId, true));

            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject("VisualSmoke_Focus_TemplarTrashTalkVfx");
            // The focus sits one cell west of the dummy: a dummy at (10,5) gives a focus at (9,5).
            focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(state.dummyCell.X - 1, state.dummyCell.Y), 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            // Tallies and sentinels are reset, and the handler is subscribed before the first
            // cast, so no drained events from that cast are missed.
            state.boxes = new List<KeyValuePair<string, int[]>>();
            state.completedAt = -1f;
            state.dummyCastStarted = false;
            state.interrupted = false;
            state.provokedApplied = 0;
            state.provokedExpired = 0;
            simulationRunner.EventsDrained += state.OnEventsDrained;
            state.hitVisuals = FindAnyObjectByType<HitVisualsController>();
            // Baseline frame taken before any skill is cast.
            yield return state.CaptureAt("clear-p", Time.time, 0.1f);

            // -1 is the "not yet completed" sentinel; the loop ends once the handler stores a
            // non-negative time or after 8 s of scaled time.
            state.completedAt = -1f;
            simulationRunner.SubmitCommand(new CastSkillCommand(state.playerId, "trashTalk", state.dummyId));
            float waited = 0f;
            while (state.completedAt < 0f && waited < 8f)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            if (state.completedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarTrashTalkVfx Trash Talk never completed (idle cast).");
            }
            else
            {
                // Copied locally so provoked-lasting is timed from this cast's completion, 1.4 s
                // after it, even after the three captures before it have run.
                float castCompletedAt = state.completedAt;
                // Lets one more frame pass before the first post-completion capture.
                yield return null;
                yield return state.CaptureAfterCompletion("shout", 0.1f);
                yield return state.CaptureAfterCompletion("impact", 0.25f);
                yield return state.CaptureAfterCompletion("no-interrupt", 0.35f);
                yield return state.CaptureAt("provoked-lasting", castCompletedAt, 1.4f);
            }

            Debug.Log(string.Format("VisualSmokeController: {0} provoked applied {1}.", "-visualSmokeTemplarTrashTalkVfx", state.provokedApplied));
            // Provoked is cleared by setting its value to 0, and the next frame is taken 0.1 s
            // after that command was submitted.
            float provokedOffAt = Time.time;
            simulationRunner.SubmitCommand(new SetStatusCommand(state.dummyId, "provoked", 0d));
            yield return state.CaptureAt("provoked-off", provokedOffAt, 0.1f);

            Debug.Log(string.Format("VisualSmokeController: {0} provoked expired {1}.", "-visualSmokeTemplarTrashTalkVfx", state.provokedExpired));
            yield return new WaitForSecondsRealtime(1.5f);

            // The completion sentinel is reset before the interrupt phase so the earlier cast's
            // time cannot end the wait below; dummyCastStarted is only set by the handler.
            state.completedAt = -1f;
            simulationRunner.SubmitCommand(new CastSkillCommand(state.dummyId, "decoherence", state.playerId));
            waited = 0f;
            while (!state.dummyCastStarted && waited < 5f)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            if (!state.dummyCastStarted)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarTrashTalkVfx the Dummy never started its cast.");
            }
            // Gives the dummy's cast half a second of real time before Trash Talk is submitted, so
            // the second cast arrives while that cast is under way.
            yield return new WaitForSecondsRealtime(0.5f);

            simulationRunner.SubmitCommand(new CastSkillCommand(state.playerId, "trashTalk", state.dummyId));
            waited = 0f;
            while (state.completedAt < 0f && waited < 8f)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            if (state.completedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarTrashTalkVfx Trash Talk never completed (interrupt cast).");
            }
            else
            {
                yield return null;
                Debug.Log(string.Format("VisualSmokeController: {0} interrupted={1}.", "-visualSmokeTemplarTrashTalkVfx", state.interrupted));
                yield return state.CaptureAfterCompletion("interrupt", 0.25f);
                yield return state.CaptureAfterCompletion("interrupt-bar", 0.4f);
            }
            yield return new WaitForSecondsRealtime(1f);

            // Provoked is cleared again, then a 3 s pause comes before the closing baseline frame.
            simulationRunner.SubmitCommand(new SetStatusCommand(state.dummyId, "provoked", 0d));
            yield return new WaitForSecondsRealtime(3f);

            float clearStart = Time.time;
            yield return state.CaptureAt("clear-p-b", clearStart, 0.1f);

            // Unsubscribed before writing, so no more boxes are added while the file is produced.
            simulationRunner.EventsDrained -= state.OnEventsDrained;
            WriteUnitBoxes(state.outputDirectory, state.boxes, "unit-bbox.json");
            yield return new WaitForSecondsRealtime(0.5f);

            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>
        /// Hides the dummy, walks the player two cells west of it, casts Truesight on the player,
        /// and captures six frames timed from the cast's start.
        /// </summary>
        private IEnumerator CaptureTruesightVfx(string outputDirectory)
        {
            var state = new TruesightCapture();
            state.owner = this;
            state.outputDirectory = outputDirectory;
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTruesightVfx requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }

            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            EntityId playerId = World.PlayerEntityId;
            state.dummyCell = simulationRunner.Arena.DummySpawnCells[0];
            // The dummy entity is found by matching the first arena dummy spawn cell against each
            // entity's position.
            EntityId dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(state.IsAtDummyCell).Id;
            DummyVisualsController dummyVisuals = FindAnyObjectByType<DummyVisualsController>();
            state.dummyTransform = FirstDummyCapsule(dummyVisuals);
            // Two cells west of the dummy: a dummy at (10,5) gives an approach cell at (8,5).
            Cell approachCell = new Cell(state.dummyCell.X - 2, state.dummyCell.Y);
            yield return WalkPlayerTo(approachCell, "-visualSmokeTruesightVfx");

            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject("VisualSmoke_Focus_TruesightVfx");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(state.dummyCell.X - 1, state.dummyCell.Y), 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            // -1 marks "not started"; only OnEventsDrained moves it.
            state.startedAt = -1f;
            simulationRunner.EventsDrained += state.OnEventsDrained;
            state.boxes = new List<KeyValuePair<string, int[]>>();
            float clearStart = Time.time;
            // Both clear frames share one start time, so they land 0.1 s and 0.4 s after it.
            yield return state.CaptureAt("clear-a", clearStart, 0.1f);
            yield return state.CaptureAt("clear-b", clearStart, 0.4f);

            // The dummy stays hidden from before the cast until the boxes have been written, when
            // it is shown again.
            simulationRunner.SubmitCommand(new SetHiddenCommand(dummyId, true));
            yield return new WaitForSecondsRealtime(0.3f);

            simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, "truesight"));
            float waited = 0f;
            while (state.startedAt < 0f && waited < 6f)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            if (state.startedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTruesightVfx Truesight never started.");
            }

            // If Truesight never started, startedAt is still -1 and the captures below are
            // anchored to that value anyway.
            float startedAt = state.startedAt;
            // Offsets run from 0.1 s to 2.2 s after the start, one frame per label.
            yield return state.CaptureAt("eye", startedAt, 0.1f);
            yield return state.CaptureAt("ring", startedAt, 0.4f);
            yield return state.CaptureAt("border", startedAt, 0.85f);
            yield return state.CaptureAt("fade", startedAt, 1.45f);
            yield return state.CaptureAt("revealed", startedAt, 2f);
            yield return state.CaptureAt("after", startedAt, 2.2f);

            simulationRunner.EventsDrained -= state.OnEventsDrained;
            WriteUnitBoxes(state.outputDirectory, state.boxes, "unit-bbox.json");
            simulationRunner.SubmitCommand(new SetHiddenCommand(dummyId, false));
            yield return new WaitForSecondsRealtime(0.5f);

            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>
        /// Casts Unearth at the cell three east of the player, waits up to 8 s for the handler to
        /// report the spawn, then saves a single screenshot. No unit boxes are collected here.
        /// </summary>
        private IEnumerator CaptureUnearthCoverage(string outputDirectory)
        {
            var state = new UnearthState();
            cameraRig.ResetToDefault();

            // First throws if no entity has the player id.
            Cell playerCell = simulationRunner.Sim.State.Entities.First(e => e.Id == World.PlayerEntityId).CurrentCell;
            // Three cells east along the same row: a player at (4,7) targets (7,7).
            Cell targetCell = new Cell(playerCell.X + 3, playerCell.Y);

            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject(string.Format("VisualSmoke_Focus_Unearth_{0}_{1}", targetCell.X, targetCell.Y));
            focus.transform.position = GridWorldMapping.CellCenterToWorld(targetCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();

            // The flag is reset before subscribing, so only this cast can set it.
            state.spawnedThisAttempt = false;
            simulationRunner.EventsDrained += state.OnEventsDrained;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "unearth", targetCell));
            float waited = 0f;
            while (!state.spawnedThisAttempt && waited < 8f)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            // Unhooked straight after the loop, whether the spawn was seen or the timeout hit.
            simulationRunner.EventsDrained -= state.OnEventsDrained;

            if (!state.spawnedThisAttempt)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnearth requested but Unearth's own Ground Effect never spawned within the timeout — capturing whatever is on screen anyway.");
            }
            else
            {
                Debug.Log("VisualSmokeController: a real Unearth cast completed and spawned its own (instantaneous) Ground Effect — capturing the burst.");
            }
            // Unlike the realtime waits elsewhere, WaitForSeconds follows Time.timeScale.
            yield return new WaitForSeconds(0.15f);

            // Captured in both outcomes, so a timeout still leaves a screenshot to inspect.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_unearth_00_real_burst.png"));

            // Puts the camera back on its earlier target before the focus object it pointed at is
            // destroyed.
            cameraRig.target = previousTarget;
            Destroy(focus);
        }
    }
}
