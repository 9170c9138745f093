/*
 * Runs three scripted capture sequences as coroutines that drive the simulation, the camera and
 * the VFX gallery, then save frames into an output directory. The ally-shield sequence moves units
 * and points the camera at a temporary focus object. It timestamps the cast's completion through
 * an EventsDrained handler and captures staged frames, some timed from the cast's submission and
 * some from its completion; it then writes the collected unit boxes to two JSON files. The gallery
 * sequence fires shield hits and ends directly on the gallery for either a broken or an expiring
 * shield. The online song sequence runs on two clients, picks each client's role from entity ids
 * and alternates submitted commands with timed screenshots.
 */
using System;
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

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Dev-only visual capture harness: coroutines that stage scripted moments in the running
    /// simulation, move units and the capture camera, and write screenshots plus unit caption
    /// boxes to an output directory.
    /// </summary>
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>Run the sanctifiedShield presentation capture: staged frames around one cast on the ally, plus the unit caption boxes.</summary>
        private IEnumerator CaptureCantorSanctifiedShieldAllyVfx(string outputDirectory)
        {
            // Exits before changing anything, so this path needs no camera or art-set cleanup.
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeSanctifiedShieldVfx requested but there is no offline simulation - skipping.");
                yield break;
            }

            // The art set is switched only when a tuning panel is wired; the capture still runs
            // without one.
            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            var playerId = World.PlayerEntityId;
            // The ally is fixed as entity 2, and entity 3 is the caster that gets sent away below.
            var allyId = new EntityId(2);

            // LINQ First throws InvalidOperationException if no entity has the ally's id, which
            // would end the coroutine here.
            var allySnap = simulationRunner.Sim.State.Entities.First(e => e.Id.Equals(allyId));
            // The player walks to the cell three rows above the ally, so an ally at (10,4) sends
            // the player to (10,7).
            yield return WalkPlayerTo(
                new Cell(allySnap.CurrentCell.X, allySnap.CurrentCell.Y + 3),
                "-visualSmokeSanctifiedShieldVfx");
            // The ally's cell is read again after the walk instead of reusing allySnap, so every
            // later offset uses its current position.
            var allyFootCell = simulationRunner.Sim.State.Entities.First(e => e.Id.Equals(allyId)).CurrentCell;

            // Send the caster well clear, then step the ally three Cells east.
            simulationRunner.SubmitCommand(new MoveCommand(new EntityId(3), new Cell(allyFootCell.X + 12, allyFootCell.Y + 6)));
            // With the ally at (10,4), the caster is sent to (22,10) and the ally to (13,4).
            var allyTargetCell = new Cell(allyFootCell.X + 3, allyFootCell.Y);
            simulationRunner.SubmitCommand(new MoveCommand(allyId, allyTargetCell));

            // Polls once per frame until the ally stands on its target or 10 seconds of scaled
            // time pass; on timeout the capture carries on without a warning.
            var waited = 0f;
            while (waited < 10f
                   && !simulationRunner.Sim.State.Entities.First(
                       e => e.Id.Equals(allyId)).CurrentCell.Equals(allyTargetCell))
            {
                yield return null;
                waited += UnityEngine.Time.deltaTime;
            }
            yield return new WaitForSecondsRealtime(0.4f);

            // The current camera target is kept so it can be restored once the capture ends.
            var priorTarget = cameraRig.target;
            var camFocusObj = new GameObject("VisualSmoke_Focus_ShieldAlly");
            // The focus is one cell east of the ally's starting cell, on its path to the target,
            // at height 0; a start of (10,4) gives the centre of (11,4).
            camFocusObj.transform.position = GridWorldMapping.CellCenterToWorld(
                new Cell(allyFootCell.X + 1, allyFootCell.Y),
                0f);
            cameraRig.target = camFocusObj.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            // -1 marks "not seen yet". The handler records only the first sanctifiedShield
            // CastCompletedEvent, using Time.time so it shares a clock with castStart.
            var castCompletedAt = -1f;
            void On(IReadOnlyList<ISimEvent> events)
            {
                foreach (var sim in events)
                {
                    if (castCompletedAt < 0f
                        && sim is CastCompletedEvent done
                        && done.SkillId == "sanctifiedShield")
                    {
                        castCompletedAt = UnityEngine.Time.time;
                    }
                }
            }
            // Subscribing before the cast is submitted ensures the completion event cannot arrive
            // unobserved; the handler is removed after the last stage.
            simulationRunner.EventsDrained += On;

            // Both lists are filled by every stage call and written only once, after the final
            // stage.
            var allyBoxes = new List<KeyValuePair<string, int[]>>();
            var casterBoxes = new List<KeyValuePair<string, int[]>>();
            // This baseline frame is taken before any cast, 0.3 seconds after the current time.
            yield return CaptureShieldAllyStage(outputDirectory, allyBoxes, casterBoxes, "clear-p", UnityEngine.Time.time, 0.3f);

            // The start time is taken before the command is submitted, so the cast-1.0 stage is
            // timed from submission.
            var castStart = UnityEngine.Time.time;
            // If no snapshot of the ally exists, nothing is cast and nothing is logged; the
            // following stage still runs, and the completion wait then times out with a warning.
            if (simulationRunner.TryGetEntitySnapshot(allyId, out var castAllySnap))
            {
                // The cast is resolved as if the player had clicked on the ally's cell; a null
                // result means no command could be formed for that cell.
                var castCommand = ClickCommandResolver.ResolveSkillCast(
                    simulationRunner.State,
                    playerId,
                    "sanctifiedShield",
                    castAllySnap.CurrentCell,
                    simulationRunner.Skills,
                    null);
                if (castCommand != null)
                {
                    simulationRunner.SubmitCommand(castCommand);
                }
                else
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeSanctifiedShieldVfx could not resolve a sanctifiedShield cast on the ally.");
                }
            }
            yield return CaptureShieldAllyStage(outputDirectory, allyBoxes, casterBoxes, "cast-1.0", castStart, 1f);

            // Waits up to 8 seconds of scaled time for the handler to set castCompletedAt.
            waited = 0f;
            while (castCompletedAt < 0f && waited < 8f)
            {
                yield return null;
                waited += UnityEngine.Time.deltaTime;
            }
            if (castCompletedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeSanctifiedShieldVfx the sanctifiedShield cast never completed.");
            }

            // Stages after the cast are pinned to the completion event's time.
            var castT0 = castCompletedAt;
            // If the cast never completed, castT0 is still -1, and these four stages receive -1 as
            // their reference time.
            yield return CaptureShieldAllyStage(outputDirectory, allyBoxes, casterBoxes, "link-0.15", castT0, 0.15f);
            yield return CaptureShieldAllyStage(outputDirectory, allyBoxes, casterBoxes, "pillar-0.4", castT0, 0.4f);
            yield return CaptureShieldAllyStage(outputDirectory, allyBoxes, casterBoxes, "form-0.6", castT0, 0.6f);
            yield return CaptureShieldAllyStage(outputDirectory, allyBoxes, casterBoxes, "lasting-ally", castT0, 1.5f);

            simulationRunner.EventsDrained -= On;
            // Ally boxes go to unit-bbox.json and caster boxes go to unit-bbox-caster.json in the
            // same directory.
            WriteUnitBoxes(outputDirectory, allyBoxes, "unit-bbox.json");
            WriteUnitBoxes(outputDirectory, casterBoxes, "unit-bbox-caster.json");
            yield return new WaitForSecondsRealtime(0.5f);

            // Restores the saved camera target and destroys the temporary focus object.
            cameraRig.target = priorTarget;
            UnityEngine.Object.Destroy(camFocusObj);
        }

        /// <summary>Run the sanctifiedShield gallery capture for one shield case: either an enemy shield that is hit and broken, or one that times out.</summary>
        private IEnumerator CaptureCantorShieldGallery(string outputDirectory, string shieldCase)
        {
            // The gallery and the tuning panel are both required; cameraRig is used without a
            // check.
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCantorVfxGallery shield case requested but vfxGallery/tuningPanel wasn't wired - skipping.");
                yield break;
            }

            // Waits up to 5 seconds for the gallery, then continues even if it is still not ready.
            var readyWait = 5f;
            while (!vfxGallery.IsReady && readyWait > 0f)
            {
                yield return null;
                readyWait -= UnityEngine.Time.deltaTime;
            }

            var priorTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_CantorShieldGalleryFocus");
            // The focus sits on the gallery cell at the sampled terrain height when a real runner
            // is present, and at height 0 otherwise.
            focus.transform.position = GridWorldMapping.CellCenterToWorld(
                vfxGallery.GalleryCell,
                vfxGallery.realSimulationRunner != null
                    ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell)
                    : 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            vfxGallery.SelectSkill("sanctifiedShield");
            // Only the exact string "shield-enemy" selects the enemy branch; every other value
            // runs the timeout sequence.
            var enemyCase = shieldCase == "shield-enemy";
            // Viewer mode is changed for the capture and reset with (false, false) at the end.
            vfxGallery.SetViewerModeForSmokeCapture(enemyCase, false);
            yield return new WaitForSecondsRealtime(0.3f);

            // The opening hit is awaited first, and castAt is read after it finishes, so the first
            // stage in each branch counts from that point.
            yield return vfxGallery.FireCantorShieldHit();
            var castAt = UnityEngine.Time.time;
            if (enemyCase)
            {
                // Enemy case: a frame 1.2 seconds into the lasting shield, a second hit with a
                // frame 0.08 seconds later, then a BrokenByHit end with a frame 0.15 seconds after
                // it.
                yield return CaptureShieldGalleryStage(outputDirectory, "enemy-lasting", castAt, 1.2f);
                yield return vfxGallery.FireCantorShieldHit();
                yield return CaptureShieldGalleryStage(outputDirectory, "enemy-hit", UnityEngine.Time.time, 0.08f);
                vfxGallery.FireCantorShieldEnd(StatusExpireReason.BrokenByHit);
                yield return CaptureShieldGalleryStage(outputDirectory, "enemy-break", UnityEngine.Time.time, 0.15f);
            }
            else
            {
                // Timeout case: a frame before the end, a DurationElapsed end, then four frames at
                // 0.2, 0.3, 0.6 and 0.8 seconds after endAt.
                yield return CaptureShieldGalleryStage(outputDirectory, "timeout-before", castAt, 1.2f);
                vfxGallery.FireCantorShieldEnd(StatusExpireReason.DurationElapsed);
                var endAt = UnityEngine.Time.time;
                yield return CaptureShieldGalleryStage(outputDirectory, "timeout-0.2", endAt, 0.2f);
                yield return CaptureShieldGalleryStage(outputDirectory, "timeout-0.3", endAt, 0.3f);
                yield return CaptureShieldGalleryStage(outputDirectory, "timeout-0.6", endAt, 0.6f);
                yield return CaptureShieldGalleryStage(outputDirectory, "timeout-0.8", endAt, 0.8f);
            }

            vfxGallery.SetViewerModeForSmokeCapture(false, false);
            cameraRig.target = priorTarget;
            UnityEngine.Object.Destroy(focus);
        }

        /// <summary>Run the two-client song capture: the lower-id Player sings, the other casts into and around the aura.</summary>
        private IEnumerator CaptureCantorSongOnlineCoverage(string outputDirectory)
        {
            // Exits silently before the covers are hidden; every exit after HideCaptureCovers
            // calls RestoreCaptureCovers.
            if (simulationRunner == null)
            {
                yield break;
            }

            HideCaptureCovers();

            var waited = 0f;
            // The connection wait applies only to a networked runner and lasts at most 10 seconds
            // of scaled time.
            while (simulationRunner.IsNetworked
                   && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected)
                   && waited < 10f)
            {
                yield return null;
                waited += UnityEngine.Time.deltaTime;
            }

            waited = 0f;
            // Waits up to 5 seconds for a snapshot of the local entity to exist.
            while (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out _) && waited < 5f)
            {
                yield return null;
                waited += UnityEngine.Time.deltaTime;
            }

            var localId = simulationRunner.LocalEntityId;
            var otherId = default(EntityId);
            var foundOther = false;
            waited = 0f;
            // Takes the first Player entity that is not the local one, rescanning each frame for
            // up to 10 unscaled seconds; the frame is yielded only while nothing has been found.
            while (!foundOther && waited < 10f)
            {
                foreach (var entity in simulationRunner.State.Entities)
                {
                    if (entity.Kind == EntityKind.Player && !entity.Id.Equals(localId))
                    {
                        otherId = entity.Id;
                        foundOther = true;
                        break;
                    }
                }
                if (!foundOther)
                {
                    yield return null;
                    waited += UnityEngine.Time.unscaledDeltaTime;
                }
            }
            if (!foundOther)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCantorSongOnline found no second Player.");
                RestoreCaptureCovers();
                yield break;
            }

            // Both clients derive their roles from the same two ids, so they agree without
            // messaging: with ids 1 and 2, the client whose local id is 1 sings and the other
            // casts.
            var isCantor = localId.Value < otherId.Value;
            var cantorId = isCantor ? localId : otherId;
            Debug.Log($"VisualSmokeController: -visualSmokeCantorSongOnline this client is the {(isCantor ? "CANTOR (sings)" : "WARLOCK ally (casts)")} localId={localId.Value}.");

            var castDurations = new List<string>();
            // A named local function is used so the same delegate can be unsubscribed at the end.
            void OnEventsDrained(IReadOnlyList<ISimEvent> events) => RecordIceFieldCastDurations(events, castDurations);
            simulationRunner.EventsDrained += OnEventsDrained;
            yield return new WaitForSecondsRealtime(2f);

            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-2f);
            // The return value is ignored, and cantorStart is used below whether or not a snapshot
            // was found.
            simulationRunner.TryGetEntitySnapshot(cantorId, out var cantorStart);
            Debug.Log($"VisualSmokeController: -visualSmokeCantorSongOnline the Cantor starts at {cantorStart.CurrentCell}.");
            if (!isCantor)
            {
                // The non-Cantor client casts iceField three rows above the Cantor before the song
                // starts, which should give the first recorded cast duration.
                var beforeSongCell = new Cell(cantorStart.CurrentCell.X, cantorStart.CurrentCell.Y + 3);
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(localId, "iceField", beforeSongCell));
            }
            // Both clients wait 9 seconds, letting that first cast play out before the song
            // begins.
            yield return new WaitForSecondsRealtime(9f);

            if (isCantor)
            {
                // The Cantor switches its held item to "mic" and waits 0.6 seconds before casting
                // canticle on itself.
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(localId, "mic"));
                yield return new WaitForSecondsRealtime(0.6f);
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "canticle"));
            }

            waited = 0f;
            // Both clients wait, for up to 10 unscaled seconds, until the Cantor's snapshot shows
            // it performing.
            while (!IsSongPerforming(cantorId) && waited < 10f)
            {
                yield return null;
                waited += UnityEngine.Time.unscaledDeltaTime;
            }
            Debug.Log($"VisualSmokeController: -visualSmokeCantorSongOnline performing state seen on the Cantor's snapshot={IsSongPerforming(cantorId)} after {waited:0.0}s.");
            yield return new WaitForSecondsRealtime(0.8f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_song_00_aura_start.png"));
            yield return new WaitForSecondsRealtime(2f);

            if (!isCantor && simulationRunner.TryGetEntitySnapshot(cantorId, out var cantorAtUnweave))
            {
                // The non-Cantor client casts unweave two columns east of the Cantor's current
                // cell.
                var unweaveCell = new Cell(cantorAtUnweave.CurrentCell.X + 2, cantorAtUnweave.CurrentCell.Y);
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(localId, "unweave", unweaveCell));
            }

            waited = 0f;
            // Waits up to 12 seconds for the aura to report at least one hole cell; a count of
            // zero after the timeout is only logged.
            while (SongHoleCellCount(cantorId) == 0 && waited < 12f)
            {
                yield return null;
                waited += UnityEngine.Time.unscaledDeltaTime;
            }
            Debug.Log($"VisualSmokeController: -visualSmokeCantorSongOnline the aura has {SongHoleCellCount(cantorId)} hole Cells (public snapshot) after {waited:0.0}s.");
            yield return new WaitForSecondsRealtime(0.8f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_song_01_unweave_hole.png"));

            if (isCantor && simulationRunner.TryGetEntitySnapshot(localId, out var localSnap))
            {
                // The Cantor moves five rows in +Y so that both clients can capture the aura
                // following it.
                simulationRunner.SubmitCommand(new MoveCommand(localId, new Cell(localSnap.CurrentCell.X, localSnap.CurrentCell.Y + 5)));
            }
            yield return new WaitForSecondsRealtime(1.2f);

            if (simulationRunner.TryGetEntitySnapshot(cantorId, out var cantorMoving))
            {
                Debug.Log($"VisualSmokeController: -visualSmokeCantorSongOnline the Cantor is at {cantorMoving.CurrentCell}, still performing={cantorMoving.PerformingSongId != null}, holes={cantorMoving.PerformingHoleOffsets.Count}.");
            }
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_song_02_aura_following.png"));
            yield return new WaitForSecondsRealtime(2.5f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_song_03_aura_arrived.png"));

            if (!isCantor && simulationRunner.TryGetEntitySnapshot(cantorId, out var cantorInAura))
            {
                // The second iceField cast lands three rows above the Cantor, inside the aura, so
                // its duration can be compared with the first.
                var inAuraCell = new Cell(cantorInAura.CurrentCell.X, cantorInAura.CurrentCell.Y + 3);
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(localId, "iceField", inAuraCell));
            }
            yield return new WaitForSecondsRealtime(1.4f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_song_04_ally_cast_bar.png"));
            yield return new WaitForSecondsRealtime(3.5f);

            // Unsubscribes before logging; the log text expects the first duration from before the
            // song and the second from inside the aura.
            simulationRunner.EventsDrained -= OnEventsDrained;
            Debug.Log("VisualSmokeController: -visualSmokeCantorSongOnline iceField CastStartedEvent durations (caster id:seconds, first = before the song, second = inside the aura): "
                      + string.Join(", ", castDurations));
            RestoreCaptureCovers();
        }
    }
}
