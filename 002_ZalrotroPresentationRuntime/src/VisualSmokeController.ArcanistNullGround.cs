using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime;

/// <summary>
/// Null Ground smoke scenarios for the Arcanist. This is a <c>partial class</c>
/// of the controller rather than a separate MonoBehaviour, so it can use the
/// existing camera/capture helpers and the same panel and camera references
/// directly.
/// </summary>
public sealed partial class VisualSmokeController
{
    /// <summary>
    /// "-visualSmokeArcanistNullGroundOffline" — cycles the class-selection panel
    /// until it picks "Arcanist", waits ~0.3s for the rig to settle, frames the
    /// camera on the player's own cell, then casts "nullGround" at that cell and
    /// captures one screenshot once the Ground Effect has spawned (or the wait
    /// times out). The camera moves BEFORE the cast, not after. Needs no enemy.
    /// </summary>
    public IEnumerator CaptureArcanistNullGroundOfflineCoverage(string outputDirectory)
    {
        if (prepPanel == null)
        {
            Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistNullGroundOffline requested but prepPanel wasn't wired — skipping.");
            yield break;
        }

        // Hide the tuning panel before any cycling so it can't steal a click
        // mid-sequence (shared pattern across this file).
        if (tuningPanel != null)
        {
            if (tuningPanel.PanelRoot != null) tuningPanel.PanelRoot.SetActive(false);
            if (tuningPanel.gridOverlay != null) tuningPanel.gridOverlay.SetActive(false);
        }

        const int maxCycles = 8;
        // Stops after 8 cycles so a class list without "Arcanist" can't loop forever; the run
        // still goes on with whatever class is left.
        for (int i = 0; prepPanel.CurrentClassId != "Arcanist" && i < maxCycles; i++)
        {
            prepPanel.DebugCycleClass();
        }

        if (prepPanel.CurrentClassId != "Arcanist")
        {
            Debug.LogWarning($"VisualSmokeController: -visualSmokeArcanistNullGroundOffline never reached Arcanist within {maxCycles} cycles (ended on {prepPanel.CurrentClassId}) — capturing whatever is on screen anyway.");
        }

        // ~0.3s settle for the rig to reflect the chosen class before the
        // framing and the cast (shared pattern).
        yield return new WaitForSecondsRealtime(0.3f);

        cameraRig.ResetToDefault();
        var playerEntity = simulationRunner.Sim.State.Entities.First(
            e => e.Id == World.PlayerEntityId);
        var playerCell = playerEntity.CurrentCell;
        Transform focusTarget = cameraRig.target;
        var focusGameObject = new GameObject($"VisualSmoke_Focus_NullGround_{playerCell.X}_{playerCell.Y}");
        // Height 0 puts the focus on the grid plane at the cell's center.
        focusGameObject.transform.position = GridWorldMapping.CellCenterToWorld(playerCell, 0f);
        cameraRig.target = focusGameObject.transform;
        // Reset again after retargeting so the default pose is computed around the new focus, not
        // the old target.
        cameraRig.ResetToDefault();

        // Max zoom-in on the cast cell.
        cameraRig.ApplyZoom(-1000f);

        // A fresh context per run keeps flags from an earlier scenario from ending this wait
        // at once.
        var os = new NullGroundAttemptContext();
        // Subscribe before submitting the cast so the spawn event can't be drained before the
        // handler is attached.
        simulationRunner.EventsDrained += os.TrackNullGroundSpawn;
        simulationRunner.SubmitCommand(
            new CastSkillAtCellCommand(World.PlayerEntityId, "nullGround", playerCell));

        // Wait for the Ground Effect to actually spawn, up to 6s.
        float spawnWaitElapsed = 0f;
        // Time.deltaTime is scaled, so the 6s cap stretches or never ends if timeScale is changed
        // or zero; the online variant counts unscaled time.
        while (!os.spawnedThisAttempt && spawnWaitElapsed < 6f)
        {
            yield return null;
            spawnWaitElapsed += Time.deltaTime;
        }
        // Always detached, spawned or timed out, so os doesn't keep receiving events after the
        // scenario.
        simulationRunner.EventsDrained -= os.TrackNullGroundSpawn;

        if (!os.spawnedThisAttempt)
        {
            Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistNullGroundOffline requested but the Ground Effect never spawned within the timeout — capturing whatever is on screen anyway.");
        }

        yield return CaptureAfterSettling(Path.Combine(
            outputDirectory, "smoke_arcanist_nullground_00_spawned.png"));

        // Restore the target before destroying the focus object so the rig never follows a
        // destroyed Transform.
        cameraRig.target = focusTarget;
        Destroy(focusGameObject);

        if (tuningPanel != null)
        {
            if (tuningPanel.PanelRoot != null) tuningPanel.PanelRoot.SetActive(true);
            if (tuningPanel.gridOverlay != null) tuningPanel.gridOverlay.SetActive(true);
        }
    }

