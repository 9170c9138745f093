/*
 * Runs scripted screenshot captures for visual smoke runs as coroutines. The water-and-fire
 * routine picks a mostly walkable area near the player spawn and points the camera rig at it. It
 * then pauses game time and feeds hand-built simulation events straight into the stillwater
 * visuals controller and the ground-cast marker, saving stills and numbered gif frames after each
 * stage. The other routines submit commands through simulationRunner. They wait on flags set by a
 * per-run state object subscribed to its EventsDrained callback, or on timeouts, before capturing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using GridCell = Zalrotro.Simulation.Grid.Cell;
using Object = UnityEngine.Object;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Captures the stillwater pool and vent effects in a fixed order: telegraph, pool fill,
        /// eruption with hits and statuses, a pool with listed cells, vent commit, warning, jet,
        /// miss, shatter, and a Team.B view. Stills and gif frames are named from the stage, and
        /// gif frames go into a gif folder under outputDirectory.
        /// </summary>
        private IEnumerator CaptureWaterFireVfx(string outputDirectory)
        {
            var scene = new StillwaterGimmickCapture
            {
                outputDirectory = outputDirectory,
                controller = this,
                ctl = FindAnyObjectByType<StillwaterVisualsController>(),
                marker = FindAnyObjectByType<GroundCastTargetMarkerController>(),
            };

            // Without the visuals controller nothing can be shown, so the routine ends before it
            // moves the camera or pauses time.
            if (scene.ctl == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeWaterFireVfx no StillwaterVisualsController; skipping.");
                yield break;
            }

            // Searches offsets dx -12..12 and dy -2..14 from the spawn for the origin of a 10 by 6
            // cell block (x -1..8, y -1..4) with the fewest non-walkable cells.
            ArenaLayout arena = simulationRunner.Arena;
            GridCell spawn = arena.PlayerSpawnCell;
            int centerX = spawn.X;
            int centerY = spawn.Y + 6;
            // Because bestScore starts at int.MaxValue, the first candidate always replaces the
            // default centre, and only a strictly lower score replaces it after that. On ties, the
            // earliest candidate in dx-then-dy order is kept.
            int bestScore = int.MaxValue;
            for (int dx = -12; dx <= 12; dx++)
                for (int dy = -2; dy <= 14; dy++)
                {
                    int blocked = 0;
                    for (int x = -1; x <= 8; x++)
                        for (int y = -1; y <= 4; y++)
                            if (!arena.IsWalkable(new GridCell(spawn.X + dx + x, spawn.Y + dy + y))) blocked++;
                    // Each blocked cell costs 1000, more than the largest distance term (144 + 64
                    // = 208), so walkability always decides first. Closeness to (spawn.X, spawn.Y
                    // + 6) only breaks ties. For example, an all-walkable block at dx 2, dy 5
                    // scores 0 + 4 + 1 = 5.
                    int score = blocked * 1000 + dx * dx + (dy - 6) * (dy - 6);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        centerX = spawn.X + dx;
                        centerY = spawn.Y + dy;
                    }
                }

            Debug.Log($"VisualSmokeController: -visualSmokeWaterFireVfx pool at ({centerX},{centerY}) spawn ({spawn.X},{spawn.Y})");

            // The focus cell (centerX + 4, centerY + 2) lies near the middle of the scored block,
            // which spans columns centerX-1..centerX+8 and rows centerY-1..centerY+4.
            var focus = new GameObject("VisualSmoke_Focus_WaterFireVfx");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(
                new GridCell(centerX + 4, centerY + 2), 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            // Real-time waits are used because scaled time is set to 0 just below and would stall
            // an ordinary WaitForSeconds.
            yield return new WaitForSecondsRealtime(0.6f);

            scene.owner = World.PlayerEntityId;
            scene.targetCell = new GridCell(centerX, centerY);
            scene.vent = new GridCell(centerX + 7, centerY + 1);
            // Entity 9001 is the one frozen in the eruption stage, and the shatter stage later
            // expires that freeze through iceTarget.
            scene.iceTarget = new EntityId(9001);
            Time.timeScale = 0f;
            // The gif subfolder is created up front so gif frame paths can be written into it.
            Directory.CreateDirectory(Path.Combine(scene.outputDirectory, "gif"));

            // The telegraph stage is optional. When the marker controller exists, it gets a
            // stillwater ground-cast target event, is captured as a still and a gif frame, and is
            // then cleared with a WorldResetEvent so the marker does not carry into later frames.
            if (scene.marker != null)
            {
                scene.marker.HandleEventsForCapture(new ISimEvent[]
                {
                    new GroundCastTargetCellEvent(scene.owner, Team.A, "stillwater", scene.targetCell),
                });
                yield return CinderShot(scene.ShotPath("s1_telegraph"));
                yield return CinderShot(scene.GifFramePath("sw_00_telegraph"));
                scene.marker.HandleEventsForCapture(new ISimEvent[]
                {
                    default(WorldResetEvent),
                });
            }
            else
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeWaterFireVfx no GroundCastTargetMarkerController; S1 skipped.");
            }

            // Pool 1 starts with an empty cell list and is stepped through three fill frames. Only
            // the middle one also names the s2_pool_mid still.
            scene.ctl.HandleEvents(new ISimEvent[]
            {
                scene.PoolEvent(1, Team.A, Array.Empty<GridCell>()),
            });
            yield return scene.Step(0.1f, "sw_01_fill", null);
            yield return scene.Step(0.1f, "sw_02_fill", "s2_pool_mid");
            yield return scene.Step(0.15f, "sw_03_fill", null);

            // One batch delivers the eruption of pool 1 and hits on three entities around the
            // target: 9001 is frozen for 2.0, while 9002 and 9003 are slowed for 3.0. Splash and
            // status visuals therefore begin together.
            scene.ctl.HandleEvents(new ISimEvent[]
            {
                new StillwaterEruptEvent(1, scene.owner, Team.A, scene.targetCell, scene.CurrentTick()),
                scene.HitEvent(9001, new GridCell(centerX + 1, centerY + 1)),
                new StatusAppliedEvent(new EntityId(9001), "freeze", 2.0),
                scene.HitEvent(9002, new GridCell(centerX - 1, centerY + 2)),
                new StatusAppliedEvent(new EntityId(9002), "stillwaterSlow", 3.0),
                scene.HitEvent(9003, new GridCell(centerX + 2, centerY - 1)),
                new StatusAppliedEvent(new EntityId(9003), "stillwaterSlow", 3.0),
            });
            yield return scene.Step(0.1f, "sw_04_erupt", "s4_splash");
            yield return scene.Step(0.15f, "sw_05_erupt", "s3_geyser_peak");

            // Frames 6 to 13 follow the fall at 0.1 each, and only frame 13 also names the
            // eruption_after still.
            for (int frame = 6; frame <= 13; frame++)
            {
                yield return scene.Step(0.1f, $"sw_{frame:00}_fall",
                    frame == 13 ? "eruption_after" : null);
            }

            // Each later stage begins with scene.Clear(). Pool 2 carries three cells, and this
            // stage is advanced 0.3 and captured once, with no gif frames.
            scene.Clear();
            scene.ctl.HandleEvents(new ISimEvent[]
            {
                scene.PoolEvent(2, Team.A, new[]
                {
                    new GridCell(centerX - 1, centerY + 2),
                    new GridCell(centerX + 2, centerY + 2),
                    new GridCell(centerX + 2, centerY - 1),
                }),
            });
            scene.ctl.Advance(0.3f);
            yield return CinderShot(scene.ShotPath("s2_pool_erased"));

            scene.Clear();
            scene.ctl.HandleEvents(new ISimEvent[]
            {
                scene.CommitEvent(Team.A),
            });
            // The commit stage gets one 0.3 step, giving gif frame sv_00 and the v1_committed
            // still.
            yield return scene.Step(0.3f, "sv_00_commit", "v1_committed");

            scene.ctl.HandleEvents(new ISimEvent[]
            {
                scene.ReleaseEvent(Team.A),
            });
            // Six warning frames follow the release, and frame 5 is also saved as v2_warning_late.
            for (int frame = 1; frame <= 6; frame++)
            {
                yield return scene.Step(0.1f, $"sv_{frame:00}_warn",
                    frame == 5 ? "v2_warning_late" : null);
            }

            // The jet fires in the same batch as a hit on entity 9001 at the vent cell.
            scene.ctl.HandleEvents(new ISimEvent[]
            {
                scene.JetEvent(true),
                scene.HitEvent(9001, scene.vent),
            });
            yield return scene.Step(0.1f, "sv_07_jet", null);
            yield return scene.Step(0.15f, "sv_08_jet", "v3_jet_peak");
            for (int frame = 9; frame <= 11; frame++)
            {
                yield return scene.Step(0.15f, $"sv_{frame:00}_jet", null);
            }

            // The miss stage replays commit, release and a jet built with false. It advances the
            // controller directly by 0.3, 0.6 and 0.15 instead of stepping, so it yields one still
            // and no gif frames.
            scene.Clear();
            scene.ctl.HandleEvents(new ISimEvent[]
            {
                scene.CommitEvent(Team.A),
            });
            scene.ctl.Advance(0.3f);
            scene.ctl.HandleEvents(new ISimEvent[]
            {
                scene.ReleaseEvent(Team.A),
            });
            scene.ctl.Advance(0.6f);
            scene.ctl.HandleEvents(new ISimEvent[]
            {
                scene.JetEvent(false),
            });
            scene.ctl.Advance(0.15f);
            yield return CinderShot(scene.ShotPath("v3_miss"));

            scene.Clear();
            scene.ctl.HandleEvents(new ISimEvent[]
            {
                scene.CommitEvent(Team.A),
            });
            scene.ctl.Advance(0.3f);
            scene.ctl.HandleEvents(new ISimEvent[]
            {
                scene.ReleaseEvent(Team.A),
            });
            scene.ctl.Advance(0.6f);
            // The shatter batch hits 9001 at the vent, ends its freeze as Superseded and fires the
            // jet, all in one frame.
            scene.ctl.HandleEvents(new ISimEvent[]
            {
                scene.HitEvent(9001, scene.vent),
                new StatusExpiredEvent(scene.iceTarget, "freeze", StatusExpireReason.Superseded),
                scene.JetEvent(true),
            });
            yield return scene.Step(0.1f, "sv_12_shatter", null);
            yield return scene.Step(0.15f, "sv_13_shatter", "v4_shatter_peak");
            for (int frame = 14; frame <= 18; frame++)
            {
                yield return scene.Step(0.15f, $"sv_{frame:00}_shatter", null);
            }

            // The last stage switches to Team.B with pool 5, putting the commit in the same batch
            // as the pool.
            scene.Clear();
            scene.ctl.HandleEvents(new ISimEvent[]
            {
                scene.PoolEvent(5, Team.B, Array.Empty<GridCell>()),
                scene.CommitEvent(Team.B),
            });
            scene.ctl.Advance(0.3f);
            scene.ctl.HandleEvents(new ISimEvent[]
            {
                scene.ReleaseEvent(Team.B),
            });
            scene.ctl.Advance(0.3f);
            yield return CinderShot(scene.ShotPath("view_theirs"));

            scene.Clear();
            // Scaled time is restored only here, after the final clear.
            Time.timeScale = 1f;
        }

        /// <summary>
        /// Casts the skill for playerId and captures frames at a hold point and at release. The
        /// CastHoldScope is subscribed before the command is submitted, and the waits below read
        /// its started and completed flags.
        /// </summary>
        private IEnumerator AbilityDebugShotRoutine(
            EntityId playerId,
            SkillDefinition skill,
            GridCell dummyCell,
            EntityId dummyId,
            string p,
            string outputDirectory,
            float holdAt)
        {
            var flow = new CastHoldScope
            {
                playerId = playerId,
                started = false,
                completed = false,
            };
            simulationRunner.EventsDrained += flow.ObserveRfxHold;
            // The renderers that exist before the cast are recorded and handed to each
            // ClassFramesYaws call.
            HashSet<Renderer> dummyRenderers = new(Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None));
            // Unit skills target dummyId, and ground skills target the cell four columns to the
            // right of dummyCell. Every other targeting type is cast on self.
            switch (skill.TargetingType)
            {
                case SkillTargetingType.Unit:
                    simulationRunner.SubmitCommand(new CastSkillCommand(flow.playerId, skill.Id, dummyId));
                    break;
                case SkillTargetingType.Ground:
                    simulationRunner.SubmitCommand(new CastSkillAtCellCommand(flow.playerId, skill.Id, new GridCell(dummyCell.X + 4, dummyCell.Y)));
                    break;
                default:
                    simulationRunner.SubmitCommand(new CastSelfSkillCommand(flow.playerId, skill.Id));
                    break;
            }
            Debug.Log($"VisualSmokeController: CFSHOT {p} casts {skill.Id} ({skill.TargetingType}, {skill.BaseCastTimeMs} ms, {skill.ActionType}).");
            // Waits up to 4 for the cast to start. holdAt is then measured in real time from the
            // moment this wait returns.
            yield return ClassFramesWait(() => flow.started, 4f);

            float castBegin = Time.realtimeSinceStartup;
            // If the cast completes before holdAt seconds, the hold shot is skipped and only the
            // release shot is taken. For example, holdAt 0.5 with a 1000 ms cast gives a hold shot
            // about 0.5 s into the cast.
            while (!flow.completed && Time.realtimeSinceStartup - castBegin < holdAt)
                yield return null;
            if (!flow.completed)
                yield return ClassFramesYaws(outputDirectory, $"{p}_hold", false, dummyRenderers);

            yield return ClassFramesWait(() => flow.completed, 8f);
            yield return new WaitForSecondsRealtime(0.08f);
            yield return ClassFramesYaws(outputDirectory, $"{p}_release", false, dummyRenderers);
            // The handler is removed after the release shot, then a 1.5 s real-time gap separates
            // this cast from whatever follows.
            simulationRunner.EventsDrained -= flow.ObserveRfxHold;
            yield return new WaitForSecondsRealtime(1.5f);
        }

        /// <summary>
        /// Sends a class change and waits up to 4 s until both the runner's offline class and the
        /// warlock rig report cls. It then warns if the rig still differs, and only after that
        /// turns on infinite SP when asked.
        /// </summary>
        private IEnumerator T6FrostRoutine(
            EntityId id,
            string cls,
            bool infiniteSp)
        {
            simulationRunner.SubmitCommand(new SetClassCommand(id, cls));
            float t0 = 0f;
            while (t0 < 4f
                && !(simulationRunner.OfflineClassId == cls
                     && warlockRig.ActiveClassId == cls))
            {
                yield return null;
                // Unscaled delta time keeps this timeout counting even while game time is paused.
                t0 += Time.unscaledDeltaTime;
            }

            if (warlockRig.ActiveClassId != cls)
                Debug.LogWarning(
                    $"VisualSmokeController: DDSHOT class {cls} never became active (rig {warlockRig.ActiveClassId}).");

            if (infiniteSp)
                simulationRunner.SubmitCommand(new SetInfiniteSpCommand(id, true));
        }

        /// <summary>
        /// Sets the entity's health to the MaxHp read from its snapshot, then waits 0.6 s in real
        /// time.
        /// </summary>
        private IEnumerator ForceHpFullRoutine(EntityId id)
        {
            simulationRunner.TryGetEntitySnapshot(id, out EntitySnapshot boost);
            simulationRunner.SubmitCommand(new SetHealthCommand(id, boost.MaxHp));

            yield return new WaitForSecondsRealtime(0.6f);
        }

        /// <summary>
        /// Applies a 1-point debug hit, waits for HurtEnter to report a start time, then waits
        /// until t seconds after that before the shot. The name encodes t in hundredths, so t 0.25
        /// gives name_t025.
        /// </summary>
        private IEnumerator HurtShotsRoutine(EntityId id, string dir, string name, float t)
        {
            simulationRunner.SubmitCommand(new DebugHitCommand(id, 1));

            float t0 = -1f;
            yield return HurtEnter(time => t0 = time);
            // If HurtEnter reports nothing, t0 stays -1 and the shot is taken straight away.
            if (t0 >= 0f)
            {
                while (Time.realtimeSinceStartup - t0 < t)
                    yield return null;
            }

            yield return HurtShot(dir, $"{name}_t{Mathf.RoundToInt(t * 100f):D3}");
            yield return new WaitForSecondsRealtime(0.7f);
        }

        /// <summary>
        /// Casts iceField at targetCell for the player and waits up to 12 for it to spawn. It
        /// captures a screenshot at each peak time measured from spawn, and optionally two more
        /// after expiry. With withBox, the player's screen box for each capture is added to boxes
        /// under the file name.
        /// </summary>
        private IEnumerator CantorVisibilityRoutine(
            string prefix,
            GridCell targetCell,
            (float Time, string Name)[] peaks,
            bool withBox,
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int[]>> boxes,
            string outputDirectory,
            bool withClear)
        {
            var state = new IceFieldReplay
            {
                spawned = false,
                expired = false,
                spawnedAt = 0f,
                expiredAt = 0f,
            };
            // With -visualSmokeBlizzardTwoStorms set, every case except C hands the ground effect
            // visuals controller to the replay state; otherwise the state gets null.
            bool footprintOnly = HasFlag("-visualSmokeBlizzardTwoStorms") && prefix != "C";
            state.groundVisuals = footprintOnly
                ? FindAnyObjectByType<GroundEffectVisualsController>()
                : null;
            simulationRunner.EventsDrained += state.OnEventsDrained;

            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", targetCell));
            float spawnWait = 0f;
            // Time.deltaTime is scaled, so this 12 limit advances only while game time runs.
            while (!state.spawned && spawnWait < 12f)
            {
                yield return null;
                spawnWait += Time.deltaTime;
            }

            Debug.Log($"VisualSmokeController: -visualSmokeBlizzardVisibility case {prefix} spawned={state.spawned} at cell {targetCell.X},{targetCell.Y}.");
            (float Time, string Name)[] items = peaks;
            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                float target = item.Time;
                string name = item.Name;
                // Peak times use scaled Time.time from spawnedAt. If the spawn was never seen, the
                // wait is skipped and every peak is captured at once.
                while (state.spawned && Time.time - state.spawnedAt < target)
                    yield return null;

                // Waiting for end of frame lets the current frame finish rendering before the
                // capture is requested.
                yield return new WaitForEndOfFrame();
                // File names join the prefix and the peak name, so prefix C with peak a writes
                // C-a.png.
                string fileName = $"{prefix}-{name}";
                if (withBox && TryGetPlayerScreenBox(out int[] b))
                    boxes.Add(new System.Collections.Generic.KeyValuePair<string, int[]>(fileName, b));

                Debug.Log($"VisualSmokeController: -visualSmokeBlizzardVisibility capture {fileName} at spawn +{Time.time - state.spawnedAt:0.000}s.");
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, $"{fileName}.png"));
            }

            float expiryWait = 0f;
            while (!state.expired && expiryWait < 12f)
            {
                yield return null;
                expiryWait += Time.deltaTime;
            }

            // The handler is removed before the clear shots, which rely only on the already
            // recorded expiredAt.
            simulationRunner.EventsDrained -= state.OnEventsDrained;
            if (!withClear) yield break;

            // Clear shots are timed from expiry: 2 s after, then 2.3 s
            // after.
            items = new[] { (2f, "clear-a"), (2.3f, "clear-b") };
            // If expiry was never observed, both clear shots are taken immediately.
            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                float target = item.Item1;
                string name = item.Item2;
                while (state.expired && Time.time - state.expiredAt < target)
                    yield return null;
                yield return new WaitForEndOfFrame();
                string fileName = $"{prefix}-{name}";
                if (withBox && TryGetPlayerScreenBox(out int[] b))
                    boxes.Add(new System.Collections.Generic.KeyValuePair<string, int[]>(fileName, b));

                Debug.Log($"VisualSmokeController: -visualSmokeBlizzardVisibility capture {fileName} at expiry +{Time.time - state.expiredAt:0.000}s.");
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, $"{fileName}.png"));
            }
        }
    }
}
