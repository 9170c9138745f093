/*
 * Drives the running simulation through scripted skill casts and saves screenshots of how the
 * Freeze status looks. Each coroutine attaches a local handler to the runner's EventsDrained that
 * latches the first freeze applied to a non-player entity and that entity's matching expiry. It
 * then submits tuning and cast commands and polls those captured locals frame by frame, each wait
 * with a time limit, before calling CaptureAfterSettling. CaptureFreezeCoverage records a fresh
 * freeze, a half-melted freeze from two camera yaws, a shatter by a second skill and a
 * natural-expiry fade. CaptureFreezeReleaseCoverage freezes a walking dummy and checks that it
 * stands still once the freeze ends. Every early exit taken after a handler is attached detaches
 * it again.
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
        /// Runs the freeze captures in a fixed order: just frozen, half-melted at two yaws,
        /// shatter, natural expiry. The suffix is inserted before ".png" in every file name. The
        /// method returns with only a warning when the arena is missing or has no dummy spawn
        /// cells.
        /// </summary>
        private IEnumerator CaptureFreezeCoverage(
            string outputDirectory,
            string suffix)
        
        {
            // The || short-circuits, so DummySpawnCells is read only when Arena is not null.
            if (this.simulationRunner.Arena == null || this.
                simulationRunner.Arena.DummySpawnCells.Count == 0)
            {UnityEngine.Debug.LogWarning(
                    "VisualSmokeController: -visualSmokeFreeze requested but the arena " +
                    "has no dummySpawnCells — skipping.");
                
                yield break;
            }
            
            // Starts from the default camera so the first captures use the default yaw.
            this.cameraRig.ResetToDefault();
            
            // Only the first dummy spawn cell is used, and it is the ice field target in both cast
            // phases.
            Cell dummySpawn = this.simulationRunner.Arena.DummySpawnCells[0];
            
            // These locals are captured by OnEvents. The handler writes them when events drain,
            // and the coroutine reads them after each yield.
            EntityId? frozenId = null;
            
            double totalDurationSeconds = 0.0;
            
            StatusExpireReason? endReason = null;
            
            // Latches the first freeze applied to any non-player entity. The !frozenId.HasValue
            // guard makes later applications, including reapplications, leave the latched id and
            // duration alone. An expiry in the same batch after the application is still caught,
            // because frozenId is set before later events are examined.
            void OnEvents(IReadOnlyList<ISimEvent> events)
            
            {foreach (ISimEvent e in events)
                {switch (e)
                    {case StatusAppliedEvent applied
                            when applied.StatusId == "freeze" &&
                            applied.TargetId != World.PlayerEntityId &&
                            !frozenId.HasValue:
                            frozenId = applied.TargetId;
                            
                            // Kept so the half-melt wait below can scale with the duration the
                            // simulation actually applied.
                            totalDurationSeconds = applied.DurationSeconds;
                            
                            break;
                        // Records the reason only for the latched entity and the freeze status. If
                        // several matching expiries arrive, the last one wins.
                        case StatusExpiredEvent expired
                            when frozenId.HasValue &&
                            expired.TargetId == frozenId.Value &&
                            expired.StatusId == "freeze":
                            endReason = expired.Reason;
                            
                            break;
                    }
                }
            }
            
            // Attached before any command is submitted, so the handler is already in place when
            // the resulting events drain.
            this.simulationRunner.EventsDrained += OnEvents;
            // The ice field lasts 1 s so it does not reapply Freeze after Frost Bolt shatters it.
            // The 20 s freeze keeps the dummy frozen for the half-melt captures unless a hit
            // breaks it.
            this.simulationRunner.SubmitCommand(
                new SetTuningValueCommand(
                    TuningParameter.SkillDurationMs,
                    1000.0,
                    "iceField"));
            
            this.simulationRunner.SubmitCommand(
                new SetTuningValueCommand(
                    TuningParameter.SkillFreezeDurationBaseMs,
                    20000.0,
                    "iceField"));
            
            // Submitted after the two tuning commands, so they are queued ahead of this cast at
            // the dummy spawn cell.
            this.simulationRunner.SubmitCommand(
                new CastSkillAtCellCommand(
                    World.PlayerEntityId,
                    "iceField",
                    dummySpawn));
            
            // This timer adds Time.deltaTime, which is scaled game time, unlike the realtime waits
            // used later.
            float settleWaitedSeconds = 0f;
            
            // Yields one frame per pass and stops once the handler sets frozenId or after about 10
            // s of game time.
            while (!frozenId.HasValue &&
                settleWaitedSeconds < 10f)
            {yield return null;
                
                settleWaitedSeconds += Time.deltaTime;
            }
            
            if (!frozenId.HasValue)
            {UnityEngine.Debug.LogWarning(
                    "VisualSmokeController: -visualSmokeFreeze requested but no " +
                    "StatusAppliedEvent(freeze) landed within the timeout — skipping the " +
                    "rest of this capture.");
                
                // Detaches here because the coroutine ends, and the handler would otherwise keep
                // running on every later drain.
                this.simulationRunner.EventsDrained -= OnEvents;
                
                yield break;
            }
            
            // frozenId.Value is the EntityId, and its own Value is the raw id that is printed.
            Debug.Log(
                string.Format(
                    "VisualSmokeController: entity {0} just froze (duration {1:0.00}s) — " +
                    "capturing.",
                    frozenId.Value.Value,
                    totalDurationSeconds));
            
            // ── Capture 0/1: just frozen, then the half-melted freeze at the default yaw and a dragged one. ─
            yield return CaptureAfterSettling(
                Path.Combine(
                    outputDirectory,
                    string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "smoke_freeze_00_justfrozen{0}.png",
                        suffix)));
            
            // Realtime wait, unaffected by Time.timeScale, for half the applied duration. With the
            // 20 s tuning this is 10 s, unless the simulation reports a different duration.
            yield return new WaitForSecondsRealtime(
                    (float)totalDurationSeconds * 0.5f);
            
            // Taken after the half-duration wait, at the default yaw restored at the start.
            yield return CaptureAfterSettling(
                Path.Combine(
                    outputDirectory,
                    string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "smoke_freeze_01_halfmelted_defaultyaw{0}.png",
                        suffix)));
            
            // Applies a drag of 360 to the camera rig, so the next capture shows the same
            // half-melted freeze from a different yaw, as its file name says.
            this.cameraRig.ApplyDrag(
                360f);
            
            yield return CaptureAfterSettling(
                Path.Combine(
                    outputDirectory,
                    string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "smoke_freeze_01_halfmelted_otheryaw{0}.png",
                        suffix)));
            
            // Back to the default view so the shatter capture matches the just-frozen framing.
            this.cameraRig.ResetToDefault();
            
            // ── Capture 2: the SHATTER — Frost Bolt cast at the frozen entity. ─
            this.simulationRunner.SubmitCommand(
                new CastSkillCommand(
                    World.PlayerEntityId,
                    "frostlock",
                    frozenId.Value));
            
            // The timer is reused. This time it waits up to 15 s of game time for any expiry
            // reason to be recorded for the frozen entity.
            settleWaitedSeconds = 0f;
            
            while (!endReason.HasValue &&
                settleWaitedSeconds < 15f)
            {yield return null;
                
                settleWaitedSeconds += Time.deltaTime;
            }
            
            // Unsubscribe before the second phase installs OnRefreezeEvents; otherwise OnEvents would
            // still react to the refreeze's expiry on the same entity.
            this.simulationRunner.EventsDrained -= OnEvents;
            
            // A null reason (timeout) and any reason other than BrokenByHit both take the warning
            // branch. A null reason formats as empty text, and the capture still goes ahead.
            if (endReason != StatusExpireReason.BrokenByHit)
            {UnityEngine.Debug.LogWarning(
                    string.Format(
                        "VisualSmokeController: -visualSmokeFreeze requested but Frost " +
                        "Bolt never broke Freeze within the timeout (end reason: {0}) — " +
                        "capturing whatever is on screen anyway.",
                        endReason));
            
            }
            else
            {Debug.Log(
                    "VisualSmokeController: Frost Bolt broke Freeze " +
                    "(BrokenByHit) — capturing the shatter.");
            
            }
            
            // Taken whether or not the shatter was confirmed, so the file always exists after this
            // phase.
            yield return CaptureAfterSettling(
                Path.Combine(
                    outputDirectory,
                    string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "smoke_freeze_02_shatter{0}.png",
                        suffix)));
            
            // Sets the ice field duration to 999000 ms. This value is replaced by the 1000 ms
            // submitted again just before the re-cast below.
            this.simulationRunner.SubmitCommand(
                new SetTuningValueCommand(
                    TuningParameter.SkillDurationMs,
                    999000.0,
                    "iceField"));
            
            // A one-second realtime pause between the shatter capture and the natural-expiry
            // setup.
            yield return new WaitForSecondsRealtime(1f);
            
            // ── Capture 3: the NATURAL EXPIRY fade (DurationElapsed) — a fresh Freeze cast
            // first, then a wait for the real StatusExpiredEvent(DurationElapsed).
            EntityId? refrozenId = null;
            
            double refreezeDurationSeconds = 0.0;
            
            StatusExpireReason? refreezeEndReason = null;
            
            // Same latching rules as OnEvents, writing to the refreeze locals instead, so only the
            // first non-player freeze of this cast counts.
            void OnRefreezeEvents(IReadOnlyList<ISimEvent> events)
            {foreach (ISimEvent e in events)
                {switch (e)
                    {case StatusAppliedEvent applied
                            when applied.StatusId == "freeze" &&
                            applied.TargetId != World.PlayerEntityId &&
                            !refrozenId.HasValue:
                            refrozenId = applied.TargetId;
                            
                            refreezeDurationSeconds =
                                applied.DurationSeconds;
                            
                            break;
                        // Records the expiry reason for the re-frozen entity only. A later
                        // matching expiry overwrites an earlier one.
                        case StatusExpiredEvent expired
                            when refrozenId.HasValue &&
                            expired.TargetId == refrozenId.Value &&
                            expired.StatusId == "freeze":
                            refreezeEndReason = expired.Reason;
                            
                            break;
                    }
                }
            }
            
            // Lengthen the fade-out to 5 s (so "mid-fade" and "fully gone" are
            // distinguishable in the capture window) — restored afterwards.
            FrozenStatusController frozenStatusController =
                FindFirstObjectByType<FrozenStatusController>();
            
            // The fallback of 0 is never written back, because both restore sites also check for a
            // null controller.
            float originalFreezeFadeOutSeconds = 0f;
            
            // When no FrozenStatusController exists in the scene, the fade length is neither
            // changed nor restored.
            if (frozenStatusController != null)
            {originalFreezeFadeOutSeconds =
                    frozenStatusController.fadeOutSeconds;
            
                frozenStatusController.fadeOutSeconds = 5f;
            
            }
            
            this.simulationRunner.EventsDrained += OnRefreezeEvents;
            
            // The base freeze duration goes from 20000 ms to 0 ms for this cast. Whatever duration
            // the simulation reports is then logged from refreezeDurationSeconds.
            this.simulationRunner.SubmitCommand(
                new SetTuningValueCommand(
                    TuningParameter.SkillFreezeDurationBaseMs,
                    0.0,
                    "iceField"));
            
            // Replaces the 999000 ms value submitted after the shatter.
            this.simulationRunner.SubmitCommand(
                new SetTuningValueCommand(
                    TuningParameter.SkillDurationMs,
                    1000.0,
                    "iceField"));
            
            this.simulationRunner.SubmitCommand(
                new CastSkillAtCellCommand(
                    World.PlayerEntityId,
                    "iceField",
                    dummySpawn));
            
            // Waits up to 10 s of game time for the re-cast to freeze something.
            settleWaitedSeconds = 0f;
            
            while (!refrozenId.HasValue &&
                settleWaitedSeconds < 10f)
            {yield return null;
                
                settleWaitedSeconds += Time.deltaTime;
            }
            
            // On timeout, the handler is detached and the fade length restored before leaving, so
            // nothing from this phase outlives the coroutine.
            if (!refrozenId.HasValue)
            {UnityEngine.Debug.LogWarning(
                    "VisualSmokeController: -visualSmokeFreeze requested but the re-cast for the natural-expiry capture never landed a "
                    +
                    "StatusAppliedEvent(freeze) within the timeout — skipping it.");
            
                this.simulationRunner.EventsDrained -= OnRefreezeEvents;
            
                if (frozenStatusController != null)
                {frozenStatusController.fadeOutSeconds =
                        originalFreezeFadeOutSeconds;
            
                }
            
                yield break;
            }
            
            // A second 10 s game-time window for the natural expiry, counted from when the freeze
            // landed.
            settleWaitedSeconds = 0f;
            
            while (!refreezeEndReason.HasValue &&
                settleWaitedSeconds < 10f)
            {yield return null;
                
                settleWaitedSeconds += Time.deltaTime;
            }
            
            // Detached before the capture, so events drained during the capture's wait change
            // nothing.
            this.simulationRunner.EventsDrained -= OnRefreezeEvents;
            
            // A null reason (timeout) and BrokenByHit both warn, but the fade capture is still
            // taken.
            if (refreezeEndReason !=
                    StatusExpireReason.DurationElapsed)
            {UnityEngine.Debug.LogWarning(
                    string.Format(
                        "VisualSmokeController: -visualSmokeFreeze requested but the Freeze " +
                        "never naturally expired within the timeout (end reason: {0}) — " +
                        "capturing whatever is on screen anyway.",
                        refreezeEndReason));
            
            }
            else
            {Debug.Log(
                    string.Format(
                        "VisualSmokeController: Freeze (duration {0:0.00}s) naturally " +
                        "expired (DurationElapsed) — capturing mid-fade.",
                        refreezeDurationSeconds));
            
            }
            
            // Taken once the expiry event has been seen, while the 5 s fade set above is expected
            // to be running.
            yield return CaptureAfterSettling(
                Path.Combine(
                    outputDirectory,
                    string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "smoke_freeze_03_naturalexpiry_fade{0}.png",
                        suffix)));
            // The original fade length is restored only after the fade capture has been taken.
            if (frozenStatusController != null)
            {frozenStatusController.fadeOutSeconds =
                    originalFreezeFadeOutSeconds;
            
            }
            
            yield break;
        }
        
        /// <summary>
        /// Freezes the dummy while it is walking between cells, then checks that it is still not
        /// moving after the freeze ends. It uses fixed file names with no suffix. The tuning and
        /// prep panels are hidden during the captures and turned on again at the end.
        /// </summary>
        private IEnumerator CaptureFreezeReleaseCoverage(
            string outputDirectory)
        
        {if (this.simulationRunner.Arena == null || this.
                simulationRunner.Arena.DummySpawnCells.Count == 0)
            {UnityEngine.Debug.LogWarning(
                    "VisualSmokeController: -visualSmokeFreezeRelease requested but the arena " +
                    "has no dummySpawnCells — skipping.");
                
                yield break;
            }
            
            this.cameraRig.ResetToDefault();
            // Each panel object is null-checked on its own, so a missing part skips only its own
            // SetActive call.
            if (this.tuningPanel != null)
            {if (this.tuningPanel.PanelRoot != null)
                {this.tuningPanel.PanelRoot
                        .SetActive(false);
                }
            
                if (this.tuningPanel.gridOverlay != null)
                {this.tuningPanel.gridOverlay.SetActive(
                        false);
                }
            }
            
            if (this.prepPanel != null &&
                this.prepPanel.PanelRoot != null)
            {this.prepPanel.PanelRoot.SetActive(false);
            }
            
            Cell dummySpawn = this.simulationRunner.Arena.DummySpawnCells[0];
            
            // Requires an exact cell match at the spawn cell. When nothing matches, FirstOrDefault
            // returns the default snapshot, whose Kind the next check compares against EnemyDummy.
            EntitySnapshot dummy = this.simulationRunner.Sim.State.Entities
                .FirstOrDefault(
                    e => e.Kind == EntityKind.EnemyDummy &&
                    e.CurrentCell == dummySpawn);
            
            // The warning lists every entity as Kind#id@cell, so a dummy that has drifted off the
            // spawn cell can be spotted.
            if (dummy.Kind != EntityKind.EnemyDummy)
            {UnityEngine.Debug.LogWarning(
                    string.Format(
                        "VisualSmokeController: -visualSmokeFreezeRelease requested but no " +
                        "EnemyDummy was found exactly at {0} — skipping. Entities seen: {1}",
                        dummySpawn,
                        string.Join(", ", this.simulationRunner.Sim.State.Entities
                            .Select(
                                e => string.Format(
                                    "{0}#{1}@{2}",
                                    e.Kind,
                                    e.Id.Value,
                                    e.CurrentCell)))));
                
                yield break;
            }
            
            EntityId dummyId = dummy.Id;
            
            EntityId? frozenId = null;
            
            StatusExpireReason? endReason = null;
            
            // Same latching rules as the handler in CaptureFreezeCoverage, but without recording
            // the duration.
            void OnEvents(IReadOnlyList<ISimEvent> events)
            
            {foreach (ISimEvent e in events)
                {switch (e)
                    {case StatusAppliedEvent applied
                            when applied.StatusId == "freeze" &&
                            applied.TargetId != World.PlayerEntityId &&
                            !frozenId.HasValue:
                            frozenId = applied.TargetId;
                            
                            break;
                        case StatusExpiredEvent expired
                            when frozenId.HasValue &&
                            expired.TargetId == frozenId.Value &&
                            expired.StatusId == "freeze":
                            endReason = expired.Reason;
                            
                            break;
                    }
                }
            }
            
            this.simulationRunner.EventsDrained += OnEvents;
            this.simulationRunner.SubmitCommand(
                new SetTuningValueCommand(
                    TuningParameter.SkillDurationMs,
                    1000.0,
                    "iceField"));
            
            // Base freeze duration of 0 ms, the same value the natural-expiry phase of
            // CaptureFreezeCoverage uses.
            this.simulationRunner.SubmitCommand(
                new SetTuningValueCommand(
                    TuningParameter.SkillFreezeDurationBaseMs,
                    0.0,
                    "iceField"));
            
            this.simulationRunner.SubmitCommand(
                new CastSkillAtCellCommand(
                    World.PlayerEntityId,
                    "iceField",
                    dummySpawn));
            
            float settleWaitedSeconds = 0f;
            
            // isMovingRight only chooses between +2 and -2 on Y for the next move target.
            bool isMovingRight = true;
            
            // Each outer pass submits one move and then waits at least 0.35 s of game time. Both
            // loops share the 15 s cap, so at most about 43 moves are issued (15 / 0.35 ≈ 42.9).
            while (!frozenId.HasValue &&
                settleWaitedSeconds < 15f)
            {
                // Bounce the Dummy two rows up and down around its spawn Cell so the
                // freeze lands while it is walking.
                Cell target = new Cell(
                    dummySpawn.X,
                    dummySpawn.Y + (isMovingRight ? 2 : -2));
                this.simulationRunner.SubmitCommand(
                    new MoveCommand(
                        dummyId,
                        target));

                // Flipping the direction makes the dummy alternate between the cell two rows above
                // spawn and the cell two rows below it.
                isMovingRight = !isMovingRight;

                float movedSinceSeconds = 0f;

                // The inner wait ends on a freeze, after 0.35 s since the last move, or when the
                // shared 15 s budget runs out.
                while (!frozenId.HasValue &&
                        (movedSinceSeconds < 0.35f &&
                            settleWaitedSeconds < 15f))
                {yield return null;
                    
                    movedSinceSeconds += Time.deltaTime;
                    
                    settleWaitedSeconds += Time.deltaTime;
                }
            }
            
            if (!frozenId.HasValue)
            {UnityEngine.Debug.LogWarning(
                    "VisualSmokeController: -visualSmokeFreezeRelease requested but no " +
                    "StatusAppliedEvent(freeze) landed on the patrolling Dummy within the " +
                    "timeout — skipping the rest of this capture.");
                
                // Detached before leaving, since nothing else would remove this handler.
                this.simulationRunner.EventsDrained -= OnEvents;
                
                yield break;
            }
            
            EntitySnapshot dummyAtFreeze;
            
            // The bool result is ignored, so dummyAtFreeze holds whatever the out parameter was
            // given if the lookup fails.
            this.simulationRunner.TryGetEntitySnapshot(
                frozenId.Value,
                out dummyAtFreeze);
            
            // Counts as mid-walk if the dummy has left the spawn cell or has any progress along an
            // edge.
            bool midWalk = dummyAtFreeze.CurrentCell != dummySpawn ||
                    dummyAtFreeze.EdgeProgress > 0f;
            
            // IsMoving is printed as reported at the moment of freezing, next to the cell and edge
            // progress.
            Debug.Log(
                string.Format(
                    "VisualSmokeController: entity {0} just froze at Cell {1} " +
                    "(edgeProgress={2:0.00}, walkedAwayFromSpawn={3} — expected true, " +
                    "proving the walk was genuinely under way, not merely never started; " +
                    "ticket 11 itself then cancels it outright the SAME tick, so " +
                    "IsMoving={4} reading false here is the CORRECT post-cancel state, " +
                    "not a bug) — capturing.",
                    frozenId.Value.Value,
                    dummyAtFreeze.CurrentCell,
                    dummyAtFreeze.EdgeProgress,
                    midWalk,
                    dummyAtFreeze.IsMoving));
            
            yield return CaptureAfterSettling(
                Path.Combine(
                    outputDirectory,
                    "smoke_freeze_release_00_frozen_midwalk.png"));
            
            // Waits up to 12 s of game time for the 0 ms-base freeze to expire.
            settleWaitedSeconds = 0f;
            
            while (!endReason.HasValue &&
                settleWaitedSeconds < 12f)
            {yield return null;
                
                settleWaitedSeconds += Time.deltaTime;
            }
            
            this.simulationRunner.EventsDrained -= OnEvents;
            
            // Only the failure case is logged here. A DurationElapsed reason continues silently to
            // the thaw check.
            if (endReason != StatusExpireReason.DurationElapsed)
            {UnityEngine.Debug.LogWarning(
                    string.Format(
                        "VisualSmokeController: -visualSmokeFreezeRelease requested but " +
                        "Freeze never naturally expired within the timeout (end reason: " +
                        "{0}) — capturing whatever is on screen anyway.",
                        endReason));
            }
            
            // Repeats the hiding done at the start, so the panels are off for the thaw capture
            // even if they were turned on during the waits.
            if (this.tuningPanel != null)
            {if (this.tuningPanel.PanelRoot != null)
                {this.tuningPanel.PanelRoot
                        .SetActive(false);
                }
                
                if (this.tuningPanel.gridOverlay != null)
                {this.tuningPanel.gridOverlay.SetActive(
                        false);
                }
            }
            
            if (this.prepPanel != null &&
                this.prepPanel.PanelRoot != null)
            {this.prepPanel.PanelRoot.SetActive(false);
            }
            
            // A 1.5 s realtime pause after the expiry, so any movement that restarts on its own
            // would show in the snapshot.
            yield return new WaitForSecondsRealtime(1.5f);
            
            // standingStill is false both when the lookup fails and when the dummy is moving. The
            // log prints !standingStill, so a failed lookup also shows IsMoving=True.
            bool standingStill = this.simulationRunner.TryGetEntitySnapshot(
                    frozenId.Value,
                    out EntitySnapshot dummyAfterThaw) &&
                !dummyAfterThaw.IsMoving;
            
            Debug.Log(
                string.Format(
                    "VisualSmokeController: post-thaw check — IsMoving={0} " +
                    "(expected false; ticket 11: nothing resumes on its own once Freeze ends).",
                    !standingStill));
            
            yield return CaptureAfterSettling(
                Path.Combine(
                    outputDirectory,
                    "smoke_freeze_release_01_thawed_standingstill.png"));
            
            // Turns the panels on unconditionally, whatever state they were in before this
            // coroutine hid them.
            if (this.tuningPanel != null)
            {if (this.tuningPanel.PanelRoot != null)
                {this.tuningPanel.PanelRoot
                        .SetActive(true);
                }
                
                if (this.tuningPanel.gridOverlay != null)
                {this.tuningPanel.gridOverlay.SetActive(
                        true);
                }
            }
            
            if (this.prepPanel != null &&
                this.prepPanel.PanelRoot != null)
            {this.prepPanel.PanelRoot.SetActive(true);
            }
            
            yield break;
        }
    }
}
