/*
 * Scripted Frostlock and Freeze smoke captures, each run as a coroutine that stages a scene, waits
 * for simulation outcomes and saves screenshots. The three live captures hook a small watcher onto
 * simulationRunner.EventsDrained, submit move, tuning or cast commands, and poll the watcher's
 * flags frame by frame with timeouts. A timeout logs a warning and the capture goes ahead anyway,
 * while a missing prerequisite ends the coroutine through yield break. Captures that move the
 * camera point cameraRig.target at a temporary focus object and restore the previous target at the
 * end. The gallery capture drives vfxGallery directly instead of the simulation.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        // ---------------------------------------------------------------
        // Tracks whether Freeze landed and later ran out, for the online
        // Freeze-release capture.
        // ---------------------------------------------------------------
        private sealed class FreezeWatch
        {
            /// <summary>
            /// Set only by OnEventsDrained and never cleared inside this class, so the caller
            /// resets both flags before subscribing.
            /// </summary>
            public bool frozeLanded;
            public bool thawed;
            public void OnEventsDrained(IReadOnlyList<Simulation.Events.ISimEvent> events)
            {
                foreach (Simulation.Events.ISimEvent simEvent in events)
                {
                    // Events are not filtered by entity, so a freeze applied to or expiring from
                    // any entity sets these flags. Both checks run for every event, so one drained
                    // batch can set both flags at once.
                    if (simEvent is Simulation.Events.StatusAppliedEvent applied && applied.StatusId == "freeze") frozeLanded = true;
                    if (simEvent is Simulation.Events.StatusExpiredEvent expired && expired.StatusId == "freeze") thawed = true;
                }
            }
        }


        // ---------------------------------------------------------------
        // Online Freeze-release: the Team.A client walks back and forth
        // near the rally cell, the other client casts Frostlock at it, and
        // both the frozen and the thawed moments are captured.
        // ---------------------------------------------------------------
        private IEnumerator CaptureFreezeReleaseOnlineCoverage(string outputDirectory)
        {
            FreezeWatch watch = new FreezeWatch();
            if (simulationRunner == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFreezeReleaseOnline requested but simulationRunner wasn't wired — skipping.");
                yield break;
            }
            // The panels are hidden here, again before each screenshot, and switched back on after
            // the last shot.
            if (tuningPanel != null)
            {
                if (tuningPanel.PanelRoot != null) tuningPanel.PanelRoot.SetActive(false);
                if (tuningPanel.gridOverlay != null) tuningPanel.gridOverlay.SetActive(false);
            }
            if (prepPanel != null && prepPanel.PanelRoot != null) prepPanel.PanelRoot.SetActive(false);

            // The loop runs only for a networked runner, so offline it exits at once. This wait
            // and the snapshot and target waits count scaled Time.deltaTime, while the freeze and
            // thaw waits below count unscaled time.
            float connectWait = 0f;
            while (simulationRunner.IsNetworked
                && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected)
                && connectWait < 10f)
            {
                yield return null;
                connectWait += Time.deltaTime;
            }
            if (simulationRunner.IsNetworked && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected))
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFreezeReleaseOnline requested but the connection never came up within the timeout — capturing whatever is on screen anyway.");
            }

            float snapshotWait = 0f;
            // If no snapshot arrives, the role below comes from the Team field of
            // default(EntitySnapshot).
            EntitySnapshot localSnapshot = default(EntitySnapshot);
            bool haveSnapshot = false;
            while (!haveSnapshot && snapshotWait < 5f)
            {
                haveSnapshot = simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out localSnapshot);
                if (!haveSnapshot)
                {
                    yield return null;
                    snapshotWait += Time.deltaTime;
                }
            }
            if (!haveSnapshot)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFreezeReleaseOnline requested but the local player's own snapshot never arrived within the timeout — defaulting to Team.A's own walker/tuner role.");
            }

            bool isWalker = localSnapshot.Team == Team.A;
            // The two clients stand four cells apart on the rally row. For example, rally cell
            // (10,5) puts the walker at (8,5) and the caster at (12,5). The 14 s realtime wait
            // gives the move time to finish before anything else is sent.
            int rallyOffset = isWalker ? -2 : 2;
            Cell rallyCell = new Cell(OnlineRallyCell.X + rallyOffset, OnlineRallyCell.Y);
            simulationRunner.SubmitCommand(new MoveCommand(simulationRunner.LocalEntityId, rallyCell));
            yield return new WaitForSecondsRealtime(14f);

            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-1000f);

            // Polls up to 5 s for the first player entity that isn't the local one and is on
            // another team. Only the non-walker uses the result, as its cast target.
            EntityId? remoteTarget = null;
            float targetWait = 0f;
            while (!remoteTarget.HasValue && targetWait < 5f)
            {
                foreach (EntitySnapshot entity in simulationRunner.AllEntities)
                {
                    if (!entity.Id.Equals(simulationRunner.LocalEntityId) && entity.Kind == EntityKind.Player && entity.Team != localSnapshot.Team)
                    {
                        remoteTarget = entity.Id;
                        break;
                    }
                }
                if (!remoteTarget.HasValue)
                {
                    yield return null;
                    targetWait += Time.deltaTime;
                }
            }

            // Subscribing only now, after the role and target are settled, means status events
            // from the setup phase are never counted.
            watch.frozeLanded = false;
            watch.thawed = false;
            simulationRunner.EventsDrained += watch.OnEventsDrained;
            // Only the Team.A client sends these. They set frostlock's skill delay to 0 and set
            // each of the four ladder steps, indices 0 to 3, to 100. The last argument carries the
            // ladder index, and -1 marks the non-ladder value.
            if (isWalker)
            {
                simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillDelayMs, 0d, "frostlock", null, -1));
                for (int ladderStep = 0; ladderStep < 4; ladderStep++)
                {
                    simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillEscalatingChanceLadderStep, 100d, "frostlock", null, ladderStep));
                }
            }
            // This realtime second separates the tuning commands from the cast that follows.
            yield return new WaitForSecondsRealtime(1f);

            // Without a remote target no cast is sent, and the freeze wait below runs to its 20 s
            // timeout.
            if (!isWalker && remoteTarget.HasValue)
            {
                Debug.Log(string.Format("VisualSmokeController: this client's own Warlock casts 'frostlock' at the remote Arcanist (entity {0}) for the online Freeze-release capture.", remoteTarget.Value.Value));
                simulationRunner.SubmitCommand(new CastSkillCommand(simulationRunner.LocalEntityId, "frostlock", remoteTarget.Value));
            }

            // Both roles spin here, but only the walker moves. Every 0.5 s unscaled it alternates
            // between rallyCell.Y + 3 and rallyCell.Y - 3. With rally cell (8,5) the moves go
            // (8,8), (8,2), (8,8) and so on. The inner loop exits on the frame the freeze is seen,
            // so no further move is sent after it.
            float freezeWait = 0f;
            bool stepForward = true;
            while (!watch.frozeLanded && freezeWait < 20f)
            {
                if (isWalker)
                {
                    Cell stepCell = new Cell(rallyCell.X, rallyCell.Y + (stepForward ? 3 : -3));
                    simulationRunner.SubmitCommand(new MoveCommand(simulationRunner.LocalEntityId, stepCell));
                    stepForward = !stepForward;
                }
                float stepWait = 0f;
                while (!watch.frozeLanded && stepWait < 0.5f && freezeWait < 20f)
                {
                    yield return null;
                    stepWait += Time.unscaledDeltaTime;
                    freezeWait += Time.unscaledDeltaTime;
                }
            }
            if (!watch.frozeLanded)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFreezeReleaseOnline requested but no StatusAppliedEvent(freeze) landed within the timeout — capturing whatever is on screen anyway.");
            }
            if (tuningPanel != null)
            {
                if (tuningPanel.PanelRoot != null) tuningPanel.PanelRoot.SetActive(false);
                if (tuningPanel.gridOverlay != null) tuningPanel.gridOverlay.SetActive(false);
            }
            if (prepPanel != null && prepPanel.PanelRoot != null) prepPanel.PanelRoot.SetActive(false);
            LogRemoteRigDirections("freeze_release_online_frozen");
            // The frozen shot is taken on the same frame the freeze is detected, with no settling
            // delay.
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "freeze_release_online_00_frozen.png"));

            float thawWait = 0f;
            // Nothing is submitted while waiting, so the walker issues no new moves between the
            // freeze and the thawed shot.
            while (!watch.thawed && thawWait < 15f)
            {
                yield return null;
                thawWait += Time.unscaledDeltaTime;
            }
            if (!watch.thawed)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFreezeReleaseOnline requested but no StatusExpiredEvent(freeze) landed within the timeout — capturing whatever is on screen anyway.");
            }
            // The handler is removed before the 2 s realtime pause, so the thawed shot comes 2 s
            // after the expiry was seen, or 2 s after the 15 s timeout.
            simulationRunner.EventsDrained -= watch.OnEventsDrained;
            yield return new WaitForSecondsRealtime(2f);

            if (tuningPanel != null)
            {
                if (tuningPanel.PanelRoot != null) tuningPanel.PanelRoot.SetActive(false);
                if (tuningPanel.gridOverlay != null) tuningPanel.gridOverlay.SetActive(false);
            }
            if (prepPanel != null && prepPanel.PanelRoot != null) prepPanel.PanelRoot.SetActive(false);
            LogRemoteRigDirections("freeze_release_online_thawed");
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "freeze_release_online_01_thawed_standingstill.png"));
            // The panels are switched on unconditionally, even if they were inactive when the
            // capture began.
            if (tuningPanel != null)
            {
                if (tuningPanel.PanelRoot != null) tuningPanel.PanelRoot.SetActive(true);
                if (tuningPanel.gridOverlay != null) tuningPanel.gridOverlay.SetActive(true);
            }
            if (prepPanel != null && prepPanel.PanelRoot != null) prepPanel.PanelRoot.SetActive(true);
        }


        // ---------------------------------------------------------------
        // Real Frostlock cast at the arena Dummy, recast up to five times
        // until Freeze lands, then one settled capture of the target cell.
        // ---------------------------------------------------------------
        private IEnumerator CaptureFrostlockCoverage(string outputDirectory)
        {
            FreezeSmokeState watch = new FreezeSmokeState();
            // The target is the first dummy spawn cell, so a run with no spawn cells has nothing
            // to aim at.
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFrostlock requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }
            cameraRig.ResetToDefault();
            if (tuningPanel != null) tuningPanel.SelectBlizzardTab();

            watch.targetCell = simulationRunner.Arena.DummySpawnCells[0];
            // The dummy id comes from the first simulation entity that the watch's IsTargetDummy
            // predicate accepts.
            watch.dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(watch.IsTargetDummy).Id;
            watch.frozeThisAttempt = false;
            watch.castCompletedThisAttempt = false;
            watch.frozeDurationSeconds = 0d;
            // The per-run fields are reset before subscribing, so only events from this capture
            // affect them.
            simulationRunner.EventsDrained += watch.OnEventsDrained;

            int attempt = 0;
            // Each of up to five casts waits up to 10 s scaled for the completion flag, and a cast
            // that never completes ends the loop early. frozeThisAttempt needs no reset per
            // attempt because the loop stops once it is true.
            while (!watch.frozeThisAttempt && attempt < 5)
            {
                attempt++;
                watch.castCompletedThisAttempt = false;
                simulationRunner.SubmitCommand(new CastSkillCommand(World.PlayerEntityId, "frostlock", watch.dummyId));
                float castWait = 0f;
                while (!watch.castCompletedThisAttempt && castWait < 10f)
                {
                    yield return null;
                    castWait += Time.deltaTime;
                }
                if (!watch.castCompletedThisAttempt)
                {
                    Debug.LogWarning(string.Format("VisualSmokeController: -visualSmokeFrostlock attempt {0} never completed within the timeout — stopping early.", attempt));
                    break;
                }
                if (!watch.frozeThisAttempt)
                {
                    Debug.Log(string.Format("VisualSmokeController: -visualSmokeFrostlock attempt {0} missed its escalating-chance roll — recasting once Skill Delay clears.", attempt));
                    // The pause follows a completed miss only, before the loop checks the freeze
                    // flag again. A miss on the fifth attempt still waits 2.5 s before the loop
                    // ends.
                    yield return new WaitForSeconds(2.5f);
                }
            }
            simulationRunner.EventsDrained -= watch.OnEventsDrained;

            if (!watch.frozeThisAttempt)
            {
                Debug.LogWarning(string.Format("VisualSmokeController: -visualSmokeFrostlock requested but Freeze never landed in {0} attempts (the ladder guarantees 100% by the 4th) — capturing whatever is on screen anyway.", 5));
            }
            else
            {
                Debug.Log(string.Format("VisualSmokeController: Frostlock landed Freeze on attempt {0}/{1} (duration {2:0.00}s) — capturing.", attempt, 5, watch.frozeDurationSeconds));
            }

            // The camera follows a temporary object at the target cell's centre at height 0 for
            // the settled capture, then the old target comes back and the object is destroyed.
            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject(string.Format("VisualSmoke_Focus_Frostlock_{0}_{1}", watch.targetCell.X, watch.targetCell.Y));
            focus.transform.position = GridWorldMapping.CellCenterToWorld(watch.targetCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_frostlock_00_real_freeze_landed.png"));
            cameraRig.target = previousTarget;
            Destroy(focus);
        }


        // ---------------------------------------------------------------
        // Real Frostlock hit VFX on the Dummy with the redrawn art set:
        // cast, flight and burst shots, recast until Freeze lands (up to
        // six attempts), then the climb and frozen shots plus unit boxes.
        // ---------------------------------------------------------------
        private IEnumerator CaptureFrostlockVfx(string outputDirectory)
        {
            const string flag = "-visualSmokeFrostlockVfx";
            // capture carries the output directory, the dummy and the per-attempt state shared by
            // its event handler and shot helper.
            FrostlockCapture capture = new FrostlockCapture();
            capture.owner = this;
            capture.outputDirectory = outputDirectory;
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFrostlockVfx requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }
            if (tuningPanel != null) tuningPanel.SetArtSet(VfxArtSet.Redrawn);

            EntityId casterId = World.PlayerEntityId;
            capture.dummyId = default(EntityId);
            capture.dummyCell = default(Cell);
            capture.dummyTransform = null;
            yield return PlaceCasterWestOfDummy(flag, 4, capture.OnCasterPlaced);

            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject("VisualSmoke_Focus_FrostlockVfx");
            // The focus sits one cell west of the dummy. A dummy at (10,4) gives a focus at (9,4).
            focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(capture.dummyCell.X - 1, capture.dummyCell.Y), 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            capture.boxes = new List<KeyValuePair<string, int[]>>();
            // A completedAt of -1 means no cast completion has been seen yet. The loop below tests
            // for values below zero.
            capture.completedAt = -1f;
            capture.froze = false;
            simulationRunner.EventsDrained += capture.OnEventsDrained;
            float clearStartedAt = Time.time;
            // Both clear shots use one reference time and differ only by their offsets of 0.1 and
            // 0.4.
            yield return capture.CaptureShot("clear-a", clearStartedAt, 0.1f);
            yield return capture.CaptureShot("clear-b", clearStartedAt, 0.4f);

            bool missCaptured = false;
            // Up to six casts are made. The loop condition ends it as soon as capture.froze is
            // set, and each attempt starts by clearing completedAt and froze.
            for (int attempt = 0; attempt < 6 && !capture.froze; attempt++)
            {
                capture.completedAt = -1f;
                capture.froze = false;
                simulationRunner.SubmitCommand(new CastSkillCommand(casterId, "frostlock", capture.dummyId));
                // On the first attempt only, cast.png is taken about 0.07 s of scaled time after
                // the submit, at end of frame. A completion already recorded by then means the
                // shot missed the cast phase, which triggers the warning.
                if (attempt == 0)
                {
                    float castStartedAt = Time.time;
                    while (Time.time - castStartedAt < 0.07f) yield return null;
                    yield return new WaitForEndOfFrame();
                    if (capture.completedAt >= 0f)
                    {
                        Debug.LogWarning("VisualSmokeController: -visualSmokeFrostlockVfx the cast had already completed when cast.png was taken.");
                    }
                    SaveShot(Path.Combine(capture.outputDirectory, "cast.png"));
                }

                float completeWait = 0f;
                // Waits up to 6 s scaled for completion. A timeout breaks out of the loop, which
                // still reaches the cleanup below.
                while (capture.completedAt < 0f && completeWait < 6f)
                {
                    yield return null;
                    completeWait += Time.deltaTime;
                }
                if (capture.completedAt < 0f)
                {
                    Debug.LogWarning(string.Format("VisualSmokeController: {0} Frostlock never completed (attempt {1}).", flag, attempt));
                    break;
                }

                // This local copy gives every shot of this attempt the same reference time.
                float completedAt = capture.completedAt;
                // The first attempt records flight at 0.2 and burst at 0.45 after completion.
                // Later attempts record one shot at 0.45, named burst-freeze on a freeze or
                // burst-N on a miss, for example burst-2 for attempt 2.
                if (attempt == 0)
                {
                    yield return capture.CaptureShot("flight", completedAt, 0.2f);
                    yield return capture.CaptureShot("burst", completedAt, 0.45f);
                }
                else
                {
                    yield return capture.CaptureShot(capture.froze ? "burst-freeze" : "burst-" + attempt, completedAt, 0.45f);
                }
                Debug.Log(string.Format("VisualSmokeController: {0} attempt {1} froze={2}.", flag, attempt, capture.froze));
                // The frost burst is hidden for the two climb shots and shown again before the
                // frozen shots.
                if (capture.froze) HitVisualsController.DebugHideFrostBurst = true;

                if (!capture.froze)
                {
                    if (!missCaptured)
                    {
                        missCaptured = true;
                        // Only the first miss is copied, overwriting any existing file. Attempt 0
                        // copies burst.png and attempt 3 copies burst-3.png.
                        string burstName = attempt == 0 ? "burst.png" : "burst-" + attempt + ".png";
                        File.Copy(Path.Combine(capture.outputDirectory, burstName), Path.Combine(capture.outputDirectory, "miss-burst.png"), true);
                    }
                    yield return new WaitForSecondsRealtime(2f);
                }
                else
                {
                    // After a freeze the shots land at 0.55, 0.66, 1.5 and 3 s after completion,
                    // and then the loop condition ends the attempts.
                    yield return capture.CaptureShot("climb", completedAt, 0.55f);
                    yield return capture.CaptureShot("climb-late", completedAt, 0.66f);
                    HitVisualsController.DebugHideFrostBurst = false;
                    yield return capture.CaptureShot("frozen-1", completedAt, 1.5f);
                    yield return capture.CaptureShot("frozen-2", completedAt, 3f);
                }
            }

            HitVisualsController.DebugHideFrostBurst = false;
            // With no miss in this run, a miss-burst.png left in the directory by an earlier run
            // is deleted, so the folder holds no outdated miss shot.
            if (!missCaptured)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFrostlockVfx no miss attempt happened, miss-burst.png was not written.");
                string missPath = Path.Combine(capture.outputDirectory, "miss-burst.png");
                if (File.Exists(missPath)) File.Delete(missPath);
            }
            if (!capture.froze)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFrostlockVfx the Dummy never froze.");
            }
            simulationRunner.EventsDrained -= capture.OnEventsDrained;
            // The boxes collected across all shots are written once, after the handler has been
            // removed.
            WriteUnitBoxes(capture.outputDirectory, capture.boxes, "unit-bbox.json");
            yield return new WaitForSecondsRealtime(0.5f);
            cameraRig.target = previousTarget;
            Destroy(focus);
        }


        // ---------------------------------------------------------------
        // Frozen block in the VFX gallery: apply, hold and break, with the
        // redrawn art set.
        // ---------------------------------------------------------------
        private IEnumerator CaptureFrozenBlockGallery(string outputDirectory)
        {
            ShotScheduler shots = new ShotScheduler();
            shots.outputDirectory = outputDirectory;
            // The variant argument is applied before the wiring check, so it runs even when the
            // capture is skipped.
            ApplyFrozenBlockVariantArg();
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFrozenBlockGallery requested but vfxGallery/tuningPanel wasn't wired - skipping.");
                yield break;
            }

            // Counts down up to 5 s scaled and then continues without a warning, even if the
            // gallery never became ready.
            float readyWait = 5f;
            while (!vfxGallery.IsReady && readyWait > 0f)
            {
                yield return null;
                readyWait -= Time.deltaTime;
            }

            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject("VisualSmoke_FrozenGalleryFocus");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(vfxGallery.GalleryCell,
                vfxGallery.realSimulationRunner != null ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell) : 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            vfxGallery.SelectSkill("frozen");
            yield return new WaitForSecondsRealtime(0.3f);

            vfxGallery.FireStatusApplied();
            // The three hold shots are timed from the apply call at 0.25, 1.5 and 4.45 s. The
            // break shot is timed from a fresh Time.time taken after FireStatusEndedBroken, at
            // 0.12 s.
            float appliedAt = Time.time;
            yield return shots.CaptureShot("gallery-1", appliedAt, 0.25f);
            yield return shots.CaptureShot("gallery-2", appliedAt, 1.5f);
            yield return shots.CaptureShot("gallery-3", appliedAt, 4.45f);
            vfxGallery.FireStatusEndedBroken();
            yield return shots.CaptureShot("gallery-break", Time.time, 0.12f);

            cameraRig.target = previousTarget;
            Destroy(focus);
        }
    }
}
