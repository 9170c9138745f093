/*
 * Collects per-skill capture coroutines for the online coverage run. Each puts a Cantor or Ascetic
 * skill into play on the capture player, mostly by executing a CastSkillCommand directly on the
 * simulation, then waits, switches a tuning panel tab and writes one or more PNGs into the output
 * folder. Several point the camera rig at a temporary focus object and restore the previous target
 * afterwards. The Cantor captures also drive the damage circle overlay and the bubble boundary
 * flushes, and the Ascetic spirit capture queues a damage event and holds its shots until
 * simulation predicates hold. In several of them everything after the cast runs only when a tuning
 * panel is found.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Arenas;
using Zalrotro.Simulation.AI;
using Zalrotro.Simulation.Balance;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Components;
using Zalrotro.Simulation.Database;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Networking;
using Zalrotro.Simulation.Skills;
using Zalrotro.Simulation.Statistics;
using Zalrotro.Simulation.Supporting;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private IEnumerator CaptureCantorDeliveranceOnlineCoverage(string outputDirectory)
        {
            VisualSmokeTestAssets.EnsureHostileCasterAsset();

            // Circles are cleared and the TestAI team is recorded before the skill starts, so
            // anything that appears afterwards can be told apart from what was already there.
            simulationRunner.Sim.ClearAllDamageCircles();
            GameObject[] existingEnemiesOnCaptureStart = simulationRunner.GetEntitiesWithTeam(Team.TestAI);

            // Recomputes stay locked while the overlay is shown; the finally block clears the flag
            // even if the coroutine is disposed during the wait.
            lockDamageCircleRecomputes = true;
            try
            {
                // The seed is drawn from half the int range each way, and UnityEngine.Random.Range
                // excludes the upper bound for ints; the other captures draw their seeds the same
                // way.
                int seed = UnityEngine.Random.Range(int.MinValue / 2, int.MaxValue / 2);
                simulationRunner.Sim.Submit(new StartSkillCommand("cantorDeliverance",
                    CapturePlayerEntityId, SkillTargeting.SentinelRosterGlyph, seed));

                // Shows the overlay for 2 s of game time, then hides it again.
                float resolveTimeout = UnityEngine.Time.time + 2f;
                SetDamageCircleOverlayVisible(true);
                while (UnityEngine.Time.time < resolveTimeout)
                {
                    yield return null;
                }
                SetDamageCircleOverlayVisible(false);
            }
            finally
            {
                lockDamageCircleRecomputes = false;
            }

            // Polls for up to 2 s of game time for a TestAI entity that was not in the earlier
            // list; the first one found is used, and if none appears the array is empty.
            float enemyTimeout = UnityEngine.Time.time + 2f;
            GameObject[] sentinelEnemies = null;
            while (UnityEngine.Time.time < enemyTimeout)
            {
                sentinelEnemies =
                    simulationRunner.GetEntitiesWithTeam(Team.TestAI)
                        .Where(go => !existingEnemiesOnCaptureStart.Contains(go))
                        .ToArray();
                if (sentinelEnemies.Length >= 1)
                {
                    break;
                }
                yield return null;
            }

            EntitySnapshot deadCaster = default;
            if (sentinelEnemies != null && sentinelEnemies.Length >= 1)
            {
                // The snapshot is taken only from the first new enemy; otherwise deadCaster keeps
                // its default.
                simulationRunner.TryGetEntitySnapshot(SimEntityId.FromGameObject(sentinelEnemies[0]), out deadCaster);
            }

            Transform originalTarget = cameraRig.target;
            GameObject focusGo = new GameObject("VisualSmoke_CantorDeliveranceFocus");
            // The focus falls back in order: the centre of the snapshot's first occupied cell at
            // height 0, then the first new enemy's transform, then the capture player's position.
            focusGo.transform.position = deadCaster != null
                ? GridWorldMapping.CellCenterToWorld(deadCaster.Occupation[0], y: 0f)
                : sentinelEnemies != null && sentinelEnemies.Length >= 1
                    ? sentinelEnemies[0].transform.position
                    : CapturePlayerPosition;
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();

            string outPath = Path.Combine(outputDirectory, "cantor_deliverance_resolve.png");
            // Captured through the scene camera after settling, with the camera on the focus
            // object.
            yield return CaptureAfterSettling(outPath, sceneCameraScreenCapture: true);

            cameraRig.target = originalTarget;
            UnityEngine.Object.Destroy(focusGo);
            lockDamageCircleRecomputes = false;
        }

        /// <summary>
        /// Thin wrapper: the flag tag only shapes the log text and the lowercased file name, here
        /// cantor_halo_cast.png.
        /// </summary>
        private IEnumerator CaptureCantorHaloOnlineCoverage(string outputDirectory)
        {
            return CaptureCantorBuffOnlineCoverage(outputDirectory, skillId: "halo", flagTag: "Halo");
        }

        /// <summary>
        /// Same wrapper for blessedArms, whose file name is cantor_blessedarms_cast.png.
        /// </summary>
        private IEnumerator CaptureCantorBlessedArmsOnlineCoverage(string outputDirectory)
        {
            return CaptureCantorBuffOnlineCoverage(outputDirectory, skillId: "blessedArms", flagTag: "BlessedArms");
        }

        private IEnumerator CaptureCantorBuffOnlineCoverage(string outputDirectory, string skillId, string flagTag)
        {
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeCantor{flagTag} requested but simulationRunner/Sim wasn't ready - skipping.");
                yield break;
            }

            Entity casterEntity = simulationRunner.Sim.ResolveEntity(CapturePlayerEntityId);
            // The cast is executed directly on the simulation instead of being submitted, with a
            // self-targeting seed.
            CastSkillCommand cast = new CastSkillCommand(SkillIds.Resolve(skillId), CapturePlayerEntityId, SkillTargeting.Self(UnityEngine.Random.Range(int.MinValue / 2, int.MaxValue / 2)));
            cast.Execute(simulationRunner.Sim);

            // Without a tuning panel nothing after the cast happens, neither the capture nor the
            // MP refill.
            TuningPanelController tuning = CaptureTuningPanelController();
            if (tuning != null)
            {
                tuning.SelectCantorTab();
                // Waits at least 1.2 s of game time, frame by frame; the logged value is the
                // elapsed Time.time, which can exceed 1.2 by part of the last frame.
                float seriesStart = UnityEngine.Time.time;
                while (UnityEngine.Time.time - seriesStart < 1.2f)
                {
                    yield return null;
                }
                float captureSeconds = UnityEngine.Time.time - seriesStart;
                Debug.Log($"VisualSmokeController: Cantor's {skillId} series captured over {captureSeconds:F2}s wall clock (vfx-weave ticket 2's series assertion).");

                string outPath = Path.Combine(outputDirectory, $"cantor_{flagTag.ToLowerInvariant()}_cast.png");
                yield return CaptureAfterSettling(outPath);

                // MP is topped back up to MaxMP after the shot, and only when both stat components
                // are present.
                if (casterEntity != null && casterEntity.Has<DerivedStats>() && casterEntity.Has<ResourceState>())
                {
                    casterEntity.Get<ResourceState>().CurrentMP = casterEntity.Get<DerivedStats>().MaxMP;
                }
            }
        }

        private IEnumerator CaptureCantorSanctifiedShieldOnlineCoverage(string outputDirectory)
        {
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCantorSanctifiedShield requested but simulationRunner/Sim wasn't ready - skipping.");
                yield break;
            }

            CastSkillCommand cast = new CastSkillCommand(SkillIds.Resolve("sanctifiedShield"), CapturePlayerEntityId, SkillTargeting.Self(UnityEngine.Random.Range(int.MinValue / 2, int.MaxValue / 2)));
            cast.Execute(simulationRunner.Sim);

            // Anchor frame 0.44 is set and one frame is yielded before the camera moves.
            SetVfxPreviewAnchorFrame(0.44f);
            yield return null;

            Transform focusTargetBeforeSpawn = cameraRig.target;
            // The focus starts from the current camera target's position, or from the capture
            // player's position when there is no target, shifted 1.25 units along the rig's right
            // axis.
            Vector3 casterWorldPositionBeforeSpawn = cameraRig.target != null ? cameraRig.target.position : CapturePlayerPosition;
            GameObject focusGoForMovers = new GameObject("VisualSmoke_CantorSanctifiedShieldFocus");
            focusGoForMovers.transform.position = casterWorldPositionBeforeSpawn + cameraRig.rig.transform.right * 1.25f;
            cameraRig.target = focusGoForMovers.transform;
            cameraRig.ResetToDefault();

            if (tuningPanel != null) tuningPanel.SelectVfxTab();

            // wardBeforeFirstBoundary, movedStaticBeforeSecondSpark and frozenWard all resolve the
            // same capture player. Each flush passes its StatusEffects with 0.8 and is skipped
            // when the entity or the component is missing.
            Entity wardBeforeFirstBoundary = simulationRunner.Sim.ResolveEntity(CapturePlayerEntityId);
            if (wardBeforeFirstBoundary != null && wardBeforeFirstBoundary.Has<StatusEffects>()) Zalrotro.Presentation.Runtime.Vfx.VfxDirector.FlushBubbleBoundary(wardBeforeFirstBoundary.Get<StatusEffects>(), 0.8f);

            // flameSpark starts at the focus position with 425 as its last argument, followed by a
            // zero-delta Tick, a VFX publish at the current sim time and a runner pump; both
            // shield starts below repeat these three calls.
            simulationRunner.Sim.Submit(new Zalrotro.Simulation.Commands.StartSkillCommand(SkillIds.Resolve("flameSpark"), focusGoForMovers.transform.position, 425));
            simulationRunner.Sim.Tick(0d);
            simulationRunner.Sim.PublishVfxEvents(simulationRunner.Sim.CurrentTime);
            PumpRunnerWhileCapturePausedForVisualSmoke();
            // Half a second of game time passes after the spark.
            float firstSparkBoundaryDeadline = UnityEngine.Time.time + 0.5f;
            while (UnityEngine.Time.time < firstSparkBoundaryDeadline) { yield return null; }

            // The anchor frame moves to 0.8, and two frames are yielded before the next flush.
            SetVfxPreviewAnchorFrame(0.8f);
            yield return null;
            yield return null;
            Entity movedStaticBeforeSecondSpark = simulationRunner.Sim.ResolveEntity(CapturePlayerEntityId);
            if (movedStaticBeforeSecondSpark != null && movedStaticBeforeSecondSpark.Has<StatusEffects>()) Zalrotro.Presentation.Runtime.Vfx.VfxDirector.FlushBubbleBoundary(movedStaticBeforeSecondSpark.Get<StatusEffects>(), 0.8f);

            // The focus moves to the runner's transform for World.PlayerEntityId, offset 1.25
            // units to the left; it stays where it is if no transform comes back.
            Transform wardA = simulationRunner.GetEntity(Zalrotro.Simulation.World.PlayerEntityId);
            if (wardA != null) focusGoForMovers.transform.position = wardA.position + cameraRig.rig.transform.right * -1.25f;

            // The first shield start names the capture player; the second, startMonitor, passes
            // only the skill id.
            Zalrotro.Simulation.Commands.StartSkillCommand firstStartMover = new Zalrotro.Simulation.Commands.StartSkillCommand(SkillIds.Resolve("sanctifiedShield"), CapturePlayerEntityId);
            firstStartMover.Execute(simulationRunner.Sim);
            simulationRunner.Sim.Tick(0d);
            simulationRunner.Sim.PublishVfxEvents(simulationRunner.Sim.CurrentTime);
            PumpRunnerWhileCapturePausedForVisualSmoke();
            yield return null;

            Entity frozenWard = simulationRunner.Sim.ResolveEntity(CapturePlayerEntityId);
            if (frozenWard != null && frozenWard.Has<Zalrotro.Simulation.Components.StatusEffects>()) Zalrotro.Presentation.Runtime.Vfx.VfxDirector.FlushBubbleBoundary(frozenWard.Get<Zalrotro.Simulation.Components.StatusEffects>(), 0.8f);

            Zalrotro.Simulation.Commands.StartSkillCommand startMonitor = new Zalrotro.Simulation.Commands.StartSkillCommand(SkillIds.Resolve("sanctifiedShield"));
            startMonitor.Execute(simulationRunner.Sim);
            simulationRunner.Sim.Tick(0d);
            simulationRunner.Sim.PublishVfxEvents(simulationRunner.Sim.CurrentTime);
            PumpRunnerWhileCapturePausedForVisualSmoke();

            // For 12 s of game time the frozenWard boundary is flushed each frame before yielding.
            float monitorWatchdogDeadline = UnityEngine.Time.time + 12f;
            while (UnityEngine.Time.time < monitorWatchdogDeadline)
            {
                if (frozenWard != null && frozenWard.Has<Zalrotro.Simulation.Components.StatusEffects>()) Zalrotro.Presentation.Runtime.Vfx.VfxDirector.FlushBubbleBoundary(frozenWard.Get<Zalrotro.Simulation.Components.StatusEffects>(), 0.8f);
                yield return null;
            }

            // One more frame and 0.35 s of real time pass before the final framing.
            yield return null;
            yield return new WaitForSecondsRealtime(0.35f);

            // Shifts the focus one more unit right and sets the target again so the camera reset
            // uses the moved anchor; the overlay is shown and the circles refreshed just before
            // the capture.
            focusGoForMovers.transform.position = focusGoForMovers.transform.position + cameraRig.rig.transform.right * 1f;
            cameraRig.target = focusGoForMovers.transform;
            cameraRig.ResetToDefault();
            SetDamageCircleOverlayVisible(true);
            RefreshDamageCirclesNow();

            string outPath = Path.Combine(outputDirectory, "cantor_sanctifiedshield_transition_s300.png");
            yield return CaptureAfterSettling(outPath, sceneCameraScreenCapture: true);

            // Restores the earlier target, hides the overlay and destroys the focus object.
            cameraRig.target = focusTargetBeforeSpawn;
            SetDamageCircleOverlayVisible(false);
            UnityEngine.Object.Destroy(focusGoForMovers);
        }

        private IEnumerator CaptureAsceticSpiritsOnlineCoverage(string outputDirectory)
        {
            const string skillId = "ascSpirit";

            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticSpirits requested but simulationRunner/Sim wasn't ready — skipping.");
                yield break;
            }

            CastSkillCommand cast = new CastSkillCommand(
                SkillIds.Resolve(skillId),
                CapturePlayerEntityId,
                SkillTargeting.Self(UnityEngine.Random.Range(int.MinValue / 2, int.MaxValue / 2)));
            cast.Execute(simulationRunner.Sim);

            // Like the sibling captures, a missing tuning panel only skips the tab switch. The
            // player's components are not checked for null before use.
            TuningPanelController tuning = CaptureTuningPanelController();

            if (tuning != null) tuning.SelectAsceticTab();
            yield return new WaitForSecondsRealtime(1.2f);

            Entity player = simulationRunner.Sim.ResolveEntity(CapturePlayerEntityId);
            if (player == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticSpirits requested but the capture player wasn't resolved — skipping.");
                yield break;
            }
            // Max and current HP are read before the hit is queued; the current value is also used
            // to set HP before the second shot.
            float maxHpBefore = player.Get<DerivedStats>().MaxHP;
            float lastHpBeforeHit = player.Get<ResourceState>().CurrentHP;
            // Source id 9103 hits the capture player for 1.1 times the walk breakpoint, 110 for a
            // breakpoint of 100.
            DamageEvent hit = new DamageEvent(new SimEntityId(9103), CapturePlayerEntityId, ResolveSpiritWalkBreakpoint() * 1.1d);
            // Logs -1 spirits or no-location when the player lacks those components.
            Debug.Log($"VisualSmokeController: Ascetic's {skillId} path={hit.SourceSkillId} spirits={(player.Has<AsceticSpirits>() ? player.Get<AsceticSpirits>().CurrentCount : -1)} location={(player.Has<AsceticSpiritLocation>() ? player.Get<AsceticSpiritLocation>().State.ToString() : "no-location")} maxHpBefore={maxHpBefore} lastHpBeforeHit={lastHpBeforeHit}.");
            simulationRunner.Sim.QueueEvent(hit);
            Debug.Log($"VisualSmokeController: Ascetic's {skillId} queued its settled-HUD damage source={hit.SourceEntityId.Value} target={hit.TargetEntityId.Value} amount={hit.Amount} path={hit.SourceSkillId}.");
            Entity capturedPlayer = player;
            // The first shot waits until the player either has no spirit component or is at max
            // tier, or until spirit cues are previewed and PatternRulesNotice is above the
            // breakpoint.
            yield return CaptureWithSimulationTime(
                Path.Combine(outputDirectory, $"{skillId}_normal_full_icons.png"),
                () => !(capturedPlayer.Has<AsceticSpirits>() && capturedPlayer.Get<AsceticSpirits>().CurrentCount < ResolveSpiritMaxTier())
                    || (simulationRunner.Sim.PreviewAsceticSpiritCues().Length > 0
                        && simulationRunner.Sim.PatternRulesNotice() > ResolveSpiritWalkBreakpoint()));

            // Sets HP to a tenth of a breakpoint below the value read before the hit, 500 - 100 *
            // 0.1 = 490; the second shot waits for the pending spirit settle to finish.
            player.Get<ResourceState>().CurrentHP = lastHpBeforeHit - (ResolveSpiritWalkBreakpoint() * 0.1d);
            yield return CaptureWithSimulationTime(
                Path.Combine(outputDirectory, $"{skillId}_normal_anchored.png"),
                () => PendingAsceticSpiritSettleCompleted(simulationRunner.Sim, CapturePlayerEntityId, out _));
        }

        private IEnumerator CaptureAsceticShatterOnlineCoverage(string outputDirectory)
        {
            const string skillId = "ascShatter";
            const string runnerSkillId = "ascShatterRunner";

            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticShatter requested but simulationRunner/Sim wasn't ready — skipping.");
                yield break;
            }

            // Two casts in a row, ascShatter and then ascShatterRunner, each with its own seed.
            CastSkillCommand cast = new CastSkillCommand(
                SkillIds.Resolve(skillId),
                CapturePlayerEntityId,
                SkillTargeting.Self(UnityEngine.Random.Range(int.MinValue / 2, int.MaxValue / 2)));
            cast.Execute(simulationRunner.Sim);
            CastSkillCommand runnerCast = new CastSkillCommand(
                SkillIds.Resolve(runnerSkillId),
                CapturePlayerEntityId,
                SkillTargeting.Self(UnityEngine.Random.Range(int.MinValue / 2, int.MaxValue / 2)));
            runnerCast.Execute(simulationRunner.Sim);

            TuningPanelController tuning = CaptureTuningPanelController();
            if (tuning != null)
            {
                tuning.SelectAsceticTab();
                float seriesStart = UnityEngine.Time.time;
                // Waits 0.9 s of game time after the tab switch.
                while (UnityEngine.Time.time - seriesStart < 0.9f)
                {
                    yield return null;
                }

                // The two shots are taken back to back with no state change between them, under
                // two file names.
                string outPath = Path.Combine(outputDirectory, $"{skillId}_empty_shatter.png");
                yield return CaptureAfterSettling(outPath);
                string normalOutPath = Path.Combine(outputDirectory, $"{skillId}_nonempty_runner_normal_hp.png");
                yield return CaptureAfterSettling(normalOutPath);
            }
        }

        private IEnumerator CaptureAsceticAwakeningOnlineCoverage(string outputDirectory)
        {
            const string skillId = "ascAwakening";
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticAwakening requested but simulationRunner/Sim wasn't ready — skipping.");
                yield break;
            }
            int seed = UnityEngine.Random.Range(int.MinValue / 2, int.MaxValue / 2);
            CastSkillCommand cast = new CastSkillCommand(SkillIds.Resolve(skillId), CapturePlayerEntityId, SkillTargeting.Self(seed));
            cast.Execute(simulationRunner.Sim);
            // Active spirit effects are cleared and HP is set to 60% of max, 600 of 1000.
            Entity casterEntity = simulationRunner.Sim.ResolveEntity(CapturePlayerEntityId);
            casterEntity.Get<SpiritEffects>().Active.Clear();
            casterEntity.Get<ResourceState>().CurrentHP = casterEntity.Get<DerivedStats>().MaxHP * 0.6d;

            TuningPanelController tuning = CaptureTuningPanelController();
            if (tuning != null)
            {
                // One frame, the tab switch, two more frames, then a presentation beat is attached
                // and the simulation is ticked by 0.0005.
                yield return null;
                tuning.SelectAsceticTab();
                yield return null;
                yield return null;

                simulationRunner.Sim.AttachPresentationBeat(new DevicePresentationBeat());
                simulationRunner.Sim.Tick(0.0005d);
            }
        }

        private IEnumerator CaptureAsceticFlashOnlineCoverage(string outputDirectory)
        {
            const string skillId = "ascFlash";
            CastSkillCommand cast = new CastSkillCommand(SkillIds.Resolve(skillId), CapturePlayerEntityId, SkillTargeting.Self(UnityEngine.Random.Range(int.MinValue / 2, int.MaxValue / 2)));
            cast.Execute(simulationRunner.Sim);

            TuningPanelController tuning = CaptureTuningPanelController();
            if (tuning != null)
            {
                yield return null;
                tuning.SelectAsceticTab();
                yield return null;
                // The camera follows a temporary focus at the capture player's position for the
                // capture, then goes back to its earlier target.
                Transform originalTarget = cameraRig.target;
                GameObject focus = new GameObject($"VisualSmoke_{skillId}Focus");
                focus.transform.position = CapturePlayerPosition;
                cameraRig.target = focus.transform;
                cameraRig.ResetToDefault();
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"{skillId}_with_pending_charge_fade.png"));
                cameraRig.target = originalTarget;
                Destroy(focus);
            }
        }

        private IEnumerator CaptureAsceticHaloOnlineCoverage(string outputDirectory)
        {
            const string skillId = "ascHalo";
            CastSkillCommand cast = new CastSkillCommand(SkillIds.Resolve(skillId), CapturePlayerEntityId, SkillTargeting.Self(UnityEngine.Random.Range(int.MinValue / 2, int.MaxValue / 2)));
            cast.Execute(simulationRunner.Sim);

            TuningPanelController tuning = CaptureTuningPanelController();
            if (tuning != null)
            {
                // Captures right after the tab switch, with no focus object.
                yield return null;
                tuning.SelectAsceticTab();
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"{skillId}_active.png"));
            }
        }

        private IEnumerator CaptureAsceticNirvanaOnlineCoverage(string outputDirectory)
        {
            const string skillId = "ascNirvana";
            CastSkillCommand cast = new CastSkillCommand(SkillIds.Resolve(skillId), CapturePlayerEntityId, SkillTargeting.Self(UnityEngine.Random.Range(int.MinValue / 2, int.MaxValue / 2)));
            cast.Execute(simulationRunner.Sim);

            TuningPanelController tuning = CaptureTuningPanelController();
            if (tuning != null)
            {
                // Same layout as the Flash capture: frame, tab, frame, then the shot with the
                // camera on a temporary focus at the player.
                yield return null;
                tuning.SelectAsceticTab();
                yield return null;
                Transform originalTarget = cameraRig.target;
                GameObject focus = new GameObject($"VisualSmoke_{skillId}Focus");
                focus.transform.position = CapturePlayerPosition;
                cameraRig.target = focus.transform;
                cameraRig.ResetToDefault();
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"{skillId}_active.png"));
                cameraRig.target = originalTarget;
                Destroy(focus);
            }
        }

        private IEnumerator CaptureAsceticNirvanaProtectionOnlineCoverage(string outputDirectory)
        {
            const string skillId = "ascNirvanaProtection";
            CastSkillCommand cast = new CastSkillCommand(SkillIds.Resolve(skillId), CapturePlayerEntityId, SkillTargeting.Self(UnityEngine.Random.Range(int.MinValue / 2, int.MaxValue / 2)));
            cast.Execute(simulationRunner.Sim);
            TuningPanelController tuning = CaptureTuningPanelController();
            if (tuning != null)
            {
                // Same as the Halo capture, written as ascNirvanaProtection_active.png.
                yield return null;
                tuning.SelectAsceticTab();
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"{skillId}_active.png"));
            }
        }
    }
}
