/*
 * Coroutines that stage and capture visual smoke scenes for the presentation layer. In
 * CaptureLaneBComboIterator, one of four entity layouts and skill sequences is chosen from the
 * --combo argument. Cast and teleport moments are recorded through an EventsDrained handler on the
 * scope object, captures are timed from those moments, and two box files are written before the
 * camera is restored. CaptureLateGroundEffectsCasterOnlineCoverageIterator hides the panels and
 * waits for the network. It then walks and casts Barrier and then Null Ground, waiting for each
 * spawn, takes a reference capture and restores the panels. It ends by recasting Barrier twice. In
 * both iterators, the first MoveNext builds the inner Steps sequence and every later call forwards
 * to it, so owner and outputDirectory must be set before that call.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Enumerator driven as a coroutine that runs one lane B combo scene on the offline
        /// simulation and captures frames at set times after the casts. All mutable progress sits
        /// in fields, so it persists between the frames where the sequence is suspended.
        /// </summary>
        private sealed class CaptureLaneBComboIterator : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// Start state. Only a value of 0 makes the first MoveNext create the Steps sequence.
            /// With any other value, steps stays null and MoveNext returns false at once.
            /// </summary>
            private int state;
            private object current;
            /// <summary>
            /// Read when Steps starts, on the first MoveNext, so it must be assigned before that
            /// call.
            /// </summary>
            public VisualSmokeController owner;
            public string outputDirectory;
            /// <summary>
            /// Shared with the EventsDrained handler scope.OnEvents. That handler fills the timing
            /// dictionaries and teleAt while this sequence reads them.
            /// </summary>
            private VisualSmokeController.LaneBComboScope scope;
            private Zalrotro.Simulation.EntityId allyId;
            private Zalrotro.Simulation.EntityId enemyId;
            private Zalrotro.Simulation.Grid.Cell anchorCell;
            private Zalrotro.Simulation.Grid.Cell farCell;
            private UnityEngine.Transform previousCameraTarget;
            private UnityEngine.GameObject focusObject;
            /// <summary>
            /// Time.time when the synthetic blocked-hit event is raised in combo c. It is the base
            /// time for the three block captures.
            /// </summary>
            private float blockedAt;
            /// <summary>
            /// Sample offsets and the loop index are fields, not locals, like the other per-run
            /// values, and they are reused by combos a, b, c and d in turn.
            /// </summary>
            private float[] sampleOffsets;
            private int sampleIndex;
            /// <summary>
            /// In combo b, the cast progress the player's nirvanasJudgment cast must reach before
            /// the next wind capture, 0.5 and then 0.9.
            /// </summary>
            private float castProgressMark;
            /// <summary>
            /// Scaled seconds counted by the polling loops in combos b and d, so that a cast or
            /// teleport that never happens cannot hold the coroutine forever.
            /// </summary>
            private float waitedSeconds;
            private System.Collections.Generic.IEnumerator<object> steps;
            /// <summary>
            /// Only stores the start state. owner and outputDirectory are public fields set by the
            /// caller afterwards.
            /// </summary>
            [System.Diagnostics.DebuggerHiddenAttribute]
            public CaptureLaneBComboIterator(int initialState)
            {
                this.state = initialState;
            }
            /// <summary>
            /// Releases nothing. If the coroutine is stopped before Steps ends, the event
            /// subscription and the camera target stay as they were at that moment.
            /// </summary>
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.IDisposable.Dispose()
            {
            }
            /// <summary>
            /// On the first call, state goes from 0 to -1 so the inner sequence is built only once.
            /// Every call then advances it and mirrors its Current.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                if (this.state == 0)
                {
                    this.state = -1;
                    this.steps = this.Steps();
                }
                if (this.steps == null || !this.steps.MoveNext())
                {
                    return false;
                }
                // Copied so that both Current properties return the value just produced by Steps.
                this.current = this.steps.Current;
                return true;
            }
            /// <summary>
            /// The whole scene in order: validate, place entities, aim the camera, subscribe to
            /// events, run the combo, write boxes, restore the camera. Each yielded sub-step
            /// finishes before the next line runs.
            /// </summary>
            private System.Collections.Generic.IEnumerator<object> Steps()
            {
                VisualSmokeController visualSmokeController = this.owner;
                this.scope = new VisualSmokeController.LaneBComboScope();
                this.scope.owner = this.owner;
                this.scope.outputDirectory = this.outputDirectory;
                // Combo "a" is used when no --combo argument is given.
                this.scope.combo = VisualSmokeController.GetArgValue("--combo") ?? "a";
                // Both early exits happen before the camera, focus object or event subscription
                // are touched, so nothing has to be undone.
                if (visualSmokeController.simulationRunner == null || visualSmokeController.simulationRunner.Sim == null)
                {
                    UnityEngine.Debug.LogWarning("VisualSmokeController: -visualSmokeLaneBVfxCombo requested but there is no offline simulation - skipping.");
                    yield break;
                }
                // Only the exact lowercase values a, b, c and d are accepted. Anything else, such
                // as "A", logs a warning and ends the run.
                if (this.scope.combo != "a" && this.scope.combo != "b" && this.scope.combo != "c" && this.scope.combo != "d")
                {
                    UnityEngine.Debug.LogWarning("VisualSmokeController: -visualSmokeLaneBVfxCombo unknown --combo=" + this.scope.combo + ".");
                    yield break;
                }
                if (visualSmokeController.tuningPanel != null)
                {
                    // Switches the VFX art set to Redrawn before anything is placed, but only when
                    // a tuning panel is wired.
                    visualSmokeController.tuningPanel.SetArtSet(Zalrotro.Presentation.Runtime.Vfx.VfxArtSet.Redrawn);
                }
                // The ally, enemy and enemy ascetic use the fixed ids 2, 3 and 4. Combo d measures
                // the enemy ascetic and every other combo measures the player. Combo b pairs with
                // the enemy and the rest pair with the ally.
                this.scope.playerId = Zalrotro.Simulation.World.PlayerEntityId;
                this.allyId = new Zalrotro.Simulation.EntityId(2);
                this.enemyId = new Zalrotro.Simulation.EntityId(3);
                this.scope.enemyAsceticId = new Zalrotro.Simulation.EntityId(4);
                this.scope.measuredId = (this.scope.combo == "d") ? this.scope.enemyAsceticId : this.scope.playerId;
                this.scope.otherId = ((this.scope.combo == "b") ? this.enemyId : this.allyId);
                // Linq First throws if no entity matches scope.IsPlayer. The walk target is three
                // cells up in Y: a player at (10,5) walks to (10,8).
                Zalrotro.Simulation.Grid.Cell cell = visualSmokeController.simulationRunner.Sim.State.Entities.First(this.scope.IsPlayer).CurrentCell;
                yield return visualSmokeController.WalkPlayerTo(new Zalrotro.Simulation.Grid.Cell(cell.X, cell.Y + 3), "-visualSmokeLaneBVfxCombo");

                // The anchor is read again after the walk, so it is the cell actually reached and
                // not the requested one. For an anchor of (10,8), farCell is (22,14).
                this.anchorCell = visualSmokeController.simulationRunner.Sim.State.Entities.First(this.scope.IsPlayerSnapshot).CurrentCell;
                this.farCell = new Zalrotro.Simulation.Grid.Cell(this.anchorCell.X + 12, this.anchorCell.Y + 6);
                // Per-combo layout around the anchor. a leaves the ally as it is and puts the
                // enemy at farCell with the ascetic two cells above it. b, c and d put the ally
                // near the anchor west side. The target that is cast on sits close by and the
                // remaining entity goes to farCell.
                switch (this.scope.combo)
                {
                    case "a":
                        yield return this.scope.PlaceAt(this.enemyId, this.farCell);
                        yield return this.scope.PlaceAt(this.scope.enemyAsceticId, new Zalrotro.Simulation.Grid.Cell(this.farCell.X, this.farCell.Y + 2));
                        break;
                    case "b":
                        yield return this.scope.PlaceAt(this.allyId, new Zalrotro.Simulation.Grid.Cell(this.anchorCell.X - 1, this.anchorCell.Y + 2));
                        yield return this.scope.PlaceAt(this.enemyId, new Zalrotro.Simulation.Grid.Cell(this.anchorCell.X + 2, this.anchorCell.Y));
                        yield return this.scope.PlaceAt(this.scope.enemyAsceticId, this.farCell);
                        break;
                    case "c":
                        yield return this.scope.PlaceAt(this.allyId, new Zalrotro.Simulation.Grid.Cell(this.anchorCell.X - 3, this.anchorCell.Y));
                        yield return this.scope.PlaceAt(this.enemyId, new Zalrotro.Simulation.Grid.Cell(this.anchorCell.X + 5, this.anchorCell.Y));
                        yield return this.scope.PlaceAt(this.scope.enemyAsceticId, this.farCell);
                        break;
                    default:
                        yield return this.scope.PlaceAt(this.allyId, new Zalrotro.Simulation.Grid.Cell(this.anchorCell.X - 1, this.anchorCell.Y + 1));
                        yield return this.scope.PlaceAt(this.scope.enemyAsceticId, new Zalrotro.Simulation.Grid.Cell(this.anchorCell.X + 1, this.anchorCell.Y));
                        yield return this.scope.PlaceAt(this.enemyId, this.farCell);
                        break;
                }

                // Saved so the camera can be pointed back at its earlier target once the run ends.
                this.previousCameraTarget = visualSmokeController.cameraRig.target;
                this.focusObject = new UnityEngine.GameObject("VisualSmoke_Focus_LaneBCombo" + this.scope.combo);
                // The camera focuses one cell east of the anchor, or three cells east for combo d.
                // For anchor (10,8), combo d focuses on cell (13,8) at height 0.
                this.focusObject.transform.position = GridWorldMapping.CellCenterToWorld(new Zalrotro.Simulation.Grid.Cell(this.anchorCell.X + ((this.scope.combo == "d") ? 3 : 1), this.anchorCell.Y), 0f);
                visualSmokeController.cameraRig.target = this.focusObject.transform;
                visualSmokeController.cameraRig.ResetToDefault();
                // Gives the reset camera 0.6 seconds of real time to settle before anything is
                // recorded.
                yield return new UnityEngine.WaitForSecondsRealtime(0.6f);

                // Fresh dictionaries and a NaN teleAt are set before the handler is attached, so
                // events from this run never land in data left from an earlier one.
                this.scope.completedAt = new System.Collections.Generic.Dictionary<string, float>();
                this.scope.convergedAt = new System.Collections.Generic.Dictionary<int, float>();
                this.scope.spentAt = new System.Collections.Generic.Dictionary<int, float>();
                this.scope.statusAt = new System.Collections.Generic.Dictionary<string, float>();
                this.scope.teleAt = float.NaN;
                this.scope.windwallEffectId = 0;
                // Removed near the end with a new delegate over the same target and method.
                // Delegate equality makes that removal detach this handler.
                visualSmokeController.simulationRunner.EventsDrained += new System.Action<System.Collections.Generic.IReadOnlyList<Zalrotro.Simulation.Events.ISimEvent>>(this.scope.OnEvents);
                // The box lists are created before the first capture and written out once every
                // combo step is done.
                this.scope.measuredBoxes = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int[]>>();
                this.scope.otherBoxes = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int[]>>();
                // Baseline capture before any skill is cast, 0.3 seconds after the current time.
                yield return this.scope.CaptureAt("clear-p", UnityEngine.Time.time, 0.3f);

                switch (this.scope.combo)
                {
                    case "a":
                        // Convergence, awakening, 1.5 seconds of real time, then convergence
                        // again, so the awakened state is captured before the ally shields the
                        // player.
                        yield return this.scope.CastSelfAndWait(this.scope.playerId, "spiritConvergence", this.scope.convergedAt);
                        yield return this.scope.CastSelfAndWait(this.scope.playerId, "awakening", this.scope.spentAt);
                        yield return new UnityEngine.WaitForSecondsRealtime(1.5f);
                        yield return this.scope.CastSelfAndWait(this.scope.playerId, "spiritConvergence", this.scope.convergedAt);
                        yield return this.scope.CaptureAt("clear-awakened", UnityEngine.Time.time, 0.2f);
                        yield return this.scope.CastAtEntity(this.allyId, "sanctifiedShield", this.scope.playerId);
                        // Three shield captures. The existing comment below describes their timing
                        // and labels.
                        this.sampleOffsets = new float[] { 0.3f, 1f, 3f };
                        for (this.sampleIndex = 0; this.sampleIndex < this.sampleOffsets.Length; this.sampleIndex++)
                        {
                            float offset = this.sampleOffsets[this.sampleIndex];
                            // Each shield sample uses the shield's start time from
                            // CompletedAtOrNow plus an offset of 0.3, 1 or 3 s. The labels come
                            // out as "shield-0.3", "shield-1.0" and "shield-3.0" in any culture,
                            // because of the invariant format.
                            yield return this.scope.CaptureAt("shield-" + offset.ToString("0.0#", CultureInfo.InvariantCulture), this.scope.CompletedAtOrNow(VisualSmokeController.SkillKey(this.allyId, "sanctifiedShield")), offset);
                        }
                        break;
                    case "b":
                        yield return this.scope.CastSelfAndWait(this.scope.playerId, "spiritConvergence", this.scope.convergedAt);
                        yield return this.scope.CastSelfAndWait(this.scope.playerId, "awakening", this.scope.spentAt);
                        yield return new UnityEngine.WaitForSecondsRealtime(1.5f);
                        yield return this.scope.CastSelfAndWait(this.scope.playerId, "spiritConvergence", this.scope.convergedAt);
                        // The floor capture is timed 1.2 seconds after canticle completes, or
                        // after now if no completion time was recorded.
                        yield return this.scope.Sing(this.allyId, "canticle");
                        yield return this.scope.CaptureAt("floor", this.scope.CompletedAtOrNow(VisualSmokeController.SkillKey(this.allyId, "canticle")), 1.2f);
                        // Submitted without waiting. The loop below polls the player's snapshot to
                        // see when the cast is under way.
                        visualSmokeController.simulationRunner.SubmitCommand(new Zalrotro.Simulation.Commands.CastSkillCommand(this.scope.playerId, "nirvanasJudgment", this.enemyId));
                        this.sampleOffsets = new float[] { 0.5f, 0.9f };
                        for (this.sampleIndex = 0; this.sampleIndex < this.sampleOffsets.Length; this.sampleIndex++)
                        {
                            this.castProgressMark = this.sampleOffsets[this.sampleIndex];
                            this.waitedSeconds = 0f;
                            // Waits until the player is casting nirvanasJudgment with progress at
                            // or above the mark, for up to 8 seconds of Time.deltaTime. A timeout
                            // still leads to the capture.
                            while (this.waitedSeconds < 8f)
                            {
                                Zalrotro.Simulation.EntitySnapshot snapshot;
                                if (visualSmokeController.simulationRunner.TryGetEntitySnapshot(this.scope.playerId, out snapshot) && snapshot.IsCasting && snapshot.CastingSkillId == "nirvanasJudgment" && snapshot.CastProgress >= this.castProgressMark)
                                {
                                    break;
                                }
                                yield return null;
                                this.waitedSeconds += UnityEngine.Time.deltaTime;
                            }
                            // Labels come out as "wind-0.5" and "wind-0.9", taken at the moment
                            // the progress check passed or the wait ran out.
                            yield return this.scope.CaptureAt("wind-" + this.castProgressMark.ToString("0.0#", CultureInfo.InvariantCulture), UnityEngine.Time.time, 0f);
                        }
                        break;
                    case "c":
                        // Windwall is cast on the anchor cell, which is the player's own cell.
                        yield return this.scope.CastAtCell(this.allyId, "windwall", this.anchorCell);
                        // The wait lasts as long as SkillDelaySeconds reports for windwall, so the
                        // divine haste cast only starts after that much real time. A zero or
                        // negative value means no real wait.
                        yield return new UnityEngine.WaitForSecondsRealtime(this.scope.SkillDelaySeconds("windwall"));
                        yield return this.scope.CastAtEntity(this.allyId, "divineHaste", this.scope.playerId);
                        // The haste capture uses divineHaste completion plus 0.3 seconds. "ww-up"
                        // then records the standing wall at the current time.
                        yield return this.scope.CaptureAt("haste-0.3", this.scope.CompletedAtOrNow(VisualSmokeController.SkillKey(this.allyId, "divineHaste")), 0.3f);
                        yield return this.scope.CaptureAt("ww-up", UnityEngine.Time.time, 0f);
                        this.blockedAt = UnityEngine.Time.time;
                        // A synthetic blocked hit from the enemy on the player is raised straight
                        // into the event stream. It carries scope.windwallEffectId as it stands at
                        // this point, after being reset to 0 before the subscription.
                        visualSmokeController.simulationRunner.RaiseEventsForSmokeCapture(new Zalrotro.Simulation.Events.ISimEvent[]
                        {
                            new Zalrotro.Simulation.Events.GroundEffectBlockedHitEvent(this.enemyId, this.scope.playerId, this.scope.windwallEffectId, "windwall", Zalrotro.Simulation.Team.A, this.anchorCell, 1, 0)
                        });
                        // Captures at blockedAt plus 0.1, 0.3 and 0.6 seconds, labelled block-0.1,
                        // block-0.3 and block-0.6.
                        this.sampleOffsets = new float[] { 0.1f, 0.3f, 0.6f };
                        for (this.sampleIndex = 0; this.sampleIndex < this.sampleOffsets.Length; this.sampleIndex++)
                        {
                            float offset = this.sampleOffsets[this.sampleIndex];
                            yield return this.scope.CaptureAt("block-" + offset.ToString("0.0#", CultureInfo.InvariantCulture), this.blockedAt, offset);
                        }
                        break;
                    default:
                        // The enemy ascetic converges, then the orbs are captured, then the ally's
                        // requiem is sung and captured 0.6 seconds after it completes.
                        yield return this.scope.CastSelfAndWait(this.scope.enemyAsceticId, "spiritConvergence", this.scope.convergedAt);
                        yield return this.scope.CaptureAt("clear-p-orbs", UnityEngine.Time.time, 0.2f);
                        yield return this.scope.Sing(this.allyId, "requiem");
                        yield return this.scope.CaptureAt("inside-0.6", this.scope.CompletedAtOrNow(VisualSmokeController.SkillKey(this.allyId, "requiem")), 0.6f);
                        // Cleared again so that only a teleport from the Flash below can set
                        // teleAt.
                        this.scope.teleAt = float.NaN;
                        // The Flash starts from the ascetic's cell, one east of the anchor, and
                        // aims 3 cells east by default.
                        int flashOriginX = this.anchorCell.X + 1;
                        int flashDistance = 3;
                        Zalrotro.Simulation.DesignData.ArenaLayout arena = visualSmokeController.simulationRunner.Arena;
                        // Scans up to 7 cells east and stops at the first unwalkable one. From
                        // step 3 on, the distance follows the last walkable step. Example: steps 1
                        // to 5 walkable and step 6 blocked gives 5. A block at step 2 keeps 3. A
                        // null arena gives 7.
                        for (int step = 1; step <= 7; step++)
                        {
                            if (arena != null && !arena.IsWalkable(new Zalrotro.Simulation.Grid.Cell(flashOriginX + step, this.anchorCell.Y)))
                            {
                                break;
                            }
                            if (step >= 3)
                            {
                                flashDistance = step;
                            }
                        }
                        UnityEngine.Debug.Log(string.Format("VisualSmokeController: {0} combo d: the enemy Flashes {1} Cells east.", "-visualSmokeLaneBVfxCombo", flashDistance));
                        // The Flash target stays on the anchor row, flashDistance cells east of
                        // the origin.
                        visualSmokeController.simulationRunner.SubmitCommand(new Zalrotro.Simulation.Commands.CastSkillAtCellCommand(this.scope.enemyAsceticId, "flash", new Zalrotro.Simulation.Grid.Cell(flashOriginX + flashDistance, this.anchorCell.Y)));
                        this.waitedSeconds = 0f;
                        // Polls for up to 5 scaled seconds for the event handler to set teleAt.
                        while (float.IsNaN(this.scope.teleAt) && this.waitedSeconds < 5f)
                        {
                            yield return null;
                            this.waitedSeconds += UnityEngine.Time.deltaTime;
                        }
                        if (float.IsNaN(this.scope.teleAt))
                        {
                            UnityEngine.Debug.LogWarning("VisualSmokeController: -visualSmokeLaneBVfxCombo combo d: the enemy Flash never teleported.");
                        }
                        this.sampleOffsets = new float[] { 0.05f, 0.3f, 1f };
                        for (this.sampleIndex = 0; this.sampleIndex < this.sampleOffsets.Length; this.sampleIndex++)
                        {
                            float offset = this.sampleOffsets[this.sampleIndex];
                            // Without a recorded teleport, the samples are timed from the current
                            // time instead of teleAt.
                            yield return this.scope.CaptureAt("flash-" + offset.ToString("0.0#", CultureInfo.InvariantCulture), float.IsNaN(this.scope.teleAt) ? UnityEngine.Time.time : this.scope.teleAt, offset);
                        }
                        break;
                }

                // Unsubscribed before the files are written, so no later event can change the
                // recorded data.
                visualSmokeController.simulationRunner.EventsDrained -= new System.Action<System.Collections.Generic.IReadOnlyList<Zalrotro.Simulation.Events.ISimEvent>>(this.scope.OnEvents);
                // The measured entity's boxes go to unit-bbox.json and the paired entity's boxes
                // to unit-bbox-other.json, both in the output directory.
                VisualSmokeController.CantorWriteBoxFile(this.scope.outputDirectory, "unit-bbox.json", this.scope.measuredBoxes);
                VisualSmokeController.CantorWriteBoxFile(this.scope.outputDirectory, "unit-bbox-other.json", this.scope.otherBoxes);
                // A final 0.5 second real-time pause before the camera is handed back and the
                // temporary focus object is removed.
                yield return new UnityEngine.WaitForSecondsRealtime(0.5f);
                visualSmokeController.cameraRig.target = this.previousCameraTarget;
                UnityEngine.GameObject.Destroy(this.focusObject);
            }
            /// <summary>
            /// Returns the last value mirrored from the Steps sequence. It is null before the first
            /// MoveNext.
            /// </summary>
            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    return this.current;
                }
            }
            /// <summary>
            /// The run cannot be restarted; a new instance is needed to run it again.
            /// </summary>
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Collections.IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }
            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    return this.current;
                }
            }
        }
        /// <summary>
        /// Enumerator driven as a coroutine that plays the caster side of a late ground-effects
        /// scene on a possibly networked session. It casts Barrier and Null Ground with the local
        /// entity, records a reference view and keeps Barrier alive afterwards.
        /// </summary>
        private sealed class CaptureLateGroundEffectsCasterOnlineCoverageIterator : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            private int state;
            private object current;
            public VisualSmokeController owner;
            /// <summary>
            /// Holds the sawBarrierSpawn and sawNullGroundSpawn flags, which the TrackOwnSpawns
            /// handler sets while this sequence polls them.
            /// </summary>
            private VisualSmokeController.OwnGroundEffectsContext scope;
            public string outputDirectory;
            /// <summary>
            /// Scaled seconds spent waiting for the network connection, capped at 10.
            /// </summary>
            private float connectWait;
            /// <summary>
            /// Unscaled seconds spent waiting for each spawn flag, capped at 6 for Barrier and 8
            /// for Null Ground.
            /// </summary>
            private float barrierWait;
            private float nullGroundWait;
            /// <summary>
            /// Number of Barrier recasts done in the idle phase. The loop stops at 2.
            /// </summary>
            private int recastCount;
            private System.Collections.Generic.IEnumerator<object> steps;
            /// <summary>
            /// Only stores the start state; a value of 0 is what lets the first MoveNext start
            /// Steps.
            /// </summary>
            [System.Diagnostics.DebuggerHiddenAttribute]
            public CaptureLateGroundEffectsCasterOnlineCoverageIterator(int initialState)
            {
                this.state = initialState;
            }
            /// <summary>
            /// Releases nothing. Stopping the coroutine early leaves the panels hidden if it stops
            /// before they are restored.
            /// </summary>
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.IDisposable.Dispose()
            {
            }
            /// <summary>
            /// Same lazy start as the combo iterator: state 0 builds Steps once and later calls
            /// only advance it.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                if (this.state == 0)
                {
                    this.state = -1;
                    this.steps = this.Steps();
                }
                if (this.steps == null || !this.steps.MoveNext())
                {
                    return false;
                }
                this.current = this.steps.Current;
                return true;
            }
            /// <summary>
            /// The caster sequence. It hides the UI, waits for the network, walks and casts each
            /// effect in turn and captures a reference view. Then it shows the UI again and recasts
            /// Barrier twice.
            /// </summary>
            private System.Collections.Generic.IEnumerator<object> Steps()
            {
                VisualSmokeController visualSmokeController = this.owner;
                this.scope = new VisualSmokeController.OwnGroundEffectsContext();
                this.scope.owner = this.owner;
                // Only the runner itself is checked here; an offline runner is allowed to
                // continue.
                if (visualSmokeController.simulationRunner == null)
                {
                    UnityEngine.Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistLateGroundEffectsCaster requested but simulationRunner wasn't wired — skipping.");
                    yield break;
                }
                // Each panel is hidden only if its object exists, so the capture shows the scene
                // alone.
                if (visualSmokeController.tuningPanel != null)
                {
                    if (visualSmokeController.tuningPanel.PanelRoot != null)
                    {
                        visualSmokeController.tuningPanel.PanelRoot.SetActive(false);
                    }
                    if (visualSmokeController.tuningPanel.gridOverlay != null)
                    {
                        visualSmokeController.tuningPanel.gridOverlay.SetActive(false);
                    }
                }
                if (visualSmokeController.prepPanel != null && visualSmokeController.prepPanel.PanelRoot != null)
                {
                    visualSmokeController.prepPanel.PanelRoot.SetActive(false);
                }
                this.connectWait = 0f;
                // Only networked runners wait, for up to 10 seconds of Time.deltaTime. After a
                // timeout the run continues with only a warning.
                while (visualSmokeController.simulationRunner.IsNetworked && (visualSmokeController.simulationRunner.Network == null || !visualSmokeController.simulationRunner.Network.IsConnected) && this.connectWait < 10f)
                {
                    yield return null;
                    this.connectWait += UnityEngine.Time.deltaTime;
                }
                if (visualSmokeController.simulationRunner.IsNetworked && (visualSmokeController.simulationRunner.Network == null || !visualSmokeController.simulationRunner.Network.IsConnected))
                {
                    UnityEngine.Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistLateGroundEffectsCaster requested but the connection never came up within the timeout — proceeding anyway.");
                }
                // The flags are cleared before TrackOwnSpawns is attached, so only spawns after
                // this point count.
                this.scope.sawBarrierSpawn = false;
                this.scope.sawNullGroundSpawn = false;
                visualSmokeController.simulationRunner.EventsDrained += new System.Action<System.Collections.Generic.IReadOnlyList<Zalrotro.Simulation.Events.ISimEvent>>(this.scope.TrackOwnSpawns);
                UnityEngine.Debug.Log(string.Format("VisualSmokeController: ticket 13 caster walking to {0} to cast Barrier.", VisualSmokeController.LateGroundEffectsBarrierCell));
                // The move is not checked for arrival. A fixed 14 seconds of real time is allowed
                // before the cast.
                visualSmokeController.simulationRunner.SubmitCommand(new Zalrotro.Simulation.Commands.MoveCommand(visualSmokeController.simulationRunner.LocalEntityId, VisualSmokeController.LateGroundEffectsBarrierCell));
                yield return new UnityEngine.WaitForSecondsRealtime(14f);

                // Waits for the Barrier spawn using unscaled time, so a paused time scale still
                // lets the 6 second limit run out.
                visualSmokeController.simulationRunner.SubmitCommand(new Zalrotro.Simulation.Commands.CastSkillAtCellCommand(visualSmokeController.simulationRunner.LocalEntityId, "barrier", VisualSmokeController.LateGroundEffectsBarrierCell));
                this.barrierWait = 0f;
                while (!this.scope.sawBarrierSpawn && this.barrierWait < 6f)
                {
                    yield return null;
                    this.barrierWait += UnityEngine.Time.unscaledDeltaTime;
                }
                if (!this.scope.sawBarrierSpawn)
                {
                    UnityEngine.Debug.LogWarning("VisualSmokeController: ticket 13 caster's own Barrier never spawned within the timeout — continuing anyway.");
                }
                else
                {
                    UnityEngine.Debug.Log(string.Format("VisualSmokeController: ticket 13 caster's own Barrier spawned at {0}.", VisualSmokeController.LateGroundEffectsBarrierCell));
                }
                UnityEngine.Debug.Log(string.Format("VisualSmokeController: ticket 13 caster walking to {0} to cast Null Ground.", VisualSmokeController.LateGroundEffectsNullGroundCell));
                // Same pattern for Null Ground: a fixed 8 second walk, then a wait of up to 8
                // unscaled seconds for its spawn flag.
                visualSmokeController.simulationRunner.SubmitCommand(new Zalrotro.Simulation.Commands.MoveCommand(visualSmokeController.simulationRunner.LocalEntityId, VisualSmokeController.LateGroundEffectsNullGroundCell));
                yield return new UnityEngine.WaitForSecondsRealtime(8f);

                visualSmokeController.simulationRunner.SubmitCommand(new Zalrotro.Simulation.Commands.CastSkillAtCellCommand(visualSmokeController.simulationRunner.LocalEntityId, "nullGround", VisualSmokeController.LateGroundEffectsNullGroundCell));
                this.nullGroundWait = 0f;
                while (!this.scope.sawNullGroundSpawn && this.nullGroundWait < 8f)
                {
                    yield return null;
                    this.nullGroundWait += UnityEngine.Time.unscaledDeltaTime;
                }
                if (!this.scope.sawNullGroundSpawn)
                {
                    UnityEngine.Debug.LogWarning("VisualSmokeController: ticket 13 caster's own Null Ground never spawned within the timeout — continuing anyway.");
                }
                else
                {
                    UnityEngine.Debug.Log(string.Format("VisualSmokeController: ticket 13 caster's own Null Ground spawned at {0} — this must erode Barrier's own Cell {1} server-side now.", VisualSmokeController.LateGroundEffectsNullGroundCell, VisualSmokeController.LateGroundEffectsBarrierCell));
                }
                // Detached before the capture, so the later Barrier recasts are not tracked.
                visualSmokeController.simulationRunner.EventsDrained -= new System.Action<System.Collections.Generic.IReadOnlyList<Zalrotro.Simulation.Events.ISimEvent>>(this.scope.TrackOwnSpawns);
                visualSmokeController.cameraRig.ResetToDefault();
                // The camera is reset and then given a zoom of -1000 before the reference view is
                // captured.
                visualSmokeController.cameraRig.ApplyZoom(-1000f);
                // The capture is yielded, so the panels come back only after the PNG has been
                // taken.
                yield return VisualSmokeController.CaptureAfterSettling(Path.Combine(this.outputDirectory, "ticket13_caster_reference_view.png"));

                // Panels are set active again whatever their state was before they were hidden.
                if (visualSmokeController.tuningPanel != null)
                {
                    if (visualSmokeController.tuningPanel.PanelRoot != null)
                    {
                        visualSmokeController.tuningPanel.PanelRoot.SetActive(true);
                    }
                    if (visualSmokeController.tuningPanel.gridOverlay != null)
                    {
                        visualSmokeController.tuningPanel.gridOverlay.SetActive(true);
                    }
                }
                if (visualSmokeController.prepPanel != null && visualSmokeController.prepPanel.PanelRoot != null)
                {
                    visualSmokeController.prepPanel.PanelRoot.SetActive(true);
                }
                UnityEngine.Debug.Log("VisualSmokeController: ticket 13 caster now idling (recasting Barrier periodically) so the late-viewer capture has a real window to connect and observe.");
                this.recastCount = 0;
                // Two recasts, each after 35 seconds of real time. The iterator ends about 70
                // seconds after the reference view is captured.
                while (this.recastCount < 2)
                {
                    yield return new UnityEngine.WaitForSecondsRealtime(35f);
                    visualSmokeController.simulationRunner.SubmitCommand(new Zalrotro.Simulation.Commands.CastSkillAtCellCommand(visualSmokeController.simulationRunner.LocalEntityId, "barrier", VisualSmokeController.LateGroundEffectsBarrierCell));
                    UnityEngine.Debug.Log(string.Format("VisualSmokeController: ticket 13 caster recast Barrier at {0} (recast #{1}) to keep it alive for the late viewer.", VisualSmokeController.LateGroundEffectsBarrierCell, this.recastCount + 1));
                    this.recastCount++;
                }
            }
            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    return this.current;
                }
            }
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Collections.IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }
            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    return this.current;
                }
            }
        }
        private sealed partial class akg : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// Start state passed in through the constructor.
            /// </summary>
            private int state;
            private object current;
            /// <summary>
            /// Public, like owner in the other iterators, so the caller sets it after construction.
            /// </summary>
            public VisualSmokeController owner;
            public string outputDirectory;
            private Zalrotro.Simulation.EntityId hro;
            private Zalrotro.Simulation.EntitySnapshot hrp;
            private float hrq;
            private float hrr;
            private bool hrs;
            private float hrt;
            [System.Diagnostics.DebuggerHiddenAttribute]
            public akg(int initialState)
            {
                this.state = initialState;
            }
            /// <summary>
            /// Releases nothing.
            /// </summary>
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.IDisposable.Dispose()
            {
            }
        }
    }
}
