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
        IEnumerator RunSmoke(string outputDirectory)
        {
            if (warlockRig != null && simulationRunner != null && simulationRunner.Sim != null)
            {
                cameraRig.ResetToDefault();
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "warlockgame_default_view.png"));

                // This is 28 cells north of the spawn cell. The walk has to last long enough for
                // all four yaw shots to be taken while the player is still moving.
                var northDest = new Cell(simulationRunner.Arena.PlayerSpawnCell.X, simulationRunner.Arena.PlayerSpawnCell.Y + 28);
                simulationRunner.Sim.Submit(new MoveCommand(World.PlayerEntityId, northDest));
                yield return WaitUntilMoving(true, 2f, "the north walk sweep");
                var walkShotNames = new[] { "0_N", "90_W", "180_S", "270_E_mirrored" };
                for (var i = 0; i < 4; i++)
                {
                    // A player who has already stopped only causes a warning. The shot is still
                    // captured so that every file name is produced.
                    if (!simulationRunner.TryGetEntitySnapshot(World.PlayerEntityId, out var sample) || !sample.IsMoving)
                    {
                        Debug.LogWarning($"VisualSmokeController: player stopped moving before warlockgame_walk_yaw{walkShotNames[i]} could be captured — capturing anyway for a complete shot set.");
                    }
                    yield return CaptureWalkShot(outputDirectory, $"warlockgame_walk_yaw{walkShotNames[i]}");
                    // Each 360-unit drag rotates the camera to the next yaw named in
                    // walkShotNames: 0, 90, 180, 270.
                    cameraRig.ApplyDrag(360f);
                }
                // The diagonal sweep reads the player's cell as its origin, so the north walk must
                // finish first. Otherwise the origin would be a cell in mid-walk.
                yield return WaitUntilMoving(false, 8f, "the diagonal walk sweep's start");

                cameraRig.ResetToDefault();
                simulationRunner.TryGetEntitySnapshot(World.PlayerEntityId, out var walkOriginSample);
                var walkOriginCell = walkOriginSample.CurrentCell;
                var diagonalDest = new Cell(walkOriginCell.X + 10, walkOriginCell.Y - 10);
                var walkDiagonalShotNames = new[] { "0_SE_mirrored", "90_SW", "180_NW", "270_NE_mirrored" };
                for (var i = 0; i < 4; i++)
                {
                    // Even legs walk out to the cell 10 east and 10 south of the origin, and odd
                    // legs walk back. Each yaw is captured while a walk is in progress.
                    var dest = i % 2 == 0 ? diagonalDest : walkOriginCell;
                    simulationRunner.Sim.Submit(new MoveCommand(World.PlayerEntityId, dest));
                    yield return WaitUntilMoving(true, 2f, $"warlockgame_walk_yaw{walkDiagonalShotNames[i]}");
                    yield return CaptureWalkShot(outputDirectory, $"warlockgame_walk_yaw{walkDiagonalShotNames[i]}");
                    // Each leg must stop before the next MoveCommand is sent, so every leg starts
                    // from a known end cell.
                    yield return WaitUntilMoving(false, 8f, $"the leg after warlockgame_walk_yaw{walkDiagonalShotNames[i]}");
                    cameraRig.ApplyDrag(360f);
                }
                cameraRig.ResetToDefault();

                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "warlockgame_set_one_hand_shield.png"));

                HeldItemChangedEvent? switched = null;
                void OnSwitchEvents(IReadOnlyList<ISimEvent> events)
                {
                    // After the first match, later drains are ignored, so the first twoHandStaff
                    // change for the player is the one recorded.
                    if (switched.HasValue) return;
                    for (var i = 0; i < events.Count; i++)
                    {
                        if (events[i] is HeldItemChangedEvent e && e.EntityId == World.PlayerEntityId && e.CurrentHeld == "twoHandStaff")
                        {
                            switched = e;
                            return;
                        }
                    }
                }
                simulationRunner.EventsDrained += OnSwitchEvents;
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(World.PlayerEntityId, "twoHandStaff"));
                const float switchTimeoutSeconds = 5f;
                var switchElapsed = 0f;
                while (!switched.HasValue && switchElapsed < switchTimeoutSeconds)
                {
                    yield return null;
                    switchElapsed += Time.deltaTime;
                }
                // The handler is unsubscribed whether or not the switch arrived, so a late event
                // cannot write into this closure after the scene has moved on.
                simulationRunner.EventsDrained -= OnSwitchEvents;
                if (!switched.HasValue)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeWarlockRigGame requested but no HeldItemChangedEvent(twoHandStaff) landed within the timeout — capturing whatever is on screen anyway.");
                }
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "warlockgame_set_two_hand.png"));

                simulationRunner.SubmitCommand(new SetFrozenCommand(World.PlayerEntityId, 5d));
                // Two frames are allowed for the freeze command to be drained and shown before
                // settling begins.
                yield return null;
                yield return null;
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "warlockgame_frozen.png"));
                simulationRunner.SubmitCommand(new SetFrozenCommand(World.PlayerEntityId, 0f));
                yield return new WaitForSecondsRealtime(0.5f);

                simulationRunner.TryGetEntitySnapshot(World.PlayerEntityId, out var castBeforeSample);
                bool castStarted = false, castCompleted = false;
                void OnCastEvents(IReadOnlyList<ISimEvent> events)
                {
                    for (var i = 0; i < events.Count; i++)
                    {
                        if (events[i] is CastStartedEvent s && s.EntityId == World.PlayerEntityId) castStarted = true;
                        else if (events[i] is CastCompletedEvent c && c.EntityId == World.PlayerEntityId) castCompleted = true;
                    }
                }
                simulationRunner.EventsDrained += OnCastEvents;
                // The target is three cells north of the player's current cell, read before the
                // cast. The same sample's MaxHp is used later to revive the player.
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", new Cell(castBeforeSample.CurrentCell.X, castBeforeSample.CurrentCell.Y + 3)));
                const float castTimeoutSeconds = 3f, k1HoldWindowSeconds = 0.2f, k2HoldWindowSeconds = 6f;
                var castEventElapsed = 0f;
                while (!castStarted && castEventElapsed < castTimeoutSeconds)
                {
                    yield return null;
                    castEventElapsed += Time.deltaTime;
                }
                if (!castStarted)
                {
                    Debug.LogWarning("VisualSmokeController: no CastStartedEvent for the player's own iceField cast within the timeout — capturing whatever is on screen anyway.");
                }
                yield return null;
                yield return null;

                // This capture is taken right after the cast starts and two frames have passed, so
                // it catches the cast circle before the K1 hold window begins.
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "warlockgame_cast_circle.png"));

                // This waits up to 0.2 s of real time after the cast starts. If CastCompletedEvent
                // arrives first, the loop stops early and the K1 shot shows the release instead of
                // the hold.
                var k1ElapsedSinceCastStart = 0f;
                while (!castCompleted && k1ElapsedSinceCastStart < k1HoldWindowSeconds)
                {
                    yield return null;
                    k1ElapsedSinceCastStart += Time.unscaledDeltaTime;
                }
                if (castCompleted)
                {
                    Debug.LogWarning("VisualSmokeController: the iceField cast completed before the K1 shot could be taken — warlockgame_cast_k1_hold.png shows the release/stand instead.");
                }
                LogCastShot("warlockgame_cast_k1_hold");
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "warlockgame_cast_k1_hold.png"));

                var k2ElapsedSinceCastStart = 0f;
                // This waits up to 6 s for the cast to finish. On a timeout the K2 shot is still
                // taken after a warning, so the shot set stays complete.
                while (!castCompleted && k2ElapsedSinceCastStart < k2HoldWindowSeconds)
                {
                    yield return null;
                    k2ElapsedSinceCastStart += Time.deltaTime;
                }
                // The handler is removed only here, after both hold waits. Removing it earlier
                // would stop castCompleted from ever being set for the K2 wait.
                simulationRunner.EventsDrained -= OnCastEvents;
                if (!castCompleted)
                {
                    Debug.LogWarning("VisualSmokeController: no CastCompletedEvent for the player's own iceField cast within the timeout — capturing whatever is on screen anyway.");
                }
                // The 0.1 s after completion gives the release pose time to appear on screen
                // before the K2 capture.
                yield return new WaitForSecondsRealtime(0.1f);
                LogCastShot("warlockgame_cast_k2_release");
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "warlockgame_cast_k2_release.png"));

                yield return new WaitForSecondsRealtime(0.5f);
                // Health set to 0 triggers death. The 0.28 s wait lands the collapse shot partway
                // into the fall, and the later settled shot shows the final dead pose.
                simulationRunner.SubmitCommand(new SetHealthCommand(World.PlayerEntityId, 0));
                yield return new WaitForSecondsRealtime(0.28f);
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "warlockgame_dead_collapse.png"));
                yield return new WaitForSecondsRealtime(0.5f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "warlockgame_dead.png"));

                // Setting health back to the MaxHp captured before the cast revives the player at
                // full health, whatever damage happened in between.
                simulationRunner.SubmitCommand(new SetHealthCommand(World.PlayerEntityId, castBeforeSample.MaxHp));
                yield return new WaitForSecondsRealtime(0.3f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "warlockgame_revived.png"));
            }
            else
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeWarlockRigGame requested but warlockRig/simulationRunner wasn't wired (not the real game scene?) — skipping.");
            }
        }

        IEnumerator RunVfxSmoke(string outputDirectory)
        {
            // Combos need a dummy to target. An arena with no dummy spawn cells skips the whole
            // VFX pass.
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeWarlockVfxCombo requested but the arena has no dummySpawnCells — skipping.");
            }
            else
            {
                if (tuningPanel != null) tuningPanel.SetArtSet(VfxArtSet.Redrawn);

                var playerId = World.PlayerEntityId;
                // The combo selects a branch of the switch below and is part of every combo file
                // name. Without --combo it defaults to "a".
                var combo = GetArgValue("--combo") ?? "a";
                EntityId dummyId = default;
                Cell dummyCell = default;
                Transform dummyTransform = null;
                yield return PlaceCasterWestOfDummy("-visualSmokeWarlockVfxCombo", 2, (id, cell, tx) =>
                {
                    dummyId = id;
                    dummyCell = cell;
                    dummyTransform = tx;
                });

                // The caster stands 2 cells west of the dummy, matching the distance given to
                // PlaceCasterWestOfDummy.
                var casterCell = new Cell(dummyCell.X - 2, dummyCell.Y);
                var focus = cameraRig.target;
                var focusProbe = new GameObject("VisualSmoke_Focus_WarlockVfxCombo");
                // The camera focus sits on the cell between caster and dummy, so both stay in
                // frame. The original target is kept in focus and restored at the end.
                focusProbe.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(dummyCell.X - 1, dummyCell.Y), 0f);
                cameraRig.target = focusProbe.transform;
                cameraRig.ResetToDefault();
                yield return new WaitForSecondsRealtime(0.6f);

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
                            // Each map keeps only the last time for a key, so a repeated spawn or
                            // status overwrites the earlier timestamp.
                            case EntitySpawnedEvent sp: spawnAt[sp.SnapshotTypeKey] = Time.time; break;
                            case EntityExpiredEvent ex: expiredAt[ex.TypeKey] = Time.time; break;
                            case CastCompletedEvent cc: completedAt[cc.SkillId] = Time.time; break;
                            case CastStartedEvent cs: startedAt[cs.SkillId] = Time.time; break;
                            case StatusAppliedEvent sa: statusAt[sa.Status.Kind.ToString()] = Time.time; break;
                            case StatusRefreshedEvent sr: statusAt[sr.Status.Kind.ToString()] = Time.time; break;
                            case ShieldGainedEvent sg: statusAt["Shield"] = Time.time; break;
                        }
                    }
                }
                simulationRunner.EventsDrained += OnEvents;

                var dummyBoxes = new List<KeyValuePair<string, int[]>>();
                var casterBoxes = new List<KeyValuePair<string, int[]>>();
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
                    // The old entry is removed first, so the wait below responds only to a spawn
                    // caused by this cast and not to an earlier one with the same key.
                    spawnAt.Remove(skillId);
                    simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, skillId, cell));
                    yield return WaitForSkillComplete(spawnAt, skillId, 8f);
                }
                IEnumerator CaptureComboShot(string suffix)
                {
                    yield return CaptureAfterVfxSettling(Path.Combine(outputDirectory, $"warlockvfx_combo_{combo}{suffix}.png"), dummyBoxes);
                }
                IEnumerator CaptureFrozenShot(string shotName, float t0, float frozenTarget)
                {
                    yield return CaptureAfterVfxSettling(Path.Combine(outputDirectory, $"warlockvfx_{shotName}.png"), dummyBoxes, frozenSoFarOrT0: t0, frozenTarget: frozenTarget);
                }

                switch (combo)
                {
                    case "a":
                        yield return CastAtCellAndWaitForSpawn("mudsnare", dummyCell);
                        yield return new WaitForSecondsRealtime(4.5f);
                        yield return CaptureComboShot("");
                        completedAt.Remove("frostlock");
                        simulationRunner.SubmitCommand(new CastSkillCommand(playerId, "frostlock", dummyId));
                        yield return WaitForSkillComplete(completedAt, "frostlock", 8f);
                        // When the event timed out, the fallback of the current time anchors the
                        // frozen shots to now. The shots are still taken.
                        var frostT0 = completedAt.TryGetValue("frostlock", out var ftRel) ? ftRel : Time.time;
                        // Each frozen shot is timed as t0 plus an offset in seconds. For example,
                        // 0.62 captures 0.62 s after frostlock completed.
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
                        yield return CastAtCellAndWaitForSpawn("unearth", dummyCell);
                        // This indexer throws if unearth never spawned within the 8 s wait.
                        // Branches "a", "c", "d" and "f" use TryGetValue and fall back to
                        // Time.time instead.
                        var unearthT0 = spawnAt["unearth"];
                        yield return CaptureFrozenShot("unearth-on-mud-erupt", unearthT0, 0.42f);
                        yield return CaptureFrozenShot("unearth-on-mud", unearthT0, 0.7f);
                        yield return CaptureFrozenShot("unearth-on-mud-settle", unearthT0, 1.1f);
                        while (Time.time - unearthT0 < 2.9f) yield return null;
                        yield return CaptureComboShot("-p");
                        break;
                    case "c":
                        yield return CaptureComboShot("");
                        yield return CastAtCellAndWaitForSpawn("iceField", dummyCell);
                        var iceT0 = spawnAt["iceField"];
                        yield return CaptureFrozenShot("blizzard-frozen-1", iceT0, 1.5f);
                        yield return CaptureFrozenShot("blizzard-frozen", iceT0, 2.25f);
                        yield return CaptureFrozenShot("blizzard-frozen-3", iceT0, 3f);
                        yield return WaitForSkillComplete(expiredAt, "iceField", 10f);
                        var clearT0 = expiredAt.TryGetValue("iceField", out var clearRel) ? clearRel : Time.time;
                        // These offsets are measured from the iceField expiry, not from its spawn,
                        // so they show the effect clearing.
                        yield return CaptureFrozenShot("clear-c", clearT0, 0.3f);
                        yield return CaptureFrozenShot("clear-p-a", clearT0, 2.2f);
                        yield return CaptureFrozenShot("clear-p-b", clearT0, 2.5f);
                        break;
                    case "d":
                        yield return CastAtCellAndWaitForSpawn("mudsnare", casterCell);
                        yield return new WaitForSecondsRealtime(4.5f);
                        yield return CaptureComboShot("");
                        yield return CastAtCellAndWaitForSpawn("barrier", casterCell);
                        yield return new WaitForSecondsRealtime(4.5f);
                        statusAt.Remove("overcharge");
                        simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, "overcharge"));
                        // overcharge is a self cast, so its start time comes from the status being
                        // applied or refreshed, keyed by the status kind's name.
                        yield return WaitForSkillComplete(statusAt, "overcharge", 8f);
                        var oct = statusAt.TryGetValue("overcharge", out var ocRel) ? ocRel : Time.time;
                        yield return CaptureFrozenShot("barrier-overcharge-mud-1", oct, 0.5f);
                        yield return CaptureFrozenShot("barrier-overcharge-mud", oct, 1.2f);
                        yield return CaptureFrozenShot("barrier-overcharge-mud-3", oct, CantorVfxBodyHeightCells);
                        break;
                    case "f":
                        yield return CastAtCellAndWaitForSpawn("mudsnare", new Cell(dummyCell.X - 1, dummyCell.Y));
                        yield return new WaitForSecondsRealtime(4.5f);
                        yield return CaptureComboShot("");
                        // The dummy is hidden before truesight and shown again after the shots,
                        // leaving it visible for later steps.
                        simulationRunner.SubmitCommand(new SetHiddenCommand(dummyId, true));
                        yield return new WaitForSecondsRealtime(0.3f);
                        startedAt.Remove("truesight");
                        simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, "truesight"));
                        yield return WaitForSkillComplete(startedAt, "truesight", 8f);
                        var truesightT0 = startedAt.TryGetValue("truesight", out var truesightRel) ? truesightRel : Time.time;
                        yield return CaptureFrozenShot("truesight-mud-ring", truesightT0, 0.4f);
                        yield return CaptureFrozenShot("truesight-mud", truesightT0, 2f);
                        yield return CaptureFrozenShot("truesight-mud-2", truesightT0, 2.4f);
                        simulationRunner.SubmitCommand(new SetHiddenCommand(dummyId, false));
                        break;
                    default:
                        Debug.LogWarning($"VisualSmokeController: -visualSmokeWarlockVfxCombo unknown --combo={combo}.");
                        break;
                }

                // Unsubscribing before writing the boxes stops further events from changing the
                // maps during file output.
                simulationRunner.EventsDrained -= OnEvents;
                WriteUnitBoxes(outputDirectory, dummyBoxes, "unit-bbox.json");
                // WriteUnitBoxes always writes to unit-bbox.json, so the dummy boxes are read back
                // into memory before the caster pass overwrites that file.
                var dummyBoxJson = File.ReadAllText(Path.Combine(outputDirectory, "unit-bbox.json"));
                WriteUnitBoxes(outputDirectory, casterBoxes, "unit-bbox.json");
                var casterBoxJson = Path.Combine(outputDirectory, "unit-bbox-caster.json");
                // Clearing any caster file left by an earlier run lets the move succeed on a rerun
                // into the same directory.
                File.Delete(casterBoxJson);
                // The caster boxes are moved out under their own name, and then the dummy JSON is
                // restored as unit-bbox.json. This ordering leaves both files on disk with the
                // dummy set under the default name.
                File.Move(Path.Combine(outputDirectory, "unit-bbox.json"), casterBoxJson);
                File.WriteAllText(Path.Combine(outputDirectory, "unit-bbox.json"), dummyBoxJson);
                yield return new WaitForSecondsRealtime(0.5f);

                cameraRig.target = focus;
                Destroy(focusProbe);
            }
        }
    }
}
