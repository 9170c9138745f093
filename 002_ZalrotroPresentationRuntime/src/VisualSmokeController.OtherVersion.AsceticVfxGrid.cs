/*
 * Drives a scripted Ascetic spiritShatter capture in the offline simulation. It walks the player
 * three cells up, places four enemies around the enemy Ascetic's cell, points the camera at a
 * temporary anchor and takes named captures at fixed real-time offsets from simulation events. A
 * local handler on the runner's EventsDrained records the real-time moment of the shatter
 * completion and of the enemy's convergence, and the waits read those moments through closures.
 * The shatter is cast twice, first on the enemy Ascetic and then on the Warlock, before the
 * handler is detached, the box files are written and the camera target is restored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Presentation.Runtime.Actors;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Ascetic;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Effects;
using Zalrotro.Simulation.Enemies;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private IEnumerator RunAsceticVfxGridSmoke(string outputDirectory)
        {
            // When there is no offline simulation the coroutine stops here, before the art set,
            // the positions or the camera are touched.
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticVfx requested but there is no offline " +
                                 "simulation - skipping.");
                yield break;
            }

            if (tuningPanel != null)
            {
                // Switches to the redrawn art set only when a tuning panel is wired; the run
                // continues either way.
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            EntityId playerId = World.PlayerEntityId;
            // Entity ids 2 and 3 act as the enemy Ascetic and Warlock; ids 4 and 5 are also placed
            // below, without names.
            EntityId enemyAscetic = new EntityId(2), enemyWarlock = new EntityId(3);
            // First throws if the player id is not among the simulation's entities.
            Cell playerCell = simulationRunner.Sim.State.Entities.First(e => e.Id.Equals(playerId)).CurrentCell;
            yield return WalkPlayerTo(new Cell(playerCell.X, playerCell.Y + 3), "-visualSmokeAsceticVfx");

            // All four placements are offsets from the enemy Ascetic's cell, read before it moves:
            // the Ascetic goes two cells east, the Warlock to (+3,+2), id 4 to (+6,+4) and id 5 to
            // (-3,0).
            Cell grid = simulationRunner.Sim.State.Entities.First(e => e.Id.Equals(enemyAscetic)).CurrentCell;
            yield return MoveEnemyTo(enemyAscetic, new Cell(grid.X + 2, grid.Y));
            yield return MoveEnemyTo(enemyWarlock, new Cell(grid.X + 3, grid.Y + 2));
            yield return MoveEnemyTo(new EntityId(4), new Cell(grid.X + 6, grid.Y + 4));
            yield return MoveEnemyTo(new EntityId(5), new Cell(grid.X - 3, grid.Y));

            Transform originalTarget = cameraRig.target;
            // The camera follows a throwaway anchor at the centre of the cell between the
            // Ascetic's old and new cells, at height 0; the rig's previous target is kept so it
            // can be restored at the end.
            GameObject focusAnchor = new GameObject("VisualSmoke_Focus_AsceticShatter");
            focusAnchor.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(grid.X + 1, grid.Y), 0f);
            cameraRig.target = focusAnchor.transform;
            cameraRig.ResetToDefault();
            // Gives the reset camera 0.6 s of real time before anything is captured.
            yield return new WaitForSecondsRealtime(0.6f);

            CounterVisualsController counterVisualsController = FindFirstObjectByType<CounterVisualsController>();
            // The controller is needed to hide the cast visuals for the clear-p-cast capture;
            // without it the run ends after logging.
            if (counterVisualsController == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticVfx --shot=shatter: no " +
                                 "CounterVisualsController in this scene - skipping.");
                yield break;
            }

            // NaN means the event has not been seen yet. The handler overwrites these with
            // Time.realtimeSinceStartup, and the wait lambdas read the captured locals, so they
            // see those writes.
            float completedAt = float.NaN;
            float enemyConvergedAt = float.NaN;

            void OnBlowSubmittedEvents(IReadOnlyList<ISimEvent> batch)
            {
                foreach (ISimEvent ev in batch)
                {
                    switch (ev)
                    {
                        // Any spiritShatter completion counts, whoever the caster is.
                        case SkillBlowCompleted completed when completed.SkillId == "spiritShatter":
                            completedAt = Time.realtimeSinceStartup;
                            break;
                        // Marks the enemy Ascetic's convergence once its cache delta reports an
                        // effective value of exactly 1.
                        case EnemySkillCacheDelta delta when delta.UserId.Equals(enemyAscetic) &&
                                                             delta.EffectiveAfter == 1:
                            enemyConvergedAt = Time.realtimeSinceStartup;
                            break;
                    }
                }
            }

            // Attached before the first command is submitted, so the events that command raises
            // are not drained before the handler exists.
            simulationRunner.EventsDrained += OnBlowSubmittedEvents;
            List<KeyValuePair<string, int[]>> boxes = new List<KeyValuePair<string, int[]>>();
            List<KeyValuePair<string, int[]>> enemyBoxes = new List<KeyValuePair<string, int[]>>();
            List<KeyValuePair<string, int[]>> warlockBoxes = new List<KeyValuePair<string, int[]>>();
            yield return CaptureAndRecord("clear-p");
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(enemyAscetic, "spiritConvergence"));
            // The enemy converges first; the player's shatter is submitted 1.2 s of real time
            // after that moment.
            yield return WaitUntil(() => enemyConvergedAt, "enemy spiritConvergence", 10f);
            yield return WaitAfter(enemyConvergedAt, 1.2f);

            simulationRunner.SubmitCommand(new CastSkillCommand(playerId, "spiritShatter", enemyAscetic));
            float waited = 0f;
            // Polls each frame, for up to 5 s of summed Time.deltaTime, until the player's
            // snapshot shows a spiritShatter cast at least 80% done; on timeout the cast capture
            // is taken anyway.
            while (waited < 5f && (!simulationRunner.TryGetEntitySnapshot(playerId, out EntitySnapshot catalyst) ||
                                   !catalyst.IsCasting || catalyst.CastingSkillId != "spiritShatter" ||
                                   catalyst.CastProgress < 0.8f))
            {
                yield return null;
                waited += Time.deltaTime;
            }

            yield return CaptureAndRecord("cast");
            // Hiding the debug cast visuals between two captures gives a pair of frames with and
            // without them; the flag is cleared right after.
            counterVisualsController.DebugCastVisuals.Hidden = true;
            yield return CaptureAndRecord("clear-p-cast");
            counterVisualsController.DebugCastVisuals.Hidden = false;
            yield return WaitUntil(() => completedAt, "spiritShatter completed", 6f);
            // Every offset is measured from the same completion moment, not from the previous
            // capture: 0.12, 0.28, 0.34, 0.40 and 1.2 s.
            yield return WaitAfter(completedAt, 0.12f);
            yield return CaptureAndRecord("arc-mid");
            yield return WaitAfter(completedAt, 0.28f);
            yield return CaptureAndRecord("pops-0");
            yield return WaitAfter(completedAt, 0.34f);
            yield return CaptureAndRecord("pops-1");
            yield return WaitAfter(completedAt, 0.40f);
            yield return CaptureAndRecord("pops-2");
            yield return WaitAfter(completedAt, 1.2f);
            yield return CaptureAndRecord("after");
            // Lets the first shatter's effects run out before the second cast.
            yield return new WaitForSecondsRealtime(EffectLingerSeconds("spiritShatter"));

            // Clearing the value makes the next wait follow the second completion instead of
            // returning at once on the first one's value.
            completedAt = float.NaN;
            simulationRunner.SubmitCommand(new CastSkillCommand(playerId, "spiritShatter", enemyWarlock));
            yield return WaitUntil(() => completedAt, "spiritShatter #2 completed", 8f);
            yield return WaitAfter(completedAt, 0.30f);
            yield return CaptureAndRecord("non-ascetic");
            yield return new WaitForSecondsRealtime(0.6f);
            // Detached before the outputs are written, so later drains no longer write to this
            // coroutine's locals.
            simulationRunner.EventsDrained -= OnBlowSubmittedEvents;

            counterVisualsController.DebugCastVisuals.Hidden = false;
            // The general list goes to unit-bbox.json, and the two named lists are written through
            // WriteAsceticNamedBoxes.
            WriteUnitBoxes(outputDirectory, boxes, "unit-bbox.json");
            WriteAsceticNamedBoxes(outputDirectory, "unit-bbox-enemy.json", enemyBoxes);
            WriteAsceticNamedBoxes(outputDirectory, "unit-bbox-warlock.json", warlockBoxes);

            // The camera goes back to its previous target and the anchor object is destroyed.
            cameraRig.target = originalTarget;
            Destroy(focusAnchor);
        }
    }
}
