/*
 * Three coroutines script screenshot captures: a blizzard ground effect over its lifetime,
 * blizzard visibility around the caster and a dummy, and an online cantor skill cast seen from
 * each client's role. Each one aims the camera rig, submits simulation commands, and tracks
 * progress through a local handler on the runner's EventsDrained callback. It then polls frame by
 * frame against a timeout before writing PNGs into the output directory. Handlers are attached
 * before any command that could raise the awaited events and detached at the end. The two blizzard
 * coroutines also put back the camera target they replaced.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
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
        /// Casts iceField on the first dummy spawn cell and records the times of the cast start,
        /// the ground spawn and the expiry. It then takes cast.png, three shots timed from the
        /// spawn and three timed from the expiry.
        /// </summary>
        private IEnumerator CaptureBlizzardGround(string outputDirectory)
        {
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeBlizzardGround requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }
            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            // The rig follows a Transform, so a temporary empty object at the cell's centre
            // (height 0) serves as its target.
            Cell targetCell = simulationRunner.Arena.DummySpawnCells[0];
            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject("VisualSmoke_Focus_BlizzardGround");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(targetCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();

            bool castStarted = false;
            bool spawned = false;
            bool expired = false;
            float startedAt = 0f;
            float spawnedAt = 0f;
            float expiredAt = 0f;

            // Each flag latches on its first matching event, and later repeats are ignored. The
            // spawn and expiry checks accept any ground effect event, not just ones from iceField.
            void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (!castStarted && simEvent is CastStartedEvent started && started.SkillId == "iceField")
                    {
                        castStarted = true;
                        startedAt = Time.time;
                    }
                    else if (!spawned && simEvent is GroundEffectSpawnedEvent)
                    {
                        spawned = true;
                        spawnedAt = Time.time;
                    }
                    else if (!expired && simEvent is GroundEffectExpiredEvent)
                    {
                        expired = true;
                        expiredAt = Time.time;
                    }
                }
            }

            // Subscribing before the command is submitted means the CastStartedEvent cannot slip
            // past unseen.
            simulationRunner.EventsDrained += OnEventsDrained;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", targetCell));

            float waited = 0f;
            bool castShot = false;
            // Waits up to 12 s of scaled time for the spawn. The cast shot is taken once, on the
            // first frame more than 0.25 s after the cast started, after the frame has finished
            // rendering.
            while (!spawned && waited < 12f)
            {
                yield return null;
                waited += Time.deltaTime;
                if (castStarted && !castShot && Time.time - startedAt > 0.25f)
                {
                    castShot = true;
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "cast.png"));
                }
            }

            // If nothing spawned, spawnedAt is still 0, so the logged duration is not meaningful.
            Debug.Log(string.Format("VisualSmokeController: -visualSmokeBlizzardGround castStarted={0} castShot={1} spawned={2} cast lasted {3:0.000}s.",
                castStarted, castShot, spawned, spawnedAt - startedAt));

            // Each delay counts from spawnedAt. For example, ground-t060 is taken on the first
            // frame where Time.time - spawnedAt ≥ 0.6.
            var groundShots = new[] { (0.1f, "ground-t010"), (0.6f, "ground-t060"), (2f, "ground-peak") };
            foreach (var (delay, label) in groundShots)
            {
                // When no spawn was seen, this wait is skipped, so all three ground shots are
                // taken on consecutive frames.
                while (spawned && Time.time - spawnedAt < delay)
                {
                    yield return null;
                }
                yield return new WaitForEndOfFrame();
                Debug.Log(string.Format("VisualSmokeController: -visualSmokeBlizzardGround capture {0} at spawn +{1:0.000}s.",
                    label, Time.time - spawnedAt));
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, label + ".png"));
            }

            waited = 0f;
            // The same 12 s limit applies to expiry. The counter was reset so the spawn wait's
            // time does not count here.
            while (!expired && waited < 12f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            var residualShots = new[] { (0.2f, "residual-t020"), (0.9f, "residual-t090"), (2f, "clear") };
            foreach (var (delay, label) in residualShots)
            {
                // As with the spawn shots, a missing expiry skips the waits. In that case the
                // logged offset is measured from time 0.
                while (expired && Time.time - expiredAt < delay)
                {
                    yield return null;
                }
                yield return new WaitForEndOfFrame();
                Debug.Log(string.Format("VisualSmokeController: -visualSmokeBlizzardGround capture {0} at expiry +{1:0.000}s (expired={2}).",
                    label, Time.time - expiredAt, expired));
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, label + ".png"));
            }

            // Detaching the handler first stops further callbacks into this finished coroutine's
            // closure. The rig is pointed back at its old target only after a 0.5 s real-time
            // pause.
            simulationRunner.EventsDrained -= OnEventsDrained;
            yield return new WaitForSecondsRealtime(0.5f);
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>
        /// Moves the player three cells along +Y and centres the camera there. It runs three cases
        /// (A on the caster, B about two units ahead along the camera yaw, C on the first dummy),
        /// collecting pixel boxes into unitBoxes, and writes them to unit-bbox.json.
        /// </summary>
        private IEnumerator CaptureBlizzardVisibility(string outputDirectory)
        {
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeBlizzardVisibility requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }
            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            // The held item is recorded only when the two-hand flag is set. The end of the method
            // restores it only if it is non-empty.
            string previousHeldItem = null;
            if (HasFlag("-visualSmokeBlizzardTwoHand"))
            {
                previousHeldItem = simulationRunner.Sim.State.Entities
                    .First(e => e.Id == World.PlayerEntityId).CurrentHeldItemId;
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(World.PlayerEntityId, "twoHandStaff"));
                yield return new WaitForSecondsRealtime(0.6f);
            }

            Cell casterCell = simulationRunner.Sim.State.Entities
                .First(e => e.Id == World.PlayerEntityId).CurrentCell;
            // For a caster at (5, 7), the stand cell is (5, 10).
            Cell standCell = new Cell(casterCell.X, casterCell.Y + 3);
            simulationRunner.SubmitCommand(new MoveCommand(World.PlayerEntityId, standCell));
            bool arrived = false;
            float waited = 0f;
            // Polls the player's snapshot each frame for up to 8 s of scaled time. Arrival means
            // the exact cell equality match.
            while (waited < 8f && !arrived)
            {
                yield return null;
                EntitySnapshot player = simulationRunner.Sim.State.Entities
                    .First(e => e.Id == World.PlayerEntityId);
                arrived = player.CurrentCell.Equals(standCell);
                waited += Time.deltaTime;
            }
            if (!arrived)
            {
                Debug.LogWarning(string.Format("VisualSmokeController: -visualSmokeBlizzardVisibility the caster did not reach {0} within 8 s; the HP bar shots may be hidden by trees.", standCell));
            }
            yield return new WaitForSecondsRealtime(0.5f);

            // Reads the cell again, because the move may have stopped short. The camera then
            // centres on where the player really is.
            casterCell = simulationRunner.Sim.State.Entities
                .First(e => e.Id == World.PlayerEntityId).CurrentCell;
            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject("VisualSmoke_Focus_BlizzardVisibility");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(casterCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            var unitBoxes = new List<KeyValuePair<string, int[]>>();
            var peakShots = new[] { (1.5f, "peak-1"), (2.25f, "peak-2"), (3f, "peak-3") };
            yield return RunBlizzardVisibilityCase("A", casterCell, peakShots, true, true, outputDirectory, unitBoxes);

            // Rotates world forward by the rig's yaw about Y. With a yaw of 0, the ahead point is
            // 2 units along +Z from the caster's cell centre, converted back to a cell.
            Vector3 forward = Quaternion.Euler(0f, cameraRig.YawDegrees, 0f) * Vector3.forward;
            Cell aheadCell = GridWorldMapping.WorldToCell(GridWorldMapping.CellCenterToWorld(casterCell, 0f) + forward * 2f);
            yield return RunBlizzardVisibilityCase("B", aheadCell, peakShots, true, true, outputDirectory, unitBoxes);

            Cell dummyCell = simulationRunner.Arena.DummySpawnCells[0];
            // Reuses the existing focus object, so the rig's target stays the same while its
            // position moves to the dummy.
            focus.transform.position = GridWorldMapping.CellCenterToWorld(dummyCell, 0f);
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.4f);

            var dummyShots = new[] { (0.2f, "pips"), (0.4f, "pips-late"), (0.85f, "pips-late2"), (1.5f, "peak-dummy") };
            // The dummy uses an earlier and denser schedule, starting at 0.2 s, and passes false
            // for both flags.
            yield return RunBlizzardVisibilityCase("C", dummyCell, dummyShots, false, false, outputDirectory, unitBoxes);

            // Builds JSON by hand: one "key": [a, b, c, d] line per entry, where every entry after
            // the first is prefixed by a comma. An empty list yields "{\n}\n". Each box needs at
            // least four elements.
            var json = new StringBuilder("{");
            for (int i = 0; i < unitBoxes.Count; i++)
            {
                int[] box = unitBoxes[i].Value;
                json.Append(i == 0 ? "\n" : ",\n").Append(string.Format("  \"{0}\": [{1}, {2}, {3}, {4}]",
                    unitBoxes[i].Key, box[0], box[1], box[2], box[3]));
            }
            json.Append("\n}\n");
            File.WriteAllText(Path.Combine(outputDirectory, "unit-bbox.json"), json.ToString());

            cameraRig.target = previousTarget;
            Destroy(focus);
            if (!string.IsNullOrEmpty(previousHeldItem))
            {
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(World.PlayerEntityId, previousHeldItem));
            }
        }

        /// <summary>
        /// The client's role comes from its local entity id: 1 is the caster, 2 the ally, and
        /// anything else the enemy. The caster waits for three players and casts skillId on the
        /// ally. Every client captures a before shot, waits for a status on the ally, then captures
        /// a burst shot.
        /// </summary>
        private IEnumerator RunVisualSmokeCantorOnline(string skillId, string flagTag, string outputDirectory)
        {
            if (simulationRunner == null)
            {
                yield break;
            }
            // Paired with RestoreCaptureCovers at the end of the method.
            HideCaptureCovers();

            float waited = 0f;
            // Offline runners skip this loop. Timeouts use unscaled time, so a changed
            // Time.timeScale does not stretch them.
            while (simulationRunner.IsNetworked
                   && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected)
                   && waited < 20f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            waited = 0f;
            // Waits up to 10 s for the local entity to exist, because the id-based role check
            // depends on it.
            while (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out _) && waited < 10f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            EntityId localId = simulationRunner.LocalEntityId;
            // The ally is assumed to be entity 2 on every client.
            EntityId allyId = new EntityId(2);
            bool isCaster = localId.Value == 1;
            string role = isCaster ? "CASTER" : localId.Value == 2 ? "ALLY" : "ENEMY";
            Debug.Log(string.Format("VisualSmokeController: -visualSmokeCantor{0}Online this client is the {1}, localId={2}.",
                flagTag, role, localId.Value));

            bool haloSeen = false;
            var applied = new List<StatusAppliedEvent>();

            // Records every StatusAppliedEvent on the ally, whatever its status id. The first one
            // releases the halo wait below.
            void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is StatusAppliedEvent statusApplied && statusApplied.TargetId.Value == allyId.Value)
                    {
                        applied.Add(statusApplied);
                        haloSeen = true;
                    }
                }
            }

            simulationRunner.EventsDrained += OnEventsDrained;
            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-1000f);

            if (isCaster)
            {
                // The counter grows by the unscaled frame time each iteration. Because the yield
                // sits at the end of the body, the loop checks once per frame for at most about 40
                // s.
                for (float joinWait = 0f; joinWait < 40f; joinWait += Time.unscaledDeltaTime)
                {
                    int players = 0;
                    foreach (EntitySnapshot entity in simulationRunner.State.Entities)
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
                }
                yield return new WaitForSecondsRealtime(6f);
            }

            // With skillId "X" and the caster role, the file is
            // smoke_cantor_x_online_caster_0_before.png.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_cantor_" + skillId.ToLowerInvariant() + "_online_" + role.ToLowerInvariant() + "_0_before.png"));

            // Only the caster issues the cast, and only if the ally's snapshot is available. The
            // click is resolved against the ally's current cell.
            if (isCaster && simulationRunner.TryGetEntitySnapshot(allyId, out EntitySnapshot ally))
            {
                ICommand command = ClickCommandResolver.ResolveSkillCast(
                    simulationRunner.State, localId, skillId, ally.CurrentCell, simulationRunner.Skills, null);
                Debug.Log(string.Format("VisualSmokeController: -visualSmokeCantor{0}Online ally click resolved to {1} target {2} - submitting.",
                    flagTag, command?.GetType().Name, (command as CastSkillCommand?)?.TargetId.Value));
                if (command != null)
                {
                    simulationRunner.SubmitCommand(command);
                }
            }

            float haloWait = 0f;
            // Every role waits here, for up to 90 s. If the timeout is reached, the burst shot is
            // still taken.
            while (!haloSeen && haloWait < 90f)
            {
                yield return null;
                haloWait += Time.unscaledDeltaTime;
            }
            yield return new WaitForSecondsRealtime(0.12f);

            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_cantor_" + skillId.ToLowerInvariant() + "_online_" + role.ToLowerInvariant() + "_1_burst.png"));
            yield return new WaitForSecondsRealtime(1f);

            // The handler stays attached through the extra second after the burst shot, so
            // statuses applied then are included in the log.
            simulationRunner.EventsDrained -= OnEventsDrained;
            foreach (StatusAppliedEvent statusApplied in applied)
            {
                Debug.Log(string.Format("VisualSmokeController: -visualSmokeCantor{0}Online {1} received StatusAppliedEvent target={2} status={3} duration={4}.",
                    flagTag, role, statusApplied.TargetId.Value, statusApplied.StatusId, statusApplied.DurationSeconds));
            }
            RestoreCaptureCovers();
        }
    }
}
