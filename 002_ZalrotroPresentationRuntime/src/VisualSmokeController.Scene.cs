using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The scene-wired references, the shared constants and the shared helpers the capture
    /// routines call.
    /// </summary>
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script. Every capture waits for its IsReady.")]
        public SimulationRunner simulationRunner;

        [Tooltip("Assigned by the editor scene-builder script. Every capture waits for its IsReady.")]
        public CameraRigController cameraRig;

        [Tooltip("Assigned by the editor scene-builder script. Gallery player only; null elsewhere.")]
        public VfxGalleryController vfxGallery;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public TuningPanelController tuningPanel;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public PrepPanelController prepPanel;

        [Tooltip("Assigned by the editor scene-builder script. The local character's rig.")]
        public WarlockCharacterRigController warlockRig;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public SkillInputController skillInput;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public GroundTargetIndicatorController groundTargetIndicator;

        [Tooltip("Assigned by the editor scene-builder script. Switched off for the whole run.")]
        public CharacterLookController characterLook;

        [Tooltip("Assigned by the editor scene-builder script. The dummy the class-frame shots can hide.")]
        public Transform classFramesHide;

        [Tooltip("Assigned by the editor scene-builder script. The player's Star Mage look.")]
        public StarMageDirectionalSpriteAnimator starMageAnimator;

        // Files CaptureHitsCoverage writes.
        private const int HitsShotCount = 34;

        // Files CaptureStatusVisualsCoverage writes.
        private const int StatusVisualsShotCount = 27;

        // Files CaptureGroundEffectsCoverage writes.
        private const int GroundEffectsShotCount = 22;

        // Named shots CaptureWaterFireVfx writes (the gif frames are extra).
        private const int WaterFireVfxShotCount = 12;

        // Size of a batch-mode shot (SaveShot renders the main camera into a texture this size).
        private const int BatchShotWidth = 1280;
        private const int BatchShotHeight = 720;

        // Height of a unit's body box, in cells.
        private const float CantorVfxBodyHeightCells = 2.3f;

        /// <summary>Rounds, then clamps into 0 through the shot width.</summary>
        private static int UnitBboxX(float x, int shotWidth) => Mathf.Clamp(Mathf.RoundToInt(x), 0, shotWidth);

        /// <summary>Flips screen y into an image row, then clamps into 0 through the shot height.</summary>
        private static int UnitBboxY(float y, int shotHeight) => Mathf.Clamp(Mathf.RoundToInt(shotHeight - y), 0, shotHeight);

        /// <summary>
        /// The text after the first "<paramref name="name"/>=" argument, or null when absent.
        /// </summary>
        internal static string GetArgValue(string name)
        {
            foreach (string a in Environment.GetCommandLineArgs())
            {
                if (a.StartsWith(name + "="))
                {
                    return a.Substring(name.Length + 1);
                }
            }

            return null;
        }

        // The prep phase (formulas.json prepPhaseSeconds, 30 s) plus a second, so a wait of this
        // long ends inside the round.
        private const float RoundStartWaitSeconds = 31f;

        private static string ArcanistComboArg() => GetArgValue("--combo");

        private static string ArcanistCaseArg() => GetArgValue("--case");

        private static IEnumerator ArcanistWaitUntil(Func<bool> condition, float timeout) => WaitUntilCondition(condition, timeout);

        /// <summary>The cell of <paramref name="cells"/> nearest their average.</summary>
        private static Cell CentralCell(IReadOnlyList<Cell> cells)
        {
            Cell average = AverageCell(cells);
            return cells.OrderBy(c => CellDistance(c, average)).First();
        }

        private IEnumerator CaptureCantorHaloOnlineCoverage(string outputDirectory) =>
            RunVisualSmokeCantorOnline("halo", "Halo", outputDirectory);

        private IEnumerator CaptureCantorBlessedArmsOnlineCoverage(string outputDirectory) =>
            RunVisualSmokeCantorOnline("blessedArms", "BlessedArms", outputDirectory);

        private IEnumerator CaptureCantorSongVfx(string outputDirectory, string flag, string songId) =>
            CantorSongVfxRoutine(songId, flag, outputDirectory);

        /// <summary>
        /// Walks a unit to <paramref name="cell"/> and waits, up to 14 s of game time, until it
        /// stands still there; a unit that can't get there is left where it stopped.
        /// </summary>
        private IEnumerator PlaceUnit(EntityId id, Cell cell)
        {
            simulationRunner.SubmitCommand(new MoveCommand(id, cell));
            for (float waited = 0f; waited < 14f; waited += Time.deltaTime)
            {
                if (simulationRunner.TryGetEntitySnapshot(id, out EntitySnapshot snapshot)
                    && !snapshot.IsMoving && snapshot.CurrentCell.Equals(cell))
                {
                    yield break;
                }

                yield return null;
            }
            Debug.LogWarning($"VisualSmokeController: unit {id.Value} didn't reach {cell.X},{cell.Y} within 14 s.");
        }

        /// <summary>
        /// The current scene at both ends of the zoom range, <paramref name="key"/>-maxzoom and
        /// <paramref name="key"/>-minzoom; the camera is back at its default afterwards.
        /// </summary>
        private IEnumerator CantorZoomShots(string outputDirectory, string key)
        {
            cameraRig.ApplyZoom(-1000f);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return CinderShot(Path.Combine(outputDirectory, key + "-maxzoom.png"));
            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(1000f);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return CinderShot(Path.Combine(outputDirectory, key + "-minzoom.png"));
            cameraRig.ResetToDefault();
            yield return new WaitForSecondsRealtime(0.3f);
        }

        /// <summary>
        /// Waits until <paramref name="read"/> stops returning NaN (the stamp of an awaited event)
        /// or the scaled-time timeout runs out; a timeout only logs.
        /// </summary>
        internal static IEnumerator WaitForStamp(Func<float> read, string what, float timeout)
        {
            for (float elapsed = 0f; float.IsNaN(read()) && elapsed < timeout; elapsed += Time.deltaTime)
            {
                yield return null;
            }
            if (float.IsNaN(read()))
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeAsceticVfx: '{what}' never happened within {timeout} s.");
            }
        }

        /// <summary>
        /// Seconds into a Petrifying of <paramref name="petrifyingSeconds"/> at which the crust
        /// shows <paramref name="fill"/> (the inverse of FossilizePhases.CrustFill).
        /// </summary>
        private static float ArcanistFossilizeSecondsForFill(float fill, float petrifyingSeconds) => fill * petrifyingSeconds;

        private IEnumerator RunBlizzardVisibilityCase(string prefix, Cell targetCell, (float Time, string Name)[] peaks, bool withBox, bool withClear, string outputDirectory, List<KeyValuePair<string, int[]>> boxes) =>
            CantorVisibilityRoutine(prefix, targetCell, peaks, withBox, boxes, outputDirectory, withClear);

        private double CurrentCellX(EntityId templar)
        {
            var track = new TemplarTrackScope { templar = templar };
            return TemplarCellX(ref track);
        }

        /// <summary>
        /// Writes the screen corners of the square patch of <paramref name="radius"/> cells around
        /// <paramref name="center"/> to mudsnare-quad{suffix}.json, as "nw"/"ne"/"se"/"sw": [x, y]
        /// image pixels; nothing is written without a main camera.
        /// </summary>
        private void WriteMudsnareQuad(string outputDirectory, Cell center, int radius, string suffix)
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }

            float half = radius + 0.5f;
            float height = simulationRunner.SampleSurfaceTop(center);
            int shotWidth = Application.isBatchMode ? BatchShotWidth : Screen.width;
            int shotHeight = Application.isBatchMode ? BatchShotHeight : Screen.height;
            var json = new StringBuilder("{");
            var corners = new (string key, float dx, float dy)[] { ("nw", -half, half), ("ne", half, half), ("se", half, -half), ("sw", -half, -half) };
            for (int i = 0; i < corners.Length; i++)
            {
                Vector3 world = GridWorldMapping.CellPositionToWorld(new Vec2(center.X + corners[i].dx, center.Y + corners[i].dy), height);
                Vector3 viewport = camera.WorldToViewportPoint(world);
                json.Append(i == 0 ? "\n" : ",\n")
                    .Append($"  \"{corners[i].key}\": [{UnitBboxX(viewport.x * shotWidth, shotWidth)}, {UnitBboxY(viewport.y * shotHeight, shotHeight)}]");
            }
            json.Append("\n}\n");
            File.WriteAllText(Path.Combine(outputDirectory, "mudsnare-quad" + suffix + ".json"), json.ToString());
        }

        /// <summary>
        /// One stage of the shielded-ally capture, taken <paramref name="at"/> seconds after
        /// <paramref name="startTime"/>: the ally's (entity 2) box and the caster's box go to
        /// their lists under <paramref name="key"/>.
        /// </summary>
        private IEnumerator CaptureShieldAllyStage(string outputDirectory, List<KeyValuePair<string, int[]>> allyBoxes, List<KeyValuePair<string, int[]>> casterBoxes, string key, float startTime, float at)
        {
            while (Time.time - startTime < at)
            {
                yield return null;
            }

            yield return new WaitForEndOfFrame();
            if (CantorTryGetScreenBox(new EntityId(2), World.PlayerEntityId, out int[] allyBox, true))
            {
                allyBoxes.Add(new KeyValuePair<string, int[]>(key, allyBox));
            }

            if (TryGetPlayerScreenBox(out int[] casterBox))
            {
                casterBoxes.Add(new KeyValuePair<string, int[]>(key, casterBox));
            }

            Debug.Log($"VisualSmokeController: -visualSmokeSanctifiedShieldVfx capture {key} at +{Time.time - startTime:0.000}s.");
            SaveShot(Path.Combine(outputDirectory, key + ".png"));
        }

        /// <summary>One stage of the shield gallery capture, taken <paramref name="at"/> seconds after <paramref name="startTime"/>.</summary>
        private IEnumerator CaptureShieldGalleryStage(string outputDirectory, string key, float startTime, float at)
        {
            while (Time.time - startTime < at)
            {
                yield return null;
            }

            yield return new WaitForEndOfFrame();
            Debug.Log($"VisualSmokeController: -visualSmokeCantorVfxGallery shield capture {key} at +{Time.time - startTime:0.000}s.");
            SaveShot(Path.Combine(outputDirectory, key + ".png"));
        }

        /// <summary>Adds "caster:seconds" for every iceField cast start in <paramref name="events"/>.</summary>
        private static void RecordIceFieldCastDurations(IReadOnlyList<ISimEvent> events, List<string> castDurations)
        {
            foreach (ISimEvent evt in events)
            {
                if (evt is CastStartedEvent started && started.SkillId == "iceField")
                {
                    castDurations.Add($"{started.CasterId.Value}:{started.CastDurationSeconds:0.000}");
                }
            }
        }

        /// <summary>True while the entity's public snapshot shows it performing a song.</summary>
        private bool IsSongPerforming(EntityId id) =>
            simulationRunner.TryGetEntitySnapshot(id, out EntitySnapshot snapshot) && snapshot.PerformingSongId != null;

        /// <summary>The hole cells in the entity's song aura, from its public snapshot; 0 without one.</summary>
        private int SongHoleCellCount(EntityId id) =>
            simulationRunner.TryGetEntitySnapshot(id, out EntitySnapshot snapshot) && snapshot.PerformingHoleOffsets != null
                ? snapshot.PerformingHoleOffsets.Count
                : 0;

        private static IEnumerator WaitUntilOrTimeout(Func<bool> condition, float timeout) => WaitUntilDone(condition, timeout);

        private static IEnumerator WaitUntilOrTimeoutRealtime(Func<bool> condition, float timeout) => WaitUntilCondition(condition, timeout);

        /// <summary>The spirits an Ascetic holds, from its public snapshot; -1 when it isn't in view.</summary>
        private static int AsceticSpirits(VisualSmokeController owner, EntityId asceticId)
        {
            if (!owner.simulationRunner.TryGetEntitySnapshot(asceticId, out EntitySnapshot ascetic))
            {
                return -1;
            }

            foreach (GenericStatusSnapshot status in ascetic.GenericStatuses)
            {
                if (status.StatusId == "spirits")
                {
                    return status.Data;
                }
            }

            return 0;
        }

        /// <summary>True while the Ascetic's public snapshot carries the Awakened status.</summary>
        private static bool AsceticAwakened(VisualSmokeController owner, EntityId asceticId)
        {
            if (!owner.simulationRunner.TryGetEntitySnapshot(asceticId, out EntitySnapshot ascetic))
            {
                return false;
            }

            foreach (GenericStatusSnapshot status in ascetic.GenericStatuses)
            {
                if (status.StatusId == "awakening")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>True while the Ascetic's public snapshot carries the rooted status (the web holds it).</summary>
        private bool AsceticFlashRooted(EntityId localId, EntityId asceticId)
        {
            if (!simulationRunner.TryGetEntitySnapshot(asceticId, out EntitySnapshot ascetic))
            {
                return false;
            }

            foreach (GenericStatusSnapshot status in ascetic.GenericStatuses)
            {
                if (status.StatusId == "rooted")
                {
                    return true;
                }
            }

            return false;
        }

        private EntitySnapshot EnemySnapshot(int id)
        {
            simulationRunner.TryGetEntitySnapshot(new EntityId(id), out EntitySnapshot snapshot);
            return snapshot;
        }

        /// <summary>
        /// The screen point <paramref name="elevation"/> world units above the drawn foot of unit
        /// <paramref name="from"/>, through the click input's camera.
        /// </summary>
        private Vector2 EnemyDirectAimPoint(int from, float elevation)
        {
            ClickInputController click = FindFirstObjectByType<ClickInputController>();
            return (Vector2)click.targetCamera.WorldToScreenPoint(click.FootWorld(EnemySnapshot(from)) + Vector3.up * elevation);
        }

        private static IEnumerator WaitFor(Func<bool> done, float timeout) => WaitUntilDone(done, timeout);

        private IEnumerator WalkTemplarAuraTo(Cell cell, string flag, EntityId templar) => TemplarFramesMove(templar, cell, flag);

        /// <summary>The trample ripples alive on every mud patch now.</summary>
        private int LiveMudRipples()
        {
            GenericGroundEffectVisualsController ground = FindAnyObjectByType<GenericGroundEffectVisualsController>();
            if (ground == null)
            {
                return 0;
            }

            int live = 0;
            foreach (int id in ground.DebugActiveGroundEffectIds)
            {
                live += ground.DebugLiveRippleCount(id);
            }

            return live;
        }

        /// <summary>
        /// The screen box of every renderer under <paramref name="root"/>, as [left, top, right,
        /// bottom] image pixels; false when none is drawn or there is no main camera.
        /// </summary>
        private bool TryGetTransformScreenBox(Transform root, out int[] box)
        {
            box = null;
            Camera camera = Camera.main;
            if (camera == null || root == null)
            {
                return false;
            }

            return TryGetRenderersScreenBox(camera, root.GetComponentsInChildren<Renderer>(), out box);
        }

        /// <summary>The screen box of the local character's visible rig; false when it draws none.</summary>
        private bool TryGetPlayerScreenBox(out int[] box)
        {
            box = null;
            Camera camera = Camera.main;
            if (camera == null || warlockRig == null)
            {
                return false;
            }

            if (warlockRig.TryGetVisibleRig(out _, out SpriteRenderer[] renderers) && renderers != null)
            {
                return TryGetRenderersScreenBox(camera, renderers, out box);
            }

            return TryGetTransformScreenBox(warlockRig.transform, out box);
        }

        /// <summary>
        /// The screen box of an entity: the local player's rig for a loose box of the player,
        /// otherwise (or when <paramref name="tight"/>) the body-height quad at its render position.
        /// </summary>
        private bool CantorTryGetScreenBox(EntityId id, EntityId playerId, out int[] box, bool tight)
        {
            if (!tight && id.Equals(playerId) && TryGetPlayerScreenBox(out box))
            {
                return true;
            }

            return TryGetTemplarEntityScreenBox(id, out box);
        }

        private static bool TryGetRenderersScreenBox(Camera camera, IEnumerable<Renderer> renderers, out int[] box)
        {
            box = null;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            bool any = false;
            int shotWidth = Application.isBatchMode ? BatchShotWidth : Screen.width;
            int shotHeight = Application.isBatchMode ? BatchShotHeight : Screen.height;
            if (Application.isBatchMode)
            {
                camera.aspect = (float)BatchShotWidth / BatchShotHeight;
            }

            foreach (Renderer r in renderers)
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Bounds b = r.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    Vector3 viewport = camera.WorldToViewportPoint(corner);
                    Vector2 screen = new Vector2(viewport.x * shotWidth, viewport.y * shotHeight);
                    min = Vector2.Min(min, screen);
                    max = Vector2.Max(max, screen);
                    any = true;
                }
            }
            if (Application.isBatchMode)
            {
                camera.ResetAspect();
            }

            if (!any)
            {
                return false;
            }

            box = new[] { UnitBboxX(min.x, shotWidth), UnitBboxY(max.y, shotHeight), UnitBboxX(max.x, shotWidth), UnitBboxY(min.y, shotHeight) };
            return true;
        }

        /// <summary>
        /// Saves the next rendered frame; waits count real time, so a frozen time scale doesn't
        /// stall them.
        /// </summary>
        private IEnumerator CinderShot(string path)
        {
            yield return new WaitForEndOfFrame();
            Debug.Log($"VisualSmokeController: shot {Path.GetFileName(path)} at frame {Time.frameCount}.");
            SaveShot(path);
            yield return null;
        }

        private static void CantorWriteBoxFile(string outputDirectory, string fileName, List<KeyValuePair<string, int[]>> boxes)
        {
            WriteUnitBoxes(outputDirectory, boxes, fileName);
        }

        /// <summary>The Arcanist captures' target (dummy) and caster box files.</summary>
        private static void ArcanistWriteBoxes(string outputDirectory, List<KeyValuePair<string, int[]>> targetBoxes, List<KeyValuePair<string, int[]>> casterBoxes)
        {
            WriteUnitBoxes(outputDirectory, targetBoxes);
            WriteUnitBoxes(outputDirectory, casterBoxes, "unit-bbox-caster.json");
        }

        private IEnumerator ArcanistManaCapturePrepare(string flag, ArcanistManaCaptureState state, int casterDistance) =>
            PrepareArcanistManaCapture(state, flag, casterDistance);

        /// <summary>
        /// Undoes <see cref="PrepareArcanistManaCapture"/>: infinite SP off, the camera back on its
        /// old target, the focus object gone and the panels shown again.
        /// </summary>
        private void ArcanistManaCaptureFinish(ArcanistManaCaptureState state)
        {
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(World.PlayerEntityId, false));
            if (!state.DummyId.Equals(default(EntityId)))
            {
                simulationRunner.SubmitCommand(new SetInfiniteSpCommand(state.DummyId, false));
            }

            if (state.OriginalTarget != null)
            {
                cameraRig.target = state.OriginalTarget;
            }

            if (state.FocusGo != null)
            {
                Destroy(state.FocusGo);
            }

            if (tuningPanel != null && tuningPanel.PanelRoot != null)
            {
                tuningPanel.PanelRoot.SetActive(true);
            }

            if (prepPanel != null && prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(true);
            }

            cameraRig.ResetToDefault();
            state.Ready = false;
        }

        /// <summary>
        /// Walks the local caster to <paramref name="cellsWest"/> cells west of the first dummy,
        /// then hands the dummy's id, cell and capsule to <paramref name="onPlaced"/>. Without a
        /// dummy it logs and leaves the callback uncalled.
        /// </summary>
        private IEnumerator PlaceCasterWestOfDummy(string flag, int cellsWest, Action<EntityId, Cell, Transform> onPlaced)
        {
            if (simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} the arena has no dummySpawnCells; the caster stays where it is.");
                yield break;
            }
            Cell spawnCell = simulationRunner.Arena.DummySpawnCells[0];
            EntitySnapshot dummy = default;
            bool found = false;
            // The dummy nearest its first spawn cell; it may have been pushed off it.
            foreach (EntitySnapshot e in simulationRunner.AllEntities)
            {
                if (e.Kind != EntityKind.EnemyDummy)
                {
                    continue;
                }

                if (!found || CellDistance(e.CurrentCell, spawnCell) < CellDistance(dummy.CurrentCell, spawnCell))
                {
                    dummy = e;
                    found = true;
                }
            }
            if (!found)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} no dummy in the world; the caster stays where it is.");
                yield break;
            }
            yield return WalkPlayerTo(new Cell(dummy.CurrentCell.X - cellsWest, dummy.CurrentCell.Y), flag);
            onPlaced?.Invoke(dummy.Id, dummy.CurrentCell, FirstDummyCapsule(FindAnyObjectByType<DummyVisualsController>()));
        }

        private static int CellDistance(Cell a, Cell b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);

        // Open-coded state of the Cinder VFX staging (CapturePerpendicularCrossing), shared by ref
        // with its helpers.
        private struct CinderStagingScope
        {
            public string outputDirectory;
            public VisualSmokeController host;
            public CinderStrikeVisualsController ctl;
            public int x0;
            public int y0;
            public EntityId owner;
            public CinderRay[] rays;
        }

        // The pixel size of a shot its box helpers clamp into.
        private struct ShotBoundsScope
        {
            public int shotW;
            public int shotH;
        }

        private struct ReelShotBoundsScope
        {
            public int shotW;
            public int shotH;
        }

        private struct TemplarTrackScope
        {
            public EntityId templar;
        }

        /// <summary>When the first Blizzard (iceField) ground effect lands; null until then.</summary>
        private sealed class BlizzardLandingWatch
        {
            public float? spawned;

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is GroundEffectSpawnedEvent landed && landed.SkillId == "iceField" && !spawned.HasValue)
                    {
                        spawned = Time.time;
                    }
                }
            }
        }

        // The state half of the song VFX scope (its steps stand in .CantorAndCinderScopes, its routine in _CantorVfx).
        private sealed partial class SongVfxScope
        {
            public VisualSmokeController owner;
            public string outputDirectory;
            public string flag;
            public string songId;
            public EntityId playerId;
            public EntityId frontId;
            public EntityId sideId;
            public float completedAt;
            public float erasedAt;
            public List<KeyValuePair<string, int[]>> singerBoxes;
            public List<KeyValuePair<string, int[]>> frontBoxes;
            public List<KeyValuePair<string, int[]>> sideBoxes;
        }

        // The state half of the reflect smoke (its checks stand in .SmokeStates).
        private sealed partial class ReflectSmokeState
        {
            public int damageSeen;
            public int reflectSeen;
            public int phase;
            public bool settled;

            internal bool IsSettled() => settled;

            internal int CurrentPhase() => phase;
        }

        /// <summary>
        /// When the ally's freeze runs out, and the ally's box with each frame of the frozen
        /// expiry capture.
        /// </summary>
        private sealed class FrozenExpireState
        {
            public VisualSmokeController owner;
            public string outputDirectory;
            public EntityId playerId;
            public EntityId allyId;
            public float endedAt;
            public List<KeyValuePair<string, int[]>> boxes;

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is StatusExpiredEvent expired && expired.TargetId.Equals(allyId) && expired.StatusId == "freeze")
                    {
                        endedAt = Time.time;
                    }
                }
            }

            internal IEnumerator CaptureFrame(string key, float since)
            {
                yield return new WaitForEndOfFrame();
                if (owner.CantorTryGetScreenBox(allyId, playerId, out int[] box, true))
                {
                    boxes.Add(new KeyValuePair<string, int[]>(key, box));
                }

                Debug.Log($"VisualSmokeController: -visualSmokeDeliveranceVfx capture {key} at {Time.time - since:+0.000;-0.000}s from the freeze's end.");
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }

        // The steps half of the Nirvana online run (its state and routine stand in .AsceticNirvanaOnline).
        private sealed partial class NirvanaOnlineRun
        {
            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is SkillRejectedEvent rejected && rejected.CasterId.Equals(localId))
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaOnline rejection {rejected.SkillId} {rejected.Reason}.");
                    }

                    if (evt is GroundEffectBlockedHitEvent)
                    {
                        blockedSeen++;
                    }

                    if (evt is DamageDealtEvent damage && damage.AttackerId.Equals(asceticId))
                    {
                        damageSeen++;
                        damageAmount = damage.Amount;
                    }
                }
            }

            internal int SpiritCount() => AsceticSpirits(owner, asceticId);

            internal bool Awakened() => AsceticAwakened(owner, asceticId);

            /// <summary>Converge to five spirits, Awaken, then converge again while Awakened.</summary>
            internal IEnumerator PrepareAscetic()
            {
                owner.simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "spiritConvergence"));
                yield return WaitUntilOrTimeoutRealtime(() => SpiritCount() == 5, 15f);
                yield return new WaitForSecondsRealtime(2f);
                owner.simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "awakening"));
                yield return WaitUntilOrTimeoutRealtime(Awakened, 15f);
                yield return new WaitForSecondsRealtime(2f);
                owner.simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "spiritConvergence"));
                yield return WaitUntilOrTimeoutRealtime(() => SpiritCount() == 5, 15f);
                Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaOnline setup done: spirits={SpiritCount()} awakened={Awakened()}.");
            }

            // The other client acts once it sees the Ascetic Awakened at five spirits.
            internal bool ReadyForBarrier() => Awakened() && SpiritCount() == 5;

            internal bool ReadyForHit() => Awakened() && SpiritCount() == 5;

            internal bool BarrierBlockSeen() => blockedSeen > 0;

            internal bool HitDamageSeen() => damageSeen > 0;
        }

        // The steps half of the Nirvana protection run (its state and routine stand in .AsceticNirvanaOnline).
        private sealed partial class NirvanaProtectionRun
        {
            public bool protectionSeen;

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is SkillRejectedEvent rejected && rejected.CasterId.Equals(localId))
                    {
                        Debug.Log($"VisualSmokeController: -visualSmokeAsceticNirvanaProtectionOnline rejection {rejected.SkillId} {rejected.Reason}.");
                    }

                    if (evt is StatusAppliedEvent applied && (applied.StatusId == "mirrorShield" || applied.StatusId == "cover"))
                    {
                        protectionSeen = true;
                    }

                    if (evt is DamageDealtEvent damage)
                    {
                        if (damage.Source == DamageSource.Reflect)
                        {
                            reflectSeen++;
                        }
                        else
                        {
                            damageSeen++;
                        }
                    }
                }
            }

            internal bool SpiritsConverged() => AsceticSpirits(owner, asceticId) == 5;

            internal bool Awakened() => AsceticAwakened(owner, asceticId);

            internal bool SpiritsReconverged() => Awakened() && SpiritsConverged();

            internal bool ProtectionApplied() => protectionSeen;

            internal bool ReadyForJudgment() => SpiritsReconverged();

            internal bool JudgmentLanded() => damageSeen > 0;

            internal bool ReflectLanded() => reflectSeen > 0;
        }

        /// <summary>Whether the Halo has landed on the Cantor, for the online Halo capture.</summary>
        private sealed class AsceticHaloOnline
        {
            public EntityId localId;
            public EntityId cantorId;
            public bool haloSeen;

            internal void RecordHitBatch(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is StatusAppliedEvent applied && applied.StatusId == "halo" && applied.TargetId.Equals(cantorId))
                    {
                        haloSeen = true;
                    }
                }
            }

            internal bool HaloIsOn() => haloSeen;
        }

        /// <summary>Gallery shots of the Arcanist viewer cases, timed from <see cref="t0"/>.</summary>
        private sealed class ArcanistViewerShots
        {
            public string outputDirectory;
            public float t0;

            internal IEnumerator CaptureShotAt(string key, float at)
            {
                while (Time.time - t0 < at)
                {
                    yield return null;
                }

                yield return new WaitForEndOfFrame();
                Debug.Log($"VisualSmokeController: Arcanist viewer capture {key} at +{Time.time - t0:0.000}s.");
                SaveShot(Path.Combine(outputDirectory, key + ".png"));
            }
        }

        /// <summary>
        /// Records when the caster's Decoherence completes and how many of the dummy's statuses it
        /// dispels, and captures the dummy's box with each shot.
        /// </summary>
        private sealed class DecoherenceCapture : DummyShotCapture
        {
            public int stripped;

            public DecoherenceCapture() : base("Decoherence VFX") { }

            internal void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent evt in events)
                {
                    if (evt is CastCompletedEvent completed && completed.SkillId == "decoherence" && completed.CasterId.Equals(playerId) && !completed.Fizzled)
                    {
                        completedAt = Time.time;
                    }

                    if (evt is StatusExpiredEvent expired && expired.TargetId.Equals(dummyId) && expired.Reason == StatusExpireReason.Dispelled)
                    {
                        stripped++;
                    }
                }
            }
        }

        /// <summary>The Star Mage's art actions, one forced shot each (see CaptureStarMageCoverage).</summary>
        private static class StarMageSpriteLayout
        {
            internal readonly struct Action
            {
                public readonly string Name;

                public Action(string name) => Name = name;
            }

            internal static readonly Action[] Actions =
            {
                new Action("stand"), new Action("walk"), new Action("attack1"),
                new Action("casting"), new Action("hurt"), new Action("dead"),
            };
        }
    }
}
