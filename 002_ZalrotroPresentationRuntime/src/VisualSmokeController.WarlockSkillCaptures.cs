/*
 * Nested helpers of the smoke controller that timestamp simulation events with Time.time and take
 * timed screenshots of Warlock skill VFX. Each capture class is fed event batches through OnEvents
 * or OnEventsDrained, and it keeps the times of matching skill or status events in fields or
 * dictionaries. Its coroutines then wait until a set offset after a start time and wait for the
 * end of the frame. They record the dummy's and caster's screen boxes through the owner and save a
 * PNG. Owner, dictionaries, lists and outputDirectory must be assigned before these methods run.
 * The watch classes latch only the first matching event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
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
        // ---- -visualSmokeWarlockVfxCombo ----------------------------------------------------------------------

        private sealed class WarlockComboCapture
        {
            /// <summary>
            /// Filled by OnDummySpawned; while dummyTransform is null, CaptureAt skips the dummy
            /// box but still takes the shot.
            /// </summary>
            public EntityId dummyId;
            public Cell dummyCell;
            public Transform dummyTransform;
            /// <summary>
            /// Times in Time.time seconds, keyed by skill id, except statusAt, which is keyed by
            /// status id; a repeated key is overwritten, so each entry holds the latest occurrence.
            /// </summary>
            public Dictionary<string, float> spawnAt;
            public Dictionary<string, float> expiredAt;
            public Dictionary<string, float> completedAt;
            public Dictionary<string, float> startedAt;
            public Dictionary<string, float> statusAt;
            public VisualSmokeController owner;
            /// <summary>
            /// Pairs of capture key and screen box; a key is added only when the owner's box lookup
            /// succeeds, so these lists can hold fewer entries than shots taken.
            /// </summary>
            public List<KeyValuePair<string, int[]>> dummyBoxes;
            public List<KeyValuePair<string, int[]>> casterBoxes;
            public string combo;
            public string outputDirectory;
            public EntityId playerId;

            /// <summary>
            /// Records the target so later casts and captures can refer to it.
            /// </summary>
            internal void OnDummySpawned(EntityId id, Cell cell, Transform tr)
            {
                dummyId = id;
                dummyCell = cell;
                dummyTransform = tr;
            }

            /// <summary>
            /// The ground-effect checks come first, and completions are checked before starts and
            /// statuses; a fizzled CastCompletedEvent matches none of the later types, so it is
            /// recorded nowhere.
            /// </summary>
            internal void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is GroundEffectSpawnedEvent spawned)
                    {
                        spawnAt[spawned.SkillId] = Time.time;
                    }
                    else if (simEvent is GroundEffectExpiredEvent expired)
                    {
                        expiredAt[expired.SkillId] = Time.time;
                    }
                    else
                    {
                        if (simEvent is CastCompletedEvent completed && !completed.Fizzled)
                        {
                            completedAt[completed.SkillId] = Time.time;
                            // A cast completion cannot also be a start or status event, so the
                            // remaining checks are skipped.
                            continue;
                        }

                        if (simEvent is CastStartedEvent started)
                        {
                            startedAt[started.SkillId] = Time.time;
                        }
                        else if (simEvent is StatusAppliedEvent status)
                        {
                            statusAt[status.StatusId] = Time.time;
                        }
                    }
                }
            }

            /// <summary>
            /// Polls once per frame until at seconds have passed since startTime; for example, with
            /// startTime 10.0 and at 0.4, it resumes on the first frame where Time.time is at least
            /// 10.4.
            /// </summary>
            internal IEnumerator CaptureAt(string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                {
                    yield return null;
                }

                // Waiting for the end of the frame makes the screen box and screenshot reflect the
                // fully rendered frame.
                yield return new WaitForEndOfFrame();

                if (dummyTransform != null && owner.TryGetTransformScreenBox(dummyTransform, out int[] dummyBox))
                {
                    dummyBoxes.Add(new KeyValuePair<string, int[]>(key, dummyBox));
                }

                if (owner.TryGetPlayerScreenBox(out int[] casterBox))
                {
                    casterBoxes.Add(new KeyValuePair<string, int[]>(key, casterBox));
                }

                // The logged offset is the actual elapsed time, which can exceed at by up to one
                // frame.
                Debug.Log(string.Format(
                    "VisualSmokeController: Warlock VFX combo {0} capture {1} at +{2:0.000}s.",
                    combo, key, Time.time - startTime));
                // The file name is the key, so reusing a key overwrites the earlier PNG.
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }

            /// <summary>
            /// Adds Time.deltaTime after each yielded frame and stops when the key appears or
            /// timeout seconds pass; a timeout only logs a warning, so the caller carries on
            /// regardless.
            /// </summary>
            internal IEnumerator WaitFor(Dictionary<string, float> map, string key, float timeout)
            {
                for (float waited = 0f; !map.ContainsKey(key) && waited < timeout; waited += Time.deltaTime)
                {
                    yield return null;
                }

                if (!map.ContainsKey(key))
                {
                    Debug.LogWarning(string.Format(
                        "VisualSmokeController: {0} combo {1}: '{2}' never happened within {3} s.",
                        "-visualSmokeWarlockVfxCombo", combo, key, timeout));
                }
            }

            /// <summary>
            /// Both shots are timed from the same t, 0.1 s and 0.4 s later; an empty suffix gives
            /// "clear-a" and "clear-b", and suffix "2" gives "clear2-a" and "clear2-b".
            /// </summary>
            internal IEnumerator CaptureClear(string suffix = "")
            {
                float t = Time.time;
                yield return CaptureAt("clear" + (suffix == "" ? "-a" : suffix + "-a"), t, 0.1f);
                yield return CaptureAt("clear" + (suffix == "" ? "-b" : suffix + "-b"), t, 0.4f);
            }

            internal IEnumerator CastAtCell(string skill, Cell at)
            {
                // Removing any earlier time first makes WaitFor wait for this cast's spawn instead
                // of returning at once on a stale entry.
                spawnAt.Remove(skill);
                owner.simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, skill, at));
                // Gives the ground effect up to 8 seconds to appear.
                yield return WaitFor(spawnAt, skill, 8f);
            }
        }

        // ---- Mana Swap ----------------------------------------------------------------------------------------

        private sealed class ManaSwapCapture
        {
            public EntityId playerId;
            /// <summary>
            /// Overwritten by each completed manaSwap cast from playerId, so it holds the latest
            /// completion time.
            /// </summary>
            public float completedAt;
            /// <summary>
            /// Set when a swap by playerId completes and never cleared here.
            /// </summary>
            public bool swapped;
            public ArcanistManaCaptureState state;
            public VisualSmokeController owner;
            public List<KeyValuePair<string, int[]>> targetBoxes;
            public List<KeyValuePair<string, int[]>> casterBoxes;
            public string outputDirectory;

            internal void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    // Both checks run on every event rather than as else-if branches, so neither
                    // test can hide the other.
                    if (simEvent is CastCompletedEvent completed
                        && completed.SkillId == "manaSwap"
                        && completed.CasterId.Equals(playerId))
                    {
                        completedAt = Time.time;
                    }

                    if (simEvent is ManaSwapCompletedEvent swap && swap.CasterId.Equals(playerId))
                    {
                        swapped = true;
                    }
                }
            }

            /// <summary>
            /// Same timing as the combo capture, but the target transform is read from state on
            /// each call, so it can be set after construction.
            /// </summary>
            internal IEnumerator CaptureAt(string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                {
                    yield return null;
                }

                yield return new WaitForEndOfFrame();

                if (state.DummyTransform != null && owner.TryGetTransformScreenBox(state.DummyTransform, out int[] targetBox))
                {
                    targetBoxes.Add(new KeyValuePair<string, int[]>(key, targetBox));
                }

                if (owner.TryGetPlayerScreenBox(out int[] casterBox))
                {
                    casterBoxes.Add(new KeyValuePair<string, int[]>(key, casterBox));
                }

                Debug.Log(string.Format(
                    "VisualSmokeController: Mana Swap VFX capture {0} at +{1:0.000}s.",
                    key, Time.time - startTime));
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }

        // ---- Overcharge ---------------------------------------------------------------------------------------

        private sealed class OverchargeCapture
        {
            public EntityId dummyId;
            public Cell dummyCell;
            public EntityId playerId;
            /// <summary>
            /// Both times keep their prior value until a matching event arrives, and each match
            /// overwrites them.
            /// </summary>
            public float appliedAt;
            public float expiredAt;

            /// <summary>
            /// Only the id and cell are kept; the transform argument is ignored.
            /// </summary>
            internal void OnDummySpawned(EntityId id, Cell cell, Transform transform)
            {
                dummyId = id;
                dummyCell = cell;
            }

            internal void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    // Only the "overcharge" status on the player counts; the same status on other
                    // entities is ignored.
                    if (simEvent is StatusAppliedEvent applied
                        && applied.StatusId == "overcharge"
                        && applied.TargetId.Equals(playerId))
                    {
                        appliedAt = Time.time;
                    }

                    if (simEvent is StatusExpiredEvent expired
                        && expired.StatusId == "overcharge"
                        && expired.TargetId.Equals(playerId))
                    {
                        expiredAt = Time.time;
                    }
                }
            }
        }

        // ---- Truesight ----------------------------------------------------------------------------------------

        private sealed class TruesightCapture
        {
            public Cell dummyCell;
            public float startedAt;
            public Transform dummyTransform;
            public VisualSmokeController owner;
            public List<KeyValuePair<string, int[]>> boxes;
            public string outputDirectory;

            /// <summary>
            /// Matches by kind and cell rather than entity id, so any enemy dummy on that cell is
            /// accepted.
            /// </summary>
            internal bool IsAtDummyCell(EntitySnapshot e)
            {
                return e.Kind == EntityKind.EnemyDummy && e.CurrentCell == dummyCell;
            }

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    // Any caster's truesight start updates startedAt, and the latest one wins.
                    if (simEvent is CastStartedEvent started && started.SkillId == "truesight")
                    {
                        startedAt = Time.time;
                    }
                }
            }

            /// <summary>
            /// Only the dummy's box is recorded; this capture has no caster box list.
            /// </summary>
            internal IEnumerator CaptureAt(string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                {
                    yield return null;
                }

                yield return new WaitForEndOfFrame();

                if (dummyTransform != null && owner.TryGetTransformScreenBox(dummyTransform, out int[] box))
                {
                    boxes.Add(new KeyValuePair<string, int[]>(key, box));
                }

                Debug.Log(string.Format(
                    "VisualSmokeController: Warlock VFX capture {0} at +{1:0.000}s.",
                    key, Time.time - startTime));
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }

        // ---- -visualSmokeSpellboltVfx -------------------------------------------------------------------------

        private sealed class SpellboltCapture
        {
            public EntityId dummyId;
            public Cell dummyCell;
            public float completedAt;
            public VisualSmokeController owner;
            public EntityId playerId;
            public string outputDirectory;

            /// <summary>
            /// Only the id and cell are kept; the transform argument is ignored.
            /// </summary>
            internal void OnDummySpawned(EntityId id, Cell cell, Transform transform)
            {
                dummyId = id;
                dummyCell = cell;
            }

            internal void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    // Any skill id with the "spellbolt." prefix counts, whatever the element or
                    // caster.
                    if (simEvent is CastCompletedEvent completed && completed.SkillId.StartsWith("spellbolt."))
                    {
                        completedAt = Time.time;
                    }
                }
            }

            internal IEnumerator CaptureElement(string element, bool roShot)
            {
                // -1 marks "not completed yet"; Time.time is never negative, so any recorded
                // completion is at least 0.
                completedAt = -1f;
                owner.simulationRunner.SubmitCommand(new CastSkillCommand(playerId, "spellbolt." + element, dummyId));

                // Wait until the cast is well under way (or already done).
                float waited = 0f;
                // The first phase ends at completion, at 8 seconds, or once the player is casting
                // with progress of at least 0.7.
                while (waited < 8f && completedAt < 0f)
                {
                    // If the snapshot lookup fails, the loop simply keeps waiting for the next
                    // frame.
                    if (owner.simulationRunner.TryGetEntitySnapshot(playerId, out EntitySnapshot snapshot)
                        && snapshot.IsCasting
                        && snapshot.CastProgress >= 0.7f)
                    {
                        break;
                    }

                    yield return null;
                    waited += Time.deltaTime;
                }

                // The cast-phase shot is taken only if the bolt has not completed yet; a cast that
                // finished early produces no "-cast" image.
                if (completedAt < 0f)
                {
                    yield return new WaitForEndOfFrame();
                    SaveShot(Path.Combine(outputDirectory, element + "-cast.png"));
                }

                // The second phase waits up to another 8 seconds, so a stalled cast can hold this
                // coroutine for about 16 seconds in total.
                waited = 0f;
                while (completedAt < 0f && waited < 8f)
                {
                    yield return null;
                    waited += Time.deltaTime;
                }

                if (completedAt < 0f)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeSpellboltVfx the " + element + " Spellbolt never completed.");
                }

                // If no completion arrived, releasedAt stays at -1 and the shots below still run.
                float releasedAt = completedAt;
                // The flight, impact and fade shots are requested at 0.25, 0.5 and 0.95 relative
                // to releasedAt.
                yield return owner.VfxShot(outputDirectory, element + "-flight", releasedAt, 0.25f, null, false, false, null, null);
                yield return owner.VfxShot(outputDirectory, element + "-impact", releasedAt, 0.5f, null, false, false, null, null);

                // The comparison shot is always saved as "fire-impact_ro.png", whatever element is
                // passed.
                if (roShot)
                {
                    if (owner.tuningPanel != null)
                    {
                        // Without a tuning panel the art set is not switched, but the screenshot
                        // is still saved.
                        owner.tuningPanel.SetArtSet(VfxArtSet.RoOriginal);
                    }

                    // One extra frame lets the art-set change show before the end-of-frame
                    // capture.
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    SaveShot(Path.Combine(outputDirectory, "fire-impact_ro.png"));

                    if (owner.tuningPanel != null)
                    {
                        // Afterwards the art set is set to Redrawn, not to whatever was active
                        // before.
                        owner.tuningPanel.SetArtSet(VfxArtSet.Redrawn);
                    }
                }

                yield return owner.VfxShot(outputDirectory, element + "-fade", releasedAt, 0.95f, null, false, false, null, null);
                // A pause of 5 real-time seconds, unaffected by timeScale, before the caller
                // starts the next element.
                yield return new WaitForSecondsRealtime(5f);
            }
        }

        // ---- Frost Lock ---------------------------------------------------------------------------------------

        private sealed class FrostlockCapture
        {
            public EntityId dummyId;
            public Cell dummyCell;
            public Transform dummyTransform;
            public float completedAt;
            public bool froze;
            public VisualSmokeController owner;
            public List<KeyValuePair<string, int[]>> boxes;
            public string outputDirectory;
            /// <summary>
            /// Prefix for the log line in CaptureShot; it can be replaced to reuse this capture
            /// under another heading.
            /// </summary>
            public string label = "Warlock VFX";

            /// <summary>
            /// Despite the method name, its arguments fill the dummy fields, and dummyId is the
            /// entity whose freeze status is counted.
            /// </summary>
            internal void OnCasterPlaced(EntityId id, Cell cell, Transform tr)
            {
                dummyId = id;
                dummyCell = cell;
                dummyTransform = tr;
            }

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is CastCompletedEvent completed && completed.SkillId == "frostlock")
                    {
                        // Any caster's frostlock completion counts, and the latest one is kept.
                        completedAt = Time.time;
                    }

                    // Only a "freeze" status on this run's target counts; the target id must
                    // already have been set by OnCasterPlaced.
                    if (simEvent is StatusAppliedEvent status
                        && status.StatusId == "freeze"
                        && status.TargetId.Equals(dummyId))
                    {
                        froze = true;
                    }
                }
            }

            /// <summary>
            /// Same wait-then-end-of-frame pattern as the other captures, recording only the
            /// target's box.
            /// </summary>
            internal IEnumerator CaptureShot(string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                {
                    yield return null;
                }

                yield return new WaitForEndOfFrame();

                if (dummyTransform != null && owner.TryGetTransformScreenBox(dummyTransform, out int[] box))
                {
                    boxes.Add(new KeyValuePair<string, int[]>(key, box));
                }

                Debug.Log(string.Format(
                    "VisualSmokeController: {0} capture {1} at +{2:0.000}s.",
                    label, key, Time.time - startTime));
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }

        // ---- Event watches ------------------------------------------------------------------------------------

        private sealed class FirstHitWatch
        {
            /// <summary>
            /// Stays null until a hit is seen; after that, later batches are ignored, and within a
            /// batch the first hit in list order wins.
            /// </summary>
            public GroundEffectHitEvent? firstHit;

            internal void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                if (firstHit.HasValue)
                {
                    return;
                }

                foreach (var simEvent in events)
                {
                    if (simEvent is GroundEffectHitEvent hit)
                    {
                        firstHit = hit;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Holds two independent latches fed by separate methods, so the caller decides which
        /// batches go to the switch check and which to the hit check.
        /// </summary>
        private sealed class StaffSwitchWatch
        {
            public HeldItemChangedEvent? switched;
            public GroundEffectHitEvent? firstHit;

            internal void OnSwitchEvents(IReadOnlyList<ISimEvent> events)
            {
                if (switched.HasValue)
                {
                    return;
                }

                foreach (var simEvent in events)
                {
                    // Only a change to "twoHandStaff" latches; other held-item changes are
                    // ignored.
                    if (simEvent is HeldItemChangedEvent changed && changed.HeldItemId == "twoHandStaff")
                    {
                        switched = changed;
                        return;
                    }
                }
            }

            internal void OnHitEvents(IReadOnlyList<ISimEvent> events)
            {
                // Once the first hit is stored, later hits never replace it.
                if (firstHit.HasValue)
                {
                    return;
                }

                foreach (var simEvent in events)
                {
                    if (simEvent is GroundEffectHitEvent hit)
                    {
                        firstHit = hit;
                        return;
                    }
                }
            }
        }

        private sealed partial class SpawnWatch
        {
            /// <summary>
            /// Nullable, so "no spawn seen" differs from any real event value.
            /// </summary>
            public GroundEffectSpawnedEvent? spawned;
        }
    }
}
