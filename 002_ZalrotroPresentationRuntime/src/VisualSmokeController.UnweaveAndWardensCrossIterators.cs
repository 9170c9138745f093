/*
 * Runs scripted screenshot sequences for the visual smoke tests, each written as a hand-rolled
 * coroutine state machine that Unity drives by calling MoveNext once per resume. Most routines
 * point the camera at a temporary focus object or a fixed spot and submit move and skill-cast
 * commands to the simulation runner. They listen on EventsDrained through a small scope object to
 * learn when an effect has spawned, polling each frame until a timeout. They then capture frames
 * at fixed offsets from the spawn time. At the end they unsubscribe, write any unit bounding-box
 * JSON and restore the camera.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private sealed partial class CaptureUnearthVfxIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Returns whatever the last MoveNext stored: null to wait one frame, a
            /// WaitForSecondsRealtime, or another enumerator such as a capture or arrival wait,
            /// which the coroutine runner finishes before calling MoveNext again.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// The non-generic view returns the same field, so both interfaces always agree.
            /// </summary>
            object global::System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// Each case is one resume point. The state is set to -1 before any work, so if a step
            /// throws, the next call lands in default and the sequence ends instead of repeating
            /// that step. Every case that yields stores the next state just before returning true.
            /// </summary>
            bool global::System.Collections.IEnumerator.MoveNext()
            {
                int resumeState = this.state;
                VisualSmokeController visualSmokeController = this.owner;
                // States 0 to 3 position the player and take the baseline and cast frames. States
                // 4 and 5 poll for the first spawn, 6 to 11 capture its phases, 12 to 16 hide the
                // dummy and recast, and 17 and 18 write the results and clean up.
                switch (resumeState)
                {
                default:
                    return false;
                case 0:
                    {
                        this.state = -1;
                        this.scope = new UnearthCapture();
                        this.scope.owner = this.owner;
                        this.scope.outputDirectory = this.outputDirectory;
                        // The routine needs at least one dummy spawn cell. Returning false here
                        // ends the routine before the camera is touched or any event handler is
                        // attached, so nothing needs undoing.
                        if (visualSmokeController.simulationRunner.Arena == null || visualSmokeController.simulationRunner.Arena.DummySpawnCells.Count == 0)
                        {
                            Debug.LogWarning("VisualSmokeController: -visualSmokeUnearthVfx requested but the arena has no dummySpawnCells — skipping.");
                            return false;
                        }
                        // The tuning panel is optional. Without it the art set is left as it is
                        // and the run continues.
                        if (visualSmokeController.tuningPanel != null)
                        {
                            visualSmokeController.tuningPanel.SetArtSet(VfxArtSet.Redrawn);
                        }
                        this.playerId = World.PlayerEntityId;
                        // Every later position (camera focus, approach cell, cast target) comes
                        // from this first dummy cell.
                        this.scope.dummyCell = visualSmokeController.simulationRunner.Arena.DummySpawnCells[0];
                        this.dummyId = visualSmokeController.simulationRunner.Sim.State.Entities.FirstOrDefault(this.scope.IsDummy).Id;
                        DummyVisualsController dummyVisualsController = UnityEngine.Object.FindAnyObjectByType<DummyVisualsController>();
                        this.scope.dummyTransform = VisualSmokeController.FirstDummyCapsule(dummyVisualsController);
                        // The old camera target is kept so the final state can hand the camera
                        // back after the focus object is destroyed.
                        this.previousCameraTarget = visualSmokeController.cameraRig.target;
                        this.focusObject = new GameObject("VisualSmoke_Focus_UnearthVfx");
                        // The focus object sits at the dummy cell centre at height 0, so the
                        // camera frames the cast target rather than the moving player.
                        this.focusObject.transform.position = GridWorldMapping.CellCenterToWorld(this.scope.dummyCell, 0f);
                        visualSmokeController.cameraRig.target = this.focusObject.transform;
                        // The reset comes after the target swap, so the default framing is applied
                        // around the new focus object.
                        visualSmokeController.cameraRig.ResetToDefault();
                        // The player stands two cells along +X from the dummy before casting. For
                        // example, a dummy at (10, 5) gives an approach cell of (12, 5).
                        Cell approachCell = new Cell(this.scope.dummyCell.X + 2, this.scope.dummyCell.Y);
                        visualSmokeController.simulationRunner.SubmitCommand(new MoveCommand(this.playerId, approachCell));
                        this.current = visualSmokeController.WaitForArrival(approachCell);
                        this.state = 1;
                        return true;
                    }
                case 1:
                    {
                        this.state = -1;
                        // A short real-time pause after arrival lets movement settle before the
                        // baseline frame.
                        this.current = new WaitForSecondsRealtime(0.6f);
                        this.state = 2;
                        return true;
                    }
                case 2:
                    {
                        this.state = -1;
                        // -1 is the "not spawned yet" marker that the wait helpers test. It is set
                        // before the handler is attached, so only events drained from now on can
                        // replace it.
                        this.scope.spawnedAt = -1f;
                        visualSmokeController.simulationRunner.EventsDrained += this.scope.RecordEvents;
                        // Both box lists start empty for this run and are filled while the
                        // captures run. They are written to disk in state 17.
                        this.scope.centreBoxes = new List<KeyValuePair<string, int[]>>();
                        this.scope.edgeBoxes = new List<KeyValuePair<string, int[]>>();
                        // The baseline frame is timed from the moment before any cast, so
                        // "clear-a" shows the scene with no effect.
                        float baselineTime = Time.time;
                        this.current = this.scope.CaptureAt("clear-a", baselineTime, 0.1f, false);
                        this.state = 3;
                        return true;
                    }
                case 3:
                    {
                        this.state = -1;
                        // The cast time is read before the command is submitted, so the 0.1 s
                        // offset of the "cast" frame is measured from the moment of submission.
                        float castTime = Time.time;
                        visualSmokeController.simulationRunner.SubmitCommand(new CastSkillAtCellCommand(this.playerId, "unearth", this.scope.dummyCell));
                        this.current = this.scope.CaptureAt("cast", castTime, 0.1f, false);
                        this.state = 4;
                        return true;
                    }
                case 4:
                    this.state = -1;
                    // The timeout clock starts only after the "cast" capture has finished, not at
                    // the moment of the cast.
                    this.elapsed = 0f;
                    return this.WaitForFirstSpawn();
                case 5:
                    this.state = -1;
                    // The poll counts scaled frame time (Time.deltaTime), unlike the
                    // WaitForSecondsRealtime pauses, so the timeout stretches if the game's time
                    // scale is lowered.
                    this.elapsed += Time.deltaTime;
                    return this.WaitForFirstSpawn();
                case 6:
                    {
                        this.state = -1;
                        // All capture offsets from here on are counted from the spawn time in spawnedAt,
                        // not from the cast time. For example, 0.42 means 0.42 s after the effect
                        // spawned.
                        this.current = this.scope.CaptureAt("erupt", this.spawnedAt, 0.42f, true);
                        this.state = 7;
                        return true;
                    }
                case 7:
                    {
                        this.state = -1;
                        // The offsets from spawn rise through the phases: 0.15 cracks, 0.42 erupt,
                        // 0.7 hold, 1.1 settle, 1.7 rubble, 2.6 clear and 2.9 clear-b. Each
                        // capture is yielded only after the previous one completes, so they must
                        // stay in rising order.
                        this.current = this.scope.CaptureAt("hold", this.spawnedAt, 0.7f, true);
                        this.state = 8;
                        return true;
                    }
                case 8:
                    {
                        this.state = -1;
                        this.current = this.scope.CaptureAt("settle", this.spawnedAt, 1.1f, true);
                        this.state = 9;
                        return true;
                    }
                case 9:
                    {
                        this.state = -1;
                        this.current = this.scope.CaptureAt("rubble", this.spawnedAt, 1.7f, true);
                        this.state = 10;
                        return true;
                    }
                case 10:
                    {
                        this.state = -1;
                        // The last two frames pass false for the final flag, as the baseline did,
                        // while the mid-effect frames pass true.
                        this.current = this.scope.CaptureAt("clear", this.spawnedAt, 2.6f, false);
                        this.state = 11;
                        return true;
                    }
                case 11:
                    {
                        this.state = -1;
                        this.current = this.scope.CaptureAt("clear-b", this.spawnedAt, 2.9f, false);
                        this.state = 12;
                        return true;
                    }
                case 12:
                    {
                        this.state = -1;
                        // A long real-time pause lets the first effect finish fully before the
                        // second pass starts.
                        this.current = new WaitForSecondsRealtime(4f);
                        this.state = 13;
                        return true;
                    }
                case 13:
                    {
                        this.state = -1;
                        // The dummy is hidden before the second cast, so the second pass captures
                        // the effect with the dummy hidden.
                        visualSmokeController.simulationRunner.SubmitCommand(new SetHiddenCommand(this.dummyId, true));
                        this.current = new WaitForSecondsRealtime(0.3f);
                        this.state = 14;
                        return true;
                    }
                case 14:
                    {
                        this.state = -1;
                        // The marker is reset before the second cast, so the spawn time left over
                        // from the first cast cannot satisfy the second wait.
                        this.scope.spawnedAt = -1f;
                        visualSmokeController.simulationRunner.SubmitCommand(new CastSkillAtCellCommand(this.playerId, "unearth", this.scope.dummyCell));
                        this.elapsed = 0f;
                        // The second wait allows 8 s instead of 6 s.
                        return this.WaitForSecondSpawn();
                    }
                case 15:
                    this.state = -1;
                    this.elapsed += Time.deltaTime;
                    return this.WaitForSecondSpawn();
                case 16:
                    {
                        this.state = -1;
                        // The frame is timed from the second spawn. For example, a spawn at
                        // Time.time 40.0 puts it at 42.6.
                        this.current = this.scope.CaptureAt("revealed-after", this.spawnedAt, 2.6f, false);
                        this.state = 17;
                        return true;
                    }
                case 17:
                    {
                        this.state = -1;
                        // The handler is detached before the files are written, so no late event
                        // can change the scope during the write.
                        visualSmokeController.simulationRunner.EventsDrained -= this.scope.RecordEvents;
                        // WriteUnitBoxes writes to the name it is given. The centre boxes are
                        // written and read back into memory, then the edge boxes are written under
                        // the same name. Any old edge file is deleted, because File.Move throws if
                        // the destination exists. The edge file is then moved to its own name, and
                        // the centre contents are written back as unit-bbox.json.
                        VisualSmokeController.WriteUnitBoxes(this.scope.outputDirectory, this.scope.centreBoxes, "unit-bbox.json");
                        string contents = File.ReadAllText(Path.Combine(this.scope.outputDirectory, "unit-bbox.json"));
                        VisualSmokeController.WriteUnitBoxes(this.scope.outputDirectory, this.scope.edgeBoxes, "unit-bbox.json");
                        File.Delete(Path.Combine(this.scope.outputDirectory, "unit-bbox-edge.json"));
                        File.Move(Path.Combine(this.scope.outputDirectory, "unit-bbox.json"), Path.Combine(this.scope.outputDirectory, "unit-bbox-edge.json"));
                        File.WriteAllText(Path.Combine(this.scope.outputDirectory, "unit-bbox.json"), contents);
                        this.current = new WaitForSecondsRealtime(0.5f);
                        this.state = 18;
                        return true;
                    }
                case 18:
                    this.state = -1;
                    // Cleanup runs only when the sequence reaches this last state. Disposing the
                    // iterator earlier leaves the camera on the focus object.
                    visualSmokeController.cameraRig.target = this.previousCameraTarget;
                    UnityEngine.Object.Destroy(this.focusObject);
                    return false;
                }
            }

            /// <summary>
            /// Yields null each frame while no spawn has been recorded and under 6 s has elapsed.
            /// After a timeout it logs a warning but still goes on, so the later frames are based
            /// on -1. For example, with a spawn recorded at 12.3 the "cracks" frame is taken at
            /// 12.45.
            /// </summary>
            private bool WaitForFirstSpawn()
            {
                if (this.scope.spawnedAt < 0f && this.elapsed < 6f)
                {
                    this.current = null;
                    this.state = 5;
                    return true;
                }
                if (this.scope.spawnedAt < 0f)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeUnearthVfx Unearth never spawned.");
                }
                // The spawn time is copied into the iterator's own field, so the first pass keeps
                // its base time after scope.spawnedAt is reset for the second cast.
                this.spawnedAt = this.scope.spawnedAt;
                this.current = this.scope.CaptureAt("cracks", this.spawnedAt, 0.15f, true);
                this.state = 6;
                return true;
            }

            /// <summary>
            /// Same polling pattern as the first wait, but with an 8 s timeout and state 15 as its
            /// resume point. It ends by capturing "revealed" 0.7 s after the second spawn.
            /// </summary>
            private bool WaitForSecondSpawn()
            {
                if (this.scope.spawnedAt < 0f && this.elapsed < 8f)
                {
                    this.current = null;
                    this.state = 15;
                    return true;
                }
                if (this.scope.spawnedAt < 0f)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeUnearthVfx the second Unearth never spawned.");
                }
                this.spawnedAt = this.scope.spawnedAt;
                this.current = this.scope.CaptureAt("revealed", this.spawnedAt, 0.7f, true);
                this.state = 16;
                return true;
            }

            [System.Diagnostics.DebuggerHidden]
            void global::System.Collections.IEnumerator.Reset()
            {
                // Reset is unsupported. Replaying a sequence needs a new instance.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Casts iceField on the player's own cell and captures once its ground effect appears. It
        /// then casts unweave on the same cell and captures again, checking the simulation state to
        /// report whether cells were actually erased.
        /// </summary>
        private sealed class UnweaveSmokeRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// 0 starts the sequence, positive values are resume points, and -1 means running or
            /// finished.
            /// </summary>
            private int state;

            private object current;

            public VisualSmokeController owner;

            /// <summary>
            /// Holds the two flags that CollectEvents updates while subscribed to EventsDrained,
            /// and the wait helpers read them.
            /// </summary>
            private UnweaveState scope;

            public string outputDirectory;

            /// <summary>
            /// Read once in state 0, so both casts target this cell even if the player moves
            /// afterwards.
            /// </summary>
            private Cell playerCell;

            private Transform previousCameraTarget;

            private GameObject focusObject;

            /// <summary>
            /// Scaled seconds spent polling in the current wait. It is reset to 0 before each wait.
            /// </summary>
            private float elapsed;

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            object global::System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// Only the state is set here. owner and outputDirectory are public fields that the
            /// caller must assign before the first MoveNext, because state 0 reads owner straight
            /// away.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            public UnweaveSmokeRoutine(int initialState)
            {
                this.state = initialState;
            }

            /// <summary>
            /// Dispose releases nothing. The EventsDrained handler, the camera target and the focus
            /// object are undone only when MoveNext runs to its final steps.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            bool global::System.Collections.IEnumerator.MoveNext()
            {
                int resumeState = this.state;
                VisualSmokeController visualSmokeController = this.owner;
                switch (resumeState)
                {
                default:
                    return false;
                case 0:
                    {
                        this.state = -1;
                        this.scope = new UnweaveState();
                        visualSmokeController.cameraRig.ResetToDefault();
                        // First throws InvalidOperationException if no entity has the player id,
                        // which stops the routine before the camera is changed.
                        this.playerCell = visualSmokeController.simulationRunner.Sim.State.Entities.First((EntitySnapshot e) => e.Id == World.PlayerEntityId).CurrentCell;
                        this.previousCameraTarget = visualSmokeController.cameraRig.target;
                        // The name carries the cell. For example, a player at (7, 3) gives
                        // VisualSmoke_Focus_Unweave_7_3.
                        this.focusObject = new GameObject($"VisualSmoke_Focus_Unweave_{this.playerCell.X}_{this.playerCell.Y}");
                        this.focusObject.transform.position = GridWorldMapping.CellCenterToWorld(this.playerCell, 0f);
                        visualSmokeController.cameraRig.target = this.focusObject.transform;
                        visualSmokeController.cameraRig.ResetToDefault();
                        // The flags are cleared before the handler is attached, so only events
                        // from this attempt can set them.
                        this.scope.blizzardSpawnedThisAttempt = false;
                        this.scope.erasedThisAttempt = false;
                        visualSmokeController.simulationRunner.EventsDrained += this.scope.CollectEvents;
                        // The duration override for iceField is submitted ahead of the cast
                        // command that follows.
                        visualSmokeController.simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.EffectDurationTicks, 15000.0, "iceField", null, -1));
                        visualSmokeController.simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", this.playerCell));
                        this.elapsed = 0f;
                        // The blizzard wait runs within this same MoveNext call, so if the flag is
                        // already set the first capture is yielded without waiting a frame.
                        return this.WaitForBlizzard();
                    }
                case 1:
                    this.state = -1;
                    this.elapsed += Time.deltaTime;
                    return this.WaitForBlizzard();
                case 2:
                    {
                        this.state = -1;
                        // A real-time pause separates the two casts.
                        this.current = new WaitForSecondsRealtime(5.5f);
                        this.state = 3;
                        return true;
                    }
                case 3:
                    {
                        this.state = -1;
                        // Unweave targets the same cell as the iceField cast, so their areas
                        // overlap.
                        visualSmokeController.simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "unweave", this.playerCell));
                        this.elapsed = 0f;
                        return this.WaitForErasure();
                    }
                case 4:
                    this.state = -1;
                    this.elapsed += Time.deltaTime;
                    return this.WaitForErasure();
                case 5:
                    this.state = -1;
                    // Final cleanup: give the camera back and destroy the focus object. The
                    // routine ends on return false.
                    visualSmokeController.cameraRig.target = this.previousCameraTarget;
                    UnityEngine.Object.Destroy(this.focusObject);
                    return false;
                }
            }

            /// <summary>
            /// Polls for up to 5 s of scaled time. On timeout it only warns and captures anyway.
            /// The handler stays attached here because the erasure flag comes from the same
            /// handler.
            /// </summary>
            private bool WaitForBlizzard()
            {
                if (!this.scope.blizzardSpawnedThisAttempt && this.elapsed < 5f)
                {
                    this.current = null;
                    this.state = 1;
                    return true;
                }
                if (!this.scope.blizzardSpawnedThisAttempt)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeUnweave requested but Blizzard's own Ground Effect never spawned within the timeout — capturing whatever is on screen anyway.");
                }
                // CaptureAfterSettling is yielded as a nested step, so state 2 runs only after the
                // screenshot routine finishes.
                this.current = VisualSmokeController.CaptureAfterSettling(Path.Combine(this.outputDirectory, "smoke_unweave_00_real_blizzard_spawned.png"));
                this.state = 2;
                return true;
            }

            /// <summary>
            /// Stops polling once the erasure flag is set or 5 s pass, and then detaches the
            /// handler. It picks one warning or info message: no erasure event, event but no
            /// iceField effect left, effect present but no erased cells, or success. The capture
            /// runs in every case.
            /// </summary>
            private bool WaitForErasure()
            {
                if (!this.scope.erasedThisAttempt && this.elapsed < 5f)
                {
                    this.current = null;
                    this.state = 4;
                    return true;
                }
                VisualSmokeController visualSmokeController = this.owner;
                visualSmokeController.simulationRunner.EventsDrained -= this.scope.CollectEvents;
                GroundEffectSnapshot? groundEffectSnapshot = null;
                // Only the first iceField ground effect in the state's order is checked. Any
                // others are ignored.
                foreach (GroundEffectSnapshot item in visualSmokeController.simulationRunner.Sim.State.GroundEffects)
                {
                    if (item.SkillId == "iceField")
                    {
                        groundEffectSnapshot = item;
                        break;
                    }
                }
                // This is false when no effect was found, because HasValue is checked before Value
                // is read.
                bool holeLanded = groundEffectSnapshot.HasValue && groundEffectSnapshot.Value.ErasedCells.Count > 0;
                if (!this.scope.erasedThisAttempt)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeUnweave requested but GroundAreaErasedEvent never arrived within the timeout — capturing whatever is on screen anyway.");
                }
                else if (!groundEffectSnapshot.HasValue)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeUnweave's own Unweave cast completed, but the Blizzard Ground Effect is already gone (expired or never found) — the capture below cannot show a real hole in it.");
                }
                else if (!holeLanded)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeUnweave's own Unweave cast completed, but the Blizzard's own GroundEffectSnapshot.ErasedCells is still empty — the erasure never actually landed on the real, overlapping storm.");
                }
                else
                {
                    Debug.Log("VisualSmokeController: a real Unweave cast erased the overlapping Cells of the real Blizzard standing under it — capturing.");
                }
                this.current = VisualSmokeController.CaptureAfterSettling(Path.Combine(this.outputDirectory, "smoke_unweave_01_real_hole_punched.png"));
                this.state = 5;
                return true;
            }

            [System.Diagnostics.DebuggerHidden]
            void global::System.Collections.IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Casts mudsnare on the first dummy cell, then moves the player one cell along +X and
        /// casts unweave from there. It captures frames at offsets from the unweave spawn and
        /// writes the unit boxes that those captures gathered.
        /// </summary>
        private sealed class UnweaveVfxSmokeRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;

            private object current;

            public VisualSmokeController owner;

            /// <summary>
            /// Its mudSpawned flag and unweaveSpawnedAt time are cleared in state 0 and read by the
            /// two wait helpers while RecordEvents is subscribed.
            /// </summary>
            private MudsnareWatch scope;

            public string outputDirectory;

            private EntityId playerId;

            private Cell dummyCell;

            private Transform previousCameraTarget;

            private GameObject focusObject;

            private Cell castCell;

            /// <summary>
            /// Created at the unweave cast and handed to every VfxShot. It is written as
            /// unit-bbox.json in state 14.
            /// </summary>
            private List<KeyValuePair<string, int[]>> unitBoxes;

            /// <summary>
            /// A copy of the unweave spawn time taken when the wait ends. All frames from "sigil"
            /// onward are offset from it.
            /// </summary>
            private float spawnedAt;

            private float elapsed;

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            object global::System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            public UnweaveVfxSmokeRoutine(int initialState)
            {
                this.state = initialState;
            }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            bool global::System.Collections.IEnumerator.MoveNext()
            {
                int resumeState = this.state;
                VisualSmokeController visualSmokeController = this.owner;
                switch (resumeState)
                {
                default:
                    return false;
                case 0:
                    {
                        this.state = -1;
                        this.scope = new MudsnareWatch();
                        // Same dummy-cell guard as the unearth capture: it ends the routine before
                        // any camera or event change.
                        if (visualSmokeController.simulationRunner.Arena == null || visualSmokeController.simulationRunner.Arena.DummySpawnCells.Count == 0)
                        {
                            Debug.LogWarning("VisualSmokeController: -visualSmokeUnweaveVfx requested but the arena has no dummySpawnCells — skipping.");
                            return false;
                        }
                        if (visualSmokeController.tuningPanel != null)
                        {
                            visualSmokeController.tuningPanel.SetArtSet(VfxArtSet.Redrawn);
                        }
                        this.playerId = World.PlayerEntityId;
                        this.dummyCell = visualSmokeController.simulationRunner.Arena.DummySpawnCells[0];
                        this.previousCameraTarget = visualSmokeController.cameraRig.target;
                        this.focusObject = new GameObject("VisualSmoke_Focus_UnweaveVfx");
                        this.focusObject.transform.position = GridWorldMapping.CellCenterToWorld(this.dummyCell, 0f);
                        visualSmokeController.cameraRig.target = this.focusObject.transform;
                        visualSmokeController.cameraRig.ResetToDefault();
                        // The flags are reset before the handler is attached, with -1 as the "not
                        // spawned" marker for the unweave time.
                        this.scope.mudSpawned = false;
                        this.scope.unweaveSpawnedAt = -1f;
                        visualSmokeController.simulationRunner.EventsDrained += this.scope.RecordEvents;
                        visualSmokeController.simulationRunner.SubmitCommand(new CastSkillAtCellCommand(this.playerId, "mudsnare", this.dummyCell));
                        this.elapsed = 0f;
                        return this.WaitForMudsnare();
                    }
                case 1:
                    this.state = -1;
                    this.elapsed += Time.deltaTime;
                    return this.WaitForMudsnare();
                case 2:
                    {
                        this.state = -1;
                        // The cast cell is next to the dummy. For example, a dummy at (10, 5)
                        // gives (11, 5), and the player casts unweave on the cell it stands on.
                        this.castCell = new Cell(this.dummyCell.X + 1, this.dummyCell.Y);
                        visualSmokeController.simulationRunner.SubmitCommand(new MoveCommand(this.playerId, this.castCell));
                        this.current = visualSmokeController.WaitForArrival(this.castCell);
                        this.state = 3;
                        return true;
                    }
                case 3:
                    {
                        this.state = -1;
                        // A 6 s real-time pause between arriving and casting unweave.
                        this.current = new WaitForSecondsRealtime(6f);
                        this.state = 4;
                        return true;
                    }
                case 4:
                    {
                        this.state = -1;
                        this.unitBoxes = new List<KeyValuePair<string, int[]>>();
                        // The "cast" frame is timed from just before the command is submitted,
                        // 0.07 s later, and not from the spawn.
                        float castTime = Time.time;
                        visualSmokeController.simulationRunner.SubmitCommand(new CastSkillAtCellCommand(this.playerId, "unweave", this.castCell));
                        this.current = visualSmokeController.VfxShot(this.outputDirectory, "cast", castTime, 0.07f, this.unitBoxes, true, false);
                        this.state = 5;
                        return true;
                    }
                case 5:
                    this.state = -1;
                    this.elapsed = 0f;
                    // The 6 s unweave timeout starts after the "cast" capture has finished.
                    return this.WaitForUnweave();
                case 6:
                    this.state = -1;
                    this.elapsed += Time.deltaTime;
                    return this.WaitForUnweave();
                case 7:
                    {
                        this.state = -1;
                        // The frames from spawn are: 0.15 sigil, 0.28 sigil-hold, 0.55 implode,
                        // 0.85 flash, 1.3 edges, 2.8 clean, 3.0 clear-a and 3.3 clear-b. Each
                        // waits for the one before it.
                        this.current = visualSmokeController.VfxShot(this.outputDirectory, "sigil-hold", this.spawnedAt, 0.28f, this.unitBoxes, true, false);
                        this.state = 8;
                        return true;
                    }
                case 8:
                    {
                        this.state = -1;
                        this.current = visualSmokeController.VfxShot(this.outputDirectory, "implode", this.spawnedAt, 0.55f, this.unitBoxes, true, false);
                        this.state = 9;
                        return true;
                    }
                case 9:
                    {
                        this.state = -1;
                        this.current = visualSmokeController.VfxShot(this.outputDirectory, "flash", this.spawnedAt, 0.85f, this.unitBoxes, true, false);
                        this.state = 10;
                        return true;
                    }
                case 10:
                    {
                        this.state = -1;
                        this.current = visualSmokeController.VfxShot(this.outputDirectory, "edges", this.spawnedAt, 1.3f, this.unitBoxes, true, false);
                        this.state = 11;
                        return true;
                    }
                case 11:
                    {
                        this.state = -1;
                        this.current = visualSmokeController.VfxShot(this.outputDirectory, "clean", this.spawnedAt, 2.8f, this.unitBoxes, true, false);
                        this.state = 12;
                        return true;
                    }
                case 12:
                    {
                        this.state = -1;
                        this.current = visualSmokeController.VfxShot(this.outputDirectory, "clear-a", this.spawnedAt, 3f, this.unitBoxes, true, false);
                        this.state = 13;
                        return true;
                    }
                case 13:
                    {
                        this.state = -1;
                        this.current = visualSmokeController.VfxShot(this.outputDirectory, "clear-b", this.spawnedAt, 3.3f, this.unitBoxes, true, false);
                        this.state = 14;
                        return true;
                    }
                case 14:
                    {
                        this.state = -1;
                        // The handler is detached before the single box file is written. Unlike
                        // the unearth capture, there is no separate edge file here.
                        visualSmokeController.simulationRunner.EventsDrained -= this.scope.RecordEvents;
                        VisualSmokeController.WriteUnitBoxes(this.outputDirectory, this.unitBoxes, "unit-bbox.json");
                        this.current = new WaitForSecondsRealtime(0.5f);
                        this.state = 15;
                        return true;
                    }
                case 15:
                    this.state = -1;
                    visualSmokeController.cameraRig.target = this.previousCameraTarget;
                    UnityEngine.Object.Destroy(this.focusObject);
                    return false;
                }
            }

            /// <summary>
            /// Polls for up to 6 s for the mudsnare spawn. Whether or not it spawned, it then
            /// pauses 0.5 s real time and moves on to repositioning the player.
            /// </summary>
            private bool WaitForMudsnare()
            {
                if (!this.scope.mudSpawned && this.elapsed < 6f)
                {
                    this.current = null;
                    this.state = 1;
                    return true;
                }
                if (!this.scope.mudSpawned)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeUnweaveVfx Mudsnare never spawned.");
                }
                this.current = new WaitForSecondsRealtime(0.5f);
                this.state = 2;
                return true;
            }

            /// <summary>
            /// Polls for up to 6 s for a recorded unweave spawn time. On timeout it warns and takes
            /// the frames with -1 as their base time.
            /// </summary>
            private bool WaitForUnweave()
            {
                if (this.scope.unweaveSpawnedAt < 0f && this.elapsed < 6f)
                {
                    this.current = null;
                    this.state = 6;
                    return true;
                }
                if (this.scope.unweaveSpawnedAt < 0f)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeUnweaveVfx Unweave never spawned.");
                }
                this.spawnedAt = this.scope.unweaveSpawnedAt;
                this.current = this.owner.VfxShot(this.outputDirectory, "sigil", this.spawnedAt, 0.15f, this.unitBoxes, true, false);
                this.state = 7;
                return true;
            }

            [System.Diagnostics.DebuggerHidden]
            void global::System.Collections.IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Runs only on the Warden's Cross arena. It captures the default view, moves the player to
        /// three fixed cells with a capture at each, and casts iceField at the last one. It
        /// captures the landed effect, then a zoomed-out view, and resets the camera. It never
        /// swaps the camera target.
        /// </summary>
        private sealed class WardensCrossSmokeRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;

            private object current;

            public VisualSmokeController owner;

            public string outputDirectory;

            /// <summary>
            /// Its spawned value is cleared to null before the cast and set by OnEventsDrained.
            /// HasValue is the only thing the wait checks.
            /// </summary>
            private BlizzardLandingWatch scope;

            /// <summary>
            /// Kept in a field because it is both the last move destination and the iceField
            /// target, in different states.
            /// </summary>
            private Cell blizzardCell;

            private float elapsed;

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            object global::System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            public WardensCrossSmokeRoutine(int initialState)
            {
                this.state = initialState;
            }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            bool global::System.Collections.IEnumerator.MoveNext()
            {
                int resumeState = this.state;
                VisualSmokeController visualSmokeController = this.owner;
                switch (resumeState)
                {
                default:
                    return false;
                case 0:
                    {
                        this.state = -1;
                        this.scope = new BlizzardLandingWatch();
                        // The fixed cells below only make sense on this arena's grid, so any other
                        // arena ends the routine before the first capture.
                        if (visualSmokeController.simulationRunner.ArenaId != ArenaId.WardensCross)
                        {
                            Debug.LogWarning("VisualSmokeController: -visualSmokeWardensCross requested but the loaded arena isn't Warden's Cross — skipping.");
                            return false;
                        }
                        visualSmokeController.cameraRig.ResetToDefault();
                        this.current = VisualSmokeController.CaptureAfterSettling(Path.Combine(this.outputDirectory, "smoke_wardenscross_plaza_from_south_bay.png"));
                        this.state = 1;
                        return true;
                    }
                case 1:
                    {
                        this.state = -1;
                        // A hard-coded cell on the Warden's Cross grid. The file name of the next
                        // capture labels this spot.
                        Cell rampCell = new Cell(34, 16);
                        // Moves here go through SubmitMoveTo rather than a MoveCommand built for
                        // the player id, as the other routines use.
                        visualSmokeController.simulationRunner.SubmitMoveTo(rampCell);
                        this.current = visualSmokeController.WaitForArrival(rampCell);
                        this.state = 2;
                        return true;
                    }
                case 2:
                    this.state = -1;
                    // The camera is reset after arrival, so each location is captured in the
                    // default framing.
                    visualSmokeController.cameraRig.ResetToDefault();
                    this.current = VisualSmokeController.CaptureAfterSettling(Path.Combine(this.outputDirectory, "smoke_wardenscross_ramp_midclimb.png"));
                    this.state = 3;
                    return true;
                case 3:
                    {
                        this.state = -1;
                        Cell ledgeCell = new Cell(15, 10);
                        visualSmokeController.simulationRunner.SubmitMoveTo(ledgeCell);
                        this.current = visualSmokeController.WaitForArrival(ledgeCell);
                        this.state = 4;
                        return true;
                    }
                case 4:
                    this.state = -1;
                    visualSmokeController.cameraRig.ResetToDefault();
                    this.current = VisualSmokeController.CaptureAfterSettling(Path.Combine(this.outputDirectory, "smoke_wardenscross_plaza_edge_ledge.png"));
                    this.state = 5;
                    return true;
                case 5:
                    {
                        this.state = -1;
                        this.blizzardCell = new Cell(34, 36);
                        visualSmokeController.simulationRunner.SubmitMoveTo(this.blizzardCell);
                        this.current = visualSmokeController.WaitForArrival(this.blizzardCell);
                        this.state = 6;
                        return true;
                    }
                case 6:
                    this.state = -1;
                    if (visualSmokeController.tuningPanel != null)
                    {
                        visualSmokeController.tuningPanel.SelectBlizzardTab();
                    }
                    // Cleared before the handler is attached, so a value from an earlier run
                    // cannot end the wait early.
                    this.scope.spawned = null;
                    visualSmokeController.simulationRunner.EventsDrained += this.scope.OnEventsDrained;
                    visualSmokeController.simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", this.blizzardCell));
                    this.elapsed = 0f;
                    return this.WaitForBlizzard();
                case 7:
                    this.state = -1;
                    this.elapsed += Time.deltaTime;
                    return this.WaitForBlizzard();
                case 8:
                    this.state = -1;
                    // The capture that follows is labelled as the maximum zoom-out. The next state
                    // undoes the zoom with ResetToDefault.
                    visualSmokeController.cameraRig.ApplyZoom(-1000f);
                    this.current = VisualSmokeController.CaptureAfterSettling(Path.Combine(this.outputDirectory, "smoke_wardenscross_max_zoomout.png"));
                    this.state = 9;
                    return true;
                case 9:
                    this.state = -1;
                    // Ends with only a camera reset, because this routine never swapped the camera
                    // target or created a focus object.
                    visualSmokeController.cameraRig.ResetToDefault();
                    return false;
                }
            }

            /// <summary>
            /// Polls for up to 10 s of scaled time, and detaches the handler in both outcomes
            /// before capturing. If the landing never arrives, it captures whatever is on screen.
            /// </summary>
            private bool WaitForBlizzard()
            {
                if (!this.scope.spawned.HasValue && this.elapsed < 10f)
                {
                    this.current = null;
                    this.state = 7;
                    return true;
                }
                VisualSmokeController visualSmokeController = this.owner;
                visualSmokeController.simulationRunner.EventsDrained -= this.scope.OnEventsDrained;
                if (!this.scope.spawned.HasValue)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeWardensCross's Blizzard cast never landed within the timeout — capturing whatever is on screen anyway.");
                }
                visualSmokeController.cameraRig.ResetToDefault();
                this.current = VisualSmokeController.CaptureAfterSettling(Path.Combine(this.outputDirectory, "smoke_wardenscross_blizzard_on_plaza.png"));
                this.state = 8;
                return true;
            }

            [System.Diagnostics.DebuggerHidden]
            void global::System.Collections.IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }
        }

        private sealed partial class ShotSequenceRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;

            private object current;

            public VisualSmokeController owner;

            private ShotSequenceScope scope;

            private ShotSequenceShotScope shotScope;

            public string outputDirectory;

            private EntityId entityId;

            private (string, string)[] shots;

            private int shotIndex;

            private string shotName;

            private float startedAt;

            private int attempt;

            private float elapsed;

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            object global::System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// Only the state is set here. owner and outputDirectory are public fields assigned
            /// separately.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            public ShotSequenceRoutine(int initialState)
            {
                this.state = initialState;
            }

            /// <summary>
            /// Dispose is empty, so disposing the iterator does not release anything it holds.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            [System.Diagnostics.DebuggerHidden]
            void global::System.Collections.IEnumerator.Reset()
            {
                // Reset is unsupported. A new instance is needed to run the sequence again.
                throw new NotSupportedException();
            }
        }
    }
}
