/*
 * Drives scripted visual smoke captures of Cantor skills as coroutines on the partial
 * VisualSmokeController, writing PNG screenshots into a given output directory. Each capture
 * routine follows the same order. It checks its required references and quits early if one is
 * missing, then points the camera rig at a temporary focus object and subscribes a local handler
 * to simulationRunner.EventsDrained that flips flags or records times. It then triggers skills,
 * polls those flags with a timeout before each CaptureAfterSettling call, and finally unsubscribes
 * and restores the camera and covers. The routines cover an offline Weight of Sin cast, VFX
 * gallery playback, a two-client online Windwall/Unweave run and an offline Windwall timeline.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Presentation.Runtime.Vfx;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private IEnumerator CaptureCantorWeightOfSinCoverage(string outputDirectory)
        {
            if (prepPanel == null || simulationRunner == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCantorWeightOfSin requested but prepPanel/simulationRunner weren't wired - skipping.");
                yield break;
            }

            HideCaptureCovers();
            // Cycles the prep panel at most 8 times looking for the "Cantor" class; if it is not
            // reached, the capture carries on with whatever class is current.
            for (int i = 0; prepPanel.CurrentClassId != "Cantor" && i < 8; i++)
                prepPanel.DebugCycleClass();
            yield return new WaitForSecondsRealtime(0.5f);

            if (simulationRunner.Arena.DummySpawnCells == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCantorWeightOfSin: the arena has no Dummy spawn Cell - skipping.");
                yield break;
            }

            var localId = simulationRunner.LocalEntityId;
            // LINQ First throws if the state holds no EnemyDummy entity; the spawn-cell check
            // above does not look at the entity list.
            var dummySnapshot = simulationRunner.State.Entities.First(e => e.Kind == EntityKind.EnemyDummy);
            var focus = new GameObject("VisualSmoke_Focus_WeightOfSin");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(dummySnapshot.CurrentCell, 0f);
            var previousTarget = cameraRig.target;
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            // Camera state is saved before retargeting so the original follow target can be put
            // back once all captures are done.
            cameraRig.ApplyZoom(1000f);

            bool completed = false;
            bool slowSeen = false;
            // Local handler that closes over completed and slowSeen, so the polling loop below
            // sees flags set while events are drained. A slowMove status counts only when its
            // target is this dummy, not any entity.
            void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var e in events)
                {
                    if (e is TeleportedEvent te && te.SkillId == "weightOfSin")
                        completed = true;
                    if (e is StatusAppliedEvent applied && applied.StatusId == "slowMove"
                        && applied.TargetId.Equals(dummySnapshot.Id))
                        slowSeen = true;
                }
            }
            simulationRunner.EventsDrained += OnEvents;
            // Resolves the cast as if the player clicked the dummy's cell. The result can be null,
            // in which case nothing is submitted and the wait below runs its full 15 seconds.
            var command = ClickCommandResolver.ResolveSkillCast(simulationRunner.State, localId, "weightOfSin",
                dummySnapshot.CurrentCell, simulationRunner.Skills, null);
            Debug.Log($"VisualSmokeController: -visualSmokeCantorWeightOfSin enemy click resolved to {command?.GetType().Name} "
                + $"target {(command as CastSkillCommand?)?.TargetId.Value} (dummy id {dummySnapshot.Id.Value}).");
            if (command != null) simulationRunner.SubmitCommand(command);

            float elapsed = 0f;
            // Uses unscaled delta time, so the 15-second limit is real time and does not depend on
            // Time.timeScale.
            while (!completed && elapsed < 15f)
            {
                yield return null;
                elapsed += Time.unscaledDeltaTime;
            }

            Debug.Log($"VisualSmokeController: -visualSmokeCantorWeightOfSin cast completed={completed} after {elapsed:0.0}s.");
            yield return new WaitForSecondsRealtime(0.1f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_weightofsin_00_resolve.png"));

            // The slow visual is captured 1.2 real seconds after the resolve shot and again 3
            // seconds later, so the log line reports whether the real status event arrived before
            // the first slow capture.
            yield return new WaitForSecondsRealtime(1.2f);
            Debug.Log($"VisualSmokeController: -visualSmokeCantorWeightOfSin real StatusAppliedEvent(slowMove) on the Dummy seen={slowSeen}.");
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_weightofsin_01_slow_visual.png"));
            yield return new WaitForSecondsRealtime(3f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_weightofsin_02_slow_visual_later.png"));

            // Unsubscribing stops the closure from running on later drains after this coroutine
            // ends; camera target and covers are restored in the reverse order of setup.
            simulationRunner.EventsDrained -= OnEvents;
            cameraRig.target = previousTarget;
            Destroy(focus);
            RestoreCaptureCovers();
        }

        private IEnumerator CaptureCantorWindwallGallery(string outputDirectory, bool enemy)
        {
            // Waits on scaled game time until baseTime + delay, then captures. For example, with
            // baseTime 10.0 and delay 0.12, the shot is taken on the first frame where Time.time
            // is at least 10.12. If that moment has already passed, the capture happens at once.
            IEnumerator CaptureStage(string stage, float baseTime, float delay)
            {
                while (Time.time < baseTime + delay)
                    yield return null;
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_cantor_windwall_gallery_{stage}.png"));
            }

            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCantorVfxGallery windwall-block requested but vfxGallery/tuningPanel wasn't wired - skipping.");
                yield break;
            }

            float readyTimeout = 5f;
            // Waits up to 5 scaled seconds for the gallery; the capture proceeds even if it never
            // reports ready.
            while (!vfxGallery.IsReady && readyTimeout > 0f)
            {
                yield return null;
                readyTimeout -= Time.deltaTime;
            }

            var previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_CantorWindwallGalleryFocus");
            // The focus height comes from terrain sampling when the gallery has a real simulation
            // runner, otherwise 0.
            focus.transform.position = GridWorldMapping.CellCenterToWorld(vfxGallery.GalleryCell,
                vfxGallery.realSimulationRunner != null
                    ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell)
                    : 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            // Viewer mode is set from the enemy flag here and reset to (false, false) on both exit
            // paths below.
            vfxGallery.SetViewerModeForSmokeCapture(enemy, false);
            vfxGallery.SelectSkill("windwall");
            yield return new WaitForSecondsRealtime(0.3f);

            vfxGallery.FireGroundSpawn();
            float spawnedAt = Time.time;
            // The enemy branch takes a shorter sequence of rise, live, block and expiry shots and
            // returns early after doing its own cleanup.
            if (enemy)
            {
                yield return CaptureStage("en-rise-0.2", spawnedAt, 0.2f);
                yield return CaptureStage("en-live", spawnedAt, 1f);
                vfxGallery.FireBarrierBlock();
                yield return CaptureStage("en-block-0.12", Time.time, 0.12f);
                yield return new WaitForSecondsRealtime(0.5f);
                vfxGallery.FireGroundExpire();
                yield return CaptureStage("en-expiry-0.3", Time.time, 0.3f);
                vfxGallery.SetViewerModeForSmokeCapture(false, false);
                cameraRig.target = previousTarget;
                Destroy(focus);
                yield break;
            }

            yield return CaptureStage("gal-live", spawnedAt, 1f);
            vfxGallery.FireBarrierBlock();
            // All three block captures share one base time, so they land at 0.05, 0.12 and 0.2
            // seconds after the same block rather than accumulating delays.
            float blockedAt = Time.time;
            yield return CaptureStage("gal-block-0.05", blockedAt, 0.05f);
            yield return CaptureStage("gal-block-0.12", blockedAt, 0.12f);
            yield return CaptureStage("gal-block-0.2", blockedAt, 0.2f);
            yield return new WaitForSecondsRealtime(0.6f);

            // Spawns an unweave ground effect over the live windwall; the two erased shots are 0.4
            // and 3.4 seconds after it.
            vfxGallery.FireGroundSpawnAt("unweave", 2, 0, 3.0);
            float erasedAt = Time.time;
            yield return CaptureStage("gal-erased", erasedAt, 0.4f);
            yield return CaptureStage("gal-erased-late", erasedAt, 3.4f);

            // Repeats a spawn then block with the barrier skill so its block can be compared with
            // the windwall block.
            vfxGallery.SelectSkill("barrier");
            yield return new WaitForSecondsRealtime(0.3f);
            vfxGallery.FireGroundSpawn();
            yield return new WaitForSecondsRealtime(0.8f);
            vfxGallery.FireBarrierBlock();
            yield return CaptureStage("gal-barrier-block-0.1", Time.time, 0.1f);

            vfxGallery.SetViewerModeForSmokeCapture(false, false);
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        private IEnumerator CaptureCantorWindwallOnlineCoverage(string outputDirectory)
        {
            if (simulationRunner == null)
                yield break;

            HideCaptureCovers();
            float waited = 0f;
            // The connection wait applies only to networked runners; offline runners skip it
            // immediately. Each of the three waits that follow has its own timeout and resets
            // waited first.
            while (simulationRunner.IsNetworked
                && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected)
                && waited < 10f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            waited = 0f;
            while (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out _) && waited < 5f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            var localId = simulationRunner.LocalEntityId;
            EntityId otherId = default;
            bool foundOther = false;
            waited = 0f;
            // Scans for any Player whose id differs from the local one, checking again each frame
            // for up to 10 real seconds.
            while (!foundOther && waited < 10f)
            {
                foreach (var entity in simulationRunner.State.Entities)
                {
                    if (entity.Kind == EntityKind.Player && !entity.Id.Equals(localId))
                    {
                        otherId = entity.Id;
                        foundOther = true;
                        break;
                    }
                }
                if (foundOther)
                    break;
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            if (!foundOther)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCantorWindwallOnline found no second Player.");
                RestoreCaptureCovers();
                yield break;
            }

            // The lower entity id takes the Cantor role. Both clients compute the same split from
            // the same two ids without exchanging messages, so one casts Windwall and the other
            // casts Unweave.
            bool isCantor = localId.Value < otherId.Value;
            var cantorId = isCantor ? localId : otherId;
            Debug.Log($"VisualSmokeController: -visualSmokeCantorWindwallOnline this client is the "
                + $"{(isCantor ? "CANTOR (casts Windwall)" : "WARLOCK ally (casts Unweave)")} localId={localId.Value}.");

            bool wallSpawned = false;
            bool areaErased = false;
            // Any GroundAreaErasedEvent sets areaErased, whichever skill produced it; only the
            // spawn flag is filtered to windwall.
            void OnOnlineEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var e in events)
                {
                    if (e is GroundEffectSpawnedEvent spawn && spawn.SkillId == "windwall")
                        wallSpawned = true;
                    if (e is GroundAreaErasedEvent)
                        areaErased = true;
                }
            }
            simulationRunner.EventsDrained += OnOnlineEvents;
            // Waits 2 seconds after subscribing so both clients are settled before the cast.
            yield return new WaitForSecondsRealtime(2f);

            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-2f);
            simulationRunner.TryGetEntitySnapshot(cantorId, out var cantor);
            // The wall goes four rows above the Cantor's cell; for example, a Cantor at (5, 7)
            // gives a wall at (5, 11), and the Unweave below then targets (7, 11).
            var wallCell = new Cell(cantor.CurrentCell.X, cantor.CurrentCell.Y + 4);
            Debug.Log($"VisualSmokeController: -visualSmokeCantorWindwallOnline the Cantor starts at {cantor.CurrentCell}, the wall goes to {wallCell}.");
            // Only the Cantor client submits the cast; the other client waits for the spawn event
            // to reach it through the shared event stream.
            if (isCantor)
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(localId, "windwall", wallCell));

            waited = 0f;
            while (!wallSpawned && waited < 10f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }
            Debug.Log($"VisualSmokeController: -visualSmokeCantorWindwallOnline Windwall spawn event seen={wallSpawned} after {waited:0.0}s.");
            yield return new WaitForSecondsRealtime(0.8f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_windwall_00_veil.png"));

            // Only the non-Cantor client casts Unweave, two columns to the right of the wall cell;
            // the Cantor client just waits for the erased event.
            if (!isCantor)
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(localId, "unweave", new Cell(wallCell.X + 2, wallCell.Y)));

            waited = 0f;
            while (!areaErased && waited < 12f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }
            Debug.Log($"VisualSmokeController: -visualSmokeCantorWindwallOnline Unweave area-erased event seen={areaErased} after {waited:0.0}s.");
            yield return new WaitForSecondsRealtime(0.8f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_windwall_01_unweave_hole.png"));
            yield return new WaitForSecondsRealtime(1f);

            simulationRunner.EventsDrained -= OnOnlineEvents;
            RestoreCaptureCovers();
        }

        private IEnumerator CaptureCantorWindwallVfx(string outputDirectory)
        {
            IEnumerator CaptureStage(string stage, float baseTime, float delay)
            {
                while (Time.time < baseTime + delay)
                    yield return null;
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_windwall_{stage}.png"));
            }

            // Needs the offline Sim, because it reads Sim.State directly and moves a second entity
            // by command.
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeWindwallVfx requested but there is no offline simulation - skipping.");
                yield break;
            }

            if (tuningPanel != null)
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);

            var playerId = World.PlayerEntityId;
            var allyId = new EntityId(2);
            var start = simulationRunner.Sim.State.Entities
                .First(e => e.Id.Equals(playerId)).CurrentCell;
            yield return WalkPlayerTo(new Cell(start.X, start.Y + 3), "-visualSmokeWindwallVfx");

            // The player's cell is read again after the walk, since the walk may not end exactly
            // three rows up.
            var castTarget = simulationRunner.Sim.State.Entities
                .First(e => e.Id.Equals(playerId)).CurrentCell;
            // The ally is sent to the cell one row below the cast target; for example, a target at
            // (4, 9) gives an origin of (4, 8). The loop waits up to 12 seconds for it to stop
            // there.
            var origin = new Cell(castTarget.X, castTarget.Y - 1);
            simulationRunner.SubmitCommand(
                new MoveCommand(allyId, origin));
            float waited = 0f;
            while (waited < 12f)
            {
                if (simulationRunner.TryGetEntitySnapshot(allyId, out var aliveCheck)
                    && !aliveCheck.IsMoving
                    && aliveCheck.CurrentCell.Equals(origin))
                    break;
                yield return null;
                waited += Time.deltaTime;
            }

            var previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_WindwallVfx");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(castTarget, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            // Both times use -1 as a "not yet seen" sentinel, and the handler records only the
            // first matching windwall spawn and expiry.
            float spawnedAt = -1f;
            float expiredAt = -1f;
            void OnWindwallEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var e in events)
                {
                    if (spawnedAt < 0f && e is GroundEffectSpawnedEvent spawn
                        && spawn.SkillId == "windwall")
                        spawnedAt = Time.time;
                    if (expiredAt < 0f && e is GroundEffectExpiredEvent expire
                        && expire.SkillId == "windwall")
                        expiredAt = Time.time;
                }
            }
            simulationRunner.EventsDrained += OnWindwallEvents;

            var cantorBoxes = new List<KeyValuePair<string, int[]>>();
            var frontBoxes = new List<KeyValuePair<string, int[]>>();
            // A baseline shot taken 0.3 seconds from now, before the cast.
            yield return CaptureStage("clear-p", Time.time, 0.3f);

            simulationRunner.SubmitCommand(
                new CastSkillAtCellCommand(playerId, "windwall", castTarget));
            waited = 0f;
            while (spawnedAt < 0f && waited < 8f)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            if (spawnedAt < 0f)
                Debug.LogWarning("VisualSmokeController: -visualSmokeWindwallVfx the Windwall never spawned.");

            // If the spawn never arrived, liveBase is -1, so every stage deadline has already
            // passed and the five captures run one after another.
            float liveBase = spawnedAt;
            yield return CaptureStage("rise-0.1", liveBase, 0.1f);
            yield return CaptureStage("rise-0.2", liveBase, 0.2f);
            yield return CaptureStage("rise-0.3", liveBase, 0.3f);
            yield return CaptureStage("live", liveBase, 1.65f);
            yield return CaptureStage("live-2", liveBase, 3f);

            waited = 0f;
            // Waits up to 20 scaled seconds for expiry; the expiry shots are taken only if it was
            // seen.
            while (expiredAt < 0f && waited < 20f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            if (expiredAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeWindwallVfx the Windwall never expired.");
            }
            else
            {
                yield return CaptureStage("expiry-0.2", expiredAt, 0.2f);
                yield return CaptureStage("expiry-0.45", expiredAt, 0.45f);
            }

            simulationRunner.EventsDrained -= OnWindwallEvents;
            WriteUnitBoxes(outputDirectory, cantorBoxes, "unit-bbox.json");
            // Builds JSON by hand, with one line per entry of the form "key": [a, b, c, d]. With
            // no entries the file is "{", a newline, "}" and a newline. With one entry "live"
            // holding [1, 2, 3, 4], it becomes that line between the braces.
            var json = new StringBuilder("{");
            for (int i = 0; i < frontBoxes.Count; i++)
            {
                int[] box = frontBoxes[i].Value;
                json.Append(i == 0 ? "\n" : ",\n")
                    .Append(string.Format("  \"{0}\": [{1}, {2}, {3}, {4}]", frontBoxes[i].Key, box[0], box[1], box[2], box[3]));
            }
            json.Append("\n}\n");
            File.WriteAllText(Path.Combine(outputDirectory, "unit-bbox-front.json"), json.ToString());
            yield return new WaitForSecondsRealtime(0.5f);

            // The camera target is restored last, after both box files are written.
            cameraRig.target = previousTarget;
            Destroy(focus);
        }
    }
}
