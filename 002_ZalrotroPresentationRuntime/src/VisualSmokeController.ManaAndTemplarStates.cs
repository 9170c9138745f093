/*
 * Tracks the outcome of scripted visual smoke scenarios, one small state class per scenario, by
 * scanning batches of simulation events. Each class holds entity ids or cells in public fields and
 * has a watch method that goes through an event list and raises flags, bumps counters or records
 * amounts. Some watch methods also log rejections or status changes. Two classes hold an owner
 * controller and run coroutines that submit commands to its simulation runner, then poll each
 * frame until a field changes, an entity settles or a time limit passes. Those waits end early
 * only if the matching watch method keeps being fed events between frames, because the fields it
 * writes are the signal the coroutine polls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private sealed partial class PetrifyAttemptContext
        {
            /// <summary>
            /// Raises petrifyingLandedThisAttempt when any event in the batch applies
            /// "stonePetrifying" to dummyId. It only ever sets the flag to true and never clears
            /// it, so it stays true from the first match onward.
            /// </summary>
            internal void WatchPetrifying(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is StatusAppliedEvent applied
                        && applied.TargetId == dummyId
                        && applied.StatusId == "stonePetrifying")
                    {
                        petrifyingLandedThisAttempt = true;
                    }
                }
            }

            /// <summary>
            /// Same scan as WatchPetrifying, but for the "stone" status, and it raises stoneLanded
            /// instead.
            /// </summary>
            internal void WatchStone(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is StatusAppliedEvent applied
                        && applied.TargetId == dummyId
                        && applied.StatusId == "stone")
                    {
                        stoneLanded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Holds what the mana burn and mana swap checks saw from localId against dummyId. The ids
        /// and targetCell come from outside this class.
        /// </summary>
        private sealed class ManaScenarioState
        {
            public Cell targetCell;
            public EntityId localId;
            public EntityId dummyId;
            public bool burnLanded;
            public bool burnRejected;
            public SkillRejectReason burnRejectReason;
            public bool swapLanded;

            /// <summary>
            /// Finds the dummy by kind and cell rather than by id, so it matches whichever enemy
            /// dummy stands on targetCell.
            /// </summary>
            internal bool IsTargetDummy(EntitySnapshot e) => e.Kind == EntityKind.EnemyDummy && e.CurrentCell == targetCell;

            /// <summary>
            /// A burn only counts when both caster and target match. A "manaBurn" rejection only
            /// needs the caster to match, and each later rejection in the batch overwrites
            /// burnRejectReason.
            /// </summary>
            internal void OnManaBurnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is ManaBurnCompletedEvent burn
                        && burn.CasterId.Equals(localId)
                        && burn.TargetId.Equals(dummyId))
                    {
                        burnLanded = true;
                        // An event can be only one of the two types, so continue just skips the
                        // rejection test for a completed burn.
                        continue;
                    }

                    if (evt is SkillRejectedEvent rejected
                        && rejected.CasterId.Equals(localId)
                        && rejected.SkillId == "manaBurn")
                    {
                        burnRejected = true;
                        burnRejectReason = rejected.Reason;
                    }
                }
            }

            /// <summary>
            /// Raises swapLanded once a completed swap from localId onto dummyId shows up. The flag
            /// is never cleared.
            /// </summary>
            internal void OnManaSwapEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is ManaSwapCompletedEvent swap
                        && swap.CasterId.Equals(localId)
                        && swap.TargetId.Equals(dummyId))
                    {
                        swapLanded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Records a mana swap from casterId onto allyId, along with the two HasSpAfter flags the
        /// event carried.
        /// </summary>
        private sealed class ManaSwapAllyState
        {
            public EntityId casterId;
            public EntityId allyId;
            public bool swapLanded;
            public bool hasCasterSpAfterSeen;
            public bool hasTargetSpAfterSeen;

            /// <summary>
            /// If several matching swaps arrive in one batch, the two flags keep the values from
            /// the last one.
            /// </summary>
            internal void WatchSwap(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is ManaSwapCompletedEvent swap
                        && swap.CasterId.Equals(casterId)
                        && swap.TargetId.Equals(allyId))
                    {
                        swapLanded = true;
                        hasCasterSpAfterSeen = swap.HasCasterSpAfter;
                        hasTargetSpAfterSeen = swap.HasTargetSpAfter;
                    }
                }
            }
        }

        /// <summary>
        /// Counts every damage event whose attacker is localId, whatever the target. For example, a
        /// batch with hits of 12 and then 15 adds 2 to hits and leaves lastAmount at 15.
        /// </summary>
        private sealed class DamageTallyState
        {
            public EntityId localId;
            public int hits;
            public int lastAmount;

            internal void WatchHits(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is DamageDealtEvent damage && damage.AttackerId.Equals(localId))
                    {
                        hits++;
                        lastAmount = damage.Amount;
                    }
                }
            }
        }

        /// <summary>
        /// spawnCounter counts every "nullGround" ground effect spawn, whoever cast it and wherever
        /// it landed.
        /// </summary>
        private sealed class NullGroundState
        {
            public EntityId idA;
            public int spawnCounter;
            public VisualSmokeController owner;

            /// <summary>
            /// Matches any player entity other than idA.
            /// </summary>
            internal bool IsOtherPlayer(EntitySnapshot e) => e.Kind == EntityKind.Player && !e.Id.Equals(idA);

            internal void WatchSpawns(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is GroundEffectSpawnedEvent spawned && spawned.SkillId == "nullGround")
                    {
                        spawnCounter++;
                    }
                }
            }

            /// <summary>
            /// Saves the counter, submits the cast and yields one frame at a time until the counter
            /// moves or about 20 seconds of frame time have passed. Because the counter is not
            /// filtered, a Null Ground spawn from another caster also ends the wait.
            /// </summary>
            internal IEnumerator CastNullGround(EntityId who, Cell cell)
            {
                int before = spawnCounter;
                owner.simulationRunner.SubmitCommand(new CastSkillAtCellCommand(who, "nullGround", cell));
                // waited adds up Time.deltaTime, which is scaled game time, so the limit follows
                // the game clock rather than wall time.
                for (float waited = 0f; spawnCounter == before && waited < 20f; waited += Time.deltaTime)
                {
                    yield return null;
                }

                // On timeout it only logs a warning. The coroutine still finishes normally, so the
                // caller carries on.
                if (spawnCounter == before)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeNullGroundGap Null Ground at " + cell.X + "," + cell.Y + " never spawned.");
                }
            }
        }

        /// <summary>
        /// rejected stays null until a "heal" rejection for localId arrives. After that it holds
        /// the reason from the latest one.
        /// </summary>
        private sealed class HealCastState
        {
            public EntityId localId;
            public bool castStarted;
            public SkillRejectReason? rejected;

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    // Both type tests run for every event. Because the types differ, at most one
                    // of them matches.
                    if (evt is CastStartedEvent started
                        && started.CasterId.Equals(localId)
                        && started.SkillId == "heal")
                    {
                        castStarted = true;
                    }

                    if (evt is SkillRejectedEvent rejectedEvent
                        && rejectedEvent.CasterId.Equals(localId)
                        && rejectedEvent.SkillId == "heal")
                    {
                        rejected = rejectedEvent.Reason;
                    }
                }
            }
        }

        /// <summary>
        /// Raises castStarted when templar starts casting "cover". It is never cleared here.
        /// </summary>
        private sealed class CoverCastState
        {
            public EntityId templar;
            public bool castStarted;

            internal void WatchCover(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is CastStartedEvent started
                        && started.CasterId.Equals(templar)
                        && started.SkillId == "cover")
                    {
                        castStarted = true;
                    }
                }
            }
        }

        /// <summary>
        /// Splits the enemy's damage by where it landed. A hit on templar counts as redirected, and
        /// a hit on any other target counts as a hit on the ally.
        /// </summary>
        private sealed class CoverRedirectState
        {
            public EntityId enemy;
            public EntityId templar;
            public int redirectedToTemplar;
            public int hitOnAlly;
            public int linksApplied;

            internal void WatchRedirects(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is DamageDealtEvent damage && damage.AttackerId.Equals(enemy))
                    {
                        if (damage.TargetId.Equals(templar))
                        {
                            redirectedToTemplar++;
                        }
                        else
                        {
                            hitOnAlly++;
                        }
                    }

                    // Counts every link application in the batch, with no filter on caster or
                    // target.
                    if (evt is LinkAppliedEvent)
                    {
                        linksApplied++;
                    }

                    // Logs rejections from any caster, not just the templar or the enemy.
                    if (evt is SkillRejectedEvent rejected)
                    {
                        Debug.Log("VisualSmokeController: -visualSmokeTemplarCover rejected " + rejected.SkillId + " " + rejected.Reason + ".");
                    }
                }
            }
        }

        /// <summary>
        /// lastBlockSkill takes the skill of the latest AttackBlockedEvent from any attacker, while
        /// hits counts only damage dealt by enemy.
        /// </summary>
        private sealed class BlockState
        {
            public string lastBlockSkill;
            public EntityId enemy;
            public int hits;

            internal void WatchBlocks(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is AttackBlockedEvent blocked)
                    {
                        lastBlockSkill = blocked.SkillId;
                    }

                    if (evt is DamageDealtEvent damage && damage.AttackerId.Equals(enemy))
                    {
                        hits++;
                    }

                    if (evt is SkillRejectedEvent rejected)
                    {
                        Debug.Log("VisualSmokeController: -visualSmokeTemplarBlock rejected " + rejected.SkillId + " " + rejected.Reason + ".");
                    }
                }
            }
        }

        /// <summary>
        /// Tells reflected damage apart from the enemy's own hits. A Reflect-source event that
        /// targets enemy counts only as a reflect.
        /// </summary>
        private sealed class MirrorState
        {
            public EntityId enemy;
            public int reflects;
            public int hits;

            internal void WatchReflects(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is DamageDealtEvent damage)
                    {
                        // The else-if means a reflect event is never also counted in hits, even if
                        // its AttackerId is enemy. Any other damage by enemy counts as a hit.
                        if (damage.Source == DamageSource.Reflect && damage.TargetId.Equals(enemy))
                        {
                            reflects++;
                        }
                        else if (damage.AttackerId.Equals(enemy))
                        {
                            hits++;
                        }
                    }

                    if (evt is SkillRejectedEvent rejected)
                    {
                        Debug.Log("VisualSmokeController: -visualSmokeTemplarMirror rejected " + rejected.SkillId + " " + rejected.Reason + ".");
                    }
                }
            }
        }

        /// <summary>
        /// hits collects entries formatted as "amount@gapms", one for each damage event from
        /// localId. The hits list is not created here, so it must be set before WatchHits runs.
        /// </summary>
        private sealed class SharpenFlurryState
        {
            public Cell dummyCell;
            public EntityId localId;
            public List<string> hits;
            public double lastHitAt;

            internal bool IsDummy(EntitySnapshot e) => e.Kind == EntityKind.EnemyDummy && e.CurrentCell == dummyCell;

            internal void WatchHits(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is DamageDealtEvent damage && damage.AttackerId.Equals(localId))
                    {
                        double now = Time.realtimeSinceStartupAsDouble;
                        // A negative lastHitAt marks that there was no earlier hit, so the first
                        // entry shows a 0 ms gap. For example, 30 damage, then 32 damage 0.45 s
                        // later, gives "30@0ms" and "32@450ms". Hits in the same batch share one
                        // now value, so their gaps read 0 ms.
                        double gapMs = lastHitAt < 0d ? 0d : (now - lastHitAt) * 1000d;
                        hits.Add(string.Format("{0}@{1:0}ms", damage.Amount, gapMs));
                        lastHitAt = now;
                    }

                    if (evt is StatusAppliedEvent applied && applied.TargetId.Equals(localId))
                    {
                        // The {1:0} format rounds the duration to whole seconds in the log.
                        Debug.Log(string.Format("VisualSmokeController: -visualSmokeTemplarSharpenFlurry status applied {0} for {1:0}s.", applied.StatusId, applied.DurationSeconds));
                    }

                    if (evt is SkillRejectedEvent rejected)
                    {
                        Debug.Log("VisualSmokeController: -visualSmokeTemplarSharpenFlurry rejected " + rejected.SkillId + " " + rejected.Reason + ".");
                    }
                }
            }
        }

        /// <summary>
        /// Records each damage amount from localId as a string, and logs statuses applied to and
        /// expiring from localId, with the reason each one ended.
        /// </summary>
        private sealed class BerserkState
        {
            public Cell dummyCell;
            public EntityId localId;
            public List<string> hits;

            internal bool IsDummy(EntitySnapshot e) => e.Kind == EntityKind.EnemyDummy && e.CurrentCell == dummyCell;

            internal void WatchHits(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is DamageDealtEvent damage && damage.AttackerId.Equals(localId))
                    {
                        // The hits list is not created here, so the caller has to supply it.
                        hits.Add(damage.Amount.ToString());
                    }

                    if (evt is StatusAppliedEvent applied && applied.TargetId.Equals(localId))
                    {
                        Debug.Log("VisualSmokeController: -visualSmokeTemplarBerserk status applied " + applied.StatusId + ".");
                    }

                    if (evt is StatusExpiredEvent expired && expired.TargetId.Equals(localId))
                    {
                        Debug.Log("VisualSmokeController: -visualSmokeTemplarBerserk status ended " + expired.StatusId + " (" + expired.Reason + ").");
                    }

                    if (evt is SkillRejectedEvent rejected)
                    {
                        Debug.Log("VisualSmokeController: -visualSmokeTemplarBerserk rejected " + rejected.SkillId + " " + rejected.Reason + ".");
                    }
                }
            }
        }

        /// <summary>
        /// Watches the dummy's casts to see whether a cast it started was later interrupted. Both
        /// flags are only ever raised.
        /// </summary>
        private sealed class TrashTalkState
        {
            public Cell targetCell;
            public EntityId dummyId;
            public bool dummyCastStarted;
            public bool interrupted;

            internal bool IsDummy(EntitySnapshot e) => e.Kind == EntityKind.EnemyDummy && e.CurrentCell == targetCell;

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    // Compares ids with == rather than Equals, unlike most of the other watchers.
                    if (evt is CastStartedEvent started && started.CasterId == dummyId)
                    {
                        dummyCastStarted = true;
                        Debug.Log("VisualSmokeController: -visualSmokeTemplarTrashTalk dummy cast started " + started.SkillId + ".");
                    }

                    if (evt is CastInterruptedEvent castInterrupted && castInterrupted.CasterId == dummyId)
                    {
                        interrupted = true;
                        Debug.Log("VisualSmokeController: -visualSmokeTemplarTrashTalk dummy cast interrupted " + castInterrupted.SkillId + ".");
                    }

                    // Logs status applications on every target, not just the dummy, to show what
                    // was applied to whom and for how long.
                    if (evt is StatusAppliedEvent applied)
                    {
                        Debug.Log(string.Format("VisualSmokeController: -visualSmokeTemplarTrashTalk status applied {0} on {1} for {2:0}s.", applied.StatusId, applied.TargetId.Value, applied.DurationSeconds));
                    }

                    if (evt is SkillRejectedEvent rejected)
                    {
                        Debug.Log("VisualSmokeController: -visualSmokeTemplarTrashTalk rejected " + rejected.SkillId + " " + rejected.Reason + ".");
                    }
                }
            }
        }

        /// <summary>
        /// The timestamps hold Time.time from the latest matching spirit event. Fields set to 0 at
        /// construction keep that value until an event arrives. The box lists pair a shot key with
        /// screen boxes found by the owner.
        /// </summary>
        private sealed class AsceticSpiritsVfxState
        {
            public EntityId playerId;
            public VisualSmokeController owner;
            public float gatheredAt;
            public float convergedAt;
            public EntityId enemyAscetic;
            public float enemyConvergedAt;
            public List<KeyValuePair<string, int[]>> boxes;
            public List<KeyValuePair<string, int[]>> enemyBoxes;
            public string outputDirectory;

            /// <summary>
            /// MatchesPlayer and IsPlayer test the same thing: whether the snapshot id is playerId.
            /// </summary>
            internal bool MatchesPlayer(EntitySnapshot e) => e.Id == playerId;

            internal bool IsPlayer(EntitySnapshot e) => e.Id == playerId;

            /// <summary>
            /// Submits the move, then checks every frame for up to about 14 seconds of frame time
            /// whether the entity has stopped on the target cell. The check runs before the first
            /// yield, so an entity that is already still on that cell ends the coroutine at once. A
            /// timeout ends it without any warning.
            /// </summary>
            internal IEnumerator MoveAndSettle(EntityId id, Cell cell)
            {
                owner.simulationRunner.SubmitCommand(new MoveCommand(id, cell));
                for (float waited = 0f; waited < 14f; waited += Time.deltaTime)
                {
                    if (owner.simulationRunner.TryGetEntitySnapshot(id, out EntitySnapshot snapshot)
                        && !snapshot.IsMoving
                        && snapshot.CurrentCell.Equals(cell))
                    {
                        break;
                    }

                    yield return null;
                }
            }

            /// <summary>
            /// Keeps the time of the latest Gathered and Converged changes for the player, and of
            /// the latest Converged change for enemyAscetic. Player matches are tested first in the
            /// else-if chain.
            /// </summary>
            internal void WatchSpirits(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is CounterChangedEvent counterChanged)
                    {
                        if (counterChanged.TargetId.Equals(playerId) && counterChanged.Reason == SpiritChangeReason.Gathered)
                        {
                            gatheredAt = Time.time;
                        }
                        else if (counterChanged.TargetId.Equals(playerId) && counterChanged.Reason == SpiritChangeReason.Converged)
                        {
                            convergedAt = Time.time;
                        }
                        else if (counterChanged.TargetId.Equals(enemyAscetic) && counterChanged.Reason == SpiritChangeReason.Converged)
                        {
                            enemyConvergedAt = Time.time;
                        }
                    }
                    else if (evt is SkillRejectedEvent rejected)
                    {
                        Debug.Log("VisualSmokeController: -visualSmokeAsceticVfx --shot=spirits rejected " + rejected.SkillId + " " + rejected.Reason + ".");
                    }
                }
            }

            /// <summary>
            /// Waits for the end of the frame so the rendered frame is finished before the screen
            /// boxes are read and the shot is saved.
            /// </summary>
            internal IEnumerator CaptureShot(string key)
            {
                yield return new WaitForEndOfFrame();
                // A box is added only when its lookup succeeds. The two lists can end up with
                // different lengths, and the screenshot is saved either way.
                if (owner.TryGetPlayerScreenBox(out int[] playerBox))
                {
                    boxes.Add(new KeyValuePair<string, int[]>(key, playerBox));
                }

                if (owner.CantorTryGetScreenBox(enemyAscetic, playerId, out int[] enemyBox, false))
                {
                    enemyBoxes.Add(new KeyValuePair<string, int[]>(key, enemyBox));
                }

                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }

            /// <summary>
            /// Turns the skill's delay into seconds and adds a 0.3 s margin. If Skills is null or
            /// the id is missing, it uses 3000 ms. For example, a 1500 ms delay gives 1.8 s, and an
            /// unknown skill gives 3.3 s.
            /// </summary>
            internal float SkillDelaySeconds(string skillId)
            {
                float delayMs = owner.simulationRunner.Skills != null && owner.simulationRunner.Skills.TryGetValue(skillId, out SkillDefinition skill)
                    ? (float)skill.SkillDelayMs
                    : 3000f;
                return delayMs / 1000f + 0.3f;
            }

            /// <summary>
            /// Each getter reads its field when called, so it returns whatever WatchSpirits last
            /// wrote. GetGatheredAtAgain returns the same field as GetGatheredAt.
            /// </summary>
            internal float GetGatheredAt() => gatheredAt;

            internal float GetGatheredAtAgain() => gatheredAt;

            internal float GetConvergedAt() => convergedAt;

            internal float GetEnemyConvergedAt() => enemyConvergedAt;
        }

        /// <summary>
        /// Collects the damage amounts from localId, counts knockbacks and knockback collisions,
        /// and sets castDone when localId completes a cast. The counters never reset here, so
        /// hitsThisCast covers one cast only if the caller clears it between casts.
        /// </summary>
        private sealed class SweepingBlowState
        {
            public Cell dummyCell;
            public EntityId localId;
            public List<int> hitsThisCast;
            public int pushes;
            public VisualSmokeController owner;
            public int collisions;
            public bool castDone;

            internal bool IsDummy(EntitySnapshot e) => e.Kind == EntityKind.EnemyDummy && e.CurrentCell == dummyCell;

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is DamageDealtEvent damage && damage.AttackerId.Equals(localId))
                    {
                        hitsThisCast.Add(damage.Amount);
                        Debug.Log("VisualSmokeController: -visualSmokeTemplarSweepingBlow hit " + damage.Amount + " on " + damage.TargetCell + ".");
                    }

                    // Counts every knockback in the batch, whatever its source.
                    if (evt is KnockedBackEvent knocked)
                    {
                        pushes++;
                        // The templar's cell is read from the live simulation state when this
                        // runs, after the batch was produced, so it can differ from where the
                        // templar stood when the push happened.
                        Debug.Log("VisualSmokeController: -visualSmokeTemplarSweepingBlow pushed " + knocked.From + " -> " + knocked.To + " (Templar at " + owner.simulationRunner.Sim.State.GetEntity(localId).CurrentCell + ").");
                    }

                    if (evt is KnockbackCollisionEvent collision)
                    {
                        collisions++;
                        Debug.Log("VisualSmokeController: -visualSmokeTemplarSweepingBlow collision " + collision.Blocker + " at " + collision.AtCell + ".");
                    }

                    // Any cast completed by localId sets castDone, not only a sweeping blow.
                    if (evt is CastCompletedEvent completed && completed.CasterId.Equals(localId))
                    {
                        castDone = true;
                    }

                    if (evt is SkillRejectedEvent rejected)
                    {
                        Debug.Log("VisualSmokeController: -visualSmokeTemplarSweepingBlow rejected " + rejected.SkillId + " " + rejected.Reason + ".");
                    }
                }
            }
        }
    }
}
