/*
 * Nested helpers for a visual smoke run: each one holds targets and output settings set by the
 * outer controller, turns drained simulation event lists into timestamps or counters, and provides
 * coroutines that wait for a time offset, record screen boxes and write a PNG named after a key.
 * The event handlers and capture coroutines share these fields, so a capture taken later can be
 * compared against when an event was seen. The Stillwater helper builds its own events and steps
 * its visuals by hand rather than waiting on the simulation.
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
        /// <summary>
        /// Records when the templar's reactions first happen: a self block, covering the ally, a
        /// parry, and a reflect onto the enemy. The four timestamps use a negative value to mean
        /// "not yet seen", so the owner must set them below zero before events arrive, or the
        /// first-only guards and the Has checks never work.
        /// </summary>
        private sealed class TemplarReactionCapture
        {
            public EntityId templar;
            public float selfBlockAt;
            public EntityId ally;
            public float coveredAt;
            public float parryAt;
            public EntityId enemy;
            public float reflectAt;
            public int enemyHits;
            public VisualSmokeController owner;
            public List<KeyValuePair<string, int[]>> templarBoxes;
            public List<KeyValuePair<string, int[]>> allyBoxes;
            public string outputDirectory;

            /// <summary>
            /// Each block branch and the reflect branch writes only while its timestamp is still
            /// negative. A repeated event therefore keeps the earliest Time.time.
            /// </summary>
            internal void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is AttackBlockedEvent blocked)
                    {
                        if (blocked.SkillId == "shieldBlock" && blocked.TargetId.Equals(templar) && blocked.BlockerId.Equals(templar) && selfBlockAt < 0f)
                            selfBlockAt = Time.time;
                        if (blocked.SkillId == "shieldBlock" && blocked.TargetId.Equals(ally) && blocked.BlockerId.Equals(templar) && coveredAt < 0f)
                            coveredAt = Time.time;
                        // Unlike the shield checks, a parry counts whatever the blocker is, as
                        // long as the templar was the target.
                        if (blocked.SkillId == "parry" && blocked.TargetId.Equals(templar) && parryAt < 0f)
                            parryAt = Time.time;
                    }
                    if (evt is DamageDealtEvent damage)
                    {
                        // Damage that the enemy deals goes into enemyHits, one per event, whatever
                        // the target is.
                        if (damage.Source == DamageSource.Reflect && damage.AttackerId.Equals(templar) && damage.TargetId.Equals(enemy) && reflectAt < 0f)
                            reflectAt = Time.time;
                        else if (damage.AttackerId.Equals(enemy))
                            enemyHits++;
                    }
                    if (evt is SkillRejectedEvent rejected)
                        Debug.Log(string.Format("VisualSmokeController: {0} rejected {1} {2}.", "-visualSmokeTemplarReactionVfx", rejected.SkillId, rejected.Reason));
                }
            }

            /// <summary>
            /// Example: with t0 10.0 and at 0.5, the loop ends on the first frame where Time.time
            /// is 10.5 or more. Resolution is one frame.
            /// </summary>
            internal IEnumerator CaptureAt(string key, float t0, float at)
            {
                while (Time.time - t0 < at) yield return null;
                // Waiting for the end of the frame makes the boxes and the screenshot reflect the
                // fully rendered frame.
                yield return new WaitForEndOfFrame();
                // A box is stored only when the lookup succeeds, so the templar and ally lists can
                // differ in length. Entries are kept in the order the coroutines finish, under the
                // same key as the image.
                if (owner.TryGetTemplarEntityScreenBox(templar, out int[] templarBox))
                    templarBoxes.Add(new KeyValuePair<string, int[]>(key, templarBox));
                if (owner.TryGetTemplarEntityScreenBox(ally, out int[] allyBox))
                    allyBoxes.Add(new KeyValuePair<string, int[]>(key, allyBox));
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }

            internal bool HasSelfBlocked() { return selfBlockAt >= 0f; }
            internal bool HasCovered() { return coveredAt >= 0f; }
            internal bool HasReflected() { return reflectAt >= 0f; }
            internal bool HasParried() { return parryAt >= 0f; }
        }

        /// <summary>
        /// Tracks a sweeping blow: when the templar's cast completes, how many knockbacks and
        /// knockback collisions follow, and how many skill hits land on units other than the main
        /// target.
        /// </summary>
        private sealed class TemplarSweepingBlowCapture
        {
            public EntityId templar;
            public float castAt;
            public int pushes;
            public int collisions;
            public EntityId mainTarget;
            public int splashHits;
            public VisualSmokeController owner;
            public List<KeyValuePair<string, int[]>> targetBoxes;
            public EntityId splashId;
            public List<KeyValuePair<string, int[]>> splashBoxes;
            public string outputDirectory;

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    // castAt is overwritten on every matching completion, so it holds the latest
                    // cast. The continue stops the event from reaching the counters below.
                    if (evt is CastCompletedEvent completed && completed.CasterId.Equals(templar) && completed.SkillId == "sweepingBlow")
                    {
                        castAt = Time.time;
                        continue;
                    }
                    // Knockbacks and collisions are counted for every entity, not only those the
                    // templar hit.
                    if (evt is KnockedBackEvent)
                        pushes++;
                    else if (evt is KnockbackCollisionEvent)
                        collisions++;
                    else if (evt is DamageDealtEvent damage && damage.AttackerId.Equals(templar) && damage.Source == DamageSource.Skill && !damage.TargetId.Equals(mainTarget))
                        splashHits++;
                    else if (evt is SkillRejectedEvent rejected)
                        Debug.Log(string.Format("VisualSmokeController: {0} rejected {1} {2}.", "-visualSmokeTemplarSweepingBlowVfx", rejected.SkillId, rejected.Reason));
                }
            }

            internal IEnumerator Capture(string key, float t0, float at, EntityId target)
            {
                while (Time.time - t0 < at) yield return null;
                yield return new WaitForEndOfFrame();
                if (owner.TryGetTemplarEntityScreenBox(target, out int[] targetBox))
                    targetBoxes.Add(new KeyValuePair<string, int[]>(key, targetBox));
                // The splash box is skipped while splashId.Value is 0. The target box is attempted
                // on every capture.
                if (splashId.Value != 0 && owner.TryGetTemplarEntityScreenBox(splashId, out int[] splashBox))
                    splashBoxes.Add(new KeyValuePair<string, int[]>(key, splashBox));
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }

        /// <summary>
        /// Watches a Trash Talk cast by the player on a dummy. It records when the cast completes,
        /// whether the dummy started or lost a cast, and how many provoked statuses were applied to
        /// it or expired on it.
        /// </summary>
        private sealed class TemplarTrashTalkCapture
        {
            public EntityId dummyId;
            public Cell dummyCell;
            public Transform dummyTransform;
            public EntityId playerId;
            public float completedAt;
            public bool dummyCastStarted;
            public bool interrupted;
            public int provokedApplied;
            public int provokedExpired;
            public VisualSmokeController owner;
            public List<KeyValuePair<string, int[]>> boxes;
            public string outputDirectory;
            public HitVisualsController hitVisuals;

            /// <summary>
            /// Until this runs, dummyTransform is null, so the capture coroutines save images
            /// without a dummy box.
            /// </summary>
            internal void OnCasterPlaced(EntityId id, Cell cell, Transform tr)
            {
                dummyId = id;
                dummyCell = cell;
                dummyTransform = tr;
            }

            /// <summary>
            /// The checks are independent ifs, so one event can set several fields. completedAt
            /// keeps the latest completion, and the two booleans stay true once set.
            /// </summary>
            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is CastCompletedEvent completed && completed.SkillId == "trashTalk" && completed.CasterId.Equals(playerId))
                        completedAt = Time.time;
                    if (evt is CastStartedEvent started && started.CasterId.Equals(dummyId))
                        dummyCastStarted = true;
                    if (evt is CastInterruptedEvent cancelled && cancelled.CasterId.Equals(dummyId))
                        interrupted = true;
                    if (evt is StatusAppliedEvent applied && applied.TargetId.Equals(dummyId) && applied.StatusId == "provoked")
                        provokedApplied++;
                    if (evt is StatusExpiredEvent expired && expired.TargetId.Equals(dummyId) && expired.StatusId == "provoked")
                        provokedExpired++;
                    if (evt is SkillRejectedEvent rejected)
                        Debug.Log(string.Format("VisualSmokeController: {0} rejected {1} {2}.", "-visualSmokeTemplarTrashTalkVfx", rejected.SkillId, rejected.Reason));
                }
            }

            internal IEnumerator CaptureAt(string key, float startTime, float at)
            {
                while (Time.time - startTime < at) yield return null;
                yield return new WaitForEndOfFrame();
                if (dummyTransform != null && owner.TryGetTransformScreenBox(dummyTransform, out int[] box))
                    boxes.Add(new KeyValuePair<string, int[]>(key, box));
                Debug.Log(string.Format("VisualSmokeController: Trash Talk VFX capture {0} at +{1:0.000}s.", key, Time.time - startTime));
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }

            /// <summary>
            /// Times the shot from the visual effect's own clock instead of from wall time. It
            /// first waits up to 2 seconds of frame time for hitVisuals to report a trash-talk
            /// visual. It then waits until the first visual's Elapsed reaches at.
            /// </summary>
            internal IEnumerator CaptureAfterCompletion(string key, float at)
            {
                float waited = 0f;
                // If hitVisuals is null or no visual appears, this loop runs for the full 2
                // seconds. The next loop is then skipped and the shot is taken anyway.
                while (waited < 2f && (hitVisuals == null || hitVisuals.TemplarTrashTalkCount == 0))
                {
                    yield return null;
                    waited += Time.deltaTime;
                }
                while (hitVisuals != null && hitVisuals.TemplarTrashTalkCount > 0 && hitVisuals.TemplarTrashTalk(0).Elapsed < at)
                    yield return null;
                yield return new WaitForEndOfFrame();
                if (dummyTransform != null && owner.TryGetTransformScreenBox(dummyTransform, out int[] box))
                    boxes.Add(new KeyValuePair<string, int[]>(key, box));
                // The log shows -1 when no trash-talk visual exists at capture time, so a missed
                // effect is visible in the output.
                float elapsed = hitVisuals != null && hitVisuals.TemplarTrashTalkCount > 0 ? hitVisuals.TemplarTrashTalk(0).Elapsed : -1f;
                Debug.Log(string.Format("VisualSmokeController: Trash Talk VFX capture {0} at visual +{1:0.000}s.", key, elapsed));
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }

        /// <summary>
        /// Follows a fossilize cast. It records the completion, when petrifying and stone statuses
        /// land on the dummy held in state, and when stone is broken by a hit. Every timestamp is
        /// overwritten on each matching event, so it keeps the last occurrence.
        /// </summary>
        private sealed class ArcanistFossilizeCapture
        {
            public EntityId playerId;
            public float completedAt;
            public ArcanistManaCaptureState state;
            public float petrifyingAt;
            public float petrifyingSeconds;
            public float stoneAt;
            public float brokenAt;
            public VisualSmokeController owner;
            public List<KeyValuePair<string, int[]>> targetBoxes;
            public List<KeyValuePair<string, int[]>> casterBoxes;
            public string outputDirectory;

            internal void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    // Fizzled completions are ignored, so completedAt marks only completed casts.
                    if (evt is CastCompletedEvent completed && completed.SkillId == "fossilize" && completed.CasterId.Equals(playerId) && !completed.Fizzled)
                        completedAt = Time.time;
                    if (evt is StatusAppliedEvent applied && applied.TargetId.Equals(state.DummyId))
                    {
                        if (applied.StatusId == "stonePetrifying")
                        {
                            petrifyingAt = Time.time;
                            // The applied duration is kept alongside the time so the petrifying
                            // window can be checked later.
                            petrifyingSeconds = (float)applied.DurationSeconds;
                        }
                        else if (applied.StatusId == "stone")
                        {
                            stoneAt = Time.time;
                        }
                    }
                    // Stone that expires for any reason other than BrokenByHit leaves brokenAt
                    // unchanged.
                    if (evt is StatusExpiredEvent expired && expired.TargetId.Equals(state.DummyId) && expired.StatusId == "stone" && expired.Reason == StatusExpireReason.BrokenByHit)
                        brokenAt = Time.time;
                }
            }

            internal IEnumerator CaptureAt(string key, float startTime, float at)
            {
                while (Time.time - startTime < at) yield return null;
                yield return new WaitForEndOfFrame();
                if (state.DummyTransform != null && owner.TryGetTransformScreenBox(state.DummyTransform, out int[] targetBox))
                    targetBoxes.Add(new KeyValuePair<string, int[]>(key, targetBox));
                // The caster box comes from the owner's player lookup, not from playerId.
                if (owner.TryGetPlayerScreenBox(out int[] casterBox))
                    casterBoxes.Add(new KeyValuePair<string, int[]>(key, casterBox));
                Debug.Log(string.Format("VisualSmokeController: Fossilize VFX capture {0} at +{1:0.000}s.", key, Time.time - startTime));
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }

        /// <summary>
        /// Drives the Stillwater visuals directly. It builds ground effect, damage and steam vent
        /// events by hand for ctl and the marker, and advances ctl manually so each frame can be
        /// captured at a chosen step.
        /// </summary>
        private sealed class StillwaterGimmickCapture
        {
            public string outputDirectory;
            public EntityId owner;
            public Cell targetCell;
            public VisualSmokeController controller;
            public StillwaterVisualsController ctl;
            public GroundCastTargetMarkerController marker;
            public EntityId iceTarget;
            public Cell vent;

            internal string ShotPath(string n)
            {
                return Path.Combine(outputDirectory, n + ".png");
            }

            /// <summary>
            /// Example: n "frame3" gives outputDirectory/gif/frame3.png. This keeps GIF frames
            /// apart from the named shots that ShotPath writes.
            /// </summary>
            internal string GifFramePath(string n)
            {
                return Path.Combine(outputDirectory, "gif", n + ".png");
            }

            internal ISimEvent PoolEvent(int id, Team team, Cell[] erased)
            {
                return new GroundEffectSpawnedEvent(id, owner, team, "stillwater", targetCell, 2, 0.4, EventVisibility.Everyone, GroundEffectShape.Square, erased);
            }

            internal ISimEvent HitEvent(int id, Cell c)
            {
                // The pool owner is the attacker, and the hit target is built from the raw id.
                return new DamageDealtEvent(owner, new EntityId(id), 100, 900, c, DamageSource.GroundEffect, true);
            }

            internal long CurrentTick()
            {
                return controller.simulationRunner.Sim.State.Tick;
            }

            /// <summary>
            /// ctl is advanced before capturing, so each GIF frame shows the state after dt. When
            /// named is given, the same frame is also saved as a named shot.
            /// </summary>
            internal IEnumerator Step(float dt, string gif, string named = null)
            {
                ctl.Advance(dt);
                yield return controller.CinderShot(GifFramePath(gif));
                if (named != null)
                    yield return controller.CinderShot(ShotPath(named));
            }

            /// <summary>
            /// Both receivers get a one-element array holding a default WorldResetEvent. The marker
            /// call is skipped when marker is null.
            /// </summary>
            internal void Clear()
            {
                ctl.HandleEvents(new ISimEvent[] { default(WorldResetEvent) });
                marker?.HandleEventsForCapture(new ISimEvent[] { default(WorldResetEvent) });
            }

            internal ISimEvent CommitEvent(Team tm)
            {
                return new SteamVentCommittedEvent(owner, tm, iceTarget, vent);
            }

            /// <summary>
            /// The tick comes from the live simulation. Example: at tick 400 this passes 412.
            /// </summary>
            internal ISimEvent ReleaseEvent(Team tm)
            {
                return new SteamVentTelegraphEvent(3, owner, tm, vent, CurrentTick() + 12L);
            }

            /// <summary>
            /// The team is fixed to Team.A here, while the commit and release events take it as a
            /// parameter. The release and impact events share the literal 3 as their first
            /// argument.
            /// </summary>
            internal ISimEvent JetEvent(bool landed)
            {
                return new SteamVentImpactEvent(3, owner, Team.A, vent, landed);
            }
        }

        private sealed partial class EnemyCaptureTargets
        {
            public EntityId playerId;
            public EntityId enemyId;
            public float stoneAt;

            /// <summary>
            /// Example: a Player-kind entity whose Id differs from playerId returns true. The
            /// player itself, or any entity of another kind, returns false.
            /// </summary>
            internal bool IsOtherUnit(EntitySnapshot e)
            {
                return e.Kind == EntityKind.Player && !e.Id.Equals(playerId);
            }
        }
    }
}
