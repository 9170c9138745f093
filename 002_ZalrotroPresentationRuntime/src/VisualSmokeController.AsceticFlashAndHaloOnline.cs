/*
 * Two coroutines drive two networked clients through scripted skill sequences and save a
 * screenshot of each stage into the given directory. Each coroutine hides the capture covers and
 * closed-test UI. It then waits, with time limits, for the connection, the local snapshot and a
 * second Player, and derives its role by comparing entity id values, so both clients agree on
 * roles without exchanging messages. Commands are submitted only by the client whose role needs
 * them, while both clients take the same timed pauses and captures. Event handlers are attached to
 * simulationRunner.EventsDrained for the sequence and detached before the UI and covers are
 * restored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Opt-in headless visual smoke test for Presentation changes.
    /// </summary>
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Two-client capture of Ascetic's Flash out of the Arcanist's Gravity Anchor.
        /// </summary>
        /// <param name="outputDirectory">Directory that receives the PNG files.</param>
        /// <returns>Coroutine enumerator.</returns>
        public IEnumerator CaptureAsceticFlashOnlineCoverage(string outputDirectory)
        {
            // Without a runner nothing has been hidden yet, so leaving here needs no restore.
            if (simulationRunner == null) yield break;

            HideCaptureCovers();
            SetClosedTestUiDisplayed(false);

            // Each wait loop below ends on success or at its time limit. Reaching a limit does not
            // abort the sequence, so later steps run with whatever state exists at that point.
            float waitedForOnline = 0f;
            while (simulationRunner.IsNetworked
                   && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected)
                   && waitedForOnline < 10f) { yield return null; waitedForOnline += Time.deltaTime; }
            waitedForOnline = 0f;
            // Wait for the runner itself to be ready before asking it anything.
            EntitySnapshot selfSnapshot = default;
            while (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out selfSnapshot)
                   && waitedForOnline < 5f) { yield return null; waitedForOnline += Time.deltaTime; }
            EntityId localId = simulationRunner.LocalEntityId;
            // The move target depends on team: Team.A walks to (30,35) and any other team to
            // (32,35), two cells apart on the same row.
            simulationRunner.SubmitCommand(new MoveCommand(localId, selfSnapshot.Team == Team.A
                ? new Cell(30, 35)
                : new Cell(32, 35)));

            EntityId otherId = default;
            bool foundOtherPlayer = false;
            waitedForOnline = 0f;
            // Polls the state once per frame for up to 60 unscaled seconds. The first Player whose
            // id differs from the local one is taken, so with more than two players the
            // enumeration order decides which one.
            while (!foundOtherPlayer && waitedForOnline < 60f)
            {
                foreach (EntitySnapshot entity in simulationRunner.State.Entities)
                {
                    if (entity.Kind != EntityKind.Player || entity.Id.Equals(localId)) continue;
                    otherId = entity.Id;
                    foundOtherPlayer = true;
                    break;
                }

                if (!foundOtherPlayer)
                {
                    yield return null;
                    waitedForOnline += Time.unscaledDeltaTime;
                }
            }

            // Giving up here restores the UI and covers hidden at the start, matching the normal
            // exit at the end.
            if (!foundOtherPlayer)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticFlashOnline found no second Player.");
                SetClosedTestUiDisplayed(true);
                RestoreCaptureCovers();
                yield break;
            }

            yield return new WaitForSecondsRealtime(8f);

            // Both clients compute the same roles. With ids 3 and 7, the client holding 3 is the
            // Ascetic and the one holding 7 is the Arcanist, and both set asceticId to 3.
            bool thisClientIsAscetic = localId.Value < otherId.Value;
            EntityId asceticId = thisClientIsAscetic ? localId : otherId;
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticFlashOnline this client is the "
                + $"{(thisClientIsAscetic ? "ASCETIC (Flash caster)" : "ARCANIST (Gravity Anchor caster)")} "
                + $"localId={localId.Value}.");

            bool teleportSeen = false;
            // This local function captures teleportSeen. Only teleports of the local entity count,
            // so the flag is set only on the client whose own entity teleports.
            void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent ev in events)
                {
                    if (ev is TeleportedEvent teleport && teleport.EntityId.Equals(localId))
                        teleportSeen = true;
                }
            }
            simulationRunner.EventsDrained += OnEvents;
            yield return new WaitForSecondsRealtime(2f);

            // Both clients reset the camera and apply zoom 3 before any capture, so the
            // screenshots from both sides use the same zoom.
            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(3f);

            // Sent by both clients, so each caster can use its skills without running out of SP
            // during the sequence.
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(localId, true));

            if (thisClientIsAscetic)
            {
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "spiritConvergence"));
            }

            yield return new WaitForSecondsRealtime(3f);

            // The Ascetic's current cell is read on both clients. The anchor is therefore aimed
            // where the Ascetic stands after the earlier move and self skill.
            simulationRunner.TryGetEntitySnapshot(asceticId, out EntitySnapshot asceticNow);
            Cell target = asceticNow.CurrentCell;
            if (!thisClientIsAscetic)
            {
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(localId, "gravityAnchor", target));
            }

            waitedForOnline = 0f;
            // Waits up to 15 unscaled seconds for AsceticFlashRooted. The result is logged again
            // afterwards, so a timeout still shows in the log.
            while (!AsceticFlashRooted(localId, asceticId) && waitedForOnline < 15f)
            {
                yield return null;
                waitedForOnline += Time.unscaledDeltaTime;
            }
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticFlashOnline Ascetic rooted={AsceticFlashRooted(localId, asceticId)} at ({target.X},{target.Y}).");
            yield return new WaitForSecondsRealtime(0.8f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_ascetic_flash_01_rooted_in_web.png"));

            // Flash lands six cells along X from the rooted cell, for example from (30,35) to
            // (36,35).
            Cell destination = new Cell(target.X + 6, target.Y);
            if (thisClientIsAscetic)
            {
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(localId, "flash", destination));
            }

            waitedForOnline = 0f;
            while (!teleportSeen && waitedForOnline < 15f) { yield return null; waitedForOnline += Time.unscaledDeltaTime; }
            // One more frame passes after the teleport event, then ScreenCapture is called
            // directly instead of through CaptureAfterSettling, so this shot is taken soon after
            // the teleport.
            yield return null;
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "smoke_ascetic_flash_02_after_image.png"));
            yield return new WaitForSecondsRealtime(1.5f);

            // Logs the rooted state again after the 1.5-second pause, showing whether the Flash
            // left the anchor.
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticFlashOnline after the Flash rooted={AsceticFlashRooted(localId, asceticId)}.");
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_ascetic_flash_03_free.png"));
            yield return new WaitForSecondsRealtime(0.5f);
            // The teleport handler is removed before the UI is restored, so it stops receiving
            // event batches once the sequence is done.
            simulationRunner.EventsDrained -= OnEvents;
            SetClosedTestUiDisplayed(true);
            RestoreCaptureCovers();
        }

        /// <summary>
        /// Shoots Ascetic's Halo onto another Magus (Petition 0015).
        /// </summary>
        public IEnumerator CaptureAsceticHaloOnlineCoverage(string outputDirectory)
        {
            if (simulationRunner == null) yield break;
            HideCaptureCovers();
            SetClosedTestUiDisplayed(false);

            // Connected first, as the Flash sequences do.
            float waitedForOnline = 0f;
            while (simulationRunner.IsNetworked
                   && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected)
                   && waitedForOnline < 10f) { yield return null; waitedForOnline += Time.deltaTime; }

            // Same order as the Flash sequence: the connection first, then the local snapshot, and
            // only then is the local id stored.
            EntitySnapshot selfSnapshot = default;
            waitedForOnline = 0f;
            while (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out selfSnapshot)
                   && waitedForOnline < 5f) { yield return null; waitedForOnline += Time.deltaTime; }

            // This AsceticHaloOnline instance holds the ids that this coroutine shares with the
            // event handler subscribed below.
            var newcomer = new AsceticHaloOnline
            {
                localId = simulationRunner.LocalEntityId,
            };

            EntityId otherId = default;
            bool foundOtherPlayer = false;
            waitedForOnline = 0f;
            while (!foundOtherPlayer && waitedForOnline < 60f)
            {
                foreach (EntitySnapshot entity in simulationRunner.State.Entities)
                {
                    if (entity.Kind != EntityKind.Player || entity.Id.Equals(newcomer.localId)) continue;
                    otherId = entity.Id;
                    foundOtherPlayer = true;
                    break;
                }

                if (!foundOtherPlayer)
                {
                    yield return null;
                    waitedForOnline += Time.unscaledDeltaTime;
                }
            }

            if (!foundOtherPlayer)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticHaloOnline found no second Player.");
                SetClosedTestUiDisplayed(true);
                RestoreCaptureCovers();
                yield break;
            }

            // The lower id is again the Ascetic. cantorId is the other id on the Ascetic client
            // and the local id on the other client, so both clients name the higher id; ids 4 and
            // 9 give cantorId 9 on both.
            bool thisClientIsAscetic = newcomer.localId.Value < otherId.Value;
            newcomer.cantorId = thisClientIsAscetic ? otherId : newcomer.localId;
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticHaloOnline "
                + $"this client is the {(thisClientIsAscetic ? "ASCETIC (Halo caster)" : "CANTOR (Halo target)")} "
                + $"localId={newcomer.localId.Value}.");
            // RecordHitBatch is subscribed before any cast, so event batches produced by the Halo
            // cast reach it.
            simulationRunner.EventsDrained += newcomer.RecordHitBatch;
            yield return new WaitForSecondsRealtime(3f);

            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(3f);
            if (thisClientIsAscetic)
            {
                // Only the Ascetic switches to the rosary, ahead of the Halo cast, and a
                // two-second pause follows before the first capture.
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(newcomer.localId, "rosary"));
            }
            yield return new WaitForSecondsRealtime(2f);

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_ascetic_halo_01_before.png"));
            if (thisClientIsAscetic)
            {
                simulationRunner.SubmitCommand(new CastSkillCommand(newcomer.localId, "halo", newcomer.cantorId));
            }
            // Only 0.15 seconds pass before this direct screenshot, so it records the moment of
            // casting rather than the settled result.
            yield return new WaitForSecondsRealtime(0.15f);
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "smoke_ascetic_halo_02_cast.png"));

            waitedForOnline = 0f;
            // Polls HaloIsOn for up to 10 unscaled seconds. The logged result on the next line
            // shows whether the wait timed out.
            while (!newcomer.HaloIsOn() && waitedForOnline < 10f) { yield return null; waitedForOnline += Time.unscaledDeltaTime; }
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticHaloOnline Cantor has Halo={newcomer.HaloIsOn()}.");
            yield return new WaitForSecondsRealtime(0.8f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_ascetic_halo_03_haloed.png"));
            yield return new WaitForSecondsRealtime(0.5f);
            // The handler is removed before the UI and covers are restored, mirroring the cleanup
            // of the Flash sequence.
            simulationRunner.EventsDrained -= newcomer.RecordHitBatch;
            SetClosedTestUiDisplayed(true);
            RestoreCaptureCovers();
        }
    }
}