    /// <summary>
    /// "-visualSmokeArcanistNullGround" — real-connection counterpart to
    /// <see cref="CaptureArcanistNullGroundOfflineCoverage"/>. Waits up to 10s
    /// for the connection and up to 5s for the local player's own snapshot,
    /// moves the player 3 cells from OnlineRallyCell (left if Team.A, right
    /// otherwise), resets and zooms the camera, casts "nullGround" at that cell,
    /// waits for this client's own spawn (up to 8s) plus 6s, then logs the
    /// remote rig directions and captures arcanist_online_nullground.png.
    /// </summary>
    public IEnumerator CaptureArcanistNullGroundOnlineCoverage(string outputDirectory)
    {
        if (simulationRunner == null)
        {
            Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistNullGround requested but simulationRunner wasn't wired — skipping.");
            yield break;
        }

        // Hide both debug panels before any moving so they can't steal a
        // click mid-sequence.
        if (tuningPanel != null)
        {
            if (tuningPanel.PanelRoot != null) tuningPanel.PanelRoot.SetActive(false);
            if (tuningPanel.gridOverlay != null) tuningPanel.gridOverlay.SetActive(false);
        }
        if (prepPanel != null && prepPanel.PanelRoot != null) prepPanel.PanelRoot.SetActive(false);

        // Wait for the connection first (up to 10s).
        float connectionWaitElapsed = 0f;
        // Offline runs skip this wait, because IsNetworked short-circuits the check.
        while (simulationRunner.IsNetworked
            && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected)
            && connectionWaitElapsed < 10f)
        {
            yield return null;
            connectionWaitElapsed += Time.deltaTime;
        }
        if (simulationRunner.IsNetworked
            && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected))
        {
            Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistNullGround requested but the connection never came up within the timeout — capturing whatever is on screen anyway.");
        }

        // Wait for the local player's own snapshot (up to 5s) to learn its team.
        var localSnapElapsed = 0f;
        EntitySnapshot playerSnap = default;
        var haveSnap = false;
        while (!haveSnap && localSnapElapsed < 5f)
        {
            // Polled every frame and broken out of as soon as it succeeds, so playerSnap holds the
            // first snapshot that arrived.
            haveSnap = simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out playerSnap);
            if (haveSnap)
            {
                break;
            }
            yield return null;
            localSnapElapsed += Time.deltaTime;
        }
        if (!haveSnap)
        {
            Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistNullGround requested but the local player's own snapshot never arrived within the timeout — defaulting to Team.A's own offset direction.");
        }

        // When the snapshot never arrived, playerSnap is default, so its Team is the enum's
        // default value; the offset follows from that, e.g. rally X 10 gives X 7 if that default
        // is Team.A.
        var offsetDirection = playerSnap.Team == Team.A ? -3 : 3;
        var targetCell = new Cell(OnlineRallyCell.X + offsetDirection, OnlineRallyCell.Y);
        simulationRunner.SubmitCommand(
            new MoveCommand(simulationRunner.LocalEntityId, targetCell));
        // Fixed 14s real-time wait for the move to finish; nothing here confirms arrival, so a
        // longer path can still be walking when the cast is submitted.
        yield return new WaitForSecondsRealtime(14f);

        cameraRig.ResetToDefault();
        cameraRig.ApplyZoom(-1000f);
        var os = new OwnNullGroundContext();
        // owner is set here but not in the offline runs, so the online flags can check whose
        // entity spawned.
        os.owner = this;
        simulationRunner.EventsDrained += os.TrackOwnSpawn;
        // The handler is attached 2s before the cast, so any event drained in that gap also
        // reaches os.
        yield return new WaitForSecondsRealtime(2f);

        Debug.Log($"VisualSmokeController: this client's own Arcanist (Team {playerSnap.Team}) casts 'nullGround' at {targetCell} for the online Null Ground capture shots.");
        simulationRunner.SubmitCommand(new CastSkillAtCellCommand(
            simulationRunner.LocalEntityId, "nullGround", targetCell));

        float spawnWaitElapsed = 0f;
        // sawOwnSpawn, not spawnedThisAttempt, is the flag here, so a remote player's spawn in the
        // same match doesn't end the wait early.
        while (!os.sawOwnSpawn && spawnWaitElapsed < 8f)
        {
            yield return null;
            // Unscaled time keeps the 8s cap on wall-clock time whatever the timeScale is.
            spawnWaitElapsed += Time.unscaledDeltaTime;
        }
        if (!os.sawOwnSpawn)
        {
            Debug.LogWarning("VisualSmokeController: this client's own nullGround never spawned within the timeout — capturing whatever is on screen anyway.");
        }

        // Extra 6s after the spawn (or its timeout) before the screenshot, so the effect is well
        // underway in the shot.
        yield return new WaitForSecondsRealtime(6f);

        LogRemoteRigDirections("arcanist_online_nullground");
        // CaptureScreenshot writes at the end of the frame, not right away; the 1.5s wait below
        // leaves time before the panels come back.
        ScreenCapture.CaptureScreenshot(Path.Combine(
            outputDirectory, "arcanist_online_nullground.png"));

        // Detached only after the capture, so events keep flowing into os through the 6s linger.
        simulationRunner.EventsDrained -= os.TrackOwnSpawn;

        // ~1.5s settle before restoring the panels (smoke pattern).
        yield return new WaitForSecondsRealtime(1.5f);
        if (tuningPanel != null)
        {
            if (tuningPanel.PanelRoot != null) tuningPanel.PanelRoot.SetActive(true);
            if (tuningPanel.gridOverlay != null) tuningPanel.gridOverlay.SetActive(true);
        }
        if (prepPanel != null && prepPanel.PanelRoot != null) prepPanel.PanelRoot.SetActive(true);
    }

    /// <summary>
    /// "-visualSmokeArcanistNullGroundReverseOffline" — cycles the class panel to
    /// Arcanist, frames the camera on the player's own cell and casts Null Ground
    /// there, waits for its spawn, switches the player to Warlock via
    /// SetClassCommand, casts Mudsnare 6 cells further along Y, waits for that
    /// spawn, then captures
    /// smoke_arcanist_nullground_reverse_00_mudsnare_over_nullground.png.
    /// The camera moves BEFORE the casts, as in
    /// <see cref="CaptureArcanistNullGroundOfflineCoverage"/>. Needs no enemy.
    /// </summary>
    public IEnumerator CaptureArcanistNullGroundReverseOfflineCoverage(string outputDirectory)
    {
        if (prepPanel == null)
        {
            Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistNullGroundReverseOffline requested but prepPanel wasn't wired — skipping.");
            yield break;
        }

        // Hide the tuning panel before any cycling so it can't steal a click
        // mid-sequence (shared pattern across this file).
        if (tuningPanel != null)
        {
            if (tuningPanel.PanelRoot != null) tuningPanel.PanelRoot.SetActive(false);
            if (tuningPanel.gridOverlay != null) tuningPanel.gridOverlay.SetActive(false);
        }

        const int maxCycles = 8;
        for (int i = 0; prepPanel.CurrentClassId != "Arcanist" && i < maxCycles; i++)
        {
            prepPanel.DebugCycleClass();
        }

        if (prepPanel.CurrentClassId != "Arcanist")
        {
            Debug.LogWarning($"VisualSmokeController: -visualSmokeArcanistNullGroundReverseOffline never reached Arcanist within {maxCycles} cycles (ended on {prepPanel.CurrentClassId}) — capturing whatever is on screen anyway.");
        }

        yield return new WaitForSecondsRealtime(0.3f);

        var playerEntity = simulationRunner.Sim.State.Entities.First(
            e => e.Id == World.PlayerEntityId);
        var nullGroundCell = playerEntity.CurrentCell;

        cameraRig.ResetToDefault();
        Transform focusTarget = cameraRig.target;
        var focusGameObject = new GameObject($"VisualSmoke_Focus_NullGroundReverse_{nullGroundCell.X}_{nullGroundCell.Y}");
        focusGameObject.transform.position = GridWorldMapping.CellCenterToWorld(nullGroundCell, 0f);
        cameraRig.target = focusGameObject.transform;
        cameraRig.ResetToDefault();
        // Max zoom-in, same as CaptureArcanistNullGroundOfflineCoverage.
        cameraRig.ApplyZoom(-1000f);

        // A separate observer for each cast, so the Null Ground flag can't be mistaken for the
        // Mudsnare one.
        var nullGroundObserved = new GroundSpawnFlags();
        simulationRunner.EventsDrained += nullGroundObserved.TrackNullGround;
        simulationRunner.SubmitCommand(
            new CastSkillAtCellCommand(World.PlayerEntityId, "nullGround", nullGroundCell));

        // Wait for the Ground Effect to actually spawn, up to 6s.
        float nullGroundWaitElapsed = 0f;
        while (!nullGroundObserved.nullGroundSpawned && nullGroundWaitElapsed < 6f)
        {
            yield return null;
            nullGroundWaitElapsed += Time.deltaTime;
        }
        simulationRunner.EventsDrained -= nullGroundObserved.TrackNullGround;

        if (!nullGroundObserved.nullGroundSpawned)
        {
            Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistNullGroundReverseOffline requested but Null Ground never spawned within the timeout — capturing whatever is on screen anyway.");
        }

        // Switch to Warlock for the second cast.
        simulationRunner.SubmitCommand(new SetClassCommand(World.PlayerEntityId, "Warlock"));
        yield return new WaitForSecondsRealtime(0.3f);

        // 6 cells along +Y from the Null Ground cell, e.g. (4,2) gives (4,8).
        var mudsnareCell = new Cell(nullGroundCell.X, nullGroundCell.Y + 6);
        var secondCastObserved = new GroundSpawnFlags();
        simulationRunner.EventsDrained += secondCastObserved.TrackMudsnare;
        simulationRunner.SubmitCommand(
            new CastSkillAtCellCommand(World.PlayerEntityId, "mudsnare", mudsnareCell));

        // Wait for Mudsnare's own spawn, up to 6s.
        float secondWaitElapsed = 0f;
        while (!secondCastObserved.mudsnareSpawned && secondWaitElapsed < 6f)
        {
            yield return null;
            secondWaitElapsed += Time.deltaTime;
        }
        simulationRunner.EventsDrained -= secondCastObserved.TrackMudsnare;

        if (!secondCastObserved.mudsnareSpawned)
        {
            Debug.LogWarning("VisualSmokeController: -visualSmokeArcanistNullGroundReverseOffline requested but Mudsnare never spawned within the timeout — capturing whatever is on screen anyway.");
        }

        yield return CaptureAfterSettling(Path.Combine(
            outputDirectory, "smoke_arcanist_nullground_reverse_00_mudsnare_over_nullground.png"));

        cameraRig.target = focusTarget;
        Destroy(focusGameObject);

        if (tuningPanel != null)
        {
            if (tuningPanel.PanelRoot != null) tuningPanel.PanelRoot.SetActive(true);
            if (tuningPanel.gridOverlay != null) tuningPanel.gridOverlay.SetActive(true);
        }
    }

    /// <summary>
    /// "-visualSmokeNullGroundVfx" — prepares the Arcanist capture setup, casts
    /// Null Ground two cells beside the dummy, and dumps snapshots around the
    /// cast and after the spawn (~0.1s/~0.25s/~0.5s and an idle frame at
    /// ~2.05s). Then samples the frame time for 2s, logs the mean, and writes
    /// the collected target/caster boxes.
    /// </summary>
    public IEnumerator CaptureArcanistNullGroundVfx(string outputDirectory)
    {
        var capture = new NullGroundCaptureContext();
        capture.owner = this;
        capture.outputDirectory = outputDirectory;
        capture.state = new ArcanistManaCaptureState();
        // Setup runs with 4; on failure state.Ready stays false and the scenario ends before
        // anything is subscribed.
        yield return ArcanistManaCapturePrepare("-visualSmokeNullGroundVfx", capture.state, 4);

        if (!capture.state.Ready)
        {
            yield break;
        }

        capture.playerId = World.PlayerEntityId;
        // Two cells toward -X from the dummy, e.g. dummy (7,3) gives cast cell (5,3).
        var castCell = new Cell(capture.state.DummyCell.X - 2, capture.state.DummyCell.Y);
        capture.targetBoxes = new List<KeyValuePair<string, int[]>>();
        capture.casterBoxes = new List<KeyValuePair<string, int[]>>();
        // -1 means no spawn yet; the handler sets it to the spawn time, which is the start of the
        // snapshot offsets.
        capture.spawnedAt = -1f;
        simulationRunner.EventsDrained += capture.ingest;

        float clearStart = Time.time;
        // Baseline dumps before the cast at 0.1s and 0.5s from clearStart, to compare against the
        // after-spawn frames.
        yield return capture.dumpAfter("clear-p-a", clearStart, 0.1f);
        yield return capture.dumpAfter("clear-p-b", clearStart, 0.5f);

        float castTime = Time.time;
        simulationRunner.SubmitCommand(
            new CastSkillAtCellCommand(capture.playerId, "nullGround", castCell));
        // The dump 1.2s after the cast runs alongside the spawn wait, so the spawn wait starts
        // right after the submit.
        StartCoroutine(capture.dumpAfter("cast", castTime, 1.2f));

        float spawnWaitElapsed = 0f;
        // The spawn time is set by the handler on the real spawn event, so these dumps are timed
        // from the spawn and not from the submit.
        while (capture.spawnedAt < 0f && spawnWaitElapsed < 6f)
        {
            yield return null;
            spawnWaitElapsed += Time.deltaTime;
        }

        if (capture.spawnedAt < 0f)
        {
            Debug.LogWarning("VisualSmokeController: -visualSmokeNullGroundVfx Null Ground never spawned.");
        }
        else
        {
            float spawnTime = capture.spawnedAt;
            yield return capture.dumpAfter("snap-0.1", spawnTime, 0.1f);
            yield return capture.dumpAfter("snap-0.25", spawnTime, 0.25f);
            yield return capture.dumpAfter("snap-0.5", spawnTime, 0.5f);
            yield return capture.dumpAfter("idle", spawnTime, 2.05f);

            // Main-thread frame-time sampler over 2s of unscaled time.
            float frameTimeSum = 0f;
            int frameCount = 0;
            float sampleElapsed = 0f;
            while (sampleElapsed < 2f)
            {
                yield return null;
                frameTimeSum += Time.unscaledDeltaTime;
                frameCount++;
                sampleElapsed += Time.unscaledDeltaTime;
            }
            // Max(1, …) guards against dividing by zero when no frame was counted.
            Debug.Log($"VisualSmokeController: NullGround frame time (one Null Ground) mean {1000f * frameTimeSum / Mathf.Max(1, frameCount):0.00} ms over {frameCount} frames.");
        }

        simulationRunner.EventsDrained -= capture.ingest;
        // Written even when nothing spawned, so the box file is still produced, just with whatever
        // was collected.
        ArcanistWriteBoxes(capture.outputDirectory, capture.targetBoxes, capture.casterBoxes);
        yield return new WaitForSecondsRealtime(0.5f);
        ArcanistManaCaptureFinish(capture.state);
    }
}
