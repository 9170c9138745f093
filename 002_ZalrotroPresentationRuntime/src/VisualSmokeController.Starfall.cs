/*
 * Four coroutines cast the Starfall skill through simulation commands and time named screenshots
 * from the events the runner drains each frame. Each one checks for an arena dummy cell first,
 * then sets Starfall's cast time and cooldown with tuning commands. It points the camera rig at a
 * temporary focus GameObject on the target cell and subscribes a local handler to EventsDrained.
 * It submits the cast and polls frame by frame, with timeouts counted in scaled delta time, until
 * that handler flips captured locals. Afterwards it puts back the earlier camera target and
 * destroys the focus object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Optional, debug-only harness that captures named screenshots while the live game runs.
    /// The Starfall runs drive the real simulation through its public command API and
    /// read only the drained event feed to decide when to capture.
    /// </summary>
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Casts Starfall at the first dummy cell up to four times, until a stun on the dummy is
        /// reported. It captures the first meteor shadow seen, and then a final shot whether or not
        /// the stun landed.
        /// </summary>
        private IEnumerator CaptureStarfallCoverage(string outputDirectory)
        {
            const int maxAttempts = 4;

            // With no arena or no dummy cells there is nothing to target. The coroutine ends
            // before touching the camera or submitting any command.
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeStarfall requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }

            cameraRig.ResetToDefault();
            Cell targetCell = simulationRunner.Arena.DummySpawnCells[0];
            // The dummy is taken to be whichever entity currently stands on the target cell. The
            // handler compares stun targets against this id.
            EntityId dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(e => e.CurrentCell.Equals(targetCell)).Id;

            // A 300 ms cast time and zero cooldown let each retry be submitted right after the
            // previous cast completes.
            simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillBaseCastTimeMs, 300d, "starfall", null, -1));
            simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillCooldownMs, 0d, "starfall", null, -1));

            // Saved so the rig can be pointed back at its original target once the captures
            // finish.
            Transform previousTarget = cameraRig.target;
            GameObject focusGo = new GameObject(string.Format("VisualSmoke_Focus_Starfall_{0}_{1}", targetCell.X, targetCell.Y));
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(targetCell, 0f);
            cameraRig.target = focusGo.transform;
            // Called again after the target changes, so the rig frames the new focus object rather
            // than the old target.
            cameraRig.ResetToDefault();

            bool stunLanded = false;
            bool castCompletedThisAttempt = false;
            double stunDurationSeconds = 0d;

            // This local function closes over the coroutine's locals, so setting flags here is how
            // event delivery reaches the polling loops below. Cast completion counts only for the
            // player. A stun counts only when the status id is exactly "stun" and its target is
            // the dummy.
            void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is CastCompletedEvent activated && activated.CasterId == World.PlayerEntityId)
                    {
                        castCompletedThisAttempt = true;
                    }
                    else if (simEvent is StatusAppliedEvent buff && buff.TargetId == dummyId && buff.StatusId == "stun")
                    {
                        stunLanded = true;
                        stunDurationSeconds = buff.DurationSeconds;
                    }
                }
            }

            simulationRunner.EventsDrained += OnEvents;

            int attempt = 0;
            bool shadowCaptured = false;
            // Each pass allows up to 5 s for the cast to complete, then up to 8 s for a shadow,
            // then up to 8 s for the stun. A pass that never completes its cast breaks out early.
            // With four attempts, the worst case is roughly 4 × 21 s.
            while (!stunLanded && attempt < maxAttempts)
            {
                attempt++;
                // Reset before each cast, so a completion left over from an earlier attempt cannot
                // end this attempt's wait.
                castCompletedThisAttempt = false;
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "starfall", targetCell));

                float waited = 0f;
                while (!castCompletedThisAttempt && waited < 5f)
                {
                    yield return null;
                    // The timeout adds up scaled frame time, so a paused or slowed timeScale
                    // stretches it in real time.
                    waited += Time.deltaTime;
                }

                if (!castCompletedThisAttempt)
                {
                    Debug.LogWarning(string.Format("VisualSmokeController: -visualSmokeStarfall attempt {0} never completed within the timeout — stopping early.", attempt));
                    break;
                }

                // Declared inside the loop, so each attempt gets a fresh flag, and OnShadow closes
                // over that attempt's copy.
                bool shadowSeenThisAttempt = false;

                void OnShadow(IReadOnlyList<ISimEvent> events)
                {
                    foreach (ISimEvent simEvent in events)
                    {
                        if (simEvent is MeteorShadowEvent)
                            shadowSeenThisAttempt = true;
                    }
                }

                // Subscribed only after the cast has completed, so it sees shadow events drained
                // from that point on. It is removed again at the end of this attempt.
                simulationRunner.EventsDrained += OnShadow;
                waited = 0f;
                while (!shadowSeenThisAttempt && waited < 8f)
                {
                    yield return null;
                    waited += Time.deltaTime;
                }
                simulationRunner.EventsDrained -= OnShadow;

                // shadowCaptured persists across attempts, so at most one shadow screenshot is
                // written even if several attempts see shadows.
                if (shadowSeenThisAttempt && !shadowCaptured)
                {
                    shadowCaptured = true;
                    yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_starfall_00_real_meteor_shadow.png"));
                }

                waited = 0f;
                while (!stunLanded && waited < 8f)
                {
                    yield return null;
                    waited += Time.deltaTime;
                }

                // A missing stun here only logs. The outer condition then starts another cast, as
                // long as attempts remain.
                if (!stunLanded)
                {
                    Debug.Log(string.Format("VisualSmokeController: -visualSmokeStarfall attempt {0} didn't land a Stun on the Dummy (every meteor's own random Cell may have missed it, or the escalating-chance roll(s) failed) — recasting.", attempt));
                }
            }

            // Unsubscribed before the final capture, since no later event changes what is
            // captured.
            simulationRunner.EventsDrained -= OnEvents;

            if (!stunLanded)
            {
                Debug.LogWarning(string.Format("VisualSmokeController: -visualSmokeStarfall requested but Stun never landed on the Dummy in {0} real attempts — capturing whatever is on screen anyway.", maxAttempts));
            }
            else
            {
                Debug.Log(string.Format("VisualSmokeController: Starfall landed Stun on attempt {0}/{1} (duration {2:0.00}s) — capturing.", attempt, maxAttempts, stunDurationSeconds));
            }

            // Reached both after a stun and after the loop gives up or breaks on a timeout. The
            // final screenshot is therefore attempted in every case except the early arena check.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_starfall_01_real_stun_landed.png"));

            cameraRig.target = previousTarget;
            Destroy(focusGo);
        }

        /// <summary>
        /// Casts Starfall once and follows the first meteor shadow. It captures three
        /// falling-meteor frames at fixed offsets from that shadow, then one frame after the impact
        /// on that same cell.
        /// </summary>
        private IEnumerator CaptureStarfallFall(string outputDirectory)
        {
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeStarfallFall requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }

            cameraRig.ResetToDefault();
            Cell targetCell = simulationRunner.Arena.DummySpawnCells[0];

            simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillBaseCastTimeMs, 300d, "starfall", null, -1));
            simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillCooldownMs, 0d, "starfall", null, -1));

            Transform previousTarget = cameraRig.target;
            GameObject focusGo = new GameObject(string.Format("VisualSmoke_Focus_StarfallFall_{0}_{1}", targetCell.X, targetCell.Y));
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(targetCell, 0f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();

            Cell? firstShadowCell = null;
            // -1 marks "not seen yet"; Time.time is never negative, so the < 0f checks below read
            // as "still waiting".
            float shadowTime = -1f;
            float impactTime = -1f;

            void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    // Only the first shadow is tracked. The focus object jumps to its cell, which
                    // may differ from the target cell, so the camera follows that meteor.
                    if (simEvent is MeteorShadowEvent shadow && !firstShadowCell.HasValue)
                    {
                        firstShadowCell = shadow.Cell;
                        shadowTime = Time.time;
                        focusGo.transform.position = GridWorldMapping.CellCenterToWorld(shadow.Cell, 0f);
                    }
                    else if (simEvent is MeteorImpactEvent impact && firstShadowCell.HasValue && impactTime < 0f && impact.Cell.Equals(firstShadowCell.Value))
                    {
                        impactTime = Time.time;
                    }
                }
            }

            simulationRunner.EventsDrained += OnEvents;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "starfall", targetCell));

            float waited = 0f;
            while (shadowTime < 0f && waited < 14f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            if (shadowTime < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeStarfallFall never saw a real MeteorShadowEvent — nothing captured.");
            }
            else
            {
                // Delays are measured from the shadow time, not from the previous shot, so they
                // must stay ascending. For example, a shadow at Time.time 10.00 gives shots on the
                // first frames at or after 10.10, 10.35 and 10.55.
                foreach (var (delay, fileName) in new[] { (0.1f, "warning.png"), (0.35f, "meteor-mid.png"), (0.55f, "meteor-low.png") })
                {
                    while (Time.time - shadowTime < delay)
                        yield return null;

                    // Waiting for end of frame lets the frame finish rendering before the
                    // screenshot is requested.
                    yield return new WaitForEndOfFrame();
                    Debug.Log(string.Format("VisualSmokeController: -visualSmokeStarfallFall capture {0} at shadow +{1:0.000}s.", fileName, Time.time - shadowTime));
                    ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, fileName));
                }

                waited = 0f;
                // After the last falling shot, up to 3 more scaled seconds are allowed for the
                // matching impact.
                while (impactTime < 0f && waited < 3f)
                {
                    yield return null;
                    waited += Time.deltaTime;
                }

                if (impactTime < 0f)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeStarfallFall never saw the matching MeteorImpactEvent — no impact shot.");
                }
                else
                {
                    // The impact shot is taken 0.3 s after the impact time, on the same scaled
                    // clock as the other offsets.
                    while (Time.time - impactTime < 0.3f)
                        yield return null;

                    yield return new WaitForEndOfFrame();
                    Debug.Log(string.Format("VisualSmokeController: -visualSmokeStarfallFall capture impact.png at impact +{0:0.000}s (shadow to impact {1:0.000}s).", Time.time - impactTime, impactTime - shadowTime));
                    ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "impact.png"));
                }

                // Unscaled time, so this pause before cleanup holds even if timeScale is zero.
                yield return new WaitForSecondsRealtime(0.5f);
            }

            // Unsubscribed only here, so the handler stays active through all shots. That lets the
            // impact time still be recorded while the falling frames are being taken.
            simulationRunner.EventsDrained -= OnEvents;
            cameraRig.target = previousTarget;
            Destroy(focusGo);
        }

        /// <summary>
        /// For each of two VFX art sets, casts Starfall with a 2 s cast time. It captures one shot
        /// mid-cast and five shots at fixed offsets after the cast completes, with the art-set
        /// label in each file name.
        /// </summary>
        private IEnumerator CaptureStarfallFullRain(string outputDirectory)
        {
            // The tuning panel is required as well, because it selects the VFX tab and switches
            // art sets below.
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0 || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeStarfallFullRain requested but the arena has no dummySpawnCells / no tuning panel — skipping.");
                yield break;
            }

            EntityId playerId = World.PlayerEntityId;
            Cell targetCell = simulationRunner.Arena.DummySpawnCells[0];

            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(playerId, "twoHandStaff"));
            // Gives the held-item switch time to take effect before the tuning commands and the
            // first cast.
            yield return new WaitForSecondsRealtime(0.4f);

            simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillBaseCastTimeMs, 2000d, "starfall", null, -1));
            simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillCooldownMs, 0d, "starfall", null, -1));
            tuningPanel.SelectVfxTab();

            Transform previousTarget = cameraRig.target;
            GameObject focusGo = new GameObject(string.Format("VisualSmoke_Focus_StarfallFullRain_{0}_{1}", targetCell.X, targetCell.Y));
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(targetCell, 0f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();

            // Both art sets run in sequence against the same target and camera framing, so their
            // screenshots are directly comparable by file name.
            foreach (var (artSet, label) in new[] { (VfxArtSet.RoOriginal, "ro"), (VfxArtSet.Redrawn, "redrawn") })
            {
                tuningPanel.SetArtSet(artSet);

                bool castStarted = false;
                bool completed = false;
                float completedAt = 0f;
                float startedAt = 0f;
                bool castShot = false;

                // Declared inside the loop, so each art set gets its own handler over fresh flags.
                // Only the first start and first completion from the player are timed.
                void OnEvents(IReadOnlyList<ISimEvent> events)
                {
                    foreach (ISimEvent simEvent in events)
                    {
                        if (simEvent is CastStartedEvent started && started.CasterId == playerId && !castStarted)
                        {
                            castStarted = true;
                            startedAt = Time.time;
                        }
                        else if (simEvent is CastCompletedEvent activated && activated.CasterId == playerId && !completed)
                        {
                            completed = true;
                            completedAt = Time.time;
                        }
                    }
                }

                simulationRunner.EventsDrained += OnEvents;
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, "starfall", targetCell));

                float waited = 0f;
                while (!completed && waited < 12f)
                {
                    yield return null;
                    waited += Time.deltaTime;

                    // The mid-cast shot is taken once, on the first polled frame more than 0.4 s
                    // after the cast started. With the 2 s cast time, that falls well inside the
                    // cast.
                    if (castStarted && Time.time - startedAt > 0.4f && !castShot)
                    {
                        castShot = true;
                        yield return new WaitForEndOfFrame();
                        ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "rain-cast_" + label + ".png"));
                    }
                }

                Debug.Log(string.Format("VisualSmokeController: -visualSmokeStarfallFullRain ({0}) castStarted={1} castShot={2} cast lasted {3:0.000}s.", label, castStarted, castShot, completedAt - startedAt));

                // On a missing completion, this art set's handler is removed before moving on, so
                // it cannot keep updating a finished iteration's flags.
                if (!completed)
                {
                    simulationRunner.EventsDrained -= OnEvents;
                    Debug.LogWarning("VisualSmokeController: -visualSmokeStarfallFullRain (" + label + ") never saw the cast complete — skipping the rain shots.");
                    continue;
                }

                // Offsets run from the moment the cast completed, which the log text calls spawn.
                // For example, completion at 20.0 s gives shots at about 21.0, 22.6, 24.3, 26.2
                // and 28.0 s.
                foreach (var (delay, shotName) in new[] { (1f, "rain-t1"), (2.6f, "rain-t2"), (4.3f, "rain-t3"), (6.2f, "rain-t4"), (8f, "rain-t5") })
                {
                    while (Time.time - completedAt < delay)
                        yield return null;

                    yield return new WaitForEndOfFrame();
                    Debug.Log(string.Format("VisualSmokeController: -visualSmokeStarfallFullRain capture {0}_{1} at spawn +{2:0.000}s.", shotName, label, Time.time - completedAt));
                    ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, shotName + "_" + label + ".png"));
                }

                // Removed only after all five shots. The flags no longer matter by then, but the
                // subscription is dropped before the next art set adds its own.
                simulationRunner.EventsDrained -= OnEvents;
                yield return new WaitForSecondsRealtime(0.5f);
            }

            cameraRig.target = previousTarget;
            Destroy(focusGo);
        }

        /// <summary>
        /// Casts Starfall once, waits for the first impact on the first shadow's cell, and captures
        /// four frames at growing offsets after that impact.
        /// </summary>
        private IEnumerator CaptureStarfallImpact(string outputDirectory)
        {
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeStarfallImpact requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }

            cameraRig.ResetToDefault();
            Cell targetCell = simulationRunner.Arena.DummySpawnCells[0];

            simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillBaseCastTimeMs, 300d, "starfall", null, -1));
            simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillCooldownMs, 0d, "starfall", null, -1));

            Transform previousTarget = cameraRig.target;
            GameObject focusGo = new GameObject(string.Format("VisualSmoke_Focus_StarfallImpact_{0}_{1}", targetCell.X, targetCell.Y));
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(targetCell, 0f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();

            Cell? firstShadowCell = null;
            bool impactSeen = false;
            float impactTime = 0f;

            void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    // As in the fall capture, the focus object moves to the first shadow's cell,
                    // so the impact happens in frame.
                    if (simEvent is MeteorShadowEvent shadow && !firstShadowCell.HasValue)
                    {
                        firstShadowCell = shadow.Cell;
                        focusGo.transform.position = GridWorldMapping.CellCenterToWorld(shadow.Cell, 0f);
                    }
                    else if (simEvent is MeteorImpactEvent impact && firstShadowCell.HasValue && !impactSeen && impact.Cell.Equals(firstShadowCell.Value))
                    {
                        impactSeen = true;
                        impactTime = Time.time;
                    }
                }
            }

            simulationRunner.EventsDrained += OnEvents;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "starfall", targetCell));

            float waited = 0f;
            // Up to 14 scaled seconds are allowed for the whole sequence: cast, shadow and impact.
            while (!impactSeen && waited < 14f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            // Unsubscribed before capturing, because everything needed, the impact time, is
            // already recorded.
            simulationRunner.EventsDrained -= OnEvents;

            if (!impactSeen)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeStarfallImpact never saw a real MeteorImpactEvent — nothing captured.");
            }
            else
            {
                // Offsets count from the impact time and must stay ascending. An impact at 30.00 s
                // gives shots on the first frames at or after 30.05, 30.30, 30.90 and 31.80.
                foreach (var (delay, fileName) in new[] { (0.05f, "impact-flash.png"), (0.3f, "impact-explosion.png"), (0.9f, "impact-smoke.png"), (1.8f, "impact-crater.png") })
                {
                    while (Time.time - impactTime < delay)
                        yield return null;

                    yield return new WaitForEndOfFrame();
                    Debug.Log(string.Format("VisualSmokeController: -visualSmokeStarfallImpact capture {0} at +{1:0.000}s.", fileName, Time.time - impactTime));
                    ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, fileName));
                }

                yield return new WaitForSecondsRealtime(0.5f);
            }

            // Restores the camera target on both the captured and the timed-out paths, since
            // neither returns early.
            cameraRig.target = previousTarget;
            Destroy(focusGo);
        }
    }
}
