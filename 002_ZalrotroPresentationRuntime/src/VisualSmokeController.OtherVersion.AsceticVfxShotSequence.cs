/*
 * Captures the Ascetic Flash teleport in the offline simulation. It scans three rows from the
 * player's cell for the longest walkable run, walks there, sizes the long Flash from that run and
 * places four enemies around the new position, then steers a temporary camera anchor along world
 * X. A local handler on EventsDrained records, in real time, the player's teleports, the player's
 * convergence casts and any Awakened transition, and it counts the player's mana-spend events. The
 * player flashes three times, at the full distance, two cells shorter and six cells shorter, the
 * last one after refilling convergence and casting awakening, with box captures at offsets from
 * the latest teleport.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Presentation.Assets;
using Zalrotro.Presentation.Runtime.Equipment;
using Zalrotro.Presentation.Runtime.Hud;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Combat;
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
        /// Shoots Ascetic's Flash - Petition 0001 (C# half), the smoke-and-ghost delay.
        /// </summary>
        public IEnumerator RunAsceticVfxShotSequence(string outputDirectory)
        {
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticVfx requested "
                    + "but there is no offline simulation - skipping.");
                yield break;
            }

            // The redrawn art set is applied only when a tuning panel exists.
            if (tuningPanel != null) tuningPanel.SetArtSet(VfxArtSet.Redrawn);

            EntityId playerId = World.PlayerEntityId;
            EntityId enemyWarlock = new EntityId(3);
            Cell start = simulationRunner.Sim.State.Entities.First(e => e.Id.Equals(playerId)).CurrentCell;
            ArenaLayout arena = simulationRunner.Arena;

            // Measure the open lane first and walk into it.
            int bestRun = 0;
            // bestRow starts one row past the scan and is kept only if no scanned row has a
            // walkable cell, which leaves bestRun at 0.
            int bestRow = start.Y + 3;
            int bestRunStart = start.X;

            // Collects a per-row summary in the form row:run@start for the log below.
            string scan = "";
            // Scans rows start.Y to start.Y+2, each across the 49 cells from 24 west to 24 east of
            // the start.
            for (int y = start.Y; y <= start.Y + 2; y++)
            {
                int run = 0, runBest = 0, runBestStart = start.X;
                for (int x = start.X - 24; x <= start.X + 24; x++)
                {
                    // With no arena layout every cell counts as walkable, so each row then scores
                    // the full 49.
                    bool free = arena == null || arena.IsWalkable(new Cell(x, y));
                    if (free) run++; else run = 0;
                    // run counts consecutive walkable cells and resets on a blocked one. The
                    // strict comparison keeps the westernmost of equally long runs. Example: if
                    // cells 10 to 20 are free, x=20 gives run 11 and start 20-11+1 = 10.
                    if (run > runBest)
                    {
                        runBest = run;
                        runBestStart = x - run + 1;
                    }
                }
                scan += $" y{y}:{runBest}@{runBestStart}";
                // Strictly greater again, so on a tie the lowest row wins.
                if (runBest > bestRun)
                {
                    bestRun = runBest;
                    bestRow = y;
                    bestRunStart = runBestStart;
                }
            }
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticVfx --shot=flash "
                + $"rows (start {start.X},{start.Y}):{scan}");

            // The player stands one cell inside the west end of the chosen run, so the eastward
            // flashes travel along that run.
            yield return WalkPlayerTo(new Cell(bestRunStart + 1, bestRow), "-visualSmokeAsceticVfx");

            // The centre is read again after the walk, so the enemy cells and Flash targets use
            // the cell the player actually reached.
            Cell centre = simulationRunner.Sim.State.Entities.First(e => e.Id.Equals(playerId)).CurrentCell;
            // Two cells short of the run, held to 9..14: a run of 20 gives 14, and a run of 8
            // gives 9.
            int longFlashDistance = Mathf.Clamp(bestRun - 2, 9, 14);
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticVfx --shot=flash "
                + $"best row y={bestRow} run={bestRun} from x={bestRunStart}; start ({centre.X},{centre.Y}); "
                + $"long Flash = {longFlashDistance} Cells.");

            // Each enemy goes to CastForFlashFrames with a cell offset from the centre: the
            // Warlock six cells east, and ids 2, 4 and 5 six cells north or south.
            yield return CastForFlashFrames(enemyWarlock, new Cell(centre.X + 6, centre.Y));
            yield return CastForFlashFrames(new EntityId(2), new Cell(centre.X + 3, centre.Y + 6));
            yield return CastForFlashFrames(new EntityId(4), new Cell(centre.X - 4, centre.Y + 6));
            yield return CastForFlashFrames(new EntityId(5), new Cell(centre.X - 4, centre.Y - 6));

            Transform previousCameraTarget = cameraRig.target;
            GameObject focusGo = new GameObject("VisualSmoke_Focus_AsceticFlash");
            // Moves the anchor to world (worldX, 0, 0); only X is chosen, so each Retarget pans
            // along world X. The first call uses half the long distance, 7 for a distance of 14.
            void Retarget(float worldX) => focusGo.transform.position = new Vector3(worldX, 0f, 0f);
            Retarget(longFlashDistance * 0.5f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            float teleAt = float.NaN;
            float convergedAt = float.NaN;
            float awakenedAt = float.NaN;
            // The events are counted rather than timed, so the awakened check can report how many
            // spend events arrived.
            long spentByFlash = 0;
            void OnFlashEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent ev in events)
                {
                    // Entities are compared by raw Value. Each player teleport overwrites teleAt,
                    // so each later wait is measured from the latest one.
                    if (ev is EntityTeleported teleport && teleport.Entity.Value == playerId.Value)
                        teleAt = Time.realtimeSinceStartup;

                    if (ev is EntitySpentMana spent && spent.Entity.Value == playerId.Value)
                        spentByFlash++;

                    if (ev is EntityTransitioned transitioned)
                    {
                        if (transitioned.Entity.Value == playerId.Value
                            && transitioned.To == EntityState.Casting
                            && transitioned.Skill == "spiritConvergence")
                        {
                            convergedAt = Time.realtimeSinceStartup;
                        }
                        // This time is recorded for any entity that turns Awakened, not only the
                        // player.
                        if (transitioned.To == EntityState.Awakened) awakenedAt = Time.realtimeSinceStartup;
                    }
                }
            }
            // Attached before the first command, so no event from the sequence is drained before
            // the handler exists.
            simulationRunner.EventsDrained += OnFlashEvents;
            var boxes = new List<KeyValuePair<string, int[]>>();
            var warlockBoxes = new List<KeyValuePair<string, int[]>>();

            // Each label captures the player's box into boxes and then the Warlock's box into
            // warlockBoxes.
            IEnumerator RecordBox(string label)
            {
                yield return CaptureUnitBox(playerId, label, boxes);
                yield return CaptureUnitBoxNamed(enemyWarlock, label, warlockBoxes);
            }
            // Cast times come from the NetherkinRows castbar catalogue and serve as real-time
            // pauses below.
            float CastTimeFor(string skillId) => CastbarCatalogue.NetherkinRows.CastTimeFor(skillId);
            // Every flash targets a cell the given distance east of the centre, on the centre's
            // row.
            IEnumerator FlashAcross(int distance)
                => CastForFlashFramesTracked(playerId, "flash", new Cell(centre.X + distance, centre.Y));

            yield return RecordBox("clear-p");
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, "spiritConvergence"));
            yield return WaitForStamp(() => convergedAt, "spiritConvergence", 10f);
            yield return WaitForFrameTime(convergedAt, 1.2f);
            // From here on, Unity advances game time by a fixed 1/60 s per frame, whatever the
            // real time.
            Time.captureFramerate = 60;
            // The first flash starts 1.2 s after the convergence, at the full long distance.
            yield return FlashAcross(longFlashDistance);
            // These offsets are all relative to teleAt: 0.03, 0.05, 0.1, 0.14, 0.17, then 0.12,
            // 0.2 and 1 s.
            yield return WaitForFrameTime(teleAt, 0.03f);
            yield return RecordBox("depart");
            yield return WaitForFrameTime(teleAt, 0.05f);
            yield return RecordBox("ghosts-0.05");
            yield return WaitForFrameTime(teleAt, 0.1f);
            yield return RecordBox("hook-0.10");
            yield return WaitForFrameTime(teleAt, 0.14f);
            yield return RecordBox("hook-0.14");
            yield return WaitForFrameTime(teleAt, 0.17f);
            yield return RecordBox("hook-0.17");
            yield return WaitForFrameTime(teleAt, 0.12f);
            yield return RecordBox("arrive");
            yield return WaitForFrameTime(teleAt, 0.2f);
            yield return RecordBox("ghosts-0.2");
            yield return WaitForFrameTime(teleAt, 1f);
            yield return RecordBox("after");
            // Pans the anchor to one cell short of the long distance before the shorter flash.
            Retarget(longFlashDistance - 1f);
            yield return new WaitForSecondsRealtime(0.8f);

            // The second flash is two cells shorter; the pause after it lasts one Flash cast time.
            yield return FlashAcross(longFlashDistance - 2);
            yield return WaitForFrameTime(teleAt, 0.05f);
            yield return RecordBox("short-0.05");
            yield return WaitForFrameTime(teleAt, 1f);
            yield return RecordBox("short-after");
            yield return new WaitForSecondsRealtime(CastTimeFor("flash"));

            // Reset so that the refill wait follows the new convergence and not the first one.
            convergedAt = float.NaN;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, "spiritConvergence"));
            yield return WaitForStamp(() => convergedAt, "spiritConvergence (refill)", 10f);
            yield return new WaitForSecondsRealtime(CastTimeFor("spiritConvergence"));

            // awakening is cast after the refill; the third flash waits one second past the
            // Awakened moment.
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, "awakening"));
            yield return WaitForStamp(() => awakenedAt, "awakening", 10f);
            yield return WaitForFrameTime(awakenedAt, 1f);
            Retarget(longFlashDistance - 4f);
            yield return new WaitForSecondsRealtime(0.8f);

            // Cleared just before the awakened flash, so the logged count covers only that flash
            // and what follows it.
            spentByFlash = 0;
            yield return FlashAcross(longFlashDistance - 6);
            yield return WaitForFrameTime(teleAt, 0.05f);
            yield return RecordBox("awakened-0.05");
            yield return WaitForFrameTime(teleAt, 1f);
            yield return RecordBox("awakened-after");
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticVfx --shot=flash "
                + $"SpentByFlash events while Awakened = {spentByFlash} (must be 0).");
            yield return new WaitForSecondsRealtime(0.4f);

            // The handler is detached, both box lists are written, then the camera target is
            // restored and the anchor destroyed.
            simulationRunner.EventsDrained -= OnFlashEvents;
            WriteUnitBoxes(outputDirectory, boxes, "unit-bbox.json");
            WriteAsceticNamedBoxes(outputDirectory, "unit-bbox-warlock.json", warlockBoxes);

            cameraRig.target = previousCameraTarget;
            Destroy(focusGo);
        }
    }
}
