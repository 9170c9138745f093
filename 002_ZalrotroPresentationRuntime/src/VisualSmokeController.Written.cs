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
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeOverchargeVfx requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }

            if (tuningPanel != null)
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            watch.playerId = World.PlayerEntityId;
            yield return PlaceCasterWestOfDummy("-visualSmokeOverchargeVfx", 4, watch.OnDummySpawned);

            Transform previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_OverchargeVfx");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(watch.dummyCell.X - 3, watch.dummyCell.Y), 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            watch.appliedAt = -1f;
            watch.expiredAt = -1f;
            simulationRunner.EventsDrained += watch.OnEvents;
            var boxes = new List<KeyValuePair<string, int[]>>();
            float t0 = Time.time;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(watch.playerId, "overcharge"));
            yield return VfxShot(outputDirectory, "cast", t0, 0.08f, boxes, true);
            for (float waited = 0f; watch.appliedAt < 0f && waited < 6f; waited += Time.deltaTime)
                yield return null;
            if (watch.appliedAt < 0f)
                Debug.LogWarning("VisualSmokeController: -visualSmokeOverchargeVfx Overcharge never applied.");

            // The phase shots are timed from the moment Overcharge applied.
            t0 = watch.appliedAt;
            yield return VfxShot(outputDirectory, "surge", t0, 0.15f, boxes, true);
            yield return VfxShot(outputDirectory, "burst", t0, 0.4f, boxes, true);
            yield return VfxShot(outputDirectory, "loop-1", t0, 1f, boxes, true);
            yield return VfxShot(outputDirectory, "loop-2", t0, 2.3f, boxes, true);
            yield return VfxShot(outputDirectory, "loop-3", t0, 4f, boxes, true);

            simulationRunner.SubmitCommand(new CastSkillCommand(watch.playerId, "frostlock", watch.dummyId));
            for (float waited = 0f; watch.expiredAt < 0f && waited < 6f; waited += Time.deltaTime)
                yield return null;
            if (watch.expiredAt < 0f)
                Debug.LogWarning("VisualSmokeController: -visualSmokeOverchargeVfx Overcharge was never consumed.");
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
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeSpellboltVfx requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }

            if (tuningPanel != null)
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            capture.playerId = World.PlayerEntityId;
            yield return PlaceCasterWestOfDummy("-visualSmokeSpellboltVfx", 5, capture.OnDummySpawned);

            Transform previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_SpellboltVfx");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(capture.dummyCell.X - 2, capture.dummyCell.Y), 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            capture.completedAt = -1f;
            simulationRunner.EventsDrained += capture.OnEvents;
            foreach (string element in new[] { "fire", "water", "wind", "earth" })
                yield return capture.CaptureElement(element, element == "fire");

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
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeSpiralKnockback requested but the arena has no dummySpawnCells — skipping.");
                onPushesCaptured(0);
                yield break;
            }

            IReadOnlyList<Cell> spawns = simulationRunner.Arena.DummySpawnCells;
            watch.targetCell = spawns.Count > 1 ? spawns[1] : spawns[0];
            watch.dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(watch.IsTargetDummy).Id;
            Transform previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_SpiralKnockback_Focus");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(watch.targetCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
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
                Debug.LogWarning($"VisualSmokeController: -visualSmokeSpiralKnockback requested but only {captured} of 4 pushes landed within the timeout.");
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
                if (tuningPanel.PanelRoot != null)
                    tuningPanel.PanelRoot.SetActive(false);
                if (tuningPanel.gridOverlay != null)
                    tuningPanel.gridOverlay.SetActive(false);
            }
            if (prepPanel.PanelRoot != null)
                prepPanel.PanelRoot.SetActive(false);
            cameraRig.ResetToDefault();
            for (int i = 0; prepPanel.CurrentClassId != "Arcanist" && i < 8; i++)
                prepPanel.DebugCycleClass();
            if (prepPanel.CurrentClassId != "Arcanist")
                Debug.LogWarning($"VisualSmokeController: {flag} never reached Arcanist (ended on {prepPanel.CurrentClassId}).");
            yield return new WaitForSecondsRealtime(0.3f);

            capture.playerId = World.PlayerEntityId;
            yield return PlaceCasterWestOfDummy(flag, 4, capture.OnCasterPlaced);
            // Infinite SP on both units keeps the repeated casts from being refused.
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(capture.playerId, true));
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(capture.dummyId, true));
            Transform previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_SilencingWordVfx");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(capture.dummyCell.X - 1, capture.dummyCell.Y), 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            capture.boxes = new List<KeyValuePair<string, int[]>>();
            capture.completedAt = -1f;
            simulationRunner.EventsDrained += capture.OnEventsDrained;
            simulationRunner.SubmitCommand(new CastSkillCommand(capture.dummyId, "decoherence", capture.playerId));
            for (float waited = 0f; !capture.dummyCastStarted && waited < 5f; waited += Time.deltaTime)
                yield return null;
            if (!capture.dummyCastStarted)
                Debug.LogWarning($"VisualSmokeController: {flag} the Dummy never started its cast.");
            yield return new WaitForSecondsRealtime(0.5f);

            simulationRunner.SubmitCommand(new CastSkillCommand(capture.playerId, "silencingWord", capture.dummyId));
            for (float waited = 0f; capture.completedAt < 0f && waited < 8f; waited += Time.deltaTime)
                yield return null;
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
                yield return null;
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
                yield break;

            capture.playerId = World.PlayerEntityId;
            capture.targetBoxes = new List<KeyValuePair<string, int[]>>();
            capture.casterBoxes = new List<KeyValuePair<string, int[]>>();
            capture.completedAt = -1f;
            capture.swapped = false;
            simulationRunner.EventsDrained += capture.OnEvents;
            simulationRunner.SubmitCommand(new CastSkillCommand(capture.playerId, "manaSwap", capture.state.DummyId));
            for (float waited = 0f; capture.completedAt < 0f && waited < 8f; waited += Time.deltaTime)
                yield return null;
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
                yield break;

            HideCaptureCovers();
            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
                if (tuningPanel.PanelRoot != null)
                    tuningPanel.PanelRoot.SetActive(false);
                if (tuningPanel.gridOverlay != null)
                    tuningPanel.gridOverlay.SetActive(false);
            }
            if (prepPanel != null && prepPanel.PanelRoot != null)
                prepPanel.PanelRoot.SetActive(false);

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
                        Debug.Log($"VisualSmokeController: {name} field owner {field.OwnerId.Value} centre {field.CenterCell.X},{field.CenterCell.Y} erased {field.ErasedCells.Count}.");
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
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnearthVfx requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }

            if (tuningPanel != null)
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            EntityId playerId = World.PlayerEntityId;
            capture.dummyCell = simulationRunner.Arena.DummySpawnCells[0];
            EntityId dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(capture.IsDummy).Id;
            capture.dummyTransform = FirstDummyCapsule(FindAnyObjectByType<DummyVisualsController>());
            Transform previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_UnearthVfx");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(capture.dummyCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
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
                yield return null;
            if (capture.spawnedAt < 0f)
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnearthVfx Unearth never spawned.");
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
                yield return null;
            capture.spawnedAt = -1f;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, "unearth", capture.dummyCell));
            for (float waited = 0f; capture.spawnedAt < 0f && waited < 8f; waited += Time.deltaTime)
                yield return null;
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
            var focus = new GameObject($"VisualSmoke_Focus_Unweave_{playerCell.X}_{playerCell.Y}");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(playerCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            watch.blizzardSpawnedThisAttempt = false;
            watch.erasedThisAttempt = false;
            simulationRunner.EventsDrained += watch.CollectEvents;
            // The storm has to outlast the 5.5 s before Unweave lands.
            simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillDurationMs, 15000.0, "iceField"));
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", playerCell));
            for (float waited = 0f; !watch.blizzardSpawnedThisAttempt && waited < 5f; waited += Time.deltaTime)
                yield return null;
            if (!watch.blizzardSpawnedThisAttempt)
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnweave requested but Blizzard's own Ground Effect never spawned within the timeout — capturing whatever is on screen anyway.");
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_unweave_00_real_blizzard_spawned.png"));
            yield return new WaitForSecondsRealtime(5.5f);

            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "unweave", playerCell));
            for (float waited = 0f; !watch.erasedThisAttempt && waited < 5f; waited += Time.deltaTime)
                yield return null;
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
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnweave requested but GroundAreaErasedEvent never arrived within the timeout — capturing whatever is on screen anyway.");
            else if (!storm.HasValue)
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnweave's own Unweave cast completed, but the Blizzard Ground Effect is already gone (expired or never found) — the capture below cannot show a real hole in it.");
            else if (storm.Value.ErasedCells.Count == 0)
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnweave's own Unweave cast completed, but the Blizzard's own GroundEffectSnapshot.ErasedCells is still empty — the erasure never actually landed on the real, overlapping storm.");
            else
                Debug.Log("VisualSmokeController: a real Unweave cast erased the overlapping Cells of the real Blizzard standing under it — capturing.");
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
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnweaveVfx requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }

            if (tuningPanel != null)
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            EntityId playerId = World.PlayerEntityId;
            Cell dummyCell = simulationRunner.Arena.DummySpawnCells[0];
            Transform previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_UnweaveVfx");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(dummyCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            watch.mudSpawned = false;
            watch.unweaveSpawnedAt = -1f;
            simulationRunner.EventsDrained += watch.RecordEvents;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, "mudsnare", dummyCell));
            for (float waited = 0f; !watch.mudSpawned && waited < 6f; waited += Time.deltaTime)
                yield return null;
            if (!watch.mudSpawned)
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnweaveVfx Mudsnare never spawned.");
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
                yield return null;
            if (watch.unweaveSpawnedAt < 0f)
                Debug.LogWarning("VisualSmokeController: -visualSmokeUnweaveVfx Unweave never spawned.");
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
                tuningPanel.SelectBlizzardTab();
            var watch = new BlizzardLandingWatch();
            simulationRunner.EventsDrained += watch.OnEventsDrained;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", blizzardCell));
            for (float waited = 0f; !watch.spawned.HasValue && waited < 10f; waited += Time.deltaTime)
                yield return null;
            simulationRunner.EventsDrained -= watch.OnEventsDrained;
            if (!watch.spawned.HasValue)
                Debug.LogWarning("VisualSmokeController: -visualSmokeWardensCross's Blizzard cast never landed within the timeout — capturing whatever is on screen anyway.");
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
                prepPanel.DebugCycleClass();
            yield return new WaitForSecondsRealtime(1f);
            if (prepPanel.PanelRoot != null)
                prepPanel.PanelRoot.SetActive(false);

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
                    simulationRunner.SubmitCommand(command);
            }
            for (float waited = 0f; !watch.healed.HasValue && waited < 6f; waited += Time.unscaledDeltaTime)
                yield return null;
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
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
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
                yield return WalkPlayerTo(new Cell(target.CurrentCell.X - 3, target.CurrentCell.Y), flag);

            Transform previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_" + skillId + "Vfx");
            simulationRunner.TryGetEntitySnapshot(targetId, out target);
            focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(target.CurrentCell.X - 1, target.CurrentCell.Y), 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            DamageNumbersController numbers = FindAnyObjectByType<DamageNumbersController>();
            bool numbersWereOn = numbers != null && numbers.enabled;
            if (numbers != null && !includeCombatText)
                numbers.enabled = false;
            yield return new WaitForSecondsRealtime(0.6f);

            float completedAt = -1f;
            bool statusLanded = false;
            void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is CastCompletedEvent completed && completed.SkillId == skillId && completed.CasterId.Equals(playerId) && !completed.Fizzled)
                        completedAt = Time.time;
                    if (evt is StatusAppliedEvent applied && applied.TargetId.Equals(targetId) && applied.StatusId != expireStatus)
                    {
                        statusLanded = true;
                        if (includeSimFxDiagnostics)
                            Debug.Log($"VisualSmokeController: {flag} status {applied.StatusId} on {applied.TargetId.Value}.");
                    }
                    if (includeSimFxDiagnostics && evt is HealedEvent healed && healed.CasterId.Equals(playerId))
                        Debug.Log($"VisualSmokeController: {flag} healed {healed.TargetId.Value} hasAmount={healed.HasAmount} amount={healed.Amount}.");
                    if (evt is SkillRejectedEvent rejected && rejected.CasterId.Equals(playerId))
                        Debug.Log($"VisualSmokeController: {flag} rejected {rejected.SkillId} {rejected.Reason}.");
                }
            }
            simulationRunner.EventsDrained += OnEvents;
            var targetBoxes = new List<KeyValuePair<string, int[]>>();
            var casterBoxes = new List<KeyValuePair<string, int[]>>();
            yield return VfxShot(outputDirectory, prefix + "-clear", Time.time, 0.1f, targetBoxes, true, true, null, targetId);
            if (expireStatus == "freeze")
                simulationRunner.SubmitCommand(new SetFrozenCommand(targetId, 4d));
            else if (expireStatus != null)
                simulationRunner.SubmitCommand(new SetStatusCommand(targetId, expireStatus, 4d));

            ICommand cast = ClickCommandResolver.ResolveSkillCast(simulationRunner.State, playerId, skillId, target.CurrentCell, simulationRunner.Skills, null);
            simulationRunner.SubmitCommand(cast ?? new CastSkillCommand(playerId, skillId, targetId));
            for (float waited = 0f; (completedAt < 0f || (requireBothHalves && !statusLanded)) && waited < 8f; waited += Time.deltaTime)
                yield return null;
            if (completedAt < 0f)
                Debug.LogWarning($"VisualSmokeController: {flag} the {skillId} cast never completed.");
            else if (requireBothHalves && !statusLanded)
                Debug.LogWarning($"VisualSmokeController: {flag} the {skillId} cast completed but its status never landed.");

            float castAt = completedAt;
            foreach (float at in shotTimes)
            {
                string key = $"{prefix}-{at:0.##}";
                yield return VfxShot(outputDirectory, key, castAt, at, targetBoxes, true, true, null, targetId);
                if (TryGetPlayerScreenBox(out int[] casterBox))
                    casterBoxes.Add(new KeyValuePair<string, int[]>(key, casterBox));
            }

            simulationRunner.EventsDrained -= OnEvents;
            WriteUnitBoxes(outputDirectory, targetBoxes, "unit-bbox-" + prefix + ".json");
            WriteUnitBoxes(outputDirectory, casterBoxes, "unit-bbox-" + prefix + "-caster.json");
            if (numbers != null)
                numbers.enabled = numbersWereOn;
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
                prepPanel.DebugCycleClass();
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(simulationRunner.LocalEntityId, true));
            return true;
        }

        /// <summary>Walks the Templar to the cell west of the first dummy and hides the prep panel.</summary>
        private IEnumerator TemplarStepBesideDummy(string flag)
        {
            yield return new WaitForSecondsRealtime(0.5f);
            if (prepPanel.PanelRoot != null)
                prepPanel.PanelRoot.SetActive(false);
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
                return striker.Id;
            Debug.LogWarning("VisualSmokeController: no enemy player to strike the Templar; the dummy stands in and lands no blow.");
            return FirstDummyAt(simulationRunner.Arena.DummySpawnCells[0]);
        }

        /// <summary>Walks an enemy player to the cell south of <paramref name="target"/>; a dummy stays put.</summary>
        private IEnumerator StrikerBeside(EntityId striker, EntityId target)
        {
            if (simulationRunner.TryGetEntitySnapshot(striker, out EntitySnapshot unit) && unit.Kind == EntityKind.Player
                && simulationRunner.TryGetEntitySnapshot(target, out EntitySnapshot victim))
                yield return PlaceUnit(striker, new Cell(victim.CurrentCell.X, victim.CurrentCell.Y - 1));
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
                yield break;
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
                yield break;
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
                yield return null;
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
            const string flag = "-visualSmokeTemplarBlock";
            if (!TemplarBesideDummyReady(flag))
                yield break;
            yield return TemplarStepBesideDummy(flag);
            EntityId templar = simulationRunner.LocalEntityId;
            var watch = new BlockState { enemy = TemplarStriker(templar) };
            simulationRunner.EventsDrained += watch.WatchBlocks;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(templar, "shieldBlock"));
            yield return new WaitForSecondsRealtime(0.5f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_block_00_raised.png"));
            yield return StrikerBeside(watch.enemy, templar);
            simulationRunner.SubmitCommand(new AttackCommand(watch.enemy, templar));
            yield return new WaitForSecondsRealtime(2f);
            simulationRunner.SubmitCommand(new StopAttackCommand(watch.enemy));
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_block_01_blocked.png"));
            Debug.Log($"VisualSmokeController: {flag} blocked by {watch.lastBlockSkill ?? "nothing"}, enemy hits {watch.hits}.");
            simulationRunner.EventsDrained -= watch.WatchBlocks;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(templar, "shieldBlock"));
            RestoreCaptureCovers();
        }

        /// <summary>
        /// Mirror Shield: the Templar beside the dummy raises the mirror and the nearest enemy
        /// strikes it; shot raised and after the reflects, logging reflects and hits.
        /// </summary>
        private IEnumerator CaptureTemplarMirror(string outputDirectory)
        {
            const string flag = "-visualSmokeTemplarMirror";
            if (!TemplarBesideDummyReady(flag))
                yield break;
            yield return TemplarStepBesideDummy(flag);
            EntityId templar = simulationRunner.LocalEntityId;
            var watch = new MirrorState { enemy = TemplarStriker(templar) };
            simulationRunner.EventsDrained += watch.WatchReflects;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(templar, "mirrorShield"));
            yield return new WaitForSecondsRealtime(0.5f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_mirror_00_raised.png"));
            yield return StrikerBeside(watch.enemy, templar);
            simulationRunner.SubmitCommand(new AttackCommand(watch.enemy, templar));
            yield return new WaitForSecondsRealtime(2f);
            simulationRunner.SubmitCommand(new StopAttackCommand(watch.enemy));
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_mirror_01_reflected.png"));
            Debug.Log($"VisualSmokeController: {flag} reflects {watch.reflects}, enemy hits {watch.hits}.");
            simulationRunner.EventsDrained -= watch.WatchReflects;
            RestoreCaptureCovers();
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
                yield break;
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
                yield return null;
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
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }
            if (twoHand)
            {
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(World.PlayerEntityId, "twoHandStaff"));
                yield return new WaitForSecondsRealtime(0.6f);
            }

            Cell targetCell = simulationRunner.Arena.DummySpawnCells[0];
            Transform previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_StormGust");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(targetCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            if (tuningPanel != null)
                tuningPanel.SelectBlizzardTab();
            var watch = new BlizzardLandingWatch();
            simulationRunner.EventsDrained += watch.OnEventsDrained;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", targetCell));
            for (float waited = 0f; !watch.spawned.HasValue && waited < 10f; waited += Time.deltaTime)
                yield return null;
            simulationRunner.EventsDrained -= watch.OnEventsDrained;
            if (!watch.spawned.HasValue)
                Debug.LogWarning($"VisualSmokeController: {flag} requested but the storm never landed within the timeout — capturing whatever is on screen anyway.");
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
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }

            Cell targetCell = simulationRunner.Arena.DummySpawnCells[0];
            EntityId dummyId = FirstDummyAt(targetCell);
            Transform previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_StormPerCell");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(targetCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            if (tuningPanel != null)
                tuningPanel.SelectBlizzardTab();
            var watch = new BlizzardLandingWatch();
            int hits = 0;
            void OnHits(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                    if (evt is DamageDealtEvent damage && damage.TargetId.Equals(dummyId))
                        hits++;
            }
            simulationRunner.EventsDrained += watch.OnEventsDrained;
            simulationRunner.EventsDrained += OnHits;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", targetCell));
            for (float waited = 0f; !watch.spawned.HasValue && waited < 10f; waited += Time.deltaTime)
                yield return null;
            if (!watch.spawned.HasValue)
                Debug.LogWarning($"VisualSmokeController: {flag} requested but the storm never landed within the timeout — capturing whatever is on screen anyway.");
            float spawnedAt = watch.spawned ?? Time.time;
            for (int i = 0; i < 5; i++)
            {
                while (Time.time - spawnedAt < i + 0.5f)
                    yield return null;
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
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            EntityId playerId = World.PlayerEntityId;
            simulationRunner.SubmitCommand(new SetClassCommand(playerId, "Cantor"));
            Cell playerCell = simulationRunner.Sim.State.Entities.First(e => e.Id.Equals(playerId)).CurrentCell;
            Transform priorTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_ShieldSelf");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(playerCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            float castCompletedAt = -1f;
            void On(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                    if (castCompletedAt < 0f && evt is CastCompletedEvent done && done.SkillId == "sanctifiedShield")
                        castCompletedAt = Time.time;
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
                yield return null;
            if (castCompletedAt < 0f)
                Debug.LogWarning($"VisualSmokeController: {flag} the sanctifiedShield cast never completed.");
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
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }

            var watch = new BarrierState { dummyCell = simulationRunner.Arena.DummySpawnCells[0] };
            watch.dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault(watch.IsEnemyAtDummyCell).Id;
            EntityId playerId = World.PlayerEntityId;
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(playerId, true));
            Transform previousTarget = cameraRig.target;
            var focus = new GameObject("VisualSmoke_Focus_Barrier");
            focus.transform.position = GridWorldMapping.CellCenterToWorld(watch.dummyCell, 0f);
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            simulationRunner.EventsDrained += watch.CollectHitEvents;
            simulationRunner.EventsDrained += watch.CollectRejectEvents;

            // Barrier's cooldown (as long as a Barrier stands) is lifted, so the second cast below
            // reaches the overlap check.
            simulationRunner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillCooldownMs, 0.0, "barrier"));
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, "barrier", watch.dummyCell));
            for (float waited = 0f; !watch.spawnedThisAttempt && waited < 6f; waited += Time.deltaTime)
                yield return null;
            Debug.Log($"VisualSmokeController: {flag} barrier spawned={watch.spawnedThisAttempt}.");
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_barrier_00_on_dummy.png"));

            simulationRunner.SubmitCommand(new AttackCommand(playerId, watch.dummyId));
            for (float waited = 0f; !watch.blockedThisAttempt && !watch.landedThisAttempt && waited < 6f; waited += Time.deltaTime)
                yield return null;
            simulationRunner.SubmitCommand(new StopAttackCommand(playerId));
            Debug.Log($"VisualSmokeController: {flag} hit on the dummy blocked={watch.blockedThisAttempt} landed={watch.landedThisAttempt}.");
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_barrier_01_hit_blocked.png"));

            // A second Barrier over the first is refused.
            yield return new WaitForSecondsRealtime(1f);
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, "barrier", watch.dummyCell));
            for (float waited = 0f; !watch.overlapRejected && waited < 3f; waited += Time.deltaTime)
                yield return null;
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
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but the arena has no dummySpawnCells — skipping.");
                yield break;
            }

            if (tuningPanel != null)
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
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
                yield return null;
            if (capture.spawnedAt < 0f)
                Debug.LogWarning($"VisualSmokeController: {flag} the player's Barrier never spawned.");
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
                yield return null;
            capture.dummyBarrierId = capture.lastSpawnId;
            capture.hitsSeen = 0;
            capture.expiredAt = -1f;
            capture.blockedAt = -1f;
            simulationRunner.EventsDrained += capture.RecordDummyBarrierEvents;
            yield return VfxShot(outputDirectory, "dummy-barrier", capture.spawnedAt, 0.6f, boxes, true);
            simulationRunner.SubmitCommand(new AttackCommand(capture.playerId, dummyId));
            for (float waited = 0f; capture.blockedAt < 0f && waited < 6f; waited += Time.deltaTime)
                yield return null;
            if (capture.blockedAt < 0f)
                Debug.LogWarning($"VisualSmokeController: {flag} no hit on the dummy's Barrier was blocked.");
            yield return VfxShot(outputDirectory, "block-0.05", capture.blockedAt, 0.05f, boxes, true);
            yield return VfxShot(outputDirectory, "block-0.2", capture.blockedAt, 0.2f, boxes, true);
            for (float waited = 0f; capture.expiredAt < 0f && waited < 12f; waited += Time.deltaTime)
                yield return null;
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
        private sealed class SilencingWordVfxCapture
        {
            public VisualSmokeController owner;
            public string outputDirectory;
            public EntityId playerId;
            public EntityId dummyId;
            public Cell dummyCell;
            public Transform dummyTransform;
            public List<KeyValuePair<string, int[]>> boxes;
            public float completedAt;
            public bool dummyCastStarted;
            public bool interrupted;

            internal void OnCasterPlaced(EntityId id, Cell cell, Transform tr)
            {
                dummyId = id;
                dummyCell = cell;
                dummyTransform = tr;
            }

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is CastCompletedEvent completed && completed.SkillId == "silencingWord" && completed.CasterId.Equals(playerId))
                        completedAt = Time.time;
                    if (evt is CastStartedEvent started && started.CasterId.Equals(dummyId))
                        dummyCastStarted = true;
                    if (evt is CastInterruptedEvent cancelled && cancelled.CasterId.Equals(dummyId))
                        interrupted = true;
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

            internal IEnumerator CaptureShot(string key, float startTime, float at)
            {
                while (Time.time - startTime < at)
                    yield return null;
                yield return new WaitForEndOfFrame();
                if (dummyTransform != null && owner.TryGetTransformScreenBox(dummyTransform, out int[] box))
                    boxes.Add(new KeyValuePair<string, int[]>(key, box));
                Debug.Log($"VisualSmokeController: Silencing Word VFX capture {key} at +{Time.time - startTime:0.000}s.");
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }
    }
}
