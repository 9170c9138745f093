/*
 * Three coroutines run scripted smoke scenarios against the live simulation and capture
 * screenshots of the results. Two of them run in networked sessions, where each client takes its
 * role from its local entity id. The third is an offline capture of the Requiem effects. Each
 * coroutine polls with timeouts for a connection, for snapshots or for flags and lists that an
 * observer object holds while it is attached to simulationRunner.EventsDrained. It then submits
 * commands and captures images. Handlers are attached before the commands that trigger their
 * events and detached before results are logged or written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Visual-smoke driver. It drives the REAL game: pathfinding moves, real casts
    /// submitted as real commands, and the real simulation deciding what to apply.
    /// Meanwhile the camera is framed on the action and screenshots are captured, so
    /// in-world VFX and cast bars can be looked at directly.
    /// </summary>
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        // =====================================================================
        // -visualSmokeCantorQuickeningRiteOnline — runs on every connected client.
        //
        // Each client learns its side only from the session-bound local entity:
        // 1 is the Cantor, 2 is the Warlock, anything else is the enemy. The Warlock
        // casts a plain Blizzard. The Cantor's click on the Warlock is resolved into a
        // real command for `quickeningRite` and submitted. The Warlock then casts
        // Blizzard again. Each client captures its own view and logs the
        // CastStartedEvent and StatusExpiredEvent instances it received.
        // =====================================================================
        private IEnumerator CaptureCantorQuickeningRiteOnlineCoverage(string outputDirectory)
        {
            // The observer is created before the null check, but it is only wired to the runner
            // further down, so an early exit leaves nothing attached.
            var context = new StaleSmokeQuickeningObserver();
            if (simulationRunner == null)
            {
                yield break;
            }

            HideCaptureCovers();

            // This wait only happens in networked sessions; offline the condition is false at
            // once. It counts unscaled time so a changed timeScale cannot stretch the 20-second
            // limit, and after a timeout the coroutine carries on regardless.
            float waited = 0f;
            while (simulationRunner.IsNetworked
                   && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected)
                   && waited < 20f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            waited = 0f;
            // This waits until the session has a snapshot for its own local entity, so that
            // LocalEntityId below refers to a spawned unit. After 10 seconds it proceeds anyway.
            while (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out _) && waited < 10f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            EntityId localId = simulationRunner.LocalEntityId;
            // The Warlock is always entity 2 on every client. Casts below are aimed relative to
            // that entity's snapshot, not the local one.
            context.warlockId = new EntityId(2);
            bool isCaster = localId.Value == 1;
            bool isWarlock = localId.Value == 2;
            // For example, localId 3 gives the role "ENEMY" and the prefix
            // "smoke_cantor_quickeningrite_online_enemy", so each client's files stay distinct in
            // a shared directory.
            string role = isCaster ? "CASTER" : isWarlock ? "WARLOCK" : "ENEMY";
            string shotPrefix = "smoke_cantor_quickeningrite_online_" + role.ToLowerInvariant();
            Debug.Log(string.Format(
                "VisualSmokeController: -visualSmokeCantorQuickeningRiteOnline this client is the {0}, localId={1}.",
                role, localId.Value));

            // The counters and lists are reset before the handler is attached, so the wait loops
            // below only see events from this run.
            context.blizzardStarts = new List<CastStartedEvent>();
            context.completed = 0;
            context.riteSeen = false;
            context.expired = new List<StatusExpiredEvent>();
            simulationRunner.EventsDrained += context.OnEventsDrained;

            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-1000f);

            // Only the Cantor waits here, for up to 40 seconds, until at least three Player
            // entities exist, and then waits 6 more seconds. This delays its ally click until the
            // other clients have joined.
            if (isCaster)
            {
                float playersWait = 0f;
                while (playersWait < 40f)
                {
                    int players = 0;
                    foreach (EntitySnapshot entity in simulationRunner.State.Entities)
                    {
                        if (entity.Kind == EntityKind.Player)
                        {
                            players++;
                        }
                    }

                    if (players >= 3)
                    {
                        break;
                    }

                    yield return null;
                    playersWait += Time.unscaledDeltaTime;
                }

                yield return new WaitForSecondsRealtime(6f);
            }

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, shotPrefix + "_0_before.png"));

            // Only the Warlock client submits the cast, aimed four cells along +X from its current
            // cell. The other clients just observe the resulting events.
            if (isWarlock && simulationRunner.TryGetEntitySnapshot(context.warlockId, out EntitySnapshot warlock))
            {
                Debug.Log("VisualSmokeController: -visualSmokeCantorQuickeningRiteOnline the Warlock casts a plain Blizzard.");
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(
                    localId, "iceField", new Cell(warlock.CurrentCell.X + 4, warlock.CurrentCell.Y)));
            }

            float eventWait = 0f;
            // The wait ends once the observer has recorded one CastStartedEvent, or after 90
            // seconds.
            while (context.blizzardStarts.Count < 1 && eventWait < 90f)
            {
                yield return null;
                eventWait += Time.unscaledDeltaTime;
            }

            yield return new WaitForSecondsRealtime(1.5f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, shotPrefix + "_1_plain_cast_bar.png"));

            // eventWait is deliberately not reset here, so the start wait and the completion wait
            // share a 120-second budget. If the start took 30 seconds, this loop can wait at most
            // 90 more.
            while (context.completed < 1 && eventWait < 120f)
            {
                yield return null;
                eventWait += Time.unscaledDeltaTime;
            }

            yield return new WaitForSecondsRealtime(0.5f);

            if (isCaster && simulationRunner.TryGetEntitySnapshot(context.warlockId, out EntitySnapshot ally))
            {
                // The ally's cell is passed through ClickCommandResolver, so the command is built
                // the same way a click would build it. If the resolver returns null, the log shows
                // an empty type and nothing is submitted.
                ICommand command = ClickCommandResolver.ResolveSkillCast(
                    simulationRunner.State, localId, "quickeningRite", ally.CurrentCell, simulationRunner.Skills, null);
                Debug.Log(string.Format(
                    "VisualSmokeController: -visualSmokeCantorQuickeningRiteOnline ally click resolved to {0} target {1} - submitting.",
                    command?.GetType().Name,
                    (command as CastSkillCommand?)?.TargetId.Value));
                if (command != null)
                {
                    simulationRunner.SubmitCommand(command);
                }
            }

            eventWait = 0f;
            // The timer restarts from zero for the Quickening Rite wait, which is independent of
            // the Blizzard budget above.
            while (!context.riteSeen && eventWait < 90f)
            {
                yield return null;
                eventWait += Time.unscaledDeltaTime;
            }

            // The 0.12-second delay aims the burst screenshot just after the rite is seen. The
            // 5.5-second pause after it separates the burst from the second cast.
            yield return new WaitForSecondsRealtime(0.12f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, shotPrefix + "_2_burst.png"));
            yield return new WaitForSecondsRealtime(5.5f);

            // The second cast is identical to the first. Only the status granted in between can
            // change its cast time, and the castSeconds in the log lines below show that.
            if (isWarlock && simulationRunner.TryGetEntitySnapshot(context.warlockId, out EntitySnapshot warlockAgain))
            {
                Debug.Log("VisualSmokeController: -visualSmokeCantorQuickeningRiteOnline the Warlock casts Blizzard again, now with Quickening Rite.");
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(
                    localId, "iceField", new Cell(warlockAgain.CurrentCell.X + 4, warlockAgain.CurrentCell.Y)));
            }

            eventWait = 0f;
            // Because the list is cumulative, this waits for a second start event rather than a
            // new first one.
            while (context.blizzardStarts.Count < 2 && eventWait < 90f)
            {
                yield return null;
                eventWait += Time.unscaledDeltaTime;
            }

            yield return new WaitForSecondsRealtime(1.5f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, shotPrefix + "_3_quickened_cast_bar.png"));
            yield return new WaitForSecondsRealtime(3f);

            // The handler is detached first, so the lists logged below no longer grow while they
            // are being read.
            simulationRunner.EventsDrained -= context.OnEventsDrained;
            foreach (CastStartedEvent started in context.blizzardStarts)
            {
                Debug.Log(string.Format(
                    "VisualSmokeController: -visualSmokeCantorQuickeningRiteOnline {0} received CastStartedEvent caster={1} skill={2} castSeconds={3:F3}.",
                    role, started.CasterId.Value, started.SkillId, started.CastDurationSeconds));
            }

            foreach (StatusExpiredEvent expiredEvent in context.expired)
            {
                Debug.Log(string.Format(
                    "VisualSmokeController: -visualSmokeCantorQuickeningRiteOnline {0} received StatusExpiredEvent target={1} status={2} reason={3}.",
                    role, expiredEvent.TargetId.Value, expiredEvent.StatusId, expiredEvent.Reason));
            }

            RestoreCaptureCovers();
        }

        private IEnumerator CaptureCantorRequiemOnlineCoverage(string outputDirectory)
        {
            var context = new StaleSmokeRequiemObserver();
            context.owner = this;
            if (simulationRunner == null)
            {
                yield break;
            }

            HideCaptureCovers();

            // These two waits count scaled frame time with shorter limits of 10 and 5 seconds,
            // while every later wait in this coroutine counts unscaled time.
            float waited = 0f;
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

            context.localId = simulationRunner.LocalEntityId;
            // Only entity 1 sings. Any other local id, including ids above 2, takes the enemy path
            // and walks and moves entity 2's role.
            bool isCantor = context.localId.Value == 1;
            context.cantorId = new EntityId(1);
            context.enemyId = new EntityId(2);
            Debug.Log(string.Format(
                "VisualSmokeController: -visualSmokeCantorRequiemOnline this client is the {0} localId={1}.",
                isCantor ? "CANTOR (sings)" : "enemy WARLOCK", context.localId.Value));

            yield return new WaitForSecondsRealtime(1f);

            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-2f);

            if (isCantor)
            {
                // The Cantor switches to the "mic" item first, walks to (32,40) with a 90-second
                // limit, and only then casts the self skill "requiem". The cast therefore starts
                // at a known cell.
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(context.localId, "mic"));
                yield return context.WalkTo(new Cell(32, 40), 90f);
                yield return new WaitForSecondsRealtime(0.5f);
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.localId, "requiem"));
            }
            else
            {
                // The enemy starts at (32,52), twelve rows away on Y.
                yield return context.WalkTo(new Cell(32, 52), 90f);
            }

            waited = 0f;
            // Both clients wait up to 20 seconds to observe the performance. The log then reports
            // whether it was seen and how long the wait took.
            while (!context.IsPerformingSeen() && waited < 20f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            Debug.Log(string.Format(
                "VisualSmokeController: -visualSmokeCantorRequiemOnline performing seen={0} after {1:0.0}s; enemy {2}.",
                context.IsPerformingSeen(), waited, context.DescribeEnemy()));

            if (!isCantor)
            {
                // The enemy walks to (32,42), two rows from the Cantor's cell. The Cantor client
                // meanwhile polls the enemy snapshot until its Y is 42 or less, or its snapshot is
                // missing, for up to 30 seconds.
                yield return context.WalkTo(new Cell(32, 42), 30f);
            }
            else
            {
                waited = 0f;
                while (waited < 30f
                       && (!simulationRunner.TryGetEntitySnapshot(context.enemyId, out EntitySnapshot approaching)
                           || approaching.CurrentCell.Y > 42))
                {
                    yield return null;
                    waited += Time.unscaledDeltaTime;
                }
            }

            yield return new WaitForSecondsRealtime(1.5f);
            Debug.Log("VisualSmokeController: -visualSmokeCantorRequiemOnline INSIDE: enemy " + context.DescribeEnemy() + ".");
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_requiem_00_enemy_inside.png"));

            if (!isCantor)
            {
                // A plain MoveCommand is used here, so the enemy client does not block. Both
                // clients then poll the same exit condition below.
                simulationRunner.SubmitCommand(new MoveCommand(context.localId, new Cell(32, 52)));
            }

            waited = 0f;
            // The loop keeps waiting while entity 2 has no snapshot or is still below row 45. The
            // capture after it is therefore taken once the enemy has moved back out.
            while (waited < 40f
                   && (!simulationRunner.TryGetEntitySnapshot(context.enemyId, out EntitySnapshot leaving)
                       || leaving.CurrentCell.Y < 45))
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            yield return new WaitForSecondsRealtime(0.5f);
            Debug.Log(string.Format(
                "VisualSmokeController: -visualSmokeCantorRequiemOnline OUTSIDE after {0:0.0}s: enemy {1}.",
                waited, context.DescribeEnemy()));
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_requiem_01_enemy_leaving_lingering.png"));
            yield return new WaitForSecondsRealtime(1f);

            RestoreCaptureCovers();
        }

        private IEnumerator CaptureCantorRequiemVfx(string outputDirectory)
        {
            var context = new RequiemVfxScope();
            context.owner = this;
            context.outputDirectory = outputDirectory;
            // This scenario needs the local offline simulation (Sim) because it moves the enemy
            // and bystander directly by command. In networked or missing-runner cases it logs and
            // stops.
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeRequiemVfx requested but there is no offline simulation - skipping.");
                yield break;
            }

            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            context.playerId = World.PlayerEntityId;
            context.enemyId = new EntityId(2);
            EntityId bystanderId = new EntityId(3);
            // The requiem footprint radius places the test cells. With radius 4 and a cast cell at
            // (20,10), the linger cell is (13,10), inside is (21,10), and the bystander goes to
            // (36,16).
            int radiusCells = GroundEffectFootprint.RadiusCellsFor("requiem");

            // First throws InvalidOperationException if no entity matches the anchor predicate,
            // which ends the coroutine.
            Cell walkAnchor = simulationRunner.Sim.State.Entities.First(context.IsWalkAnchor).CurrentCell;
            yield return WalkPlayerTo(new Cell(walkAnchor.X, walkAnchor.Y + 3), "-visualSmokeRequiemVfx");

            Cell castCell = simulationRunner.Sim.State.Entities.First(context.IsCastAnchor).CurrentCell;
            Cell lingerCell = new Cell(castCell.X - radiusCells - 3, castCell.Y);
            Cell insideCell = new Cell(castCell.X + 1, castCell.Y);
            yield return context.MoveEntityTo(bystanderId, new Cell(castCell.X + radiusCells + 12, castCell.Y + 6));
            yield return context.MoveEntityTo(context.enemyId, lingerCell);

            // The camera follows a temporary focus object two cells left of the cast cell. The
            // previous target is kept so it can be restored and the object destroyed at the end.
            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject("VisualSmoke_Focus_RequiemVfx");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(castCell.X - 2, castCell.Y), 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            // -1 marks "not yet seen". The wait loops test for a negative value, and the handler
            // is expected to store times that are not negative.
            context.completedAt = -1f;
            context.appliedAt = -1f;
            simulationRunner.EventsDrained += context.OnEventsDrained;
            context.enemyBoxes = new List<KeyValuePair<string, int[]>>();
            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(context.playerId, "mic"));
            yield return new WaitForSecondsRealtime(1f);

            // The first frame, "clear-p", is captured before the cast so it can be compared with
            // the later frames.
            yield return context.CaptureAt("clear-p", Time.time, 0.3f);

            // The same toggle builder both starts and later ends the performance. A null result is
            // skipped, and the waits then just time out.
            ICommand startCast = context.BuildRequiemToggleCommand();
            if (startCast != null)
            {
                simulationRunner.SubmitCommand(startCast);
            }

            float waited = 0f;
            while (context.completedAt < 0f && waited < 8f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            // A missing completion is only logged. The captures below still run, using completedAt
            // as their base even when it is still -1.
            if (context.completedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeRequiemVfx the requiem cast never completed.");
            }

            yield return context.CaptureAt("pulse-0.45", context.completedAt, 0.45f);
            yield return context.CaptureAt("loop", context.completedAt, 3f);
            yield return CantorZoomShots(context.outputDirectory, "loop");

            // The enemy is walked into the footprint, and the contact captures are timed from when
            // the observer records the status being applied.
            simulationRunner.SubmitCommand(new MoveCommand(context.enemyId, insideCell));
            waited = 0f;
            while (context.appliedAt < 0f && waited < 14f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            if (context.appliedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeRequiemVfx the enemy never received requiemLinger.");
            }
            else
            {
                yield return context.CaptureAt("contact-0.1", context.appliedAt, 0.1f);
                yield return context.CaptureAt("contact-0.5", context.appliedAt, 0.5f);
                yield return context.CaptureAt("inside", context.appliedAt, 2f);
            }

            simulationRunner.SubmitCommand(new MoveCommand(context.enemyId, lingerCell));
            waited = 0f;
            // The loop leaves only when the enemy has a snapshot, has stopped moving and sits
            // exactly on lingerCell. Otherwise it gives up after 14 seconds.
            while (waited < 14f)
            {
                if (simulationRunner.TryGetEntitySnapshot(context.enemyId, out EntitySnapshot enemy)
                    && !enemy.IsMoving
                    && enemy.CurrentCell.Equals(lingerCell))
                {
                    break;
                }

                yield return null;
                waited += Time.deltaTime;
            }

            // The linger shots are timed from the moment of arrival, 0.6 and 3.6 seconds later,
            // rather than from the cast.
            float leftAt = Time.time;
            yield return context.CaptureAt("linger-out", leftAt, 0.6f);
            yield return context.CaptureAt("linger-late", leftAt, 3.6f);

            ICommand endCast = context.BuildRequiemToggleCommand();
            if (endCast != null)
            {
                simulationRunner.SubmitCommand(endCast);
            }

            waited = 0f;
            // After the second toggle, this waits up to 5 seconds for the performance to stop
            // before the end frame is captured.
            while (context.IsPerforming() && waited < 5f)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            yield return context.CaptureAt("end-0.3", Time.time, 0.3f);

            // The handler is detached before the collected enemy boxes are written to
            // unit-bbox.json, so the file holds a fixed set.
            simulationRunner.EventsDrained -= context.OnEventsDrained;
            WriteUnitBoxes(context.outputDirectory, context.enemyBoxes, "unit-bbox.json");
            yield return new WaitForSecondsRealtime(0.5f);

            // Restoring the camera target before destroying the focus object keeps the rig from
            // pointing at a destroyed transform.
            cameraRig.target = previousTarget;
            Destroy(focus);
        }
    }
}
