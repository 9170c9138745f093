/*
 * Drives two networked visual smoke captures of Nirvana's Judgment: a two-player run where the
 * ascetic casts at a target that either puts up a barrier or takes the hit, and a three-player run
 * where a templar protects with cover or mirror shield. Each coroutine hides the capture covers,
 * waits for the network and the local snapshot, moves the local player to a start cell, and polls
 * simulation state for the other players. Roles come from sorting entity id values, so every
 * client derives the same assignment. A per-run object is subscribed to EventsDrained, and the
 * coroutine waits on its condition methods before casting and taking screenshots. Both the early
 * exit for missing players and the normal finish restore the UI and covers.
 */
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private sealed partial class NirvanaOnlineRun
        {
            /// <summary>
            /// Set to the controller that creates the run.
            /// </summary>
            public VisualSmokeController owner;
            public EntityId localId;
            public EntityId asceticId;
            /// <summary>
            /// Reset to zero just before the handler is subscribed and logged after the attempt.
            /// </summary>
            public int blockedSeen;
            public int damageSeen;
            /// <summary>
            /// Reset to -1 just before the handler is subscribed, then logged as lastDamage after
            /// the hit attempt.
            /// </summary>
            public int damageAmount;
        }

        private sealed partial class NirvanaProtectionRun
        {
            public VisualSmokeController owner;
            public EntityId localId;
            public EntityId asceticId;
            /// <summary>
            /// Both counters are reset to zero just before the handler is subscribed and logged
            /// together at the end.
            /// </summary>
            public int damageSeen;
            public int reflectSeen;
        }

        private System.Collections.IEnumerator CaptureAsceticNirvanaOnlineCoverage(string outputDirectory)
        {
            NirvanaOnlineRun run = new NirvanaOnlineRun { owner = this };
            // With no runner the coroutine ends at once, before any covers or UI are touched.
            if (simulationRunner == null)
            {
                yield break;
            }
            HideCaptureCovers();
            SetClosedTestUiDisplayed(false);

            float waited = 0f;
            // Only a networked runner waits here, for up to ten seconds of scaled time; after a
            // timeout the run goes on anyway.
            while (simulationRunner.IsNetworked
                && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected)
                && waited < 10f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            waited = 0f;
            EntitySnapshot snapshot = default(EntitySnapshot);
            // Polls each frame for up to five seconds for the local snapshot, whose Team picks the
            // start cell.
            while (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out snapshot) && waited < 5f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            run.localId = simulationRunner.LocalEntityId;
            // Team B starts at (34, 35) and the other team at (32, 35), two cells apart on the
            // same row.
            simulationRunner.SubmitCommand(new MoveCommand(
                run.localId,
                snapshot.Team == Team.B ? new Cell(34, 35) : new Cell(32, 35)));

            EntityId otherId = default(EntityId);
            bool found = false;
            waited = 0f;
            // Polls each frame, for up to sixty unscaled seconds, for any Player other than the
            // local one; the first match found is used.
            while (!found && waited < 60f)
            {
                foreach (EntitySnapshot entity in simulationRunner.State.Entities)
                {
                    if (entity.Kind == EntityKind.Player && !entity.Id.Equals(run.localId))
                    {
                        otherId = entity.Id;
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    break;
                }
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            // Without a second player the UI and covers are restored before exiting, and the
            // handler was never subscribed.
            if (!found)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticNirvanaOnline found no second Player.");
                SetClosedTestUiDisplayed(true);
                RestoreCaptureCovers();
                yield break;
            }

            yield return new WaitForSecondsRealtime(8f);

            // The lower id value is the ascetic, so both clients agree: with ids 1 and 2, client 1
            // casts and client 2 is the target.
            bool isAscetic = run.localId.Value < otherId.Value;
            run.asceticId = isAscetic ? run.localId : otherId;
            EntityId targetId = isAscetic ? otherId : run.localId;
            Debug.Log(string.Format(
                "VisualSmokeController: -visualSmokeAsceticNirvanaOnline this client is the {0} localId={1}.",
                isAscetic ? "ASCETIC (Nirvana's Judgment caster)" : "ARCANIST (Barrier caster, the target)",
                run.localId.Value));
            run.blockedSeen = 0;
            run.damageSeen = 0;
            run.damageAmount = -1;
            // Subscribed only after the counters are reset, so the counts cover this run alone.
            simulationRunner.EventsDrained += run.OnEventsDrained;
            yield return new WaitForSecondsRealtime(2f);

            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(3f);
            // Both roles turn on infinite SP for their own entity before any skill is cast.
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(run.localId, true));

            // The flag picks the barrier variant; without it the run takes the plain hit path.
            if (HasFlag("-visualSmokeAsceticNirvanaBarrier"))
            {
                if (isAscetic)
                {
                    yield return run.PrepareAscetic();
                }
                else
                {
                    // In this branch targetId equals the local id, so the arcanist waits up to
                    // sixty seconds and then casts the barrier on its own current cell.
                    yield return WaitUntilOrTimeout(run.ReadyForBarrier, 60f);
                    EntitySnapshot target;
                    // The return value is ignored, so if the lookup fails, target keeps its
                    // default value.
                    simulationRunner.TryGetEntitySnapshot(targetId, out target);
                    simulationRunner.SubmitCommand(new CastSkillAtCellCommand(run.localId, "barrier", target.CurrentCell));
                }
                yield return new WaitForSecondsRealtime(3f);

                if (isAscetic)
                {
                    // Only the ascetic casts; the other client just takes the same timed
                    // screenshots.
                    simulationRunner.SubmitCommand(new CastSkillCommand(run.localId, "nirvanasJudgment", targetId));
                }
                yield return new WaitForSecondsRealtime(1.2f);
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory,
                    "smoke_ascetic_nirvana_barrier_01_cast_into_barrier.png"));
                // Waits up to twenty seconds for a blocked hit, then one more frame before the
                // second capture.
                yield return WaitUntilOrTimeout(run.BarrierBlockSeen, 20f);
                yield return null;
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory,
                    "smoke_ascetic_nirvana_barrier_02_barrier_miss.png"));
                yield return new WaitForSecondsRealtime(1.5f);
                Debug.Log(string.Format(
                    "VisualSmokeController: -visualSmokeAsceticNirvanaOnline after attempt 1 blocked={0} damageEvents={1} spirits={2} awakened={3}.",
                    run.blockedSeen, run.damageSeen, run.SpiritCount(), run.Awakened()));
                yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                    "smoke_ascetic_nirvana_barrier_03_after_miss.png"));
            }
            else
            {
                if (isAscetic)
                {
                    yield return run.PrepareAscetic();
                }
                else
                {
                    // The target only waits here and casts nothing before the hit.
                    yield return WaitUntilOrTimeout(run.ReadyForHit, 60f);
                }
                yield return new WaitForSecondsRealtime(3f);

                if (isAscetic)
                {
                    simulationRunner.SubmitCommand(new CastSkillCommand(run.localId, "nirvanasJudgment", targetId));
                }
                yield return new WaitForSecondsRealtime(1.2f);
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory,
                    "smoke_ascetic_nirvana_hit_01_cast_on_target.png"));
                // Waits up to twenty seconds for the hit's damage, then one more frame before the
                // capture.
                yield return WaitUntilOrTimeout(run.HitDamageSeen, 20f);
                yield return null;
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory,
                    "smoke_ascetic_nirvana_hit_02_hit.png"));
                yield return new WaitForSecondsRealtime(1.5f);
                Debug.Log(string.Format(
                    "VisualSmokeController: -visualSmokeAsceticNirvanaOnline after attempt 2 blocked={0} damageEvents={1} lastDamage={2} spirits={3} awakened={4}.",
                    run.blockedSeen, run.damageSeen, run.damageAmount, run.SpiritCount(), run.Awakened()));
                yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                    "smoke_ascetic_nirvana_hit_03_after_hit.png"));
            }

            // Both branches end here: the handler is removed before the UI and covers come back.
            yield return new WaitForSecondsRealtime(0.5f);
            simulationRunner.EventsDrained -= run.OnEventsDrained;
            SetClosedTestUiDisplayed(true);
            RestoreCaptureCovers();
        }

        private System.Collections.IEnumerator CaptureAsceticNirvanaProtectionOnlineCoverage(string outputDirectory)
        {
            NirvanaProtectionRun run = new NirvanaProtectionRun { owner = this };
            if (simulationRunner == null)
            {
                yield break;
            }
            HideCaptureCovers();
            SetClosedTestUiDisplayed(false);
            // The flag chooses cover over mirror shield, and variant names the log line and every
            // screenshot file.
            bool cover = HasFlag("-visualSmokeAsceticNirvanaCover");
            string variant = cover ? "cover" : "mirror";

            float waited = 0f;
            while (simulationRunner.IsNetworked
                && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected)
                && waited < 10f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            waited = 0f;
            EntitySnapshot snapshot = default(EntitySnapshot);
            while (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out snapshot) && waited < 5f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            run.localId = simulationRunner.LocalEntityId;
            // The id value picks a start cell: id 1 gives slot 0 at (34, 35), id 2 gives slot 1 at
            // (32, 35), and id 3 or higher gives slot 2 at (32, 36); values below 1 clamp to slot
            // 0.
            int slot = Mathf.Clamp(run.localId.Value - 1, 0, 2);
            Cell start;
            switch (slot)
            {
                case 0:
                    start = new Cell(34, 35);
                    break;
                case 1:
                    start = new Cell(32, 35);
                    break;
                default:
                    start = new Cell(32, 36);
                    break;
            }
            simulationRunner.SubmitCommand(new MoveCommand(run.localId, start));

            List<EntityId> players = new List<EntityId>();
            waited = 0f;
            // The list is cleared and rebuilt every frame, so no id is counted twice, until three
            // Players are seen or ninety unscaled seconds pass.
            while (players.Count < 3 && waited < 90f)
            {
                players.Clear();
                foreach (EntitySnapshot entity in simulationRunner.State.Entities)
                {
                    if (entity.Kind == EntityKind.Player)
                    {
                        players.Add(entity.Id);
                    }
                }
                if (players.Count >= 3)
                {
                    break;
                }
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            if (players.Count < 3)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticNirvanaProtectionOnline needs 3 Players.");
                SetClosedTestUiDisplayed(true);
                RestoreCaptureCovers();
                yield break;
            }

            // Ascending sort gives every client the same roles: ids 3, 1, 2 make 1 the ascetic, 2
            // the templar and 3 the arcanist, and any fourth player is ignored.
            players.Sort((a, b) => a.Value.CompareTo(b.Value));
            run.asceticId = players[0];
            EntityId templarId = players[1];
            EntityId arcanistId = players[2];
            // Roles are 0 for the ascetic, 1 for the templar and 2 otherwise, so a client outside
            // the first three takes the arcanist branch.
            int role = run.localId.Equals(run.asceticId) ? 0 : run.localId.Equals(templarId) ? 1 : 2;
            yield return new WaitForSecondsRealtime(8f);

            Debug.Log(string.Format(
                "VisualSmokeController: -visualSmokeAsceticNirvanaProtectionOnline {0}: this client is the {1} localId={2}.",
                variant,
                role == 0 ? "ASCETIC" : role == 1 ? "TEMPLAR" : "ARCANIST",
                run.localId.Value));
            run.damageSeen = 0;
            run.reflectSeen = 0;
            simulationRunner.EventsDrained += run.OnEventsDrained;
            yield return new WaitForSecondsRealtime(2f);

            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(3f);
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(run.localId, true));

            if (role == 0)
            {
                // The ascetic runs spirit convergence, then awakening, then spirit convergence
                // again, waiting up to fifteen real seconds for each result with two-second gaps.
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(run.localId, "spiritConvergence"));
                yield return WaitUntilOrTimeoutRealtime(run.SpiritsConverged, 15f);
                yield return new WaitForSecondsRealtime(2f);
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(run.localId, "awakening"));
                yield return WaitUntilOrTimeoutRealtime(run.Awakened, 15f);
                yield return new WaitForSecondsRealtime(2f);
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(run.localId, "spiritConvergence"));
                yield return WaitUntilOrTimeoutRealtime(run.SpiritsReconverged, 15f);
            }
            else if (role == 1)
            {
                // Cover is cast on the arcanist, mirror shield on the templar itself; either way
                // the templar waits up to sixty seconds for it to apply.
                if (cover)
                {
                    simulationRunner.SubmitCommand(new CastSkillCommand(run.localId, "cover", arcanistId));
                }
                else
                {
                    simulationRunner.SubmitCommand(new CastSelfSkillCommand(run.localId, "mirrorShield"));
                }
                yield return WaitUntilOrTimeoutRealtime(run.ProtectionApplied, 60f);
            }
            else
            {
                // The arcanist casts nothing and waits up to sixty seconds.
                yield return WaitUntilOrTimeoutRealtime(run.ReadyForJudgment, 60f);
            }
            yield return new WaitForSecondsRealtime(3f);

            if (role == 0)
            {
                // The judgment targets the arcanist under cover and the templar under mirror
                // shield.
                simulationRunner.SubmitCommand(new CastSkillCommand(run.localId, "nirvanasJudgment", cover ? arcanistId : templarId));
            }
            yield return new WaitForSecondsRealtime(1.2f);
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory,
                "smoke_ascetic_nirvana_" + variant + "_01_cast.png"));
            // Waits up to twenty seconds for the judgment to land, then one more frame before the
            // hit screenshot.
            yield return WaitUntilOrTimeoutRealtime(run.JudgmentLanded, 20f);
            yield return null;
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory,
                "smoke_ascetic_nirvana_" + variant + "_02_hit.png"));
            // Only the mirror variant waits for a reflect, and only for up to five seconds.
            if (!cover)
            {
                yield return WaitUntilOrTimeoutRealtime(run.ReflectLanded, 5f);
            }
            yield return null;

            Debug.Log(string.Format(
                "VisualSmokeController: -visualSmokeAsceticNirvanaProtectionOnline {0}: damageEvents={1} reflectEvents={2}.",
                variant, run.damageSeen, run.reflectSeen));
            yield return new WaitForSecondsRealtime(0.4f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_ascetic_nirvana_" + variant + "_03_after.png"));
            yield return new WaitForSecondsRealtime(0.5f);

            // The handler is removed before the UI and covers are restored.
            simulationRunner.EventsDrained -= run.OnEventsDrained;
            SetClosedTestUiDisplayed(true);
            RestoreCaptureCovers();
        }
    }
}
