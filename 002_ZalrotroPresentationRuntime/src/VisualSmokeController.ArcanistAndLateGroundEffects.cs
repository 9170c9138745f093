/*
 * Runs scripted screenshot sessions for the Arcanist class and for a two-client ground-effect
 * scenario where one client joins late. Each session hides the tuning panel, its grid overlay and
 * in most cases the class picker. It then drives the player through SkillInputController key
 * presses or SimulationRunner commands, waits on real time or on polled entity snapshots, writes
 * PNGs into the given directory, and shows the hidden UI again. The offline sessions first cycle
 * the class picker to Arcanist, and the networked ones first wait up to 10s for a connection. A
 * missed timeout only logs a warning and the capture goes ahead; missing wiring or a missing
 * player snapshot ends a session early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Cycles the offline scene's own class picker to the Arcanist via
        /// PrepPanelController.DebugCycleClass() (at most 8 times), settles,
        /// then captures:
        ///   smoke_arcanist_00_staff_rig.png    — the settled Arcanist rig.
        ///   smoke_arcanist_01_barrier_armed.png — Barrier armed via
        ///     SkillInputController.HandleKeyDown with its design/keymap.json binding.
        ///   smoke_arcanist_02_truesight_fired.png — Truesight pressed through
        ///     its own design/keymap.json binding.
        ///
        /// The tuning panel and its grid overlay are hidden for the captures
        /// and shown again afterwards.
        /// </summary>
        private IEnumerator CaptureArcanistCoverage(string outputDirectory)
        {
            // Only these two references are checked here; cameraRig is used below without a null
            // check.
            if (prepPanel == null || skillInput == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanist requested but prepPanel/skillInput wasn't wired — skipping.");
                yield break;
            }

            // Hide the tuning panel and its grid overlay so they don't cover
            // the captures.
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

            cameraRig.ResetToDefault();

            // DebugCycleClass is called at most 8 times. It is called zero times if the picker
            // already reports Arcanist, and the loop stops as soon as CurrentClassId reads
            // Arcanist. If 8 calls are not enough, the session still captures whichever class is
            // showing.
            const int maxCyclesLookingForArcanist = 8;
            int cycles = 0;
            while (prepPanel.CurrentClassId != "Arcanist" && cycles < maxCyclesLookingForArcanist)
            {
                prepPanel.DebugCycleClass();
                cycles++;
            }
            if (prepPanel.CurrentClassId != "Arcanist")
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeArcanist never reached Arcanist within {maxCyclesLookingForArcanist} cycles (ended on {prepPanel.CurrentClassId}) — capturing whatever is on screen anyway.");
            }

            // Let the class switch settle before the first capture.
            yield return new WaitForSecondsRealtime(0.3f);

            // Yielding the nested IEnumerator makes Unity run CaptureAfterSettling to completion
            // before this coroutine continues, so the rig screenshot is taken before Barrier is
            // pressed.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_arcanist_00_staff_rig.png"));

            // The key is looked up from the skill's binding and passed to HandleKeyDown, so arming
            // follows the same path as a real key press. With no binding, only this screenshot is
            // skipped.
            if (skillInput.TryGetKeyCodeForSkill("barrier", out KeyCode barrierKey))
            {
                skillInput.HandleKeyDown(barrierKey);
                // Two frames for the armed state to reach the screen.
                yield return null;
                yield return null;
                // ArmedSkillId is read after the two frames, so the log shows what actually armed
                // rather than what was requested.
                Debug.Log($"VisualSmokeController: armed '{skillInput.ArmedSkillId}' via HandleKeyDown('{barrierKey}') — design/keymap.json's own real Barrier binding, resolved through the Arcanist's own kit.");
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "smoke_arcanist_01_barrier_armed.png"));
                // The half-second wait gives the screenshot time to be written before
                // ClearArmedSkill changes the on-screen state.
                yield return new WaitForSecondsRealtime(0.5f);
                skillInput.ClearArmedSkill();
            }
            else
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanist requested but design/keymap.json has no binding for \"barrier\" — skipping that half.");
            }

            // Truesight is pressed through its own key binding as well.
            if (skillInput.TryGetKeyCodeForSkill("truesight", out KeyCode truesightKey))
            {
                skillInput.HandleKeyDown(truesightKey);
                // Truesight gets half a second to show its effect before the capture, and nothing
                // is cleared afterwards.
                yield return new WaitForSecondsRealtime(0.5f);
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "smoke_arcanist_02_truesight_fired.png"));
                yield return new WaitForSecondsRealtime(0.5f);
            }
            else
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanist requested but design/keymap.json has no binding for \"truesight\" — skipping that half.");
            }

            // Show the tuning panel and its grid overlay again.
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
        }

        /// <summary>
        /// Offline walking-cast capture: cycles to the Arcanist, moves the local
        /// player to a fixed interior cell, casts Barrier on the cell it ended
        /// on, then orders a walk 3 cells along the same row and waits (up to
        /// 3s) for a snapshot that reports IsCasting && IsMoving with
        /// CastProgress >= 0.25 before capturing
        /// smoke_arcanist_walking_cast_00_walk_with_castbar.png.
        /// </summary>
        private IEnumerator CaptureArcanistWalkingCastCoverage(string outputDirectory)
        {
            // Only these two references are checked; cameraRig and tuningPanel are used below as
            // in the offline Arcanist capture.
            if (prepPanel == null || simulationRunner == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistWalkingCast requested but prepPanel/simulationRunner wasn't wired — skipping.");
                yield break;
            }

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

            // Hide the class picker too, so its status text can't cover the
            // cast bar in the capture.
            if (prepPanel.PanelRoot != null)
            {
                // The class picker is reactivated at the end, together with the tuning panel and
                // overlay.
                prepPanel.PanelRoot.SetActive(false);
            }

            cameraRig.ResetToDefault();

            const int maxCyclesLookingForArcanist = 8;
            int cycles = 0;
            while (prepPanel.CurrentClassId != "Arcanist" && cycles < maxCyclesLookingForArcanist)
            {
                prepPanel.DebugCycleClass();
                cycles++;
            }
            if (prepPanel.CurrentClassId != "Arcanist")
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeArcanistWalkingCast never reached Arcanist within {maxCyclesLookingForArcanist} cycles (ended on {prepPanel.CurrentClassId}) — capturing whatever is on screen anyway.");
            }

            yield return new WaitForSecondsRealtime(0.3f);

            // The offline path uses World.PlayerEntityId as the local player's id, while the
            // networked sessions below use simulationRunner.LocalEntityId.
            EntityId localId = World.PlayerEntityId;
            if (!simulationRunner.TryGetEntitySnapshot(localId, out EntitySnapshot _))
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistWalkingCast requested but the local player's own snapshot never arrived — skipping.");
                yield break;
            }

            // Poll until the player has reached the target cell and stopped.
            var safeInteriorCell = new Cell(15, 20);
            // The player is moved to a fixed cell, then polled once per frame for up to 6 seconds
            // of unscaled time.
            simulationRunner.SubmitCommand(new MoveCommand(localId, safeInteriorCell));
            const float repositionTimeoutSeconds = 6f;
            float repositionWaited = 0f;
            EntitySnapshot repositionedSnapshot = default;
            // The loop exits early only when a snapshot exists, reports the target cell and has
            // IsMoving false. Otherwise it runs until the timeout.
            while (repositionWaited < repositionTimeoutSeconds)
            {
                yield return null;
                repositionWaited += Time.unscaledDeltaTime;
                if (simulationRunner.TryGetEntitySnapshot(localId, out repositionedSnapshot)
                    && repositionedSnapshot.CurrentCell.Equals(safeInteriorCell)
                    && !repositionedSnapshot.IsMoving)
                {
                    break;
                }
            }

            // The snapshot is read again instead of reusing repositionedSnapshot, which still
            // holds default if the last poll failed.
            if (!simulationRunner.TryGetEntitySnapshot(localId, out EntitySnapshot beforeCastSnapshot))
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistWalkingCast requested but the local player's own snapshot vanished after repositioning — skipping.");
                yield break;
            }
            // Missing the target cell only logs a warning. The later steps use whatever cell the
            // player ended on.
            if (!beforeCastSnapshot.CurrentCell.Equals(safeInteriorCell))
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeArcanistWalkingCast never reached the safe interior Cell {safeInteriorCell} within {repositionTimeoutSeconds}s (ended at {beforeCastSnapshot.CurrentCell}) — capturing whatever is on screen anyway.");
            }

            // 3 cells along the row the player actually ended on.
            var walkTargetCell = new Cell(beforeCastSnapshot.CurrentCell.X + 3, beforeCastSnapshot.CurrentCell.Y);

            // Barrier is cast at the cell the player actually stands on, and the walk target is
            // three columns further along that row. For example, ending at (15,20) casts at
            // (15,20) and later walks to (18,20).
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(localId, "barrier", beforeCastSnapshot.CurrentCell));

            // Wait for the cast to actually start before issuing the move.
            const float castStartTimeoutSeconds = 3f;
            float castStartWaited = 0f;
            bool startedCasting = false;
            // This polls up to 3 seconds for IsCasting. The move is held back until the cast has
            // begun, so the walk order reaches the simulation while the cast is in progress.
            while (castStartWaited < castStartTimeoutSeconds)
            {
                yield return null;
                castStartWaited += Time.unscaledDeltaTime;
                if (simulationRunner.TryGetEntitySnapshot(localId, out EntitySnapshot castStartCheck) && castStartCheck.IsCasting)
                {
                    startedCasting = true;
                    break;
                }
            }
            if (!startedCasting)
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeArcanistWalkingCast — the Barrier cast never actually started within {castStartTimeoutSeconds}s — capturing whatever is on screen anyway.");
            }

            // This move is submitted whether or not the cast was seen to start.
            simulationRunner.SubmitCommand(new MoveCommand(localId, walkTargetCell));

            const float waitTimeoutSeconds = 3f;
            float waited = 0f;
            bool sawBothCastingAndMoving = false;
            EntitySnapshot lastObserved = default;
            // All three conditions must hold in the same snapshot. lastObserved keeps the most
            // recent TryGetEntitySnapshot output, which is default if that call failed.
            while (waited < waitTimeoutSeconds)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
                if (simulationRunner.TryGetEntitySnapshot(localId, out lastObserved)
                    && lastObserved.IsCasting
                    && lastObserved.IsMoving
                    && lastObserved.CastProgress >= 0.25f)
                {
                    sawBothCastingAndMoving = true;
                    break;
                }
            }

            // The observed state is logged whether or not the condition was met, so a warning
            // below can be checked against real values.
            Debug.Log($"VisualSmokeController: -visualSmokeArcanistWalkingCast mid-capture — sawBothCastingAndMoving={sawBothCastingAndMoving} IsCasting={lastObserved.IsCasting} IsMoving={lastObserved.IsMoving} CastProgress={lastObserved.CastProgress} CastingSkillId={lastObserved.CastingSkillId} CurrentCell={lastObserved.CurrentCell}.");
            if (!sawBothCastingAndMoving)
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeArcanistWalkingCast never observed IsCasting&&IsMoving with CastProgress>={0.25f} together within {waitTimeoutSeconds}s — capturing whatever is on screen anyway; check the log line above for the real snapshot state.");
            }

            // Screenshot 00: the walk with the cast bar still visible.
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "smoke_arcanist_walking_cast_00_walk_with_castbar.png"));
            // The wait comes before the panels are reactivated, so the UI is not shown again until
            // the capture has had time to complete.
            yield return new WaitForSecondsRealtime(0.5f);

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

        /// <summary>
        /// Caster-side Mudsnare fixture for the late-join capture:
        /// waits for the connection, walks to LateGroundEffectsMudsnareCell,
        /// casts Mudsnare there, then recasts it six more times, 18s apart.
        /// </summary>
        private IEnumerator CaptureLateGroundEffectsMudsnareCasterOnlineCoverage(string outputDirectory)
        {
            // prepPanel is optional in the networked sessions and is null-checked wherever it is
            // used.
            if (simulationRunner == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistLateGroundEffectsMudsnareCaster requested but simulationRunner wasn't wired — skipping.");
                yield break;
            }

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
            if (prepPanel != null && prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(false);
            }

            const float connectTimeoutSeconds = 10f;
            // When the runner is not networked, the loop ends at once. Otherwise it yields one
            // frame at a time until the network reports connected or 10 seconds of accumulated
            // Time.deltaTime have passed. Time.deltaTime is scaled time, unlike the unscaled waits
            // used elsewhere.
            for (float connectWaited = 0f; simulationRunner.IsNetworked
                && !(simulationRunner.Network != null && simulationRunner.Network.IsConnected)
                && connectWaited < connectTimeoutSeconds;
                connectWaited += Time.deltaTime)
            {
                yield return null;
            }
            // The same condition is checked again to tell a timeout apart from a successful
            // connection. Both outcomes continue.
            if (simulationRunner.IsNetworked && !(simulationRunner.Network != null && simulationRunner.Network.IsConnected))
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistLateGroundEffectsMudsnareCaster requested but the connection never came up within the timeout — proceeding anyway.");
            }

            Debug.Log($"VisualSmokeController: ticket 13 Mudsnare caster walking to {LateGroundEffectsMudsnareCell}.");
            // The session does not poll for arrival. It allows a fixed 14 seconds of real time for
            // the walk before the first cast.
            simulationRunner.SubmitCommand(new MoveCommand(simulationRunner.LocalEntityId, LateGroundEffectsMudsnareCell));
            yield return new WaitForSecondsRealtime(14f);

            // The local function reads LocalEntityId on every call. repIdx only labels the log
            // line.
            void castMudsnare(int repIdx)
            {
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(simulationRunner.LocalEntityId, "mudsnare", LateGroundEffectsMudsnareCell));
                Debug.Log($"VisualSmokeController: ticket 13 Mudsnare caster rep {repIdx} issued at frame {Time.frameCount}.");
            }

            // Timeline measured from the move order: cast 1 at about 14s, then a 6s pause, then
            // casts 2 to 7 at about 38, 56, 74, 92, 110 and 128s. That makes seven Mudsnare casts
            // in total.
            castMudsnare(1);
            yield return new WaitForSecondsRealtime(6f);

            // Each repetition waits its interval before casting, so the loop ends right after the
            // last cast without a trailing wait.
            const int castMudsnareRepetitionCount = 6;
            const float castMudsnareRepetitionIntervalSeconds = 18f; // "a second time", "a third time", ... evenly spaced 18s apart.
            for (int i = 0; i < castMudsnareRepetitionCount; i++)
            {
                yield return new WaitForSecondsRealtime(castMudsnareRepetitionIntervalSeconds);
                castMudsnare(i + 2);
            }
        }

        /// <summary>
        /// Late-join viewer: waits for the connection, walks to a
        /// cell near the caster's Barrier/Mudsnare fixtures, waits for them to
        /// arrive, logs the ground-effect ids
        /// GenericGroundEffectVisualsController.DebugActiveGroundEffectIds
        /// reports with their footprint/erased/rendered cell counts, then
        /// captures ticket13_lateviewer_online.png focused on the Mudsnare cell.
        /// </summary>
        private IEnumerator CaptureLateGroundEffectsLateViewerOnlineCoverage(string outputDirectory)
        {
            // Same wiring check as the caster session; cameraRig is used later without a null
            // check.
            if (simulationRunner == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistLateGroundEffectsLateViewer requested but simulationRunner wasn't wired — skipping.");
                yield break;
            }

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
            if (prepPanel != null && prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(false);
            }

            const float connectTimeoutSeconds = 10f;
            // This is the same connection wait as the caster session: it is skipped when not
            // networked and gives up after 10 seconds of scaled frame time.
            for (float connectWaited = 0f; simulationRunner.IsNetworked
                && !(simulationRunner.Network != null && simulationRunner.Network.IsConnected)
                && connectWaited < connectTimeoutSeconds;
                connectWaited += Time.deltaTime)
            {
                yield return null;
            }
            if (simulationRunner.IsNetworked && !(simulationRunner.Network != null && simulationRunner.Network.IsConnected))
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistLateGroundEffectsLateViewer requested but the connection never came up within the timeout — proceeding anyway.");
            }

            // Walk to a cell between the Barrier and Mudsnare fixtures, then
            // wait for the caster's fixtures to be alive before reading the
            // diagnostics.
            var lateViewerPosition = new Cell((LateGroundEffectsBarrierCell.X + LateGroundEffectsMudsnareCell.X) / 2, LateGroundEffectsBarrierCell.Y + 3);
            // The viewer's X is the integer midpoint of the Barrier and Mudsnare X values, and its
            // Y is three rows past the Barrier. For example, X values 10 and 21 give 15.
            Debug.Log($"VisualSmokeController: ticket 13 late viewer walking to {lateViewerPosition}, well within AoI of the caster's own Barrier {LateGroundEffectsBarrierCell}, Null Ground {LateGroundEffectsNullGroundCell} and Mudsnare {LateGroundEffectsMudsnareCell}.");
            simulationRunner.SubmitCommand(new MoveCommand(simulationRunner.LocalEntityId, lateViewerPosition));
            // 24 seconds of real time are allowed for the walk and for the caster's effects to
            // appear, with no polling.
            yield return new WaitForSecondsRealtime(24f);

            // Let the first snapshot batch land before reading the diagnostics
            // accessors.
            yield return new WaitForSecondsRealtime(1f);

            // FindAnyObjectByType returns one matching controller or null. With none in the scene,
            // the diagnostics are skipped but the screenshot is still taken.
            var groundEffectVisualsController = FindAnyObjectByType<GenericGroundEffectVisualsController>();
            if (groundEffectVisualsController == null)
            {
                Debug.LogWarning("VisualSmokeController: ticket 13 late viewer found no GenericGroundEffectVisualsController in the scene — cannot log per-fixture diagnostics.");
            }
            else
            {
                // Each tracked ground-effect id is logged with its full footprint size, its erased
                // cell count, and the size of what GroundEffectClipping.Erase returns for those
                // two sets.
                var liveIds = groundEffectVisualsController.DebugActiveGroundEffectIds;
                Debug.Log($"VisualSmokeController: ticket 13 late viewer's own GenericGroundEffectVisualsController now tracks {liveIds.Count} fixture(s): [{string.Join(", ", liveIds)}].");
                foreach (var entityId in liveIds)
                {
                    var footprint = groundEffectVisualsController.DebugGetFullFootprint(entityId);
                    var erased = groundEffectVisualsController.DebugGetErasedCells(entityId);
                    var rendered = GroundEffectClipping.Erase(footprint, erased);
                    Debug.Log($"VisualSmokeController: ticket 13 late viewer fixture id={entityId} footprint={footprint.Count} erased={erased.Count} rendered={rendered.Count}.");
                }
            }

            var focusCell = LateGroundEffectsMudsnareCell;
            // The camera's current target is saved and replaced by a temporary object placed at
            // the Mudsnare cell's world centre at height 0.
            var originalTarget = cameraRig.target;
            var focusGo = new GameObject("VisualSmoke_Focus_Ticket13LateViewer");
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(focusCell, 0f);
            cameraRig.target = focusGo.transform;
            // ResetToDefault runs after the target is swapped, so the rig resets around the
            // Mudsnare cell, and the zoom change is applied on top of that reset.
            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-1000f);

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "ticket13_lateviewer_online.png"));

            // The original target is restored and the temporary focus object destroyed only after
            // the nested capture coroutine has finished.
            cameraRig.target = originalTarget;
            Destroy(focusGo);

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
            if (prepPanel != null && prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(true);
            }
        }

        /// <summary>
        /// The walking-cast capture modes pick their ground skill from the
        /// committed class definitions instead of hardcoding one: the first
        /// targeted skill with a cast time, from the walking-cast class that
        /// owns the given held item.
        /// </summary>
        public static string WalkingCastGroundSkillIdOfOwnClass(
            IReadOnlyDictionary<string, ClassDefinition> classes,
            IReadOnlyDictionary<string, SkillDefinition> skills,
            string currentHeldItemId)
        {
            // Null dictionaries or an empty held-item id give null without scanning anything.
            if (classes == null || skills == null || string.IsNullOrEmpty(currentHeldItemId))
            {
                return null;
            }
            // Classes are visited in the dictionary's enumeration order. Only classes with
            // WalkingCast set are considered.
            foreach (var clazz in classes.Values)
            {
                if (!clazz.WalkingCast)
                {
                    continue;
                }
                // Every held item is compared without breaking early; ownsIt becomes true if any
                // id matches currentHeldItemId.
                var ownsIt = false;
                foreach (var heldItem in clazz.HeldItems)
                {
                    ownsIt |= heldItem.Id == currentHeldItemId;
                }
                if (!ownsIt)
                {
                    continue;
                }
                // Skills are tried in the class's SkillIds order, and ids missing from the skills
                // dictionary are skipped. For example, with skills a (Unit, 0 ms) and b (Unit,
                // 1200 ms), a fails the cast-time check and b is returned.
                foreach (var skillId in clazz.SkillIds)
                {
                    if (!skills.TryGetValue(skillId, out var skill))
                    {
                        continue;
                    }
                    if (skill.TargetingType == SkillTargetingType.Unit
                        && skill.BaseCastTimeMs > 0)
                    {
                        return skillId;
                    }
                }
                // The first walking-cast class that owns the item decides the result. If it has no
                // qualifying skill, null is returned without checking any later class.
                return null; // Walking cast class HAS a held item, but no targeted hard-cast skill: nothing to capture.
            }
            return null; // No walking cast class this held item belongs to: nothing to capture.
        }

        /// <summary>
        /// Hides the same UI that the inline blocks above hide: the tuning panel root, its grid
        /// overlay and the class picker root. Every reference is null-checked, so it can run with
        /// any of them unwired.
        /// </summary>
        private void HideCaptureCovers()
        {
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
            if (prepPanel != null && prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Reactivates the same three objects that HideCaptureCovers deactivates, with the same
        /// null checks.
        /// </summary>
        private void RestoreCaptureCovers()
        {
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
            if (prepPanel != null && prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(true);
            }
        }
    }
}
