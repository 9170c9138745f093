/*
 * Tracks what the simulation reports during scripted visual smoke scenarios. Each nested class
 * holds a few public fields and one or more methods that scan a list of simulation events. When a
 * matching event type, skill id, status id or entity id turns up, the method latches an id, time,
 * cell or flag. These methods only ever set their boolean flags to true and only ever fill their
 * ids once, so tracking a new attempt needs a fresh instance or an outside reset. The capture
 * contexts' coroutines wait for a delay past a start time and then for the end of the frame. They
 * then record screen boxes through the owning controller and save a screenshot named after the
 * key.
 */
namespace Zalrotro.Presentation.Runtime
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using Zalrotro.Simulation;
    using Zalrotro.Simulation.Commands;
    using Zalrotro.Simulation.Events;
    using Zalrotro.Simulation.Grid;
    using UnityEngine;

    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private sealed partial class SpawnWatch
        {
            /// <summary>
            /// Keeps only the first ground effect spawn ever seen by this watch. Once the field
            /// holds a value, later batches are skipped outright. Within a batch, the first
            /// matching event wins and the scan stops there.
            /// </summary>
            internal void CaptureFirstSpawn(IReadOnlyList<ISimEvent> events)
            {
                if (this.spawned.HasValue)
                {
                    return;
                }

                foreach (var simEvent in events)
                {
                    if (simEvent is GroundEffectSpawnedEvent castEvent)
                    {
                        this.spawned = castEvent;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Follows one Mana Burn cast by the entity in playerId and drives its timed screenshots.
        /// The owner, state, box lists and outputDirectory must all be set before CaptureAt runs,
        /// because CaptureAt dereferences each of them without a check.
        /// </summary>
        private sealed class ManaBurnCaptureContext
        {
            public EntityId playerId;
            public float completedAt;
            public bool landed;
            public VisualSmokeController.ArcanistManaCaptureState state;
            public VisualSmokeController owner;
            public List<KeyValuePair<string, int[]>> targetBoxes;
            public List<KeyValuePair<string, int[]>> casterBoxes;
            public string outputDirectory;

            /// <summary>
            /// completedAt is overwritten by every matching completion, so it ends up holding the
            /// Unity time of the latest one. landed only ever goes from false to true. Both checks
            /// run on every event, so one batch can set both fields.
            /// </summary>
            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is CastCompletedEvent completed && completed.SkillId == "manaBurn" && completed.CasterId.Equals(this.playerId))
                    {
                        this.completedAt = UnityEngine.Time.time;
                    }

                    if (simEvent is ManaBurnCompletedEvent landed && landed.CasterId.Equals(this.playerId))
                    {
                        this.landed = true;
                    }
                }
            }

            /// <summary>
            /// Polls once per frame until at seconds have passed since startTime. For example, with
            /// startTime 10.0 and at 0.5, it resumes on the first frame where Time.time is at least
            /// 10.5. The shot is therefore taken no earlier than the requested offset, and possibly
            /// a frame later.
            /// </summary>
            internal IEnumerator CaptureAt(string key, float startTime, float at)
            {
                while (UnityEngine.Time.time - startTime < at)
                {
                    yield return null;
                }

                // Waiting for the end of the frame lets rendering for this frame finish before
                // boxes are read and the screen is saved.
                yield return new WaitForEndOfFrame();
                // A box is added only when the dummy transform exists and projects to the screen,
                // and likewise for the player. So either list can end up with fewer entries than
                // shots were taken, and each entry is paired with its key.
                if (this.state.DummyTransform != null && this.owner.TryGetTransformScreenBox(this.state.DummyTransform, out var dummyBox))
                {
                    this.targetBoxes.Add(new KeyValuePair<string, int[]>(key, dummyBox));
                }

                if (this.owner.TryGetPlayerScreenBox(out var casterBox))
                {
                    this.casterBoxes.Add(new KeyValuePair<string, int[]>(key, casterBox));
                }

                // The logged offset is measured again here, after the end-of-frame wait, so it can
                // exceed at.
                UnityEngine.Debug.Log(string.Format(
                    CultureInfo.InvariantCulture,
                    "VisualSmokeController: Mana Burn VFX capture {0} at +{1:0.000}s.",
                    key,
                    UnityEngine.Time.time - startTime));
                VisualSmokeController.SaveShot(Path.Combine(this.outputDirectory, key + ".png"));
            }
        }

        /// <summary>
        /// Records where a dummy is moved to, so the push destinations can be checked afterwards.
        /// The pushes list must be allocated before RecordPushes is called.
        /// </summary>
        private sealed class PushTrackingContext
        {
            public Cell targetCell;
            public EntityId dummyId;
            public List<Cell> pushes;

            /// <summary>
            /// Matches a snapshot of an EnemyDummy standing exactly on targetCell. Any other entity
            /// kind, or a dummy on a different cell, is rejected.
            /// </summary>
            internal bool IsTargetDummy(EntitySnapshot e)
            => e.Kind == EntityKind.EnemyDummy && e.CurrentCell == this.targetCell;

            /// <summary>
            /// Appends the destination cell of every move event for dummyId, in event order and
            /// across batches. Repeated cells are kept, so two pushes to the same cell give two
            /// entries.
            /// </summary>
            internal void RecordPushes(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is EntityMovedEvent moved && moved.EntityId == this.dummyId)
                    {
                        this.pushes.Add(moved.To);
                    }
                }
            }
        }

        /// <summary>
        /// Holds two independent freeze observations: the first freeze in TrackFreeze, and a second
        /// one in TrackRefreeze with its own fields.
        /// </summary>
        private sealed class FreezeTrackingContext
        {
            public EntityId? frozenId;
            public double totalDurationSeconds;
            public StatusExpireReason? endReason;
            public EntityId? refrozenId;
            public double refreezeDurationSeconds;
            public VisualSmokeController owner;
            public StatusExpireReason? refreezeEndReason;

            /// <summary>
            /// The first freeze application on any target latches that target and its duration, and
            /// later applications are ignored. After that, only the first expiry of freeze on the
            /// same target fills endReason. If the application and the expiry arrive in the same
            /// batch, both are caught, because frozenId is set before the expiry check sees the
            /// later event.
            /// </summary>
            internal void TrackFreeze(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (!this.frozenId.HasValue && simEvent is StatusAppliedEvent applied
                        && string.Equals(applied.StatusId, "freeze", StringComparison.Ordinal))
                    {
                        this.frozenId = applied.TargetId;
                        this.totalDurationSeconds = applied.DurationSeconds;
                        // An applied event can never be an expiry, so skipping the rest of the
                        // loop body loses nothing.
                        continue;
                    }

                    // endReason is nullable, so comparing it with null means no reason has been
                    // recorded yet. A second expiry of the same freeze cannot overwrite the first.
                    if (this.frozenId.HasValue && this.endReason == null
                        && simEvent is StatusExpiredEvent expired
                        && string.Equals(expired.StatusId, "freeze", StringComparison.Ordinal)
                        && expired.TargetId == this.frozenId.Value)
                    {
                        this.endReason = expired.Reason;
                    }
                }
            }

            /// <summary>
            /// Works the same way as TrackFreeze but writes to the refreeze fields. When the first
            /// freeze is seen, it also submits a tuning change through the owner's simulation
            /// runner. Because refrozenId latches, that command is submitted at most once per
            /// instance. The owner and its simulationRunner must be set before this runs.
            /// </summary>
            internal void TrackRefreeze(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (!this.refrozenId.HasValue && simEvent is StatusAppliedEvent applied
                        && string.Equals(applied.StatusId, "freeze", StringComparison.Ordinal))
                    {
                        this.refrozenId = applied.TargetId;
                        this.refreezeDurationSeconds = applied.DurationSeconds;
                        this.owner.simulationRunner.SubmitCommand(
                            new SetTuningValueCommand(
                                TuningParameter.SkillVariantMatkRatioPercentPerHit,
                                999.0,
                                "iceField"));
                        continue;
                    }

                    if (this.refrozenId.HasValue && this.refreezeEndReason == null
                        && simEvent is StatusExpiredEvent expired
                        && string.Equals(expired.StatusId, "freeze", StringComparison.Ordinal)
                        && expired.TargetId == this.refrozenId.Value)
                    {
                        this.refreezeEndReason = expired.Reason;
                    }
                }
            }
        }

        /// <summary>
        /// A reduced freeze tracker that keeps only the frozen target and how its freeze ended,
        /// without the duration. It also offers a predicate for the dummy standing on dummySpawn.
        /// </summary>
        private sealed class FreezeExpiryContext
        {
            public Cell dummySpawn;
            public EntityId? frozenId;
            public StatusExpireReason? endReason;

            internal bool IsSpawnDummy(EntitySnapshot e)
            => e.Kind == EntityKind.EnemyDummy && e.CurrentCell == this.dummySpawn;

            /// <summary>
            /// The first freeze application on any target fixes frozenId. The first freeze expiry
            /// for that same id then fixes endReason, and later expiries are ignored.
            /// </summary>
            internal void TrackFreeze(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (!this.frozenId.HasValue && simEvent is StatusAppliedEvent applied
                        && string.Equals(applied.StatusId, "freeze", StringComparison.Ordinal))
                    {
                        this.frozenId = applied.TargetId;
                        continue;
                    }

                    if (this.frozenId.HasValue && this.endReason == null
                        && simEvent is StatusExpiredEvent expired
                        && string.Equals(expired.StatusId, "freeze", StringComparison.Ordinal)
                        && expired.TargetId.Equals(this.frozenId.Value))
                    {
                        this.endReason = expired.Reason;
                    }
                }
            }
        }

        /// <summary>
        /// Sets coarse freeze flags and logs selected events for diagnosis. Unlike the other freeze
        /// trackers, it does not check which entity was frozen or thawed.
        /// </summary>
        private sealed class FreezeDiagnosticsContext
        {
            public bool frozeLanded;
            public bool thawed;

            internal void TrackFreezeWithDiagnostics(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    // frozeLanded is set by the first freeze application on any target. thawed is
                    // set by any later freeze expiry, from any target. Because of the else, a
                    // single event can set at most one of the two flags.
                    if (!this.frozeLanded && simEvent is StatusAppliedEvent applied
                        && string.Equals(applied.StatusId, "freeze", StringComparison.Ordinal))
                    {
                        this.frozeLanded = true;
                    }
                    else if (this.frozeLanded && !this.thawed && simEvent is StatusExpiredEvent expired
                        && string.Equals(expired.StatusId, "freeze", StringComparison.Ordinal))
                    {
                        this.thawed = true;
                    }

                    // The logging below runs for every event, whatever the flags hold. Every cast
                    // start, skill rejection and status application is logged, including the
                    // freeze application that set frozeLanded.
                    if (simEvent is CastStartedEvent started)
                    {
                        UnityEngine.Debug.Log(string.Format(
                            "VisualSmokeController: DIAG CastStartedEvent caster={0} skill={1}",
                            started.CasterId.Value,
                            started.SkillId));
                    }

                    if (simEvent is SkillRejectedEvent rejected)
                    {
                        UnityEngine.Debug.Log(string.Format(
                            "VisualSmokeController: DIAG SkillRejectedEvent caster={0} skill={1} reason={2}",
                            rejected.CasterId.Value,
                            rejected.SkillId,
                            rejected.Reason));
                    }

                    if (simEvent is StatusAppliedEvent statusApplied)
                    {
                        UnityEngine.Debug.Log(string.Format(
                            "VisualSmokeController: DIAG StatusAppliedEvent target={0} status={1}",
                            statusApplied.TargetId.Value,
                            statusApplied.StatusId));
                    }
                }
            }
        }

        /// <summary>
        /// Tracks whether a damage event happened at all while a dummy on targetCell is the
        /// intended target.
        /// </summary>
        private sealed class DamageLandingContext
        {
            public Cell targetCell;
            public bool landed;

            internal bool IsTargetDummy(EntitySnapshot e)
            => e.Kind == EntityKind.EnemyDummy && e.CurrentCell == this.targetCell;

            /// <summary>
            /// Any DamageDealtEvent sets landed, whoever dealt or took the damage. Once set, landed
            /// stays true.
            /// </summary>
            internal void TrackDamage(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is DamageDealtEvent)
                    {
                        this.landed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Detects whether any entity moved after a cast had started.
        /// </summary>
        private sealed class CastMovementContext
        {
            public bool castStarted;
            public bool sawAMove;

            /// <summary>
            /// Order inside a batch matters. With the sequence [move, cast start], sawAMove stays
            /// false, because castStarted is still false when the move is checked. With [cast
            /// start, move], both flags become true. Once castStarted is set, moves in later
            /// batches also count.
            /// </summary>
            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is CastStartedEvent)
                    {
                        this.castStarted = true;
                    }

                    if (this.castStarted && simEvent is EntityMovedEvent)
                    {
                        this.sawAMove = true;
                    }
                }
            }
        }

        /// <summary>
        /// Notes whether any Null Ground ground effect was spawned, whatever its owner. Nothing
        /// here resets the flag.
        /// </summary>
        private sealed class NullGroundAttemptContext
        {
            public bool spawnedThisAttempt;

            internal void TrackNullGroundSpawn(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is GroundEffectSpawnedEvent ground 
                        && string.Equals(ground.SkillId, "nullGround", StringComparison.Ordinal))
                    {
                        this.spawnedThisAttempt = true;
                    }
                }
            }
        }

        /// <summary>
        /// Follows Null Ground spawns by playerId and takes timed screenshots, in the same way as
        /// the Mana Burn capture. The owner, state, box lists and outputDirectory must be set
        /// before dumpAfter runs.
        /// </summary>
        private sealed class NullGroundCaptureContext
        {
            public EntityId playerId;
            public float spawnedAt;
            public VisualSmokeController.ArcanistManaCaptureState state;
            public VisualSmokeController owner;
            public List<KeyValuePair<string, int[]>> targetBoxes;
            public List<KeyValuePair<string, int[]>> casterBoxes;
            public string outputDirectory;

            /// <summary>
            /// Both the owner and the skill id must match. spawnedAt is overwritten by each
            /// matching spawn, so it holds the Unity time of the latest one.
            /// </summary>
            internal void ingest(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is GroundEffectSpawnedEvent spawned && spawned.OwnerId.Equals(this.playerId)
                        && string.Equals(spawned.SkillId, "nullGround", StringComparison.Ordinal))
                    {
                        this.spawnedAt = UnityEngine.Time.time;
                    }
                }
            }

            /// <summary>
            /// Waits until at seconds past startTime, then for the end of the frame. It adds dummy
            /// and caster boxes only when each can be projected, logs the actual offset and saves
            /// key.png in outputDirectory.
            /// </summary>
            internal IEnumerator dumpAfter(string key, float startTime, float at)
            {
                while (UnityEngine.Time.time - startTime < at)
                {
                    yield return null;
                }

                yield return new WaitForEndOfFrame();
                if (this.state.DummyTransform != null && this.owner.TryGetTransformScreenBox(this.state.DummyTransform, out var dummyBox))
                {
                    this.targetBoxes.Add(new KeyValuePair<string, int[]>(key, dummyBox));
                }

                if (this.owner.TryGetPlayerScreenBox(out var casterBox))
                {
                    this.casterBoxes.Add(new KeyValuePair<string, int[]>(key, casterBox));
                }

                UnityEngine.Debug.Log(string.Format(
                    CultureInfo.InvariantCulture,
                    "VisualSmokeController: Null Ground VFX capture {0} at +{1:0.000}s.",
                    key,
                    UnityEngine.Time.time - startTime));
                VisualSmokeController.SaveShot(Path.Combine(this.outputDirectory, key + ".png"));
            }
        }

        /// <summary>
        /// Tracks whether the rooted status landed on one specific dummy. The dummy can be located
        /// through its cell predicate and followed by its id.
        /// </summary>
        private sealed class RootedAttemptContext
        {
            public Cell dummyCell;
            public EntityId dummyId;
            public bool rootedAppliedThisAttempt;

            internal bool IsDummyAtCell(EntitySnapshot e)
            => e.Kind == EntityKind.EnemyDummy && e.CurrentCell == this.dummyCell;

            internal void TrackRooted(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    // Only a rooted application on dummyId counts. Roots on other entities and
                    // other statuses on the dummy are ignored.
                    if (simEvent is StatusAppliedEvent applied && applied.TargetId == this.dummyId
                        && string.Equals(applied.StatusId, "rooted", StringComparison.Ordinal))
                    {
                        this.rootedAppliedThisAttempt = true;
                    }
                }
            }
        }

        /// <summary>
        /// Holds two separate spawn flags. Each Track method scans only for its own skill id, so
        /// callers choose which one to watch by which method they call.
        /// </summary>
        private sealed class GroundSpawnFlags
        {
            public bool nullGroundSpawned;
            public bool mudsnareSpawned;

            internal void TrackNullGround(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is GroundEffectSpawnedEvent ground 
                        && string.Equals(ground.SkillId, "nullGround", StringComparison.Ordinal))
                    {
                        this.nullGroundSpawned = true;
                    }
                }
            }

            internal void TrackMudsnare(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is GroundEffectSpawnedEvent ground 
                        && string.Equals(ground.SkillId, "mudsnare", StringComparison.Ordinal))
                    {
                        this.mudsnareSpawned = true;
                    }
                }
            }
        }

        /// <summary>
        /// Checks whether Null Ground was spawned by the local entity rather than by another
        /// caster. The owner must be set before TrackOwnSpawn runs.
        /// </summary>
        private sealed class OwnNullGroundContext
        {
            public VisualSmokeController owner;
            public bool sawOwnSpawn;

            internal void TrackOwnSpawn(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    // LocalEntityId is read from the owner's runner on each matching event rather
                    // than stored, so it reflects the runner's current value.
                    if (simEvent is GroundEffectSpawnedEvent ground
                        && string.Equals(ground.SkillId, "nullGround", StringComparison.Ordinal)
                        && ground.OwnerId.Equals(this.owner.simulationRunner.LocalEntityId))
                    {
                        this.sawOwnSpawn = true;
                    }
                }
            }
        }

        /// <summary>
        /// Splits the local entity's ground effect spawns by skill. Barrier and Null Ground get
        /// their own flags, and other skill ids are ignored.
        /// </summary>
        private sealed class OwnGroundEffectsContext
        {
            public VisualSmokeController owner;
            public bool sawBarrierSpawn;
            public bool sawNullGroundSpawn;

            internal void TrackOwnSpawns(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is GroundEffectSpawnedEvent ground
                        && ground.OwnerId.Equals(this.owner.simulationRunner.LocalEntityId))
                    {
                        if (string.Equals(ground.SkillId, "barrier", StringComparison.Ordinal))
                        {
                            this.sawBarrierSpawn = true;
                        }
                        else if (string.Equals(ground.SkillId, "nullGround", StringComparison.Ordinal))
                        {
                            this.sawNullGroundSpawn = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves gallery screenshots on a timer without recording any screen boxes. Only
        /// outputDirectory needs to be set.
        /// </summary>
        private sealed class NullGroundGalleryContext
        {
            public string outputDirectory;

            /// <summary>
            /// Same timing as the other capture coroutines: it polls per frame until at seconds
            /// past startTime, then waits for the end of the frame before logging and saving
            /// key.png.
            /// </summary>
            internal IEnumerator CaptureAt(string key, float startTime, float at)
            {
                while (UnityEngine.Time.time - startTime < at)
                {
                    yield return null;
                }

                yield return new WaitForEndOfFrame();
                UnityEngine.Debug.Log(string.Format(
                    "VisualSmokeController: Null Ground gallery capture {0} at +{1:0.000}s.",
                    key,
                    UnityEngine.Time.time - startTime));
                VisualSmokeController.SaveShot(Path.Combine(this.outputDirectory, key + ".png"));
            }
        }

        /// <summary>
        /// Tracks three stages of a dispel check, one method per stage. First, overcharge lands on
        /// the dummy. Next, the local entity starts casting decoherence. Finally, the dummy's
        /// overcharge ends by dispel.
        /// </summary>
        private sealed class DecoherenceDispelContext
        {
            public Cell targetCell;
            public EntityId dummyId;
            public bool overchargeApplied;
            public EntityId localId;
            public bool castStarted;
            public bool dispelledOvercharge;

            internal bool IsDummyAtTarget(EntitySnapshot e)
            => e.Kind == EntityKind.EnemyDummy && e.CurrentCell == this.targetCell;

            /// <summary>
            /// Only an overcharge application on dummyId counts. Applications on other entities
            /// leave the flag alone.
            /// </summary>
            internal void OnOverchargeEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is StatusAppliedEvent applied && applied.TargetId == this.dummyId
                        && string.Equals(applied.StatusId, "overcharge", StringComparison.Ordinal))
                    {
                        this.overchargeApplied = true;
                    }
                }
            }

            /// <summary>
            /// Requires both the local caster and the decoherence skill. Casts by the dummy or of
            /// other skills are ignored.
            /// </summary>
            internal void OnCastEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is CastStartedEvent started && started.CasterId == this.localId
                        && string.Equals(started.SkillId, "decoherence", StringComparison.Ordinal))
                    {
                        this.castStarted = true;
                    }
                }
            }

            /// <summary>
            /// Only an overcharge expiry on the dummy whose reason is Dispelled sets the flag.
            /// Expiries for any other reason, such as running out, do not count.
            /// </summary>
            internal void OnDispelEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is StatusExpiredEvent expired && expired.TargetId == this.dummyId
                        && string.Equals(expired.StatusId, "overcharge", StringComparison.Ordinal)
                        && expired.Reason == StatusExpireReason.Dispelled)
                    {
                        this.dispelledOvercharge = true;
                    }
                }
            }
        }

        /// <summary>
        /// Tracks an interrupt check in three stages. First, the dummy starts a decoherence cast.
        /// Next, the local entity starts silencingWord. Finally, the dummy's decoherence cast is
        /// interrupted.
        /// </summary>
        private sealed class SilencingWordContext
        {
            public Cell targetCell;
            public EntityId dummyId;
            public bool dummyCastStarted;
            public EntityId localId;
            public bool castStarted;
            public bool dummyCastInterrupted;

            internal bool IsTargetDummy(EntitySnapshot e)
            => e.Kind == EntityKind.EnemyDummy && e.CurrentCell == this.targetCell;

            /// <summary>
            /// Counts only decoherence cast starts by dummyId. The local entity's own decoherence
            /// casts do not count.
            /// </summary>
            internal void TrackDummyCast(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is CastStartedEvent started && started.CasterId == this.dummyId
                        && string.Equals(started.SkillId, "decoherence", StringComparison.Ordinal))
                    {
                        this.dummyCastStarted = true;
                    }
                }
            }

            internal void TrackCastStart(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is CastStartedEvent started && started.CasterId == this.localId
                        && string.Equals(started.SkillId, "silencingWord", StringComparison.Ordinal))
                    {
                        this.castStarted = true;
                    }
                }
            }

            internal void TrackInterrupt(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    // The interrupted cast must be the dummy's decoherence cast. Interrupts of
                    // other casters or other skills leave the flag false.
                    if (simEvent is CastInterruptedEvent interrupted && interrupted.CasterId == this.dummyId
                        && string.Equals(interrupted.SkillId, "decoherence", StringComparison.Ordinal))
                    {
                        this.dummyCastInterrupted = true;
                    }
                }
            }
        }

        private sealed partial class PetrifyAttemptContext
        {
            /// <summary>
            /// These fields hold the target cell, the dummy's id and two landing flags for a
            /// petrify attempt. Nothing in this class sets the flags.
            /// </summary>
            public Cell targetCell;
            public EntityId dummyId;
            public bool petrifyingLandedThisAttempt;
            public bool stoneLanded;

            /// <summary>
            /// Matches an EnemyDummy standing exactly on targetCell, in the same way as the other
            /// contexts' dummy predicates.
            /// </summary>
            internal bool IsTargetDummy(EntitySnapshot e)
            => e.Kind == EntityKind.EnemyDummy && e.CurrentCell == this.targetCell;
        }
    }
}
