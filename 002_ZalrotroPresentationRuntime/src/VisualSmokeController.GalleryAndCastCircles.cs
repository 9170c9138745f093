/*
 * Drives the visual smoke screenshot coroutines. Each one checks that its objects are wired, waits
 * for the VFX gallery where it needs it, and points a camera at a fixed view or at the gallery
 * cell. It then fires casts under chosen viewer modes and yields CaptureAfterSettling with a named
 * PNG under outputDirectory. The camera rig, the debug and tuning panels and the gallery are
 * shared state that these methods change and then restore or reset near their end, so each
 * coroutine must be run to completion for that to happen. The Ruined Town run also walks the
 * player between stops and logs frame-time statistics for each walk.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Takes a single comparison still, either the fixed Crownfall overview or an arena-centred
        /// high-angle view. With no rig wired it logs a warning and ends without capturing or
        /// changing anything.
        /// </summary>
        private IEnumerator CaptureWebComparisonView(string outputDirectory)
        {
            if (cameraRig == null || cameraRig.rig == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCompareWeb requested but cameraRig/cameraRig.rig wasn't wired — skipping.");
                yield break;
            }

            var camera = cameraRig.rig;
            // Saved so the rig's earlier enabled state, not simply true, is put back at the end.
            var wasRigEnabled = cameraRig.enabled;
            // Stop the follow/pitch rig fighting this test's manually driven transform.
            cameraRig.enabled = false;
            // The debug panel is found at runtime rather than wired, and it may be absent. It is
            // hidden here so it stays out of the shot and is shown again after the capture.
            var debugPanel = FindFirstObjectByType<DebugPanelController>();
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

            // Position, rotation and field of view are saved so the view can be restored after the
            // capture. That restore only runs if the coroutine is not stopped first.
            var originalPosition = camera.transform.position;
            var originalRotation = camera.transform.rotation;
            var originalFov = camera.fieldOfView;
            // Crownfall gets a fixed overview of the whole island; other arenas get the high-angle
            // RO-camera framing centered on the arena.
            var arena = simulationRunner.Arena;
            // The fallback size of 68 by 72 is used when no arena is loaded, so the centred
            // framing below still has numbers to work with.
            int arenaWidth = arena != null ? arena.Width : 68;
            int arenaHeight = arena != null ? arena.Height : 72;
            if (simulationRunner.ArenaId == ArenaId.CrownfallIsles)
            {
                var center = new Vector3(35.5f, 84f, -36f);
                var lookTarget = new Vector3(35.5f, -4f, 36f);
                camera.transform.position = center;
                camera.transform.LookAt(lookTarget);
                camera.fieldOfView = 35f;
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "compare_unity_overview.png"));
            }
            else
            {
                // With the 68 by 72 fallback the camera sits at (34, 48, -10) and looks at (34, 0,
                // 30). That places it 40 units south of the target and 48 units up.
                var center = new Vector3(arenaWidth / 2f, 48f, arenaHeight / 2f - 46f);
                var lookTarget = new Vector3(arenaWidth / 2f, 0f, arenaHeight / 2f - 6f);
                camera.transform.position = center;
                camera.transform.LookAt(lookTarget);
                camera.fieldOfView = 35f;
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "compare_unity_ro_camera.png"));
            }

            // Puts back the saved transform and field of view in one call, after the capture has
            // finished.
            camera.transform.SetPositionAndRotation(originalPosition, originalRotation);
            camera.fieldOfView = originalFov;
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
            cameraRig.enabled = wasRigEnabled;
        }

        /// <summary>
        /// Captures fixed Ruined Town views, walks the player to each stop and captures a gameplay
        /// shot there, then takes one zoomed-out shot. The total number of images goes to onCount
        /// once at the end, or 0 when the loaded arena is another one.
        /// </summary>
        private IEnumerator CaptureRuinedTownCoverage(string outputDirectory, System.Action<int> onCount)
        {
            int count = 0;
            if (simulationRunner.ArenaId != ArenaId.RuinedTown)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeRuinedTown requested but the loaded arena isn't Ruined Town; skipping.");
                onCount(0);
                yield break;
            }

            var camera = cameraRig.rig;
            var debugPanel = FindFirstObjectByType<DebugPanelController>();
            // Here the rig's previous enabled state is not saved. It is set back to true at the
            // end of the fixed views.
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
            var originalFov = camera.fieldOfView;
            // The test UI is hidden only for the fixed views and shown again before the walking
            // stops are captured.
            SetClosedTestUiDisplayed(false);

            // x/y in Pos/Look are the ground plane and z is height.
            var views = new (string Name, Vector3 Pos, Vector3 Look, float Fov)[]
            {
                ("overview", new Vector3(40f, -40f, 125f), new Vector3(40f, 44f, 0f), 35f),
                ("overview_steep", new Vector3(40f, 4f, 150f), new Vector3(40f, 42f, 0f), 35f),
                ("overview_south", new Vector3(40f, -10f, 70f), new Vector3(40f, 30f, 0f), 35f),
                ("overview_north", new Vector3(40f, 94f, 70f), new Vector3(40f, 54f, 0f), 35f),
                ("square_high", new Vector3(40f, 22f, 36f), new Vector3(40f, 42f, 0f), 35f),
                ("chapel_high", new Vector3(14f, 24f, 34f), new Vector3(14f, 42f, 0f), 35f),
                ("market_high", new Vector3(65f, 24f, 34f), new Vector3(65f, 42f, 0f), 35f),
            };
            foreach (var view in views)
            {
                var (name, pos, look, fov) = view;
                // Swaps y and z to turn the table's ground-plane-plus-height layout into world
                // space. For example, the overview Pos (40, -40, 125) becomes world (40, 125,
                // -40), and its Look (40, 44, 0) becomes (40, 0, 44).
                camera.transform.position = new Vector3(pos.x, pos.z, pos.y);
                camera.transform.LookAt(new Vector3(look.x, look.z, look.y));
                camera.fieldOfView = fov;
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "rt_view_" + name + ".png"));
                count++;
            }
            camera.fieldOfView = originalFov;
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
            // Turns the rig back on so the gameplay shots use its normal framing.
            cameraRig.enabled = true;
            SetClosedTestUiDisplayed(true);

            foreach (var stop in RuinedTownStops)
            {
                var (name, x, y) = stop;
                var cell = new Zalrotro.Simulation.Grid.Cell(x, y);
                // The move is submitted once, and the loop below then polls every frame until the
                // player arrives or 60 seconds pass.
                simulationRunner.SubmitMoveTo(cell);
                // The deadline uses scaled Time.time, while the recorded frame times use unscaled
                // delta time.
                var deadline = Time.time + 60f;
                var frameMs = new List<float>(4096);
                while (Time.time < deadline)
                {
                    // Stops only when a snapshot exists, the player is not moving and it stands on
                    // the target cell. The arriving frame itself is not added to frameMs.
                    if (simulationRunner.TryGetEntitySnapshot(World.PlayerEntityId, out var current) && !current.IsMoving && current.CurrentCell.Equals(cell))
                    {
                        break;
                    }
                    frameMs.Add(Time.unscaledDeltaTime * 1000f);
                    yield return null;
                }
                // Drop the first 10 frames of the walk, then report the average fps, the fps of the
                // slowest 1% of frames and the worst frame time.
                if (frameMs.Count > 30)
                {
                    frameMs.RemoveRange(0, 10);
                    float total = 0f;
                    foreach (float ms in frameMs) total += ms;
                    frameMs.Sort();
                    // The slowest 1% is at least one frame. For example, 250 recorded frames
                    // become 240 after dropping the first 10, so p1Count is 2 and p1LowFps is 1000
                    // divided by the mean of the two largest times.
                    int p1Count = Mathf.Max(1, frameMs.Count / 100);
                    float p1 = 0f;
                    for (int i = frameMs.Count - p1Count; i < frameMs.Count; i++) p1 += frameMs[i];
                    // After the ascending sort, the last entry is the worst frame, so maxMs reads
                    // it directly. The average fps comes from the mean of every kept frame, not
                    // from the count of frames per second.
                    Debug.Log($"RT_FPS stop={name} frames={frameMs.Count} avgFps={1000f / (total / frameMs.Count):0.0} p1LowFps={1000f / (p1 / p1Count):0.0} maxMs={frameMs[frameMs.Count - 1]:0.0}");
                }
                // Only warns when a snapshot is available and the player is off the target cell.
                // The gameplay shot below is taken either way.
                if (simulationRunner.TryGetEntitySnapshot(World.PlayerEntityId, out var finalSnapshot) && !finalSnapshot.CurrentCell.Equals(cell))
                {
                    Debug.LogWarning($"VisualSmokeController: Ruined Town stop {name} not reached; Player at ({finalSnapshot.CurrentCell.X},{finalSnapshot.CurrentCell.Y}).");
                }
                // Resets the camera before each stop's shot so every gameplay capture starts from
                // the same framing.
                cameraRig.ResetToDefault();
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "rt_game_" + name + ".png"));
                count++;
            }

            // Applies a large negative zoom for the rt_max_zoomout image. The final count is 7
            // fixed views, plus one per stop, plus this one.
            cameraRig.ApplyZoom(-1000f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "rt_max_zoomout.png"));
            count++;
            cameraRig.ResetToDefault();
            onCount(count);
        }

        /// <summary>
        /// Shows the gallery's cast and ground effects in both art sets, then as seen by the enemy
        /// team and by a spectator, and restores the camera target at the end.
        /// </summary>
        private IEnumerator CaptureVfxGalleryCoverage(string outputDirectory)
        {
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeVfxGallery requested but vfxGallery/tuningPanel wasn't wired — skipping.");
                yield break;
            }

            // The wait counts scaled frame time, up to about five seconds, and goes on even if the
            // gallery is still not ready.
            float timeoutSeconds = 5f;
            while (!vfxGallery.IsReady && timeoutSeconds > 0f)
            {
                timeoutSeconds -= Time.deltaTime;
                yield return null;
            }
            if (!vfxGallery.IsReady)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeVfxGallery requested but the VFX sheet never finished loading within the timeout — capturing whatever is on screen anyway.");
            }

            var originalTarget = cameraRig.target;
            // A temporary focus object gives the camera rig a target at the gallery cell, because
            // the rig follows a Transform rather than a cell.
            var focusGo = new GameObject("VisualSmoke_VfxGalleryFocus");
            // The cell centre is lifted to the sampled terrain height when the gallery has a real
            // simulation runner, and to 0 otherwise.
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(
                vfxGallery.GalleryCell,
                vfxGallery.realSimulationRunner != null ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell) : 0f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();

            // One cast and ground spawn are kept alive across both art-set captures, so the two
            // images differ only in art set.
            vfxGallery.FireCastStart();
            vfxGallery.FireGroundSpawn();
            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_vfxgallery_01_ro_original.png"));
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_vfxgallery_02_redrawn.png"));
            // The art set goes back to RoOriginal before the cast ends, so the later viewer-mode
            // shots use it.
            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);
            vfxGallery.FireCastEnd();
            yield return null;

            // The two flags are enemy team and spectator, in the same order as the viewer table in
            // CaptureGroundCastCircleViewers. This call selects enemy-team viewing.
            vfxGallery.SetViewerModeForSmokeCapture(true, false);
            vfxGallery.FireCastStart();
            vfxGallery.FireGroundSpawn();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_vfxgallery_03_enemy_team.png"));
            vfxGallery.FireCastEnd();
            yield return null;

            vfxGallery.SetViewerModeForSmokeCapture(false, true);
            vfxGallery.FireCastStart();
            vfxGallery.FireGroundSpawn();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_vfxgallery_04_spectator.png"));
            vfxGallery.FireCastEnd();
            // The ground effect is expired only after the last capture, and the viewer mode is
            // cleared so the gallery is left in own-team mode.
            vfxGallery.FireGroundExpire();
            vfxGallery.SetViewerModeForSmokeCapture(false, false);

            // The original target is restored before the focus object is destroyed, so the rig
            // never holds a destroyed Transform.
            cameraRig.target = originalTarget;
            Destroy(focusGo);
        }

        /// <summary>
        /// Captures one cast circle per entry in AllCastCircleSkills, in the Redrawn art set and in
        /// own-team viewer mode, each named after its skill id.
        /// </summary>
        private IEnumerator CaptureAllCastCircles(string outputDirectory)
        {
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAllCastCircles requested but vfxGallery/tuningPanel wasn't wired — skipping.");
                yield break;
            }

            // Unlike the other gallery captures, a timeout here is not logged, and capturing goes
            // ahead anyway.
            float timeoutSeconds = 5f;
            while (!vfxGallery.IsReady && timeoutSeconds > 0f)
            {
                timeoutSeconds -= Time.deltaTime;
                yield return null;
            }

            var originalTarget = cameraRig.target;
            var focusGo = new GameObject("VisualSmoke_AllCastCirclesFocus");
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(
                vfxGallery.GalleryCell,
                vfxGallery.realSimulationRunner != null ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell) : 0f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            vfxGallery.SetViewerModeForSmokeCapture(false, false);

            foreach (var skillId in AllCastCircleSkills)
            {
                vfxGallery.SelectSkill(skillId);
                vfxGallery.FireCastStart();
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "castcircle-" + skillId + ".png"));
                vfxGallery.FireCastEnd();
                // Two frames pass after each cast end before the next skill is selected and cast.
                yield return null;
                yield return null;
            }

            // The Redrawn art set chosen above is left selected when this method returns.
            cameraRig.target = originalTarget;
            Destroy(focusGo);
        }

        /// <summary>
        /// Saves six cast-circle images: starfall as ally, enemy and spectator, iceField for the
        /// enemy team, and mudsnare as ally and enemy.
        /// </summary>
        private IEnumerator CaptureGroundCastCircleViewers(string outputDirectory)
        {
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeGroundCastCircleViewers requested but vfxGallery/tuningPanel wasn't wired — skipping.");
                yield break;
            }

            float timeoutSeconds = 5f;
            while (!vfxGallery.IsReady && timeoutSeconds > 0f)
            {
                timeoutSeconds -= Time.deltaTime;
                yield return null;
            }

            var originalTarget = cameraRig.target;
            var focusGo = new GameObject("VisualSmoke_GroundCastCircleFocus");
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(
                vfxGallery.GalleryCell,
                vfxGallery.realSimulationRunner != null ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell) : 0f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);

            vfxGallery.SelectSkill("starfall");
            // Each entry's flags go straight to SetViewerModeForSmokeCapture. For example, "enemy"
            // passes (true, false), and "ally" passes (false, false), which is the default mode.
            var viewers = new (string Name, bool EnemyTeam, bool Spectator)[]
            {
                ("ally", false, false),
                ("enemy", true, false),
                ("spectator", false, true),
            };
            foreach (var viewer in viewers)
            {
                var (name, enemyTeam, spectator) = viewer;
                vfxGallery.SetViewerModeForSmokeCapture(enemyTeam, spectator);
                vfxGallery.FireCastStart();
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "cast-circle-" + name + ".png"));
                vfxGallery.FireCastEnd();
                yield return null;
            }

            // The iceField capture is saved under a blizzard file name and only for the enemy
            // team, and viewer mode is cleared straight afterwards.
            vfxGallery.SelectSkill("iceField");
            vfxGallery.SetViewerModeForSmokeCapture(true, false);
            vfxGallery.FireCastStart();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "cast-circle-blizzard-enemy.png"));
            vfxGallery.FireCastEnd();
            yield return null;
            vfxGallery.SetViewerModeForSmokeCapture(false, false);

            // Mudsnare gets only the ally and enemy views, so spectator is always passed as false.
            vfxGallery.SelectSkill("mudsnare");
            var mudsnareViewers = new (string Name, bool EnemyTeam)[]
            {
                ("ally", false),
                ("enemy", true),
            };
            foreach (var viewer in mudsnareViewers)
            {
                var (name, enemyTeam) = viewer;
                vfxGallery.SetViewerModeForSmokeCapture(enemyTeam, false);
                vfxGallery.FireCastStart();
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "cast-circle-mudsnare-" + name + ".png"));
                vfxGallery.FireCastEnd();
                yield return null;
            }
            vfxGallery.SetViewerModeForSmokeCapture(false, false);

            cameraRig.target = originalTarget;
            Destroy(focusGo);
        }

        /// <summary>
        /// Checks that two ToggleFocusGallery presses move the gallery camera to the gallery cell
        /// and back, taking a screenshot before, between and after the presses.
        /// </summary>
        private IEnumerator CaptureGalleryFocusCoverage(string outputDirectory)
        {
            if (vfxGallery == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeGalleryFocus requested but vfxGallery wasn't wired — skipping.");
                yield break;
            }

            float timeoutSeconds = 5f;
            while (!vfxGallery.IsReady && timeoutSeconds > 0f)
            {
                timeoutSeconds -= Time.deltaTime;
                yield return null;
            }

            // This uses the gallery's own cameraRig, not this controller's. Without it the toggles
            // cannot be checked, so the method stops before taking any screenshot.
            if (vfxGallery.cameraRig == null)
            {
                Debug.LogError("VisualSmokeController: -visualSmokeGalleryFocus requested but the Gallery scene's VfxGalleryController has no cameraRig wired up (ToggleFocusGallery is a no-op) — rebuild the VFX Gallery scenes via \"Zalrotro/Build All VFX Gallery Scenes\" and re-run. Skipping the capture rather than saving misleading screenshots.");
                yield break;
            }

            // The target is compared by reference afterwards, so it is saved before any toggle and
            // before the first capture.
            var targetBeforeAnyToggle = vfxGallery.cameraRig.target;
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_galleryfocus_00_before_player_spawn.png"));

            // Both checks after the press only log errors. The screenshot is still saved as
            // evidence.
            vfxGallery.ToggleFocusGallery();
            if (!vfxGallery.IsFocusedOnGallery)
            {
                Debug.LogError("VisualSmokeController: -visualSmokeGalleryFocus's first ToggleFocusGallery() press did not focus the Gallery (IsFocusedOnGallery is still false) — capturing anyway for evidence, but this run should be treated as FAILED, not a good screenshot.");
            }
            if (vfxGallery.cameraRig.target == targetBeforeAnyToggle)
            {
                Debug.LogError("VisualSmokeController: -visualSmokeGalleryFocus's first ToggleFocusGallery() press did not change cameraRig.target away from the pre-toggle target — the camera almost certainly did not move. Treat this run as FAILED.");
            }
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_galleryfocus_01_focused_on_gallery_cell.png"));

            // The second press must clear IsFocusedOnGallery and return the exact saved target.
            vfxGallery.ToggleFocusGallery();
            if (vfxGallery.IsFocusedOnGallery)
            {
                Debug.LogError("VisualSmokeController: -visualSmokeGalleryFocus's second ToggleFocusGallery() press did not restore Follow Player (IsFocusedOnGallery is still true) — capturing anyway for evidence, but this run should be treated as FAILED.");
            }
            if (vfxGallery.cameraRig.target != targetBeforeAnyToggle)
            {
                Debug.LogError("VisualSmokeController: -visualSmokeGalleryFocus's second ToggleFocusGallery() press did not restore cameraRig.target to the original pre-toggle target. Treat this run as FAILED.");
            }
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_galleryfocus_02_back_to_player.png"));
        }

        /// <summary>
        /// Captures barrier, iceField, heal and unearth casts under several viewer modes and art
        /// sets, including viewer-mode switches during a running cast. The numbers in the file
        /// names do not follow the order of capture.
        /// </summary>
        private IEnumerator CaptureCastVisualsCoverage(string outputDirectory)
        {
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCastVisuals requested but vfxGallery/tuningPanel wasn't wired — skipping.");
                yield break;
            }

            float timeoutSeconds = 5f;
            while (!vfxGallery.IsReady && timeoutSeconds > 0f)
            {
                timeoutSeconds -= Time.deltaTime;
                yield return null;
            }
            if (!vfxGallery.IsReady)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCastVisuals requested but the VFX sheet never finished loading within the timeout — capturing whatever is on screen anyway.");
            }
            // One extra frame passes after the wait, before the focus object is created and the
            // camera is retargeted.
            yield return null;

            var originalTarget = cameraRig.target;
            var focusGo = new GameObject("VisualSmoke_CastVisualsFocus");
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(
                vfxGallery.GalleryCell,
                vfxGallery.realSimulationRunner != null ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell) : 0f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);
            vfxGallery.SetViewerModeForSmokeCapture(false, false);

            // Barrier as seen by own team, enemy team and spectator.
            vfxGallery.SelectSkill("barrier");
            vfxGallery.FireCastStart();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_castvisuals_00_barrier_myteam.png"));
            vfxGallery.FireCastEnd();
            yield return null;

            vfxGallery.SetViewerModeForSmokeCapture(true, false);
            vfxGallery.FireCastStart();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_castvisuals_01_barrier_enemyteam.png"));
            vfxGallery.FireCastEnd();
            yield return null;

            vfxGallery.SetViewerModeForSmokeCapture(false, true);
            vfxGallery.FireCastStart();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_castvisuals_02_barrier_spectator.png"));
            vfxGallery.FireCastEnd();
            yield return null;
            vfxGallery.SetViewerModeForSmokeCapture(false, false);

            // Ice field, captured twice one second apart to check the rotation.
            vfxGallery.SelectSkill("iceField");
            vfxGallery.FireCastStart();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_castvisuals_03_iceField_myteam_frostbody.png"));
            // Waits one real-time second while the same iceField cast keeps running, so the two
            // images can be compared.
            yield return new WaitForSecondsRealtime(1f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_castvisuals_08_iceField_myteam_rotationcheck.png"));
            vfxGallery.FireCastEnd();
            yield return null;

            vfxGallery.SelectSkill("heal");
            vfxGallery.FireCastStart();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_castvisuals_04_heal_flash_myteam.png"));
            vfxGallery.FireCastEnd();
            yield return null;

            vfxGallery.SetViewerModeForSmokeCapture(true, false);
            vfxGallery.FireCastStart();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_castvisuals_05_heal_flash_enemyteam.png"));
            vfxGallery.FireCastEnd();
            vfxGallery.SetViewerModeForSmokeCapture(false, false);
            // Real-time pause after the enemy-team heal, before the barrier ground-marker section
            // starts.
            yield return new WaitForSecondsRealtime(0.9f);

            vfxGallery.SelectSkill("barrier");
            vfxGallery.FireCastStart();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_castvisuals_06_barrier_groundmarker_myteam.png"));
            vfxGallery.FireCastEnd();
            yield return null;

            vfxGallery.SetViewerModeForSmokeCapture(true, false);
            vfxGallery.FireCastStart();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_castvisuals_07_barrier_groundmarker_enemyteam.png"));
            vfxGallery.FireCastEnd();
            vfxGallery.SetViewerModeForSmokeCapture(false, false);
            yield return new WaitForSecondsRealtime(0.9f);

            // Switch the viewer mode while the cast is still running.
            vfxGallery.FireCastStart();
            // One frame passes so the cast is already running when the viewer mode changes.
            yield return null;
            vfxGallery.SetViewerModeForSmokeCapture(true, false);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_castvisuals_11_barrier_groundmarker_switched_to_enemy_midcast.png"));
            // Returns to own-team mode for a frame before switching to spectator, so each switch
            // starts from the default mode.
            vfxGallery.SetViewerModeForSmokeCapture(false, false);
            yield return null;
            vfxGallery.SetViewerModeForSmokeCapture(false, true);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_castvisuals_12_barrier_groundmarker_switched_to_spectator_midcast.png"));
            vfxGallery.FireCastEnd();
            vfxGallery.SetViewerModeForSmokeCapture(false, false);

            // Redrawn is used only for the unearth shot and RoOriginal is selected again
            // afterwards. Viewer mode is still own-team from the reset above.
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            vfxGallery.SelectSkill("unearth");
            vfxGallery.FireCastStart();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_castvisuals_09_unearth_redrawn_earthring.png"));
            vfxGallery.FireCastEnd();
            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);

            // Restores the original target and then destroys the focus object, in the same order
            // as the other gallery captures.
            cameraRig.target = originalTarget;
            Destroy(focusGo);
        }
    }
}
