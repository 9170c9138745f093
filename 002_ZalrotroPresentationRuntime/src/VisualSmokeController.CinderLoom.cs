/*
 * Runs three scripted cinder loom scenes and saves screenshots of each step to the given
 * directory. CaptureCinderLoom casts plant and ignite through the simulation runner and waits on
 * flags that an observer sets from EventsDrained. CaptureCinderLoomClutter puts a caster next to a
 * dummy, layers several ground effects, then plants and ignites for both sides and captures each
 * phase at default, -1000 and +1000 zoom. CaptureCinderVfx does not use the simulation: it scores
 * nearby cells to pick a spot, then feeds hand-built events into the strike visuals controller
 * while Time.timeScale is 0 and steps it with Advance. Each coroutine sets Time.timeScale back to
 * 1 and removes its handler only when it runs to its end.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Label put into the clutter coroutine's log lines.
        /// </summary>
        private const string visualSmokeCinderLoomClutter = "-visualSmokeCinderLoomClutter";

        /// <summary>
        /// Every wait loop here has a timeout, so an event that never arrives only logs false and
        /// the screenshots are still taken.
        /// </summary>
        private IEnumerator CaptureCinderLoom(string outputDirectory)
        {
            var watch = new CinderObserverScope();
            var waited = 0f;
            // Waits up to 15 seconds for a network connection. Offline runs skip this loop because
            // IsNetworked is false.
            while (simulationRunner.IsNetworked &&
                   (simulationRunner.Network == null || !simulationRunner.Network.IsConnected) &&
                   waited < 15f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            waited = 0f;
            // Waits up to 5 seconds for the local entity to have a snapshot before casting with
            // its id.
            while (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out _) && waited < 5f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            cameraRig.ResetToDefault();
            var caster = simulationRunner.LocalEntityId;
            var playerSpawnCell = simulationRunner.Arena.PlayerSpawnCell;
            // Six cells toward +Y from the spawn, so a spawn at (10,4) gives a target at (10,10).
            var target = new Cell(playerSpawnCell.X, playerSpawnCell.Y + 6);
            // plantSeen below zero means the plant has not been seen. Otherwise it holds a
            // Time.time stamp, which the fade loop below subtracts from.
            watch.plantSeen = -1f;
            watch.telegraphSeen = false;
            watch.impactSeen = false;
            watch.fizzleSeen = false;
            // Subscribed before the command is sent so the cast's events are not missed. The
            // handler is removed at the end of the coroutine.
            simulationRunner.EventsDrained += watch.OnCfObserved;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(caster, "cinderLoomPlant", target));
            waited = 0f;
            while (watch.plantSeen < 0f && waited < 8f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            Debug.Log(
                $"VisualSmokeController: -visualSmokeCinderLoom Plant seeds seen: {watch.plantSeen >= 0f}.");
            yield return new WaitForSecondsRealtime(0.4f);
            yield return CinderShot(Path.Combine(outputDirectory, "cinder_1_seeds.png"));
            // For example, an offline plant seen at Time.time 12.0 keeps the loop running until
            // 17.7. If the plant was never seen, Time.time minus -1 already exceeds the wait after
            // a second or so, and the loop ends almost at once.
            var fadeWait = simulationRunner.IsNetworked ? 2f : 5.7f;
            while (Time.time - watch.plantSeen < fadeWait)
            {
                yield return null;
            }

            yield return CinderShot(Path.Combine(outputDirectory, "cinder_2_seeds_fading.png"));
            // Slowed to 0.3 so the telegraph stays on screen longer. The loops below add
            // unscaledDeltaTime so their 8 second caps stay in real seconds instead of stretching
            // to about 26.7 real seconds at this scale.
            Time.timeScale = 0.3f;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(caster, "cinderLoomIgnite", target));
            waited = 0f;
            while (!watch.telegraphSeen && waited < 8f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            Debug.Log(
                $"VisualSmokeController: -visualSmokeCinderLoom telegraph seen: {watch.telegraphSeen}.");
            yield return new WaitForSecondsRealtime(0.05f);
            yield return CinderShot(Path.Combine(outputDirectory, "cinder_3_telegraph.png"));
            // Realtime waits ignore the 0.3 time scale, so this shot comes one real second after
            // the first telegraph shot.
            yield return new WaitForSecondsRealtime(1f);
            yield return CinderShot(Path.Combine(outputDirectory, "cinder_3b_telegraph_late.png"));
            waited = 0f;
            while (!watch.impactSeen && waited < 8f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            Debug.Log(
                $"VisualSmokeController: -visualSmokeCinderLoom impact seen: {watch.impactSeen}.");
            // Waits one frame after the impact flag before the capture.
            yield return null;
            yield return CinderShot(Path.Combine(outputDirectory, "cinder_4_impact.png"));
            Time.timeScale = 1f;
            // Scaled wait, taken after timeScale is back to 1, so it lasts about 8 seconds.
            yield return new WaitForSeconds(8f);
            // Second plant on the same target. Unlike the first, the loop below waits on the
            // fizzle flag and uses scaled deltaTime, because the time scale is 1 again.
            watch.plantSeen = -1f;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(caster, "cinderLoomPlant", target));
            waited = 0f;
            while (!watch.fizzleSeen && waited < 10f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            Debug.Log(
                $"VisualSmokeController: -visualSmokeCinderLoom fizzle seen: {watch.fizzleSeen}.");
            yield return new WaitForSecondsRealtime(0.2f);
            yield return CinderShot(Path.Combine(outputDirectory, "cinder_5_fizzle.png"));
            yield return new WaitForSecondsRealtime(0.8f);
            yield return CinderShot(Path.Combine(outputDirectory, "cinder_6_after_fizzle.png"));
            simulationRunner.EventsDrained -= watch.OnCfObserved;
        }

        private IEnumerator CaptureCinderLoomClutter(string outputDirectory)
        {
            var clutter = new CinderRepeatScope();
            clutter.owner = this;
            // Without dummy spawn cells there is nowhere to place the caster and dummy, so the
            // scene ends after a warning.
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning(
                    "VisualSmokeController: -visualSmokeCinderLoomClutter the arena has no dummySpawnCells; skipping.");
                yield break;
            }

            // The caster id here comes from World.PlayerEntityId, not from
            // simulationRunner.LocalEntityId as in the first scene.
            var caster = World.PlayerEntityId;
            // Cleared before PlaceCasterWestOfDummy runs with clutter.OnRfxSpawned as its
            // callback. The lines after it read dummyId and dummyCell.
            clutter.dummyId = default;
            clutter.dummyCell = default;
            yield return PlaceCasterWestOfDummy("-visualSmokeCinderLoomClutter", 4, clutter.OnRfxSpawned);
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(caster, true));
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(clutter.dummyId, true));
            // Two cells toward -X from the dummy, so a dummy at (8,5) gives an origin of (6,5).
            // The camera focus is placed there.
            clutter.origin = new Cell(clutter.dummyCell.X - 2, clutter.dummyCell.Y);
            var focus = new GameObject("VisualSmoke_Focus_CinderClutter");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(clutter.origin, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.5f);
            // Counters are zeroed before the handler is added, so the logged totals cover only
            // this scene.
            clutter.spawned = 0;
            clutter.telegraphs = 0;
            simulationRunner.EventsDrained += clutter.OnRfxEvents;
            // Three rounds of paired casts, one from each side, separated by scaled waits of 3.8,
            // 4.5 and 4.5 seconds, about 12.8 seconds at time scale 1 before the cinder plants.
            clutter.CastRfx(caster, "mudsnare", -1, 1);
            clutter.CastRfx(clutter.dummyId, "iceField", 1, -1);
            yield return new WaitForSeconds(3.8f);
            clutter.CastRfx(caster, "starfall", 0, 0);
            clutter.CastRfx(clutter.dummyId, "mudsnare", 1, 1);
            yield return new WaitForSeconds(4.5f);
            clutter.CastRfx(caster, "iceField", -1, -1);
            clutter.CastRfx(clutter.dummyId, "starfall", 0, 0);
            yield return new WaitForSeconds(4.5f);
            Debug.Log(
                $"VisualSmokeController: {visualSmokeCinderLoomClutter} ground effects spawned so far {clutter.spawned}.");
            clutter.CastRfx(caster, "cinderLoomPlant", 0, 0);
            clutter.CastRfx(clutter.dummyId, "cinderLoomPlant", 1, 0);
            yield return new WaitForSeconds(1.2f);
            // The arena's display name goes into each file name, so runs on different arenas write
            // different files.
            var arenaName = ArenaSelection.DisplayName(ArenaSelection.Current);
            yield return CinderShot(Path.Combine(outputDirectory,
                "clutter_" + arenaName + "_1_seeds_default.png"));
            // A zoom of -1000 and then +1000 sets the two extremes that the file names label
            // maxzoom and minzoom. ResetToDefault afterwards restores the default view for the
            // warning phase.
            cameraRig.ApplyZoom(-1000f);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return CinderShot(Path.Combine(outputDirectory,
                "clutter_" + arenaName + "_2_seeds_maxzoom.png"));
            cameraRig.ApplyZoom(1000f);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return CinderShot(Path.Combine(outputDirectory,
                "clutter_" + arenaName + "_3_seeds_minzoom.png"));
            cameraRig.ResetToDefault();
            // Slowed for the warning phase. The wait stops at the first counted telegraph or after
            // 6 unscaled seconds.
            Time.timeScale = 0.3f;
            clutter.CastRfx(caster, "cinderLoomIgnite", 0, 0);
            clutter.CastRfx(clutter.dummyId, "cinderLoomIgnite", 1, 0);
            var waited = 0f;
            while (clutter.telegraphs == 0 && waited < 6f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            yield return new WaitForSecondsRealtime(0.3f);
            yield return CinderShot(Path.Combine(outputDirectory,
                "clutter_" + arenaName + "_4_warning_default.png"));
            cameraRig.ApplyZoom(-1000f);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return CinderShot(Path.Combine(outputDirectory,
                "clutter_" + arenaName + "_5_warning_maxzoom.png"));
            cameraRig.ApplyZoom(1000f);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return CinderShot(Path.Combine(outputDirectory,
                "clutter_" + arenaName + "_6_warning_minzoom.png"));
            Time.timeScale = 1f;
            Debug.Log(
                $"VisualSmokeController: {visualSmokeCinderLoomClutter} telegraphs seen {clutter.telegraphs}, ground effects {clutter.spawned}.");
            simulationRunner.EventsDrained -= clutter.OnRfxEvents;
        }

        private IEnumerator CaptureCinderVfx(string outputDirectory)
        {
            // crossing has to be a value type, because its fields are set on
            // default(CinderStagingScope). It is passed by ref so the helpers work on this same
            // copy.
            var crossing = default(CinderStagingScope);
            crossing.outputDirectory = outputDirectory;
            crossing.host = this;
            // Looks the visuals controller up in the scene. If there is none, the scene ends after
            // a warning.
            crossing.ctl = FindAnyObjectByType<CinderStrikeVisualsController>();
            if (crossing.ctl == null)
            {
                Debug.LogWarning(
                    "VisualSmokeController: -visualSmokeCinderVfx no CinderStrikeVisualsController; skipping.");
                yield break;
            }

            var playerSpawnCell = simulationRunner.Arena.PlayerSpawnCell;
            var arena = simulationRunner.Arena;
            // Offsets from the crossing: the cells of the three rays, ending at (0,0), plus two
            // extra seed spots at (-5,3) and (5,3).
            var west = new[]
            {
                (0, 3), (0, 2), (0, 1), (0, 0),
                (3, -2), (2, -1), (1, -1),
                (-3, -2), (-2, -1), (-1, -1),
                (-5, 3), (5, 3)
            };
            crossing.x0 = playerSpawnCell.X;
            crossing.y0 = playerSpawnCell.Y + 6;
            var best = int.MaxValue;
            // Scans x from -12 to 12 and y from -2 to 14 around the spawn. For each candidate it
            // checks all 12 offsets at three rows (k moves down in Y), which is 36 walkability
            // checks. The score is walls×1000 plus the squared distance from (0,6). The distance
            // term is at most 208, so fewer walls always wins. For example, x=2, y=5 with 1 wall
            // scores 1000+4+1=1005. Because the test is strict, ties keep the earlier candidate in
            // scan order, x first, then y.
            for (var x = -12; x <= 12; x++)
                for (var y = -2; y <= 14; y++)
                {
                    var walls = 0;
                    foreach (var (ox, oy) in west)
                    for (var k = 0; k <= 2; k++)
                        if (!arena.IsWalkable(new Cell(playerSpawnCell.X + x + ox, playerSpawnCell.Y + y + oy - k)))
                            walls++;
                    var score = walls * 1000 + x * x + (y - 6) * (y - 6);
                    if (score >= best)
                    {
                        continue;
                    }

                    best = score;
                    crossing.x0 = playerSpawnCell.X + x;
                    crossing.y0 = playerSpawnCell.Y + y;
                }

            Debug.Log(
                $"VisualSmokeController: -visualSmokeCinderVfx crossing at ({crossing.x0},{crossing.y0}) spawn ({playerSpawnCell.X},{playerSpawnCell.Y})");
            var focus = new GameObject("VisualSmoke_Focus_CinderVfx");
            focus.transform.position =
                GridWorldMapping.CellCenterToWorld(new Cell(crossing.x0, crossing.y0), 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            // Realtime wait, because scaled waits would stall once the time scale is set to 0
            // below.
            yield return new WaitForSecondsRealtime(0.6f);
            crossing.owner = World.PlayerEntityId;
            // Three rays that all end at offset (0,0), the crossing cell.
            crossing.rays = new[]
            {
                new CinderRay(0, 1, new[]
                {
                    CinderCell(0, 3, ref crossing), CinderCell(0, 2, ref crossing), CinderCell(0, 1, ref crossing),
                    CinderCell(0, 0, ref crossing)
                }),
                new CinderRay(1, 2, new[]
                {
                    CinderCell(3, -2, ref crossing), CinderCell(2, -1, ref crossing), CinderCell(1, -1, ref crossing),
                    CinderCell(0, 0, ref crossing)
                }),
                new CinderRay(2, 3, new[]
                {
                    CinderCell(-3, -2, ref crossing), CinderCell(-2, -1, ref crossing), CinderCell(-1, -1, ref crossing),
                    CinderCell(0, 0, ref crossing)
                })
            };
            // Time is frozen, and the controller only moves when Advance is called, so each shot
            // shows a known offset. Seeds appear at 0.5s, the fizzle at 0.75s, the early warning
            // at 0.85s and the late warning at 1.15s.
            Time.timeScale = 0f;
            // Five team A seeds. Seeds 1 to 3 start the three rays, seed 4 has no ray, and seed 5
            // is the one fizzled next, at the same cell.
            crossing.ctl.HandleEvents(new ISimEvent[]
            {
                CinderPlantSpawned(1, Team.A, CinderCell(0, 3, ref crossing), ref crossing),
                CinderPlantSpawned(2, Team.A, CinderCell(3, -2, ref crossing), ref crossing),
                CinderPlantSpawned(3, Team.A, CinderCell(-3, -2, ref crossing), ref crossing),
                CinderPlantSpawned(4, Team.A, CinderCell(-5, 3, ref crossing), ref crossing),
                CinderPlantSpawned(5, Team.A, CinderCell(5, 3, ref crossing), ref crossing)
            });
            crossing.ctl.Advance(0.5f);
            yield return CinderShot(CinderShotPath("seeds", ref crossing));
            crossing.ctl.HandleEvents(new ISimEvent[]
            {
                new CinderSeedFizzleEvent(5, crossing.owner, Team.A, 4, CinderCell(5, 3, ref crossing))
            });
            crossing.ctl.Advance(0.25f);
            yield return CinderShot(CinderShotPath("fizzle", ref crossing));
            HandleCinderTelegraph(Team.A, ref crossing);
            crossing.ctl.Advance(0.1f);
            yield return CinderShot(CinderShotPath("warning-early", ref crossing));
            crossing.ctl.Advance(0.3f);
            yield return CinderShot(CinderShotPath("warning-late", ref crossing));
            // Taken with no Advance after warning-late, so it shows the same controller state.
            yield return CinderShot(CinderShotPath("view-ours", ref crossing));
            // Impact at the crossing cell plus damage on cells of the first two rays and on the
            // crossing. The shots below fall 0.04, 0.1, 0.2 and 1.4 seconds after it.
            crossing.ctl.HandleEvents(new ISimEvent[]
            {
                new CinderStrikeImpactEvent(77, crossing.owner, Team.A, "cinderLoomIgnite",
                    CinderCell(0, 0, ref crossing)),
                CinderDamageDealt(CinderCell(0, 2, ref crossing), ref crossing),
                CinderDamageDealt(CinderCell(2, -1, ref crossing), ref crossing),
                CinderDamageDealt(CinderCell(0, 0, ref crossing), ref crossing)
            });
            crossing.ctl.Advance(0.04f);
            yield return CinderShot(CinderShotPath("rays", ref crossing));
            crossing.ctl.Advance(0.06f);
            yield return CinderShot(CinderShotPath("tiers", ref crossing));
            crossing.ctl.Advance(0.1f);
            yield return CinderShot(CinderShotPath("crossing-peak", ref crossing));
            crossing.ctl.Advance(1.2f);
            yield return CinderShot(CinderShotPath("after", ref crossing));
            // The world reset comes first, so team A's visuals do not mix with the team B round.
            // That round plants only four seeds and has no fizzle.
            crossing.ctl.HandleEvents(new ISimEvent[] { new WorldResetEvent() });
            crossing.ctl.HandleEvents(new ISimEvent[]
            {
                CinderPlantSpawned(1, Team.B, CinderCell(0, 3, ref crossing), ref crossing),
                CinderPlantSpawned(2, Team.B, CinderCell(3, -2, ref crossing), ref crossing),
                CinderPlantSpawned(3, Team.B, CinderCell(-3, -2, ref crossing), ref crossing),
                CinderPlantSpawned(4, Team.B, CinderCell(-5, 3, ref crossing), ref crossing)
            });
            crossing.ctl.Advance(0.1f);
            HandleCinderTelegraph(Team.B, ref crossing);
            crossing.ctl.Advance(0.4f);
            yield return CinderShot(CinderShotPath("view-theirs", ref crossing));
            // Only restored when the coroutine reaches this line. If it stops earlier, the game
            // stays frozen.
            Time.timeScale = 1f;
        }
    }
}
