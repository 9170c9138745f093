/*
 * Drives scripted visual smoke captures: coroutines set up the camera, skill input, simulation
 * commands or the VFX gallery, wait for the warlock rig or the simulation to reach a state, then
 * write PNG screenshots and log tagged lines (CFSHOT, DDSHOT, HHSHOT, KPSHOT) describing the rig
 * at that moment. Command-line arguments choose variants: --classes=, --case=, --variant and
 * -visualSmokeClassFramesClose. Small routines are building blocks for larger sequences, such as
 * DeadShot inside DeadOrbit and DeadFall, and HurtEnter handing a start time back through a
 * callback. Shared state such as camera target and yaw, Time.timeScale, renderer enabled flags and
 * the ground indicator's cursor override is put back only at the end of the routines that change
 * it, so a routine stopped midway leaves it changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using Zalrotro.Presentation.Runtime.Vfx;
using UnityEngine;
using Random = UnityEngine.Random;
using Routine = System.Collections.IEnumerator;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        Routine CaptureCinderLoomInput(string outputDirectory)
        {
            // The cinder-loom Plant hotkey (G), with no
            // seeds, then with live seeds, plus one ground-marker screenshot
            // whose cursor is past the cast's cap.
            if (skillInput == null || groundTargetIndicator == null || !skillInput.TryGetKeyCodeForSkill("cinderLoomPlant", out KeyCode plantKey))
            {
                // Without all three of these there is no key to press or cursor to steer, so the
                // whole sequence is skipped rather than partly run.
                Debug.LogWarning("VisualSmokeController: -visualSmokeCinderLoomInput needs skillInput, the ground indicator and a Plant key.");
                yield break;
            }

            cameraRig.ResetToDefault();
            Cell spawn = simulationRunner.Arena.PlayerSpawnCell;
            // The plant cell is six cells up in Y from the player spawn, e.g. spawn (10, 10) gives
            // (10, 16); the cursor override makes the indicator preview that cell instead of the
            // real mouse.
            Cell plantCell = new Cell(spawn.X, spawn.Y + 6);
            groundTargetIndicator.TestOverrideCursorCell = plantCell;

            skillInput.HandleKeyDown(plantKey);
            // One frame passes so the key press has been handled before ArmedSkillId is logged and
            // the preview is captured.
            yield return null;
            Debug.Log($"VisualSmokeController: -visualSmokeCinderLoomInput G (no seeds) armed '{skillInput.ArmedSkillId}'.");
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "cinder_input_1_plant_preview.png"));
            // The armed id is read before ClearArmedSkill; the cast is then submitted straight to
            // the simulation instead of through a click, so the armed preview is dropped first.
            string plantSkillId = skillInput.ArmedSkillId;
            skillInput.ClearArmedSkill();
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(simulationRunner.LocalEntityId, plantSkillId, plantCell));

            // Polls each frame for up to 6 s of unscaled time and stops as soon as one live seed
            // exists; on timeout it carries on, and the log below then reports 0.
            for (float waited = 0f; waited < 6f && simulationRunner.LocalLiveSeeds().Count == 0; waited += Time.unscaledDeltaTime)
                yield return null;
            Debug.Log($"VisualSmokeController: -visualSmokeCinderLoomInput live seeds after the Plant cast: {simulationRunner.LocalLiveSeeds().Count}.");

            // Moves the cursor one cell back toward spawn so the second G press, now with seeds
            // alive, is previewed near them.
            groundTargetIndicator.TestOverrideCursorCell = new Cell(plantCell.X, plantCell.Y - 1);
            skillInput.HandleKeyDown(plantKey);
            yield return null;
            Debug.Log($"VisualSmokeController: -visualSmokeCinderLoomInput G (live seeds) armed '{skillInput.ArmedSkillId}'.");
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "cinder_input_2_ignite_preview.png"));

            // Five cells along X from the plant cell, with the Ignite preview still armed, for the
            // out-of-cap screenshot.
            groundTargetIndicator.TestOverrideCursorCell = new Cell(plantCell.X + 5, plantCell.Y);
            yield return null;
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "cinder_input_3_ignite_out_of_cap.png"));

            // Clearing the override hands the indicator back to the real cursor.
            groundTargetIndicator.TestOverrideCursorCell = null;
            skillInput.ClearArmedSkill();
        }

        /// <summary>
        /// Hides the chosen renderers, freezes time, orbits the camera through eight yaws and saves
        /// one screenshot per distinct facing the rig resolves, then undoes each change.
        /// </summary>
        private Routine ClassFramesYaws(string outputDirectory, string prefix, bool hideDummy = false, HashSet<Renderer> vfxBaseline = null)
        {
            List<Renderer> hidden = new List<Renderer>();
            if (hideDummy && classFramesHide != null)
                hidden.AddRange(classFramesHide.GetComponentsInChildren<Renderer>());
            if (vfxBaseline != null)
            {
                // With a baseline, any renderer not in it and not under the warlock rig is hidden,
                // i.e. whatever appeared after the baseline was taken.
                foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                    if (!vfxBaseline.Contains(r) && !r.transform.IsChildOf(warlockRig.transform))
                        hidden.Add(r);
            }
            // Only renderers that were enabled are recorded, so the restore below does not switch
            // on ones that were already off.
            List<Renderer> enabled = hidden.FindAll(r => r.enabled);
            foreach (Renderer r in enabled) r.enabled = false;

            float baseYaw = cameraRig.YawDegrees;
            float prev = Time.timeScale;
            // A zero time scale holds the rig's pose while the camera turns, so every direction
            // shows the same frame.
            Time.timeScale = 0f;

            bool close = Array.IndexOf(Environment.GetCommandLineArgs(), "-visualSmokeClassFramesClose") >= 0;
            // One pass normally; with -visualSmokeClassFramesClose a second, zoomed pass adds
            // files with a "_close" suffix.
            for (int pass = 0; pass < (close ? 2 : 1); pass++)
            {
                if (pass == 1) { cameraRig.ApplyZoom(1000f); yield return null; }
                HashSet<string> seen = new HashSet<string>();
                // Eight steps of 45 degrees cover the full circle from the starting yaw.
                for (int k = 0; k < 8; k++)
                {
                    cameraRig.SetYawDegrees(baseYaw + 45f * k);
                    // Three frames let the rig re-resolve its facing for the new camera yaw before
                    // LastResolvedDirection is read.
                    yield return null; yield return null; yield return null;
                    int d = warlockRig.LastResolvedDirection;
                    // An out-of-range direction falls back to "x" plus the step, e.g. step 3 gives
                    // "x3".
                    string name = (d >= 0 && d < RoDirectionalSpriteAnimator.DirectionNames.Length) ? RoDirectionalSpriteAnimator.DirectionNames[d] : "x" + k;
                    // The seen set is per pass, so two yaws that resolve to the same direction
                    // give one file per pass.
                    if (seen.Add(name))
                    {
                        string stem = prefix + "_" + name + (pass == 1 ? "_close" : "");
                        Debug.Log($"VisualSmokeController: CFSHOT {stem} skin={warlockRig.ActiveSkinId} visual={warlockRig.LastVisualState} applied={warlockRig.LastAppliedAiState} dir={name} yaw={cameraRig.YawDegrees:F0}");
                        ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, stem + ".png"));
                        yield return null;
                    }
                }
                if (pass == 1) cameraRig.ResetToDefault();
            }

            cameraRig.SetYawDegrees(baseYaw);
            // The null check covers renderers destroyed while the capture was running.
            foreach (Renderer r in enabled)
                if (r != null) r.enabled = true;
            Time.timeScale = prev;
            yield return null;
        }

        private Routine ClassFramesWait(System.Func<bool> until, float timeout)
        {
            // Checks the predicate each frame against unscaled time, so it still advances when
            // timeScale is 0; it ends quietly on timeout with no sign of which case happened.
            for (float w = 0f; w < timeout && !until(); w += UnityEngine.Time.unscaledDeltaTime)
                yield return null;
        }

        private static void ApplyFrozenBlockVariantArg()
        {
            // A missing or empty --variant leaves FrozenBlockArt.Variant as it was.
            string variant = GetArgValue("--variant");
            if (!string.IsNullOrEmpty(variant))
                FrozenBlockArt.Variant = variant;
        }

        // ---- hit knockback vfx: death-reel scene (smoke-only) ----

        static void WriteBoxes(string path, List<KeyValuePair<string, int[]>> boxes)
        {
            // Writes a JSON object of name to four ints, e.g. one entry ("a", [1,2,3,4]) gives {,
            // then   "a": [1, 2, 3, 4], then }; an empty list gives an empty object; arrays
            // shorter than four throw.
            var sb = new StringBuilder("{");
            for (int i = 0; i < boxes.Count; i++)
            {
                int[] b = boxes[i].Value;
                sb.Append(i == 0 ? "\n" : ",\n").Append(string.Format("  \"{0}\": [{1}, {2}, {3}, {4}]", boxes[i].Key, b[0], b[1], b[2], b[3]));
            }
            sb.Append("\n}\n");
            File.WriteAllText(path, sb.ToString());
        }

        Routine DeadShot(string dir, string name)
        {
            // Two frames let the rig apply its latest state before the capture.
            yield return null;
            yield return null;
            // The Unity object check yields -1 when the rig is missing or destroyed.
            int d = warlockRig ? warlockRig.LastResolvedDirection : -1;
            Debug.Log($"VisualSmokeController: DDSHOT {name} class={warlockRig?.ActiveClassId} visual={warlockRig?.LastVisualState} dir={d} t={UnityEngine.Time.realtimeSinceStartup:F1}");
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "dd_" + name + ".png"));
            yield return null;
        }

        Routine DeadOrbit(string dir, string name)
        {
            // Eight shots, each followed by a 180 drag on the camera and a 0.25 s real-time
            // settle; the camera is reset afterwards.
            for (int i = 0; i < 8; i++)
            {
                yield return DeadShot(dir, $"{name}_orbit{i}");
                cameraRig.ApplyDrag(180f);
                yield return new WaitForSecondsRealtime(0.25f);
            }
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.25f);
        }

        Routine DeadFall(string dir, string name, float[] times)
        {
            float wait = 0f;
            // Waits up to 2 s of unscaled time for Dead; on timeout the timings below still run,
            // counted from when the wait ended.
            while (wait < 2f && warlockRig.LastVisualState != WarlockCastingVisualState.Dead)
            {
                yield return null;
                wait += UnityEngine.Time.unscaledDeltaTime;
            }
            float t0 = UnityEngine.Time.realtimeSinceStartup; // falls start on entering Dead
            // Times are offsets in seconds from t0 and should ascend; an offset already passed is
            // shot at once. The suffix is hundredths with three digits, e.g. 0.35 gives "_t035"
            // and 1.2 gives "_t120".
            foreach (float tt in times)
            {
                wait = tt;
                while (UnityEngine.Time.realtimeSinceStartup - t0 < wait)
                    yield return null;
                yield return DeadShot(dir, $"{name}_t{UnityEngine.Mathf.RoundToInt(wait * 100f):D3}");
            }
        }

        Routine HurtShot(string dir, string name)
        {
            // Unlike DeadShot there are no settle frames, so the capture catches the frame in
            // which it is called, and the log time has two decimals for short hurt timings.
            int d = warlockRig ? warlockRig.LastResolvedDirection : -1;
            Debug.Log($"VisualSmokeController: HHSHOT {name} class={warlockRig?.ActiveClassId} visual={warlockRig?.LastVisualState} applied={warlockRig?.LastAppliedAiState} dir={d} t={UnityEngine.Time.realtimeSinceStartup:F2}");
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "hh_" + name + ".png"));
            yield return null;
        }

        Routine HurtEnter(System.Action<float> t0)
        {
            // Waits up to 2 s of unscaled time for the Hurt state, then passes the real time it
            // was seen to the callback, or -1 on timeout so the caller can tell.
            for (float wait = 0f; wait < 2f && warlockRig.LastVisualState != WarlockCastingVisualState.Hurt; wait += UnityEngine.Time.unscaledDeltaTime)
                yield return null;
            t0(warlockRig.LastVisualState == WarlockCastingVisualState.Hurt ? UnityEngine.Time.realtimeSinceStartup : -1f);
        }

        private static string[] KeyposeClassesArg()
        {
            // Only the first --classes= argument counts; "--classes=a,b" gives ["a", "b"], a bare
            // "--classes=" gives one empty string, and no argument gives null.
            foreach (string a in Environment.GetCommandLineArgs())
                if (a.StartsWith("--classes="))
                    return a.Substring("--classes=".Length).Split(',');
            return null;
        }

        void LogKeyposeShot(string shot)
        {
            // Every field falls back to "?" or null without a rig, so logging never needs the rig
            // to exist.
            bool hasRig = warlockRig != null;
            int d = hasRig ? warlockRig.LastResolvedDirection : -1;
            string dirName = (d >= 0 && d < RoDirectionalSpriteAnimator.DirectionNames.Length) ? RoDirectionalSpriteAnimator.DirectionNames[d] : "?";
            string cls = hasRig ? warlockRig.ActiveClassId : null;
            string skin = hasRig ? warlockRig.ActiveSkinId : null;
            string visual = hasRig ? warlockRig.LastVisualState.ToString() : "?";
            string applied = hasRig ? warlockRig.LastAppliedAiState.ToString() : "?";
            Debug.Log($"VisualSmokeController: KPSHOT {shot} class={cls} skin={skin} visual={visual} applied={applied} dir={dirName} frame={Time.frameCount}");
        }

        Routine KeyposeShotNow(string outputDirectory, string shot)
        {
            LogKeyposeShot(shot);
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, shot + ".png"));
            yield return null;
        }

        Routine KeyposeSettledShot(string outputDirectory, string shot)
        {
            // Two frames before and 0.5 s real time after, so the next pose change does not land
            // in this shot.
            yield return null;
            yield return null;
            LogKeyposeShot(shot);
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, shot + ".png"));
            yield return new WaitForSecondsRealtime(0.5f);
        }

        SkillDefinition PickKeyposeCastSkill(string classId, string heldItemId, string wantedActionType)
        {
            // Returns null when the class or its skill list is absent.
            if (simulationRunner.Classes == null || !simulationRunner.Classes.TryGetValue(classId, out ClassDefinition cls) || cls.SkillIds == null)
                return null;
            SkillDefinition fallback = null;
            foreach (string id in cls.SkillIds)
            {
                if (!simulationRunner.Skills.TryGetValue(id, out SkillDefinition definition) || definition == null)
                    continue;
                // A null AllowedHeldItemIds means the skill takes any held item.
                if (definition.AllowedHeldItemIds != null && !definition.AllowedHeldItemIds.Contains(heldItemId))
                    continue;
                if (definition.ActionType != wantedActionType)
                    continue;
                // Unit skills aimed only at allies or self are passed over, as they need a
                // friendly target.
                if (definition.TargetingType == SkillTargetingType.Unit
                    && (definition.TargetRule == SkillTargetRule.AllyOrSelf || definition.TargetRule == SkillTargetRule.AllyNotSelf))
                    continue;
                // The first match with a cast time of at least 500 ms wins at once; otherwise the
                // first match is kept, e.g. skills of 300 ms then 800 ms give the 800 ms one, a
                // lone 300 ms skill gives that one.
                if (definition.BaseCastTimeMs >= 500d)
                    return definition;
                if (fallback == null)
                    fallback = definition;
            }
            return fallback;
        }

        Routine KeyposeOverlayShot(string outputDirectory, string shot)
        {
            // Same timing as the settled keypose shot but with no log line and a 0.4 s hold.
            yield return null;
            yield return null;
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, shot + ".png"));
            yield return new WaitForSecondsRealtime(0.4f);
        }

        static Rect OldPickRect(Camera cam, Vector3 snapshotFeet)
        {
            // Projects a camera-facing quad 1 unit wide and 2.5 units tall from the feet to the
            // screen and returns its bounding rectangle in screen pixels.
            Vector3 halfWidth = cam.transform.right * 0.5f;
            Vector3 head = snapshotFeet + Vector3.up * 2.5f;
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            foreach (Vector3 corner in new[] { snapshotFeet - halfWidth, snapshotFeet + halfWidth, head - halfWidth, head + halfWidth })
            {
                Vector3 screen = cam.WorldToScreenPoint(corner);
                minX = Mathf.Min(minX, screen.x);
                maxX = Mathf.Max(maxX, screen.x);
                minY = Mathf.Min(minY, screen.y);
                maxY = Mathf.Max(maxY, screen.y);
            }
            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        static void DrawRectOutline(Texture2D tex, Rect r, Color c)
        {
            // Two passes, the second grown one pixel outward, give a 2-pixel outline; pixels are
            // only set, so the caller must apply the texture to see them.
            for (int grow = 0; grow < 2; grow++)
            {
                int x0 = Mathf.RoundToInt(r.xMin) - grow;
                int x1 = Mathf.RoundToInt(r.xMax) + grow;
                int y0 = Mathf.RoundToInt(r.yMin) - grow;
                int y1 = Mathf.RoundToInt(r.yMax) + grow;
                for (int x = x0; x <= x1; x++)
                {
                    Put(tex, x, y0, c);
                    Put(tex, x, y1, c);
                }
                for (int y = y0; y <= y1; y++)
                {
                    Put(tex, x0, y, c);
                    Put(tex, x1, y, c);
                }
            }
        }

        static void Put(Texture2D tex, int x, int y, Color c)
        {
            // Clips to the texture, so outlines partly off-screen draw only their visible part.
            if (x >= 0 && y >= 0 && x < tex.width && y < tex.height)
                tex.SetPixel(x, y, c);
        }

        static string Pct(int n, int d)
        {
            // A zero or negative denominator gives "-" instead of dividing.
            if (d <= 0)
                return "-";
            // Works in double and rounds to a whole number, e.g. Pct(1, 3) gives "33%" and Pct(2,
            // 3) gives "67%".
            return (100d * n / d).ToString("0") + "%";
        }

        private static string TemplarCaseArg()
        {
            foreach (string a in Environment.GetCommandLineArgs())
                if (a.StartsWith("--case="))
                    return a.Substring("--case=".Length);
            return null;
        }

        Routine CaptureTemplarVfxViewers(string outputDirectory)
        {
            // With no --case the value is null, which matches no case and lands in the
            // unknown-case warning.
            string templarCase = TemplarCaseArg();
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarVfxViewers requested but vfxGallery/tuningPanel wasn't wired (gallery player only) — skipping.");
                yield break;
            }
            if (templarCase == "late-aura")
            {
                yield return CaptureTemplarLateAuraViewer(outputDirectory);
                yield break;
            }
            if (templarCase == "berserk-viewers")
            {
                yield return CaptureTemplarBerserkViewers(outputDirectory);
                yield break;
            }
            if (templarCase == "berserk-burnout")
            {
                yield return CaptureTemplarBerserkBurnout(outputDirectory);
                yield break;
            }
            if (templarCase == "combo-spectator")
            {
                yield return CaptureTemplarComboSpectator(outputDirectory);
                yield break;
            }
            if (templarCase != "beats-enemy")
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarVfxViewers unknown --case=" + templarCase + " — skipping.");
                yield break;
            }

            // Waits up to 5 s of scaled time for the gallery, then carries on whether or not it
            // became ready.
            float wait = 5f;
            while (!vfxGallery.IsReady && wait > 0f)
            {
                yield return null;
                wait -= Time.deltaTime;
            }

            Transform originalTarget = cameraRig.target;
            // A temporary object at the gallery cell, raised to terrain height when a real runner
            // exists, gives the camera a fixed focus; it is destroyed and the old target restored
            // at the end.
            GameObject focusGo = new GameObject("VisualSmoke_Focus_TemplarViewers");
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(vfxGallery.GalleryCell,
                vfxGallery.realSimulationRunner != null ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell) : 0f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            vfxGallery.SetViewerModeForSmokeCapture(true, false);

            var beats = new (TemplarBeat beat, string shotName)[]
            {
                (TemplarBeat.ShieldBlock, "enemy-block"),
                (TemplarBeat.Parry, "enemy-parry"),
                (TemplarBeat.Flurry, "enemy-flurry"),
                (TemplarBeat.IronWill, "enemy-ironwill"),
            };
            foreach (var (beat, shotName) in beats)
            {
                string statusId = TemplarActivationPhases.StatusIdFor(beat);
                vfxGallery.SelectSkill(statusId);
                // 0.4 s real time after selecting lets the gallery switch to the skill before the
                // beat fires.
                yield return new WaitForSecondsRealtime(0.4f);
                float start = Time.time;
                vfxGallery.FireTemplarBeat(statusId);
                // Holds until the beat's peak, counted in scaled time from the moment it was
                // fired.
                while (Time.time - start < TemplarActivationPhases.PeakSeconds(beat))
                    yield return null;
                // Waiting for the end of the frame means the frame has finished rendering before
                // the shot is saved.
                yield return new WaitForEndOfFrame();
                Debug.Log($"VisualSmokeController: Templar viewer capture {shotName} at +{Time.time - start:0.000}s.");
                SaveShot(Path.Combine(outputDirectory, shotName + ".png"));
                // Each beat is held until 2.3 s have passed, counted in
                // scaled time, before the next one starts; after IronWill a second frame is also
                // saved.
                while (Time.time - start < 2.3f)
                    yield return null;
                if (beat == TemplarBeat.IronWill)
                {
                    yield return new WaitForEndOfFrame();
                    SaveShot(Path.Combine(outputDirectory, "enemy-after-2.3.png"));
                }
            }

            // Viewer mode is switched off before the camera target is restored and the focus
            // object destroyed.
            vfxGallery.SetViewerModeForSmokeCapture(false, false);
            cameraRig.target = originalTarget;
            Destroy(focusGo);
        }
    }
}
