/*
 * Drives scripted visual demonstrations: the helpers submit commands to the simulation runner,
 * listen to batches of simulation events and save screenshots at set time offsets.
 * CantorComboMeasureScope stamps Time.time into dictionaries keyed by entity id, or by strings
 * such as "id:skill" and "id:status". Its cast coroutines clear a key, submit a command and then
 * poll that dictionary through WaitFor until the key comes back or a timeout runs out, so
 * OnCrossClassEvents must be receiving events for those waits to end early. CursorSmokeState
 * places cursor overrides at screen points derived from unit foot positions and logs what the
 * hover and cursor controllers resolve. FrozenBlockSmokeState freezes the player, the dummy or
 * both, and times its captures from the observed freeze start and end.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.DesignData;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private sealed partial class CantorComboMeasureScope
        {
            /// <summary>
            /// Walks one event batch and stamps Time.time into the map that matches each event
            /// type. Later events overwrite earlier ones, so each map holds only the latest
            /// occurrence. Fizzled completions are not recorded, so a wait on that skill runs until
            /// its timeout.
            /// </summary>
            internal void OnCrossClassEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var e in events)
                {
                    if (e is CastCompletedEvent cc && !cc.Fizzled)
                    {
                        // The key is "caster:skill", for example caster 7 and "awakening" give
                        // "7:awakening". CompletedTime and the cast helpers look this up through
                        // SkillKey, so both formats must agree or their waits never finish early.
                        completedAt[cc.CasterId.Value + ":" + cc.SkillId] = Time.time;
                    }
                    else if (e is CastInterruptedEvent ci)
                    {
                        interruptedAt[ci.CasterId.Value] = Time.time;
                        Debug.Log(string.Format("VisualSmokeController: {0} combo {1} interrupted caster {2}.", "-visualSmokeCrossClassVfx", combo, ci.CasterId.Value));
                    }
                    else if (e is CounterChangedEvent counterChanged)
                    {
                        // Only the Converged and SpentByAwakening reasons are stamped, keyed by
                        // target id; CastWhenSpReady waits on these two maps. Other counter
                        // changes are ignored.
                        if (counterChanged.Reason == SpiritChangeReason.Converged) { convergedAt[counterChanged.TargetId.Value] = Time.time; }
                        else if (counterChanged.Reason == SpiritChangeReason.SpentByAwakening) { spentAt[counterChanged.TargetId.Value] = Time.time; }
                    }
                    else if (e is StatusAppliedEvent sa)
                    {
                        // activeStatus holds only statuses currently applied. statusAt keeps the
                        // time even after expiry, because the expiry branch removes the key from
                        // the set only.
                        activeStatus.Add(sa.TargetId.Value + ":" + sa.StatusId);
                        statusAt[sa.TargetId.Value + ":" + sa.StatusId] = Time.time;
                        Debug.Log(string.Format("VisualSmokeController: {0} combo {1} status {2} on {3}.", "-visualSmokeCrossClassVfx", combo, sa.StatusId, sa.TargetId.Value));
                    }
                    else if (e is StatusExpiredEvent se)
                    {
                        activeStatus.Remove(se.TargetId.Value + ":" + se.StatusId);
                        Debug.Log(string.Format("VisualSmokeController: {0} combo {1} status gone {2} on {3}.", "-visualSmokeCrossClassVfx", combo, se.StatusId, se.TargetId.Value));
                    }
                    else if (e is TeleportedEvent tp && tp.EntityId.Equals(playerId))
                    {
                        teleAt = Time.time;
                    }
                    else if (e is SkillRejectedEvent sr)
                    {
                        Debug.Log(string.Format("VisualSmokeController: {0} combo {1} rejected {2} {3}.", "-visualSmokeCrossClassVfx", combo, sr.SkillId, sr.Reason));
                    }
                    else if (e is DamageDealtEvent dd)
                    {
                        // Only positive damage stamps hitAt under "attacker:target" (for example
                        // "3:12"); zero-damage hits are logged but do not count as a landed hit
                        // for LandNirvanasJudgment.
                        if (dd.Amount > 0) { hitAt[dd.AttackerId.Value + ":" + dd.TargetId.Value.ToString()] = Time.time; }
                        Debug.Log(string.Format("VisualSmokeController: {0} combo {1} damage {2} {3}->{4} ({5}).", "-visualSmokeCrossClassVfx", combo, dd.Amount, dd.AttackerId.Value, dd.TargetId.Value, dd.Source));
                    }
                }
            }
            /// <summary>Captures a frame once, at startTime + at.</summary>
            internal IEnumerator CaptureAt(string key, float startTime, float at)
            {
                // Polls once per frame until at seconds of game time have passed since startTime;
                // if that moment is already past, it falls straight through.
                while (Time.time - startTime < at)
                {
                    yield return null;
                }
                // Waiting for end of frame lets rendering finish before the boxes are measured and
                // the screenshot is saved.
                yield return new WaitForEndOfFrame();
                int[] measuredBox;
                // A box is appended only when it resolves, so the two lists can differ in length
                // and lack entries for some keys.
                if (owner.CantorTryGetScreenBox(measuredId, playerId, out measuredBox, true))
                {
                    measuredBoxes.Add(new KeyValuePair<string, int[]>(key, measuredBox));
                }
                int[] otherBox;
                if (owner.CantorTryGetScreenBox(otherId, playerId, out otherBox, true))
                {
                    otherBoxes.Add(new KeyValuePair<string, int[]>(key, otherBox));
                }
                Debug.Log(string.Format("VisualSmokeController: {0} combo {1} capture {2} at +{3:0.000}s.", "-visualSmokeCrossClassVfx", combo, key, Time.time - startTime));
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
            /// <summary>
            /// Falls back to the current time when no completion was recorded, so a caller timing
            /// from it gets "now" instead of a failure.
            /// </summary>
            internal float CompletedTime(EntityId id, string skillId)
            {
                float t;
                return completedAt.TryGetValue(SkillKey(id, skillId), out t) ? t : Time.time;
            }
            /// <summary>Waits for <paramref name="key"/> to appear in <paramref name="map"/>,
            /// bounded by <paramref name="timeout"/> so a demonstration whose action never
            /// happens still ends.</summary>
            internal IEnumerator WaitFor<T>(Dictionary<T, float> map, T key, float timeout)
            {
                // w adds up Time.deltaTime, so the timeout is in scaled game seconds. If the key
                // is already present, this returns without yielding a frame.
                for (float w = 0f; !map.ContainsKey(key) && w < timeout; w += Time.deltaTime)
                {
                    yield return null;
                }
                // Only a warning is logged; the coroutine still ends normally, so the caller's
                // sequence goes on.
                if (!map.ContainsKey(key))
                {
                    Debug.LogWarning(string.Format("VisualSmokeController: {0} combo {1}: '{2}' never happened within {3} s.", "-visualSmokeCrossClassVfx", combo, key, timeout));
                }
            }
            internal float SkillDelaySeconds(string skillId)
            {
                // Converts SkillDelayMs to seconds and adds a 0.3 s margin; 1500 ms gives 1.8 s.
                // With no skill table or an unknown id, it uses 3000 ms, giving 3.3 s.
                return (owner.simulationRunner.Skills != null && owner.simulationRunner.Skills.TryGetValue(skillId, out var def) ? (float)def.SkillDelayMs : 3000f) / 1000f + 0.3f;
            }
            internal IEnumerator CastOnEntity(EntityId caster, string skillId, EntityId target, bool wait = true)
            {
                // Clearing the old stamp first makes the wait below react only to this cast's
                // completion.
                completedAt.Remove(SkillKey(caster, skillId));
                // The cast aims at the target's current cell. If there is no snapshot, nothing is
                // submitted and the coroutine ends without logging.
                if (!owner.simulationRunner.TryGetEntitySnapshot(target, out var t)) { yield break; }
                var cmd = ClickCommandResolver.ResolveSkillCast(owner.simulationRunner.State, caster, skillId, t.CurrentCell, owner.simulationRunner.Skills, null);
                if (cmd == null)
                {
                    Debug.LogWarning(string.Format("VisualSmokeController: {0} combo {1}: could not resolve {2} on entity {3}.", "-visualSmokeCrossClassVfx", combo, skillId, target.Value));
                    yield break;
                }
                owner.simulationRunner.SubmitCommand(cmd);
                // With wait false, control returns right after submission, so the caller can act
                // while the cast is still running.
                if (wait)
                {
                    yield return this.WaitFor(completedAt, SkillKey(caster, skillId), 10f);
                }
            }
            internal IEnumerator CastSelf(EntityId id, string skillId)
            {
                completedAt.Remove(SkillKey(id, skillId));
                owner.simulationRunner.SubmitCommand(new CastSelfSkillCommand(id, skillId));
                yield return this.WaitFor(completedAt, SkillKey(id, skillId), 10f);
            }
            internal IEnumerator CastAtCell(EntityId caster, string skillId, Cell at)
            {
                completedAt.Remove(SkillKey(caster, skillId));
                owner.simulationRunner.SubmitCommand(new CastSkillAtCellCommand(caster, skillId, at));
                yield return this.WaitFor(completedAt, SkillKey(caster, skillId), 10f);
            }
            internal IEnumerator Sing(EntityId singer, string songId)
            {
                // Switches the held item first and then pauses one real second before the song is
                // cast as a self skill.
                owner.simulationRunner.SubmitCommand(new SwitchHeldItemCommand(singer, "mic"));
                // WaitForSecondsRealtime ignores Time.timeScale, unlike the deltaTime counting in
                // WaitFor.
                yield return new WaitForSecondsRealtime(1f);
                yield return CastSelf(singer, songId);
            }
            internal IEnumerator CastWhenSpReady(EntityId id, string skillId, Dictionary<int, float> map)
            {
                // The SP threshold is 20 for spiritConvergence and 15 for any other skill. The
                // loop stops when SP reaches it, after 60 s, or when no snapshot is available, and
                // the cast is submitted in all three cases.
                int needed = skillId == "spiritConvergence" ? 20 : 15;
                float waited = 0f;
                EntitySnapshot snapshot;
                while (waited < 60f && owner.simulationRunner.TryGetEntitySnapshot(id, out snapshot) && snapshot.CurrentSp < needed)
                {
                    yield return null;
                    waited += Time.deltaTime;
                }
                // Dropping this id's old stamp makes WaitFor see only the event caused by this
                // cast.
                map.Remove(id.Value);
                owner.simulationRunner.SubmitCommand(new CastSelfSkillCommand(id, skillId));
                yield return WaitFor(map, id.Value, 5f);
                // Afterwards the coroutine holds for the skill's delay, for example 3.3 s when the
                // skill has no definition.
                yield return new WaitForSecondsRealtime(SkillDelaySeconds(skillId));
            }
            internal IEnumerator ConvergeAndBurst(EntityId id)
            {
                // The order is converge, then awaken (which spends the counter), a 1.5 s pause,
                // then converge again.
                yield return CastWhenSpReady(id, "spiritConvergence", convergedAt);
                yield return CastWhenSpReady(id, "awakening", spentAt);
                yield return new WaitForSecondsRealtime(1.5f);
                yield return CastWhenSpReady(id, "spiritConvergence", convergedAt);
            }
            internal IEnumerator WaitForCastProgress(EntityId id, string skillId, float progress, float timeout)
            {
                // Ends as soon as the entity is casting this exact skill at or beyond the given
                // progress. Otherwise it warns once the timeout in game seconds runs out.
                for (float w = 0f; w < timeout; w += Time.deltaTime)
                {
                    if (owner.simulationRunner.TryGetEntitySnapshot(id, out var e) && e.IsCasting && e.CastingSkillId == skillId && e.CastProgress >= progress)
                    {
                        yield break;
                    }
                    yield return null;
                }
                Debug.LogWarning(string.Format("VisualSmokeController: {0} combo {1}: {2} on {3} never reached cast progress {4}.", "-visualSmokeCrossClassVfx", combo, skillId, id.Value, progress));
            }
            internal IEnumerator LandNirvanasJudgment(EntityId caster, EntityId target)
            {
                // Makes up to six attempts; from the second attempt on, it first waits out the
                // skill delay.
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    if (attempt > 0)
                    {
                        yield return new WaitForSecondsRealtime(SkillDelaySeconds("nirvanasJudgment"));
                    }
                    yield return ConvergeAndBurst(caster);
                    // Taken before the cast, so only a hit stamped at or after this moment counts;
                    // an older hit on the same pair is ignored.
                    float before = Time.time;
                    yield return CastOnEntity(caster, "nirvanasJudgment", target);
                    // A 0.15 s grace period lets the damage event arrive after completion.
                    yield return new WaitForSecondsRealtime(0.15f);
                    if (hitAt.TryGetValue(caster.Value + ":" + target.Value, out var at) && at >= before)
                    {
                        yield break;
                    }
                    // If the sixth attempt also misses, the loop simply ends after this warning.
                    Debug.LogWarning(string.Format("VisualSmokeController: {0} combo {1}: Nirvana's Judgment on {2} dealt no damage (attempt {3}), retrying.", "-visualSmokeCrossClassVfx", combo, target.Value, attempt + 1));
                }
            }
        }
        /// <summary>
        /// Holds references that the caller fills in before probing; none are set here.
        /// </summary>
        private sealed class CursorSmokeState
        {
            public ClickInputController click;
            public Runtime.VisualSmokeController controller;
            public GameCursorController cursor;
            public UnitHoverController hover;
            public string outputDirectory;
            internal Vector2 ToScreen(Vector3 w)
            {
                // WorldToScreenPoint returns pixel coordinates with depth in z; the cast keeps
                // only x and y.
                return (Vector2)click.targetCamera.WorldToScreenPoint(w);
            }
            internal Vector2 UnitScreenPoint(int id)
            {
                controller.simulationRunner.TryGetEntitySnapshot(new EntityId(id), out var e);
                // Raises the point 1.2 units above the foot so it lands on the unit's body rather
                // than on its ground cell.
                return ToScreen(click.FootWorld(e) + Vector3.up * 1.2f);
            }
            internal IEnumerator ProbeCursor(string name, Vector2 at, CursorKind want)
            {
                // Both controllers get the same override so they resolve against one point; the
                // 0.3 s real-time pause lets them update before reading.
                cursor.CursorOverride = at;
                hover.CursorOverride = at;
                yield return new WaitForSecondsRealtime(0.3f);
                EntityId? overUnit = hover.HoveredUnit;
                string team = "-";
                if (overUnit.HasValue && controller.simulationRunner.TryGetEntitySnapshot(overUnit.Value, out var oe))
                {
                    team = oe.Team.ToString();
                }
                Debug.Log(string.Format("VisualSmokeController: -visualSmokeCursor {0}: resolved {1} (want {2}); hovered id {3} team {4}; hoverCell {5}; nameHover {6}.",
                    name, cursor.Current, want, overUnit.HasValue ? overUnit.Value.ToString() : "none",
                    team, hover.HoverCellNow.HasValue ? hover.HoverCellNow.Value.ToString() : "hidden",
                    hover.NameHoveredUnit.HasValue ? hover.NameHoveredUnit.Value.ToString() : "none"));
                yield return VisualSmokeController.CaptureAfterSettling(Path.Combine(outputDirectory, "cursor_" + name + ".png"));
            }
            /// <summary>
            /// sideCells is added as world units along the camera's right vector, giving a point
            /// horizontally beside the unit on screen.
            /// </summary>
            internal Vector2 BesideUnitScreenPoint(int id, float sideCells)
            {
                controller.simulationRunner.TryGetEntitySnapshot(new EntityId(id), out var e);
                return ToScreen(click.FootWorld(e) + click.targetCamera.transform.right * sideCells);
            }
        }
        /// <summary>
        /// Freezes the player and/or the dummy and captures frames timed from the observed freeze
        /// start and end.
        /// </summary>
        private sealed class FrozenBlockSmokeState
        {
            public EntityId dummyId;
            public Cell dummyCell;
            public Transform dummyTransform;
            // -1 until observed, since -1 seconds is not otherwise reachable.
            public float frozenAt;
            /// <summary>
            /// Uses the same -1 convention as frozenAt, and RunFreeze resets both before each run.
            /// </summary>
            public float endedAt;
            public VisualSmokeController controller;
            public List<KeyValuePair<string, int[]>> playerBoxes;
            public List<KeyValuePair<string, int[]>> dummyBoxes;
            public string outputDirectory;
            public EntityId playerId;
            internal void SetDummy(EntityId id, Cell cell, Transform tr)
            {
                dummyId = id;
                dummyCell = cell;
                dummyTransform = tr;
            }
            internal void OnFreezeEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var e in events)
                {
                    // Any freeze status counts, whatever its target. When both entities freeze in
                    // one batch, the last event sets the time.
                    if (e is StatusAppliedEvent a && a.StatusId == "freeze") { frozenAt = Time.time; }
                    if (e is StatusExpiredEvent x && x.StatusId == "freeze") { endedAt = Time.time; }
                }
            }
            internal IEnumerator CaptureAt(string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                {
                    yield return null;
                }
                yield return new WaitForEndOfFrame();
                int[] playerBox;
                if (controller.TryGetPlayerScreenBox(out playerBox))
                {
                    playerBoxes.Add(new KeyValuePair<string, int[]>(key, playerBox));
                }
                int[] dummyBox;
                // The dummy box is measured only after SetDummy has given it a transform.
                if (dummyTransform != null && controller.TryGetTransformScreenBox(dummyTransform, out dummyBox))
                {
                    dummyBoxes.Add(new KeyValuePair<string, int[]>(key, dummyBox));
                }
                Debug.Log(string.Format("VisualSmokeController: Frozen block capture {0} at +{1:0.000}s.", key, Time.time - startTime));
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
            internal IEnumerator RunFreeze(string prefix, bool freezePlayer, bool freezeDummy)
            {
                frozenAt = -1f;
                endedAt = -1f;
                if (freezePlayer)
                {
                    // Both freezes ask for a 3.0 duration, matching the 3 s apply wait below and
                    // the 2.5 s last capture.
                    controller.simulationRunner.SubmitCommand(new SetFrozenCommand(playerId, 3.0));
                }
                if (freezeDummy)
                {
                    controller.simulationRunner.SubmitCommand(new SetFrozenCommand(dummyId, 3.0));
                }
                // Waits up to 3 game seconds for a freeze to be reported through OnFreezeEvents.
                for (float w = 0f; frozenAt < 0f && w < 3f; w += Time.deltaTime)
                {
                    yield return null;
                }
                if (frozenAt < 0f)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeFrozenBlockVfx " + prefix + ": the freeze never applied.");
                }
                float start = frozenAt;
                // Captures at 0.2, 1.5 and 2.5 s after the freeze started; each CaptureAt blocks
                // until its offset, so they run in order.
                yield return CaptureAt(prefix + "-1", start, 0.2f);
                yield return CaptureAt(prefix + "-2", start, 1.5f);
                yield return CaptureAt(prefix + "-3", start, 2.5f);
                // Allows up to 4 more game seconds for the freeze to expire.
                for (float w = 0f; endedAt < 0f && w < 4f; w += Time.deltaTime)
                {
                    yield return null;
                }
                if (endedAt < 0f)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeFrozenBlockVfx " + prefix + ": the freeze never ended.");
                }
                // The run with prefix "two" skips the shatter captures; other runs capture at 0.1
                // and 0.3 s after the freeze ended.
                if (prefix != "two")
                {
                    yield return CaptureAt(prefix + "-shatter-1", endedAt, 0.1f);
                    yield return CaptureAt(prefix + "-shatter-2", endedAt, 0.3f);
                }
                // A one-second real-time pause separates this run from the next.
                yield return new WaitForSecondsRealtime(1f);
            }
        }
        /// <summary>
        /// Same timing as the capture methods above, but only saves the frame and measures no
        /// boxes.
        /// </summary>
        private sealed class ShotScheduler
        {
            public string outputDirectory;
            internal IEnumerator CaptureShot(string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                {
                    yield return null;
                }
                yield return new WaitForEndOfFrame();
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }
    }
}
