/*
 * Capture coroutines for visual smoke runs. Each one stages entities in the offline simulation, or
 * fires effects in the VFX gallery, then saves PNG frames and, for the simulation runs, JSON
 * screen boxes into the output directory. The simulation routines subscribe a per-run state object
 * to simulationRunner.EventsDrained; its handler stamps Time.time when a relevant event arrives,
 * and a stamp that is NaN or whose key is missing means it has not been seen yet. Each cast
 * follows the same order: reset the stamp, submit the command, wait for the stamp, then shoot at
 * scaled-time offsets from it. At the end the routine unsubscribes and writes the boxes. The
 * gallery routines drive vfxGallery directly, with fixed realtime pauses between firing an effect
 * and CaptureAfterSettling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// -visualSmokeRigGhostVfx: the player, as Ascetic, converges and awakens, then walks four
        /// cells east; the awakened rig's after-images are shot while it moves (move-&lt;t&gt;), with
        /// the player's boxes in unit-bbox.json.
        /// </summary>
        private IEnumerator CaptureAsceticRigGhostVfx(string outputDirectory)
        {
            // Without the rig or a running offline simulation, the routine ends here and no frames
            // or box file are written.
            if (warlockRig == null || simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeRigGhostVfx requested but warlockRig/simulationRunner wasn't wired (not the real game scene?) — skipping.");
                yield break;
            }
            if (tuningPanel != null)
            {
                // The art set is switched only when a tuning panel is wired; otherwise the shots
                // use whatever set is active.
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }
            // The stamp maps start empty, because WaitForEntry treats a missing key as 'not
            // happened yet'. targetId is left at its default value in this shot.
            var context = new AsceticComboContext
            {
                Owner = this, shot = "rig-ghost", outputDirectory = outputDirectory, playerId = World.PlayerEntityId,
                convergedAt = new Dictionary<int, float>(), spentAt = new Dictionary<int, float>(),
                completedAt = new Dictionary<string, float>(), spawnedAt = new Dictionary<string, float>(),
                boxes = new List<KeyValuePair<string, int[]>>(), targetBoxes = new List<KeyValuePair<string, int[]>>(),
            };
            yield return T6FrostRoutine(context.playerId, "Ascetic", false);
            // Reads the simulation state directly; First throws if no entity has the player's id.
            var start = simulationRunner.Sim.State.Entities.First(e => e.Id == context.playerId).CurrentCell;
            // The player walks three cells along +Y from its current cell before anything is shot.
            yield return WalkPlayerTo(new Cell(start.X, start.Y + 3), "-visualSmokeRigGhostVfx");
            cameraRig.ResetToDefault();
            // This must come before Awaken. CastAndWait waits for the convergedAt and spentAt
            // entries, which only OnEventsDrained writes. Without the subscription, each cast
            // would run to its 10 s timeout and log a warning.
            simulationRunner.EventsDrained += context.OnEventsDrained;
            yield return context.Capture("clear-p");
            yield return context.Awaken(context.playerId);
            // This is not slow motion, so the time scale is left alone. The offsets are scaled
            // seconds from the move command and produce move-0.25, move-0.5 and move-0.8.
            yield return context.CaptureMovement(false, new[] { 0.25f, 0.5f, 0.8f });
            // A short realtime pause runs before unsubscribing, so events drained just after the
            // last shot still reach the handler.
            yield return new WaitForSecondsRealtime(0.5f);
            simulationRunner.EventsDrained -= context.OnEventsDrained;
            // The boxes are written after the handler is removed, so the list no longer changes
            // while it is serialised.
            WriteUnitBoxes(outputDirectory, context.boxes, "unit-bbox.json");
        }

        /// <summary>
        /// -visualSmokeAsceticVfx: runs the shot picked by --shot ("combo-a".."combo-e", "gather", "flash",
        /// "converge", "awakening", "awakening-end"); without one, the spirits sequence: three gathers and a
        /// convergence by the player, then one by the enemy ascetic, with the unit box files.
        /// </summary>
        private IEnumerator CaptureAsceticVfx(string outputDirectory)
        {
            // The state is built before the shot is chosen, but only the spirits sequence below
            // uses it.
            var state = new AsceticSpiritsVfxState { owner = this, outputDirectory = outputDirectory };
            // When no --shot argument is given, the full spirits sequence runs.
            var shot = GetArgValue("--shot") ?? "spirits";
            // This case is handled before the Ascetic setup and the readiness check; the
            // reaction-shots routine does all of its own work.
            if (shot == "awakening-end")
            {
                yield return CaptureAsceticVeilerReactionShots(outputDirectory);
                yield break;
            }
            // The scene's player starts as the default class; these shots cast the Ascetic's skills.
            if (warlockRig != null && simulationRunner != null && simulationRunner.Sim != null)
            {
                yield return T6FrostRoutine(World.PlayerEntityId, "Ascetic", false);
            }
            // An ordinal prefix test, so every name starting with "combo-" goes to
            // RunAsceticComboShot unchanged.
            if (shot.StartsWith("combo-", StringComparison.Ordinal))
            {
                yield return RunAsceticComboShot(shot, outputDirectory);
                yield break;
            }
            if (shot == "gather" || shot == "converge")
            {
                yield return RunAsceticCastShot(shot, outputDirectory);
                yield break;
            }
            if (shot == "flash")
            {
                yield return CaptureAsceticFlashVfx(outputDirectory);
                yield break;
            }
            if (shot == "awakening")
            {
                yield return CaptureAsceticAwakeningVfx(outputDirectory);
                yield break;
            }
            // A name matching none of the cases logs a warning and captures nothing.
            if (shot != "spirits")
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticVfx unknown --shot=" + shot + ".");
                yield break;
            }
            // On this path the readiness check also turns on the redrawn art set.
            if (!AsceticVfxReady())
            {
                yield break;
            }
            state.playerId = World.PlayerEntityId;
            // Entity 2 is treated as the enemy ascetic, whose convergence is shot last. Entities 3
            // to 5 are only placed around the scene.
            state.enemyAscetic = new EntityId(2);
            var cell = simulationRunner.Sim.State.Entities.First(state.IsPlayer).CurrentCell;
            yield return WalkPlayerTo(new Cell(cell.X, cell.Y + 3), "-visualSmokeAsceticVfx");

            // The anchor is read again after the walk, because the player has moved.
            var anchor = simulationRunner.Sim.State.Entities.First(state.MatchesPlayer).CurrentCell;
            // The positions are offsets from the anchor. With the anchor at (10,5): entity 2 goes
            // to (12,5), 3 to (13,6), 4 to (15,8) and 5 to (7,5). Each MoveAndSettle is awaited
            // before the next starts.
            yield return state.MoveAndSettle(state.enemyAscetic, new Cell(anchor.X + 2, anchor.Y));
            yield return state.MoveAndSettle(new EntityId(3), new Cell(anchor.X + 3, anchor.Y + 1));
            yield return state.MoveAndSettle(new EntityId(4), new Cell(anchor.X + 5, anchor.Y + 3));
            yield return state.MoveAndSettle(new EntityId(5), new Cell(anchor.X - 3, anchor.Y));

            // The camera target is saved here and restored at the end, after the temporary focus
            // object is used.
            var previousTarget = cameraRig.target;
            var focus = FocusCameraOn("VisualSmoke_Focus_AsceticSpirits", new Cell(anchor.X + 1, anchor.Y));
            yield return new WaitForSecondsRealtime(0.6f);

            // NaN marks each stamp as not yet seen; the waits below poll until the handler
            // replaces it.
            state.gatheredAt = float.NaN;
            state.convergedAt = float.NaN;
            state.enemyConvergedAt = float.NaN;
            simulationRunner.EventsDrained += state.WatchSpirits;
            // Fresh lists for each run, so the box files hold only this sequence's shots.
            state.boxes = new List<KeyValuePair<string, int[]>>();
            state.enemyBoxes = new List<KeyValuePair<string, int[]>>();
            yield return state.CaptureShot("clear-p");

            // The stamp is reset right before each cast, so the wait cannot be satisfied by an
            // earlier gather.
            state.gatheredAt = float.NaN;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(state.playerId, "gatherSpirit"));
            yield return WaitForSpiritsShot(state.GetGatheredAt, "gatherSpirit #1", 8f);
            // ShotsAfter reads the gather stamp again before each offset. All four shots are timed
            // from the first gather, at 0.1, 1, 1.1 and 2.5 s.
            yield return ShotsAfter(state.GetGatheredAt, state.CaptureShot, (0.1f, "gathered-0.1"), (1f, "spirits-1-a"), (1.1f, "spirits-1-a2"), (2.5f, "spirits-1-b"));
            // Gathers #2 and #3, each after the gather's delay.
            for (var gather = 2; gather <= 3; gather++)
            {
                // Each later gather waits the gather skill's delay after the previous one, so the
                // simulation accepts the new cast.
                yield return new WaitForSecondsRealtime(state.SkillDelaySeconds("gatherSpirit"));
                state.gatheredAt = float.NaN;
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(state.playerId, "gatherSpirit"));
                yield return WaitForSpiritsShot(state.GetGatheredAtAgain, $"gatherSpirit #{gather}", 8f);
            }
            // gatheredAt was last reset for gather #3, so these shots are timed from the third
            // gather.
            yield return ShotsAfter(state.GetGatheredAt, state.CaptureShot, (1f, "spirits-3-a"), (2.5f, "spirits-3-b"));
            yield return new WaitForSecondsRealtime(state.SkillDelaySeconds("gatherSpirit"));

            // The same order applies: reset, cast, wait up to 10 s, then shoot from the
            // convergence stamp.
            state.convergedAt = float.NaN;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(state.playerId, "spiritConvergence"));
            yield return WaitForSpiritsShot(state.GetConvergedAt, "spiritConvergence", 10f);
            yield return ShotsAfter(state.GetConvergedAt, state.CaptureShot, (0.1f, "converged-0.1"), (1f, "spirits-5-a"), (2.5f, "spirits-5-b"));

            state.enemyConvergedAt = float.NaN;
            // The enemy ascetic casts the same skill. Its stamp is kept apart, so the enemy-5 shot
            // is timed from its own event.
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(state.enemyAscetic, "spiritConvergence"));
            yield return WaitForSpiritsShot(state.GetEnemyConvergedAt, "enemy spiritConvergence", 10f);
            yield return ShotsAfter(state.GetEnemyConvergedAt, state.CaptureShot, (1f, "enemy-5"));

            // Unsubscribe before writing. The player's boxes and the enemy's boxes go to separate
            // files.
            simulationRunner.EventsDrained -= state.WatchSpirits;
            WriteUnitBoxes(outputDirectory, state.boxes, "unit-bbox.json");
            WriteUnitBoxes(outputDirectory, state.enemyBoxes, "unit-bbox-enemy.json");
            cameraRig.target = previousTarget;
            // The camera was given back its earlier target on the previous line, so the focus
            // object can be destroyed.
            Destroy(focus);
        }

        /// <summary>
        /// -visualSmokeAsceticVfx --shot=flash: the player steps into the longest open lane, converges
        /// and Flashes along it: a long Flash (depart, ghosts, hook, arrive, after), a shorter one,
        /// then, converged again and awakened, a third; the player's and the Warlock's (entity 3)
        /// boxes go to unit-bbox.json and unit-bbox-warlock.json.
        /// </summary>
        private IEnumerator CaptureAsceticFlashVfx(string outputDirectory)
        {
            if (!AsceticVfxReady())
            {
                yield break;
            }
            // Entity 3 is treated as the enemy warlock; its boxes go to their own list and file.
            var context = new AsceticFlashVfxState { owner = this, outputDirectory = outputDirectory, playerId = World.PlayerEntityId, enemyWarlock = new EntityId(3) };
            Cell start = simulationRunner.Sim.State.Entities.First(context.IsPlayer).CurrentCell;
            // Arena can be null. In that case every cell counts as walkable, so each row's run
            // fills the whole 49-cell window.
            var arena = simulationRunner.Arena;
            // The longest run of walkable cells on rows start.Y..start.Y+2 within 24 cells of the player.
            int bestRun = 0, bestRow = start.Y + 3, bestRunStart = start.X;
            string scan = "";
            for (int y = start.Y; y <= start.Y + 2; y++)
            {
                int run = 0, runBest = 0, runBestStart = start.X;
                for (int x = start.X - 24; x <= start.X + 24; x++)
                {
                    // A blocked cell resets the run to zero; a walkable one extends it by one.
                    run = arena == null || arena.IsWalkable(new Cell(x, y)) ? run + 1 : 0;
                    if (run > runBest)
                    {
                        runBest = run;
                        // The run's first cell is worked back from x. At x=7 with run=4, the start
                        // is 7-4+1 = 4.
                        runBestStart = x - run + 1;
                    }
                }
                // Each row's best run and its start are added to the log line, for example "
                // y5:12@-3".
                scan += $" y{y}:{runBest}@{runBestStart}";
                // The test is strict, so on a tie the earlier row (the smaller y) is kept.
                if (runBest > bestRun)
                {
                    bestRun = runBest;
                    bestRow = y;
                    bestRunStart = runBestStart;
                }
            }
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticVfx --shot=flash rows (start {start.X},{start.Y}):{scan}");
            // The player stands one cell in from the run's first cell of the chosen row.
            yield return WalkPlayerTo(new Cell(bestRunStart + 1, bestRow), "-visualSmokeAsceticVfx");

            // centre is the player's cell after the walk. The enemies and the camera focus are
            // placed relative to it.
            context.centre = simulationRunner.Sim.State.Entities.First(context.IsPlayerAgain).CurrentCell;
            // Kept within this data's Flash range; the later Flashes are 2 and 4 cells shorter.
            int longFlash = Mathf.Clamp(bestRun - 2, 9, 14);
            if (simulationRunner.Skills != null && simulationRunner.Skills.TryGetValue("flash", out var flash))
            {
                longFlash = Mathf.Min(longFlash, flash.RangeCells);
            }
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticVfx --shot=flash best row y={bestRow} run={bestRun} from x={bestRunStart}; start ({context.centre.X},{context.centre.Y}); long Flash = {longFlash} Cells.");
            // The four entities are placed relative to centre, and each move is awaited before the
            // next. The warlock stands six cells to +X.
            yield return context.MoveAndWait(context.enemyWarlock, new Cell(context.centre.X + 6, context.centre.Y));
            yield return context.MoveAndWait(new EntityId(2), new Cell(context.centre.X + 3, context.centre.Y + 6));
            yield return context.MoveAndWait(new EntityId(4), new Cell(context.centre.X - 4, context.centre.Y + 6));
            yield return context.MoveAndWait(new EntityId(5), new Cell(context.centre.X - 4, context.centre.Y - 6));

            var previousTarget = cameraRig.target;
            // The focus object is kept on the context, so PlaceFocus can move it between Flashes.
            // It starts at half the long Flash's length.
            context.focusGo = new GameObject("VisualSmoke_Focus_AsceticFlash");
            context.PlaceFocus(longFlash * 0.5f);
            cameraRig.target = context.focusGo.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            // All three stamps start as NaN. Each wait polls until CollectEvents replaces the
            // stamp it watches.
            context.teleAt = float.NaN;
            context.convergedAt = float.NaN;
            context.awakenedAt = float.NaN;
            simulationRunner.EventsDrained += context.CollectEvents;
            context.boxes = new List<KeyValuePair<string, int[]>>();
            context.warlockBoxes = new List<KeyValuePair<string, int[]>>();
            yield return context.CaptureShot("clear-p");
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.playerId, "spiritConvergence"));
            // The Flash starts only after convergence has been seen and 1.2 s of scaled time have
            // passed since it.
            yield return WaitForFlashShot(context.ConvergedTime, "spiritConvergence", 10f);
            yield return WaitFlashElapsed(context.convergedAt, 1.2f);
            // With a fixed capture frame rate, scaled time advances by 1/60 s per rendered frame
            // whatever the real render time is. This makes the short offsets below land on
            // predictable frames. It stays set for the rest of the routine.
            Time.captureFramerate = 60;
            yield return context.FlashAlong(longFlash);
            // Each offset is measured from teleAt, which ShotsAfter reads again before each shot.
            // The shots are taken in the order listed.
            yield return ShotsAfter(() => context.teleAt, context.CaptureShot, (0.03f, "depart"), (0.05f, "ghosts-0.05"), (0.1f, "hook-0.10"), (0.14f, "hook-0.14"), (0.17f, "hook-0.17"), (0.12f, "arrive"), (0.2f, "ghosts-0.2"), (1f, "after"));
            // The focus moves toward the end of the lane before the shorter Flash.
            context.PlaceFocus(longFlash - 1f);
            yield return new WaitForSecondsRealtime(0.8f);

            // The second Flash is two cells shorter than the first.
            yield return context.FlashAlong(longFlash - 2);
            yield return ShotsAfter(() => context.teleAt, context.CaptureShot, (0.05f, "short-0.05"), (1f, "short-after"));
            yield return new WaitForSecondsRealtime(context.SkillWaitSeconds("flash"));
            // The refill waits out the first convergence's cooldown.
            if (simulationRunner.Skills != null && simulationRunner.Skills.TryGetValue("spiritConvergence", out var convergence))
            {
                // CooldownMs is converted from milliseconds to seconds; for example, 8000 ms means
                // waiting until 8 s have passed since the first convergence.
                yield return WaitFlashElapsed(context.convergedAt, (float)convergence.CooldownMs / 1000f);
            }

            // Reset before the refill cast, so the wait sees only the new convergence.
            context.convergedAt = float.NaN;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.playerId, "spiritConvergence"));
            yield return WaitForFlashShot(context.ConvergedTimeAgain, "spiritConvergence (refill)", 10f);
            // Scaled time: the capture frame rate set above decouples it from real time.
            yield return WaitFlashElapsed(context.convergedAt, context.SkillWaitSeconds("spiritConvergence"));
            // The awakening is cast after the convergence skill's wait has run out. Its status
            // stamp then times the 1 s settle.
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.playerId, "awakening"));
            yield return WaitForFlashShot(context.AwakenedTime, "awakening", 10f);
            yield return WaitFlashElapsed(context.awakenedAt, 1f);
            context.PlaceFocus(longFlash - 4f);
            yield return new WaitForSecondsRealtime(0.8f);

            // The counter is cleared just before the awakened Flash. The log line after it
            // compares the count with 0.
            context.spentByFlash = 0;
            yield return context.FlashAlong(longFlash - 4);
            yield return ShotsAfter(() => context.teleAt, context.CaptureShot, (0.05f, "awakened-0.05"), (1f, "awakened-after"));
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticVfx --shot=flash SpentByFlash events while Awakened = {context.spentByFlash} (must be 0).");
            yield return new WaitForSecondsRealtime(0.4f);

            // Unsubscribe first, then write the player's boxes and the warlock's boxes to separate
            // files.
            simulationRunner.EventsDrained -= context.CollectEvents;
            WriteUnitBoxes(outputDirectory, context.boxes, "unit-bbox.json");
            WriteUnitBoxes(outputDirectory, context.warlockBoxes, "unit-bbox-warlock.json");
            cameraRig.target = previousTarget;
            Destroy(context.focusGo);
        }

        /// <summary>
        /// -visualSmokeAsceticVfx --shot=awakening: the player converges, then awakens; the spirits'
        /// absorption, the activation's column, ring and shards, the idle buff and the walk are shot,
        /// timed from the Spirits events and the awakening status, with the player's boxes.
        /// </summary>
        private IEnumerator CaptureAsceticAwakeningVfx(string outputDirectory)
        {
            // The context is created before the readiness check; on failure it is simply dropped.
            var context = new SpiritSmokeState { owner = this, outputDirectory = outputDirectory };
            if (!AsceticVfxReady())
            {
                yield break;
            }
            context.playerId = World.PlayerEntityId;
            var start = simulationRunner.Sim.State.Entities.First(context.IsPlayer).CurrentCell;
            yield return WalkPlayerTo(new Cell(start.X, start.Y + 3), "-visualSmokeAsceticVfx");
            // The centre is read after the walk. The four entities are placed around it, each move
            // awaited in turn.
            var center = simulationRunner.Sim.State.Entities.First(context.IsPlayerAgain).CurrentCell;
            yield return context.MoveAndWait(new EntityId(2), new Cell(center.X + 4, center.Y - 1));
            yield return context.MoveAndWait(new EntityId(3), new Cell(center.X + 5, center.Y + 1));
            yield return context.MoveAndWait(new EntityId(4), new Cell(center.X - 5, center.Y - 2));
            yield return context.MoveAndWait(new EntityId(5), new Cell(center.X - 4, center.Y));
            var previousTarget = cameraRig.target;
            var focus = FocusCameraOn("VisualSmoke_Focus_AsceticAwakening", center);
            yield return new WaitForSecondsRealtime(0.6f);

            // All three stamps are NaN until OnEvents sees the matching event.
            context.convergedAt = float.NaN;
            context.spentAt = float.NaN;
            context.appliedAt = float.NaN;
            simulationRunner.EventsDrained += context.OnEvents;
            context.boxes = new List<KeyValuePair<string, int[]>>();
            yield return context.CaptureShot("clear-p");
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.playerId, "spiritConvergence"));
            yield return WaitForAwakeningShot(() => context.convergedAt, "spiritConvergence", 10f);
            yield return WaitAwakeningElapsed(context.convergedAt, 1.2f);
            yield return context.CaptureShot("before");
            // Uses the skill's SkillDelayMs when it is known, otherwise 3000 ms.
            float convergenceDelay = simulationRunner.Skills != null && simulationRunner.Skills.TryGetValue("spiritConvergence", out var convergence) ? (float)convergence.SkillDelayMs : 3000f;
            // 1.2 s have already passed since convergence. With a 3000 ms delay this waits 3 + 0.3
            // - 1.2 = 2.1 s; Max stops a short delay from giving a negative wait.
            yield return new WaitForSecondsRealtime(Mathf.Max(0f, convergenceDelay / 1000f + 0.3f - 1.2f));

            simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.playerId, "awakening"));
            // The absorb shot is timed from the Spirits spend event, not from the status, which
            // can arrive later.
            yield return WaitForAwakeningShot(() => context.spentAt, "awakening (SpentByAwakening)", 10f);
            yield return WaitAwakeningElapsed(context.spentAt, 0.12f);
            yield return context.CaptureShot("absorb-0.12");
            // The status gets a shorter 4 s timeout because the spend event was already seen.
            yield return WaitForAwakeningShot(() => context.appliedAt, "awakening status", 4f);
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticVfx --shot=awakening status applied {context.appliedAt - context.spentAt:0.000} s after the Spirits event.");
            // Each offset is measured from the status stamp, in ascending order: 0.3, 0.42, 0.6,
            // 1.2, 2.4 and 3.2 s.
            foreach ((float at, string key) in new[] { (0.3f, "cylinder-peak"), (0.42f, "ring"), (0.6f, "shards"), (1.2f, "activation-over"), (2.4f, "idle"), (3.2f, "idle-b") })
            {
                yield return WaitAwakeningElapsedAgain(context.appliedAt, at);
                yield return context.CaptureShot(key);
            }

            // The walk is shot with the camera back on the player.
            cameraRig.target = previousTarget;
            cameraRig.ResetToDefault();
            // The walk target is eight cells along +Y from the centre. The two walking shots come
            // 0.5 s and 0.9 s of realtime after the command.
            simulationRunner.SubmitCommand(new MoveCommand(context.playerId, new Cell(center.X, center.Y + 8)));
            yield return new WaitForSecondsRealtime(0.5f);
            yield return context.CaptureShot("walking-a");
            yield return new WaitForSecondsRealtime(0.4f);
            yield return context.CaptureShot("walking-b");
            // The snapshot is only logged, to show whether the player was still moving when the
            // shots were taken.
            if (simulationRunner.TryGetEntitySnapshot(context.playerId, out var snapshot))
            {
                Debug.Log($"VisualSmokeController: -visualSmokeAsceticVfx --shot=awakening walking now at ({snapshot.CurrentCell.X},{snapshot.CurrentCell.Y}), moving={snapshot.IsMoving}.");
            }
            yield return new WaitForSecondsRealtime(0.4f);
            simulationRunner.EventsDrained -= context.OnEvents;
            WriteUnitBoxes(outputDirectory, context.boxes, "unit-bbox.json");
            // The camera target was restored before the walk, so only the focus object remains to
            // be destroyed.
            Destroy(focus);
        }

        /// <summary>
        /// False, with a warning, when there is no offline simulation; else the redrawn art set is on.
        /// </summary>
        private bool AsceticVfxReady()
        {
            // Both the runner and its Sim must exist. The art set changes only after this check
            // passes.
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticVfx requested but there is no offline simulation - skipping.");
                return false;
            }
            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }
            return true;
        }

        /// <summary>
        /// The awakening shot's state: the player's convergence and awakening-spend stamps and the
        /// awakening status stamp (NaN until seen), and the player's box per shot.
        /// </summary>
        private sealed partial class SpiritSmokeState
        {
            /// <summary>
            /// Only the player's counter and status events are stamped. A repeated event overwrites
            /// the earlier stamp, and rejections by any entity are logged.
            /// </summary>
            internal void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is CounterChangedEvent counter && counter.TargetId.Equals(playerId))
                    {
                        // Counter changes with any other reason are ignored.
                        if (counter.Reason == SpiritChangeReason.Converged)
                        {
                            convergedAt = Time.time;
                        }
                        else if (counter.Reason == SpiritChangeReason.SpentByAwakening)
                        {
                            spentAt = Time.time;
                        }
                    }
                    else if (evt is StatusAppliedEvent applied && applied.TargetId.Equals(playerId) && applied.StatusId == "awakening")
                    {
                        appliedAt = Time.time;
                    }
                    else if (evt is SkillRejectedEvent rejected)
                    {
                        Debug.Log("VisualSmokeController: -visualSmokeAsceticVfx --shot=awakening rejected " + rejected.SkillId + " " + rejected.Reason + ".");
                    }
                }
            }

            internal IEnumerator CaptureShot(string key)
            {
                // Waiting for the end of the frame means the box and the saved image come from the
                // same rendered frame.
                yield return new WaitForEndOfFrame();
                // When no player box is found, the frame is still saved and simply has no entry in
                // the box file.
                if (owner.TryGetPlayerScreenBox(out int[] box))
                {
                    boxes.Add(new KeyValuePair<string, int[]>(key, box));
                }
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }

        /// <summary>Waits until <paramref name="seconds"/> of scaled time have passed since <paramref name="since"/>.</summary>
        private static IEnumerator WaitSince(float since, float seconds) => WaitSpiritsElapsed(since, seconds);

        /// <summary>
        /// Same signature as WaitSince but forwards to WaitSpiritsElapsedAgain; CaptureAfter and
        /// CaptureMovement use this one.
        /// </summary>
        private static IEnumerator WaitSinceStamp(float since, float seconds) => WaitSpiritsElapsedAgain(since, seconds);

        /// <summary>
        /// One shot per (at, key) pair, each once <c>at</c> seconds of scaled time have passed since
        /// the stamp <paramref name="read"/> gives (read again before each wait).
        /// </summary>
        private static IEnumerator ShotsAfter(Func<float> read, Func<string, IEnumerator> capture, params (float at, string key)[] shots)
        {
            // read() is called again before each shot, so a stamp that changes between shots moves
            // the later ones. The offsets are waited in the order given.
            foreach ((float at, string key) in shots)
            {
                yield return WaitSince(read(), at);
                yield return capture(key);
            }
        }

        /// <summary>
        /// RunAsceticCastShot's names for the gather/converge observer's members.
        /// </summary>
        private sealed partial class StaleSmokeEgoObserver
        {
            /// <summary>
            /// Write-only property: setting Owner stores the value in the owner field.
            /// </summary>
            public VisualSmokeController Owner { set => owner = value; }

            /// <summary>
            /// Each member below only forwards to the method named in its body, with the same
            /// arguments.
            /// </summary>
            internal IEnumerator SpawnDummy(EntityId id, Cell cell) => WalkTo(id, cell);

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events) => OnTickEvents(events);

            internal IEnumerator Capture(string key) => SaveFrame(key);

            internal IEnumerator CaptureProgress(string key) => SaveAspectFrames(key);

            internal IEnumerator WaitForCastProgress(string skillId, float minProgress, float timeout) => WaitForInvocationProgress(skillId, minProgress, timeout);

            internal IEnumerator WaitForStamp(Func<float> read, string what, float timeout) => WaitForReading(read, what, timeout);

            internal float FirstGatherStamp() => GatheredAt();

            internal float SecondGatherStamp() => GatheredAtValue();

            internal float RepeatGatherStamp() => StartTime();

            internal float ConvergedStamp() => ConvergedAt();

            internal float CooldownOf(string skillId) => TransitionDelay(skillId);
        }

        /// <summary>
        /// The state of one RunAsceticComboShot run: event stamps keyed by entity id (spirit
        /// convergence and awakening spend) or by skill id (completed casts, spawned ground effects),
        /// and the player's and target's screen boxes per shot.
        /// </summary>
        private sealed class AsceticComboContext
        {
            /// <summary>
            /// Owner supplies simulationRunner and the screen-box lookups. shot labels the log
            /// lines, and outputDirectory is where the frames are saved.
            /// </summary>
            public VisualSmokeController Owner;
            public string shot;
            public string outputDirectory;
            public EntityId playerId;
            public EntityId targetId;
            /// <summary>
            /// These two maps are keyed by EntityId.Value, so the stamps of several casters can be
            /// kept side by side.
            /// </summary>
            public Dictionary<int, float> convergedAt;
            public Dictionary<int, float> spentAt;
            /// <summary>
            /// These two maps are keyed by skill id; a later event for the same skill overwrites
            /// the stamp.
            /// </summary>
            public Dictionary<string, float> completedAt;
            public Dictionary<string, float> spawnedAt;
            public List<KeyValuePair<string, int[]>> boxes;
            public List<KeyValuePair<string, int[]>> targetBoxes;

            internal IEnumerator SpawnDummy(EntityId id, Cell cell)
            {
                // The move is submitted, then polled each frame for up to 14 s of scaled time
                // until the entity has stopped on the target cell. A timeout passes silently.
                Owner.simulationRunner.SubmitCommand(new MoveCommand(id, cell));
                for (float waited = 0f; waited < 14f; waited += Time.deltaTime)
                {
                    if (Owner.simulationRunner.TryGetEntitySnapshot(id, out EntitySnapshot snapshot)
                        && !snapshot.IsMoving && snapshot.CurrentCell.Equals(cell))
                    {
                        break;
                    }
                    yield return null;
                }
            }

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    // Converged and SpentByAwakening are told apart by two separate pattern tests;
                    // counter changes with other reasons match none of the branches.
                    if (evt is CounterChangedEvent counter && counter.Reason == SpiritChangeReason.Converged)
                    {
                        convergedAt[counter.TargetId.Value] = Time.time;
                    }
                    else if (evt is CounterChangedEvent spent && spent.Reason == SpiritChangeReason.SpentByAwakening)
                    {
                        spentAt[spent.TargetId.Value] = Time.time;
                    }
                    else if (evt is CastCompletedEvent completed && !completed.Fizzled)
                    {
                        // Fizzled casts get no stamp, so a CastOnTarget waiting on one runs to its
                        // timeout.
                        completedAt[completed.SkillId] = Time.time;
                    }
                    else if (evt is GroundEffectSpawnedEvent spawned)
                    {
                        spawnedAt[spawned.SkillId] = Time.time;
                    }
                    else if (evt is SkillRejectedEvent rejected)
                    {
                        Debug.Log("VisualSmokeController: -visualSmokeAsceticVfx --shot=" + shot + " rejected " + rejected.SkillId + " " + rejected.Reason + ".");
                    }
                }
            }

            internal IEnumerator Capture(string key)
            {
                yield return new WaitForEndOfFrame();
                if (Owner.TryGetPlayerScreenBox(out int[] box))
                {
                    boxes.Add(new KeyValuePair<string, int[]>(key, box));
                }
                // The target's box is stored under the same key as the player's, when the owner
                // can find one.
                if (Owner.CantorTryGetScreenBox(targetId, playerId, out int[] targetBox, false))
                {
                    targetBoxes.Add(new KeyValuePair<string, int[]>(key, targetBox));
                }
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }

            /// <summary>
            /// Polls each frame until the key appears or the timeout passes in scaled time. A miss
            /// only logs a warning, and the caller carries on.
            /// </summary>
            internal IEnumerator WaitForEntry<T>(Dictionary<T, float> map, T key, string what, float timeout)
            {
                for (float waited = 0f; !map.ContainsKey(key) && waited < timeout; waited += Time.deltaTime)
                {
                    yield return null;
                }
                if (!map.ContainsKey(key))
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticVfx --shot=" + shot + ": '" + what + "' never happened within " + timeout + " s.");
                }
            }

            /// <summary>
            /// The result is SkillDelayMs in seconds plus a 0.3 s margin; with the 3000 ms fallback
            /// it is 3.3 s.
            /// </summary>
            internal float CooldownOf(string skillId)
            {
                return (Owner.simulationRunner.Skills != null && Owner.simulationRunner.Skills.TryGetValue(skillId, out var skill)
                    ? (float)skill.SkillDelayMs
                    : 3000f) / 1000f + 0.3f;
            }

            /// <summary>Self-casts <paramref name="skillId"/> and waits for its stamp in <paramref name="map"/> and its delay.</summary>
            internal IEnumerator CastAndWait(EntityId caster, string skillId, Dictionary<int, float> map)
            {
                // The old stamp is removed first, so an earlier cast cannot satisfy this wait.
                map.Remove(caster.Value);
                Owner.simulationRunner.SubmitCommand(new CastSelfSkillCommand(caster, skillId));
                yield return WaitForEntry(map, caster.Value, skillId, 10f);
                // After the stamp, a realtime wait for the skill's delay lets the caster act
                // again.
                yield return new WaitForSecondsRealtime(CooldownOf(skillId));
            }

            /// <summary>Converges the ascetic's spirits and spends them on awakening.</summary>
            internal IEnumerator Awaken(EntityId id)
            {
                // The convergence must complete before the awakening cast, which is then timed
                // from its own spend event.
                yield return CastAndWait(id, "spiritConvergence", convergedAt);
                yield return CastAndWait(id, "awakening", spentAt);
            }

            internal IEnumerator CastOnTarget(string skillId, EntityId target)
            {
                // Removed first, so only this cast's completion ends the wait.
                completedAt.Remove(skillId);
                Owner.simulationRunner.SubmitCommand(new CastSkillCommand(playerId, skillId, target));
                yield return WaitForEntry(completedAt, skillId, skillId + " completed", 8f);
            }

            /// <summary>One shot per offset after the stamp of <paramref name="key"/>, named prefix + offset.</summary>
            internal IEnumerator CaptureAfter(Dictionary<string, float> map, string key, string prefix, float[] offsets)
            {
                // When the key is missing, the offsets are measured from now.
                float since = map.TryGetValue(key, out float stamp) ? stamp : Time.time;
                foreach (float offset in offsets)
                {
                    yield return WaitSinceStamp(since, offset);
                    // Names are prefix plus the offset formatted with up to two decimals in
                    // invariant culture: 0.25 gives "0.25" and 1 gives "1".
                    yield return Capture(prefix + offset.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            /// <summary>
            /// Walks the player four cells east and shoots at each offset after the move starts;
            /// <paramref name="slowMotion"/> runs it at half speed (the caller restores the time scale).
            /// </summary>
            internal IEnumerator CaptureMovement(bool slowMotion, float[] offsets)
            {
                if (slowMotion)
                {
                    // Half time scale is set here and not reset in this method.
                    Time.timeScale = 0.5f;
                }
                // The target is four cells to +X from the player's current cell.
                Cell from = Owner.simulationRunner.Sim.State.Entities.First(e => e.Id == playerId).CurrentCell;
                Owner.simulationRunner.SubmitCommand(new MoveCommand(playerId, new Cell(from.X + 4, from.Y)));
                // The offsets are counted in scaled time from just after the move command is
                // submitted.
                float start = Time.time;
                foreach (float offset in offsets)
                {
                    yield return WaitSinceStamp(start, offset);
                    yield return Capture("move-" + offset.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// -visualSmokeCantorVfxGallery --case=levelb-enemy (gallery player): each Cantor burst, the
        /// cast flash that is all an enemy sees of a level-B buff, fired in the gallery as seen by
        /// the enemy team and shot at its peak (levelb-enemy-&lt;skill&gt;).
        /// </summary>
        private IEnumerator CaptureCantorLevelBEnemy(string outputDirectory)
        {
            // Needs the gallery and the tuning panel; without them no frames are taken.
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCantorVfxGallery levelb-enemy requested but vfxGallery/tuningPanel wasn't wired - skipping.");
                yield break;
            }
            yield return GalleryViewersReady(CantorBurstRecipes.Heal);
            // The first flag selects the enemy team's view for every burst below.
            vfxGallery.SetViewerModeForSmokeCapture(true, false);
            // ToList takes a copy of the skill ids, and the loop walks that copy.
            foreach (string skillId in CantorBurstRecipes.SkillIds.ToList())
            {
                vfxGallery.SelectSkill(skillId);
                yield return new WaitForSecondsRealtime(0.3f);
                // Each burst is given 0.3 s to run before the settled capture, and 1.2 s afterward
                // before the next skill.
                vfxGallery.FireCantorBurstForSmoke(skillId);
                yield return new WaitForSecondsRealtime(0.3f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "levelb-enemy-" + skillId + ".png"));
                yield return new WaitForSecondsRealtime(1.2f);
            }
            // Both flags are cleared before the gallery is handed back.
            vfxGallery.SetViewerModeForSmokeCapture(false, false);
            GalleryViewersDone();
        }

        /// <summary>
        /// -visualSmokeWarlockVfxComboGallery (gallery player): the Warlock VFX combos a-d staged in
        /// the gallery on a Mudsnare field: a) a Frostlock bolt, b) Unearth, c) Blizzard, d) Barrier
        /// under Overcharge; one shot each (combo_&lt;x&gt;): 4 shots.
        /// </summary>
        private IEnumerator CaptureWarlockVfxComboGallery(string outputDirectory)
        {
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeWarlockVfxComboGallery requested but vfxGallery/tuningPanel wasn't wired (gallery player only) — skipping.");
                yield break;
            }
            yield return GalleryViewersReady("mudsnare");
            foreach (string combo in new[] { "a", "b", "c", "d" })
            {
                // Each combo starts from a fresh Mudsnare field, given 1 s before the combo's own
                // effect is fired.
                vfxGallery.SelectSkill("mudsnare");
                vfxGallery.FireGroundSpawn();
                yield return new WaitForSecondsRealtime(1f);
                // 0.7 s is the capture delay for combo b; the other cases set their own.
                float at = 0.7f;
                switch (combo)
                {
                    case "a":
                        vfxGallery.SelectSkill("frostlock");
                        vfxGallery.FireCastStart();
                        vfxGallery.FireCastEnd();
                        at = 0.62f;
                        break;
                    case "b":
                        // Cases b to d spawn their ground effect at gallery position (0, 0) with
                        // the same 3.0 argument.
                        vfxGallery.FireGroundSpawnAt("unearth", 0, 0, 3.0);
                        break;
                    case "c":
                        vfxGallery.FireGroundSpawnAt("iceField", 0, 0, 3.0);
                        at = 2.25f;
                        break;
                    default:
                        vfxGallery.FireGroundSpawnAt("barrier", 0, 0, 3.0);
                        vfxGallery.SelectSkill("overcharge");
                        vfxGallery.FireStatusApplied();
                        at = 1.2f;
                        break;
                }
                yield return new WaitForSecondsRealtime(at);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"combo_{combo}.png"));
                // Only combo d applies a status, so only it needs ending before the field expires.
                if (combo == "d")
                {
                    vfxGallery.FireStatusEnded();
                }
                vfxGallery.SelectSkill("mudsnare");
                // The field expires and a 3.5 s realtime pause runs before the next combo begins.
                vfxGallery.FireGroundExpire();
                yield return new WaitForSecondsRealtime(3.5f);
            }
            GalleryViewersDone();
        }

        /// <summary>
        /// -visualSmokeArcanistVfxViewers --case=null-ground-viewers: the gallery's Null Ground as
        /// seen by the caster's team, the enemy team and a spectator (null-ground-&lt;viewer&gt;).
        /// The caller has framed the gallery cell and restores the camera.
        /// </summary>
        private IEnumerator CaptureArcanistNullGroundViewers(string outputDirectory)
        {
            vfxGallery.SelectSkill("nullGround");
            yield return new WaitForSecondsRealtime(0.5f);
            // The three views: ally is neither flag, enemy sets the first, spectator sets the
            // second.
            foreach ((string label, bool enemyView, bool spectatorView) in new[] { ("ally", false, false), ("enemy", true, false), ("spectator", false, true) })
            {
                vfxGallery.SetViewerModeForSmokeCapture(enemyView, spectatorView);
                yield return new WaitForSecondsRealtime(0.3f);
                vfxGallery.FireGroundSpawn();
                yield return new WaitForSecondsRealtime(1.2f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"null-ground-{label}.png"));
                // Each view gets its own spawn and expire, so the three captures are separate runs
                // of the effect.
                vfxGallery.FireGroundExpire();
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // Clearing both flags returns the gallery to the ally view.
            vfxGallery.SetViewerModeForSmokeCapture(false, false);
        }
    }
}
