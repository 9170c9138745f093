using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The capture routines the dispatcher calls whose only body stands in a piece left out of the
    /// build (a decompiled iterator half: its steps are followed here as a plain coroutine over the
    /// nested state class that holds its fields) or nowhere (written from the flag's name, the
    /// dispatcher's comments and the sibling routines of the same skill).
    /// </summary>
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Overcharge VFX: the caster stands four cells west of the first dummy and casts Overcharge
        /// on itself (cast, surge, burst and loop shots, timed from the status landing), then
        /// Frostlock on the dummy consumes it (consumed) and the clear-out follows. The caster's
        /// boxes go to unit-bbox.json.
        /// </summary>
        private IEnumerator CaptureOverchargeVfx(string outputDirectory)
        {
            var watch = new OverchargeCapture();
            if (!ArenaHasDummy("-visualSmokeOverchargeVfx"))
            {
                yield break;
            }

            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            watch.playerId = World.PlayerEntityId;
            yield return PlaceCasterWestOfDummy("-visualSmokeOverchargeVfx", 4, watch.OnDummySpawned);

            Transform previousTarget = cameraRig.target;
            var focus = FocusCameraOn("VisualSmoke_Focus_OverchargeVfx", new Cell(watch.dummyCell.X - 3, watch.dummyCell.Y));
            yield return new WaitForSecondsRealtime(0.6f);

            watch.appliedAt = -1f;
            watch.expiredAt = -1f;
            simulationRunner.EventsDrained += watch.OnEvents;
            var boxes = new List<KeyValuePair<string, int[]>>();
            float t0 = Time.time;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(watch.playerId, "overcharge"));
            yield return VfxShot(outputDirectory, "cast", t0, 0.08f, boxes, true);
            for (float waited = 0f; watch.appliedAt < 0f && waited < 6f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (watch.appliedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeOverchargeVfx Overcharge never applied.");
            }

            // The phase shots are timed from the moment Overcharge applied.
            t0 = watch.appliedAt;
            yield return VfxShot(outputDirectory, "surge", t0, 0.15f, boxes, true);
            yield return VfxShot(outputDirectory, "burst", t0, 0.4f, boxes, true);
            yield return VfxShot(outputDirectory, "loop-1", t0, 1f, boxes, true);
            yield return VfxShot(outputDirectory, "loop-2", t0, 2.3f, boxes, true);
            yield return VfxShot(outputDirectory, "loop-3", t0, 4f, boxes, true);

            simulationRunner.SubmitCommand(new CastSkillCommand(watch.playerId, "frostlock", watch.dummyId));
            for (float waited = 0f; watch.expiredAt < 0f && waited < 6f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (watch.expiredAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeOverchargeVfx Overcharge was never consumed.");
            }

            yield return VfxShot(outputDirectory, "consumed", watch.expiredAt, 0.2f, boxes, true);

            yield return new WaitForSecondsRealtime(7f);
            float clearAt = Time.time;
            yield return VfxShot(outputDirectory, "clear-a", clearAt, 0.1f, boxes, true);
            yield return VfxShot(outputDirectory, "clear-b", clearAt, 0.5f, boxes, true);

            simulationRunner.EventsDrained -= watch.OnEvents;
            WriteUnitBoxes(outputDirectory, boxes, "unit-bbox.json");
            yield return new WaitForSecondsRealtime(0.5f);
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>
        /// Spellbolt VFX: the caster stands five cells west of the first dummy and casts one
        /// Spellbolt per element (fire, water, wind, earth), each shot in flight, on impact and
        /// fading; fire's impact is also shot in the RO art set.
        /// </summary>
        private IEnumerator CaptureSpellboltVfx(string outputDirectory)
        {
            var capture = new SpellboltCapture { owner = this, outputDirectory = outputDirectory };
            if (!ArenaHasDummy("-visualSmokeSpellboltVfx"))
            {
                yield break;
            }

            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            capture.playerId = World.PlayerEntityId;
            yield return PlaceCasterWestOfDummy("-visualSmokeSpellboltVfx", 5, capture.OnDummySpawned);

            Transform previousTarget = cameraRig.target;
            var focus = FocusCameraOn("VisualSmoke_Focus_SpellboltVfx", new Cell(capture.dummyCell.X - 2, capture.dummyCell.Y));
            yield return new WaitForSecondsRealtime(0.6f);

            capture.completedAt = -1f;
            simulationRunner.EventsDrained += capture.OnEvents;
            foreach (string element in new[] { "fire", "water", "wind", "earth" })
            {
                yield return capture.CaptureElement(element, element == "fire");
            }

            simulationRunner.EventsDrained -= capture.OnEvents;
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>
        /// Spiral knockback: an Ice Field lands on a dummy's cell (the second spawn cell when there
        /// is one) and each cell the dummy is pushed to is shot, up to four, within 20 s; the
        /// number of push shots goes to <paramref name="onPushesCaptured"/>.
        /// </summary>
        private IEnumerator CaptureSpiralKnockbackCoverage(string outputDirectory, Action<int> onPushesCaptured)
        {
            var watch = new PushTrackingContext();
            if (!ArenaHasDummy("-visualSmokeSpiralKnockback"))
            {
                onPushesCaptured(0);
                yield break;
            }

            IReadOnlyList<Cell> spawns = simulationRunner.Arena.DummySpawnCells;
            watch.targetCell = spawns.Count > 1 ? spawns[1] : spawns[0];
            watch.dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(watch.IsTargetDummy).Id;
            Transform previousTarget = cameraRig.target;
            var focus = FocusCameraOn("VisualSmoke_SpiralKnockback_Focus", watch.targetCell);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_spiralknockback_00_before.png"));

            watch.pushes = new List<Cell>();
            simulationRunner.EventsDrained += watch.RecordPushes;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", watch.targetCell));
            int captured = 0;
            // Only frames spent polling count toward the 20 s; a push shot's settling doesn't.
            for (float elapsed = 0f; captured < 4 && elapsed < 20f; elapsed += Time.deltaTime)
            {
                if (captured < watch.pushes.Count)
                {
                    Cell cell = watch.pushes[captured++];
                    Debug.Log($"VisualSmokeController: spiral knockback push {captured} landed at ({cell.X},{cell.Y}) — capturing.");
                    yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_spiralknockback_{captured:00}_{cell.X}_{cell.Y}.png"));
                    continue;
                }
                yield return null;
            }

            simulationRunner.EventsDrained -= watch.RecordPushes;
            if (captured < 4)
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeSpiralKnockback requested but only {captured} of 4 pushes landed within the timeout.");
            }

            cameraRig.target = previousTarget;
            Destroy(focus);
            onPushesCaptured(captured);
        }

        /// <summary>
        /// Silencing Word VFX: the Arcanist stands four cells west of the first dummy, the dummy
        /// starts a Decoherence and Silencing Word interrupts it (dart, shatter and bar shots timed
        /// from the word's travel), a second word lands on the idle dummy (not-casting), then the
        /// clear-out. The dummy's boxes go to unit-bbox.json.
        /// </summary>
        private IEnumerator CaptureSilencingWordVfx(string outputDirectory)
        {
            const string flag = "-visualSmokeSilencingWordVfx";
            var capture = new SilencingWordVfxCapture { owner = this, outputDirectory = outputDirectory };
            if (prepPanel == null || simulationRunner == null || simulationRunner.Arena == null
                || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but prepPanel/simulationRunner/dummySpawnCells are missing — skipping.");
                yield break;
            }

            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            HideCaptureCovers();
            cameraRig.ResetToDefault();
            for (int i = 0; prepPanel.CurrentClassId != "Arcanist" && i < 8; i++)
            {
                prepPanel.DebugCycleClass();
            }

            if (prepPanel.CurrentClassId != "Arcanist")
            {
                Debug.LogWarning($"VisualSmokeController: {flag} never reached Arcanist (ended on {prepPanel.CurrentClassId}).");
            }

            yield return new WaitForSecondsRealtime(0.3f);

            capture.playerId = World.PlayerEntityId;
            yield return PlaceCasterWestOfDummy(flag, 4, capture.OnCasterPlaced);
            // Infinite SP on both units keeps the repeated casts from being refused.
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(capture.playerId, true));
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(capture.dummyId, true));
            Transform previousTarget = cameraRig.target;
            var focus = FocusCameraOn("VisualSmoke_Focus_SilencingWordVfx", new Cell(capture.dummyCell.X - 1, capture.dummyCell.Y));
            yield return new WaitForSecondsRealtime(0.6f);

            capture.boxes = new List<KeyValuePair<string, int[]>>();
            capture.completedAt = -1f;
            simulationRunner.EventsDrained += capture.OnEventsDrained;
            simulationRunner.SubmitCommand(new CastSkillCommand(capture.dummyId, "decoherence", capture.playerId));
            for (float waited = 0f; !capture.dummyCastStarted && waited < 5f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (!capture.dummyCastStarted)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} the Dummy never started its cast.");
            }

            yield return new WaitForSecondsRealtime(0.5f);

            simulationRunner.SubmitCommand(new CastSkillCommand(capture.playerId, "silencingWord", capture.dummyId));
            for (float waited = 0f; capture.completedAt < 0f && waited < 8f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (capture.completedAt < 0f)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} Silencing Word never completed.");
            }
            else
            {
                float castAt = capture.completedAt;
                yield return null;
                float travel = capture.WordTravel();
                Debug.Log($"VisualSmokeController: {flag} interrupted={capture.interrupted} travel={travel:0.000}.");
                yield return capture.CaptureShot("dart", castAt, travel * 0.5f);
                yield return capture.CaptureShot("shatter-0.1", castAt, travel + 0.1f);
                yield return capture.CaptureShot("bar-0.1", castAt, travel + 0.12f);
                yield return capture.CaptureShot("bar-0.3", castAt, travel + 0.3f);
            }
            yield return new WaitForSecondsRealtime(3.5f);

            // A second word on the dummy that isn't casting.
            capture.completedAt = -1f;
            simulationRunner.SubmitCommand(new CastSkillCommand(capture.playerId, "silencingWord", capture.dummyId));
            for (float waited = 0f; capture.completedAt < 0f && waited < 8f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (capture.completedAt >= 0f)
            {
                float castAt = capture.completedAt;
                yield return null;
                yield return capture.CaptureShot("not-casting", castAt, capture.WordTravel() + 0.1f);
            }
            yield return new WaitForSecondsRealtime(3f);

            float clearAt = Time.time;
            yield return capture.CaptureShot("clear-p-a", clearAt, 0.1f);
            yield return capture.CaptureShot("clear-p-b", clearAt, 0.5f);
            simulationRunner.EventsDrained -= capture.OnEventsDrained;
            WriteUnitBoxes(outputDirectory, capture.boxes, "unit-bbox.json");
            yield return new WaitForSecondsRealtime(0.5f);
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>
        /// Mana Swap VFX: the Arcanist swaps mana with the first dummy; link, swap and dissolve
        /// shots are timed from the cast's completion, then the clear-out; target and caster boxes
        /// go to unit-bbox.json and unit-bbox-caster.json.
        /// </summary>
        private IEnumerator CaptureArcanistManaSwapVfx(string outputDirectory)
        {
            const string flag = "-visualSmokeManaSwapVfx";
            var capture = new ManaSwapCapture { owner = this, outputDirectory = outputDirectory, state = new ArcanistManaCaptureState() };
            yield return ArcanistManaCapturePrepare(flag, capture.state, 4);
            if (!capture.state.Ready)
            {
                yield break;
            }

            capture.playerId = World.PlayerEntityId;
            capture.targetBoxes = new List<KeyValuePair<string, int[]>>();
            capture.casterBoxes = new List<KeyValuePair<string, int[]>>();
            capture.completedAt = -1f;
            capture.swapped = false;
            simulationRunner.EventsDrained += capture.OnEvents;
            simulationRunner.SubmitCommand(new CastSkillCommand(capture.playerId, "manaSwap", capture.state.DummyId));
            for (float waited = 0f; capture.completedAt < 0f && waited < 8f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (capture.completedAt < 0f)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} Mana Swap never completed.");
            }
            else
            {
                float castAt = capture.completedAt;
                yield return null;
                Debug.Log($"VisualSmokeController: {flag} swapped={capture.swapped}.");
                yield return capture.CaptureAt("link-0.1", castAt, 0.1f);
                yield return capture.CaptureAt("swap-0.4", castAt, 0.4f);
                yield return capture.CaptureAt("dissolve-0.9", castAt, 0.9f);
            }
            yield return new WaitForSecondsRealtime(2.5f);

            float clearAt = Time.time;
            yield return capture.CaptureAt("clear-p-a", clearAt, 0.1f);
            yield return capture.CaptureAt("clear-p-b", clearAt, 0.5f);
            simulationRunner.EventsDrained -= capture.OnEvents;
            ArcanistWriteBoxes(outputDirectory, capture.targetBoxes, capture.casterBoxes);
            yield return new WaitForSecondsRealtime(0.5f);
            ArcanistManaCaptureFinish(capture.state);
        }

        /// <summary>
        /// The gallery's Null Ground cases: "null-ground-expiry" spawns the field and shoots its
        /// expiry; any other case lays the mine-and-enemy overlap, shoots the erosion and logs the
        /// mean frame time over the next 2 s.
        /// </summary>
        private IEnumerator CaptureArcanistNullGroundGallery(string outputDirectory, string caseId)
        {
            var shots = new DelayedShotScope { outputDirectory = outputDirectory };
            vfxGallery.SelectSkill("nullGround");
            yield return new WaitForSecondsRealtime(0.5f);
            if (caseId == "null-ground-expiry")
            {
                vfxGallery.FireGroundSpawn();
                yield return new WaitForSecondsRealtime(1.2f);
                float expiredAt = Time.time;
                vfxGallery.FireGroundExpire();
                yield return shots.CaptureCfShotDelayed("expiry-0.15", expiredAt, 0.15f);
                yield return shots.CaptureCfShotDelayed("expiry-0.4", expiredAt, 0.4f);
                yield break;
            }

            vfxGallery.FireOverlapDemoNullGroundMine();
            yield return new WaitForSecondsRealtime(1.2f);
            float erosionAt = Time.time;
            vfxGallery.FireOverlapDemoNullGroundEnemy();
            yield return shots.CaptureCfShotDelayed("erosion-0.1", erosionAt, 0.1f);
            yield return shots.CaptureCfShotDelayed("erosion-0.4", erosionAt, 0.4f);
            float total = 0f;
            int frames = 0;
            while (total < 2f)
            {
                yield return null;
                total += Time.unscaledDeltaTime;
                frames++;
            }
            Debug.Log($"VisualSmokeController: NullGround frame time (two overlapping) mean {1000f * total / Mathf.Max(1, frames):0.00} ms over {frames} frames.");
        }

        /// <summary>
        /// Null Ground gaps: the player and the second player of the offline roster each lay a
        /// Null Ground on a fixed pair of cells (straight, corner, adjacent) and each layout is
        /// shot at full zoom-in, named after its gap.
        /// </summary>
        private IEnumerator CaptureArcanistNullGroundGap(string outputDirectory)
        {
            var watch = new NullGroundState { owner = this };
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                yield break;
            }

            HideCaptureCovers();
            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            watch.idA = World.PlayerEntityId;
            EntityId idB = simulationRunner.Sim.State.Entities.FirstOrDefault(watch.IsOtherPlayer).Id;
            if (idB.Equals(default(EntityId)))
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeNullGroundGap found no second player (the offline roster seam did not run) - skipping.");
                yield break;
            }

            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(watch.idA, true));
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(idB, true));
            Transform previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_NullGroundGap");
            cameraRig.target = focus.transform;
            watch.spawnCounter = 0;
            simulationRunner.EventsDrained += watch.WatchSpawns;
            var gaps = new (string Name, Cell A, Cell B)[]
            {
                ("gap-straight", new Cell(26, 34), new Cell(26, 42)),
                ("gap-corner", new Cell(26, 34), new Cell(34, 42)),
                ("gap-adjacent", new Cell(26, 18), new Cell(26, 29)),
            };
            foreach ((string name, Cell a, Cell b) in gaps)
            {
                focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell((a.X + b.X) / 2, (a.Y + b.Y) / 2), 0f);
                cameraRig.ResetToDefault();
                cameraRig.ApplyZoom(-1000f);
                yield return watch.CastNullGround(watch.idA, a);
                yield return watch.CastNullGround(idB, b);
                yield return new WaitForSecondsRealtime(1.5f);
                yield return new WaitForEndOfFrame();
                Debug.Log($"VisualSmokeController: Null Ground gap capture {name}: A {a.X},{a.Y} B {b.X},{b.Y}.");
                SaveShot(Path.Combine(outputDirectory, name + ".png"));
                foreach (GroundEffectSnapshot field in simulationRunner.Sim.State.GroundEffects)
                {
                    if (field.SkillId == "nullGround")
                    {
                        Debug.Log($"VisualSmokeController: {name} field owner {field.OwnerId.Value} centre {field.CenterCell.X},{field.CenterCell.Y} erased {field.ErasedCells.Count}.");
                    }
                }
            }

            simulationRunner.EventsDrained -= watch.WatchSpawns;
            cameraRig.target = previousTarget;
            Destroy(focus);
            yield return new WaitForSecondsRealtime(0.3f);
        }

        /// <summary>
        /// Unearth VFX: the player casts Unearth on the first dummy's cell from two cells east;
        /// cracks, erupt, hold, settle, rubble and clear shots follow the burst's own clock, then
        /// the dummy is hidden and a second cast is shot (revealed). Dummy boxes go to
        /// unit-bbox.json, the caster's to unit-bbox-edge.json.
        /// </summary>
        private IEnumerator CaptureUnearthVfx(string outputDirectory)
        {
            var capture = new UnearthCapture { owner = this, outputDirectory = outputDirectory };
            if (!ArenaHasDummy("-visualSmokeUnearthVfx"))
            {
                yield break;
            }

            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            EntityId playerId = World.PlayerEntityId;
            capture.dummyCell = simulationRunner.Arena.DummySpawnCells[0];
            EntityId dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(capture.IsDummy).Id;
            capture.dummyTransform = FirstDummyCapsule(FindAnyObjectByType<DummyVisualsController>());
            Transform previousTarget = cameraRig.target;
            var focus = FocusCameraOn("VisualSmoke_Focus_UnearthVfx", capture.dummyCell);
            var approach = new Cell(capture.dummyCell.X + 2, capture.dummyCell.Y);
            simulationRunner.SubmitCommand(new MoveCommand(playerId, approach));
            yield return WaitForArrival(approach);
            yield return new WaitForSecondsRealtime(0.6f);

            capture.spawnedAt = -1f;
            simulationRunner.EventsDrained += capture.RecordEvents;
            capture.centreBoxes = new List<KeyValuePair<string, int[]>>();
            capture.edgeBoxes = new List<KeyValuePair<string, int[]>>();
            yield return capture.CaptureAt("clear-a", Time.time, 0.1f);
            float castAt = Time.time;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, "unearth", capture.dummyCell));
            yield return capture.CaptureAt("cast", castAt, 0.1f);
            for (float waited = 0f; capture.spawnedAt < 0f && waited < 6f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (capture.spawnedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnearthVfx Unearth never spawned.");
            }

            float spawnedAt = capture.spawnedAt;
            // The phase shots follow the burst's own clock, so they need the burst.
            bool burst = spawnedAt >= 0f;
            yield return capture.CaptureAt("cracks", spawnedAt, 0.15f, burst);
            yield return capture.CaptureAt("erupt", spawnedAt, 0.42f, burst);
            yield return capture.CaptureAt("hold", spawnedAt, 0.7f, burst);
            yield return capture.CaptureAt("settle", spawnedAt, 1.1f, burst);
            yield return capture.CaptureAt("rubble", spawnedAt, 1.7f, burst);
            yield return capture.CaptureAt("clear", spawnedAt, 2.6f);
            yield return capture.CaptureAt("clear-b", spawnedAt, 2.9f);
            yield return new WaitForSecondsRealtime(4f);

            // The second cast shows the effect with the dummy hidden, once Unearth's cooldown (from the
            // first landing) is over.
            simulationRunner.SubmitCommand(new SetHiddenCommand(dummyId, true));
            yield return new WaitForSecondsRealtime(0.3f);
            while (Time.time - spawnedAt < (float)simulationRunner.Skills["unearth"].CooldownMs / 1000f + 0.1f)
            {
                yield return null;
            }

            capture.spawnedAt = -1f;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, "unearth", capture.dummyCell));
            for (float waited = 0f; capture.spawnedAt < 0f && waited < 8f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (capture.spawnedAt < 0f)
            {
                // Without a burst the burst clock never runs: the revealed shots are left out.
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnearthVfx the second Unearth never spawned.");
            }
            else
            {
                spawnedAt = capture.spawnedAt;
                yield return capture.CaptureAt("revealed", spawnedAt, 0.7f, true);
                yield return capture.CaptureAt("revealed-after", spawnedAt, 2.6f);
            }

            simulationRunner.EventsDrained -= capture.RecordEvents;
            WriteUnitBoxes(outputDirectory, capture.centreBoxes, "unit-bbox.json");
            WriteUnitBoxes(outputDirectory, capture.edgeBoxes, "unit-bbox-edge.json");
            yield return new WaitForSecondsRealtime(0.5f);
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>
        /// Unweave: a Blizzard lands on the player's cell (shot once it spawns), then Unweave on
        /// the same cell punches a hole in it (shot, with a log of whether the hole landed).
        /// </summary>
        private IEnumerator CaptureUnweaveCoverage(string outputDirectory)
        {
            var watch = new UnweaveState();
            cameraRig.ResetToDefault();
            Cell playerCell = simulationRunner.Sim.State.Entities.First(e => e.Id == World.PlayerEntityId).CurrentCell;
            Transform previousTarget = cameraRig.target;
            var focus = FocusCameraOn($"VisualSmoke_Focus_Unweave_{playerCell.X}_{playerCell.Y}", playerCell);
            watch.blizzardSpawnedThisAttempt = false;
            watch.erasedThisAttempt = false;
            simulationRunner.EventsDrained += watch.CollectEvents;
            // The storm has to outlast the 5.5 s before Unweave lands.
            simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillDurationMs, 15000.0, "iceField"));
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", playerCell));
            for (float waited = 0f; !watch.blizzardSpawnedThisAttempt && waited < 5f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (!watch.blizzardSpawnedThisAttempt)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnweave requested but Blizzard's own Ground Effect never spawned within the timeout — capturing whatever is on screen anyway.");
            }

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_unweave_00_real_blizzard_spawned.png"));
            yield return new WaitForSecondsRealtime(5.5f);

            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "unweave", playerCell));
            for (float waited = 0f; !watch.erasedThisAttempt && waited < 5f; waited += Time.deltaTime)
            {
                yield return null;
            }

            simulationRunner.EventsDrained -= watch.CollectEvents;
            GroundEffectSnapshot? storm = null;
            foreach (GroundEffectSnapshot field in simulationRunner.Sim.State.GroundEffects)
            {
                if (field.SkillId == "iceField")
                {
                    storm = field;
                    break;
                }
            }
            if (!watch.erasedThisAttempt)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnweave requested but GroundAreaErasedEvent never arrived within the timeout — capturing whatever is on screen anyway.");
            }
            else if (!storm.HasValue)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnweave's own Unweave cast completed, but the Blizzard Ground Effect is already gone (expired or never found) — the capture below cannot show a real hole in it.");
            }
            else if (storm.Value.ErasedCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnweave's own Unweave cast completed, but the Blizzard's own GroundEffectSnapshot.ErasedCells is still empty — the erasure never actually landed on the real, overlapping storm.");
            }
            else
            {
                Debug.Log("VisualSmokeController: a real Unweave cast erased the overlapping Cells of the real Blizzard standing under it — capturing.");
            }

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_unweave_01_real_hole_punched.png"));
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>
        /// Unweave VFX: a Mudsnare is laid on the first dummy's cell, the player casts Unweave from
        /// the cell east of it; the sigil, hold, implode, flash, edges and clean-up are shot from
        /// the Unweave's spawn, and the caster's boxes go to unit-bbox.json.
        /// </summary>
        private IEnumerator CaptureUnweaveVfx(string outputDirectory)
        {
            var watch = new MudsnareWatch();
            if (!ArenaHasDummy("-visualSmokeUnweaveVfx"))
            {
                yield break;
            }

            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            EntityId playerId = World.PlayerEntityId;
            Cell dummyCell = simulationRunner.Arena.DummySpawnCells[0];
            Transform previousTarget = cameraRig.target;
            var focus = FocusCameraOn("VisualSmoke_Focus_UnweaveVfx", dummyCell);
            watch.mudSpawned = false;
            watch.unweaveSpawnedAt = -1f;
            simulationRunner.EventsDrained += watch.RecordEvents;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, "mudsnare", dummyCell));
            for (float waited = 0f; !watch.mudSpawned && waited < 6f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (!watch.mudSpawned)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnweaveVfx Mudsnare never spawned.");
            }

            yield return new WaitForSecondsRealtime(0.5f);

            // The player casts from beside the mud, not on it.
            var castCell = new Cell(dummyCell.X + 1, dummyCell.Y);
            simulationRunner.SubmitCommand(new MoveCommand(playerId, castCell));
            yield return WaitForArrival(castCell);
            yield return new WaitForSecondsRealtime(6f);

            var boxes = new List<KeyValuePair<string, int[]>>();
            float castAt = Time.time;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, "unweave", castCell));
            yield return VfxShot(outputDirectory, "cast", castAt, 0.07f, boxes, true);
            for (float waited = 0f; watch.unweaveSpawnedAt < 0f && waited < 6f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (watch.unweaveSpawnedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnweaveVfx Unweave never spawned.");
            }

            float spawnedAt = watch.unweaveSpawnedAt;
            yield return VfxShot(outputDirectory, "sigil", spawnedAt, 0.15f, boxes, true);
            yield return VfxShot(outputDirectory, "sigil-hold", spawnedAt, 0.28f, boxes, true);
            yield return VfxShot(outputDirectory, "implode", spawnedAt, 0.55f, boxes, true);
            yield return VfxShot(outputDirectory, "flash", spawnedAt, 0.85f, boxes, true);
            yield return VfxShot(outputDirectory, "edges", spawnedAt, 1.3f, boxes, true);
            yield return VfxShot(outputDirectory, "clean", spawnedAt, 2.8f, boxes, true);
            yield return VfxShot(outputDirectory, "clear-a", spawnedAt, 3f, boxes, true);
            yield return VfxShot(outputDirectory, "clear-b", spawnedAt, 3.3f, boxes, true);

            simulationRunner.EventsDrained -= watch.RecordEvents;
            WriteUnitBoxes(outputDirectory, boxes, "unit-bbox.json");
            yield return new WaitForSecondsRealtime(0.5f);
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>
        /// Warden's Cross: the plaza from the south bay, the ramp mid-climb, the plaza's edge
        /// ledge, a Blizzard on the plaza and the same at full zoom-out, walking the player
        /// between the arena's fixed cells.
        /// </summary>
        private IEnumerator CaptureWardensCrossCoverage(string outputDirectory)
        {
            if (simulationRunner.ArenaId != ArenaId.WardensCross)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeWardensCross requested but the loaded arena isn't Warden's Cross — skipping.");
                yield break;
            }

            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_wardenscross_plaza_from_south_bay.png"));
            foreach ((Cell cell, string shot) in new[] { (new Cell(34, 16), "ramp_midclimb"), (new Cell(15, 10), "plaza_edge_ledge") })
            {
                simulationRunner.SubmitMoveTo(cell);
                yield return WaitForArrival(cell);
                cameraRig.ResetToDefault();
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_wardenscross_" + shot + ".png"));
            }

            var blizzardCell = new Cell(34, 36);
            simulationRunner.SubmitMoveTo(blizzardCell);
            yield return WaitForArrival(blizzardCell);
            if (tuningPanel != null)
            {
                tuningPanel.SelectBlizzardTab();
            }

            var watch = new BlizzardLandingWatch();
            simulationRunner.EventsDrained += watch.OnEventsDrained;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", blizzardCell));
            for (float waited = 0f; !watch.spawned.HasValue && waited < 10f; waited += Time.deltaTime)
            {
                yield return null;
            }

            simulationRunner.EventsDrained -= watch.OnEventsDrained;
            if (!watch.spawned.HasValue)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeWardensCross's Blizzard cast never landed within the timeout — capturing whatever is on screen anyway.");
            }

            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_wardenscross_blizzard_on_plaza.png"));
            cameraRig.ApplyZoom(-1000f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_wardenscross_max_zoomout.png"));
            cameraRig.ResetToDefault();
        }

        /// <summary>
        /// Cantor heal: the player switches to the Cantor, drops to a fifth of its HP (shot) and
        /// heals itself (the burst and the green number shot), logging the HealedEvent and the HP
        /// before and after.
        /// </summary>
        private IEnumerator CaptureCantorHealCoverage(string outputDirectory)
        {
            var watch = new LocalAsceticRiteObserver();
            if (prepPanel == null || skillInput == null || simulationRunner == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCantorHeal requested but prepPanel/skillInput/simulationRunner weren't wired - skipping.");
                yield break;
            }

            HideCaptureCovers();
            cameraRig.ResetToDefault();
            for (int i = 0; prepPanel.CurrentClassId != "Cantor" && i < 8; i++)
            {
                prepPanel.DebugCycleClass();
            }

            yield return new WaitForSecondsRealtime(1f);
            if (prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(false);
            }

            watch.localId = simulationRunner.LocalEntityId;
            simulationRunner.TryGetEntitySnapshot(watch.localId, out EntitySnapshot before);
            // A fifth of max HP leaves the heal room to show.
            simulationRunner.SubmitCommand(new SetHealthCommand(watch.localId, Mathf.Max(1, before.MaxHp / 5)));
            yield return new WaitForSecondsRealtime(0.5f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_heal_00_before_low_hp.png"));

            watch.healed = null;
            watch.completedAt = -1f;
            simulationRunner.EventsDrained += watch.OnTickEvents;
            if (simulationRunner.TryGetEntitySnapshot(watch.localId, out EntitySnapshot self))
            {
                // A click on the caster's own cell is a self-heal.
                ICommand command = ClickCommandResolver.ResolveSkillCast(simulationRunner.State, watch.localId, "heal", self.CurrentCell, simulationRunner.Skills, null);
                if (command != null)
                {
                    simulationRunner.SubmitCommand(command);
                }
            }
            for (float waited = 0f; !watch.healed.HasValue && waited < 6f; waited += Time.unscaledDeltaTime)
            {
                yield return null;
            }

            yield return new WaitForSecondsRealtime(0.1f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_cantor_heal_01_burst_and_green_number.png"));

            simulationRunner.EventsDrained -= watch.OnTickEvents;
            simulationRunner.TryGetEntitySnapshot(watch.localId, out EntitySnapshot after);
            Debug.Log($"VisualSmokeController: -visualSmokeCantorHeal HealedEvent hasAmount={watch.healed?.HasAmount} amount={watch.healed?.Amount} maxHp={before.MaxHp} hp {Mathf.Max(1, before.MaxHp / 5)} -> {after.CurrentHp}.");
            RestoreCaptureCovers();
        }

        /// <summary>
        /// One Cantor burst skill's VFX: the player, as the Cantor, casts <paramref name="skillId"/>
        /// on the first dummy when the skill takes an enemy, else on itself
        /// (<paramref name="selfCast"/>) or on the unit beside it (entity 2), and after a clear
        /// shot (prefix-clear) one shot is taken each of <paramref name="shotTimes"/> seconds after
        /// the cast completes, named prefix-seconds. With <paramref name="expireStatus"/> the target
        /// carries that status (4 s) when the cast goes out; <paramref name="requireBothHalves"/>
        /// holds the shots until the skill's status has landed on the target as well as the cast
        /// completing. <paramref name="includeSimFxDiagnostics"/> logs the cast's heals and
        /// statuses; without <paramref name="includeCombatText"/> the damage and heal numbers are
        /// hidden for the shots. The target's and the caster's boxes go to unit-bbox-prefix.json
        /// and unit-bbox-prefix-caster.json.
        /// </summary>
        private IEnumerator CaptureCantorBurstVfx(string outputDirectory, string flag, string skillId, string prefix, float[] shotTimes,
            bool selfCast, bool includeSimFxDiagnostics, bool includeCombatText, bool requireBothHalves = false, string expireStatus = null)
        {
            if (simulationRunner == null || simulationRunner.Sim == null || !simulationRunner.Skills.TryGetValue(skillId, out var skill))
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but there is no offline simulation - skipping.");
                yield break;
            }

            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            EntityId playerId = World.PlayerEntityId;
            simulationRunner.SubmitCommand(new SetClassCommand(playerId, "Cantor"));
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(playerId, true));
            // Without an ally beside it (the arena's entity 2 is a dummy) the Cantor casts on itself.
            EntityId targetId = skill.TargetRule == SkillTargetRule.Enemy
                ? simulationRunner.Sim.State.Entities.FirstOrDefault(e => e.Kind == EntityKind.EnemyDummy).Id
                : !selfCast && simulationRunner.TryGetEntitySnapshot(new EntityId(2), out EntitySnapshot beside)
                    && simulationRunner.TryGetEntitySnapshot(playerId, out EntitySnapshot self) && beside.Team == self.Team
                    ? new EntityId(2) : playerId;
            if (!simulationRunner.TryGetEntitySnapshot(targetId, out EntitySnapshot target))
            {
                Debug.LogWarning($"VisualSmokeController: {flag} has no unit {targetId.Value} to cast on - skipping.");
                yield break;
            }
            if (!targetId.Equals(playerId))
            {
                yield return WalkPlayerTo(new Cell(target.CurrentCell.X - 3, target.CurrentCell.Y), flag);
            }

            Transform previousTarget = cameraRig.target;
            simulationRunner.TryGetEntitySnapshot(targetId, out target);
            var focus = FocusCameraOn("VisualSmoke_Focus_" + skillId + "Vfx", new Cell(target.CurrentCell.X - 1, target.CurrentCell.Y));
            DamageNumbersController numbers = FindAnyObjectByType<DamageNumbersController>();
            bool numbersWereOn = numbers != null && numbers.enabled;
            if (numbers != null && !includeCombatText)
            {
                numbers.enabled = false;
            }

            yield return new WaitForSecondsRealtime(0.6f);

            float completedAt = -1f;
            bool statusLanded = false;
            void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is CastCompletedEvent completed && completed.SkillId == skillId && completed.CasterId.Equals(playerId) && !completed.Fizzled)
                    {
                        completedAt = Time.time;
                    }

                    if (evt is StatusAppliedEvent applied && applied.TargetId.Equals(targetId) && applied.StatusId != expireStatus)
                    {
                        statusLanded = true;
                        if (includeSimFxDiagnostics)
                        {
                            Debug.Log($"VisualSmokeController: {flag} status {applied.StatusId} on {applied.TargetId.Value}.");
                        }
                    }
                    if (includeSimFxDiagnostics && evt is HealedEvent healed && healed.CasterId.Equals(playerId))
                    {
                        Debug.Log($"VisualSmokeController: {flag} healed {healed.TargetId.Value} hasAmount={healed.HasAmount} amount={healed.Amount}.");
                    }

                    if (evt is SkillRejectedEvent rejected && rejected.CasterId.Equals(playerId))
                    {
                        Debug.Log($"VisualSmokeController: {flag} rejected {rejected.SkillId} {rejected.Reason}.");
                    }
                }
            }
            simulationRunner.EventsDrained += OnEvents;
            var targetBoxes = new List<KeyValuePair<string, int[]>>();
            var casterBoxes = new List<KeyValuePair<string, int[]>>();
            yield return VfxShot(outputDirectory, prefix + "-clear", Time.time, 0.1f, targetBoxes, true, true, null, targetId);
            if (expireStatus == "freeze")
            {
                simulationRunner.SubmitCommand(new SetFrozenCommand(targetId, 4d));
            }
            else if (expireStatus != null)
            {
                simulationRunner.SubmitCommand(new SetStatusCommand(targetId, expireStatus, 4d));
            }

            ICommand cast = ClickCommandResolver.ResolveSkillCast(simulationRunner.State, playerId, skillId, target.CurrentCell, simulationRunner.Skills, null);
            simulationRunner.SubmitCommand(cast ?? new CastSkillCommand(playerId, skillId, targetId));
            for (float waited = 0f; (completedAt < 0f || (requireBothHalves && !statusLanded)) && waited < 8f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (completedAt < 0f)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} the {skillId} cast never completed.");
            }
            else if (requireBothHalves && !statusLanded)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} the {skillId} cast completed but its status never landed.");
            }

            float castAt = completedAt;
            foreach (float at in shotTimes)
            {
                string key = $"{prefix}-{at:0.##}";
                yield return VfxShot(outputDirectory, key, castAt, at, targetBoxes, true, true, null, targetId);
                if (TryGetPlayerScreenBox(out int[] casterBox))
                {
                    casterBoxes.Add(new KeyValuePair<string, int[]>(key, casterBox));
                }
            }

            simulationRunner.EventsDrained -= OnEvents;
            WriteUnitBoxes(outputDirectory, targetBoxes, "unit-bbox-" + prefix + ".json");
            WriteUnitBoxes(outputDirectory, casterBoxes, "unit-bbox-" + prefix + "-caster.json");
            if (numbers != null)
            {
                numbers.enabled = numbersWereOn;
            }

            yield return new WaitForSecondsRealtime(0.5f);
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>
        /// The Templar captures' start: in a real game scene with a dummy, the covers are hidden,
        /// the class is cycled to the Templar, the prep panel hidden, SP made infinite and the
        /// Templar walked next to the first dummy (west of it). False, logged, without a dummy.
        /// </summary>
        private bool TemplarBesideDummyReady(string flag)
        {
            if (prepPanel == null || simulationRunner == null || simulationRunner.Sim == null
                || simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but this is not a real game scene with a Dummy - skipping.");
                return false;
            }
            HideCaptureCovers();
            cameraRig.ResetToDefault();
            for (int cycles = 0; prepPanel.CurrentClassId != "Templar" && cycles < 8; cycles++)
            {
                prepPanel.DebugCycleClass();
            }

            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(simulationRunner.LocalEntityId, true));
            return true;
        }

        /// <summary>
        /// Walks the Templar to the cell west of the first dummy and hides the prep panel (the VFX
        /// captures first set the redrawn art set, <paramref name="redrawnArt"/>).
        /// </summary>
        private IEnumerator TemplarStepBesideDummy(string flag, bool redrawnArt = false)
        {
            if (redrawnArt && tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            yield return new WaitForSecondsRealtime(0.5f);
            if (prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(false);
            }

            Cell dummyCell = simulationRunner.Arena.DummySpawnCells[0];
            yield return WalkPlayerTo(new Cell(dummyCell.X - 1, dummyCell.Y), flag);
            yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>
        /// The unit that strikes the Templar: the nearest enemy player (a dummy has no blow of its
        /// own), else the first dummy, whose strike then never comes (logged).
        /// </summary>
        private EntityId TemplarStriker(EntityId templar)
        {
            EntitySnapshot self = simulationRunner.Sim.State.GetEntity(templar);
            EntitySnapshot striker = simulationRunner.Sim.State.Entities
                .Where(e => e.Kind == EntityKind.Player && e.Team != self.Team && !e.IsDead)
                .OrderBy(e => e.CurrentCell.ChebyshevDistanceTo(self.CurrentCell)).FirstOrDefault();
            if (!striker.Id.Equals(default(EntityId)))
            {
                return striker.Id;
            }

            Debug.LogWarning("VisualSmokeController: no enemy player to strike the Templar; the dummy stands in and lands no blow.");
            return FirstDummyAt(simulationRunner.Arena.DummySpawnCells[0]);
        }

        /// <summary>Walks an enemy player to the cell south of <paramref name="target"/>; a dummy stays put.</summary>
        private IEnumerator StrikerBeside(EntityId striker, EntityId target)
        {
            if (simulationRunner.TryGetEntitySnapshot(striker, out EntitySnapshot unit) && unit.Kind == EntityKind.Player
                && simulationRunner.TryGetEntitySnapshot(target, out EntitySnapshot victim))
            {
                yield return PlaceUnit(striker, new Cell(victim.CurrentCell.X, victim.CurrentCell.Y - 1));
            }
        }

        /// <summary>
        /// Shield Block / Mirror Shield: the Templar beside the dummy raises <paramref name="skillId"/>
        /// (shot smoke_templar_<paramref name="shot"/>_00_raised), then the nearest enemy, handed to
        /// <paramref name="setEnemy"/>, steps beside it and strikes it for 2 s (shot
        /// smoke_templar_<paramref name="shot"/>_01_<paramref name="struck"/>) while <paramref name="watch"/>
        /// counts; <paramref name="result"/> is logged and, with <paramref name="lower"/>, the skill cast again.
        /// </summary>
        private IEnumerator TemplarRaisedAndStruck(string outputDirectory, string flag, string skillId, string shot, string struck,
            Action<EntityId> setEnemy, Action<IReadOnlyList<ISimEvent>> watch, Func<string> result, bool lower)
        {
            if (!TemplarBesideDummyReady(flag))
            {
                yield break;
            }

            yield return TemplarStepBesideDummy(flag);
            EntityId templar = simulationRunner.LocalEntityId;
            EntityId enemy = TemplarStriker(templar);
            setEnemy(enemy);
            simulationRunner.EventsDrained += watch;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(templar, skillId));
            yield return new WaitForSecondsRealtime(0.5f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_templar_{shot}_00_raised.png"));
            yield return StrikerBeside(enemy, templar);
            simulationRunner.SubmitCommand(new AttackCommand(enemy, templar));
            yield return new WaitForSecondsRealtime(2f);
            simulationRunner.SubmitCommand(new StopAttackCommand(enemy));
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_templar_{shot}_01_{struck}.png"));
            Debug.Log($"VisualSmokeController: {flag} {result()}.");
            simulationRunner.EventsDrained -= watch;
            if (lower)
            {
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(templar, skillId));
            }

            RestoreCaptureCovers();
        }

        /// <summary>The Templar VFX captures' context: the local Templar beside the first dummy, no status timed yet, no boxes.</summary>
        private TemplarActivationContext NewTemplarActivationContext(string outputDirectory) => new TemplarActivationContext
        {
            owner = this, outputDirectory = outputDirectory, playerId = simulationRunner.LocalEntityId,
            dummyCell = simulationRunner.Arena.DummySpawnCells[0],
            appliedAt = new Dictionary<string, float>(), boxes = new List<KeyValuePair<string, int[]>>(),
        };

        /// <summary>
        /// Casts the self skill that shares <paramref name="statusId"/> on the context's player and
        /// waits up to 3 s of scaled time for a fresh application; without one it warns (after
        /// <paramref name="what"/>) and the caller captures anyway.
        /// </summary>
        private IEnumerator CastUntilStatusApplied(TemplarActivationContext ctx, string statusId, string what)
        {
            ctx.appliedAt.Remove(statusId);
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(ctx.playerId, statusId));
            for (float waited = 0f; !ctx.appliedAt.ContainsKey(statusId) && waited < 3f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (!ctx.appliedAt.ContainsKey(statusId))
            {
                Debug.LogWarning($"VisualSmokeController: {what}{statusId} never applied its status — capturing anyway.");
            }
        }

        /// <summary>
        /// Points the camera at a new focus object named <paramref name="name"/> on
        /// <paramref name="cell"/> and resets its view; the caller puts the old target back and
        /// destroys the focus.
        /// </summary>
        private GameObject FocusCameraOn(string name, Cell cell)
        {
            var focus = new GameObject(name);
            focus.transform.position = GridWorldMapping.CellCenterToWorld(cell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            return focus;
        }

        /// <summary>Ends a Templar VFX capture: its events unhooked, the Templar's boxes to unit-bbox.json, the covers back.</summary>
        private void TemplarActivationDone(TemplarActivationContext ctx)
        {
            simulationRunner.EventsDrained -= ctx.OnEvents;
            WriteUnitBoxes(ctx.outputDirectory, ctx.boxes, "unit-bbox.json");
            RestoreCaptureCovers();
        }

        private EntityId FirstDummyAt(Cell cell) =>
            simulationRunner.Sim.State.Entities.FirstOrDefault(e => e.Kind == EntityKind.EnemyDummy && e.CurrentCell == cell).Id;

        /// <summary>
        /// Sharpen and Flurry: the Templar beside the dummy sharpens its blade and attacks (hits and
        /// their gaps logged), then takes up Flurry and attacks again; six shots.
        /// </summary>
        private IEnumerator CaptureTemplarSharpenFlurryCoverage(string outputDirectory)
        {
            const string flag = "-visualSmokeTemplarSharpenFlurry";
            if (!TemplarBesideDummyReady(flag))
            {
                yield break;
            }

            yield return TemplarStepBesideDummy(flag);
            var watch = new SharpenFlurryState { localId = simulationRunner.LocalEntityId, dummyCell = simulationRunner.Arena.DummySpawnCells[0], hits = new List<string>(), lastHitAt = -1d };
            EntityId dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(watch.IsDummy).Id;
            simulationRunner.EventsDrained += watch.WatchHits;
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_sharpenflurry_00_ready.png"));

            int shot = 1;
            foreach (string skill in new[] { "sharpen", "flurry" })
            {
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(watch.localId, skill));
                yield return new WaitForSecondsRealtime(0.3f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_templar_sharpenflurry_{shot++:00}_{skill}_on.png"));
                watch.hits.Clear();
                watch.lastHitAt = -1d;
                simulationRunner.SubmitCommand(new AttackCommand(watch.localId, dummyId));
                yield return new WaitForSecondsRealtime(2.5f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_templar_sharpenflurry_{shot++:00}_{skill}_hits.png"));
                simulationRunner.SubmitCommand(new StopAttackCommand(watch.localId));
                Debug.Log($"VisualSmokeController: {flag} {skill} hits: {string.Join(", ", watch.hits)}.");
            }

            yield return new WaitForSecondsRealtime(1f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_sharpenflurry_05_after.png"));
            simulationRunner.EventsDrained -= watch.WatchHits;
            RestoreCaptureCovers();
        }

        /// <summary>
        /// Berserk: the Templar beside the dummy goes Berserk and attacks (hits logged), holds it,
        /// and is shot again once the stance has run out; five shots.
        /// </summary>
        private IEnumerator CaptureTemplarBerserkCoverage(string outputDirectory)
        {
            const string flag = "-visualSmokeTemplarBerserk";
            if (!TemplarBesideDummyReady(flag))
            {
                yield break;
            }

            yield return TemplarStepBesideDummy(flag);
            var watch = new BerserkState { localId = simulationRunner.LocalEntityId, dummyCell = simulationRunner.Arena.DummySpawnCells[0], hits = new List<string>() };
            EntityId dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(watch.IsDummy).Id;
            simulationRunner.EventsDrained += watch.WatchHits;
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_berserk_00_ready.png"));

            float castAt = Time.time;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(watch.localId, "berserk"));
            yield return new WaitForSecondsRealtime(0.3f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_berserk_01_on.png"));
            simulationRunner.SubmitCommand(new AttackCommand(watch.localId, dummyId));
            yield return new WaitForSecondsRealtime(2.5f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_berserk_02_hits.png"));
            simulationRunner.SubmitCommand(new StopAttackCommand(watch.localId));
            Debug.Log($"VisualSmokeController: {flag} hits: {string.Join(", ", watch.hits)}.");
            yield return new WaitForSecondsRealtime(1f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_berserk_03_holding.png"));

            // The stance lasts the skill's duration; the last shot is taken just after it ends.
            float duration = (float)simulationRunner.Skills["berserk"].DurationMs / 1000f;
            while (Time.time - castAt < duration + 0.5f)
            {
                yield return null;
            }

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_berserk_04_ended.png"));
            simulationRunner.EventsDrained -= watch.WatchHits;
            RestoreCaptureCovers();
        }

        /// <summary>
        /// Shield Block: the Templar beside the dummy raises its block and the nearest enemy
        /// strikes it; the block is shot raised and after the strikes, logging what blocked them.
        /// </summary>
        private IEnumerator CaptureTemplarBlocks(string outputDirectory)
        {
            var watch = new BlockState();
            return TemplarRaisedAndStruck(outputDirectory, "-visualSmokeTemplarBlock", "shieldBlock", "block", "blocked", enemy => watch.enemy = enemy,
                watch.WatchBlocks, () => $"blocked by {watch.lastBlockSkill ?? "nothing"}, enemy hits {watch.hits}", true);
        }

        /// <summary>
        /// Mirror Shield: the Templar beside the dummy raises the mirror and the nearest enemy
        /// strikes it; shot raised and after the reflects, logging reflects and hits.
        /// </summary>
        private IEnumerator CaptureTemplarMirror(string outputDirectory)
        {
            var watch = new MirrorState();
            return TemplarRaisedAndStruck(outputDirectory, "-visualSmokeTemplarMirror", "mirrorShield", "mirror", "reflected", enemy => watch.enemy = enemy,
                watch.WatchReflects, () => $"reflects {watch.reflects}, enemy hits {watch.hits}", false);
        }

        /// <summary>
        /// Cover: the Templar links Cover to the ally beside it (entity 2, on its team), the ally
        /// is walked next to the dummy and the nearest enemy strikes it, the blows going to the
        /// Templar; linked, redirected and after shots, with the counts logged.
        /// </summary>
        private IEnumerator CaptureTemplarCoverLinks(string outputDirectory)
        {
            const string flag = "-visualSmokeTemplarCover";
            if (!TemplarBesideDummyReady(flag))
            {
                yield break;
            }

            EntityId templar = simulationRunner.LocalEntityId;
            var ally = new EntityId(2);
            if (!simulationRunner.TryGetEntitySnapshot(ally, out EntitySnapshot allySnapshot)
                || !simulationRunner.TryGetEntitySnapshot(templar, out EntitySnapshot self) || allySnapshot.Team != self.Team)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but there is no ally (entity 2 on the Templar's team) to cover - skipping.");
                RestoreCaptureCovers();
                yield break;
            }
            yield return TemplarStepBesideDummy(flag);
            Cell dummyCell = simulationRunner.Arena.DummySpawnCells[0];
            var cast = new CoverCastState { templar = templar };
            var redirect = new CoverRedirectState { templar = templar, enemy = TemplarStriker(templar) };
            yield return PlaceUnit(ally, new Cell(dummyCell.X, dummyCell.Y + 1));
            simulationRunner.EventsDrained += cast.WatchCover;
            simulationRunner.EventsDrained += redirect.WatchRedirects;
            simulationRunner.SubmitCommand(new CastSkillCommand(templar, "cover", ally));
            for (float waited = 0f; !cast.castStarted && waited < 5f; waited += Time.deltaTime)
            {
                yield return null;
            }

            yield return new WaitForSecondsRealtime(0.5f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_cover_00_linked.png"));
            yield return StrikerBeside(redirect.enemy, ally);
            simulationRunner.SubmitCommand(new AttackCommand(redirect.enemy, ally));
            yield return new WaitForSecondsRealtime(2f);
            simulationRunner.SubmitCommand(new StopAttackCommand(redirect.enemy));
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_cover_01_redirected.png"));
            yield return new WaitForSecondsRealtime(1f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_cover_02_after.png"));
            Debug.Log($"VisualSmokeController: {flag} links {redirect.linksApplied}, redirected to the Templar {redirect.redirectedToTemplar}, hits on the ally {redirect.hitOnAlly}.");
            simulationRunner.EventsDrained -= cast.WatchCover;
            simulationRunner.EventsDrained -= redirect.WatchRedirects;
            RestoreCaptureCovers();
        }

        /// <summary>
        /// Storm Gust: the player's Blizzard lands on the first dummy's cell and is shot once it
        /// stands (smoke_stormgust_00_real_storm_landed); with <paramref name="twoHand"/> the
        /// player casts it holding the two-hand staff and the shot is named stormgust_twohand.
        /// </summary>
        private IEnumerator CaptureStormGustCoverage(string outputDirectory) => CaptureStormGust(outputDirectory, false);

        private IEnumerator CaptureStormGustTwoHandVariantCoverage(string outputDirectory) => CaptureStormGust(outputDirectory, true);

        private IEnumerator CaptureStormGust(string outputDirectory, bool twoHand)
        {
            string flag = twoHand ? "-visualSmokeStormGustTwoHand" : "-visualSmokeStormGust";
            if (!ArenaHasDummy(flag))
            {
                yield break;
            }

            if (twoHand)
            {
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(World.PlayerEntityId, "twoHandStaff"));
                yield return new WaitForSecondsRealtime(0.6f);
            }

            Cell targetCell = simulationRunner.Arena.DummySpawnCells[0];
            Transform previousTarget = cameraRig.target;
            var focus = FocusCameraOn("VisualSmoke_Focus_StormGust", targetCell);
            if (tuningPanel != null)
            {
                tuningPanel.SelectBlizzardTab();
            }

            var watch = new BlizzardLandingWatch();
            simulationRunner.EventsDrained += watch.OnEventsDrained;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", targetCell));
            for (float waited = 0f; !watch.spawned.HasValue && waited < 10f; waited += Time.deltaTime)
            {
                yield return null;
            }

            simulationRunner.EventsDrained -= watch.OnEventsDrained;
            if (!watch.spawned.HasValue)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but the storm never landed within the timeout — capturing whatever is on screen anyway.");
            }

            yield return new WaitForSecondsRealtime(1f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, twoHand
                ? "smoke_stormgust_twohand_00_real_storm_landed.png"
                : "smoke_stormgust_00_real_storm_landed.png"));
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>
        /// Storm per cell: the player's Blizzard lands on the first dummy's cell and the storm is
        /// shot each second of its life (five shots), logging the per-cell hits on the dummy.
        /// </summary>
        private IEnumerator CaptureStormPerCellCoverage(string outputDirectory)
        {
            const string flag = "-visualSmokeStormPerCell";
            if (!ArenaHasDummy(flag))
            {
                yield break;
            }

            Cell targetCell = simulationRunner.Arena.DummySpawnCells[0];
            EntityId dummyId = FirstDummyAt(targetCell);
            Transform previousTarget = cameraRig.target;
            var focus = FocusCameraOn("VisualSmoke_Focus_StormPerCell", targetCell);
            if (tuningPanel != null)
            {
                tuningPanel.SelectBlizzardTab();
            }

            var watch = new BlizzardLandingWatch();
            int hits = 0;
            void OnHits(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is DamageDealtEvent damage && damage.TargetId.Equals(dummyId))
                    {
                        hits++;
                    }
                }
            }
            simulationRunner.EventsDrained += watch.OnEventsDrained;
            simulationRunner.EventsDrained += OnHits;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", targetCell));
            for (float waited = 0f; !watch.spawned.HasValue && waited < 10f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (!watch.spawned.HasValue)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but the storm never landed within the timeout — capturing whatever is on screen anyway.");
            }

            float spawnedAt = watch.spawned ?? Time.time;
            for (int i = 0; i < 5; i++)
            {
                while (Time.time - spawnedAt < i + 0.5f)
                {
                    yield return null;
                }

                Debug.Log($"VisualSmokeController: {flag} capture {i} at spawn +{Time.time - spawnedAt:0.000}s, dummy hits so far {hits}.");
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_stormpercell_{i:00}_t{i}s.png"));
            }
            simulationRunner.EventsDrained -= watch.OnEventsDrained;
            simulationRunner.EventsDrained -= OnHits;
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>
        /// Sanctified Shield on the caster itself: a clear shot, the cast, then the link, pillar,
        /// form and lasting stages timed from the cast's completion; the caster's boxes go to
        /// unit-bbox.json.
        /// </summary>
        private IEnumerator CaptureCantorSanctifiedShieldVfx(string outputDirectory)
        {
            const string flag = "-visualSmokeSanctifiedShieldVfx";
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but there is no offline simulation - skipping.");
                yield break;
            }

            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            EntityId playerId = World.PlayerEntityId;
            simulationRunner.SubmitCommand(new SetClassCommand(playerId, "Cantor"));
            Cell playerCell = simulationRunner.Sim.State.Entities.First(e => e.Id.Equals(playerId)).CurrentCell;
            Transform priorTarget = cameraRig.target;
            var focus = FocusCameraOn("VisualSmoke_Focus_ShieldSelf", playerCell);
            yield return new WaitForSecondsRealtime(0.6f);

            float castCompletedAt = -1f;
            void On(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (castCompletedAt < 0f && evt is CastCompletedEvent done && done.SkillId == "sanctifiedShield")
                    {
                        castCompletedAt = Time.time;
                    }
                }
            }
            simulationRunner.EventsDrained += On;
            var boxes = new List<KeyValuePair<string, int[]>>();
            var unused = new List<KeyValuePair<string, int[]>>();
            yield return CaptureShieldAllyStage(outputDirectory, unused, boxes, "clear-p", Time.time, 0.3f);
            float castStart = Time.time;
            ICommand cast = ClickCommandResolver.ResolveSkillCast(simulationRunner.State, playerId, "sanctifiedShield", playerCell, simulationRunner.Skills, null);
            simulationRunner.SubmitCommand(cast ?? new CastSkillCommand(playerId, "sanctifiedShield", playerId));
            yield return CaptureShieldAllyStage(outputDirectory, unused, boxes, "cast-0.5", castStart, 0.5f);
            for (float waited = 0f; castCompletedAt < 0f && waited < 8f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (castCompletedAt < 0f)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} the sanctifiedShield cast never completed.");
            }

            yield return CaptureShieldAllyStage(outputDirectory, unused, boxes, "link-0.15", castCompletedAt, 0.15f);
            yield return CaptureShieldAllyStage(outputDirectory, unused, boxes, "pillar-0.4", castCompletedAt, 0.4f);
            yield return CaptureShieldAllyStage(outputDirectory, unused, boxes, "form-0.6", castCompletedAt, 0.6f);
            yield return CaptureShieldAllyStage(outputDirectory, unused, boxes, "lasting-self", castCompletedAt, 1.5f);

            simulationRunner.EventsDrained -= On;
            WriteUnitBoxes(outputDirectory, boxes, "unit-bbox.json");
            yield return new WaitForSecondsRealtime(0.5f);
            cameraRig.target = priorTarget;
            Destroy(focus);
        }

        /// <summary>
        /// Barrier: the player lays a Barrier on the first dummy's cell (shot), attacks the dummy
        /// inside it (the blocked hit shot) and casts a second Barrier over the first (the overlap
        /// refusal shot), logging what happened on each step.
        /// </summary>
        private IEnumerator CaptureBarrierCoverage(string outputDirectory)
        {
            const string flag = "-visualSmokeBarrier";
            if (!ArenaHasDummy(flag))
            {
                yield break;
            }

            var watch = new BarrierState { dummyCell = simulationRunner.Arena.DummySpawnCells[0] };
            watch.dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(watch.IsEnemyAtDummyCell).Id;
            EntityId playerId = World.PlayerEntityId;
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(playerId, true));
            Transform previousTarget = cameraRig.target;
            var focus = FocusCameraOn("VisualSmoke_Focus_Barrier", watch.dummyCell);
            simulationRunner.EventsDrained += watch.CollectHitEvents;
            simulationRunner.EventsDrained += watch.CollectRejectEvents;

            // Barrier's cooldown (as long as a Barrier stands) is lifted, so the second cast below
            // reaches the overlap check.
            simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillCooldownMs, 0.0, "barrier"));
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, "barrier", watch.dummyCell));
            for (float waited = 0f; !watch.spawnedThisAttempt && waited < 6f; waited += Time.deltaTime)
            {
                yield return null;
            }

            Debug.Log($"VisualSmokeController: {flag} barrier spawned={watch.spawnedThisAttempt}.");
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_barrier_00_on_dummy.png"));

            simulationRunner.SubmitCommand(new AttackCommand(playerId, watch.dummyId));
            for (float waited = 0f; !watch.blockedThisAttempt && !watch.landedThisAttempt && waited < 6f; waited += Time.deltaTime)
            {
                yield return null;
            }

            simulationRunner.SubmitCommand(new StopAttackCommand(playerId));
            Debug.Log($"VisualSmokeController: {flag} hit on the dummy blocked={watch.blockedThisAttempt} landed={watch.landedThisAttempt}.");
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_barrier_01_hit_blocked.png"));

            // A second Barrier over the first is refused.
            yield return new WaitForSecondsRealtime(1f);
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, "barrier", watch.dummyCell));
            for (float waited = 0f; !watch.overlapRejected && waited < 3f; waited += Time.deltaTime)
            {
                yield return null;
            }

            Debug.Log($"VisualSmokeController: {flag} overlapping barrier rejected={watch.overlapRejected}.");
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_barrier_02_overlap_rejected.png"));

            simulationRunner.EventsDrained -= watch.CollectHitEvents;
            simulationRunner.EventsDrained -= watch.CollectRejectEvents;
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(playerId, false));
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>
        /// Barrier VFX: the player raises a Barrier two cells east of itself (clear, cast, rise and
        /// standing shots), then the first dummy raises one on its own cell and the player strikes
        /// it until the blocked hits break it (the dummy's barrier, two block shots, two break
        /// shots) and the clear-out follows; twelve shots, the player's boxes in unit-bbox.json.
        /// </summary>
        private IEnumerator CaptureBarrierVfx(string outputDirectory)
        {
            const string flag = "-visualSmokeBarrierVfx";
            if (!ArenaHasDummy(flag))
            {
                yield break;
            }

            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            var capture = new BarrierCapture { owner = this, playerId = World.PlayerEntityId, dummyCell = simulationRunner.Arena.DummySpawnCells[0] };
            EntityId dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(capture.IsDummy).Id;
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(capture.playerId, true));
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(dummyId, true));
            Transform previousTarget = cameraRig.target;
            capture.focusGo = new GameObject("VisualSmoke_Focus_BarrierVfx");
            cameraRig.target = capture.focusGo.transform;
            Cell playerCell = simulationRunner.Sim.State.Entities.First(capture.IsPlayer).CurrentCell;
            var castCell = new Cell(playerCell.X + 2, playerCell.Y);
            capture.FocusOn(castCell);
            yield return new WaitForSecondsRealtime(0.6f);

            var boxes = new List<KeyValuePair<string, int[]>>();
            capture.spawnedAt = -1f;
            capture.blockedAt = -1f;
            simulationRunner.EventsDrained += capture.RecordBarrierEvents;
            yield return VfxShot(outputDirectory, "clear-a", Time.time, 0.1f, boxes, true);
            float castAt = Time.time;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(capture.playerId, "barrier", castCell));
            yield return VfxShot(outputDirectory, "cast", castAt, 0.5f, boxes, true);
            for (float waited = 0f; capture.spawnedAt < 0f && waited < 6f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (capture.spawnedAt < 0f)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} the player's Barrier never spawned.");
            }

            yield return VfxShot(outputDirectory, "rise-0.1", capture.spawnedAt, 0.1f, boxes, true);
            yield return VfxShot(outputDirectory, "rise-0.3", capture.spawnedAt, 0.3f, boxes, true);
            yield return VfxShot(outputDirectory, "stand-1.0", capture.spawnedAt, 1f, boxes, true);

            // The dummy's own Barrier, struck until its blocked-hit limit breaks it.
            yield return WalkPlayerTo(new Cell(capture.dummyCell.X - 1, capture.dummyCell.Y), flag);
            capture.FocusOn(capture.dummyCell);
            capture.spawnedAt = -1f;
            capture.lastSpawnId = null;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(dummyId, "barrier", capture.dummyCell));
            for (float waited = 0f; capture.spawnedAt < 0f && waited < 6f; waited += Time.deltaTime)
            {
                yield return null;
            }

            capture.dummyBarrierId = capture.lastSpawnId;
            capture.hitsSeen = 0;
            capture.expiredAt = -1f;
            capture.blockedAt = -1f;
            simulationRunner.EventsDrained += capture.RecordDummyBarrierEvents;
            yield return VfxShot(outputDirectory, "dummy-barrier", capture.spawnedAt, 0.6f, boxes, true);
            simulationRunner.SubmitCommand(new AttackCommand(capture.playerId, dummyId));
            for (float waited = 0f; capture.blockedAt < 0f && waited < 6f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (capture.blockedAt < 0f)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} no hit on the dummy's Barrier was blocked.");
            }

            yield return VfxShot(outputDirectory, "block-0.05", capture.blockedAt, 0.05f, boxes, true);
            yield return VfxShot(outputDirectory, "block-0.2", capture.blockedAt, 0.2f, boxes, true);
            for (float waited = 0f; capture.expiredAt < 0f && waited < 12f; waited += Time.deltaTime)
            {
                yield return null;
            }

            simulationRunner.SubmitCommand(new StopAttackCommand(capture.playerId));
            Debug.Log($"VisualSmokeController: {flag} dummy barrier hits {capture.hitsSeen}/{capture.hitsLimit}, broken={capture.expiredAt >= 0f}.");
            yield return VfxShot(outputDirectory, "break-0.1", capture.expiredAt, 0.1f, boxes, true);
            yield return VfxShot(outputDirectory, "break-0.4", capture.expiredAt, 0.4f, boxes, true);
            yield return new WaitForSecondsRealtime(2f);
            float clearAt = Time.time;
            yield return VfxShot(outputDirectory, "clear-b", clearAt, 0.1f, boxes, true);
            yield return VfxShot(outputDirectory, "clear-c", clearAt, 0.5f, boxes, true);

            simulationRunner.EventsDrained -= capture.RecordBarrierEvents;
            simulationRunner.EventsDrained -= capture.RecordDummyBarrierEvents;
            WriteUnitBoxes(outputDirectory, boxes, "unit-bbox.json");
            yield return new WaitForSecondsRealtime(0.5f);
            cameraRig.target = previousTarget;
            Destroy(capture.focusGo);
        }

        /// <summary>
        /// Records the caster's Silencing Word completions and whether the dummy's own cast started
        /// and was interrupted, and captures the dummy's box with each shot.
        /// </summary>
        private sealed class SilencingWordVfxCapture : DummyShotCapture
        {
            public bool dummyCastStarted;
            public bool interrupted;

            public SilencingWordVfxCapture() : base("Silencing Word VFX") { }

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is CastCompletedEvent completed && completed.SkillId == "silencingWord" && completed.CasterId.Equals(playerId))
                    {
                        completedAt = Time.time;
                    }

                    if (evt is CastStartedEvent started && started.CasterId.Equals(dummyId))
                    {
                        dummyCastStarted = true;
                    }

                    if (evt is CastInterruptedEvent cancelled && cancelled.CasterId.Equals(dummyId))
                    {
                        interrupted = true;
                    }
                }
            }

            /// <summary>The flight time of the first word drawn, 0.2 s when none is.</summary>
            internal float WordTravel()
            {
                HitVisualsController hits = FindAnyObjectByType<HitVisualsController>();
                return hits != null && hits.ArcanistSilencingWordCount > 0
                    ? hits.ArcanistSilencingWordTravel(0)
                    : 0.2f;
            }
        }

        /// <summary>
        /// A caster's capture against the first dummy: the dummy's id, cell and capsule arrive
        /// from PlaceCasterWestOfDummy, and each shot captures the dummy's box.
        /// </summary>
        private abstract class DummyShotCapture
        {
            public VisualSmokeController owner;
            public string outputDirectory;
            public EntityId playerId;
            public EntityId dummyId;
            public Cell dummyCell;
            public Transform dummyTransform;
            public List<KeyValuePair<string, int[]>> boxes;
            public float completedAt;
            private readonly string label;

            protected DummyShotCapture(string label) => this.label = label;

            internal void OnCasterPlaced(EntityId id, Cell cell, Transform tr)
            {
                dummyId = id;
                dummyCell = cell;
                dummyTransform = tr;
            }

            internal IEnumerator CaptureShot(string key, float startTime, float at) => new FrostlockCapture
            {
                owner = owner, outputDirectory = outputDirectory, dummyTransform = dummyTransform, boxes = boxes, label = label,
            }.CaptureShot(key, startTime, at);
        }

        /// <summary>
        /// Class frames: for each class of ClassFramesClasses the player switches class (with
        /// infinite SP), stands four cells west of the first dummy and is shot idle at each yaw with
        /// the dummy hidden, then casts each of its class skills at the dummy: the hold and the
        /// release shot at each yaw (AbilityDebugShotRoutine).
        /// </summary>
        private IEnumerator CaptureClassFrames(string outputDirectory)
        {
            const string flag = "-visualSmokeClassFrames";
            if (warlockRig == null || simulationRunner == null || simulationRunner.Sim == null || simulationRunner.Classes == null)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but warlockRig/simulationRunner wasn't wired (not the real game scene?) — skipping.");
                yield break;
            }

            EntityId playerId = World.PlayerEntityId;
            foreach (string cls in ClassFramesClasses)
            {
                var classScope = new ClassSwitchScope { cls = cls, owner = this };
                var frames = new ClassFramesScope { classScope = classScope };
                simulationRunner.SubmitCommand(new SetClassCommand(playerId, cls));
                yield return ClassFramesWait(classScope.IsActiveClass, 4f);
                if (!classScope.IsActiveClass())
                {
                    Debug.LogWarning($"VisualSmokeController: {flag} class {cls} never became active (rig {warlockRig.ActiveClassId}).");
                }

                simulationRunner.SubmitCommand(new SetInfiniteSpCommand(playerId, true));
                yield return PlaceCasterWestOfDummy(flag, 4, frames.OnDummySpawned);
                cameraRig.ResetToDefault();
                yield return new WaitForSecondsRealtime(0.6f);
                yield return ClassFramesYaws(outputDirectory, $"cf_{cls}_idle", true);

                if (!simulationRunner.Classes.TryGetValue(cls, out ClassDefinition definition) || definition.SkillIds == null)
                {
                    continue;
                }

                foreach (string skillId in definition.SkillIds)
                {
                    if (simulationRunner.Skills.TryGetValue(skillId, out SkillDefinition skill) && skill != null)
                    {
                        yield return AbilityDebugShotRoutine(playerId, skill, frames.dummyCell, frames.dummyId, $"cf_{cls}_{skill.Id}", outputDirectory, 0.3f);
                    }
                }
                simulationRunner.SubmitCommand(new SetInfiniteSpCommand(playerId, false));
            }
            classFramesHide = null;
        }

        /// <summary>
        /// Templar frames: the player becomes the Templar (with infinite SP), stands four cells
        /// west of the first dummy and is shot idle at each yaw, then casts each Templar skill at
        /// the dummy: the hold and the release shot at each yaw (TemplarFramesCast).
        /// </summary>
        private IEnumerator CaptureTemplarFrames(string outputDirectory)
        {
            const string flag = "-visualSmokeTemplarFrames";
            if (warlockRig == null || simulationRunner == null || simulationRunner.Sim == null || simulationRunner.Classes == null)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but warlockRig/simulationRunner wasn't wired (not the real game scene?) — skipping.");
                yield break;
            }

            EntityId playerId = World.PlayerEntityId;
            var place = new ClassFramesScope { classScope = new ClassSwitchScope { cls = "Templar", owner = this } };
            simulationRunner.SubmitCommand(new SetClassCommand(playerId, "Templar"));
            yield return TemplarFramesWait(place.classScope.IsActiveClass, 4f);
            if (!place.classScope.IsActiveClass())
            {
                Debug.LogWarning($"VisualSmokeController: {flag} the Templar never became active (rig {warlockRig.ActiveClassId}).");
            }

            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(playerId, true));
            yield return PlaceCasterWestOfDummy(flag, 4, place.OnDummySpawned);
            classFramesHide = null;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);
            yield return TemplarFramesYaws(outputDirectory, "tf_idle");

            if (simulationRunner.Classes.TryGetValue("Templar", out ClassDefinition definition) && definition.SkillIds != null)
            {
                foreach (string skillId in definition.SkillIds)
                {
                    if (simulationRunner.Skills.TryGetValue(skillId, out SkillDefinition skill) && skill != null)
                    {
                        yield return TemplarFramesCast(playerId, skill, place.dummyCell, place.dummyId, $"tf_{skill.Id}", 0.3f, outputDirectory);
                    }
                }
            }
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(playerId, false));
        }

        /// <summary>
        /// Dead reel: for each class (--classes=a,b or DeadReelClasses) the player switches class
        /// at full HP, is shot alive, takes a killing debug hit, is shot through the fall (timed
        /// from entering Dead) and from eight orbit angles, then is brought back to full HP.
        /// </summary>
        private IEnumerator CaptureDeadReel(string outputDirectory)
        {
            if (!WarlockRigWired("-visualSmokeDeadReel"))
            {
                yield break;
            }

            EntityId playerId = World.PlayerEntityId;
            cameraRig.ResetToDefault();
            foreach (string cls in KeyposeClassesArg() ?? DeadReelClasses)
            {
                yield return T6FrostRoutine(playerId, cls, false);
                yield return ForceHpFullRoutine(playerId);
                yield return DeadShot(outputDirectory, $"{cls}_alive");
                simulationRunner.TryGetEntitySnapshot(playerId, out EntitySnapshot player);
                simulationRunner.SubmitCommand(new DebugHitCommand(playerId, player.MaxHp * 10));
                yield return DeadFall(outputDirectory, cls, new[] { 0f, 0.15f, 0.3f, 0.5f, 0.8f, 1.2f });
                yield return DeadOrbit(outputDirectory, cls);
                yield return ForceHpFullRoutine(playerId);
            }
        }

        /// <summary>
        /// Hurt reel: for each class (--classes=a,b or HurtReelClasses) the player switches class
        /// at full HP and takes a 1-damage debug hit per shot, each shot taken that long after
        /// entering Hurt.
        /// </summary>
        private IEnumerator CaptureHurtReel(string outputDirectory)
        {
            if (!WarlockRigWired("-visualSmokeHurtReel"))
            {
                yield break;
            }

            EntityId playerId = World.PlayerEntityId;
            cameraRig.ResetToDefault();
            foreach (string cls in KeyposeClassesArg() ?? HurtReelClasses)
            {
                yield return T6FrostRoutine(playerId, cls, false);
                yield return ForceHpFullRoutine(playerId);
                foreach (float t in new[] { 0f, 0.1f, 0.2f, 0.35f })
                {
                    yield return HurtShotsRoutine(playerId, outputDirectory, cls, t);
                }
            }
        }

        /// <summary>
        /// Warlock rig in the game scene: the default view, the walk from four yaws north and four
        /// on the diagonal, the one-hand/shield and two-hand sets, frozen, the Ice Field cast
        /// (circle, K1 hold, K2 release), the death (collapse, dead) and the revive: 18 shots.
        /// </summary>
        private IEnumerator CaptureWarlockRigGameCoverage(string outputDirectory) => RunSmoke(outputDirectory);

        /// <summary>Whether the arena has a dummy spawn cell; logs the skip for <paramref name="flag"/> if not.</summary>
        private bool ArenaHasDummy(string flag)
        {
            if (simulationRunner.Arena != null && simulationRunner.Arena.DummySpawnCells.Count > 0)
            {
                return true;
            }

            Debug.LogWarning($"VisualSmokeController: {flag} requested but the arena has no dummySpawnCells — skipping.");
            return false;
        }

        /// <summary>Whether the Warlock rig and the simulation are wired; logs the skip for <paramref name="flag"/> if not.</summary>
        private bool WarlockRigWired(string flag)
        {
            if (warlockRig != null && simulationRunner != null && simulationRunner.Sim != null)
            {
                return true;
            }

            Debug.LogWarning($"VisualSmokeController: {flag} requested but warlockRig/simulationRunner wasn't wired (not the real game scene?) — skipping.");
            return false;
        }

        /// <summary>
        /// Warlock rig ready: the player stands idle (fully idle: no ready pose), takes a 1-damage
        /// debug hit and, once the hurt has passed, is shot in the Ready pose its combat memory
        /// holds: 2 shots.
        /// </summary>
        private IEnumerator CaptureWarlockRigReadyCoverage(string outputDirectory)
        {
            if (!WarlockRigWired("-visualSmokeWarlockRigReady"))
            {
                yield break;
            }

            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "warlockready_idle.png"));
            simulationRunner.SubmitCommand(new DebugHitCommand(World.PlayerEntityId, 1));
            yield return ClassFramesWait(() => warlockRig.LastVisualState == WarlockCastingVisualState.Ready, 4f);
            if (warlockRig.LastVisualState != WarlockCastingVisualState.Ready)
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeWarlockRigReady the rig never reached Ready (visual {warlockRig.LastVisualState}) — capturing anyway.");
            }

            yield return KeyposeShotNow(outputDirectory, "warlockready_ready");
            yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>
        /// Warlock rig attack: the player stands one cell west of the first dummy and attacks it;
        /// each of five swings is shot at its windup and its strike: 10 shots.
        /// </summary>
        private IEnumerator CaptureWarlockRigAttackCoverage(string outputDirectory)
        {
            const string flag = "-visualSmokeWarlockRigAttack";
            if (!WarlockRigWired(flag))
            {
                yield break;
            }

            var dummy = new DummySpawnScope();
            yield return PlaceCasterWestOfDummy(flag, 1, dummy.OnDummySpawned);
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);
            simulationRunner.SubmitCommand(new AttackCommand(World.PlayerEntityId, dummy.dummyId));
            for (int swing = 1; swing <= 5; swing++)
            {
                yield return ClassFramesWait(IsAttackWindup, 4f);
                yield return KeyposeShotNow(outputDirectory, $"warlockattack_{swing}_windup");
                yield return ClassFramesWait(IsAttackStrikeReached, 4f);
                yield return KeyposeShotNow(outputDirectory, $"warlockattack_{swing}_strike");
                yield return ClassFramesWait(IsNotAttackStrike, 4f);
            }
            simulationRunner.SubmitCommand(new StopAttackCommand(World.PlayerEntityId));
            yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>
        /// Normal attack: the player stands one cell west of the first dummy, is shot before the
        /// attack, then at the first swing's windup and strike: 3 shots.
        /// </summary>
        private IEnumerator CaptureNormalAttackCoverage(string outputDirectory)
        {
            const string flag = "-visualSmokeNormalAttack";
            if (!WarlockRigWired(flag))
            {
                yield break;
            }

            var dummy = new DummySpawnScope();
            yield return PlaceCasterWestOfDummy(flag, 1, dummy.OnDummySpawned);
            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "normalattack_before.png"));
            simulationRunner.SubmitCommand(new AttackCommand(World.PlayerEntityId, dummy.dummyId));
            yield return ClassFramesWait(IsAttackWindup, 4f);
            if (!IsAttackWindup())
            {
                Debug.LogWarning($"VisualSmokeController: {flag} no attack windup within 4 s — capturing anyway.");
            }

            yield return KeyposeShotNow(outputDirectory, "normalattack_windup");
            yield return ClassFramesWait(IsAttackStrike, 4f);
            yield return KeyposeShotNow(outputDirectory, "normalattack_strike");
            simulationRunner.SubmitCommand(new StopAttackCommand(World.PlayerEntityId));
            yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>
        /// Stillwater: the Arcanist (infinite SP) stands four cells west of the first dummy and
        /// casts Stillwater on the dummy's cell (marker, pool, erupt, with GIF frames of the pool
        /// under stillwater_gif), then freezes the dummy in it and casts Steam Vent on it
        /// (committed, telegraph, impact) and the clear-out: 12 shots.
        /// </summary>
        private IEnumerator CaptureStillwater(string outputDirectory)
        {
            const string flag = "-visualSmokeStillwater";
            if (simulationRunner == null || simulationRunner.Sim == null || simulationRunner.Arena == null
                || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but simulationRunner/dummySpawnCells are missing — skipping.");
                yield break;
            }

            var ctx = new StillwaterContext { owner = this, outputDirectory = outputDirectory, gifDir = Path.Combine(outputDirectory, "stillwater_gif") };
            Directory.CreateDirectory(ctx.gifDir);
            EntityId playerId = World.PlayerEntityId;
            yield return T6FrostRoutine(playerId, "Arcanist", true);
            yield return PlaceCasterWestOfDummy(flag, 4, ctx.OnDummySpawned);

            Transform previousTarget = cameraRig.target;
            var focus = FocusCameraOn("VisualSmoke_Focus_Stillwater", new Cell(ctx.dummyCell.X - 2, ctx.dummyCell.Y));
            yield return CaptureAfterSettling(ctx.ShotPath("before"));

            simulationRunner.EventsDrained += ctx.OnEvents;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, "stillwater", ctx.dummyCell));
            yield return ClassFramesWait(ctx.MarkerSeen, 4f);
            yield return CinderShot(ctx.ShotPath("marker"));
            yield return ClassFramesWait(ctx.PoolSeen, 6f);
            if (!ctx.PoolSeen())
            {
                Debug.LogWarning($"VisualSmokeController: {flag} the Stillwater pool never spawned — capturing anyway.");
            }

            yield return CinderShot(ctx.ShotPath("pool"));
            for (int i = 0; i < 4; i++)
            {
                yield return ctx.GifFrame(ctx.RememberPool);
            }

            yield return CinderShot(ctx.ShotPath("pool_2"));
            yield return ClassFramesWait(ctx.EruptSeen, 8f);
            yield return CinderShot(ctx.ShotPath("erupt"));

            // Steam Vent launches from a frozen target standing in the pool.
            simulationRunner.SubmitCommand(new SetFrozenCommand(ctx.dummyId, 4d));
            yield return new WaitForSecondsRealtime(0.3f);
            yield return CinderShot(ctx.ShotPath("frozen"));
            simulationRunner.SubmitCommand(new CastSkillCommand(playerId, "steamVent", ctx.dummyId));
            yield return ClassFramesWait(() => ctx.committed, 4f);
            yield return CinderShot(ctx.ShotPath("committed"));
            yield return ClassFramesWait(ctx.TelegraphSeen, 6f);
            yield return CinderShot(ctx.ShotPath("telegraph"));
            yield return ClassFramesWait(ctx.ImpactSeen, 6f);
            if (!ctx.ImpactSeen())
            {
                Debug.LogWarning($"VisualSmokeController: {flag} the Steam Vent never landed — capturing anyway.");
            }

            yield return CinderShot(ctx.ShotPath("impact"));
            yield return new WaitForSecondsRealtime(0.3f);
            yield return CinderShot(ctx.ShotPath("impact_2"));

            simulationRunner.EventsDrained -= ctx.OnEvents;
            yield return new WaitForSecondsRealtime(5f);
            yield return CinderShot(ctx.ShotPath("clear_a"));
            yield return new WaitForSecondsRealtime(1f);
            yield return CinderShot(ctx.ShotPath("clear_b"));
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(playerId, false));
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>
        /// Keypose in game: for each class (--classes=a,b or KeyposeInGameClasses) the player
        /// switches class (infinite SP, full HP), stands four cells west of the first dummy and is
        /// shot idle, walking, holding a cast (a casting skill of its held item), attacking, hurt,
        /// frozen and dead, then is brought back to full HP.
        /// </summary>
        private IEnumerator CaptureKeyposeInGame(string outputDirectory)
        {
            const string flag = "-visualSmokeKeyposeInGame";
            if (!WarlockRigWired(flag))
            {
                yield break;
            }

            var player = new KeyposePlayerScope { playerId = World.PlayerEntityId };
            foreach (string cls in KeyposeClassesArg() ?? KeyposeInGameClasses)
            {
                var status = new KeyposeStatusScope { cls = cls, playerScope = player };
                var cast = new KeyposeCastScope { statusScope = status };
                yield return T6FrostRoutine(player.playerId, cls, true);
                yield return ForceHpFullRoutine(player.playerId);
                yield return PlaceCasterWestOfDummy(flag, 4, status.OnDummySpawned);
                cameraRig.ResetToDefault();
                simulationRunner.EventsDrained += status.OnEventsCommitted;
                simulationRunner.EventsDrained += cast.OnEventsCommitted;
                yield return KeyposeSettledShot(outputDirectory, $"kp_{cls}_idle");

                Cell home = new Cell(status.dummyCell.X - 4, status.dummyCell.Y);
                simulationRunner.SubmitCommand(new MoveCommand(player.playerId, new Cell(home.X, home.Y + 6)));
                yield return WaitUntilMoving(true, 2f, $"kp_{cls}_walk");
                yield return KeyposeShotNow(outputDirectory, $"kp_{cls}_walk");
                yield return WalkPlayerTo(home, flag);

                simulationRunner.TryGetEntitySnapshot(player.playerId, out EntitySnapshot self);
                SkillDefinition skill = PickKeyposeCastSkill(cls, self.CurrentHeldItemId, "casting");
                if (skill != null)
                {
                    cast.started = false;
                    cast.completed = false;
                    if (skill.TargetingType == SkillTargetingType.Unit)
                    {
                        simulationRunner.SubmitCommand(new CastSkillCommand(player.playerId, skill.Id, status.dummyId));
                    }
                    else if (skill.TargetingType == SkillTargetingType.Ground)
                    {
                        simulationRunner.SubmitCommand(new CastSkillAtCellCommand(player.playerId, skill.Id, status.dummyCell));
                    }
                    else
                    {
                        simulationRunner.SubmitCommand(new CastSelfSkillCommand(player.playerId, skill.Id));
                    }

                    yield return ClassFramesWait(() => cast.started, 4f);
                    yield return KeyposeShotNow(outputDirectory, $"kp_{cls}_cast_{skill.Id}");
                    yield return ClassFramesWait(() => cast.completed, 8f);
                    yield return new WaitForSecondsRealtime(0.08f);
                    yield return KeyposeShotNow(outputDirectory, $"kp_{cls}_release_{skill.Id}");
                }
                else
                {
                    Debug.LogWarning($"VisualSmokeController: {flag} {cls} has no casting skill for held item {self.CurrentHeldItemId}.");
                }

                simulationRunner.SubmitCommand(new AttackCommand(player.playerId, status.dummyId));
                yield return ClassFramesWait(IsAttackStrikeReached, 6f);
                yield return KeyposeShotNow(outputDirectory, $"kp_{cls}_attack");
                simulationRunner.SubmitCommand(new StopAttackCommand(player.playerId));
                yield return new WaitForSecondsRealtime(1f);

                simulationRunner.SubmitCommand(new DebugHitCommand(player.playerId, 1));
                yield return ClassFramesWait(IsHurt, 2f);
                yield return KeyposeShotNow(outputDirectory, $"kp_{cls}_hurt");
                yield return new WaitForSecondsRealtime(0.8f);

                status.freezeSeen = false;
                simulationRunner.SubmitCommand(new SetFrozenCommand(player.playerId, 2d));
                yield return KeyposeSettledShot(outputDirectory, $"kp_{cls}_frozen");
                simulationRunner.SubmitCommand(new SetFrozenCommand(player.playerId, 0d));

                simulationRunner.SubmitCommand(new DebugHitCommand(player.playerId, self.MaxHp * 10));
                yield return ClassFramesWait(IsDead, 2f);
                yield return new WaitForSecondsRealtime(1f);
                yield return KeyposeSettledShot(outputDirectory, $"kp_{cls}_dead");

                simulationRunner.EventsDrained -= status.OnEventsCommitted;
                simulationRunner.EventsDrained -= cast.OnEventsCommitted;
                yield return ForceHpFullRoutine(player.playerId);
                simulationRunner.SubmitCommand(new SetInfiniteSpCommand(player.playerId, false));
            }
        }

        /// <summary>
        /// Templar reaction VFX: the Templar beside the dummy is struck by the nearest enemy while
        /// it holds Shield Block (self block), Parry (parry) and Mirror Shield (reflect), then,
        /// with Cover linked to the ally (entity 2 on its team, placed beside the dummy) and Shield
        /// Block raised, while the ally is struck (covered); each reaction is shot twice, timed
        /// from its event. The Templar's boxes go to unit-bbox.json, the ally's to
        /// unit-bbox-ally.json.
        /// </summary>
        private IEnumerator CaptureTemplarReactionVfx(string outputDirectory)
        {
            const string flag = "-visualSmokeTemplarReactionVfx";
            if (!TemplarBesideDummyReady(flag))
            {
                yield break;
            }

            yield return TemplarStepBesideDummy(flag, redrawnArt: true);
            EntityId templar = simulationRunner.LocalEntityId;
            var capture = new TemplarReactionCapture
            {
                templar = templar, ally = new EntityId(2), enemy = TemplarStriker(templar),
                selfBlockAt = -1f, coveredAt = -1f, parryAt = -1f, reflectAt = -1f,
                owner = this, outputDirectory = outputDirectory,
                templarBoxes = new List<KeyValuePair<string, int[]>>(),
                allyBoxes = new List<KeyValuePair<string, int[]>>(),
            };
            simulationRunner.EventsDrained += capture.OnEvents;

            foreach ((string skillId, string key, Func<bool> seen, Func<float> at) in new (string, string, Func<bool>, Func<float>)[]
            {
                ("shieldBlock", "self-block", capture.HasSelfBlocked, () => capture.selfBlockAt),
                ("parry", "parry", capture.HasParried, () => capture.parryAt),
                ("mirrorShield", "reflect", capture.HasReflected, () => capture.reflectAt),
            })
            {
                // Parry is the two-hand sword's; the blocks are the sword and shield's.
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(templar, skillId == "parry" ? "twoHandSword" : "oneHandSwordShield"));
                yield return new WaitForSecondsRealtime(0.5f);
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(templar, skillId));
                yield return new WaitForSecondsRealtime(0.5f);
                yield return StrikerBeside(capture.enemy, templar);
                simulationRunner.SubmitCommand(new AttackCommand(capture.enemy, templar));
                yield return ClassFramesWait(seen, 5f);
                if (!seen())
                {
                    Debug.LogWarning($"VisualSmokeController: {flag} no {key} within 5 s — capturing anyway.");
                }

                float t0 = seen() ? at() : Time.time;
                yield return capture.CaptureAt($"{key}-a", t0, 0.05f);
                yield return capture.CaptureAt($"{key}-b", t0, 0.35f);
                simulationRunner.SubmitCommand(new StopAttackCommand(capture.enemy));
                if (skillId == "shieldBlock")
                {
                    simulationRunner.SubmitCommand(new CastSelfSkillCommand(templar, skillId));
                }

                yield return new WaitForSecondsRealtime(1f);
            }

            if (simulationRunner.TryGetEntitySnapshot(capture.ally, out EntitySnapshot allySnapshot)
                && simulationRunner.TryGetEntitySnapshot(templar, out EntitySnapshot self) && allySnapshot.Team == self.Team)
            {
                Cell dummyCell = simulationRunner.Arena.DummySpawnCells[0];
                yield return PlaceUnit(capture.ally, new Cell(dummyCell.X, dummyCell.Y + 1));
                simulationRunner.SubmitCommand(new CastSkillCommand(templar, "cover", capture.ally));
                yield return new WaitForSecondsRealtime(1f);
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(templar, "shieldBlock"));
                yield return StrikerBeside(capture.enemy, capture.ally);
                simulationRunner.SubmitCommand(new AttackCommand(capture.enemy, capture.ally));
                yield return ClassFramesWait(capture.HasCovered, 5f);
                float t0 = capture.HasCovered() ? capture.coveredAt : Time.time;
                yield return capture.CaptureAt("covered-a", t0, 0.05f);
                yield return capture.CaptureAt("covered-b", t0, 0.35f);
                simulationRunner.SubmitCommand(new StopAttackCommand(capture.enemy));
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(templar, "shieldBlock"));
            }
            else
            {
                Debug.LogWarning($"VisualSmokeController: {flag} there is no ally (entity 2 on the Templar's team) to cover — no covered shots.");
            }

            simulationRunner.EventsDrained -= capture.OnEvents;
            Debug.Log($"VisualSmokeController: {flag} enemy hits {capture.enemyHits}.");
            WriteUnitBoxes(outputDirectory, capture.templarBoxes, "unit-bbox.json");
            WriteUnitBoxes(outputDirectory, capture.allyBoxes, "unit-bbox-ally.json");
            RestoreCaptureCovers();
        }

        /// <summary>
        /// Barrier VFX viewers (gallery player): the gallery's Barrier is spawned as seen by the
        /// caster's team, the enemy team and a spectator; each is shot standing and blocking a hit
        /// (viewer-&lt;label&gt;-spawn/-block), then expired: 6 shots.
        /// </summary>
        private IEnumerator CaptureBarrierVfxViewers(string outputDirectory)
        {
            return CaptureGalleryViewers("-visualSmokeBarrierVfxViewers", "barrier", ShootViewer);

            IEnumerator ShootViewer(string label)
            {
                vfxGallery.FireGroundSpawn();
                yield return new WaitForSecondsRealtime(1.5f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"viewer-{label}-spawn.png"));
                vfxGallery.FireBarrierBlock();
                yield return new WaitForSecondsRealtime(0.15f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"viewer-{label}-block.png"));
                vfxGallery.FireGroundExpire();
                yield return new WaitForSecondsRealtime(2f);
            }
        }

        /// <summary>
        /// Overcharge viewers (gallery player): the gallery's Overcharge status is applied as seen
        /// by the caster's team, the enemy team and a spectator, each shot once it stands
        /// (viewer-&lt;label&gt;), then ended: 3 shots.
        /// </summary>
        private IEnumerator CaptureOverchargeViewers(string outputDirectory)
        {
            return CaptureGalleryViewers("-visualSmokeOverchargeViewers", "overcharge", ShootViewer);

            IEnumerator ShootViewer(string label)
            {
                vfxGallery.FireStatusApplied();
                yield return new WaitForSecondsRealtime(1.5f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"viewer-{label}.png"));
                vfxGallery.FireStatusEnded();
                yield return new WaitForSecondsRealtime(1f);
            }
        }

        /// <summary>
        /// The viewer captures' frame (gallery player only): GalleryViewersReady on
        /// <paramref name="skillId"/>, then for each of GalleryViewerModes the gallery's viewer
        /// mode is set and <paramref name="shootViewer"/> runs with its label; the viewer mode and
        /// the camera are put back after.
        /// </summary>
        private IEnumerator CaptureGalleryViewers(string flag, string skillId, Func<string, IEnumerator> shootViewer)
        {
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but vfxGallery/tuningPanel wasn't wired (gallery player only) — skipping.");
                yield break;
            }
            yield return GalleryViewersReady(skillId);
            foreach ((string label, bool enemyView, bool spectatorView) in GalleryViewerModes)
            {
                vfxGallery.SetViewerModeForSmokeCapture(enemyView, spectatorView);
                yield return shootViewer(label);
            }
            vfxGallery.SetViewerModeForSmokeCapture(false, false);
            GalleryViewersDone();
        }

        /// <summary>The viewers the viewer captures shoot: the caster's team, the enemy team, a spectator.</summary>
        private static readonly (string label, bool enemyView, bool spectatorView)[] GalleryViewerModes =
            { ("mine", false, false), ("enemy", true, false), ("spectator", false, true) };

        private GameObject _galleryViewersFocus;
        private Transform _galleryViewersPreviousTarget;

        /// <summary>
        /// The viewer captures' start (as CaptureBlizzardViewers): waits for the gallery, frames
        /// its cell, opens the VFX tab in the redrawn art set and picks <paramref name="skillId"/>.
        /// </summary>
        private IEnumerator GalleryViewersReady(string skillId)
        {
            for (float timeoutSeconds = 5f; !vfxGallery.IsReady && timeoutSeconds > 0f; timeoutSeconds -= Time.deltaTime)
            {
                yield return null;
            }

            _galleryViewersPreviousTarget = cameraRig.target;
            _galleryViewersFocus = new GameObject("VisualSmoke_GalleryViewersFocus");
            _galleryViewersFocus.transform.position = GridWorldMapping.CellCenterToWorld(vfxGallery.GalleryCell, vfxGallery.realSimulationRunner != null ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell) : 0f);
            cameraRig.target = _galleryViewersFocus.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            vfxGallery.SelectSkill(skillId);
        }

        private void GalleryViewersDone()
        {
            cameraRig.target = _galleryViewersPreviousTarget;
            Destroy(_galleryViewersFocus);
        }

        /// <summary>
        /// Blizzard full: for each loadout (staff and shield as "7", two-hand staff as "9") the
        /// player casts Blizzard on the first dummy's cell: the cast (0.2 s after its start, while
        /// the storm has not landed), rise, peak hit, twenty spin frames, peak (for "7" also in the
        /// RO art set), frozen and weaken, timed from the landing, then two residual shots after
        /// it expires. The held item and art set are put back at the end.
        /// </summary>
        private IEnumerator CaptureBlizzardFull(string outputDirectory)
        {
            var playerScope = new PlayerFilter();
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0 || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeBlizzardFull requested but the arena has no dummySpawnCells / no tuning panel — skipping.");
                yield break;
            }
            playerScope.player = World.PlayerEntityId;
            Cell spawnCell = simulationRunner.Arena.DummySpawnCells[0];
            string originalHeldItemId = simulationRunner.Sim.State.Entities.First(playerScope.IsPlayer).CurrentHeldItemId;
            VfxArtSet originalArtSet = VfxArtSetService.SelectedArtSet;
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            Transform originalTarget = cameraRig.target;
            var focus = FocusCameraOn($"VisualSmoke_Focus_BlizzardFull_{spawnCell.X}_{spawnCell.Y}", spawnCell);

            foreach ((string heldItemId, string shotPrefix) in new[] { ("staffAndShield", "7"), ("twoHandStaff", "9") })
            {
                var tracker = new IceFieldState { duration = 4.5f };
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(playerScope.player, heldItemId));
                yield return new WaitForSecondsRealtime(0.5f);
                // Only the two-hand loadout waits out its switch.
                for (float switchWait = 0f; switchWait < 6f && shotPrefix == "9"; switchWait += Time.deltaTime)
                {
                    yield return null;
                }

                simulationRunner.EventsDrained += tracker.CollectEvents;
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerScope.player, "iceField", spawnCell));
                for (float elapsed = 0f; !tracker.castStarted && elapsed < 4f; elapsed += Time.deltaTime)
                {
                    yield return null;
                }

                bool castShotTaken = false;
                for (float elapsed = 0f; !tracker.spawned && elapsed < 12f; elapsed += Time.deltaTime)
                {
                    yield return null;
                    if (tracker.castStarted && !castShotTaken && Time.time - tracker.startedAt > 0.2f)
                    {
                        castShotTaken = true;
                        yield return new WaitForEndOfFrame();
                        ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, shotPrefix + "-cast.png"));
                    }
                }
                Debug.Log($"VisualSmokeController: -visualSmokeBlizzardFull {shotPrefix} castStarted={tracker.castStarted} castShot={castShotTaken} spawned={tracker.spawned} D={tracker.duration:0.00}.");

                var shots = new List<(float, string)>
                {
                    (0.3f, shotPrefix + "-rise"), (0.48f, shotPrefix + "-peak-hit"), (2.7f, shotPrefix + "-peak"),
                    (3.3f, shotPrefix + "-frozen"), (tracker.duration - 0.4f, shotPrefix + "-weaken"),
                };
                for (int spin = 0; spin < 20; spin++)
                {
                    shots.Add((1.2f + 0.05f * spin, $"{shotPrefix}-spin-{spin:00}"));
                }

                shots.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                foreach ((float shotOffset, string shotName) in shots)
                {
                    while (tracker.spawned && Time.time - tracker.spawnedAt < shotOffset)
                    {
                        yield return null;
                    }

                    yield return new WaitForEndOfFrame();
                    Debug.Log($"VisualSmokeController: -visualSmokeBlizzardFull capture {shotName} at spawn +{Time.time - tracker.spawnedAt:0.000}s.");
                    ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, shotName + ".png"));
                    if (shotName != "7-peak")
                    {
                        continue;
                    }
                    // The one RO comparison: the same peak in the original art set.
                    tuningPanel.SetArtSet(VfxArtSet.RoOriginal);
                    yield return null;
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "7-peak_ro.png"));
                    yield return null;
                    tuningPanel.SetArtSet(VfxArtSet.Redrawn);
                }

                for (float elapsed = 0f; !tracker.expired && elapsed < 12f; elapsed += Time.deltaTime)
                {
                    yield return null;
                }

                foreach ((float shotOffset, string shotName) in new[] { (0.3f, "residual"), (0.6f, "residual2") })
                {
                    while (tracker.expired && Time.time - tracker.expiredAt < shotOffset)
                    {
                        yield return null;
                    }

                    yield return new WaitForEndOfFrame();
                    Debug.Log($"VisualSmokeController: -visualSmokeBlizzardFull capture {shotPrefix}-{shotName} at expiry +{Time.time - tracker.expiredAt:0.000}s.");
                    ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, shotPrefix + "-" + shotName + ".png"));
                }
                simulationRunner.EventsDrained -= tracker.CollectEvents;
                yield return new WaitForSecondsRealtime(2f);
            }

            if (!string.IsNullOrEmpty(originalHeldItemId))
            {
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(playerScope.player, originalHeldItemId));
            }

            tuningPanel.SetArtSet(originalArtSet);
            yield return new WaitForSecondsRealtime(0.3f);
            cameraRig.target = originalTarget;
            Destroy(focus);
        }

        /// <summary>
        /// Warlock VFX combo (--combo=a|b|c|d|f, default a): the caster stands two cells west of
        /// the first dummy and plays one combo on it: a) Mudsnare then Frostlock (mud bolt), b)
        /// Mudsnare then Unearth, c) Blizzard and its clear-out, d) Mudsnare and Barrier under the
        /// caster then Overcharge, f) Mudsnare beside the hidden dummy then Truesight. Shots are
        /// timed from the combo's event; the dummy's boxes go to unit-bbox.json, the caster's to
        /// unit-bbox-caster.json.
        /// </summary>
        private IEnumerator CaptureWarlockVfxCombo(string outputDirectory)
        {
            if (!ArenaHasDummy("-visualSmokeWarlockVfxCombo"))
            {
                yield break;
            }

            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            var capture = new WarlockComboCapture
            {
                owner = this, outputDirectory = outputDirectory, playerId = World.PlayerEntityId,
                combo = GetArgValue("--combo") ?? "a",
                spawnAt = new Dictionary<string, float>(), expiredAt = new Dictionary<string, float>(),
                completedAt = new Dictionary<string, float>(), startedAt = new Dictionary<string, float>(),
                statusAt = new Dictionary<string, float>(),
                dummyBoxes = new List<KeyValuePair<string, int[]>>(), casterBoxes = new List<KeyValuePair<string, int[]>>(),
            };
            yield return PlaceCasterWestOfDummy("-visualSmokeWarlockVfxCombo", 2, capture.OnDummySpawned);
            var casterCell = new Cell(capture.dummyCell.X - 2, capture.dummyCell.Y);
            Transform previousTarget = cameraRig.target;
            var focus = FocusCameraOn("VisualSmoke_Focus_WarlockVfxCombo", new Cell(capture.dummyCell.X - 1, capture.dummyCell.Y));
            yield return new WaitForSecondsRealtime(0.6f);
            simulationRunner.EventsDrained += capture.OnEvents;

            string combo = capture.combo;
            switch (combo)
            {
                case "a":
                    yield return WarlockComboMudsnare(capture, capture.dummyCell);
                    capture.completedAt.Remove("frostlock");
                    simulationRunner.SubmitCommand(new CastSkillCommand(capture.playerId, "frostlock", capture.dummyId));
                    yield return capture.WaitFor(capture.completedAt, "frostlock", 8f);
                    float frostT0 = MarkedTimeOrNow(capture.completedAt, "frostlock");
                    yield return capture.CaptureAt("mud-bolt-fly", frostT0, 0.3f);
                    yield return capture.CaptureAt("mud-bolt", frostT0, 0.62f);
                    yield return capture.CaptureAt("mud-bolt-2", frostT0, 0.7f);
                    yield return new WaitForSecondsRealtime(1.2f);
                    yield return capture.CaptureAt($"combo_{combo}-p", Time.time, 0f);
                    break;
                case "b":
                    yield return WarlockComboMudsnare(capture, capture.dummyCell);
                    yield return capture.CastAtCell("unearth", capture.dummyCell);
                    float unearthT0 = MarkedTimeOrNow(capture.spawnAt, "unearth");
                    yield return capture.CaptureAt("unearth-on-mud-erupt", unearthT0, 0.42f);
                    yield return capture.CaptureAt("unearth-on-mud", unearthT0, 0.7f);
                    yield return capture.CaptureAt("unearth-on-mud-settle", unearthT0, 1.1f);
                    yield return capture.CaptureAt($"combo_{combo}-p", unearthT0, 2.9f);
                    break;
                case "c":
                    yield return capture.CaptureAt($"combo_{combo}", Time.time, 0f);
                    yield return capture.CastAtCell("iceField", capture.dummyCell);
                    float iceT0 = MarkedTimeOrNow(capture.spawnAt, "iceField");
                    yield return capture.CaptureAt("blizzard-frozen-1", iceT0, 1.5f);
                    yield return capture.CaptureAt("blizzard-frozen", iceT0, 2.25f);
                    yield return capture.CaptureAt("blizzard-frozen-3", iceT0, 3f);
                    yield return capture.WaitFor(capture.expiredAt, "iceField", 10f);
                    float clearT0 = MarkedTimeOrNow(capture.expiredAt, "iceField");
                    yield return capture.CaptureAt("clear-c", clearT0, 0.3f);
                    yield return capture.CaptureAt("clear-p-a", clearT0, 2.2f);
                    yield return capture.CaptureAt("clear-p-b", clearT0, 2.5f);
                    break;
                case "d":
                    yield return WarlockComboMudsnare(capture, casterCell);
                    yield return capture.CastAtCell("barrier", casterCell);
                    yield return new WaitForSecondsRealtime(4.5f);
                    capture.statusAt.Remove("overcharge");
                    simulationRunner.SubmitCommand(new CastSelfSkillCommand(capture.playerId, "overcharge"));
                    yield return capture.WaitFor(capture.statusAt, "overcharge", 8f);
                    float overchargeT0 = MarkedTimeOrNow(capture.statusAt, "overcharge");
                    yield return capture.CaptureAt("barrier-overcharge-mud-1", overchargeT0, 0.5f);
                    yield return capture.CaptureAt("barrier-overcharge-mud", overchargeT0, 1.2f);
                    yield return capture.CaptureAt("barrier-overcharge-mud-3", overchargeT0, 2.3f);
                    break;
                case "f":
                    yield return WarlockComboMudsnare(capture, new Cell(capture.dummyCell.X - 1, capture.dummyCell.Y));
                    simulationRunner.SubmitCommand(new SetHiddenCommand(capture.dummyId, true));
                    yield return new WaitForSecondsRealtime(0.3f);
                    capture.startedAt.Remove("truesight");
                    simulationRunner.SubmitCommand(new CastSelfSkillCommand(capture.playerId, "truesight"));
                    yield return capture.WaitFor(capture.startedAt, "truesight", 8f);
                    float truesightT0 = MarkedTimeOrNow(capture.startedAt, "truesight");
                    yield return capture.CaptureAt("truesight-mud-ring", truesightT0, 0.4f);
                    yield return capture.CaptureAt("truesight-mud", truesightT0, 2f);
                    yield return capture.CaptureAt("truesight-mud-2", truesightT0, 2.4f);
                    simulationRunner.SubmitCommand(new SetHiddenCommand(capture.dummyId, false));
                    break;
                default:
                    Debug.LogWarning($"VisualSmokeController: -visualSmokeWarlockVfxCombo unknown --combo={combo}.");
                    break;
            }

            simulationRunner.EventsDrained -= capture.OnEvents;
            WriteUnitBoxes(outputDirectory, capture.dummyBoxes, "unit-bbox.json");
            WriteUnitBoxes(outputDirectory, capture.casterBoxes, "unit-bbox-caster.json");
            yield return new WaitForSecondsRealtime(0.5f);
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        /// <summary>Lays Mudsnare on <paramref name="cell"/> and, once it has settled, shoots the combo's opening shot (combo_&lt;x&gt;).</summary>
        private static IEnumerator WarlockComboMudsnare(WarlockComboCapture capture, Cell cell)
        {
            yield return capture.CastAtCell("mudsnare", cell);
            yield return new WaitForSecondsRealtime(4.5f);
            yield return capture.CaptureAt($"combo_{capture.combo}", Time.time, 0f);
        }

        /// <summary>
        /// Class picker: the prep panel is shot on its current class, then after each of two taps
        /// on its class button once the offline class follows the pick
        /// (classpicker_&lt;n&gt;_&lt;class&gt;); the pick is then cycled back: 3 shots.
        /// </summary>
        private IEnumerator CaptureClassPickerCoverage(string outputDirectory)
        {
            if (prepPanel == null || simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeClassPicker requested but prepPanel/simulationRunner wasn't wired (not the real game scene?) — skipping.");
                yield break;
            }

            if (prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(true);
            }

            cameraRig.ResetToDefault();
            string original = prepPanel.CurrentClassId;
            for (int step = 0; step < 3; step++)
            {
                if (step > 0)
                {
                    prepPanel.DebugCycleClass();
                    yield return ClassFramesWait(() => simulationRunner.OfflineClassId == prepPanel.CurrentClassId, 4f);
                }
                Debug.Log($"VisualSmokeController: -visualSmokeClassPicker pick {prepPanel.CurrentClassId} offline={simulationRunner.OfflineClassId}.");
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"classpicker_{step}_{prepPanel.CurrentClassId}.png"));
            }
            for (int cycles = 0; prepPanel.CurrentClassId != original && cycles < 8; cycles++)
            {
                prepPanel.DebugCycleClass();
            }

            yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>
        /// Click target: the player stands four cells west of the first dummy; the dummy is shot,
        /// then clicked halfway up its drawn body through the click input (the pick and the command
        /// it gives logged) and shot once the player acts on it: 2 shots.
        /// </summary>
        private IEnumerator CaptureClickTargetPick(string outputDirectory)
        {
            const string flag = "-visualSmokeClickTarget";
            var clickInput = FindAnyObjectByType<ClickInputController>();
            if (clickInput == null || clickInput.targetCamera == null || simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but the click input/simulationRunner wasn't wired (not the real game scene?) — skipping.");
                yield break;
            }

            var dummy = new DummySpawnScope();
            yield return PlaceCasterWestOfDummy(flag, 4, dummy.OnDummySpawned);
            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "clicktarget_0_before.png"));

            simulationRunner.TryGetEntitySnapshot(dummy.dummyId, out EntitySnapshot target);
            Vector3 foot = clickInput.FootWorld(target);
            Vector3 screen = clickInput.targetCamera.WorldToScreenPoint(foot + Vector3.up * 1.2f);
            var clickPx = new Vector2(screen.x, screen.y);
            UnitPickInput pick = clickInput.BuildPickInput(clickPx);
            EntityId? picked = pick != null ? UnitPicker.Pick(pick.Candidates, clickPx, null, null) : null;
            Debug.Log($"VisualSmokeController: {flag} click ({clickPx.x:F0},{clickPx.y:F0}) picked={(picked.HasValue ? picked.Value.Value.ToString() : "none")} dummy={dummy.dummyId.Value} hit={picked.HasValue && picked.Value.Equals(dummy.dummyId)}.");
            bool hit = TerrainPicker.TryPickGroundPoint(clickInput.targetCamera.ScreenPointToRay(clickPx), simulationRunner.Terrain, out Vector3 groundPoint);
            clickInput.HandleClickAtWorldPoint(hit ? groundPoint : foot, pick);
            yield return new WaitForSecondsRealtime(1f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "clicktarget_1_picked.png"));
            simulationRunner.SubmitCommand(new StopAttackCommand(World.PlayerEntityId));
        }

        /// <summary>
        /// Templar activation VFX: the Templar beside the dummy casts each self skill whose status
        /// plays an activation beat (Shield Wall, Mirror Shield, Shield Block, Parry, Flurry, Iron
        /// Will); each beat is shot at its peak and 0.2 s later, timed from the status landing
        /// (the last one also 2.3 s on, with the beats still alive logged). The Templar's boxes go
        /// to unit-bbox.json.
        /// </summary>
        private IEnumerator CaptureTemplarActivationVfx(string outputDirectory)
        {
            const string flag = "-visualSmokeTemplarActivationVfx";
            if (!TemplarBesideDummyReady(flag))
            {
                yield break;
            }

            yield return TemplarStepBesideDummy(flag, redrawnArt: true);
            TemplarActivationContext ctx = NewTemplarActivationContext(outputDirectory);
            simulationRunner.EventsDrained += ctx.OnEvents;
            TemplarBeat[] beats = { TemplarBeat.ShieldWall, TemplarBeat.MirrorShield, TemplarBeat.ShieldBlock, TemplarBeat.Parry, TemplarBeat.Flurry, TemplarBeat.IronWill };
            for (int i = 0; i < beats.Length; i++)
            {
                string statusId = TemplarActivationPhases.StatusIdFor(beats[i]);
                yield return ctx.CaptureBeat(beats[i], statusId, null, i == beats.Length - 1);
            }
            TemplarActivationDone(ctx);
        }

        /// <summary>
        /// Templar Berserk VFX: the Templar beside the dummy goes Berserk (shot rising, at its
        /// peak and in its loop, timed from the status landing), strikes the dummy while it burns
        /// (strike), and the status is cleared (clear). The Templar's boxes go to unit-bbox.json.
        /// </summary>
        private IEnumerator CaptureTemplarBerserkVfx(string outputDirectory)
        {
            const string flag = "-visualSmokeTemplarBerserkVfx";
            if (!TemplarBesideDummyReady(flag))
            {
                yield break;
            }

            yield return TemplarStepBesideDummy(flag, redrawnArt: true);
            TemplarActivationContext ctx = NewTemplarActivationContext(outputDirectory);
            simulationRunner.EventsDrained += ctx.OnEvents;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(ctx.playerId, "berserk"));
            for (float waited = 0f; !ctx.appliedAt.ContainsKey("berserk") && waited < 3f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (!ctx.appliedAt.ContainsKey("berserk"))
            {
                Debug.LogWarning($"VisualSmokeController: {flag} Berserk never applied — capturing anyway.");
            }

            float t0 = MarkedTimeOrNow(ctx.appliedAt, "berserk");
            yield return VfxShot(outputDirectory, "berserk-rise", t0, 0.1f, ctx.boxes, true);
            yield return VfxShot(outputDirectory, "berserk-peak", t0, 0.4f, ctx.boxes, true);
            yield return VfxShot(outputDirectory, "berserk-loop-1", t0, 1.2f, ctx.boxes, true);
            yield return VfxShot(outputDirectory, "berserk-loop-2", t0, 2.4f, ctx.boxes, true);
            simulationRunner.SubmitCommand(new AttackCommand(ctx.playerId, FirstDummyAt(ctx.dummyCell)));
            yield return ClassFramesWait(IsAttackStrikeReached, 4f);
            yield return VfxShot(outputDirectory, "berserk-strike", Time.time, 0f, ctx.boxes, true);
            simulationRunner.SubmitCommand(new StopAttackCommand(ctx.playerId));
            simulationRunner.SubmitCommand(new SetStatusCommand(ctx.playerId, "berserk", 0d));
            yield return VfxShot(outputDirectory, "berserk-clear", Time.time, 0.5f, ctx.boxes, true);
            TemplarActivationDone(ctx);
        }

        /// <summary>
        /// Templar aura VFX: the Templar beside the dummy raises each lasting buff of its kit
        /// (Shield Wall, Mirror Shield, Sharpen, Iron Will) and its aura is shot settled and a beat
        /// later, timed from the status landing, then cleared. The Templar's boxes go to
        /// unit-bbox.json.
        /// </summary>
        private IEnumerator CaptureTemplarAuraVfx(string outputDirectory)
        {
            const string flag = "-visualSmokeTemplarAuraVfx";
            if (!TemplarBesideDummyReady(flag))
            {
                yield break;
            }

            yield return TemplarStepBesideDummy(flag, redrawnArt: true);
            TemplarActivationContext ctx = NewTemplarActivationContext(outputDirectory);
            simulationRunner.EventsDrained += ctx.OnEvents;
            foreach (string statusId in new[] { "shieldWall", "mirrorShield", "sharpen", "ironWill" })
            {
                yield return CastUntilStatusApplied(ctx, statusId, flag + " ");

                float t0 = MarkedTimeOrNow(ctx.appliedAt, statusId);
                yield return VfxShot(outputDirectory, $"aura-{statusId}", t0, 1f, ctx.boxes, true);
                yield return VfxShot(outputDirectory, $"aura-{statusId}-2", t0, 1.6f, ctx.boxes, true);
                simulationRunner.SubmitCommand(new SetStatusCommand(ctx.playerId, statusId, 0d));
                yield return new WaitForSecondsRealtime(1f);
            }
            TemplarActivationDone(ctx);
        }

        /// <summary>
        /// Ascetic: the player becomes the Ascetic (infinite SP), stands four cells west of the
        /// first dummy and is shot idle, then after each of Gather Spirit (twice), Spirit Shatter
        /// at the dummy, Flash two cells east and Awakening completes: 5 shots
        /// (smoke_ascetic_&lt;n&gt;_&lt;step&gt;).
        /// </summary>
        private IEnumerator CaptureAsceticCoverage(string outputDirectory)
        {
            const string flag = "-visualSmokeAscetic";
            if (!WarlockRigWired(flag))
            {
                yield break;
            }

            EntityId playerId = World.PlayerEntityId;
            Cell dummyCell = default;
            var place = new DummySpawnScope();
            yield return T6FrostRoutine(playerId, "Ascetic", true);
            yield return PlaceCasterWestOfDummy(flag, 4, (id, cell, tr) => { place.dummyId = id; dummyCell = cell; });
            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_ascetic_00_idle.png"));

            bool completed = false;
            void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent e in events)
                {
                    if (e is CastCompletedEvent done && done.CasterId == playerId)
                    {
                        completed = true;
                    }

                    if (e is SkillRejectedEvent rejected && rejected.CasterId == playerId)
                    {
                        Debug.Log($"VisualSmokeController: {flag} rejected {rejected.SkillId} {rejected.Reason}.");
                    }
                }
            }
            simulationRunner.EventsDrained += OnEvents;
            var steps = new (string shot, ICommand command)[]
            {
                ("gather", new CastSelfSkillCommand(playerId, "gatherSpirit")),
                ("gather", new CastSelfSkillCommand(playerId, "gatherSpirit")),
                ("shatter", new CastSkillCommand(playerId, "spiritShatter", place.dummyId)),
                ("flash", new CastSkillAtCellCommand(playerId, "flash", new Cell(dummyCell.X - 2, dummyCell.Y))),
                ("awakening", new CastSelfSkillCommand(playerId, "awakening")),
            };
            int shot = 1;
            for (int i = 0; i < steps.Length; i++)
            {
                // Awakening spends spirits; the shatter before it has used the gathered ones.
                if (steps[i].shot == "awakening")
                {
                    simulationRunner.SubmitCommand(new DebugSetSpiritsCommand(playerId, 5));
                }

                completed = false;
                simulationRunner.SubmitCommand(steps[i].command);
                yield return ClassFramesWait(() => completed, 6f);
                if (!completed)
                {
                    Debug.LogWarning($"VisualSmokeController: {flag} {steps[i].shot} never completed — capturing anyway.");
                }
                // The first Gather Spirit only builds the count the second one shows.
                if (i > 0)
                {
                    yield return new WaitForSecondsRealtime(0.3f);
                    yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_ascetic_{shot++:00}_{steps[i].shot}.png"));
                }
                // Lets the skill delay pass before the next cast.
                yield return new WaitForSecondsRealtime(1.2f);
            }
            simulationRunner.EventsDrained -= OnEvents;
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(playerId, false));
        }

        /// <summary>
        /// Pick column: the player stands four cells west of the first dummy and, facing each of
        /// the eight PickFacings in turn, a column of clicks is run up through its drawn foot
        /// (every 4 px over three old pick-box heights): the share the unit picker gives the
        /// player and the share inside the old fixed pick box are logged (PICKCOL), and the shot
        /// is saved with the old box outlined (pickcolumn_&lt;n&gt;_&lt;dx&gt;_&lt;dy&gt;).
        /// </summary>
        private IEnumerator CapturePickColumn(string outputDirectory)
        {
            const string flag = "-visualSmokePickColumn";
            var clickInput = FindAnyObjectByType<ClickInputController>();
            if (warlockRig == null || clickInput == null || clickInput.targetCamera == null || simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but warlockRig/the click input/simulationRunner wasn't wired (not the real game scene?) — skipping.");
                yield break;
            }

            EntityId playerId = World.PlayerEntityId;
            yield return PlaceCasterWestOfDummy(flag, 4, null);
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);
            Camera cam = clickInput.targetCamera;
            for (int i = 0; i < PickFacings.Length; i++)
            {
                (int dx, int dy) = PickFacings[i];
                simulationRunner.TryGetEntitySnapshot(playerId, out EntitySnapshot self);
                warlockRig.FaceTowardCellInstantly(new Cell(self.CurrentCell.X + dx, self.CurrentCell.Y + dy));
                yield return null;
                yield return null;
                yield return new WaitForEndOfFrame();

                Vector3 foot = clickInput.FootWorld(self);
                Rect oldRect = OldPickRect(cam, foot);
                Vector3 footScreen = cam.WorldToScreenPoint(foot);
                int samples = 0, newHits = 0, oldHits = 0;
                for (float y = footScreen.y; y <= footScreen.y + 3f * oldRect.height; y += 4f)
                {
                    var px = new Vector2(footScreen.x, y);
                    UnitPickInput pick = clickInput.BuildPickInput(px);
                    EntityId? picked = pick != null ? UnitPicker.Pick(pick.Candidates, px, null, null) : null;
                    samples++;
                    if (picked.HasValue && picked.Value.Equals(playerId))
                    {
                        newHits++;
                    }

                    if (oldRect.Contains(px))
                    {
                        oldHits++;
                    }
                }
                Debug.Log($"VisualSmokeController: PICKCOL facing=({dx},{dy}) dir={warlockRig.LastResolvedDirection} samples={samples} picker={Pct(newHits, samples)} oldBox={Pct(oldHits, samples)}");

                Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
                DrawRectOutline(tex, oldRect, Color.red);
                tex.Apply();
                File.WriteAllBytes(Path.Combine(outputDirectory, $"pickcolumn_{i}_{dx}_{dy}.png"), tex.EncodeToPNG());
                Destroy(tex);
            }
        }
    }
}
