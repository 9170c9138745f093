/*
 * Runs Unity coroutines that stage skill scenes in the running simulation and save screenshots and
 * unit bounding-box JSON to an output directory. CaptureAsceticVfxIterator reads the --shot
 * argument and either hands off to a dedicated capture routine or runs the spirits sequence
 * itself. In that sequence it walks the player, moves entities 2 to 5 around the player, and aims
 * the camera at a temporary focus object. It then casts gatherSpirit three times and
 * spiritConvergence for the player and for entity 2, capturing at set delays after timestamps that
 * the context's event handler records. CaptureBlizzardFullIterator repeats one iceField cast for
 * two held-item loadouts, timing its cast, spawn and expiry shots from an IceFieldState fed by
 * EventsDrained, then restores the held item, art set and camera. Each iterator keeps its progress
 * in an integer state and its yielded value in current, and Unity advances it one step per
 * MoveNext.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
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
        private sealed partial class CaptureAsceticVfxIterator : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// Each call resumes at the case stored in state, sets state to -1 while it runs, and
            /// either stores the next value to yield in current with the resume state and returns
            /// true, or returns false to end the coroutine; -1 and any unknown value fall to
            /// default and end it.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                int state = this.state;
                VisualSmokeController owner = this.owner;
                string shot;
                Zalrotro.Simulation.Grid.Cell cell;
                System.Text.StringBuilder json;

                switch (state)
                {
                    default:
                    return false;
                    case 0:
                    this.state = -1;
                    this.context = new VisualSmokeController.AsceticSpiritsVfxState();
                    this.context.owner = this.owner;
                    this.context.outputDirectory = this.outputDirectory;
                    // A missing argument gives null, so the spirits sequence is the default; every
                    // other branch below hands the whole capture to another routine.
                    shot = VisualSmokeController.GetArgValue("--shot") ?? "spirits";
                    // The ordinal prefix test passes the full name, for example "combo-x", so the
                    // combo routine can pick its own variant.
                    if (shot.StartsWith("combo-", StringComparison.Ordinal))
                    {
                        // The routine's result is yielded once, and resume state 1 then ends this
                        // iterator, so nothing from the spirits setup below runs for these shots.
                        this.current = owner.CaptureAsceticComboVfx(this.context.outputDirectory, shot);
                        this.state = 1;
                        return true;
                    }
                    if (shot == "gather" || shot == "converge")
                    {
                        this.current = owner.CaptureAsceticCastVfx(this.context.outputDirectory, shot);
                        this.state = 2;
                        return true;
                    }
                    if (shot == "shatter")
                    {
                        this.current = owner.CaptureAsceticShatterVfx(this.context.outputDirectory);
                        this.state = 3;
                        return true;
                    }
                    if (shot == "flash")
                    {
                        this.current = owner.CaptureAsceticFlashVfx(this.context.outputDirectory);
                        this.state = 4;
                        return true;
                    }
                    if (shot == "awakening")
                    {
                        this.current = owner.CaptureAsceticAwakeningVfx(this.context.outputDirectory);
                        this.state = 5;
                        return true;
                    }
                    if (shot == "awakening-end")
                    {
                        this.current = owner.CaptureAsceticAwakeningEndVfx(this.context.outputDirectory);
                        this.state = 6;
                        return true;
                    }
                    // All three Nirvana variants share one routine, which receives the exact name
                    // to choose between them.
                    if (shot == "nj" || shot == "njinterrupt" || shot == "njblock")
                    {
                        this.current = owner.CaptureAsceticNirvanaVfx(this.context.outputDirectory, shot);
                        this.state = 7;
                        return true;
                    }
                    // Any name not matched above and not "spirits" is logged and ends the
                    // coroutine without touching the scene.
                    if (shot != "spirits")
                    {
                        UnityEngine.Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticVfx unknown --shot=" + shot + ".");
                        return false;
                    }
                    // The spirits sequence drives the offline simulation directly, so without a
                    // runner and Sim it stops here, after the hand-off branches, which need
                    // neither.
                    if (owner.simulationRunner == null || owner.simulationRunner.Sim == null)
                    {
                        UnityEngine.Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticVfx requested but there is no offline simulation - skipping.");
                        return false;
                    }
                    // The tuning panel is optional here; without it the art set stays as it was.
                    if (owner.tuningPanel != null)
                    {
                        owner.tuningPanel.SetArtSet(Zalrotro.Presentation.Runtime.Vfx.VfxArtSet.Redrawn);
                    }
                    this.context.playerId = Zalrotro.Simulation.World.PlayerEntityId;
                    // Entity 2 plays the enemy ascetic that casts convergence near the end;
                    // entities 3 to 5 are only placed and never cast.
                    this.context.enemyAscetic = new Zalrotro.Simulation.EntityId(2);
                    // Enumerable.First throws InvalidOperationException if no entity passes
                    // IsPlayer, which would end the coroutine with that exception.
                    cell = Enumerable.First<Zalrotro.Simulation.EntitySnapshot>(owner.simulationRunner.Sim.State.Entities, new Func<Zalrotro.Simulation.EntitySnapshot, bool>(this.context.IsPlayer)).CurrentCell;
                    // Walks three cells along +Y, for example from (10,1) to (10,4); state 8
                    // resumes once the yielded walk is done.
                    this.current = owner.WalkPlayerTo(new Zalrotro.Simulation.Grid.Cell(cell.X, cell.Y + 3), "-visualSmokeAsceticVfx");
                    this.state = 8;
                    return true;
                    case 1:
                    this.state = -1;
                    return false;
                    case 2:
                    this.state = -1;
                    return false;
                    case 3:
                    this.state = -1;
                    return false;
                    case 4:
                    this.state = -1;
                    return false;
                    case 5:
                    this.state = -1;
                    return false;
                    case 6:
                    this.state = -1;
                    return false;
                    case 7:
                    this.state = -1;
                    return false;
                    case 8:
                    this.state = -1;
                    // The cell is read again after the walk instead of reusing the target, so the
                    // anchor is where the player actually stands.
                    cell = Enumerable.First<Zalrotro.Simulation.EntitySnapshot>(owner.simulationRunner.Sim.State.Entities, new Func<Zalrotro.Simulation.EntitySnapshot, bool>(this.context.MatchesPlayer)).CurrentCell;
                    // The anchor is kept in a field because states 9 to 12 use it across separate
                    // MoveNext calls.
                    this.anchorCell = cell;
                    // Each MoveAndSettle is yielded in turn, one per state; with anchor (10,4),
                    // entity 2 goes to (12,4), then 3 to (13,5), 4 to (15,7) and 5 to (7,4).
                    this.current = this.context.MoveAndSettle(this.context.enemyAscetic, new Zalrotro.Simulation.Grid.Cell(cell.X + 2, cell.Y));
                    this.state = 9;
                    return true;
                    case 9:
                    this.state = -1;
                    this.current = this.context.MoveAndSettle(new Zalrotro.Simulation.EntityId(3), new Zalrotro.Simulation.Grid.Cell(this.anchorCell.X + 3, this.anchorCell.Y + 1));
                    this.state = 10;
                    return true;
                    case 10:
                    this.state = -1;
                    this.current = this.context.MoveAndSettle(new Zalrotro.Simulation.EntityId(4), new Zalrotro.Simulation.Grid.Cell(this.anchorCell.X + 5, this.anchorCell.Y + 3));
                    this.state = 11;
                    return true;
                    case 11:
                    this.state = -1;
                    this.current = this.context.MoveAndSettle(new Zalrotro.Simulation.EntityId(5), new Zalrotro.Simulation.Grid.Cell(this.anchorCell.X - 3, this.anchorCell.Y));
                    this.state = 12;
                    return true;
                    case 12:
                    this.state = -1;
                    {
                        // The current camera target is saved so the final step can hand the camera
                        // back.
                        UnityEngine.Transform previousTarget = owner.cameraRig.target;
                        this.previousCameraTarget = previousTarget;
                        Zalrotro.Simulation.Grid.Cell anchor = this.anchorCell;
                        UnityEngine.GameObject focus = new UnityEngine.GameObject("VisualSmoke_Focus_AsceticSpirits");
                        // The focus sits on the cell one step +X of the anchor, between the player
                        // and entity 2 two cells away; with anchor (10,4) it is the centre of
                        // (11,4) at height 0.
                        focus.transform.position = GridWorldMapping.CellCenterToWorld(new Zalrotro.Simulation.Grid.Cell(anchor.X + 1, anchor.Y), 0f);
                        this.focusObject = focus;
                        owner.cameraRig.target = this.focusObject.transform;
                        owner.cameraRig.ResetToDefault();
                        // WaitForSecondsRealtime counts unscaled time, so this 0.6 s settle pause
                        // holds even if Time.timeScale changes.
                        this.current = new UnityEngine.WaitForSecondsRealtime(0.6f);
                        this.state = 13;
                    }
                    return true;
                    case 13:
                    this.state = -1;
                    {
                        // NaN marks "not seen yet" for each timestamp that WatchSpirits may set.
                        this.context.gatheredAt = float.NaN;
                        this.context.convergedAt = float.NaN;
                        this.context.enemyConvergedAt = float.NaN;
                        // The handler stays subscribed until state 40; removing it there with a
                        // new delegate works because delegates compare equal by target and method.
                        owner.simulationRunner.EventsDrained += new System.Action<System.Collections.Generic.IReadOnlyList<Zalrotro.Simulation.Events.ISimEvent>>(this.context.WatchSpirits);
                        // Both box lists start empty on each run; the final step writes their
                        // contents out.
                        this.context.boxes = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int[]>>();
                        this.context.enemyBoxes = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int[]>>();
                        // The first capture shows the scene before any skill is cast.
                        this.current = this.context.CaptureShot("clear-p");
                        this.state = 14;
                    }
                    return true;
                    case 14:
                    this.state = -1;
                    this.context.gatheredAt = float.NaN;
                    // gatheredAt is cleared just before submitting so that a time left from an
                    // earlier cast is not read back as this cast's.
                    owner.simulationRunner.SubmitCommand(new CastSelfSkillCommand(this.context.playerId, "gatherSpirit"));
                    // The reader is passed as a Func so each poll sees the current field value,
                    // with an 8 s limit labelled for logging.
                    this.current = VisualSmokeController.WaitForSpiritsShot(new Func<float>(this.context.GetGatheredAt), "gatherSpirit #1", 8f);
                    this.state = 15;
                    return true;
                    case 15:
                    this.state = -1;
                    // WaitSpiritsElapsed takes gatheredAt by value, so it must be built after the
                    // shot wait, when the field holds this cast's time; shots follow at 0.1, 1,
                    // 1.1 and 2.5 s after it.
                    this.current = VisualSmokeController.WaitSpiritsElapsed(this.context.gatheredAt, 0.1f);
                    this.state = 16;
                    return true;
                    case 16:
                    this.state = -1;
                    this.current = this.context.CaptureShot("gathered-0.1");
                    this.state = 17;
                    return true;
                    case 17:
                    this.state = -1;
                    this.current = VisualSmokeController.WaitSpiritsElapsed(this.context.gatheredAt, 1f);
                    this.state = 18;
                    return true;
                    case 18:
                    this.state = -1;
                    this.current = this.context.CaptureShot("spirits-1-a");
                    this.state = 19;
                    return true;
                    case 19:
                    this.state = -1;
                    this.current = VisualSmokeController.WaitSpiritsElapsed(this.context.gatheredAt, 1.1f);
                    this.state = 20;
                    return true;
                    case 20:
                    this.state = -1;
                    this.current = this.context.CaptureShot("spirits-1-a2");
                    this.state = 21;
                    return true;
                    case 21:
                    this.state = -1;
                    this.current = VisualSmokeController.WaitSpiritsElapsed(this.context.gatheredAt, 2.5f);
                    this.state = 22;
                    return true;
                    case 22:
                    this.state = -1;
                    this.current = this.context.CaptureShot("spirits-1-b");
                    this.state = 23;
                    return true;
                    case 23:
                    this.state = -1;
                    // Cast #1 is already done, so the counter starts at 2 and StepGatherLoop runs
                    // casts #2 and #3 before moving on.
                    this.gather = 2;
                    return this.StepGatherLoop();
                    case 24:
                    this.state = -1;
                    this.context.gatheredAt = float.NaN;
                    owner.simulationRunner.SubmitCommand(new CastSelfSkillCommand(this.context.playerId, "gatherSpirit"));
                    {
                        // The reader delegate is made on the first repeat and kept on the context,
                        // so cast #3 reuses the same instance.
                        Func<float> gatheredAtReader = this.context.cachedGatheredAtReader;
                        if (gatheredAtReader == null)
                        {
                            gatheredAtReader = this.context.cachedGatheredAtReader = new Func<float>(this.context.GetGatheredAtAgain);
                        }
                        // string.Format labels the wait with the cast number, for example
                        // "gatherSpirit #2".
                        this.current = VisualSmokeController.WaitForSpiritsShot(gatheredAtReader, string.Format("gatherSpirit #{0}", this.gather), 8f);
                        this.state = 25;
                        return true;
                    }
                    case 25:
                    this.state = -1;
                    // After cast #3 the counter becomes 4, which makes StepGatherLoop move on to
                    // the spirits-3 shots.
                    this.gather++;
                    return this.StepGatherLoop();
                    case 26:
                    this.state = -1;
                    // Here gatheredAt is the time of cast #3, and this shot comes 1 s after it,
                    // queued by StepGatherLoop.
                    this.current = this.context.CaptureShot("spirits-3-a");
                    this.state = 27;
                    return true;
                    case 27:
                    this.state = -1;
                    this.current = VisualSmokeController.WaitSpiritsElapsed(this.context.gatheredAt, 2.5f);
                    this.state = 28;
                    return true;
                    case 28:
                    this.state = -1;
                    this.current = this.context.CaptureShot("spirits-3-b");
                    this.state = 29;
                    return true;
                    case 29:
                    this.state = -1;
                    // The pause lasts whatever SkillDelaySeconds gives for gatherSpirit, before
                    // convergence is cast.
                    this.current = new UnityEngine.WaitForSecondsRealtime(this.context.SkillDelaySeconds("gatherSpirit"));
                    this.state = 30;
                    return true;
                    case 30:
                    this.state = -1;
                    // The convergence steps mirror the gather steps: clear the time, cast, wait up
                    // to 10 s for it, then capture at 0.1, 1 and 2.5 s after.
                    this.context.convergedAt = float.NaN;
                    owner.simulationRunner.SubmitCommand(new CastSelfSkillCommand(this.context.playerId, "spiritConvergence"));
                    this.current = VisualSmokeController.WaitForSpiritsShot(new Func<float>(this.context.GetConvergedAt), "spiritConvergence", 10f);
                    this.state = 31;
                    return true;
                    case 31:
                    this.state = -1;
                    this.current = VisualSmokeController.WaitSpiritsElapsed(this.context.convergedAt, 0.1f);
                    this.state = 32;
                    return true;
                    case 32:
                    this.state = -1;
                    this.current = this.context.CaptureShot("converged-0.1");
                    this.state = 33;
                    return true;
                    case 33:
                    this.state = -1;
                    this.current = VisualSmokeController.WaitSpiritsElapsed(this.context.convergedAt, 1f);
                    this.state = 34;
                    return true;
                    case 34:
                    this.state = -1;
                    this.current = this.context.CaptureShot("spirits-5-a");
                    this.state = 35;
                    return true;
                    case 35:
                    this.state = -1;
                    this.current = VisualSmokeController.WaitSpiritsElapsed(this.context.convergedAt, 2.5f);
                    this.state = 36;
                    return true;
                    case 36:
                    this.state = -1;
                    this.current = this.context.CaptureShot("spirits-5-b");
                    this.state = 37;
                    return true;
                    case 37:
                    this.state = -1;
                    // The enemy has its own timestamp, so its convergence cannot be confused with
                    // the player's, which was recorded earlier.
                    this.context.enemyConvergedAt = float.NaN;
                    owner.simulationRunner.SubmitCommand(new CastSelfSkillCommand(this.context.enemyAscetic, "spiritConvergence"));
                    this.current = VisualSmokeController.WaitForSpiritsShot(new Func<float>(this.context.GetEnemyConvergedAt), "enemy spiritConvergence", 10f);
                    this.state = 38;
                    return true;
                    case 38:
                    this.state = -1;
                    // The enemy gets a single shot 1 s after its convergence time.
                    this.current = VisualSmokeController.WaitSpiritsElapsed(this.context.enemyConvergedAt, 1f);
                    this.state = 39;
                    return true;
                    case 39:
                    this.state = -1;
                    this.current = this.context.CaptureShot("enemy-5");
                    this.state = 40;
                    return true;
                    case 40:
                    this.state = -1;
                    // Unsubscribing before writing means no more events reach the context while
                    // the files are written.
                    owner.simulationRunner.EventsDrained -= new System.Action<System.Collections.Generic.IReadOnlyList<Zalrotro.Simulation.Events.ISimEvent>>(this.context.WatchSpirits);
                    // The general boxes go through WriteUnitBoxes, while the enemy boxes are
                    // written inline below to unit-bbox-enemy.json.
                    VisualSmokeController.WriteUnitBoxes(this.context.outputDirectory, this.context.boxes, "unit-bbox.json");
                    // The first entry is preceded by "\n" and later ones by ",\n"; one entry
                    // ("enemy-5", [1,2,3,4]) gives {\n  "enemy-5": [1, 2, 3, 4]\n}\n, and an empty
                    // list gives {\n}\n.
                    json = new System.Text.StringBuilder("{");
                    for (int index = 0; index < this.context.enemyBoxes.Count; index++)
                    {
                        // Only the first four values of each box array are written, so every
                        // stored array needs at least four.
                        int[] box = this.context.enemyBoxes[index].Value;
                        json.Append((index == 0) ? "\n" : ",\n").Append(string.Format("  \"{0}\": [{1}, {2}, {3}, {4}]", new object[]
                        {
                            this.context.enemyBoxes[index].Key,
                            box[0],
                            box[1],
                            box[2],
                            box[3]
                        }));
                    }
                    json.Append("\n}\n");
                    System.IO.File.WriteAllText(System.IO.Path.Combine(this.context.outputDirectory, "unit-bbox-enemy.json"), json.ToString());
                    // Restores the camera target saved in state 12 and removes the temporary focus
                    // object; returning false ends the coroutine.
                    owner.cameraRig.target = this.previousCameraTarget;
                    UnityEngine.Object.Destroy(this.focusObject);
                    return false;
                }
            }

            /// <summary>
            /// Shared by states 23 and 25: while gather is 2 or 3 it waits the gatherSpirit delay
            /// and resumes at 24 to cast again; at 4 it waits until 1 s after the last gather and
            /// resumes at 26.
            /// </summary>
            private bool StepGatherLoop()
            {
                if (this.gather <= 3)
                {
                    this.current = new UnityEngine.WaitForSecondsRealtime(this.context.SkillDelaySeconds("gatherSpirit"));
                    this.state = 24;
                    return true;
                }
                this.current = VisualSmokeController.WaitSpiritsElapsed(this.context.gatheredAt, 1f);
                this.state = 26;
                return true;
            }

            /// <summary>
            /// Returns the last value stored by MoveNext, which Unity reads after each step that
            /// returned true.
            /// </summary>
            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// The iterator cannot be rewound; a fresh instance is needed to run it again.
            /// </summary>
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
                    return this.current;
                }
            }
        }

        private sealed partial class ahk : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            private int state;

            private object current;

            public VisualSmokeController owner;

            private VisualSmokeController.aar gpn;

            public string outputDirectory;

            private float gpo;

            /// <summary>
            /// Only the step state is set; owner and outputDirectory are public so they can be
            /// assigned after construction.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            public ahk(int initialState)
            {
                this.state = initialState;
            }

            /// <summary>
            /// Dispose does nothing, so abandoning an instance mid-run releases nothing and
            /// restores no state.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
            }

            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// Rewinding is not supported; a new instance is needed to start over.
            /// </summary>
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
                    return this.current;
                }
            }
        }

        private sealed partial class ahl : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            private int state;

            private object current;

            public VisualSmokeController owner;

            private VisualSmokeController.wf gps;

            public string outputDirectory;

            private Zalrotro.Simulation.Grid.Cell gpt;

            private UnityEngine.Transform gpu;

            private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int[]>> gpv;

            private Zalrotro.Simulation.Grid.Cell gpw;

            private float gpx;

            private Zalrotro.Simulation.EntityId gpy;

            private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int[]>> gpz;

            private float gqa;

            /// <summary>
            /// Only the step state is set; owner and outputDirectory are public so they can be
            /// assigned after construction.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            public ahl(int initialState)
            {
                this.state = initialState;
            }

            /// <summary>
            /// Dispose does nothing, so abandoning an instance mid-run releases nothing and
            /// restores no state.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
            }

            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// Rewinding is not supported; a new instance is needed to start over.
            /// </summary>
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
                    return this.current;
                }
            }
        }

        /// <summary>
        /// Runs the blizzard capture: for each loadout, switch the held item, cast iceField at the
        /// first dummy spawn cell, and capture timed shots relative to the cast, spawn and expiry
        /// times recorded in an IceFieldState.
        /// </summary>
        private sealed class CaptureBlizzardFullIterator : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// 0 means not started, -1 running or done, -3 running while the shot enumerator is
            /// open, and 1 to 16 are resume points after a yield.
            /// </summary>
            private int state;

            private object current;

            public VisualSmokeController owner;

            /// <summary>
            /// Holds the player id and provides the IsPlayer predicate used to find the player's
            /// snapshot.
            /// </summary>
            private VisualSmokeController.PlayerFilter playerScope;

            /// <summary>
            /// A new tracker is made per loadout; its CollectEvents handler is subscribed only
            /// between the cast and the residual shots.
            /// </summary>
            private VisualSmokeController.IceFieldState tracker;

            public string outputDirectory;

            private Zalrotro.Simulation.Grid.Cell spawnCell;

            private string originalHeldItemId;

            private Zalrotro.Presentation.Runtime.Vfx.VfxArtSet originalArtSet;

            private UnityEngine.Transform originalTarget;

            private UnityEngine.GameObject focus;

            /// <summary>
            /// Each entry pairs a held item id with the filename prefix for its shots, "7" or "9".
            /// </summary>
            private ValueTuple<string, string>[] loadouts;

            private int loadoutIndex;

            private string shotPrefix;

            private float switchWait;

            private float elapsed;

            /// <summary>
            /// Makes sure the "-cast" screenshot is taken at most once per loadout.
            /// </summary>
            private bool castShotTaken;

            /// <summary>
            /// The List enumerator is a struct kept in a field so it survives across yields;
            /// Dispose must release it if the coroutine stops mid-list.
            /// </summary>
            private List<ValueTuple<float, string>>.Enumerator shotEnumerator;

            private float shotOffset;

            private string shotName;

            private ValueTuple<float, string>[] residualShots;

            private int residualIndex;

            [System.Diagnostics.DebuggerHidden]
            public CaptureBlizzardFullIterator(int initialState)
            {
                this.state = initialState;
            }

            /// <summary>
            /// States -3 and 6 to 11 are the only ones in which the shot enumerator is open, so
            /// only those dispose it.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
                int currentState = this.state;
                if (currentState == -3 || (currentState >= 6 && currentState <= 11))
                {
                    this.DisposeShotEnumerator();
                }
            }

            bool System.Collections.IEnumerator.MoveNext()
            {
                // If Step throws, handled stays false and the finally block disposes the iterator,
                // which releases an open shot enumerator before the exception leaves MoveNext.
                bool handled = false;
                try
                {
                    bool result = this.Step();
                    handled = true;
                    return result;
                }
                finally
                {
                    if (!handled)
                    {
                        ((System.IDisposable)this).Dispose();
                    }
                }
            }

            private bool Step()
            {
                VisualSmokeController owner = this.owner;
                switch (this.state)
                {
                    // Cases 1 to 16 are resume points after a yield; each clears the state,
                    // updates timers where needed, and calls the helper that decides the next
                    // wait.
                    case 0:
                    return this.Begin(owner);
                    case 1:
                    this.state = -1;
                    this.switchWait = 0f;
                    return this.WaitForLoadout(owner);
                    // switchWait and elapsed add up scaled Time.deltaTime once per resumed frame.
                    case 2:
                    this.state = -1;
                    this.switchWait += UnityEngine.Time.deltaTime;
                    return this.WaitForLoadout(owner);
                    case 3:
                    this.state = -1;
                    this.elapsed += UnityEngine.Time.deltaTime;
                    return this.WaitForCastStart(owner);
                    // The spawn wait also watches for the cast shot; for example, with startedAt
                    // at 10.00 the condition first holds on a frame where Time.time passes 10.20.
                    case 4:
                    this.state = -1;
                    this.elapsed += UnityEngine.Time.deltaTime;
                    if (this.tracker.castStarted && !this.castShotTaken && UnityEngine.Time.time - this.tracker.startedAt > 0.2f)
                    {
                        this.castShotTaken = true;
                        this.current = new UnityEngine.WaitForEndOfFrame();
                        this.state = 5;
                        return true;
                    }
                    return this.WaitForSpawn(owner);
                    // The screenshot is taken after WaitForEndOfFrame, once the frame has
                    // rendered, and the spawn wait then continues.
                    case 5:
                    this.state = -1;
                    UnityEngine.ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(this.outputDirectory, this.shotPrefix + "-cast.png"));
                    return this.WaitForSpawn(owner);
                    // Resumed states inside the shot list set -3 instead of -1, so an exception
                    // here still makes MoveNext dispose the enumerator.
                    case 6:
                    this.state = -3;
                    return this.WaitForShot();
                    case 7:
                    this.state = -3;
                    UnityEngine.Debug.Log(string.Format("VisualSmokeController: -visualSmokeBlizzardFull capture {0} at spawn +{1:0.000}s.", this.shotName, UnityEngine.Time.time - this.tracker.spawnedAt));
                    UnityEngine.ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(this.outputDirectory, this.shotName + ".png"));
                    // Only the first loadout produces "7-peak", so only that loadout also gets a
                    // RoOriginal version of the same moment.
                    if (this.shotName != "7-peak")
                    {
                        this.shotName = null;
                        return this.AdvanceShot(owner);
                    }
                    // After the switch to RoOriginal, two plain frames pass before the
                    // end-of-frame wait and the "7-peak_ro" capture, then one more frame before
                    // switching back to Redrawn.
                    owner.tuningPanel.SetArtSet(Zalrotro.Presentation.Runtime.Vfx.VfxArtSet.RoOriginal);
                    this.current = null;
                    this.state = 8;
                    return true;
                    case 8:
                    this.state = -3;
                    this.current = null;
                    this.state = 9;
                    return true;
                    case 9:
                    this.state = -3;
                    this.current = new UnityEngine.WaitForEndOfFrame();
                    this.state = 10;
                    return true;
                    case 10:
                    this.state = -3;
                    UnityEngine.ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(this.outputDirectory, "7-peak_ro.png"));
                    this.current = null;
                    this.state = 11;
                    return true;
                    case 11:
                    this.state = -3;
                    owner.tuningPanel.SetArtSet(Zalrotro.Presentation.Runtime.Vfx.VfxArtSet.Redrawn);
                    this.shotName = null;
                    return this.AdvanceShot(owner);
                    // Polls up to 12 s of elapsed scaled time for the iceField expiry.
                    case 12:
                    this.state = -1;
                    this.elapsed += UnityEngine.Time.deltaTime;
                    return this.WaitForExpiry(owner);
                    case 13:
                    this.state = -1;
                    return this.WaitForResidual();
                    // Cases 13 and 14 repeat the shot pattern for the residual list, timed from
                    // expiredAt instead of spawnedAt.
                    case 14:
                    this.state = -1;
                    UnityEngine.Debug.Log(string.Format("VisualSmokeController: -visualSmokeBlizzardFull capture {0}-{1} at expiry +{2:0.000}s.", this.shotPrefix, this.shotName, UnityEngine.Time.time - this.tracker.expiredAt));
                    UnityEngine.ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(this.outputDirectory, this.shotPrefix + "-" + this.shotName + ".png"));
                    this.shotName = null;
                    this.residualIndex++;
                    return this.NextResidual(owner);
                    // Resumed after the 2 s pause from NextResidual; the next loadout gets a fresh
                    // tracker and prefix.
                    case 15:
                    this.state = -1;
                    this.tracker = null;
                    this.shotPrefix = null;
                    this.loadoutIndex++;
                    return this.NextLoadout(owner);
                    // Reached after the 0.3 s pause that follows restoring the item and art set;
                    // returns the camera and ends the coroutine.
                    case 16:
                    this.state = -1;
                    owner.cameraRig.target = this.originalTarget;
                    UnityEngine.Object.Destroy(this.focus);
                    return false;
                    default:
                    return false;
                }
            }

            /// <summary>
            /// Checks the arena and panel first, then saves everything the run changes (held item,
            /// art set, camera target) so NextLoadout can restore it when all loadouts are done.
            /// </summary>
            private bool Begin(VisualSmokeController owner)
            {
                this.state = -1;
                this.playerScope = new VisualSmokeController.PlayerFilter();
                // Without a spawn cell or a tuning panel the capture is skipped before anything in
                // the scene is changed.
                if (owner.simulationRunner.Arena == null || owner.simulationRunner.Arena.DummySpawnCells.Count == 0 || owner.tuningPanel == null)
                {
                    UnityEngine.Debug.LogWarning("VisualSmokeController: -visualSmokeBlizzardFull requested but the arena has no dummySpawnCells / no tuning panel — skipping.");
                    return false;
                }
                this.playerScope.player = Zalrotro.Simulation.World.PlayerEntityId;
                this.spawnCell = owner.simulationRunner.Arena.DummySpawnCells[0];
                // Enumerable.First throws if no entity passes IsPlayer, which would stop the
                // coroutine through MoveNext's finally.
                this.originalHeldItemId = System.Linq.Enumerable.First<Zalrotro.Simulation.EntitySnapshot>(owner.simulationRunner.Sim.State.Entities, new System.Func<Zalrotro.Simulation.EntitySnapshot, bool>(this.playerScope.IsPlayer)).CurrentHeldItemId;
                this.originalArtSet = VfxArtSetService.SelectedArtSet;
                owner.tuningPanel.SelectVfxTab();
                owner.tuningPanel.SetArtSet(Zalrotro.Presentation.Runtime.Vfx.VfxArtSet.Redrawn);
                // The camera follows a new object placed at the centre of the spawn cell, and
                // ResetToDefault puts the rig back to its default framing around it.
                this.originalTarget = owner.cameraRig.target;
                this.focus = new UnityEngine.GameObject(string.Format("VisualSmoke_Focus_BlizzardFull_{0}_{1}", this.spawnCell.X, this.spawnCell.Y));
                this.focus.transform.position = GridWorldMapping.CellCenterToWorld(this.spawnCell, 0f);
                owner.cameraRig.target = this.focus.transform;
                owner.cameraRig.ResetToDefault();
                // Two loadouts run in this order: staffAndShield with prefix "7", then
                // twoHandStaff with prefix "9".
                ValueTuple<string, string>[] weaponLoadouts = new ValueTuple<string, string>[2];
                weaponLoadouts[0] = new ValueTuple<string, string>("staffAndShield", "7");
                weaponLoadouts[1] = new ValueTuple<string, string>("twoHandStaff", "9");
                this.loadouts = weaponLoadouts;
                this.loadoutIndex = 0;
                return this.NextLoadout(owner);
            }

            /// <summary>
            /// Also entered from state 15 after loadoutIndex is incremented, so it runs once per
            /// loadout and then once more to restore and finish.
            /// </summary>
            private bool NextLoadout(VisualSmokeController owner)
            {
                // Each loadout submits the item switch and waits 0.5 s of real time before
                // WaitForLoadout runs from state 1.
                if (this.loadoutIndex < this.loadouts.Length)
                {
                    ValueTuple<string, string> loadout = this.loadouts[this.loadoutIndex];
                    string heldItemId = loadout.Item1;
                    this.shotPrefix = loadout.Item2;
                    this.tracker = new VisualSmokeController.IceFieldState();
                    owner.simulationRunner.SubmitCommand(new SwitchHeldItemCommand(this.playerScope.player, heldItemId));
                    this.current = new UnityEngine.WaitForSecondsRealtime(0.5f);
                    this.state = 1;
                    return true;
                }
                this.loadouts = null;
                // An empty or null original item id is not sent back; the art set saved in Begin
                // is always restored.
                if (!string.IsNullOrEmpty(this.originalHeldItemId))
                {
                    owner.simulationRunner.SubmitCommand(new SwitchHeldItemCommand(this.playerScope.player, this.originalHeldItemId));
                }
                owner.tuningPanel.SetArtSet(this.originalArtSet);
                this.current = new UnityEngine.WaitForSecondsRealtime(0.3f);
                this.state = 16;
                return true;
            }

            /// <summary>
            /// For prefix "9" it waits a further 6 s of scaled frame time after the 0.5 s pause
            /// before casting; prefix "7" casts straight away.
            /// </summary>
            private bool WaitForLoadout(VisualSmokeController owner)
            {
                if (this.switchWait < 6f && this.shotPrefix == "9")
                {
                    this.current = null;
                    this.state = 2;
                    return true;
                }
                // The tracker is reset to defaults with a 4.5 s duration before subscribing, so
                // the shot list can use that value if no event changes it.
                this.tracker.castStarted = false;
                this.tracker.spawned = false;
                this.tracker.expired = false;
                this.tracker.startedAt = 0f;
                this.tracker.spawnedAt = 0f;
                this.tracker.expiredAt = 0f;
                this.tracker.duration = 4.5f;
                // The handler is subscribed just before the cast is submitted, so the cast's own
                // events are collected.
                owner.simulationRunner.EventsDrained += new System.Action<System.Collections.Generic.IReadOnlyList<Zalrotro.Simulation.Events.ISimEvent>>(this.tracker.CollectEvents);
                owner.simulationRunner.SubmitCommand(new CastSkillAtCellCommand(this.playerScope.player, "iceField", this.spawnCell));
                this.elapsed = 0f;
                return this.WaitForCastStart(owner);
            }

            /// <summary>
            /// Waits up to 4 s for castStarted; on timeout it carries on anyway, and the spawn wait
            /// then runs with castStarted still false.
            /// </summary>
            private bool WaitForCastStart(VisualSmokeController owner)
            {
                // elapsed is reset before the spawn wait, so the 4 s and 12 s limits are counted
                // separately.
                if (!this.tracker.castStarted && this.elapsed < 4f)
                {
                    this.current = null;
                    this.state = 3;
                    return true;
                }
                this.castShotTaken = false;
                this.elapsed = 0f;
                return this.WaitForSpawn(owner);
            }

            /// <summary>
            /// Waits up to 12 s for the spawn, then logs what was seen and builds the
            /// spawn-relative shot list.
            /// </summary>
            private bool WaitForSpawn(VisualSmokeController owner)
            {
                if (!this.tracker.spawned && this.elapsed < 12f)
                {
                    this.current = null;
                    this.state = 4;
                    return true;
                }
                UnityEngine.Debug.Log(string.Format("VisualSmokeController: -visualSmokeBlizzardFull {0} castStarted={1} castShot={2} spawned={3} D={4:0.00}.", new object[]
                {
                    this.shotPrefix,
                    this.tracker.castStarted,
                    this.castShotTaken,
                    this.tracker.spawned,
                    this.tracker.duration
                }));
                // With the default 4.5 s duration the offsets are rise 0.3, peak-hit 0.48, peak
                // 2.7, frozen 3.3 and weaken 4.1 s after spawn.
                List<ValueTuple<float, string>> shots = new List<ValueTuple<float, string>>();
                shots.Add(new ValueTuple<float, string>(0.3f, this.shotPrefix + "-rise"));
                shots.Add(new ValueTuple<float, string>(0.48f, this.shotPrefix + "-peak-hit"));
                shots.Add(new ValueTuple<float, string>(2.7f, this.shotPrefix + "-peak"));
                shots.Add(new ValueTuple<float, string>(3.3f, this.shotPrefix + "-frozen"));
                shots.Add(new ValueTuple<float, string>(this.tracker.duration - 0.4f, this.shotPrefix + "-weaken"));
                // Twenty spin shots at 0.05 s steps from 1.2 to 2.15 s, named with two digits, for
                // example "7-spin-03" at 1.35 s.
                for (int spin = 0; spin < 20; spin++)
                {
                    shots.Add(new ValueTuple<float, string>(1.2f + 0.05f * spin, string.Format("{0}-spin-{1:00}", this.shotPrefix, spin)));
                }
                // The comparison delegate is created on first use and kept in CachedLambdas, so
                // later loadouts reuse it.
                Comparison<ValueTuple<float, string>> byTime = VisualSmokeController.CachedLambdas.ShotTimeComparison;
                if (byTime == null)
                {
                    byTime = new Comparison<ValueTuple<float, string>>(VisualSmokeController.CachedLambdas.Instance.CompareShotTimes);
                    VisualSmokeController.CachedLambdas.ShotTimeComparison = byTime;
                }
                // The sorted order sets the capture order; a shot whose offset has already passed
                // is taken on the next end of frame.
                shots.Sort(byTime);
                this.shotEnumerator = shots.GetEnumerator();
                // -3 marks the enumerator as open, so Dispose will release it from here until it
                // is used up.
                this.state = -3;
                return this.AdvanceShot(owner);
            }

            private bool AdvanceShot(VisualSmokeController owner)
            {
                if (this.shotEnumerator.MoveNext())
                {
                    ValueTuple<float, string> shot = this.shotEnumerator.Current;
                    this.shotOffset = shot.Item1;
                    this.shotName = shot.Item2;
                    return this.WaitForShot();
                }
                // Sets state to -1 and disposes, then clears the field so a later Dispose has
                // nothing left to release.
                this.DisposeShotEnumerator();
                this.shotEnumerator = default(List<ValueTuple<float, string>>.Enumerator);
                this.elapsed = 0f;
                return this.WaitForExpiry(owner);
            }

            /// <summary>
            /// For example, with spawnedAt 20.00 and offset 0.48, null is yielded each frame until
            /// Time.time reaches 20.48, then the capture follows the end of that frame.
            /// </summary>
            private bool WaitForShot()
            {
                // If the spawn was never seen, the test fails at once and every shot is captured
                // one frame after the last.
                if (this.tracker.spawned && UnityEngine.Time.time - this.tracker.spawnedAt < this.shotOffset)
                {
                    this.current = null;
                    this.state = 6;
                    return true;
                }
                this.current = new UnityEngine.WaitForEndOfFrame();
                this.state = 7;
                return true;
            }

            /// <summary>
            /// The 12 s limit is counted from the end of the shot list, since AdvanceShot resets
            /// elapsed to zero.
            /// </summary>
            private bool WaitForExpiry(VisualSmokeController owner)
            {
                if (!this.tracker.expired && this.elapsed < 12f)
                {
                    this.current = null;
                    this.state = 12;
                    return true;
                }
                // Two residual shots are taken at 0.3 and 0.6 s after expiry, named with the
                // loadout prefix, for example "7-residual2".
                ValueTuple<float, string>[] residual = new ValueTuple<float, string>[2];
                residual[0] = new ValueTuple<float, string>(0.3f, "residual");
                residual[1] = new ValueTuple<float, string>(0.6f, "residual2");
                this.residualShots = residual;
                this.residualIndex = 0;
                return this.NextResidual(owner);
            }

            /// <summary>
            /// After the last residual shot it removes the tracker's handler, which is still the
            /// one added in WaitForLoadout, and pauses 2 s of real time.
            /// </summary>
            private bool NextResidual(VisualSmokeController owner)
            {
                if (this.residualIndex < this.residualShots.Length)
                {
                    ValueTuple<float, string> shot = this.residualShots[this.residualIndex];
                    this.shotOffset = shot.Item1;
                    this.shotName = shot.Item2;
                    return this.WaitForResidual();
                }
                this.residualShots = null;
                owner.simulationRunner.EventsDrained -= new System.Action<System.Collections.Generic.IReadOnlyList<Zalrotro.Simulation.Events.ISimEvent>>(this.tracker.CollectEvents);
                this.current = new UnityEngine.WaitForSecondsRealtime(2f);
                this.state = 15;
                return true;
            }

            /// <summary>
            /// Like WaitForShot but timed from expiredAt; if expiry never came, both residual shots
            /// are taken on consecutive frames.
            /// </summary>
            private bool WaitForResidual()
            {
                if (this.tracker.expired && UnityEngine.Time.time - this.tracker.expiredAt < this.shotOffset)
                {
                    this.current = null;
                    this.state = 13;
                    return true;
                }
                this.current = new UnityEngine.WaitForEndOfFrame();
                this.state = 14;
                return true;
            }

            private void DisposeShotEnumerator()
            {
                // The state is set to -1 before disposing, so a later Dispose call does not
                // dispose the enumerator a second time.
                this.state = -1;
                this.shotEnumerator.Dispose();
            }

            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// Rewinding is not supported; a new instance is needed to run the capture again.
            /// </summary>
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
                    return this.current;
                }
            }
        }
    }
}
