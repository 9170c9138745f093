/*
 * Drives the running simulation with real commands and simulated key presses, then saves PNG
 * screenshots of the results into the given directory. Between shots the two coroutines wait on
 * frames, on real or scaled time, or on sim events delivered through the runner's EventsDrained
 * callback. Each event handler is attached just before the command or key press it watches for and
 * removed afterwards. A wait that times out logs a warning, and the shot is still taken. The
 * held-item pass needs a dummy spawn cell to target, and the hotkeys pass needs skillInput and
 * groundTargetIndicator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Captures the held-item switch: the default grip, the switch flash two frames after a
        /// SwitchHeldItemCommand, the settled other grip, the rejection of a second switch while
        /// frostlock is casting at the first dummy, and the bolt's arrival once the cast has
        /// completed and landed.
        /// </summary>
        IEnumerator CaptureHeldItemCoverage(string outputDirectory)
        {
            // Starts the held-item shots from the rig's default framing.
            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_helditem_00_default.png"));

            // The two null yields that follow advance two frames. That way the screenshot catches
            // the switch flash, not the settled grip.
            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(World.PlayerEntityId, "twoHandStaff"));
            yield return null;
            yield return null;
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "smoke_helditem_01_switch_flash.png"));
            // WaitForSecondsRealtime ignores Time.timeScale, so this half second passes even if
            // scaled time is slowed or stopped.
            yield return new WaitForSecondsRealtime(0.5f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_helditem_02_settled_otheritem.png"));

            // Without an arena or a dummy spawn cell there is nothing to cast frostlock at. The
            // coroutine then ends after the three grip shots.
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count <= 0)
            {
                yield break;
            }

            // The target id comes from the first entity whose snapshot position equals the first
            // dummy spawn cell.
            Zalrotro.Simulation.Grid.Cell targetCell = simulationRunner.Arena.DummySpawnCells[0];
            EntityId targetEntityId = simulationRunner.Sim.State.Entities
                .FirstOrDefault(snapshot => snapshot.Position.Equals(targetCell)).Id;
            // Only the local handler sets these flags, when the runner drains sim events. The
            // loops below poll them once per frame.
            bool rejected = false;
            bool castCompleted = false;
            bool anyHitLanded = false;
            void OnHeldItemEvents(IReadOnlyList<ISimEvent> events)
            {
                for (int index = 0; index < events.Count; index++)
                {
                    switch (events[index])
                    {
                        case HeldItemSwitchRejectedEvent _:
                            rejected = true;
                            break;
                        // Only frostlock's completion counts, so the end of another skill's cast
                        // does not end the waits.
                        case CastCompletedEvent castCompletedEvent when castCompletedEvent.SkillId == "frostlock":
                            castCompleted = true;
                            break;
                        // Any DamageDealtEvent counts as the hit landing. Its source and target
                        // are not checked.
                        case DamageDealtEvent _:
                            anyHitLanded = true;
                            break;
                    }
                }
            }
            // The handler is attached before the cast command so that no event from this cast is
            // missed.
            simulationRunner.EventsDrained += OnHeldItemEvents;
            simulationRunner.SubmitCommand(new CastSkillCommand(World.PlayerEntityId, "frostlock", targetEntityId));

            const float castTimeout = 10f;
            bool casting = false;
            float elapsed = 0f;
            // Stops once the player snapshot reports IsCasting, once frostlock completes, or after
            // 10 seconds of scaled deltaTime. At 60 fps that limit is about 600 frames.
            while (!casting && !castCompleted && elapsed < castTimeout)
            {
                yield return null;
                elapsed += Time.deltaTime;
                casting = simulationRunner.TryGetEntitySnapshot(World.PlayerEntityId, out EntitySnapshot playerSnapshot)
                    && playerSnapshot.IsCasting;
            }

            // If the cast finished before casting was ever observed, the second switch is skipped,
            // because it could no longer be rejected for casting. The reject shot is still taken.
            if (casting || castCompleted)
            {
                if (!castCompleted)
                {
                    // This switch is issued while the cast is in progress, so the sim is expected
                    // to answer with HeldItemSwitchRejectedEvent.
                    simulationRunner.SubmitCommand(new SwitchHeldItemCommand(World.PlayerEntityId, "staffAndShield"));
                    elapsed = 0f;
                    // The wait ends on rejection, on completion (which closes the rejection
                    // window), or after 10 seconds.
                    while (!rejected && !castCompleted && elapsed < castTimeout)
                    {
                        yield return null;
                        elapsed += Time.deltaTime;
                    }
                    if (!rejected)
                    {
                        Debug.LogWarning("VisualSmokeController: -visualSmokeHeldItem requested but no HeldItemSwitchRejectedEvent landed within the timeout — capturing whatever is on screen anyway.");
                    }
                }
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_helditem_03_reject_while_casting.png"));

                // Waits up to 10 seconds for completion, then up to 2 more for a hit. At worst
                // that is 12 seconds after the reject shot.
                elapsed = 0f;
                while (!castCompleted && elapsed < castTimeout)
                {
                    yield return null;
                    elapsed += Time.deltaTime;
                }
                elapsed = 0f;
                while (!anyHitLanded && elapsed < 2f)
                {
                    yield return null;
                    elapsed += Time.deltaTime;
                }
                if (!castCompleted || !anyHitLanded)
                {
                    Debug.LogWarning($"VisualSmokeController: -visualSmokeHeldItem requested but frostlock never completed/landed within the timeout (castCompleted={castCompleted}, anyHitLanded={anyHitLanded}) — capturing whatever is on screen anyway.");
                }
                // This wait uses scaled time, unlike the realtime waits earlier, so a zero
                // timeScale stalls it.
                yield return new WaitForSeconds(0.52f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_helditem_04_spellbolt_bolt_arrival.png"));
            }
            else
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeHeldItem requested but frostlock never started casting within the timeout — skipping the reject-popup capture.");
            }
            // Detached only after every wait. The early exit on a missing dummy cell happens
            // before the handler is attached, so it needs no removal.
            simulationRunner.EventsDrained -= OnHeldItemEvents;
        }

        /// <summary>
        /// Captures the hotkey→skill mapping: the Blizzard ground-target preview for the current
        /// grip and, after a real SwitchHeldItemCommand to the class's other grip, for that one;
        /// the armed Spellbolt; the Overcharge aura and the Truesight pulse (each waiting up to
        /// 5 s for the real sim event); and the Tuning panel's Blizzard/General tabs.
        /// </summary>
        IEnumerator CaptureHotkeysCoverage(string outputDirectory)
        {
            // Both references are used throughout. If either is missing, the coroutine stops
            // before moving the camera or pressing anything.
            if (skillInput == null || groundTargetIndicator == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeHotkeys requested but skillInput/groundTargetIndicator wasn't wired — skipping.");
                yield break;
            }

            cameraRig.ResetToDefault();
            // Aims one cell diagonally from the player spawn; for example, spawn (4,7) gives
            // (5,8). Without an arena it falls back to (6,6).
            Zalrotro.Simulation.Grid.Cell hotkeyCell = simulationRunner.Arena != null
                ? new Zalrotro.Simulation.Grid.Cell(simulationRunner.Arena.PlayerSpawnCell.X + 1, simulationRunner.Arena.PlayerSpawnCell.Y + 1)
                : new Zalrotro.Simulation.Grid.Cell(6, 6);

            if (skillInput.TryGetKeyCodeForSkill("iceField", out KeyCode iceFieldKeyCode))
            {
                // The cursor override is set before arming and reset to null only after both
                // Blizzard shots.
                groundTargetIndicator.TestOverrideCursorCell = hotkeyCell;
                skillInput.HandleKeyDown(iceFieldKeyCode);
                // One frame lets the key press take effect before ArmedSkillId is logged and
                // captured.
                yield return null;
                Debug.Log($"VisualSmokeController: armed '{skillInput.ArmedSkillId}' via HandleKeyDown('{iceFieldKeyCode}') for the Blizzard hotkey shots.");
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_hotkeys_blizzard_staffAndShield.png"));
                // The second Blizzard shot needs the player's current held item to pick the other
                // grip. If there is no snapshot, that shot is skipped, but the cleanup after it
                // still runs.
                if (simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out EntitySnapshot playerSnapshot))
                {
                    string otherItemId = OtherHeldItemIdOfSameClass(simulationRunner.Classes, playerSnapshot.CurrentHeldItemId);
                    // A null id means no other grip was found. The second shot then captures the
                    // unchanged view under the twoHandStaff file name.
                    if (otherItemId != null)
                    {
                        simulationRunner.SubmitCommand(new SwitchHeldItemCommand(simulationRunner.LocalEntityId, otherItemId));
                        // After a one-second realtime wait for the switch, the key is pressed
                        // again so Blizzard is armed for the new grip before the capture.
                        yield return new WaitForSecondsRealtime(1.0f);
                        skillInput.HandleKeyDown(iceFieldKeyCode);
                        yield return null;
                    }
                    else
                    {
                        Debug.LogWarning("VisualSmokeController: -visualSmokeHotkeys requested but no other Held Item was found for the Blizzard variant shot — capturing the same view again anyway.");
                    }
                    yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_hotkeys_blizzard_twoHandStaff.png"));
                }
                // Clearing the override and the armed skill keeps the Blizzard preview out of the
                // later shots.
                groundTargetIndicator.TestOverrideCursorCell = null;
                skillInput.ClearArmedSkill();
            }
            else
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeHotkeys requested but design/keymap.json has no binding for 'iceField' — skipping the Blizzard shots.");
            }

            if (skillInput.TryGetKeyCodeForSkill("frostlock", out KeyCode frostlockKeyCode))
            {
                // Nothing waits for a sim event here. The shot records whatever is armed one frame
                // after the key press.
                skillInput.HandleKeyDown(frostlockKeyCode);
                yield return null;
                Debug.Log($"VisualSmokeController: SkillInputController.ArmedSkillId = '{skillInput.ArmedSkillId}' after HandleKeyDown('{frostlockKeyCode}') for the Spellbolt hotkey shot (see the Debug panel's own 'Armed:' line in the capture).");
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_hotkeys_spellbolt_armed.png"));
                // Disarms Spellbolt so the next hotkey starts with no skill armed.
                skillInput.ClearArmedSkill();
            }
            else
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeHotkeys requested but design/keymap.json has no binding for 'frostlock' — skipping the Spellbolt shot.");
            }

            if (skillInput.TryGetKeyCodeForSkill("overcharge", out KeyCode overchargeKeyCode))
            {
                bool overchargeApplied = false;
                void OnOverchargeEvents(IReadOnlyList<ISimEvent> events)
                {
                    for (int index = 0; index < events.Count; index++)
                    {
                        // Counts only the overcharge status applied to the player with a duration
                        // over 6 seconds. Shorter applications are ignored.
                        if (events[index] is StatusAppliedEvent statusApplied
                            && statusApplied.StatusId == "overcharge"
                            && statusApplied.TargetId == World.PlayerEntityId
                            && statusApplied.DurationSeconds > 6)
                        {
                            overchargeApplied = true;
                        }
                    }
                }
                // Attached before the key press so that the resulting StatusAppliedEvent cannot be
                // missed.
                simulationRunner.EventsDrained += OnOverchargeEvents;
                skillInput.HandleKeyDown(overchargeKeyCode);
                const float overchargeTimeout = 5.0f;
                float overchargeElapsed = 0;
                // Polls once per frame for up to 5 seconds of scaled time.
                while (!overchargeApplied && overchargeElapsed < overchargeTimeout)
                {
                    yield return null;
                    overchargeElapsed += Time.deltaTime;
                }
                // Detached before the capture, whether or not the event arrived.
                simulationRunner.EventsDrained -= OnOverchargeEvents;
                if (!overchargeApplied)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeHotkeys requested but no real StatusAppliedEvent(\"overcharge\") landed within the timeout — capturing whatever is on screen anyway.");
                }
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_hotkeys_overcharge_aura.png"));
            }
            else
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeHotkeys requested but design/keymap.json has no binding for 'overcharge' — skipping the Overcharge shot.");
            }

            if (skillInput.TryGetKeyCodeForSkill("truesight", out KeyCode truesightKeyCode))
            {
                bool truesightCast = false;
                void OnTruesightEvents(IReadOnlyList<ISimEvent> events)
                {
                    for (int index = 0; index < events.Count; index++)
                    {
                        // Truesight waits for the cast to start, not to complete, so the pulse is
                        // shot early in the cast.
                        if (events[index] is CastStartedEvent castStarted
                            && castStarted.SkillId == "truesight"
                            && castStarted.CasterId == World.PlayerEntityId)
                        {
                            truesightCast = true;
                        }
                    }
                }
                // Attached before the key press, matching the Overcharge wait above.
                simulationRunner.EventsDrained += OnTruesightEvents;
                skillInput.HandleKeyDown(truesightKeyCode);
                const float truesightTimeout = 5.0f;
                float truesightElapsed = 0;
                while (!truesightCast && truesightElapsed < truesightTimeout)
                {
                    yield return null;
                    truesightElapsed += Time.deltaTime;
                }
                simulationRunner.EventsDrained -= OnTruesightEvents;
                if (!truesightCast)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeHotkeys requested but no real CastStartedEvent(\"truesight\") landed within the timeout — capturing whatever is on screen anyway.");
                }
                // A short scaled-time pause after the cast starts, before the pulse shot.
                yield return new WaitForSeconds(0.15f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_hotkeys_truesight_pulse.png"));
            }
            else
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeHotkeys requested but design/keymap.json has no binding for 'truesight' — skipping the Truesight shot.");
            }

            // The tuning shots are taken only when a panel is assigned. Otherwise the coroutine
            // ends after the hotkey shots.
            if (tuningPanel != null)
            {
                tuningPanel.SelectBlizzardTab();
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_hotkeys_tuning_blizzard_tab.png"));
                tuningPanel.SelectGeneralTab();
                // Switches to a tall 900×4200 windowed resolution before the General-tab shot and
                // yields a frame for it to apply. The resolution is not restored afterwards.
                Screen.SetResolution(900, 4200, FullScreenMode.Windowed);
                yield return null;
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_hotkeys_tuning_general_tab.png"));
            }
        }
    }
}
