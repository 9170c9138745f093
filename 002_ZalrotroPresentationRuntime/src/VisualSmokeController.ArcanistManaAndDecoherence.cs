/*
 * Coroutines for visual smoke runs that stage Arcanist and Templar skill effects, drive the live
 * simulation with commands and save screenshots of the result. Each run hides the tuning and prep
 * panels, steps the prep panel until the Arcanist class is active and points the camera at a
 * temporary focus object. It then submits a command and waits, frame by frame with a timeout, for
 * a flag or timestamp set from drained simulation events before capturing. A timed-out wait only
 * logs a warning and the run goes on. The Templar context keeps per-status apply and expiry times
 * in dictionaries that its cast and end helpers clear before each wait.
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
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        // Shared state of the Templar aura VFX smoke run: event tracking plus its per-status steps.
        private sealed partial class TemplarLinkContext
        {
            /// <summary>
            /// Handles one batch of drained simulation events. For the templar it records Time.time
            /// per status id on apply and on expiry, so a later event with the same id overwrites
            /// the earlier time. Rejections of any skill are logged whoever cast it.
            /// </summary>
            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is StatusAppliedEvent applied && applied.TargetId.Equals(templar))
                    {
                        appliedAt[applied.StatusId] = Time.time;
                    }
                    if (simEvent is StatusExpiredEvent expired && expired.TargetId.Equals(templar))
                    {
                        expiredAt[expired.StatusId] = Time.time;
                    }
                    // Both ends must match, templar as owner and ally as target. The flag is only
                    // ever set here, never cleared.
                    if (simEvent is LinkAppliedEvent link && link.OwnerId.Equals(templar) && link.TargetId.Equals(ally))
                    {
                        linkSeen = true;
                    }
                    if (simEvent is SkillRejectedEvent rejected)
                    {
                        UnityEngine.Debug.Log(string.Format("VisualSmokeController: {0} rejected {1} {2}.", "-visualSmokeTemplarAuraVfx", rejected.SkillId, rejected.Reason));
                    }
                }
            }

            /// <summary>
            /// Passes templarBoxes to the shot. The ally's screen box is stored under the same key
            /// only when the ally can be located, so a missing ally leaves no entry for that key.
            /// </summary>
            internal IEnumerator CaptureShot(string key, float t0, float at)
            {
                yield return owner.VfxShot(outputDirectory, key, t0, at, templarBoxes, true, false, default(Cell?), default(EntityId?));
                if (owner.TryGetTemplarEntityScreenBox(ally, out int[] allyBox))
                {
                    allyBoxes.Add(new KeyValuePair<string, int[]>(key, allyBox));
                }
            }

            internal IEnumerator CastAndWaitForApplied(string statusId)
            {
                // Dropping any earlier time first means the loop below ends only on an apply seen
                // after this cast; a stale entry from a previous cast would end it at once.
                appliedAt.Remove(statusId);
                owner.simulationRunner.SubmitCommand(new CastSelfSkillCommand(templar, statusId));
                float waited = 0f;
                // Polls once a frame for up to about 3 s. Time.deltaTime is scaled game time,
                // unlike the realtime waits used elsewhere in this class.
                while (!appliedAt.ContainsKey(statusId) && waited < 3f)
                {
                    yield return null;
                    waited += Time.deltaTime;
                }
                // A timeout only warns. The caller carries on as if the status had applied.
                if (!appliedAt.ContainsKey(statusId))
                {
                    UnityEngine.Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarAuraVfx " + statusId + " never applied (see the rejected line above).");
                }
            }

            internal IEnumerator EndAndWaitForExpired(string statusId, string shotKey, float shotAfter)
            {
                // Cleared first for the same reason as in the cast helper, so only a fresh expiry
                // ends the wait.
                expiredAt.Remove(statusId);
                // The same command that gives the dummy overcharge with 30 is sent here with 0 on
                // the templar's status. The expiry event it should produce is what the loop waits
                // for.
                owner.simulationRunner.SubmitCommand(new SetStatusCommand(templar, statusId, 0d));
                float waited = 0f;
                while (!expiredAt.ContainsKey(statusId) && waited < 3f)
                {
                    yield return null;
                    waited += Time.deltaTime;
                }
                // A shot is taken only when a key was given and an expiry was actually seen. The
                // recorded expiry time is the reference time and shotAfter the offset.
                if (shotKey != null && expiredAt.TryGetValue(statusId, out float expiredTime))
                {
                    yield return CaptureShot(shotKey, expiredTime, shotAfter);
                }
                yield return new WaitForSecondsRealtime(0.8f);
                // Logged 0.8 s of real time after the end. With buffs null, the shell count prints
                // blank and both presence checks print False, because null != null is false.
                UnityEngine.Debug.Log(string.Format(
                    "VisualSmokeController: {0} after {1} ended: shells={2}, mirror={3}, sharpen={4} (want 0/False/False).",
                    "-visualSmokeTemplarAuraVfx",
                    statusId,
                    buffs?.DebugTemplarShellCount,
                    buffs?.DebugTemplarMirror(templar) != null,
                    buffs?.DebugTemplarSharpen(templar) != null));
            }
        }

        // Switches to Arcanist, places the caster west of the dummy, gives both infinite SP and
        // focuses the camera between them before flagging the capture state as ready.
        private IEnumerator PrepareArcanistManaCapture(ArcanistManaCaptureState state, string flag, int casterDistance)
        {
            // placement.Bind is handed to PlaceCasterWestOfDummy. The steps after it read DummyId
            // and DummyCell from placement.state, so they depend on that call having filled them.
            var placement = new DummyRebind();
            placement.state = state;
            // Any missing dependency exits before anything changes, and state.Ready stays false.
            if (prepPanel == null || simulationRunner == null || simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                UnityEngine.Debug.LogWarning("VisualSmokeController: " + flag + " requested but prepPanel/simulationRunner/dummySpawnCells are missing — skipping.");
                yield break;
            }
            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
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
            // Advances the class at most 8 times and stops as soon as Arcanist is current. Failing
            // to reach it only warns, and setup continues on whatever class is active.
            for (int cycle = 0; prepPanel.CurrentClassId != "Arcanist" && cycle < 8; cycle++)
            {
                prepPanel.DebugCycleClass();
            }
            if (prepPanel.CurrentClassId != "Arcanist")
            {
                UnityEngine.Debug.LogWarning("VisualSmokeController: " + flag + " never reached Arcanist (ended on " + prepPanel.CurrentClassId + ").");
            }
            yield return new WaitForSecondsRealtime(0.3f);

            EntityId playerId = World.PlayerEntityId;
            // playerId is read before placement and used for the infinite-SP command afterwards.
            yield return PlaceCasterWestOfDummy(flag, casterDistance, placement.Bind);

            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(playerId, true));
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(placement.state.DummyId, true));
            // The camera's current target is kept on the state before the focus object replaces
            // it.
            placement.state.OriginalTarget = cameraRig.target;
            placement.state.FocusGo = new GameObject("VisualSmoke_Focus_" + flag.TrimStart('-'));
            // The focus sits west of the dummy by half the caster distance, at least one cell, at
            // height 0. Dummy at (10,4) with distance 5 gives 5/2=2, so (8,4). Distance 1 gives 0,
            // raised to 1, so (9,4).
            placement.state.FocusGo.transform.position = GridWorldMapping.CellCenterToWorld(
                new Cell(placement.state.DummyCell.X - Mathf.Max(1, casterDistance / 2), placement.state.DummyCell.Y), 0f);
            cameraRig.target = placement.state.FocusGo.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);
            // Ready is set only after the camera has been reset and allowed 0.6 s to settle.
            placement.state.Ready = true;
        }

        // Combo B: null ground cast over pre-spawned ice field and mudsnare, captured before and during erosion.
        private IEnumerator RunArcanistVfxComboB(string outputDirectory)
        {
            var shots = new ArcanistComboContext();
            shots.outputDirectory = outputDirectory;
            // Without the gallery or tuning panel nothing is created, so there is nothing to
            // restore.
            if (vfxGallery == null || tuningPanel == null)
            {
                UnityEngine.Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistVfxCombo --combo=b needs the VFX gallery player (cycle.sh ... gallery) — skipping.");
                yield break;
            }
            // Waits up to 5 s of scaled time for the gallery and proceeds even if it never reports
            // ready.
            float readyTimeout = 5f;
            while (!vfxGallery.IsReady && readyTimeout > 0f)
            {
                yield return null;
                readyTimeout -= Time.deltaTime;
            }
            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject("VisualSmoke_Focus_ArcanistComboB");
            // The focus height comes from the real runner's terrain sample at the gallery cell, or
            // 0 when there is no runner.
            focus.transform.position = GridWorldMapping.CellCenterToWorld(
                vfxGallery.GalleryCell,
                vfxGallery.realSimulationRunner != null ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell) : 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            vfxGallery.SelectSkill("nullGround");
            yield return new WaitForSecondsRealtime(0.5f);

            // Both ground effects are spawned before the cast, at offsets (0,0) and (3,3). They
            // get 1.2 s of real time so they are already present in the before shot.
            vfxGallery.FireGroundSpawnAt("iceField", 0, 0, 60d);
            vfxGallery.FireGroundSpawnAt("mudsnare", 3, 3, 60d);
            yield return new WaitForSecondsRealtime(1.2f);

            // The before shot is taken relative to now with no offset.
            yield return shots.Shot("before", Time.time, 0f);
            // Both erosion shots use this one cast time, so 0.1 and 0.4 are measured from the cast
            // rather than from when each Shot call begins.
            float castTime = Time.time;
            vfxGallery.FireOverlapDemoNullGroundEnemy();
            yield return shots.Shot("erosion-0.1", castTime, 0.1f);
            yield return shots.Shot("erosion-0.4", castTime, 0.4f);

            // The previous target is restored without ResetToDefault, unlike the setup steps.
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        // Overcharge on the dummy, then a real decoherence cast that dispels it, captured before, mid-cast and after.
        private IEnumerator CaptureArcanistDecoherenceCoverage(string outputDirectory)
        {
            // The probe carries the ids and the flags that its event handlers set during each
            // phase.
            var probe = new DecoherenceDispelContext();
            if (prepPanel == null || simulationRunner == null)
            {
                UnityEngine.Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistDecoherence requested but prepPanel/simulationRunner wasn't wired — skipping.");
                yield break;
            }
            // Both early exits happen before any panel is hidden or focus created, so nothing
            // needs restoring.
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                UnityEngine.Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistDecoherence requested but the arena has no dummySpawnCells — skipping.");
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
            if (prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(false);
            }
            cameraRig.ResetToDefault();
            for (int cycle = 0; prepPanel.CurrentClassId != "Arcanist" && cycle < 8; cycle++)
            {
                prepPanel.DebugCycleClass();
            }
            if (prepPanel.CurrentClassId != "Arcanist")
            {
                UnityEngine.Debug.LogWarning(string.Format("VisualSmokeController: -visualSmokeArcanistDecoherence never reached Arcanist within {0} cycles (ended on {1}) — capturing whatever is on screen anyway.", 8, prepPanel.CurrentClassId));
            }
            yield return new WaitForSecondsRealtime(0.3f);

            probe.localId = World.PlayerEntityId;
            probe.targetCell = simulationRunner.Arena.DummySpawnCells[0];
            // The dummy is taken as the first simulation entity that IsDummyAtTarget accepts for
            // the first spawn cell.
            probe.dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(probe.IsDummyAtTarget).Id;
            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject(string.Format("VisualSmoke_Focus_Decoherence_{0}_{1}", probe.targetCell.X, probe.targetCell.Y));
            focus.transform.position = GridWorldMapping.CellCenterToWorld(probe.targetCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();

            probe.overchargeApplied = false;
            // Each handler is subscribed only for its own wait and removed afterwards, so its flag
            // reflects only events drained in that phase. These waits use unscaled time, so they
            // still advance if the time scale is 0.
            simulationRunner.EventsDrained += probe.OnOverchargeEvents;
            // Overcharge is applied to the dummy with 30 so the decoherence cast has something to
            // remove.
            simulationRunner.SubmitCommand(new SetStatusCommand(probe.dummyId, "overcharge", 30d));
            float overchargeWait = 0f;
            while (!probe.overchargeApplied && overchargeWait < 5f)
            {
                yield return null;
                overchargeWait += Time.unscaledDeltaTime;
            }
            simulationRunner.EventsDrained -= probe.OnOverchargeEvents;
            if (!probe.overchargeApplied)
            {
                UnityEngine.Debug.LogWarning(string.Format("VisualSmokeController: -visualSmokeArcanistDecoherence never observed a real StatusAppliedEvent(\"overcharge\") on the Dummy within {0}s — capturing whatever is on screen anyway.", 5f));
            }
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_arcanist_decoherence_00_overcharge_before.png"));

            // Each flag is reset before its handler is subscribed, so a value left from an earlier
            // run cannot end the wait early.
            probe.castStarted = false;
            simulationRunner.EventsDrained += probe.OnCastEvents;
            // The decoherence cast targets the dummy by id; the local player is the caster.
            simulationRunner.SubmitCommand(new CastSkillCommand(probe.localId, "decoherence", probe.dummyId));
            float castWait = 0f;
            while (!probe.castStarted && castWait < 6f)
            {
                yield return null;
                castWait += Time.unscaledDeltaTime;
            }
            simulationRunner.EventsDrained -= probe.OnCastEvents;
            if (!probe.castStarted)
            {
                UnityEngine.Debug.LogWarning(string.Format("VisualSmokeController: -visualSmokeArcanistDecoherence never observed a real CastStartedEvent(\"decoherence\") within {0}s — capturing whatever is on screen anyway.", 6f));
            }
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_arcanist_decoherence_00b_midcast.png"));

            // No command is sent here. This phase only waits, for up to 6 s, for the cast already
            // started to produce the dispel.
            probe.dispelledOvercharge = false;
            simulationRunner.EventsDrained += probe.OnDispelEvents;
            float dispelWait = 0f;
            while (!probe.dispelledOvercharge && dispelWait < 6f)
            {
                yield return null;
                dispelWait += Time.unscaledDeltaTime;
            }
            simulationRunner.EventsDrained -= probe.OnDispelEvents;
            // The outcome is logged on both paths, before the warning on failure.
            UnityEngine.Debug.Log(string.Format("VisualSmokeController: -visualSmokeArcanistDecoherence mid-capture — dispelledOvercharge={0}.", probe.dispelledOvercharge));
            if (!probe.dispelledOvercharge)
            {
                UnityEngine.Debug.LogWarning(string.Format("VisualSmokeController: -visualSmokeArcanistDecoherence never observed a real Dispelled(overcharge) event within {0}s — capturing whatever is on screen anyway.", 6f));
            }
            // A further 2 s of real time passes before the last capture whether or not the dispel
            // was seen.
            yield return new WaitForSecondsRealtime(2f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_arcanist_decoherence_01_overcharge_removed.png"));

            // Restores the camera target and re-shows the panels hidden at the start. Unlike the
            // Combo B run, the overlay and panels are switched back on.
            cameraRig.target = previousTarget;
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
