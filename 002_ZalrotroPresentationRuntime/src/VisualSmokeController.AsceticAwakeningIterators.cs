/*
 * Runs smoke-test screenshot sequences for the awakening skill as hand-written coroutine state
 * machines. Each MoveNext call runs one step, stores what to yield in current and the next step in
 * state, then returns true, or returns false to end. The online iterator waits for a connection,
 * the local entity and a second Player. It then picks one caster by comparing entity ids, submits
 * skill commands and polls a context for spirits and the awakening event. The offline iterator
 * stages four entities around the player and times its shots from event timestamps recorded in its
 * context. Both subscribe to EventsDrained after setup and unsubscribe only in their final step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Debug = UnityEngine.Debug;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private sealed partial class CaptureAsceticAwakeningOnlineCoverageIterator : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Every case sets state to -1 first, so an exception partway through a step ends the
            /// iterator instead of replaying the step. The Wait helpers set state and current
            /// themselves, so a case can return their result directly.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                int currentState = state;
                VisualSmokeController visualSmokeController = owner;
                switch (currentState)
                {
                default:
                    return false;
                case 0:
                    state = -1;
                    // A fresh context per run gives the EventsDrained handler its own appliedSeen
                    // flag and spirit count, which the wait steps poll.
                    context = new AsceticAwakeningOnlineState();
                    context.owner = owner;
                    // Returning false here ends the coroutine before covers are hidden or the test
                    // UI is changed, so nothing needs restoring.
                    if (visualSmokeController.simulationRunner == null)
                    {
                        return false;
                    }
                    // Covers and the closed-test UI are switched off here and put back at the end,
                    // or in the no-enemy branch of WaitForEnemy.
                    visualSmokeController.HideCaptureCovers();
                    SetClosedTestUiDisplayed(displayed: false);
                    // The waited timer is shared by every wait stage, so each stage zeroes it
                    // before its first poll.
                    waited = 0f;
                    return WaitForConnection(visualSmokeController);
                case 1:
                    state = -1;
                    // Connection waiting is measured in scaled deltaTime, unlike the later stages,
                    // which use unscaledDeltaTime.
                    waited += Time.deltaTime;
                    return WaitForConnection(visualSmokeController);
                case 2:
                    state = -1;
                    waited += Time.deltaTime;
                    return WaitForLocalEntity(visualSmokeController);
                case 3:
                    state = -1;
                    waited += Time.unscaledDeltaTime;
                    return WaitForEnemy(visualSmokeController);
                case 4:
                    state = -1;
                    // Both clients run the same comparison, so exactly one casts. For example,
                    // with local 1 and enemy 2, this client casts, while the other client sees
                    // local 2 and enemy 1 and sets casterId to 1.
                    isCaster = context.localId.Value < enemyId.Value;
                    context.casterId = ((!isCaster) ? enemyId : context.localId);
                    Debug.Log($"VisualSmokeController: -visualSmokeAsceticAwakeningOnline this client is the {(isCaster ? "CASTER of Awakening" : "ENEMY viewer")} localId={context.localId.Value}.");
                    context.appliedSeen = false;
                    // The handler is attached only once both players are known, and it is detached
                    // in case 14. The no-enemy exit happens before this line, so it has nothing to
                    // detach.
                    visualSmokeController.simulationRunner.EventsDrained += context.OnEventsDrained;
                    // After two real seconds, the camera is reset and zoomed so both clients frame
                    // the scene the same way before any skill is cast.
                    current = new WaitForSecondsRealtime(2f);
                    state = 5;
                    return true;
                case 5:
                    state = -1;
                    visualSmokeController.cameraRig.ResetToDefault();
                    visualSmokeController.cameraRig.ApplyZoom(3f);
                    // Infinite SP goes to every client's local entity, but only the caster submits
                    // spiritConvergence.
                    visualSmokeController.simulationRunner.SubmitCommand(new SetInfiniteSpCommand(context.localId, true));
                    if (isCaster)
                    {
                        visualSmokeController.simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.localId, "spiritConvergence"));
                    }
                    waited = 0f;
                    // WaitForSpirits polls each frame until five spirits are counted or 15
                    // unscaled seconds pass.
                    return WaitForSpirits(visualSmokeController);
                case 6:
                    state = -1;
                    waited += Time.unscaledDeltaTime;
                    return WaitForSpirits(visualSmokeController);
                case 7:
                    state = -1;
                    // Shot 01 is taken after WaitForSpirits' one-second pause, whether or not five
                    // spirits appeared.
                    current = CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_ascetic_awakening_01_five_before.png"));
                    state = 8;
                    return true;
                case 8:
                    state = -1;
                    // The viewer client sends no command and only waits for the awakening event
                    // raised by the other client's cast.
                    if (isCaster)
                    {
                        visualSmokeController.simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.localId, "awakening"));
                    }
                    waited = 0f;
                    return WaitForAwakening();
                case 9:
                    state = -1;
                    waited += Time.unscaledDeltaTime;
                    return WaitForAwakening();
                case 10:
                    state = -1;
                    // Yielding null adds one extra frame between the awakening wait and the
                    // activation screenshot.
                    current = null;
                    state = 11;
                    return true;
                case 11:
                    state = -1;
                    // This capture is taken straight away, not through CaptureAfterSettling, so it
                    // records the activation frame.
                    ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "smoke_ascetic_awakening_02_activation.png"));
                    current = new WaitForSecondsRealtime(2f);
                    state = 12;
                    return true;
                case 12:
                {
                    state = -1;
                    // The log reports whether the caster's snapshot lists an "awakening" generic
                    // status. On either client, this reads casterId, not the local entity.
                    bool awakenedInSnapshot = false;
                    if (visualSmokeController.simulationRunner.TryGetEntitySnapshot(context.casterId, out var casterSnapshot))
                    {
                        foreach (GenericStatusSnapshot genericStatus in casterSnapshot.GenericStatuses)
                        {
                            if (genericStatus.StatusId == "awakening")
                            {
                                awakenedInSnapshot = true;
                            }
                        }
                    }
                    Debug.Log($"VisualSmokeController: -visualSmokeAsceticAwakeningOnline snapshot Spirits count={context.SpiritCount()} awakenedInSnapshot={awakenedInSnapshot}.");
                    // Shot 03 is taken two real seconds after activation, to show the lasting
                    // tint.
                    current = CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_ascetic_awakening_03_tint.png"));
                    state = 13;
                    return true;
                }
                case 13:
                    state = -1;
                    current = new WaitForSecondsRealtime(0.5f);
                    state = 14;
                    return true;
                case 14:
                    state = -1;
                    // Unsubscribing before the covers come back ends the run with no handler left
                    // on the runner.
                    visualSmokeController.simulationRunner.EventsDrained -= context.OnEventsDrained;
                    SetClosedTestUiDisplayed(displayed: true);
                    visualSmokeController.RestoreCaptureCovers();
                    return false;
                }
            }

            /// <summary>
            /// Yields a frame while the runner is networked and has no connected Network, for at
            /// most 10 seconds. Offline runners skip straight to waiting for the local entity.
            /// </summary>
            private bool WaitForConnection(VisualSmokeController visualSmokeController)
            {
                // The timeout is checked last. Once waited reaches 10, the run continues even
                // without a connection.
                if (visualSmokeController.simulationRunner.IsNetworked && (visualSmokeController.simulationRunner.Network == null || !visualSmokeController.simulationRunner.Network.IsConnected) && waited < 10f)
                {
                    current = null;
                    state = 1;
                    return true;
                }
                waited = 0f;
                return WaitForLocalEntity(visualSmokeController);
            }

            /// <summary>
            /// Polls up to 5 seconds for a snapshot of LocalEntityId. It then records that id and
            /// sends a move command to a fixed cell chosen by team.
            /// </summary>
            private bool WaitForLocalEntity(VisualSmokeController visualSmokeController)
            {
                if (!visualSmokeController.simulationRunner.TryGetEntitySnapshot(visualSmokeController.simulationRunner.LocalEntityId, out var snapshot) && waited < 5f)
                {
                    current = null;
                    state = 2;
                    return true;
                }
                context.localId = visualSmokeController.simulationRunner.LocalEntityId;
                // Team A walks to (30,35) and any other team to (32,35), which places the two
                // players two cells apart on the same row.
                visualSmokeController.simulationRunner.SubmitCommand(new MoveCommand(context.localId, snapshot.Team == Team.A ? new Cell(30, 35) : new Cell(32, 35)));
                // The enemy search state is cleared here, so WaitForEnemy starts from scratch each
                // run.
                enemyId = default(EntityId);
                enemyFound = false;
                waited = 0f;
                return WaitForEnemy(visualSmokeController);
            }

            /// <summary>
            /// Scans State.Entities once per frame for up to 60 unscaled seconds, looking for any
            /// Player whose id differs from the local id.
            /// </summary>
            private bool WaitForEnemy(VisualSmokeController visualSmokeController)
            {
                if (!enemyFound && waited < 60f)
                {
                    foreach (EntitySnapshot entity in visualSmokeController.simulationRunner.State.Entities)
                    {
                        EntitySnapshot entitySnapshot = entity;
                        // The first matching Player is used. With more than two players, the
                        // others are ignored.
                        if (entitySnapshot.Kind == EntityKind.Player && !entitySnapshot.Id.Equals(context.localId))
                        {
                            enemyId = entitySnapshot.Id;
                            enemyFound = true;
                            break;
                        }
                    }
                    if (!enemyFound)
                    {
                        current = null;
                        state = 3;
                        return true;
                    }
                }
                // After the search window runs out with no match, the UI and covers are restored
                // and the coroutine ends.
                if (!enemyFound)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticAwakeningOnline found no second Player.");
                    SetClosedTestUiDisplayed(displayed: true);
                    visualSmokeController.RestoreCaptureCovers();
                    return false;
                }
                // The eight-second realtime pause happens before the caster is chosen, giving both
                // players time to reach their cells.
                current = new WaitForSecondsRealtime(8f);
                state = 4;
                return true;
            }

            /// <summary>
            /// Polls each frame until the context counts exactly five spirits or 15 unscaled
            /// seconds pass. Both outcomes log the count and move on to the one-second pause before
            /// shot 01.
            /// </summary>
            private bool WaitForSpirits(VisualSmokeController visualSmokeController)
            {
                if (context.SpiritCount() != 5 && waited < 15f)
                {
                    current = null;
                    state = 6;
                    return true;
                }
                Debug.Log($"VisualSmokeController: -visualSmokeAsceticAwakeningOnline snapshot Spirits count={context.SpiritCount()} (wanted 5).");
                current = new WaitForSecondsRealtime(1f);
                state = 7;
                return true;
            }

            /// <summary>
            /// Polls until the event handler sets appliedSeen or 15 seconds pass. Both exits go to
            /// state 10 through a null yield, so a timeout still produces the remaining shots.
            /// </summary>
            private bool WaitForAwakening()
            {
                if (!context.appliedSeen && waited < 15f)
                {
                    current = null;
                    state = 9;
                    return true;
                }
                current = null;
                state = 10;
                return true;
            }

            /// <summary>
            /// Both Current properties return the same field, which holds the yield instruction
            /// chosen by the last MoveNext.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            /// <summary>
            /// Reset is unsupported, so restarting a sequence needs a new iterator instance.
            /// </summary>
            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }
        /// <summary>
        /// Offline sequence: stages a scene around the player, casts spiritConvergence and then
        /// awakening, and captures named shots at fixed offsets from timestamps recorded by the
        /// context's event handler.
        /// </summary>
        private sealed class CaptureAsceticAwakeningVfxIterator : IEnumerator<object>, IDisposable, IEnumerator
        {
            private int state;
            private object current;
            public VisualSmokeController owner;
            public string outputDirectory;
            /// <summary>
            /// Shared with the OnEvents handler, which fills in convergedAt, spentAt and appliedAt.
            /// CaptureShot adds entries to boxes.
            /// </summary>
            private SpiritSmokeState context;
            /// <summary>
            /// The player's cell after the first walk. Every staging position, the focus object and
            /// the final walk are placed relative to it.
            /// </summary>
            private Cell center;
            /// <summary>
            /// Saved so case 27 can hand the camera back to its earlier target after the close-up
            /// shots.
            /// </summary>
            private Transform previousTarget;
            private GameObject focus;
            [DebuggerHidden]
            public CaptureAsceticAwakeningVfxIterator(int state)
            {
                this.state = state;
            }

            /// <summary>
            /// Dispose is empty, so unsubscribing and destroying focus happen only when state 32
            /// runs.
            /// </summary>
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                int currentState = state;
                VisualSmokeController visualSmokeController = owner;
                switch (currentState)
                {
                default:
                    return false;
                case 0:
                {
                    state = -1;
                    context = new SpiritSmokeState();
                    context.owner = owner;
                    context.outputDirectory = outputDirectory;
                    // Needs a local simulation in Sim, because it reads Sim.State directly.
                    // Otherwise it logs a warning and yields nothing.
                    if (visualSmokeController.simulationRunner == null || visualSmokeController.simulationRunner.Sim == null)
                    {
                        UnityEngine.Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticVfx requested but there is no offline simulation - skipping.");
                        return false;
                    }
                    if (visualSmokeController.tuningPanel != null)
                    {
                        // Switches to the Redrawn art set when a tuning panel exists, so the shots
                        // show that set.
                        visualSmokeController.tuningPanel.SetArtSet(VfxArtSet.Redrawn);
                    }
                    context.playerId = World.PlayerEntityId;
                    Cell start = visualSmokeController.simulationRunner.Sim.State.Entities.First(context.IsPlayer).CurrentCell;
                    // The nested WalkPlayerTo coroutine is yielded, so this iterator resumes only
                    // after the walk, three cells up in Y, has run.
                    current = visualSmokeController.WalkPlayerTo(new Cell(start.X, start.Y + 3), "-visualSmokeAsceticVfx");
                    state = 1;
                    return true;
                }
                case 1:
                    state = -1;
                    // Reads the cell again after the walk, because the player may not end exactly
                    // on start.Y + 3.
                    center = visualSmokeController.simulationRunner.Sim.State.Entities.First(context.IsPlayerAgain).CurrentCell;
                    // Entities 2 to 5 are moved one at a time to cells four or five columns to
                    // each side of center, and each move is waited on before the next.
                    current = context.MoveAndWait(new EntityId(2), new Cell(center.X + 4, center.Y - 1));
                    state = 2;
                    return true;
                case 2:
                    state = -1;
                    current = context.MoveAndWait(new EntityId(3), new Cell(center.X + 5, center.Y + 1));
                    state = 3;
                    return true;
                case 3:
                    state = -1;
                    current = context.MoveAndWait(new EntityId(4), new Cell(center.X - 5, center.Y - 2));
                    state = 4;
                    return true;
                case 4:
                    state = -1;
                    current = context.MoveAndWait(new EntityId(5), new Cell(center.X - 4, center.Y));
                    state = 5;
                    return true;
                case 5:
                    state = -1;
                    previousTarget = visualSmokeController.cameraRig.target;
                    focus = new GameObject("VisualSmoke_Focus_AsceticAwakening");
                    // The camera follows a temporary object fixed at the centre cell, so the
                    // framing stays put even if the player moves.
                    focus.transform.position = GridWorldMapping.CellCenterToWorld(center, 0f);
                    visualSmokeController.cameraRig.target = focus.transform;
                    visualSmokeController.cameraRig.ResetToDefault();
                    current = new WaitForSecondsRealtime(0.6f);
                    state = 6;
                    return true;
                case 6:
                    state = -1;
                    // NaN marks each timestamp as not yet seen. These are reset before OnEvents is
                    // attached, so leftover values cannot satisfy a wait.
                    context.convergedAt = float.NaN;
                    context.spentAt = float.NaN;
                    context.appliedAt = float.NaN;
                    visualSmokeController.simulationRunner.EventsDrained += context.OnEvents;
                    context.boxes = new List<KeyValuePair<string, int[]>>();
                    // "clear-p" is taken before any cast, as the baseline frame.
                    current = context.CaptureShot("clear-p");
                    state = 7;
                    return true;
                case 7:
                    state = -1;
                    visualSmokeController.simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.playerId, "spiritConvergence"));
                    // The getter is passed rather than convergedAt itself, so the wait can read
                    // the value once the handler sets it. Case 8 then reads the field after the
                    // wait ends.
                    current = WaitForAwakeningShot(context.GetConvergedAt, "spiritConvergence", 10f);
                    state = 8;
                    return true;
                case 8:
                    state = -1;
                    current = WaitAwakeningElapsed(context.convergedAt, 1.2f);
                    state = 9;
                    return true;
                case 9:
                    state = -1;
                    current = context.CaptureShot("before");
                    state = 10;
                    return true;
                case 10:
                {
                    state = -1;
                    // Uses spiritConvergence's SkillDelayMs from the skill table, or 3000 ms if
                    // the table or entry is missing.
                    float convergenceDelay = ((visualSmokeController.simulationRunner.Skills != null && visualSmokeController.simulationRunner.Skills.TryGetValue("spiritConvergence", out var convergence)) ? ((float)convergence.SkillDelayMs) : 3000f);
                    // 1.2 s after convergence has already passed before the "before" shot, so it
                    // is subtracted. With 3000 ms, the wait is 3.0 + 0.3 - 1.2 = 2.1 s. Delays
                    // under 900 ms clamp to zero.
                    current = new WaitForSecondsRealtime(Mathf.Max(0f, convergenceDelay / 1000f + 0.3f - 1.2f));
                    state = 11;
                    return true;
                }
                case 11:
                    state = -1;
                    visualSmokeController.simulationRunner.SubmitCommand(new CastSelfSkillCommand(context.playerId, "awakening"));
                    // The spentAt getter anchors the "absorb" shot 0.12 s after the spirits are
                    // consumed.
                    current = WaitForAwakeningShot(context.GetSpentAt, "awakening (SpentByAwakening)", 10f);
                    state = 12;
                    return true;
                case 12:
                    state = -1;
                    current = WaitAwakeningElapsed(context.spentAt, 0.12f);
                    state = 13;
                    return true;
                case 13:
                    state = -1;
                    current = context.CaptureShot("absorb-0.12");
                    state = 14;
                    return true;
                case 14:
                    state = -1;
                    // The wait for the awakening status uses a limit of 4 instead of 10, since it
                    // is expected soon after the spirits event.
                    current = WaitForAwakeningShot(context.GetAppliedAt, "awakening status", 4f);
                    state = 15;
                    return true;
                case 15:
                    state = -1;
                    // Logs the gap between the spirits event and the status being applied. If
                    // either was never seen, the result prints as NaN.
                    UnityEngine.Debug.Log($"VisualSmokeController: -visualSmokeAsceticVfx --shot=awakening status applied {context.appliedAt - context.spentAt:0.000} s after the Spirits event.");
                    // The offsets 0.3, 0.42, 0.6, 1.2, 2.4 and 3.2 are all given relative to
                    // appliedAt, not to the previous shot.
                    current = WaitAwakeningElapsed(context.appliedAt, 0.3f);
                    state = 16;
                    return true;
                case 16:
                    state = -1;
                    current = context.CaptureShot("cylinder-peak");
                    state = 17;
                    return true;
                case 17:
                    state = -1;
                    current = WaitAwakeningElapsed(context.appliedAt, 0.42f);
                    state = 18;
                    return true;
                case 18:
                    state = -1;
                    current = context.CaptureShot("ring");
                    state = 19;
                    return true;
                case 19:
                    state = -1;
                    current = WaitAwakeningElapsed(context.appliedAt, 0.6f);
                    state = 20;
                    return true;
                case 20:
                    state = -1;
                    current = context.CaptureShot("shards");
                    state = 21;
                    return true;
                case 21:
                    state = -1;
                    current = WaitAwakeningElapsed(context.appliedAt, 1.2f);
                    state = 22;
                    return true;
                case 22:
                    state = -1;
                    current = context.CaptureShot("activation-over");
                    state = 23;
                    return true;
                case 23:
                    state = -1;
                    current = WaitAwakeningElapsed(context.appliedAt, 2.4f);
                    state = 24;
                    return true;
                case 24:
                    state = -1;
                    current = context.CaptureShot("idle");
                    state = 25;
                    return true;
                case 25:
                    state = -1;
                    current = WaitAwakeningElapsed(context.appliedAt, 3.2f);
                    state = 26;
                    return true;
                case 26:
                    state = -1;
                    current = context.CaptureShot("idle-b");
                    state = 27;
                    return true;
                case 27:
                    state = -1;
                    // The camera goes back to its saved target before the walking shots, so it
                    // follows the moving player.
                    visualSmokeController.cameraRig.target = previousTarget;
                    visualSmokeController.cameraRig.ResetToDefault();
                    // Walks eight cells up in Y from center, so the "walking" shots catch the
                    // player mid-move.
                    visualSmokeController.simulationRunner.SubmitCommand(new MoveCommand(context.playerId, new Cell(center.X, center.Y + 8)));
                    current = new WaitForSecondsRealtime(0.5f);
                    state = 28;
                    return true;
                case 28:
                    state = -1;
                    current = context.CaptureShot("walking-a");
                    state = 29;
                    return true;
                case 29:
                    state = -1;
                    current = new WaitForSecondsRealtime(0.4f);
                    state = 30;
                    return true;
                case 30:
                    state = -1;
                    current = context.CaptureShot("walking-b");
                    state = 31;
                    return true;
                case 31:
                {
                    state = -1;
                    // Logs the player's cell and IsMoving between the walking shots, to confirm
                    // the move was still under way.
                    if (visualSmokeController.simulationRunner.TryGetEntitySnapshot(context.playerId, out var snapshot))
                    {
                        UnityEngine.Debug.Log($"VisualSmokeController: {"-visualSmokeAsceticVfx"} --shot=awakening walking now at ({snapshot.CurrentCell.X},{snapshot.CurrentCell.Y}), moving={snapshot.IsMoving}.");
                    }
                    current = new WaitForSecondsRealtime(0.4f);
                    state = 32;
                    return true;
                }
                case 32:
                    state = -1;
                    visualSmokeController.simulationRunner.EventsDrained -= context.OnEvents;
                    // Writes the boxes collected by the CaptureShot calls into unit-bbox.json in
                    // the output directory.
                    WriteUnitBoxes(context.outputDirectory, context.boxes, "unit-bbox.json");
                    // The temporary focus object is destroyed only after the camera was retargeted
                    // in case 27.
                    UnityEngine.Object.Destroy(focus);
                    return false;
                }
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }
        private sealed partial class RunAsceticCastShotIterator : IEnumerator<object>, IDisposable, IEnumerator
        {
            private int state;
            private object current;
            public VisualSmokeController owner;
            public string shot;
            public string outputDirectory;
            /// <summary>
            /// The observer context is kept in a field so it stays alive across MoveNext calls.
            /// </summary>
            private StaleSmokeEgoObserver context;
            private Cell origin;
            private Transform previousTarget;
            private GameObject focus;
            /// <summary>
            /// The integer gatherIndex is kept as a field, so it persists across MoveNext calls.
            /// </summary>
            private int gatherIndex;
            [DebuggerHidden]
            public RunAsceticCastShotIterator(int initialState)
            {
                this.state = initialState;
            }

            /// <summary>
            /// Dispose is empty, so stopping this iterator early runs no cleanup.
            /// </summary>
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }
        }
    }
}
