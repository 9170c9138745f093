/*
 * Runs a two-client Divine Haste check. Each client waits for its connection and for its own
 * Player, then looks for the other Player in the shared state. Both sides compare the two ids the
 * same way to decide roles, so only the caster side submits the haste click. A local handler
 * attached to EventsDrained sets two flags when the divineHaste cast completes or its status is
 * applied. Both clients wait on the completion flag, then each moves its own Player 16 cells up,
 * logging both Players' rows and capturing frames. Capture covers are hidden for the run and
 * restored on each later exit.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using System.Collections.Generic;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Speed-sync demo, run by both clients: the client with the lower
        /// EntityId is the caster and clicks Divine Haste on the other Player.
        /// Both clients then run 16 cells up and capture frames of the run.
        /// </summary>
        private IEnumerator CaptureCantorSpeedOnlineCoverage(string outputDirectory)
        {
            // Returns before the covers are hidden, so this exit has nothing to restore.
            if (simulationRunner == null)
            {
                yield break;
            }
            HideCaptureCovers();

            // Both clients: wait for ready (bounded) then find the Player pair.
            float waited = 0f;
            // Offline runners skip this wait; networked ones wait up to 10 s of scaled time for a
            // live connection.
            while (simulationRunner.IsNetworked
                && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected)
                && waited < 10f)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            waited = 0f;
            // Waits up to 5 s for the local Player's snapshot to appear; LocalEntityId is read
            // only after this wait.
            while (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out _) && waited < 5f)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            EntityId localId = simulationRunner.LocalEntityId;
            EntityId otherId = default;
            bool foundOther = false;
            waited = 0f;
            // Takes the first Player in the state that is not the local one; the break leaves the
            // foreach, and the check below leaves the polling loop. This loop counts unscaled
            // time.
            while (!foundOther && waited < 10f)
            {
                foreach (EntitySnapshot entity in simulationRunner.State.Entities)
                {
                    if (entity.Kind != EntityKind.Player || entity.Id.Equals(localId))
                    {
                        continue;
                    }
                    otherId = entity.Id;
                    foundOther = true;
                    break;
                }
                if (foundOther)
                {
                    break;
                }
                yield return null;
                waited += Time.unscaledDeltaTime;
            }
            if (!foundOther)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCantorSpeedOnline found no second Player.");
                RestoreCaptureCovers();
                yield break;
            }
            // Both clients compare the same two ids, so the one holding the lower Value casts and
            // the other is the hasted ally.
            bool isCaster = localId.Value < otherId.Value;
            Debug.Log($"VisualSmokeController: -visualSmokeCantorSpeedOnline this client is {(isCaster ? "the CASTER (unhasted, clicks)" : "the ALLY (gets hasted)")} localId={localId.Value}.");
            bool hasteCompleted = false;
            bool hasteApplied = false;
            // Closes over the two flags and is attached before the click, so a completion drained
            // on the very next frame is still seen.
            void onEvents(IReadOnlyList<ISimEvent> evts)
            {
                foreach (ISimEvent evt in evts)
                {
                    if (evt is CastCompletedEvent completed && completed.SkillId == "divineHaste")
                    {
                        hasteCompleted = true;
                    }
                    if (evt is StatusAppliedEvent status && status.StatusId == "divineHaste")
                    {
                        hasteApplied = true;
                    }
                }
            }
            simulationRunner.EventsDrained += onEvents;

            simulationRunner.TryGetEntitySnapshot(localId, out EntitySnapshot startSnap);
            Debug.Log($"VisualSmokeController: -visualSmokeCantorSpeedOnline own start {startSnap.CurrentCell}.");
            yield return new WaitForSecondsRealtime(2f);

            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-3f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_speed_00_staged.png"));

            // Caster: click Divine Haste on the other Player.
            if (isCaster && simulationRunner.TryGetEntitySnapshot(otherId, out EntitySnapshot ally))
            {
                // The click is resolved like player input, from the ally's cell; targetId stays
                // null when the result is not a CastSkillCommand, and it is only logged.
                ICommand click = ClickCommandResolver.ResolveSkillCast(simulationRunner.State, localId, "divineHaste", ally.CurrentCell, simulationRunner.Skills, null);
                int? targetId = (click as CastSkillCommand?)?.TargetId.Value;
                Debug.Log($"VisualSmokeController: -visualSmokeCantorSpeedOnline ally click on {ally.CurrentCell} resolved to {click?.GetType().Name} target {targetId} - submitting.");
                if (click != null)
                {
                    simulationRunner.SubmitCommand(click);
                }
            }

            waited = 0f;
            // Both clients wait here, the ally included, until the completion event drains locally
            // or 15 s of unscaled time pass.
            while (!hasteCompleted && waited < 15f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }
            Debug.Log($"VisualSmokeController: -visualSmokeCantorSpeedOnline Divine Haste cast completed={hasteCompleted} after {waited:0.0}s, status applied seen={hasteApplied}.");
            yield return new WaitForSecondsRealtime(0.3f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_speed_01_haste_cast.png"));

            // Each client runs its own Player from its recorded start, so a start of (5,7) targets
            // (5,23); the rows logged at 1.2 s and later compare hasted and unhasted progress.
            Cell runTarget = new Cell(startSnap.CurrentCell.X, startSnap.CurrentCell.Y + 16);
            simulationRunner.SubmitCommand(new MoveCommand(localId, runTarget));
            yield return new WaitForSecondsRealtime(1.2f);
            if (simulationRunner.TryGetEntitySnapshot(localId, out EntitySnapshot ownNow)
                && simulationRunner.TryGetEntitySnapshot(otherId, out EntitySnapshot target))
            {
                Debug.Log($"VisualSmokeController: -visualSmokeCantorSpeedOnline 1.2 s into the run: own y={ownNow.CurrentCell.Y}, other y={target.CurrentCell.Y} (start y={startSnap.CurrentCell.Y}); {(isCaster ? "own = unhasted caster, other = hasted ally" : "own = hasted ally, other = unhasted caster")}.");
            }
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_speed_02_run.png"));
            yield return new WaitForSecondsRealtime(0.6f);
            if (simulationRunner.TryGetEntitySnapshot(localId, out EntitySnapshot ownLater)
                && simulationRunner.TryGetEntitySnapshot(otherId, out EntitySnapshot otherLater))
            {
                Debug.Log($"VisualSmokeController: -visualSmokeCantorSpeedOnline later: own y={ownLater.CurrentCell.Y}, other y={otherLater.CurrentCell.Y}.");
            }
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_speed_03_run_later.png"));
            yield return new WaitForSecondsRealtime(1.5f);
            // The handler is detached and the covers restored only after a final 1.5 s pause.
            simulationRunner.EventsDrained -= onEvents;
            RestoreCaptureCovers();
        }
    }
}
