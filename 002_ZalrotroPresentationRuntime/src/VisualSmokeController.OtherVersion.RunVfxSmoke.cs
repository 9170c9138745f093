/*
 * Runs one scripted Warlock VFX combo, chosen by the --combo argument, against a training dummy,
 * saves screenshots at set moments and then writes the dummy and caster bounding-box files. The
 * caster is placed two cells west of the dummy, and the camera is pointed at the cell between
 * them. A local handler listens to drained simulation events and records the time each spawn,
 * expiry, cast, status or shield event arrived. The combo steps wait on those timestamps and pass
 * them to the capture helpers. The handler is removed and the camera target restored before the
 * routine ends.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zalrotro.Presentation.Runtime.Debug;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Config;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {


        IEnumerator RunVfxSmoke(string outputDirectory)
        {
            // A missing arena and an empty dummy spawn list take the same path: nothing is set up,
            // so there is nothing to restore.
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeWarlockVfxCombo requested but the arena has no dummySpawnCells — skipping.");
            }
            else
            {
                // The art set is switched before any capture, so every shot uses the Redrawn set
                // when a tuning panel exists.
                if (tuningPanel != null) tuningPanel.SetArtSet(VfxArtSet.Redrawn);

                var playerId = World.PlayerEntityId;
                // Without the argument the routine runs combo "a".
                var combo = GetArgValue("--combo") ?? "a";
                EntityId dummyId = default;
                Cell dummyCell = default;
                Transform dummyTransform = null;
                // The callback fills the three locals, so they hold their defaults until this
                // coroutine finishes.
                yield return PlaceCasterWestOfDummy("-visualSmokeWarlockVfxCombo", 2, (id, cell, tx) =>
                {
                    dummyId = id;
                    dummyCell = cell;
                    dummyTransform = tx;
                });

                // The offset of 2 matches the distance passed above. For example, with the dummy
                // at (5,3), the caster cell is (3,3).
                var casterCell = new Cell(dummyCell.X - 2, dummyCell.Y);
                // The previous camera target is kept here and put back at the end.
                var focus = cameraRig.target;
                var focusProbe = new GameObject("VisualSmoke_Focus_WarlockVfxCombo");
                // The probe sits one cell west of the dummy, midway between caster and dummy. With
                // the dummy at (5,3), it is at (4,3).
                focusProbe.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(dummyCell.X - 1, dummyCell.Y), 0f);
                cameraRig.target = focusProbe.transform;
                cameraRig.ResetToDefault();
                yield return new WaitForSecondsRealtime(0.6f);

                // Each map stores the Time.time of the latest matching event. A key that fires
                // again is overwritten, so only the most recent arrival counts.
                var spawnAt = new Dictionary<string, float>();
                var expiredAt = new Dictionary<string, float>();
                var completedAt = new Dictionary<string, float>();
                var startedAt = new Dictionary<string, float>();
                var statusAt = new Dictionary<string, float>();
                void OnEvents(IReadOnlyList<ISimEvent> events)
                {
                    for (var i = 0; i < events.Count; i++)
                    {
                        switch (events[i])
                        {
                            case EntitySpawnedEvent sp: spawnAt[sp.SnapshotTypeKey] = Time.time; break;
                            case EntityExpiredEvent ex: expiredAt[ex.TypeKey] = Time.time; break;
                            case CastCompletedEvent cc: completedAt[cc.SkillId] = Time.time; break;
                            case CastStartedEvent cs: startedAt[cs.SkillId] = Time.time; break;
                            // Applied and refreshed statuses share one key, the status kind's
                            // text, so a refresh also satisfies a wait on that status.
                            case StatusAppliedEvent sa: statusAt[sa.Status.Kind.ToString()] = Time.time; break;
                            case StatusRefreshedEvent sr: statusAt[sr.Status.Kind.ToString()] = Time.time; break;
                            // Every shield gain writes to the same fixed "Shield" key.
                            case ShieldGainedEvent sg: statusAt["Shield"] = Time.time; break;
                        }
                    }
                }
                // Subscribing before any command is sent means no cast event can be missed.
                simulationRunner.EventsDrained += OnEvents;

                var dummyBoxes = new List<KeyValuePair<string, int[]>>();
                var casterBoxes = new List<KeyValuePair<string, int[]>>();
                // Polls once per frame until the key appears or the timeout passes, counting
                // scaled frame time. On timeout it simply ends, so callers that use TryGetValue
                // fall back to the current time.
                IEnumerator WaitForSkillComplete(Dictionary<string, float> map, string skillId, float timeoutSeconds)
                {
                    var elapsed = 0f;
                    while (!map.ContainsKey(skillId) && elapsed < timeoutSeconds)
                    {
                        yield return null;
                        elapsed += Time.deltaTime;
                    }
                }
                IEnumerator CastAtCellAndWaitForSpawn(string skillId, Cell cell)
                {
                    // The old entry is cleared first, because a leftover timestamp from an earlier
                    // cast would end the wait at once.
                    spawnAt.Remove(skillId);
                    simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, skillId, cell));
                    // Spawn events are keyed by snapshot type key, so this wait assumes the
                    // spawned entity's key equals the skill id.
                    yield return WaitForSkillComplete(spawnAt, skillId, 8f);
                }
                IEnumerator CaptureComboShot(string suffix)
                {
                    // The file name carries the combo letter. For example, combo "b" with suffix
                    // "-p" writes warlockvfx_combo_b-p.png.
                    yield return CaptureAfterVfxSettling(Path.Combine(outputDirectory, $"warlockvfx_combo_{combo}{suffix}.png"), dummyBoxes);
                }
                IEnumerator CaptureFrozenShot(string shotName, float t0, float frozenTarget)
                {
                    // Passes the event timestamp and a target value to the capture helper, and
                    // names the file warlockvfx_<shotName>.png.
                    yield return CaptureAfterVfxSettling(Path.Combine(outputDirectory, $"warlockvfx_{shotName}.png"), dummyBoxes, frozenSoFarOrT0: t0, frozenTarget: frozenTarget);
                }

                switch (combo)
                {
                    case "a":
                        // The mud is cast first and given 4.5 s before the baseline shot, then
                        // frostlock is cast at the dummy entity.
                        yield return CastAtCellAndWaitForSpawn("mudsnare", dummyCell);
                        yield return new WaitForSecondsRealtime(4.5f);
                        yield return CaptureComboShot("");
                        completedAt.Remove("frostlock");
                        simulationRunner.SubmitCommand(new CastSkillCommand(playerId, "frostlock", dummyId));
                        yield return WaitForSkillComplete(completedAt, "frostlock", 8f);
                        // Timing is taken from frostlock's completion, and falls back to now if it
                        // never completed.
                        var frostT0 = completedAt.TryGetValue("frostlock", out var ftRel) ? ftRel : Time.time;
                        yield return CaptureFrozenShot("mud-bolt-fly", frostT0, 0.3f);
                        yield return CaptureFrozenShot("mud-bolt", frostT0, 0.62f);
                        yield return CaptureFrozenShot("mud-bolt-2", frostT0, 0.7f);
                        yield return new WaitForSecondsRealtime(1.2f);
                        yield return CaptureComboShot("-p");
                        break;
                    case "b":
                        yield return CastAtCellAndWaitForSpawn("mudsnare", dummyCell);
                        yield return new WaitForSecondsRealtime(4.5f);
                        yield return CaptureComboShot("");
                        // The three frozen shots are timed from the moment unearth spawned.
                        yield return CastAtCellAndWaitForSpawn("unearth", dummyCell);
                        var unearthT0 = spawnAt["unearth"];
                        yield return CaptureFrozenShot("unearth-on-mud-erupt", unearthT0, 0.42f);
                        yield return CaptureFrozenShot("unearth-on-mud", unearthT0, 0.7f);
                        yield return CaptureFrozenShot("unearth-on-mud-settle", unearthT0, 1.1f);
                        while (Time.time - unearthT0 < 2.9f) yield return null;
                        // This line runs once at least 2.9 s of game time have passed since the
                        // unearth spawn.
                        yield return CaptureComboShot("-p");
                        break;
                    case "c":
                        // Unlike the other combos, the baseline shot is taken before anything is
                        // cast.
                        yield return CaptureComboShot("");
                        yield return CastAtCellAndWaitForSpawn("iceField", dummyCell);
                        var iceT0 = spawnAt["iceField"];
                        yield return CaptureFrozenShot("blizzard-frozen-1", iceT0, 1.5f);
                        yield return CaptureFrozenShot("blizzard-frozen", iceT0, 2.25f);
                        yield return CaptureFrozenShot("blizzard-frozen-3", iceT0, 3f);
                        // After the field's shots, the routine waits up to 10 s for it to expire,
                        // and the clear shots are timed from that expiry.
                        yield return WaitForSkillComplete(expiredAt, "iceField", 10f);
                        var clearT0 = expiredAt.TryGetValue("iceField", out var clearRel) ? clearRel : Time.time;
                        yield return CaptureFrozenShot("clear-c", clearT0, 0.3f);
                        yield return CaptureFrozenShot("clear-p-a", clearT0, 2.2f);
                        yield return CaptureFrozenShot("clear-p-b", clearT0, 2.5f);
                        break;
                    case "d":
                        // Both the mud and the barrier go on the caster's own cell.
                        yield return CastAtCellAndWaitForSpawn("mudsnare", casterCell);
                        yield return new WaitForSecondsRealtime(4.5f);
                        yield return CaptureComboShot("");
                        yield return CastAtCellAndWaitForSpawn("barrier", casterCell);
                        yield return new WaitForSecondsRealtime(4.5f);
                        statusAt.Remove("overcharge");
                        simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, "overcharge"));
                        // Overcharge is a self cast, so the wait keys on its status event rather
                        // than a spawn or completion.
                        yield return WaitForSkillComplete(statusAt, "overcharge", 8f);
                        var oct = statusAt.TryGetValue("overcharge", out var ocRel) ? ocRel : Time.time;
                        yield return CaptureFrozenShot("barrier-overcharge-mud-1", oct, 0.5f);
                        yield return CaptureFrozenShot("barrier-overcharge-mud", oct, 1.2f);
                        yield return CaptureFrozenShot("barrier-overcharge-mud-3", oct, 2.3f);
                        break;
                    case "f":
                        // The mud goes on the cell between caster and dummy.
                        yield return CastAtCellAndWaitForSpawn("mudsnare", new Cell(dummyCell.X - 1, dummyCell.Y));
                        yield return new WaitForSecondsRealtime(4.5f);
                        yield return CaptureComboShot("");
                        // The dummy is hidden before truesight, and the short pause lets the hide
                        // command apply.
                        simulationRunner.SubmitCommand(new SetHiddenCommand(dummyId, true));
                        yield return new WaitForSecondsRealtime(0.3f);
                        startedAt.Remove("truesight");
                        simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, "truesight"));
                        yield return WaitForSkillComplete(startedAt, "truesight", 8f);
                        var truesightT0 = startedAt.TryGetValue("truesight", out var truesightRel) ? truesightRel : Time.time;
                        yield return CaptureFrozenShot("truesight-mud-ring", truesightT0, 0.4f);
                        yield return CaptureFrozenShot("truesight-mud", truesightT0, 2f);
                        yield return CaptureFrozenShot("truesight-mud-2", truesightT0, 2.4f);
                        // The dummy is made visible again, so it is not left hidden after the
                        // combo.
                        simulationRunner.SubmitCommand(new SetHiddenCommand(dummyId, false));
                        break;
                    default:
                        // An unknown letter takes no captures, but the box files are still written
                        // below.
                        Debug.LogWarning($"VisualSmokeController: -visualSmokeWarlockVfxCombo unknown --combo={combo}.");
                        break;
                }

                // Unsubscribing first stops later events from changing the maps, and the handler
                // does not outlive this run.
                simulationRunner.EventsDrained -= OnEvents;
                // Both lists go through the same fixed file name, so the dummy JSON is read into
                // memory before the caster list overwrites that file.
                WriteUnitBoxes(outputDirectory, dummyBoxes, "unit-bbox.json");
                var dummyBoxJson = File.ReadAllText(Path.Combine(outputDirectory, "unit-bbox.json"));
                WriteUnitBoxes(outputDirectory, casterBoxes, "unit-bbox.json");
                var casterBoxJson = Path.Combine(outputDirectory, "unit-bbox-caster.json");
                // The existing caster file is deleted first, because File.Move fails when its
                // destination already exists.
                File.Delete(casterBoxJson);
                File.Move(Path.Combine(outputDirectory, "unit-bbox.json"), casterBoxJson);
                // The dummy boxes are restored under the shared name after the caster file is
                // moved away.
                File.WriteAllText(Path.Combine(outputDirectory, "unit-bbox.json"), dummyBoxJson);
                yield return new WaitForSecondsRealtime(0.5f);

                // Restoring the saved target before destroying the probe keeps the camera from
                // following a destroyed transform.
                cameraRig.target = focus;
                Destroy(focusProbe);
            }
        }
    }
}
