/*
 * Stages a song VFX capture in the offline simulation: the player walks three cells up, then a
 * front and a side unit are placed around the cell it reached, and the song runs through a
 * timeline of commands and screenshots. Timing comes from a per-run SongVfxScope whose OnEvents
 * handler is attached to the runner's EventsDrained for the whole timeline. The routine polls the
 * scope's completedAt and erasedAt fields, which start at -1, to learn when the cast finished and
 * when Unweave erased something. Every wait is bounded, so a missing event only logs a warning and
 * the timeline goes on. The camera target is swapped for a temporary focus object and restored at
 * the end.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using System.Collections;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Song VFX demo: the player takes the mic and sings the given song with
        /// a front and a side unit placed at the song's footprint radius,
        /// captures the pulse, the loop and zoomed shots, has the front unit cast
        /// Unweave beside the player, captures the erased hole and the song's
        /// end, and writes the singer, front and side unit boxes.
        /// </summary>
        private IEnumerator CantorSongVfxRoutine(string songId, string flag, string outputDirectory)
        {
            // Without an offline simulation there are no entities to stage, so the routine logs
            // and ends before touching the camera or the event subscription.
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: " + flag + " requested but there is no offline simulation - skipping.");
                yield break;
            }
            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            EntityId playerId = World.PlayerEntityId;
            EntityId frontId = new EntityId(2);
            EntityId sideId = new EntityId(3);
            var scope = new SongVfxScope { owner = this, playerId = playerId, songId = songId, flag = flag, frontId = frontId, sideId = sideId, outputDirectory = outputDirectory };
            // The front unit sits radius cells below the anchor, and the side unit radius - 1
            // cells right and one up; with radius 4 and anchor (10,20) they land on (10,16) and
            // (13,21).
            int radius = GroundEffectFootprint.RadiusCellsFor(songId);
            var player = System.Linq.Enumerable.First(simulationRunner.Sim.State.Entities, e => e.Id.Equals(playerId));
            yield return WalkPlayerTo(new Cell(player.CurrentCell.X, player.CurrentCell.Y + 3), flag);
            // Read again after the walk, so the anchor is wherever the player actually ended
            // rather than the requested cell.
            Cell anchor = System.Linq.Enumerable.First(simulationRunner.Sim.State.Entities, e => e.Id.Equals(playerId)).CurrentCell;
            yield return PlaceUnit(frontId, new Cell(anchor.X, anchor.Y - radius));
            yield return PlaceUnit(sideId, new Cell(anchor.X + radius - 1, anchor.Y + 1));

            // The previous camera target is kept so it can be put back once the captures are done.
            Transform priorFocus = cameraRig.target;
            var centerFocus = new GameObject("VisualSmoke_Focus_" + songId + "Vfx");
            centerFocus.transform.position = GridWorldMapping.CellCenterToWorld(
                new Cell(anchor.X + 1, anchor.Y), 0f);
            cameraRig.target = centerFocus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            scope.completedAt = -1f;
            scope.erasedAt = -1f;
            // Subscribed before any command is sent so the cast events are not missed, and removed
            // again before the box files are written.
            simulationRunner.EventsDrained += scope.OnEvents;
            scope.singerBoxes = new List<KeyValuePair<string, int[]>>();
            scope.frontBoxes = new List<KeyValuePair<string, int[]>>();
            scope.sideBoxes = new List<KeyValuePair<string, int[]>>();
            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(playerId, "mic"));
            yield return new WaitForSecondsRealtime(1f);
            yield return scope.CaptureShot("clear-p", Time.time, 0.3f);

            ICommand singCommand = scope.CastSong();
            if (singCommand != null)
            {
                simulationRunner.SubmitCommand(singCommand);
            }
            float waited = 0f;
            // Bounded wait on scaled frame time; if completedAt is still negative after 8 s, the
            // warning below fires and the shots use whatever completedAt holds.
            while (scope.completedAt < 0f && waited < 8f)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            if (scope.completedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: " + flag + " the " + songId + " cast never completed.");
            }
            float castAt = scope.completedAt;
            yield return scope.CaptureShot("pulse-0.45", castAt, 0.45f);
            yield return scope.CaptureShot("loop", castAt, 3f);
            yield return CantorZoomShots(outputDirectory, "loop");

            simulationRunner.TryGetEntitySnapshot(playerId, out EntitySnapshot playerNow);
            // Unweave targets the cell two to the right of the player's current position, read
            // again because the player may have moved since the anchor was taken.
            Cell unweaveCell = new Cell(playerNow.CurrentCell.X + 2, playerNow.CurrentCell.Y);
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(frontId, "unweave", unweaveCell));
            waited = 0f;
            // Up to 10 s for the scope to record an erase; the hole shot is taken only when
            // erasedAt was set.
            while (scope.erasedAt < 0f && waited < 10f)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            if (scope.erasedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: " + flag + " the Unweave never erased anything.");
            }
            else
            {
                yield return scope.CaptureShot("hole", scope.erasedAt, 0.8f);
            }

            // CastSong is called a second time and its command submitted to end the song; the loop
            // then waits up to 5 s for IsPerforming to turn false before the end shot.
            ICommand stopCommand = scope.CastSong();
            if (stopCommand != null)
            {
                simulationRunner.SubmitCommand(stopCommand);
            }
            waited = 0f;
            while (scope.IsPerforming() && waited < 5f)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            yield return scope.CaptureShot("end-0.3", Time.time, 0.3f);

            simulationRunner.EventsDrained -= scope.OnEvents;
            // Singer boxes go through WriteUnitBoxes, while the front and side lists go through
            // CantorWriteBoxFile, one file each.
            WriteUnitBoxes(outputDirectory, scope.singerBoxes, "unit-bbox.json");
            CantorWriteBoxFile(outputDirectory, "unit-bbox-front.json", scope.frontBoxes);
            CantorWriteBoxFile(outputDirectory, "unit-bbox-side.json", scope.sideBoxes);
            yield return new WaitForSecondsRealtime(0.5f);
            cameraRig.target = priorFocus;
            Destroy(centerFocus);
        }
    }
}
