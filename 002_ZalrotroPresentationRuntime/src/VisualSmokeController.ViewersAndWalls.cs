/*
 * Drives scripted visual smoke captures: each coroutine points the camera rig at a temporary focus
 * GameObject or moves the player, sets up VFX gallery and tuning panel state, fires effects, waits
 * on fixed timings and writes PNG frames through CaptureAfterSettling. Coroutines that retarget
 * the camera save cameraRig.target first and put it back at the end. Every focus object they
 * create is destroyed after its capture. Static helpers hide the test UI documents, check a held
 * item's class for a skill and test command-line flags. Effects in the gallery are fired before
 * the waits that time their captures, so the order of steps inside each coroutine sets what each
 * image shows.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation.Skills;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Shows or hides the HUD, overlay and menu documents of the first ClosedTestUiRoot found
        /// in the scene. If there is no root it does nothing. Any document, or document root
        /// element, that is null is skipped rather than failing the others.
        /// </summary>
        private static void SetClosedTestUiDisplayed(bool displayed)
        {
            ClosedTestUiRoot root = UnityEngine.Object.FindFirstObjectByType<ClosedTestUiRoot>();
            if (root == null)
            {
                return;
            }
            foreach (var doc in new[] { root.HudDocument, root.OverlayDocument, root.MenuDocument })
            {
                if (doc != null && doc.rootVisualElement != null)
                {
                    doc.rootVisualElement.style.display = displayed ? DisplayStyle.Flex : DisplayStyle.None;
                }
            }
        }

        /// <summary>
        /// Finds the first class, in dictionary enumeration order, whose held items include the
        /// given id, and reports whether that class lists the "manaSwap" skill. Later classes
        /// holding the same item are never checked. For example, if class A holds item X without
        /// manaSwap and class B holds X with it, the result is false whenever A is enumerated
        /// first. A null dictionary or an empty id returns false.
        /// </summary>
        public static bool HasManaSwapSkillOwnClass(IReadOnlyDictionary<string, ClassDefinition> classes, string currentHeldItemId)
        {
            if (classes == null || string.IsNullOrEmpty(currentHeldItemId))
            {
                return false;
            }
            foreach (ClassDefinition classDefinition in classes.Values)
            {
                bool holdsItem = false;
                foreach (HeldItemDefinition heldItem in classDefinition.HeldItems)
                {
                    // The loop scans every held item instead of stopping at the first match; the
                    // result is the same either way.
                    holdsItem |= heldItem.Id == currentHeldItemId;
                }
                if (holdsItem)
                {
                    foreach (string classSkillId in classDefinition.SkillIds)
                    {
                        if (classSkillId == "manaSwap")
                        {
                            return true;
                        }
                    }
                    // The first class that holds the item decides the answer, so the search ends
                    // here even without a match.
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Fires starfall rain in the gallery with the normal viewer mode and captures
        /// gallery-rain.png about 3.6 s after firing. It then waits out the effect before restoring
        /// the camera.
        /// </summary>
        private IEnumerator CaptureStarfallRainGallery(string outputDirectory)
        {
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeStarfallRain requested but vfxGallery/tuningPanel wasn't wired — skipping.");
                yield break;
            }
            // Waits up to 5 s of scaled time for the gallery. When the timeout expires it
            // continues anyway, with no warning.
            float timeoutSeconds = 5f;
            while (!vfxGallery.IsReady && timeoutSeconds > 0f)
            {
                timeoutSeconds -= UnityEngine.Time.deltaTime;
                yield return null;
            }
            Transform originalTarget = cameraRig.target;
            GameObject focusGo = new GameObject("VisualSmoke_StarfallRainFocus");
            // The focus sits on the gallery cell at sampled terrain height, or at height 0 when
            // the gallery has no simulation runner.
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(vfxGallery.GalleryCell, vfxGallery.realSimulationRunner != null ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell) : 0f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            vfxGallery.SetViewerModeForSmokeCapture(false, false);
            vfxGallery.FireStarfallRain();
            float start = UnityEngine.Time.time;
            while (UnityEngine.Time.time - start < 3.6f)
            {
                yield return null;
            }
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "gallery-rain.png"));
            // Measured from the same start as the capture wait, so the total hold is 8.5 s from
            // firing however long the capture took. The camera is only restored after that.
            while (UnityEngine.Time.time - start < 8.5f)
            {
                yield return null;
            }
            cameraRig.target = originalTarget;
            UnityEngine.Object.Destroy(focusGo);
        }

        /// <summary>
        /// Captures the iceField ground effect as seen by an enemy and by a spectator, then an
        /// overlap shot with two fields spawned under different viewer modes, then an erosion shot
        /// built from the overlap demo sequence.
        /// </summary>
        private IEnumerator CaptureBlizzardViewers(string outputDirectory)
        {
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeBlizzardViewers requested but vfxGallery/tuningPanel wasn't wired — skipping.");
                yield break;
            }
            float timeoutSeconds = 5f;
            while (!vfxGallery.IsReady && timeoutSeconds > 0f)
            {
                timeoutSeconds -= UnityEngine.Time.deltaTime;
                yield return null;
            }
            Transform originalTarget = cameraRig.target;
            GameObject focusGo = new GameObject("VisualSmoke_BlizzardViewersFocus");
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(vfxGallery.GalleryCell, vfxGallery.realSimulationRunner != null ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell) : 0f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            vfxGallery.SelectSkill("iceField");
            // Enemy view runs first, then spectator, producing viewer-enemy.png and
            // viewer-spectator.png.
            foreach ((string label, bool enemyView, bool spectatorView) in new[] { ("enemy", true, false), ("spectator", false, true) })
            {
                vfxGallery.SetViewerModeForSmokeCapture(enemyView, spectatorView);
                vfxGallery.FireGroundSpawn();
                float start = UnityEngine.Time.time;
                // This wait uses scaled Time.time, while the wait after expiry uses unscaled
                // realtime.
                while (UnityEngine.Time.time - start < 2f)
                {
                    yield return null;
                }
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "viewer-" + label + ".png"));
                vfxGallery.FireGroundExpire();
                yield return new WaitForSecondsRealtime(2f);
            }
            // The first field is spawned in the normal view. The mode then switches to enemy
            // before the second spawn, so overlap.png shows both fields in different viewer modes
            // at once.
            vfxGallery.SetViewerModeForSmokeCapture(false, false);
            vfxGallery.FireGroundSpawn();
            vfxGallery.SetViewerModeForSmokeCapture(true, false);
            vfxGallery.FireGroundSpawnAt("iceField", 3, 0, 60d);
            yield return new WaitForSecondsRealtime(2f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "overlap.png"));
            // The viewer mode is reset and the ground and overlap demo are cleared before the
            // erosion sequence, so earlier fields do not appear in erosion.png.
            vfxGallery.SetViewerModeForSmokeCapture(false, false);
            vfxGallery.FireGroundExpire();
            vfxGallery.ClearGroundOverlapDemo();
            vfxGallery.FireOverlapDemoBlizzard();
            yield return new WaitForSecondsRealtime(2f);
            // These two effects fire 2 s after the blizzard, and erosion.png is taken roughly 1.2
            // s later.
            vfxGallery.FireOverlapDemoNullGroundEnemy();
            vfxGallery.FireOverlapDemoUnweaveInsideBlizzard();
            yield return new WaitForSecondsRealtime(1.2f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "erosion.png"));
            vfxGallery.ClearGroundOverlapDemo();
            cameraRig.target = originalTarget;
            UnityEngine.Object.Destroy(focusGo);
        }

        /// <summary>
        /// For the enemy and then the spectator view, fires starfall rain and takes two frames from
        /// one start time. The first, viewer-&lt;label&gt;-circle.png, is taken at 0.6 s. The
        /// second, viewer-&lt;label&gt;.png, is taken at 3.6 s.
        /// </summary>
        private IEnumerator CaptureStarfallViewers(string outputDirectory)
        {
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeStarfallViewers requested but vfxGallery/tuningPanel wasn't wired — skipping.");
                yield break;
            }
            float timeoutSeconds = 5f;
            while (!vfxGallery.IsReady && timeoutSeconds > 0f)
            {
                timeoutSeconds -= UnityEngine.Time.deltaTime;
                yield return null;
            }
            Transform originalTarget = cameraRig.target;
            GameObject focusGo = new GameObject("VisualSmoke_StarfallViewersFocus");
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(vfxGallery.GalleryCell, vfxGallery.realSimulationRunner != null ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell) : 0f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            vfxGallery.SelectSkill("starfall");
            foreach ((string label, bool enemyView, bool spectatorView) in new[] { ("enemy", true, false), ("spectator", false, true) })
            {
                vfxGallery.SetViewerModeForSmokeCapture(enemyView, spectatorView);
                vfxGallery.FireStarfallRain();
                float start = UnityEngine.Time.time;
                while (UnityEngine.Time.time - start < 0.6f)
                {
                    yield return null;
                }
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "viewer-" + label + "-circle.png"));
                while (UnityEngine.Time.time - start < 3.6f)
                {
                    yield return null;
                }
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "viewer-" + label + ".png"));
                // Holding until 8.5 s after firing lets one view's rain finish before the next
                // view fires its own.
                while (UnityEngine.Time.time - start < 8.5f)
                {
                    yield return null;
                }
            }
            vfxGallery.SetViewerModeForSmokeCapture(false, false);
            cameraRig.target = originalTarget;
            UnityEngine.Object.Destroy(focusGo);
        }

        /// <summary>
        /// Logs the cast duration to three decimals and always returns true.
        /// </summary>
        private static bool LogMudsnareCast(CastStartedEvent cs)
        {
            Debug.Log($"VisualSmokeController: Mudsnare CastStarted duration={cs.CastDurationSeconds:F3}s.");
            return true;
        }

        /// <summary>
        /// Looks for an exact, case-sensitive match anywhere in the argument array, including the
        /// first element.
        /// </summary>
        private static bool HasFlag(string flag)
        {
            return Array.IndexOf(Environment.GetCommandLineArgs(), flag) >= 0;
        }

        /// <summary>
        /// Walks the player next to a wall, then behind it, capturing at the default, dragged and
        /// zoomed camera settings. It finishes with the synthetic occluder shots.
        /// </summary>
        private IEnumerator CaptureNearWall(string outputDirectory)
        {
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeNearWall requested but simulationRunner/Sim wasn't ready — skipping.");
                yield break;
            }
            simulationRunner.Sim.Submit(new MoveCommand(Zalrotro.Simulation.World.PlayerEntityId, NearWallCell));
            // If arrival times out after 15 s, the captures still run from wherever the player
            // stopped.
            yield return WaitForArrival(NearWallCell);
            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_nearwall_default.png"));
            cameraRig.ApplyDrag(360f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_nearwall_yaw90.png"));
            // The zoom is applied on top of the previous drag, because there is no reset between
            // them.
            cameraRig.ApplyZoom(1000f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_nearwall_closeup.png"));
            simulationRunner.Sim.Submit(new MoveCommand(Zalrotro.Simulation.World.PlayerEntityId, BehindWallCell));
            yield return WaitForArrival(BehindWallCell);
            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_behindwall_control_visible.png"));
            cameraRig.ApplyDrag(360f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_behindwall_partial_occlusion.png"));
            yield return CaptureSyntheticOccluder(outputDirectory);
        }

        /// <summary>
        /// Places a dark cube between the camera target and the camera, captures with the target
        /// hidden behind it, then removes the cube and captures again as a control.
        /// </summary>
        private IEnumerator CaptureSyntheticOccluder(string outputDirectory)
        {
            if (cameraRig.target == null)
            {
                Debug.LogWarning("VisualSmokeController: CaptureSyntheticOccluder has no cameraRig.target — skipping.");
                yield break;
            }
            Vector3 targetPosition = cameraRig.target.position;
            Vector3 towardCamera = cameraRig.rig.transform.position - targetPosition;
            towardCamera.y = 0f;
            // With the camera almost straight above the target, the flattened direction is close
            // to zero. The code then falls back to Vector3.left so normalizing stays defined.
            towardCamera = towardCamera.sqrMagnitude > 1e-06f ? towardCamera.normalized : Vector3.left;
            GameObject occluder = GameObject.CreatePrimitive(PrimitiveType.Cube);
            occluder.name = "VisualSmoke_SyntheticOccluder";
            // The cube is 3 tall with its center 1.5 up, so it spans from the target's height to 3
            // above it. It sits 0.75 units toward the camera.
            occluder.transform.position = targetPosition + towardCamera * 0.75f + Vector3.up * 1.5f;
            occluder.transform.localScale = new Vector3(1.5f, 3f, 1.5f);
            // If the URP Lit shader is not found, the cube keeps the default primitive material.
            Shader litShader = Shader.Find("Universal Render Pipeline/Lit");
            if (litShader != null)
            {
                Renderer occluderRenderer = occluder.GetComponent<Renderer>();
                Material occluderMaterial = new Material(litShader) { name = "VisualSmoke_SyntheticOccluder" };
                if (occluderMaterial.HasProperty("_BaseColor"))
                {
                    occluderMaterial.SetColor("_BaseColor", new Color(0.15f, 0.15f, 0.18f));
                }
                occluderRenderer.sharedMaterial = occluderMaterial;
            }
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_occluder_hidden.png"));
            UnityEngine.Object.Destroy(occluder);
            // Object.Destroy takes effect at the end of the frame, so this one-frame yield keeps
            // the cube out of the control capture.
            yield return null;
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_occluder_control_visible.png"));
        }

        /// <summary>
        /// Polls the player snapshot every frame for up to 15 s of scaled time. It ends once a
        /// snapshot exists, the player is not moving and its current cell equals the target. On
        /// timeout it ends silently.
        /// </summary>
        private IEnumerator WaitForArrival(Cell cell)
        {
            float timeout = UnityEngine.Time.time + 15f;
            while (UnityEngine.Time.time < timeout)
            {
                if (simulationRunner.TryGetEntitySnapshot(Zalrotro.Simulation.World.PlayerEntityId, out EntitySnapshot snapshot) && !snapshot.IsMoving && snapshot.CurrentCell.Equals(cell))
                {
                    yield break;
                }
                yield return null;
            }
        }

        private IEnumerator CaptureFocusedOnCell(Cell cell, string outputDirectory)
        {
            Transform originalTarget = cameraRig.target;
            GameObject focusGo = new GameObject($"VisualSmoke_Focus_{cell.X}_{cell.Y}");
            // Unlike the gallery captures, the height here is fixed at 0 rather than sampled from
            // the terrain.
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(cell, 0f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_cell_{cell.X}_{cell.Y}.png"));
            cameraRig.target = originalTarget;
            UnityEngine.Object.Destroy(focusGo);
        }

        /// <summary>
        /// For each team, aims the camera at the rounded centroid of its spawn cells and captures
        /// one image per bay. A team with no spawn cells is skipped with a warning.
        /// </summary>
        private IEnumerator CaptureWardensCrossSpawnBaysCoverage(string outputDirectory)
        {
            if (simulationRunner.ArenaId != ArenaId.WardensCross || simulationRunner.Arena == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeWardensCrossSpawnBays requested but the loaded arena isn't Warden's Cross — skipping.");
                yield break;
            }
            Transform originalTarget = cameraRig.target;
            foreach ((Team team, string bayLabel) in new[] { (Team.A, "a"), (Team.B, "b") })
            {
                IReadOnlyList<Cell> spawnCells = simulationRunner.Arena.GetTeamSpawnCells(team);
                if (spawnCells.Count == 0)
                {
                    Debug.LogWarning($"VisualSmokeController: -visualSmokeWardensCrossSpawnBays requested but Team {team} has no spawn Cells — skipping this bay.");
                }
                else
                {
                    float centerX = 0f;
                    float centerY = 0f;
                    foreach (Cell spawnCell in spawnCells)
                    {
                        centerX += spawnCell.X;
                        centerY += spawnCell.Y;
                    }
                    centerX /= spawnCells.Count;
                    centerY /= spawnCells.Count;
                    GameObject focusGo = new GameObject("VisualSmoke_SpawnBay_" + bayLabel);
                    // The centroid is rounded with Mathf.RoundToInt, which sends .5 to the even
                    // integer. Cells (2,3),(3,3),(4,4) give (3, 3.33), so the focus is cell (3,3).
                    // Cells (2,0),(3,0) give x 2.5, which rounds to 2.
                    focusGo.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(Mathf.RoundToInt(centerX), Mathf.RoundToInt(centerY)), 0f);
                    cameraRig.target = focusGo.transform;
                    cameraRig.ResetToDefault();
                    yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_wardenscross_spawn_bay_" + bayLabel + ".png"));
                    UnityEngine.Object.Destroy(focusGo);
                }
            }
            // Each bay's focus object is destroyed inside the loop, so only the camera target
            // needs restoring after both bays.
            cameraRig.target = originalTarget;
        }
    }
}
