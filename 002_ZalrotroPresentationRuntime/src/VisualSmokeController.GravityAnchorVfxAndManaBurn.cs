/*
 * Runs three scripted visual-smoke captures for Arcanist skills: Gravity Anchor, Mana Burn, and
 * Mana Swap together with Mana Burn. Each coroutine submits real cast commands to the simulation
 * runner and subscribes a per-run state object to EventsDrained. It then polls every frame, with a
 * timeout, until that object records the event it needs, and captures screenshots at set offsets
 * from the recorded event time. The first two coroutines are wrapped in ArcanistManaCapturePrepare
 * and ArcanistManaCaptureFinish and write bounding-box files at the end. The third does its own
 * panel hiding, class selection, camera focus and player move, and undoes the panel and camera
 * changes when it finishes. A timeout only logs a warning and the script keeps going.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Casts Gravity Anchor three times and captures a Null Ground cast. The first cast goes to
        /// an empty cell (dormant web), the second onto the Dummy (root, then release), and the
        /// third to the empty cell again so Null Ground can erase it.
        /// </summary>
        private IEnumerator CaptureArcanistGravityAnchorVfx(string outputDirectory)
        {
            var shot = new GravityAnchorCapture();
            shot.owner = this;
            shot.outputDirectory = outputDirectory;
            shot.state = new ArcanistManaCaptureState();
            yield return ArcanistManaCapturePrepare("-visualSmokeGravityAnchorVfx", shot.state, 4);
            // Returning here happens before any handler is subscribed, so there is nothing to
            // unsubscribe.
            if (!shot.state.Ready)
            {
                yield break;
            }

            shot.playerId = World.PlayerEntityId;
            // Offset from the Dummy so the first web lands away from it. A Dummy at (10,5) gives
            // (7,6).
            var webCell = new Cell(shot.state.DummyCell.X - 3, shot.state.DummyCell.Y + 1);
            shot.boxes = new List<KeyValuePair<string, int[]>>();
            // Negative means the event has not been seen yet. The wait loops below poll these
            // fields until they become non-negative.
            shot.rootedAt = -1f;
            shot.rootedExpiredAt = -1f;
            shot.webSpawnedAt = -1f;
            shot.nullGroundAt = -1f;
            // Subscribing before the cast means events drained on the frames right after the
            // command are not missed.
            simulationRunner.EventsDrained += shot.OnEventsDrained;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(shot.playerId, "gravityAnchor", webCell));

            float waited = 0f;
            // The budget is counted in scaled Time.deltaTime, so six seconds of game time rather
            // than wall-clock time.
            while (shot.webSpawnedAt < 0f && waited < 6f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            if (shot.webSpawnedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeGravityAnchorVfx the first web never spawned.");
            }
            else
            {
                yield return shot.CaptureAt("dormant", shot.webSpawnedAt, 0.7f);
            }

            // Clears the first web's timestamp so it cannot be mistaken for a later spawn.
            shot.webSpawnedAt = -1f;
            // The second cast targets the Dummy's own cell, which is what the rootedAt wait below
            // depends on.
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(shot.playerId, "gravityAnchor", shot.state.DummyCell));
            waited = 0f;
            while (shot.rootedAt < 0f && waited < 6f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            if (shot.rootedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeGravityAnchorVfx the Dummy was never rooted.");
            }
            else
            {
                // The three shots are taken in order, at 0.1, 0.4 and 1.2 seconds after the
                // recorded root time.
                yield return shot.CaptureAt("catch-0.1", shot.rootedAt, 0.1f);
                yield return shot.CaptureAt("catch-0.4", shot.rootedAt, 0.4f);
                yield return shot.CaptureAt("catch-1.2", shot.rootedAt, 1.2f);

                waited = 0f;
                // The root gets a longer budget of 8 seconds to expire. The wait is only attempted
                // if rooting was seen.
                while (shot.rootedExpiredAt < 0f && waited < 8f)
                {
                    yield return null;
                    waited += Time.deltaTime;
                }

                if (shot.rootedExpiredAt < 0f)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeGravityAnchorVfx the root never ended.");
                }
                else
                {
                    yield return shot.CaptureAt("release", shot.rootedExpiredAt, 0.1f);
                    yield return shot.CaptureAt("inert", shot.rootedExpiredAt, 0.6f);
                }
            }

            // Waits a fixed 9 real seconds, then uses the scaled Time.time at that moment as the
            // base for both clear shots.
            yield return new WaitForSecondsRealtime(9f);
            float clearedAt = Time.time;
            yield return shot.CaptureAt("clear-p-a", clearedAt, 0.1f);
            yield return shot.CaptureAt("clear-p-b", clearedAt, 0.5f);

            // Must be reset here, or the wait below would return at once on the first web's old
            // timestamp.
            shot.webSpawnedAt = -1f;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(shot.playerId, "gravityAnchor", webCell));
            waited = 0f;
            // A timeout here is not logged; the script goes on to Null Ground either way.
            while (shot.webSpawnedAt < 0f && waited < 6f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            yield return new WaitForSecondsRealtime(2f);
            // Null Ground is aimed two cells left of the Dummy on the same row. A Dummy at (10,5)
            // gives (8,5).
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(
                shot.playerId,
                "nullGround",
                new Cell(shot.state.DummyCell.X - 2, shot.state.DummyCell.Y)));
            waited = 0f;
            while (shot.nullGroundAt < 0f && waited < 8f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            if (shot.nullGroundAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeGravityAnchorVfx Null Ground never landed (the web may have expired first).");
            }
            else
            {
                yield return shot.CaptureAt("erased", shot.nullGroundAt, 0.12f);
            }

            // The handler is detached before the box file is written and the capture state is
            // finished.
            simulationRunner.EventsDrained -= shot.OnEventsDrained;
            WriteUnitBoxes(shot.outputDirectory, shot.boxes, "unit-bbox.json");
            yield return new WaitForSecondsRealtime(0.5f);
            ArcanistManaCaptureFinish(shot.state);
        }

        /// <summary>
        /// Casts Mana Burn at the Dummy up to five times, trying to capture one landed outcome and
        /// one failed outcome.
        /// </summary>
        private IEnumerator CaptureArcanistManaBurnVfx(string outputDirectory)
        {
            const string flag = "-visualSmokeManaBurnVfx";
            const int maxAttempts = 5;

            var shot = new ManaBurnCaptureContext();
            shot.owner = this;
            shot.outputDirectory = outputDirectory;
            shot.state = new ArcanistManaCaptureState();
            yield return ArcanistManaCapturePrepare(flag, shot.state, 4);
            if (!shot.state.Ready)
            {
                yield break;
            }

            shot.playerId = World.PlayerEntityId;
            shot.targetBoxes = new List<KeyValuePair<string, int[]>>();
            shot.casterBoxes = new List<KeyValuePair<string, int[]>>();
            shot.completedAt = -1f;
            shot.landed = false;
            simulationRunner.EventsDrained += shot.OnEventsDrained;

            bool sawLanded = false;
            bool sawFailed = false;
            // Stops early once both outcomes have been captured. The non-short-circuit & gives the
            // same result as && here because both operands are plain bools.
            for (int attempt = 1; attempt <= maxAttempts && !(sawLanded & sawFailed); attempt++)
            {
                // Resets the per-attempt fields so the wait below only reacts to this attempt's
                // completion.
                shot.completedAt = -1f;
                shot.landed = false;
                simulationRunner.SubmitCommand(new CastSkillCommand(shot.playerId, "manaBurn", shot.state.DummyId));

                float waited = 0f;
                while (shot.completedAt < 0f && waited < 8f)
                {
                    yield return null;
                    waited += Time.deltaTime;
                }

                // If a cast never completes, the whole loop is abandoned rather than retried.
                if (shot.completedAt < 0f)
                {
                    Debug.LogWarning(string.Format("VisualSmokeController: {0} attempt {1}: Mana Burn never completed.", flag, attempt));
                    break;
                }

                // The timestamp is copied before yielding a frame, so the captures below all share
                // this attempt's base time.
                float completedAt = shot.completedAt;
                yield return null;
                Debug.Log(string.Format("VisualSmokeController: {0} attempt {1}: landed={2}.", flag, attempt, shot.landed));

                // Only the first landed attempt and the first failed attempt are captured. Later
                // repeats of an outcome already seen produce no shots.
                if (shot.landed && !sawLanded)
                {
                    sawLanded = true;
                    yield return shot.CaptureAt("release", completedAt, 0.05f);
                    yield return shot.CaptureAt("beam", completedAt, 0.12f);
                    yield return shot.CaptureAt("burst-0.35", completedAt, 0.35f);
                    yield return shot.CaptureAt("drain-0.8", completedAt, 0.8f);
                }
                else if (!shot.landed && !sawFailed)
                {
                    sawFailed = true;
                    yield return shot.CaptureAt("failed", completedAt, 0.4f);
                }

                if (sawLanded & sawFailed)
                {
                    break;
                }

                // Waits 15.5 real seconds between attempts. The wait is skipped when both outcomes
                // have been seen.
                yield return new WaitForSecondsRealtime(15.5f);
            }

            if (!sawLanded)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeManaBurnVfx no landed roll in 5 attempts.");
            }

            if (!sawFailed)
            {
                // A missing failed roll is only logged, not warned.
                Debug.Log("VisualSmokeController: -visualSmokeManaBurnVfx no failed roll seen (use the gallery case mana-burn-failed).");
            }

            yield return new WaitForSecondsRealtime(1.5f);
            float clearedAt = Time.time;
            yield return shot.CaptureAt("clear-p-a", clearedAt, 0.1f);
            yield return shot.CaptureAt("clear-p-b", clearedAt, 0.5f);

            simulationRunner.EventsDrained -= shot.OnEventsDrained;
            // Target and caster boxes are kept in separate lists and passed together to the
            // writer.
            ArcanistWriteBoxes(shot.outputDirectory, shot.targetBoxes, shot.casterBoxes);
            yield return new WaitForSecondsRealtime(0.5f);
            ArcanistManaCaptureFinish(shot.state);
        }

        /// <summary>
        /// Selects the Arcanist and walks the player next to the first Dummy spawn cell. It casts
        /// Mana Burn until one lands or is rejected, captures a shot, then casts Mana Swap and
        /// captures again.
        /// </summary>
        private IEnumerator CaptureArcanistManaSwapAndManaBurnCoverage(string outputDirectory)
        {
            const int maxClassCycles = 8;
            const int maxBurnAttempts = 4;
            const float moveTimeoutSeconds = 25f;
            const float swapTimeoutSeconds = 6f;

            var shot = new ManaScenarioState();
            // These checks exit before any panel, camera or subscription has been changed, so
            // there is nothing to restore.
            if (prepPanel == null || simulationRunner == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistManaSwapAndManaBurn requested but prepPanel/simulationRunner wasn't wired — skipping.");
                yield break;
            }

            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistManaSwapAndManaBurn requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }

            // Hides the tuning and prep UI for the shots; the end of the method turns the same
            // objects back on.
            if (tuningPanel != null)
            {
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
            // Steps through classes at most 8 times. If the Arcanist is never reached, the script
            // still continues after logging.
            for (int cycle = 0; prepPanel.CurrentClassId != "Arcanist" && cycle < maxClassCycles; cycle++)
            {
                prepPanel.DebugCycleClass();
            }

            if (prepPanel.CurrentClassId != "Arcanist")
            {
                Debug.LogWarning(string.Format(
                    "VisualSmokeController: -visualSmokeArcanistManaSwapAndManaBurn never reached Arcanist within {0} cycles (ended on {1}) — capturing whatever is on screen anyway.",
                    maxClassCycles,
                    prepPanel.CurrentClassId));
            }

            yield return new WaitForSecondsRealtime(0.3f);

            shot.localId = World.PlayerEntityId;
            shot.targetCell = simulationRunner.Arena.DummySpawnCells[0];
            // The target is the first entity in the simulation state that IsTargetDummy accepts.
            shot.dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(shot.IsTargetDummy).Id;

            Transform originalTarget = cameraRig.target;
            // A temporary camera focus is placed at the target cell's centre; cell (4,7) produces
            // the name suffix _4_7. It is destroyed at the end of the method.
            var focus = new GameObject(string.Format(
                "VisualSmoke_Focus_ManaSwapManaBurn_{0}_{1}",
                shot.targetCell.X,
                shot.targetCell.Y));
            focus.transform.position = GridWorldMapping.CellCenterToWorld(shot.targetCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();

            // The stand cell is one step in +X from the Dummy.
            var standCell = new Cell(shot.targetCell.X + 1, shot.targetCell.Y);
            simulationRunner.SubmitCommand(new MoveCommand(shot.localId, standCell));
            float moveWaited = 0f;
            // The loop ends on timeout, on arrival, or when no snapshot can be read for the
            // player. Only the timeout case is reported below.
            while (moveWaited < moveTimeoutSeconds
                   && simulationRunner.TryGetEntitySnapshot(shot.localId, out EntitySnapshot mover)
                   && !mover.CurrentCell.Equals(standCell))
            {
                yield return null;
                moveWaited += Time.unscaledDeltaTime;
            }

            if (moveWaited >= moveTimeoutSeconds)
            {
                Debug.LogWarning(string.Format(
                    "VisualSmokeController: -visualSmokeArcanistManaSwapAndManaBurn: the player never actually reached {0} within {1}s — capturing whatever is on screen anyway.",
                    standCell,
                    moveTimeoutSeconds));
            }

            shot.burnLanded = false;
            shot.burnRejected = false;
            shot.burnRejectReason = default(SkillRejectReason);
            simulationRunner.EventsDrained += shot.OnManaBurnEvents;
            int attempts = 0;
            // -1 marks that the player snapshot could not be read.
            int spBefore = simulationRunner.TryGetEntitySnapshot(shot.localId, out EntitySnapshot before) ? before.CurrentSp : -1;
            // An attempt counts as a missed roll when neither flag is set within 6 seconds.
            // Attempts stop at the first landing or rejection, or after 4 tries.
            while (!shot.burnLanded && !shot.burnRejected && attempts < maxBurnAttempts)
            {
                attempts++;
                simulationRunner.SubmitCommand(new CastSkillCommand(shot.localId, "manaBurn", shot.dummyId));
                float burnWaited = 0f;
                while (!shot.burnLanded && !shot.burnRejected && burnWaited < 6f)
                {
                    yield return null;
                    burnWaited += Time.unscaledDeltaTime;
                }

                if (!shot.burnLanded && !shot.burnRejected)
                {
                    Debug.Log(string.Format(
                        "VisualSmokeController: -visualSmokeArcanistManaSwapAndManaBurn attempt {0} missed its escalating-chance roll (a real roll was drawn and lost — no SkillRejectedEvent) — recasting once the real 15s Cooldown clears.",
                        attempts));
                    // This wait uses scaled time, unlike the unscaled timeouts around it. It also
                    // runs after a miss on the final attempt.
                    yield return new WaitForSeconds(16f);
                }
            }

            simulationRunner.EventsDrained -= shot.OnManaBurnEvents;
            // A rejection is reported ahead of a plain miss, because a rejection means no roll
            // happened.
            if (shot.burnRejected)
            {
                Debug.LogWarning(string.Format(
                    "VisualSmokeController: -visualSmokeArcanistManaSwapAndManaBurn attempt {0} was rejected ({1}), not a missed roll — capturing whatever is on screen anyway.",
                    attempts,
                    shot.burnRejectReason));
            }
            else if (!shot.burnLanded)
            {
                Debug.LogWarning(string.Format(
                    "VisualSmokeController: -visualSmokeArcanistManaSwapAndManaBurn requested but Mana Burn never landed in {0} attempts (the ladder guarantees 100% by the 3rd) — capturing whatever is on screen anyway.",
                    maxBurnAttempts));
            }
            else
            {
                int spAfter = simulationRunner.TryGetEntitySnapshot(shot.localId, out EntitySnapshot after) ? after.CurrentSp : -1;
                Debug.Log(string.Format(
                    "VisualSmokeController: Mana Burn landed on attempt {0}/{1} (a real roll was won, never a rejection) — caster's own SP went from {2} to {3} (the real 120 spCost, spent at cast completion, same as every other skill) — capturing.",
                    attempts,
                    maxBurnAttempts,
                    spBefore,
                    spAfter));
            }

            // The landed shot is taken whatever the outcome above was.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_arcanist_manaburn_00_landed.png"));

            // The Mana Swap handler is attached only after the Mana Burn handler has been removed,
            // so each phase sees only its own handler's flags.
            shot.swapLanded = false;
            simulationRunner.EventsDrained += shot.OnManaSwapEvents;
            simulationRunner.SubmitCommand(new CastSkillCommand(shot.localId, "manaSwap", shot.dummyId));
            float swapWaited = 0f;
            while (!shot.swapLanded && swapWaited < swapTimeoutSeconds)
            {
                yield return null;
                swapWaited += Time.unscaledDeltaTime;
            }

            simulationRunner.EventsDrained -= shot.OnManaSwapEvents;
            if (!shot.swapLanded)
            {
                Debug.LogWarning(string.Format(
                    "VisualSmokeController: -visualSmokeArcanistManaSwapAndManaBurn never observed a real ManaSwapCompletedEvent within {0}s — capturing whatever is on screen anyway.",
                    swapTimeoutSeconds));
            }
            else
            {
                int spNow = simulationRunner.TryGetEntitySnapshot(shot.localId, out EntitySnapshot swapped) ? swapped.CurrentSp : -1;
                Debug.Log(string.Format(
                    "VisualSmokeController: Mana Swap landed for real — caster's own current SP is now {0} (every Dummy's own MaxSP is always 0, so swapping with one always zeroes the caster) — capturing.",
                    spNow));
            }

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_arcanist_manaswap_00_landed.png"));

            // Restores the camera target and removes the temporary focus. The class picked earlier
            // is left selected.
            cameraRig.target = originalTarget;
            Destroy(focus);
            if (tuningPanel != null)
            {
                if (tuningPanel.PanelRoot != null)
                {
                    tuningPanel.PanelRoot.SetActive(true);
                }

                if (tuningPanel.gridOverlay != null)
                {
                    tuningPanel.gridOverlay.SetActive(true);
                }
            }

            if (prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(true);
            }
        }
    }
}
