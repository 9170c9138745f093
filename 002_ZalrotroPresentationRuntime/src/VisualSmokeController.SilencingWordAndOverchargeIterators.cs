/*
 * Runs scripted VFX screenshot sequences as Unity coroutines nested in VisualSmokeController, one
 * iterator class per capture. The Overcharge, Silencing Word, Spellbolt and spiral knockback
 * iterators all follow the same shape. Each MoveNext call reads state, runs one step, puts the
 * object Unity should wait on into current, records the resume state and returns true. It returns
 * false when finished or when an arena check fails. A run typically places or finds a dummy,
 * points cameraRig at a temporary focus GameObject, subscribes a scope handler to
 * simulationRunner.EventsDrained and submits commands. It then polls until the handler records an
 * event or a timeout passes, takes timed shots, unsubscribes, writes unit boxes and restores the
 * previous camera target.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using Zalrotro.Presentation.Replay;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Skills;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Drives development visual smoke runs from deterministic launch arguments. Keep this diagnostic
    /// path separate from ordinary battle input so screenshots stay reproducible and playtests cannot
    /// trigger smoke behavior accidentally.
    /// </summary>
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private sealed partial class CaptureOverchargeVfxIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Overcharge run: it places the caster, casts Overcharge on itself and shoots its
            /// phases, then has Frostlock consume it and shoots the clear-out. Each `return true`
            /// hands the yielded object in current to Unity and resumes at the next state.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                // The incoming state is copied before state is overwritten with -1. Merged cases
                // such as 3/4 still need it to tell a first entry from a poll resume.
                int resumeState = state;
                VisualSmokeController visualSmokeController = owner;
                switch (resumeState)
                {
                    // State -1, set at the start of every step and left there at the end, lands
                    // here. Any MoveNext after the run ends, or after an early skip, does nothing
                    // and returns false.
                    default:
                        return false;
                    case 0:
                        state = -1;
                        // A new scope per run holds the ids, cell and event timestamps that the
                        // callbacks write and the later states read.
                        scope = new OverchargeCapture();
                        // With no arena or no dummy spawn cell, the run logs and stops. No camera
                        // change, subscription or shot happens.
                        if (visualSmokeController.simulationRunner.Arena == null ||
                            visualSmokeController.simulationRunner.Arena.DummySpawnCells.Count == 0)
                        {
                            UnityEngine.Debug.LogWarning(
                                "VisualSmokeController: -visualSmokeOverchargeVfx requested but the arena has no dummySpawnCells — skipping.");
                            return false;
                        }

                        if (visualSmokeController.tuningPanel != null)
                            visualSmokeController.tuningPanel.SetArtSet(VfxArtSet.Redrawn);
                        // The dummy id and cell start at their defaults here. Case 1 reads
                        // dummyCell and case 9 reads dummyId, both after the placement step
                        // yielded below has completed.
                        scope.playerId = World.PlayerEntityId;
                        scope.dummyId = default;
                        scope.dummyCell = default;
                        // Unity waits on whatever PlaceCasterWestOfDummy returns before resuming
                        // at state 1. scope.OnDummySpawned is the callback handed to it.
                        current = visualSmokeController.PlaceCasterWestOfDummy("-visualSmokeOverchargeVfx", 4,
                            scope.OnDummySpawned);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        // The current camera target is saved so state 15 can put it back after the
                        // run.
                        previousTarget = visualSmokeController.cameraRig.target;
                        focus = new GameObject("VisualSmoke_Focus_OverchargeVfx");
                        // The focus sits three cells west of the dummy at height 0. For example, a
                        // dummy at (10,5) gives a focus at (7,5), between caster and target.
                        focus.transform.position = GridWorldMapping.CellCenterToWorld(
                            new Cell(scope.dummyCell.X - 3, scope.dummyCell.Y), 0f);
                        visualSmokeController.cameraRig.target = focus.transform;
                        // ResetToDefault runs after the target change so the rig reframes around
                        // the new focus.
                        visualSmokeController.cameraRig.ResetToDefault();
                        // The realtime wait ignores Time.timeScale, so the camera gets 0.6 s of
                        // wall-clock time before the cast.
                        current = new WaitForSecondsRealtime(0.6f);
                        state = 2;
                        return true;
                    case 2:
                        state = -1;
                        // Both timestamps start negative, and the polls below treat any value
                        // under zero as "not seen yet".
                        scope.appliedAt = -1f;
                        scope.expiredAt = -1f;
                        // The handler is subscribed before the cast command is submitted, so the
                        // events that command produces can reach OnEvents.
                        visualSmokeController.simulationRunner.EventsDrained += scope.OnEvents;
                        // One box list is shared by every VfxShot in this run and written to disk
                        // at state 14.
                        boxes = new List<KeyValuePair<string, int[]>>();
                        // baseTime is scaled game time. The "cast" shot aims 0.08 s after the
                        // command is submitted.
                        baseTime = Time.time;
                        visualSmokeController.simulationRunner.SubmitCommand(
                            new CastSelfSkillCommand(scope.playerId, "overcharge"));
                        current = visualSmokeController.VfxShot(outputDirectory, "cast", baseTime, 0.08f, boxes);
                        state = 3;
                        return true;
                    case 3:
                    case 4:
                        state = -1;
                        // Case 3 is the first entry right after the cast shot. Case 4 is each
                        // one-frame resume of the poll.
                        if (resumeState == 3)
                            elapsed = 0f;
                        else
                            elapsed += Time.deltaTime;

                        // Yielding null waits one frame. elapsed is zeroed on the first entry and then
                        // grows by Time.deltaTime, so this polls for about 6 s of scaled time.
                        // Once the limit passes, the run continues with a warning and does not
                        // abort.
                        if (scope.appliedAt < 0f && elapsed < 6f)
                        {
                            current = null;
                            state = 4;
                            return true;
                        }

                        // The timeout only adds a warning. The surge and later phase shots are
                        // still taken.
                        if (scope.appliedAt < 0f)
                            UnityEngine.Debug.LogWarning(
                                "VisualSmokeController: -visualSmokeOverchargeVfx Overcharge never applied.");
                        // Later phase shots are timed from the moment Overcharge applied, not from
                        // the cast submitted at baseTime. For example, if it applied at 12.3 s, "burst"
                        // targets 12.7 s.
                        baseTime = scope.appliedAt;
                        current = visualSmokeController.VfxShot(outputDirectory, "surge", baseTime, 0.15f, boxes);
                        state = 5;
                        return true;
                    case 5:
                        state = -1;
                        // The "burst" shot aims 0.4 s after baseTime, following "surge" at 0.15 s.
                        current = visualSmokeController.VfxShot(outputDirectory, "burst", baseTime, 0.4f,
                            boxes);
                        state = 6;
                        return true;
                    case 6:
                        state = -1;
                        // The three "loop" shots fall 1 s, 2.3 s and 4 s after Overcharge applied,
                        // spread over the lasting phase.
                        current = visualSmokeController.VfxShot(outputDirectory, "loop-1", baseTime, 1f, boxes);
                        state = 7;
                        return true;
                    case 7:
                        state = -1;
                        current = visualSmokeController.VfxShot(outputDirectory, "loop-2", baseTime,
                            2.3f, boxes);
                        state = 8;
                        return true;
                    case 8:
                        state = -1;
                        current = visualSmokeController.VfxShot(outputDirectory, "loop-3", baseTime, 4f, boxes);
                        state = 9;
                        return true;
                    case 9:
                    case 10:
                        state = -1;
                        if (resumeState == 9)
                        {
                            // Frostlock is cast at the dummy only on the first entry (state 9).
                            // Later frames (state 10) just add to elapsed, with the same 6 s limit
                            // as the apply poll.
                            visualSmokeController.simulationRunner.SubmitCommand(
                                new CastSkillCommand(scope.playerId, "frostlock", scope.dummyId));
                            elapsed = 0f;
                        }
                        else
                            elapsed += Time.deltaTime;

                        if (scope.expiredAt < 0f && elapsed < 6f)
                        {
                            current = null;
                            state = 10;
                            return true;
                        }

                        if (scope.expiredAt < 0f)
                            UnityEngine.Debug.LogWarning(
                                "VisualSmokeController: -visualSmokeOverchargeVfx Overcharge was never consumed.");
                        // The "consumed" shot is timed 0.2 s after expiredAt, the moment the
                        // polled expiry was recorded.
                        current = visualSmokeController.VfxShot(outputDirectory, "consumed", scope.expiredAt, 0.2f, boxes);
                        state = 11;
                        return true;
                    case 11:
                        state = -1;
                        // A 7 s realtime wait comes before the clear shots. clearStartedAt then takes a fresh
                        // base, so "clear-a" and "clear-b" fall 0.1 s and 0.5 s after that wait.
                        current = new WaitForSecondsRealtime(7f);
                        state = 12;
                        return true;
                    case 12:
                        state = -1;
                        // Time.time is taken after the 7 s wait, so the clear shots measure from
                        // now, not from the cast or the expiry.
                        clearStartedAt = Time.time;
                        current = visualSmokeController.VfxShot(outputDirectory, "clear-a", clearStartedAt, 0.1f, boxes);
                        state = 13;
                        return true;
                    case 13:
                        state = -1;
                        current = visualSmokeController.VfxShot(outputDirectory, "clear-b", clearStartedAt, 0.5f, boxes);
                        state = 14;
                        return true;
                    case 14:
                        state = -1;
                        // The handler is unsubscribed before the boxes are written, so the list no
                        // longer changes while it is saved. boxes has gathered the boxes from every
                        // VfxShot in this run.
                        visualSmokeController.simulationRunner.EventsDrained -= scope.OnEvents;
                        // The boxes from every shot in this run are saved as "unit-bbox.json" in
                        // outputDirectory.
                        WriteUnitBoxes(outputDirectory, boxes, "unit-bbox.json");
                        // A short realtime pause comes before the camera is handed back.
                        current = new WaitForSecondsRealtime(0.5f);
                        state = 15;
                        return true;
                    case 15:
                        state = -1;
                        // The original camera target is restored and the temporary focus object is
                        // destroyed. The break then falls through to the final false.
                        visualSmokeController.cameraRig.target = previousTarget;
                        Destroy(focus);
                        break;
                }

                return false;
            }

            /// <summary>
            /// Both Current getters return the same field, which is the object Unity waits on after
            /// MoveNext returns true.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return current; }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Reset is not supported. To repeat a capture, create a new iterator.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return current; }
            }
        }

        private sealed partial class CapturePickColumnIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// The resume point read by MoveNext.
            /// </summary>
            private int state;
            private object current;
            /// <summary>
            /// The owner and outputDirectory fields are public so whoever creates the iterator can
            /// fill them in before the first MoveNext.
            /// </summary>
            public VisualSmokeController owner;
            private PickColumnScope scope;
            private ClickInputController clickInput;
            public string outputDirectory;
            private EntityId playerId;
            private Camera camera;
            private (string label, bool playerTurn)[] htw;
            private int htx;
            private string hty;
            private string htz;
            private int hua;
            private int hub;
            private int huc;
            private int huf;
            private int hug;
            private int huh;
            private int hui;
            private int huj;
            private int huk;
            private float hul;
            private int hum;
            private SpriteRenderer[] spriteRenderers;
            private Texture2D texture;

            [System.Diagnostics.DebuggerHidden]
            public CapturePickColumnIterator(int initialState)
            {
                // The constructor stores only the starting state. Every other field is set either
                // by the creator or during the run.
                state = initialState;
            }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return current; }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return current; }
            }
        }

        private sealed class CaptureSilencingWordVfxIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// This iterator resumes at case 0 when started with state 0, and sits at -1 while a
            /// step runs or after the run ends.
            /// </summary>
            private int state;
            private object current;
            public VisualSmokeController owner;
            private SilencingWordVfxCapture scope;
            public string outputDirectory;
            /// <summary>
            /// previousTarget and focus let the final state restore the camera and destroy the
            /// temporary focus object.
            /// </summary>
            private Transform previousTarget;
            private GameObject focus;
            private float clearStartedAt;
            /// <summary>
            /// castTime and travelTime each serve several uses. In different states they hold a
            /// poll timer, a completion timestamp or a projectile travel time.
            /// </summary>
            private float castTime;
            private float travelTime;

            [System.Diagnostics.DebuggerHidden]
            public CaptureSilencingWordVfxIterator(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// Dispose does nothing, so the unsubscribe and camera restore only happen if MoveNext
            /// reaches its last states.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                // The state is copied before being set to -1, so the merged poll cases can tell a
                // first entry from a resume.
                int resumeState = state;
                VisualSmokeController visualSmokeController = owner;
                switch (resumeState)
                {
                    default:
                        return false;
                    case 0:
                        state = -1;
                        // The scope gets the controller and output folder because
                        // scope.CaptureShot and the final box write read them from there.
                        scope = new SilencingWordVfxCapture();
                        scope.owner = owner;
                        scope.outputDirectory = outputDirectory;
                        // The run needs the prep panel, the runner, an arena and at least one
                        // dummy spawn cell. If any is missing, it logs and ends.
                        if (visualSmokeController.prepPanel == null ||
                            visualSmokeController.simulationRunner == null ||
                            visualSmokeController.simulationRunner.Arena == null ||
                            visualSmokeController.simulationRunner.Arena.DummySpawnCells.Count == 0)
                        {
                            Debug.LogWarning(
                                "VisualSmokeController: -visualSmokeSilencingWordVfx requested but prepPanel/simulationRunner/dummySpawnCells are missing — skipping.");
                            return false;
                        }

                        // The tuning and prep panel roots and the grid overlay are hidden, which
                        // keeps them out of every shot. The art set switches to Redrawn first.
                        if (visualSmokeController.tuningPanel != null)
                        {
                            visualSmokeController.tuningPanel.SetArtSet(VfxArtSet.Redrawn);
                            if (visualSmokeController.tuningPanel.PanelRoot != null)
                                visualSmokeController.tuningPanel.PanelRoot.SetActive(false);
                            if (visualSmokeController.tuningPanel.gridOverlay != null)
                                visualSmokeController.tuningPanel.gridOverlay.SetActive(false);
                        }

                        if (visualSmokeController.prepPanel.PanelRoot != null)
                            visualSmokeController.prepPanel.PanelRoot.SetActive(false);
                        visualSmokeController.cameraRig.ResetToDefault();
                        // The class cycles at most 8 times until it reads "Arcanist", and not at
                        // all if it already does. If it gives up, the run only warns and carries
                        // on with whatever class is current.
                        for (var i = 0;
                             visualSmokeController.prepPanel.CurrentClassId != "Arcanist" && i < 8;
                             i++)
                            visualSmokeController.prepPanel.DebugCycleClass();
                        if (visualSmokeController.prepPanel.CurrentClassId != "Arcanist")
                            Debug.LogWarning(
                                "VisualSmokeController: -visualSmokeSilencingWordVfx never reached Arcanist (ended on " +
                                visualSmokeController.prepPanel.CurrentClassId + ").");
                        // 0.3 s of real time passes after the class change before the caster is
                        // placed.
                        current = new WaitForSecondsRealtime(0.3f);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        {
                            scope.playerId = World.PlayerEntityId;
                            scope.dummyId = default(EntityId);
                            scope.dummyCell = default(Cell);
                            scope.dummyTransform = null;
                            // Unity waits on the placement step before state 2.
                            // scope.OnCasterPlaced is handed to it as the callback.
                            current = visualSmokeController.PlaceCasterWestOfDummy(
                                "-visualSmokeSilencingWordVfx", 4, scope.OnCasterPlaced);
                            state = 2;
                            return true;
                        }
                    case 2:
                        state = -1;
                        {
                            // Infinite SP is enabled for both player and dummy, so the dummy's
                            // cast and the player's two Silencing Word casts can all be submitted
                            // in one run.
                            visualSmokeController.simulationRunner.SubmitCommand(
                                new SetInfiniteSpCommand(scope.playerId, true));
                            visualSmokeController.simulationRunner.SubmitCommand(
                                new SetInfiniteSpCommand(scope.dummyId, true));
                            previousTarget = visualSmokeController.cameraRig.target;
                            focus = new GameObject("VisualSmoke_Focus_SilencingWordVfx");
                            // The focus sits one cell west of the dummy. For example, a dummy at
                            // (10,5) gives a focus at (9,5).
                            focus.transform.position = GridWorldMapping.CellCenterToWorld(
                                new Cell(scope.dummyCell.X - 1, scope.dummyCell.Y), 0f);
                            visualSmokeController.cameraRig.target = focus.transform;
                            visualSmokeController.cameraRig.ResetToDefault();
                            current = new WaitForSecondsRealtime(0.6f);
                            state = 3;
                            return true;
                        }
                    case 3:
                    case 4:
                        state = -1;
                        if (resumeState == 3)
                        {
                            // On first entry the scope flags and boxes are reset and the handler
                            // subscribed. Only then does the dummy start a "decoherence" cast at
                            // the player, which gives Silencing Word a cast to meet.
                            scope.boxes = new List<KeyValuePair<string, int[]>>();
                            scope.completedAt = -1f;
                            scope.dummyCastStarted = false;
                            scope.interrupted = false;
                            visualSmokeController.simulationRunner.EventsDrained += scope.OnEventsDrained;
                            visualSmokeController.simulationRunner.SubmitCommand(
                                new CastSkillCommand(scope.dummyId, "decoherence", scope.playerId));
                            // castTime is a poll timer here. It starts at 0 and grows by
                            // Time.deltaTime on each one-frame resume.
                            castTime = 0f;
                        }
                        else
                            castTime += Time.deltaTime;

                        // The poll waits up to 5 s of scaled time for the dummy's cast to start.
                        // On timeout it warns and still proceeds.
                        if (!scope.dummyCastStarted && castTime < 5f)
                        {
                            current = null;
                            state = 4;
                            return true;
                        }

                        if (!scope.dummyCastStarted)
                            Debug.LogWarning(
                                "VisualSmokeController: -visualSmokeSilencingWordVfx the Dummy never started its cast.");
                        // Half a second of real time passes after the dummy's cast starts before
                        // the player casts.
                        current = new WaitForSecondsRealtime(0.5f);
                        state = 5;
                        return true;
                    case 5:
                    case 6:
                        state = -1;
                        if (resumeState == 5)
                        {
                            // The player's Silencing Word is submitted once. castTime then
                            // restarts as a timer with an 8 s limit for completedAt.
                            visualSmokeController.simulationRunner.SubmitCommand(
                                new CastSkillCommand(scope.playerId, "silencingWord", scope.dummyId));
                            castTime = 0f;
                        }
                        else
                            castTime += Time.deltaTime;

                        if (scope.completedAt < 0f && castTime < 8f)
                        {
                            current = null;
                            state = 6;
                            return true;
                        }

                        // If the first cast never completes, the dart, shatter and bar shots are
                        // skipped. After 3.5 s the run goes to state 12 to try the second cast.
                        if (scope.completedAt < 0f)
                        {
                            Debug.LogWarning(
                                "VisualSmokeController: -visualSmokeSilencingWordVfx Silencing Word never completed.");
                            current = new WaitForSecondsRealtime(3.5f);
                            state = 12;
                            return true;
                        }

                        // castTime now stops being a timer and holds the completion timestamp that
                        // the next four shots are offset from. A single frame passes before they
                        // start.
                        castTime = scope.completedAt;
                        current = null;
                        state = 7;
                        return true;
                    case 7:
                        {
                            state = -1;
                            // The travel time comes from the first recorded Silencing Word in
                            // HitVisualsController, with 0.2 s as the fallback. For example, with
                            // travel 0.3 the dart shot is 0.15 s after completion, shatter 0.4 s,
                            // bar-0.1 0.42 s and bar-0.3 0.6 s.
                            var hitVisualsController = FindAnyObjectByType<HitVisualsController>();
                            travelTime = hitVisualsController != null && hitVisualsController.ArcanistSilencingWordCount > 0
                                ? hitVisualsController.ArcanistSilencingWordTravel(0)
                                : 0.2f;
                            // This logs whether the scope saw an interrupt and which travel time
                            // the shot offsets use.
                            Debug.Log(string.Format(
                                "VisualSmokeController: {0} interrupted={1} travel={2:0.000}.",
                                "-visualSmokeSilencingWordVfx", scope.interrupted, travelTime));
                            current = scope.CaptureShot("dart", castTime, travelTime * 0.5f);
                            state = 8;
                            return true;
                        }
                    case 8:
                        state = -1;
                        current = scope.CaptureShot("shatter-0.1", castTime, travelTime + 0.1f);
                        state = 9;
                        return true;
                    case 9:
                        state = -1;
                        current = scope.CaptureShot("bar-0.1", castTime, travelTime + 0.12f);
                        state = 10;
                        return true;
                    case 10:
                        state = -1;
                        current = scope.CaptureShot("bar-0.3", castTime, travelTime + 0.3f);
                        state = 11;
                        return true;
                    case 11:
                        state = -1;
                        // After 3.5 s of real time, the second Silencing Word is cast.
                        current = new WaitForSecondsRealtime(3.5f);
                        state = 12;
                        return true;
                    case 12:
                    case 13:
                        state = -1;
                        if (resumeState == 12)
                        {
                            // completedAt is cleared so this poll waits for the second cast's
                            // completion, not the first. travelTime is reused as the 8 s poll
                            // timer.
                            scope.completedAt = -1f;
                            visualSmokeController.simulationRunner.SubmitCommand(
                                new CastSkillCommand(scope.playerId, "silencingWord", scope.dummyId));
                            travelTime = 0f;
                        }
                        else
                            travelTime += Time.deltaTime;

                        if (scope.completedAt < 0f && travelTime < 8f)
                        {
                            current = null;
                            state = 13;
                            return true;
                        }

                        // If the cast completes, travelTime holds the completion timestamp and
                        // state 14 takes the "not-casting" shot. Otherwise the run waits 3 s and
                        // goes straight to the clear shots.
                        if (scope.completedAt >= 0f)
                        {
                            travelTime = scope.completedAt;
                            current = null;
                            state = 14;
                            return true;
                        }

                        current = new WaitForSecondsRealtime(3f);
                        state = 16;
                        return true;
                    case 14:
                        {
                            state = -1;
                            // Travel is read again into a local because travelTime now holds the
                            // base timestamp, not the travel duration.
                            var hitVisualsController = FindAnyObjectByType<HitVisualsController>();
                            var travel = hitVisualsController != null && hitVisualsController.ArcanistSilencingWordCount > 0
                                ? hitVisualsController.ArcanistSilencingWordTravel(0)
                                : 0.2f;
                            current = scope.CaptureShot("not-casting", travelTime, travel + 0.1f);
                            state = 15;
                            return true;
                        }
                    case 15:
                        state = -1;
                        // 3 s of real time passes before the clear shots, the same wait as the
                        // path that skips "not-casting".
                        current = new WaitForSecondsRealtime(3f);
                        state = 16;
                        return true;
                    case 16:
                        state = -1;
                        // clearStartedAt is a fresh Time.time, so "clear-p-a" and "clear-p-b" fall
                        // 0.1 s and 0.5 s after this point.
                        clearStartedAt = Time.time;
                        current = scope.CaptureShot("clear-p-a", clearStartedAt, 0.1f);
                        state = 17;
                        return true;
                    case 17:
                        state = -1;
                        current = scope.CaptureShot("clear-p-b", clearStartedAt, 0.5f);
                        state = 18;
                        return true;
                    case 18:
                        state = -1;
                        // The handler is unsubscribed before the boxes are written, so no further
                        // events arrive while the list is saved.
                        visualSmokeController.simulationRunner.EventsDrained -= scope.OnEventsDrained;
                        // scope.boxes holds the boxes gathered by every scope.CaptureShot shot in this
                        // run.
                        WriteUnitBoxes(scope.outputDirectory, scope.boxes, "unit-bbox.json");
                        current = new WaitForSecondsRealtime(0.5f);
                        state = 19;
                        return true;
                    case 19:
                        state = -1;
                        // The camera target saved in state 2 is restored, and the focus object is
                        // destroyed.
                        visualSmokeController.cameraRig.target = previousTarget;
                        Destroy(focus);
                        break;
                }

                return false;
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return current; }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return current; }
            }
        }

        private sealed class CaptureSpellboltVfxIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public VisualSmokeController owner;
            private SpellboltCapture scope;
            public string outputDirectory;
            /// <summary>
            /// previousTarget and focus are restored and destroyed once all elements have been
            /// captured.
            /// </summary>
            private Transform previousTarget;
            private GameObject focus;
            /// <summary>
            /// elements and elementIndex drive the per-element loop that runs after the switch.
            /// elements stays null until state 2.
            /// </summary>
            private string[] elements;
            private int elementIndex;

            [System.Diagnostics.DebuggerHidden]
            public CaptureSpellboltVfxIterator(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// Dispose is empty, so stopping the coroutine before the loop ends leaves the event
            /// handler and camera focus as they are.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                int resumeState = state;
                VisualSmokeController visualSmokeController = owner;
                switch (resumeState)
                {
                    default:
                        return false;
                    case 0:
                        state = -1;
                        // The scope needs the controller and folder because scope.CaptureElement
                        // takes only the element and a flag.
                        scope = new SpellboltCapture();
                        scope.owner = owner;
                        scope.outputDirectory = outputDirectory;
                        // The run needs an arena with at least one dummy spawn cell. Otherwise it
                        // logs and ends before touching the camera.
                        if (visualSmokeController.simulationRunner.Arena == null ||
                            visualSmokeController.simulationRunner.Arena.DummySpawnCells.Count == 0)
                        {
                            Debug.LogWarning(
                                "VisualSmokeController: -visualSmokeSpellboltVfx requested but the arena has no dummySpawnCells — skipping.");
                            return false;
                        }

                        if (visualSmokeController.tuningPanel != null)
                            visualSmokeController.tuningPanel.SetArtSet(VfxArtSet.Redrawn);
                        scope.playerId = World.PlayerEntityId;
                        scope.dummyId = default(EntityId);
                        scope.dummyCell = default(Cell);
                        // Unity waits on the placement step, which takes 5 here where the other
                        // runs pass 4, before state 1.
                        current = visualSmokeController.PlaceCasterWestOfDummy("-visualSmokeSpellboltVfx", 5,
                            scope.OnDummySpawned);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        previousTarget = visualSmokeController.cameraRig.target;
                        focus = new GameObject("VisualSmoke_Focus_SpellboltVfx");
                        // The focus sits two cells west of the dummy. For example, a dummy at
                        // (10,5) gives a focus at (8,5).
                        focus.transform.position = GridWorldMapping.CellCenterToWorld(
                            new Cell(scope.dummyCell.X - 2, scope.dummyCell.Y), 0f);
                        visualSmokeController.cameraRig.target = focus.transform;
                        visualSmokeController.cameraRig.ResetToDefault();
                        current = new WaitForSecondsRealtime(0.6f);
                        state = 2;
                        return true;
                    case 2:
                    {
                        state = -1;
                        {
                            // completedAt is cleared and the handler subscribed before any element
                            // is cast.
                            scope.completedAt = -1f;
                            visualSmokeController.simulationRunner.EventsDrained += scope.OnEvents;
                            // The elements are captured in this fixed order. The break falls
                            // through to the loop check below without yielding.
                            var order = new[] { "fire", "water", "wind", "earth" };
                            elements = order;
                            elementIndex = 0;
                            break;
                        }
                    }
                    // Each resume after an element capture moves to the next element.
                    case 3:
                        state = -1;
                        elementIndex++;
                        break;
                }

                // This loop yields one CaptureElement per element. The flag is true only for
                // "fire", the first entry. Tracing: index 0 is fire (true), then water, wind and
                // earth (false). When the index reaches 4, the run cleans up.
                if (elementIndex < elements.Length)
                {
                    var element = elements[elementIndex];
                    current = scope.CaptureElement(element, element == "fire");
                    state = 3;
                    return true;
                }

                // Cleanup runs once all four elements are done. Unlike the other runs, no unit-box
                // file is written here.
                elements = null;
                visualSmokeController.simulationRunner.EventsDrained -= scope.OnEvents;
                visualSmokeController.cameraRig.target = previousTarget;
                Destroy(focus);
                return false;
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return current; }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return current; }
            }
        }

        private sealed class CaptureSpiralKnockbackCoverageIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public VisualSmokeController owner;
            /// <summary>
            /// The scope holds the target cell, the dummy id and the push cells recorded by
            /// RecordPushes.
            /// </summary>
            private PushTrackingContext scope;
            public string outputDirectory;
            private Transform previousTarget;
            private GameObject focus;
            /// <summary>
            /// elapsed counts only one-frame poll waits. captured is the number of push screenshots
            /// taken so far, capped at 4.
            /// </summary>
            private float elapsed;
            private int captured;
            /// <summary>
            /// The callback receives the number of push shots. It is called with 0 on the arena
            /// skip path and with captured at the normal end.
            /// </summary>
            public Action<int> onPushesCaptured;

            [System.Diagnostics.DebuggerHidden]
            public CaptureSpiralKnockbackCoverageIterator(int initialState)
            {
                state = initialState;
            }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                int resumeState = state;
                VisualSmokeController visualSmokeController = owner;
                switch (resumeState)
                {
                    default:
                        return false;
                    case 0:
                    {
                        state = -1;
                        // With no arena or no dummy spawn cell, the run warns, reports 0 pushes
                        // and ends.
                        scope = new PushTrackingContext();
                        if (visualSmokeController.simulationRunner.Arena == null ||
                            visualSmokeController.simulationRunner.Arena.DummySpawnCells.Count == 0)
                        {
                            Debug.LogWarning(
                                "VisualSmokeController: -visualSmokeSpiralKnockback requested but the arena has no dummySpawnCells — skipping.");
                            onPushesCaptured(0);
                            return false;
                        }

                        var dummySpawnCells = visualSmokeController.simulationRunner.Arena.DummySpawnCells;
                        // The target is the second dummy spawn cell when there is more than one,
                        // otherwise the first. For example, cells [(4,4),(8,4)] give (8,4).
                        scope.targetCell = dummySpawnCells.Count > 1 ? dummySpawnCells[1] : dummySpawnCells[0];
                        // The dummy id is taken from the first simulation entity that
                        // scope.IsTargetDummy accepts.
                        scope.dummyId = visualSmokeController.simulationRunner.Sim.State.Entities
                            .FirstOrDefault(scope.IsTargetDummy).Id;
                        previousTarget = visualSmokeController.cameraRig.target;
                        focus = new GameObject("VisualSmoke_SpiralKnockback_Focus");
                        focus.transform.position =
                            GridWorldMapping.CellCenterToWorld(scope.targetCell, 0f);
                        visualSmokeController.cameraRig.target = focus.transform;
                        visualSmokeController.cameraRig.ResetToDefault();
                        // A "00_before" screenshot of the target area is taken before any cast.
                        current = CaptureAfterSettling(Path.Combine(outputDirectory,
                            "smoke_spiralknockback_00_before.png"));
                        state = 1;
                        return true;
                    }
                    case 1:
                        state = -1;
                        // A fresh push list is created and the recorder subscribed before the
                        // casts, so pushes caused by these commands are recorded.
                        scope.pushes = new List<Cell>();
                        visualSmokeController.simulationRunner.EventsDrained += scope.RecordPushes;
                        visualSmokeController.simulationRunner.SubmitCommand(
                            new SetTuningValueCommand(TuningParameter.IceFieldCastCellCooldownTurns, 10d, "iceField", null, -1));
                        visualSmokeController.simulationRunner.SubmitCommand(
                            new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", scope.targetCell));
                        // The counters reset, and the break falls to the poll below without
                        // yielding this frame.
                        elapsed = 0f;
                        captured = 0;
                        break;
                    case 2:
                    case 3:
                        state = -1;
                        // Only a resume from a one-frame wait (state 2) advances elapsed. Time
                        // spent inside a capture (state 3) does not count toward the 20 s limit.
                        if (resumeState == 2)
                            elapsed += Time.deltaTime;

                        // Recorded pushes are captured one at a time, in order, up to four.
                        // captured increments before use, so logs and files number from 1. For
                        // example, a first push at (6,3) saves "smoke_spiralknockback_01_6_3.png".
                        if (captured < scope.pushes.Count && captured < 4)
                        {
                            var cell = scope.pushes[captured++];
                            Debug.Log(string.Format(
                                "VisualSmokeController: spiral knockback push {0} landed at ({1},{2}) — capturing.",
                                captured, cell.X, cell.Y));
                            current = CaptureAfterSettling(Path.Combine(outputDirectory,
                                string.Format("smoke_spiralknockback_{0:00}_{1}_{2}.png", captured, cell.X, cell.Y)));
                            state = 3;
                            return true;
                        }

                        break;
                }

                // Polling continues one frame at a time until four pushes are captured or 20 s of
                // counted frames pass.
                if (captured < 4 && elapsed < 20f)
                {
                    current = null;
                    state = 2;
                    return true;
                }

                // The recorder is unsubscribed first, so no more pushes are added once the count
                // is final.
                visualSmokeController.simulationRunner.EventsDrained -= scope.RecordPushes;
                if (captured < 4)
                    Debug.LogWarning(
                        $"VisualSmokeController: -visualSmokeSpiralKnockback requested but only {captured} of {4} pushes landed within the timeout.");
                visualSmokeController.cameraRig.target = previousTarget;
                Destroy(focus);
                // The callback gets the final count, anywhere from 0 to 4, after the camera has
                // been restored.
                onPushesCaptured(captured);
                return false;
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return current; }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return current; }
            }
        }

        private sealed partial class CaptureStarfallCoverageIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public VisualSmokeController owner;
            private StunSmokeState stunState;
            private ShadowSmokeState shadowState;
            public string outputDirectory;
            private Transform previousTarget;
            private GameObject focus;
            private int attempt;
            private bool shadowCaptured;
            private float waited;

            [System.Diagnostics.DebuggerHidden]
            public CaptureStarfallCoverageIterator(int initialState)
            {
                // The constructor stores only the starting state. The owner and outputDirectory
                // public fields are filled in by the creator.
                state = initialState;
            }

            /// <summary>
            /// Dispose is empty, so nothing is released if the coroutine is stopped early.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }
        }
    }
}
