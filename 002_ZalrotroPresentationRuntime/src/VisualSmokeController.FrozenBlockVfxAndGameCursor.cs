/*
 * Stages three test-only scenes on the visual smoke controller and captures them: unit screen
 * boxes around a frozen dummy, each cursor shape the game can show, and an ice field cast across
 * the arena edge. Each coroutine first checks its preconditions and yields break with a warning if
 * they fail. It then moves the camera, arms skills or places markers, waits on real time so the
 * frame settles, and hands the capture to a helper state object or to CaptureAfterSettling. Shared
 * controls such as the camera target, EventsDrained handlers, the cursor overlay and the capture
 * covers are saved or attached before use and restored or detached on the normal exit path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        // -------- -visualSmokeFrozenBlockVfx TEST ONLY --------
        // Puts the caster west of a still dummy, frames the pair, and records
        // the player's and the dummy's screen boxes through each variant
        // (player, dummy, both) into unit-bbox.json and unit-bbox-dummy.json.
        private IEnumerator CaptureFrozenBlockVfx(string outputDirectory)
        {
            // The variant argument is applied before the arena check, so it runs even when the
            // capture is then skipped.
            ApplyFrozenBlockVariantArg();
            // Nothing has been subscribed or moved yet, so breaking out here leaves the scene
            // exactly as it was.
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning(
                    "VisualSmokeController: -visualSmokeFrozenBlockVfx requested but the arena has no dummySpawnCells - skipping.");
                yield break;
            }
            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }
            EntityId playerId = World.PlayerEntityId;
            EntityId dummyId = default;
            Cell dummyCell = default;
            Transform dummyTransform = null;
            // The callback writes into these locals through the closure, so dummyId, dummyCell and
            // dummyTransform hold real values only once this nested coroutine has finished.
            yield return PlaceCasterWestOfDummy("-visualSmokeFrozenBlockVfx", 3, (id, cell, transform) =>
            {
                dummyId = id;
                dummyCell = cell;
                dummyTransform = transform;
            });

            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject("VisualSmoke_Focus_FrozenBlockVfx");
            // The camera focus sits two cells west of the dummy on the same row, at height 0. For
            // a dummy at (20, 10) the focus is cell (18, 10), which lies between the caster and
            // the dummy.
            focus.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(dummyCell.X - 2, dummyCell.Y), 0f);
            // The old target is saved first so it can be put back once the three variants have
            // been captured.
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            // Real-time wait, so the camera settles even if the game time scale is changed.
            yield return new WaitForSecondsRealtime(0.8f);

            var playerBoxes = new List<KeyValuePair<string, int[]>>();
            var dummyBoxes = new List<KeyValuePair<string, int[]>>();
            float frozenAt = -1f;
            float endedAt = -1f;
            // The two box lists are shared by reference, so the state fills the same lists that
            // are written out at the end. The float seeds are copied by value into the state's
            // fields.
            var state = new FrozenBlockSmokeState { controller = this, outputDirectory = outputDirectory, playerId = playerId, playerBoxes = playerBoxes, dummyBoxes = dummyBoxes, frozenAt = frozenAt, endedAt = endedAt };
            state.SetDummy(dummyId, dummyCell, dummyTransform);
            // The handler must be attached before any freeze runs, or the freeze events for the
            // first variant would not reach the state.
            simulationRunner.EventsDrained += state.OnFreezeEvents;
            // A baseline capture is taken before any freeze, with the timestamp and 0.1 passed to
            // CaptureAt.
            yield return state.CaptureAt("clear-p", Time.time, 0.1f);
            // The two flags choose who is frozen: the player alone, then the dummy alone, then
            // both. The runs are yielded in sequence, so they never overlap.
            yield return state.RunFreeze("player", true, false);
            yield return state.RunFreeze("dummy", false, true);
            yield return state.RunFreeze("two", true, true);
            // The handler is detached only after the last run. The files below are written from
            // the fully filled lists.
            simulationRunner.EventsDrained -= state.OnFreezeEvents;
            WriteBoxes(Path.Combine(outputDirectory, "unit-bbox.json"), playerBoxes);
            WriteBoxes(Path.Combine(outputDirectory, "unit-bbox-dummy.json"), dummyBoxes);
            // The previous target is restored before the focus object is destroyed, so the rig
            // never keeps a destroyed transform as its target.
            cameraRig.target = previousTarget;
            Destroy(focus);
        }

        // -------- -visualSmokeCursor TEST ONLY --------
        // Hides the capture covers and draws the cursor overlay the way it
        // looks in real play. Visits every cursor context, takes a shot per
        // state, then puts the hardware cursor and the covers back.
        private System.Collections.IEnumerator CaptureGameCursor(string outputDirectory)
        {
            // The cursor and hover controllers are looked up on the same GameObject as the click
            // controller. If there is no click controller, both stay null and the guard below
            // exits.
            ClickInputController click = UnityEngine.Object.FindFirstObjectByType<ClickInputController>();
            GameCursorController cursor = click != null ? click.GetComponent<GameCursorController>() : null;
            UnitHoverController hover = click != null ? click.GetComponent<UnitHoverController>() : null;
            // The guard runs before the covers are hidden or the cursor is changed, so an early
            // exit has nothing to restore.
            if (simulationRunner == null || cursor == null || hover == null || skillInput == null)
            {
                Debug.LogWarning(
                    "VisualSmokeController: -visualSmokeCursor needs the click/cursor/hover controllers.");
                yield break;
            }
            // The covers hide everything except this frame's own cursor
            // overlay; parking them for the run is the whole point.
            var state = new CursorSmokeState { click = click, controller = this, cursor = cursor, hover = hover, outputDirectory = outputDirectory };
            HideCaptureCovers();
            cameraRig.ResetToDefault();
            // Going by the comments further down, -1000 drives the rig to the zoomed-out end and
            // +1000 to the zoomed-in end.
            cameraRig.ApplyZoom(-1000f);
            yield return new WaitForSecondsRealtime(1f);

            cursor.DrawOverlay = true;
            // The hardware cursor's visibility is saved and then hidden, so only the drawn overlay
            // shows in the shots. It is put back at the end.
            bool previousVisible = Cursor.visible;
            Cursor.visible = false;
            // Local player centre, shifted off the unit.
            EntityId playerId = simulationRunner.LocalEntityId;
            // The bool result is not checked, and playerSnapshot is used as returned.
            simulationRunner.TryGetEntitySnapshot(playerId, out EntitySnapshot playerSnapshot);
            // Shifts the probe 2.5 world units back along both x and z from the player's foot, so
            // the cursor rests on bare ground beside the unit.
            Vector2 playerPoint = state.ToScreen(
                click.FootWorld(playerSnapshot) + new Vector3(-2.5f, 0f, -2.5f));
            // The first blocked cell that lands well inside the screen, if any.
            Vector2? wallPoint = null;
            // Takes the first blocked cell, in BlockedCells order, whose screen point lies more
            // than 200 px inside every edge. On 1920x1080 that means x between 200 and 1720 and y
            // between 200 and 880.
            foreach (Cell blocked in simulationRunner.Arena.BlockedCells)
            {
                Vector3 world = GridWorldMapping.CellCenterToWorld(blocked, 0f);
                Vector2 screen = state.ToScreen(world);
                if (screen.x > 200f && screen.x < Screen.width - 200f
                    && screen.y > 200f && screen.y < Screen.height - 200f)
                {
                    wallPoint = screen;
                    break;
                }
            }
            Debug.Log("VisualSmokeController: -visualSmokeCursor wall point "
                + (wallPoint.HasValue ? wallPoint.Value.ToString() : "none"));

            // 1) plain ground: the white arrow next to the player
            yield return state.ProbeCursor(
                "1_arrow_on_ground", playerPoint, CursorKind.Arrow);
            // 2) enemy hover: the sword
            yield return state.ProbeCursor(
                "2_sword_on_enemy",
                state.ToScreen(click.FootWorld(EnemySnapshot(5))), CursorKind.Sword);
            // 3) wall under the cursor: blocked - only where a wall is on screen
            if (wallPoint.HasValue)
            {
                yield return state.ProbeCursor(
                    "3_blocked_on_wall", wallPoint.Value, CursorKind.Blocked);
            }
            // 4) ally under an armed allied skill: the valid reticle
            skillInput.PressSkill("cover");
            yield return state.ProbeCursor(
                "4_reticle_valid_on_ally",
                state.ToScreen(click.FootWorld(EnemySnapshot(2))), CursorKind.ReticleValid);
            // 5) plain ground under the same armed skill: the dim reticle
            yield return state.ProbeCursor(
                "5_reticle_dim_on_ground", playerPoint, CursorKind.ReticleDim);
            // 6) ground point under a forced ground-armed skill: the reticle
            //    turns valid on the ground
            skillInput.ClearArmedSkill();
            // The forced ground-armed flag is set for this one probe only and reset at once, so
            // later probes see normal arming.
            cursor.ForceGroundArmed = true;
            yield return state.ProbeCursor(
                "6_reticle_ground_skill", playerPoint, CursorKind.ReticleValid);
            cursor.ForceGroundArmed = false;
            // 7) the aim ring with the sweep armed on an enemy
            bool sweepArmed = skillInput.PressSkill("trashTalk");
            Debug.Log($"VisualSmokeController: -visualSmokeCursor armed sweepingBlow={sweepArmed}");
            // The same aim helper is used at elevation 1 and at 1.8, with the expected kind
            // switching from valid to dim.
            yield return state.ProbeCursor("7_aim_ring_enemy", EnemyDirectAimPoint(from: 7, elevation: 1f),
                CursorKind.ReticleValid);
            // The edge variant: the aim point raised further over the unit.
            yield return state.ProbeCursor("7b_aim_ring_enemy_edge",
                EnemyDirectAimPoint(from: 7, elevation: 1.8f), CursorKind.ReticleDim);
            // 7c) the walkable on-screen point around the player that lies
            //     farthest from every unit: the ring with no target in reach.
            Vector2? noTargetPoint = null;
            float noTargetDistance = 0f;
            // Scans a 9 by 9 grid of world offsets, from -8 to 8 in steps of 2, around the
            // player's foot, which gives 81 candidates.
            for (int dx = -8; dx <= 8; dx += 2)
            {
                for (int dz = -8; dz <= 8; dz += 2)
                {
                    Vector3 candidate = click.FootWorld(playerSnapshot) + new Vector3(dx, 0f, dz);
                    if (!simulationRunner.Arena.IsWalkable(GridWorldMapping.WorldToCell(candidate)))
                    {
                        continue;
                    }
                    Vector2 candidateScreen = state.ToScreen(candidate);
                    // Candidates closer than 150 px to any screen edge are dropped.
                    if (candidateScreen.x < 150f || candidateScreen.x > Screen.width - 150f
                        || candidateScreen.y < 150f || candidateScreen.y > Screen.height - 150f)
                    {
                        continue;
                    }
                    float nearest = float.MaxValue;
                    // Distance is measured in the XZ plane to the feet of entity ids 1 through 8,
                    // skipping ids that have no snapshot. If no snapshot is found at all, nearest
                    // stays float.MaxValue.
                    for (int id = 1; id <= 8; id++)
                    {
                        if (simulationRunner.TryGetEntitySnapshot(new EntityId(id), out EntitySnapshot unit))
                        {
                            Vector3 unitFoot = click.FootWorld(unit);
                            nearest = Mathf.Min(nearest,
                                new Vector2(unitFoot.x - candidate.x, unitFoot.z - candidate.z).magnitude);
                        }
                    }
                    // Starting from 0 with a strict greater-than, the point with the largest
                    // nearest-unit distance wins, and on a tie the earliest one scanned is kept. A
                    // candidate sitting on a unit's foot is never chosen.
                    if (nearest > noTargetDistance)
                    {
                        noTargetDistance = nearest;
                        noTargetPoint = candidateScreen;
                    }
                }
            }
            Debug.Log(string.Format(
                "VisualSmokeController: -visualSmokeCursor no-target point {0} nearest unit {1:F1} Cells",
                noTargetPoint.HasValue ? noTargetPoint.Value.ToString() : "none", noTargetDistance));
            if (noTargetPoint.HasValue)
            {
                yield return state.ProbeCursor("7c_aim_ring_no_target_too_far",
                    noTargetPoint.Value, CursorKind.ReticleDim);
            }
            // 8) the same ring at the zoomed-IN endpoint (it must stay readable there)
            cameraRig.ApplyZoom(1000f);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return state.ProbeCursor("8_aim_ring_enemy_zoomed_in",
                EnemyDirectAimPoint(from: 7, elevation: 1f), CursorKind.ReticleValid);
            cameraRig.ApplyZoom(-1000f);
            yield return new WaitForSecondsRealtime(0.5f);
            // The sweep is disarmed before cover is pressed, and cover is cleared after its probe.
            skillInput.ClearArmedSkill();
            // 9) ally under the armed cover skill
            skillInput.PressSkill("cover");
            yield return state.ProbeCursor("9_aim_ring_ally",
                EnemyDirectAimPoint(from: 2, elevation: 1f), CursorKind.ReticleValid);
            skillInput.ClearArmedSkill();
            // 10) the walk marker over a free cell near the screen middle:
            //     the placement takes the non-blocked cell in that box that
            //     lies farthest from every unit and the column above its
            //     head, with a long marker lifetime.
            if (click.clickMarker != null)
            {
                // A 30 second lifetime keeps the marker alive through the shot. Step 13 later
                // shortens it to make it disappear.
                click.clickMarker.lifetimeSeconds = 30f;
                var occupied = new List<Vector2>();
                for (int id = 1; id <= 8; id++)
                {
                    if (simulationRunner.TryGetEntitySnapshot(new EntityId(id), out EntitySnapshot snap))
                    {
                        Vector2 foot = state.ToScreen(click.FootWorld(snap));
                        for (int step = 0; step < 4; step++)
                        {
                            // Each unit adds four screen points: the foot and three more stepping
                            // 55 px up, scaled by Screen.height / 1080. At 1080 px that is 0, 55,
                            // 110 and 165 px. At 2160 px it is 0, 110, 220 and 330 px, roughly
                            // tracing the unit's column.
                            occupied.Add(foot + Vector2.up * 55f * step * Screen.height / 1080f);
                        }
                    }
                }
                // If no cell lands inside the screen box below, the marker falls back to the
                // player's foot position.
                Vector3 best = click.FootWorld(playerSnapshot);
                float bestClearance = float.MaxValue;
                Cell centreCell = GridWorldMapping.WorldToCell(best);
                // Scans the 13 by 13 cells centred on the player's cell and skips blocked ones.
                for (int dx = -6; dx <= 6; dx++)
                {
                    for (int dz = -6; dz <= 6; dz++)
                    {
                        Cell candidateCell = new Cell(centreCell.X + dx, centreCell.Y + dz);
                        if (simulationRunner.Arena.IsBlocked(candidateCell))
                        {
                            continue;
                        }
                        Vector3 candidate = GridWorldMapping.CellCenterToWorld(candidateCell, 0f);
                        Vector2 candidateScreen = state.ToScreen(candidate);
                        // Only cells whose screen point falls inside the box at 36 to 46 percent
                        // of the width and 54 to 60 percent of the height are considered.
                        if (candidateScreen.y >= Screen.height * 0.54f
                            && candidateScreen.y <= Screen.height * 0.60f
                            && candidateScreen.x >= Screen.width * 0.36f
                            && candidateScreen.x <= Screen.width * 0.46f)
                        {
                            float nearest = float.MaxValue;
                            foreach (Vector2 head in occupied)
                            {
                                nearest = Mathf.Min(nearest, Vector2.Distance(head, candidateScreen));
                            }
                            // Clearance is the negated nearest distance, so keeping the smallest
                            // clearance picks the cell farthest from every unit column. Because
                            // bestClearance starts at float.MaxValue, the first cell inside the
                            // box is always taken.
                            float clearance = -nearest;
                            if (clearance < bestClearance)
                            {
                                bestClearance = clearance;
                                best = candidate;
                            }
                        }
                    }
                }
                Debug.Log($"VisualSmokeController: -visualSmokeCursor walk marker cell {GridWorldMapping.WorldToCell(best)} at screen {state.ToScreen(best)} (bestPx {bestClearance}, {Screen.width}x{Screen.height}).");
                SpriteRenderer clickVisualMarker = click.clickMarker.ShowAtCell(GridWorldMapping.WorldToCell(best));
                // Waits one frame so the marker's renderer has been drawn before its visibility
                // and position are logged.
                yield return null;
                Debug.Log(
                    $"VisualSmokeController: -visualSmokeCursor marker renderer={clickVisualMarker != null} pos={(clickVisualMarker != null ? clickVisualMarker.transform.position.ToString() : "-")} visible={(clickVisualMarker != null && clickVisualMarker.isVisible)} color={(clickVisualMarker != null ? clickVisualMarker.color.ToString() : "-")} floorY={best.y} screen={(clickVisualMarker != null ? state.ToScreen(clickVisualMarker.transform.position).ToString() : "-")}");
                yield return state.ProbeCursor(
                    "10_walk_marker_on_cell", state.ToScreen(best), CursorKind.Arrow);
            }
            // 11/12) the crowd shots for the enemy and the ally skill, at the
            //        zoomed-out end and at the default zoom.
            float[] crowdZooms = { -1000f, 0f };
            for (int i = 0; i < crowdZooms.Length; i++)
            {
                float crowdZoom = crowdZooms[i];
                // A negative entry applies that zoom. The 0 entry resets the rig to its default
                // instead of calling ApplyZoom.
                if (crowdZoom < 0f)
                {
                    cameraRig.ApplyZoom(crowdZoom);
                }
                else
                {
                    cameraRig.ResetToDefault();
                }
                yield return new WaitForSecondsRealtime(0.5f);
                // In each zoom pass the sweep is armed for the enemy shot and cleared, then cover
                // is armed for the ally shot and cleared, so exactly one skill is armed per probe.
                skillInput.PressSkill("trashTalk");
                yield return state.ProbeCursor(
                    crowdZoom < 0f ? "11_crowd_enemy_max_zoom_out" : "11b_crowd_enemy_default_zoom",
                    EnemyDirectAimPoint(from: 7, elevation: 0.5f),
                    CursorKind.ReticleValid);
                skillInput.ClearArmedSkill();
                skillInput.PressSkill("cover");
                yield return state.ProbeCursor(
                    crowdZoom < 0f ? "12_crowd_ally_max_zoom_out" : "12b_crowd_ally_default_zoom",
                    EnemyDirectAimPoint(from: 8, elevation: 0.5f),
                    CursorKind.ReticleValid);
                skillInput.ClearArmedSkill();
            }
            // Resets the camera to its default and waits, so the hover candidates below are
            // projected with the default framing.
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.5f);

            // 13) the cell-under-cursor hover tint on a walkable cell near the
            //     screen middle that lies farthest from every unit.
            Vector3? hoverCandidate = null;
            var hoverUnits = new List<Vector2>();
            // Collects the screen feet of entity ids 1 through 8 that have a snapshot.
            for (int id = 1; id <= 8; id++)
            {
                if (simulationRunner.TryGetEntitySnapshot(new EntityId(id), out EntitySnapshot snap))
                {
                    hoverUnits.Add(state.ToScreen(click.FootWorld(snap)));
                }
            }
            Cell playerCell = GridWorldMapping.WorldToCell(click.FootWorld(playerSnapshot));
            float hoverClearance = 0f;
            // Scans the 15 by 15 walkable cells around the player's cell. The screen box here
            // starts at 37.5 percent of the width, slightly narrower than the walk-marker box.
            for (int dx = -7; dx <= 7; dx++)
            {
                for (int dz = -7; dz <= 7; dz++)
                {
                    Cell candidateCell = new Cell(playerCell.X + dx, playerCell.Y + dz);
                    if (!simulationRunner.Arena.IsWalkable(candidateCell))
                    {
                        continue;
                    }
                    Vector3 candidate = GridWorldMapping.CellCenterToWorld(candidateCell, 0f);
                    Vector2 candidateScreen = state.ToScreen(candidate);
                    if (candidateScreen.x < Screen.width * 0.375f || candidateScreen.x > Screen.width * 0.46f
                        || candidateScreen.y < Screen.height * 0.54f || candidateScreen.y > Screen.height * 0.6f)
                    {
                        continue;
                    }
                    float nearest = float.MaxValue;
                    foreach (Vector2 unitPoint in hoverUnits)
                    {
                        // Distance is taken to a point 60 px above each foot, scaled by
                        // Screen.height / 1080, so the tint cell keeps clear of the unit bodies
                        // and not just their feet.
                        nearest = Mathf.Min(nearest, Vector2.Distance(
                            unitPoint + Vector2.up * 60f * Screen.height / 1080f, candidateScreen));
                    }
                    // Starting from 0 with a strict greater-than, the farthest cell wins, and
                    // hoverCandidate stays null if no cell passes the filters.
                    if (nearest > hoverClearance)
                    {
                        hoverClearance = nearest;
                        hoverCandidate = candidate;
                    }
                }
            }
            if (click.clickMarker != null)
            {
                // The very short lifetime, followed by a 0.3 second wait, lets the step-10 walk
                // marker vanish before the hover shots.
                click.clickMarker.lifetimeSeconds = 0.01f;
                yield return new WaitForSecondsRealtime(0.3f);
            }
            Debug.Log("VisualSmokeController: -visualSmokeCursor hover-cell test point "
                + (hoverCandidate.HasValue ? state.ToScreen(hoverCandidate.Value).ToString() : "none"));
            if (hoverCandidate.HasValue)
            {
                Vector3 hoverPoint = hoverCandidate.Value;
                yield return state.ProbeCursor(
                    "13_hover_cell_light_ground", state.ToScreen(hoverPoint),
                    CursorKind.Arrow);
                // 13b) with a unit under the cursor the cell highlight must
                //      stay hidden
                yield return state.ProbeCursor(
                    "13b_hover_cell_hidden_on_unit",
                    state.ToScreen(click.FootWorld(EnemySnapshot(5))),
                    CursorKind.Sword);
                // 14) the DARK side: the ground goes dark under the cursor
                var darkGround = GroundFootprintMarker.Create(
                    "CaptureDarkGround", null,
                    new Color(0.07f, 0.07f, 0.09f, 0.92f),
                    GroundFootprintMarker.GetSharedDefaultMaterial());
                // Sorting order -50 keeps the dark quad behind sprites that use higher orders.
                darkGround.sortingOrder = -50;
                // The quad is placed on the sampled terrain height of the hover cell plus 0.005,
                // so it sits just above the ground rather than on it.
                darkGround.transform.position = new Vector3(
                    hoverPoint.x,
                    simulationRunner.SampleTerrainHeight(
                        GridWorldMapping.WorldToCell(hoverPoint)) + 0.005f,
                    hoverPoint.z);
                // Scales the quad to 60 by 60 so it covers the area around the hover cell.
                darkGround.transform.localScale = new Vector3(60f, 60f, 1f);
                yield return state.ProbeCursor(
                    "14_hover_cell_dark_ground", state.ToScreen(hoverPoint),
                    CursorKind.Arrow);
                // 15) walk marker on the hover cell over the dark ground
                if (click.clickMarker != null)
                {
                    // The marker is reshown on the hover cell with a 30 second lifetime, and the
                    // probe sits 2 world units along x from that cell.
                    click.clickMarker.lifetimeSeconds = 30f;
                    click.clickMarker.ShowAtCell(
                        GridWorldMapping.WorldToCell(hoverPoint));
                }
                yield return state.ProbeCursor(
                    "15_walk_marker_dark_ground",
                    state.ToScreen(hoverPoint + new Vector3(2f, 0f, 0f)),
                    CursorKind.Arrow);
                // 16) the armed sweep's ring centred on the hover cell over
                //     the dark ground
                skillInput.PressSkill("trashTalk");
                yield return state.ProbeCursor(
                    "16_aim_ring_dark_ground",
                    state.ToScreen(hoverPoint),
                    CursorKind.ReticleDim);
                skillInput.ClearArmedSkill();
                // The dark ground is created only inside this branch, so it is destroyed here too.
                Destroy(darkGround.gameObject);
            }
            // Both override fields are cleared and the hardware cursor visibility is restored
            // before the covers come back.
            cursor.DrawOverlay = false;
            cursor.CursorOverride = null;
            hover.CursorOverride = null;
            Cursor.visible = previousVisible;
            RestoreCaptureCovers();
        }

        // -------- -visualSmokeGroundEffectStraddle TEST ONLY --------
        // Walks the player to a fixed spot, casts the ice field across the
        // arena edge and shoots it from the default yaw and a turned camera.
        private IEnumerator CaptureGroundEffectStraddle(string outputDirectory, Action<int> onCount)
        {
            Cell standCell;
            Cell castCell;
            string shotName;
            // Each supported arena has a fixed stand cell and cast cell. On WardensCross the cast
            // is three cells along X from the stand cell, and on CrownfallIsles it is four cells
            // along Y.
            switch (simulationRunner.ArenaId)
            {
                case ArenaId.WardensCross:
                    standCell = new Cell(13, 34);
                    castCell = new Cell(16, 34);
                    shotName = "smoke_wardenscross_blizzard_straddle";
                    break;
                case ArenaId.CrownfallIsles:
                    standCell = new Cell(35, 21);
                    castCell = new Cell(35, 25);
                    shotName = "ci_blizzard_straddle_rim";
                    break;
                default:
                    Debug.LogWarning(
                        "VisualSmokeController: -visualSmokeGroundEffectStraddle has no straddle spot for this arena — skipping.");
                    // Reporting zero shots lets the caller count this run even though nothing was
                    // captured.
                    onCount(0);
                    yield break;
            }
            simulationRunner.SubmitMoveTo(standCell);
            // The cast is submitted only after the player has reached the stand cell.
            yield return WaitForArrival(standCell);

            if (tuningPanel != null)
            {
                tuningPanel.SelectBlizzardTab();
            }
            GroundEffectSpawnedEvent? spawned = null;
            // Keeps the last GroundEffectSpawnedEvent in each drained batch, whichever effect
            // raised it.
            Action<IReadOnlyList<ISimEvent>> onEvents = events =>
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is GroundEffectSpawnedEvent spawnedEvent)
                    {
                        spawned = spawnedEvent;
                    }
                }
            };
            // The handler is attached before the cast is submitted, so a spawn event drained on
            // the next tick is not missed.
            simulationRunner.EventsDrained += onEvents;
            simulationRunner.SubmitCommand(
                new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", castCell));
            // Waits frame by frame for up to 10 seconds, summed from Time.deltaTime so it follows
            // game time, and stops as soon as a spawn is seen.
            for (float waited = 0f; !spawned.HasValue && waited < 10f; waited += Time.deltaTime)
            {
                yield return null;
            }
            // The handler is detached whether the effect landed or not.
            simulationRunner.EventsDrained -= onEvents;
            if (!spawned.HasValue)
            {
                Debug.LogWarning("VisualSmokeController: the straddling Blizzard never landed — capturing anyway.");
            }

            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject("VisualSmoke_straddle");
            // The focus is placed at the cast cell's centre at its sampled terrain height, so the
            // camera frames the effect on the ground.
            focus.transform.position = GridWorldMapping.CellCenterToWorld(
                castCell, simulationRunner.SampleTerrainHeight(castCell));
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();
            // Zoom 2 is applied on top of the reset default.
            cameraRig.ApplyZoom(2f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, shotName + ".png"));
            // A 360 drag turns the camera for the second shot, which is saved with the _yaw90
            // suffix.
            cameraRig.ApplyDrag(360f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, shotName + "_yaw90.png"));
            // The target is restored before the focus is destroyed. The rig is then reset, and
            // onCount reports the two shots taken.
            cameraRig.target = previousTarget;
            Destroy(focus);
            cameraRig.ResetToDefault();
            onCount(2);
        }
    }
}
