/*
 * Previews the armed ground-targeted skill's footprint under the cursor each frame. Skills load
 * asynchronously from design data; until they arrive, and whenever no skill is armed or no ground
 * is hit, Update hides every marker. Otherwise it picks a cursor cell and tries each display form
 * in order: cinder seed or ignite cells, then the even-square pool, then a circle of per-cell
 * markers, then one scaled square. Each branch hides the forms it does not use, so only one is
 * visible at a time. Per-cell forms share a pool of markers that is reused rather than rebuilt.
 */
using System.Collections;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Ground-target strike preview indicator: while
    /// SkillInputController.ArmedSkillIsGroundTargeted is true, Update() picks the
    /// ground point under the mouse and previews the armed skill's footprint around
    /// that cell — a cinder seed/ignite preview when the skill has one, a shallow/deep
    /// pool disc, a per-cell circle, or a single square marker otherwise. This is a
    /// presentation hint only; the simulation resolves the actual effect.
    /// </summary>
    public sealed class GroundTargetIndicatorController : MonoBehaviour
    {
        /// <summary>Height above the ground (world units = Cells) the preview is
        /// drawn at.</summary>
        [Tooltip("Height above the ground (world units = Cells) the preview is drawn at.")]
        public float heightAboveGround = 0.01f;

        /// <summary>
        /// Without a camera, Update hides everything and returns.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script.")]
        public Camera targetCamera;

        /// <summary>
        /// Supplies the armed skill id and whether it is ground-targeted; a null reference keeps
        /// the indicator hidden.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SkillInputController skillInput;

        /// <summary>Assigned by the editor scene-builder script — reads the caster's own live
        /// CurrentHeldItemId and the resolved variant's live-tunable footprint radius. Null (or
        /// not-yet-ready) falls back to the skill's static design-data radius.</summary>
        [Tooltip("Assigned by the editor scene-builder script (Storm Gust ticket 06) — reads the caster's own live CurrentHeldItemId and the resolved variant's live-tunable footprint radius.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// Stays null until LoadSkills succeeds; a failed load leaves it null, so the preview never
        /// shows.
        /// </summary>
        private IReadOnlyDictionary<string, SkillDefinition> _skills;
        /// <summary>
        /// The single scaled square used for shapes with no per-cell or cinder form; created hidden
        /// in Awake.
        /// </summary>
        private SpriteRenderer _marker;
        /// <summary>
        /// Only written and read inside Update.
        /// </summary>
        private GroundEffectShape _shape;

        /// <summary>Test-only override for the hover pick: when set, the indicator uses this
        /// grid cell directly instead of the mouse/camera ray.</summary>
        public Cell? TestOverrideCursorCell;

        /// <summary>Live preview-cell markers, grown on demand (never shrunk) and
        /// toggled inactive per frame rather than created/destroyed, so the
        /// per-cell footprints incur no per-hover instantiate/destroy churn.</summary>
        private readonly List<SpriteRenderer> _cellMarkerPool = new List<SpriteRenderer>();

        /// <summary>
        /// Default tint for the square marker, circle cells and any per-cell marker given no colour
        /// list.
        /// </summary>
        private static readonly Color PreviewColor = new Color(0.45f, 0.8f, 1f, 0.35f);
        /// <summary>
        /// Pool cells that StillwaterFootprint.IsDeep rejects.
        /// </summary>
        private static readonly Color PoolShallowColor = new Color(0.35f, 0.7f, 1f, 0.3f);
        private static readonly Color PoolDeepColor = new Color(0.1f, 0.35f, 0.85f, 0.55f);
        /// <summary>
        /// Colours for cinder preview kinds, chosen in ColorOf.
        /// </summary>
        private static readonly Color SeedColor = new Color(1f, 0.55f, 0.15f, 0.5f);
        private static readonly Color BlockedColor = new Color(0.5f, 0.5f, 0.5f, 0.45f);
        /// <summary>
        /// Used for any cinder kind not matched in ColorOf.
        /// </summary>
        private static readonly Color RayColor = new Color(1f, 0.4f, 0.1f, 0.4f);
        private static readonly Color OverlapColor = new Color(1f, 0.9f, 0.3f, 0.75f);
        private static readonly Color InvalidColor = new Color(1f, 0.15f, 0.15f, 0.6f);

        /// <summary>
        /// The marker is built here rather than in Start, so it exists before the first Update
        /// reads _marker.
        /// </summary>
        private void Awake()
        {
            // Parented under this object, laid flat on the ground plane.
            _marker = GroundFootprintMarker.Create("GroundTargetIndicator", transform, PreviewColor);
            _marker.gameObject.SetActive(false);
        }

        private void Start()
        {
            // Runs as a coroutine because DesignDataService.LoadText is yielded on; Update keeps
            // hiding everything until _skills is set.
            StartCoroutine(LoadSkills());
        }

        private IEnumerator LoadSkills()
        {
            string json = null;
            string loadError = null;
            yield return DesignDataService.LoadText(relativePath: "design/skills.json",
                                                    onSuccess: text => json = text,
                                                    onError: error => loadError = error);
            if (loadError != null)
            {
                // The error is logged and _skills stays null for the rest of this component's
                // life.
                Debug.LogError(loadError);
                yield break;
            }

            try
            {
                // A DesignDataException is logged without being rethrown, which also leaves
                // _skills null.
                _skills = DesignDataLoader.LoadSkills(json: json,
                                                      sourceName: "skills.json");
            }
            catch (DesignDataException ex)
            {
                Debug.LogError($"GroundTargetIndicatorController: design data failed to load: {ex.Message}");
            }
        }

        /// <summary>The held item's own variant footprint radius from design data; without a
        /// matching variant, the first variant's radius, else the skill's base radius.</summary>
        private int StaticFallbackFootprintRadiusCells(SkillDefinition armedSkill, string heldItemId)
        {
            // Lookup order: the held item's own variant, then any variant, then the skill-level
            // radius.
            SkillVariantDefinition variant;
            // A null heldItemId skips this lookup and goes on to the next fallback.
            if (armedSkill.Variants != null && heldItemId != null && armedSkill.Variants.TryGetValue(heldItemId, out variant))
            {
                return variant.FootprintRadiusCells;
            }
            if (armedSkill.Variants != null && armedSkill.Variants.Count > 0)
            {
                // Returns inside the loop, so only the first value the Values enumeration yields
                // is used; with no variants the loop is skipped.
                foreach (SkillVariantDefinition firstVariant in armedSkill.Variants.Values)
                {
                    return firstVariant.FootprintRadiusCells;
                }
            }
            return armedSkill.FootprintRadiusCells;
        }

        /// <summary>The live-tuned variant radius for the local entity's held item when running
        /// offline; otherwise the static design-data fallback.</summary>
        private int CurrentFootprintRadiusCells(string armedSkillId, SkillDefinition armedSkill)
        {
            // heldItemId stays null unless the runner is ready and the local entity exists in its
            // state.
            string heldItemId = null;
            EntitySnapshot snapshot;
            if (simulationRunner != null && simulationRunner.IsReady && simulationRunner.State.TryGetEntity(simulationRunner.LocalEntityId, out snapshot))
            {
                heldItemId = snapshot.CurrentHeldItemId;
            }
            SkillVariantTuningSnapshot tuning;
            // Live tuning is read only offline (!IsNetworked). Networked clients, or an entity
            // with no held item, use the design-data fallback.
            if (heldItemId != null && simulationRunner != null && simulationRunner.IsReady && !simulationRunner.IsNetworked
                && simulationRunner.Sim.TryGetSkillVariantTuning(armedSkillId, heldItemId, out tuning))
            {
                return (int)tuning.FootprintRadiusCells;
            }
            return StaticFallbackFootprintRadiusCells(armedSkill, heldItemId);
        }

        private void Update()
        {
            SkillDefinition armedSkill;
            // Also covers an armed id missing from the loaded skills, for example before loading
            // completes.
            if (skillInput == null || targetCamera == null || !skillInput.ArmedSkillIsGroundTargeted || _skills == null
                || !_skills.TryGetValue(skillInput.ArmedSkillId, out armedSkill))
            {
                HideAll();
                return;
            }

            Cell cursorCell;
            if (TestOverrideCursorCell.HasValue)
            {
                // Bypasses both the camera ray and StillwaterFootprint.TargetFor.
                cursorCell = TestOverrideCursorCell.Value;
            }
            else
            {
                Vector3 groundPoint;
                Ray ray = targetCamera.ScreenPointToRay(Input.mousePosition);
                // Without a runner, null terrain is passed to the picker; a miss hides all markers
                // for this frame.
                if (!TerrainPicker.TryPickGroundPoint(ray, simulationRunner != null ? simulationRunner.Terrain : null, out groundPoint))
                {
                    HideAll();
                    return;
                }
                // The ground point becomes a cell through StillwaterFootprint.TargetFor for every
                // armed skill, not only pool skills.
                cursorCell = StillwaterFootprint.TargetFor(armedSkill, groundPoint);
            }

            // Example: with no runner the preview sits at 0 + 0.01 = 0.01.
            float worldY = (simulationRunner != null ? simulationRunner.SampleTerrainHeight(cursorCell) : 0f) + heightAboveGround;
            // Cinder previews take precedence over AreaShape, so a seeding or stage skill never
            // reaches the shape branches below.
            if (TryShowCinderPreview(armedSkill, cursorCell, worldY))
            {
                return;
            }

            _shape = armedSkill.AreaShape;
            if (_shape == GroundEffectShape.EvenSquare)
            {
                if (_marker.gameObject.activeSelf)
                {
                    _marker.gameObject.SetActive(false);
                }
                // Uses the skill's static design radius, not the live-tuned one; a radius of zero
                // or less becomes 2. The per-cell height flag makes ShowCells sample terrain per
                // cell.
                ShowStillwater(cursorCell, armedSkill.FootprintRadiusCells > 0 ? armedSkill.FootprintRadiusCells : 2);
                return;
            }

            // Resolved only for Circle and the default square; EvenSquare has already returned.
            int radiusCells = CurrentFootprintRadiusCells(skillInput.ArmedSkillId, armedSkill);
            if (_shape == GroundEffectShape.Circle)
            {
                if (_marker.gameObject.activeSelf)
                {
                    _marker.gameObject.SetActive(false);
                }
                // The circle is drawn at the cursor cell's height for every cell, with no per-cell
                // terrain sampling.
                ShowCircleFootprint(cursorCell, radiusCells, worldY);
                return;
            }

            // Pool markers left over from a per-cell form are hidden before the single square is
            // shown.
            HideCellMarkerPool();
            // Example: radius 2 gives scale 2*2+1 = 5, so the square covers 5x5 cells centred on
            // the cursor cell.
            GroundFootprintMarker.SetFootprint(_marker.transform, cursorCell, radiusCells, worldY);
            if (!_marker.gameObject.activeSelf)
            {
                _marker.gameObject.SetActive(true);
            }
        }

        private void ShowStillwater(Cell target, int radius)
        {
            // Each cell is tinted deep or shallow by its relation to the target cell; the colour
            // list is kept index-aligned with the cells.
            List<Cell> cells = StillwaterFootprint.Cells(target, radius);
            List<Color> colors = new List<Color>(cells.Count);
            foreach (Cell cell in cells)
            {
                colors.Add(StillwaterFootprint.IsDeep(cell, target) ? PoolDeepColor : PoolShallowColor);
            }
            // worldY is passed as 0 because perCellHeight makes ShowCells sample the terrain
            // height of each cell.
            ShowCells(cells, colors, 0f, true);
        }

        private static Color ColorOf(CinderPreviewKind kind)
        {
            switch (kind)
            {
                case CinderPreviewKind.Seed:
                    return SeedColor;
                case CinderPreviewKind.Blocked:
                    return BlockedColor;
                case CinderPreviewKind.Overlap:
                    return OverlapColor;
                case CinderPreviewKind.Invalid:
                    return InvalidColor;
                default:
                    return RayColor;
            }
        }

        /// <summary>The cinder preview cells for the armed skill at <paramref name="cursor"/>:
        /// a seeding preview when the skill plants seeds, an ignite preview over the local live
        /// seeds when it is a stage of another skill, otherwise null.</summary>
        public List<CinderPreviewCell> CinderCellsFor(SkillDefinition armedSkill, Cell cursor)
        {
            // Returns null without a runner or arena, so TryShowCinderPreview declines and the
            // shape branches run.
            if (simulationRunner == null || simulationRunner.Arena == null)
            {
                return null;
            }
            if (armedSkill.SeedOffsets != null)
            {
                // A non-null SeedOffsets marks a seeding skill.
                return CinderPreview.Plant(armedSkill, cursor, simulationRunner.Arena);
            }
            SkillDefinition seedSkill;
            // A stage skill previews ignition over the local player's live seeds, using the parent
            // skill's definition; a parent id missing from _skills returns null.
            if (armedSkill.StageOfSkillId != null && _skills.TryGetValue(armedSkill.StageOfSkillId, out seedSkill))
            {
                return CinderPreview.Ignite(seedSkill, simulationRunner.LocalLiveSeeds(), cursor, simulationRunner.Arena);
            }
            return null;
        }

        private bool TryShowCinderPreview(SkillDefinition armedSkill, Cell cursor, float worldY)
        {
            // Null means the skill has no cinder preview; an empty list still counts as shown and
            // simply hides every pool marker.
            List<CinderPreviewCell> previewCells = CinderCellsFor(armedSkill, cursor);
            if (previewCells == null)
            {
                return false;
            }
            if (_marker.gameObject.activeSelf)
            {
                _marker.gameObject.SetActive(false);
            }
            List<Color> colors = new List<Color>(previewCells.Count);
            List<Cell> cells = new List<Cell>(previewCells.Count);
            // Builds parallel cell and colour lists so that colors[i] matches the i-th cell in
            // ShowCells.
            foreach (CinderPreviewCell previewCell in previewCells)
            {
                cells.Add(previewCell.Cell);
                colors.Add(ColorOf(previewCell.Kind));
            }
            // Cinder cells also sample terrain per cell; worldY only applies when there is no
            // runner.
            ShowCells(cells, colors, worldY, true);
            return true;
        }

        private void HideAll()
        {
            if (_marker.gameObject.activeSelf)
            {
                _marker.gameObject.SetActive(false);
            }
            HideCellMarkerPool();
        }

        private void HideCellMarkerPool()
        {
            // The pool is only deactivated, never cleared or destroyed.
            foreach (SpriteRenderer cellMarker in _cellMarkerPool)
            {
                if (cellMarker.gameObject.activeSelf)
                {
                    cellMarker.gameObject.SetActive(false);
                }
            }
        }

        private void ShowCircleFootprint(Cell centerCell, int radiusCells, float worldY)
        {
            ShowCells(GroundEffectShapeMath.BuildCellSet(centerCell, radiusCells, GroundEffectShape.Circle), null, worldY, false);
        }

        /// <summary>
        /// Assigns cells to pool markers by position; when given, colors must hold at least as many
        /// entries as there are cells.
        /// </summary>
        private void ShowCells(IEnumerable<Cell> cells, IReadOnlyList<Color> colors, float worldY, bool perCellHeight = false)
        {
            int index = 0;
            foreach (Cell cell in cells)
            {
                // Grows the pool by one marker when every existing one is already in use this
                // call; the pool never shrinks.
                if (index == _cellMarkerPool.Count)
                {
                    _cellMarkerPool.Add(GroundFootprintMarker.Create($"GroundTargetIndicatorCell{index}", transform, PreviewColor));
                }
                SpriteRenderer cellMarker = _cellMarkerPool[index];
                cellMarker.color = colors != null ? colors[index] : PreviewColor;
                // With perCellHeight and a runner, each cell uses its own terrain height plus the
                // offset; otherwise every cell uses worldY.
                cellMarker.transform.position = GridWorldMapping.CellCenterToWorld(cell,
                    perCellHeight && simulationRunner != null ? simulationRunner.SampleTerrainHeight(cell) + heightAboveGround : worldY);
                // Each marker covers exactly one cell.
                cellMarker.transform.localScale = new Vector3(1f, 1f, 1f);
                if (!cellMarker.gameObject.activeSelf)
                {
                    cellMarker.gameObject.SetActive(true);
                }
                index++;
            }
            // Markers past the last used index are deactivated, so a smaller footprint than last
            // frame leaves no stale cells.
            for (; index < _cellMarkerPool.Count; index++)
            {
                if (_cellMarkerPool[index].gameObject.activeSelf)
                {
                    _cellMarkerPool[index].gameObject.SetActive(false);
                }
            }
        }
    }
}
