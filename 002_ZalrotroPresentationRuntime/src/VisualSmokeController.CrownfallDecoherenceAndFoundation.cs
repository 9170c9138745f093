/*
 * Drives the running player through scripted screenshot sequences. The Crownfall sequence poses
 * the camera by hand at preset views. It then follows temporary target objects placed on grid
 * cells, walks the player to a stand cell and casts a Blizzard across to another cell. The
 * Decoherence sequence switches the prep panel to Arcanist, places the caster near a dummy and
 * casts Decoherence twice, timing each still from the moment the cast completes. The foundation
 * sequences capture the prep, round and potion panels offline, then online after loadout and
 * potion commands. Each sequence that retargets the camera rig restores its previous target at the
 * end, and every EventsDrained subscription is removed after its wait.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Gated CI visual-smoke seam. When requested via CLI it drives the
    /// running player's camera, panels and simulation through a fixed set of
    /// stills (Crownfall Isles viewpoints and a Blizzard cast, the Arcanist
    /// Decoherence VFX, the foundation prep/round/potion panels offline and
    /// online) using the same command paths as normal play.
    /// </summary>
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Reports its still count through onCount because a coroutine cannot return a value; it
        /// reports 0 when the arena check fails. On a full run the count is one per preview view,
        /// plus seven spot shots, two Blizzard shots and two zoom-out shots.
        /// </summary>
        private IEnumerator CaptureCrownfallCoverage(string outputDirectory, Action<int> onCount)
        {
            var blizzardWatch = new BlizzardLandingWatch();
            int captured = 0;
            // Every cell used below is a fixed Crownfall Isles coordinate, so the sequence is
            // skipped on any other arena.
            if (simulationRunner.ArenaId != ArenaId.CrownfallIsles)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCrownfall requested but the loaded arena isn't Crownfall Isles — skipping.");
                onCount(0);
                yield break;
            }

            Camera camera = cameraRig.rig;
            DebugPanelController debugPanel = FindFirstObjectByType<DebugPanelController>();
            // The rig stays disabled while the camera is posed by hand, so its own positioning
            // does not overwrite the transform set in the loop below.
            cameraRig.enabled = false;
            if (debugPanel != null)
            {
                debugPanel.gameObject.SetActive(false);
            }
            if (tuningPanel != null)
            {
                tuningPanel.gameObject.SetActive(false);
                if (tuningPanel.gridOverlay != null)
                {
                    tuningPanel.gridOverlay.SetActive(false);
                }
            }

            float previousFieldOfView = camera.fieldOfView;
            foreach (var (viewName, position, lookAt) in CrownfallPreviewViews)
            {
                // The view tuples keep height in their third component, so it becomes Unity's y
                // axis and the second component becomes z; a tuple of (10, 20, 5) lands at world
                // (10, 5, 20).
                camera.transform.position = new Vector3(position.x, position.z, position.y);
                camera.transform.LookAt(new Vector3(lookAt.x, lookAt.z, lookAt.y));
                // Every preview uses the same fixed field of view, and the previous value is put
                // back once the loop ends.
                camera.fieldOfView = 35f;
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "ci_view_" + viewName + ".png"));
                captured++;
            }

            camera.fieldOfView = previousFieldOfView;
            if (debugPanel != null)
            {
                debugPanel.gameObject.SetActive(true);
            }
            if (tuningPanel != null)
            {
                tuningPanel.gameObject.SetActive(true);
                if (tuningPanel.gridOverlay != null)
                {
                    tuningPanel.gridOverlay.SetActive(true);
                }
            }
            cameraRig.enabled = true;

            // Kept so the rig can be pointed back at its original target once the spot and crown
            // shots are done.
            Transform previousTarget = cameraRig.target;
            var layout = simulationRunner.Arena;
            // The two spawn spots take the central cell of each team's spawn area, while the
            // remaining spots use fixed cells.
            var spots = new (string name, Cell cell)[]
            {
                ("team_a_spawn", CentralCell(layout.GetTeamSpawnCells(Team.A))),
                ("team_b_spawn", CentralCell(layout.GetTeamSpawnCells(Team.B))),
                ("balcony", new Cell(45, 20)),
                ("prow", new Cell(35, 57)),
                ("fork", new Cell(35, 20)),
                ("watch", new Cell(60, 37)),
                ("stepping_stones", new Cell(12, 52)),
            };
            foreach (var (spotName, spotCell) in spots)
            {
                // A throwaway GameObject serves as the rig target, placed at the cell centre on
                // sampled terrain height. It is destroyed right after its still is taken.
                var spot = new GameObject("VisualSmoke_" + spotName);
                spot.transform.position = GridWorldMapping.CellCenterToWorld(spotCell, simulationRunner.SampleTerrainHeight(spotCell));
                cameraRig.target = spot.transform;
                // Resetting after each retarget gives every spot the same default framing around
                // its new target.
                cameraRig.ResetToDefault();
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "ci_game_" + spotName + ".png"));
                captured++;
                Destroy(spot);
            }

            cameraRig.target = previousTarget;
            var standCell = new Cell(46, 21);
            var blizzardCell = new Cell(40, 29);
            // The player must reach the stand cell before the cast, so the coroutine waits for
            // arrival first.
            simulationRunner.SubmitMoveTo(standCell);
            yield return WaitForArrival(standCell);

            if (tuningPanel != null)
            {
                tuningPanel.SelectBlizzardTab();
            }
            // Clearing spawned before subscribing stops a value left over from an earlier run from
            // ending the wait below at once.
            blizzardWatch.spawned = null;
            simulationRunner.EventsDrained += blizzardWatch.OnEventsDrained;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", blizzardCell));
            float waited = 0f;
            // Polls once per frame for up to 10 seconds of scaled time. The handler is
            // unsubscribed afterwards whether or not the Blizzard landed.
            while (!blizzardWatch.spawned.HasValue && waited < 10f)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            simulationRunner.EventsDrained -= blizzardWatch.OnEventsDrained;
            if (!blizzardWatch.spawned.HasValue)
            {
                Debug.LogWarning("VisualSmokeController: the Crownfall Blizzard never landed — capturing anyway.");
            }

            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "ci_blizzard_across_void.png"));
            captured++;
            // A negative zoom widens the view for the second Blizzard still.
            cameraRig.ApplyZoom(-3f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "ci_blizzard_across_void_wide.png"));
            captured++;

            var crownCell = new Cell(35, 39);
            var crown = new GameObject("VisualSmoke_crown");
            crown.transform.position = GridWorldMapping.CellCenterToWorld(crownCell, simulationRunner.SampleTerrainHeight(crownCell));
            cameraRig.target = crown.transform;
            cameraRig.ResetToDefault();
            // The oversized negative zoom is what the file name records as maximum zoom-out,
            // framed on the crown cell.
            cameraRig.ApplyZoom(-1000f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "ci_max_zoomout.png"));
            captured++;
            // A horizontal drag rotates the view before the same zoomed-out still is taken again.
            cameraRig.ApplyDrag(540f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "ci_max_zoomout_yaw135.png"));
            captured++;

            cameraRig.target = previousTarget;
            Destroy(crown);
            cameraRig.ResetToDefault();
            onCount(captured);
        }

        /// <summary>
        /// The capture object holds the state shared between this coroutine, its EventsDrained
        /// handler and CaptureShot. That state includes the ids, cell, collected boxes, completion
        /// time and stripped count.
        /// </summary>
        private IEnumerator CaptureDecoherenceVfx(string outputDirectory)
        {
            var capture = new DecoherenceCapture();
            capture.owner = this;
            capture.outputDirectory = outputDirectory;
            // A dummy spawn cell is required because the caster is placed relative to the dummy.
            if (prepPanel == null || simulationRunner == null || simulationRunner.Arena == null
                || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeDecoherenceVfx requested but prepPanel/simulationRunner/dummySpawnCells are missing — skipping.");
                yield break;
            }

            // Switches to the Redrawn art set and hides the tuning and prep panels and the grid
            // overlay, so the stills show only the world.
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
            // Cycles the class at most 8 times; if Arcanist is never reached the sequence logs a
            // warning and carries on with whatever class is current.
            for (int attempt = 0; prepPanel.CurrentClassId != "Arcanist" && attempt < 8; attempt++)
            {
                prepPanel.DebugCycleClass();
            }
            if (prepPanel.CurrentClassId != "Arcanist")
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeDecoherenceVfx never reached Arcanist (ended on " + prepPanel.CurrentClassId + ").");
            }
            yield return new WaitForSecondsRealtime(0.3f);

            // The placement fields are reset to defaults, so the values read afterwards come only
            // from this placement's OnCasterPlaced callback.
            capture.playerId = World.PlayerEntityId;
            capture.dummyId = default(EntityId);
            capture.dummyCell = default(Cell);
            capture.dummyTransform = null;
            yield return PlaceCasterWestOfDummy("-visualSmokeDecoherenceVfx", 4, capture.OnCasterPlaced);

            // Infinite SP lets both Decoherence casts below go through without any resource wait.
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(capture.playerId, true));
            Transform previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_DecoherenceVfx");
            // The camera focuses one cell west of the dummy at height 0, between the caster and
            // its target.
            focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(capture.dummyCell.X - 1, capture.dummyCell.Y), 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            // A completedAt of -1 means the cast has not completed yet. Boxes gathered by the
            // handler are written to unit-bbox.json at the end.
            capture.boxes = new List<KeyValuePair<string, int[]>>();
            capture.completedAt = -1f;
            capture.stripped = 0;
            simulationRunner.EventsDrained += capture.OnEventsDrained;
            // Sets three statuses on the dummy for 60 each before the first cast; the stripped
            // count is logged once the cast completes.
            foreach (string statusId in new[] { "overcharge", "halo", "divineHaste" })
            {
                simulationRunner.SubmitCommand(new SetStatusCommand(capture.dummyId, statusId, 60d));
            }
            yield return new WaitForSecondsRealtime(1f);

            simulationRunner.SubmitCommand(new CastSkillCommand(capture.playerId, "decoherence", capture.dummyId));
            float castTime = 0f;
            // Waits up to 8 seconds of scaled time for the handler to record completion.
            while (capture.completedAt < 0f && castTime < 8f)
            {
                yield return null;
                castTime += Time.deltaTime;
            }
            if (capture.completedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeDecoherenceVfx Decoherence never completed.");
            }
            else
            {
                // Shot offsets are measured from the recorded completion time rather than from the
                // elapsed wait.
                castTime = capture.completedAt;
                yield return null;
                var hitVisuals = FindAnyObjectByType<HitVisualsController>();
                // Travel is read from the first active Arcanist visual, with 0.2 as the fallback
                // when none is active.
                float travel = hitVisuals != null && hitVisuals.ArcanistActiveVisualCount > 0
                    ? hitVisuals.ArcanistDecoherenceTravel(0) : 0.2f;
                Debug.Log(string.Format("VisualSmokeController: {0} stripped={1} travel={2:0.000}.",
                    "-visualSmokeDecoherenceVfx", capture.stripped, travel));
                // With travel 0.2 the shots fall 0.1, 0.24, 0.4, 0.6 and 0.8 after completion.
                yield return capture.CaptureShot("bolt", castTime, travel * 0.5f);
                yield return capture.CaptureShot("arrival", castTime, travel + 0.04f);
                yield return capture.CaptureShot("glyphs-0.2", castTime, travel + 0.2f);
                yield return capture.CaptureShot("glyphs-0.4", castTime, travel + 0.4f);
                yield return capture.CaptureShot("glyphs-0.6", castTime, travel + 0.6f);
            }
            yield return new WaitForSecondsRealtime(2.5f);

            // completedAt is reset so the loop waits for the second cast's completion rather than
            // the first one's. If this cast never completes, its still is skipped without a
            // warning.
            capture.completedAt = -1f;
            simulationRunner.SubmitCommand(new CastSkillCommand(capture.playerId, "decoherence", capture.dummyId));
            float secondCastTime = 0f;
            while (capture.completedAt < 0f && secondCastTime < 8f)
            {
                yield return null;
                secondCastTime += Time.deltaTime;
            }
            if (capture.completedAt >= 0f)
            {
                secondCastTime = capture.completedAt;
                yield return null;
                var hitVisuals = FindAnyObjectByType<HitVisualsController>();
                float travel = hitVisuals != null && hitVisuals.ArcanistActiveVisualCount > 0
                    ? hitVisuals.ArcanistDecoherenceTravel(0) : 0.2f;
                yield return capture.CaptureShot("none", secondCastTime, travel + 0.04f);
            }
            yield return new WaitForSecondsRealtime(3f);

            // The clear stills are timed from the current time instead of a cast, at 0.1 and 0.5
            // later.
            float clearTime = Time.time;
            yield return capture.CaptureShot("clear-p-a", clearTime, 0.1f);
            yield return capture.CaptureShot("clear-p-b", clearTime, 0.5f);
            // Unsubscribing before the write keeps the box list from changing while it is
            // serialized.
            simulationRunner.EventsDrained -= capture.OnEventsDrained;
            WriteUnitBoxes(capture.outputDirectory, capture.boxes, "unit-bbox.json");
            yield return new WaitForSecondsRealtime(0.5f);

            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>
        /// The prep panel and round HUD stills are taken back-to-back with no command between them.
        /// A 5/5 loadout is then submitted before the potion panel still.
        /// </summary>
        private IEnumerator CaptureFoundationCoverage(string outputDirectory)
        {
            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_foundation_00_prep_panel.png"));
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_foundation_01_round_hud.png"));
            simulationRunner.SubmitCommand(new SubmitLoadoutCommand(World.PlayerEntityId, 5, 5));
            yield return new WaitForSecondsRealtime(0.2f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_foundation_02_potion_panel_offline_zero_capacity.png"));
        }

        private IEnumerator CaptureFoundationOnlineCoverage(string outputDirectory)
        {
            cameraRig.ResetToDefault();
            float waited = 0f;
            // Polls every 0.2 seconds of real time, up to 100 polls. waited counts poll steps, not
            // measured time.
            while ((simulationRunner.Network == null || !simulationRunner.Network.IsConnected) && waited < 20f)
            {
                yield return new WaitForSecondsRealtime(0.2f);
                waited += 0.2f;
            }
            if (simulationRunner.Network == null || !simulationRunner.Network.IsConnected)
            {
                Debug.LogError("VisualSmokeController: -visualSmokeFoundationOnline gave up waiting for Network.IsConnected after 20s.");
                yield break;
            }

            // Online play uses the runner's local entity id instead of the world's player id.
            EntityId localId = simulationRunner.LocalEntityId;
            simulationRunner.SubmitCommand(new SubmitLoadoutCommand(localId, 5, 5));
            yield return new WaitForSecondsRealtime(0.3f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_foundation_online_00_prep_loadout_accepted.png"));

            // HP and SP potions are used 0.15 seconds apart so both show in the potion-pump still.
            simulationRunner.SubmitCommand(new UsePotionCommand(localId, PotionType.Hp));
            yield return new WaitForSecondsRealtime(0.15f);
            simulationRunner.SubmitCommand(new UsePotionCommand(localId, PotionType.Sp));
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_foundation_online_01_potion_pump.png"));

            // Waits out RoundStartWaitSeconds so the round has started, then resubmits a loadout
            // for the still named after a rejected resubmit.
            yield return new WaitForSecondsRealtime(RoundStartWaitSeconds);
            simulationRunner.SubmitCommand(new SubmitLoadoutCommand(localId, 20, 20));
            yield return new WaitForSecondsRealtime(0.3f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_foundation_online_02_round_locked_resubmit_rejected.png"));
        }
    }
}
