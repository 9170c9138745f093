/*
 * Drives the VFX gallery through scripted Templar skill scenarios and saves screenshots of each,
 * plus a helper that projects an entity to a screen box and one that writes such boxes as JSON.
 * Each capture coroutine waits for the gallery to be ready, points the camera rig at a temporary
 * focus object on the gallery cell, picks the art set and viewer mode, fires gallery events, waits
 * fixed intervals, then logs debug counters and saves a shot. The capture coroutines share the
 * camera rig's target, restore it when done, and destroy their focus object. A yaw sweep captures
 * one frame per resolved sprite direction while game time is frozen. Start resolves the output
 * directory and starts the smoke run, or disables the component when there is none.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Builds a screen box around the entity from four world corners, 0.6 on either side of the
        /// anchor along the camera's right vector, at the anchor and CantorVfxBodyHeightCells above
        /// it. It projects them to viewport space, scales by the shot size and keeps their min and
        /// max. It returns false with a null box when there is no main camera, no simulation
        /// runner, or no render position for the id.
        /// </summary>
        private bool TryGetTemplarEntityScreenBox(EntityId id, out int[] box)
        {
            box = null;
            Camera camera = Camera.main;
            if (camera == null || this.simulationRunner == null
                || !this.simulationRunner.TryGetRenderPosition(id, out Vec2 renderPosition))
            {
                return false;
            }

            // The surface height is sampled at the rounded cell while the horizontal position
            // stays fractional, e.g. render position (3.4, 7.6) samples cell (3, 8).
            Vector3 anchor = GridWorldMapping.CellPositionToWorld(
                renderPosition,
                this.simulationRunner.SampleSurfaceTop(new Cell(
                    Mathf.RoundToInt(renderPosition.X),
                    Mathf.RoundToInt(renderPosition.Y))));
            // Right is derived from yaw alone, so the box width runs along the screen's horizontal
            // whatever the camera pitch.
            Vector3 viewRight = CameraSpaceAnchor.Right(camera.transform.eulerAngles.y);
            int shotWidth = Application.isBatchMode ? BatchShotWidth : camera.pixelWidth;
            int shotHeight = Application.isBatchMode ? BatchShotHeight : camera.pixelHeight;
            // In batch mode the aspect is forced to match the fixed batch shot size, so projected
            // points scale consistently to BatchShotWidth by BatchShotHeight.
            if (Application.isBatchMode)
            {
                camera.aspect = 1280f / 720f;
            }

            // Sentinels that the first projected corner replaces, so after four corners min and
            // max hold real screen values.
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 corner in new[]
                     {
                         anchor - (viewRight * 0.6f), anchor + (viewRight * 0.6f),
                         anchor - (viewRight * 0.6f) + (Vector3.up * CantorVfxBodyHeightCells),
                         anchor + (viewRight * 0.6f) + (Vector3.up * CantorVfxBodyHeightCells),
                     })
            {
                Vector3 viewport = camera.WorldToViewportPoint(corner);
                Vector2 screen = new Vector2(viewport.x * shotWidth, viewport.y * shotHeight);
                min = Vector2.Min(min, screen);
                max = Vector2.Max(max, screen);
            }

            if (Application.isBatchMode)
            {
                // Undoes the forced aspect so it does not stay in effect for later rendering.
                camera.ResetAspect();
            }

            shotWidth = Application.isBatchMode ? BatchShotWidth : Screen.width;
            shotHeight = Application.isBatchMode ? BatchShotHeight : Screen.height;
            // Order is left x, the y converted from the highest projected point, right x, then the
            // y converted from the lowest point, each passed through UnitBboxX or UnitBboxY with
            // the shot size.
            box = new[] { UnitBboxX(min.x, shotWidth), UnitBboxY(max.y, shotHeight), UnitBboxX(max.x, shotWidth), UnitBboxY(min.y, shotHeight) };
            return true;
        }

        /// <summary>
        /// Captures the late aura seen with the first viewer flag set, then again after the cover
        /// link, and logs beat and shell counts against the expected values in the messages.
        /// </summary>
        private IEnumerator CaptureTemplarLateAuraViewer(string outputDirectory)
        {
            // Waits at most 5 seconds of scaled time for the gallery, then proceeds whether or not
            // it became ready.
            for (float wait = 5f; !this.vfxGallery.IsReady && wait > 0f; wait -= Time.deltaTime)
            {
                yield return null;
            }

            Transform originalTarget = this.cameraRig.target;
            GameObject focusGo = new GameObject("VisualSmoke_Focus_TemplarLateAura");
            // Focus sits on the gallery cell's centre, at terrain height when a real simulation
            // runner exists and at 0 otherwise.
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(this.vfxGallery.GalleryCell,
                this.vfxGallery.realSimulationRunner != null
                    ? this.vfxGallery.realSimulationRunner.SampleTerrainHeight(this.vfxGallery.GalleryCell)
                    : 0f);
            this.cameraRig.target = focusGo.transform;
            this.cameraRig.ResetToDefault();
            this.tuningPanel.SelectVfxTab();
            this.tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            this.vfxGallery.SetViewerModeForSmokeCapture(true, false);
            // Realtime waits keep these delays fixed regardless of Time.timeScale.
            yield return new WaitForSecondsRealtime(0.4f);

            this.vfxGallery.FireTemplarLateAura();
            yield return new WaitForSecondsRealtime(1.20f);
            // If no BuffAuraVisualsController exists, the null-conditional reads make the logged
            // counts blank instead of throwing.
            BuffAuraVisualsController buffs = FindAnyObjectByType<BuffAuraVisualsController>();
            Debug.Log($"VisualSmokeController: -visualSmokeTemplarVfxViewers late-aura: " +
                      $"beats={buffs?.DebugTemplarBeatCount} (want 0), shells={buffs?.DebugTemplarShellCount} (want 1).");
            // Waiting for the end of the frame lets the frame finish rendering before it is saved.
            yield return new WaitForEndOfFrame();
            SaveShot(Path.Combine(outputDirectory, "late-aura.png"));

            // The LINK brings the shell, with its own one-shot, so the late viewer sees
            // what everyone else sees.
            this.vfxGallery.FireTemplarCoverLink();
            yield return new WaitForSecondsRealtime(0.8f);
            Debug.Log($"VisualSmokeController: -visualSmokeTemplarVfxViewers late-aura after the link: shells={buffs?.DebugTemplarShellCount} (want 2).");
            yield return new WaitForEndOfFrame();
            SaveShot(Path.Combine(outputDirectory, "late-aura-ally.png"));

            // Viewer mode and camera target are restored before the focus object is destroyed, so
            // the rig is not left pointing at a destroyed transform.
            this.vfxGallery.SetViewerModeForSmokeCapture(false, false);
            this.cameraRig.target = originalTarget;
            UnityEngine.Object.Destroy(focusGo);
        }

        /// <summary>
        /// Runs the berserk beat once per viewer mode (own, enemy, spectator), saving a shot at
        /// about 1.575 seconds into each, then captures a late viewer's berserk and logs its
        /// impulse count.
        /// </summary>
        private IEnumerator CaptureTemplarBerserkViewers(string outputDirectory)
        {
            for (float wait = 5f; !this.vfxGallery.IsReady && wait > 0f; wait -= Time.deltaTime)
            {
                yield return null;
            }

            Transform originalTarget = this.cameraRig.target;
            GameObject focusGo = new GameObject("VisualSmoke_Focus_TemplarBerserkViewers");
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(this.vfxGallery.GalleryCell,
                this.vfxGallery.realSimulationRunner != null
                    ? this.vfxGallery.realSimulationRunner.SampleTerrainHeight(this.vfxGallery.GalleryCell)
                    : 0f);
            this.cameraRig.target = focusGo.transform;
            this.cameraRig.ResetToDefault();
            this.tuningPanel.SelectVfxTab();
            this.tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            this.vfxGallery.SelectSkill("berserk");

            // Each tuple gives the file name and the two viewer-mode flags passed to
            // SetViewerModeForSmokeCapture.
            foreach ((string shotName, bool enemyViewer, bool spectator) in new[]
                     {
                         ("lasting-own", false, false),
                         ("lasting-enemy", true, false),
                         ("lasting-spectator", false, true),
                     })
            {
                this.vfxGallery.SetViewerModeForSmokeCapture(enemyViewer, spectator);
                yield return new WaitForSecondsRealtime(0.4f);
                float castStarted = Time.time;
                this.vfxGallery.FireTemplarBeat("berserk");
                // Timing uses Time.time, so the capture point follows game time; the loop exits on
                // the first frame at or past 1.575 s, and the real offset is logged because it
                // overshoots by up to one frame.
                while (Time.time - castStarted < 1.575f)
                {
                    yield return null;
                }

                yield return new WaitForEndOfFrame();
                Debug.Log($"VisualSmokeController: -visualSmokeTemplarVfxViewers berserk viewer capture {shotName} at +{Time.time - castStarted:0.000}s.");
                SaveShot(Path.Combine(outputDirectory, shotName + ".png"));
                // Ends the berserk by the non-burnout path and gives it 0.6 seconds before the
                // next viewer mode starts.
                this.vfxGallery.FireTemplarBerserkEnd(false);
                yield return new WaitForSecondsRealtime(0.6f);
            }

            this.vfxGallery.SetViewerModeForSmokeCapture(true, false);
            yield return new WaitForSecondsRealtime(0.4f);
            this.vfxGallery.FireTemplarLateBerserk();
            yield return new WaitForSecondsRealtime(1.20f);
            BuffAuraVisualsController buffs = FindAnyObjectByType<BuffAuraVisualsController>();
            Debug.Log($"VisualSmokeController: -visualSmokeTemplarVfxViewers late-berserk: nudges={buffs?.DebugTemplarBerserkImpulses} (the late viewer adds none).");
            yield return new WaitForEndOfFrame();
            SaveShot(Path.Combine(outputDirectory, "late-berserk.png"));
            this.vfxGallery.FireTemplarBerserkEnd(false);

            this.vfxGallery.SetViewerModeForSmokeCapture(false, false);
            this.cameraRig.target = originalTarget;
            UnityEngine.Object.Destroy(focusGo);
        }

        /// <summary>
        /// Captures the two berserk endings in turn: the first pass ends by burn-out and saves
        /// shots at 0.15 and 0.4 seconds after the end, the second ends the other way and saves one
        /// shot. Each pass then waits a second and logs whether a berserk visual is still left on
        /// the gallery caster.
        /// </summary>
        private IEnumerator CaptureTemplarBerserkBurnout(string outputDirectory)
        {
            for (float wait = 5f; !this.vfxGallery.IsReady && wait > 0f; wait -= Time.deltaTime)
            {
                yield return null;
            }

            Transform originalTarget = this.cameraRig.target;
            GameObject focusGo = new GameObject("VisualSmoke_Focus_TemplarBerserkBurnout");
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(this.vfxGallery.GalleryCell,
                this.vfxGallery.realSimulationRunner != null
                    ? this.vfxGallery.realSimulationRunner.SampleTerrainHeight(this.vfxGallery.GalleryCell)
                    : 0f);
            this.cameraRig.target = focusGo.transform;
            this.cameraRig.ResetToDefault();
            this.tuningPanel.SelectVfxTab();
            this.tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            this.vfxGallery.SelectSkill("berserk");
            this.vfxGallery.SetViewerModeForSmokeCapture(false, false);
            yield return new WaitForSecondsRealtime(0.4f);

            // Only the array's length is used, to set the number of passes.
            string[] endsLogged = new[] { "burn-out", "other-end" };
            for (int endsIndex = 0; endsIndex < endsLogged.Length; endsIndex++)
            {
                // Index 0 is the burn-out pass; index 1 is the other ending.
                bool endBurnout = endsIndex == 0;
                this.vfxGallery.FireTemplarBeat("berserk");
                yield return new WaitForSecondsRealtime(1.20f);
                float endStarted = Time.time;
                this.vfxGallery.FireTemplarBerserkEnd(endBurnout);
                while (Time.time - endStarted < 0.15f)
                {
                    yield return null;
                }

                yield return new WaitForEndOfFrame();
                SaveShot(Path.Combine(outputDirectory, endBurnout ? "burn-out.png" : "other-end.png"));

                if (endBurnout)
                {
                    // Keeps measuring from endStarted, so the second shot lands 0.4 seconds after
                    // the end call, not 0.4 seconds after the first shot.
                    while (Time.time - endStarted < 0.4f)
                    {
                        yield return null;
                    }

                    yield return new WaitForEndOfFrame();
                    SaveShot(Path.Combine(outputDirectory, "burn-out-0.4.png"));
                }

                yield return new WaitForSecondsRealtime(1f);

                BuffAuraVisualsController buffs = FindAnyObjectByType<BuffAuraVisualsController>();
                Debug.Log($"VisualSmokeController: -visualSmokeTemplarVfxViewers berserk {(endBurnout ? "burn-out" : "other end")}: " +
                          $"caster visual left: {buffs?.DebugTemplarBerserk(GalleryCasterIdForSmoke) != null} (want False).");
            }

            this.cameraRig.target = originalTarget;
            UnityEngine.Object.Destroy(focusGo);
        }

        /// <summary>
        /// Returns the text after the first command-line argument that starts with "--combo=", e.g.
        /// "--combo=abc" gives "abc", or null when no argument matches.
        /// </summary>
        private static string TemplarComboArg()
        {
            foreach (string arg in System.Environment.GetCommandLineArgs())
            {
                if (arg.StartsWith("--combo="))
                {
                    return arg.Substring("--combo=".Length);
                }
            }

            return null;
        }

        /// <summary>
        /// Captures the berserk under the first viewer flag, then switches to spectator mode for
        /// the late aura and the aura after the cover link, saving a shot at each step.
        /// </summary>
        private IEnumerator CaptureTemplarComboSpectator(string outputDirectory)
        {
            for (float wait = 5f; !this.vfxGallery.IsReady && wait > 0f; wait -= Time.deltaTime)
            {
                yield return null;
            }

            Transform originalTarget = this.cameraRig.target;
            GameObject focusGo = new GameObject("VisualSmoke_Focus_TemplarComboSpectator");
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(this.vfxGallery.GalleryCell,
                this.vfxGallery.realSimulationRunner != null
                    ? this.vfxGallery.realSimulationRunner.SampleTerrainHeight(this.vfxGallery.GalleryCell)
                    : 0f);
            this.cameraRig.target = focusGo.transform;
            this.cameraRig.ResetToDefault();
            this.tuningPanel.SelectVfxTab();
            this.tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            this.vfxGallery.SelectSkill("berserk");
            this.vfxGallery.SetViewerModeForSmokeCapture(true, false);
            yield return new WaitForSecondsRealtime(0.4f);

            float castStarted = Time.time;
            this.vfxGallery.FireTemplarBeat("berserk");
            while (Time.time - castStarted < 1.575f)
            {
                yield return null;
            }

            yield return new WaitForEndOfFrame();
            Debug.Log($"VisualSmokeController: -visualSmokeTemplarVfxViewers combo-spectator enemy-berserk at +{Time.time - castStarted:0.000}s.");
            SaveShot(Path.Combine(outputDirectory, "enemy-berserk.png"));
            // The berserk is ended and given 0.8 seconds before the mode switch so the next shots
            // start after it.
            this.vfxGallery.FireTemplarBerserkEnd(false);
            yield return new WaitForSecondsRealtime(0.8f);

            this.vfxGallery.SetViewerModeForSmokeCapture(false, true);
            yield return new WaitForSecondsRealtime(0.4f);
            this.vfxGallery.FireTemplarLateAura();
            yield return new WaitForSecondsRealtime(1.20f);
            yield return new WaitForEndOfFrame();
            SaveShot(Path.Combine(outputDirectory, "spectator-gold.png"));
            this.vfxGallery.FireTemplarCoverLink();
            yield return new WaitForSecondsRealtime(0.8f);
            yield return new WaitForEndOfFrame();
            SaveShot(Path.Combine(outputDirectory, "spectator-gold-ally.png"));

            this.vfxGallery.SetViewerModeForSmokeCapture(false, false);
            this.cameraRig.target = originalTarget;
            UnityEngine.Object.Destroy(focusGo);
        }

        /// <summary>
        /// Writes the boxes as one JSON object to unit-bbox-{name}.json, one key per entry in list
        /// order, with keys written as given. Each array must have at least four elements. Example:
        /// one entry ("a", [1, 2, 3, 4]) gives {, a line with "a": [1, 2, 3, 4], and }. An empty
        /// list gives an object with no keys.
        /// </summary>
        private static void WriteTemplarCoverBoxes(string outputDirectory, string name,
            List<KeyValuePair<string, int[]>> boxes)
        {
            StringBuilder json = new StringBuilder("{");
            for (int i = 0; i < boxes.Count; i++)
            {
                int[] box = boxes[i].Value;
                json.Append(i == 0 ? "\n" : ",\n")
                    .Append($"  \"{boxes[i].Key}\": [{box[0]}, {box[1]}, {box[2]}, {box[3]}]");
            }

            json.Append("\n}\n");
            File.WriteAllText(Path.Combine(outputDirectory, $"unit-bbox-{name}.json"), json.ToString());
        }

        /// <summary>
        /// Freezes game time and turns the camera through eight yaws 45 degrees apart from the
        /// current one, e.g. base 10 gives 10, 55, ... 325. After each turn it reads the warlock
        /// rig's resolved direction and saves one screenshot per distinct direction, then restores
        /// the yaw and the previous time scale.
        /// </summary>
        private IEnumerator TemplarFramesYaws(string outputDirectory, string prefix)
        {
            float baseYaw = this.cameraRig.YawDegrees;

            float prev = Time.timeScale;
            // With time scale at zero the animation stays put between shots, while yield return
            // null still advances rendered frames.
            Time.timeScale = 0f;
            HashSet<string> seen = new ();
            for (int k = 0; k < 8; k++)
            {
                this.cameraRig.SetYawDegrees(baseYaw + (45f * k));
                // Three rendered frames pass after each yaw change before the rig's direction is
                // read.
                yield return null;
                yield return null;
                yield return null;
                int dir = this.warlockRig.LastResolvedDirection;
                // A direction outside the names table falls back to "x" plus the step, e.g. step 3
                // gives "x3".
                string name = dir >= 0 && dir < RoDirectionalSpriteAnimator.DirectionNames.Length
                    ? RoDirectionalSpriteAnimator.DirectionNames[dir]
                    : "x" + k;
                // When two yaws resolve to the same direction, only the first is captured.
                if (!seen.Add(name))
                {
                    continue;
                }

                string shot = $"{prefix}_{name}";
                Debug.Log($"VisualSmokeController: TFSHOT {shot} skin={this.warlockRig.ActiveSkinId} visual={this.warlockRig.LastVisualState} " +
                          $"applied={this.warlockRig.LastAppliedAiState} dir={name} yaw={this.cameraRig.YawDegrees:F0}");
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, $"{shot}.png"));
                // ScreenCapture.CaptureScreenshot writes at the end of the frame, so this yield
                // lets the shot complete before the next yaw change.
                yield return null;
            }

            this.cameraRig.SetYawDegrees(baseYaw);
            Time.timeScale = prev;
            yield return null;
        }

        /// <summary>
        /// Polls the predicate each frame until it returns true or timeout unscaled seconds pass,
        /// so it still advances while time scale is zero. It returns at once if the predicate is
        /// already true, and the caller cannot tell which condition ended it.
        /// </summary>
        private IEnumerator TemplarFramesWait(Func<bool> until, float timeout)
        {
            for (float wait = 0f; wait < timeout && !until(); wait += Time.unscaledDeltaTime)
            {
                yield return null;
            }
        }

        private void Start()
        {
            // Without an output directory the component disables itself and no capture runs.
            if (!TryGetOutputDirectory(out string outputDirectory))
            {
                this.enabled = false;
                return;
            }

            this.StartCoroutine(this.RunSmokeTest(outputDirectory));
        }
    }
}
