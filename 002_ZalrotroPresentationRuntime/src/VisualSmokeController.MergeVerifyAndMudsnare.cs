/*
 * Coroutines that drive the local player through scripted simulation commands and save screenshots
 * at each visual stage: hurt, dead while stunned, a Mudsnare cast on the player's own cell, and a
 * Mudsnare VFX walk-through that can end in an Unweave. Every stage follows the same pattern. A
 * command is submitted, then the coroutine polls each frame, either the entity snapshot or a flag
 * set from EventsDrained, until a timeout. When the timeout is reached it logs a warning and
 * captures anyway. The Mudsnare routines point cameraRig.target at a temporary focus GameObject
 * and restore the previous target when they finish, and they unsubscribe every EventsDrained
 * handler they added.
 */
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
        /// <summary>
        /// Runs three timed phases on the local player: a hit until IsFlinched, a stun until "stun"
        /// appears in GenericStatuses, and health 0 until IsDead. Each phase waits at most 5
        /// seconds of scaled time, summed from Time.deltaTime. Two screenshots are taken, and the
        /// player's stun and health are reset at the end.
        /// </summary>
        private IEnumerator CaptureMergeVerifyCoverage(string outputDirectory)
        {
            // Without these references none of the commands or snapshots below can run, so the
            // capture is skipped rather than throwing.
            if (warlockRig == null || simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeMergeVerify requested but warlockRig/simulationRunner wasn't wired (not the real game scene?) — skipping.");
                yield break;
            }

            var playerId = World.PlayerEntityId;
            // This first snapshot is kept only for its MaxHp, which is used both to start at full
            // health and to restore health at the end.
            if (!simulationRunner.TryGetEntitySnapshot(playerId, out var original))
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeMergeVerify requested but the local player's own snapshot never arrived — skipping.");
                yield break;
            }

            cameraRig.ResetToDefault();
            simulationRunner.SubmitCommand(new SetHealthCommand(playerId, original.MaxHp));

            // One frame passes between the health reset and the hit, so the two commands go out on
            // separate frames.
            yield return null;
            simulationRunner.SubmitCommand(new DebugHitCommand(playerId, 5));

            var elapsed = 0f;
            while (elapsed < 5f)
            {
                // The loop breaks before elapsed is advanced, so a successful wait always leaves
                // elapsed below 5 and the check after the loop only fires on a real timeout.
                if (simulationRunner.TryGetEntitySnapshot(playerId, out var current) && current.IsFlinched)
                {
                    break;
                }

                yield return null;
                elapsed += Time.deltaTime;
            }

            if (elapsed >= 5f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeMergeVerify requested but IsFlinched never went true after the debug hit — capturing whatever is on screen anyway.");
            }

            cameraRig.ResetToDefault();
            // The camera is reset just before the shot so every capture uses the same default
            // framing.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_mergeverify_00_hurt.png"));

            // Applies the "stun" status with a value of 10. The death step below is submitted
            // while this status is still present, which is the state the second screenshot
            // records.
            simulationRunner.SubmitCommand(new SetStatusCommand(playerId, "stun", 10d));

            var stunAppeared = false;
            elapsed = 0f;
            while (elapsed < 5f)
            {
                if (simulationRunner.TryGetEntitySnapshot(playerId, out var current))
                {
                    // Scans the whole status list by StatusId. A match only sets the flag, and the
                    // outer loop exits after the scan.
                    for (var i = 0; i < current.GenericStatuses.Count; i++)
                    {
                        if (current.GenericStatuses[i].StatusId == "stun")
                        {
                            stunAppeared = true;
                        }
                    }
                }

                if (stunAppeared)
                {
                    break;
                }

                yield return null;
                elapsed += Time.deltaTime;
            }

            if (!stunAppeared)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeMergeVerify requested but Stun never showed up in GenericStatuses — killing anyway.");
            }

            // Setting health to 0 is the kill. It is sent even when the stun never appeared, as
            // the warning above says.
            simulationRunner.SubmitCommand(new SetHealthCommand(playerId, 0));

            elapsed = 0f;
            while (elapsed < 5f)
            {
                if (simulationRunner.TryGetEntitySnapshot(playerId, out var current) && current.IsDead)
                {
                    break;
                }

                yield return null;
                elapsed += Time.deltaTime;
            }

            if (elapsed >= 5f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeMergeVerify requested but IsDead never went true after Hp 0 — capturing whatever is on screen anyway.");
            }

            // Wait for the death animation to play out before capturing.
            yield return new WaitForSecondsRealtime(0.8f);

            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_mergeverify_01_dead_while_stunned.png"));

            // Cleanup submits the stun status with value 0 and restores the original MaxHp. One
            // frame then passes before the coroutine ends.
            simulationRunner.SubmitCommand(new SetStatusCommand(playerId, "stun", 0d));
            simulationRunner.SubmitCommand(new SetHealthCommand(playerId, original.MaxHp));
            yield return null;
        }

        // Pick the local player's own cell, frame it via a cameraRig.target focus object,
        // then fire the actual Mudsnare skill at it (real cast wind-up, real Ground Effect
        // spawn, real Slow applied to the player standing in it) and capture each stage.
        private IEnumerator CaptureMudsnareCoverage(string outputDirectory)
        {
            // The probe's flags are reset and then set from EventsDrained handlers. The wait loops
            // below only read them.
            var probe = new MudsnareState();
            cameraRig.ResetToDefault();
            // Enumerable.First throws InvalidOperationException if no entity has the player's id,
            // so this routine needs the player to exist in the simulation state.
            var playerCell = simulationRunner.Sim.State.Entities
                .First(e => e.Id == World.PlayerEntityId)
                .CurrentCell;

            // The current target is kept so it can be restored once the temporary focus object is
            // destroyed at the end.
            var previousTarget = cameraRig.target;
            var focus = new GameObject(string.Format("VisualSmoke_Focus_Mudsnare_{0}_{1}", playerCell.X, playerCell.Y));
            focus.transform.position = GridWorldMapping.CellCenterToWorld(playerCell, 0f);
            cameraRig.target = focus.transform;
            // ResetToDefault is called again after the target swap, so the default framing is
            // taken around the focus object.
            cameraRig.ResetToDefault();

            probe.spawnedThisAttempt = false;
            probe.slowAppliedThisAttempt = false;
            simulationRunner.EventsDrained += probe.OnGroundEffectEvents;
            // This tuning command sets mudsnare's SkillDurationMs to 8000 (8 s). It is submitted
            // before the cast command below.
            simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillDurationMs, 8000d, "mudsnare", null, -1));

            probe.castStartedThisAttempt = false;
            simulationRunner.EventsDrained += probe.OnCastStartEvents;
            // The target cell is the player's own cell, so the spawned patch lies under the
            // player. The Slow wait further down depends on that.
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "mudsnare", playerCell));

            var castWait = 0f;
            // Waits up to 3 seconds of scaled time. The loop is skipped if the cast-start flag is
            // already true.
            while (!probe.castStartedThisAttempt && castWait < 3f)
            {
                yield return null;
                castWait += Time.deltaTime;
            }

            // The cast-start handler is removed as soon as its wait ends. The ground-effect
            // handler stays subscribed until the Slow wait has finished.
            simulationRunner.EventsDrained -= probe.OnCastStartEvents;
            Debug.Log(string.Format("VisualSmokeController: Mudsnare cast start seen={0} after {1:F2}s.", probe.castStartedThisAttempt, castWait));

            // A short scaled delay after the cast start, so the first shot falls during the
            // wind-up rather than on its first frame.
            yield return new WaitForSeconds(0.2f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_mudsnare_00a_cast_circle_mid_cast.png"));

            var elapsed = 0f;
            // Waits up to 5 seconds for the spawn flag. The patch shot is taken whether or not it
            // arrived.
            while (!probe.spawnedThisAttempt && elapsed < 5f)
            {
                yield return null;
                elapsed += Time.deltaTime;
            }

            if (!probe.spawnedThisAttempt)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeMudsnare requested but the Ground Effect never spawned within the timeout — capturing whatever is on screen anyway.");
            }

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_mudsnare_00_real_patch_spawned.png"));

            elapsed = 0f;
            // Waits up to 3 more seconds for the Slow flag, which is set after the patch exists.
            while (!probe.slowAppliedThisAttempt && elapsed < 3f)
            {
                yield return null;
                elapsed += Time.deltaTime;
            }

            simulationRunner.EventsDrained -= probe.OnGroundEffectEvents;
            if (!probe.slowAppliedThisAttempt)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeMudsnare requested but the player's own Slow status never applied within the timeout — capturing whatever is on screen anyway.");
            }
            else
            {
                Debug.Log("VisualSmokeController: Mudsnare's own Slow landed on the player standing inside it — capturing.");
            }

            // The zoom is applied only for the final Slow shot. Restoring the target below does
            // not undo it.
            cameraRig.ApplyZoom(1000f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_mudsnare_01_real_slow_on_player.png"));

            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        // -visualSmokeMudsnareVfx / -visualSmokeMudsnareSandboxVfx: casts Mudsnare on the
        // first dummy spawn cell and captures its VFX across spawn, walk-through, expiry and
        // (non-sandbox only) an Unweave erosion.
        private IEnumerator CaptureMudsnareVfx(string outputDirectory, bool sandbox)
        {
            // flow carries the per-run state (owner, output folder, player, dummy cell and event
            // timestamps) used by the handler and the shot helpers.
            var flow = new MudsnareCapture();
            flow.owner = this;
            flow.outputDirectory = outputDirectory;
            var flag = sandbox ? "-visualSmokeMudsnareSandboxVfx" : "-visualSmokeMudsnareVfx";

            // The whole sequence is laid out around DummySpawnCells[0], so an arena without dummy
            // cells cannot run it.
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: " + flag + " requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }

            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            flow.playerId = World.PlayerEntityId;
            flow.dummyCell = simulationRunner.Arena.DummySpawnCells[0];
            // The suffix is appended only to the shots taken in both modes ("clear", "full", and
            // the sandbox walk shot), keeping the two modes' files apart.
            var suffix = sandbox ? "-sandbox" : "";

            var previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_MudsnareVfx");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(flow.dummyCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();

            // -1 marks "not seen yet". Each wait loop below keeps polling while its timestamp is
            // still negative.
            flow.spawnedAt = -1f;
            flow.expiredAt = -1f;
            flow.unweaveAt = -1f;
            simulationRunner.EventsDrained += flow.OnEventsDrained;

            // Every move target is offset from the dummy cell. For a dummy at (10,5), the player
            // starts at (6,6), walks to (14,6), and later goes to (12,7) for the Unweave.
            var startCell = new Cell(flow.dummyCell.X - 4, flow.dummyCell.Y + 1);
            simulationRunner.SubmitCommand(new MoveCommand(flow.playerId, startCell));
            yield return WaitForArrival(startCell);
            yield return new WaitForSecondsRealtime(0.6f);

            // The baseline "clear" shot is taken before any cast, using the current Time.time as
            // its reference.
            yield return VfxShot(flow.outputDirectory, "clear" + suffix, Time.time, 0.1f, null, false, false, null, null);

            WriteMudsnareQuad(flow.outputDirectory, flow.dummyCell, 2, suffix);
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(flow.playerId, "mudsnare", flow.dummyCell));

            var elapsed = 0f;
            while (flow.spawnedAt < 0f && elapsed < 6f)
            {
                yield return null;
                elapsed += Time.deltaTime;
            }

            if (flow.spawnedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: " + flag + " Mudsnare never spawned.");
            }

            // flow.t0 is the reference passed to the later shots. If the spawn never arrived it
            // stays -1.
            flow.t0 = flow.spawnedAt;
            if (!sandbox)
            {
                yield return VfxShot(flow.outputDirectory, "spread", flow.t0, 0.15f, null, false, false, null, null);
            }

            yield return VfxShot(flow.outputDirectory, "full" + suffix, flow.t0, 1f, null, false, false, null, null);

            if (!sandbox)
            {
                cameraRig.ApplyZoom(4f);
                yield return VfxShot(flow.outputDirectory, "bubbles", flow.t0, 2.6f, null, false, false, null, null);
                yield return VfxShot(flow.outputDirectory, "bubbles-2", flow.t0, 3.4f, null, false, false, null, null);
                cameraRig.ResetToDefault();
            }

            // The walk runs from X-4 to X+4 along row Y+1, so the player passes the dummy's column
            // while moving.
            var walkTarget = new Cell(flow.dummyCell.X + 4, flow.dummyCell.Y + 1);
            simulationRunner.SubmitCommand(new MoveCommand(flow.playerId, walkTarget));

            if (sandbox)
            {
                // Sandbox mode takes a single walk shot at the dummy's column. The full mode takes
                // three shots, at X-1, X and X+1.
                yield return flow.WalkShot("walk-sandbox", flow.dummyCell.X);
            }
            else
            {
                yield return flow.WalkShot("walk-1", flow.dummyCell.X - 1);
                yield return flow.WalkShot("walk-2", flow.dummyCell.X);
                yield return flow.WalkShot("walk-3", flow.dummyCell.X + 1);

                // The result of TryGetEntitySnapshot is not checked. standing is read as returned.
                simulationRunner.TryGetEntitySnapshot(flow.playerId, out var standing);
                // The caster stands one column right of wherever the walk has brought it so far.
                var standCell = new Cell(standing.CurrentCell.X + 1, standing.CurrentCell.Y);
                simulationRunner.SubmitCommand(new MoveCommand(flow.playerId, standCell));
                yield return WaitForArrival(standCell);
                yield return new WaitForSecondsRealtime(1.5f);

                Debug.Log(string.Format(
                    "VisualSmokeController: Warlock VFX capture stand caster cell {0},{1} at +{2:0.00}s since the spawn; live ripples {3}.",
                    standCell.X,
                    standCell.Y,
                    Time.time - flow.t0,
                    LiveMudRipples()));
                // The screenshot is saved after WaitForEndOfFrame, so it holds the fully rendered
                // frame.
                yield return new WaitForEndOfFrame();
                SaveShot(Path.Combine(flow.outputDirectory, "stand.png"));

                elapsed = 0f;
                // Waits up to 40 seconds of scaled time for the patch to expire before the
                // "expire" shot, which is timed from expiredAt.
                while (flow.expiredAt < 0f && elapsed < 40f)
                {
                    yield return null;
                    elapsed += Time.deltaTime;
                }

                if (flow.expiredAt < 0f)
                {
                    Debug.LogWarning("VisualSmokeController: " + flag + " the Mudsnare never expired.");
                }

                yield return VfxShot(flow.outputDirectory, "expire", flow.expiredAt, 0.25f, null, false, false, null, null);
                yield return new WaitForSecondsRealtime(1.5f);

                // spawnedAt is cleared so the next loop waits for this second cast's spawn and not
                // the first one. No warning is logged if it is missed.
                flow.spawnedAt = -1f;
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(flow.playerId, "mudsnare", flow.dummyCell));

                elapsed = 0f;
                while (flow.spawnedAt < 0f && elapsed < 6f)
                {
                    yield return null;
                    elapsed += Time.deltaTime;
                }

                var unweaveCell = new Cell(flow.dummyCell.X + 2, flow.dummyCell.Y + 2);
                simulationRunner.SubmitCommand(new MoveCommand(flow.playerId, unweaveCell));
                yield return WaitForArrival(unweaveCell);
                // The player stands at the Unweave cell for 6 real seconds before casting Unweave
                // there.
                yield return new WaitForSecondsRealtime(6f);

                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(flow.playerId, "unweave", unweaveCell));

                elapsed = 0f;
                while (flow.unweaveAt < 0f && elapsed < 6f)
                {
                    yield return null;
                    elapsed += Time.deltaTime;
                }

                if (flow.unweaveAt < 0f)
                {
                    Debug.LogWarning("VisualSmokeController: " + flag + " Unweave never spawned.");
                }

                // Both erosion shots are taken after unweaveAt, at offsets 1.3 and 2.8, one more
                // than a second after the other.
                yield return VfxShot(flow.outputDirectory, "eroded", flow.unweaveAt, 1.3f, null, false, false, null, null);
                yield return VfxShot(flow.outputDirectory, "eroded-clean", flow.unweaveAt, 2.8f, null, false, false, null, null);
            }

            // Both modes reach this unsubscribe, so the handler does not outlive the capture.
            simulationRunner.EventsDrained -= flow.OnEventsDrained;
            yield return new WaitForSecondsRealtime(0.5f);

            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        private sealed partial class MudsnareCastProbe
        {
            /// <summary>
            /// Plain public flags with no logic of their own. Each one is false on a new instance.
            /// </summary>
            public bool spawnedThisAttempt;
            public bool slowAppliedThisAttempt;
            public bool castStartedThisAttempt;
        }

        private sealed partial class MudsnareVfxFlow
        {
            /// <summary>
            /// Public fields with no logic. The float timestamps start at 0 on a new instance until
            /// a caller assigns them.
            /// </summary>
            public VisualSmokeController owner;
            public string outputDirectory;
            public EntityId playerId;
            public Cell dummyCell;
            public float spawnedAt;
            public float expiredAt;
            public float unweaveAt;
            public float t0;
        }
    }
}
