/*
 * Drives the player entity of a running simulation through a fixed script of walks, a held-item
 * switch, a freeze, an ice-field cast, death and revival, saving a screenshot into the output
 * directory after each step. Each step submits a command and then waits, either by polling the
 * player's snapshot or by briefly subscribing a local handler to EventsDrained, which is removed
 * once that wait ends. Every wait has a timeout; on expiry it logs a warning and captures anyway,
 * so the shot set is always complete. Camera yaw from ApplyDrag carries over between shots until
 * ResetToDefault, so the order of steps matters.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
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
        IEnumerator RunSmoke(string outputDirectory)
        {
            // The whole script needs the rig, the runner and its simulation; if any is missing, it
            // logs once and ends without waiting a frame.
            if (warlockRig != null && simulationRunner != null && simulationRunner.Sim != null)
            {
                cameraRig.ResetToDefault();
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "warlockgame_default_view.png"));

                // Destination is 28 cells north of the spawn cell, for example spawn (5, 5) gives
                // (5, 33).
                var northDest = new Cell(simulationRunner.Arena.PlayerSpawnCell.X, simulationRunner.Arena.PlayerSpawnCell.Y + 28);
                simulationRunner.Sim.Submit(new MoveCommand(World.PlayerEntityId, northDest));
                yield return WaitUntilMoving(true, 2f, "the north walk sweep");
                var walkShotNames = new[] { "0_N", "90_W", "180_S", "270_E_mirrored" };
                // One walk, four shots: the names label successive camera yaws, and
                // ApplyDrag(360f) after each capture turns the camera for the next one while the
                // player keeps walking.
                for (var i = 0; i < 4; i++)
                {
                    // A stopped player only produces a warning; the shot is still taken.
                    if (!simulationRunner.TryGetEntitySnapshot(World.PlayerEntityId, out var sample) || !sample.IsMoving)
                    {
                        Debug.LogWarning($"VisualSmokeController: player stopped moving before warlockgame_walk_yaw{walkShotNames[i]} could be captured — capturing anyway for a complete shot set.");
                    }
                    yield return CaptureWalkShot(outputDirectory, $"warlockgame_walk_yaw{walkShotNames[i]}");
                    cameraRig.ApplyDrag(360f);
                }
                // Waits up to 8 seconds for the walk to end, so the diagonal legs start from a
                // resting cell.
                yield return WaitUntilMoving(false, 8f, "the diagonal walk sweep's start");

                cameraRig.ResetToDefault();
                simulationRunner.TryGetEntitySnapshot(World.PlayerEntityId, out var walkOriginSample);
                var walkOriginCell = walkOriginSample.CurrentCell;
                // Diagonal target is 10 cells east and 10 south of the rest cell, for example (5,
                // 33) gives (15, 23).
                var diagonalDest = new Cell(walkOriginCell.X + 10, walkOriginCell.Y - 10);
                var walkDiagonalShotNames = new[] { "0_SE_mirrored", "90_SW", "180_NW", "270_NE_mirrored" };
                for (var i = 0; i < 4; i++)
                {
                    // Even legs go out to the diagonal target and odd legs return to the origin.
                    // Each leg waits for movement to start, captures mid-walk, then waits for the
                    // stop before turning the camera.
                    var dest = i % 2 == 0 ? diagonalDest : walkOriginCell;
                    simulationRunner.Sim.Submit(new MoveCommand(World.PlayerEntityId, dest));
                    yield return WaitUntilMoving(true, 2f, $"warlockgame_walk_yaw{walkDiagonalShotNames[i]}");
                    yield return CaptureWalkShot(outputDirectory, $"warlockgame_walk_yaw{walkDiagonalShotNames[i]}");
                    yield return WaitUntilMoving(false, 8f, $"the leg after warlockgame_walk_yaw{walkDiagonalShotNames[i]}");
                    cameraRig.ApplyDrag(360f);
                }
                cameraRig.ResetToDefault();

                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "warlockgame_set_one_hand_shield.png"));

                // Set by the handler below from the first matching event; later events are ignored
                // once it has a value.
                HeldItemChangedEvent? switched = null;
                void OnSwitchEvents(IReadOnlyList<ISimEvent> events)
                {
                    if (switched.HasValue) return;
                    for (var i = 0; i < events.Count; i++)
                    {
                        if (events[i] is HeldItemChangedEvent e && e.EntityId == World.PlayerEntityId && e.HeldItemId == "twoHandStaff")
                        {
                            switched = e;
                            return;
                        }
                    }
                }
                // The handler is subscribed before the command is submitted, so the event cannot
                // be drained before anyone is listening.
                simulationRunner.EventsDrained += OnSwitchEvents;
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(World.PlayerEntityId, "twoHandStaff"));
                const float switchTimeoutSeconds = 5f;
                var switchElapsed = 0f;
                // Counts scaled frame time, giving up after 5 seconds.
                while (!switched.HasValue && switchElapsed < switchTimeoutSeconds)
                {
                    yield return null;
                    switchElapsed += Time.deltaTime;
                }
                simulationRunner.EventsDrained -= OnSwitchEvents;
                if (!switched.HasValue)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeWarlockRigGame requested but no HeldItemChangedEvent(twoHandStaff) landed within the timeout — capturing whatever is on screen anyway.");
                }
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "warlockgame_set_two_hand.png"));

                // Freezes the player; the two empty frames let the freeze reach the screen before
                // capture, and the command with 0 below clears it.
                simulationRunner.SubmitCommand(new SetFrozenCommand(World.PlayerEntityId, 5d));
                yield return null;
                yield return null;
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "warlockgame_frozen.png"));
                simulationRunner.SubmitCommand(new SetFrozenCommand(World.PlayerEntityId, 0f));
                yield return new WaitForSecondsRealtime(0.5f);

                // This pre-cast snapshot supplies both the cast target, 3 cells north of the
                // player, and the MaxHp used for the revive.
                simulationRunner.TryGetEntitySnapshot(World.PlayerEntityId, out var castBeforeSample);
                bool castStarted = false, castCompleted = false;
                // Sets flags only; it stays subscribed through the circle, K1 and K2 shots, since
                // the K1 and K2 waits read castCompleted.
                void OnCastEvents(IReadOnlyList<ISimEvent> events)
                {
                    for (var i = 0; i < events.Count; i++)
                    {
                        if (events[i] is CastStartedEvent s && s.CasterId == World.PlayerEntityId) castStarted = true;
                        else if (events[i] is CastCompletedEvent c && c.CasterId == World.PlayerEntityId) castCompleted = true;
                    }
                }
                simulationRunner.EventsDrained += OnCastEvents;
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
                // Two frames after the cast starts, so the cast circle is drawn before the shot.
                yield return null;
                yield return null;

                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "warlockgame_cast_circle.png"));

                // Holds for 0.2 seconds of unscaled time after the circle shot, ending early if
                // the cast completes.
                var k1ElapsedSinceCastStart = 0f;
                while (!castCompleted && k1ElapsedSinceCastStart < k1HoldWindowSeconds)
                {
                    yield return null;
                    k1ElapsedSinceCastStart += Time.unscaledDeltaTime;
                }
                // A completed cast only gets a warning; the K1 shot is still taken.
                if (castCompleted)
                {
                    Debug.LogWarning("VisualSmokeController: the iceField cast completed before the K1 shot could be taken — warlockgame_cast_k1_hold.png shows the release/stand instead.");
                }
                LogCastShot("warlockgame_cast_k1_hold");
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "warlockgame_cast_k1_hold.png"));

                var k2ElapsedSinceCastStart = 0f;
                // Waits up to 6 seconds of scaled time for completion before the release shot.
                while (!castCompleted && k2ElapsedSinceCastStart < k2HoldWindowSeconds)
                {
                    yield return null;
                    k2ElapsedSinceCastStart += Time.deltaTime;
                }
                // Unsubscribed only here, after the last wait that needs the completion flag.
                simulationRunner.EventsDrained -= OnCastEvents;
                if (!castCompleted)
                {
                    Debug.LogWarning("VisualSmokeController: no CastCompletedEvent for the player's own iceField cast within the timeout — capturing whatever is on screen anyway.");
                }
                yield return new WaitForSecondsRealtime(0.1f);
                LogCastShot("warlockgame_cast_k2_release");
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "warlockgame_cast_k2_release.png"));

                yield return new WaitForSecondsRealtime(0.5f);
                // Kills the player by setting health to 0; after 0.28 seconds of real time the
                // collapse is caught mid-motion, then a further 0.5 seconds and settling give the
                // final dead pose.
                simulationRunner.SubmitCommand(new SetHealthCommand(World.PlayerEntityId, 0));
                yield return new WaitForSecondsRealtime(0.28f);
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "warlockgame_dead_collapse.png"));
                yield return new WaitForSecondsRealtime(0.5f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "warlockgame_dead.png"));

                // Revives by restoring health to the MaxHp read before the cast.
                simulationRunner.SubmitCommand(new SetHealthCommand(World.PlayerEntityId, castBeforeSample.MaxHp));
                yield return new WaitForSecondsRealtime(0.3f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "warlockgame_revived.png"));
            }
            else
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeWarlockRigGame requested but warlockRig/simulationRunner wasn't wired (not the real game scene?) — skipping.");
            }
        }
    }
}
