/*
 * Runs two scripted capture coroutines that drive the offline simulation through set ascetic skill
 * moments and record frames and unit bounding boxes. Each run fills a context object with the shot
 * name, output directory and player id. It then walks the player three cells along +Y, spawns four
 * dummies at fixed offsets and points the camera at a temporary focus object. While casts are
 * submitted, the context's OnEventsDrained handler is attached to the runner's EventsDrained
 * event; the waits and timed captures read the time fields and maps held on the context. At the
 * end the handler is detached, the collected boxes are written to JSON, the camera target is
 * restored and the focus object is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Runs one cast shot. "gather" steps through three gatherSpirit casts: two that complete
        /// and one that is interrupted. Any other value runs two gatherSpirit casts, then an
        /// interrupted spiritConvergence and a completed one. Each frame is named after its step,
        /// such as "p-0.3" or "snap-in".
        /// </summary>
        private IEnumerator RunAsceticCastShot(string shot, string outputDirectory)
        {
            StaleSmokeEgoObserver context = new StaleSmokeEgoObserver();
            context.Owner = this;
            context.shot = shot;
            context.outputDirectory = outputDirectory;
            // Both checks come before any simulation access, because the entity lookups below read
            // simulationRunner.Sim.State.
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticVfx requested but there is no offline simulation - skipping.");
                yield break;
            }
            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }
            context.playerId = World.PlayerEntityId;
            // First throws if no entity has the player id, so the player must already exist in the
            // state. The walk goes three cells along +Y, e.g. from (10,4) to (10,7).
            Cell start = simulationRunner.Sim.State.Entities.First((EntitySnapshot entity) => entity.Id == context.playerId).CurrentCell;
            yield return WalkPlayerTo(new Cell(start.X, start.Y + 3), "-visualSmokeAsceticVfx");

            // Origin is the cell the player holds after the walk, and every dummy and focus cell
            // is an offset from it. For origin (10,7) the dummies land at (12,7), (13,8), (15,10)
            // and (7,7).
            Cell origin = simulationRunner.Sim.State.Entities.First((EntitySnapshot entity) => entity.Id == context.playerId).CurrentCell;
            yield return context.SpawnDummy(new EntityId(2), new Cell(origin.X + 2, origin.Y));
            yield return context.SpawnDummy(new EntityId(3), new Cell(origin.X + 3, origin.Y + 1));
            yield return context.SpawnDummy(new EntityId(4), new Cell(origin.X + 5, origin.Y + 3));
            yield return context.SpawnDummy(new EntityId(5), new Cell(origin.X - 3, origin.Y));

            // The old target is kept for the restore at the end. The focus sits one cell right of
            // the player, between it and the nearest dummy, and ResetToDefault frames it before
            // the 0.6 s realtime settle.
            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject("VisualSmoke_Focus_AsceticCast");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(origin.X + 1, origin.Y), 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            // The shot needs CounterVisualsController, so it stops here, before the event handler
            // is attached.
            context.counterVisuals = UnityEngine.Object.FindFirstObjectByType<CounterVisualsController>();
            if (context.counterVisuals == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticVfx --shot=" + context.shot + ": no CounterVisualsController in this scene - skipping.");
                yield break;
            }
            // Both time fields start as NaN before OnEventsDrained is attached.
            context.gatheredAt = float.NaN;
            context.convergedAt = float.NaN;
            simulationRunner.EventsDrained += context.OnEventsDrained;
            context.boxes = new List<KeyValuePair<string, int[]>>();
            // The baseline frame is taken before any cast is submitted.
            yield return context.Capture("clear-p");

            if (context.shot == "gather")
            {
                // gatheredAt is reset before each cast, so a time written for an earlier cast is
                // not reused by this cast's waits.
                context.gatheredAt = float.NaN;
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.playerId, "gatherSpirit"));
                // Waits for gatherSpirit to reach 0.3 progress, with 3 s as the limit, and then
                // for 0.9. The stamp wait that follows allows up to 6 s.
                yield return context.WaitForCastProgress("gatherSpirit", 0.3f, 3f);
                yield return context.CaptureProgress("p-0.3");
                yield return context.WaitForCastProgress("gatherSpirit", 0.9f, 3f);
                yield return context.CaptureProgress("p-0.9");
                yield return context.WaitForStamp(context.FirstGatherStamp, "gatherSpirit #1", 6f);
                // The release frame is taken 0.08 s after the gather time. The cooldown wait keeps
                // the next cast from being submitted while gatherSpirit is still cooling down.
                yield return WaitSince(context.gatheredAt, 0.08f);
                yield return context.Capture("release");
                yield return new WaitForSecondsRealtime(context.CooldownOf("gatherSpirit"));

                // The second cast is captured once, at 0.5 progress, and then waits for
                // SecondGatherStamp instead of the first.
                context.gatheredAt = float.NaN;
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.playerId, "gatherSpirit"));
                yield return context.WaitForCastProgress("gatherSpirit", 0.5f, 3f);
                yield return context.Capture("second-cast");
                yield return context.WaitForStamp(context.SecondGatherStamp, "gatherSpirit #2", 6f);
                yield return new WaitForSecondsRealtime(context.CooldownOf("gatherSpirit"));

                // The third cast is cut off at 0.6 progress. gatheredAt is not reset here because
                // no stamp is awaited.
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.playerId, "gatherSpirit"));
                yield return context.WaitForCastProgress("gatherSpirit", 0.6f, 3f);
                // now is read before InterruptCastCommand is submitted, so the interrupt frame
                // comes 0.1 s after that submission.
                float now = Time.time;
                simulationRunner.SubmitCommand(new InterruptCastCommand(context.playerId));
                yield return WaitSince(now, 0.1f);
                yield return context.Capture("interrupt");
                yield return new WaitForSecondsRealtime(0.6f);
            }
            else
            {
                // Two gatherSpirit casts run before spiritConvergence. Each waits up to 8 s for
                // RepeatGatherStamp and then for the gatherSpirit cooldown; the index only names
                // the wait, e.g. "gatherSpirit #2".
                for (int gatherIndex = 1; gatherIndex <= 2; gatherIndex++)
                {
                    context.gatheredAt = float.NaN;
                    simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.playerId, "gatherSpirit"));
                    yield return context.WaitForStamp(context.RepeatGatherStamp, $"gatherSpirit #{gatherIndex}", 8f);
                    yield return new WaitForSecondsRealtime(context.CooldownOf("gatherSpirit"));
                }

                // The first spiritConvergence is interrupted at 0.5 progress and captured 0.1 s
                // after the interrupt is submitted.
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.playerId, "spiritConvergence"));
                yield return context.WaitForCastProgress("spiritConvergence", 0.5f, 5f);
                float now = Time.time;
                simulationRunner.SubmitCommand(new InterruptCastCommand(context.playerId));
                yield return WaitSince(now, 0.1f);
                yield return context.Capture("interrupted");

                // The player steps one cell along +Y from its current cell. The spiritConvergence
                // cooldown is then waited out before the second convergence.
                Cell cell = simulationRunner.Sim.State.Entities.First((EntitySnapshot entity) => entity.Id == context.playerId).CurrentCell;
                yield return WalkPlayerTo(new Cell(cell.X, cell.Y + 1), "-visualSmokeAsceticVfx");
                yield return new WaitForSecondsRealtime(context.CooldownOf("spiritConvergence"));

                // convergedAt is cleared so that the snap-in frame is timed 0.1 s after this
                // cast's own stamp.
                context.convergedAt = float.NaN;
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.playerId, "spiritConvergence"));
                yield return context.WaitForCastProgress("spiritConvergence", 0.5f, 5f);
                yield return context.CaptureProgress("p-0.5");
                yield return context.WaitForCastProgress("spiritConvergence", 0.95f, 5f);
                yield return context.CaptureProgress("p-0.95");
                yield return context.WaitForStamp(context.ConvergedStamp, "spiritConvergence", 8f);
                yield return WaitSince(context.convergedAt, 0.1f);
                yield return context.Capture("snap-in");
                yield return new WaitForSecondsRealtime(0.6f);
            }

            // The handler is detached before the boxes are written, and the debug cast visuals are
            // set to shown. Every box gathered by the captures goes to unit-bbox.json in the
            // output directory.
            simulationRunner.EventsDrained -= context.OnEventsDrained;
            context.counterVisuals.DebugCastVisuals.Hidden = false;
            WriteUnitBoxes(context.outputDirectory, context.boxes, "unit-bbox.json");
            cameraRig.target = previousTarget;
            UnityEngine.Object.Destroy(focus);
        }

        /// <summary>
        /// Runs one combo shot, chosen by the letter after "combo-" in shot. Each letter from a to
        /// e has its own dummy layout, target and cast sequence. Unit boxes and target boxes are
        /// written to separate files.
        /// </summary>
        private IEnumerator RunAsceticComboShot(string shot, string outputDirectory)
        {
            AsceticComboContext context = new AsceticComboContext();
            context.Owner = this;
            context.shot = shot;
            context.outputDirectory = outputDirectory;
            // Substring keeps everything after the first six characters, so "combo-c" gives "c".
            // The prefix text is not compared, and shot must be at least six characters long.
            string variant = context.shot.Substring("combo-".Length);
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticVfx requested but there is no offline simulation - skipping.");
                yield break;
            }
            // Only a single letter from a to e passes, so "combo-ab" or "combo-f" stop here. The
            // default branches of both switches below are therefore only reached for "e".
            if (variant.Length != 1 || "abcde".IndexOf(variant[0]) < 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticVfx unknown --shot=" + context.shot + ".");
                yield break;
            }
            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }
            context.playerId = World.PlayerEntityId;
            // The dummy ids are fixed at 2 to 5. The target is dummy 3 for "b", dummy 5 for "e"
            // and dummy 2 otherwise, and in every layout below the target is the dummy spawned two
            // cells right of the player.
            EntityId firstDummy = new EntityId(2);
            EntityId secondDummy = new EntityId(3);
            EntityId thirdDummy = new EntityId(4);
            EntityId fourthDummy = new EntityId(5);
            context.targetId = ((variant == "b") ? secondDummy : ((variant == "e") ? fourthDummy : firstDummy));
            Cell start = simulationRunner.Sim.State.Entities.First((EntitySnapshot entity) => entity.Id == context.playerId).CurrentCell;
            yield return WalkPlayerTo(new Cell(start.X, start.Y + 3), "-visualSmokeAsceticVfx");

            Cell origin = simulationRunner.Sim.State.Entities.First((EntitySnapshot entity) => entity.Id == context.playerId).CurrentCell;
            // far is 12 cells right and 6 up from origin; for origin (10,7) it is (22,13).
            Cell far = new Cell(origin.X + 12, origin.Y + 6);
            switch (variant)
            {
                case "a":
                    yield return context.SpawnDummy(firstDummy, new Cell(origin.X + 2, origin.Y));
                    yield return context.SpawnDummy(thirdDummy, far);
                    yield return context.SpawnDummy(secondDummy, new Cell(origin.X + 4, origin.Y - 2));
                    yield return context.SpawnDummy(fourthDummy, new Cell(origin.X - 3, origin.Y));
                    break;
                case "b":
                    yield return context.SpawnDummy(firstDummy, far);
                    yield return context.SpawnDummy(secondDummy, new Cell(origin.X + 2, origin.Y));
                    yield return context.SpawnDummy(thirdDummy, new Cell(far.X, far.Y + 2));
                    yield return context.SpawnDummy(fourthDummy, new Cell(origin.X - 3, origin.Y));
                    break;
                case "c":
                case "d":
                    yield return context.SpawnDummy(firstDummy, new Cell(origin.X + 2, origin.Y));
                    yield return context.SpawnDummy(secondDummy, far);
                    yield return context.SpawnDummy(thirdDummy, new Cell(far.X, far.Y + 2));
                    yield return context.SpawnDummy(fourthDummy, new Cell(origin.X - 3, origin.Y));
                    break;
                default:
                    yield return context.SpawnDummy(firstDummy, far);
                    yield return context.SpawnDummy(secondDummy, new Cell(far.X, far.Y + 2));
                    yield return context.SpawnDummy(thirdDummy, new Cell(far.X + 2, far.Y));
                    yield return context.SpawnDummy(fourthDummy, new Cell(origin.X + 2, origin.Y));
                    break;
            }

            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject($"VisualSmoke_Focus_AsceticCombo{variant}");
            // For "e" the camera is centred two cells right of the player, on dummy 5; the other
            // variants use one cell.
            focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(origin.X + ((variant == "e") ? 2 : 1), origin.Y), 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            // A missing CounterVisualsController does not stop this shot; it is only null-checked
            // at cleanup.
            CounterVisualsController counterVisuals = UnityEngine.Object.FindFirstObjectByType<CounterVisualsController>();
            // These maps collect event times keyed by number or by skill name. The waits and
            // CaptureAfter calls below read them.
            context.convergedAt = new Dictionary<int, float>();
            context.spentAt = new Dictionary<int, float>();
            context.completedAt = new Dictionary<string, float>();
            context.spawnedAt = new Dictionary<string, float>();
            simulationRunner.EventsDrained += context.OnEventsDrained;
            context.boxes = new List<KeyValuePair<string, int[]>>();
            context.targetBoxes = new List<KeyValuePair<string, int[]>>();
            yield return context.Capture("clear-p");

            switch (variant)
            {
                // In "a" the player is awakened, then dummy 3 casts iceField five cells right of
                // origin. Movement frames follow once the field appears, at 0.25, 0.6 and 1.5 s.
                case "a":
                    yield return context.Awaken(context.playerId);
                    simulationRunner.SubmitCommand(new CastSkillAtCellCommand(secondDummy, "iceField", new Cell(origin.X + 5, origin.Y)));
                    yield return context.WaitForEntry(context.spawnedAt, "iceField", "iceField", 10f);
                    yield return context.CaptureMovement(false, new float[3] { 0.25f, 0.6f, 1.5f });
                    break;
                // In "b" dummy 3 casts overcharge on itself after the player is awakened. After a
                // fixed 1 s, movement frames are taken at 0.25 and 0.6 s.
                case "b":
                    yield return context.Awaken(context.playerId);
                    simulationRunner.SubmitCommand(new CastSelfSkillCommand(secondDummy, "overcharge"));
                    yield return new WaitForSecondsRealtime(1f);
                    yield return context.CaptureMovement(true, new float[2] { 0.25f, 0.6f });
                    break;
                case "c":
                    yield return context.Awaken(firstDummy);
                    yield return context.Capture("awakened-5");
                    // The old spiritShatter entry is removed first, so WaitForEntry waits for this
                    // cast's completion. The frames then follow that completion time at 0.12,
                    // 0.28, 0.34, 0.4 and 1.2 s.
                    context.completedAt.Remove("spiritShatter");
                    simulationRunner.SubmitCommand(new CastSkillCommand(context.playerId, "spiritShatter", firstDummy));
                    yield return context.WaitForEntry(context.completedAt, "spiritShatter", "spiritShatter completed", 8f);
                    yield return WaitSinceStamp(context.completedAt["spiritShatter"], 0.12f);
                    yield return context.Capture("arc-mid");
                    yield return WaitSinceStamp(context.completedAt["spiritShatter"], 0.28f);
                    yield return context.Capture("pops-0");
                    yield return WaitSinceStamp(context.completedAt["spiritShatter"], 0.34f);
                    yield return context.Capture("pops-1");
                    yield return WaitSinceStamp(context.completedAt["spiritShatter"], 0.4f);
                    yield return context.Capture("pops-2");
                    yield return WaitSinceStamp(context.completedAt["spiritShatter"], 1.2f);
                    yield return context.Capture("after");
                    break;
                case "d":
                    // Both the player and dummy 2 cast spiritConvergence in turn. The orb frames
                    // are timed from the moment both waits have returned, at 0.5 and 1.5 s.
                    yield return context.CastAndWait(context.playerId, "spiritConvergence", context.convergedAt);
                    yield return context.CastAndWait(firstDummy, "spiritConvergence", context.convergedAt);
                    float orbsStart = Time.time;
                    yield return WaitSinceStamp(orbsStart, 0.5f);
                    yield return context.Capture("orbs-0.5");
                    yield return WaitSinceStamp(orbsStart, 1.5f);
                    yield return context.Capture("orbs-1.5");
                    break;
                default:
                    // Reached only for "e". The player switches to the rosary, and the 1 s wait
                    // comes before the windwall cast.
                    simulationRunner.SubmitCommand(new SwitchHeldItemCommand(context.playerId, "rosary"));
                    yield return new WaitForSecondsRealtime(1f);
                    // The old windwall entry is removed so the wait and the "ww-" frames are timed
                    // from this cast.
                    context.spawnedAt.Remove("windwall");
                    simulationRunner.SubmitCommand(new CastSkillAtCellCommand(context.playerId, "windwall", new Cell(origin.X + 5, origin.Y)));
                    yield return context.WaitForEntry(context.spawnedAt, "windwall", "windwall", 8f);
                    yield return context.CaptureAfter(context.spawnedAt, "windwall", "ww-", new float[3] { 0.2f, 0.6f, 1.5f });
                    // halo and divineHaste both target dummy 5. The halo cooldown is waited out
                    // between them, and each set of frames is timed from its skill's completion
                    // entry.
                    yield return context.CastOnTarget("halo", fourthDummy);
                    yield return context.CaptureAfter(context.completedAt, "halo", "halo-", new float[3] { 0.3f, 0.6f, 1.2f });
                    yield return new WaitForSecondsRealtime(context.CooldownOf("halo"));
                    yield return context.CastOnTarget("divineHaste", fourthDummy);
                    yield return context.CaptureAfter(context.completedAt, "divineHaste", "haste-", new float[3] { 0.3f, 0.6f, 1.2f });
                    break;
            }

            // Time.timeScale is global Unity state. Setting it to 1 leaves the game at normal
            // speed after the shot, whatever value the steps above left.
            Time.timeScale = 1f;
            simulationRunner.EventsDrained -= context.OnEventsDrained;
            if (counterVisuals != null)
            {
                counterVisuals.DebugCastVisuals.Hidden = false;
            }
            // All capture boxes go to unit-bbox.json and the target dummy's boxes go to
            // unit-bbox-target.json, both in the same output directory.
            WriteUnitBoxes(context.outputDirectory, context.boxes, "unit-bbox.json");
            CantorWriteBoxFile(context.outputDirectory, "unit-bbox-target.json", context.targetBoxes);
            // A 0.5 s realtime pause comes before the camera is handed back and the focus object
            // is destroyed.
            yield return new WaitForSecondsRealtime(0.5f);

            cameraRig.target = previousTarget;
            UnityEngine.Object.Destroy(focus);
        }
    }
}
