/*
 * Runs timed screenshot smoke scenarios for the Arcanist Mana Swap and Null Ground effects as
 * hand-written coroutine state machines. Each MoveNext resumes at the case stored in `state` and
 * sets `current` to what Unity should wait on: null for one frame, a realtime wait, an
 * end-of-frame wait, or a nested capture routine. It then stores the case to resume at and returns
 * true. Returning false ends the coroutine. All of them act on the owning controller's
 * simulationRunner, cameraRig and panels, and any EventsDrained subscription taken during a run is
 * removed before its final capture step. Dispose does nothing, so stopping a run early skips every
 * restore step it would have reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Config;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private sealed partial class CaptureArcanistManaSwapOnlineCoverageIterator : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// Walks four phases in order: wait for the connection, wait for the local entity
            /// snapshot, find the other player, then wait for the swap event. A resumed case sets
            /// `phase` and falls through the phase blocks below, so one call can finish several
            /// phases without yielding whenever their conditions already hold. The timeouts are 10
            /// s of scaled time for the connection, 5 s scaled for the snapshot, 10 s unscaled for
            /// the ally and 12 s unscaled for the swap.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                // These values only order the fall-through blocks below. They are unrelated to the
                // `state` case numbers.
                const int AwaitConnection = 0;
                const int AwaitOwnSnapshot = 1;
                const int AwaitAlly = 2;
                const int AwaitSwap = 3;

                VisualSmokeController visualSmokeController = owner;
                int phase;
                // Case 0 starts the run. Cases 1, 2, 3 and 6 resume after one-frame polls in the
                // connection, snapshot, ally and swap phases. Case 4 follows the 10 s settle wait,
                // case 5 the caster's 2 s delay, and case 7 the final capture.
                switch (state)
                {
                    default:
                        return false;
                    case 0:
                        // Every case sets state to -1 first, so if a step returns false without
                        // choosing a next state, any later MoveNext lands in default and keeps
                        // returning false.
                        state = -1;
                        // A new ManaSwapAllyState is created for each run, so flags from an
                        // earlier run cannot leak into this one.
                        allyState = new VisualSmokeController.ManaSwapAllyState();
                        // This exit comes before any panel is hidden, so nothing needs restoring.
                        // Every path after this point ends by reaching case 7.
                        if (visualSmokeController.simulationRunner == null)
                        {
                            Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistManaSwapOnline requested but simulationRunner wasn't wired — skipping.");
                            return false;
                        }

                        // Panels are hidden so the capture shows only the scene, and case 7 turns
                        // them back on.
                        if (visualSmokeController.tuningPanel != null)
                        {
                            if (visualSmokeController.tuningPanel.PanelRoot != null)
                            {
                                visualSmokeController.tuningPanel.PanelRoot.SetActive(value: false);
                            }

                            if (visualSmokeController.tuningPanel.gridOverlay != null)
                            {
                                visualSmokeController.tuningPanel.gridOverlay.SetActive(value: false);
                            }
                        }

                        if (visualSmokeController.prepPanel != null && visualSmokeController.prepPanel.PanelRoot != null)
                        {
                            visualSmokeController.prepPanel.PanelRoot.SetActive(value: false);
                        }

                        connectWaited = 0f;
                        phase = AwaitConnection;
                        break;
                    case 1:
                        state = -1;
                        // The connection wait counts scaled deltaTime, so the 10 s limit stretches
                        // when timeScale is below 1 and never runs out at timeScale 0.
                        connectWaited += UnityEngine.Time.deltaTime;
                        phase = AwaitConnection;
                        break;
                    case 2:
                        state = -1;
                        snapshotWaited += UnityEngine.Time.deltaTime;
                        phase = AwaitOwnSnapshot;
                        break;
                    case 3:
                        state = -1;
                        // The ally search counts unscaled time, unlike the two phases before it.
                        otherWaited += UnityEngine.Time.unscaledDeltaTime;
                        phase = AwaitAlly;
                        break;
                    case 4:
                        state = -1;
                        // Camera reset and zoom are applied after the 10 s realtime wait, once the
                        // caster's move command has had time to play out.
                        visualSmokeController.cameraRig.ResetToDefault();
                        visualSmokeController.cameraRig.ApplyZoom(-1000f);
                        // The flags are cleared before the handler is attached, so only events
                        // drained from here on can set them.
                        allyState.swapLanded = false;
                        allyState.hasCasterSpAfterSeen = false;
                        allyState.hasTargetSpAfterSeen = false;
                        // WatchSwap stays attached until the swap phase ends, whether the swap
                        // lands or the wait times out.
                        visualSmokeController.simulationRunner.EventsDrained += allyState.WatchSwap;
                        // Only a client that is the caster and found the other player casts, after
                        // a 2 s realtime delay. Every other client goes straight to waiting for
                        // the swap.
                        if (isCaster && foundOther)
                        {
                            current = new UnityEngine.WaitForSecondsRealtime(2f);
                            state = 5;
                            return true;
                        }

                        swapWaited = 0f;
                        phase = AwaitSwap;
                        break;
                    case 5:
                        state = -1;
                        // The ally's snapshot is read again here so the click targets the cell the
                        // ally stands on now. If no snapshot exists, nothing is submitted and the
                        // swap wait simply runs out after 12 s.
                        if (visualSmokeController.simulationRunner.TryGetEntitySnapshot(allyState.allyId, out EntitySnapshot ally))
                        {
                            // The cast goes through ClickCommandResolver as a click on the ally's
                            // cell, the same route a player click takes, instead of building a
                            // cast command directly.
                            ICommand command = ClickCommandResolver.ResolveSkillCast(visualSmokeController.simulationRunner.State, localId, "manaSwap", ally.CurrentCell, false, null);
                            if (command != null)
                            {
                                Debug.Log($"VisualSmokeController: -visualSmokeArcanistManaSwapOnline resolved a real click on the ally's own Cell {ally.CurrentCell} into {command.GetType().Name} — submitting.");
                                visualSmokeController.simulationRunner.SubmitCommand(command);
                            }
                            else
                            {
                                Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistManaSwapOnline ClickCommandResolver.ResolveSkillCast returned null for the ally's own Cell — nothing to submit.");
                            }
                        }

                        // This resets the swap timer just as the non-caster branch of case 4 does,
                        // so both roles get the same 12 s window.
                        swapWaited = 0f;
                        phase = AwaitSwap;
                        break;
                    case 6:
                        state = -1;
                        // The swap poll counts unscaled time, so it still advances if timeScale is
                        // 0.
                        swapWaited += UnityEngine.Time.unscaledDeltaTime;
                        phase = AwaitSwap;
                        break;
                    case 7:
                        state = -1;
                        // Case 7 runs after the capture and undoes the panel hiding done in case
                        // 0.
                        if (visualSmokeController.tuningPanel != null)
                        {
                            if (visualSmokeController.tuningPanel.PanelRoot != null)
                            {
                                visualSmokeController.tuningPanel.PanelRoot.SetActive(value: true);
                            }

                            if (visualSmokeController.tuningPanel.gridOverlay != null)
                            {
                                visualSmokeController.tuningPanel.gridOverlay.SetActive(value: true);
                            }
                        }

                        if (visualSmokeController.prepPanel != null && visualSmokeController.prepPanel.PanelRoot != null)
                        {
                            visualSmokeController.prepPanel.PanelRoot.SetActive(value: true);
                        }

                        return false;
                }

                if (phase == AwaitConnection)
                {
                    // An offline runner skips this wait. A networked runner polls once per frame
                    // until Network exists and reports connected, or until connectWaited reaches
                    // 10 s.
                    if (visualSmokeController.simulationRunner.IsNetworked && (visualSmokeController.simulationRunner.Network == null || !visualSmokeController.simulationRunner.Network.IsConnected) && connectWaited < 10f)
                    {
                        current = null;
                        state = 1;
                        return true;
                    }

                    // After a timeout the run carries on disconnected and only logs a warning.
                    if (visualSmokeController.simulationRunner.IsNetworked)
                    {
                        if (visualSmokeController.simulationRunner.Network == null || !visualSmokeController.simulationRunner.Network.IsConnected)
                        {
                            Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistManaSwapOnline requested but the connection never came up within the timeout — capturing whatever is on screen anyway.");
                        }
                    }

                    // Clears the snapshot-phase fields before that phase's first poll.
                    snapshotWaited = 0f;
                    ownSnapshot = default(EntitySnapshot);
                    ownSnapshotFound = false;
                    phase = AwaitOwnSnapshot;
                }

                if (phase == AwaitOwnSnapshot)
                {
                    // The local snapshot is polled each frame for up to 5 s of scaled time.
                    if (!ownSnapshotFound && snapshotWaited < 5f)
                    {
                        ownSnapshotFound = visualSmokeController.simulationRunner.TryGetEntitySnapshot(visualSmokeController.simulationRunner.LocalEntityId, out ownSnapshot);
                        if (!ownSnapshotFound)
                        {
                            current = null;
                            state = 2;
                            return true;
                        }
                    }

                    if (!ownSnapshotFound)
                    {
                        Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistManaSwapOnline requested but the local player's own snapshot never arrived within the timeout — capturing whatever is on screen anyway.");
                    }

                    // localId is taken from the runner whether or not the snapshot arrived.
                    localId = visualSmokeController.simulationRunner.LocalEntityId;
                    // The role comes from whether the class of the held item carries the manaSwap
                    // skill. A missing snapshot forces the ally role.
                    isCaster = ownSnapshotFound && VisualSmokeController.HasManaSwapSkillOwnClass(visualSmokeController.simulationRunner.Classes, ownSnapshot.CurrentHeldItemId);
                    Debug.Log($"VisualSmokeController: -visualSmokeArcanistManaSwapOnline this client's own role is {(isCaster ? "the Arcanist CASTER" : "the ally OBSERVER/TARGET")} (localId={localId.Value}).");
                    otherWaited = 0f;
                    foundOther = false;
                    otherId = default(EntityId);
                    phase = AwaitAlly;
                }

                if (phase == AwaitAlly)
                {
                    // The other player is searched for each frame, for up to 10 unscaled seconds.
                    if (!foundOther && otherWaited < 10f)
                    {
                        foreach (EntitySnapshot entity in visualSmokeController.simulationRunner.State.Entities)
                        {
                            EntitySnapshot candidate = entity;
                            // The first Player entity whose id differs from the local id is taken.
                            // With more than two players, the order of Entities decides which one.
                            if (candidate.Kind == EntityKind.Player && !candidate.Id.Equals(localId))
                            {
                                otherId = candidate.Id;
                                foundOther = true;
                                break;
                            }
                        }

                        if (!foundOther)
                        {
                            current = null;
                            state = 3;
                            return true;
                        }
                    }

                    if (!foundOther)
                    {
                        Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistManaSwapOnline never found the other real Player within the timeout — capturing whatever is on screen anyway.");
                    }

                    // Caster and ally ids swap places by role. If no other player was found,
                    // otherId stays default and fills whichever slot it lands in.
                    allyState.casterId = (isCaster ? localId : otherId);
                    allyState.allyId = (isCaster ? otherId : localId);
                    if (isCaster && foundOther)
                    {
                        if (visualSmokeController.simulationRunner.TryGetEntitySnapshot(otherId, out var snapshot))
                        {
                            // The caster walks to two cells along +X from the ally. An ally at
                            // (10, 5) sends the caster to (12, 5).
                            Cell destination = new Cell(snapshot.CurrentCell.X + 2, snapshot.CurrentCell.Y);
                            visualSmokeController.simulationRunner.SubmitCommand(new MoveCommand(localId, destination));
                        }
                    }

                    // Both roles wait 10 realtime seconds here, which gives the move time to
                    // finish before case 4.
                    current = new UnityEngine.WaitForSecondsRealtime(10f);
                    state = 4;
                    return true;
                }

                // Polls each frame until WatchSwap marks the swap as landed, or for 12 unscaled
                // seconds.
                if (!allyState.swapLanded && swapWaited < 12f)
                {
                    current = null;
                    state = 6;
                    return true;
                }

                // Detached before logging, so later drains no longer change the flags being
                // reported.
                visualSmokeController.simulationRunner.EventsDrained -= allyState.WatchSwap;
                if (!allyState.swapLanded)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistManaSwapOnline never observed a real ManaSwapCompletedEvent within 12s — capturing whatever is on screen anyway.");
                }
                else
                {
                    // Reports -1 when the local snapshot is missing.
                    int ownSpAfter = visualSmokeController.simulationRunner.TryGetEntitySnapshot(localId, out EntitySnapshot own) ? own.CurrentSp : -1;
                    Debug.Log($"VisualSmokeController: -visualSmokeArcanistManaSwapOnline REAL ManaSwapCompletedEvent landed — this client's own role={(isCaster ? "CASTER" : "ALLY")}, own SP after={ownSpAfter}, decoded HasCasterSpAfter={allyState.hasCasterSpAfterSeen}, HasTargetSpAfter={allyState.hasTargetSpAfterSeen} (ADR-0006: the caster's own client should see true/false, the ally's own client false/true).");
                }

                // The capture is taken whether or not the swap landed. Case 7 then restores the
                // panels.
                current = VisualSmokeController.CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_arcanist_manaswap_online_00_landed.png"));
                state = 7;
                return true;
            }

            /// <summary>
            /// Returns the object last yielded: null, a wait instruction or a capture routine.
            /// </summary>
            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                // These iterators cannot restart, so each run needs a freshly constructed
                // instance.
                throw new System.NotSupportedException();
            }
            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// Offline Mana Swap VFX capture. It prepares a scene, casts manaSwap from the player at
        /// the prepared dummy, and waits for the completion time. It then takes three captures at
        /// offsets from that time, waits, takes two more, writes out the collected target and
        /// caster box lists, and finishes.
        /// </summary>
        private sealed class CaptureArcanistManaSwapVfxIterator : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            private int state;
            private object current;
            public VisualSmokeController owner;

            public string outputDirectory;

            /// <summary>
            /// Data shared with the OnEvents handler and the CaptureAt routine: ids, box lists, the
            /// swapped flag and completedAt.
            /// </summary>
            private VisualSmokeController.ManaSwapCapture locals;

            /// <summary>
            /// The base time for the two clear captures, read from Time.time in case 7.
            /// </summary>
            private float clearStartTime;

            /// <summary>
            /// First counts scaled seconds spent waiting for completion, then is overwritten with
            /// completedAt to serve as the base for the timed captures.
            /// </summary>
            private float elapsed;

            [System.Diagnostics.DebuggerHidden]
            public CaptureArcanistManaSwapVfxIterator(int initialState)
            {
                state = initialState;
            }

            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
            }

            bool System.Collections.IEnumerator.MoveNext()
            {
                VisualSmokeController visualSmokeController = owner;
                switch (state)
                {
                    default:
                        return false;
                    case 0:
                        state = -1;
                        locals = new VisualSmokeController.ManaSwapCapture();
                        locals.owner = owner;
                        locals.outputDirectory = outputDirectory;
                        locals.state = new VisualSmokeController.ArcanistManaCaptureState();
                        // The preparation routine is yielded to first. Its result is read from
                        // locals.state in case 1.
                        current = visualSmokeController.ArcanistManaCapturePrepare("-visualSmokeManaSwapVfx", locals.state, 4);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        // If preparation did not become ready, the run ends before subscribing or
                        // casting, and ArcanistManaCaptureFinish is not called.
                        if (!locals.state.Ready)
                        {
                            return false;
                        }

                        locals.playerId = World.PlayerEntityId;
                        locals.targetBoxes = new List<KeyValuePair<string, int[]>>();
                        locals.casterBoxes = new List<KeyValuePair<string, int[]>>();
                        // A negative completedAt means "not completed yet" to the poll at the end
                        // of MoveNext.
                        locals.completedAt = -1f;
                        locals.swapped = false;
                        // OnEvents is attached before the cast is submitted, so the events
                        // produced by the cast are seen.
                        visualSmokeController.simulationRunner.EventsDrained += locals.OnEvents;
                        // The cast is built directly as a CastSkillCommand aimed at the prepared
                        // dummy, not resolved from a click.
                        visualSmokeController.simulationRunner.SubmitCommand(new CastSkillCommand(locals.playerId, "manaSwap", locals.state.DummyId));
                        elapsed = 0f;
                        break;
                    case 2:
                        state = -1;
                        // Scaled time, so at timeScale 0 the 8 s completion wait never ends.
                        elapsed += UnityEngine.Time.deltaTime;
                        break;
                    case 3:
                        state = -1;
                        Debug.Log($"VisualSmokeController: {"-visualSmokeManaSwapVfx"} swapped={locals.swapped}.");
                        // The three captures share completedAt as their base and use offsets 0.1,
                        // 0.4 and 0.9, each named after its offset.
                        current = locals.CaptureAt("link-0.1", elapsed, 0.1f);
                        state = 4;
                        return true;
                    case 4:
                        state = -1;
                        current = locals.CaptureAt("swap-0.4", elapsed, 0.4f);
                        state = 5;
                        return true;
                    case 5:
                        state = -1;
                        current = locals.CaptureAt("dissolve-0.9", elapsed, 0.9f);
                        state = 6;
                        return true;
                    case 6:
                        state = -1;
                        // A 2.5 s realtime pause separates the timed captures from the clear
                        // captures.
                        current = new UnityEngine.WaitForSecondsRealtime(2.5f);
                        state = 7;
                        return true;
                    case 7:
                        state = -1;
                        // Both clear captures use this moment as their base, with offsets 0.1 and
                        // 0.5.
                        clearStartTime = UnityEngine.Time.time;
                        current = locals.CaptureAt("clear-p-a", clearStartTime, 0.1f);
                        state = 8;
                        return true;
                    case 8:
                        state = -1;
                        current = locals.CaptureAt("clear-p-b", clearStartTime, 0.5f);
                        state = 9;
                        return true;
                    case 9:
                        state = -1;
                        // Detached before the box lists are written, so no later drain can add to
                        // them.
                        visualSmokeController.simulationRunner.EventsDrained -= locals.OnEvents;
                        VisualSmokeController.ArcanistWriteBoxes(locals.outputDirectory, locals.targetBoxes, locals.casterBoxes);
                        // After a 0.5 s realtime wait, case 10 finishes the capture state.
                        current = new UnityEngine.WaitForSecondsRealtime(0.5f);
                        state = 10;
                        return true;
                    case 10:
                        state = -1;
                        visualSmokeController.ArcanistManaCaptureFinish(locals.state);
                        return false;
                }

                // Waits one frame at a time until completedAt is set or 8 s of scaled time pass.
                if (locals.completedAt < 0f && elapsed < 8f)
                {
                    current = null;
                    state = 2;
                    return true;
                }

                // On timeout the three timed captures are skipped, but the clear captures, box
                // output and finish still run through cases 7 to 10.
                if (locals.completedAt < 0f)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeManaSwapVfx Mana Swap never completed.");
                    current = new UnityEngine.WaitForSecondsRealtime(2.5f);
                    state = 7;
                    return true;
                }

                // Switches the capture base from the wait counter to the completion time.
                elapsed = locals.completedAt;
                current = null;
                state = 3;
                return true;
            }

            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                throw new System.NotSupportedException();
            }
            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// Null Ground gallery capture with two paths chosen by caseName. The expiry path spawns a
        /// field, fires its expiry and takes two captures. Any other name takes the overlap path:
        /// it fires a mine demo, then an enemy demo, takes two erosion captures, and then measures
        /// mean frame time over 2 unscaled seconds.
        /// </summary>
        private sealed class CaptureArcanistNullGroundGalleryIterator : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            private int state;

            private object current;

            public string outputDirectory;

            public VisualSmokeController owner;

            /// <summary>
            /// Only the exact string "null-ground-expiry" selects the expiry path.
            /// </summary>
            public string caseName;

            private VisualSmokeController.NullGroundGalleryContext locals;

            /// <summary>
            /// The base time for the two erosion captures.
            /// </summary>
            private float erosionStartTime;

            /// <summary>
            /// The sum of unscaled frame times in the measurement loop.
            /// </summary>
            private float frameTimeTotal;

            private int frameCount;

            /// <summary>
            /// The base time for the expiry captures. On the overlap path it is reused as the
            /// measurement loop's elapsed counter.
            /// </summary>
            private float timeMark;

            [System.Diagnostics.DebuggerHidden]
            public CaptureArcanistNullGroundGalleryIterator(int initialState)
            {
                state = initialState;
            }

            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
            }

            bool System.Collections.IEnumerator.MoveNext()
            {
                VisualSmokeController visualSmokeController = owner;
                switch (state)
                {
                    default:
                        return false;
                    case 0:
                        state = -1;
                        locals = new VisualSmokeController.NullGroundGalleryContext();
                        locals.outputDirectory = outputDirectory;
                        // Selects the skill, then waits 0.5 realtime seconds before firing
                        // anything.
                        visualSmokeController.vfxGallery.SelectSkill("nullGround");
                        current = new UnityEngine.WaitForSecondsRealtime(0.5f);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        if (caseName == "null-ground-expiry")
                        {
                            visualSmokeController.vfxGallery.FireGroundSpawn();
                            current = new UnityEngine.WaitForSecondsRealtime(1.2f);
                            state = 2;
                            return true;
                        }

                        // The mine demo starts 1.2 s before the enemy demo in case 5, so the two
                        // fields overlap during the erosion captures and the frame-time loop.
                        visualSmokeController.vfxGallery.FireOverlapDemoNullGroundMine();
                        current = new UnityEngine.WaitForSecondsRealtime(1.2f);
                        state = 5;
                        return true;
                    case 2:
                        state = -1;
                        timeMark = UnityEngine.Time.time;
                        // The expiry is fired in the same step that sets the base time, so the
                        // 0.15 and 0.4 offsets count from the expiry.
                        visualSmokeController.vfxGallery.FireGroundExpire();
                        current = locals.CaptureAt("expiry-0.15", timeMark, 0.15f);
                        state = 3;
                        return true;
                    case 3:
                        state = -1;
                        current = locals.CaptureAt("expiry-0.4", timeMark, 0.4f);
                        state = 4;
                        return true;
                    // The expiry path ends here without measuring frame time.
                    case 4:
                        state = -1;
                        return false;
                    case 5:
                        state = -1;
                        erosionStartTime = UnityEngine.Time.time;
                        visualSmokeController.vfxGallery.FireOverlapDemoNullGroundEnemy();
                        current = locals.CaptureAt("erosion-0.1", erosionStartTime, 0.1f);
                        state = 6;
                        return true;
                    case 6:
                        state = -1;
                        current = locals.CaptureAt("erosion-0.4", erosionStartTime, 0.4f);
                        state = 7;
                        return true;
                    case 7:
                        state = -1;
                        // Entering the loop with timeMark at 0 makes it yield at least once, so
                        // case 8 runs and frameCount reaches at least 1.
                        frameTimeTotal = 0f;
                        frameCount = 0;
                        timeMark = 0f;
                        break;
                    case 8:
                        state = -1;
                        // frameTimeTotal and timeMark grow by the same amount each frame. The loop
                        // stops at about 2 s, and the log divides the total by the frame count.
                        frameTimeTotal += UnityEngine.Time.unscaledDeltaTime;
                        frameCount++;
                        timeMark += UnityEngine.Time.unscaledDeltaTime;
                        break;
                }

                if (timeMark < 2f)
                {
                    current = null;
                    state = 8;
                    return true;
                }

                // For example, 120 frames over 2.0 s gives 1000 × 2.0 / 120 = 16.67 ms. Mathf.Max
                // keeps the divisor at least 1.
                Debug.Log($"VisualSmokeController: NullGround frame time (two overlapping) mean {1000f * frameTimeTotal / Mathf.Max(1, frameCount):0.00} ms over {frameCount} frames.");
                return false;
            }

            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                throw new System.NotSupportedException();
            }
            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// Null Ground gap capture. For each of three preset cell pairs, the local player casts at
        /// cell A and a second player at cell B. The camera is framed on their midpoint, a
        /// screenshot is saved, and each nullGround ground effect is logged. The camera target is
        /// borrowed for the run and handed back at the end.
        /// </summary>
        private sealed class CaptureArcanistNullGroundGapIterator : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            private int state;
            private object current;
            public VisualSmokeController owner;

            private VisualSmokeController.NullGroundState locals;

            public string outputDirectory;

            /// <summary>
            /// The second player's id, taken from the first entity the IsOtherPlayer filter
            /// accepts.
            /// </summary>
            private EntityId secondPlayerId;

            /// <summary>
            /// The camera target saved before the swap to the focus object, restored once all gaps
            /// are done.
            /// </summary>
            private Transform previousTarget;

            private GameObject focus;

            /// <summary>
            /// Each entry holds a name (also the screenshot file name) and the two cast cells. The
            /// field is cleared after the loop.
            /// </summary>
            private (string Name, Cell A, Cell B)[] gaps;

            /// <summary>
            /// Index of the gap in progress. Case 4 advances it, and the check at the end of
            /// MoveNext compares it against gaps.Length.
            /// </summary>
            private int gapIndex;

            private string gapName;

            private Cell cellA;

            private Cell cellB;

            [System.Diagnostics.DebuggerHidden]
            public CaptureArcanistNullGroundGapIterator(int initialState)
            {
                state = initialState;
            }

            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
            }

            bool System.Collections.IEnumerator.MoveNext()
            {
                VisualSmokeController visualSmokeController = owner;
                switch (state)
                {
                    default:
                        return false;
                    case 0:
                        state = -1;
                        locals = new VisualSmokeController.NullGroundState();
                        locals.owner = owner;
                        // Sim must exist because the setup reads Sim.State directly.
                        if (visualSmokeController.simulationRunner == null || visualSmokeController.simulationRunner.Sim == null)
                        {
                            return false;
                        }

                        visualSmokeController.HideCaptureCovers();
                        if (visualSmokeController.tuningPanel != null)
                        {
                            // The Redrawn art set is applied before any cast, so every gap is
                            // drawn with it.
                            visualSmokeController.tuningPanel.SetArtSet(VfxArtSet.Redrawn);
                            if (visualSmokeController.tuningPanel.PanelRoot != null)
                            {
                                visualSmokeController.tuningPanel.PanelRoot.SetActive(value: false);
                            }

                            if (visualSmokeController.tuningPanel.gridOverlay != null)
                            {
                                visualSmokeController.tuningPanel.gridOverlay.SetActive(value: false);
                            }
                        }

                        if (visualSmokeController.prepPanel != null && visualSmokeController.prepPanel.PanelRoot != null)
                        {
                            visualSmokeController.prepPanel.PanelRoot.SetActive(value: false);
                        }

                        locals.idA = World.PlayerEntityId;
                        // FirstOrDefault returns a default snapshot when no entity matches. Its
                        // default Id is how "no second player" is detected.
                        EntitySnapshot entitySnapshot = visualSmokeController.simulationRunner.Sim.State.Entities.FirstOrDefault(locals.IsOtherPlayer);
                        if (entitySnapshot.Id.Equals(default(EntityId)))
                        {
                            Debug.LogWarning("VisualSmokeController: -visualSmokeNullGroundGap found no second player (the offline roster seam did not run) - skipping.");
                            return false;
                        }

                        secondPlayerId = entitySnapshot.Id;
                        // Both casters get infinite SP before the six casts, three per player.
                        visualSmokeController.simulationRunner.SubmitCommand(new SetInfiniteSpCommand(locals.idA, true));
                        visualSmokeController.simulationRunner.SubmitCommand(new SetInfiniteSpCommand(secondPlayerId, true));
                        previousTarget = visualSmokeController.cameraRig.target;
                        // The camera follows this empty object. It is moved to each gap's midpoint
                        // and destroyed at the end.
                        focus = new GameObject("VisualSmoke_Focus_NullGroundGap");
                        visualSmokeController.cameraRig.target = focus.transform;
                        locals.spawnCounter = 0;
                        // WatchSpawns stays attached for every gap and is detached after the last
                        // one.
                        visualSmokeController.simulationRunner.EventsDrained += locals.WatchSpawns;
                        // The midpoints are computed with integer division. gap-straight focuses
                        // on (26, 38), gap-corner on (30, 38), and gap-adjacent on (26, 23), since
                        // 47 / 2 = 23.
                        gaps = new (string Name, Cell A, Cell B)[3]
                        {
                        ("gap-straight", new Cell(26, 34), new Cell(26, 42)),
                        ("gap-corner", new Cell(26, 34), new Cell(34, 42)),
                        ("gap-adjacent", new Cell(26, 18), new Cell(26, 29))
                        };
                        gapIndex = 0;
                        break;
                    case 1:
                        state = -1;
                        // The second player's cast at B is yielded only after the first player's
                        // cast routine at A has finished.
                        current = locals.CastNullGround(secondPlayerId, cellB);
                        state = 2;
                        return true;
                    case 2:
                        state = -1;
                        current = new UnityEngine.WaitForSecondsRealtime(1.5f);
                        state = 3;
                        return true;
                    case 3:
                        state = -1;
                        // The 1.5 s realtime wait is followed by an end-of-frame wait, so SaveShot
                        // runs after that frame has rendered.
                        current = new UnityEngine.WaitForEndOfFrame();
                        state = 4;
                        return true;
                    case 4:
                        state = -1;
                        Debug.Log($"VisualSmokeController: Null Ground gap capture {gapName}: A {cellA.X},{cellA.Y} B {cellB.X},{cellB.Y}.");
                        VisualSmokeController.SaveShot(Path.Combine(outputDirectory, $"{gapName}.png"));
                        // Logs every nullGround ground effect in the state, not only the ones from
                        // the gap just captured.
                        foreach (GroundEffectSnapshot item in visualSmokeController.simulationRunner.Sim.State.GroundEffects)
                        {
                            GroundEffectSnapshot groundEffectSnapshot = item;
                            if (groundEffectSnapshot.SkillId == "nullGround")
                            {
                                Debug.Log($"VisualSmokeController: {gapName} field owner {groundEffectSnapshot.OwnerId.Value} centre {groundEffectSnapshot.CenterCell.X},{groundEffectSnapshot.CenterCell.Y} erased {groundEffectSnapshot.ErasedCells.Count}.");
                            }
                        }

                        // Clears the per-gap fields and advances the index. Control then falls
                        // through to the loop check.
                        gapName = null;
                        cellA = default(Cell);
                        cellB = default(Cell);
                        gapIndex++;
                        break;
                    case 5:
                        state = -1;
                        return false;
                }

                // Starts the next gap: loads its cells, moves the focus to their midpoint, resets
                // and zooms the camera, then yields the first cast and resumes at case 1.
                if (gapIndex < gaps.Length)
                {
                    var (name, a, b) = gaps[gapIndex];
                    gapName = name;
                    cellA = a;
                    cellB = b;
                    focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell((cellA.X + cellB.X) / 2, (cellA.Y + cellB.Y) / 2), 0f);
                    visualSmokeController.cameraRig.ResetToDefault();
                    visualSmokeController.cameraRig.ApplyZoom(-1000f);
                    current = locals.CastNullGround(locals.idA, cellA);
                    state = 1;
                    return true;
                }

                // After the last gap: detach the handler, restore the camera target, destroy the
                // focus object, and wait 0.3 s before ending in case 5.
                gaps = null;
                visualSmokeController.simulationRunner.EventsDrained -= locals.WatchSpawns;
                visualSmokeController.cameraRig.target = previousTarget;
                UnityEngine.Object.Destroy(focus);
                current = new UnityEngine.WaitForSecondsRealtime(0.3f);
                state = 5;
                return true;
            }

            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                throw new System.NotSupportedException();
            }
            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        private sealed partial class CaptureArcanistNullGroundOfflineCoverageIterator : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            private int state;
            private object current;
            public VisualSmokeController owner;

            /// <summary>
            /// The attempt context object this iterator uses while it runs.
            /// </summary>
            private VisualSmokeController.NullGroundAttemptContext attemptContext;

            public string outputDirectory;

            private Transform previousTarget;

            private GameObject focus;

            /// <summary>
            /// Time spent so far waiting for a spawn.
            /// </summary>
            private float spawnWaitElapsed;

            /// <summary>
            /// The constructor only stores the starting state. owner and outputDirectory are public
            /// fields the creator sets before iterating.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            public CaptureArcanistNullGroundOfflineCoverageIterator(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// Dispose does nothing here.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
            }
        }
    }
}
