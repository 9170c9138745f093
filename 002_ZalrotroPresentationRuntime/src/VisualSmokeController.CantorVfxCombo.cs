/*
 * Stages one of four Cantor effect combinations, chosen by --combo, in the offline simulation and
 * records it as screenshots plus unit box files. The player walks three cells up, and the measured
 * unit and its helpers are placed relative to the cell it reached. A CantorVfxComboScope carries
 * the run's state: its OnCantorVfxComboEvents handler is attached to EventsDrained during the
 * timeline, and its completedAt, spawnedAt and statusAt maps are looked up by key to date the
 * captures. Each combination runs its casts in sequence, then captures frames at fixed ages
 * measured from the time looked up for its final effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Cantor VFX combination demo (--combo=a|b|c|d, default a): stages the
        /// game's own Cantor VFX for the chosen combination, captures frames at
        /// fixed ages of the effect and writes the world-unit boxes of the
        /// measured unit (unit-bbox.json) and of the caster (unit-bbox-caster.json).
        /// </summary>
        private IEnumerator CaptureCantorVfxCombo(string outputDirectory)
        {
            // A missing --combo falls back to "a"; any value other than a to d is rejected below
            // with a warning.
            string combo = GetArgValue("--combo") ?? "a";
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeCantorVfxCombo requested but there is no offline simulation - skipping.");
                yield break;
            }
            if (combo != "a" && combo != "b" && combo != "c" && combo != "d")
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeCantorVfxCombo unknown --combo={combo}.");
                yield break;
            }

            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            EntityId playerId = World.PlayerEntityId;
            EntityId casterId = new EntityId(2);
            EntityId allyId = new EntityId(3);
            EntityId enemyId = new EntityId(4);
            // In combination d the ally is the measured unit and stands on the cast cell; in the
            // other combinations the caster is measured.
            EntityId measuredId = combo == "d" ? allyId : casterId;
            var scope = new CantorVfxComboScope { owner = this, playerId = playerId, measuredId = measuredId, combo = combo, outputDirectory = outputDirectory };
            var player = System.Linq.Enumerable.First(simulationRunner.Sim.State.Entities, e => e.Id.Equals(playerId));
            yield return WalkPlayerTo(new Cell(player.CurrentCell.X, player.CurrentCell.Y + 3), "-visualSmokeCantorVfxCombo");
            Cell anchor = System.Linq.Enumerable.First(simulationRunner.Sim.State.Entities, e => e.Id.Equals(playerId)).CurrentCell;
            // With anchor (10,20), the cast cell is (12,20) and the ally cell is (22,26); for a
            // and c the enemy goes two cells above the ally, at (22,28).
            Cell castCell = new Cell(anchor.X + 2, anchor.Y);
            Cell allyCell = new Cell(anchor.X + 12, anchor.Y + 6);
            yield return PlaceUnit(measuredId, castCell);
            switch (combo)
            {
                case "a":
                case "c":
                    yield return PlaceUnit(allyId, allyCell);
                    yield return PlaceUnit(enemyId, new Cell(allyCell.X, allyCell.Y + 2));
                    break;
                case "b":
                    yield return PlaceUnit(allyId, allyCell);
                    break;
                case "d":
                    // Combination d puts the caster two cells left and two up from the anchor,
                    // because the measured ally already holds the cast cell.
                    yield return PlaceUnit(casterId, new Cell(anchor.X - 2, anchor.Y + 2));
                    break;
            }

            // Camera: focus beside the walked-to spot; the prior target is
            // restored at the end.
            Transform priorFocus = cameraRig.target;
            var centerFocus = new GameObject("VisualSmoke_Focus_CantorCombo" + combo);
            centerFocus.transform.position = GridWorldMapping.CellCenterToWorld(
                new Cell(anchor.X + 1, anchor.Y), 0f);
            cameraRig.target = centerFocus.transform;
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.6f);

            // Fresh maps are created for this run before the handler is attached, so they exist
            // before the first drained batch reaches it.
            scope.completedAt = new Dictionary<string, float>();
            scope.spawnedAt = new Dictionary<string, float>();
            scope.statusAt = new Dictionary<string, float>();
            simulationRunner.EventsDrained += scope.OnCantorVfxComboEvents;

            scope.measuredBoxes = new List<KeyValuePair<string, int[]>>();
            scope.casterBoxes = new List<KeyValuePair<string, int[]>>();
            // A baseline frame is taken before any cast, with the current time as its reference.
            yield return scope.CaptureCantorVfxComboShot("clear-p", Time.time, 0.3f);

            // In a and b the quick casts come from the caster with a latch after each one except
            // the last; in c and d the casts are ground casts and songs.
            switch (combo)
            {
                case "a":
                    yield return scope.CantorVfxComboQuick("sanctifiedShield", casterId);
                    yield return scope.CantorVfxComboLatch("sanctifiedShield");
                    yield return scope.CantorVfxComboQuick("divineHaste", casterId);
                    yield return scope.CantorVfxComboLatch("divineHaste");
                    yield return scope.CantorVfxComboQuick("halo", casterId);
                    foreach (float age in new[] { 0.3f, 0.6f, 1.2f, 3.0f })
                    {
                        // Age labels use "0.0#" with the invariant culture, so 0.3 gives
                        // combo-a-0.3 and 3.0 gives combo-a-3.0, while 0.45 in case c gives
                        // combo-c-0.45.
                        yield return scope.CaptureCantorVfxComboShot("combo-a-" + age.ToString("0.0#", CultureInfo.InvariantCulture),
                            MarkedTimeOrNow(scope.completedAt, "halo"), age);
                    }
                    break;
                case "b":
                    yield return scope.CantorVfxComboQuick("doublePenance", casterId);
                    yield return scope.CantorVfxComboLatch("doublePenance");
                    yield return scope.CantorVfxComboQuick("weightOfSin", casterId);
                    foreach (float age in new[] { 0.3f, 0.6f, 3.0f })
                    {
                        yield return scope.CaptureCantorVfxComboShot("combo-b-" + age.ToString("0.0#", CultureInfo.InvariantCulture),
                            MarkedTimeOrNow(scope.completedAt, "weightOfSin"), age);
                    }
                    break;
                case "c":
                    // Here the ground casts come from the player: barrier on the cast cell and
                    // windwall two cells to its left, followed by the canticle song.
                    yield return scope.CantorVfxComboGround(playerId, "barrier", castCell);
                    yield return scope.CantorVfxComboLatch("barrier");
                    yield return scope.CantorVfxComboGround(playerId, "windwall", new Cell(castCell.X - 2, castCell.Y));
                    yield return scope.CantorVfxComboLatch("windwall");
                    yield return scope.CantorVfxComboSong("canticle");
                    foreach (float age in new[] { 0.45f, 1.5f, 3.0f })
                    {
                        yield return scope.CaptureCantorVfxComboShot("combo-c-" + age.ToString("0.0#", CultureInfo.InvariantCulture),
                            MarkedTimeOrNow(scope.completedAt, "canticle"), age);
                    }
                    break;
                case "d":
                    // Mud snare is cast by the caster onto the cast cell where the measured ally
                    // stands; the 4.5 s wait comes before the clear-mud frame.
                    yield return scope.CantorVfxComboGround(casterId, "mudsnare", castCell);
                    yield return new WaitForSecondsRealtime(4.5f);
                    yield return scope.CaptureCantorVfxComboShot("clear-mud", Time.time, 0.1f);
                    // Any requiemLinger entry is dropped before the requiem starts, so the 8 s
                    // wait on that key and the age reference both come from this run.
                    scope.statusAt.Remove("requiemLinger");
                    yield return scope.CantorVfxComboSong("requiem");
                    yield return scope.WaitForCompletion(scope.statusAt, "requiemLinger", 8f);
                    foreach (float age in new[] { 0.1f, 0.5f, 2.5f })
                    {
                        yield return scope.CaptureCantorVfxComboShot("combo-d-" + age.ToString("0.0#", CultureInfo.InvariantCulture),
                            MarkedTimeOrNow(scope.statusAt, "requiemLinger"), age);
                    }
                    break;
            }

            // The handler is detached, then the measured and caster lists are written to their two
            // files, and the camera target is restored after a short pause.
            simulationRunner.EventsDrained -= scope.OnCantorVfxComboEvents;
            CantorWriteBoxFile(outputDirectory, "unit-bbox.json", scope.measuredBoxes);
            CantorWriteBoxFile(outputDirectory, "unit-bbox-caster.json", scope.casterBoxes);
            yield return new WaitForSecondsRealtime(0.5f);
            cameraRig.target = priorFocus;
            Destroy(centerFocus);
        }
    }
}
