/*
 * Nested helpers on VisualSmokeController each scan a batch of simulation events, passed as
 * IReadOnlyList<ISimEvent>, and set a flag, bump a counter, or stamp Time.time when an event
 * matches an entity id, status id or skill id. The code that builds each helper fills in its
 * public fields, and its record methods are then called with each event batch. Several helpers
 * hold an owner reference so they can reach the controller's simulation runner, camera rig,
 * warlock rig and screen-box helpers. The capture helpers also expose coroutines that wait on a
 * clock, then for end of frame, then add screen boxes to lists the caller supplies and pass a
 * key-named .png path to SaveShot.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private sealed partial class EnemyCaptureTargets
        {
            /// <summary>
            /// Later matching events overwrite stoneAt, so it holds the time of the last stone
            /// status applied to enemyId; events for other targets or statuses are ignored.
            /// </summary>
            internal void RecordStoneApplied(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is StatusAppliedEvent applied
                        && applied.TargetId.Equals(enemyId)
                        && applied.StatusId == "stone")
                    {
                        stoneAt = Time.time;
                    }
                }
            }
        }

        /// <summary>
        /// Tracks when the dummy in the shared ArcanistManaCaptureState gains and loses "rooted",
        /// and when the player's gravityAnchor and nullGround ground effects spawn. It also
        /// captures timed screenshots with the dummy's screen box.
        /// </summary>
        private sealed class GravityAnchorCapture
        {
            public ArcanistManaCaptureState state;
            public float rootedAt;
            public float rootedExpiredAt;
            public EntityId playerId;
            public float webSpawnedAt;
            public float nullGroundAt;
            public VisualSmokeController owner;
            public List<KeyValuePair<string, int[]>> boxes;
            public string outputDirectory;

            /// <summary>
            /// Each timestamp is overwritten by every later match, so it reflects the most recent
            /// occurrence rather than the first. Ground effects count only when their OwnerId
            /// equals playerId, so effects from other owners with the same skill ids are ignored.
            /// </summary>
            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is StatusAppliedEvent applied
                        && applied.TargetId.Equals(state.DummyId)
                        && applied.StatusId == "rooted")
                    {
                        rootedAt = Time.time;
                    }

                    if (simEvent is StatusExpiredEvent expired
                        && expired.TargetId.Equals(state.DummyId)
                        && expired.StatusId == "rooted")
                    {
                        rootedExpiredAt = Time.time;
                    }

                    // A spawn with any other skill id from the player leaves both timestamps
                    // unchanged.
                    if (simEvent is GroundEffectSpawnedEvent spawned && spawned.OwnerId.Equals(playerId))
                    {
                        if (spawned.SkillId == "gravityAnchor")
                        {
                            webSpawnedAt = Time.time;
                        }
                        else if (spawned.SkillId == "nullGround")
                        {
                            nullGroundAt = Time.time;
                        }
                    }
                }
            }

            /// <summary>
            /// Polls once per frame until at seconds have passed since startTime. For example,
            /// startTime 10.0 and at 1.5 give the first pass at Time.time 11.5 or later. The shot
            /// is saved even when no box is recorded.
            /// </summary>
            internal IEnumerator CaptureAt(string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                {
                    yield return null;
                }

                // The frame is allowed to finish rendering before the dummy box is measured and
                // the shot is taken.
                yield return new WaitForEndOfFrame();

                // A box is added only when the dummy transform still exists and the owner can
                // project it to the screen; otherwise boxes gets no entry for this key.
                if (state.DummyTransform != null
                    && owner.TryGetTransformScreenBox(state.DummyTransform, out int[] box))
                {
                    boxes.Add(new KeyValuePair<string, int[]>(key, box));
                }

                Debug.Log($"VisualSmokeController: Gravity Anchor VFX capture {key} at +{Time.time - startTime:0.000}s.");
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }

        /// <summary>
        /// Records the first switch to the two-hand staff and whether the player started and
        /// completed a cast.
        /// </summary>
        private sealed class StaffCastWatch
        {
            public HeldItemChangedEvent? switched;
            public bool castStarted;
            public bool castCompleted;

            /// <summary>
            /// Once a switch is stored, later batches return at once, so only the first
            /// twoHandStaff change is kept. Within a batch, the scan stops at the first match.
            /// </summary>
            internal void RecordStaffSwitch(IReadOnlyList<ISimEvent> events)
            {
                if (switched.HasValue)
                {
                    return;
                }

                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is HeldItemChangedEvent changed && changed.HeldItemId == "twoHandStaff")
                    {
                        switched = changed;
                        return;
                    }
                }
            }

            /// <summary>
            /// Both flags only ever go from false to true and are never cleared here. Casts by any
            /// caster other than World.PlayerEntityId are ignored.
            /// </summary>
            internal void RecordPlayerCast(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is CastStartedEvent started && started.CasterId == World.PlayerEntityId)
                    {
                        castStarted = true;
                    }

                    if (simEvent is CastCompletedEvent completed && completed.CasterId == World.PlayerEntityId)
                    {
                        castCompleted = true;
                    }
                }
            }
        }

        private sealed class AttackShotScope
        {
            public Cell dummyCell;
            public VisualSmokeController owner;
            public EntityId player;

            /// <summary>
            /// Matches by kind and current cell rather than by id, so an EnemyDummy that moves off
            /// dummyCell stops matching.
            /// </summary>
            internal bool IsDummy(EntitySnapshot e)
            {
                return e.Kind == EntityKind.EnemyDummy && e.CurrentCell == dummyCell;
            }

            /// <summary>
            /// Writes one log line with the warlock rig's last visual state, combat frame fields,
            /// direction and attack timing, tagged with the shot name, frame count and time, so
            /// shots can be lined up with animation state.
            /// </summary>
            internal void LogAttackShot(string shot)
            {
                var rig = owner.warlockRig;
                Debug.Log($"VisualSmokeController: ATTACKSHOT {shot} state={rig.LastVisualState} phase={rig.LastCombatFrame.AttackPhase} hold={rig.LastCombatFrame.HoldPose} stone={rig.LastCombatFrame.StoneAmount:F2} dir={rig.LastResolvedDirection} frame={Time.frameCount} t={Time.time:F3} lastStrike={rig.CombatActions.Attack.LastStrikeAt:F3} nextStrike={rig.CombatActions.Attack.NextPredictedStrikeAt:F3} scale={rig.CombatActions.Attack.Scale:F2}");
            }
        }

        private sealed class SwingCounter
        {
            public int swings;
            public double nextIn;
            public AttackShotScope scope;

            /// <summary>
            /// Counts only swings whose AttackerId is scope.player, so scope must be set before the
            /// first call. nextIn keeps the NextSwingInSeconds of the latest swing. For example,
            /// three swings in one batch leave swings at 3 and nextIn from the third.
            /// </summary>
            internal void RecordSwings(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is BasicAttackSwingEvent swing && swing.AttackerId == scope.player)
                    {
                        swings++;
                        nextIn = swing.NextSwingInSeconds;
                        Debug.Log($"VisualSmokeController: SWING #{swings} t={Time.time:F3} next+{swing.NextSwingInSeconds:F3}");
                    }
                }
            }
        }

        private sealed class AttackLandedWatch
        {
            public Cell dummyCell;
            public bool attackLanded;

            internal bool IsDummy(EntitySnapshot e)
            {
                return e.Kind == EntityKind.EnemyDummy && e.CurrentCell == dummyCell;
            }

            /// <summary>
            /// Any DamageDealtEvent sets the flag, whatever its source or target. IsDummy does the
            /// dummy-cell matching separately.
            /// </summary>
            internal void RecordDamage(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is DamageDealtEvent)
                    {
                        attackLanded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the new dummy id, cell and transform into the shared state, so every helper
        /// holding that same state object reads the rebound dummy afterwards.
        /// </summary>
        private sealed class DummyRebind
        {
            public ArcanistManaCaptureState state;

            internal void Bind(EntityId id, Cell cell, Transform tr)
            {
                state.DummyId = id;
                state.DummyCell = cell;
                state.DummyTransform = tr;
            }
        }

        private sealed class RemoteCastWatch
        {
            public bool remoteCastStarted;
            public bool remoteCastCompleted;
            public VisualSmokeController owner;
            public bool hitOnTeamB;

            /// <summary>
            /// Flags are set by cast events from any caster and stay true once set.
            /// </summary>
            internal void RecordCasts(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is CastStartedEvent)
                    {
                        remoteCastStarted = true;
                    }

                    if (simEvent is CastCompletedEvent)
                    {
                        remoteCastCompleted = true;
                    }
                }
            }

            /// <summary>
            /// A hit counts only if the target's snapshot can still be looked up and is a Team B
            /// player. Damage to entities without a snapshot, to dummies, or to Team A is ignored.
            /// </summary>
            internal void RecordHits(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is DamageDealtEvent damage
                        && owner.simulationRunner.TryGetEntitySnapshot(damage.TargetId, out EntitySnapshot target)
                        && target.Kind == EntityKind.Player
                        && target.Team == Team.B)
                    {
                        hitOnTeamB = true;
                    }
                }
            }
        }

        /// <summary>
        /// Stamps the first ground-cast target cell, the first iceField spawn and the first
        /// iceField expiry, each only once.
        /// </summary>
        private sealed class IceFieldTimeline
        {
            public bool castStarted;
            public float startedAt;
            public bool spawned;
            public float spawnedAt;
            public bool expired;
            public float expiredAt;

            internal void RecordEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    // Only the first target-cell event takes this branch. A later one falls into
                    // the else branch, where neither ground-effect test can match it.
                    if (simEvent is GroundCastTargetCellEvent && !castStarted)
                    {
                        castStarted = true;
                        startedAt = Time.time;
                    }
                    else
                    {
                        if (simEvent is GroundEffectSpawnedEvent spawnedEvent
                            && spawnedEvent.SkillId == "iceField"
                            && !spawned)
                        {
                            spawned = true;
                            spawnedAt = Time.time;
                            // A spawn event cannot also be an expiry, so skipping the expiry test
                            // here changes nothing for this event.
                            continue;
                        }

                        if (simEvent is GroundEffectExpiredEvent expiredEvent
                            && expiredEvent.SkillId == "iceField"
                            && !expired)
                        {
                            expired = true;
                            expiredAt = Time.time;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On the first iceField spawn and expiry, feeds copies of the events into the ground
        /// visuals controller as well as stamping times.
        /// </summary>
        private sealed class IceFieldReplay
        {
            public bool spawned;
            public float spawnedAt;
            public GroundEffectVisualsController groundVisuals;
            public bool expired;
            public float expiredAt;

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is GroundEffectSpawnedEvent spawnedEvent
                        && spawnedEvent.SkillId == "iceField"
                        && !spawned)
                    {
                        spawned = true;
                        spawnedAt = Time.time;
                        // The copy keeps the spawn's owner, team, skill, centre, radius, duration
                        // and shape, but uses id 90001, Everyone visibility and null for the last
                        // argument. It is handed over with an elapsed value of 0.6.
                        if (groundVisuals != null)
                        {
                            groundVisuals.HandleSpawnedWithElapsed(
                                new GroundEffectSpawnedEvent(
                                    90001,
                                    spawnedEvent.OwnerId,
                                    spawnedEvent.OwnerTeam,
                                    spawnedEvent.SkillId,
                                    spawnedEvent.CenterCell,
                                    spawnedEvent.FootprintRadiusCells,
                                    spawnedEvent.DurationSeconds,
                                    EventVisibility.Everyone,
                                    spawnedEvent.Shape,
                                    null),
                                0.6);
                        }

                        continue;
                    }

                    // The replayed expiry reuses id 90001, so both replayed events carry one id
                    // whatever the original ids were.
                    if (simEvent is GroundEffectExpiredEvent expiredEvent
                        && expiredEvent.SkillId == "iceField"
                        && !expired)
                    {
                        expired = true;
                        expiredAt = Time.time;
                        // With no groundVisuals assigned, only the flag and timestamp change.
                        if (groundVisuals != null)
                        {
                            groundVisuals.HandleEventsForTests(new ISimEvent[]
                            {
                                new GroundEffectExpiredEvent(
                                    90001,
                                    expiredEvent.SkillId,
                                    expiredEvent.CenterCell,
                                    expiredEvent.OwnerId,
                                    expiredEvent.OwnerTeam,
                                    EventVisibility.Everyone)
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Watches the player's barrier cast and spawn, the first blocked hit, and the dummy's
        /// barrier hit count and expiry. It also moves the camera focus object.
        /// </summary>
        private sealed class BarrierCapture
        {
            public EntityId playerId;
            public GameObject focusGo;
            public VisualSmokeController owner;
            public float spawnedAt;
            public int? lastSpawnId;
            public float blockedAt;
            public Cell dummyCell;
            public int? dummyBarrierId;
            public int hitsSeen;
            public int hitsLimit;
            public float expiredAt;

            internal bool IsPlayer(EntitySnapshot e)
            {
                return e.Id == playerId;
            }

            /// <summary>
            /// Matches on id only, exactly as IsPlayer does.
            /// </summary>
            internal bool IsPlayerSnapshot(EntitySnapshot e)
            {
                return e.Id == playerId;
            }

            /// <summary>
            /// Puts the focus object at the cell's world centre with height 0, then resets the
            /// owner's camera rig to its default.
            /// </summary>
            internal void FocusOn(Cell c)
            {
                focusGo.transform.position = GridWorldMapping.CellCenterToWorld(c, 0f);
                owner.cameraRig.ResetToDefault();
            }

            /// <summary>
            /// spawnedAt and lastSpawnId are overwritten by each barrier spawn, so they describe
            /// the latest barrier from any owner.
            /// </summary>
            internal void RecordBarrierEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is CastStartedEvent started && started.SkillId == "barrier")
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeBarrierVfx CastStartedEvent at Time.time {Time.time:0.000} (castAt-relative).");
                    }

                    if (simEvent is GroundEffectSpawnedEvent spawned && spawned.SkillId == "barrier")
                    {
                        spawnedAt = Time.time;
                        lastSpawnId = spawned.GroundEffectId;
                        Debug.Log($"VisualSmokeController: -visualSmokeBarrierVfx spawn at Time.time {Time.time:0.000}.");
                    }

                    // Records only while blockedAt is negative, so the builder must start it below
                    // zero. The first blocked hit from any ground effect is then kept, and later
                    // ones leave it unchanged. A start of 0 would record nothing.
                    if (simEvent is GroundEffectBlockedHitEvent && blockedAt < 0f)
                    {
                        blockedAt = Time.time;
                    }
                }
            }

            internal bool IsDummy(EntitySnapshot e)
            {
                return e.Kind == EntityKind.EnemyDummy && e.CurrentCell == dummyCell;
            }

            /// <summary>
            /// While dummyBarrierId is null, the id comparisons are false and no hits or expiry are
            /// recorded.
            /// </summary>
            internal void RecordDummyBarrierEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is GroundEffectBlockedHitEvent blocked
                        && blocked.GroundEffectId == dummyBarrierId)
                    {
                        // hitsLimit takes the BlockedHitsLimit of the latest matching hit.
                        hitsSeen++;
                        hitsLimit = blocked.BlockedHitsLimit;
                    }

                    // As with blockedAt, expiredAt must start negative for the first expiry of
                    // that barrier to be stamped.
                    if (simEvent is GroundEffectExpiredEvent expired
                        && expired.GroundEffectId == dummyBarrierId
                        && expiredAt < 0f)
                    {
                        expiredAt = Time.time;
                    }
                }
            }
        }

        private sealed class MudsnareWatch
        {
            public bool mudSpawned;
            public float unweaveSpawnedAt;

            /// <summary>
            /// mudSpawned stays true once any mudsnare spawns. unweaveSpawnedAt takes the time of
            /// the latest unweave spawn from any owner.
            /// </summary>
            internal void RecordEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is GroundEffectSpawnedEvent spawned)
                    {
                        if (spawned.SkillId == "mudsnare")
                        {
                            mudSpawned = true;
                        }

                        if (spawned.SkillId == "unweave")
                        {
                            unweaveSpawnedAt = Time.time;
                        }
                    }
                }
            }
        }

        private sealed class MudsnareCapture
        {
            public float spawnedAt;
            public float unweaveAt;
            public float expiredAt;
            public VisualSmokeController owner;
            public EntityId playerId;
            public Cell dummyCell;
            public float t0;
            public string outputDirectory;

            /// <summary>
            /// Each timestamp takes the latest matching event, from any owner, for mudsnare spawn,
            /// unweave spawn and mudsnare expiry.
            /// </summary>
            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is GroundEffectSpawnedEvent spawned)
                    {
                        if (spawned.SkillId == "mudsnare")
                        {
                            spawnedAt = Time.time;
                        }

                        if (spawned.SkillId == "unweave")
                        {
                            unweaveAt = Time.time;
                        }
                    }

                    if (simEvent is GroundEffectExpiredEvent expired && expired.SkillId == "mudsnare")
                    {
                        expiredAt = Time.time;
                    }
                }
            }

            /// <summary>
            /// Waits for the player to walk to column cellX or past it, then takes a shot.
            /// </summary>
            internal IEnumerator WalkShot(string key, int cellX)
            {
                // The loop ends on whichever comes first: 20 seconds pass, the player snapshot
                // cannot be found, or the player's X reaches cellX. A timed-out walk still
                // produces a shot.
                float deadline = Time.time + 20f;
                while (Time.time < deadline
                    && owner.simulationRunner.TryGetEntitySnapshot(playerId, out EntitySnapshot moving)
                    && moving.CurrentCell.X < cellX)
                {
                    yield return null;
                }

                // The 0.15 s pause is in real time, so it does not depend on Time.timeScale. End
                // of frame then lets the rendering settle before the shot.
                yield return new WaitForSecondsRealtime(0.15f);
                yield return new WaitForEndOfFrame();

                // If the snapshot is missing, default gives a Cell of 0,0 in the log line.
                Cell casterCell = owner.simulationRunner.TryGetEntitySnapshot(playerId, out EntitySnapshot caster)
                    ? caster.CurrentCell
                    : default;
                // The elapsed time is measured from t0, which the builder sets; the count of live
                // mud ripples comes from the owner.
                Debug.Log($"VisualSmokeController: Warlock VFX capture {key} caster cell {casterCell.X},{casterCell.Y} dummy {dummyCell.X},{dummyCell.Y} at +{Time.time - t0:0.00}s since the spawn; live ripples {owner.LiveMudRipples()}.");
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }

        private sealed class UnearthCapture
        {
            public Cell dummyCell;
            public float spawnedAt;
            public Transform dummyTransform;
            public VisualSmokeController owner;
            public List<KeyValuePair<string, int[]>> centreBoxes;
            public List<KeyValuePair<string, int[]>> edgeBoxes;
            public string outputDirectory;

            internal bool IsDummy(EntitySnapshot e)
            {
                return e.Kind == EntityKind.EnemyDummy && e.CurrentCell == dummyCell;
            }

            /// <summary>
            /// spawnedAt is overwritten by each unearth spawn from any owner.
            /// </summary>
            internal void RecordEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is GroundEffectSpawnedEvent spawned && spawned.SkillId == "unearth")
                    {
                        spawnedAt = Time.time;
                    }
                }
            }

            /// <summary>
            /// With burstClock true, the wait runs on the oldest GroundBurstController's
            /// DebugOldestElapsed instead of time since startTime. If no controller is found, it
            /// falls back to Time.time - startTime.
            /// </summary>
            internal IEnumerator CaptureAt(string key, float startTime, float at, bool burstClock = false)
            {
                GroundBurstController clock = burstClock
                    ? UnityEngine.Object.FindAnyObjectByType<GroundBurstController>()
                    : null;
                // The controller is looked up once before the loop, so one created afterwards is
                // not picked up by this wait.
                while ((clock != null ? clock.DebugOldestElapsed : Time.time - startTime) < at)
                {
                    yield return null;
                }

                yield return new WaitForEndOfFrame();

                // centreBoxes gets the dummy box and edgeBoxes the player box. Either is skipped
                // when its projection fails, so the two lists can differ in length.
                if (dummyTransform != null && owner.TryGetTransformScreenBox(dummyTransform, out int[] centreBox))
                {
                    centreBoxes.Add(new KeyValuePair<string, int[]>(key, centreBox));
                }

                if (owner.TryGetPlayerScreenBox(out int[] edgeBox))
                {
                    edgeBoxes.Add(new KeyValuePair<string, int[]>(key, edgeBox));
                }

                // The controller is looked up again for the log, whatever the clock choice. The
                // log shows -2 when none exists.
                GroundBurstController burst = UnityEngine.Object.FindAnyObjectByType<GroundBurstController>();
                Debug.Log($"VisualSmokeController: Warlock VFX capture {key} at +{Time.time - startTime:0.000}s (oldest burst visual elapsed {(burst != null ? burst.DebugOldestElapsed : -2f):0.000}).");
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }
    }
}
