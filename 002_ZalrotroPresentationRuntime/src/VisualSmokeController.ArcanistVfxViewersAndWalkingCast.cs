/*
 * Coroutines that stage visual smoke captures for Arcanist and Ascetic effects and save
 * screenshots or unit-box data into an output directory. The gallery captures place a temporary
 * focus object at the gallery cell and aim the camera rig at it. They switch the tuning panel to
 * the VFX tab and the redrawn art set, then fire gallery effects and shoot at fixed realtime or
 * scaled-time offsets. The walking-cast captures drive the live simulation with submitted commands
 * instead. They learn when a cast started or a move happened through a listener hooked to
 * EventsDrained, which they unhook before finishing. Per-capture state lives in small helper
 * objects rather than controller fields, and every wait is bounded, so a missing event logs a
 * warning and the capture continues.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Arcanist gallery captures for the -visualSmokeArcanistVfxViewers flag. The --case argument
        /// picks a null-ground capture, the web cast seen as ally, enemy and spectator, a failed
        /// mana swap or mana burn, or the decoherence strips seen by an enemy.
        /// </summary>
        private IEnumerator CaptureArcanistVfxViewers(string outputDirectory)
        {
            // Only the decoherence branch reads more than the output directory from this object:
            // it stamps t0 on it and times its shots through CaptureShotAt.
            var state = new ArcanistViewerShots { outputDirectory = outputDirectory };
            var focusCaseId = ArcanistCaseArg();
            // Both components are checked before any waiting or camera change, so an early exit
            // leaves nothing to undo.
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistVfxViewers requested but vfxGallery/tuningPanel wasn't wired (gallery player only) — skipping.");
                yield break;
            }
            // Unknown case ids are rejected here, before the focus object exists, so no later
            // branch has to handle them.
            if (focusCaseId != "decoherence-enemy" && focusCaseId != "mana-swap-noswap" && focusCaseId != "mana-burn-failed" && focusCaseId != "web" && focusCaseId != "null-ground-expiry" && focusCaseId != "null-ground-erosion" && focusCaseId != "null-ground-viewers")
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeArcanistVfxViewers unknown --case={focusCaseId} — skipping.");
                yield break;
            }
            // Waits at most about 5 seconds of scaled time; if the gallery is still not ready, the
            // capture proceeds anyway.
            var galleryReadyWait = 5f;
            while (!vfxGallery.IsReady && galleryReadyWait > 0f)
            {
                yield return null;
                galleryReadyWait -= Time.deltaTime;
            }
            // Every branch restores this target before destroying the focus object, so the rig is
            // never left following a destroyed transform.
            var originalTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_ArcanistViewers");
            // The focus sits on the gallery cell centre at the sampled terrain height, or at
            // height 0 when the gallery has no real simulation runner.
            focus.transform.position = GridWorldMapping.CellCenterToWorld(vfxGallery.GalleryCell, vfxGallery.realSimulationRunner != null ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell) : 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(global::Zalrotro.Presentation.Runtime.Vfx.VfxArtSet.Redrawn);
            // The null-ground cases run in their own coroutines; the camera target and focus
            // object are still restored here once they return.
            if (focusCaseId == "null-ground-expiry" || focusCaseId == "null-ground-erosion")
            {
                yield return CaptureArcanistNullGroundGallery(state.outputDirectory, focusCaseId);
                cameraRig.target = originalTarget;
                UnityEngine.Object.Destroy(focus);
                yield break;
            }
            if (focusCaseId == "null-ground-viewers")
            {
                yield return CaptureArcanistNullGroundViewers(state.outputDirectory);
                cameraRig.target = originalTarget;
                UnityEngine.Object.Destroy(focus);
                yield break;
            }
            if (focusCaseId == "web")
            {
                vfxGallery.SelectSkill("gravityAnchor");
                // Each tuple maps to SetViewerModeForSmokeCapture(enemy, spectator), so web-ally
                // is (false, false), web-enemy is (true, false) and web-spectator is (false,
                // true).
                var cases = new[] { ("web-ally", false, false), ("web-enemy", true, false), ("web-spectator", false, true) };
                foreach (var (caseId, enemy, spectator) in cases)
                {
                    vfxGallery.SetViewerModeForSmokeCapture(enemy, spectator);
                    // The 0.3 s pause lets the new viewer mode apply before the spawn; the 0.7 s
                    // after the spawn lets the effect develop before the shot.
                    yield return new WaitForSecondsRealtime(0.3f);
                    vfxGallery.FireGroundSpawn();
                    yield return new WaitForSecondsRealtime(0.7f);
                    // The shot is taken at end of frame so it holds the fully rendered frame.
                    yield return new WaitForEndOfFrame();
                    Debug.Log($"VisualSmokeController: Arcanist viewer capture {caseId}.");
                    SaveShot(System.IO.Path.Combine(state.outputDirectory, caseId + ".png"));
                    // Expiring the effect, then waiting 0.5 s, keeps one viewer's web out of the
                    // next viewer's shot.
                    vfxGallery.FireGroundExpire();
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                // Returns the gallery to the ally view (neither enemy nor spectator) before the
                // camera is restored.
                vfxGallery.SetViewerModeForSmokeCapture(false, false);
                cameraRig.target = originalTarget;
                UnityEngine.Object.Destroy(focus);
            }
            else if (focusCaseId != "decoherence-enemy")
            {
                // Only two cases reach this branch, so traitor is true for mana-swap-noswap and
                // false for mana-burn-failed.
                var traitor = focusCaseId == "mana-swap-noswap";
                vfxGallery.SelectSkill(traitor ? "manaSwap" : "manaBurn");
                yield return new WaitForSecondsRealtime(0.5f);
                // Offsets are measured in scaled time from just before the skill fires.
                var openedAt = Time.time;
                if (traitor)
                    vfxGallery.FireArcanistManaSwap(false);
                else
                    vfxGallery.FireArcanistManaBurn(false);
                // names and atTimes are paired by index: mana-burn shoots failed-beam at 0.15 s
                // and failed-puff at 0.4 s. The times must ascend, because a smaller later time
                // would shoot at once.
                var names = traitor ? new[] { "no-swap-0.2", "no-swap-0.35" } : new[] { "failed-beam", "failed-puff" };
                var atTimes = traitor ? new[] { 0.2f, 0.35f } : new[] { 0.15f, 0.4f };
                for (var shot = 0; shot < names.Length; shot++)
                {
                    // Polling per frame means each shot lands at or just after its target time;
                    // the log records the actual offset.
                    while (Time.time - openedAt < atTimes[shot])
                        yield return null;
                    yield return new WaitForEndOfFrame();
                    Debug.Log($"VisualSmokeController: Arcanist viewer capture {names[shot]} at +{Time.time - openedAt:0.000}s.");
                    SaveShot(System.IO.Path.Combine(state.outputDirectory, names[shot] + ".png"));
                }
                cameraRig.target = originalTarget;
                UnityEngine.Object.Destroy(focus);
            }
            else
            {
                vfxGallery.SelectSkill("decoherence");
                // The decoherence strips are shot from the enemy viewer's side.
                vfxGallery.SetViewerModeForSmokeCapture(true, false);
                yield return new WaitForSecondsRealtime(0.5f);
                // t0 is stamped immediately before the strips fire, and the three CaptureShotAt
                // calls follow in ascending time order.
                state.t0 = Time.time;
                vfxGallery.FireArcanistDecoherenceStrips();
                yield return state.CaptureShotAt("enemy-arrival", 0.3f);
                yield return state.CaptureShotAt("enemy-glyphs-0.2", 0.5f);
                yield return state.CaptureShotAt("enemy-glyphs-0.6", 0.9f);
                vfxGallery.SetViewerModeForSmokeCapture(false, false);
                cameraRig.target = originalTarget;
                UnityEngine.Object.Destroy(focus);
            }
        }

        /// <summary>
        /// Online Walking Cast capture for the -visualSmokeArcanistWalkingCastOnline flag: hides the
        /// panels, waits for the connection and the local snapshot, walks next to the rally cell,
        /// casts this client's own WalkingCast ground skill if it has one and then moves during the
        /// cast, and screenshots once a cast start and a move have been observed.
        /// </summary>
        private IEnumerator CaptureArcanistWalkingCastOnlineCoverage(string outputDirectory)
        {
            // The listener flips castStarted and sawAMove from drained simulation events; the
            // waits below only poll those flags.
            var watch = new CastMovementContext();
            if (simulationRunner == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistWalkingCastOnline requested but simulationRunner wasn't wired — skipping.");
                yield break;
            }
            // Panels are hidden so they stay out of the screenshot; the same null checks guard
            // restoring them at the end.
            if (tuningPanel != null)
            {
                if (tuningPanel.PanelRoot != null)
                    tuningPanel.PanelRoot.SetActive(false);
                if (tuningPanel.gridOverlay != null)
                    tuningPanel.gridOverlay.SetActive(false);
            }
            if (prepPanel != null && prepPanel.PanelRoot != null)
                prepPanel.PanelRoot.SetActive(false);

            // The connection wait applies only to networked runners and gives up after 10 seconds
            // of scaled time.
            var connectWait = 0f;
            while (simulationRunner.IsNetworked && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected) && connectWait < 10f)
            {
                yield return null;
                connectWait += Time.deltaTime;
            }
            // A missing connection does not abort the capture; it only warns.
            if (simulationRunner.IsNetworked && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected))
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistWalkingCastOnline requested but the connection never came up within the timeout — capturing whatever is on screen anyway.");

            var snapshotWait = 0f;
            // If the snapshot never arrives, self stays default and only its Team is read below.
            EntitySnapshot self = default;
            var haveSelf = false;
            while (!haveSelf && snapshotWait < 5f)
            {
                haveSelf = simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out self);
                if (!haveSelf)
                {
                    yield return null;
                    snapshotWait += Time.deltaTime;
                }
            }
            if (!haveSelf)
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistWalkingCastOnline requested but the local player's own snapshot never arrived within the timeout — defaulting to Team.A's own offset direction.");

            // Team.A stands one cell toward -X of OnlineRallyCell and every other team one cell
            // toward +X. For example, with the rally at (10, 5), Team.A goes to (9, 5).
            var side = self.Team == Team.A ? -1 : 1;
            var rally = new Cell(OnlineRallyCell.X + side, OnlineRallyCell.Y);
            simulationRunner.SubmitCommand(new MoveCommand(simulationRunner.LocalEntityId, rally));
            // A fixed 14 s realtime wait covers the walk; arrival is never checked.
            yield return new WaitForSecondsRealtime(14f);

            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-1000f);
            // Flags are cleared before the listener is hooked, so only events from here on count.
            watch.castStarted = false;
            watch.sawAMove = false;
            simulationRunner.EventsDrained += watch.OnEventsDrained;
            // The skill lookup needs the snapshot's held item, so a missing snapshot means no cast
            // from this client.
            var skillId = haveSelf ? WalkingCastGroundSkillIdOfOwnClass(simulationRunner.Classes, simulationRunner.Skills, self.CurrentHeldItemId) : null;
            if (skillId != null)
            {
                yield return new WaitForSecondsRealtime(2f);
                // The target is the rally cell itself, one cell from where this client should be
                // standing.
                var target = new Cell(rally.X, rally.Y);
                Debug.Log($"VisualSmokeController: this client's own WalkingCast class casts '{skillId}' at {target} for the online Walking Cast shots.");
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(simulationRunner.LocalEntityId, skillId, target));
                // Waits up to 5 s of unscaled time for this client's own snapshot to report
                // IsCasting. The move below is issued either way, so the walk overlaps the cast
                // when it did start.
                var castWait = 0f;
                while (castWait < 5f)
                {
                    yield return null;
                    castWait += Time.unscaledDeltaTime;
                    if (simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out var current) && current.IsCasting)
                        break;
                }
                // Moving one cell past the rally on the +X side makes the caster move while the
                // cast is running.
                simulationRunner.SubmitCommand(new MoveCommand(simulationRunner.LocalEntityId, new Cell(rally.X + 1, rally.Y)));
            }
            else
            {
                Debug.Log("VisualSmokeController: this client's own class has no WalkingCast ground skill — observing the other client's cast for the online Walking Cast shots.");
            }

            // This wait covers both paths, so a cast started by the other client also satisfies
            // it. It gives up after 12 s.
            var castStartWait = 0f;
            while (!watch.castStarted && castStartWait < 12f)
            {
                yield return null;
                castStartWait += Time.unscaledDeltaTime;
            }
            if (!watch.castStarted)
                Debug.LogWarning("VisualSmokeController: no CastStartedEvent from either client within the timeout — capturing whatever is on screen anyway.");

            // A move is awaited only after the cast-start wait, so it should fall after the cast
            // began.
            var moveWait = 0f;
            while (!watch.sawAMove && moveWait < 5f)
            {
                yield return null;
                moveWait += Time.unscaledDeltaTime;
            }
            if (!watch.sawAMove)
                Debug.LogWarning("VisualSmokeController: no EntityMovedEvent observed after the cast started within the timeout — capturing whatever is on screen anyway.");

            LogRemoteRigDirections("arcanist_online_walking_cast");
            // ScreenCapture queues the screenshot for the end of the frame; the 1.5 s wait below
            // keeps the panels hidden until it has been taken.
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "arcanist_online_walking_cast.png"));
            simulationRunner.EventsDrained -= watch.OnEventsDrained;
            yield return new WaitForSecondsRealtime(1.5f);

            // Panels are shown again only after the screenshot, mirroring the hiding at the start.
            if (tuningPanel != null)
            {
                if (tuningPanel.PanelRoot != null)
                    tuningPanel.PanelRoot.SetActive(true);
                if (tuningPanel.gridOverlay != null)
                    tuningPanel.gridOverlay.SetActive(true);
            }
            if (prepPanel != null && prepPanel.PanelRoot != null)
                prepPanel.PanelRoot.SetActive(true);
        }

        /// <summary>
        /// Walking Cast capture for the -visualSmokeWalkingCastVfx flag: records the caster's unit
        /// boxes before and after a barrier cast, after a null-ground cast and during the following
        /// walk, then writes them to unit-bbox-caster.json.
        /// </summary>
        private IEnumerator CaptureArcanistWalkingCastVfx(string outputDirectory)
        {
            // The scope bundles everything its OnEventsDrained handler and CaptureUnitBounds read:
            // owner, output directory, player id, cast circle, collected boxes and the cast flag.
            var capture = new WalkingCastCaptureScope();
            capture.owner = this;
            capture.outputDirectory = outputDirectory;
            ArcanistManaCaptureState state = new ArcanistManaCaptureState();
            yield return ArcanistManaCapturePrepare("-visualSmokeWalkingCastVfx", state, 4);
            // If preparation did not succeed, nothing has been subscribed yet, so returning leaves
            // no listener behind.
            if (!state.Ready)
                yield break;

            capture.playerId = World.PlayerEntityId;
            capture.circle = UnityEngine.Object.FindAnyObjectByType<CastCircleController>();
            capture.casterBoxes = new List<KeyValuePair<string, int[]>>();
            capture.castStarted = false;
            simulationRunner.EventsDrained += capture.OnEventsDrained;

            // Without a snapshot the caster is assumed at (15, 20), and every target below is
            // derived from p.
            var p = simulationRunner.TryGetEntitySnapshot(capture.playerId, out var pSnap) ? pSnap.CurrentCell : new Cell(15, 20);
            var baselineTime = Time.time;
            // The baseline boxes are taken 0.1 s after this point, before any cast.
            yield return capture.CaptureUnitBounds("clear-p-a", baselineTime, 0.1f);

            // The flag is cleared before each cast so the wait sees only this cast's start.
            capture.castStarted = false;
            // The barrier targets four cells toward -X; from (15, 20) it lands on (11, 20).
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(capture.playerId, "barrier", new Cell(p.X - 4, p.Y)));
            // The wait gives up after 3 s, so the standing boxes are still recorded if no cast
            // start arrives.
            yield return ArcanistWaitUntil(() => capture.castStarted, 3.0f);
            baselineTime = Time.time;
            yield return capture.CaptureUnitBounds("standing", baselineTime, 0.8f);
            // A 3 s gap separates the barrier from the null-ground cast.
            yield return new WaitForSecondsRealtime(3.0f);

            capture.castStarted = false;
            // Null ground is cast on the caster's own cell.
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(capture.playerId, "nullGround", p));
            yield return ArcanistWaitUntil(() => capture.castStarted, 3.0f);

            // The move is ordered right after the null-ground cast starts, twelve cells toward +Y.
            // From (15, 20) that is (15, 32), and the walk boxes are taken 0.5 s and 1.5 s after
            // the order.
            simulationRunner.SubmitCommand(new MoveCommand(capture.playerId, new Cell(p.X, p.Y + 12)));
            var walkStart = Time.time;
            yield return capture.CaptureUnitBounds("walk-0.5", walkStart, 0.5f);
            yield return capture.CaptureUnitBounds("walk-1.5", walkStart, 1.5f);
            // The listener is unhooked before writing so no event can change the scope during
            // output.
            simulationRunner.EventsDrained -= capture.OnEventsDrained;
            WriteUnitBoxes(capture.outputDirectory, capture.casterBoxes, "unit-bbox.json");
            {
                // WriteUnitBoxes writes unit-bbox.json, which is then renamed. The destination is
                // deleted first because File.Move throws when the target already exists, while
                // File.Delete does not throw for a missing file.
                var path = Path.Combine(capture.outputDirectory, "unit-bbox-caster.json");
                File.Delete(path);
                File.Move(Path.Combine(capture.outputDirectory, "unit-bbox.json"), path);
            }
            yield return new WaitForSecondsRealtime(0.5f);

            // Called only after the file work, and on the path where preparation succeeded.
            ArcanistManaCaptureFinish(state);
        }

        /// <summary>
        /// Awakening-end capture for -visualSmokeAsceticVfx --shot=awakening-end: applies the awakening
        /// status in the gallery, shoots the tint, then ends the status and shoots the end of the effect.
        /// </summary>
        IEnumerator CaptureAsceticVeilerReactionShots(string outputDirectory)
        {
            // The shot state carries the output directory used by each CaptureShot call.
            var state = new ShotState { outputDirectory = outputDirectory };
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticVfx --shot=awakening-end needs the VFX gallery player (cycle-ascetic.sh awakening-end gallery) - skipping.");
                yield break;
            }
            // Same bounded readiness wait as the Arcanist gallery capture: about 5 s of scaled
            // time, then it continues regardless.
            var galleryReadyWait = 5f;
            while (!vfxGallery.IsReady && galleryReadyWait > 0f)
            {
                yield return null;
                galleryReadyWait -= Time.deltaTime;
            }
            var focus = new GameObject("VisualSmoke_AsceticAwakeningEndFocus");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(vfxGallery.GalleryCell, vfxGallery.realSimulationRunner != null ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell) : 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(global::Zalrotro.Presentation.Runtime.Vfx.VfxArtSet.Redrawn);

            // The ally viewer mode is set explicitly so the tint is not shot from an enemy or
            // spectator view.
            vfxGallery.SetViewerModeForSmokeCapture(false, false);
            vfxGallery.SelectSkill("awakening");
            yield return new WaitForSecondsRealtime(0.3f);                          // let the gallery settle before applying the status
            vfxGallery.FireStatusApplied();
            // The tint-on shot waits 1.5 s after the status is applied.
            yield return new WaitForSecondsRealtime(1.5f);
            yield return state.CaptureShot("tint-on");

            vfxGallery.FireStatusEnded();
            // The short 0.12 s gap catches the effect while it is ending, and end-clear follows
            // 0.6 s later, once it should be gone.
            yield return new WaitForSecondsRealtime(0.12f);
            yield return state.CaptureShot("end-0.15");
            yield return new WaitForSecondsRealtime(0.6f);
            yield return state.CaptureShot("end-clear");
        }
    }
}
