/*
 * Holds one sequence of status-effect screenshot captures plus the shared tables and small helpers
 * the other smoke captures use. CaptureStatusVisualsCoverage points the camera rig at the VFX
 * gallery cell, fires status events through the gallery and tuning panel, and hands each finished
 * state to CaptureAfterSettling, which writes a PNG. The command-line readers decide whether a
 * smoke run happens, where its files go and which cell to focus. The Wait* coroutines poll a value
 * or predicate once per frame until it holds or a timeout runs out. The remaining members build
 * simulation events, cells and keys for those captures.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Presentation.Runtime.Vfx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Flag-gated smoke-capture trigger, used to produce visual-regression evidence.
    /// </summary>
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        // Every status's APPLIED anchor (stone gets its own two-phase frames), the rim
        // per viewer mode, ENDED expiry/break captures for frozen/stone/stun, a
        // replacement, the redrawn art set, zoom extremes and stacked slows.
        private System.Collections.IEnumerator CaptureStatusVisualsCoverage(string outputDirectory)
        {
            // Both the gallery and the tuning panel are used on almost every step, so the whole
            // sequence is dropped if either is missing.
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeStatusVisuals requested but vfxGallery/tuningPanel wasn't wired — skipping.");
                yield break;
            }
            // Waits at most about five seconds of scaled frame time for the gallery sheet, one
            // frame per iteration.
            var timeoutSeconds = 5f;
            while (!vfxGallery.IsReady && timeoutSeconds > 0f)
            {
                timeoutSeconds -= Time.deltaTime;
                yield return null;
            }
            // A timeout only logs a warning, and the captures still run against whatever the
            // screen shows.
            if (!vfxGallery.IsReady)
                Debug.LogWarning("VisualSmokeController: -visualSmokeStatusVisuals requested but the VFX sheet never finished loading within the timeout — capturing whatever is on screen anyway.");
            // The rig's target is saved here and put back at the end, so the temporary focus
            // object never outlives this run.
            var originalTarget = cameraRig.target;
            var focusGo = new GameObject("VisualSmoke_StatusVisualsFocus");
            // The focus point sits on the gallery cell at the sampled terrain height. With no real
            // simulation runner the height falls back to 0.
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(vfxGallery.GalleryCell, vfxGallery.realSimulationRunner != null ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell) : 0f);
            cameraRig.target = focusGo.transform;
            // Every capture starts from the rig's default framing, not from wherever the camera
            // was before the run.
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            // The original art set is the baseline. Later it is switched to Redrawn only for two
            // captures and then restored.
            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);
            // Numbering starts at 1 and is written with two digits. Stone is skipped, so the seven
            // remaining statuses get 01 to 07 with no gap: stun, for example, becomes
            // smoke_status_02_stun_applied.png.
            var index = 1;
            foreach (var statusId in AllStatusIds)
            {
                if (statusId == "stone") continue; // stone gets its own two-phase frames below
                // Each status is fired from the state ResetAndWait leaves, so effects from the
                // previous status don't leak into the shot.
                yield return ResetAndWait();
                vfxGallery.SelectSkill(statusId);
                vfxGallery.FireStatusApplied();
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_status_{index:00}_{statusId}_applied.png"));
                index++;
            }
            yield return ResetAndWait();
            vfxGallery.SelectSkill("frozen");
            vfxGallery.FireStatusApplied();
            // Frozen's rim is captured once as the own team and once as the enemy team, over the
            // same applied effect.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_status_frozen_rim_myteam.png"));
            vfxGallery.SetViewerModeForSmokeCapture(enemyTeam: true, spectator: false);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_status_frozen_rim_enemyteam.png"));
            // The viewer mode goes back to own-team right away, because later captures assume the
            // default viewer.
            vfxGallery.SetViewerModeForSmokeCapture(enemyTeam: false, spectator: false);
            // Stone's two phases: the first firing shows PETRIFYING, a second one STONE.
            yield return ResetAndWait();
            vfxGallery.SelectSkill("stone");
            vfxGallery.FireStatusApplied();
            // The first firing captures the PETRIFYING phase. The second firing, with no reset
            // between, moves the same status on to STONE.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_status_stone_phase1_petrifying.png"));
            vfxGallery.FireStatusApplied();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_status_stone_phase2_stone.png"));
            // Ended by expiry, then ended by a break, one status per iteration (reset between each).
            foreach (var statusId in new[] { "frozen", "stone", "stun" })
            {
                yield return ResetAndWait();
                vfxGallery.SelectSkill(statusId);
                vfxGallery.FireStatusApplied();
                if (statusId == "stone") vfxGallery.FireStatusApplied(); // stone needs two firings to reach its settled STONE anchor before an end fires
                // A short real-time pause between apply and end gives the applied visual a moment
                // before the end event fires.
                yield return new WaitForSecondsRealtime(0.05f);
                vfxGallery.FireStatusEnded();
                // The expiry capture lands about 0.2 s of real time plus two frames after the end
                // event, partway through its fade.
                yield return new WaitForSecondsRealtime(0.2f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_status_{statusId}_ended_expiry_fade.png"));
                // Each status is reset again before the break path, so the break capture doesn't
                // start from a faded expiry.
                yield return ResetAndWait();
                vfxGallery.SelectSkill(statusId);
                vfxGallery.FireStatusApplied();
                if (statusId == "stone") vfxGallery.FireStatusApplied();
                yield return new WaitForSecondsRealtime(0.05f);
                vfxGallery.FireStatusEndedBroken();
                // The break path waits a shorter 0.12 s than expiry, so its capture lands earlier
                // after the end event.
                yield return new WaitForSecondsRealtime(0.12f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_status_{statusId}_ended_break_pop.png"));
            }
            // Frozen replaced by stun within the same window.
            yield return ResetAndWait();
            vfxGallery.SelectSkill("frozen");
            vfxGallery.FireStatusApplied();
            // A 0.1 s pause lets frozen start playing before stun is fired on the same target
            // without a reset, which gives the replacement case.
            yield return new WaitForSecondsRealtime(0.1f);
            vfxGallery.SelectSkill("stun");
            vfxGallery.FireStatusApplied();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_status_frozen_replaced_by_stun.png"));
            // The redrawn art set, then the original catalog is restored.
            yield return ResetAndWait();
            // The art set is switched after the reset, so both redrawn captures use the new
            // catalog from the first frame.
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            vfxGallery.SelectSkill("frozen");
            vfxGallery.FireStatusApplied();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_status_frozen_redrawn_noart.png"));
            yield return ResetAndWait();
            vfxGallery.SelectSkill("stun");
            vfxGallery.FireStatusApplied();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_status_stun_redrawn_noart.png"));
            // The original catalog is restored before the zoom and rim captures, so those match
            // the per-status baseline.
            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);
            yield return ResetAndWait();
            vfxGallery.SelectSkill("stun");
            vfxGallery.FireStatusApplied();
            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_status_stun_default_zoom.png"));
            cameraRig.ApplyZoom(1000f); // clamps to its own min zoom
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_status_stun_minzoom.png"));
            // The rig is reset between the two extremes, so the max-zoom shot starts from default
            // and not from min zoom.
            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-1000f); // clamps to its own max zoom
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_status_stun_maxzoom.png"));
            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_status_stun_rim_myteam.png"));
            vfxGallery.SetViewerModeForSmokeCapture(enemyTeam: true, spectator: false);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_status_stun_rim_enemyteam.png"));
            // The viewer mode is put back to own-team before the slow captures, as was done after
            // the frozen rim shots.
            vfxGallery.SetViewerModeForSmokeCapture(enemyTeam: false, spectator: false);
            cameraRig.ResetToDefault();
            // Three stacked slows, then one expires leaving two.
            yield return ResetAndWait();
            vfxGallery.SelectSkill("slow");
            // Three firings without a reset stack three slows on the target, and the first capture
            // shows them together.
            vfxGallery.FireStatusApplied();
            vfxGallery.FireStatusApplied();
            vfxGallery.FireStatusApplied();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_status_slow_all_three_kinds.png"));
            // A single end event takes one slow away. The second capture, after 0.2 s, shows the
            // two that remain.
            vfxGallery.FireStatusEnded();
            yield return new WaitForSecondsRealtime(0.2f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_status_slow_one_expiring_two_remain.png"));
            // Cleanup runs in this order: reset the gallery, reset the rig, restore the saved
            // target, then destroy the temporary focus object.
            yield return ResetAndWait();
            cameraRig.ResetToDefault();
            cameraRig.target = originalTarget;
            Destroy(focusGo);
        }

        /// <summary>
        /// Returns the first dummy's transform only when the dummy list is non-empty, the entry is
        /// non-null and its GameObject is active itself. Every other case gives null, which callers
        /// must handle.
        /// </summary>
        private static Transform FirstDummyCapsule(DummyVisualsController dummies)
        {
            if (dummies == null || dummies.dummyTransforms.Count == 0)
                return null;
            var t = dummies.dummyTransforms[0];
            return t != null && t.gameObject.activeSelf ? t : null;
        }

        /// <summary>
        /// Each call costs two frames plus half a second of real time, so total run time grows with
        /// the number of captures in a sequence.
        /// </summary>
        private static IEnumerator CaptureAfterSettling(string path)
        {
            // Two rendered frames first so the screenshot reflects the state just set
            // up, then give the screenshot time to be written.
            yield return null;
            yield return null;
            ScreenCapture.CaptureScreenshot(path);
            // The wait uses real time, so it lasts the same even when the game's time scale is
            // changed or zero.
            yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>
        /// Both flags are needed. `-visualSmoke -visualSmokeOutput shots` gives true and "shots",
        /// while the output flag on its own gives false.
        /// </summary>
        private static bool TryGetOutputDirectory(out string outputDirectory)
        {
            outputDirectory = null;
            var args = System.Environment.GetCommandLineArgs();
            var hasFlag = false;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "-visualSmoke") hasFlag = true;
                // If the output flag repeats, the last one that has a value wins. A trailing flag
                // with no value after it is ignored.
                if (args[i] == "-visualSmokeOutput" && i + 1 < args.Length) outputDirectory = args[i + 1];
            }
            return hasFlag && !string.IsNullOrEmpty(outputDirectory);
        }

        /// <summary>Reads an optional focus-cell override from
        /// <c>-visualSmokeCell &lt;x,y&gt;</c>.</summary>
        private static bool TryGetFocusCell(out Cell cell)
        {
            // The first occurrence of the flag decides the result. A malformed first value returns
            // false without looking at later ones.
            cell = default;
            var args = System.Environment.GetCommandLineArgs();
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] != "-visualSmokeCell" || i + 1 >= args.Length) continue;
                var parts = args[i + 1].Split(',');
                // It must split into exactly two parts. "12,-3" gives Cell(12, -3), because
                // integer parsing accepts a sign and surrounding whitespace, while "1,2,3" is
                // rejected as malformed.
                if (parts.Length == 2
                    && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var cellX)
                    && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var cellY))
                {
                    cell = new Cell(cellX, cellY);
                    return true;
                }
                Debug.LogWarning($"VisualSmokeController: ignoring malformed -visualSmokeCell value '{args[i + 1]}' (expected '<x>,<y>').");
                return false;
            }
            return false;
        }

        /// <summary>
        /// An instance list, unlike the static tables below, so anchor pairs built during one run
        /// stay with this controller.
        /// </summary>
        private readonly List<KeyValuePair<string, int[]>> _vfxAnchors = new();
        private static readonly string[] ClassFramesClasses = { "Cantor", "Arcanist" };
        private static readonly string[] DeadReelClasses = { "Warlock", "Arcanist", "Cantor", "Ascetic", "Templar" };
        private static readonly string[] HurtReelClasses = { "Warlock", "Arcanist", "Cantor", "Ascetic", "Templar" };
        private static readonly string[] KeyposeInGameClasses = { "Warlock", "Arcanist", "Cantor", "Ascetic", "Templar" };
        /// <summary>
        /// Eight unit cell offsets. Each entry is one 45-degree step around from the one before, so
        /// iterating the array sweeps every facing once in circular order.
        /// </summary>
        private static readonly (int, int)[] PickFacings = { (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1) };
        private static readonly EntityId GalleryCasterIdForSmoke = new EntityId(-1000);
        private static readonly Cell StarMageWalkTargetCell = new Cell(5, 33);
        private static readonly Cell OnlineRallyCell = new Cell(30, 36);
        private static readonly Cell NearWallCell = new Cell(19, 7);
        private static readonly Cell BehindWallCell = new Cell(21, 8);
        private static readonly Cell LateGroundEffectsBarrierCell = new Cell(27, 5);
        private static readonly Cell LateGroundEffectsNullGroundCell = new Cell(32, 5);
        private static readonly Cell LateGroundEffectsMudsnareCell = new Cell(39, 5);
        /// <summary>
        /// Each entry pairs a label with a camera position and the point the camera looks at. The
        /// label is what names the capture.
        /// </summary>
        private static readonly (string label, Vector3 cameraPosition, Vector3 focusPoint)[] CrownfallPreviewViews =
        {
            ("teamA", new Vector3(35.5f, -10f, 26f), new Vector3(35.5f, 24f, 0)),
            ("teamB", new Vector3(35.5f, 83f + 3f, 30f), new Vector3(35.5f, 58f, 0)),
            ("balcony", new Vector3(60f, 6f, 22f), new Vector3(43f, 22f, 3f)),
            ("prow", new Vector3(35.5f, 77f, 24f), new Vector3(35.5f, 50f, 1f)),
            ("fork", new Vector3(24f, 5f, 20f), new Vector3(36f, 26f, 1f)),
            ("watch", new Vector3(77f, 47f, 19f), new Vector3(55f, 37f, 1f)),
            ("stones", new Vector3(-6f, 62f, 12f), new Vector3(12f, 49f, 0)),
            ("grove", new Vector3(-9f, 27f, 14f), new Vector3(11f, 38f, 2f)),
            ("cliff", new Vector3(28f, 36f, 24f), new Vector3(10f, 16f, 1f)),
            ("tongue", new Vector3(27f, 57f, 18f), new Vector3(15f, 41f, 1f)),
        };
        /// <summary>
        /// Nineteen labelled cells, listed in the order they are visited.
        /// </summary>
        private static readonly (string label, int cellX, int cellY)[] RuinedTownStops =
        {
            ("s9", 27, 8), ("s10", 52, 8), ("s12", 66, 11), ("s11", 70, 18), ("mason_yard", 57, 19),
            ("market", 65, 41), ("s6", 70, 65), ("s5", 66, 72), ("cart_yard", 56, 64),
            ("s4", 52, 75), ("s3", 27, 75), ("well_yard", 22, 64), ("s1", 13, 72), ("s2", 9, 65),
            ("chapel", 14, 41), ("s7", 9, 18), ("s8", 13, 11), ("orchard_yard", 23, 19), ("square", 34, 42),
        };
        // Skill ids with a cast-circle capture.
        private static readonly string[] AllCastCircleSkills =
        {
            "iceField", "frostlock", "starfall", "mudsnare", "unweave", "overcharge", "barrier", "unearth",
            "nullGround", "decoherence",
            "silencingWord", "fossilize", "manaSwap", "divineHaste",
            "sanctifiedShield", "weightOfSin", "nirvanasJudgment",
            "awakening", "spiritShatter", "gatherSpirit", "spiritConvergence",
            "cover", "sweepingBlow",
        };
        /// <summary>
        /// Five buff ids that get a sheen capture.
        /// </summary>
        private static readonly string[] SheenBuffIds =
        {
            "sanctifiedShield", "overcharge", "shieldWall", "mirrorShield", "sharpen",
        };
        // Every status id, for CaptureStatusVisualsCoverage's per-status APPLIED captures.
        private static readonly string[] AllStatusIds =
        {
            "frozen", "stone", "stun", "rooted", "slow", "doublePenanceMark", "provoked", "revealed",
        };

        /// <summary>
        /// NaN from the reader means "not happened yet". The reader is polled once per frame until
        /// it returns a number or the scaled-time timeout runs out. A miss only logs a warning, and
        /// the caller goes on as normal.
        /// </summary>
        internal static IEnumerator WaitForSpiritsShot(System.Func<float> read, string what, float timeout)
        {
            for (float elapsed = 0f; float.IsNaN(read()) && elapsed < timeout; elapsed += Time.deltaTime)
            {
                yield return null;
            }
            if (float.IsNaN(read()))
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeAsceticVfx --shot=spirits: '{what}' never happened within {timeout} s.");
            }
        }
        /// <summary>
        /// Holds until the given span has passed since a Time.time mark: with since 10 and seconds
        /// 1.5 it yields until Time.time reaches 11.5. A NaN mark makes the comparison false, so it
        /// returns at once.
        /// </summary>
        internal static IEnumerator WaitSpiritsElapsed(float since, float seconds)
        {
            while (Time.time - since < seconds)
            {
                yield return null;
            }
        }
        /// <summary>
        /// Same loop as WaitSpiritsElapsed, kept under its own name.
        /// </summary>
        internal static IEnumerator WaitSpiritsElapsedAgain(float since, float seconds)
        {
            while (Time.time - since < seconds)
            {
                yield return null;
            }
        }
        /// <summary>
        /// Same polling rule as WaitForSpiritsShot. Only the shot name in the warning differs.
        /// </summary>
        internal static IEnumerator WaitForShatterShot(System.Func<float> read, string what, float timeout)
        {
            for (float elapsed = 0f; float.IsNaN(read()) && elapsed < timeout; elapsed += Time.deltaTime)
            {
                yield return null;
            }
            if (float.IsNaN(read()))
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeAsceticVfx --shot=shatter: '{what}' never happened within {timeout} s.");
            }
        }
        /// <summary>
        /// Same elapsed-since-mark loop as WaitSpiritsElapsed.
        /// </summary>
        internal static IEnumerator WaitShatterElapsed(float since, float seconds)
        {
            while (Time.time - since < seconds)
            {
                yield return null;
            }
        }
        /// <summary>
        /// Same NaN-polling rule as the spirits and shatter waits, with its own warning text.
        /// </summary>
        internal static IEnumerator WaitForFlashShot(System.Func<float> read, string what, float timeout)
        {
            for (float elapsed = 0f; float.IsNaN(read()) && elapsed < timeout; elapsed += Time.deltaTime)
            {
                yield return null;
            }
            if (float.IsNaN(read()))
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeAsceticVfx --shot=flash: '{what}' never happened within {timeout} s.");
            }
        }
        internal static IEnumerator WaitFlashElapsed(float since, float seconds)
        {
            while (Time.time - since < seconds)
            {
                yield return null;
            }
        }
        /// <summary>
        /// Same NaN-polling rule again, for the awakening shot.
        /// </summary>
        internal static IEnumerator WaitForAwakeningShot(System.Func<float> read, string what, float timeout)
        {
            for (float elapsed = 0f; float.IsNaN(read()) && elapsed < timeout; elapsed += Time.deltaTime)
            {
                yield return null;
            }
            if (float.IsNaN(read()))
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeAsceticVfx --shot=awakening: '{what}' never happened within {timeout} s.");
            }
        }
        /// <summary>
        /// This and the two variants below run the same elapsed-since-mark loop.
        /// </summary>
        internal static IEnumerator WaitAwakeningElapsed(float since, float seconds)
        {
            while (Time.time - since < seconds)
            {
                yield return null;
            }
        }
        internal static IEnumerator WaitAwakeningElapsedAgain(float since, float seconds)
        {
            while (Time.time - since < seconds)
            {
                yield return null;
            }
        }
        internal static IEnumerator WaitAwakeningElapsedFinal(float since, float seconds)
        {
            while (Time.time - since < seconds)
            {
                yield return null;
            }
        }
        /// <summary>
        /// Rounds to the nearest pixel and clamps into 0 to shotW. The upper bound is included, so
        /// a value past the right edge returns exactly shotW.
        /// </summary>
        private static int ClampShotX(float v, ref ShotBoundsScope a) => Mathf.Clamp(Mathf.RoundToInt(v), 0, a.shotW);
        /// <summary>
        /// Flips the vertical axis before clamping: with shotH 1080, v 100 gives 980, and v -5
        /// gives 1085, which is clamped to 1080.
        /// </summary>
        private static int ClampShotY(float v, ref ShotBoundsScope a) => Mathf.Clamp(Mathf.RoundToInt(a.shotH - v), 0, a.shotH);
        /// <summary>
        /// A missing mark falls back to the current time, so an elapsed wait keyed on it runs its
        /// full span starting from now.
        /// </summary>
        internal static float MarkedTimeOrNow(System.Collections.Generic.Dictionary<string, float> map, string key)
            => map.TryGetValue(key, out var t) ? t : Time.time;
        /// <summary>
        /// Cells are given as offsets from the staging origin held in the scope, so shots can be
        /// moved by changing only x0 and y0.
        /// </summary>
        private Cell CinderCell(int dx, int dy, ref CinderStagingScope a)
        {
            return new Cell(a.x0 + dx, a.y0 + dy);
        }
        private ISimEvent CinderPlantSpawned(int id, Team t, Cell c, ref CinderStagingScope a)
        {
            // A square ground effect visible to everyone, owned by the scope's owner and placed on
            // the team and cell given.
            return new GroundEffectSpawnedEvent(id, a.owner, t, "cinderLoomPlant", c,
                0, 60.0, EventVisibility.Everyone, GroundEffectShape.Square, null);
        }
        private ISimEvent CinderDamageDealt(Cell c, ref CinderStagingScope a)
        {
            // Damage from the scope's owner to a fixed entity id, tagged as ground-effect damage
            // at the given cell.
            return new DamageDealtEvent(a.owner, new EntityId(9999), 100, 900, c, DamageSource.GroundEffect, true);
        }
        private string CinderShotPath(string n, ref CinderStagingScope a) =>
            System.IO.Path.Combine(a.outputDirectory, n + ".png");
        private void HandleCinderTelegraph(Team t, ref CinderStagingScope a)
        {
            // The telegraph goes straight to the scope's controller, not through the simulation.
            // Its strike tick is set far ahead of the current simulation tick.
            a.ctl.HandleEvents(new ISimEvent[] { new CinderStrikeTelegraphEvent(
                77, a.owner, t, "cinderLoomIgnite",
                CinderCell(0, 0, ref a), simulationRunner.Sim.State.Tick + 100000L, a.rays) });
        }
        /// <summary>
        /// These predicates all read the same LastVisualState from warlockRig. IsAttackStrike and
        /// IsAttackStrikeReached test the same condition.
        /// </summary>
        private bool IsAttackWindup() => warlockRig.LastVisualState == WarlockCastingVisualState.AttackWindup;
        private bool IsAttackStrike() => warlockRig.LastVisualState == WarlockCastingVisualState.AttackStrike;
        private bool IsNotAttackStrike() => warlockRig.LastVisualState != WarlockCastingVisualState.AttackStrike;
        private bool IsAttackStrikeReached() => warlockRig.LastVisualState == WarlockCastingVisualState.AttackStrike;
        private bool IsHurt() => warlockRig.LastVisualState == WarlockCastingVisualState.Hurt;
        private bool IsDead() => warlockRig.LastVisualState == WarlockCastingVisualState.Dead;
        internal static EntityId MakeEntityId(int n) => new EntityId(n);
        /// <summary>
        /// Invariant format with at least one decimal: 2 gives "2.0", 1.5 gives "1.5" and 1.234
        /// gives "1.23".
        /// </summary>
        internal static string FormatSeconds(float t) => t.ToString("0.0#", CultureInfo.InvariantCulture);
        /// <summary>
        /// Entity 7 with "starfall" gives "7:starfall". HitSkillKey below builds the same string.
        /// </summary>
        internal static string SkillKey(EntityId id, string skillId) => $"{id.Value}:{skillId}";
        /// <summary>
        /// Polls the predicate once per frame until it holds or the scaled-time timeout runs out.
        /// It ends silently either way, so callers re-check the predicate if they need to know
        /// which one happened.
        /// </summary>
        internal static IEnumerator WaitUntilDone(System.Func<bool> done, float timeout)
        {
            for (float elapsed = 0f; !done() && elapsed < timeout; elapsed += Time.deltaTime)
            {
                yield return null;
            }
        }
        internal static string HitSkillKey(EntityId id, string skillId) => $"{id.Value}:{skillId}";
        /// <summary>
        /// Uses the snapshot's own position both to place the point and to sample terrain height,
        /// so the point sits on the ground under the entity.
        /// </summary>
        private Vector3 WorldPositionOf(EntitySnapshot e) =>
            GridWorldMapping.CellPositionToWorld(e.Position, simulationRunner.SampleTerrainHeight(e.Position));
        /// <summary>
        /// Counts unscaled time, so unlike WaitUntilDone the timeout still runs out when the time
        /// scale is zero.
        /// </summary>
        internal static IEnumerator WaitUntilFlagged(System.Func<bool> flagged, float seconds)
        {
            for (float elapsed = 0f; !flagged() && elapsed < seconds; elapsed += Time.unscaledDeltaTime)
            {
                yield return null;
            }
        }
        /// <summary>
        /// Same rounding and clamping as ClampShotX, using the reel scope's bounds.
        /// </summary>
        private static int ClampReelShotX(float value, ref ReelShotBoundsScope a) => Mathf.Clamp(Mathf.RoundToInt(value), 0, a.shotW);
        /// <summary>
        /// Same vertical flip as ClampShotY, using the reel scope's height.
        /// </summary>
        private static int ClampReelShotY(float value, ref ReelShotBoundsScope a) => Mathf.Clamp(Mathf.RoundToInt(a.shotH - value), 0, a.shotH);
        internal static IEnumerator WaitUntilReelDone(System.Func<bool> done, float timeout)
        {
            for (float elapsed = 0f; !done() && elapsed < timeout; elapsed += Time.deltaTime)
            {
                yield return null;
            }
        }
        /// <summary>
        /// The Templar checks read the same rig as the warlock checks. Only IsTemplarActive also
        /// looks at which class is active.
        /// </summary>
        private bool IsTemplarActive() => warlockRig.ActiveClassId == "Templar";
        private bool IsTemplarAttackStrike() => warlockRig.LastVisualState == WarlockCastingVisualState.AttackStrike;
        private bool IsTemplarHurt() => warlockRig.LastVisualState == WarlockCastingVisualState.Hurt;
        private bool IsTemplarDead() => warlockRig.LastVisualState == WarlockCastingVisualState.Dead;
        internal static IEnumerator WaitUntilTemplarDone(System.Func<bool> done, float timeout)
        {
            for (float elapsed = 0f; !done() && elapsed < timeout; elapsed += Time.deltaTime)
            {
                yield return null;
            }
        }

        private void CastMudsnareAttempt(int attemptNumber)
        {
            // The command is submitted for the local entity at the fixed Mudsnare cell. The
            // attempt number appears only in the log line.
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(
                simulationRunner.LocalEntityId,
                "mudsnare",
                LateGroundEffectsMudsnareCell));
            Debug.Log($"VisualSmokeController: ticket 13 Mudsnare caster cast attempt #{attemptNumber} at {LateGroundEffectsMudsnareCell}.");
        }
        private double TemplarCellX(ref TemplarTrackScope a)
        {
            // A missing entity yields 0.0, which looks the same as an entity standing in column 0.
            if (!simulationRunner.State.TryGetEntity(a.templar, out var e)) return 0.0;
            return e.CurrentCell.X;
        }
        /// <summary>
        /// Polls once per frame against an unscaled-time timeout. WaitUntilConditionAgain below is
        /// the same loop.
        /// </summary>
        internal static IEnumerator WaitUntilCondition(System.Func<bool> condition, float timeout)
        {
            for (float elapsed = 0f; !condition() && elapsed < timeout; elapsed += Time.unscaledDeltaTime)
            {
                yield return null;
            }
        }
        internal static IEnumerator WaitUntilConditionAgain(System.Func<bool> condition, float timeout)
        {
            for (float elapsed = 0f; !condition() && elapsed < timeout; elapsed += Time.unscaledDeltaTime)
            {
                yield return null;
            }
        }
        /// <summary>
        /// Returns the rounded mean cell. Mathf.RoundToInt sends a .5 to the even integer, so (2,0)
        /// and (3,0) average to (2,0). The list must hold at least one cell, because an empty one
        /// makes both means 0 divided by 0, which is NaN.
        /// </summary>
        internal static Cell AverageCell(System.Collections.Generic.IReadOnlyList<Cell> cells)
        {
            float sumX = 0f;
            float sumY = 0f;
            foreach (var cell in cells)
            {
                sumX += cell.X;
                sumY += cell.Y;
            }
            return new Cell(Mathf.RoundToInt(sumX / cells.Count), Mathf.RoundToInt(sumY / cells.Count));
        }

        /// <summary>
        /// Mutable state shared between the steps of one Arcanist mana capture. It holds the dummy
        /// it targets, the temporary focus object and the rig target to restore, and Ready marks
        /// when setup has finished.
        /// </summary>
        private sealed class ArcanistManaCaptureState
        {
            public EntityId DummyId;
            public Cell DummyCell;
            public Transform DummyTransform;
            public GameObject FocusGo;
            public Transform OriginalTarget;
            public bool Ready;
        }
    }
}
