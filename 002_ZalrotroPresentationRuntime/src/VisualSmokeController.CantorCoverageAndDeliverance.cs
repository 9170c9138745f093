/*
 * Three coroutines script Cantor-class scenarios and save screenshots through
 * CaptureAfterSettling. Each one follows the same pattern: hide the capture covers, hook a small
 * observer object's OnEventsDrained to simulationRunner.EventsDrained for as long as it needs
 * simulation events, drive input or commands, wait in real time or poll with timeouts, then unhook
 * and restore. The first runs offline through skill hotkeys and ClickCommandResolver. The second
 * runs on several networked clients: the client with local id 1 freezes entity 2 and casts
 * deliverance on it, while every client captures. The third times frames around the end of a short
 * freeze and then writes unit boxes.
 */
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
    /// Editor/batch-only visual regression harness. The role-specific smokes
    /// drive the simulation through the same seams real input uses (skill
    /// hotkeys, ClickCommandResolver, held-item switches, freeze commands)
    /// and capture screenshots at fixed moments.
    /// </summary>
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Captures the Cantor class panel, heal and canticle hotkey arming, a held-item swap, and
        /// heal clicks on self and on an enemy, in a fixed order and with fixed real-time gaps.
        /// </summary>
        System.Collections.IEnumerator CaptureCantorCoverage(string outputDirectory)
        {
            // castStarted and rejected are reset before each click cast and read in the logs
            // afterwards; OnEventsDrained is the only thing that fills them.
            var state = new HealCastState();
            // cameraRig is not part of this guard, although it is used right after.
            if (prepPanel == null || skillInput == null || simulationRunner == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCantor requested but prepPanel/skillInput/simulationRunner weren't wired - skipping.");
                yield break;
            }

            HideCaptureCovers();
            cameraRig.ResetToDefault();

            // Cycling stops after 8 attempts even if Cantor was never reached, and the run then
            // continues with whatever class is current.
            for (int attempt = 0; prepPanel.CurrentClassId != "Cantor" && attempt < 8; attempt++)
            {
                prepPanel.DebugCycleClass();
            }

            yield return new WaitForSecondsRealtime(0.5f);
            // The panel is shown only for frame 00 and hidden again so that later frames show the
            // scene.
            if (prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(true);
            }

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_00_staff_rig_bible_label.png"));

            if (prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(false);
            }

            state.localId = simulationRunner.LocalEntityId;
            // If heal has no bound key, frame 01 is skipped without a log; clearing the armed
            // skill keeps it from carrying into the canticle press.
            if (skillInput.TryGetKeyCodeForSkill("heal", out var healKey))
            {
                skillInput.HandleKeyDown(healKey);
                yield return new WaitForSecondsRealtime(0.3f);
                Debug.Log($"VisualSmokeController: -visualSmokeCantor armed '{skillInput.ArmedSkillId}' via the real Heal hotkey {healKey}.");
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_01_heal_hotkey_armed.png"));
                skillInput.ClearArmedSkill();
            }

            // Canticle is pressed while the default item is still held, which is the situation
            // frame 02 is named after; the armed state is not cleared here.
            if (skillInput.TryGetKeyCodeForSkill("canticle", out var canticleKey))
            {
                skillInput.HandleKeyDown(canticleKey);
                yield return new WaitForSecondsRealtime(0.4f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_02_wrong_item_needs_mic.png"));
            }
            else
            {
                Debug.Log($"VisualSmoke: skipped smoke_cantor_02 (canticle is not in the bible row, so it has no key)");
            }

            // Frame 03 is taken 0.15 s after the swap to catch its flash, and frame 04 comes 0.6 s
            // later.
            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(state.localId, "mic"));
            yield return new WaitForSecondsRealtime(0.15f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_03_mic_swap_flash.png"));
            yield return new WaitForSecondsRealtime(0.6f);

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_04_mic_label.png"));

            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(state.localId, "bible"));
            yield return new WaitForSecondsRealtime(1.0f);
            state.castStarted = false;
            state.rejected = null;
            // Subscribing before submitting ensures that events produced by the cast are observed.
            simulationRunner.EventsDrained += state.OnEventsDrained;
            // Without a snapshot of the local entity no command is sent, yet frame 05 is still
            // captured.
            if (simulationRunner.TryGetEntitySnapshot(state.localId, out var self))
            {
                // Resolving at the caster's own cell reproduces a click on its own tile.
                var selfCommand = ClickCommandResolver.ResolveSkillCast(simulationRunner.State, state.localId, "heal", self.CurrentCell, simulationRunner.Skills);
                // The nullable-struct cast yields null, and so an empty target in the log, when
                // the resolver returns some other command type.
                Debug.Log($"VisualSmokeController: -visualSmokeCantor self click resolved to {selfCommand?.GetType().Name} targeting {(selfCommand as CastSkillCommand?)?.TargetId.Value} (own id {state.localId.Value}).");
                if (selfCommand != null)
                {
                    simulationRunner.SubmitCommand(selfCommand);
                }
            }

            yield return new WaitForSecondsRealtime(0.7f);
            Debug.Log($"VisualSmokeController: -visualSmokeCantor self click: cast started={state.castStarted}, rejection={state.rejected}.");
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_05_self_click_cast.png"));

            // Resetting the flags here makes the next log reflect only the enemy-click attempt.
            yield return new WaitForSecondsRealtime(4.0f);
            state.castStarted = false;
            state.rejected = null;
            // Only the first EnemyDummy is used; with none present nothing is submitted and frame
            // 06 is captured anyway.
            foreach (var entity in simulationRunner.State.Entities)
            {
                if (entity.Kind == EntityKind.EnemyDummy)
                {
                    var enemyCommand = ClickCommandResolver.ResolveSkillCast(simulationRunner.State, state.localId, "heal", entity.CurrentCell, simulationRunner.Skills);
                    Debug.Log($"VisualSmokeController: -visualSmokeCantor enemy click resolved to {enemyCommand?.GetType().Name} (never a silent drop).");
                    if (enemyCommand != null)
                    {
                        simulationRunner.SubmitCommand(enemyCommand);
                    }

                    break;
                }
            }

            yield return new WaitForSecondsRealtime(0.5f);
            Debug.Log($"VisualSmokeController: -visualSmokeCantor enemy click: cast started={state.castStarted}, rejection={state.rejected}.");
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_06_enemy_click_rejected.png"));

            simulationRunner.EventsDrained -= state.OnEventsDrained;
            RestoreCaptureCovers();
        }

        /// <summary>
        /// Runs the same script on each networked client and names frames by role, so the runs can
        /// be compared side by side.
        /// </summary>
        System.Collections.IEnumerator CaptureCantorDeliveranceOnlineCoverage(string outputDirectory)
        {
            var state = new StaleSmokeCleanseObserver();
            // Unlike the other two coroutines, this one exits without a warning.
            if (simulationRunner == null)
            {
                yield break;
            }

            HideCaptureCovers();

            float waited = 0f;
            // Waits up to 20 s of unscaled time for a connection; an offline runner skips the
            // loop, and a timeout simply continues.
            while (simulationRunner.IsNetworked && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected) && waited < 20f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            waited = 0f;
            // LocalEntityId is read only after this wait, so it reflects the id this client was
            // actually assigned.
            while (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out _) && waited < 10f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            var localId = simulationRunner.LocalEntityId;
            // The freeze and deliverance target is always entity 2.
            state.allyId = new EntityId(2);

            bool isCaster = localId.Value == 1;
            // Id 1 is the caster, 2 the ally, and anything else an enemy; the tag is lower-cased
            // into file names, for example smoke_cantor_deliverance_online_ally_0_frozen.png.
            string roleTag = isCaster ? "CASTER" : localId.Value == 2 ? "ALLY" : "ENEMY";
            Debug.Log($"VisualSmokeController: -visualSmokeCantorDeliveranceOnline this client is the {roleTag}, localId={localId.Value}.");
            state.frozenSeen = false;
            state.cured = new List<StatusExpiredEvent>();
            simulationRunner.EventsDrained += state.OnEventsDrained;
            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-1000f);

            if (isCaster)
            {
                // The caster counts Player entities once per frame until there are at least three
                // or 40 s have passed, then waits 6 s more before freezing the ally with duration
                // 30.
                float playerWait = 0f;
                while (playerWait < 40f)
                {
                    int players = 0;
                    foreach (var entity in simulationRunner.State.Entities)
                    {
                        if (entity.Kind == EntityKind.Player)
                        {
                            players++;
                        }
                    }

                    if (players >= 3)
                    {
                        break;
                    }

                    yield return null;
                    playerWait += Time.unscaledDeltaTime;
                }

                yield return new WaitForSecondsRealtime(6f);
                simulationRunner.SubmitCommand(new SetFrozenCommand(state.allyId, 30d));
            }

            float statusWait = 0f;
            // Every client, including ones that never submit, waits up to 90 s for the observer to
            // report the freeze.
            while (!state.frozenSeen && statusWait < 90f)
            {
                yield return null;
                statusWait += Time.unscaledDeltaTime;
            }

            yield return new WaitForSecondsRealtime(1.5f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_cantor_deliverance_online_{roleTag.ToLowerInvariant()}_0_frozen.png"));

            // Only the caster casts. If the ally has no snapshot, no cast happens and the wait
            // below runs its full 30 s.
            if (isCaster && simulationRunner.TryGetEntitySnapshot(state.allyId, out var ally))
            {
                var castCommand = ClickCommandResolver.ResolveSkillCast(simulationRunner.State, localId, "deliverance", ally.CurrentCell, simulationRunner.Skills);
                Debug.Log($"VisualSmokeController: -visualSmokeCantorDeliveranceOnline ally click resolved to {castCommand?.GetType().Name} target {(castCommand as CastSkillCommand?)?.TargetId.Value} - submitting.");
                if (castCommand != null)
                {
                    simulationRunner.SubmitCommand(castCommand);
                }
            }

            statusWait = 0f;
            // The wait ends at the first recorded StatusExpiredEvent; the shatter frame is then
            // taken 0.55 s later plus settling time.
            while (state.cured.Count == 0 && statusWait < 30f)
            {
                yield return null;
                statusWait += Time.unscaledDeltaTime;
            }

            yield return new WaitForSecondsRealtime(0.55f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_cantor_deliverance_online_{roleTag.ToLowerInvariant()}_1_shatter.png"));
            yield return new WaitForSecondsRealtime(1f);

            simulationRunner.EventsDrained -= state.OnEventsDrained;
            // Logging happens after unsubscribing, so the list cannot change while it is iterated.
            foreach (var expired in state.cured)
            {
                Debug.Log($"VisualSmokeController: -visualSmokeCantorDeliveranceOnline {roleTag} received StatusExpiredEvent target={expired.TargetId.Value} status={expired.StatusId} reason={expired.Reason}.");
            }

            RestoreCaptureCovers();
        }

        /// <summary>
        /// Offline only: lines up player and ally, freezes the ally for 4, and captures one frame
        /// just before the expected end and two frames after the observed end, recording unit boxes
        /// with each.
        /// </summary>
        System.Collections.IEnumerator CaptureCantorFrozenExpireNoDeliverance(string outputDirectory)
        {
            // The owner and outputDirectory references let state.CaptureFrame take captures and
            // add entries to state.boxes.
            var state = new FrozenExpireState();
            state.owner = this;
            state.outputDirectory = outputDirectory;
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeDeliveranceVfx requested but there is no offline simulation - skipping.");
                yield break;
            }

            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            state.playerId = World.PlayerEntityId;
            state.allyId = new EntityId(2);
            // Enumerable.First throws if no entity has the id; the player is walked 3 cells along
            // +Y.
            var playerCell = System.Linq.Enumerable.First(simulationRunner.Sim.State.Entities, entity => entity.Id == state.playerId).CurrentCell;
            yield return WalkPlayerTo(new Cell(playerCell.X, playerCell.Y + 3), "-visualSmokeDeliveranceVfx");
            var allyCell = System.Linq.Enumerable.First(simulationRunner.Sim.State.Entities, entity => entity.Id == state.allyId).CurrentCell;
            // The ally moves 2 cells along +X; for example, (5,5) goes to (7,5).
            var allyTarget = new Cell(allyCell.X + 2, allyCell.Y);
            simulationRunner.SubmitCommand(new MoveCommand(state.allyId, allyTarget));
            float waited = 0f;
            // Polls for up to 10 s, counted in scaled Time.deltaTime rather than unscaled time.
            while (waited < 10f)
            {
                var ally = System.Linq.Enumerable.First(simulationRunner.Sim.State.Entities, entity => entity.Id == state.allyId);
                if (ally.CurrentCell.Equals(allyTarget))
                {
                    break;
                }

                yield return null;
                waited += Time.deltaTime;
            }

            yield return new WaitForSecondsRealtime(0.4f);
            var previousTarget = cameraRig.target;
            // A temporary focus object centred on X+1, between the ally's start and target cells,
            // becomes the camera target; the previous target is restored and the object destroyed
            // at the end.
            var focus = new GameObject("VisualSmoke_Focus_FrozenExpire");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(allyCell.X + 1, allyCell.Y), 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            // -1 means the freeze has not ended yet; only a non-negative value set through
            // OnEventsDrained counts as the end time.
            state.endedAt = -1f;
            simulationRunner.EventsDrained += state.OnEventsDrained;
            state.boxes = new List<KeyValuePair<string, int[]>>();
            // frozenAt uses scaled Time.time. The first frame is taken 3.7 s later, with frozenAt
            // + 4 passed as its reference, which is the expected end of the 4-long freeze.
            float frozenAt = Time.time;
            simulationRunner.SubmitCommand(new SetFrozenCommand(state.allyId, 4d));
            while (Time.time - frozenAt < 3.7f)
            {
                yield return null;
            }

            yield return state.CaptureFrame("frozen-before", frozenAt + 4f);
            waited = 0f;
            // Allows up to 3 s more for the end to be observed.
            while (state.endedAt < 0f && waited < 3f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            if (state.endedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeDeliveranceVfx the freeze never ran out.");
            }
            else
            {
                // Both post-break frames take endedAt as their reference and are taken 0.05 s and
                // 0.3 s after it.
                while (Time.time - state.endedAt < 0.05f)
                {
                    yield return null;
                }

                yield return state.CaptureFrame("frozen-break-0.05", state.endedAt);

                while (Time.time - state.endedAt < 0.3f)
                {
                    yield return null;
                }

                yield return state.CaptureFrame("frozen-break-0.3", state.endedAt);
            }

            simulationRunner.EventsDrained -= state.OnEventsDrained;
            // Writes whatever boxes the captured frames collected, including the before-frame
            // alone if the freeze never ended.
            WriteUnitBoxes(state.outputDirectory, state.boxes, "unit-bbox.json");
            yield return new WaitForSecondsRealtime(0.5f);
            cameraRig.target = previousTarget;
            Object.Destroy(focus);
        }
    }
}
