/*
 * Nested helper classes for the smoke controller, each fed batches of simulation events through an
 * OnTickEvents or OnEventsDrained handler. Each one turns the events it cares about into flags,
 * counters, timestamps, log lines or collected event lists. The smoke routine that owns an
 * observer reads those results after the simulation has run. Several observers also reach back
 * through their owner to poll entity snapshots from the simulation runner, or run coroutines that
 * submit moves, wait for casts and capture frames. None of them creates its own lists or ids, so
 * every List field and EntityId must be assigned before the first batch arrives, or adding to the
 * list throws.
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
        /// <summary>
        /// Watches a cover scenario. It notes when the warlock is covered and when the coverer
        /// gains a mirror shield. It splits the attacker's skill damage into hits on the coverer
        /// and hits on the warlock, counts reflected damage back onto the attacker, and logs
        /// knockbacks and rejections.
        /// </summary>
        private sealed class StaleSmokeStatusObserver
        {
            public EntityId warlock;
            public bool linkSeen;
            public EntityId coverer;
            public bool mirrorSeen;
            public EntityId attacker;
            public int coveredHits;
            /// <summary>
            /// Shared text log filled by the handler with one line per notable hit, reflect,
            /// knockback or rejection.
            /// </summary>
            public List<string> log;
            public int warlockHits;
            public int reflects;
            public int pushes;
            /// <summary>
            /// Needed only by CellOf to reach the simulation runner.
            /// </summary>
            public VisualSmokeController owner;

            public void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    // These two status checks are separate if statements rather than an else
                    // chain, so each event is tested against both; the differing status ids keep
                    // one event from setting both flags.
                    if (simEvent is StatusAppliedEvent status && status.StatusId == "cover"
                        && status.TargetId.Equals(warlock))
                    {
                        linkSeen = true;
                    }

                    if (simEvent is StatusAppliedEvent mirror && mirror.StatusId == "mirrorShield"
                        && mirror.TargetId.Equals(coverer))
                    {
                        mirrorSeen = true;
                    }

                    // A skill hit from the attacker on any third entity enters this branch but
                    // matches neither inner case. It is therefore dropped, and the else-if
                    // branches below are not tried for it.
                    if (simEvent is DamageDealtEvent damage && damage.Source == DamageSource.Skill
                        && damage.AttackerId.Equals(attacker))
                    {
                        if (damage.TargetId.Equals(coverer))
                        {
                            coveredHits++;
                            log.Add($"Sweeping Blow hit on {damage.TargetId.Value} amount={damage.Amount}");
                        }
                        else if (damage.TargetId.Equals(warlock))
                        {
                            warlockHits++;
                        }
                    }
                    else if (simEvent is DamageDealtEvent reflect && reflect.Source == DamageSource.Reflect
                        && reflect.TargetId.Equals(attacker))
                    {
                        reflects++;
                        log.Add($"Reflect on {reflect.TargetId.Value} amount={reflect.Amount}");
                    }
                    else if (simEvent is KnockedBackEvent knock)
                    {
                        pushes++;
                        log.Add($"KnockedBack target={knock.TargetId.Value} {knock.From}->{knock.To}");
                    }
                    else if (simEvent is SkillRejectedEvent rejected)
                    {
                        log.Add($"rejected {rejected.SkillId} {rejected.Reason}");
                    }
                }
            }

            /// <summary>
            /// Returns the entity's current cell from a fresh snapshot, or default(Cell) when the
            /// runner has no snapshot for the id. A caller cannot tell a missing entity from one
            /// standing on the default cell.
            /// </summary>
            public Cell CellOf(EntityId id)
            {
                return owner.simulationRunner.TryGetEntitySnapshot(id, out EntitySnapshot snapshot)
                    ? snapshot.CurrentCell
                    : default;
            }
        }

        /// <summary>
        /// Records each heal cast start and every skill rejection as readable lines in seen.
        /// capturePending rises by one per heal cast start and is never lowered here.
        /// </summary>
        private sealed class AsceticRiteProgressObserver
        {
            public List<string> seen;
            public int capturePending;
            public void OnTickEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is CastStartedEvent cs && cs.SkillId == "heal")
                    {
                        // TargetId is nullable, so the target's raw value is printed when present
                        // and -1 stands in for a targetless cast.
                        seen.Add($"heal cast started by {cs.CasterId.Value} target {(cs.TargetId.HasValue ? cs.TargetId.Value.Value : -1)}");
                        capturePending++;
                    }
                    if (e is SkillRejectedEvent rejected)
                    {
                        seen.Add($"rejected {rejected.SkillId} {rejected.Reason}");
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the most recent heal performed by the local entity and the moment it landed. If
        /// one batch holds several such heals, the last one overwrites the earlier ones.
        /// </summary>
        private sealed class LocalAsceticRiteObserver
        {
            public EntityId localId;
            /// <summary>
            /// Stays null until the first matching heal arrives, so null means no heal has
            /// completed yet.
            /// </summary>
            public HealedEvent? healed;
            public float completedAt;
            public void OnTickEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is HealedEvent h && h.CasterId.Equals(localId))
                    {
                        healed = h;
                        // Unscaled time is unaffected by Time.timeScale, so this timestamp keeps
                        // advancing even if the game is slowed or paused.
                        completedAt = Time.unscaledTime;
                    }
                }
            }
        }

        /// <summary>
        /// Collects every heal event regardless of caster or target, in arrival order.
        /// </summary>
        private sealed class StaleSmokeHealObserver
        {
            public List<HealedEvent> heals;
            public void OnTickEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is HealedEvent h)
                    {
                        heals.Add(h);
                    }
                }
            }
        }

        /// <summary>
        /// Tracks a freeze landing on the ally and every status that later expires on that ally.
        /// The cured list is not limited to freeze, so other expirations on the ally are collected
        /// too.
        /// </summary>
        private sealed class StaleSmokeCleanseObserver
        {
            public EntityId allyId;
            public bool frozenSeen;
            public List<StatusExpiredEvent> cured;
            public void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is StatusAppliedEvent s && s.TargetId.Equals(allyId) && s.StatusId == "freeze")
                    {
                        frozenSeen = true;
                    }
                    if (e is StatusExpiredEvent x && x.TargetId.Equals(allyId))
                    {
                        cured.Add(x);
                    }
                }
            }
        }

        /// <summary>
        /// Looks for a status on the ally whose id equals skillId, so the skill id doubles as the
        /// status id. Every match is appended, and haloSeen stays true once set.
        /// </summary>
        private sealed class StaleSmokeHaloApplyObserver
        {
            public EntityId allyId;
            public string skillId;
            public bool haloSeen;
            public List<StatusAppliedEvent> applied;
            public void OnTickEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is StatusAppliedEvent s && s.TargetId.Equals(allyId) && s.StatusId == skillId)
                    {
                        haloSeen = true;
                        applied.Add(s);
                    }
                }
            }
        }

        /// <summary>
        /// Follows a sanctified shield on the ally through application, each absorb and its expiry.
        /// Absorbs are collected for any shield absorb event on the ally, whatever status produced
        /// it.
        /// </summary>
        private sealed class StaleSmokeShieldObserver
        {
            public EntityId allyId;
            public bool shieldSeen;
            public List<ShieldAbsorbedEvent> absorbed;
            public List<StatusExpiredEvent> expired;
            public void OnTickEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is StatusAppliedEvent s && s.TargetId.Equals(allyId) && s.StatusId == "sanctifiedShield")
                    {
                        shieldSeen = true;
                    }
                    else if (e is ShieldAbsorbedEvent a && a.TargetId.Equals(allyId))
                    {
                        absorbed.Add(a);
                    }
                    else if (e is StatusExpiredEvent x && x.TargetId.Equals(allyId) && x.StatusId == "sanctifiedShield")
                    {
                        expired.Add(x);
                    }
                }
            }
        }

        private sealed partial class StaleSmokeEgoObserver
        {
            public EntityId playerId;
            public VisualSmokeController owner;
            public float gatheredAt;
            public float convergedAt;
            public string shot;
            public List<KeyValuePair<string, int[]>> boxes;
            public string outputDirectory;
            public CounterVisualsController counterVisuals;

            /// <summary>
            /// IsPlayer, IsPlayerSnapshot and IsLocalPlayer all apply the same id comparison
            /// against playerId.
            /// </summary>
            public bool IsPlayer(EntitySnapshot e) { return e.Id == playerId; }
            public bool IsPlayerSnapshot(EntitySnapshot e) { return e.Id == playerId; }

            /// <summary>
            /// Submits one move and then polls once per frame until the snapshot shows the entity
            /// standing still on the target cell. The loop gives up after 14 seconds of scaled
            /// frame time. Reaching the limit simply ends the coroutine without any log.
            /// </summary>
            public IEnumerator WalkTo(EntityId id, Cell cell)
            {
                owner.simulationRunner.SubmitCommand(new MoveCommand(id, cell));
                for (float waited = 0f; waited < 14f; waited += Time.deltaTime)
                {
                    if (owner.simulationRunner.TryGetEntitySnapshot(id, out EntitySnapshot snap)
                        && !snap.IsMoving && snap.CurrentCell.Equals(cell))
                    {
                        break;
                    }
                    yield return null;
                }
            }

            /// <summary>
            /// Stamps the scaled game time of the player's latest Gathered and Converged counter
            /// changes. A later event of the same reason overwrites the earlier stamp. Other
            /// counter reasons and other entities are ignored.
            /// </summary>
            public void OnTickEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is CounterChangedEvent gain && gain.TargetId.Equals(playerId))
                    {
                        if (gain.Reason == SpiritChangeReason.Gathered)
                        {
                            // WaitForReading treats NaN as "not yet happened". These fields must
                            // therefore be set to NaN before such a wait, or the default 0 ends
                            // the wait at once.
                            gatheredAt = Time.time;
                        }
                        else if (gain.Reason == SpiritChangeReason.Converged)
                        {
                            convergedAt = Time.time;
                        }
                    }
                    else if (e is SkillRejectedEvent rejected)
                    {
                        UnityEngine.Debug.Log($"{nameof(VisualSmokeController)}: -visualSmokeAsceticVfx --shot={shot} rejected {rejected.SkillId} {rejected.Reason}.");
                    }
                }
            }

            /// <summary>
            /// Waiting for end of frame lets rendering finish before the screen box is read and the
            /// image is written. The box is recorded only when the owner can find one. The PNG
            /// named after the key is saved in outputDirectory either way.
            /// </summary>
            public IEnumerator SaveFrame(string key)
            {
                yield return new WaitForEndOfFrame();
                if (owner.TryGetPlayerScreenBox(out int[] box))
                {
                    boxes.Add(new KeyValuePair<string, int[]>(key, box));
                }
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }

            /// <summary>
            /// Saves the frame as is, then again as "clear-" plus the key with the debug cast
            /// visuals hidden. The Hidden flag is set back to false only if the coroutine runs to
            /// its end.
            /// </summary>
            public IEnumerator SaveAspectFrames(string key)
            {
                yield return SaveFrame(key);
                counterVisuals.DebugCastVisuals.Hidden = true;
                yield return SaveFrame("clear-" + key);
                counterVisuals.DebugCastVisuals.Hidden = false;
            }

            /// <summary>
            /// Polls the player's snapshot each frame until it is casting skillId with CastProgress
            /// at or above minProgress. On timeout it only logs a warning and finishes normally, so
            /// the caller carries on either way.
            /// </summary>
            public IEnumerator WaitForInvocationProgress(string skillId, float minProgress, float timeout)
            {
                for (float waited = 0f; waited < timeout; waited += Time.deltaTime)
                {
                    if (owner.simulationRunner.TryGetEntitySnapshot(playerId, out EntitySnapshot snap)
                        && snap.IsCasting && snap.CastingSkillId == skillId && snap.CastProgress >= minProgress)
                    {
                        yield break;
                    }
                    yield return null;
                }
                UnityEngine.Debug.LogWarning($"{nameof(VisualSmokeController)}: -visualSmokeAsceticVfx --shot={shot}: " +
                          $"{skillId} never reached progress {minProgress} within {timeout} s.");
            }

            /// <summary>
            /// Calls read each frame until it returns a non-NaN value or the scaled wait exceeds
            /// timeout. read is then called once more to decide whether to warn, so it is evaluated
            /// at least twice.
            /// </summary>
            public IEnumerator WaitForReading(Func<float> read, string what, float timeout)
            {
                for (float waited = 0f; float.IsNaN(read()) && waited < timeout; waited += Time.deltaTime)
                {
                    yield return null;
                }

                if (float.IsNaN(read()))
                {
                    UnityEngine.Debug.LogWarning($"{nameof(VisualSmokeController)}: -visualSmokeAsceticVfx --shot={shot}: " +
                              $"'{what}' never happened within {timeout} s.");
                }
            }
            /// <summary>
            /// Converts the skill's SkillDelayMs to seconds and adds a 0.3 s margin. It falls back
            /// to 3000 ms when there is no skill table or the id is absent. For example, 1200 ms
            /// gives 1.2 + 0.3 = 1.5 s, and a missing skill gives 3.3 s.
            /// </summary>
            public float TransitionDelay(string skillId)
            {
                return (owner.simulationRunner.Skills != null &&
                    owner.simulationRunner.Skills.TryGetValue(skillId, out SkillDefinition skill)
                        ? (float)skill.SkillDelayMs
                        : 3000f) / 1000f + 0.3f;
            }

            /// <summary>
            /// These getters expose the timestamps as methods so they can be passed directly as the
            /// read delegate of WaitForReading. StartTime and GatheredAtValue return the same field
            /// as GatheredAt.
            /// </summary>
            public float StartTime() { return gatheredAt; }
            public float GatheredAt() { return gatheredAt; }
            public float GatheredAtValue() { return gatheredAt; }
            public bool IsLocalPlayer(EntitySnapshot e) { return e.Id == playerId; }
            public float ConvergedAt() { return convergedAt; }
        }

        /// <summary>
        /// Follows the warlock's iceField casts and the quickeningRite status on the warlock. Cast
        /// starts and status expiries are kept as events, while completions are only counted.
        /// Completions count whether or not the cast fizzled.
        /// </summary>
        private sealed class StaleSmokeQuickeningObserver
        {
            public EntityId warlockId;
            public List<CastStartedEvent> blizzardStarts;
            public int completed;
            public bool riteSeen;
            public List<StatusExpiredEvent> expired;
            public void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is CastStartedEvent started && started.CasterId.Equals(warlockId) && started.SkillId == "iceField")
                    {
                        blizzardStarts.Add(started);
                    }
                    else if (e is CastCompletedEvent done && done.CasterId.Equals(warlockId) && done.SkillId == "iceField")
                    {
                        completed++;
                    }
                    else if (e is StatusAppliedEvent s && s.TargetId.Equals(warlockId) && s.StatusId == "quickeningRite")
                    {
                        riteSeen = true;
                    }
                    else if (e is StatusExpiredEvent x && x.TargetId.Equals(warlockId) && x.StatusId == "quickeningRite")
                    {
                        expired.Add(x);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the doublePenanceMark status on one enemy. Every damage event on that enemy is
        /// collected, whatever its source or attacker, so hits both before and after the mark are
        /// included.
        /// </summary>
        private sealed class StaleSmokePenanceObserver
        {
            public EntityId enemyId;
            public bool markSeen;
            public List<DamageDealtEvent> hits;
            public List<StatusExpiredEvent> expired;
            public void OnTickEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is StatusAppliedEvent s && s.TargetId.Equals(enemyId) && s.StatusId == "doublePenanceMark")
                    {
                        markSeen = true;
                    }
                    else if (e is DamageDealtEvent d && d.TargetId.Equals(enemyId))
                    {
                        hits.Add(d);
                    }
                    else if (e is StatusExpiredEvent x && x.TargetId.Equals(enemyId) && x.StatusId == "doublePenanceMark")
                    {
                        expired.Add(x);
                    }
                }
            }
        }

        /// <summary>
        /// Notes whether the local entity finished weightOfSin without fizzling and whether the
        /// dummy picked up slowMove. Only the Id of dummySnapshot is read here, to match the status
        /// target.
        /// </summary>
        private sealed class StaleSmokeWeightObserver
        {
            public EntityId localId;
            public bool completed;
            public EntitySnapshot dummySnapshot;
            public bool slowSeen;
            public void OnTickEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    // Fizzled completions are skipped, so completed means the cast really
                    // resolved.
                    if (e is CastCompletedEvent cast && cast.CasterId.Equals(localId)
                        && cast.SkillId == "weightOfSin" && !cast.Fizzled)
                    {
                        completed = true;
                    }
                    if (e is StatusAppliedEvent applied && applied.TargetId.Equals(dummySnapshot.Id)
                        && applied.StatusId == "slowMove")
                    {
                        slowSeen = true;
                    }
                    if (e is SkillRejectedEvent rejectedWoS && rejectedWoS.CasterId.Equals(localId)
                        && rejectedWoS.SkillId == "weightOfSin")
                    {
                        UnityEngine.Debug.Log($"{nameof(VisualSmokeController)}: -visualSmokeCantorWeightOfSin rejection {rejectedWoS.Reason}.");
                    }
                }
            }
        }

        /// <summary>
        /// Flags any non-fizzled divineHaste completion and any divineHaste status application,
        /// from any caster on any target, and logs divineHaste rejections.
        /// </summary>
        private sealed class StaleSmokeHasteObserver
        {
            public bool hasteCompleted;
            public bool hasteApplied;
            public void OnTickEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is CastCompletedEvent done && done.SkillId == "divineHaste" && !done.Fizzled)
                    {
                        hasteCompleted = true;
                    }
                    if (e is StatusAppliedEvent applied && applied.StatusId == "divineHaste")
                    {
                        hasteApplied = true;
                    }
                    if (e is SkillRejectedEvent reject && reject.SkillId == "divineHaste")
                    {
                        UnityEngine.Debug.Log($"{nameof(VisualSmokeController)}: -visualSmokeCantorSpeedOnline rejection {reject.Reason}.");
                    }
                }
            }
        }

        /// <summary>
        /// Polling helpers for a requiem scenario. They query snapshots on demand rather than
        /// consuming events.
        /// </summary>
        private sealed class StaleSmokeRequiemObserver
        {
            public VisualSmokeController owner;
            public EntityId enemyId;
            public EntityId cantorId;
            public EntityId localId;

            /// <summary>
            /// Builds a one-line description of the enemy's cell and generic status ids, joined by
            /// commas. It returns "(not in view)" when the runner has no snapshot for the enemy.
            /// </summary>
            public string DescribeEnemy()
            {
                if (!owner.simulationRunner.TryGetEntitySnapshot(enemyId, out EntitySnapshot snap))
                {
                    return "(not in view)";
                }

                List<string> names = new List<string>();
                foreach (GenericStatusSnapshot status in snap.GenericStatuses)
                {
                    names.Add(status.StatusId);
                }

                return $"cell={snap.CurrentCell} statuses=[{string.Join(",", names)}]";
            }

            /// <summary>
            /// True only while the cantor's snapshot exists and reports a song being performed; a
            /// missing snapshot counts as false.
            /// </summary>
            public bool IsPerformingSeen()
            {
                return owner.simulationRunner.TryGetEntitySnapshot(cantorId, out EntitySnapshot snap)
                    && snap.PerformingSongId != null;
            }

            /// <summary>
            /// Submits one move and waits until the local entity's snapshot shows the target cell,
            /// without checking whether it is still moving. Time is counted in unscaled seconds
            /// after each frame. The elapsed time is logged whether the entity arrived or timed
            /// out.
            /// </summary>
            public IEnumerator WalkTo(Cell target, float timeout)
            {
                owner.simulationRunner.SubmitCommand(new MoveCommand(localId, target));
                float t = 0f;
                while (t < timeout)
                {
                    if (owner.simulationRunner.TryGetEntitySnapshot(localId, out EntitySnapshot snap) && snap.CurrentCell.Equals(target))
                    {
                        break;
                    }
                    yield return null;
                    t += Time.unscaledDeltaTime;
                }

                UnityEngine.Debug.Log($"{nameof(VisualSmokeController)}: -visualSmokeCantorRequiemOnline walk to {target} took {t:0.0}s.");
            }
        }

        /// <summary>
        /// Flags windwall ground effects and area erasures and logs rejections of the local
        /// entity's skills. A second, independent check on each event logs the spawn and erase
        /// details.
        /// </summary>
        private sealed class StaleSmokeWindwallObserver
        {
            public bool wallSpawned;
            public bool areaErased;
            public EntityId localId;

            public void OnTickEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is GroundEffectSpawnedEvent spawned && spawned.SkillId == "windwall")
                    {
                        wallSpawned = true;
                    }
                    else if (e is GroundAreaErasedEvent)
                    {
                        areaErased = true;
                    }
                    else if (e is SkillRejectedEvent rejected && rejected.CasterId.Equals(localId))
                    {
                        UnityEngine.Debug.Log($"{nameof(VisualSmokeController)}: -visualSmokeCantorWindwallOnline rejection {rejected.SkillId} {rejected.Reason}.");
                    }

                    // This second chain runs on every event after the flag chain, so a windwall
                    // spawn both sets wallSpawned and is logged. A null ErasedCells list is logged
                    // as 0 erased cells.
                    if (e is GroundEffectSpawnedEvent spawn && spawn.SkillId == "windwall")
                    {
                        UnityEngine.Debug.Log($"{nameof(VisualSmokeController)}: -visualSmokeCantorWindwallOnline GroundEffectSpawnedEvent windwall at {spawn.CenterCell} radius {spawn.FootprintRadiusCells} erased={spawn.ErasedCells?.Count ?? 0}.");
                    }
                    else if (e is GroundAreaErasedEvent erase)
                    {
                        UnityEngine.Debug.Log($"{nameof(VisualSmokeController)}: -visualSmokeCantorWindwallOnline GroundAreaErasedEvent at {erase.CenterCell} radius {erase.RadiusCells} by {erase.SourceSkillId}.");
                    }

                }
            }
        }

        private sealed partial class SkillPropsCastObserver
        {
            public List<string> castDurations;
            public EntityId localId;
            public VisualSmokeController owner;
            public EntityId cantorId;
        }
    }
}
