using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Presentation.Assets;
using Zalrotro.Presentation.Runtime.Equipment;
using Zalrotro.Presentation.Runtime.Hud;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Opt-in headless visual smoke test for Presentation changes.
    /// </summary>
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Two-client capture of Ascetic's Flash out of the Arcanist's Gravity Anchor.
        /// </summary>
        /// <param name="outputDirectory">Directory that receives the PNG files.</param>
        /// <returns>Coroutine enumerator.</returns>
        public IEnumerator RunVisualSmokeSequence(string outputDirectory)
        {
            if (simulationRunner == null) yield break;

            HideCaptureCovers();
            SetClosedTestUiDisplayed(false);

            float waitedForOnline = 0f;
            while (simulationRunner.IsNetworked
                   && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected)
                   && waitedForOnline < 10f) { yield return null; waitedForOnline += Time.deltaTime; }
            // Reset here because the connect wait above shares this counter. It also moves on
            // after 5 s if no snapshot arrives; selfSnapshot then stays default, and its Team
            // picks the move target below.
            waitedForOnline = 0f;
            // Wait for the runner itself to be ready before asking it anything.
            EntitySnapshot selfSnapshot = default;
            while (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out selfSnapshot)
                   && waitedForOnline < 5f) { yield return null; waitedForOnline += Time.deltaTime; }
            EntityId localId = simulationRunner.LocalEntityId;
            // Team A goes to (30,35) and the other team to (32,35), so the two players stand two
            // cells apart, inside the camera frame at zoom 3.
            simulationRunner.SubmitCommand(new MoveCommand(localId, selfSnapshot.Team == Team.A
                ? new Cell(30, 35)
                : new Cell(32, 35)));

            EntityId otherId = default;
            bool foundOtherPlayer = false;
            waitedForOnline = 0f;
            while (!foundOtherPlayer && waitedForOnline < 60f)
            {
                foreach (EntitySnapshot entity in simulationRunner.State.Entities)
                {
                    if (entity.Kind != EntityKind.Player || entity.Id.Equals(localId)) continue;
                    otherId = entity.Id;
                    foundOtherPlayer = true;
                    break;
                }

                if (!foundOtherPlayer)
                {
                    yield return null;
                    waitedForOnline += Time.unscaledDeltaTime;
                }
            }

            if (!foundOtherPlayer)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticFlashOnline found no second Player.");
                SetClosedTestUiDisplayed(true);
                RestoreCaptureCovers();
                yield break;
            }

            // This fixed real-time pause lets both clients finish the move above before any casts
            // start.
            yield return new WaitForSecondsRealtime(8f);

            // Both clients compare the same two ids, so exactly one picks the caster role with no
            // extra messaging. For ids 7 and 9, the client holding 7 casts Flash and the client
            // holding 9 casts Gravity Anchor.
            bool thisClientIsAscetic = localId.Value < otherId.Value;
            EntityId asceticId = thisClientIsAscetic ? localId : otherId;
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticFlashOnline this client is the "
                + $"{(thisClientIsAscetic ? "ASCETIC (Flash caster)" : "ARCANIST (Gravity Anchor caster)")} "
                + $"localId={localId.Value}.");

            bool teleportSeen = false;
            // The flag is set only for teleports of this client's own entity. On the Arcanist
            // client it therefore never flips, and the wait at line 139 runs its full 15 s.
            void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent ev in events)
                {
                    if (ev is EntityTeleported teleport && teleport.Entity.Equals(localId))
                        teleportSeen = true;
                }
            }
            // Subscribed before any cast is submitted so that no teleport can be drained unseen.
            // It is removed at the end, but the early exits above return before this point and
            // need no removal.
            simulationRunner.EventsDrained += OnEvents;
            yield return new WaitForSecondsRealtime(2f);

            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(3f);

            // Infinite SP lets Spirit Convergence, Gravity Anchor and Flash all fire in one run
            // without resource checks failing.
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(localId, true));

            if (thisClientIsAscetic)
            {
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "spiritConvergence"));
            }

            yield return new WaitForSecondsRealtime(3f);

            // The return value is ignored. If no snapshot is found, asceticNow is default and the
            // web is aimed at that default cell.
            simulationRunner.TryGetEntitySnapshot(asceticId, out EntitySnapshot asceticNow);
            Cell target = asceticNow.CurrentCell;
            if (!thisClientIsAscetic)
            {
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(localId, "gravityAnchor", target));
            }

            waitedForOnline = 0f;
            while (!AsceticFlashRooted(localId, asceticId) && waitedForOnline < 15f)
            {
                yield return null;
                waitedForOnline += Time.unscaledDeltaTime;
            }
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticFlashOnline Ascetic rooted={AsceticFlashRooted(localId, asceticId)} at ({target.X},{target.Y}).");
            yield return new WaitForSecondsRealtime(0.8f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_ascetic_flash_01_rooted_in_web.png"));

            // Flash lands 6 cells along +X from where the web was cast. For a web at (30,35) the
            // destination is (36,35).
            Cell destination = new Cell(target.X + 6, target.Y);
            if (thisClientIsAscetic)
            {
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(localId, "flash", destination));
            }

            waitedForOnline = 0f;
            while (!teleportSeen && waitedForOnline < 15f) { yield return null; waitedForOnline += Time.unscaledDeltaTime; }
            // One extra frame after the teleport event, so the afterimage is drawn before the
            // screenshot is taken.
            yield return null;
            // Captured directly, not through CaptureAfterSettling, because the afterimage is
            // short-lived.
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "smoke_ascetic_flash_02_after_image.png"));
            yield return new WaitForSecondsRealtime(1.5f);

            Debug.Log($"VisualSmokeController: -visualSmokeAsceticFlashOnline after the Flash rooted={AsceticFlashRooted(localId, asceticId)}.");
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_ascetic_flash_03_free.png"));
            yield return new WaitForSecondsRealtime(0.5f);
            simulationRunner.EventsDrained -= OnEvents;
            SetClosedTestUiDisplayed(true);
            RestoreCaptureCovers();
        }

        /// <summary>
        /// Shoots Ascetic's Flash - Petition 0001 (C# half), the smoke-and-ghost delay.
        /// </summary>
        public IEnumerator RunAsceticVfxShotSequence(string outputDirectory)
        {
            // The offline run needs the local Sim to read entity positions and to drive Flash from
            // exact event timestamps.
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticVfx requested "
                    + "but there is no offline simulation - skipping.");
                yield break;
            }

            if (tuningPanel != null) tuningPanel.SetArtSet(VfxArtSet.Redrawn);

            EntityId playerId = World.PlayerEntityId;
            // Entity ids 2 to 5 are used as fixed actors here; id 3 is the Warlock whose box is
            // measured next to the player's.
            EntityId enemyWarlock = new EntityId(3);
            Cell start = simulationRunner.Sim.State.Entities.First(e => e.Id.Equals(playerId)).CurrentCell;
            ArenaLayout arena = simulationRunner.Arena;

            // Measure the open lane first and walk into it.
            int bestRun = 0;
            // Only takes effect if no scanned row has a walkable cell. Then bestRun stays 0 and
            // the player walks to (start.X+1, start.Y+3).
            int bestRow = start.Y + 3;
            int bestRunStart = start.X;

            string scan = "";
            // Rows start.Y to start.Y+2 are scanned across x = start.X±24, 49 cells each, for the
            // longest run of walkable cells. A null arena counts every cell as walkable.
            for (int y = start.Y; y <= start.Y + 2; y++)
            {
                int run = 0, runBest = 0, runBestStart = start.X;
                for (int x = start.X - 24; x <= start.X + 24; x++)
                {
                    bool free = arena == null || arena.IsWalkable(new Cell(x, y));
                    if (free) run++; else run = 0;
                    if (run > runBest)
                    {
                        runBest = run;
                        // Start of the current run. With a run of 5 ending at x=12, the run starts
                        // at 8.
                        runBestStart = x - run + 1;
                    }
                }
                scan += $" y{y}:{runBest}@{runBestStart}";
                if (runBest > bestRun)
                {
                    bestRun = runBest;
                    bestRow = y;
                    bestRunStart = runBestStart;
                }
            }
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticVfx --shot=flash "
                + $"rows (start {start.X},{start.Y}):{scan}");

            // Stepping one cell into the run leaves free cells on both sides of the player.
            yield return WalkPlayerTo(new Cell(bestRunStart + 1, bestRow), "-visualSmokeAsceticVfx");

            Cell centre = simulationRunner.Sim.State.Entities.First(e => e.Id.Equals(playerId)).CurrentCell;
            // The run length minus 2 is kept between 9 and 14. A run of 20 gives 14, a run of 8
            // gives 9, even when that overshoots the lane. The later Flashes subtract 2 and 6 from
            // this value, so they stay within 3 to 12.
            int longFlashDistance = Mathf.Clamp(bestRun - 2, 9, 14);
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticVfx --shot=flash "
                + $"best row y={bestRow} run={bestRun} from x={bestRunStart}; start ({centre.X},{centre.Y}); "
                + $"long Flash = {longFlashDistance} Cells.");

            // Each helper cast occupies its cell before the Ascetic's Flash, so these units are
            // present in the captured frames.
            yield return CastForFlashFrames(enemyWarlock, new Cell(centre.X + 6, centre.Y));
            yield return CastForFlashFrames(new EntityId(2), new Cell(centre.X + 3, centre.Y + 6));
            yield return CastForFlashFrames(new EntityId(4), new Cell(centre.X - 4, centre.Y + 6));
            yield return CastForFlashFrames(new EntityId(5), new Cell(centre.X - 4, centre.Y - 6));

            Transform previousCameraTarget = cameraRig.target;
            GameObject focusGo = new GameObject("VisualSmoke_Focus_AsceticFlash");
            // Only X moves; the camera follows this focus object so the whole Flash path stays
            // framed. The previous target is restored at the end.
            void Retarget(float worldX) => focusGo.transform.position = new Vector3(worldX, 0f, 0f);
            Retarget(longFlashDistance * 0.5f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            float teleAt = float.NaN;
            float convergedAt = float.NaN;
            float awakenedAt = float.NaN;
            long spentByFlash = 0;
            void OnFlashEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent ev in events)
                {
                    if (ev is EntityTeleported teleport && teleport.Entity.Value == playerId.Value)
                        teleAt = Time.realtimeSinceStartup;

                    // Counted only while the Awakened phase runs: spentByFlash is reset before
                    // that Flash, and the log expects 0.
                    if (ev is EntitySpentMana spent && spent.Entity.Value == playerId.Value)
                        spentByFlash++;

                    if (ev is EntityTransitioned transitioned)
                    {
                        if (transitioned.Entity.Value == playerId.Value
                            && transitioned.To == EntityState.Casting
                            && transitioned.Skill == "spiritConvergence")
                        {
                            convergedAt = Time.realtimeSinceStartup;
                        }
                        // The Awakened state is matched for any entity, not only the player.
                        if (transitioned.To == EntityState.Awakened) awakenedAt = Time.realtimeSinceStartup;
                    }
                }
            }
            simulationRunner.EventsDrained += OnFlashEvents;
            var boxes = new List<KeyValuePair<string, int[]>>();
            var warlockBoxes = new List<KeyValuePair<string, int[]>>();

            IEnumerator RecordBox(string label)
            {
                yield return CaptureUnitBox(playerId, label, boxes);
                yield return CaptureUnitBoxNamed(enemyWarlock, label, warlockBoxes);
            }
            // Wait lengths come from the castbar catalogue, so they follow cast-time tuning.
            float CastTimeFor(string skillId) => CastbarCatalogue.NetherkinRows.CastTimeFor(skillId);
            IEnumerator FlashAcross(int distance)
                => CastForFlashFramesTracked(playerId, "flash", new Cell(centre.X + distance, centre.Y));

            yield return RecordBox("clear-p");
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, "spiritConvergence"));
            // A NaN stamp means the event has not arrived yet; the stamp is polled for up to 10 s.
            yield return WaitForStamp(() => convergedAt, "spiritConvergence", 10f);
            yield return WaitForFrameTime(convergedAt, 1.2f);
            // A fixed 60 fps capture rate steps frame time evenly, so the offsets after teleAt
            // match the box labels. It is never set back in this method.
            Time.captureFramerate = 60;
            yield return FlashAcross(longFlashDistance);
            yield return WaitForFrameTime(teleAt, 0.03f);
            yield return RecordBox("depart");
            yield return WaitForFrameTime(teleAt, 0.05f);
            yield return RecordBox("ghosts-0.05");
            yield return WaitForFrameTime(teleAt, 0.1f);
            yield return RecordBox("hook-0.10");
            yield return WaitForFrameTime(teleAt, 0.14f);
            yield return RecordBox("hook-0.14");
            yield return WaitForFrameTime(teleAt, 0.17f);
            yield return RecordBox("hook-0.17");
            // This offset, 0.12 s, is earlier than the 0.17 s before it. The "arrive" box is
            // therefore taken at whatever frame is current then.
            yield return WaitForFrameTime(teleAt, 0.12f);
            yield return RecordBox("arrive");
            yield return WaitForFrameTime(teleAt, 0.2f);
            yield return RecordBox("ghosts-0.2");
            yield return WaitForFrameTime(teleAt, 1f);
            yield return RecordBox("after");
            Retarget(longFlashDistance - 1f);
            yield return new WaitForSecondsRealtime(0.8f);

            yield return FlashAcross(longFlashDistance - 2);
            yield return WaitForFrameTime(teleAt, 0.05f);
            yield return RecordBox("short-0.05");
            yield return WaitForFrameTime(teleAt, 1f);
            yield return RecordBox("short-after");
            yield return new WaitForSecondsRealtime(CastTimeFor("flash"));

            // Cleared so the wait below sees the new cast, not the stamp from the first one.
            convergedAt = float.NaN;
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, "spiritConvergence"));
            yield return WaitForStamp(() => convergedAt, "spiritConvergence (refill)", 10f);
            yield return new WaitForSecondsRealtime(CastTimeFor("spiritConvergence"));

            simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, "awakening"));
            yield return WaitForStamp(() => awakenedAt, "awakening", 10f);
            yield return WaitForFrameTime(awakenedAt, 1f);
            Retarget(longFlashDistance - 4f);
            yield return new WaitForSecondsRealtime(0.8f);

            // Reset so only the Awakened Flash is counted.
            spentByFlash = 0;
            yield return FlashAcross(longFlashDistance - 6);
            yield return WaitForFrameTime(teleAt, 0.05f);
            yield return RecordBox("awakened-0.05");
            yield return WaitForFrameTime(teleAt, 1f);
            yield return RecordBox("awakened-after");
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticVfx --shot=flash "
                + $"SpentByFlash events while Awakened = {spentByFlash} (must be 0).");
            yield return new WaitForSecondsRealtime(0.4f);

            // Unsubscribed before the files are written so no late event changes the counters.
            simulationRunner.EventsDrained -= OnFlashEvents;
            WriteUnitBoxes(outputDirectory, boxes, "unit-bbox.json");
            WriteAsceticNamedBoxes(outputDirectory, "unit-bbox-warlock.json", warlockBoxes);

            cameraRig.target = previousCameraTarget;
            Destroy(focusGo);
        }

        /// <summary>
        /// Shoots Ascetic's Halo onto another Magus (Petition 0015).
        /// </summary>
        public IEnumerator RunAsceticHaloOnlineSequence(string outputDirectory)
        {
            if (simulationRunner == null) yield break;
            HideCaptureCovers();
            SetClosedTestUiDisplayed(false);

            // Connected first, as the Flash sequences do.
            float waitedForOnline = 0f;
            while (simulationRunner.IsNetworked
                   && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected)
                   && waitedForOnline < 10f) { yield return null; waitedForOnline += Time.deltaTime; }

            EntitySnapshot selfSnapshot = default;
            waitedForOnline = 0f;
            while (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out selfSnapshot)
                   && waitedForOnline < 5f) { yield return null; waitedForOnline += Time.deltaTime; }

            // One object carries this client's id, the Cantor's id and the Halo state; its handler
            // is subscribed at 380 and removed at 405.
            var newcomer = new AsceticHaloOnline
            {
                localId = simulationRunner.LocalEntityId,
            };

            EntityId otherId = default;
            bool foundOtherPlayer = false;
            waitedForOnline = 0f;
            while (!foundOtherPlayer && waitedForOnline < 60f)
            {
                foreach (EntitySnapshot entity in simulationRunner.State.Entities)
                {
                    if (entity.Kind != EntityKind.Player || entity.Id.Equals(newcomer.localId)) continue;
                    otherId = entity.Id;
                    foundOtherPlayer = true;
                    break;
                }

                if (!foundOtherPlayer)
                {
                    yield return null;
                    waitedForOnline += Time.unscaledDeltaTime;
                }
            }

            if (!foundOtherPlayer)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticHaloOnline found no second Player.");
                SetClosedTestUiDisplayed(true);
                RestoreCaptureCovers();
                yield break;
            }

            // The same lower-id rule as the Flash run. Here the higher id is the Cantor, the one
            // the Halo is cast on.
            bool thisClientIsAscetic = newcomer.localId.Value < otherId.Value;
            // On the Cantor client this is its own id, so both clients watch the same target for
            // the Halo.
            newcomer.cantorId = thisClientIsAscetic ? otherId : newcomer.localId;
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticHaloOnline "
                + $"this client is the {(thisClientIsAscetic ? "ASCETIC (Halo caster)" : "CANTOR (Halo target)")} "
                + $"localId={newcomer.localId.Value}.");
            simulationRunner.EventsDrained += newcomer.RecordHitBatch;
            yield return new WaitForSecondsRealtime(3f);

            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(3f);
            if (thisClientIsAscetic)
            {
                // Switches the held item to the rosary before the cast.
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(newcomer.localId, "rosary"));
            }
            yield return new WaitForSecondsRealtime(2f);

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_ascetic_halo_01_before.png"));
            if (thisClientIsAscetic)
            {
                simulationRunner.SubmitCommand(new CastSkillCommand(newcomer.localId, "halo", newcomer.cantorId));
            }
            // A short delay so the 02 shot falls inside the cast animation.
            yield return new WaitForSecondsRealtime(0.15f);
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, "smoke_ascetic_halo_02_cast.png"));

            waitedForOnline = 0f;
            // Waits up to 10 s for the Halo; the logged value shows whether it actually landed.
            while (!newcomer.HaloIsOn() && waitedForOnline < 10f) { yield return null; waitedForOnline += Time.unscaledDeltaTime; }
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticHaloOnline Cantor has Halo={newcomer.HaloIsOn()}.");
            yield return new WaitForSecondsRealtime(0.8f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_ascetic_halo_03_haloed.png"));
            yield return new WaitForSecondsRealtime(0.5f);
            simulationRunner.EventsDrained -= newcomer.RecordHitBatch;
            SetClosedTestUiDisplayed(true);
            RestoreCaptureCovers();
        }
    }
}
