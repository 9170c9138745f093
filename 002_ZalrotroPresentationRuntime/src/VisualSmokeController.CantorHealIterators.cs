/*
 * Runs Unity coroutine flows that take smoke-test screenshots of the "heal" skill for the "Cantor"
 * class. Each flow is a nested iterator whose MoveNext switches on a stored state and yields a
 * real-time wait, null (one frame) or the result of CaptureAfterSettling. The single-client flow
 * lowers the local entity's HP, casts heal on its own cell and waits for a HealedEvent. The two
 * networked flows first wait for a connection and the local entity, choose a role from entity ids,
 * then cast or just observe, and capture a screenshot per role or per cast. Each flow that gets
 * past its early checks calls HideCaptureCovers, subscribes an observer to EventsDrained, and at
 * its normal end unsubscribes and calls RestoreCaptureCovers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private sealed partial class CaptureCantorHealCoverageIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Hand-written coroutine state machine: state holds the resume point, and each case
            /// first sets it to -1 so a throw or an unexpected re-entry ends the sequence instead
            /// of replaying a step. The yielded object sits in current and is handed back through
            /// Current.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                int currentState = state;
                VisualSmokeController visualSmokeController = owner;
                // States: 0 selects the class, 1 lowers HP, 2 takes the "before" capture, 3
                // subscribes and casts, 4 polls for the heal, 5 takes the "after" capture, 6 logs
                // and finishes.
                switch (currentState)
                {
                // Covers -1 (finished, or a step that threw) and any unknown value, so the
                // coroutine simply stops.
                default:
                    return false;
                case 0:
                    state = -1;
                    // watch carries the local id and the captured heal between steps; its
                    // OnTickEvents is what gets attached to EventsDrained in state 3.
                    watch = new LocalAsceticRiteObserver();
                    // This early exit comes before HideCaptureCovers and before any subscription,
                    // so there is nothing to restore or detach.
                    if (visualSmokeController.prepPanel == null || visualSmokeController.skillInput == null || visualSmokeController.simulationRunner == null)
                    {
                        Debug.LogWarning("VisualSmokeController: -visualSmokeCantorHeal requested but prepPanel/skillInput/simulationRunner weren't wired - skipping.");
                        return false;
                    }
                    visualSmokeController.HideCaptureCovers();
                    visualSmokeController.cameraRig.ResetToDefault();
                    // Cycles classes until "Cantor" is current, at most 8 times; if it is not
                    // reached by then, the flow goes on with whatever class is selected.
                    for (int i = 0; visualSmokeController.prepPanel.CurrentClassId != "Cantor" && i < 8; i++)
                    {
                        visualSmokeController.prepPanel.DebugCycleClass();
                    }
                    // WaitForSecondsRealtime ignores Time.timeScale, so the pause lasts one real
                    // second even if the simulation is scaled or paused.
                    current = new WaitForSecondsRealtime(1f);
                    state = 1;
                    return true;
                case 1:
                    state = -1;
                    if (visualSmokeController.prepPanel.PanelRoot != null)
                    {
                        visualSmokeController.prepPanel.PanelRoot.SetActive(false);
                    }
                    // The id and the pre-heal snapshot preHealSnapshot are stored for later steps.
                    // preHealSnapshot is read again in the final log line, so it must not be
                    // overwritten in between.
                    watch.localId = visualSmokeController.simulationRunner.LocalEntityId;
                    visualSmokeController.simulationRunner.TryGetEntitySnapshot(watch.localId, out preHealSnapshot);
                    // Target HP is a fifth of max by integer division, never below 1: MaxHp 500
                    // gives 100, MaxHp 3 gives 3 / 5 = 0, raised to 1.
                    visualSmokeController.simulationRunner.SubmitCommand(new SetHealthCommand(watch.localId, Mathf.Max(1, preHealSnapshot.MaxHp / 5)));
                    // Half a second lets the health change reach the view before the "before"
                    // screenshot.
                    current = new WaitForSecondsRealtime(0.5f);
                    state = 2;
                    return true;
                case 2:
                    state = -1;
                    // The capture is yielded as the next wait, so state 3 resumes only after it
                    // has finished.
                    current = VisualSmokeController.CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_heal_00_before_low_hp.png"));
                    state = 3;
                    return true;
                case 3:
                    {
                        state = -1;
                        // Cleared before subscribing, so only events drained after this point can
                        // set them.
                        watch.healed = null;
                        watch.completedAt = -1f;
                        // Subscribing before the cast is submitted means the cast's own
                        // HealedEvent cannot be drained unseen; state 6 removes this handler.
                        visualSmokeController.simulationRunner.EventsDrained += watch.OnTickEvents;
                        if (visualSmokeController.simulationRunner.TryGetEntitySnapshot(watch.localId, out var snapshot))
                        {
                            // Resolves a click on the caster's own cell into a heal cast. If the
                            // snapshot is missing or nothing resolves, no command is sent and
                            // AwaitHealed runs into its 6-second cap.
                            ICommand command = ClickCommandResolver.ResolveSkillCast(visualSmokeController.simulationRunner.State, watch.localId, "heal", snapshot.CurrentCell, visualSmokeController.simulationRunner.Skills, null);
                            if (command != null)
                            {
                                visualSmokeController.simulationRunner.SubmitCommand(command);
                            }
                        }
                        // waited counts unscaled seconds from the moment of submission.
                        waited = 0f;
                        return AwaitHealed();
                    }
                case 4:
                    state = -1;
                    // Each poll adds one frame of unscaled time, so waited tracks real seconds
                    // since the cast.
                    waited += Time.unscaledDeltaTime;
                    return AwaitHealed();
                case 5:
                    state = -1;
                    current = VisualSmokeController.CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_heal_01_burst_and_green_number.png"));
                    state = 6;
                    return true;
                case 6:
                    {
                        state = -1;
                        // Detaches the handler added in state 3 before the results are read.
                        visualSmokeController.simulationRunner.EventsDrained -= watch.OnTickEvents;
                        visualSmokeController.simulationRunner.TryGetEntitySnapshot(watch.localId, out var healedSnapshot);
                        string format = "VisualSmokeController: -visualSmokeCantorHeal HealedEvent hasAmount={0} amount={1} maxHp={2} hp {3} -> {4}.";
                        // Compares the HP that was set (the same expression as in state 1) with
                        // the HP after healing; for example, with MaxHp 500 and a heal of 60 the
                        // log ends "hp 100 -> 160". When no heal arrived, hasAmount and amount
                        // print empty.
                        Debug.Log(string.Format(format, watch.healed?.HasAmount, watch.healed?.Amount, preHealSnapshot.MaxHp, Mathf.Max(1, preHealSnapshot.MaxHp / 5), healedSnapshot.CurrentHp));
                        visualSmokeController.RestoreCaptureCovers();
                        return false;
                    }
                }
            }

            /// <summary>
            /// Polls once per frame (state 4) until the observer has a heal or 6 seconds pass. The
            /// capture step follows after a 0.1 s pause either way, so a timed-out cast still
            /// produces a screenshot.
            /// </summary>
            private bool AwaitHealed()
            {
                if (!watch.healed.HasValue && waited < 6f)
                {
                    current = null;
                    state = 4;
                    return true;
                }
                current = new WaitForSecondsRealtime(0.1f);
                state = 5;
                return true;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            /// <summary>
            /// The state cannot be rewound; a new instance is needed to run the flow again.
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
        /// Networked heal check for three clients, where entity 1 is the caster, entity 2 the ally
        /// and any other id an enemy. Only the caster waits for three players, sets the ally's HP
        /// and casts. Every client records HealedEvents and saves one screenshot named after its
        /// role.
        /// </summary>
        private sealed class CaptureCantorHealOnlineCoverageIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Resume point: 0 starts the flow, and -1 while a step runs or after the end.
            /// </summary>
            private int state;

            private object current;

            /// <summary>
            /// Must be set before the first MoveNext, since every step reads its simulationRunner.
            /// </summary>
            public VisualSmokeController owner;

            /// <summary>
            /// Collects HealedEvents into heals while subscribed to EventsDrained.
            /// </summary>
            private StaleSmokeHealObserver closure;
            public string outputDirectory;

            /// <summary>
            /// Shared by the connection wait (20 s cap) and the local-entity wait (10 s cap), and
            /// reset between them.
            /// </summary>
            private float waited;

            private EntityId localId;

            /// <summary>
            /// Always entity 2, including on the client whose own id is 2.
            /// </summary>
            private EntityId allyId;

            private string role;

            /// <summary>
            /// Real seconds spent waiting for the first heal; capped at 90.
            /// </summary>
            private float healWait;

            /// <summary>
            /// Real seconds spent waiting for three players; capped at 40.
            /// </summary>
            private float spawnWait;

            [DebuggerHidden]
            public CaptureCantorHealOnlineCoverageIterator(int initialState)
            {
                state = initialState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                int currentState = state;
                VisualSmokeController visualSmokeController = owner;
                // States: 0 start, 1 connection poll, 2 local-entity poll, 3 player-count poll, 4
                // set ally HP, 5 cast, 6 heal poll, 7 capture, 8 linger, 9 log and finish.
                switch (currentState)
                {
                default:
                    return false;
                case 0:
                    state = -1;
                    closure = new StaleSmokeHealObserver();
                    // Exits before HideCaptureCovers and before subscribing, so there is nothing
                    // to undo.
                    if (visualSmokeController.simulationRunner == null)
                    {
                        return false;
                    }
                    visualSmokeController.HideCaptureCovers();
                    waited = 0f;
                    return AwaitConnection();
                case 1:
                    state = -1;
                    waited += Time.unscaledDeltaTime;
                    return AwaitConnection();
                case 2:
                    state = -1;
                    waited += Time.unscaledDeltaTime;
                    return AwaitLocalEntity();
                case 3:
                    state = -1;
                    spawnWait += Time.unscaledDeltaTime;
                    return AwaitCharacters();
                case 4:
                    state = -1;
                    // Only the caster reaches this state, because other roles go from
                    // AwaitLocalEntity straight to AwaitHeal. It sets the ally to a fixed 700 HP
                    // before the heal.
                    visualSmokeController.simulationRunner.SubmitCommand(new SetHealthCommand(allyId, 700));
                    current = new WaitForSecondsRealtime(1f);
                    state = 5;
                    return true;
                case 5:
                    state = -1;
                    // If the ally has no snapshot, nothing is cast and AwaitHeal waits out its
                    // 90-second cap.
                    if (visualSmokeController.simulationRunner.TryGetEntitySnapshot(allyId, out var snapshot))
                    {
                        ICommand command = ClickCommandResolver.ResolveSkillCast(visualSmokeController.simulationRunner.State, localId, "heal", snapshot.CurrentCell, visualSmokeController.simulationRunner.Skills, null);
                        // The target id is printed only when the command is a CastSkillCommand;
                        // other command types leave it empty.
                        Debug.Log($"VisualSmokeController: -visualSmokeCantorHealOnline ally click resolved to {command?.GetType().Name} target {(command as CastSkillCommand?)?.TargetId.Value} - submitting.");
                        if (command != null)
                        {
                            visualSmokeController.simulationRunner.SubmitCommand(command);
                        }
                    }
                    healWait = 0f;
                    return AwaitHeal();
                case 6:
                    state = -1;
                    healWait += Time.unscaledDeltaTime;
                    return AwaitHeal();
                case 7:
                    state = -1;
                    // The file name depends on the role, for example
                    // smoke_cantor_heal_online_ally.png.
                    current = VisualSmokeController.CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_heal_online_" + role.ToLowerInvariant() + ".png"));
                    state = 8;
                    return true;
                case 8:
                    state = -1;
                    // The extra 1.5 s lets further HealedEvents arrive before the list is logged.
                    current = new WaitForSecondsRealtime(1.5f);
                    state = 9;
                    return true;
                case 9:
                    state = -1;
                    visualSmokeController.simulationRunner.EventsDrained -= closure.OnTickEvents;
                    // Logs one line per recorded heal, or none if nothing arrived.
                    foreach (HealedEvent heal in closure.heals)
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeCantorHealOnline {role} received HealedEvent caster={heal.CasterId.Value} target={heal.TargetId.Value} hasAmount={heal.HasAmount} amount={heal.Amount}.");
                    }
                    visualSmokeController.RestoreCaptureCovers();
                    return false;
                }
            }

            /// <summary>
            /// Polls each frame while the runner is networked but not connected, for at most 20 s.
            /// A non-networked runner passes at once, and a timeout still moves on.
            /// </summary>
            private bool AwaitConnection()
            {
                VisualSmokeController visualSmokeController = owner;
                if (visualSmokeController.simulationRunner.IsNetworked && (visualSmokeController.simulationRunner.Network == null || !visualSmokeController.simulationRunner.Network.IsConnected) && waited < 20f)
                {
                    current = null;
                    state = 1;
                    return true;
                }
                waited = 0f;
                return AwaitLocalEntity();
            }

            /// <summary>
            /// Waits up to 10 s for a snapshot of the local entity, then continues with
            /// LocalEntityId whether or not it appeared. The observer is subscribed here, before
            /// the role split, so every role records heals.
            /// </summary>
            private bool AwaitLocalEntity()
            {
                VisualSmokeController visualSmokeController = owner;
                if (!visualSmokeController.simulationRunner.TryGetEntitySnapshot(visualSmokeController.simulationRunner.LocalEntityId, out var _) && waited < 10f)
                {
                    current = null;
                    state = 2;
                    return true;
                }
                localId = visualSmokeController.simulationRunner.LocalEntityId;
                allyId = new EntityId(2);
                bool isCaster = localId.Value == 1;
                // Id 1 is "CASTER", 2 is "ALLY", and any other id is "ENEMY".
                role = (isCaster ? "CASTER" : ((localId.Value == 2) ? "ALLY" : "ENEMY"));
                Debug.Log($"VisualSmokeController: -visualSmokeCantorHealOnline this client is the {role}, localId={localId.Value}.");
                closure.heals = new List<HealedEvent>();
                visualSmokeController.simulationRunner.EventsDrained += closure.OnTickEvents;
                visualSmokeController.cameraRig.ResetToDefault();
                visualSmokeController.cameraRig.ApplyZoom(-1000f);
                // Non-casters skip the spawn wait and the cast; they only wait for heals to
                // arrive.
                if (!isCaster)
                {
                    healWait = 0f;
                    return AwaitHeal();
                }
                spawnWait = 0f;
                return AwaitCharacters();
            }

            /// <summary>
            /// Counts Player entities every frame until there are 3 or spawnWait reaches 40 s. For
            /// example, two players at 40 s still proceed. A 6-second wait follows before the
            /// ally's HP is set.
            /// </summary>
            private bool AwaitCharacters()
            {
                if (spawnWait < 40f)
                {
                    int characters = 0;
                    foreach (EntitySnapshot entity in owner.simulationRunner.State.Entities)
                    {
                        if (entity.Kind == EntityKind.Player)
                        {
                            characters++;
                        }
                    }
                    if (characters < 3)
                    {
                        current = null;
                        state = 3;
                        return true;
                    }
                }
                current = new WaitForSecondsRealtime(6f);
                state = 4;
                return true;
            }

            /// <summary>
            /// Polls every frame until at least one heal is recorded or 90 s pass, then waits 0.1 s
            /// and captures (state 7).
            /// </summary>
            private bool AwaitHeal()
            {
                if (closure.heals.Count == 0 && healWait < 90f)
                {
                    current = null;
                    state = 6;
                    return true;
                }
                current = new WaitForSecondsRealtime(0.1f);
                state = 7;
                return true;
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
        /// <summary>
        /// Two-client heal check in which the client with the lower entity id is the caster. The
        /// caster moves two cells to the +X side of the other player, then casts heal twice: first
        /// on that player's cell, then on its own. Both clients wait, per cast, for the observer's
        /// pending-capture count to exceed the cast index, then save a screenshot.
        /// </summary>
        private sealed class CaptureCantorOnlineCoverageIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;

            private object current;

            public VisualSmokeController owner;

            /// <summary>
            /// Its seen list and capturePending counter are filled by OnTickEvents while
            /// subscribed.
            /// </summary>
            private AsceticRiteProgressObserver closure;
            public string outputDirectory;

            /// <summary>
            /// Reused for the connection wait (10 s), the local-entity wait (5 s) and the
            /// other-player search (10 s), and reset between them.
            /// </summary>
            private float waited;

            private EntityId localId;

            /// <summary>
            /// Stays default(EntityId) until a second player is found.
            /// </summary>
            private EntityId otherId;

            private bool otherFound;

            /// <summary>
            /// True only when another player was found and the local id is smaller; for example,
            /// localId 3 against otherId 5 makes this client the caster.
            /// </summary>
            private bool isCaster;

            /// <summary>
            /// 0 is the ally-click cast, 1 the self-click cast, and 2 ends the flow.
            /// </summary>
            private int castIndex;

            /// <summary>
            /// Real seconds spent waiting for a capture signal; capped at 12.
            /// </summary>
            private float captureWait;

            [DebuggerHidden]
            public CaptureCantorOnlineCoverageIterator(int initialState)
            {
                state = initialState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                int currentState = state;
                VisualSmokeController visualSmokeController = owner;
                // States: 0 start, 1 connection poll, 2 local-entity poll, 3 other-player poll, 4
                // camera setup, 5 cast, 6 capture poll, 7 capture, 8 pause between casts, 9
                // advance castIndex.
                switch (currentState)
                {
                default:
                    return false;
                case 0:
                    state = -1;
                    closure = new AsceticRiteProgressObserver();
                    if (visualSmokeController.simulationRunner == null)
                    {
                        return false;
                    }
                    visualSmokeController.HideCaptureCovers();
                    waited = 0f;
                    return AwaitConnection();
                case 1:
                    state = -1;
                    // Unlike the later waits, these two use scaled deltaTime, so their caps follow
                    // Time.timeScale.
                    waited += Time.deltaTime;
                    return AwaitConnection();
                case 2:
                    state = -1;
                    waited += Time.deltaTime;
                    return AwaitLocalEntity();
                case 3:
                    state = -1;
                    waited += Time.unscaledDeltaTime;
                    return AwaitOtherCharacter();
                case 4:
                    state = -1;
                    visualSmokeController.cameraRig.ResetToDefault();
                    visualSmokeController.cameraRig.ApplyZoom(-1000f);
                    castIndex = 0;
                    return NextCast();
                case 5:
                    {
                        state = -1;
                        Cell cell;
                        // The first cast targets the other player's cell when a snapshot exists.
                        // Otherwise it falls back to the caster's own cell, and then to
                        // default(Cell).
                        if (castIndex == 0 && visualSmokeController.simulationRunner.TryGetEntitySnapshot(otherId, out var otherSnapshot))
                        {
                            cell = otherSnapshot.CurrentCell;
                        }
                        else if (visualSmokeController.simulationRunner.TryGetEntitySnapshot(localId, out var selfSnapshot))
                        {
                            cell = selfSnapshot.CurrentCell;
                        }
                        else
                        {
                            cell = default(Cell);
                        }
                        ICommand command = ClickCommandResolver.ResolveSkillCast(visualSmokeController.simulationRunner.State, localId, "heal", cell, visualSmokeController.simulationRunner.Skills, null);
                        Debug.Log($"VisualSmokeController: -visualSmokeCantorOnline {((castIndex == 0) ? "ally" : "self")} click on {cell} resolved to {command?.GetType().Name} target {(command as CastSkillCommand?)?.TargetId.Value} - submitting.");
                        if (command != null)
                        {
                            visualSmokeController.simulationRunner.SubmitCommand(command);
                        }
                        captureWait = 0f;
                        return AwaitCapture();
                    }
                case 6:
                    state = -1;
                    captureWait += Time.unscaledDeltaTime;
                    return AwaitCapture();
                case 7:
                    state = -1;
                    // The "00" format pads the index: smoke_cantor_online_00_ally_click_cast.png,
                    // then smoke_cantor_online_01_self_click_cast.png.
                    current = VisualSmokeController.CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_cantor_online_{castIndex:00}_{((castIndex == 0) ? "ally_click_cast" : "self_click_cast")}.png"));
                    state = 8;
                    return true;
                case 8:
                    state = -1;
                    // 4.5 s between casts before castIndex advances.
                    current = new WaitForSecondsRealtime(4.5f);
                    state = 9;
                    return true;
                case 9:
                    state = -1;
                    castIndex++;
                    return NextCast();
                }
            }

            private bool AwaitConnection()
            {
                VisualSmokeController visualSmokeController = owner;
                if (visualSmokeController.simulationRunner.IsNetworked && (visualSmokeController.simulationRunner.Network == null || !visualSmokeController.simulationRunner.Network.IsConnected) && waited < 10f)
                {
                    current = null;
                    state = 1;
                    return true;
                }
                waited = 0f;
                return AwaitLocalEntity();
            }

            private bool AwaitLocalEntity()
            {
                VisualSmokeController visualSmokeController = owner;
                // Up to 5 s for the local snapshot; the other-player search state is reset
                // afterwards, so each run starts unfound.
                if (!visualSmokeController.simulationRunner.TryGetEntitySnapshot(visualSmokeController.simulationRunner.LocalEntityId, out var _) && waited < 5f)
                {
                    current = null;
                    state = 2;
                    return true;
                }
                localId = visualSmokeController.simulationRunner.LocalEntityId;
                otherId = default(EntityId);
                otherFound = false;
                waited = 0f;
                return AwaitOtherCharacter();
            }

            /// <summary>
            /// Takes the first Player entity whose id differs from the local one, polling each
            /// frame for at most 10 s. Without a match, this client is never the caster.
            /// </summary>
            private bool AwaitOtherCharacter()
            {
                VisualSmokeController visualSmokeController = owner;
                if (!otherFound && waited < 10f)
                {
                    foreach (EntitySnapshot entity in visualSmokeController.simulationRunner.State.Entities)
                    {
                        if (entity.Kind == EntityKind.Player && !entity.Id.Equals(localId))
                        {
                            otherId = entity.Id;
                            otherFound = true;
                            break;
                        }
                    }
                    if (!otherFound)
                    {
                        current = null;
                        state = 3;
                        return true;
                    }
                }
                isCaster = otherFound && localId.Value < otherId.Value;
                Debug.Log($"VisualSmokeController: -visualSmokeCantorOnline this client is {(isCaster ? "the CASTER (clicks)" : "the ALLY (observes)")} localId={localId.Value} otherFound={otherFound}.");
                // seen and capturePending are reset before the handler is attached, so it writes
                // into fresh state for this run.
                closure.seen = new List<string>();
                closure.capturePending = 0;
                visualSmokeController.simulationRunner.EventsDrained += closure.OnTickEvents;
                if (isCaster & otherFound && visualSmokeController.simulationRunner.TryGetEntitySnapshot(otherId, out var otherSnapshot))
                {
                    // Moves the caster two columns right of the other player; for example, another
                    // player at (4, 7) gives (6, 7).
                    visualSmokeController.simulationRunner.SubmitCommand(new MoveCommand(localId, new Cell(otherSnapshot.CurrentCell.X + 2, otherSnapshot.CurrentCell.Y)));
                }
                // Both roles wait 10 s here, which gives the caster's move time to finish before
                // the casts start.
                current = new WaitForSecondsRealtime(10f);
                state = 4;
                return true;
            }

            /// <summary>
            /// While castIndex is below 2, the caster waits 1.5 s and then casts, and an observer
            /// goes straight to waiting for the capture signal. At 2 the handler is detached and
            /// every seen entry is logged.
            /// </summary>
            private bool NextCast()
            {
                VisualSmokeController visualSmokeController = owner;
                if (castIndex < 2)
                {
                    if (isCaster & otherFound)
                    {
                        current = new WaitForSecondsRealtime(1.5f);
                        state = 5;
                        return true;
                    }
                    captureWait = 0f;
                    return AwaitCapture();
                }
                visualSmokeController.simulationRunner.EventsDrained -= closure.OnTickEvents;
                foreach (string item in closure.seen)
                {
                    Debug.Log("VisualSmokeController: -visualSmokeCantorOnline event: " + item);
                }
                visualSmokeController.RestoreCaptureCovers();
                visualSmokeController.RestoreCaptureCovers();
                return false;
            }

            /// <summary>
            /// Polls until capturePending exceeds castIndex or 12 s pass. For cast 1, a count of 1
            /// keeps polling and 2 moves on. A 0.5 s settle comes before the capture in state 7.
            /// </summary>
            private bool AwaitCapture()
            {
                if (closure.capturePending <= castIndex && captureWait < 12f)
                {
                    current = null;
                    state = 6;
                    return true;
                }
                current = new WaitForSecondsRealtime(0.5f);
                state = 7;
                return true;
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
        private sealed partial class aic : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Like the other iterators, state starts from the constructor's initialState and owner
            /// and outputDirectory are public fields set from outside.
            /// </summary>
            private int state;

            private object current;

            public VisualSmokeController owner;

            private zg gxc;
            public string outputDirectory;

            private float gxd;

            private EntityId gxe;

            private bool gxf;

            private bool gxg;

            private string gxh;

            private string gxi;

            private float gxj;

            private float gxk;

            [DebuggerHidden]
            public aic(int initialState)
            {
                state = initialState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }
        }
    }
}
